/*
 * Hosts the view of one diagram table object on a flow canvas, keeping the card's width and height
 * normalized and copied back into its model whenever the model refreshes or the element is
 * resized. Mouse input is routed to the parent DiagramFlowCanvas, which handles foreign-key
 * creation, item interaction and context menus. Presses on scroll bars and thumbs pass through so
 * the column list can scroll. Relations and canvas extent are recomputed after size or scroll
 * changes, but only while the parent is a DiagramFlowCanvas.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using MelsaVel.Source.Utils;
using RalraRa;

namespace MelsaVel.Source.Windows.Diagram;

public sealed class DiagramCanvasItem : FlowCanvasItem
{
    /// <summary>
    /// Height last computed from the column count. RefreshFromModel treats a current height within
    /// 0.01 of this value as automatic and lets it follow the column count.
    /// </summary>
    private double _autoHeight;
    /// <summary>
    /// Guards the size handler so its own Width and Height assignments do not re-run normalization.
    /// </summary>
    private bool _isNormalizingSize;

    public DiagramObjectModel Model { get; }
    public DiagramObjectView ObjectView { get; }

    public DiagramCanvasItem(DiagramObjectModel model)
    {
        SetResourceReference(StyleProperty, typeof(DiagramCanvasItem));
        Model = model;
        ObjectView = new DiagramObjectView(model);
        Content = ObjectView;
        // Normalized sizes are written back to the model so model and element agree from the
        // start.
        Width = DiagramObjectView.NormalizeWidth(model.Width);
        _autoHeight = DiagramObjectView.EstimatedHeight(model.ColumnCount);
        Height = DiagramObjectView.NormalizeHeight(model.Height, model.ColumnCount);
        model.Width = Width;
        model.Height = Height;
        MinWidth = DiagramObjectView.CardWidth;
        MinHeight = DiagramObjectView.MinimumCardHeight;
        ID = model.Id;
        IsConnectorEnabled = false;
        Focusable = false;

        // Above all relation lines so table cards are never hidden behind them.
        Panel.SetZIndex(this, 2);
        SizeChanged += DiagramCanvasItemSizeChanged;
        // Scrolling the column list moves rows, so relation lines attached to this item must be
        // redrawn.
        ObjectView.ColumnScrollChanged += (_, _) =>
        {
            if (VisualTreeHelper.GetParent(this) is DiagramFlowCanvas canvas)
                canvas.UpdateRelationsForItem(this);
        };
    }

    public void SetSelectedState(bool selected)
    {
        IsSelected = selected;
        Model.IsSelected = selected;
        ObjectView.SetSelected(selected);
    }

    public void RefreshFromModel()
    {
        var idealHeight = DiagramObjectView.EstimatedHeight(Model.ColumnCount);
        // An automatic height is one the user has not changed; it is replaced by the new ideal
        // height.
        var wasAutomaticHeight = Math.Abs(Height - _autoHeight) < 0.01;
        var normalizedWidth = DiagramObjectView.NormalizeWidth(Width);

        // Example: if the height was automatic at 200 and added columns raise the ideal to 240,
        // the card grows to 240. A larger user-set height is kept, only normalized.
        if (wasAutomaticHeight || Height < idealHeight)
        {
            Height = idealHeight;
            Model.Height = idealHeight;
        }
        else
        {
            var normalizedHeight = DiagramObjectView.NormalizeHeight(Height, Model.ColumnCount);
            if (Math.Abs(Height - normalizedHeight) > 0.01)
            {
                Height = normalizedHeight;
                Model.Height = normalizedHeight;
            }
        }

        if (Math.Abs(Width - normalizedWidth) > 0.01)
        {
            Width = normalizedWidth;
            Model.Width = normalizedWidth;
        }

        // Stored after the comparison, so the next refresh judges automatic height against the
        // current column count.
        _autoHeight = idealHeight;

        ObjectView.RefreshContent();
        ObjectView.ApplySize(Width, Height);

        if (VisualTreeHelper.GetParent(this) is DiagramFlowCanvas canvas)
        {
            canvas.UpdateAllRelations();
            canvas.UpdateExtent();
        }
    }

    protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
    {
        // Presses on a scroll bar or thumb inside the card go to the base handler, so the column
        // list scrolls instead of a drag starting.
        if (e.OriginalSource is DependencyObject dependencyObject
            && (ViewUtils.VisualUpwardSearch<ScrollBar>(dependencyObject) is not null
                || ViewUtils.VisualUpwardSearch<Thumb>(dependencyObject) is not null))
        {
            base.OnPreviewMouseDown(e);
            return;
        }

        if (VisualTreeHelper.GetParent(this) is DiagramFlowCanvas canvas)
        {
            // Left-drag from an FK handle creates a staged relation; right-click
            // opens the item's context menu.
            if (e.ChangedButton == MouseButton.Left
                && ObjectView.TryGetForeignKeyHandle(e.GetPosition(ObjectView), out var side, out _)
                && canvas.BeginForeignKeyCreation(this, side, e))
            {
                e.Handled = true;
                return;
            }

            if (e.ChangedButton == MouseButton.Right)
            {
                canvas.RequestItemContextMenu(this, ObjectView.ContextAt(e.GetPosition(ObjectView)));
                e.Handled = true;
                return;
            }

            // Clicking table data is handled here before the canvas can turn it
            // into a rectangle selector.
            canvas.BeginItemInteraction(this, e);
            e.Handled = true;
            return;
        }

        base.OnPreviewMouseDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // Foreign-key dragging is checked first, so hover feedback and item dragging do not
        // interfere with an active connector gesture.
        if (VisualTreeHelper.GetParent(this) is DiagramFlowCanvas canvas)
        {
            if (canvas.ContinueForeignKeyCreation(e))
            {
                e.Handled = true;
                return;
            }

            UpdateAddHandleHover(e);

            if (canvas.ContinueItemInteraction(e))
            {
                e.Handled = true;
                return;
            }
        }

        base.OnMouseMove(e);
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        if (VisualTreeHelper.GetParent(this) is DiagramFlowCanvas canvas)
        {
            // Mouse up ends whichever gesture is running, checking foreign-key creation before
            // item interaction.
            if (canvas.EndForeignKeyCreation(e))
            {
                e.Handled = true;
                return;
            }

            if (canvas.EndItemInteraction(e))
            {
                e.Handled = true;
                return;
            }
        }

        base.OnMouseUp(e);
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        // Hover state is kept while the left button is held, because a drag may continue outside
        // the card.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            ObjectView.SetForeignKeyHandleHover(null);
            Cursor = null;
        }

        base.OnMouseLeave(e);
    }

    private void DiagramCanvasItemSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (_isNormalizingSize)
            return;

        // Zero or negative sizes, such as those before layout, are ignored.
        if (e.NewSize.Width <= 0d || e.NewSize.Height <= 0d)
            return;

        var normalizedWidth = DiagramObjectView.NormalizeWidth(e.NewSize.Width);
        var normalizedHeight = DiagramObjectView.NormalizeHeight(e.NewSize.Height, Model.ColumnCount);
        // Width and Height are reassigned only when normalization changes them by more than 0.01,
        // which avoids needless layout passes.
        if (Math.Abs(normalizedWidth - e.NewSize.Width) > 0.01
            || Math.Abs(normalizedHeight - e.NewSize.Height) > 0.01)
        {
            _isNormalizingSize = true;
            Width = normalizedWidth;
            Height = normalizedHeight;
            _isNormalizingSize = false;
        }

        // The model always receives the normalized size, even when the element needed no change.
        Model.Width = normalizedWidth;
        Model.Height = normalizedHeight;

        var left = Canvas.GetLeft(this);
        var top = Canvas.GetTop(this);
        // Canvas.GetLeft and GetTop return NaN when no position is set; in that case the model
        // keeps its old coordinates.
        if (!double.IsNaN(left)) Model.X = left;
        if (!double.IsNaN(top)) Model.Y = top;

        ObjectView.ApplySize(normalizedWidth, normalizedHeight);

        if (VisualTreeHelper.GetParent(this) is DiagramFlowCanvas canvas)
        {
            canvas.UpdateAllRelations();
            canvas.UpdateExtent();
        }
    }

    /// <summary>
    /// Shows a cross cursor and highlights the foreign-key handle under the pointer, and clears
    /// both once the pointer leaves the handle.
    /// </summary>
    private void UpdateAddHandleHover(MouseEventArgs e)
    {
        // Do not reset the visual style during an active connector gesture.
        if (e.LeftButton == MouseButtonState.Pressed)
            return;

        if (ObjectView.TryGetForeignKeyHandle(e.GetPosition(ObjectView), out var side, out _))
        {
            ObjectView.SetForeignKeyHandleHover(side);
            Cursor = System.Windows.Input.Cursors.Cross;
        }
        else
        {
            ObjectView.SetForeignKeyHandleHover(null);
            Cursor = null;
        }
    }
}
