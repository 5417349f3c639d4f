/*
 * Paints one diagram object card with WPF DrawingContext calls. Draw is the single entry point: it
 * fills the rounded card, writes the title, draws the visible column rows, then overlays the
 * pending-change border, the metadata badge and the dashed selection outline, in that order so
 * each later layer sits on top. The rows scroll by a vertical offset and are clipped to the list
 * area below the header. All text goes through DrawText, which trims with an ellipsis and aligns
 * within a given rectangle.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace MelsaVel.Source.Windows.Diagram
{
    internal static class DiagramObjectRenderer
    {
        /// <summary>
        /// Also used as the row height and row step in DrawRows and DrawColumnRow, so changing it
        /// changes row spacing too.
        /// </summary>
        private const double CardCornerRadius = 24;

        public static void Draw(
            DrawingContext drawingContext,
            FrameworkElement owner,
            DiagramObjectModel model,
            Rect bounds,
            bool isSelected,
            double columnVerticalOffset,
            double columnViewportHeight,
            DiagramConnectionSide? hoverForeignKeyHandleSide = null,
            DiagramConnectionSide? activeForeignKeyHandleSide = null)
        {
            // An empty or inverted rectangle draws nothing, including overlays.
            if (bounds.Width <= 0 || bounds.Height <= 0)
            {
                return;
            }

            var backgroundBrush = model.Background;
            var border = DiagramColorHelper.ObjectBorderFor(backgroundBrush);
            drawingContext.DrawRoundedRectangle(
                backgroundBrush,
                new Pen(border, 1),
                bounds,
                CardCornerRadius,
                CardCornerRadius);

            // The title box is inset 16 on each side and is 42 high; a card narrower than 32 gets
            // width 0, and DrawText then skips the title.
            var titleRect = new Rect(
                bounds.Left + 16,
                bounds.Top + 16,
                System.Math.Max(0, bounds.Width - 32),
                System.Math.Max(0, 42));
            DrawText(drawingContext, owner, model.DisplayName, model.Foreground, 13, FontWeights.SemiBold,
                titleRect, System.Windows.TextAlignment.Center, System.Windows.VerticalAlignment.Top);

            DrawRows(drawingContext, owner, model, bounds, columnVerticalOffset, columnViewportHeight);
            DrawStateBorder(drawingContext, owner, model, bounds);
            DrawMetadataBadge(drawingContext, owner, model, bounds);
            DrawSelection(drawingContext, owner, isSelected, bounds);
        }

        private static void DrawRows(
            DrawingContext drawingContext,
            FrameworkElement owner,
            DiagramObjectModel model,
            Rect bounds,
            double columnVerticalOffset,
            double columnViewportHeight)
        {
            // The visible list height is the smaller of the space below the header and the
            // caller's viewport, and never negative.
            var viewportHeight = System.Math.Min(System.Math.Max(0, bounds.Height - DiagramObjectView.HeaderHeight), System.Math.Max(0, columnViewportHeight));
            var listBounds = new Rect(
                bounds.Left + 16,
                bounds.Top + DiagramObjectView.HeaderHeight,
                System.Math.Max(0, bounds.Width - 32),
                viewportHeight);
            if (listBounds.Width <= 0 || listBounds.Height <= 0)
            {
                return;
            }

            var columns = model.Columns;
            // Scrolling picks the first row and a partial offset. For example, offset 60 with
            // 24-high rows gives first index floor(60 / 24) = 2 and inset 60 - 48 = 12, so row 2
            // starts 12 above the list top and the clip hides that part.
            var firstVisibleIndex = System.Math.Max(0, (int)System.Math.Floor(columnVerticalOffset / CardCornerRadius));
            var verticalInset = columnVerticalOffset - firstVisibleIndex * CardCornerRadius;
            var y = listBounds.Top - verticalInset;
            // The clip keeps partly scrolled rows inside the list area; Pop below must always pair
            // with this push.
            drawingContext.PushClip(new RectangleGeometry(listBounds));
            // Stops at the last column or once a row would start at or below the list bottom, so
            // only the rows that can be seen are drawn.
            for (var index = firstVisibleIndex; index < columns.Count && y < listBounds.Bottom; index++, y += CardCornerRadius)
            {
                DrawColumnRow(drawingContext, owner, model, columns[index], listBounds.Left, y, listBounds.Width);
            }
            drawingContext.Pop();
        }

        private static void DrawColumnRow(
            DrawingContext drawingContext,
            FrameworkElement owner,
            DiagramObjectModel model,
            DiagramColumnModel column,
            double x,
            double y,
            double width)
        {
            const double RowHeight = CardCornerRadius;
            var hasDataType = !string.IsNullOrWhiteSpace(column.DataType);
            // The type column gets at most 45 percent of the row. For example, a 200-wide row caps
            // the type at 90, even if TypeColumnWidth is larger.
            var typeWidth = hasDataType
                ? System.Math.Min(DiagramObjectView.TypeColumnWidth, System.Math.Max(0, width * 0.45))
                : 0;
            // The name takes what is left after the type and the spacing between them; with no
            // data type it takes the whole width.
            var nameWidth = System.Math.Max(0, width - typeWidth - (hasDataType ? DiagramObjectView.NameTypeTextSpacing : 0));
            // Placeholder names are dimmed to 38 percent opacity; real names use the full
            // foreground.
            var nameBrush = column.NameIsPlaceholder
                ? WithOpacity(model.Foreground, 0.38)
                : model.Foreground;
            DrawText(drawingContext, owner, column.Name, nameBrush, 13, FontWeights.Normal,
                new Rect(x, y, nameWidth, RowHeight), System.Windows.TextAlignment.Left, System.Windows.VerticalAlignment.Center);

            if (!hasDataType)
            {
                return;
            }

            // Real data types are drawn at 62 percent opacity and placeholders at 38 percent, so
            // types read as secondary to names.
            var dataTypeBrush = WithOpacity(model.Foreground, column.DataTypeIsPlaceholder ? 0.38 : 0.62);
            DrawText(drawingContext, owner, column.DataType, dataTypeBrush, 13, FontWeights.Normal,
                new Rect(x + width - typeWidth, y, typeWidth, RowHeight),
                System.Windows.TextAlignment.Right, System.Windows.VerticalAlignment.Center);
        }

        private static void DrawStateBorder(DrawingContext drawingContext, FrameworkElement owner, DiagramObjectModel model, Rect bounds)
        {
            Brush stateBrush = null;
            // Deletion takes precedence over insertion when both flags are set. A missing resource
            // means no border is drawn.
            if (model.Item.WillDelete)
            {
                stateBrush = owner.TryFindResource("GridDeletedColorBrush") as Brush;
            }
            else if (model.Item.WillInsert)
            {
                stateBrush = owner.TryFindResource("GridAddedColorBrush") as Brush;
            }

            if (stateBrush == null)
            {
                return;
            }

            drawingContext.DrawRoundedRectangle(
                null,
                new Pen(stateBrush, 2),
                bounds,
                CardCornerRadius,
                CardCornerRadius);
        }

        private static void DrawSelection(DrawingContext drawingContext, FrameworkElement owner, bool isSelected, Rect bounds)
        {
            if (!isSelected)
            {
                return;
            }

            // DodgerBlue is used when the theme has no selection brush. The 2, 2 dash pattern is
            // measured in pen widths.
            var brush = owner.TryFindResource("MetricsObjectSelectionColorBrush") as Brush ?? System.Windows.Media.Brushes.DodgerBlue;
            var pen = new Pen(brush, 2)
            {
                DashStyle = new DashStyle(new[] { 2d, 2d }, 0)
            };

            drawingContext.DrawRoundedRectangle(
                null,
                pen,
                bounds,
                CardCornerRadius,
                CardCornerRadius);
        }

        private static void DrawMetadataBadge(DrawingContext drawingContext, FrameworkElement owner, DiagramObjectModel model, Rect bounds)
        {
            if (!model.HasMetadataError)
            {
                return;
            }

            // An 18-by-18 square sits 26 in from the right edge and 8 down from the top, so it is
            // drawn inside the rounded corner area.
            var badge = new Rect(bounds.Right - 26, bounds.Top + 8, 18, 18);
            drawingContext.DrawRectangle(System.Windows.Media.Brushes.Firebrick, null, badge);
            DrawText(drawingContext, owner, "!", System.Windows.Media.Brushes.White, 12, FontWeights.Bold, badge,
                System.Windows.TextAlignment.Center, System.Windows.VerticalAlignment.Center);
        }

        private static void DrawText(
            DrawingContext drawingContext,
            FrameworkElement owner,
            string text,
            Brush brush,
            double fontSize,
            FontWeight fontWeight,
            Rect bounds,
            System.Windows.TextAlignment alignment,
            System.Windows.VerticalAlignment verticalAlignment,
            TextDecorationCollection decorations = null)
        {
            if (bounds.Width <= 0 || bounds.Height <= 0)
            {
                return;
            }

            // Pixels-per-DIP comes from the owner so text is sharp on the monitor it renders on.
            // MaxTextWidth is at least 1, because FormattedText rejects zero.
            var formatted = new FormattedText(
                text ?? "",
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(System.Windows.SystemFonts.MessageFontFamily, FontStyles.Normal, fontWeight, FontStretches.Normal),
                fontSize,
                brush,
                VisualTreeHelper.GetDpi(owner).PixelsPerDip)
            {
                MaxTextWidth = System.Math.Max(1, bounds.Width),
                Trimming = System.Windows.TextTrimming.CharacterEllipsis
            };
            if (decorations != null)
            {
                formatted.SetTextDecorations(decorations);
            }
            // The measured width is capped at the box width, so a trimmed string still centers or
            // right-aligns inside the box.
            var width = System.Math.Min(formatted.WidthIncludingTrailingWhitespace, bounds.Width);
            var x = bounds.Left;
            if (alignment == System.Windows.TextAlignment.Center)
            {
                x = bounds.Left + System.Math.Max(0, (bounds.Width - width) / 2);
            }
            else if (alignment == System.Windows.TextAlignment.Right)
            {
                x = bounds.Right - width;
            }

            var y = bounds.Top;
            if (verticalAlignment == System.Windows.VerticalAlignment.Center)
            {
                // Centering uses the full line height of the formatted text and never moves the
                // text above the box top.
                y = bounds.Top + System.Math.Max(0, (bounds.Height - formatted.Height) / 2);
            }
            else if (verticalAlignment == System.Windows.VerticalAlignment.Bottom)
            {
                y = bounds.Bottom - formatted.Height;
            }

            drawingContext.DrawText(formatted, new Point(x, y));
        }

        /// <summary>
        /// Changes a clone rather than the given brush, because shared brushes are often frozen and
        /// can't be changed, and other drawings use the same brush. Brushes that are not solid are
        /// returned unchanged, so they keep full opacity.
        /// </summary>
        private static Brush WithOpacity(Brush brush, double opacity)
        {
            if (brush is SolidColorBrush solid)
            {
                var clone = solid.Clone();
                clone.Opacity = opacity;
                if (clone.CanFreeze)
                {
                    clone.Freeze();
                }

                return clone;
            }

            return brush;
        }
    }
}
