/*
 * Drives one run of a sync schedule from its start to its recorded end. Start records the run,
 * writes the log header and arms a watchdog, then asks the session to prepare and then to plan.
 * Each of those callbacks returns early once the run has finished. CheckPlan compares the planned
 * pair shapes with the schedule's approved plan. It then either withdraws the approval and skips,
 * or hands the plan to the session's runner through RunPlan. The runner's callbacks keep the
 * stored run record, restored files and created databases current as pairs complete. Every path
 * ends in Finish, which sets the status, prunes backups, closes the log and calls back anyone
 * waiting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service.Sync;

namespace MelsaVel.Source.Service.Schedules;

internal sealed class SyncScheduleRunner : IScheduledRun
{
    public const string NothingNewReason = "Schedule_nothing_new_to_restore";

    public BackupSchedule Schedule { get; }
    public BackupRun Run { get; }
    public BackupRunLog Log { get; }
    public Action<BackupRun>? OnFinish { get; set; }

    private readonly BackupScheduleStore store = BackupScheduleStore.Shared;
    /// <summary>
    /// Owns preparing, planning and the runner that does the sync; Finish closes it.
    /// </summary>
    private readonly SyncScheduleSession session;
    /// <summary>
    /// Pairs the runner reported done, in the order they completed.
    /// </summary>
    private readonly List<SyncPair> donePairs = [];
    /// <summary>
    /// Completions passed to Interrupt; Finish calls each of them once.
    /// </summary>
    private List<Action> interruptWaiters = [];
    /// <summary>
    /// True from the moment RunPlan hands the plan to the runner until RunDidEnd; Stop and
    /// Interrupt go through the runner only while it is set.
    /// </summary>
    private bool isRunningPlan;
    private bool isCancelled;
    private bool isInterrupted;
    /// <summary>
    /// Set by the watchdog so that the Cancelled outcome its own Stop produces is not counted as a
    /// user cancel, and the run stays failed.
    /// </summary>
    private bool isTimedOut;
    private bool isFinished;
    private System.Windows.Threading.DispatcherTimer? watchdog;
    /// <summary>
    /// Set once the runner has been told to stop for a quit; RunDidEnd finishes an interrupted run
    /// as Interrupted only when this is set.
    /// </summary>
    private bool hasStoppedForQuit;
    /// <summary>
    /// Latest error message from the runner's notifications, used as the failure reason when a pair
    /// fails.
    /// </summary>
    private string? failure;
    /// <summary>
    /// Set only when some matched shape differed from its approved entry; while null there is
    /// nothing to re-sign after the run.
    /// </summary>
    private List<SyncPairShape>? plansToApprove;

    public SyncScheduleRunner(
        BackupSchedule schedule,
        BackupRunTrigger trigger,
        DateTime? scheduledFor)
    {
        Schedule = schedule;
        // StartedAt is stamped here, so the logged duration includes preparing and planning.
        var run = new BackupRun(schedule.Id, trigger, scheduledFor) { StartedAt = DateTime.Now };
        var path = BackupScheduleStore.Shared.LogPath(run);
        run.LogPath = path;
        Run = run;
        Log = new BackupRunLog(path, run.Id);
        this.session = new SyncScheduleSession(schedule);
    }

    /// <summary>
    /// Empty until the plan is running, since before then stopping costs nothing in the runner.
    /// </summary>
    public string StopConsequence => isRunningPlan ? session.Runner.StopConsequence : "";
    
    public void Start()
    {
        // Recorded first so the run exists in the store before any callback saves it again.
        this.store.Record(this.Run);
        this.WriteHeader();

        // Give the run a hard time limit. Walk away from a schedule and you
        // shouldn't come back to find it still restoring: a remote that has gone
        // silent stops sending bytes, which is exactly what would leave it there.
        this.watchdog = SyncMain.Every(43200, () =>
        {
            // Stopped first so the timeout acts once; a run that has already finished is left as
            // it is.
            this.watchdog?.Stop();
            if (this.isFinished) return;
            // Set before Stop so RunDidEnd does not mark the run cancelled; Fail has already put
            // it in the Dump phase, so it ends Failed.
            this.isTimedOut = true;
            this.Fail(BackupRunPhase.Dump, "Schedule_sync_took_longer",
                ScriptHookRunner.Duration(43200));
            this.Stop();
        });

        var log = this.Log;
        this.session.Log = line => log.Write(line);
        this.session.AddSecrets = secrets => log.AddSecrets(secrets);
        // Work folders are saved straight away so the stored run lists them even if it never
        // reaches Finish.
        this.session.MadeWorkFolder = folder =>
        {
            this.Run.TempPaths.Add(folder);
            this.store.Record(this.Run);
        };
        this.session.Prepare(problem =>
        {
            if (this.isFinished) return;
            if (problem is not null)
            {
                // Skip records a Preflight failure, which Finish turns into a Skipped status.
                this.Skip(problem);
                this.Finish();
                return;
            }

            if (this.session.Target is not { } target)
            {
                this.Skip(new SyncScheduleProblem("Schedule_choose_connection_syncs_into_to"));
                this.Finish();
                return;
            }

            // Nobody has looked at this plan, or the connections have since changed
            // under it. Either way there is nothing here to run.
            if (this.store.SyncNeedsApproval(this.Schedule, this.session.Source, target))
            {
                this.Skip(new SyncScheduleProblem(
                    this.Schedule.ApprovedPlan is null
                        ? "Schedule_not_approved_yet"
                        : "Schedule_changed_since_approved"));
                this.Finish();
                return;
            }

            // Planning runs only after the approval check has passed.
            this.session.Plan(planProblem =>
            {
                if (this.isFinished) return;
                if (planProblem is not null)
                {
                    // The problem's Skips flag picks Preflight, which ends as Skipped, or Dump,
                    // which ends as Failed.
                    this.Fail(
                        planProblem.Skips ? BackupRunPhase.Preflight : BackupRunPhase.Dump,
                        planProblem.Reason,
                        planProblem.Arguments.ToList());
                    this.Finish();
                    return;
                }
                this.CheckPlan();
            });
        });
    }
    
    private void CheckPlan()
    {
        // Only the first blocker across all planned items is reported.
        var issue = this.session.Planned
            .SelectMany(item => item.Plan.Blockers)
            .FirstOrDefault();
        if (issue.Message is { } blocker)
        {
            this.Skip(new SyncScheduleProblem("Sync_blocked", blocker));
            this.Finish();
            return;
        }

        // With no approved plan, every shape lands in changes as not in the plan.
        var approved = this.Schedule.ApprovedPlan ?? [];
        var changes = new List<string>();
        var matched = new List<SyncPairShape>();
        var adjusted = false;

        foreach (var shape in this.session.Shapes)
        {
            // Shapes are matched to approved entries by Source alone; the first match wins.
            var expected = approved.FirstOrDefault(item => item.Source == shape.Source);
            if (expected is null)
            {
                changes.Add(string.Format(Localizer.Localized("Schedule_log_not_in_plan_approved"), shape.Source, shape.Target));
                continue;
            }

            // When the target ignores case, "Sales" and "sales" count as the same target.
            var targetMatches = this.session.TargetIgnoresCase
                ? expected.Target.ToLowerInvariant() == shape.Target.ToLowerInvariant()
                : expected.Target == shape.Target;
            if (!targetMatches)
            {
                changes.Add(string.Format(Localizer.Localized("Schedule_log_goes_into_approved"), shape.Source, shape.Target, expected.Target));
                continue;
            }

            // Whether this schedule created the shape's target database on an earlier run, which
            // Changes takes into account.
            var made = this.Schedule.MadeDatabases.Contains(this.session.MadeKey(shape.Target));
            foreach (var detail in shape.Changes(expected, made))
            {
                changes.Add(string.Format(Localizer.Localized("Schedule_log_pair_change"), shape.Source, shape.Target, detail));
            }
            
            // A shape can differ from its approved entry without any listed change; that sets
            // adjusted, so the plan is re-signed after a clean run.
            var signed = shape.Approved(expected);
            matched.Add(signed);
            if (!signed.Equals(expected)) adjusted = true;
        }

        // Any change stops the whole run before anything syncs.
        if (changes.Count > 0)
        {
            foreach (var change in changes) this.Log.Write(change);
            // Withdraw the approval that was checked, and only that one. Whatever
            // is there by the time this lands is somebody else's.
            var check = this.Schedule.ApprovedFingerprint;
            // The fingerprint is captured outside the update and compared inside it against the
            // stored schedule.
            this.store.Update(this.Schedule.Id, schedule =>
            {
                if (schedule.ApprovedFingerprint != check) return;
                schedule.ApprovedFingerprint = null;
                schedule.ApprovalWithdrawn = new SyncApprovalWithdrawal(DateTime.Now, changes.ToList());
            });
            this.Skip(new SyncScheduleProblem("Schedule_changed_since_approved"));
            this.Finish();
            return;
        }

        // The plan to sign afterwards is the matched shapes, followed by the
        // approved ones this run did not plan.
        if (adjusted)
        {
            // For example, approved A, B, C with A planned as A' and B unchanged gives A', B, C.
            var planned = new HashSet<string>(matched.Select(shape => shape.Source));
            this.plansToApprove = [..matched, ..approved.Where(shape => !planned.Contains(shape.Source))];
        }
        this.RunPlan();
    }

    private void RunPlan()
    {
        var runner = this.session.Runner;
        // The runner polls this to learn it should stop.
        runner.Stops = () => this.isInterrupted || this.isFinished;
        runner.Notify = (message, state) =>
        {
            // Only errors are kept, and a later error replaces an earlier one.
            if (state == SyncNotificationState.Error) this.failure = message;
        };
        runner.AsksToRestoreBackup = (backup, answer) =>
        {
            // Backups are restored unless the app is quitting.
            if (this.isInterrupted)
            {
                answer(false);
                return;
            }
            this.Log.Write(string.Format(Localizer.Localized("Schedule_log_backup_goes_back"), backup));
            answer(true);
        };
        runner.MadeBackup = (pair, path) => this.AddBackup(path, pair);
        runner.PairDone = this.PairDidSync;

        // The key is added only while the stored schedule still targets the same connection, and
        // only once.
        runner.MadeDatabase = pair =>
            this.store.Update(this.Schedule.Id, schedule =>
            {
                if (!this.session.IsSameTarget(schedule)) return;
                var key = this.session.MadeKey(pair.Target.Database, schedule);
                if (!schedule.MadeDatabases.Contains(key)) schedule.MadeDatabases.Add(key);
            });
        
        runner.Ended = this.RunDidEnd;
        // Work folders and backups in progress stay in TempPaths only while they exist, and each
        // change is saved.
        runner.MadeWorkFolder = folder => { this.Run.TempPaths.Add(folder); this.SaveWhileRunning(); };
        runner.RemovedWorkFolder = folder =>
        {
            this.Run.TempPaths.RemoveAll(path => path == folder);
            this.SaveWhileRunning();
        };
        runner.StartedBackup = backup =>
        {
            this.Run.TempPaths.Add(backup);
            this.SaveWhileRunning();
        };
        runner.EndedBackup = backup =>
        {
            this.Run.TempPaths.RemoveAll(path => path == backup);
            this.SaveWhileRunning();
        };
        runner.WroteBackup = (pair, file) => this.AddBackup(file, pair);

        this.isRunningPlan = true;
        runner.Run(this.session.Planned);
    }

    // Each finished pair is written down then: a run the connection gives out on
    // partway through still needs to restore what it finished, the next time.
    private void PairDidSync(SyncPair pair)
    {
        // Synced is rebuilt each time as the target databases in completion order.
        this.donePairs.Add(pair);
        this.Run.Synced = this.donePairs.Select(item => item.Target.Database).ToList();

        var pattern = this.session.Pattern(pair);
        // A pair with no pattern, or no taken files for it, leaves the schedule untouched.
        if (pattern is null || !this.session.TakenFiles.TryGetValue(pattern, out var taken)) return;

        this.store.Update(this.Schedule.Id, schedule =>
        {
            // Stored only while the schedule still targets the same connection.
            if (this.session.IsSameTarget(schedule)) schedule.RestoredFiles[pattern] = taken.Clone();
        });
    }

    private void RunDidEnd(List<SyncPairOutcome> outcomes)
    {
        this.isRunningPlan = false;
        // If the quit stop has not completed yet, its own callback in Interrupt finishes the run.
        if (this.isInterrupted)
        {
            if (this.hasStoppedForQuit) this.Finish(BackupRunStatus.Interrupted);
            return;
        }
        if (this.isFinished) return;

        // A failed pair outranks a cancelled one; a cancel caused by the watchdog leaves the run
        // failed.
        if (outcomes.Contains(SyncPairOutcome.Failed))
            if (failure is { } message)
                this.Fail(BackupRunPhase.Dump, "{0}", message);
            else
                this.Fail(BackupRunPhase.Dump, "Schedule_sync_failed");
        else if (outcomes.Contains(SyncPairOutcome.Cancelled) && !this.isTimedOut)
            this.isCancelled = true;

        // The approval is worth keeping only when the whole of what it names
        // completed.
        if (!this.Run.FailedPhase.HasValue && !this.isCancelled) this.ApproveWhatRan();
        this.Finish();
    }
    
    public void Cancel()
    {
        // Status becomes Cancelled through Finish, even though Stop may finish later via
        // RunDidEnd.
        if (this.isFinished) return;
        this.isCancelled = true;
        this.Stop();
    }

    private void Stop()
    {
        // While the runner works, cancelling it leads to RunDidEnd, which finishes the run; before
        // the plan runs, the run finishes here and any pending prepare or plan callback returns on
        // isFinished.
        if (this.isRunningPlan && this.session.Runner.IsWorking)
        {
            this.session.Runner.Cancel();
            return;
        }
        this.Finish();
    }
    
    /// Stops this run and calls <paramref name="completion"/> once the run is
    /// over, successful or not. Used when the app is closing.
    public void Interrupt(Action completion)
    {
        if (this.isFinished)
        {
            completion();
            return;
        }
        // Added before the isInterrupted check, so a repeated call still gets its completion.
        this.interruptWaiters.Add(completion);
        if (this.isInterrupted) return;
        this.isInterrupted = true;
        this.Log.Write(Localizer.Localized("Schedule_quit_while_sync_ran"));
        this.Run.Reason = "Schedule_quit_while_sync_ran";
        this.Run.ReasonArguments = [];
        // A running job gets a stop, other runner work gets a cancel, and anything else finishes
        // at once.
        if (this.isRunningPlan && this.session.Runner.IsJobRunning)
        {
            this.session.Runner.Stop(() =>
            {
                this.hasStoppedForQuit = true;
                // While the runner is still active, the end of the run finishes it.
                if (!this.session.Runner.IsActive) this.Finish(BackupRunStatus.Interrupted);
            });
            return;
        }
        if (this.isRunningPlan && this.session.Runner.IsWorking)
        {
            this.hasStoppedForQuit = true;
            this.session.Runner.Cancel();
            return;
        }
        this.Finish(BackupRunStatus.Interrupted);
    }

    private void WriteHeader()
    {
        // "G" gives the current culture's short date with long time.
        static string Date(DateTime date) =>
            date.ToString("G", CultureInfo.CurrentCulture);

        var fields = new List<string>
        {
            "MelsaVel 27.4.1 (418)",
            string.Format(Localizer.Localized("Schedule_log_schedule"), Schedule.Name),
            string.Format(Localizer.Localized("Schedule_log_started"), Date(Run.StartedAt)),
        };
        switch (Run.Trigger)
        {
            case BackupRunTrigger.Scheduled:
                // Falls back to the start time when no scheduled time was given.
                fields.Add(string.Format(Localizer.Localized("Schedule_log_scheduled_for"), Date(Run.ScheduledFor ?? Run.StartedAt)));
                break;
            case BackupRunTrigger.CatchUp:
                fields.Add(string.Format(Localizer.Localized("Schedule_log_catching_up_sync"), Date(Run.ScheduledFor ?? Run.StartedAt)));
                break;
            case BackupRunTrigger.Manual:
                fields.Add(Localizer.Localized("Schedule_log_run_by_hand"));
                break;
        }
        fields.Add(string.Format(Localizer.Localized("Schedule_log_sync"), Schedule.RouteText));
        this.Log.WriteHeader(fields);
    }
    
    /// <param name="prunes">
    /// Whether this run succeeded, so old backups may be pruned.
    /// </param>
    private void KeepBackups(bool prunes)
    {
        var now = DateTime.Now;
        var files = BackupProducedFile.Adding(
            this.Run.Files.Select(file => new BackupProducedFile(
                this.Run.Id,
                file.Path,
                file.Size,
                now,
                true)),
            this.store.ProducedFiles(this.Schedule.Id));

        // Pruning needs both a successful run and a keep count on the target.
        if (prunes &&
            this.Schedule.Target?.KeepBackups is { } keepCount)
            foreach (var file in BackupProducedFile.FilesToPrune(
                         files.Where(item => item.IsSync == true).ToList(),
                         keepCount,
                         this.Run.Id))
            {
                if (!file.IsAtItsPath)
                {
                    // In the index with nothing behind it. Deleting would complain
                    // every run, and the file's row already says it is gone.
                    files.RemoveAll(item => item.Equals(file));
                    continue;
                }
                try
                {
                    File.Delete(file.Path);
                    // The row leaves the index only once the delete succeeded; a failed delete
                    // keeps it listed and logs why.
                    files.RemoveAll(item => item.Path == file.Path);
                    this.Log.Write(string.Format(Localizer.Localized("Schedule_log_removed_old_backup"), file.Path));
                }
                catch (Exception ex)
                {
                    this.Log.Write(string.Format(Localizer.Localized("Schedule_log_old_backup_couldnt_be_removed"), file.Path, ex.Message));
                }
            }

        // Saved even without pruning, so this run's files are always indexed.
        this.store.SetProducedFiles(files, this.Schedule.Id);
    }

    // Records the plan that ran as the approved one, unless the approval changed
    // while it ran.
    private void ApproveWhatRan()
    {
        // Acts only when CheckPlan found an adjusted shape and a target is known.
        if (this.plansToApprove is not { } shapes || this.session.Target is not { } target) return;
        var source = this.session.Source;
        var check = this.Schedule.ApprovedFingerprint;
        var signed = false;
        this.store.Update(this.Schedule.Id, schedule =>
        {
            // Both checks run against the stored schedule inside the update, so a changed approval
            // or changed connections leave it alone.
            if (schedule.ApprovedFingerprint != check ||
                this.store.SyncNeedsApproval(schedule, source, target)) return;
            schedule.ApprovedPlan = shapes.Select(shape => shape.Clone()).ToList();
            schedule.ApprovedFingerprint = this.store.SyncFingerprint(schedule, source, target, shapes);
            signed = true;
        });
        if (signed) this.Log.Write(Localizer.Localized("Schedule_log_approved_plan_has_target"));
    }

    /// <summary>
    /// Preflight is the phase Finish reports as Skipped.
    /// </summary>
    private void Skip(SyncScheduleProblem problem) => this.Fail(BackupRunPhase.Preflight, problem.Reason, problem.Arguments.ToList());
    
    private void Fail(BackupRunPhase phase, string reason, params string[] arguments) =>
        this.Fail(phase, reason, arguments.ToList());
    
    private void Fail(BackupRunPhase phase, string reason, List<string> arguments)
    {
        // The first failure's phase and reason are kept; later ones are only logged.
        if (!this.Run.FailedPhase.HasValue)
        {
            this.Run.FailedPhase = phase;
            this.Run.Reason = reason;
            this.Run.ReasonArguments = arguments;
        }
        this.Log.Write(BackupRun.Localized(reason, arguments));
    }

    private void AddBackup(string path, SyncPair pair)
    {
        // The path stops being temporary once it is a backup; a path already in Files is not added
        // twice.
        this.Run.TempPaths.RemoveAll(item => item == path);
        if (this.Run.Files.Any(file => file.Path == path)) return;
        long size = 0;
        try
        {
            // Size stays 0 when the file cannot be read.
            size = new FileInfo(path).Length;
        }
        catch
        {
        }
        this.Run.Files.Add(new BackupRun.File(pair.Target.Database, path, size));
        this.SaveWhileRunning();
    }

    // Keeps the run's record current while it runs.
    private void SaveWhileRunning()
    {
        // No saving after Finish or once the schedule has been removed.
        if (this.isFinished || this.store.Schedule(this.Schedule.Id) is null) return;
        this.store.Record(this.Run);
    }
    
    private void Finish(BackupRunStatus? status = null)
    {
        // Finish runs once; every later call returns here.
        if (this.isFinished) return;
        this.isFinished = true;
        this.watchdog?.Stop();
        this.session.Close();
        // Cleared before the final record, as nothing is in progress any more.
        this.Run.TempPaths = [];
        // An explicit status wins; otherwise cancelled comes before skipped, skipped before
        // failed, and failed before succeeded.
        this.Run.Status = status ?? (this.isCancelled ? BackupRunStatus.Cancelled :
            this.Run.FailedPhase == BackupRunPhase.Preflight ? BackupRunStatus.Skipped :
            this.Run.FailedPhase.HasValue ? BackupRunStatus.Failed : BackupRunStatus.Succeeded);
        var end = DateTime.Now;
        this.Run.EndedAt = end;

        // Read what is still in settings rather than through the original object,
        // which has gone stale if the schedule was removed mid-run: a schedule
        // that no longer exists has nothing to prune.
        var exists = this.store.Schedule(this.Schedule.Id) is not null;
        if (exists) this.KeepBackups(this.Run.Status == BackupRunStatus.Succeeded);

        // Reported as at least one second.
        var duration = ScriptHookRunner.Duration(Math.Max(1, (end - this.Run.StartedAt).TotalSeconds));
        this.Log.Write(string.Format(Localizer.Localized("Schedule_log_status_after"), BackupRun.StatusTitle(this.Run.Status), duration));
        this.Log.Close();
        if (exists) this.store.Record(this.Run);

        this.OnFinish?.Invoke(this.Run);
        // The list is swapped out before the calls, so each waiter runs once.
        var waiters = this.interruptWaiters;
        this.interruptWaiters = [];
        foreach (var waiter in waiters)
        {
            waiter();
        }
    }
}
