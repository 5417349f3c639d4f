using System.Collections.Generic;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// The rows (and their columns) selected in a grid of the given row type, for the item the grid
    /// shows.
    /// </summary>
    public delegate void SelectedRowsEventHandler(List<RowInterface> rows, List<ColumnInterface> columns, RowType type, SQLItem item);
}
