/*
 * Paints the row-detail cells of a native host window and computes the per-row layout that
 * painting depends on. The layout half wraps each value, often through a hidden edit control. From
 * that it records each row's top, height, wrapped lines and source offsets, and whether the cell
 * needs a persistent scrollbar. The painting half draws names with match highlights, single-line
 * values with selection and match backgrounds, the editor caret and an animated overlay scrollbar.
 * Text goes through GDI on an HDC borrowed from the GDI+ Graphics, and every borrow is released
 * before GDI+ drawing resumes. EnsureLayout must run before painting, because the caret and
 * hit-testing read the arrays and visual lines these methods fill.
 */
using System;
namespace MelsaVel.Source.Windows.Workspace.Control {
    internal sealed partial class RowDetailNativeHost : System.Windows.Interop.HwndHost {
        /// <summary>
        /// Win32 DrawText format bits: word break, single line, calculate rectangle only, no
        /// ampersand prefix, edit-control wrapping and end ellipsis.
        /// </summary>
        private const int DrawTextWordBreak = 0x10, DrawTextSingleLine = 0x20, DrawTextCalcRect = 0x400,
                          DrawTextNoPrefix = 0x800, DrawTextEditControl = 0x2000, DrawTextEndEllipsis = 0x8000;
        /// <summary>
        /// SetBkMode value that leaves the background behind drawn glyphs untouched, so earlier
        /// highlight fills stay visible.
        /// </summary>
        private const int BackgroundModeTransparent = 1;

        /// <summary>
        /// Draws the overlay scrollbar for one cell when it has thumb geometry; when scrollbars are
        /// not set to always visible, only the row being revealed draws, faded by its eased
        /// opacity.
        /// </summary>
        private void DrawCellScrollbar(System.Drawing.Graphics graphics, int rowIndex,
                                       System.Drawing.Rectangle valueBounds,
                                       RowDetailNativePalette palette) {
            if (!TryGetCellScrollbarGeometry(rowIndex, valueBounds,
                                             out var track, out var thumb)) {
                return;
            }
            // Only the visible track and the two arrow buttons are needed here; the middle part is
            // discarded.
            GetCellScrollbarParts(valueBounds, out var visibleTrack,
                                  out var upButton, out _, out var downButton);
            int inset = ScaleDip(3.0);
            double opacity = 1.0;
            if (!CellScrollbarsAlwaysVisible) {
                if (rowIndex != CellScrollbarRevealRow || CellScrollbarOpacity <= 0.0) {
                    return;
                }
                opacity = OverlayScrollBarBehavior.EaseInOut(CellScrollbarOpacity);
            }
            // Expansion animates only on the row marked for expanding; other rows keep the thin
            // resting thumb.
            var expansion = rowIndex == CellScrollbarExpandRow
                ? OverlayScrollBarBehavior.EaseInOut(CellScrollbarExpansion) : 0.0;
            int narrowWidth = System.Math.Max(1, ScaleDip(2.0));
            int wideWidth = System.Math.Max(narrowWidth, ScaleDip(6.0));
            // The thumb width is interpolated between the narrow and wide widths. For example,
            // narrow 2, wide 6 and eased expansion 0.5 give 2 + 4 × 0.5 = 4.
            float width = narrowWidth + (wideWidth - narrowWidth) * (float)expansion;
            // The thumb is right-aligned inside the track, so it grows leftward as it widens.
            float thumbRight = visibleTrack.Right - inset;
            // The smoothing, pixel-offset and compositing changes below are undone in the finally
            // block, so later drawing on the same Graphics is unaffected.
            var graphicsState = graphics.Save();
            try {
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                graphics.PixelOffsetMode =
                    System.Drawing.Drawing2D.PixelOffsetMode.Half;
                graphics.CompositingMode =
                    System.Drawing.Drawing2D.CompositingMode.SourceOver;
                // The track and arrows appear only while expanded, and they fade with both opacity
                // and expansion, so a collapsed bar shows just the thumb.
                if (expansion > 0.0) {
                    using (var expandedTrackBrush = new System.Drawing.SolidBrush(
                        FadeColor(palette.ScrollbarBackground, opacity * expansion))) {
                        FillPill(graphics, expandedTrackBrush, visibleTrack);
                    }
                    using (var arrowBrush = new System.Drawing.SolidBrush(
                        FadeColor(palette.ScrollbarForeground, opacity * expansion))) {
                        // The arrows are centred on the column the fully widened thumb occupies,
                        // not on the current width, so they do not drift during the animation.
                        float controlCenter = visibleTrack.Right - inset - wideWidth / 2f;
                        FillCellScrollbarArrow(graphics, arrowBrush, upButton,
                                               up: true, controlCenter);
                        FillCellScrollbarArrow(graphics, arrowBrush, downButton,
                                               up: false, controlCenter);
                    }
                }
                using (var thumbBrush = new System.Drawing.SolidBrush(
                    FadeColor(palette.ScrollbarForeground, opacity))) {
                    // The height is at least the width, so a very short thumb still renders as a
                    // round dot rather than a flattened pill.
                    FillPill(graphics, thumbBrush,
                             new System.Drawing.RectangleF(thumbRight - width, thumb.Top,
                                                           width,
                                                           System.Math.Max(width, thumb.Height)));
                }
            } finally {
                graphics.Restore(graphicsState);
            }
        }

