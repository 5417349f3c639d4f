namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// What a grid's jump bar moves through: nothing (no jump bar), the pages of a table's or view's
    /// data, or a query result.
    /// </summary>
    public enum GridJumpKind
    {
        None,
        TableData,
        Result
    }
}
