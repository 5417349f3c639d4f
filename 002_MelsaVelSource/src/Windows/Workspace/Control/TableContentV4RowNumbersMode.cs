namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// Which setting shows a grid's row numbers: none at all and not following the settings
    /// (None), following the settings but never shown (Never), the item views' setting
    /// (TableAndView) or the query results' setting (QueryResult).
    /// </summary>
    public enum TableContentV4RowNumbersMode
    {
        None,
        Never,
        TableAndView,
        QueryResult
    }
}