        /// <summary>
        /// Fills a small triangle with softly rounded corners inside an arrow button. Nothing is
        /// drawn for an empty button.
        /// </summary>
        private void FillCellScrollbarArrow(System.Drawing.Graphics graphics,
                                            System.Drawing.Brush brush,
                                            System.Drawing.Rectangle button,
                                            bool up, float thumbCenter) {
            if (button.Width <= 0 || button.Height <= 0) {
                return;
            }
            // The number of device pixels per DIP, used as the corner-rounding distance.
            float pixel = (float)(Dpi / 96.0);
            SnapCellScrollbarArrow(thumbCenter, out int length, out int depth,
                                   out int inset, out float center);
            // The first point is the tip of the arrow, inset from the outer edge of the button;
            // the other two lie depth pixels further in, forming the base.
            int oppositeY = up ? button.Top + inset : button.Bottom - inset;
            int pointY = up ? oppositeY + depth : oppositeY - depth;
            var points = new[] {
                new System.Drawing.PointF(center, oppositeY),
                new System.Drawing.PointF(center + length / 2f, pointY),
                new System.Drawing.PointF(center - length / 2f, pointY),
            };
            using (var path = new System.Drawing.Drawing2D.GraphicsPath()) {
                // Each corner is replaced by a Bezier curve. It starts one pixel toward the
                // previous vertex and ends one pixel toward the next, with both control points on
                // the corner itself, which rounds the sharp vertex.
                for (int index = 0; index < points.Length; index++) {
                    var point = points[index];
                    var start = TowardPoint(point, points[(index + 2) % 3], pixel);
                    var end = TowardPoint(point, points[(index + 1) % 3], pixel);
                    path.AddBezier(start, point, point, end);
                }
                path.CloseFigure();
                graphics.FillPath(brush, path);
            }
        }

        /// <summary>
        /// Computes the arrow's inset, depth and base length from the DPI, and snaps its horizontal
        /// centre so both base corners land on whole pixels.
        /// </summary>
        private void SnapCellScrollbarArrow(float thumbCenter, out int length,
                                            out int depth, out int inset,
                                            out float center) {
            // At 96 DPI this gives inset 5, depth 6 and length 8. At 144 DPI it gives inset 8 (7.5
            // rounded away from zero), depth 9 and length 12.
            double devicePixel = Dpi / 96.0;
            inset = (int)System.Math.Round(5 * devicePixel, System.MidpointRounding.AwayFromZero);
            depth = System.Math.Max(2, (int)System.Math.Round(6 * devicePixel, System.MidpointRounding.AwayFromZero));
            double oddLength = 8.0 * devicePixel;
            length = System.Math.Max(3, (int)System.Math.Round(oddLength, System.MidpointRounding.AwayFromZero));
            // The centre is doubled and rounded, so half-pixel centres can be kept exactly.
            int verticalThumbBounds = (int)System.Math.Round(thumbCenter * 2, System.MidpointRounding.AwayFromZero);
            // If the doubled centre and the length differ in parity, center ± length/2 would fall
            // on half pixels, so the length moves by one toward its unrounded value. For example,
            // a centre of 100.5 doubles to 201; 201 − 8 is odd, so the length becomes 9 and the
            // corners fall at 96 and 105.
            if ((verticalThumbBounds - length & 1) != 0) {
                length += oddLength >= length ? 1 : -1;
            }
            center = verticalThumbBounds / 2f;
        }

        /// <summary>
        /// Returns a point moved from `from` toward `to` by `distance`. The move is capped at half
        /// the segment, so two rounded corners sharing an edge never cross. Coincident points
        /// return `from`.
        /// </summary>
        private static System.Drawing.PointF TowardPoint(System.Drawing.PointF from,
                                                         System.Drawing.PointF to,
                                                         float distance) {
            float dx = to.X - from.X;
            float dy = to.Y - from.Y;
            float length = (float)System.Math.Sqrt(dx * dx + dy * dy);
            if (length <= 0) {
                return from;
            }
            float scale = System.Math.Min(0.5f, distance / length);
            return new System.Drawing.PointF(from.X + dx * scale,
                                             from.Y + dy * scale);
        }

        /// <summary>
        /// Scales only the alpha channel. For example, alpha 255 at opacity 0.5 rounds to 128.
        /// Opacity of 1 or more returns the colour unchanged.
        /// </summary>
        private static System.Drawing.Color FadeColor(System.Drawing.Color color, double opacity) {
            return opacity >= 1 ? color : System.Drawing.Color.FromArgb((int)System.Math.Round(color.A * opacity), color);
        }

