namespace MelsaVel.Source.Windows.Workspace
{
    /// <summary>
    /// The two kinds of rows of the open-anything palette: a quick action of the catalog, or an
    /// object found by browsing (item, database, schema or saved query).
    /// </summary>
    public enum QuickActionsListRowKind
    {
        Catalog,
        Browse
    }
}
