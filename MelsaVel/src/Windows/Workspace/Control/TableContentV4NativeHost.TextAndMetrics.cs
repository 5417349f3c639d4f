/*
 * Draws rectangular selection outlines with corner handles, and single-line cell text cut to fit
 * with an ellipsis, onto the grid's GDI+ surface. It also converts between the DIP layout units
 * and device pixels. To fit text, the code first tries a cheap ASCII width bound, then a hashed
 * cache of 8192 slots, and only then measures with GDI on a dedicated memory DC. RefreshDpiAndFont
 * refreshes that DC's selected font, the ellipsis width and the widest ASCII glyph together with
 * the DPI, row heights and row header width. The back buffer, measurement DC, native font and
 * editor window are native handles that CleanUp releases in dependency order. The jump helpers
 * compute scroll offsets that keep a row clear of covered bands at the top and bottom, and report
 * header title bounds back in DIPs.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace MelsaVel.Source.Windows.Workspace.Control;

internal sealed partial class TableContentV4NativeHost : HwndHost
{
    #region Drawing

    /// <summary>
    /// Builds a selection state that spans only the given cell and is stamped with the current
    /// generation. It is drawn with validateGeneration false, so painting the caret cell never
    /// schedules a repaint on its own.
    /// </summary>
    private void DrawCurrentCellSelectionOverlay(
        Drawing.Graphics graphics,
        Drawing.Pen selectionPen,
        TableContentV4Cell cell)
    {
        // An invalid cell draws no outline at all.
        if (!cell.IsValid)
        {
            return;
        }

        var current = new TableContentV4RectangularSelectionState(
            true,
            cell.Row,
            cell.Row,
            cell.Column,
            cell.Column,
            cell.Row,
            cell.Column,
            cell.Row,
            cell.Column,
            false,
            false,
            Owner.CurrentRectangularSelectionGeneration);
        DrawRectangularSelectionOverlay(
            graphics,
            selectionPen,
            current,
            validateGeneration: false);
    }

    /// <summary>
    /// Draws the owner's live native selection state, and asks for a repaint if that state turns
    /// out to be stale.
    /// </summary>
    private void DrawRectangularSelectionOverlay(
        Drawing.Graphics graphics,
        Drawing.Pen selectionPen)
    {
        TableContentV4RectangularSelectionState selection =
            Owner.NativeRectangularSelectionState;
        DrawRectangularSelectionOverlay(
            graphics,
            selectionPen,
            selection,
            validateGeneration: true);
    }

    /// <summary>
    /// Edges are in client pixels: the row header width plus the layout offset, minus the scroll
    /// offset. Right and bottom are the last pixel inside, hence the -1. For example, with a 24 px
    /// header, 20 px rows and no scroll, rows 2..3 give top 64 and bottom 103. Each side is drawn
    /// only when its own coordinate lies inside the body, so a selection partly scrolled away shows
    /// only its visible sides.
    /// </summary>
    private void DrawRectangularSelectionOverlay(
        Drawing.Graphics graphics,
        Drawing.Pen selectionPen,
        TableContentV4RectangularSelectionState selection,
        bool validateGeneration)
    {
        // A selection whose bounds fall outside the current row or column counts draws nothing,
        // rather than touching missing rows or columns.
        if (!selection.HasSelection ||
            selection.Top < 0 ||
            selection.Bottom >= Owner.Rows.Count ||
            selection.Left < 0 ||
            selection.Right >= Owner.Columns.Count)
        {
            return;
        }

        // Long arithmetic keeps row index times row height from overflowing int on very tall
        // tables before the values are clipped to the body.
        long left = RowHeaderWidthPixels +
            LayoutOffsetPixels(selection.Left) -
            HorizontalOffset;
        long right = RowHeaderWidthPixels +
            LayoutOffsetPixels(selection.Right + 1) -
            HorizontalOffset - 1;
        long top = HeaderHeightPixels +
            (long)selection.Top * RowHeightPixels -
            VerticalOffset;
        long bottom = HeaderHeightPixels +
            (long)(selection.Bottom + 1) * RowHeightPixels -
            VerticalOffset - 1;
        // The body rectangle is inclusive on all four sides and excludes the row header and column
        // header areas.
        long bodyLeft = RowHeaderWidthPixels;
        long bodyTop = HeaderHeightPixels;
        long bodyRight = bodyLeft + BodyWidth - 1;
        long bodyBottom = bodyTop + BodyHeight - 1;
        long visibleLeft = Math.Max(bodyLeft, left);
        long visibleRight = Math.Min(bodyRight, right);
        long visibleTop = Math.Max(bodyTop, top);
        long visibleBottom = Math.Min(bodyBottom, bottom);
        // The sides are drawn clockwise (top, right, bottom, left), and each is clipped to the
        // visible span of the other axis.
        if (top >= bodyTop && top <= bodyBottom && visibleLeft <= visibleRight)
        {
            graphics.DrawLine(
                selectionPen,
                (int)visibleLeft,
                (int)top,
                (int)visibleRight,
                (int)top);
        }

        if (right >= bodyLeft && right <= bodyRight &&
            visibleTop <= visibleBottom)
        {
            graphics.DrawLine(
                selectionPen,
                (int)right,
                (int)visibleTop,
                (int)right,
                (int)visibleBottom);
        }

        if (bottom >= bodyTop && bottom <= bodyBottom &&
            visibleLeft <= visibleRight)
        {
            graphics.DrawLine(
                selectionPen,
                (int)visibleRight,
                (int)bottom,
                (int)visibleLeft,
                (int)bottom);
        }

        if (left >= bodyLeft && left <= bodyRight &&
            visibleTop <= visibleBottom)
        {
            graphics.DrawLine(
                selectionPen,
                (int)left,
                (int)visibleBottom,
                (int)left,
                (int)visibleTop);
        }

        // The reversed flags decide which corner is active. When ColumnReversed is set, the active
        // corner is on the right edge, otherwise on the left, and likewise for rows. The fixed
        // corner is always the opposite one.
        long activeX = selection.ColumnReversed ? right : left;
        long activeY = selection.RowReversed ? bottom : top;
        long fixedX = selection.ColumnReversed ? left : right;
        long fixedY = selection.RowReversed ? top : bottom;
        // Each handle centre is moved inward from its edge pixel by half the border thickness. For
        // example, a 2 DIP border at 144 DPI is 3 px thick, which gives a 1.5 px inset.
        float handleInset = ScaleDipFloat(RectangularSelectionBorderThicknessDip) / 2;
        using (var brush = new Drawing.SolidBrush(selectionPen.Color))
        {
            DrawRectangularSelectionHandle(
                graphics,
                brush,
                activeX + (activeX == left ? handleInset : -handleInset),
                activeY + (activeY == top ? handleInset : -handleInset));
            // A second handle is drawn only when the fixed corner sits at a different point from
            // the active one.
            if (activeX != fixedX || activeY != fixedY)
            {
                DrawRectangularSelectionHandle(
                    graphics,
                    brush,
                    fixedX + (fixedX == left ? handleInset : -handleInset),
                    fixedY + (fixedY == top ? handleInset : -handleInset));
            }
        }

        // A generation that differs from the owner's current one means a newer selection arrived
        // while this one was drawn, so another paint is requested.
        if (validateGeneration &&
            selection.Generation != Owner.CurrentRectangularSelectionGeneration)
        {
            InvalidateGrid();
        }
    }

    /// <summary>
    /// A handle whose centre falls outside the body (right and bottom exclusive) is skipped, so
    /// handles never spill over the headers. Its diameter never drops below 3 px.
    /// </summary>
    private void DrawRectangularSelectionHandle(
        Drawing.Graphics graphics,
        Drawing.Brush brush,
        double centerX,
        double centerY)
    {
        int bodyLeft = RowHeaderWidthPixels;
        int bodyTop = HeaderHeightPixels;
        int bodyRight = RowHeaderWidthPixels + BodyWidth;
        int bodyBottom = HeaderHeightPixels + BodyHeight;
        if (centerX < bodyLeft || centerX >= bodyRight ||
            centerY < bodyTop || centerY >= bodyBottom)
        {
            return;
        }

        float diameter = Math.Max(3f,
            ScaleDipFloat(RectangularSelectionHandleDiameterDip));
        float radius = diameter / 2f;
        graphics.FillEllipse(brush, (float)centerX - radius,
            (float)centerY - radius, diameter, diameter);
    }

    private void DrawText(
        Drawing.Graphics graphics,
        string value,
        Drawing.Rectangle bounds,
        Drawing.Color color,
        bool center = false,
        bool right = false)
    {
        // Nothing is drawn for empty text, for bounds no wider than 3 DIP, or when no font has
        // been created yet.
        if (string.IsNullOrEmpty(value) || bounds.Width <= Scale(3) ||
            bounds.Height <= 0 || Font is null)
        {
            return;
        }

        // Right alignment wins over centring, and when neither flag is set the value 0 leaves the
        // text left-aligned. PreserveGraphicsClipping keeps any clip region already set on the
        // Graphics.
        Forms.TextFormatFlags flags =
            Forms.TextFormatFlags.NoPrefix |
            Forms.TextFormatFlags.SingleLine |
            Forms.TextFormatFlags.VerticalCenter |
            Forms.TextFormatFlags.NoPadding |
            Forms.TextFormatFlags.PreserveGraphicsClipping |
            (right
                ? Forms.TextFormatFlags.Right
                : center ? Forms.TextFormatFlags.HorizontalCenter : 0);
        // Inflating by a negative amount takes 5 DIP from both the left and the right. At 96 DPI a
        // 60 px cell leaves 50 px for text.
        Drawing.Rectangle textBounds = Drawing.Rectangle.Inflate(
            bounds, -ScaleDip(5), 0);
        if (textBounds.Width <= 0)
        {
            return;
        }

        // The string is cut to the padded width before drawing, because the flags request no
        // ellipsis of their own.
        string displayValue = TextForAvailableWidth(value, textBounds.Width);
        Forms.TextRenderer.DrawText(
            graphics,
            displayValue,
            Font,
            textBounds,
            color,
            flags);
    }

    /// <summary>
    /// Returns the value unchanged when it fits, and otherwise the longest prefix that leaves room
    /// for "…", followed by "…". Results are cached per string and width, so repainting the same
    /// cells does not measure them again.
    /// </summary>
    private string TextForAvailableWidth(string value, int availableWidth)
    {
        if (AsciiTextDefinitelyFits(value, availableWidth))
        {
            return value;
        }

        // The low 13 bits of the mixed hash pick a slot from 0 to 8191. A new result simply
        // overwrites whatever entry held that slot, so the cache never grows.
        int hash = value.GetHashCode() * 397 ^ availableWidth;
        int index = hash & 8191;
        ref TextLayoutCacheEntry cacheEntry =
            ref TextLayoutCache[index];
        // A hit needs the hash, the width and an ordinal string match. Two different strings that
        // share a slot therefore never return each other's result.
        if (cacheEntry.Hash == hash &&
            cacheEntry.AvailableWidth == availableWidth &&
            string.Equals(cacheEntry.Value, value, StringComparison.Ordinal))
        {
            return cacheEntry.DisplayValue;
        }

        string displayValue = value;
        // GetTextExtentExPoint counts the characters that fit in the width minus the ellipsis, and
        // also returns the full text width. The string is cut only when that full width exceeds
        // the available width. For example, with 100 px available, an 8 px ellipsis and a 140 px
        // string, it keeps the characters that fit in 92 px. When the DC is missing or the call
        // fails, the text stays whole and that result is cached as well.
        if (TextMeasurementDc != IntPtr.Zero &&
            NativeMethods.GetTextExtentExPoint(
                TextMeasurementDc,
                value,
                value.Length,
                Math.Max(0, availableWidth - EllipsisWidthPixels),
                out int fitCount,
                IntPtr.Zero,
                out NativeMethods.Size textSize) &&
            textSize.Width > availableWidth)
        {
            // The clamp keeps Substring within the string whatever count the native call reports.
            fitCount = Math.Max(0, Math.Min(value.Length, fitCount));
            // When the cut would separate a surrogate pair, its high half is dropped as well, so
            // no lone surrogate is drawn before the ellipsis.
            if (fitCount > 0 &&
                fitCount < value.Length &&
                char.IsHighSurrogate(value[fitCount - 1]) &&
                char.IsLowSurrogate(value[fitCount]))
            {
                --fitCount;
            }
            displayValue = fitCount == 0
                ? "…"
                : value.Substring(0, fitCount) + "…";
        }

        cacheEntry = new TextLayoutCacheEntry
        {
            Hash = hash,
            AvailableWidth = availableWidth,
            Value = value,
            DisplayValue = displayValue
        };
        return displayValue;
    }

    /// <summary>
    /// Gives a cheap upper bound: when every character is printable ASCII, the length times the
    /// widest measured ASCII glyph is no more than the width. For example, with a 9 px maximum and
    /// 100 px available, up to 11 characters qualify. It returns false until the widths have been
    /// measured, because the maximum width is still 0 then.
    /// </summary>
    private bool AsciiTextDefinitelyFits(string value, int availableWidth)
    {
        if (MaximumAsciiCharacterWidthPixels <= 0 ||
            value.Length > availableWidth / MaximumAsciiCharacterWidthPixels)
        {
            return false;
        }

        for (int index = 0; index < value.Length; ++index)
        {
            char character = value[index];
            // Only ' ' through '~' are accepted, since those are the only characters whose widths
            // were measured.
            if (character < 0x20 || character > 0x7E)
            {
                return false;
            }
        }
        return true;
    }

    #endregion

    #region Lifetime

    #region Drawing resources

    /// <summary>
    /// A buffer that already exists with the same size is reused. Any other size drops the old
    /// buffer and creates a new DC and bitmap compatible with the reference DC.
    /// </summary>
    private void EnsureBackBuffer(IntPtr referenceDc, int width, int height)
    {
        if (MemoryDc != IntPtr.Zero && BufferWidth == width && BufferHeight == height)
        {
            return;
        }

        ReleaseBackBuffer();
        MemoryDc = NativeMethods.CreateCompatibleDC(referenceDc);
        MemoryBitmap = NativeMethods.CreateCompatibleBitmap(referenceDc, width, height);
        // When either creation fails, everything is released again, so MemoryDc remains zero and
        // callers can test that field alone.
        if (MemoryDc == IntPtr.Zero || MemoryBitmap == IntPtr.Zero)
        {
            ReleaseBackBuffer();
            return;
        }

        // The bitmap the new DC started with is kept, so it can be selected back before this
        // bitmap is deleted.
        PreviousBitmap = NativeMethods.SelectObject(MemoryDc, MemoryBitmap);
        BufferWidth = width;
        BufferHeight = height;
    }

    /// <summary>
    /// Can be called any number of times, since each handle is zeroed after release. The next paint
    /// is marked as full because the buffered pixels are gone.
    /// </summary>
    private void ReleaseBackBuffer()
    {
        FullPaintPending = true;
        // The original bitmap is selected back first, so the buffer bitmap is no longer selected
        // into the DC when it is deleted.
        if (MemoryDc != IntPtr.Zero && PreviousBitmap != IntPtr.Zero)
        {
            NativeMethods.SelectObject(MemoryDc, PreviousBitmap);
        }
        PreviousBitmap = IntPtr.Zero;
        if (MemoryBitmap != IntPtr.Zero)
        {
            NativeMethods.DeleteObject(MemoryBitmap);
            MemoryBitmap = IntPtr.Zero;
        }
        if (MemoryDc != IntPtr.Zero)
        {
            NativeMethods.DeleteDC(MemoryDc);
            MemoryDc = IntPtr.Zero;
        }
        BufferWidth = 0;
        BufferHeight = 0;
    }

    private void RefreshDpiAndFont()
    {
        // Without a window handle the DPI is 96, and it is never taken below 96.
        Dpi = Handle == IntPtr.Zero
            ? 96
            : Math.Max(96, NativeMethods.GetWindowDpi(Handle));
        const double MinimumRowFormalPixelHeight = 1;
        // Rows are the font size plus 12 DIP, rounded down. Headers round up and are at least 24
        // DIP. For example, a 13 DIP font at 144 DPI gives 25 DIP, which is 38 px for both, and
        // the 12 DIP scroll bar becomes 18 px.
        double rowFormalHeightDip =
            Math.Max(MinimumRowFormalPixelHeight,
                Math.Floor(Owner.FontSizeDip + 12));
        double headerFormalHeightDip =
            Math.Max(24,
                Math.Ceiling(Owner.FontSizeDip + 12));
        RowHeightPixels = Math.Max(1, ScaleDip(rowFormalHeightDip));
        HeaderHeightPixels = Owner.ShowsColumnHeaders
            ? Math.Max(1, ScaleDip(headerFormalHeightDip))
            : 0;
        ScrollBarPixels = Math.Max(1, ScaleDip(12));

        // The managed font must exist before the row header width is measured with it.
        Font?.Dispose();
        Font = CreateFont(
            Owner.FontFamilyName,
            Owner.FontSizeDip,
            Owner.WpfFontStyle,
            Owner.WpfFontWeight);
        RefreshRowHeaderWidth(force: true);

        // The old font is selected out of the measurement DC before the old native font handle is
        // deleted, then the new handle is created and selected in.
        ReleaseTextMeasurementFont();
        if (NativeFont != IntPtr.Zero)
        {
            NativeMethods.DeleteObject(NativeFont);
        }
        NativeFont = Font.ToHfont();
        RefreshTextMeasurementFont();
        if (EditorHandle != IntPtr.Zero)
        {
            // The editor window receives the new font handle with a redraw flag, and its
            // presentation is then refreshed to match.
            NativeMethods.SendMessage(EditorHandle, WmSetFont, NativeFont, new IntPtr(1));
            RefreshEditorPresentation();
        }
        // Releasing the back buffer forces the next paint to be full and sized at the new metrics.
        ReleaseBackBuffer();
    }

    /// <summary>
    /// Clears the layout cache, because every cached cut depends on the old font. The ellipsis
    /// width falls back to 1 DIP and the ASCII fast path is disabled until measurement succeeds.
    /// </summary>
    private void RefreshTextMeasurementFont()
    {
        Array.Clear(TextLayoutCache, 0, TextLayoutCache.Length);
        EllipsisWidthPixels = Math.Max(1, ScaleDip(1));
        MaximumAsciiCharacterWidthPixels = 0;
        if (TextMeasurementDc == IntPtr.Zero)
        {
            // The measurement DC is created once, compatible with the screen, and reused for every
            // later font change.
            TextMeasurementDc = NativeMethods.CreateCompatibleDC(IntPtr.Zero);
        }

        if (TextMeasurementDc == IntPtr.Zero || NativeFont == IntPtr.Zero)
        {
            return;
        }

        // The previous font is remembered so ReleaseTextMeasurementFont can restore it.
        PreviousTextMeasurementFont = NativeMethods.SelectObject(TextMeasurementDc, NativeFont);
        if (PreviousTextMeasurementFont == IntPtr.Zero)
        {
            return;
        }

        const string Ellipsis = "…";
        if (NativeMethods.GetTextExtentExPoint(
                TextMeasurementDc,
                Ellipsis,
                Ellipsis.Length,
                int.MaxValue,
                out _,
                IntPtr.Zero,
                out NativeMethods.Size sizeInformation))
        {
            EllipsisWidthPixels = Math.Max(1, sizeInformation.Width);
        }

        // Widths are fetched for the 95 characters from space to tilde, and the widest one sets
        // MaximumAsciiCharacterWidthPixels.
        const int AsciiCharacterCount = '~' - ' ' + 1;
        var widths = new int[AsciiCharacterCount];
        if (NativeMethods.GetCharWidth(
                TextMeasurementDc,
                ' ',
                '~',
                widths))
        {
            for (int index = 0; index < widths.Length; ++index)
            {
                MaximumAsciiCharacterWidthPixels = Math.Max(
                    MaximumAsciiCharacterWidthPixels,
                    widths[index]);
            }
        }
    }

    /// <summary>
    /// Restores the DC's original font so the native font can be deleted. It does nothing when no
    /// font was selected.
    /// </summary>
    private void ReleaseTextMeasurementFont()
    {
        if (TextMeasurementDc == IntPtr.Zero ||
            PreviousTextMeasurementFont == IntPtr.Zero)
        {
            return;
        }

        NativeMethods.SelectObject(TextMeasurementDc, PreviousTextMeasurementFont);
        PreviousTextMeasurementFont = IntPtr.Zero;
    }

    /// <summary>
    /// Returns whether the width in pixels changed. Work is skipped unless forced, or unless the
    /// digit count or the grip mode differs from the stored values.
    /// </summary>
    private bool RefreshRowHeaderWidth(bool force = false)
    {
        bool structureGrips = Owner.ShowsStructureRowReorderHandles;
        // At least three digits are reserved, and an empty table counts as one row. For example,
        // 12,345 rows measure "99999".
        int digits = Owner.ShowsRowHeaders
            ? Math.Max(3, DigitCount(Math.Max(1, Owner.Rows.Count)))
            : 0;
        if (!force && digits == RowHeaderDigitCount &&
            structureGrips == RowHeaderShowsStructureGrips)
        {
            return false;
        }
        int oldWidth = RowHeaderWidthPixels;
        RowHeaderDigitCount = digits;
        RowHeaderShowsStructureGrips = structureGrips;
        // The structure reorder gutter takes precedence and has a fixed DIP width that does not
        // depend on the digits.
        if (structureGrips)
        {
            RowHeaderWidthPixels = Math.Max(1,
                ScaleDip(StructureReorderGutterWidthDip));
            return RowHeaderWidthPixels != oldWidth;
        }
        if (digits == 0 || Font is null)
        {
            RowHeaderWidthPixels = 0;
            return RowHeaderWidthPixels != oldWidth;
        }

        Forms.TextFormatFlags measurementFlags =
            Forms.TextFormatFlags.NoPrefix |
            Forms.TextFormatFlags.SingleLine |
            Forms.TextFormatFlags.NoPadding;
        using Drawing.Graphics graphics = Drawing.Graphics.FromHwnd(Handle);
        Drawing.Size measurement = Forms.TextRenderer.MeasureText(
            graphics,
            new string('9', digits),
            Font,
            Drawing.Size.Empty,
            measurementFlags);
        // The row header is the measured digit width plus 24 DIP of padding.
        RowHeaderWidthPixels =
            Math.Max(1, measurement.Width + ScaleDip(24));
        return RowHeaderWidthPixels != oldWidth;
    }

    /// <summary>
    /// Counts the decimal digits of a non-negative value: 0 through 9 give 1 and 1000 gives 4.
    /// Negative values give 1.
    /// </summary>
    private static int DigitCount(int value)
    {
        int count = 1;
        while (value >= 10)
        {
            value /= 10;
            ++count;
        }
        return count;
    }

    /// <summary>
    /// Maps WPF font settings to a GDI+ font. Weights of 600 or more become Bold, and italic or
    /// oblique becomes Italic. The DIP size is converted to points, so 13 DIP is 9.75 pt, with a
    /// minimum of 1 pt.
    /// </summary>
    private static Drawing.Font CreateFont(
        string fontFamilyName,
        double fontSizeDip,
        System.Windows.FontStyle fontStyle,
        FontWeight fontWeight)
    {
        Drawing.FontStyle style = Drawing.FontStyle.Regular;
        if (fontWeight.ToOpenTypeWeight() >= 600)
        {
            style |= Drawing.FontStyle.Bold;
        }
        if (fontStyle == System.Windows.FontStyles.Italic ||
            fontStyle == System.Windows.FontStyles.Oblique)
        {
            style |= Drawing.FontStyle.Italic;
        }

        float emSize = Math.Max(1f, (float)(fontSizeDip * 72.0 / 96.0));
        try
        {
            return new Drawing.Font(fontFamilyName, emSize, style, Drawing.GraphicsUnit.Point);
        }
        catch
        {
            return new Drawing.Font(Drawing.SystemFonts.MessageBoxFont.FontFamily, emSize, style,
                Drawing.GraphicsUnit.Point);
        }
    }

    private int Scale(int value) => ScaleDip(value);

    /// <summary>
    /// Rounds to whole pixels. ScaleDipFloat keeps the fraction, which handle geometry needs.
    /// </summary>
    private int ScaleDip(double value) => (int)Math.Round(value * Dpi / 96.0);

    private float ScaleDipFloat(double value) => (float)(value * Dpi / 96.0);

    /// <summary>
    /// Column edges are floored in pixels, so neighbouring columns share an edge with no gap or
    /// overlap. The epsilon keeps an offset such as 149.9999999 from losing a whole pixel.
    /// </summary>
    private long LayoutOffsetPixels(int columnIndex)
    {
        const double Epsilon = 0.000001;
        return (long)Math.Floor(Owner.Layout.OffsetOf(columnIndex) * Dpi / 96.0 + Epsilon);
    }

    /// <summary>
    /// A column width is the difference of its two floored edges, never less than 1 px.
    /// </summary>
    private int LayoutWidthPixels(int columnIndex)
    {
        return (int)Math.Max(1, LayoutOffsetPixels(columnIndex + 1) -
            LayoutOffsetPixels(columnIndex));
    }

    /// <summary>
    /// The inverse of LayoutOffsetPixels, floored. Negative pixels clamp to 0, and a zero DPI
    /// cannot divide by zero.
    /// </summary>
    private long PixelsToLayoutOffset(long pixelOffset)
    {
        return (long)Math.Floor(Math.Max(0, pixelOffset) * 96.0 / Math.Max(1, Dpi));
    }

    /// <summary>
    /// Converts a pixel width back to layout units with a 24 unit minimum. For example, 30 px at
    /// 144 DPI gives 20, which is raised to 24.
    /// </summary>
    private int PixelsToLayoutWidth(int pixelWidth)
    {
        return Math.Max(24, (int)Math.Round(Math.Max(1, pixelWidth) * 96.0 /
            Math.Max(1, Dpi)));
    }

    private int FindColumnAtPixelOffset(long pixelOffset)
    {
        return Owner.Layout.FindColumnAtOffset(PixelsToLayoutOffset(pixelOffset));
    }

    #endregion

    /// <summary>
    /// Stops every timer and detaches its handler, closes tooltips and previews, and hides the
    /// editor. It then releases the native handles so that nothing stays selected into a DC it is
    /// deleted from.
    /// </summary>
    internal void CleanUp()
    {
        StopScrollBarRepeat(true);
        ScrollBarRepeatTimer.Tick -= RepeatScrollBar;
        StopOverlayAnimation();
        OverlayIdleTimer.Stop();
        OverlayIdleTimer.Tick -= HideOverlayScrollBarsWhenIdle;
        CloseHeaderToolTip();
        HeaderToolTipTimer.Tick -= OpenHeaderToolTip;
        CleanUpBinaryPreview();
        StopRowSelectionAutoScroll();
        RowSelectionAutoScrollTimer.Tick -= AutoScrollRowSelection;
        ClearStructureReorderTransition();
        StructureReorderTransitionTimer.Tick -= AdvanceStructureReorderTransition;
        HideEditor(false, true);
        if (EditorHandle != IntPtr.Zero)
        {
            if (PreviousEditorProc != IntPtr.Zero)
            {
                // The original window procedure is restored before DestroyWindow, so the messages
                // sent during destruction do not go through EditorProc, which is dropped just
                // after.
                NativeMethods.SetWindowLongPtr(EditorHandle, NativeMethods.GWLP_WNDPROC, PreviousEditorProc);
            }
            NativeMethods.DestroyWindow(EditorHandle);
            EditorHandle = IntPtr.Zero;
        }

        EditorProc = null;
        PreviousEditorProc = IntPtr.Zero;
        ReleaseBackBuffer();
        Font?.Dispose();
        Font = null;
        // The measurement DC gets its original font back before the native font is deleted, and
        // that DC is deleted last.
        ReleaseTextMeasurementFont();
        if (NativeFont != IntPtr.Zero)
        {
            NativeMethods.DeleteObject(NativeFont);
            NativeFont = IntPtr.Zero;
        }
        if (TextMeasurementDc != IntPtr.Zero)
        {
            NativeMethods.DeleteDC(TextMeasurementDc);
            TextMeasurementDc = IntPtr.Zero;
        }
        if (EditorBackgroundBrush != IntPtr.Zero)
        {
            NativeMethods.DeleteObject(EditorBackgroundBrush);
            EditorBackgroundBrush = IntPtr.Zero;
        }

        // The cache and render arrays are emptied so they no longer hold strings and state for
        // this table.
        Array.Clear(TextLayoutCache, 0, TextLayoutCache.Length);
        BodyTextCommands = Array.Empty<BodyTextCommand>();
        BodyTextCommandCount = 0;
        RenderColumnStates = Array.Empty<RenderColumnState>();
        RenderColumnStateFirst = 0;
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Returns 0 when either factor is zero or negative, and otherwise the product as a long.
    /// </summary>
    private static long SaturatingMultiply(int left, int right)
    {
        if (left <= 0 || right <= 0)
        {
            return 0;
        }
        return left <= long.MaxValue / right
            ? (long)left * right
            : long.MaxValue;
    }

    private static int LowWord(IntPtr value) => value.ToInt32() & 0xFFFF;

    private static int HighWord(IntPtr value) => (value.ToInt32() >> 16) & 0xFFFF;

    /// <summary>
    /// The signed forms read each 16-bit half as a short, so 0xFFFF becomes -1 instead of 65535.
    /// That is what negative client coordinates packed in a message parameter need.
    /// </summary>
    private static int LowWordSigned(IntPtr value) => unchecked((short)((long)value & 0xFFFF));

    private static int HighWordSigned(IntPtr value) => unchecked((short)(((long)value >> 16) & 0xFFFF));

    /// <summary>
    /// The high bit (0x8000) of GetKeyState means the key is currently down. Either Windows key
    /// sets the Windows modifier.
    /// </summary>
    private static ModifierKeys GetModifiers()
    {
        ModifierKeys modifiers = ModifierKeys.None;
        if ((NativeMethods.GetKeyState(NativeMethods.VkShift) & 0x8000) != 0)
        {
            modifiers |= ModifierKeys.Shift;
        }
        if ((NativeMethods.GetKeyState(NativeMethods.VkControl) & 0x8000) != 0)
        {
            modifiers |= ModifierKeys.Control;
        }
        if ((NativeMethods.GetKeyState(NativeMethods.VkMenu) & 0x8000) != 0)
        {
            modifiers |= ModifierKeys.Alt;
        }
        if ((NativeMethods.GetKeyState(NativeMethods.VkLWin) & 0x8000) != 0 ||
            (NativeMethods.GetKeyState(NativeMethods.VkRWin) & 0x8000) != 0)
        {
            modifiers |= ModifierKeys.Windows;
        }
        return modifiers;
    }

    /// <summary>
    /// True only when Shift is the sole modifier held among Control, Shift, Alt and Windows.
    /// </summary>
    private static bool IsShiftWheel(ModifierKeys modifiers) =>
        (modifiers & (ModifierKeys.Control | ModifierKeys.Shift | ModifierKeys.Alt | ModifierKeys.Windows)) ==
        ModifierKeys.Shift;

    #endregion

    /// <summary>
    /// Converts the header height back to DIPs for WPF-side layout.
    /// </summary>
    internal double HeaderHeightDip => HeaderHeightPixels * 96.0 / Math.Max(1, Dpi);

    /// <summary>
    /// Reports 0 when there is no horizontal scroll bar, so callers need not check for one.
    /// </summary>
    internal double JumpHorizontalScrollBarDip =>
        HasHorizontalScrollBar ? ScrollBarPixels * 96.0 / Math.Max(1, Dpi) : 0;

    internal long JumpVerticalOffset => VerticalOffset;

    internal long JumpHorizontalOffset => HorizontalOffset;

    /// <summary>
    /// The first row whose top is in view is the scroll offset divided by the row height, clamped
    /// to the rows that exist. For example, offset 95 with 20 px rows gives row 4. An empty table
    /// gives -1.
    /// </summary>
    internal int JumpFirstVisibleRow =>
        Owner.Rows.Count == 0
            ? -1
            : (int)Math.Max(0, Math.Min(Owner.Rows.Count - 1, VerticalOffset / Math.Max(1, RowHeightPixels)));

    internal int JumpFirstVisibleColumn =>
        Owner.Columns.Count == 0
            ? -1
            : Math.Max(0, Math.Min(Owner.Columns.Count - 1, FindColumnAtPixelOffset(HorizontalOffset)));

    internal void JumpRestoreOffsets(long vertical, long horizontal)
    {
        SetVerticalOffset(vertical);
        SetHorizontalOffset(horizontal);
    }

    /// <summary>
    /// The covered bands are converted from DIPs to pixels. A row outside the table leaves the
    /// vertical offset unchanged, while the column is still brought into view, the editor is moved
    /// and the grid is repainted.
    /// </summary>
    internal void JumpScroll(
        int row,
        int column,
        bool centerRow,
        double coveredTopDip,
        double coveredBottomDip)
    {
        if (row >= 0 && row < Owner.Rows.Count)
        {
            SetVerticalOffset(JumpScrollY(
                row,
                centerRow,
                ScaleDip(coveredTopDip),
                ScaleDip(coveredBottomDip)));
        }
        JumpScrollColumnIntoView(column);
        PositionEditor();
        InvalidateGrid();
    }

    /// <summary>
    /// Scrolls by the smallest amount that shows the column. A column wider than the body is
    /// aligned to its left edge. For example, with a 300 px body and a column at 500..900 seen from
    /// offset 0, the new offset is min(500, 600), which is 500.
    /// </summary>
    internal void JumpScrollColumnIntoView(int column)
    {
        if (column < 0 || column >= Owner.Columns.Count)
        {
            return;
        }

        long left = LayoutOffsetPixels(column);
        long right = LayoutOffsetPixels(column + 1);
        if (left < HorizontalOffset)
        {
            SetHorizontalOffset(left);
        }
        else if (right > HorizontalOffset + BodyWidth)
        {
            SetHorizontalOffset(Math.Min(left, right - BodyWidth));
        }
    }

    /// <summary>
    /// Reports true for a row outside the table. Otherwise it checks whether the clamped offset
    /// from JumpScrollY really places the row inside the band left uncovered, with one pixel of
    /// slack. The check can fail near the ends of the table, where clamping stops the scroll.
    /// </summary>
    internal bool CanShowJumpRow(
        int row,
        bool centerRow,
        double coveredTopDip,
        double coveredBottomDip)
    {
        if (row < 0 || row >= Owner.Rows.Count)
        {
            return true;
        }

        int top = ScaleDip(coveredTopDip);
        int bottom = ScaleDip(coveredBottomDip);
        long requestedOffset = JumpScrollY(row, centerRow, top, bottom);
        long rowTop = (long)row * RowHeightPixels;
        long rowBottom = rowTop + RowHeightPixels;
        return rowTop >= requestedOffset + top - 1L &&
            rowBottom <= requestedOffset + BodyHeight - bottom + 1L;
    }

    /// <summary>
    /// Centring puts the row's midpoint at the middle of the uncovered band. For example, row 50 of
    /// 20 px spans 1000..1020. With a 400 px body, 40 px covered at the top and 60 px at the
    /// bottom, 300 px remain visible, so the result is 1010-40-150 = 820, which places the row
    /// centre at 190 px, in the middle of 40..340. Without centring, the row is scrolled just
    /// enough to clear the nearer covered band.
    /// </summary>
    private long JumpScrollY(int row, bool centerRow, int top, int bottom)
    {
        int height = BodyHeight;
        int visible = Math.Max(0, height - top - bottom);
        long rowTop = (long)row * RowHeightPixels;
        long rowBottom = rowTop + RowHeightPixels;
        long result = VerticalOffset;
        if (centerRow)
        {
            result = (rowTop + rowBottom) / 2 - top - visible / 2;
        }
        else if (rowTop < result + top)
        {
            result = rowTop - top;
        }
        else if (rowBottom > result + height - bottom)
        {
            result = rowBottom - height + bottom;
        }
        return Math.Max(0, Math.Min(MaxVerticalOffset, result));
    }

    /// <summary>
    /// Gives the header title area of a column in DIPs: the header cell less 5 DIP of padding on
    /// each side, clipped to the body. It fails when there is no header, the title is empty or
    /// cannot be measured, or the clipped span is empty.
    /// </summary>
    internal bool TryJumpHeaderTitle(
        int column,
        out Rect bounds,
        out string title,
        out double titleWidth)
    {
        bounds = Rect.Empty;
        title = string.Empty;
        titleWidth = 0;
        if (column < 0 || column >= Owner.Columns.Count || HeaderHeightPixels <= 0)
        {
            return false;
        }

        title = Owner.NativeHeaderText(column);
        if (title.Length == 0 || !TryMeasureTextWidthDip(title, out titleWidth))
        {
            return false;
        }

        int padding = ScaleDip(5);
        long left = Math.Max(
            RowHeaderWidthPixels + LayoutOffsetPixels(column) - HorizontalOffset + padding,
            RowHeaderWidthPixels);
        long right = Math.Min(
            RowHeaderWidthPixels + LayoutOffsetPixels(column + 1) - HorizontalOffset - padding,
            RowHeaderWidthPixels + BodyWidth);
        if (right <= left)
        {
            return false;
        }

        double scale = 96.0 / Math.Max(1, Dpi);
        bounds = new Rect(
            left * scale,
            0,
            (right - left) * scale,
            Math.Max(1, HeaderHeightPixels - 1) * scale);
        return true;
    }

    /// <summary>
    /// The icons are loaded on first use and then shared by every instance through the static Lazy
    /// fields.
    /// </summary>
    private static readonly Lazy<Drawing.Bitmap> OverviewTableIcon = new(
        () => RenderResourceBitmap("TableOverviewIcon", 56));
    private static readonly Lazy<Drawing.Bitmap> OverviewViewIcon = new(
        () => LoadResourceBitmap("suggestion_view_light@2x.png"));
    private static readonly Lazy<Drawing.Bitmap> OverviewMaterializedViewIcon = new(
        () => LoadResourceBitmap("suggestion_materializedview_light@2x.png"));
    private static readonly TimeSpan OverlayExpandDuration =
        OverlayScrollBarBehavior.ExpandDuration;
    private static readonly TimeSpan OverlayCollapseDuration =
        OverlayScrollBarBehavior.CollapseDuration;
    private static readonly TimeSpan OverlayFadeInDuration =
        OverlayScrollBarBehavior.FadeInDuration;
    private static readonly TimeSpan OverlayFadeOutDuration =
        OverlayScrollBarBehavior.FadeOutDuration;
    private static readonly TimeSpan OverlayIdleDelay = TimeSpan.FromMilliseconds(900);
    /// <summary>
    /// The scroll bar's delay and interval before repeating come from the default values of the WPF
    /// RepeatButton, so the natively drawn arrows repeat at the same rate as WPF ones.
    /// </summary>
    private static readonly TimeSpan ScrollBarRepeatDelay =
        TimeSpan.FromMilliseconds((int)RepeatButton.DelayProperty.GetMetadata(
            typeof(RepeatButton)).DefaultValue);
    private static readonly TimeSpan ScrollBarRepeatInterval =
        TimeSpan.FromMilliseconds((int)RepeatButton.IntervalProperty.GetMetadata(
            typeof(RepeatButton)).DefaultValue);
}
