namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// The setting's workspace tab mode (Setting.WorkspaceTabMode). In native tab mode an item
    /// opens in an unused (italic) tab that the next item replaces until it is used.
    /// </summary>
    public enum WorkspaceTabMode
    {
        NativeTab = 1
    }
}
