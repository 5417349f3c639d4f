namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// The sort state of a grid column header; a header click moves it on with
    /// HeaderSortDirectionExtensions.Next.
    /// </summary>
    public enum HeaderSortDirection
    {
        Unsorted,
        Acending,
        Descending
    }
}
