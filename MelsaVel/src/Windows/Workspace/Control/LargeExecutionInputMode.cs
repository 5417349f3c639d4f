namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// How a large document goes to the server: as one text (drivers and scripts that take it
    /// whole) or split into its statements.
    /// </summary>
    public enum LargeExecutionInputMode
    {
        Split,
        Whole
    }
}
