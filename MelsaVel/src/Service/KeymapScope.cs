namespace MelsaVel.Source.Service
{
    /// <summary>
    /// Where a shortcut applies. Workspace shortcuts hold across the whole workspace window, so they
    /// meet the shortcuts of every other scope.
    /// </summary>
    public enum KeymapScope
    {
        Global,
        Navigate,
        SqlEditor,
        TableGrid,
        Workspace,
    }
}
