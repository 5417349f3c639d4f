/*
 * Drives the backup schedules list and its detail pane inside the welcome window, and is the host
 * that both views call back into. The constructor links both views to this controller, subscribes
 * to store, run queue, scheduler, connection and license events, and restores the remembered
 * selection; Detach must be called to remove those static subscriptions again. Selection changes
 * save the detail form's pending text, persist the chosen id to the app settings, and then update
 * the list and the detail. Running, enabling and approving pass through approval checks: a cached
 * answer that is refreshed asynchronously for row display, and modal approval sheets with safe
 * mode confirmation that write the fingerprint and approved parts back through the store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using MelsaVel.Source.Models;
using MelsaVel.Source.Models.Setting;
using MelsaVel.Source.Service;
using MelsaVel.Source.Service.Schedules;
using MelsaVel.Source.Service.Sync;
using MelsaVel.Source.Windows.Sync;
using MelsaVel.Source.Windows.Workspace;

namespace MelsaVel.Source.Windows.Schedules
{
    /// <summary>
    /// Owns the list and the detail pane while backup schedules are shown in
    /// the welcome window.
    /// </summary>
    internal sealed class WelcomeBackupsController : IBackupScheduleHost
    {
        /// <summary>
        /// The list created by the constructor, with its Controller set to this instance.
        /// </summary>
        public BackupSchedulesView ListView { get; }

        public BackupScheduleDetailView Detail { get; }

        /// <summary>
        /// The same object as Detail, exposed only as a FrameworkElement for placement in the
        /// window.
        /// </summary>
        public FrameworkElement DetailHost => Detail;

        /// <summary>
        /// Set by Apply. It decides whether moved-aside files are reported, whether a failure badge
        /// is cleared at once, and whether the search box is told when ClearSearch empties it.
        /// </summary>
        public bool IsBackups { get; private set; }

        /// <summary>id of the schedule the detail pane shows.</summary>
        public Guid? SelectedID { get; private set; }

        /// <summary>
        /// Set by the host. NewSchedule calls it to prefill a new schedule from the connection
        /// chosen elsewhere; a null delegate or a null result means the schedule starts blank.
        /// </summary>
        public Func<Connection> SelectedConnection { get; set; }

        /// <summary>
        /// Kept while other pages are shown and applied to the list again by Apply(true). Filter
        /// turns null into an empty string, so ClearSearch can always lowercase it.
        /// </summary>
        private string schedulesSearch = "";

        /// <summary>
        /// Cache behind Approval. It holds one entry per schedule id, each with the schedule
        /// snapshot and the generation it was asked for, plus the last known answer.
        /// </summary>
        private readonly Dictionary<Guid, ApprovalEntry> approvals = new Dictionary<Guid, ApprovalEntry>();

        /// <summary>
        /// ConnectionsChanged increments this. An entry with another generation is asked again, and
        /// its old answer keeps being returned until the new one arrives.
        /// </summary>
        private int approvalsGeneration;

        public string SearchText => schedulesSearch;

        public static string SearchPlaceholder => Localizer.Localized("Schedule_search_placeholder");

        /// <summary>
        /// Adding is allowed unless the shared store is read-only.
        /// </summary>
        public bool CanAddSchedule => !store.IsReadOnly;

        public event Action<string> SearchTextReset;

        public event Action<bool> AddEnabledChanged;

        public event Action<bool> BadgeChanged;

        /// <summary>
        /// A badge only appears while another page is shown and the scheduler still holds an unseen
        /// failure.
        /// </summary>
        public bool ShowsBadge => !IsBackups && BackupScheduler.Shared.HasUnseenFailure;

        public WelcomeBackupsController()
        {
            // Both views are created here and linked to this controller before anything is loaded
            // or selected, because both call back into it.
            ListView = new BackupSchedulesView();
            Detail = new BackupScheduleDetailView();
            ListView.Controller = this;
            Detail.Backups = this;
            // The remembered selection is stored in the app settings as a string; an empty or
            // unparsable value leaves SelectedID null.
            if (Guid.TryParse(AppDelegate.AppSetting.WelcomeSelectedBackupSchedule, out var id))
            {
                SelectedID = id;
            }
            // These are static events, so they hold this instance until Detach removes every
            // handler; the three connection events share one handler.
            BackupScheduleStore.SchedulesChanged += SchedulesChanged;
            BackupScheduleStore.RunsChanged += RunsChanged;
            BackupRunQueue.QueueChanged += QueueChanged;
            BackupScheduler.FailureBadgeChanged += FailureBadgeChanged;
            ConnectionService.ConnectionsChanged += ConnectionsChanged;
            ConnectionService.SourcesChanged += ConnectionsChanged;
            ConnectionService.ConfigurationGlobalSafeMode += ConnectionsChanged;
            LicensePolicy.Changed += LicensePolicyChanged;
            // The hosting window is only known once the list is loaded, so activation tracking
            // starts from the Loaded event.
            ListView.Loaded += (sender, args) => ObserveWindow();
            // The list is filled before the remembered selection is checked against the store.
            ListView.Reload();

            // A remembered id whose schedule no longer exists is dropped and the first schedule is
            // taken instead. With no schedules, the selection stays null and the detail shows
            // nothing. Unlike Select, this does not write the setting back.
            if (SelectedID is Guid selected && store.Schedule(selected) == null)
            {
                SelectedID = null;
            }
            if (SelectedID == null)
            {
                SelectedID = store.Schedules.FirstOrDefault()?.Id;
            }
            ListView.Select(SelectedID);
            Detail.Show(SelectedID is Guid selectedID ? store.Schedule(selectedID) : null);
        }

        /// <summary>Drops the eventing when the welcome window closes, which otherwise
        /// keeps it alive forever.</summary>
        public void Detach()
        {
            BackupScheduleStore.SchedulesChanged -= SchedulesChanged;
            BackupScheduleStore.RunsChanged -= RunsChanged;
            BackupRunQueue.QueueChanged -= QueueChanged;
            BackupScheduler.FailureBadgeChanged -= FailureBadgeChanged;
            ConnectionService.ConnectionsChanged -= ConnectionsChanged;
            ConnectionService.SourcesChanged -= ConnectionsChanged;
            ConnectionService.ConfigurationGlobalSafeMode -= ConnectionsChanged;
            LicensePolicy.Changed -= LicensePolicyChanged;
            // Only the window hooked by ObserveWindow has an Activated handler to remove.
            if (observedWindow != null)
            {
                observedWindow.Activated -= WindowActivated;
                observedWindow = null;
            }
        }

        /// <summary>
        /// Every use reads the shared store again instead of keeping its own reference.
        /// </summary>
        private static BackupScheduleStore store => BackupScheduleStore.Shared;

        /// <summary>
        /// Falls back to the detail pane's window when the list is in none. It is null when neither
        /// is, and several callers return early in that case.
        /// </summary>
        private Window Owner => Window.GetWindow(ListView) ?? Window.GetWindow(Detail);

        /// <summary>Whether the scheduler of this instance is the one that runs schedules.</summary>
        public bool RunsHere => BackupScheduler.Shared.IsRunningSchedules;

        /// <summary>Running a schedule needs the scheduler that runs them, a store that is not
        /// read-only, and the feature not disabled by the license.</summary>
        public bool CanRun => RunsHere && !store.IsReadOnly && !LicensePolicy.IsDisabled(LicenseFeature.ScheduledBackup);

        /// <summary>
        /// Called when the welcome window switches to or away from the schedules. Switching to them
        /// re-applies the kept search, refreshes the Add button, marks failures as seen with the
        /// badge cleared, and queues a check for moved-aside files through SyncMain.Async.
        /// </summary>
        public void Apply(bool isBackups)
        {
            IsBackups = isBackups;
            if (isBackups)
            {
                ListView.Filter = schedulesSearch;
                AddEnabledChanged?.Invoke(CanAddSchedule);
                BackupScheduler.Shared.FailureWasSeen();
                BadgeChanged?.Invoke(false);
                SyncMain.Async(TellMovedAsideFiles);
            }
            else
            {
                // On other pages the badge tracks whether a failure is still unseen.
                BadgeChanged?.Invoke(BackupScheduler.Shared.HasUnseenFailure);
            }
        }

        public void Focus() => ListView.Focus();

        /// <summary>
        /// The window whose Activated event is hooked, so that loading into another window, or
        /// Detach, can unhook it.
        /// </summary>
        private Window observedWindow;

        /// <summary>The window is only known once the list has been loaded into it.</summary>
        private void ObserveWindow()
        {
            var window = Window.GetWindow(ListView);
            // Loaded can fire again, for example after the list is re-parented; the same window is
            // never hooked twice, and a different one replaces the old hook.
            if (window == null || window == observedWindow) return;
            if (observedWindow != null) observedWindow.Activated -= WindowActivated;
            observedWindow = window;
            window.Activated += WindowActivated;
        }

        /// <summary>
        /// Checking on each activation means files moved aside while the window was in the
        /// background are reported when it comes forward.
        /// </summary>
        private void WindowActivated(object sender, EventArgs args)
        {
            SyncMain.Async(TellMovedAsideFiles);
        }

        /// <summary>
        /// Raised by the scheduler. While schedules are shown, the failure counts as seen at once,
        /// so the badge never appears on the page being looked at.
        /// </summary>
        private void FailureBadgeChanged()
        {
            if (IsBackups)
            {
                BackupScheduler.Shared.FailureWasSeen();
                BadgeChanged?.Invoke(false);
            }
            else
            {
                BadgeChanged?.Invoke(BackupScheduler.Shared.HasUnseenFailure);
            }
        }

        /// <summary>Mentions schedule files that could not be read and were moved aside.
        /// Shown once each, and only while the backups are shown in the active window.</summary>
        private void TellMovedAsideFiles()
        {
            if (!IsBackups) return;
            // When the session is quiet or the app is locked, the method returns before forgetting
            // anything, so the files are still reported on a later check.
            if (ScheduledTaskSession.Shared.IsQuiet || App.LocalPasscode.IsLocked) return;
            // Only when this window is on screen.
            var owner = Owner;
            // All three conditions must hold: a window exists, it is active, and the list is
            // visible.
            if (owner == null || !owner.IsActive || !ListView.IsVisible) return;
            // Copied into a list first, so the alert text is built from the same paths that were
            // forgotten.
            var paths = store.MovedAsideURLs.ToList();
            if (paths.Count == 0) return;
            // Forgotten before being said, so closing the alert never asks about them again.
            store.ForgetMovedAsideURLs(paths);
            // Each path becomes its own localized sentence, and the sentences are separated by
            // blank lines; two paths give two paragraphs.
            var names = string.Join("\n\n", paths.Select(path => string.Format(Localizer.Localized("Schedule_moved_unreadable_file"), path)));
            new SyncAlertWindow(owner,
                                Localizer.Localized("Schedule_some_couldnt_be_read"),
                                names,
                                [Localizer.Localized("Ok")],
                                null).Ask();
        }

        /// <summary>
        /// fromList is true when the list itself made the selection, so it is not told to select
        /// again. Pending text in the detail form is saved first so the edit lands on the schedule
        /// being left.
        /// </summary>
        public void Select(Guid? id, bool fromList = false)
        {
            Detail.Form.SaveText();
            SelectedID = id;
            // A null id stores an empty string, which Guid.TryParse in the constructor rejects, so
            // the next start has no remembered selection.
            AppDelegate.AppSetting.WelcomeSelectedBackupSchedule = id?.ToString() ?? "";
            AppDelegate.AppSetting.Save();
            if (!fromList)
            {
                ListView.Select(id);
            }
            // The detail shows nothing when the id is null or its schedule has gone.
            Detail.Show(id is Guid selected ? store.Schedule(selected) : null);
        }

        /// <summary>Shows one schedule, and one of its runs when one is given.</summary>
        public void Show(Guid scheduleID, Guid? runID)
        {
            // The pending text edit is saved before the selection changes.
            Detail.Form.SaveText();
            // An unknown schedule id does nothing beyond the text save that has already happened.
            var schedule = store.Schedule(scheduleID);
            if (schedule == null) return;
            // Clear whatever stale search was still in the box before everything
            // else, so the schedule about to be selected is in the list.
            ClearSearch(schedule);
            SelectedID = scheduleID;
            AppDelegate.AppSetting.WelcomeSelectedBackupSchedule = scheduleID.ToString();
            AppDelegate.AppSetting.Save();
            // The search has already been cleared if needed, so the list can find the row to
            // select.
            ListView.Select(scheduleID);
            // The schedule is read again so the detail gets the stored copy; runID lets the detail
            // open on one run of it.
            Detail.Show(store.Schedule(scheduleID), runID);
        }

        /// <summary>Drops the filter when it would hide the schedule about to be shown,
        /// so a create or a notification never lands somewhere the list stops showing.</summary>
        private void ClearSearch(BackupSchedule schedule)
        {
            // This is case-insensitive containment on the name only. A search "db" keeps a
            // schedule named "Nightly DB" and is cleared for one named "Weekly"; a non-empty
            // search is always cleared for an empty name.
            var search = schedulesSearch.ToLowerInvariant();
            if (search.Length > 0 && !schedule.Name.ToLowerInvariant().Contains(search))
            {
                schedulesSearch = "";
                // The search box is told only while schedules are shown; otherwise only the kept
                // text and the list filter are cleared, and Apply later hands the empty text to
                // the list.
                if (IsBackups)
                {
                    SearchTextReset?.Invoke("");
                }
                ListView.Filter = "";
            }
        }

        public void Filter(string text)
        {
            // Null becomes empty, so the ToLowerInvariant call in ClearSearch cannot hit null.
            schedulesSearch = text ?? "";
            ListView.Filter = schedulesSearch;
        }

        private void SchedulesChanged()
        {
            // The store changed, so the list is reloaded and moved-aside files are checked again.
            ListView.Reload();
            SyncMain.Async(TellMovedAsideFiles);
            // The selected schedule vanished: the selection moves to the first schedule (or null)
            // through Select, which also saves it. This branch returns before the Add button is
            // refreshed.
            if (SelectedID is Guid selected && store.Schedule(selected) == null)
            {
                Select(store.Schedules.FirstOrDefault()?.Id);
                return;
            }
            else if (SelectedID is Guid current && store.Schedule(current) is BackupSchedule refreshed && refreshed != Detail.Form.Schedule)
            {
                Detail.Show(refreshed);
            }
            else if (SelectedID == null)
            {
                Detail.Show(null);
            }
            // Read-only state may have changed with the store, so the Add button follows it while
            // schedules are shown.
            if (IsBackups)
            {
                AddEnabledChanged?.Invoke(CanAddSchedule);
            }
        }

        /// <summary>
        /// The schedule id is not used; every row and the detail's history are refreshed.
        /// </summary>
        private void RunsChanged(Guid scheduleID)
        {
            ListView.RefreshRows();
            Detail.ReloadHistory();
        }

        /// <summary>
        /// A queue change can move any schedule between queued, running and idle, which RowState
        /// reports, so all rows are refreshed.
        /// </summary>
        private void QueueChanged()
        {
            ListView.RefreshRows();
            Detail.ReloadHistory();
        }

        /// <summary>Changes to connections made elsewhere reach this window through
        /// these events.</summary>
        private void ConnectionsChanged(object sender, EventArgs args)
        {
            // An edited connection may change what is approved; ask again next time.
            approvalsGeneration += 1;
            // The generation bump above makes the next Approval call for each schedule ask again.
            // The queued row refresh triggers those calls, and the form is reshown with its
            // current schedule.
            SyncMain.Async(() =>
            {
                ListView.RefreshRows();
                if (Detail.Form.Schedule is BackupSchedule schedule) Detail.Form.Show(schedule);
            });
        }

        /// <summary>An admin's change to what this user may run can land while the window is open,
        /// and would otherwise stay invisible.</summary>
        private void LicensePolicyChanged(object sender, EventArgs args)
        {
            // Both the detail and the rows are rebuilt, because CanRun and the disabled checks
            // read the license policy.
            Detail.Show(SelectedID is Guid selected ? store.Schedule(selected) : null);
            ListView.RefreshRows();
        }

        /// <summary>
        /// Rows take their state from RowState when they refresh, so an edited schedule's row
        /// follows its new values.
        /// </summary>
        public void ScheduleDidChange(BackupSchedule schedule) => ListView.RefreshRows();

        /// <summary>Why this schedule cannot run unattended, empty when it can.</summary>
        public List<string> Problems(BackupSchedule schedule) => BackupScheduleChecks.Problems(schedule);

        /// <summary>Whether the schedule is known not to be approved.</summary>
        public bool NeedsApproval(BackupSchedule schedule) => Approval(schedule) == false;

        /// <summary>Whether the schedule is approved, kept per schedule until a connection
        /// changes. Null when that cannot be said yet; the answer arrives later through
        /// ApprovalsChanged.</summary>
        public bool? Approval(BackupSchedule schedule)
        {
            // A cached answer counts only when its generation is current and its snapshot compares
            // equal, with ==, to the schedule passed in; an edit or a connection change therefore
            // leads to a new ask.
            if (approvals.TryGetValue(schedule.Id, out var entry) && entry.Generation == approvalsGeneration && entry.Schedule == schedule)
            {
                return entry.Approved;
            }
            // The entry keeps schedule.Clone() as its snapshot. It carries the previous answer
            // over, so a re-ask keeps showing the old state instead of falling back to unknown.
            var asked = new ApprovalEntry(schedule.Clone(), approvalsGeneration, entry?.Approved);
            approvals[schedule.Id] = asked;
            // The answer is applied only if this entry is still the one stored for the id, so an
            // older request that finishes late cannot overwrite a newer one. An error counts as
            // unknown (null). Rows and ApprovalsChanged listeners hear of it only when the value
            // actually changed.
            SyncMain.Then(ApprovalAsync(schedule), (bool? approved, SyncError error) =>
            {
                if (!approvals.TryGetValue(asked.Schedule.Id, out var current) || current != asked) return;
                bool? value = error == null ? approved : (bool?)null;
                var changed = asked.Approved != value;
                asked.Approved = value;
                if (changed)
                {
                    ListView.RefreshRows();
                    ApprovalsChanged?.Invoke(asked.Schedule.Id);
                }
            });
            // Returns the carried-over answer now, or null on a first ask.
            return asked.Approved;
        }

        public event Action<Guid> ApprovalsChanged;

        /// <summary>Whether the schedule is approved. Null when there is no connection to
        /// approve for, or nothing in safe mode to approve.</summary>
        public async Task<bool?> ApprovalAsync(BackupSchedule schedule)
        {
            // Sync schedules are judged by the destination connection and, when no source folder
            // is set, the source connection too; the store decides from populated copies. A
            // missing target or connection leaves nothing to approve for, which gives null.
            if (schedule.IsSync)
            {
                if (schedule.Target is not SyncScheduleTarget target) return null;
                var targetConnection = store.Connection(target.Connection);
                if (targetConnection == null) return null;
                Connection source = null;
                if (schedule.SourceFolder == null)
                {
                    if (schedule.Connection is not BackupConnectionRef reference) return null;
                    var sourceConnection = store.Connection(reference);
                    if (sourceConnection == null) return null;
                    source = await BackupScheduleChecks.PopulatedCopyAsync(sourceConnection);
                }
                var targetModel = await BackupScheduleChecks.PopulatedCopyAsync(targetConnection);
                return !store.SyncNeedsApproval(schedule, source, targetModel);
            }
            if (schedule.Connection is not BackupConnectionRef connectionRef) return null;
            if (store.Connection(connectionRef) is not Connection connection) return null;
            var model = await BackupScheduleChecks.PopulatedCopyAsync(connection);
            // With safe mode off, or any lower value, there is nothing to approve, so the result
            // is null rather than true.
            if (model.SafeMode <= (int)SafeModeStyle.Off) return null;
            return !store.NeedsApproval(schedule, model);
        }

        /// <summary>What one schedule shows for its state, taken from what a row asks
        /// rather than from a listener, because sorting and filtering would leave those.</summary>
        public BackupScheduleRowState RowState(BackupSchedule schedule)
        {
            // The order sets precedence: running, then queued, then the problems of an enabled
            // schedule, then the latest run.
            var queue = BackupRunQueue.Shared;
            if (queue.IsRunning(schedule.Id)) return BackupScheduleRowState.Running;
            if (queue.IsQueued(schedule.Id)) return BackupScheduleRowState.Queued;
            if (schedule.IsEnabled)
            {
                // Only enabled schedules report problems and missing approval; a disabled one
                // falls through to its last run.
                var problems = Problems(schedule).Select(problem => Localizer.Localized(problem)).ToList();
                if (NeedsApproval(schedule))
                {
                    // A sync schedule with no approved plan has never been approved; otherwise, a
                    // schedule that needs approval is reported as changed since it was approved.
                    problems.Add(schedule.IsSync && schedule.ApprovedPlan == null
                        ? Localizer.Localized("Schedule_not_approved_yet")
                        : Localizer.Localized("Schedule_changed_since_approved"));
                }
                // One reason is shown as it is; several become bulleted lines, so two problems A
                // and B give "• A\n• B".
                if (problems.Count == 1) return BackupScheduleRowState.Attention(problems[0]);
                if (problems.Count > 1) return BackupScheduleRowState.Attention(string.Join("\n", problems.Select(reason => "• " + reason)));
            }
            var latest = store.LatestRun(schedule.Id);
            // A schedule without runs shows as normal.
            if (latest == null) return BackupScheduleRowState.Normal;
            switch (latest.Status)
            {
                case BackupRunStatus.Failed:
                case BackupRunStatus.Interrupted:
                    // Interrupted is shown like a failure. The localized reason is preferred over
                    // the status title, and the run id lets the row point at that run.
                    return BackupScheduleRowState.Failed(latest.LocalizedReason ?? BackupRun.StatusTitle(latest.Status), latest.Id);
                case BackupRunStatus.Skipped:
                    // A run that was missed or had nothing new is nothing to act on;
                    // any other skip still warns because something needs changing.
                    if (latest.Reason != "Schedule_missed_while_not_running" &&
                        latest.Reason != "Schedule_nothing_new_to_restore")
                    {
                        return BackupScheduleRowState.Attention(latest.LocalizedReason ?? BackupRun.StatusTitle(BackupRunStatus.Skipped), latest.Id);
                    }
                    break;
                default: break;
            }
            return BackupScheduleRowState.Normal;
        }

        /// <summary>
        /// The order of checks matters. A read-only store does nothing silently, a license-disabled
        /// feature explains itself, and without a license only the first schedule can be created.
        /// </summary>
        public void NewSchedule()
        {
            if (store.IsReadOnly) return;
            if (LicensePolicy.IsDisabled(LicenseFeature.ScheduledBackup))
            {
                ShowDisabled();
                return;
            }
            if (store.Schedules.Count > 0 && !AppDelegate.License.IsLicensed())
            {
                var window = Owner;
                if (window != null) SyncWindow.ShowUpgradeAlert(window);
                return;
            }
            // A new schedule starts enabled, and PassOverPastOccurrences is called with the
            // current time, as Enable also does when turning a schedule on.
            var schedule = new BackupSchedule { IsEnabled = true };
            schedule.PassOverPastOccurrences(DateTime.Now, null);
            var selected = SelectedConnection?.Invoke();
            // The connection chosen elsewhere prefills the schedule only when it can be backed up
            // and has no unattended problem. Its database, if set, becomes the only selected one.
            if (selected != null && BackupScheduleChecks.CanBackUp(selected) && BackupRunner.UnattendedProblem(selected) == null)
            {
                schedule.Connection = BackupScheduleStore.Reference(selected);
                schedule.Name = selected.Name;
                schedule.Databases = !string.IsNullOrEmpty(selected.Database)
                    ? new List<string> { selected.Database }
                    : new List<string>();
                schedule.Options = BackupScheduleChecks.DefaultOptions(BackupScheduleChecks.Driver(selected));
            }
            // Added before selecting. The search is cleared when it would hide the new schedule,
            // which always happens for a non-empty search when no name was prefilled.
            store.Add(schedule);
            ClearSearch(schedule);
            Select(schedule.Id);
        }

        private void ShowDisabled()
        {
            // Owner is passed even when null; the alert takes it as given.
            new SyncAlertWindow(Owner,
                                Localizer.Localized("Sync_disabled_by_license_owner"),
                                Localizer.Localized("Sync_contact_admin_to_unlock"),
                                [Localizer.Localized("Ok")]).Ask();
        }

        /// <summary>
        /// An empty name shows the localized untitled text.
        /// </summary>
        private static string DisplayName(BackupSchedule schedule) =>
            schedule.Name.Length == 0 ? Localizer.Localized("Schedule_untitled_schedule") : schedule.Name;

        /// <summary>Asks to confirm a schedule that would change a connection marked for
        /// safe mode.</summary>
        private static bool ConfirmSafeMode(Connection model, string warning, Window owner)
        {
            // Safe mode off returns true without asking anything.
            if (model.SafeMode == (int)SafeModeStyle.Off) return true;
            // Stronger levels go through the safe mode validation instead.
            if (model.SafeMode >= (int)SafeModeStyle.Protected2)
            {
                return SafeMode.Validate(string.Format(Localizer.Localized("Sync_confirm_for"), model.Name),
                                         Localizer.Localized("Ok"),
                                         model,
                                         owner);
            }
            // Lower safe mode levels use the confirm window, reshaped to show the warning as a
            // wrapping caption. A NaN height lets the label and window size to their content. The
            // window's validation result is returned.
            var confirm = new SafeModeConfirmWindow(model, "");
            confirm.Owner = owner;
            confirm.CaptionLabel.Text = warning;
            confirm.CaptionLabel.Visibility = Visibility.Visible;
            confirm.QueryDescription.Height = GridLength.Auto;
            confirm.CaptionLabel.TextWrapping = TextWrapping.Wrap;
            confirm.CaptionLabel.HorizontalAlignment = HorizontalAlignment.Stretch;
            confirm.CaptionLabel.Height = double.NaN;
            confirm.CaptionLabel.Margin = new Thickness(16, 0, 16, 10);
            confirm.ConfirmButton.Content = Localizer.Localized("Ok");
            confirm.Height = double.NaN;
            confirm.SizeToContent = SizeToContent.Height;
            return confirm.ShowValidation();
        }

        /// <summary>Says why a schedule cannot run yet. True when something stands in the way.</summary>
        private bool ShowProblems(List<string> problems, BackupSchedule schedule)
        {
            if (problems.Count == 0) return false;
            var reasons = problems.Select(problem => Localizer.Localized(problem)).ToList();
            // The name falls back to the route text for a sync schedule, then to the untitled
            // text.
            var name = schedule.Name.Length > 0 ? schedule.Name : schedule.IsSync ? schedule.RouteText : Localizer.Localized("Schedule_untitled_schedule");
            // One reason is shown plain; several become bulleted lines.
            var detail = reasons.Count == 1 ? reasons[0] : string.Join("\n", reasons.Select(reason => "• " + reason));
            new SyncAlertWindow(Owner,
                                string.Format(Localizer.Localized("Schedule_cant_run_yet"), name),
                                detail,
                                [Localizer.Localized("Ok")]).Ask();
            // True tells the caller to stop, since something blocks the run.
            return true;
        }

        public void RunOrStop(Guid id)
        {
            var queue = BackupRunQueue.Shared;
            // The same button stops: a schedule that is running or queued is cancelled instead of
            // started.
            if (queue.IsRunning(id) || queue.IsQueued(id))
            {
                queue.Cancel(id);
                return;
            }
            // When only a read-only store or the license blocks running, nothing is shown; an
            // alert appears only when another instance runs the schedules.
            if (!CanRun)
            {
                // Another instance runs the schedules, and the button says so rather
                // than doing nothing.
                if (!RunsHere)
                {
                    new SyncAlertWindow(Owner,
                                        "MelsaVel",
                                        Localizer.Localized("Schedule_another_melsavel_runs"),
                                        [Localizer.Localized("Ok")]).Ask();
                }
                return;
            }
            // The pending text is saved, then the schedule is read again so the run checks see
            // that edit.
            Detail.Form.SaveText();
            if (store.Schedule(id) is not BackupSchedule schedule) return;
            if (ShowProblems(BackupScheduleChecks.RunProblems(schedule), schedule)) return;
            RunApproved(schedule);
        }

        /// <summary>
        /// async void, so nothing awaits it; a failure to read the approval is caught and logged
        /// here and the run does not start.
        /// </summary>
        private async void RunApproved(BackupSchedule schedule)
        {
            var id = schedule.Id;
            bool? approval;
            try
            {
                approval = await ApprovalAsync(schedule);
            }
            catch (Exception ex)
            {
                AppDelegate.LogFile($"Schedules: couldn't read the approval of {id}: {ex.Message}");
                return;
            }
            // Only one known not to be approved is asked about; any other runs as it is.
            if (approval == false)
            {
                // Approving for a run leaves the enabled state as it is; RunNow only follows a
                // yes.
                Approve(id, ScheduleApprovalPurpose.Run, approved =>
                {
                    if (approved) BackupScheduler.Shared.RunNow(id);
                });
            }
            else
            {
                BackupScheduler.Shared.RunNow(id);
            }
        }

        public void SetEnabled(Guid id, bool isOn)
        {
            // Enable may stop early or wait on an approval sheet. The queued row refresh makes the
            // row show what the store holds, whether or not the schedule was turned on. Turning
            // off needs no checks.
            if (isOn)
            {
                Enable(id);
                SyncMain.Async(ListView.RefreshRows);
            }
            else store.Update(id, schedule => schedule.IsEnabled = false);
        }

        public void Enable(Guid id)
        {
            if (store.Schedule(id) is not BackupSchedule existing) return;
            if (existing.Recurrence.Frequency == BackupFrequency.Manual) return;   // never runs by itself
            // A license-disabled feature is explained before the licensing limit is checked.
            if (LicensePolicy.IsDisabled(LicenseFeature.ScheduledBackup))
            {
                ShowDisabled();
                return;
            }
            // Without a license, only one schedule may be enabled. Enabling is refused when any
            // other schedule is already on, while enabling the one already on is allowed.
            if (!AppDelegate.License.IsLicensed() && store.Schedules.Any(schedule => schedule.IsEnabled && schedule.Id != id))
            {
                if (Owner is Window window) SyncWindow.ShowUpgradeAlert(window);
                return;
            }
            // The pending text is saved, then the schedule is read again so the problem check sees
            // the edit.
            Detail.Form.SaveText();
            if (store.Schedule(id) is not BackupSchedule schedule) return;
            if (ShowProblems(BackupScheduleChecks.Problems(schedule), schedule)) return;
            // A schedule that is on has to be approved first, and approving is what puts the
            // parts that would change a connection to somebody's eyes.
            Approve(id, ScheduleApprovalPurpose.TurnOn, approved =>
            {
                if (!approved) return;
                // The schedule is written only after approval. PassOverPastOccurrences is called
                // with the current time as it turns on, and a test run may be offered afterwards.
                store.Update(id, current =>
                {
                    current.IsEnabled = true;
                    current.PassOverPastOccurrences(DateTime.Now, null);
                });
                OfferTestRun(id);
            });
        }

        /// <summary>Approves a schedule, showing what it would run and the parts that would
        /// change a connection marked for safe mode.</summary>
        public void Approve(Guid id, Action<bool> completion) => Approve(id, ScheduleApprovalPurpose.Approve, completion);

        /// <summary>
        /// Shared by the approval sheets and the approval details for schedules that only run when
        /// started.
        /// </summary>
        private static string RunsOnlyWhenStarted => Localizer.Localized("Schedule_runs_only_when_started");

        /// <summary>
        /// Manual schedules say they only run when started. With the TurnOn purpose the schedule is
        /// described as running automatically, because approving will turn it on; a disabled
        /// schedule approved for another purpose is told it must still be turned on.
        /// </summary>
        private static string RunsText(BackupSchedule schedule, ScheduleApprovalPurpose purpose)
        {
            if (schedule.Recurrence.Frequency == BackupFrequency.Manual) return RunsOnlyWhenStarted;
            var when = BackupScheduleText.When(schedule.Recurrence);
            if (!schedule.IsEnabled && purpose != ScheduleApprovalPurpose.TurnOn)
                return string.Format(Localizer.Localized("Schedule_runs_automatically_turn_on"), when);
            return string.Format(Localizer.Localized("Schedule_runs_automatically"), when);
        }

        /// <summary>The purpose says what the button does once this is approved, because the
        /// approval leaves the schedule as it found it: approving is not turning it on.</summary>
        public void Approve(Guid id, ScheduleApprovalPurpose purpose, Action<bool> completion)
        {
            // Each branch calls completion itself or hands it to a method that does. A missing
            // schedule or window gives false, and no connection gives true.
            if (store.Schedule(id) is not BackupSchedule schedule)
            {
                completion?.Invoke(false);
            }
            else if (schedule.IsSync)
            {
                ApproveSync(id, purpose, completion);
            }
            else if (schedule.Connection is not BackupConnectionRef reference)
            {
                // No connection to compare against means there is no safe mode to approve for.
                completion?.Invoke(true);
            }
            else if (store.Connection(reference) is not Connection connection)
            {
                // No connection to compare against means there is no safe mode to approve for.
                completion?.Invoke(true);
            }
            else if (Owner is Window window)
            {
                // The approval sheet needs a window, so with no owner the approval is declined.
                ApproveBackup(id, schedule, connection, window, purpose, completion);
            }
            else
            {
                completion?.Invoke(false);
            }
        }

        private async void ApproveBackup(Guid id, BackupSchedule schedule, Connection connection, Window window, ScheduleApprovalPurpose purpose, Action<bool> completion)
        {
            Connection model;
            try
            {
                // Secrets are read into a copy. A failure is logged and the approval is declined.
                model = await BackupScheduleChecks.PopulatedCopyAsync(connection);
            }
            catch (Exception ex)
            {
                AppDelegate.LogFile($"Schedules: couldn't read the credentials of {connection.Name}: {ex.Message}");
                completion?.Invoke(false);
                return;
            }
            // With safe mode off, approval succeeds without showing a sheet and without storing a
            // fingerprint.
            if (model.SafeMode == (int)SafeModeStyle.Off)
            {
                completion?.Invoke(true);
                return;
            }
            var sheet = new ScheduleApprovalSheet(window, purpose)
            {
                MessageText = string.Format(Localizer.Localized("Schedule_backup_on_schedule_question"), model.Name),
                InformativeText = RunsText(schedule, purpose)
            };
            sheet.Show(ScheduleApprovalText.Backup(schedule, model.Name));
            // Runs when the user approves in the sheet. The safe mode confirmation is shown over
            // the sheet, and only then are the fingerprint, time and parts written, computed from
            // the stored schedule inside Update rather than from the one passed in.
            sheet.OnApprove = done =>
            {
                var warning = string.Format(Localizer.Localized("Schedule_approve_backup_warning"),
                                            DisplayName(schedule),
                                            model.Name);
                if (!ConfirmSafeMode(model, warning, sheet))
                {
                    done(false);
                    return;
                }
                store.Update(id, current =>
                {
                    current.ApprovedFingerprint = store.Fingerprint(current, model);
                    current.ApprovedAt = DateTime.Now;
                    current.ApprovedParts = store.ApprovalParts(current, model, null);
                });
                // The detail is reshown only while it still shows this schedule.
                if (store.Schedule(id) is BackupSchedule refreshed &&
                    Detail.Form.Schedule?.Id == id)
                {
                    Detail.Form.Show(refreshed);
                }
                done(true);
            };
            // The sheet's final answer, including a decline or close, goes to the caller's
            // completion.
            sheet.Begin(approved => completion?.Invoke(approved));
        }

        public void ApproveSync(Guid id, ScheduleApprovalPurpose purpose, Action<bool> completion)
        {
            if (store.Schedule(id) is not BackupSchedule schedule || Owner is not Window window)
            {
                completion?.Invoke(false);
                return;
            }
            // Problems found before planning are shown in an alert and decline the approval
            // without opening a session.
            var problems = BackupScheduleChecks.SyncProblems(schedule);
            if (problems.Count > 0)
            {
                new SyncAlertWindow(window,
                                    Localizer.Localized("Schedule_sync_cant_run_yet"),
                                    string.Join("\n", problems.Select(problem => Localizer.Localized(problem))),
                                    [Localizer.Localized("Ok")]).Ask();
                completion?.Invoke(false);
                return;
            }
            var session = new SyncScheduleSession(schedule)
            {
                TakesFilesRestoredBefore = true
            };
            // Prepare reports a problem or null. On a problem the session is closed here, because
            // PlanSync, which would close it, is never reached.
            session.Prepare(prepared =>
            {
                if (prepared != null)
                {
                    session.Close();
                    new SyncAlertWindow(window,
                                        Localizer.Localized("Schedule_sync_cant_run_yet"),
                                        prepared.Localized(),
                                        [Localizer.Localized("Ok")]).Ask();
                    completion?.Invoke(false);
                    return;
                }
                PlanSync(session, schedule, window, purpose, completion);
            });
        }

        private void PlanSync(SyncScheduleSession session, BackupSchedule schedule, Window window, ScheduleApprovalPurpose purpose, Action<bool> completion)
        {
            var sheet = new ScheduleApprovalSheet(window, purpose)
            {
                MessageText = string.Format(Localizer.Localized("Schedule_sync_on_schedule_question"), schedule.RouteText),
                InformativeText = RunsText(schedule, purpose)
            };
            // The sheet opens in a reading state while the plan is worked out.
            sheet.ShowReading(Localizer.Localized("Schedule_approval_reading"));
            // Set when the sheet ends, so that late log lines and a late planning result do not
            // touch a closed sheet.
            var isClosed = false;
            session.Log = line => SyncMain.Async(() =>
            {
                if (!isClosed) sheet.Status = line;
            });
            // Planning ends in one of four ways: a failure, nothing to sync, a blocked plan that
            // is shown but cannot be approved, or a plan shown for approval.
            session.Plan(problem =>
            {
                if (isClosed) return;
                if (problem != null)
                {
                    sheet.ShowFailure(Localizer.Localized("Schedule_sync_couldnt_be_planned"), problem.Localized());
                    return;
                }
                var pairs = session.Planned;
                if (pairs.Count == 0)
                {
                    sheet.ShowFailure(Localizer.Localized("Schedule_sync_cant_run"),
                                      Localizer.Localized("Schedule_approval_nothing_to_sync"));
                    return;
                }
                var document = ScheduleApprovalText.Plan(pairs);
                // One pair with blockers makes the whole plan unapprovable; the document is still
                // shown so the blockers can be read.
                if (pairs.Any(item => item.Plan.Blockers.Count > 0))
                {
                    sheet.MessageText = Localizer.Localized("Schedule_sync_cant_run");
                    sheet.InformativeText = Localizer.Localized("Schedule_nothing_approved");
                    sheet.ShowBlocked(document);
                    return;
                }
                sheet.Show(document);
                // OnApprove is set only for an approvable plan, so failures and blocked plans
                // never reach StoreSyncApproval.
                sheet.OnApprove = done =>
                {
                    StoreSyncApproval(session, schedule, sheet, done);
                };
            });
            // However the sheet ends, the session is closed and completion receives the answer.
            sheet.Begin(approved =>
            {
                isClosed = true;
                session.Close();
                completion?.Invoke(approved);
            });
        }

        private async void StoreSyncApproval(SyncScheduleSession session, BackupSchedule schedule, ScheduleApprovalSheet sheet, Action<bool> done)
        {
            // Without a target connection in the session there is nothing to fingerprint, so the
            // approval is declined.
            if (session.Target is not Connection target)
            {
                done(false);
                return;
            }
            // Only the destination and any real source.
            var reachable = new[] { schedule.SourceFolder == null ? schedule.Connection : null, schedule.Target?.Connection }.OfType<BackupConnectionRef>();
            // Each reachable connection gets a populated copy. A copy with safe mode off needs no
            // confirmation, and a connection used on both ends is confirmed once, matched by ID
            // and SourceID.
            var models = new List<Connection>();
            foreach (var reference in reachable)
            {
                if (store.Connection(reference) is not Connection connection) continue;
                Connection model;
                try
                {
                    model = await BackupScheduleChecks.PopulatedCopyAsync(connection);
                }
                catch (Exception ex)
                {
                    AppDelegate.LogFile($"Schedules: couldn't read the credentials of {connection.Name}: {ex.Message}");
                    done(false);
                    return;
                }
                if (model.SafeMode == (int)SafeModeStyle.Off) continue;
                // The same connection can be both the source and the destination.
                if (!models.Any(other => other.ID == model.ID && other.SourceID == model.SourceID)) models.Add(model);
            }
            var warning = string.Format(Localizer.Localized("Schedule_approve_sync_warning"),
                                        DisplayName(schedule),
                                        schedule.RouteText);
            // Every confirmation must pass; the first refusal declines the approval and stops.
            foreach (var model in models)
            {
                if (!ConfirmSafeMode(model, warning, sheet))
                {
                    done(false);
                    return;
                }
            }
            // The fingerprint and parts are taken from the session's planned shapes and
            // connections before the store is touched.
            var shapes = session.Shapes;
            var source = session.Source;
            var fingerprint = store.SyncFingerprint(schedule, source, target, shapes);
            var parts = store.ApprovalParts(schedule, source, target);
            var isApproved = false;
            // If the stored schedule changed while the sheet was open, its fingerprint differs and
            // nothing is written; isApproved, read after Update returns, then stays false.
            store.Update(schedule.Id, current =>
            {
                // Only stored when the current transfer is still the one that was approved.
                if (store.SyncFingerprint(current, source, target, shapes) == fingerprint)
                {
                    current.ApprovedPlan = shapes;
                    current.ApprovedFingerprint = fingerprint;
                    current.ApprovedAt = DateTime.Now;
                    current.ApprovedParts = parts;
                    // A fresh approval replaces any earlier withdrawal.
                    current.ApprovalWithdrawn = null;
                    isApproved = true;
                }
            });
            if (store.Schedule(schedule.Id) is BackupSchedule refreshed
                && Detail.Form.Schedule?.Id == schedule.Id)
            {
                Detail.Form.Show(refreshed);
            }
            // The sheet then explains that the schedule changed and must be approved again.
            if (!isApproved)
            {
                sheet.ShowFailure(Localizer.Localized("Schedule_changed_while_open"),
                                  Localizer.Localized("Schedule_approve_again_to_see"));
            }
            done(isApproved);
        }

        /// <summary>What the info button shows for a schedule: whether it is approved, when, and
        /// what was approved, and what changed since, in words. Null when the approval cannot be
        /// known.</summary>
        public async Task<(string Title, FlowDocument Document)?> ApprovalDetailsAsync(BackupSchedule schedule)
        {
            // An approval that cannot be known gives null, so no details are shown.
            if (await ApprovalAsync(schedule) is not bool approved) return null;
            var text = new ScheduleApprovalText();
            if (approved)
            {
                if (schedule.ApprovedAt is DateTime date)
                {
                    text.Paragraph(string.Format(Localizer.Localized("Schedule_approved_on"), ScheduleApprovalText.DateText(date)));
                }
                // For a sync schedule, the text depends on the recurrence: a manual one only runs
                // when started, an enabled one runs on its schedule, and a disabled one runs once
                // it is turned on.
                if (schedule.IsSync)
                {
                    var when = BackupScheduleText.When(schedule.Recurrence);
                    if (schedule.Recurrence.Frequency == BackupFrequency.Manual)
                    {
                        text.Paragraph(RunsOnlyWhenStarted);
                    }
                    else if (schedule.IsEnabled)
                    {
                        text.Paragraph(string.Format(Localizer.Localized("Schedule_sync_approved_runs"), when));
                    }
                    else
                    {
                        text.Paragraph(string.Format(Localizer.Localized("Schedule_sync_approved_runs_turn_on"), when));
                    }
                    // A missing approved plan is shown as an empty one.
                    text.ApprovedPlan(schedule.ApprovedPlan ?? new List<SyncPairShape>());
                }
                else
                {
                    text.Paragraph(Localizer.Localized("Schedule_approved_backup_text"));
                }
                return (Localizer.Localized("Schedule_form_approved"), text.Result);
            }
            // Only says what has been approved before, and what changed since, so
            // nobody wonders what it is waiting for.
            var neverApproved = schedule.ApprovedFingerprint == null && schedule.ApprovedPlan == null
                && schedule.ApprovalWithdrawn == null;
            // A schedule never approved only says so, with wording for sync or backup.
            if (neverApproved)
            {
                text.Paragraph(schedule.IsSync
                    ? Localizer.Localized("Schedule_not_approved_sync")
                    : Localizer.Localized("Schedule_not_approved_backup"));
            }
            // A withdrawal is listed only while no fingerprint is stored, which means no approval
            // is in force.
            if (schedule.ApprovalWithdrawn is SyncApprovalWithdrawal withdrawn && schedule.ApprovedFingerprint == null)
            {
                text.Section(string.Format(Localizer.Localized("Schedule_withdrawn_heading"), ScheduleApprovalText.DateText(withdrawn.Date)),
                             withdrawn.Lines,
                             false);
            }
            // Changed parts are looked for only in schedules approved at some point. When none are
            // found, a note says the change is unknown, unless a withdrawal without a fingerprint
            // already explains it.
            if (!neverApproved)
            {
                var changed = await ChangedApprovalPartsAsync(schedule);
                if (changed.Count > 0) text.Section(Localizer.Localized("Schedule_changed_heading"), changed, false);
                else if (schedule.ApprovalWithdrawn == null || schedule.ApprovedFingerprint != null)
                    text.Paragraph(Localizer.Localized("Schedule_changed_unknown"));
            }
            return (Localizer.Localized("Schedule_form_needs_approval"), text.Result);
        }

        private async Task<List<string>> ChangedApprovalPartsAsync(BackupSchedule schedule)
        {
            // With no stored parts there is nothing to compare, so an empty list is returned.
            if (schedule.ApprovedParts.Count == 0) return new List<string>();
            Connection source = null;
            Connection target = null;
            // The connections are gathered the same way ApprovalAsync does: a sync uses its
            // target, plus the source when no source folder is set.
            if (schedule.IsSync)
            {
                if (schedule.SourceFolder == null)
                {
                    source = await ConnectionOf(schedule.Connection);
                }
                target = await ConnectionOf(schedule.Target?.Connection);
            }
            else
            {
                source = await ConnectionOf(schedule.Connection);
            }
            // A part is listed when its key exists on either side and the values differ, with a
            // missing key counting as null. Approved {a:1} against current {a:2, b:3} lists the
            // titles for a and b.
            var now = store.ApprovalParts(schedule, source, target);
            return BackupScheduleStore.ApprovalPartTitles
                .Where(part => (now.ContainsKey(part.Item1) || schedule.ApprovedParts.ContainsKey(part.Item1))
                               && (now.TryGetValue(part.Item1, out var value) ? value : null) !=
                               (schedule.ApprovedParts.TryGetValue(part.Item1, out var approved) ? approved : null))
                .Select(part => Localizer.Localized(part.Item2))
                .ToList();
        }

        /// <summary>A complete copy of the connection a schedule points at, with its secrets;
        /// the stored connection itself when those cannot be read.</summary>
        internal static async Task<Connection> ConnectionOf(BackupConnectionRef reference)
        {
            // A null reference or an unknown connection gives null. Unlike the other reads, a
            // secrets failure falls back to the stored connection instead of failing.
            if (reference == null || store.Connection(reference) is not Connection connection) return null;
            try
            {
                return await BackupScheduleChecks.PopulatedCopyAsync(connection);
            }
            catch (Exception ex)
            {
                AppDelegate.LogFile($"Schedules: couldn't read the credentials of {connection.Name}: {ex.Message}");
                return connection;
            }
        }

        private void OfferTestRun(Guid id)
        {
            // Offered at most once per app settings, and only for a schedule without problems.
            if (AppDelegate.AppSetting.BackupSchedulesDidOfferTestRun ||
                store.Schedule(id) is not BackupSchedule schedule ||
                Problems(schedule).Count > 0) return;
            if (schedule.IsSync) return;   // a test run is only offered for backups

            // The flag is saved before the window check, so it stays set even when no alert can be
            // shown.
            AppDelegate.AppSetting.BackupSchedulesDidOfferTestRun = true;
            AppDelegate.AppSetting.Save();
            if (Owner is not Window window) return;
            var action = new SyncAlertWindow(window,
                                             Localizer.Localized("Schedule_run_now_to_test"),
                                             Localizer.Localized("Schedule_run_now_to_test_text"),
                                             [Localizer.Localized("Schedule_run_now"), Localizer.Localized("Schedule_later")]).Ask();
            // The first button, run now, goes through RunOrStop with its usual checks.
            if (action == 0) RunOrStop(id);
        }

        /// <summary>
        /// These are the latest test's logger and runner. Callbacks clear them only if they still
        /// belong to their own test, so an older test ending does not drop a newer one.
        /// </summary>
        private CommandLogController testLogger;
        private ScriptHookRunner testRunner;

        /// <summary>Runs one of a schedule's hook scripts and shows what it prints.</summary>
        public void TestScript(BackupScriptHook hook, BackupSchedule schedule, bool isAfter)
        {
            // No window, or an empty hook, does nothing.
            if (Owner is not Window window || hook.IsEmpty) return;
            var logger = new CommandLogController();
            testLogger = logger;
            var runner = new ScriptHookRunner();
            testRunner = runner;
            var title = isAfter ? Localizer.Localized("Schedule_test_after_script") : Localizer.Localized("Schedule_test_before_script");
            // Closing or cancelling the sheet cancels the runner, and the logger reference is
            // released on a later turn.
            var sheet = logger.BeginSheet(title, window, CommandLogController.DefaultSheetSize, new List<string>(), true, null, () =>
            {
                runner.Cancel();
                SyncMain.Async(() => { if (testLogger == logger) testLogger = null; });
            });
            // The same variables a real run gets, with a recognisable run id.
            var environment = new Dictionary<string, string>
            {
                ["TP_SCHEDULE_NAME"] = schedule.Name,
                ["TP_CONNECTION_NAME"] = schedule.Connection?.NameSnapshot ?? "",
                ["TP_DATABASES"] = string.Join("\n", schedule.Databases),
                ["TP_OUTPUT_DIR"] = BackupRunner.ExpandedPath(schedule.FolderPath),
                ["TP_RUN_ID"] = "test",
                ["TP_LOG_FILE"] = "",
                // Lets a script know it is a test run.
                ["TP_TEST"] = "1"
            };
            // After-scripts also get a succeeded status and an empty list of backup files.
            if (isAfter)
            {
                environment["TP_STATUS"] = "succeeded";
                environment["TP_BACKUP_FILES"] = "";
            }
            logger.AppendLine(Localizer.Localized("Schedule_test_run_note"));
            // Output lines are passed through SyncMain.Async into the log. The result line and the
            // sheet's finish are written when the runner reports its result.
            runner.Run(hook.Script, environment, hook.Timeout, line => SyncMain.Async(() => logger.AppendLine(line)), result =>
            {
                if (testRunner == runner) testRunner = null;
                logger.AppendLine(result.Succeeded
                    ? Localizer.Localized("Schedule_script_worked")
                    : string.Format(Localizer.Localized("Schedule_failed_reason"), string.Format(Localizer.Localized("Schedule_script_ended_with"), result.Status)));
                logger.FinishSheet(sheet);
            });
        }

        public void Toggle(Guid id)
        {
            if (store.Schedule(id) is not BackupSchedule existing) return;
            // Turning off is immediate; turning on goes through Enable's checks and approval.
            if (existing.IsEnabled) store.Update(id, current => current.IsEnabled = false);
            else Enable(id);
        }

        public void Duplicate(Guid id)
        {
            if (store.Schedule(id) is not BackupSchedule existing) return;
            // Any duplicate needs a license, while NewSchedule still allows a first schedule
            // without one.
            if (!AppDelegate.License.IsLicensed())
            {
                if (Owner is Window window) SyncWindow.ShowUpgradeAlert(window);
                return;
            }
            // The copy is named from the display name, so an untitled schedule's copy uses the
            // untitled text.
            var copy = existing.Duplicate(string.Format(Localizer.Localized("Schedule_name_copy"), DisplayName(existing)));
            store.Add(copy);
            Select(copy.Id);
        }

        public void Reveal(Guid id)
        {
            if (store.Schedule(id) is not BackupSchedule schedule) return;
            // A sync from a folder reveals its source folder; otherwise the output folder is
            // revealed.
            BackupScheduleChecks.Reveal(schedule.SourceFolder?.Path ?? schedule.FolderPath);
        }

        public void Delete(Guid id)
        {
            if (store.Schedule(id) is not BackupSchedule schedule || Owner is not Window window) return;
            var action = new SyncAlertWindow(window,
                                             string.Format(Localizer.Localized("Schedule_delete_question"), DisplayName(schedule)),
                                             Localizer.Localized("Schedule_delete_text"),
                                             [Localizer.Localized("Delete"), Localizer.Localized("Cancel")]).Ask();
            // Only the first button, Delete, goes on.
            if (action != 0) return;

            // The schedule's run is cancelled before removal, so no run stays queued or running
            // for a schedule the store no longer holds.
            BackupRunQueue.Shared.Cancel(id);
            store.Remove(id);
        }

        /// <summary>
        /// The snapshot and generation are fixed when the entry is created. Approved changes when
        /// the asynchronous answer arrives, and the entry's identity tells a current request from
        /// an older one.
        /// </summary>
        private sealed class ApprovalEntry
        {
            public BackupSchedule Schedule { get; }

            public int Generation { get; }

            public bool? Approved { get; set; }

            public ApprovalEntry(BackupSchedule schedule, int generation, bool? approved)
            {
                Schedule = schedule;
                Generation = generation;
                Approved = approved;
            }
        }
    }
}
