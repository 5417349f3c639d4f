namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>The look of a toast or in-app notification.</summary>
    public enum NotificationState
    {
        Ok,
        Success,
        Warning,
        Error,
    }
}
