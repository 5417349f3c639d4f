/*
 * Builds the outline geometry for highlighted text in a TextView, from one segment or from a set
 * of selections. Each Create call makes a builder, feeds every segment through AddSegment, and
 * hands the collected row rectangles and corner radius to RoundedHighlightGeometry.CreateOutline.
 * AddSegment clips each row rectangle to an area slightly larger than the view and snaps its edges
 * to device pixels. Rows that continue off screen are stretched past the view edge.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.Rendering
{
    /// <summary>
    /// Builder used once per Create call; its rows list collects rectangles from every segment
    /// added.
    /// </summary>
    sealed class TextHighlightGeometry
    {
        internal const double DefaultRadius = 2;
        /// <summary>
        /// Smallest margin by which the clip area extends past each side of the view.
        /// </summary>
        private const double MinimumOverscan = 8;

        private readonly TextView view;
        private readonly List<Rect> rows;
        private readonly Size pixel;
        private readonly double radius;
        /// <summary>
        /// Edges are snapped with this offset so the outer edge of a centred border stroke, not its
        /// centre line, falls on a pixel boundary.
        /// </summary>
        private readonly double halfBorder;
        private readonly double clipTop;
        private readonly double clipBottom;
        private readonly double clipLeft;
        private readonly double clipRight;

        TextHighlightGeometry(TextView view, double cornerRadius, double borderThickness)
        {
            this.view = view;
            pixel = Utils.PixelSnapHelpers.GetPixelSize(view);
            rows = new List<Rect>();
            // NaN or negative radii become 0.
            radius = double.IsNaN(cornerRadius) ? 0 : Math.Max(0, cornerRadius);
            halfBorder = borderThickness / 2;
            // For example, radius 2 and border 0 give max(8, 4) + 0 = 8; radius 6 and border 2
            // give max(8, 12) + 2 = 14.
            double overscan = Math.Max(MinimumOverscan, radius * 2) + borderThickness;
            clipLeft = clipTop = -overscan;
            clipRight = view.RenderSize.Width + overscan;
            clipBottom = view.RenderSize.Height + overscan;
        }

        internal static Geometry Create(TextView view, ISegment segment)
        {
            // Returns null when lines are not ready, there is no document or nothing is visible,
            // or the segment is null or empty.
            if (!CanDraw(view) || segment == null || segment.Length <= 0)
                return null;

            // The segment is its own surrounding range, so only the highlight's own flags can mark
            // continuation.
            var builder = new TextHighlightGeometry(view, DefaultRadius, 0);
            builder.AddSegment(segment, segment);
            return RoundedHighlightGeometry.CreateOutline(builder.rows, builder.radius);
        }

        internal static Geometry Create(TextView view, IEnumerable<Selection> selections, double cornerRadius, double borderThickness)
        {
            if (!CanDraw(view))
                return null;

            var builder = new TextHighlightGeometry(view, cornerRadius, borderThickness);
            foreach (var selection in selections)
            {
                // Null selections are skipped rather than ending the loop.
                if (selection == null)
                    continue;

                // Comparing each segment with this range shows whether the selection extends above
                // or below it.
                ISegment surroundingRange = selection.SurroundingSegment;
                foreach (SelectionSegment segment in selection.Segments)
                    builder.AddSegment(segment, surroundingRange, selection.EnableVirtualSpace);
            }

            return RoundedHighlightGeometry.CreateOutline(builder.rows, builder.radius);
        }

        private static bool CanDraw(TextView view)
        {
            return view.VisualLinesValid
                && view.Document != null
                && view.VisualLines.Count > 0;
        }

        private void AddSegment(ISegment segment, ISegment surroundingRange, bool allowVirtualSpace = false)
        {
            // Segments lying partly outside the document are ignored without error.
            if (segment.Offset < 0 || segment.EndOffset > view.Document.TextLength)
                return;

            foreach (BackgroundGeometryBuilder.HighlightRectangle highlight in BackgroundGeometryBuilder.GetHighlightRectangles(view, segment, allowVirtualSpace))
            {
                Rect rect = highlight.Rectangle;
                if (rect.IsEmpty || rect.Height <= 0)
                    continue;

                if (rect.Bottom < clipTop)
                    continue;
                // A rectangle below the clip area ends this segment, because later rectangles are
                // taken to lie further down.
                if (rect.Top > clipBottom)
                    return;

                double left = rect.Left;
                double right = rect.Right;
                double top = rect.Top;
                double bottom = rect.Bottom;

                bool hasContinuationAbove = highlight.ContinuesAbove || surroundingRange.Offset < segment.Offset;
                bool hasContinuationBelow = highlight.ContinuesBelow || surroundingRange.EndOffset > segment.EndOffset;

                // A continuing row that touches the top edge is stretched to clipTop, so its top
                // corners fall off screen. For example, top 0 with clipTop -8 becomes -8.
                if (Utils.PixelSnapHelpers.Round(top, pixel.Height) <= 0 && hasContinuationAbove)
                    top = Math.Min(top, clipTop);

                if (Utils.PixelSnapHelpers.Round(bottom, pixel.Height) >= Utils.PixelSnapHelpers.Round(view.RenderSize.Height, pixel.Height)
                    && hasContinuationBelow)
                    bottom = Math.Max(bottom, clipBottom);

                // Each edge is first clamped to the clip area, then pixel-snapped.
                left = Utils.PixelSnapHelpers.Round(Math.Max(clipLeft, left) - halfBorder, pixel.Width) + halfBorder;
                right = Utils.PixelSnapHelpers.Round(Math.Min(clipRight, right) + halfBorder, pixel.Width) - halfBorder;
                top = Utils.PixelSnapHelpers.Round(Math.Max(clipTop, top) - halfBorder, pixel.Height) + halfBorder;
                bottom = Utils.PixelSnapHelpers.Round(Math.Min(clipBottom, bottom) + halfBorder, pixel.Height) - halfBorder;

                // Rows that snapping collapses to zero or negative size are dropped.
                if (right <= left || bottom <= top)
                    continue;

                rows.Add(new Rect(left, top, right - left, bottom - top));
            }
        }
    }
}
