using System.Collections.Generic;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// The grid's events, which the grid (TableContentV4) raises and the tabs and controllers handle.
    /// </summary>
    public delegate void SortChangedEventHandler(List<HeaderSort> sorts);

    public delegate void ShowForeignKeyEventHandler(object sender, SQLItem item);

    public delegate void ForeignKeyEventHandler(SQLForeignKey key, RowInterface row);

    public delegate void QuickFilterEventHandler(string column, string value, string op = "=");
}