        /// <summary>
        /// Fills a capsule whose ends are semicircles of the shorter side. Bounds of one unit or
        /// less on either side are filled as a plain rectangle, because arcs that small cannot be
        /// drawn meaningfully.
        /// </summary>
        private static void FillPill(System.Drawing.Graphics graphics, System.Drawing.Brush brush,
                                     System.Drawing.RectangleF bounds) {
            float diameter = System.Math.Min(bounds.Width, bounds.Height);
            if (diameter <= 1) { graphics.FillRectangle(brush, bounds); return; }
            using (var path = new System.Drawing.Drawing2D.GraphicsPath()) {
                // The four quarter arcs run clockwise from the top-left corner, and CloseFigure
                // joins them with straight edges.
                path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
                path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
                path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
                path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
                path.CloseFigure(); graphics.FillPath(brush, path);
            }
        }
        /// <summary>
        /// Integer-rectangle overload with the same capsule shape.
        /// </summary>
        private static void FillPill(System.Drawing.Graphics graphics, System.Drawing.Brush brush,
                                     System.Drawing.Rectangle bounds) {
            int diameter = System.Math.Min(bounds.Width, bounds.Height);
            if (diameter <= 1) { graphics.FillRectangle(brush, bounds); return; }
            using (var path = new System.Drawing.Drawing2D.GraphicsPath()) {
                path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
                path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
                path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
                path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
                path.CloseFigure(); graphics.FillPath(brush, path);
            }
        }
        /// <summary>
        /// Fills the part of one visual line covered by a selection given in absolute source
        /// offsets. It measures with whatever font is already selected into the DC, so the caller
        /// must select the line's font first.
        /// </summary>
        private static void DrawSelectionBackground(IntPtr dc, IntPtr brush, string line,
                                                    int lineSourceOffset,
                                                    int selectionStart, int selectionEnd,
                                                    System.Drawing.Rectangle bounds) {
            int lineSourceEnd = lineSourceOffset + line.Length;
            int overlapStart = System.Math.Max(lineSourceOffset, selectionStart);
            int overlapEnd = System.Math.Min(lineSourceEnd, selectionEnd);
            // A selection that reaches past the end of this line covers the line break, so the
            // fill runs to the right edge of the bounds. For example, line "abc" at offset 10 with
            // selection 11..20 fills from the width of "a" to bounds.Right.
            bool extendsOverLineEnd = selectionStart <= lineSourceEnd && selectionEnd > lineSourceEnd;
            // Nothing is drawn when the selection neither overlaps this line's characters nor
            // continues past its end.
            if (overlapStart >= overlapEnd && !extendsOverLineEnd) {
                return;
            }
            int localStart = System.Math.Max(0, System.Math.Min(line.Length, overlapStart - lineSourceOffset));
            int localEnd = System.Math.Max(localStart, System.Math.Min(line.Length, overlapEnd - lineSourceOffset));
            int left = bounds.Left + MeasureTextWidth(dc, localStart == 0 ? string.Empty : line.Substring(0, localStart));
            int right = extendsOverLineEnd
                ? bounds.Right
                : left + MeasureTextWidth(dc, localEnd == localStart ? string.Empty : line.Substring(localStart, localEnd - localStart));
            // Both edges are clamped into the bounds, so text wider than the cell cannot paint the
            // selection outside it.
            var rect = new NativeMethods.Rect {
                Left = System.Math.Max(bounds.Left, System.Math.Min(bounds.Right, left)),
                Top = bounds.Top,
                Right = System.Math.Max(bounds.Left, System.Math.Min(bounds.Right, right)),
                Bottom = bounds.Bottom
            };
            if (rect.Right > rect.Left) NativeMethods.FillRect(dc, ref rect, brush);
        }
        /// <summary>
        /// Draws a single-line value in layers: the selection background when editing, then
        /// search-match backgrounds, then the text, then the current match's text over it. Finally
        /// it records the line for caret and hit lookups.
        /// </summary>
        private void DrawSingleLineValue(System.Drawing.Graphics graphics, int rowIndex, string text,
                                         System.Drawing.Rectangle bounds, System.Drawing.Color color,
                                         RowDetailNativePalette palette, bool editing) {
            // Drawing on the Graphics is not allowed while its HDC is held, so each native block
            // below releases the HDC before the next GDI+ call.
            if (editing && TryGetEditorSelectionAbsolute(out int selectionStart, out int selectionEnd)
                && selectionStart < selectionEnd) {
                var dc = graphics.GetHdc();
                var oldFont = NativeMethods.SelectObject(dc, NativeFont);
                var selectedBrush = NativeMethods.CreateSolidBrush(
                    ColorRef(BlendColor(palette.ValueBackground, palette.FocusBorder, 0.36)));
                try {
                    // In large mode the editor holds only a window of the text, so this line's
                    // source offset is the window start, matching the absolute selection offsets.
                    DrawSelectionBackground(dc, selectedBrush, text, EditorLargeMode ? EditorLargeWindowStart : 0,
                                            selectionStart, selectionEnd, bounds);
                } finally {
                    NativeMethods.DeleteObject(selectedBrush);
                    NativeMethods.SelectObject(dc, oldFont);
                    graphics.ReleaseHdc(dc);
                }
            }
            // Match spans are used only when not editing and only when the text is the very string
            // instance stored as the row's display content; placeholder or editor text never gets
            // match highlights.
            var matches = editing || rowIndex < 0 || rowIndex >= Rows.Count
                || !ReferenceEquals(text, Rows[rowIndex].DisplayContent)
                ? null
                : GetValueMatchSpans(rowIndex, text, 0, null);
            // The match area is one font line tall, capped by the cell height.
            var matchBounds = new System.Drawing.Rectangle(
                bounds.Left, bounds.Top, bounds.Width,
                System.Math.Min(bounds.Height, System.Math.Max(1, FontHeightPixels)));
            if (matches != null) {
                var measurementDc = graphics.GetHdc();
                var measurementOldFont = NativeMethods.SelectObject(measurementDc, NativeFont);
                try {
                    // When the text will be cut with an ellipsis, the match area is narrowed by
                    // the ellipsis width so highlights do not cover the ellipsis.
                    if (MeasureTextWidth(measurementDc, text) > bounds.Width) {
                        matchBounds.Width = System.Math.Max(
                            0, bounds.Width - MeasureTextWidth(measurementDc, "…"));
                    }
                    FillValueMatches(measurementDc, text, matches, matchBounds,
                                     palette.ValueBackground);
                } finally {
                    NativeMethods.SelectObject(measurementDc, measurementOldFont);
                    graphics.ReleaseHdc(measurementDc);
                }
            }
            DrawText(graphics, text, bounds, color,
                     DrawTextSingleLine | DrawTextNoPrefix | DrawTextEndEllipsis, NativeFont);
            if (matches != null) {
                var overlayDc = graphics.GetHdc();
                var overlayOldFont = NativeMethods.SelectObject(overlayDc, NativeFont);
                try {
                    // The background is made transparent so the overlaid match text does not erase
                    // the highlight fills drawn before it.
                    NativeMethods.SetBkMode(overlayDc, BackgroundModeTransparent);
                    DrawCurrentValueMatchText(overlayDc, text, matches, matchBounds, color);
                } finally {
                    NativeMethods.SelectObject(overlayDc, overlayOldFont);
                    graphics.ReleaseHdc(overlayDc);
                }
            }
            AddSingleLineHitTarget(rowIndex, text, bounds);
        }

