using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// A foreign key of a grid row to follow: open the referenced rows. (The old Workspace grid
    /// keeps the same delegate nested; the grids and the query editor of this namespace share this
    /// one.)
    /// </summary>
    public delegate void ForeignKeyEventHandler(SQLForeignKey key, RowInterface row);
}
