using System;
using System.Windows.Controls;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Windows.Workspace.Control;

/// <summary>
/// Result-tab wrap panel with no header chrome, padding or drag insets. Reordering is delegated to
/// the enclosing CustomQuery, and the action is null outside one.
/// </summary>
public class ResultWrapPanel : ContentWrapPanel
{
    protected override bool ReserveHeaderSidePaddingWhenChromeHidden => false;

    protected override double RowWidthSpacing => 0.5;

    protected override (double blockLeftInset, double hPad, double blockWidth) HeaderChromeWidths() => (0, 0, 0);

    protected override (double leftInset, double rightInset) FirstRowDragInsets() => (0, 0);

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
