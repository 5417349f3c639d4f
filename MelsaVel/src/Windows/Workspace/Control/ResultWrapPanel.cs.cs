/*
 * A tab header panel for query result tabs that reserves no room for close, navigation or
 * split-view buttons, uses no drag insets and a small row spacing, and passes tab reordering to
 * the enclosing CustomQuery.
 */
using System;
using System.Windows.Controls;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Windows.Workspace.Control;

public class ResultWrapPanel : ContentWrapPanel
{
    protected override bool ReserveHeaderSidePaddingWhenChromeHidden => false;

    protected override double RowWidthSpacing => 0.5;

    protected override (double CloseButtonWidth, double NavigationButtonsWidth, double SplitViewButtonWidth) HeaderChromeWidths() => (0, 0, 0);

    protected override (double Left, double Right) FirstRowDragInsets() => (0, 0);

    /// <summary>
    /// Returns null when the panel does not sit inside a CustomQuery, so no reorder action is
    /// supplied.
    /// </summary>
    protected override Action<TabItem, int> GetReorderAction()
    {
        var customQuery = this.VisualUpwardSearch<CustomQuery>();
        if (customQuery != null)
        {
            return customQuery.ReorderResultTab;
        }
        return null;
    }

    protected override TabControl GetTabControl() => this.VisualUpwardSearch<TabControl>();
}
