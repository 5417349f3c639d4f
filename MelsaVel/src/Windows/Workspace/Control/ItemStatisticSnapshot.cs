/*
 * Pairs a result's row list with its column list; the constructor stores both references as given,
 * without copying or null checks.
 */
using System.Collections.Generic;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    // Rows and columns captured for an item's statistics.
    internal sealed class ItemStatisticSnapshot
    {
        internal List<RowInterface> Rows { get; }
        internal List<ColumnInterface> Columns { get; }
        internal ItemStatisticSnapshot(List<RowInterface> rows, List<ColumnInterface> columns)
        {
            Rows = rows;
            Columns = columns;
        }
    }
}
