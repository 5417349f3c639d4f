namespace MelsaVel.Source.Windows.Schedules;

/// <summary>What the database checklist of the schedule form shows.</summary>
internal enum BackupChecklistKind
{
    Idle,
    Loading,
    Message,
}

/// <summary>Why the user is asked to approve a schedule.</summary>
internal enum ScheduleApprovalPurpose
{
    Approve,
    TurnOn,
    Run,
}
