// Stands in for AvalonEdit's FoldingMargin (with the modified copy's SQL gutter placeholder): the margin
// beside the text that draws a chevron on each line where sections of the view's folding manager start
// (the manager's interaction says whether, which way and in what colour), and folds or unfolds them on a
// click. It finds the manager through the text view's FoldingElementGenerator.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.Folding
{
    public class FoldingMargin : AbstractMargin
    {
        /// <summary>Width of the SQL folding gutter (at least; it grows with the markers).</summary>
        internal const double SqlGutterWidth = 16;

        private int hoveredLine = -1;

        /// <summary>
        /// A margin as wide as the SQL folding gutter and without markers: it keeps the text where it is
        /// while folding is off (as in large-document mode).
        /// </summary>
        public static FrameworkElement CreateSqlGutterPlaceholder()
        {
            return new FoldingMargin { IsHitTestVisible = false, Focusable = false };
        }

        private SqlFoldingMarkerMetrics Metrics {
            get { return SqlFoldingMarkerMetrics.Create((double)GetValue(TextBlock.FontSizeProperty)); }
        }

        private FoldingManager Manager {
            get {
                return TextView?.ElementGenerators.OfType<FoldingElementGenerator>()
                    .Select(generator => generator.FoldingManager).FirstOrDefault(manager => manager != null);
            }
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            return new Size(Math.Max(SqlGutterWidth, Metrics.Extent + 4), 0);
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == TextElement.FontSizeProperty) InvalidateMeasure();
        }

        protected override void OnTextViewChanged(TextView oldTextView, TextView newTextView)
        {
            if (oldTextView != null) oldTextView.VisualLinesChanged -= VisualLinesChanged;
            base.OnTextViewChanged(oldTextView, newTextView);
            if (newTextView != null) newTextView.VisualLinesChanged += VisualLinesChanged;
            InvalidateVisual();
        }

        private void VisualLinesChanged(object sender, EventArgs e)
        {
            InvalidateVisual();
        }

        /// <summary>The sections that start on the first line of a visual line, outermost first; null when none.</summary>
        private static FoldingAnchorGroup GroupOn(FoldingManager manager, VisualLine line)
        {
            var sections = manager.AllFoldings
                .Where(f => f.StartOffset >= line.FirstDocumentLine.Offset && f.StartOffset <= line.FirstDocumentLine.EndOffset)
                .OrderBy(f => f.StartOffset).ThenByDescending(f => f.EndOffset).ToList();
            return sections.Count == 0 ? null : new FoldingAnchorGroup(sections);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            TextView view = TextView;
            FoldingManager manager = Manager;
            if (view == null || manager == null || !view.VisualLinesValid) return;
            drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
            SqlFoldingMarkerMetrics metrics = Metrics;
            double x = RenderSize.Width / 2, r = metrics.ChevronRadius;
            foreach (VisualLine line in view.VisualLines) {
                FoldingAnchorGroup group = GroupOn(manager, line);
                if (group == null) continue;
                bool rowHovered = line.FirstDocumentLine.LineNumber == hoveredLine;
                FoldingMarkerPresentation marker = manager.Interaction != null
                    ? manager.Interaction.GetMarkerPresentation(group, IsMouseOver, rowHovered)
                    : new FoldingMarkerPresentation(true, group.PrimarySection.IsFolded ? FoldingMarkerDirection.Right : FoldingMarkerDirection.Down,
                        (Brush)GetValue(TextElement.ForegroundProperty));
                if (marker == null || !marker.IsVisible || marker.Brush == null) continue;
                double y = line.GetTextLineVisualYPosition(line.TextLines.FirstOrDefault(), VisualYPosition.LineMiddle) - view.VerticalOffset;
                Point[] points = marker.Direction == FoldingMarkerDirection.Down
                    ? new[] { new Point(x - r, y - r / 2), new Point(x, y + r / 2), new Point(x + r, y - r / 2) }
                    : new[] { new Point(x - r / 2, y - r), new Point(x + r / 2, y), new Point(x - r / 2, y + r) };
                var chevron = new StreamGeometry();
                using (StreamGeometryContext context = chevron.Open()) {
                    context.BeginFigure(points[0], false, false);
                    context.PolyLineTo(new[] { points[1], points[2] }, true, true);
                }
                chevron.Freeze();
                var pen = new Pen(marker.Brush, metrics.StrokeThickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
                drawingContext.DrawGeometry(null, pen, chevron);
            }
        }

        private VisualLine LineAt(MouseEventArgs e)
        {
            TextView view = TextView;
            return view == null || view.Document == null ? null : view.GetVisualLineFromVisualTop(e.GetPosition(this).Y + view.VerticalOffset);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int line = LineAt(e)?.FirstDocumentLine.LineNumber ?? -1;
            if (line == hoveredLine) return;
            hoveredLine = line;
            InvalidateVisual();
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            InvalidateVisual();
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            hoveredLine = -1;
            InvalidateVisual();
        }

        /// <summary>A click on a line where sections start folds or unfolds them (through the interaction when there is one).</summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            FoldingManager manager = Manager;
            VisualLine line = LineAt(e);
            FoldingAnchorGroup group = manager == null || line == null ? null : GroupOn(manager, line);
            if (group == null) return;
            if (manager.Interaction != null) manager.Interaction.OnMarkerClick(group);
            else group.PrimarySection.IsFolded = !group.PrimarySection.IsFolded;
            e.Handled = true;
        }
    }
}