        /// <summary>
        /// Registers the value as one visual line at source offset 0 with no source map. A null
        /// text becomes empty, so the caret search can read its length.
        /// </summary>
        private void AddSingleLineHitTarget(int rowIndex, string text,
                                            System.Drawing.Rectangle bounds) {
            DocumentVisualLines.Add(new NativeDocumentVisualLine(
                rowIndex, 0, text ?? string.Empty, bounds, null));
        }

        /// <summary>
        /// Draws the caret line for the focused editor on this row, but only when its blink phase
        /// is visible and the selection is empty. The x position comes from measuring the text
        /// before the caret on the visual line that contains it.
        /// </summary>
        private void DrawEditorCaret(
            System.Drawing.Graphics graphics, int rowIndex,
            System.Drawing.Rectangle textBounds, RowDetailNativePalette palette) {
            // The caret is also skipped when focus is elsewhere or during the detached
            // pretty-editor paint.
            if (!EditorVisible || EditingRow != rowIndex || EditorHandle == IntPtr.Zero
                || !EditorCaretVisible || IsDetachedPrettyEditorPaint()
                || NativeMethods.GetFocus() != EditorHandle) {
                return;
            }
            // EM_GETSEL returns editor-relative positions; in large mode they are shifted by the
            // window start so they match the absolute SourceOffset values of the visual lines.
            NativeMethods.SendMessage(EditorHandle, EmGetSel, out int selectionStart, out int selectionEnd);
            if (selectionStart != selectionEnd
                || (EditorLargeMode && EditorLargeSelectAll)) {
                return;
            }
            int caret = EditorLargeMode ? EditorLargeWindowStart + selectionEnd : selectionEnd;
            NativeDocumentVisualLine? target = null;
            // This scan uses the visual lines recorded while drawing this row, so it must run
            // after the row's text has been drawn.
            for (int index = 0; index < DocumentVisualLines.Count; index++) {
                var candidate = DocumentVisualLines[index];
                // A caret at a wrap boundary matches both the earlier line's end and the next
                // line's start. A line that starts exactly at the caret wins and stops the search;
                // otherwise the last matching line is kept.
                if (candidate.RowIndex == rowIndex
                    && (caret == candidate.SourceOffset
                        || (caret >= candidate.SourceOffset
                            && caret <= candidate.SourceOffset + candidate.Text.Length))) {
                    target = candidate;
                    if (caret == candidate.SourceOffset) break;
                }
            }
            if (target == null) return;
            var line = target.Value;
            int localCaret = System.Math.Max(0, System.Math.Min(
                line.Text.Length, caret - line.SourceOffset));
            string beforeCaret = localCaret == 0
                ? string.Empty : line.Text.Substring(0, localCaret);
            int x = line.Bounds.Left
                + MeasureTextWidth(graphics, beforeCaret, NativeFont);
            using (var pen = new System.Drawing.Pen(
                       palette.FocusBorder, System.Math.Max(1, ScaleDip(1)))) {
                // The line is clamped vertically to both the text area and the visual line, so it
                // never spills into neighbouring chrome.
                graphics.DrawLine(
                    pen, x, System.Math.Max(textBounds.Top, line.Bounds.Top + 1),
                    x, System.Math.Min(textBounds.Bottom - 1, line.Bounds.Bottom - 1));
            }
        }
        private void DrawLabelText(System.Drawing.Graphics graphics, string value, System.Drawing.Rectangle bounds,
                                   System.Drawing.Color color, int flags) {
            DrawText(graphics, value, bounds, color, flags, NativeLabelFont);
        }
        /// <summary>
        /// Draws a row's name with a highlight rectangle behind each matched range, falling back to
        /// plain label drawing when there is nothing to highlight or no usable font or space.
        /// </summary>
        private void DrawNameText(System.Drawing.Graphics graphics, DetailRow row, System.Drawing.Rectangle bounds,
                                  System.Drawing.Color color, int flags) {
            string fullName = row.Name;
            var matches = row.NameHighlights;
            if (matches.Count == 0 || NativeLabelFont == IntPtr.Zero || string.IsNullOrEmpty(fullName)
                || bounds.Width <= 0 || bounds.Height <= 0) {
                DrawLabelText(graphics, fullName, bounds, color, flags);
                return;
            }
            string visibleName = fullName;
            var overlays = new System.Collections.Generic.List<System.Drawing.Rectangle>();
            var dc = graphics.GetHdc();
            var oldFont = NativeMethods.SelectObject(dc, NativeLabelFont);
            try {
                // With single-line ellipsis, the name is truncated here so the highlight ranges
                // can be clipped to what is actually shown.
                if ((flags & DrawTextSingleLine) != 0
                    && (flags & DrawTextEndEllipsis) != 0) {
                    visibleName = TextForAvailableWidth(dc, fullName, bounds.Width);
                }
                // The appended ellipsis character is not part of the name, so it is excluded from
                // the visible length.
                int visibleLength = visibleName == fullName
                    ? fullName.Length
                    : System.Math.Max(0, visibleName.Length - "…".Length);
                if (NativeMethods.GetTextExtentExPoint(
                        dc, fullName, fullName.Length, int.MaxValue,
                        out _, IntPtr.Zero, out var fullSize)) {
                    // The highlight uses the full name's text height, capped to the bounds and
                    // centred vertically, to match how the text is placed.
                    int overlayHeight = System.Math.Min(fullSize.Height, bounds.Height);
                    int overlayTop = bounds.Top
                                     + (bounds.Height - overlayHeight) / 2;
                    foreach (var match in matches) {
                        // Each match is clipped to the visible characters. For example, a match at
                        // start 2 with length 3 in a fully visible name spans from the width of
                        // its first 2 characters to the width of its first 5.
                        int visibleStart = System.Math.Min(match.Start, visibleLength);
                        int visibleEnd = System.Math.Min(
                            match.Start + match.Length, visibleLength);
                        if (visibleEnd <= visibleStart) {
                            continue;
                        }
                        int left = bounds.Left + MeasureTextWidth(
                            dc, fullName.Substring(0, visibleStart));
                        int right = System.Math.Min(
                            bounds.Right, bounds.Left + MeasureTextWidth(
                                dc, fullName.Substring(0, visibleEnd)));
                        if (right > left) {
                            overlays.Add(new System.Drawing.Rectangle(
                                left, overlayTop, right - left, overlayHeight));
                        }
                    }
                }
            } finally {
                NativeMethods.SelectObject(dc, oldFont);
                graphics.ReleaseHdc(dc);
            }
            // The rectangles are collected while the HDC is held and filled only after it is
            // released, because GDI+ drawing is not allowed in between.
            if (overlays.Count > 0) {
                using (var brush = new System.Drawing.SolidBrush(MatchHighlightColor)) {
                    foreach (var overlay in overlays) {
                        graphics.FillRectangle(brush, overlay);
                    }
                }
            }
            // The ellipsis flag is cleared because visibleName is already truncated; leaving it
            // set would let DrawText truncate again.
            DrawText(graphics, visibleName, bounds, color,
                     flags & ~DrawTextEndEllipsis, NativeLabelFont);
        }
        /// <summary>
        /// Draws text through GDI with a transparent background. It does nothing for a missing
        /// font, empty text or empty bounds.
        /// </summary>
        private void DrawText(System.Drawing.Graphics graphics, string value, System.Drawing.Rectangle bounds,
                              System.Drawing.Color color, int flags, IntPtr font) {
            if (font == IntPtr.Zero || string.IsNullOrEmpty(value) || bounds.Width <= 0 || bounds.Height <= 0) return;
            string visibleValue = value;
            var dc = graphics.GetHdc();
            var oldFont = NativeMethods.SelectObject(dc, font);
            try {
                NativeMethods.SetBkMode(dc, BackgroundModeTransparent);
                NativeMethods.SetTextColor(dc, ColorRef(color));
                // End ellipsis is applied by this code's own truncation, and the flag is then
                // removed, so the native call never adds a second one.
                if ((flags & DrawTextSingleLine) != 0
                    && (flags & DrawTextEndEllipsis) != 0) {
                    visibleValue = TextForAvailableWidth(dc, visibleValue, bounds.Width);
                    flags &= ~DrawTextEndEllipsis;
                }
                var textRect = new NativeMethods.Rect { Left = bounds.Left, Top = bounds.Top, Right = bounds.Right, Bottom = bounds.Bottom };
                NativeMethods.DrawText(dc, visibleValue, visibleValue.Length, ref textRect, flags);
            } finally { NativeMethods.SelectObject(dc, oldFont); graphics.ReleaseHdc(dc); }
        }
        /// <summary>
        /// Width of the text in the given font. Empty text, a missing font or a failed measurement
        /// gives 0. This overload borrows and releases the HDC itself.
        /// </summary>
        private static int MeasureTextWidth(System.Drawing.Graphics graphics, string value, IntPtr font) {
            if (font == IntPtr.Zero || string.IsNullOrEmpty(value)) return 0;
            var dc = graphics.GetHdc();
            var oldFont = NativeMethods.SelectObject(dc, font);
            try {
                return NativeMethods.GetTextExtentExPoint(dc, value, value.Length, int.MaxValue,
                                                         out _, IntPtr.Zero, out var size)
                    ? System.Math.Max(0, size.Width) : 0;
            } finally { NativeMethods.SelectObject(dc, oldFont); graphics.ReleaseHdc(dc); }
        }
        /// <summary>
        /// Width using the font already selected into the DC; callers that hold an HDC use this
        /// overload.
        /// </summary>
        private static int MeasureTextWidth(IntPtr dc, string value) {
            if (dc == IntPtr.Zero || string.IsNullOrEmpty(value)) return 0;
            return NativeMethods.GetTextExtentExPoint(
                dc, value, value.Length, int.MaxValue, out _, IntPtr.Zero, out var size)
                ? System.Math.Max(0, size.Width) : 0;
        }
        /// <summary>
        /// Returns the longest prefix that fits together with a trailing ellipsis, or the value
        /// itself when it fits whole or a measurement fails. For example, at width 100 with a
        /// 10-pixel ellipsis, the fitting count for 90 pixels decides the prefix.
        /// </summary>
        private static string TextForAvailableWidth(IntPtr dc, string value, int availableWidth) {
            if (availableWidth <= 0) return "";
            // The second call asks how many characters fit in the width left after the ellipsis,
            // and it also returns the size of the whole string, which decides whether any
            // truncation is needed.
            if (!NativeMethods.GetTextExtentExPoint(dc, "…", "…".Length, int.MaxValue,
                    out _, IntPtr.Zero, out var ellipsis)
                || !NativeMethods.GetTextExtentExPoint(
                    dc, value, value.Length, System.Math.Max(0, availableWidth - ellipsis.Width),
                    out int fittingLength, IntPtr.Zero, out var fittingSize) || fittingSize.Width <= availableWidth) return value;
            fittingLength = System.Math.Max(0, System.Math.Min(value.Length, fittingLength));
            // The cut is moved back one character rather than splitting a surrogate pair.
            if (fittingLength > 0 && fittingLength < value.Length
                && char.IsHighSurrogate(value[fittingLength - 1])
                && char.IsLowSurrogate(value[fittingLength])) fittingLength--;
            return fittingLength == 0 ? "…" : value.Substring(0, fittingLength) + "…";
        }
        /// <summary>
        /// Rebuilds the layout only when it is marked dirty, the value width changed or the row
        /// count changed, then clamps the scroll offset to the new extent.
        /// </summary>
        private void EnsureLayout() {
            int width = ValueWidth;
            if (!LayoutDirty && LayoutWidth == width && RowTops.Length == Rows.Count) return;
            // The dirty flag is cleared before building, because BuildLayout sets it again when a
            // row's scrollbar reservation flips. The next call then rewraps at the corrected
            // width.
            LayoutDirty = false; BuildLayout(width); LayoutWidth = width; ClampOffset();
        }
        /// <summary>
        /// Recomputes every row's top, height, wrapped lines, offsets and scrollbar need. Rows
        /// backed by a document take one path; plain text rows take the other, where the height is
        /// capped at MaximumDisplayLines lines.
        /// </summary>
        private void BuildLayout(int width) {
            // The previous truncation flags are kept so each row can predict whether it needs room
            // for a scrollbar before its text is wrapped.
            var oldRowTextTruncated = RowTextTruncated;
            RowTops = new int[Rows.Count]; RowHeights = new int[Rows.Count];
            RowPreviewHeights = new int[Rows.Count];
            RowTextTruncated = new bool[Rows.Count]; RowWrappedLines = new string[Rows.Count][]; RowWrappedLineOffsets = new int[Rows.Count][]; RowWrappedLineSourceMaps = new int[Rows.Count][][];
            // Saved scrollbar viewport positions survive a rebuild as long as the row count is
            // unchanged.
            if (RowScrollbarViewportCharacters.Length != Rows.Count) {
                RowScrollbarViewportCharacters = new int[Rows.Count];
            }
            int top = 0; int labelBlock = ScaleDip(LabelHeightDip); int minimumTextBlock = ScaleDip(ValueMinimumHeightDip); int padding = ScaleDip(8);
            for (int row = 0; row < Rows.Count; row++) {
                RowTops[row] = top;
                RowPreviewHeights[row] = MeasureBinaryPreviewHeight(Rows[row], width);
                int previewExtra = RowPreviewHeights[row];
                bool editing = EditorVisible && row == EditingRow;
                // A row is predicted to need a scrollbar if it already needed one, was truncated
                // last time, has truncated display content or has a document longer than the line
                // limit.
                bool wasTruncated = Rows[row].NeedsCellScrollbar
                    || (row < oldRowTextTruncated.Length && oldRowTextTruncated[row])
                    || Rows[row].DisplayContentTruncated
                    || Rows[row].DisplayDocument?.VisualLineCount > MaximumDisplayLines;
                // When a scrollbar is predicted, the wrap width is reduced by the scrollbar width,
                // with a minimum of 1.
                int valueWidth = System.Math.Max(1, width - (wasTruncated ? ScaleDip(CellScrollbarWidthDip) : 0));
                // Rows with a display document, a pending snapshot or a large-mode editor get
                // their lines from the document viewport instead of wrapping the whole string.
                if (Rows[row].DisplayDocument != null
                    || Rows[row].PendingDisplaySnapshot != null
                    || (editing && EditorLargeMode)) {
                    RowWrappedLines[row] = GetDocumentViewportLines(
                        Rows[row], valueWidth, editing,
                        out var documentOffsets,
                        out bool documentHasMore,
                        out var documentMaps);
                    RowWrappedLineOffsets[row] = documentOffsets;
                    RowWrappedLineSourceMaps[row] = documentMaps;
                    int documentMeasuredLines = System.Math.Min(
                        MaximumDisplayLines,
                        System.Math.Max(1, RowWrappedLines[row].Length));
                    RowTextTruncated[row] = CellNeedsPersistentScrollbar(
                        row, documentHasMore, documentMeasuredLines);
                    Rows[row].NeedsCellScrollbar = RowTextTruncated[row];
                    // If the prediction was wrong, the text was wrapped at the wrong width, so
                    // another layout pass is requested.
                    if (wasTruncated != RowTextTruncated[row]) LayoutDirty = true;
                    UpdateCellScrollbarViewportSpan(row);
                    int documentValueBlock = System.Math.Max(
                        minimumTextBlock,
                        GetLineHeight(documentMeasuredLines)
                            + EditorVerticalChromePixels);
                    // Saturating additions keep a very tall cell or total from overflowing int.
                    int documentCell = SaturatingAdd(
                        labelBlock + previewExtra,
                        SaturatingAdd(documentValueBlock, padding));
                    RowHeights[row] = documentCell;
                    top = SaturatingAdd(top, documentCell);
                    continue;
                }
                // While editing in normal mode, the live editor text is laid out instead of the
                // stored display content. Empty text shows the placeholder.
                string text = editing && !EditorLargeMode
                    ? GetEditorText() : Rows[row].DisplayContent;
                string visibleText = string.IsNullOrEmpty(text) ? Rows[row].PlaceHolder : text;
                string[] physicalLines;
                int[] lineOffsets;
                bool editorRevealedMore = false;
                bool measuredNativeTruncation = false;
                // The focused editor is read directly from its own first visible line; a nonzero
                // first line means text above the view is hidden.
                if (editing && !EditorLargeMode && EditorHandle != IntPtr.Zero) {
                    int viewportStart =
                        ClampEditorFirstVisibleLine(EditorHandle);
                    physicalLines = ExtractNativeViewportLines(
                        EditorHandle, visibleText, 0, viewportStart,
                        out lineOffsets, out measuredNativeTruncation,
                        out int nativeLineCount);
                    editorRevealedMore = viewportStart > 0;
                    measuredNativeTruncation = measuredNativeTruncation
                        || nativeLineCount > MaximumDisplayLines;
                } else if (Rows[row].DisplayViewportCharacter > 0) {
                    physicalLines = GetEditorViewportLines(
                        visibleText, valueWidth,
                        Rows[row].DisplayViewportCharacter, out lineOffsets,
                        out editorRevealedMore,
                        out measuredNativeTruncation);
                } else {
                    physicalLines = GetEditorWrappedLines(
                        visibleText, valueWidth, out lineOffsets);
                    // GetEditorWrappedLines returns at most one extra line, so having more than
                    // MaximumDisplayLines lines signals overflow.
                    measuredNativeTruncation = physicalLines.Length > MaximumDisplayLines;
                }
                RowWrappedLines[row] = physicalLines;
                RowWrappedLineOffsets[row] = lineOffsets;
                int measuredLines = System.Math.Max(1, physicalLines.Length);
                int collapsedValueBlock = GetLineHeight(MaximumDisplayLines);
                RowTextTruncated[row] = CellNeedsPersistentScrollbar(
                    row, Rows[row].DisplayContentTruncated || editorRevealedMore
                        || measuredNativeTruncation, measuredLines);
                Rows[row].NeedsCellScrollbar = RowTextTruncated[row];
                if (wasTruncated != RowTextTruncated[row]) LayoutDirty = true;
                UpdateCellScrollbarViewportSpan(row);
                int valueBlock = GetLineHeight(measuredLines);
                int desiredCell = System.Math.Max(
                    minimumTextBlock,
                    valueBlock + EditorVerticalChromePixels);
                int collapsedCell = System.Math.Max(
                    minimumTextBlock,
                    collapsedValueBlock + EditorVerticalChromePixels);
                // The value area never grows past MaximumDisplayLines lines; any further text is
                // reached by scrolling inside the cell.
                desiredCell = System.Math.Min(desiredCell, collapsedCell);
                int cell = labelBlock + previewExtra + desiredCell + padding;
                RowHeights[row] = cell; top = SaturatingAdd(top, cell);
            }
        }
        /// <summary>
        /// Decides whether a cell keeps a scrollbar. Known overflow, too many measured lines or a
        /// long document always do. A truncated plain display prefix does too when the row is not
        /// being edited. Otherwise the cell must be full and its source longer than the visible
        /// lines cover.
        /// </summary>
        private bool CellNeedsPersistentScrollbar(
            int row, bool hasOverflow, int measuredLines) {
            if (hasOverflow || measuredLines > MaximumDisplayLines) {
                return true;
            }
            if (Rows[row].DisplayDocument?.VisualLineCount > MaximumDisplayLines) {
                return true;
            }
            bool editingRow = EditorVisible && EditingRow == row;
            // Any non-empty truncated display prefix still represents a
            // measurable value. This intentionally errs toward persistent
            // chrome rather than allowing a capped row to masquerade as complete.
            if (Rows[row].DisplayContentTruncated
                && Rows[row].DisplayDocument == null
                && Rows[row].PendingDisplaySnapshot == null
                && !editingRow) {
                return true;
            }
            int sourceLength = GetCellDocumentLength(row);
            // With no source text or no wrapped lines recorded for the row, there is nothing
            // hidden to scroll to.
            if (sourceLength <= 0
                || row >= RowWrappedLines.Length
                || row >= RowWrappedLineOffsets.Length
                || RowWrappedLines[row] == null
                || RowWrappedLineOffsets[row] == null
                || RowWrappedLines[row].Length == 0
                || RowWrappedLineOffsets[row].Length == 0) {
                return false;
            }
            // A normal value whose last line exactly fits the textbox has no
            // wheel travel or hidden text. Reserve the control only when the
            // measured physical rows prove the cell cannot fit at its actual
            // max-height default.
            string[] lines = RowWrappedLines[row];
            int[] lineOffsets = RowWrappedLineOffsets[row];
            int measured = System.Math.Min(
                MaximumDisplayLines,
                System.Math.Min(lines.Length, lineOffsets.Length));
            return measuredLines >= MaximumDisplayLines
                   && sourceLength > GetVisibleSourceSpan(row, measured);
        }

