namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// A content tab's header that tells its name, which the tab panel measures to lay the tabs
    /// out in rows.
    /// </summary>
    public interface ITabHeader
    {
        string TabName();
    }
}
