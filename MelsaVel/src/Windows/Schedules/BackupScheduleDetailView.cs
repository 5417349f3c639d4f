using System;
using System.Windows;
using System.Windows.Controls;
using MelsaVel.Source.Service;
using MelsaVel.Source.Service.Schedules;
using MelsaVel.Source.Windows.Layout;

namespace MelsaVel.Source.Windows.Schedules;

/// <summary>
/// A schedule's form, with a placeholder when no schedule is chosen and a locked view when the
/// licence disables scheduled backups. The form itself lives in `BackupScheduleForm`.
/// </summary>
internal sealed class BackupScheduleDetailView : Grid
{
    public BackupScheduleForm Form { get; } = new();
    private readonly BackupSchedulePlaceholderView placeholder = new();
    private readonly LicenseLockedView lockedView = new();
    private IBackupScheduleHost backups;

    public BackupScheduleDetailView()
    {
        Children.Add(Form);
        Children.Add(placeholder);
        Children.Add(lockedView);
        placeholder.NewSchedule = () => backups?.NewSchedule();
        // Starting with no schedule shows the placeholder, or the locked view, before any host is
        // set.
        Show(null);
    }

    public IBackupScheduleHost Backups
    {
        get => backups;
        set { backups = value; Form.Backups = value; }
    }

    public BackupSchedule Schedule => Form.Schedule;

    public void Show(BackupSchedule schedule, Guid? runID = null)
    {
        // The licence lock overrides both the placeholder and the form, so only the locked view
        // shows while the feature is disabled.
        bool locked = LicensePolicy.IsDisabled(LicenseFeature.ScheduledBackup);
        lockedView.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
        placeholder.Visibility = schedule is null && !locked ? Visibility.Visible : Visibility.Collapsed;
        Form.Visibility = schedule is null || locked ? Visibility.Collapsed : Visibility.Visible;
        // The placeholder's text and its new-schedule action depend on the store.
        BackupScheduleStore store = BackupScheduleStore.Shared;
        // The placeholder is refreshed on every call, even when a schedule is shown, so it is
        // current when it next appears.
        placeholder.Update(store.Schedules.Count > 0, !store.IsReadOnly);
        if (schedule is not null)
        {
            Form.Show(schedule);
            // The run is shown only after the form holds the schedule, so the run is looked up in
            // that schedule's history.
            if (runID is Guid run) { Form.ShowLog(run); }
        }
    }

    public void Show(Guid scheduleID, Guid? runID = null) => Show(BackupScheduleStore.Shared.Schedule(scheduleID), runID);

    /// <summary>Shows the log of the given run in the form.</summary>
    public void ShowRun(Guid runID) => Form.ShowLog(runID);

    /// <summary>Reloads the form's run history.</summary>
    public void ReloadHistory() => Form.ReloadHistory();

    /// <summary>Refreshes the form's run status.</summary>
    public void RefreshStatus() => Form.RefreshStatus();
}
