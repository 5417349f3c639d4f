/*
 * Immutable value holding a row index, a column index and a long revision number, all set once
 * through the constructor.
 */
namespace MelsaVel.Source.Windows.Workspace.Control
{
    internal readonly struct TableContentV4SelectionAnchor
    {
        internal TableContentV4SelectionAnchor(int row, int column, long revision)
        {
            Row = row;
            Column = column;
            Revision = revision;
        }

        internal int Row { get; }
        internal int Column { get; }
        internal long Revision { get; }
    }
}
