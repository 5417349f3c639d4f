/*
 * Searches the grid's rows for the jump query in time-sliced passes on the grid's dispatcher.
 * Start runs the first pass directly. Each pass tests rows from nextRow until all rows are done or
 * 8 ms pass, then calls progress; if rows remain, it queues the next pass at Background priority.
 * Matches keeps at most Limit rows, while MatchedRowCount counts every matching row. Cancel stops
 * the chain at the start of the next pass.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Threading;
using MelsaVel.Source.Service;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    internal sealed class GridJumpRowMatch
    {
        internal GridJumpRowMatch(int row, List<GridJumpCellMatch> cells)
        {
            Row = row;
            Cells = cells;
        }

        internal int Row { get; }
        internal List<GridJumpCellMatch> Cells { get; }
    }

    internal sealed class GridRowSearch
    {
        /// <summary>
        /// Caps only the stored Matches; MatchedRowCount keeps counting past it.
        /// </summary>
        internal const int Limit = 1000;

        static readonly TimeSpan PassDuration = TimeSpan.FromMilliseconds(8);

        readonly TableContentV4 grid;
        readonly GridJumpQuery query;
        /// <summary>
        /// Each ResColumns entry paired with its position, built once so every row reuses it.
        /// </summary>
        readonly List<(int Index, MelsaVel.Source.Drivers.SQL.Interfaces.ColumnInterface Column)> columns;
        readonly HashSet<int> booleanColumns;
        readonly Action progress;
        bool isCancelled;
        /// <summary>
        /// Index of the next row to test, kept across passes so a later pass resumes where the last
        /// one stopped.
        /// </summary>
        int nextRow;

        internal List<GridJumpRowMatch> Matches { get; } = new List<GridJumpRowMatch>();
        internal bool IsFinished { get; private set; }
        internal int MatchedRowCount { get; private set; }
        internal int ReplaceableCellCount { get; private set; }

        internal GridRowSearch(TableContentV4 grid, GridJumpQuery query, Action progress)
        {
            this.grid = grid;
            this.query = query;
            this.progress = progress;
            columns = grid.ResColumns.Select((column, index) => (index, column)).ToList();
            // Cells in boolean columns still match but are left out of ReplaceableCellCount.
            booleanColumns = new HashSet<int>(columns.Where(item => item.Column.IsBool()).Select(item => item.Index));
        }

        internal void Start()
        {
            Pass();
        }

        internal void Cancel()
        {
            isCancelled = true;
        }

        void Pass()
        {
            // A cancelled search returns without calling progress or queueing another pass.
            if (isCancelled)
                return;

            Stopwatch stopwatch = Stopwatch.StartNew();
            // Read at the start of every pass, so rows added between passes are still searched.
            int count = grid.ResRows.Count;
            while (nextRow < count)
            {
                GridJumpRowMatch found = Match(nextRow);
                if (found != null)
                {
                    MatchedRowCount++;
                    if (Matches.Count < Limit)
                        Matches.Add(found);
                }
                nextRow++;
                // The time check comes after the row is tested, so each pass advances by at least
                // one row.
                if (stopwatch.Elapsed >= PassDuration)
                    break;
            }

            if (nextRow >= count)
                IsFinished = true;

            // Called after every pass, including the last, so the caller can read IsFinished and
            // the counts.
            progress();
            if (IsFinished)
                return;

            grid.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(Pass));
        }

        GridJumpRowMatch Match(int row)
        {
            if (row >= grid.ResRows.Count)
                return null;

            var found = grid.ResRows[row];
            var cells = new List<GridJumpCellText>(columns.Count);
            foreach (var (index, column) in columns)
                cells.Add(new GridJumpCellText(index, column.Name ?? string.Empty, grid.JumpDisplayText(found, column)));

            var match = query.Match(cells);
            if (match == null)
                return null;

            // Rows marked WillDelete still count as matches but add no replaceable cells; a match
            // with three cells, one in a boolean column, adds 2.
            if (!found.WillDelete)
                ReplaceableCellCount += match.Count(cell => !booleanColumns.Contains(cell.Column));
            return new GridJumpRowMatch(row, match);
        }
    }
}
