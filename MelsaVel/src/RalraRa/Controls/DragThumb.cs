using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace RalraRa.Controls;

/// <summary>
/// DragThumb for the decorator
/// </summary>
public class DragThumb : Thumb
{
    /// <summary>
    /// Located the DesignerItem associated with the drag
    /// </summary>
    public DragThumb()
    {
        DragDelta += new DragDeltaEventHandler(DragThumb_DragDelta);
    }

    /// <summary>
    /// Event is raised during a drag
    /// </summary>
    private void DragThumb_DragDelta(object sender, DragDeltaEventArgs e)
    {
        //retrieve the designer item and the designer canvas
        FlowCanvasItem designerItem = this.DataContext as FlowCanvasItem;
        // Only an item whose direct visual parent is a FlowCanvas can be dragged; otherwise the
        // event is left unhandled.
        FlowCanvas designer = designerItem != null ? VisualTreeHelper.GetParent(designerItem) as FlowCanvas : null;

        // An unselected item's thumb does nothing. A selected one moves every selected
        // FlowCanvasItem by the same delta.
        if (designer != null && designerItem != null && designerItem.IsSelected)
        {
            var minLeft = double.MaxValue;
            var minTop = double.MaxValue;

            //Calculate the bounds over which the selected items can be moved.
            var selectedItems = designer.SelectedItems.Where(item => item is FlowCanvasItem);
            foreach (FlowCanvasItem item in selectedItems)
            {
                var left = Canvas.GetLeft(item);
                var top = Canvas.GetTop(item);
                // An item without a Canvas position counts as 0, which also resets the running
                // minimum to 0.
                minLeft = double.IsNaN(left) ? 0 : Math.Min(left, minLeft);
                minTop = double.IsNaN(top) ? 0 : Math.Min(top, minTop);
            }

            //Not less than to zero
            var deltaHorizontal = Math.Max(-minLeft, e.HorizontalChange);
            // The shared delta is clamped so the leftmost and topmost items stop at 0. With
            // minLeft 30, a drag of -50 becomes -30.
            var deltaVertical = Math.Max(-minTop, e.VerticalChange);

            foreach (FlowCanvasItem item in selectedItems)
            {
                var left = Canvas.GetLeft(item);
                var top = Canvas.GetTop(item);
                if (double.IsNaN(left))
                {
                    left = 0;
                }

                if (double.IsNaN(top))
                {
                    top = 0;
                }

                var left1 = left + deltaHorizontal;
                var top1 = top + deltaVertical;

                // Snap to the pixel unit
                left1 = (int)(left1 / designer.PixelUnit) * designer.PixelUnit;
                top1 = (int)(top1 / designer.PixelUnit) * designer.PixelUnit;

                Canvas.SetLeft(item, left1);
                Canvas.SetTop(item, top1);
            }

            // Request a layout pass
            designer.InvalidateMeasure();

            e.Handled = true;
        }
    }
}
