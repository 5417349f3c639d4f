namespace MelsaVel.Source.Windows.Schedules;

// Content state of the checklist region: idle, loading, or a message that may offer a retry.
internal sealed record BackupChecklistState(BackupChecklistKind Kind, string Text = "", bool Retry = false)
{
    /// <summary>
    /// Shared instances; record equality still compares by value, so a new Idle equals this one.
    /// </summary>
    public static readonly BackupChecklistState Idle = new(BackupChecklistKind.Idle);
    public static readonly BackupChecklistState Loading = new(BackupChecklistKind.Loading);

    /// <summary>
    /// Retry says whether the message should offer a retry action.
    /// </summary>
    public static BackupChecklistState Message(string text, bool retry) => new(BackupChecklistKind.Message, text, retry);
}
