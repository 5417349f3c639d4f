// Stands in for AvalonEdit's BackgroundGeometryBuilder: turns document ranges into rectangles of the
// text view's layout (one rectangle per row of the range that is in view) and those into a geometry.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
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

        /// <summary>
        /// One rectangle per row of <paramref name="segment"/> that is in view, in view coordinates (scroll
        /// applied), from the rows' own layout.
        /// </summary>
        public static IEnumerable<HighlightRectangle> GetHighlightRectangles(TextView textView, ISegment segment, bool extendToFullWidthAtLineEnd)
        {
            TextDocument document = textView.Document;
            if (document == null || segment == null) yield break;
            int start = Math.Max(0, segment.Offset), end = Math.Min(document.TextLength, segment.EndOffset);
            if (end < start) yield break;
            textView.EnsureVisualLines();
            foreach (VisualLine line in textView.VisualLines) {
                int lineStart = line.StartOffset, lineEnd = line.LastDocumentLine.EndOffset;
                if (lineEnd < start || lineStart > end) continue;
                int from = line.GetVisualColumn(Math.Max(start, lineStart) - lineStart);
                int to = line.GetVisualColumn(Math.Min(end, lineEnd) - lineStart);
                // a range that goes on past the line's end also covers its line break
                bool goesOn = end > lineEnd;
                int rowStart = 0;
                foreach (TextLine row in line.TextLines) {
                    int rowEnd = rowStart + row.Length;
                    bool lastRow = row == line.TextLines[line.TextLines.Count - 1];
                    int a = Math.Max(from, rowStart), b = Math.Min(to, rowEnd);
                    if (a < b || lastRow && goesOn && from <= rowEnd) {
                        double left = row.GetDistanceFromCharacterHit(new CharacterHit(a, 0));
                        double right = b > a ? row.GetDistanceFromCharacterHit(new CharacterHit(b, 0)) : left;
                        if (!lastRow && to >= rowEnd) right = Math.Max(right, row.WidthIncludingTrailingWhitespace);
                        if (lastRow && goesOn)
                            right = extendToFullWidthAtLineEnd ? Math.Max(right + textView.WideSpaceWidth, textView.ActualWidth + textView.HorizontalOffset) : right + textView.WideSpaceWidth;
                        double top = line.GetTextLineVisualYPosition(row, VisualYPosition.LineTop) - textView.VerticalOffset;
                        double x = textView.TextHorizontalInset - textView.HorizontalOffset;
                        yield return new HighlightRectangle(new Rect(x + left, top, right - left, row.Height), start < lineStart || a > from, goesOn || !lastRow && to > rowEnd);
                    }
                    rowStart = rowEnd;
                }
            }
        }
    }
}
