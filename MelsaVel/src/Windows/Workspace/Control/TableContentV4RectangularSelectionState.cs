namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// A snapshot of the grid's rectangular cell selection: its bounds (inclusive), the anchor
    /// cell the drag started from, the active cell it reached, whether the drag runs upward or
    /// leftward, and the generation it was taken at.
    /// </summary>
    internal readonly struct TableContentV4RectangularSelectionState
    {
        internal TableContentV4RectangularSelectionState(bool hasSelection, int top, int bottom, int left, int right,
            int anchorRow, int anchorColumn, int activeRow, int activeColumn, bool rowReversed, bool columnReversed,
            long generation)
        {
            HasSelection = hasSelection;
            Top = top;
            Bottom = bottom;
            Left = left;
            Right = right;
            AnchorRow = anchorRow;
            AnchorColumn = anchorColumn;
            ActiveRow = activeRow;
            ActiveColumn = activeColumn;
            RowReversed = rowReversed;
            ColumnReversed = columnReversed;
            Generation = generation;
        }

        internal bool HasSelection { get; }
        internal int Top { get; }
        internal int Bottom { get; }
        internal int Left { get; }
        internal int Right { get; }
        internal int AnchorRow { get; }
        internal int AnchorColumn { get; }
        internal int ActiveRow { get; }
        internal int ActiveColumn { get; }
        internal bool RowReversed { get; }
        internal bool ColumnReversed { get; }
        internal long Generation { get; }

        internal bool Contains(int row, int column)
            => HasSelection && row >= Top && row <= Bottom && column >= Left && column <= Right;
    }
}
