/*
 * Builds the text lines painted inside a row's value area, and runs the small scrollbar that pages
 * through that value. GetDocumentViewportLines picks one of four sources: a bounded pretty-printed
 * window, the editor's own pretty projection, the large editor's text window, or a raw document
 * window loaded into a hidden layout editor. Every path then goes through
 * ExtractNativeViewportLines, which reads wrapped line starts and lengths back from a native edit
 * window. Offsets and per-character source maps turn painted positions into source-document
 * characters, and the scrollbar metrics, thumb geometry and paging are computed from those. Hover,
 * reveal, fade and expansion state for the scrollbar lives in shared CellScrollbar* fields that
 * the pointer handlers and timers update.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
namespace MelsaVel.Source.Windows.Workspace.Control
{
    internal sealed partial class RowDetailNativeHost : HwndHost
{
    /// <summary>
    /// Returns the painted lines, the source offset of each line start, whether text lies outside
    /// the page, and per-character source maps; the maps stay null except on the two pretty paths.
    /// </summary>
    private string[] GetDocumentViewportLines(DetailRow row, int valueWidth, bool editing, out int[] offsets, out bool hasMore, out int[][] lineSourceMaps)
    {
        lineSourceMaps = null;
        // While the large editor is active its buffer is the authoritative length, because unsaved
        // edits live there rather than in the row's document.
        var length = (editing && EditorLargeMode && EditorLargeBuffer != null) ? EditorLargeBuffer.Length : GetDocumentLength(row);
        // An empty document still yields one empty line at offset 0, so callers can always index
        // the first line and offset.
        if (length == 0)
        {
            offsets = new int[] { 0 };
            hasMore = false;
            return new string[] { string.Empty };
        }
        // When we project this row's pretty print there is no native editor holding the
        // whole pretty text. Paint only the visible pretty window. The detached pretty editor
        // is the exception: it owns an independent pretty document.
        if (UsesVirtualPrettyDisplay(row, editing))
        {
            return GetVirtualPrettyViewportLines(row, valueWidth, length, out offsets, out hasMore, out lineSourceMaps);
        }
        // Editing while our own pretty projection is not detached: map the native editor's visible
        // lines back to the pretty document so painting shows beautified lines.
        if (editing && EditorPrettyProjection && EditorHandle != IntPtr.Zero)
        {
            return GetPrettyEditorViewportLines(length, out offsets, out hasMore, out lineSourceMaps);
        }
        IntPtr handle;
        string windowText;
        int windowStart;
        int firstVisibleLine;
        // Large-mode editing paints from the native editor itself; windowStart rebases its local
        // character positions onto the whole document.
        if (editing && EditorLargeMode && EditorHandle != IntPtr.Zero)
        {
            handle = EditorHandle;
            windowText = GetEditorText();
            windowStart = EditorLargeWindowStart;
            // Clamping first means an editor scrolled past the last full page is pulled back, so
            // the page is filled.
            firstVisibleLine = ClampEditorFirstVisibleLine(EditorHandle);
        }
        else
        {
            handle = LayoutEditorHandle;
            // The viewport character is clamped into the document; for example a length of 100
            // with DisplayViewportCharacter 250 requests character 99.
            var requestedStart = Math.Max(0, Math.Min(length - 1, row.DisplayViewportCharacter));
            // The window resolver reads text through the same delegate that paints, so the window
            // and the painted text come from the same source.
            var window = ResolveRawDocumentWindow(length, requestedStart, requestedStart, (offset, count) => GetDocumentText(row, offset, count));
            windowStart = window.Start;
            windowText = GetDocumentText(row, window.Start, window.Length);
            // The layout editor is sized for 43 lines, but never shorter than the minimum value
            // height, so its wrapping matches a full page.
            var visibleLines = 43;
            var editorHeight = Math.Max(ScaleDip(ValueMinimumHeightDip), GetLineHeight(visibleLines) + EditorVerticalChromePixels);
            EnsureLayoutEditorGeometry(valueWidth, editorHeight);
            // Assigning the text also scrolls the layout editor back to its top, so line indexes
            // read next count from the start of the window.
            AssignLayoutEditorText(windowText);
            // Converts the requested document character to a window-local one; for example
            // requestedStart 5000 in a window starting at 4096 gives 904, capped at the window
            // length.
            var windowRequested = Math.Max(0, Math.Min(windowText.Length, requestedStart - windowStart));
            firstVisibleLine = 0;
            // The line that holds the requested character becomes the first painted line; the Max
            // with zero keeps a negative reply from the control out of the result.
            var visibleLineIndex = NativeMethods.SendMessage(LayoutEditorHandle, EmLineFromChar, new IntPtr(windowRequested), IntPtr.Zero);
            firstVisibleLine = Math.Max(firstVisibleLine, visibleLineIndex.ToInt32());
        }
        // Without a native window there is nothing to wrap with, so the whole window is returned
        // as a single line at its start offset.
        if (handle == IntPtr.Zero)
        {
            offsets = new int[] { windowStart };
            hasMore = windowStart > 0 || windowStart + windowText.Length < length;
            return new string[] { windowText };
        }
        int actualLineCount;
        var result = ExtractNativeViewportLines(handle, windowText, windowStart, firstVisibleLine, out offsets, out var moreAfter, out actualLineCount);
        // More text exists if the native page stops before the last wrapped line or the window
        // does not cover the document at either end.
        hasMore = moreAfter || windowStart > 0 || windowStart + windowText.Length < length;
        return result;
    }

    /// <summary>
    /// The virtual pretty path is used when the row needs projection and either nothing is being
    /// edited or a thumb drag is moving the row's own pretty editor.
    /// </summary>
    private bool UsesVirtualPrettyDisplay(DetailRow row, bool editing)
    {
        return ShouldUsePrettyProjection(row) && (!editing || IsDetachedPrettyEditorPaint());
    }

    private bool IsDetachedPrettyEditorPaint()
    {
        // True only while a thumb drag is active on the very row being edited under pretty
        // projection.
        return EditorPrettyProjection && CellScrollbarDragRow >= 0 && EditorVisible && EditingRow == CellScrollbarDragRow;
    }

    private static bool ShouldUsePrettyProjection(DetailRow row)
    {
        // A row whose document is already pretty, or which does not ask for pretty content, is
        // painted raw; a row with no document but pretty content is projected.
        return row.DisplayContentIsPretty && (row.DisplayDocument == null || !row.DisplayDocument.IsPretty);
    }

    // Pretty prints only a bounded window around the viewport character, then lets the
    // layout editor wrap and extract the formatted lines of that window. Near the end of the
    // document the window is widened backwards so the last page is filled.
    private string[] GetVirtualPrettyViewportLines(DetailRow row, int valueWidth, int totalLength, out int[] offsets, out bool hasMore, out int[][] lineSourceMaps)
    {
        // The same character budget as the large editor's window caps how much pretty output one
        // projection may produce.
        var contextCharacters = GetLargeEditorWindowCharacterBudget();
        var pretty = RowDetailV3ViewportPretty.Create(
            (offset, length) => GetDocumentText(row, offset, length),
            totalLength,
            row.DisplayViewportCharacter,
            43,
            contextCharacters);
        // Remembered so that a backward expansion can be detected and the page aligned to the
        // bottom.
        var initialWindowSourceStart = pretty.WindowSourceStart;
        // Expansion is tried only when the window already reaches the end of the document and text
        // remains above it.
        if (!pretty.HasMoreAfter && pretty.WindowSourceStart > 0)
        {
            pretty = ExpandPrettyToFillLastPage(
                (offset, length) => GetDocumentText(row, offset, length),
                totalLength,
                pretty,
                MaximumDisplayLines,
                128,
                contextCharacters);
        }
        // If the window moved back, the viewport was at the tail, so the last full page is shown
        // instead of the top of the window.
        var bottomAligned = pretty.WindowSourceStart < initialWindowSourceStart;
        // With no output or no layout editor, the pretty text is returned as one line at the
        // window's source start and with no source maps.
        if (string.IsNullOrEmpty(pretty.Text) || LayoutEditorHandle == IntPtr.Zero)
        {
            offsets = new int[] { pretty.WindowSourceStart };
            hasMore = pretty.HasMoreBefore || pretty.HasMoreAfter;
            lineSourceMaps = null;
            return new string[] { pretty.Text ?? string.Empty };
        }

        var visibleLines = 43;
        var editorHeight = Math.Max(ScaleDip(ValueMinimumHeightDip), GetLineHeight(visibleLines) + EditorVerticalChromePixels);
        EnsureLayoutEditorGeometry(valueWidth, editorHeight);
        AssignLayoutEditorText(pretty.Text);
        // When bottom aligned, the first line is the layout line count minus MaximumDisplayLines,
        // held at zero for short outputs.
        var firstVisibleLine = bottomAligned ? GetMaximumFirstVisibleLine(GetNativeLineCount(LayoutEditorHandle)) : 0;
        // Base offset 0 keeps the extracted offsets local to the pretty text, so they can be
        // looked up in the pretty source map.
        var lines = ExtractNativeViewportLines(LayoutEditorHandle, pretty.Text, 0, firstVisibleLine, out var prettyOffsets, out var moreAfter, out _);
        offsets = new int[lines.Length];
        lineSourceMaps = new int[lines.Length][];
        for (var i = 0; i < lines.Length; i++)
        {
            var localStart = i < prettyOffsets.Length ? prettyOffsets[i] : 0;
            // Each line's offset is translated from pretty coordinates to the source character it
            // came from.
            offsets[i] = MapPrettyToSource(pretty.SourceMap, localStart);
            var length = Math.Max(0, lines[i].Length);
            // Every painted character gets its own source position, so hit testing and selection
            // can map columns inside pretty lines.
            var sourceMap = new int[length];
            for (var j = 0; j < length; j++)
            {
                sourceMap[j] = MapPrettyToSource(pretty.SourceMap, localStart + j);
            }
            lineSourceMaps[i] = sourceMap;
        }
        // Text outside the pretty window in either direction, or wrapped lines below the page,
        // both count as more.
        hasMore = (pretty.HasMoreBefore || pretty.HasMoreAfter) || moreAfter;
        return lines;
    }

    // Painting while editing our own pretty projection: map the native editor's visible
    // lines back through EditorPretty* to source coordinates.
    private string[] GetPrettyEditorViewportLines(int totalLength, out int[] offsets, out bool hasMore, out int[][] lineSourceMaps)
    {
        var text = GetEditorText();
        // When the editor is empty or gone, the projection's source start stands in as the only
        // offset, and the projected source range decides hasMore.
        if (string.IsNullOrEmpty(text) || EditorHandle == IntPtr.Zero)
        {
            offsets = new int[] { EditorPrettySourceStart };
            hasMore = EditorPrettySourceStart > 0 || EditorPrettySourceEnd < totalLength;
            lineSourceMaps = null;
            return new string[] { text ?? string.Empty };
        }
        // The editor's scroll position is clamped first so a full page is extracted.
        var firstVisibleLine = ClampEditorFirstVisibleLine(EditorHandle);
        var lines = ExtractNativeViewportLines(EditorHandle, text, 0, firstVisibleLine, out var localOffsets, out var moreAfter, out _);
        offsets = new int[lines.Length];
        lineSourceMaps = new int[lines.Length][];
        for (var i = 0; i < lines.Length; i++)
        {
            var localStart = i < localOffsets.Length ? localOffsets[i] : 0;
            // Offsets here stay local to the pretty editor text; only the per-character maps are
            // translated to source positions.
            offsets[i] = localStart;
            var length = Math.Max(0, lines[i].Length);
            var sourceMap = new int[length];
            for (var j = 0; j < length; j++)
            {
                sourceMap[j] = MapPrettyLocalToSource(localStart + j);
            }
            lineSourceMaps[i] = sourceMap;
        }
        // The projected source range not covering the whole document also counts as more text.
        hasMore = moreAfter || EditorPrettySourceStart > 0 || EditorPrettySourceEnd < totalLength;
        return lines;
    }

    /// <summary>
    /// Clamps lookups into the map; for example with a map of 10, 11, 11, 12 an offset of 7 gives
    /// 12 and an offset of -1 gives 10, while a null map returns the offset itself, floored at
    /// zero.
    /// </summary>
    private static int MapPrettyToSource(int[] sourceMap, int prettyOffset)
    {
        if (sourceMap == null || sourceMap.Length == 0)
        {
            return Math.Max(0, prettyOffset);
        }
        if (prettyOffset < 0)
        {
            return sourceMap[0];
        }
        if (prettyOffset >= sourceMap.Length)
        {
            return sourceMap[sourceMap.Length - 1];
        }
        return sourceMap[prettyOffset];
    }

    // Estimates a bounded number of characters for the layout editor from the available
    // text width, so an enormous single line is never assigned whole.
    private int GetInitialLayoutWindowCharacters(int valueWidth)
    {
        const int CharactersPerProtocolCharacter = 44;
        const int MaximumLayoutCharacters = 65536;
        const int FallbackCharacterDivisor = 2;
        const int MinimumProtocolCharactersPerLine = 8;
        // The divisor of two is where the half-font-height estimate comes from, and the floor of
        // one keeps the next division from dividing by zero.
        var averageCharacterWidth = Math.Max(1, FontHeightPixels / FallbackCharacterDivisor);
        var charactersPerLine = Math.Max(MinimumProtocolCharactersPerLine, GetAvailableTextWidth(valueWidth) / averageCharacterWidth);
        // Characters per line are estimated as half the font height in pixels. For example, 400
        // pixels of text width at a 16-pixel font gives 50 characters per line and a
        // 2200-character window. The window is at least 1024 and at most 65536 characters.
        return Math.Min(MaximumLayoutCharacters, Math.Max(1024, charactersPerLine * CharactersPerProtocolCharacter));
    }

    /// <summary>
    /// Shortens a cut of the text so it never splits a surrogate pair or a CRLF; the result is at
    /// least 1 and never more than a non-empty text's length.
    /// </summary>
    private static int GetSafePrefixLength(string text, int requested)
    {
        var count = Math.Max(1, Math.Min(text.Length, requested));
        if (count >= text.Length)
        {
            return count;
        }
        // Cutting between a high and a low surrogate would leave half a character, so the pair is
        // pushed after the cut.
        if (char.IsHighSurrogate(text[count - 1]) && char.IsLowSurrogate(text[count]))
        {
            count--;
        }
        // For example "ab\r\ncd" with 3 requested stops at 2, so the CR stays with its LF.
        if (count > 0 && text[count - 1] == '\r' && text[count] == '\n')
        {
            count--;
        }
        return Math.Max(1, count);
    }

    /// <summary>
    /// Resizes the hidden layout editor only when the size changes, because resizing discards its
    /// assigned text and formatting.
    /// </summary>
    private void EnsureLayoutEditorGeometry(int valueWidth, int editorHeight)
    {
        if (LayoutEditorHandle == IntPtr.Zero)
        {
            return;
        }
        // Sizes are floored at one pixel, so a collapsed value still yields a usable native
        // window.
        var width = Math.Max(1, valueWidth);
        editorHeight = Math.Max(1, editorHeight);
        if (LayoutEditorWidth == width && LayoutEditorHeight == editorHeight)
        {
            return;
        }
        // Invalidate the assigned-text marker before the first native call that can observe
        // rectangle/window changes, and publish geometry last.
        if (LayoutEditorAssignedCharacters > 0)
        {
            NativeMethods.SetWindowText(LayoutEditorHandle, string.Empty);
            LayoutEditorAssignedCharacters = 0;
        }
        NativeMethods.SetWindowPos(LayoutEditorHandle, IntPtr.Zero, 0, 0, width, editorHeight, SwpNoActivate | SwpNoZOrder);
        // The formatting rectangle decides where text wraps, so it is recomputed for each new
        // size.
        var formattingRectangle = GetEditorFormattingRectangle(width, editorHeight, false, 0);
        NativeMethods.SendMessage(LayoutEditorHandle, EmSetRect, IntPtr.Zero, ref formattingRectangle);
        LayoutEditorWidth = width;
        LayoutEditorHeight = editorHeight;
    }

    /// <summary>
    /// Loads text into the layout editor and returns its wrapped line count, at least 1; without a
    /// layout editor it reports a single line.
    /// </summary>
    private int AssignLayoutEditorText(string text)
    {
        if (LayoutEditorHandle == IntPtr.Zero)
        {
            return 1;
        }
        NativeMethods.SetWindowText(LayoutEditorHandle, text);
        LayoutEditorAssignedCharacters = text.Length;
        var lineCount = NativeMethods.SendMessage(LayoutEditorHandle, EmGetLineCount, IntPtr.Zero, IntPtr.Zero).ToInt32();
        var firstVisibleLine = NativeMethods.SendMessage(LayoutEditorHandle, EmGetFirstVisibleLine, IntPtr.Zero, IntPtr.Zero).ToInt32();
        // EmLineScroll takes a relative count, so scrolling by minus the first visible line
        // returns the editor to its top.
        if (firstVisibleLine > 0)
        {
            NativeMethods.SendMessage(LayoutEditorHandle, EmLineScroll, IntPtr.Zero, new IntPtr(-firstVisibleLine));
        }
        return Math.Max(1, lineCount);
    }

    /// <summary>
    /// For each line on the page, the native control supplies the start character (EmLineIndex) and
    /// the line length (EmLineLength, asked by start character); the text is then cut from the
    /// managed string.
    /// </summary>
    private string[] ExtractNativeViewportLines(IntPtr handle, string text, int sourceBaseOffset, int firstVisibleLine, out int[] offsets, out bool hasMore, out int actualLineCount)
    {
        actualLineCount = NativeMethods.SendMessage(handle, EmGetLineCount, IntPtr.Zero, IntPtr.Zero).ToInt32();
        actualLineCount = Math.Max(1, actualLineCount);
        // The first line is held so a whole page fits; for example 100 wrapped lines allow a first
        // line of at most 100 minus MaximumDisplayLines.
        firstVisibleLine = Math.Max(0, Math.Min(GetMaximumFirstVisibleLine(actualLineCount), firstVisibleLine));
        var count = Math.Min(MaximumDisplayLines, actualLineCount - firstVisibleLine);
        // At least one entry is returned even if the clamped count is zero, so callers can always
        // read the first line.
        var result = new string[Math.Max(1, count)];
        offsets = new int[result.Length];
        for (var i = 0; i < result.Length; i++)
        {
            var sourceLine = firstVisibleLine + i;
            var localStart = NativeMethods.SendMessage(handle, EmLineIndex, new IntPtr(sourceLine), IntPtr.Zero).ToInt32();
            // Native replies are clamped into the string so Substring cannot run past the text,
            // even if the control and the string disagree.
            localStart = Math.Max(0, Math.Min(text.Length, localStart));
            var length = NativeMethods.SendMessage(handle, EmLineLength, new IntPtr(localStart), IntPtr.Zero).ToInt32();
            length = Math.Max(0, Math.Min(length, text.Length - localStart));
            // sourceBaseOffset rebases window-local starts onto the document; pretty callers pass
            // 0 to keep them local.
            offsets[i] = sourceBaseOffset + localStart;
            result[i] = text.Substring(localStart, length);
        }

        // Only wrapped lines below the page count here; text outside the window is added by the
        // callers.
        hasMore = firstVisibleLine + result.Length < actualLineCount;
        return result;
    }

    private static int GetMaximumFirstVisibleLine(int lineCount)
    {
        // For example 10 lines with a larger MaximumDisplayLines give 0, so short texts never
        // scroll.
        return Math.Max(0, lineCount - MaximumDisplayLines);
    }

    private int GetNativeLineCount(IntPtr handle)
    {
        return Math.Max(1, NativeMethods.SendMessage(handle, EmGetLineCount, IntPtr.Zero, IntPtr.Zero).ToInt32());
    }

    private int GetNativeFirstVisibleLine(IntPtr handle)
    {
        return Math.Max(0, NativeMethods.SendMessage(handle, EmGetFirstVisibleLine, IntPtr.Zero, IntPtr.Zero).ToInt32());
    }

    /// <summary>
    /// Scrolls by the difference from the current line; for example a current line of 5 and a
    /// desired line of 12 scroll by +7, and a desired line beyond the last full page is clamped
    /// first.
    /// </summary>
    private void ScrollNativeToFirstVisibleLine(IntPtr handle, int desiredLine)
    {
        if (handle == IntPtr.Zero)
        {
            return;
        }
        var lineCount = GetNativeLineCount(handle);
        desiredLine = Math.Max(0, Math.Min(GetMaximumFirstVisibleLine(lineCount), desiredLine));
        var currentLine = GetNativeFirstVisibleLine(handle);
        if (desiredLine == currentLine)
        {
            return;
        }
        NativeMethods.SendMessage(handle, EmLineScroll, IntPtr.Zero, new IntPtr(desiredLine - currentLine));
    }

    // Keeps the editor's first visible line inside [0, lineCount - MaximumDisplayLines]
    // and returns the value read back after clamping.
    private int ClampEditorFirstVisibleLine(IntPtr handle)
    {
        // Reading back after the scroll gives the line the control actually settled on, not the
        // requested one.
        var firstVisibleLine = GetNativeFirstVisibleLine(handle);
        ScrollNativeToFirstVisibleLine(handle, firstVisibleLine);
        return GetNativeFirstVisibleLine(handle);
    }

    /// <summary>
    /// Counts output lines as LF characters plus one; null or empty text counts as one line, and
    /// "a\nb\n" counts as three.
    /// </summary>
    private static int CountPrettyOutputLines(string text)
    {
        if (text == null || text.Length == 0)
        {
            return 1;
        }
        const char ProtocolLineSeparator = '\n';
        var lines = 1;
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == ProtocolLineSeparator)
            {
                lines++;
            }
        }
        return lines;
    }

    // When the tail page is shorter than minimumLines while text remains above it, project a
    // window that starts further back. A window that no longer reaches the previous end is
    // rejected and the step is halved; the number of attempts is bounded.
    private static RowDetailV3ViewportPretty.Result ExpandPrettyToFillLastPage(System.Func<int, int, string> getText, int totalLength, RowDetailV3ViewportPretty.Result pretty, int minimumLines, int maximumLines, int maximumOutputCharacters)
    {
        var coveredEnd = pretty.WindowSourceEnd;
        var currentLines = CountPrettyOutputLines(pretty.Text);
        // Measured from the first projection; later attempts reuse this step size even as the line
        // count changes.
        var boundaryShortfall = minimumLines - currentLines;
        // The backward step grows with the number of missing lines and is kept between 1024
        // and 65536 characters.
        var contextExtension = Math.Min(65536, Math.Max(1024, boundaryShortfall * 64));
        for (var attempt = 0; attempt < 6; attempt++)
        {
            // Expansion stops once the window no longer ends at the document end or already starts
            // at character 0.
            if (pretty.HasMoreAfter || pretty.WindowSourceStart <= 0)
            {
                return pretty;
            }
            currentLines = CountPrettyOutputLines(pretty.Text);
            if (currentLines >= minimumLines)
            {
                return pretty;
            }
            var expandedSource = Math.Max(0, pretty.WindowSourceStart - contextExtension);
            // A window already at character 0 cannot move further back, so the current projection
            // is kept.
            if (expandedSource >= pretty.WindowSourceStart)
            {
                return pretty;
            }
            // The expanded projection starts at the earlier character and may produce up to the
            // caller's maximum line count.
            var expanded = RowDetailV3ViewportPretty.Create(getText, totalLength, expandedSource, maximumLines, maximumOutputCharacters);
            // A projection that stops before the earlier covered end would lose the tail; the step
            // is halved instead, for example 1024, 512, 256 and then 256 again.
            if (expanded.HasMoreAfter && expanded.WindowSourceEnd < coveredEnd)
            {
                contextExtension = Math.Max(256, contextExtension / 2);
            }
            else
            {
                pretty = expanded;
            }
        }
        return pretty;
    }

    /// <summary>
    /// Length comes from the first source present: pending snapshot, display document, text origin,
    /// original string, else 0.
    /// </summary>
    private static int GetDocumentLength(DetailRow row)
    {
        var snapshot = row.PendingDisplaySnapshot;
        if (snapshot != null)
        {
            return snapshot.Length;
        }
        var document = row.DisplayDocument;
        if (document != null)
        {
            return document.Length;
        }
        var origin = row.TextOrigin;
        if (origin != null)
        {
            return origin.Length;
        }
        return row.OriginalContent?.Length ?? 0;
    }

    private static string GetDocumentText(DetailRow row, int offset, int length)
    {
        if (length <= 0)
        {
            return string.Empty;
        }
        var available = GetDocumentLength(row);
        if (available <= 0)
        {
            return string.Empty;
        }
        // Reads are clamped into the document; for example 100 characters with offset 90 and
        // length 50 return the 10 characters from 90.
        offset = Math.Max(0, Math.Min(available, offset));
        length = Math.Min(length, available - offset);
        if (length <= 0)
        {
            return string.Empty;
        }
        // Text is read in the same order that GetDocumentLength uses, so a clamped range always
        // fits the source being read.
        if (row.PendingDisplaySnapshot != null) return row.PendingDisplaySnapshot.GetText(offset, length);
        if (row.DisplayDocument != null) return row.DisplayDocument.GetText(offset, length);
        if (row.TextOrigin != null) return row.TextOrigin.GetText(offset, length);
        var original = row.OriginalContent ?? string.Empty;
        // A request for the whole original string returns it as is, without Substring.
        return offset == 0 && length == original.Length ? original : original.Substring(offset, length);
    }

    /// <summary>
    /// Both factors are floored at one; for example 43 lines at a 16-pixel font give 688 pixels.
    /// </summary>
    private int GetLineHeight(int lineCount)
    {
        return Math.Max(1, lineCount) * Math.Max(1, FontHeightPixels);
    }

    /// <summary>
    /// Removes a 16-DIP allowance from the value width, keeping at least one pixel.
    /// </summary>
    private int GetAvailableTextWidth(int valueWidth)
    {
        return Math.Max(1, valueWidth - ScaleDip(16));
    }

    private Rectangle GetValueBounds(int top, int height)
    {
        return new Rectangle(ValueHorizontalMargin, top, ValueWidth, Math.Max(1, height));
    }

    /// <summary>
    /// Binary search over the row tops, which must ascend; for example tops 0, 40, 100 with heights
    /// 40, 60, 30 put offset 120 in row 2, and offsets past every row fall back to the nearest
    /// valid index.
    /// </summary>
    private int FindRowAtOffset(long offset)
    {
        if (Rows.Count == 0)
        {
            return 0;
        }
        var low = 0;
        var high = Rows.Count - 1;
        while (low <= high)
        {
            var mid = low + (high - low) / 2;
            // The long cast keeps top plus height from overflowing int on very tall content.
            if (RowTops[mid] + (long)RowHeights[mid] <= offset)
            {
                low = mid + 1;
            }
            else if (RowTops[mid] > offset)
            {
                high = mid - 1;
            }
            else
            {
                return mid;
            }
        }
        return Math.Max(0, Math.Min(Rows.Count - 1, low));
    }

    private int HitRow(int y)
    {
        // Layout is refreshed first so RowTops and TotalHeight match the current rows.
        EnsureLayout();
        var content = VerticalOffset + y;
        // Points above the content or below its end hit no row and give -1.
        if (content < 0 || content >= TotalHeight)
        {
            return -1;
        }
        return FindRowAtOffset(content);
    }

    private bool HitAction(int row, int x, int y)
    {
        // Read-only rows have no action button, so they never report an action hit.
        if (row < 0 || row >= Rows.Count || Rows[row].ReadOnly)
        {
            return false;
        }
        // Converts the client y to a position inside the row, as the action bounds are built in
        // row-local coordinates.
        var content = y + VerticalOffset - RowTops[row];
        var top = ValueTopOffset(row);
        var value = GetValueBounds(top, Math.Max(1, RowHeights[row] - top - ScaleDip(8)));
        return GetActionBounds(value, HasCellScrollbar(row)).Contains(x, (int)content);
    }

    private bool HitValue(int row, int y)
    {
        if (row < 0 || row >= Rows.Count)
        {
            return false;
        }
        var content = y + VerticalOffset - RowTops[row];
        // Binary rows start their value right under the label rather than at the usual value
        // offset.
        var top = Rows[row].IsBinary ? ScaleDip(LabelHeightDip) : ValueTopOffset(row);
        // The bottom 8 DIP of a row is padding, not value.
        return content >= top && content < RowHeights[row] - ScaleDip(8);
    }

    // A cell scrollbar is relevant only while more text lies outside the visible window.
    private bool HasCellScrollbar(int row)
    {
        // The truncation flag is read only within the array's length, so rows beyond it rely on
        // NeedsCellScrollbar alone.
        return row >= 0 && row < Rows.Count &&
            (Rows[row].NeedsCellScrollbar || (row < RowTextTruncated.Length && RowTextTruncated[row]));
    }

    /// <summary>
    /// Builds value bounds in client coordinates by subtracting the scroll offset from the row top;
    /// unknown rows give an empty rectangle.
    /// </summary>
    private Rectangle GetCellValueBoundsInClient(int row)
    {
        if (row < 0 || row >= RowHeights.Length)
        {
            return Rectangle.Empty;
        }
        var top = ValueTopOffset(row);
        var contentTop = RowTops[row] - (int)VerticalOffset + top;
        var height = Math.Max(1, RowHeights[row] - top - ScaleDip(8));
        return GetValueBounds(contentTop, height);
    }

    // Length observer for a cell scrollbar that never materializes the full content.
    // The current editor wins; otherwise the snapshot, native document, text origin and
    // original string are consulted in that order.
    private int GetCellDocumentLength(int row)
    {
        if (row < 0 || row >= Rows.Count)
        {
            return 0;
        }
        if (EditorVisible && EditingRow == row)
        {
            if (EditorLargeMode && EditorLargeBuffer != null)
            {
                return EditorLargeBuffer.Length;
            }
            if (EditorHandle != IntPtr.Zero)
            {
                // A non-large editor holds its text in the native window, so its length comes from
                // the window text length.
                return NativeMethods.GetWindowTextLength(EditorHandle);
            }
        }
        var snapshot = Rows[row].PendingDisplaySnapshot;
        if (snapshot != null)
        {
            return snapshot.Length;
        }
        var document = Rows[row].DisplayDocument;
        if (document != null)
        {
            return document.Length;
        }
        var origin = Rows[row].TextOrigin;
        if (origin != null)
        {
            return origin.Length;
        }
        return Rows[row].OriginalContent?.Length ?? 0;
    }

    // Remembers the measured page span of a row so the thumb size stays stable while scrolling.
    private void UpdateCellScrollbarViewportSpan(int row)
    {
        if (row < 0 || row >= RowScrollbarViewportCharacters.Length ||
            row >= RowWrappedLines.Length || row >= RowWrappedLineOffsets.Length || !HasCellScrollbar(row))
        {
            // Rows without a scrollbar drop any remembered span, so a later scrollbar measures
            // again.
            if (row >= 0 && row < RowScrollbarViewportCharacters.Length) RowScrollbarViewportCharacters[row] = 0;
            return;
        }
        // Once a row is scrolled past character 0 the remembered span is kept; at character 0 it
        // is measured again on each call.
        if (RowScrollbarViewportCharacters[row] > 0 && Rows[row].DisplayViewportCharacter > 0) return;
        var lines = RowWrappedLines[row];
        var offsets = RowWrappedLineOffsets[row];
        // At most one page of rendered lines counts toward the span.
        var count = Math.Min(MaximumDisplayLines, Math.Min(lines.Length, offsets.Length));
        if (count == 0) return;
        RowScrollbarViewportCharacters[row] = Math.Max(1, GetVisibleSourceSpan(row, count));
    }

    // Source distance between the first visible character and the first character after the last
    // visible rendered row, using the line source maps when present.
    private int GetVisibleSourceSpan(int row, int count)
    {
        var lines = RowWrappedLines[row];
        var offsets = RowWrappedLineOffsets[row];
        // The last visible line is count minus one, so count must be at least 1.
        var lastVisibleLine = count - 1;
        if (row < RowWrappedLineSourceMaps.Length)
        {
            var lineMaps = RowWrappedLineSourceMaps[row];
            if (lineMaps != null && lineMaps.Length > 0)
            {
                var firstMap = lineMaps[0];
                var lastMap = lineMaps[Math.Min(lastVisibleLine, lineMaps.Length - 1)];
                var visibleStart = firstMap != null && firstMap.Length > 0 ? firstMap[0] : offsets[0];
                // The last mapped character plus one ends the span; for example maps from 200 to
                // 449 give 250 characters.
                var visibleEnd = lastMap != null && lastMap.Length > 0
                    ? lastMap[lastMap.Length - 1] + 1
                    : offsets[lastVisibleLine] + 1;
                return Math.Max(1, visibleEnd - visibleStart);
            }
        }
        // Without maps the span runs to the end of the last line's text; for example offsets 0 and
        // 900 with an 80-character last line give 980.
        return (offsets[lastVisibleLine] + lines[lastVisibleLine].Length) - offsets[0];
    }

    // The thumb and page denominator are source-document characters, never rendered pretty text
    // or wrapped rows.
    private bool TryGetCellViewportMetrics(int row, out int totalCharacters, out int viewportCharacter, out int visibleCharacters)
    {
        totalCharacters = GetCellDocumentLength(row);
        viewportCharacter = 0;
        visibleCharacters = 1;
        if (!HasCellScrollbar(row) || totalCharacters <= 0 || row >= RowWrappedLines.Length || row >= RowWrappedLineOffsets.Length)
        {
            return false;
        }
        var lines = RowWrappedLines[row];
        var offsets = RowWrappedLineOffsets[row];
        if (lines.Length == 0 || offsets.Length == 0) return false;
        // Despite its name, this is the index of the last line on the page.
        var startLine = Math.Min(MaximumDisplayLines, Math.Min(lines.Length, offsets.Length)) - 1;
        var visibleSpan = GetVisibleSourceSpan(row, startLine + 1);
        if (row < RowWrappedLineSourceMaps.Length)
        {
            var lineMaps = RowWrappedLineSourceMaps[row];
            if (lineMaps != null && lineMaps.Length > 0 && lineMaps[0] != null && lineMaps[0].Length > 0)
            {
                viewportCharacter = lineMaps[0][0];
            }
            else
            {
                viewportCharacter = offsets[0];
            }
        }
        else
        {
            viewportCharacter = offsets[0];
        }
        // The first character is clamped into the document so the thumb cannot run past the end.
        viewportCharacter = Math.Max(0, Math.Min(totalCharacters - 1, viewportCharacter));
        var visibleEnd = Math.Max(viewportCharacter + 1, viewportCharacter + visibleSpan);
        visibleCharacters = Math.Max(1, Math.Min(totalCharacters, visibleEnd - viewportCharacter));
        // A remembered span wins over the measured one, keeping the thumb size steady as lines of
        // different lengths scroll into view.
        if (row < RowScrollbarViewportCharacters.Length && RowScrollbarViewportCharacters[row] > 0)
        {
            visibleCharacters = Math.Max(1, Math.Min(totalCharacters, RowScrollbarViewportCharacters[row]));
        }
        return true;
    }

    private bool TryGetCellScrollbarGeometry(int row, Rectangle valueBounds, out Rectangle track, out Rectangle thumb)
    {
        track = Rectangle.Empty;
        thumb = Rectangle.Empty;
        if (!TryGetCellViewportMetrics(row, out var totalCharacters, out var viewportCharacters, out var visibleCharacters))
        {
            return false;
        }
        GetCellScrollbarParts(valueBounds, out _, out _, out track, out _);
        // The thumb's share of the track is the visible share of the document; for example a
        // 200-pixel track with 1000 of 10000 characters gives 20 pixels before the minimum
        // applies.
        var proportionalThumb = (int)Math.Round(track.Height * (double)Math.Min(totalCharacters, visibleCharacters) / totalCharacters);
        var thumbHeight = Math.Max(ScaleDip(CellScrollbarMinimumThumbDip), proportionalThumb);
        thumbHeight = Math.Min(track.Height, thumbHeight);
        // The floor of one keeps the next division defined when the page covers the whole
        // document.
        var maximumCharacter = Math.Max(1, totalCharacters - visibleCharacters);
        var displayedCharacter = viewportCharacters;
        if (CellScrollbarDragRow == row)
        {
            // While dragging, the thumb follows the drag position instead of the painted page.
            displayedCharacter = CellScrollbarDragVirtualCharacter;
        }
        var maximumTravel = Math.Max(0, track.Height - thumbHeight);
        // For example 4500 of a 9000-character range on 180 pixels of travel places the thumb 90
        // pixels down the track.
        var top = track.Top + (maximumTravel == 0 ? 0 : (int)Math.Round(maximumTravel * (double)Math.Min(maximumCharacter, displayedCharacter) / maximumCharacter));
        thumb = new Rectangle(track.Left, top, track.Width, thumbHeight);
        return true;
    }

    // A narrow lane at the right edge of the value with arrow buttons at both ends.
    private void GetCellScrollbarParts(Rectangle valueBounds, out Rectangle bar, out Rectangle upButton, out Rectangle track, out Rectangle downButton)
    {
        // The lane is never wider than the value itself.
        var width = Math.Min(ScaleDip(CellScrollbarWidthDip), Math.Max(1, valueBounds.Width));
        var inset = ScaleDip(CellScrollbarBorderInsetDip);
        // The bottom inset is one pixel smaller than the top inset, never below zero.
        var bottomInset = Math.Max(0, inset - 1);
        bar = new Rectangle(valueBounds.Right - width - inset, valueBounds.Top + inset, width, Math.Max(1, valueBounds.Height - inset - bottomInset));
        // Buttons are at most half the bar each, so they never overlap.
        var buttonSize = Math.Min(ScaleDip(CellScrollbarButtonHeightDip), Math.Max(0, bar.Height / 2));
        upButton = new Rectangle(bar.Left, bar.Top, bar.Width, buttonSize);
        downButton = new Rectangle(bar.Left, bar.Bottom - buttonSize, bar.Width, buttonSize);
        track = new Rectangle(
            bar.Left,
            upButton.Bottom,
            bar.Width,
            Math.Max(1, downButton.Top - upButton.Bottom));
    }

    /// <summary>
    /// Returns true when the press fell inside a visible scrollbar and was consumed; presses
    /// elsewhere are left to the caller.
    /// </summary>
    private bool HandleCellScrollbarLeftButtonDown(int row, int x, int y)
    {
        if (!IsCellScrollbarShown(row) ||
            !TryGetCellScrollbarGeometry(row, GetCellValueBoundsInClient(row), out var track, out var thumb))
        {
            return false;
        }
        var valueBounds = GetCellValueBoundsInClient(row);
        GetCellScrollbarParts(valueBounds, out var bar, out var upButton, out _, out var downButton);
        if (!bar.Contains(x, y))
        {
            return false;
        }
        // Any selection drag in the editor is ended first so the press cannot extend a selection.
        EndEditorPointerSelection(true);
        if (thumb.Contains(x, y))
        {
            // A large editor holds its edits only in the native window, so flush them into
            // the document before the drag starts moving the viewport.
            if (EditorVisible && EditingRow == row && EditorLargeMode)
            {
                FlushLargeEditorWindow();
            }
            CellScrollbarDragRow = row;
            // The grab offset keeps the same point of the thumb under the pointer as it moves.
            CellScrollbarDragGrabOffset = y - thumb.Top;
            // The drag starts from the row's current viewport character, so the thumb does not
            // jump on press.
            CellScrollbarDragVirtualCharacter = Rows[row].DisplayViewportCharacter;
            // Capturing the mouse keeps move and release events coming while the pointer leaves
            // the host.
            NativeMethods.SetCapture(NativeHandle);
        }
        else
        {
            if (TryGetCellViewportMetrics(row, out _, out var viewportCharacters, out var visibleCharacters))
            {
                // Buttons move by a line's share of the page; the track moves by a whole page.
                var step = Math.Max(1, visibleCharacters / MaximumDisplayLines);
                var character = upButton.Contains(x, y) ? -step
                    : downButton.Contains(x, y) ? step
                    : y < thumb.Top ? -visibleCharacters : visibleCharacters;
                ApplyCellViewportCharacter(row, viewportCharacters + character);
            }
        }
        return true;
    }

    private bool HitCellScrollbar(int row, int x, int y)
    {
        return GetCellScrollbarPart(row, x, y) != RowDetailNativeHost.CellScrollbarPart.None;
    }

    /// <summary>
    /// The thumb is tested before the buttons, so where they overlap the press counts as the thumb.
    /// </summary>
    private RowDetailNativeHost.CellScrollbarPart GetCellScrollbarPart(int row, int x, int y)
    {
        if (!IsCellScrollbarShown(row))
        {
            return RowDetailNativeHost.CellScrollbarPart.None;
        }
        var valueBounds = GetCellValueBoundsInClient(row);
        if (!TryGetCellScrollbarGeometry(row, valueBounds, out var track, out var thumb))
        {
            return RowDetailNativeHost.CellScrollbarPart.None;
        }
        GetCellScrollbarParts(valueBounds, out var bar, out var upButton, out _, out var downButton);
        if (!bar.Contains(x, y))
        {
            return RowDetailNativeHost.CellScrollbarPart.None;
        }
        if (thumb.Contains(x, y))
        {
            return RowDetailNativeHost.CellScrollbarPart.Thumb;
        }
        if (upButton.Contains(x, y))
        {
            return RowDetailNativeHost.CellScrollbarPart.UpButton;
        }
        if (downButton.Contains(x, y))
        {
            return RowDetailNativeHost.CellScrollbarPart.DownButton;
        }
        return track.Contains(x, y) ? RowDetailNativeHost.CellScrollbarPart.Track : RowDetailNativeHost.CellScrollbarPart.None;
    }

    private void SetCellScrollbarHover(int row, RowDetailNativeHost.CellScrollbarPart part)
    {
        // An unchanged hover state returns early, avoiding a repaint on every mouse move.
        if (CellScrollbarHoverRow == row && CellScrollbarHoverPart == part)
        {
            return;
        }
        CellScrollbarHoverRow = row;
        CellScrollbarHoverPart = part;
        if (part == RowDetailNativeHost.CellScrollbarPart.None)
        {
            // Leaving the bar restarts the idle countdown that fades a revealed lane out.
            if (CellScrollbarRevealRow >= 0)
            {
                RestartCellScrollbarIdle();
            }
        }
        else
        {
            RevealCellScrollbar(row);
        }
        UpdateCellScrollbarExpansion();
        Invalidate();
    }

    private int CellScrollbarRowUnderPointer()
    {
        // An active drag owns the lane even when the pointer is elsewhere.
        if (CellScrollbarDragRow >= 0)
        {
            return CellScrollbarDragRow;
        }
        return CellScrollbarHoverPart == RowDetailNativeHost.CellScrollbarPart.None ? -1 : CellScrollbarHoverRow;
    }

    // Expands the lane of the row under the pointer and retargets back to the baseline when
    // the pointer leaves.
    private void UpdateCellScrollbarExpansion()
    {
        var row = CellScrollbarRowUnderPointer();
        if (row >= 0)
        {
            if (row != CellScrollbarExpandRow)
            {
                // Switching rows restarts the expansion from zero so the new lane grows in from
                // the baseline.
                CellScrollbarExpandRow = row;
                CellScrollbarExpansion = 0;
            }
            CellScrollbarExpansionTarget = 1;
        }
        else
        {
            CellScrollbarExpansionTarget = 0;
        }
        if (CellScrollbarExpansion != CellScrollbarExpansionTarget)
        {
            // The animation runs only when the current value differs from its target.
            StartCellScrollbarAnimation();
        }
    }

    private bool CellScrollbarsAlwaysVisible => OverlayScrollBarBehavior.AlwaysShowScrollBars;

    // A cell scrollbar is on screen while a thumb drag owns it, or while its row is the
    // revealed one and still visibly faded in.
    private bool IsCellScrollbarShown(int row)
    {
        // The 0.05 opacity threshold treats a nearly faded lane as hidden, which also stops hit
        // testing on it.
        return CellScrollbarsAlwaysVisible ||
            CellScrollbarDragRow == row ||
            (CellScrollbarRevealRow == row && CellScrollbarOpacity > 0.05);
    }

    private void OnScrollBarModeChanged(object sender, EventArgs e)
    {
        // Apply the new mode at once, before painting.
        StopCellScrollbarTimers();
        CellScrollbarRevealRow = -1;
        CellScrollbarOpacity = CellScrollbarOpacityTarget = 0;
        // Expansion snaps straight to its final state for the row under the pointer, with no
        // animation.
        CellScrollbarExpandRow = CellScrollbarRowUnderPointer();
        CellScrollbarExpansion = CellScrollbarExpansionTarget = CellScrollbarExpandRow >= 0 ? 1 : 0;
        Invalidate();
    }

    // Fades the row's lane in and arms the idle clock that fades it out again.
    private void RevealCellScrollbar(int row)
    {
        // In always-visible mode there is nothing to fade, so revealing does nothing.
        if (CellScrollbarsAlwaysVisible || row < 0)
        {
            return;
        }
        if (CellScrollbarRevealRow != row)
        {
            // A new row starts its fade at opacity zero.
            CellScrollbarRevealRow = row;
            CellScrollbarOpacity = 0;
        }
        CellScrollbarOpacityTarget = 1;
        RestartCellScrollbarIdle();
        StartCellScrollbarAnimation();
    }

    private void RestartCellScrollbarIdle()
    {
        if (CellScrollbarsAlwaysVisible)
        {
            return;
        }
        // The timer is created once, on the host's dispatcher, and reused for every later reveal.
        if (CellScrollbarIdleTimer == null)
        {
            CellScrollbarIdleTimer = new System.Windows.Threading.DispatcherTimer(
                System.Windows.Threading.DispatcherPriority.Normal,
                Dispatcher)
            {
                Interval = CellScrollbarIdleDelay
            };
            CellScrollbarIdleTimer.Tick += HideCellScrollbarWhenIdle;
        }
        // Stopping before starting restarts the full idle delay from now.
        CellScrollbarIdleTimer.Stop();
        CellScrollbarIdleTimer.Start();
    }

    private void HideCellScrollbarWhenIdle(object sender, EventArgs e)
    {
        // A lane stays visible while a drag is active or while the pointer is over a part of the
        // revealed row's lane.
        if (CellScrollbarDragRow >= 0 ||
            (CellScrollbarHoverRow == CellScrollbarRevealRow &&
                CellScrollbarHoverPart != RowDetailNativeHost.CellScrollbarPart.None))
        {
            return;
        }
        // The timer stops so the fade-out runs once, until a later reveal restarts it.
        CellScrollbarIdleTimer?.Stop();
        CellScrollbarOpacityTarget = 0;
        StartCellScrollbarAnimation();
    }
}
}
