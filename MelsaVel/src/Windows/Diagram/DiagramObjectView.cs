/*
 * Draws one diagram card as a fixed-size WPF element: a header band above a column list that
 * scrolls on its own, plus a connection handle on the left and right edges. Every size passes
 * through DiagramGrid.SnapCeiling, so the card's width and height are always multiples of the
 * 30-unit grid. Scrolling, selection and handle hover or active state are held here, and each
 * change calls InvalidateVisual so that DiagramObjectRenderer redraws from the current values. Hit
 * testing with ContextAt and TryGetForeignKeyHandle, and line anchoring with GetAnchorY, use the
 * same header height, row height and scroll offset that are passed to the renderer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MelsaVel.Source.Windows.Diagram
{
    public sealed class DiagramObjectView : FrameworkElement
    {
        private const double BaseCardWidth = 255;
        /// <summary>
        /// 255 snaps up to 270, the smallest grid multiple that fits; it is also the floor that
        /// NormalizeWidth applies.
        /// </summary>
        public static readonly double CardWidth = DiagramGrid.SnapCeiling(BaseCardWidth);
        /// <summary>
        /// 74 snaps up to 90.
        /// </summary>
        public static readonly double MinimumCardHeight = DiagramGrid.SnapCeiling(74);
        public const double InnerPadding = 16;
        public const double HeaderHeight = 58;
        public const double RowHeight = 24;
        public const int MaxVisibleColumns = 15;
        public const double HiddenAnchorInset = 8;
        public const double TypeColumnWidth = 112;
        public const double NameTypeTextSpacing = 12;
        public const double AddHandleSize = 12;
        public const double AddHandleHitSize = 22;
        public const double MinimumHeight = 74;
        public const double ColumnBottomContentInset = 16;

        /// <summary>
        /// The card reads its column list and ColumnCount from here and does not copy them, so
        /// RefreshContent or ApplySize must be called after the columns change.
        /// </summary>
        private readonly DiagramObjectModel _model;
        private bool _isSelected;
        /// <summary>
        /// Pixels scrolled into the column list, kept between 0 and MaxColumnVerticalOffset by
        /// ClampColumnOffset and the wheel handler.
        /// </summary>
        private double _columnVerticalOffset;
        private DiagramConnectionSide? _hoverForeignKeyHandleSide;

        private DiagramConnectionSide? _activeForeignKeyHandleSide;

        /// <summary>
        /// Raised only when a wheel step actually moves the offset, not when resizing clamps it, so
        /// that attached connection lines can be re-anchored.
        /// </summary>
        public event EventHandler ColumnScrollChanged;

        public DiagramObjectView(DiagramObjectModel model)
        {
            _model = model;
            // A width or height of zero or less from the model falls back to the estimate for its
            // column count.
            Width = NormalizeWidth(model.Width);
            Height = NormalizeHeight(model.Height, model.ColumnCount);
            MinWidth = CardWidth;
            MinHeight = MinimumCardHeight;
            Focusable = false;
            SnapsToDevicePixels = true;
            ClipToBounds = false;
            // Normalizing again here has no effect on the already-snapped values, but it also
            // clamps the scroll offset and invalidates layout.
            ApplySize(Width, Height);
        }

        public double ColumnVerticalOffset => _columnVerticalOffset;

        /// <summary>
        /// This uses the set Height, which is current even before layout runs, and falls back to
        /// ActualHeight only when no Height is set.
        /// </summary>
        public double ColumnViewportHeight => Math.Max(0, (!double.IsNaN(Height) ? Height : ActualHeight) - HeaderHeight);

        public void SetSelected(bool selected)
        {
            if (_isSelected == selected)
            {
                return;
            }

            _isSelected = selected;
            InvalidateVisual();
        }

        public DiagramObjectContext ContextAt(Point point)
        {
            // Handles are tested first, so a point over a handle that overlaps the header or a row
            // counts as the object and not as the title or a column.
            if (TryGetForeignKeyHandle(point, out _, out _))
            {
                return DiagramObjectContext.Object;
            }

            if (point.Y < HeaderHeight)
            {
                return new DiagramObjectContext { Kind = DiagramObjectContextKind.Title };
            }

            var viewportBottom = HeaderHeight + ColumnViewportHeight;
            if (point.Y < HeaderHeight || point.Y >= viewportBottom)
            {
                return DiagramObjectContext.Object;
            }

            // Converts the point to a row by adding back the scroll offset; for example Y=100 with
            // offset 12 gives (100-58+12)/24 = 2.25, so row 2.
            var rowIndex = (int)Math.Floor((point.Y - HeaderHeight + _columnVerticalOffset) / RowHeight);
            if (rowIndex >= 0 && rowIndex < _model.Columns.Count)
            {
                return new DiagramObjectContext
                {
                    Kind = DiagramObjectContextKind.Column,
                    Column = _model.Columns[rowIndex]
                };
            }

            return DiagramObjectContext.Object;
        }

        /// <summary>
        /// The hit square is 22 units but the returned center comes from the 12-unit drawn square,
        /// and both share a center, so a loose click still snaps to the drawn handle. When both
        /// squares contain the point, Left wins.
        /// </summary>
        public bool TryGetForeignKeyHandle(Point point, out DiagramConnectionSide side, out Point center)
        {
            side = DiagramConnectionSide.Right;
            center = default;

            var leftRect = ForeignKeyHandleRect(DiagramConnectionSide.Left, AddHandleHitSize);
            if (leftRect.Contains(point))
            {
                side = DiagramConnectionSide.Left;
                center = CenterOf(ForeignKeyHandleRect(side, AddHandleSize));
                return true;
            }

            var rightRect = ForeignKeyHandleRect(DiagramConnectionSide.Right, AddHandleHitSize);
            if (rightRect.Contains(point))
            {
                side = DiagramConnectionSide.Right;
                center = CenterOf(ForeignKeyHandleRect(side, AddHandleSize));
                return true;
            }

            return false;
        }

        public Point ForeignKeyHandleCenter(DiagramConnectionSide side)
        {
            return CenterOf(ForeignKeyHandleRect(side, AddHandleSize));
        }

        public void SetForeignKeyHandleHover(DiagramConnectionSide? side)
        {
            SetForeignKeyHandleState(ref _hoverForeignKeyHandleSide, side);
        }

        public void SetForeignKeyHandleActive(DiagramConnectionSide? side)
        {
            SetForeignKeyHandleState(ref _activeForeignKeyHandleSide, side);
        }

        public void ClearForeignKeyHandleState()
        {
            // Redraws only if either state was set, which avoids a needless render on repeated
            // clears.
            var changed = _hoverForeignKeyHandleSide.HasValue || _activeForeignKeyHandleSide.HasValue;
            _hoverForeignKeyHandleSide = null;
            _activeForeignKeyHandleSide = null;
            if (changed)
            {
                InvalidateVisual();
            }
        }

        public double GetAnchorY(string columnName)
        {
            // With no columns, anchors sit halfway down the card; before layout that is half of
            // EstimatedHeight(0), which is 90/2 = 45.
            if (_model.Columns.Count == 0)
            {
                return (ActualHeight > 0 ? ActualHeight : EstimatedHeight(0)) / 2;
            }

            var index = DiagramIdentity.FindColumnIndex(_model.Columns, columnName);
            if (index < 0)
            {
                // A column name that is not found is pinned just above the bottom edge, 8 units
                // up, the same as a row scrolled out of view.
                return Math.Max(HiddenAnchorInset, (ActualHeight > 0 ? ActualHeight : Height) - HiddenAnchorInset);
            }

            // Middle of the row in card space; for example index 3 with offset 0 gives 58 + 72 +
            // 12 = 142.
            var y = HeaderHeight + index * RowHeight - _columnVerticalOffset + RowHeight / 2;
            var viewportTop = HeaderHeight;
            var viewportBottom = HeaderHeight + ColumnViewportHeight;
            if (y < viewportTop || y > viewportBottom)
            {
                return Math.Max(HiddenAnchorInset, (ActualHeight > 0 ? ActualHeight : Height) - HiddenAnchorInset);
            }

            return y;
        }

        public void ApplySize(double width, double height)
        {
            width = NormalizeWidth(width);
            height = NormalizeHeight(height, _model.ColumnCount);
            Width = width;
            Height = height;
            // A smaller height shrinks the viewport, so the old offset may now scroll past the
            // last row.
            ClampColumnOffset();
            InvalidateMeasure();
            InvalidateVisual();
        }

        public void RefreshContent()
        {
            ClampColumnOffset();
            InvalidateVisual();
        }

        public static double EstimatedHeight(int columnCount)
        {
            // Only up to 15 rows count, so a taller table gets a scrolling list; for example 20
            // columns gives 58 + 360 = 418, which snaps to 420.
            var visibleColumns = Math.Min(Math.Max(columnCount, 0), MaxVisibleColumns);
            return DiagramGrid.SnapCeiling(Math.Max(MinimumHeight, HeaderHeight + visibleColumns * RowHeight));
        }

        public static double NormalizeWidth(double width)
        {
            return DiagramGrid.SnapCeiling(Math.Max(CardWidth, width));
        }

        public static double NormalizeHeight(double height, int columnCount)
        {
            // Heights of zero or less mean "not set" and take the estimate; any other height is
            // raised to at least 90 and snapped.
            return height <= 0 ? EstimatedHeight(columnCount) : DiagramGrid.SnapCeiling(Math.Max(MinimumCardHeight, height));
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // The card ignores the space it is offered and always reports its own fixed Width and
            // Height.
            return new Size(Width, Height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            return new Size(Width, Height);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            DiagramObjectRenderer.Draw(drawingContext, this, _model, new Rect(0, 0, RenderSize.Width, RenderSize.Height),
                _isSelected, _columnVerticalOffset, ColumnViewportHeight, _hoverForeignKeyHandleSide, _activeForeignKeyHandleSide);
        }

        protected override void OnPreviewMouseWheel(System.Windows.Input.MouseWheelEventArgs e)
        {
            var maxOffset = MaxColumnVerticalOffset();
            if (maxOffset <= 0)
            {
                base.OnPreviewMouseWheel(e);
                return;
            }

            // One standard wheel notch (Delta 120) scrolls 40 units; a negative Delta, scrolling
            // down, increases the offset.
            var nextOffset = _columnVerticalOffset - e.Delta / 3.0;
            nextOffset = Math.Max(0, Math.Min(maxOffset, nextOffset));
            // At either end the event is still marked handled, so the wheel does not go on to
            // scroll or zoom the surface around the card.
            if (Math.Abs(nextOffset - _columnVerticalOffset) < 0.01)
            {
                e.Handled = true;
                return;
            }

            _columnVerticalOffset = nextOffset;
            InvalidateVisual();
            ColumnScrollChanged?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }

        private void ClampColumnOffset()
        {
            _columnVerticalOffset = Math.Max(0, Math.Min(MaxColumnVerticalOffset(), _columnVerticalOffset));
        }

        private double MaxColumnVerticalOffset()
        {
            var viewportHeight = ColumnViewportHeight;
            // Negative column counts count as zero rows.
            var contentHeight = Math.Max(_model.ColumnCount, 0) * RowHeight;
            if (contentHeight <= viewportHeight)
            {
                return 0;
            }

            // Adds 16 units of space below the last row; for example 20 rows (480) in a 420 card
            // (viewport 362) gives 480 + 16 - 362 = 134.
            return Math.Max(0, contentHeight + ColumnBottomContentInset - viewportHeight);
        }

        private Rect ForeignKeyHandleRect(DiagramConnectionSide side, double size)
        {
            // Falls back to the set size before the first layout pass, when the actual size is
            // still zero.
            var width = ActualWidth > 0 ? ActualWidth : Width;
            var height = ActualHeight > 0 ? ActualHeight : Height;
            var x = side == DiagramConnectionSide.Left ? HiddenAnchorInset : Math.Max(HiddenAnchorInset, width - HiddenAnchorInset);
            // Centers the square vertically, but never lets its top go above 0; on a 90-high card
            // both sizes center at y = 45.
            var y = Math.Max(size / 2, Math.Min(height / 2, Math.Max(size / 2, height - size / 2)));
            // The left handle's hit square starts at 8 - 11 = -3, a little outside the card, which
            // ClipToBounds = false leaves visible to drawing.
            return new Rect(x - size / 2, y - size / 2, size, size);
        }

        /// <summary>
        /// Hover and active share this check by reference, so only a real change triggers a redraw.
        /// </summary>
        private void SetForeignKeyHandleState(ref DiagramConnectionSide? field, DiagramConnectionSide? value)
        {
            if (field == value)
            {
                return;
            }

            field = value;
            InvalidateVisual();
        }

        private static Point CenterOf(Rect rect)
        {
            return new Point(rect.Left + rect.Width / 2, rect.Top + rect.Height / 2);
        }
    }

    internal static class DiagramGrid
    {
        public const double Gap = 30;

        public static double SnapCeiling(double value)
        {
            // Zero and negative values give 0 instead of a negative multiple.
            if (value <= 0)
            {
                return 0;
            }

            // Rounds up to the next multiple of Gap: 31 gives 60, while 30 stays 30.
            return Math.Ceiling(value / Gap) * Gap;
        }
    }
}
