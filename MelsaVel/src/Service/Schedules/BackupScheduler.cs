using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Microsoft.Win32;
using MelsaVel.Source.Service.Sync;
using static MelsaVel.Source.Windows.AppDelegate;
using WinApplication = System.Windows.Application;

namespace MelsaVel.Source.Service.Schedules
{
    /// <summary>The clock for recurring backups. It checks every few minutes and, between checks,
    /// arms one timer for when the next occurrence is due. Only the instance holding the lock file
    /// runs them.</summary>
    sealed class BackupScheduler
    {
        public const string MissedReason = "Schedule_missed_while_not_running";
        /// <summary>
        /// Seconds between periodic checks, so a missed timer firing is caught within five minutes.
        /// </summary>
        const double CheckInterval = 300;
        /// <summary>
        /// One day in seconds; both timers cap their wait here and re-aim when they fire.
        /// </summary>
        const double LongestWait = 86400;

        public static BackupScheduler Shared { get; } = new();

        public static event Action FailureBadgeChanged;

        /// <summary>Whether this instance is the one running them.</summary>
        public bool IsRunningSchedules { get; private set; }

        /// <summary>Whether closing the app now would abort a run.</summary>
        public bool IsGuardingQuit { get; private set; }

        static BackupScheduleStore Store => BackupScheduleStore.Shared;

        /// <summary>
        /// Idempotent: a second call returns at once, so the event handlers are attached only once.
        /// </summary>
        public void Start()
        {
            if (isStarted) return;
            isStarted = true;

            var queue = BackupRunQueue.Shared;
            queue.WillStart = RunWillStart;
            queue.DidFinish = RunDidFinish;
            queue.DidBecomeIdle = ReleaseIfIdle;

            // Resume and clock changes arrive off the main thread, so they are marshalled through
            // SyncMain before checking.
            SystemEvents.PowerModeChanged += (_, args) =>
            {
                if (args.Mode == PowerModes.Resume)
                    SyncMain.Async(() => ClockChanged(false, true));
            };
            SystemEvents.TimeChanged += (_, _) => SyncMain.Async(() => ClockChanged(false, true));
            BackupScheduleStore.SchedulesChanged += () => ClockChanged();
            LicensePolicy.Changed += (_, _) => SyncMain.Async(() => ClockChanged(isLicensePolicy: true));
            ConnectionService.ConnectionsChanged += (_, _) => SyncMain.Async(() => ClockChanged());

            // The periodic check also retries a lock claim another instance may since have
            // released.
            checkTimer = SyncMain.Every(CheckInterval, Check);
            ArmDayChange();
            Check();
        }

        /// <summary>Interrupts the runs, stops the occurrence timer and releases the lock file.</summary>
        public void Stop()
        {
            BackupRunQueue.Shared.InterruptAll();
            timer?.Stop();
            timer = null;
            if (lockFile != null)
            {
                try { lockFile.Dispose(); } catch (Exception) { }
                lockFile = null;
            }
            IsRunningSchedules = false;
        }

