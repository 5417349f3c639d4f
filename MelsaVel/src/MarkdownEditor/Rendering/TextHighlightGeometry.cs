/*
 * Turns a text segment, or a set of editor selections, into row rectangles that are clipped and
 * snapped to device pixels, then passes them to RoundedHighlightGeometry.CreateOutline to build
 * one rounded outline. Each Create overload first checks the view, builds an instance whose
 * constructor fixes the clip bounds from the view's render size, feeds segments through
 * AddSegment, and reads the collected rows. Both overloads return null when the view has no usable
 * visual lines.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using MelsaVel.Source.MarkdownEditor.Document;
using MelsaVel.Source.MarkdownEditor.Editing;
using ICSharpCode.AvalonEdit.Utils;
using ICSharpCode.AvalonEdit.Rendering;
using ICSharpCode.AvalonEdit.Editing;
using ISegment = ICSharpCode.AvalonEdit.Document.ISegment;

namespace MelsaVel.Source.MarkdownEditor.Rendering;

internal sealed class TextHighlightGeometry
{
    internal const double DefaultRadius = 2.0;
    private const double MinimumOverscan = 8.0;

    private readonly TextView view;
    /// <summary>
    /// Size of one device pixel in view units, used for every snap.
    /// </summary>
    private readonly Size pixel;
    private readonly double radius;
    private readonly double halfBorder;
    /// <summary>
    /// The clip bounds reach past the rendered area by the overscan on every side.
    /// </summary>
    private readonly double clipTop;
    private readonly double clipBottom;
    private readonly double clipLeft;
    private readonly double clipRight;
    /// <summary>
    /// Rows are kept in the order AddSegment produces them.
    /// </summary>
    private readonly List<Rect> rows = new List<Rect>();

    private TextHighlightGeometry(TextView view, double cornerRadius, double borderThickness)
    {
        this.view = view;
        pixel = PixelSnapHelpers.GetPixelSize(view);
        // A NaN or negative radius becomes 0.
        radius = double.IsNaN(cornerRadius) ? 0.0 : Math.Max(0.0, cornerRadius);
        halfBorder = borderThickness / 2.0;

        // With radius 2 and border 1, overscan = max(8, 4) + 1 = 9, so the clip runs from -9 to
        // height + 9.
        double overscan = Math.Max(MinimumOverscan, radius * 2.0) + borderThickness;
        clipTop = clipLeft = -overscan;
        clipBottom = view.RenderSize.Height + overscan;
        clipRight = view.RenderSize.Width + overscan;
    }

    internal static Geometry Create(TextView view, ISegment segment)
    {
        // The single-segment overload uses DefaultRadius and no border. It passes the segment as
        // its own surrounding range, so only the highlight flags mark a row as continuing.
        if (!CanDraw(view) || segment == null || segment.Length <= 0)
        {
            return null;
        }

        TextHighlightGeometry geometry = new TextHighlightGeometry(view, DefaultRadius, 0.0);
        geometry.AddSegment(segment, segment, allowVirtualSpace: false);
        return RoundedHighlightGeometry.CreateOutline(geometry.rows, geometry.radius);
    }

    internal static Geometry Create(TextView view, IEnumerable<Selection> selections,
        double cornerRadius, double borderThickness)
    {
        if (!CanDraw(view))
        {
            return null;
        }

        TextHighlightGeometry geometry = new TextHighlightGeometry(view, cornerRadius, borderThickness);
        foreach (Selection selection in selections)
        {
            if (selection == null)
            {
                continue;
            }

            ISegment surroundingRange = selection.SurroundingSegment;
            foreach (SelectionSegment segment in selection.Segments)
            {
                // Each segment is paired with its selection's surrounding segment, so a segment
                // that is only part of a larger selection counts as continuing above or below.
                geometry.AddSegment(segment, surroundingRange, selection.EnableVirtualSpace);
            }
        }

        return RoundedHighlightGeometry.CreateOutline(geometry.rows, geometry.radius);
    }

    private static bool CanDraw(TextView view)
    {
        return view.VisualLinesValid && view.Document != null && view.VisualLines.Count > 0;
    }

    private void AddSegment(ISegment segment, ISegment surroundingRange, bool allowVirtualSpace)
    {
        // Offsets beyond the current document length are skipped without drawing anything.
        if (segment.Offset < 0 || segment.EndOffset > view.Document.TextLength)
        {
            return;
        }

        foreach (BackgroundGeometryBuilder.HighlightRectangle highlight in
            BackgroundGeometryBuilder.GetHighlightRectangles(view, segment, allowVirtualSpace))
        {
            Rect raw = highlight.Rectangle;
            if (raw.IsEmpty || raw.Height <= 0.0 || raw.Bottom < clipTop)
            {
                continue;
            }
            // The break relies on rectangles arriving top to bottom, so every row after the first
            // one below the clip is dropped.
            if (raw.Top > clipBottom)
            {
                break;
            }

            double left = raw.Left;
            double right = raw.Right;
            double top = raw.Top;
            double bottom = raw.Bottom;
            bool continuesAbove = highlight.ContinuesAbove || surroundingRange.Offset < segment.Offset;
            bool continuesBelow = highlight.ContinuesBelow || surroundingRange.EndOffset > segment.EndOffset;

            // A row that touches the top edge and continues upward is stretched past the clip,
            // which pushes its edge and rounded corners out of view. The bottom edge is handled
            // the same way.
            if (PixelSnapHelpers.Round(top, pixel.Height) <= 0.0 && continuesAbove)
            {
                top = Math.Min(top, clipTop);
            }
            if (PixelSnapHelpers.Round(bottom, pixel.Height) >=
                    PixelSnapHelpers.Round(view.RenderSize.Height, pixel.Height) && continuesBelow)
            {
                bottom = Math.Max(bottom, clipBottom);
            }

            // Shifting by half the border before rounding centres the stroke on a pixel. With
            // border 1 and pixel width 1, left 10.3 becomes round(9.8) + 0.5 = 10.5, so the stroke
            // covers exactly pixels 10 to 11.
            left = PixelSnapHelpers.Round(Math.Max(clipLeft, left) - halfBorder, pixel.Width) + halfBorder;
            right = PixelSnapHelpers.Round(Math.Min(clipRight, right) + halfBorder, pixel.Width) - halfBorder;
            top = PixelSnapHelpers.Round(Math.Max(clipTop, top) - halfBorder, pixel.Height) + halfBorder;
            bottom = PixelSnapHelpers.Round(Math.Min(clipBottom, bottom) + halfBorder, pixel.Height) - halfBorder;

            // Rows that clipping or snapping reduced to zero or negative size are discarded.
            if (right > left && bottom > top)
            {
                rows.Add(new Rect(left, top, right - left, bottom - top));
            }
        }
    }
}
