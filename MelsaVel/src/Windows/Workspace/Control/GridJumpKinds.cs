namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// What an entry of the jump list stands for: a section header, a column, a row to go to, a
    /// row whose values match, or a note.
    /// </summary>
    public enum GridJumpItemKind
    {
        Header,
        Column,
        RowTarget,
        RowMatch,
        Note
    }

    /// <summary>
    /// How an entry of the jump list is drawn.
    /// </summary>
    public enum GridJumpListItemStyle
    {
        Header,
        Item,
        Note
    }

    /// <summary>
    /// Where a row number leads: a row of the loaded page, a row of the table outside the page,
    /// or past the table's end.
    /// </summary>
    public enum GridJumpRowTargetKind
    {
        PageRow,
        TableRow,
        Beyond
    }
}
