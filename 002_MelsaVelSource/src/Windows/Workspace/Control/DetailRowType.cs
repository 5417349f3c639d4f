namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// How a row of the row detail pane edits its value: as text, or as a true/false choice.
    /// </summary>
    public enum DetailRowType
    {
        REGULAR,
        BOOLEAN
    }
}
