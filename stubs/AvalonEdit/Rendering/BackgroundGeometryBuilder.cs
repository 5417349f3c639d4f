// Stands in for AvalonEdit's BackgroundGeometryBuilder: turns document ranges into rectangles of the
// text view's layout (one rectangle per line of the range) and those into a geometry.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Utils;

namespace ICSharpCode.AvalonEdit.Rendering
{
    public sealed class BackgroundGeometryBuilder
    {
        private readonly List<Rect> rectangles = new List<Rect>();

        /// <summary>Snaps the rectangles to whole device pixels.</summary>
        public bool AlignToWholePixels { get; set; }

        /// <summary>A rectangle of a highlighted range, and whether the range goes on above or below it.</summary>
        public struct HighlightRectangle
        {
            public HighlightRectangle(Rect rectangle, bool continuesAbove, bool continuesBelow)
            {
                Rectangle = rectangle;
                ContinuesAbove = continuesAbove;
                ContinuesBelow = continuesBelow;
            }

            public Rect Rectangle { get; }
            public bool ContinuesAbove { get; }
            public bool ContinuesBelow { get; }
        }

        public void AddSegment(TextView textView, ISegment segment)
        {
            if (textView == null) throw new ArgumentNullException("textView");
            Size pixelSize = PixelSnapHelpers.GetPixelSize(textView);
            foreach (HighlightRectangle highlight in GetHighlightRectangles(textView, segment, false)) {
                Rect r = highlight.Rectangle;
                if (AlignToWholePixels)
                    r = new Rect(PixelSnapHelpers.Round(r.Left, pixelSize.Width), PixelSnapHelpers.Round(r.Top, pixelSize.Height),
                        PixelSnapHelpers.Round(r.Width, pixelSize.Width), PixelSnapHelpers.Round(r.Height, pixelSize.Height));
                rectangles.Add(r);
            }
        }

        /// <summary>The geometry of the rectangles added so far, or null when there are none.</summary>
        public Geometry CreateGeometry()
        {
            if (rectangles.Count == 0) return null;
            var group = new GeometryGroup { FillRule = FillRule.Nonzero };
            foreach (Rect r in rectangles)
                group.Children.Add(new RectangleGeometry(r));
            group.Freeze();
            return group;
        }

        /// <summary>One rectangle per line of <paramref name="segment"/>, in view coordinates (scroll applied).</summary>
        public static IEnumerable<HighlightRectangle> GetHighlightRectangles(TextView textView, ISegment segment, bool extendToFullWidthAtLineEnd)
        {
            TextDocument document = textView.Document;
            if (document == null || segment == null) yield break;
            int start = Math.Max(0, segment.Offset), end = Math.Min(document.TextLength, segment.EndOffset);
            if (end < start) yield break;
            DocumentLine first = document.GetLineByOffset(start);
            DocumentLine last = document.GetLineByOffset(end);
            double width = textView.WideSpaceWidth;
            for (DocumentLine line = first; line != null; line = line.NextLine) {
                int from = Math.Max(start, line.Offset) - line.Offset;
                int to = Math.Min(end, line.EndOffset) - line.Offset;
                double top = textView.GetVisualTopByDocumentLine(line.LineNumber) - textView.VerticalOffset;
                double left = textView.TextHorizontalInset + from * width - textView.HorizontalOffset;
                double right = textView.TextHorizontalInset + to * width - textView.HorizontalOffset;
                // a range that goes on past the line's end also covers its line break
                if (line != last)
                    right = extendToFullWidthAtLineEnd ? Math.Max(right + width, textView.ActualWidth) : right + width;
                yield return new HighlightRectangle(new Rect(left, top, Math.Max(0, right - left), textView.LineHeight),
                    line != first, line != last);
                if (line == last) break;
            }
        }
    }
}
