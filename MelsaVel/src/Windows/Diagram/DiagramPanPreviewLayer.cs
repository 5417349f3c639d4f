/*
 * Draws a frozen picture of the diagram while the user pans, so the live items do not have to move
 * on every drag step. Show captures the routes and the items whose bounds overlap the given canvas
 * rectangle. SetPanDelta then only shifts the layer's render transform. Hide clears everything and
 * collapses the layer. OnRender maps canvas coordinates into the layer by subtracting the canvas
 * origin, and draws routes underneath items.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MelsaVel.Source.Windows.Diagram;

internal sealed class DiagramPanPreviewLayer : FrameworkElement
{
    /// <summary>
    /// This transform is the element's RenderTransform, so SetPanDelta moves the picture by
    /// changing X and Y without calling InvalidateVisual.
    /// </summary>
    private readonly TranslateTransform _panTransform = new();
    private readonly List<ItemSnapshot> _items = new();
    private readonly List<DiagramRelationLayer.RouteSnapshot> _routes = new();
    /// <summary>
    /// Rect.Empty means nothing is captured, and OnRender then draws nothing.
    /// </summary>
    private Rect _canvasBounds = Rect.Empty;

    public DiagramPanPreviewLayer()
    {
        // Hit testing is turned off so that pointer input passes through the preview to whatever
        // lies beneath it.
        IsHitTestVisible = false;
        SnapsToDevicePixels = true;
        RenderTransform = _panTransform;
        Visibility = Visibility.Collapsed;
    }

    public int ItemCount
    {
        get { return this._items.Count; }
    }

    public int RouteCount
    {
        get { return this._routes.Count; }
    }

    public void Show(
        Rect canvasBounds,
        IEnumerable<DiagramCanvasItem> items,
        IEnumerable<DiagramRelationLayer.RouteSnapshot> routes)
    {
        this._canvasBounds = canvasBounds;
        this._panTransform.X = 0;
        this._panTransform.Y = 0;
        // Math.Max keeps the size at 0 or more. For Rect.Empty, whose Width is negative infinity,
        // the result is 0.
        this.Width = Math.Max(0, canvasBounds.Width);
        this.Height = Math.Max(0, canvasBounds.Height);

        this._items.Clear();
        foreach (DiagramCanvasItem item in items)
        {
            Rect bounds = DiagramPanPreviewLayer.BoundsFor(item);
            // Items with no usable size, or lying wholly outside the canvas rectangle, are
            // skipped. Only visible items are drawn during the pan.
            if (!bounds.IsEmpty && bounds.IntersectsWith(canvasBounds))
            {
                // Selection and column scroll state are copied when Show runs. Later changes
                // appear only after Show is called again.
                this._items.Add(new ItemSnapshot(
                    item.Model,
                    bounds,
                    item.Model.IsSelected,
                    item.ObjectView.ColumnVerticalOffset,
                    item.ObjectView.ColumnViewportHeight));
            }
        }

        this._routes.Clear();
        // Routes are stored unfiltered. DrawRoutes skips the unusable ones at render time.
        this._routes.AddRange(routes);
        this.Visibility = Visibility.Visible;
        this.InvalidateVisual();
    }

    public void Hide()
    {
        this._panTransform.X = 0;
        this._panTransform.Y = 0;
        this.Visibility = Visibility.Collapsed;
        this._items.Clear();
        this._routes.Clear();
        this._canvasBounds = Rect.Empty;
        this.InvalidateVisual();
    }

    /// <summary>
    /// Turns a screen-pixel drag into unzoomed units by dividing by the zoom, which is clamped to
    /// at least 0.01 to avoid dividing by zero. For example, a drag of (50, -20) at zoom 2 gives a
    /// translation of (25, -10).
    /// </summary>
    public void SetPanDelta(Vector screenDelta, double zoom)
    {
        double scale = Math.Max(zoom, 0.01);
        this._panTransform.X = screenDelta.X / scale;
        this._panTransform.Y = screenDelta.Y / scale;
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        if (this._canvasBounds.IsEmpty)
        {
            return;
        }

        // The clip keeps drawing inside the layer's own size. The two pushes are undone in reverse
        // order by the two Pops below.
        drawingContext.PushClip(new RectangleGeometry(new Rect(0, 0, this.RenderSize.Width, this.RenderSize.Height)));
        // Shifts canvas coordinates into layer space. With canvas bounds at (100, 50), an item at
        // (150, 80) is drawn at (50, 30).
        drawingContext.PushTransform(new TranslateTransform(-this._canvasBounds.X, -this._canvasBounds.Y));
        this.DrawRoutes(drawingContext);
        foreach (ItemSnapshot item in this._items)
        {
            this.DrawItem(drawingContext, item);
        }

        drawingContext.Pop();
        drawingContext.Pop();
    }

    private void DrawRoutes(DrawingContext drawingContext)
    {
        if (this._routes.Count == 0)
        {
            return;
        }

        // Uses the themed brush if the resource is found, and gray otherwise. The same brush draws
        // the route lines and fills the end markers.
        Brush routeBrush = TryFindResource("SecondaryTextBrush") as Brush ?? Brushes.Gray;
        var pen = new Pen(routeBrush, 3)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };
        foreach (DiagramRelationLayer.RouteSnapshot route in this._routes)
        {
            // Routes with empty bounds or no path figures are skipped, and so are their markers.
            if (route.Bounds.IsEmpty || route.Geometry.Figures.Count == 0)
            {
                continue;
            }

            drawingContext.DrawGeometry(null, pen, route.Geometry);
            drawingContext.DrawGeometry(routeBrush, null, route.StartMarkerGeometry);
            drawingContext.DrawGeometry(routeBrush, null, route.EndMarkerGeometry);
        }
    }

    private void DrawItem(DrawingContext drawingContext, ItemSnapshot item)
    {
        DiagramObjectRenderer.Draw(
            drawingContext,
            this,
            item.Model,
            item.Bounds,
            item.IsSelected,
            item.ColumnVerticalOffset,
            item.ColumnViewportHeight);
    }

    private static Rect BoundsFor(DiagramCanvasItem item)
    {
        // Canvas.GetLeft and Canvas.GetTop return NaN when no value is set. In that case the
        // model's stored coordinates are used.
        double left = Canvas.GetLeft(item);
        double top = Canvas.GetTop(item);
        if (double.IsNaN(left))
        {
            left = item.Model.X;
        }

        if (double.IsNaN(top))
        {
            top = item.Model.Y;
        }

        // ActualWidth is 0 until layout has run, so the declared size is used instead. A size of
        // zero or less returns Rect.Empty, which Show then skips.
        double width = item.ActualWidth > 0 ? item.ActualWidth : item.Width;
        double height = item.ActualHeight > 0 ? item.ActualHeight : item.Height;
        if (width <= 0 || height <= 0)
        {
            return Rect.Empty;
        }

        return new Rect(left, top, width, height);
    }

    /// <summary>
    /// Read-only copy of the state needed to redraw one item through DiagramObjectRenderer.
    /// </summary>
    private sealed class ItemSnapshot
    {
        public ItemSnapshot(
            DiagramObjectModel model,
            Rect bounds,
            bool isSelected,
            double columnVerticalOffset,
            double columnViewportHeight)
        {
            this.Model = model;
            this.Bounds = bounds;
            this.IsSelected = isSelected;
            this.ColumnVerticalOffset = columnVerticalOffset;
            this.ColumnViewportHeight = columnViewportHeight;
        }

        public DiagramObjectModel Model { get; }

        public Rect Bounds { get; }

        public bool IsSelected { get; }

        public double ColumnVerticalOffset { get; }

        public double ColumnViewportHeight { get; }
    }
}
