/*
 * Keeps row selection as a sorted list of inclusive ranges, plus an anchor row and a current cell.
 * Select, SelectRange and SelectAll clamp their input to the grid size and clear everything when
 * the grid has no rows or columns. AddRange merges overlapping or touching ranges, and RemoveRow
 * splits a range, which keeps the list sorted and disjoint so that ContainsRow can binary-search
 * it. Clone and CopyFrom copy all three pieces of state, so a snapshot can later be restored.
 */
using System;
using System.Collections.Generic;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// The grid's row selection and its current cell. Selected rows are kept as sorted, disjoint,
    /// inclusive ranges, so selecting every row of a large result costs one range. A plain select
    /// replaces the selection, an extending select (Shift) covers the rows from the anchor to the
    /// clicked row, and a toggling select (Control) adds or removes one row.
    /// </summary>
    internal sealed class TableContentV4Selection
    {
        /// <summary>
        /// Sorted by Start and disjoint. After AddRange, touching ranges are merged too, so (0,2)
        /// and (3,5) become (0,5).
        /// </summary>
        private readonly List<(int Start, int End)> Ranges = new List<(int Start, int End)>();
        /// <summary>
        /// -1 means no anchor, in which case an extending select acts like a plain or toggling one.
        /// </summary>
        private int AnchorRow = -1;

        internal TableContentV4Cell Current { get; private set; } = new TableContentV4Cell(-1, -1);

        /// <summary>
        /// Sums the range lengths: (0,4) and (7,7) give 5 + 1 = 6.
        /// </summary>
        internal int SelectedRowCount
        {
            get
            {
                int count = 0;
                foreach (var range in Ranges)
                    count += range.End - range.Start + 1;
                return count;
            }
        }

        internal void Clear()
        {
            Ranges.Clear();
            AnchorRow = -1;
            Current = new TableContentV4Cell(-1, -1);
        }

        internal TableContentV4Selection Clone()
        {
            var copy = new TableContentV4Selection();
            copy.CopyFrom(this);
            return copy;
        }

        internal void CopyFrom(TableContentV4Selection other)
        {
            Ranges.Clear();
            Ranges.AddRange(other.Ranges);
            AnchorRow = other.AnchorRow;
            Current = other.Current;
        }

        internal bool ContainsRow(int row)
        {
            int low = 0, high = Ranges.Count - 1;
            while (low <= high)
            {
                int middle = (low + high) / 2;
                var range = Ranges[middle];
                if (row < range.Start) high = middle - 1;
                else if (row > range.End) low = middle + 1;
                else return true;
            }
            return false;
        }

        /// <summary>
        /// The selected row indexes below rowCount, in ascending order.
        /// </summary>
        internal IEnumerable<int> Rows(int rowCount)
        {
            // Enumerates a copy of the ranges, so changing the selection while iterating does not
            // throw. Rows at or past rowCount are skipped, so range (3,9) with rowCount 5 yields 3
            // and 4.
            foreach (var range in Ranges.ToArray())
            {
                for (int row = range.Start; row <= range.End && row < rowCount; row++)
                    yield return row;
            }
        }

        internal void Select(int row, int column, int rowCount, int columnCount, bool extend = false, bool toggle = false)
        {
            if (rowCount <= 0 || columnCount <= 0)
            {
                Clear();
                return;
            }
            // Out-of-range input snaps to the edge: row 12 with rowCount 10 becomes 9.
            row = Math.Max(0, Math.Min(rowCount - 1, row));
            column = Math.Max(0, Math.Min(columnCount - 1, column));
            if (extend && AnchorRow >= 0)
            {
                // The anchor is clamped because rows may have shrunk since it was set. The anchor
                // stays put, so repeated Shift-clicks pivot around the same row. With toggle as
                // well, the span is added to the existing ranges.
                int anchor = Math.Min(AnchorRow, rowCount - 1);
                if (!toggle) Ranges.Clear();
                AddRange(Math.Min(anchor, row), Math.Max(anchor, row));
            }
            else if (toggle)
            {
                if (ContainsRow(row)) RemoveRow(row);
                else AddRange(row, row);
                // The anchor moves to the toggled row even when that row was just deselected.
                AnchorRow = row;
            }
            else
            {
                Ranges.Clear();
                Ranges.Add((row, row));
                AnchorRow = row;
            }
            Current = new TableContentV4Cell(row, column);
        }

        /// <summary>
        /// Selects rows top..bottom with the current cell at (currentRow, currentColumn); the anchor
        /// of a later Shift-select is anchorRow, or top when none is given.
        /// </summary>
        internal void SelectRange(int top, int bottom, int currentRow, int currentColumn, int rowCount, int columnCount, int anchorRow = -1)
        {
            if (rowCount <= 0 || columnCount <= 0)
            {
                Clear();
                return;
            }
            top = Math.Max(0, Math.Min(rowCount - 1, top));
            bottom = Math.Max(0, Math.Min(rowCount - 1, bottom));
            if (bottom < top) (top, bottom) = (bottom, top);
            Ranges.Clear();
            Ranges.Add((top, bottom));
            AnchorRow = anchorRow >= 0 ? Math.Min(anchorRow, rowCount - 1) : top;
            // The current row is clamped into top..bottom: top 2, bottom 5 and currentRow 8 give
            // 5.
            Current = new TableContentV4Cell(
                Math.Max(top, Math.Min(bottom, currentRow)),
                Math.Max(0, Math.Min(columnCount - 1, currentColumn)));
        }

        internal void SelectAll(int rowCount, int columnCount)
        {
            if (rowCount <= 0 || columnCount <= 0)
            {
                Clear();
                return;
            }
            var current = Current;
            Ranges.Clear();
            Ranges.Add((0, rowCount - 1));
            if (AnchorRow < 0) AnchorRow = 0;
            // Keeps the current cell if it still lies inside the grid, and otherwise falls back to
            // (0,0).
            Current = current.IsValid && current.Row < rowCount && current.Column < columnCount
                ? current
                : new TableContentV4Cell(0, 0);
        }

        /// <summary>
        /// Moves the current cell without changing which rows are selected.
        /// </summary>
        internal void MoveCurrent(int row, int column)
        {
            // Does not clamp, so callers must pass indexes within the grid.
            Current = new TableContentV4Cell(row, column);
        }

        /// <summary>
        /// Skips ranges that end before start - 1, then absorbs every range that starts at or
        /// before end + 1. For example, with (0,2) and (6,8), AddRange(3,5) absorbs both and
        /// inserts (0,8).
        /// </summary>
        private void AddRange(int start, int end)
        {
            int index = 0;
            while (index < Ranges.Count && Ranges[index].End < start - 1) index++;
            while (index < Ranges.Count && Ranges[index].Start <= end + 1)
            {
                start = Math.Min(start, Ranges[index].Start);
                end = Math.Max(end, Ranges[index].End);
                Ranges.RemoveAt(index);
            }
            Ranges.Insert(index, (start, end));
        }

        /// <summary>
        /// Inserting the upper part first and then the lower part at the same index keeps the list
        /// ordered. Removing 4 from (2,6) leaves (2,3) and (5,6), removing 2 leaves (3,6), and a
        /// one-row range disappears.
        /// </summary>
        private void RemoveRow(int row)
        {
            for (int index = 0; index < Ranges.Count; index++)
            {
                var range = Ranges[index];
                if (row < range.Start || row > range.End) continue;
                Ranges.RemoveAt(index);
                if (row < range.End) Ranges.Insert(index, (row + 1, range.End));
                if (row > range.Start) Ranges.Insert(index, (range.Start, row - 1));
                return;
            }
        }
    }
}
