using System;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// The pages of a table or view behind a grid, as the jump bar needs them: the paging in
    /// effect, loading the page of a row number, and showing a hidden column to jump to.
    /// </summary>
    internal interface IGridJumpTablePages
    {
        GridJumpPaging JumpPaging { get; }

        void LoadJumpPage(int number, Action<int> completion);

        int? ShowHiddenJumpColumn(ColumnInterface column);
    }
}