        /// <summary>
        /// Measures the height of the wrapped text at the given width on a temporary memory DC,
        /// never less than one font line. The DC is deleted in the finally block.
        /// </summary>
        private int MeasureWrappedHeight(string value, int width) {
            if (string.IsNullOrEmpty(value) || NativeFont == IntPtr.Zero) return FontHeightPixels;
            var measurementDc = NativeMethods.CreateCompatibleDC(IntPtr.Zero);
            if (measurementDc == IntPtr.Zero) return FontHeightPixels;
            var oldFont = NativeMethods.SelectObject(measurementDc, NativeFont);
            try {
                // The very large bottom leaves the calculation free to grow downward; DT_CALCRECT
                // then writes the needed height back into the rectangle.
                var paddedBounds = new NativeMethods.Rect { Left = 0, Top = 0, Right = width, Bottom = 0x1FFFFFFF };
                NativeMethods.DrawText(measurementDc, value, value.Length, ref paddedBounds,
                                       DrawTextCalcRect | DrawTextNoPrefix | DrawTextWordBreak | DrawTextEditControl);
                return System.Math.Max(FontHeightPixels, paddedBounds.Bottom - paddedBounds.Top);
            } finally { NativeMethods.SelectObject(measurementDc, oldFont); NativeMethods.DeleteDC(measurementDc); }
        }
        /// <summary>
        /// Wraps a value exactly as an edit control would, using the hidden layout editor, and
        /// returns up to MaximumDisplayLines + 1 lines with their start offsets. The extra line
        /// lets callers detect overflow.
        /// </summary>
        private string[] GetEditorWrappedLines(string value, int valueWidth,
                                               out int[] offsets) {
            if (string.IsNullOrEmpty(value)) {
                offsets = new[] { 0 };
                return new[] { string.Empty };
            }
            string normalized = value;
            // Without the layout editor there is no way to wrap, so the whole value is returned as
            // one line.
            if (LayoutEditorHandle == IntPtr.Zero) {
                offsets = new[] { 0 };
                return new[] { normalized };
            }
            // The hidden editor is sized to one line more than the display limit, so it can report
            // that the limit was exceeded.
            int valueBlock = System.Math.Max(ScaleDip(ValueMinimumHeightDip),
                GetLineHeight(MaximumDisplayLines + 1) + EditorVerticalChromePixels);
            EnsureLayoutEditorGeometry(valueWidth, valueBlock);
            int inspectionLength = System.Math.Min(
                normalized.Length, GetInitialLayoutWindowCharacters(valueWidth));
            string measured;
            int physicalLineCount;
            // Only a prefix of the text is loaded, doubling until it wraps past the line limit or
            // covers the whole value. For example, an initial window of 500 on 3000 characters
            // tries 500, 1000, 2000, then 3000. The +1 still advances when the window starts at 0.
            while (true) {
                int prefixLength = GetSafePrefixLength(normalized, inspectionLength);
                measured = prefixLength == normalized.Length
                    ? normalized : normalized.Substring(0, prefixLength);
                physicalLineCount = AssignLayoutEditorText(measured);
                if (physicalLineCount > MaximumDisplayLines
                    || inspectionLength >= normalized.Length) {
                    break;
                }
                inspectionLength = System.Math.Min(
                    normalized.Length,
                    System.Math.Max(inspectionLength + 1, inspectionLength * 2));
            }
            int lineCount = System.Math.Min(MaximumDisplayLines + 1,
                                            physicalLineCount);
            var lines = new string[lineCount];
            offsets = new int[lineCount];
            // EM_LINEINDEX gives each line's first character and EM_LINELENGTH its length. A start
            // outside the measured text becomes an empty line, and lengths are clamped so
            // Substring stays in range.
            for (int index = 0; index < lineCount; index++) {
                int start = NativeMethods.SendMessage(LayoutEditorHandle, EmLineIndex,
                                                      new IntPtr(index), IntPtr.Zero).ToInt32();
                offsets[index] = System.Math.Max(0, start);
                if (start < 0 || start > measured.Length) {
                    lines[index] = string.Empty;
                    continue;
                }
                int length = NativeMethods.SendMessage(LayoutEditorHandle, EmLineLength,
                                                       new IntPtr(start), IntPtr.Zero).ToInt32();
                length = System.Math.Max(0, System.Math.Min(length,
                                                            measured.Length - start));
                lines[index] = measured.Substring(start, length);
            }
            return lines;
        }

