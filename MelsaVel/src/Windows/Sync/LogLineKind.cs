namespace MelsaVel.Source.Windows.Sync
{
    /// <summary>What a line of a sync or backup log says, which decides how it is drawn.</summary>
    public enum LogLineKind
    {
        Plain,
        Header,
        Tool,
        Progress,
        Success,
        Warning,
        ToolWarning,
        Error,
        ToolError,
        Failure,
    }
}