        /// <summary>Claims the folder's lock file (takes it only if nothing holds it, so a second
        /// instance sharing the folder doesn't run the same schedules twice) and picks up runs
        /// interrupted last time. A failed claim is retried on the next check.</summary>
        void TakeLockIfFree()
        {
            if (IsRunningSchedules) return;
            var url = Path.Combine(Store.Folder, "scheduler.lock");
            // FileShare.None makes the open fail while any other handle holds the file; that
            // failure is the signal another instance owns the schedules.
            try { lockFile = new FileStream(url, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (Exception) { return; }
            IsRunningSchedules = true;
            // Recovery happens only once the lock is held, so two instances never recover the same
            // runs.
            Store.RecoverInterruptedRuns();
            BackupRunQueue.PostQueueChanged();
        }

        void ClockChanged(bool isLicensePolicy = false, bool isClock = false)
        {
            // Only a license change can cancel queued runs; clock and connection changes just
            // re-check.
            if (isLicensePolicy && LicensePolicy.IsDisabled(LicenseFeature.ScheduledBackup))
                BackupRunQueue.Shared.CancelAll();

            // The clock moved: cached time zone data can't be trusted.
            if (isClock) TimeZoneInfo.ClearCachedData();

            SyncMain.Async(Check);
        }

        void ArmDayChange()
        {
            dayTimer?.Stop();
            // Seconds to one second past midnight; at 23:59:30 that is 31, clamped to between 1
            // and a day.
            var seconds = DateTime.Today.AddDays(1).Subtract(DateTime.Now).TotalSeconds + 1;
            dayTimer = SyncMain.Every(Math.Min(Math.Max(1, seconds), LongestWait), () =>
            {
                // Re-arming first replaces this timer, so it never fires twice for one midnight.
                ArmDayChange(); // re-arm on day change
                ClockChanged(false, true);
            });
        }

        public void Check()
        {
            if (!isStarted) return;
            // A re-entrant call, say from a run finishing mid-check, only flags another pass
            // instead of nesting.
            if (isChecking) { needsCheck = true; return; }
            isChecking = true;

            try
            {
                int pass = 0;
                do // a bounded re-check for requests made while checking
                {
                    needsCheck = false;
                    RunDue();
                    // At most ten passes, so a steady stream of requests can't keep the dispatcher
                    // busy forever.
                    pass++;
                } while (needsCheck && pass < 10);
            }
            finally { isChecking = false; }
        }

        void RunDue()
        {
            // Every check may claim the lock; if it isn't held, the guard below returns without
            // running anything.
            TakeLockIfFree();
            Store.ReloadIfChanged();

            try
            {
                if (!IsRunningSchedules || Store.IsReadOnly || LicensePolicy.IsDisabled(LicenseFeature.ScheduledBackup) || !ConnectionsAreLoaded)
                    return;

                var now = DateTime.Now;
                var schedules = Store.Schedules;

                // Unlicensed: only the first enabled schedule runs. Null = everything runs.
                Guid? allowed = License.IsLicensed() ? null
                                : schedules.FirstOrDefault(s => s.IsEnabled)?.Id;

                // Syncs are left out entirely while syncs are read-only, so their occurrences are
                // neither run nor marked.
                foreach (var schedule in schedules.Where(s => s.IsEnabled && (!s.IsSync || !Store.SyncsAreReadOnly)))
                {
                    var due = schedule.Due(now);
                    switch (due.Kind)
                    {
                        case BackupDueKind.OnTime:
                        case BackupDueKind.CatchUp:
                            {
                                var occurrence = due.Occurrence;
                                var trigger = due.Kind == BackupDueKind.OnTime ? BackupRunTrigger.Scheduled : BackupRunTrigger.CatchUp;

                                // Marked regardless: a run that can't go right now already calls
                                // this occurrence handled
                                Store.Update(schedule.Id, s => s.LastOccurrence = occurrence);

                                // A schedule already running or queued records a skip rather than
                                // stacking a second run.
                                if (allowed is { } keep && schedule.Id != keep)
                                    RecordSkipped(schedule, occurrence, trigger, "Schedule_free_plan_runs_one");
                                else if (BackupRunQueue.Shared.IsRunning(schedule.Id) || BackupRunQueue.Shared.IsQueued(schedule.Id))
                                    RecordSkipped(schedule, occurrence, trigger,
                                                  schedule.IsSync ? "Schedule_last_sync_still_ran" : "Schedule_last_backup_still_ran");
                                else
                                    BackupRunQueue.Shared.Enqueue(schedule.Id, trigger, occurrence);
                                break;
                            }
                        case BackupDueKind.Missed:
                            {
                                var missed = due.Occurrence;
                                // Marking the missed occurrence stops it being reported again on
                                // the next check.
                                Store.Update(schedule.Id, s => s.LastOccurrence = missed);
                                RecordSkipped(schedule, missed, BackupRunTrigger.Scheduled, MissedReason);
                                break;
                            }
                        case BackupDueKind.None:
                            break;
                    }
                }
            }
            finally { Arm(); }
        }

        /// <summary>Schedules wait until the connection list has loaded.</summary>
        static bool ConnectionsAreLoaded
        {
            get
            {
                lock (ConnectionService.ConnectionListLock)
                {
                    // A non-empty list proves loading finished; an empty one counts only once a
                    // snapshot revision exists.
                    if (ConnectionService.connections.Count > 0)
                        return true;
                }
                return ConnectionService.GetConnectionListSnapshotForUi().Revision > 0;
            }
        }

        /// <summary>Keeps the one timer pointed at the earliest pending occurrence. Waits are capped
        /// at a day; a later occurrence is re-aimed at when the timer fires.</summary>
        void Arm()
        {
            timer?.Stop();
            timer = null;
            // Without the lock, no occurrence timer is kept at all.
            if (!IsRunningSchedules) return;

            var now = DateTime.Now;
            var soonest = Store.Schedules
                .Select(s => s.NextRun(now))
                .Where(d => d != null)
                .Select(d => ScheduleTime.Utc(d!.Value))
                .DefaultIfEmpty(DateTime.MaxValue)
                .Min();
            // MaxValue is the DefaultIfEmpty sentinel for no schedule having a next run.
            if (soonest == DateTime.MaxValue) return; // nothing enabled: nothing to wake for

            var seconds = Math.Max(1, ScheduleTime.Seconds(soonest, now) + 1); // +1: land inside the minute
            DispatcherTimer? armed = null;
            armed = SyncMain.Every(Math.Min(seconds, LongestWait), () =>
            {
                armed?.Stop(); // one firing per arming: running first may already re-aim this
                Check();
            });
            timer = armed;
        }

        void RecordSkipped(BackupSchedule schedule, DateTime occurrence, BackupRunTrigger trigger, string reason)
        {
            // A skip starts and ends at the same instant, so its duration is zero.
            var run = new BackupRun(schedule.Id, trigger, occurrence) { Status = BackupRunStatus.Skipped, Reason = reason };
            run.EndedAt = run.StartedAt;
            Store.Record(run);
        }

        public void RunNow(Guid id)
        {
            // Manual runs also need the lock, and a sync is refused while syncs are read-only.
            if (!IsRunningSchedules || (Store.Schedule(id)?.IsSync ?? false) && Store.SyncsAreReadOnly)
                return;
            BackupRunQueue.Shared.Enqueue(id, BackupRunTrigger.Manual);
        }

        void RunWillStart(IScheduledRun runner)
        {
            // One keep-awake is shared by all runs; it is created only when none is held.
            holder ??= new();
            IsGuardingQuit = true;
        }

        void RunDidFinish(BackupRun run, BackupSchedule schedule)
        {
            // Released before the next Check, which may queue more work and take a new holder.
            ReleaseIfIdle();
            // A one-time schedule runs exactly once: it is turned off once its run finishes.
            if (run.Trigger != BackupRunTrigger.Manual && schedule.Recurrence.Frequency == BackupFrequency.Once)
                Store.Update(schedule.Id, s => s.IsEnabled = false);

            Notify(run, schedule);
            Check(); // anything that came due while this ran
        }

        /// <summary>Releases the keep-awake and the quit guard whenever the queue has nothing left.</summary>
        void ReleaseIfIdle()
        {
            if (BackupRunQueue.Shared.IsBusy)
                return;
            holder?.End();
            holder = null;
            IsGuardingQuit = false;
        }

        /// <summary>Announces a finished run. Cancelled and interrupted runs stay quiet, as does a
        /// manual run while the app is active and a skip with nothing new to restore; a scheduled
        /// success announces only with its switch on, and a scheduled failure marks the badge.</summary>
        void Notify(BackupRun run, BackupSchedule schedule)
        {
            var scheduled = run.Trigger != BackupRunTrigger.Manual;
            // A manual run with a window active needs no balloon because the user sees it in the
            // app.
            if (run.Status is BackupRunStatus.Cancelled or BackupRunStatus.Interrupted
                || (!scheduled && IsAppActive))
                return;

            if (run.Status == BackupRunStatus.Skipped && run.Reason == "Schedule_nothing_new_to_restore")
                return;

            var success = run.Status == BackupRunStatus.Succeeded;
            // Manual successes always announce; scheduled ones only when the schedule asks.
            if (success && !schedule.NotifyOnSuccess && scheduled)
                return;
            if (!success && scheduled)
                MarkFailure();

            string title;
            if (schedule.IsSync)
                title = success ? "Schedule_notify_sync_completed"
                                : run.Status == BackupRunStatus.Skipped ? "Schedule_notify_sync_skipped" : "Schedule_notify_sync_failed";
            else
                title = success ? "Schedule_notify_backup_completed"
                                : run.Status == BackupRunStatus.Skipped ? "Schedule_notify_backup_skipped" : "Schedule_notify_backup_failed";

            string body;
            // While the passcode lock is on, the balloon shows no schedule name or detail.
            if (App.LocalPasscode.IsLocked) body = Localizer.Localized("Schedule_open_melsavel_to_see_more");
            else if (success && schedule.IsSync) body = string.Format(Localizer.Localized("Schedule_label_colon"), schedule.Name, schedule.RouteText);
            else if (success) body = string.Format(Localizer.Localized("Schedule_label_colon"),
                                                   schedule.Name,
                                                   string.Format(Localizer.Localized("Schedule_files_size"),
                                                                 run.Files.Count.ToString(CultureInfo.CurrentCulture),
                                                                 BackupRunner.Size(run.TotalSize)));
            else body = string.Format(Localizer.Localized("Schedule_label_colon"), schedule.Name, run.LocalizedReason ?? BackupRun.StatusTitle(run.Status));

            // The schedule and the run ride along for the balloon's click.
            ScheduleNotifications.PushBackupNotification(Localizer.Localized(title), body, schedule.Id, run.Id);
        }

        /// <summary>Whether one of the app's windows is active.</summary>
        static bool IsAppActive => WinApplication.Current?.Windows.Cast<System.Windows.Window>().Any(w => w.IsActive) == true;

        void MarkFailure()
        {
            // Saved, so the marker still shows after a relaunch.
            AppSetting.BackupSchedulesUnseenFailure = true;
            AppSetting.Save();
            FailureBadgeChanged?.Invoke();
        }

        public void FailureWasSeen()
        {
            // Skips the save and the event when nothing is marked.
            if (!HasUnseenFailure) return;
            AppSetting.BackupSchedulesUnseenFailure = false;
            AppSetting.Save();
            FailureBadgeChanged?.Invoke();
        }

        public bool HasUnseenFailure => AppSetting.BackupSchedulesUnseenFailure;

        bool isStarted, isChecking, needsCheck;
        FileStream? lockFile;
        DispatcherTimer? timer, checkTimer, dayTimer;
        ScheduleKeepAwake? holder;
    }
}
