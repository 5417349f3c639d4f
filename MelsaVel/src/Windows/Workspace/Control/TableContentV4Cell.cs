namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// A cell of the grid by row and column index; (-1, -1) stands for no cell.
    /// </summary>
    internal readonly struct TableContentV4Cell
    {
        internal TableContentV4Cell(int row, int column)
        {
            Row = row;
            Column = column;
        }

        internal int Row { get; }
        internal int Column { get; }

        internal bool IsValid => Row >= 0 && Column >= 0;
    }
}
