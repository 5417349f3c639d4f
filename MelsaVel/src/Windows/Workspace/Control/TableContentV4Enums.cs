namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// Whether the grid shows row numbers, and how: a table or view counts from its page offset, a
    /// query result from its first row.
    /// </summary>
    public enum TableContentV4RowNumbersMode
    {
        None,
        TableAndView,
        QueryResult
    }

    /// <summary>
    /// The button a cell of a column carries: a value picker, a jump to the referenced row, or the
    /// binary value's file actions.
    /// </summary>
    internal enum TableContentV4CellAction
    {
        None,
        Dropdown,
        ForeignKey,
        Binary
    }

    /// <summary>
    /// What a pointer drag on the rectangular cell selection does: draw a new rectangle or move
    /// one of its edges or corners.
    /// </summary>
    internal enum TableContentV4RectangularDragMode
    {
        None,
        Create,
        ResizeTop,
        ResizeBottom,
        ResizeLeft,
        ResizeRight,
        ResizeTopLeft,
        ResizeTopRight,
        ResizeBottomLeft,
        ResizeBottomRight
    }

    /// <summary>
    /// How a pending row-detail edit ended.
    /// </summary>
    internal enum RowDetailEditOutcome
    {
        Completed,
        Canceled,
        Faulted,
        Superseded
    }

    /// <summary>
    /// How the row detail shows and edits a field: as text, or as a true/false switch.
    /// </summary>
    internal enum DetailRowType
    {
        REGULAR,
        BOOLEAN
    }
}
