using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Service
{
    /// <summary>
    /// Extra state a driver keeps for a cell beside its text (a document's value kind, for one).
    /// The undo history captures it with each cell change and hands it back when the change is
    /// undone or redone.
    /// </summary>
    internal interface ICellHistoryExtension
    {
        object Capture(RowInterface row, ColumnInterface column);
        void Restore(RowInterface row, ColumnInterface column, object payload);
    }
}
