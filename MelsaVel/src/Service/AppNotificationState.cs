namespace MelsaVel.Source.Service
{
    /// <summary>The state of a notification card of a background job (an import, an export).</summary>
    public enum AppNotificationState
    {
        Running,
        Completed,
        Failed,
        Stopped,
    }
}
