namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// The sort a grid's column header asks for; a click steps Unsorted, Descending, Acending
    /// (HeaderSortDirectionExtensions.Next).
    /// </summary>
    public enum HeaderSortDirection
    {
        Unsorted,
        Acending,
        Descending
    }
}
