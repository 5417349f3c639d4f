/*
 * Resizes one canvas item while its thumb is dragged, using the thumb's own VerticalAlignment and
 * HorizontalAlignment to choose which edge moves. Each DragDelta finds the item from DataContext
 * and its FlowCanvas parent, then asks CalculateDragLimits how far the item may move and shrink.
 * The change is clamped to those limits and to the item's MinSize and MaxSize, then snapped
 * through the canvas. Top and Left resizes move the item so the opposite edge stays put, while
 * Bottom and Right only change the size, and the item's content is then sized to match.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace RalraRa.Controls;

/// <summary>
/// Thumb for resizing a designer item
/// </summary>
public class ResizeThumb : Thumb
{
    /// <summary>
    /// Create a resizing thumb using default logic
    /// </summary>
    public ResizeThumb()
    {
        DragDelta += new DragDeltaEventHandler(ResizeThumb_DragDelta);
    }

    /// <summary>
    /// Event is raised while dragging on the shape
    /// </summary>
    private void ResizeThumb_DragDelta(object sender, DragDeltaEventArgs e)
    {
        FlowCanvasItem designerItem = this.DataContext as FlowCanvasItem;
        FlowCanvas designer = designerItem != null ?
            VisualTreeHelper.GetParent(designerItem) as FlowCanvas : null;

        // Without both an item in DataContext and a FlowCanvas as its visual parent, the drag is
        // ignored and the event stays unhandled.
        if (designer == null || designerItem == null)
        {
            return;
        }

        designer.CloseEditing(designerItem);

        // CalculateDragLimits takes a sequence, so the single item is wrapped in a list.
        List<FlowCanvasItem> designerItems = new List<FlowCanvasItem> { designerItem };

        //Get the drag limits
        CalculateDragLimits(designer, designerItems, out var minLeft, out var minTop, out var minDeltaHorizontal, out var minDeltaVertical);

        //The change in the size
        double deltaHorizontal, deltaVertical;

        //Traverse selected DesignerItems through
        foreach (FlowCanvasItem item in designerItems)
        {
            if (item == null)
            {
                continue;
            }

            //Fixed height when minimum and maximum are equal
            if (Math.Abs(item.MinSize.Height - item.MaxSize.Height) < 0.5)
            {
                // A min and max height within half a unit of each other count as equal, so
                // vertical drags only reset the height.
                item.Height = item.MinSize.Height;
            }
            else
            {
                switch (VerticalAlignment)
                {
                    //Calculate top and height baesd on vertical delta and snap to 1px sets.
                    case VerticalAlignment.Top:

                        var top1 = Canvas.GetTop(item);
                        var height1 = item.ActualHeight;
                        var bottom1 = top1 + height1;
                        // The delta is kept no lower than -minTop, so the top cannot pass zero,
                        // and no higher than minDeltaVertical, the most the item may shrink.
                        // Example: top 100, height 80, change -30, limit 40 gives -30; t is 70 and
                        // h is 110, so the bottom stays at 180.
                        deltaVertical = Math.Min(Math.Max(-minTop, e.VerticalChange), minDeltaVertical);

                        // An item already at its minimum height only responds to upward drags,
                        // which grow it.
                        if (item.ActualHeight > item.MinSize.Height || deltaVertical <= 0)
                        {
                            var t = designer.AutoSnapVertical(top1 + deltaVertical);
                            var h = designer.AutoSnapVertical(Math.Min(item.MaxSize.Height, Math.Max(item.MinSize.Height, item.ActualHeight - t + top1)));
                            if (h >= item.MinSize.Height)
                            {
                                Canvas.SetTop(item, t);
                                item.Height = h;
                            }
                            else
                            {
                                // When the snapped height falls below the minimum, the bottom edge
                                // is kept and the item takes its minimum height.
                                Canvas.SetTop(item, bottom1 - item.MinSize.Height);
                                item.Height = item.MinSize.Height;
                            }
                        }

                        break;

                    //Calculate height based on vertical delta and snap to 1px sets.
                    case VerticalAlignment.Bottom:
                        // Dragging down gives a negative delta, so subtracting it grows the
                        // height; a change of +10 adds 10 before clamping and snapping.
                        deltaVertical = Math.Min(-e.VerticalChange, minDeltaVertical);
                        item.Height = designer.AutoSnapVertical(Math.Min(item.MaxSize.Height, Math.Max(item.MinSize.Height, item.ActualHeight - deltaVertical)));
                        break;
                }
            }

            //Basically the same as the height
            switch (HorizontalAlignment)
            {
                case HorizontalAlignment.Left:
                    var left2 = Canvas.GetLeft(item);
                    var width2 = item.ActualWidth;
                    var right2 = left2 + width2;
                    deltaHorizontal = Math.Min(Math.Max(-minLeft, e.HorizontalChange), minDeltaHorizontal);
                    var l = designer.AutoSnapHorizontal(left2 + deltaHorizontal);
                    // Only the maximum is applied here; a width below the minimum is caught by the
                    // next check.
                    var w = Math.Min(item.MaxSize.Width, item.ActualWidth - l + left2);
                    if (w >= item.MinSize.Width)
                    {
                        // Placing the left edge at right2 - w keeps the right edge fixed.
                        Canvas.SetLeft(item, right2 - w);
                        item.Width = w;
                    }
                    else
                    {
                        Canvas.SetLeft(item, right2 - item.MinSize.Width);
                        item.Width = item.MinSize.Width;
                    }

                    break;

                case HorizontalAlignment.Right:
                    deltaHorizontal = Math.Min(-e.HorizontalChange, minDeltaHorizontal);
                    item.Width = designer.AutoSnapHorizontal(Math.Min(item.MaxSize.Width, Math.Max(item.MinSize.Width, item.ActualWidth - deltaHorizontal)));
                    break;
            }

            if (item.Content is FrameworkElement content)
            {
                content.Height = item.Height;
                content.Width = item.Width;
            }
        }

        e.Handled = true;
    }

    /// <summary>
    /// Get the maximum movable distance for each direction in the item
    /// </summary>
    private static void CalculateDragLimits(FlowCanvas designer, IEnumerable<ISelectable> selectedDesignerItems,
        out double minLeft, out double minTop, out double minDeltaHorizontal, out double minDeltaVertical)
    {
        minLeft = double.MaxValue;
        minTop = double.MaxValue;
        minDeltaHorizontal = double.MaxValue;
        minDeltaVertical = double.MaxValue;

        var pixel = designer.PixelUnit;

        foreach (var item in selectedDesignerItems.Cast<FlowCanvasItem>())
        {
            // Still selected the outermost point
            var left = Canvas.GetLeft(item);
            var top = Canvas.GetTop(item);

            // An unset position (NaN) counts as 0.
            minLeft = double.IsNaN(left) ? 0 : Math.Min(left, minLeft);
            minTop = double.IsNaN(top) ? 0 : Math.Min(top, minTop);

            // These use MinHeight and MinWidth, not MinSize, to limit how far each item may
            // shrink.
            minDeltaVertical = Math.Min(minDeltaVertical, item.ActualHeight - item.MinHeight);
            minDeltaHorizontal = Math.Min(minDeltaHorizontal, item.ActualWidth - item.MinWidth);
        }

        //Minimum amount of movement is 1px
        minDeltaVertical = (int)(minDeltaVertical / pixel) * pixel;
        // Both limits are floored to whole pixel units and then raised to at least one unit; with
        // a unit of 10, spare height 45 becomes 40, and spare height 3 becomes 0 and then 10.
        minDeltaHorizontal = (int)(minDeltaHorizontal / pixel) * pixel;

        minDeltaVertical = Math.Max(pixel, minDeltaVertical);
        minDeltaHorizontal = Math.Max(pixel, minDeltaHorizontal);
    }
}