        /// <summary>
        /// Wraps the whole text in the hidden editor and returns the visible lines starting from
        /// the line that contains viewportCharacter. It also reports whether lines exist above or
        /// below that view.
        /// </summary>
        private string[] GetEditorViewportLines(string text, int valueWidth,
                                                int viewportCharacter,
                                                out int[] offsets,
                                                out bool hasMoreBefore,
                                                out bool hasMoreAfter) {
            if (string.IsNullOrEmpty(text) || LayoutEditorHandle == IntPtr.Zero) {
                offsets = new[] { 0 };
                hasMoreBefore = false;
                hasMoreAfter = false;
                return new[] { text ?? string.Empty };
            }
            int valueBlock = System.Math.Max(ScaleDip(ValueMinimumHeightDip),
                GetLineHeight(MaximumDisplayLines + 1) + EditorVerticalChromePixels);
            EnsureLayoutEditorGeometry(valueWidth, valueBlock);
            AssignLayoutEditorText(text);
            int clampedCharacter = System.Math.Max(
                0, System.Math.Min(text.Length, viewportCharacter));
            int firstVisibleLine = 0;
            IntPtr lineResult = NativeMethods.SendMessage(
                LayoutEditorHandle, EmLineFromChar,
                new IntPtr(clampedCharacter), IntPtr.Zero);
            firstVisibleLine = System.Math.Max(firstVisibleLine,
                                               lineResult.ToInt32());
            // The first line is capped so the view cannot scroll past the point where the last
            // line reaches the bottom.
            firstVisibleLine = System.Math.Min(
                GetMaximumFirstVisibleLine(
                    GetNativeLineCount(LayoutEditorHandle)),
                firstVisibleLine);
            string[] lines = ExtractNativeViewportLines(
                LayoutEditorHandle, text, 0, firstVisibleLine,
                out offsets, out hasMoreAfter, out _);
            hasMoreBefore = firstVisibleLine > 0;
            return lines;
        }
    }
}
