/*
 * Runs the inline text editor for one row of a natively hosted detail list. It opens the editor
 * over a row, sizes the native edit control, reacts to text changes and closes with an optional
 * commit to the owner. Plain in-memory text below a size threshold is edited whole, with
 * per-change history and a row that grows with its line count. Other rows use large mode: only a
 * window of a larger text buffer is loaded into the control, and FlushLargeEditorWindow writes it
 * back as one replacement with a snapshot-based undo entry. In the pretty-projection variant, a
 * source map ties each local character to its raw offset. EditorInitializing and
 * EditorLargeWindowReloading mark programmatic text loads so that change handling ignores them,
 * and any dirty window is flushed before it is replaced or the editor closes.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Shell;
using System.Windows.Threading;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    internal sealed partial class RowDetailNativeHost : HwndHost
    {
        /// <summary>
        /// Returns false for an out-of-range, read-only or binary row. It returns true in three
        /// cases: the editor opens, the caret moves inside the row already being edited, or the
        /// open is deferred because the row's full document has not arrived yet. targetCharacter is
        /// a raw document offset; in small mode it becomes the caret position and defaults to the
        /// end of the text.
        /// </summary>
        private bool BeginEditing(int rowIndex, bool selectAll, int? targetCharacter = null)
        {
            if (rowIndex < 0 || rowIndex >= Rows.Count || Rows[rowIndex].ReadOnly || Rows[rowIndex].IsBinary)
            {
                return false;
            }

            // This runs before the visibility check, so it also happens when the call only moves
            // the caret in the current editor.
            CancelPendingEditorRequest();

            if (EditorVisible)
            {
                if (EditingRow == rowIndex)
                {
                    if (targetCharacter.HasValue)
                    {
                        // Turns the raw target into an offset inside the edit control: through the
                        // pretty source map, by subtracting the window start in raw large mode, or
                        // unchanged in small mode. For example, with a window starting at 10000,
                        // target 10250 becomes local 250.
                        int local = EditorPrettyProjection
                            ? ToEditorLocalCharacter(targetCharacter.Value, NativeMethods.GetWindowTextLength(EditorHandle))
                            : EditorLargeMode
                                ? targetCharacter.Value - EditorLargeWindowStart
                                : targetCharacter.Value;
                        // A target outside the loaded window is clamped to the nearest end of the
                        // control's text rather than passed on as an invalid selection.
                        local = Math.Max(0, Math.Min(NativeMethods.GetWindowTextLength(EditorHandle), local));
                        NativeMethods.SendMessage(EditorHandle, EmSetSel, new IntPtr(local), new IntPtr(local));
                        QueueEditorVisualRefresh();
                    }

                    NativeMethods.SetFocus(EditorHandle);
                    return true;
                }

                // Switching rows commits the current edit first. That commit reaches the owner, so
                // the row count and read-only flag are checked again afterwards, and an editor
                // still visible means the close returned early.
                CloseEditor(true);
                if (EditorVisible || rowIndex >= Rows.Count || Rows[rowIndex].ReadOnly)
                {
                    return false;
                }
            }

            DetailRow row = Rows[rowIndex];

            // The open is deferred when the row needs its full document but has neither a document
            // nor a pending snapshot and shows pretty content. The request is recorded together
            // with the row generation and both the Win32 and the WPF focus, and true is returned
            // without showing anything.
            if (row.RequiresFullDocument
                && row.DisplayDocument == null
                && row.PendingDisplaySnapshot == null
                && row.DisplayContentIsPretty)
            {
                PendingEditingRow = rowIndex;
                PendingEditingGeneration = row.Generation;
                PendingEditingSelectAll = selectAll;
                PendingEditingTargetCharacter = targetCharacter;
                PendingEditingFocusHandle = NativeMethods.GetFocus();
                PendingEditingWpfFocus = Keyboard.FocusedElement;
                return true;
            }

            EnsureRowVisible(rowIndex);
            // The session id is incremented on every open and on every close.
            EditorSessionId++;
            EditingRow = rowIndex;
            EditorVisible = true;
            EditorDetachedFromViewport = false;
            EditorActionHovered = false;
            EditorTrackingMouseLeave = false;
            string originalContent = row.OriginalContent ?? string.Empty;
            string displayContent = row.DisplayContentIsPretty ? row.DisplayContent ?? string.Empty : originalContent;
            RowDetailV3NativeDocument document = row.DisplayDocument;
            int sourceLength = GetDocumentLength(row);
            // Large mode is chosen whenever the row has a loaded document, a pending snapshot or a
            // text origin, or when its length reaches the threshold. Only plain in-memory text
            // below the threshold uses small mode.
            EditorLargeMode = document != null
                || row.PendingDisplaySnapshot != null
                || row.TextOrigin != null
                || sourceLength >= LargeEditorThresholdCharacters;
            EditorLargeDirty = false;
            EditorLargeWindowDirty = false;
            EditorLargeWindowReloading = false;
            // In large mode select-all is remembered separately because the control holds only a
            // window. The next flush then treats the edited text as replacing the entire buffer.
            EditorLargeSelectAll = EditorLargeMode && selectAll;
            EditorPrettyProjection = EditorLargeMode && ShouldUsePrettyProjection(row);
            int selectionLength = 0;
            string editorText;
            if (EditorLargeMode)
            {
                // The buffer source is chosen in order: a snapshot left by an earlier large
                // commit, then the text origin, then the document chunks, then the original
                // content. Reopening a row therefore starts from its last committed large edit.
                EditorLargeBuffer = row.PendingDisplaySnapshot != null
                    ? new RowDetailV3LargeTextBuffer(row.PendingDisplaySnapshot)
                    : row.TextOrigin != null
                        ? new RowDetailV3LargeTextBuffer(row.TextOrigin)
                        : document != null && document.Chunks.Count > 0
                            ? new RowDetailV3LargeTextBuffer(document.Chunks)
                            : new RowDetailV3LargeTextBuffer(originalContent);
                EditorLargeBaselineVersion = EditorLargeBuffer.Version;
                EditorLargeUndoHistory.Clear();
                EditorLargeRedoHistory.Clear();
                EditorLargePendingUndoEntry = null;
                // Without an explicit target, the row's saved viewport character is used. Either
                // way the value is clamped into [0, buffer length].
                int initialRawTarget = Math.Max(0, Math.Min(EditorLargeBuffer.Length, targetCharacter ?? row.DisplayViewportCharacter));
                editorText = EditorPrettyProjection
                    ? CreatePrettyEditorWindow(initialRawTarget, out selectionLength, row.DisplayViewportCharacter)
                    : CreateLargeEditorWindow(initialRawTarget, out selectionLength, row.DisplayViewportCharacter);
            }
            else
            {
                ResetLargeEditorState();
                editorText = displayContent;
                // In small mode the caret starts at the target, or at the end of the text when no
                // target is given.
                selectionLength = Math.Max(0, Math.Min(editorText.Length, targetCharacter ?? editorText.Length));
            }

            ApplyLargeEditorStyle(false);
            // While this flag is set, EditorTextChanged ignores the SetWindowText notification, so
            // loading text never counts as an edit. Emptying the native undo buffer keeps the load
            // itself from being undone.
            EditorInitializing = true;
            NativeMethods.SetWindowText(EditorHandle, editorText);
            NativeMethods.SendMessage(EditorHandle, EmEmptyUndoBuffer, IntPtr.Zero, IntPtr.Zero);
            if (selectAll)
            {
                // A selection of 0 to -1 selects the whole control text.
                NativeMethods.SendMessage(EditorHandle, EmSetSel, IntPtr.Zero, new IntPtr(-1));
            }
            else
            {
                NativeMethods.SendMessage(EditorHandle, EmSetSel, new IntPtr(selectionLength), new IntPtr(selectionLength));
            }

            EditorInitializing = false;
            // The control is sized to MaximumDisplayLines before AlignLargeEditorViewport runs, so
            // the alignment is computed against a full-height control.
            PrepareEditorProxyGeometry();
            if (EditorLargeMode && !EditorPrettyProjection)
            {
                AlignLargeEditorViewport(row.DisplayViewportCharacter);
            }

            // Layout is rebuilt before positioning so the row tops are current. It is rebuilt
            // again after resizing, showing and anchoring, because those steps can change the row
            // height or the offset.
            LayoutDirty = true;
            EnsureLayout();
            PositionEditor();
            ResizeEditingRowToContent();
            // Small-mode history starts from the displayed text. Document-backed rows pass an
            // empty string, since large edits go to their own undo and redo stacks.
            InitializeEditorHistory(document == null ? displayContent : string.Empty);
            NativeMethods.ShowWindow(EditorHandle, NativeMethods.SW_SHOW);
            NativeMethods.SetFocus(EditorHandle);
            RestartEditorCaretBlink();
            CaptureEditorViewportAnchor();
            LayoutDirty = true;
            EnsureLayout();
            InvalidateAndUpdate();
            return true;
        }

        /// <summary>
        /// Scrolls only when the row lies entirely above or entirely below the viewport, and then
        /// puts the row top at the viewport top. Partly visible rows do not move the view. Example:
        /// top 500, height 40, offset 600 gives 540 &lt;= 600, so the offset becomes 500.
        /// </summary>
        private void EnsureRowVisible(int rowIndex)
        {
            EnsureLayout();
            int rowTop = RowTops[rowIndex];
            if (rowTop + RowHeights[rowIndex] <= VerticalOffset)
            {
                SetVerticalOffset(rowTop);
            }
            else if (rowTop >= VerticalOffset + ClientHeight)
            {
                SetVerticalOffset(rowTop);
            }
        }

        /// <summary>
        /// Uses a stricter rule than EnsureRowVisible before typing. If the input area (row bottom
        /// minus 8 DIP) is above the viewport, the view scrolls to the row top. If the value area
        /// starts below the viewport, the row bottom is aligned with the viewport bottom. The
        /// arithmetic is done in long.
        /// </summary>
        private void RevealEditingRowForKeyboardInput()
        {
            if (!EditorVisible || EditingRow < 0 || EditingRow >= Rows.Count || ClientHeight <= 0)
            {
                return;
            }

            EnsureLayout();
            // After EnsureLayout the layout arrays are checked separately, because the guard above
            // only covers Rows.Count.
            if (EditingRow >= RowTops.Length || EditingRow >= RowHeights.Length)
            {
                return;
            }

            long rowTop = RowTops[EditingRow];
            long rowBottom = rowTop + RowHeights[EditingRow];
            long valueTop = rowTop + ValueTopOffset(EditingRow);
            long inputBottom = rowBottom - ScaleDip(8d);
            long viewportBottom = VerticalOffset + ClientHeight;

            if (inputBottom <= VerticalOffset)
            {
                // Move the cell, not merely its caret, into view before the
                // user starts typing.
                SetVerticalOffset(rowTop);
                return;
            }

            if (valueTop >= viewportBottom)
            {
                SetVerticalOffset(rowBottom - ClientHeight);
            }
        }

        /// <summary>
        /// Computes the value area of the editing row relative to the viewport. When the area is
        /// completely out of view, the editor is marked detached and its caret blink stops once,
        /// with the flag preventing repeats. When the area returns, the blink restarts. The control
        /// is placed at negative coordinates beyond its own size plus 64 DIP, so it never lies
        /// inside the client area, yet it is sized to the cell so wrapping and line counts match
        /// the cell.
        /// </summary>
        private void PositionEditor()
        {
            if (!EditorVisible || EditingRow < 0 || EditingRow >= Rows.Count || EditorHandle == IntPtr.Zero)
            {
                return;
            }

            EnsureLayout();
            long rawValueTop = RowTops[EditingRow] - VerticalOffset + ValueTopOffset(EditingRow);
            long rawValueBottom = RowTops[EditingRow] - VerticalOffset + RowHeights[EditingRow] - ScaleDip(8d);
            if (rawValueBottom <= 0 || rawValueTop >= ClientHeight)
            {
                if (!EditorDetachedFromViewport)
                {
                    EditorDetachedFromViewport = true;
                    StopEditorCaretBlink(showCaret: false);
                }

                return;
            }

            if (EditorDetachedFromViewport)
            {
                EditorDetachedFromViewport = false;
                RestartEditorCaretBlink();
            }

            int inset = ScaleDip(EditorInsetDip);
            // Width is the value width minus the inset on both sides, minus the scrollbar width
            // when the cell has one, and never less than 1.
            int width = Math.Max(1, ValueWidth - inset * 2 - (HasCellScrollbar(EditingRow) ? ScaleDip(CellScrollbarWidthDip) : 0));
            int contentHeight = Math.Max(1, (int)Math.Max(1, rawValueBottom - rawValueTop) - inset * 2);
            NativeMethods.SetWindowPos(
                EditorHandle,
                IntPtr.Zero,
                -width - ScaleDip(64d),
                -contentHeight - ScaleDip(64d),
                width,
                contentHeight,
                SwpNoActivate | SwpNoZOrder);
            UpdateEditorFormattingRectangle(width, contentHeight);
        }

        /// <summary>
        /// Gives the off-screen control the cell width and the height of MaximumDisplayLines.
        /// BeginEditing and RebaseLargeEditorWindow use it before the row's real height is known.
        /// </summary>
        private void PrepareEditorProxyGeometry()
        {
            if (EditorHandle == IntPtr.Zero)
            {
                return;
            }

            int inset = ScaleDip(EditorInsetDip);
            int width = Math.Max(1, ValueWidth - inset * 2 - (HasCellScrollbar(EditingRow) ? ScaleDip(CellScrollbarWidthDip) : 0));
            int height = Math.Max(
                ScaleDip(ValueMinimumHeightDip),
                GetLineHeight(MaximumDisplayLines) + EditorVerticalChromePixels - inset * 2);
            NativeMethods.SetWindowPos(
                EditorHandle,
                IntPtr.Zero,
                -width - ScaleDip(64d),
                -height - ScaleDip(64d),
                width,
                height,
                SwpNoActivate | SwpNoZOrder);
            UpdateEditorFormattingRectangle(width, height);
        }

        /// <summary>
        /// Ignores notifications while the editor is hidden or text is being loaded. In large mode
        /// it only marks the window dirty, re-anchors and relayouts; the buffer is updated later by
        /// FlushLargeEditorWindow and the row height is not changed.
        /// </summary>
        private void EditorTextChanged()
        {
            if (!EditorVisible || EditorHandle == IntPtr.Zero)
            {
                return;
            }

            if (EditorInitializing)
            {
                return;
            }

            if (EditorLargeMode)
            {
                EditorLargeWindowDirty = true;
                CaptureEditorViewportAnchor();
                LayoutDirty = true;
                EnsureLayout();
                Invalidate();
                return;
            }

            // History is not recorded while an undo or redo is writing the text, so replaying
            // history creates no new entries.
            if (!EditorHistoryApplying)
            {
                RecordEditorHistory();
            }

            ResizeEditingRowToContent();
        }

        /// <summary>
        /// Document-backed rows keep their height. Other rows are resized to the editor content:
        /// the line count, capped at MaximumDisplayLines, times the font height, plus chrome,
        /// clamped between the minimum and the maximum. Example: font 20, 3 lines, chrome 10 gives
        /// 70, and the row height becomes ValueTopOffset + 8 DIP + 70.
        /// </summary>
        private void ResizeEditingRowToContent()
        {
            if (EditingRow < 0 || EditingRow >= Rows.Count)
            {
                return;
            }

            if (Rows[EditingRow].DisplayDocument != null || Rows[EditingRow].PendingDisplaySnapshot != null)
            {
                // Document-backed rows keep their fixed height; only the
                // formatting geometry is refreshed.
                UpdateEditorFormattingRectangle();
                LayoutDirty = true;
                EnsureLayout();
                Invalidate();
                return;
            }

            EnsureLayout();
            int textWidth = GetAvailableTextWidth(Math.Max(1, ValueWidth - (HasCellScrollbar(EditingRow) ? ScaleDip(CellScrollbarWidthDip) : 0)));
            // An empty editor is measured with its placeholder, so the row does not collapse while
            // the hint is shown. This value is a pixel height.
            int textHeight = NativeMethods.GetWindowTextLength(EditorHandle) == 0
                ? MeasureWrappedHeight(Rows[EditingRow].PlaceHolder, textWidth)
                : Math.Min(MaximumDisplayLines, Math.Max(1, NativeMethods.SendMessage(EditorHandle, EmGetLineCount, IntPtr.Zero, IntPtr.Zero).ToInt32()))
                  * Math.Max(1, FontHeightPixels);
            int minimumHeight = ScaleDip(ValueMinimumHeightDip);
            int editorHeight = Math.Max(minimumHeight, textHeight + EditorVerticalChromePixels);
            int maximumEditorHeight = Math.Max(minimumHeight, GetLineHeight(MaximumDisplayLines) + EditorVerticalChromePixels);
            editorHeight = Math.Min(editorHeight, maximumEditorHeight);
            int rowHeight = ValueTopOffset(EditingRow) + ScaleDip(8d) + editorHeight;
            if (RowHeights[EditingRow] == rowHeight)
            {
                UpdateEditorFormattingRectangle();
                return;
            }

            int previousHeight = RowHeights[EditingRow];
            RowHeights[EditingRow] = rowHeight;
            int delta = rowHeight - previousHeight;
            // Only the rows after the edited one shift, by the height change. Saturating addition
            // keeps very long lists from overflowing int.
            for (int row = EditingRow + 1; row < RowTops.Length; row++)
            {
                RowTops[row] = SaturatingAdd(RowTops[row], delta);
            }
            // The shift can push the offset past its maximum or move the row, so the offset is
            // clamped, the row is revealed and the editor is repositioned.
            ClampOffset();
            EnsureRowVisible(EditingRow);
            PositionEditor();
            Invalidate();
        }

        private void UpdateEditorFormattingRectangle()
        {
            if (!EditorVisible || EditorHandle == IntPtr.Zero)
            {
                return;
            }

            NativeMethods.Rect bounds;
            NativeMethods.GetClientRect(EditorHandle, out bounds);
            UpdateEditorFormattingRectangle(Math.Max(1, bounds.Right - bounds.Left), Math.Max(1, bounds.Bottom - bounds.Top));
        }

        /// <summary>
        /// Decides whether the text fits on one visual line. In large mode with text present, it
        /// asks the control for its line count instead of copying the window text. Otherwise it
        /// measures the editor text, or the placeholder when the control is empty. The wrapping
        /// width leaves the same horizontal padding that GetEditorFormattingRectangle uses with an
        /// outer inset of 2 DIP.
        /// </summary>
        private void UpdateEditorFormattingRectangle(int editorWidth, int editorHeight)
        {
            string? sourceText = null;
            int windowTextLength = NativeMethods.GetWindowTextLength(EditorHandle);
            if (!EditorLargeMode)
            {
                sourceText = GetEditorText();
            }
            if (windowTextLength == 0 && EditingRow >= 0 && EditingRow < Rows.Count)
            {
                sourceText = Rows[EditingRow].PlaceHolder;
            }

            int wrappingWidth = Math.Max(1, editorWidth - Math.Max(1, ScaleDip(8d) - ScaleDip(2d)) * 2);
            bool oneVisualLine = EditorLargeMode && windowTextLength > 0
                ? NativeMethods.SendMessage(EditorHandle, EmGetLineCount, IntPtr.Zero, IntPtr.Zero).ToInt32() <= 1
                : IsSingleVisualLine(sourceText, wrappingWidth);
            NativeMethods.Rect formattingBounds = GetEditorFormattingRectangle(
                editorWidth,
                editorHeight,
                oneVisualLine,
                ScaleDip(2d));
            NativeMethods.SendMessage(EditorHandle, EmSetRect, IntPtr.Zero, ref formattingBounds);
        }

        /// <summary>
        /// A single line is centred vertically. Example: editor height 30, text height 20 gives top
        /// (30 - 20 + 1) / 2 = 5 and bottom 25. Multiple lines get vertical padding of 2 DIP minus
        /// outerInset, which is 0 for the inset passed by UpdateEditorFormattingRectangle. Right
        /// and bottom always stay at least one pixel past left and top.
        /// </summary>
        private NativeMethods.Rect GetEditorFormattingRectangle(int editorWidth, int editorHeight, bool oneVisualLine, int outerInset)
        {
            int horizontalPadding = Math.Max(1, ScaleDip(8d) - outerInset);
            int textHeight = Math.Max(1, Math.Min(editorHeight, FontHeightPixels));

            int top;
            int bottom;
            if (oneVisualLine)
            {
                // A single line is centered vertically within the editor.
                top = Math.Max(0, (editorHeight - textHeight + 1) / 2);
                bottom = Math.Min(editorHeight, top + textHeight);
            }
            else
            {
                int verticalPadding = Math.Max(0, ScaleDip(2d) - outerInset);
                top = verticalPadding;
                bottom = Math.Max(top + 1, editorHeight - verticalPadding);
            }

            return new NativeMethods.Rect
            {
                Left = horizontalPadding,
                Top = top,
                Right = Math.Max(horizontalPadding + 1, editorWidth - horizontalPadding),
                Bottom = bottom
            };
        }

        /// <summary>
        /// Null or empty text counts as one line, and any CR or LF means more than one. Otherwise
        /// the wrapped height at the given width must not exceed one font height.
        /// </summary>
        private bool IsSingleVisualLine(string? value, int width)
        {
            if (string.IsNullOrEmpty(value))
            {
                return true;
            }

            int firstBreak = value.IndexOfAny(new[] { '\r', '\n' });
            if (firstBreak >= 0)
            {
                return false;
            }

            return MeasureWrappedHeight(value, width) <= FontHeightPixels;
        }

        /// <summary>
        /// One line is the larger of the minimum value height and the font height plus the editor
        /// chrome; any value height up to that counts as single-line.
        /// </summary>
        private bool IsSingleLineValueHeight(int valueHeight)
        {
            int oneLine = Math.Max(ScaleDip(ValueMinimumHeightDip), FontHeightPixels + EditorVerticalChromePixels);
            return valueHeight <= oneLine;
        }

        /// <summary>
        /// Clips the control to a rounded rectangle with a corner diameter of twice max(1, 4 DIP -
        /// 2 DIP). Width and height are increased by one because CreateRoundRectRgn excludes the
        /// right and bottom edges. After a successful SetWindowRgn the system owns the region, so
        /// it is deleted here only on failure.
        /// </summary>
        private void ApplyEditorRegion(int width, int height)
        {
            int inputInset = Math.Max(1, ScaleDip(4d) - ScaleDip(2d));
            int diameter = inputInset * 2;
            IntPtr region = NativeMethods.CreateRoundRectRgn(0, 0, width + 1, height + 1, diameter, diameter);
            if (region == IntPtr.Zero)
            {
                return;
            }

            if (!NativeMethods.SetWindowRgn(EditorHandle, region, true))
            {
                NativeMethods.DeleteObject(region);
            }
        }

        /// <summary>
        /// Returns early when the editor is hidden or already closing, which guards against
        /// re-entry while the owner commits. The anchor and the row's on-screen top are captured
        /// first. Then the text is collected: large mode flushes and snapshots only when committing
        /// a dirty buffer, and small mode reads the text and compares it with the original. All
        /// editor state is reset and the control is hidden before the owner commit runs.
        /// </summary>
        private void CloseEditor(bool commit)
        {
            CancelPendingEditorRequest();
            if (!EditorVisible || EditorClosing)
            {
                return;
            }

            EndEditorPointerSelection(releaseCapture: true);
            EditorClosing = true;
            int rowIndex = EditingRow;
            // Capture the raw document anchor before the editor is torn down.
            int viewportCharacter = CaptureEditorViewportAnchor();
            long viewportTopBeforeClose = rowIndex >= 0 && rowIndex < RowTops.Length
                ? RowTops[rowIndex] - VerticalOffset
                : 0L;
            string? editedText = null;
            bool textDirty = false;
            RowDetailV3LargeTextBuffer.Snapshot? largeSnapshot = null;
            if (EditorLargeMode)
            {
                FlushLargeEditorWindow();
                if (EditorLargeBuffer != null && rowIndex >= 0 && rowIndex < Rows.Count)
                {
                    // The viewport character is saved to the row whether or not the edit is
                    // committed, clamped to the buffer length.
                    Rows[rowIndex].DisplayViewportCharacter = Math.Max(0, Math.Min(EditorLargeBuffer.Length, viewportCharacter));
                }
                if (commit && EditorLargeDirty && EditorLargeBuffer != null)
                {
                    largeSnapshot = EditorLargeBuffer.CreateSnapshot();
                    if (rowIndex >= 0 && rowIndex < Rows.Count)
                    {
                        // The snapshot is stored on the row before the owner commit, so a reopened
                        // editor (BeginEditing prefers PendingDisplaySnapshot) starts from the
                        // edited text.
                        Rows[rowIndex].PendingDisplaySnapshot = largeSnapshot;
                        Rows[rowIndex].DisplayViewportCharacter = Math.Min(largeSnapshot.Length, Rows[rowIndex].DisplayViewportCharacter);
                    }
                }
            }
            else
            {
                editedText = GetEditorText();
                // An ordinal comparison decides dirtiness, so text identical to the original is
                // never committed.
                textDirty = !string.Equals(editedText, EditorOriginalText, StringComparison.Ordinal);
            }

            // State is cleared before the commit call, so anything the owner triggers sees the
            // editor as closed.
            EditorVisible = false;
            EditorDetachedFromViewport = false;
            StopEditorCaretBlink(showCaret: false);
            EditorSessionId++;
            EditingRow = -1;
            EditorActionHovered = false;
            EditorTrackingMouseLeave = false;
            EditorVisualRefreshPending = false;
            NativeMethods.ShowWindow(EditorHandle, NativeMethods.SW_HIDE);
            ClearEditorHistory();
            ResetLargeEditorState();
            LayoutDirty = true;
            try
            {
                if (commit && rowIndex >= 0 && rowIndex < Rows.Count)
                {
                    if (largeSnapshot != null)
                    {
                        Owner.NativeCommitLargeField(Rows[rowIndex], largeSnapshot);
                    }
                    else if (editedText != null && textDirty)
                    {
                        Owner.NativeCommitField(Rows[rowIndex], editedText);
                    }
                }
            }
            finally
            {
                EditorClosing = false;
                EnsureLayout();
                // Restores the row's on-screen top after layout is rebuilt. Example: the row was
                // at 1200 with offset 1000, so 200 on screen; if the row now starts at 1300, the
                // offset becomes 1100, clamped into [0, MaxVerticalOffset].
                if (rowIndex >= 0 && rowIndex < RowTops.Length)
                {
                    // Keep the edited row at the same viewport position after
                    // the layout is rebuilt.
                    VerticalOffset = Math.Max(
                        0,
                        Math.Min(MaxVerticalOffset, RowTops[rowIndex] - viewportTopBeforeClose));
                }
                Invalidate();
            }
        }

        /// <summary>
        /// Returns an empty string when no control exists. The buffer has one extra slot for the
        /// terminator that GetWindowText writes.
        /// </summary>
        private string GetEditorText()
        {
            if (EditorHandle == IntPtr.Zero)
            {
                return string.Empty;
            }

            var buffer = new StringBuilder(NativeMethods.GetWindowTextLength(EditorHandle) + 1);
            NativeMethods.GetWindowText(EditorHandle, buffer, buffer.Capacity);
            return buffer.ToString();
        }

        /// <summary>
        /// Builds a pretty-formatted view of part of the buffer, starting at the preferred start or
        /// the target, and expands it to fill the last page. It records the covered source span and
        /// a map from local characters to raw offsets. The window start is set to 0 because local
        /// positions are mapped, not offset. Example: length 100 and requested start 250 gives
        /// start 99.
        /// </summary>
        private string CreatePrettyEditorWindow(int targetCharacter, out int localSelection, int? preferredStart = null)
        {
            RowDetailV3LargeTextBuffer? buffer = EditorLargeBuffer;
            if (buffer == null)
            {
                ClearPrettyProjection();
                localSelection = 0;
                return string.Empty;
            }

            int sourceTotalLength = buffer.Length;
            int requestedStart = preferredStart ?? targetCharacter;
            // The start is clamped to length-1 so a nonempty buffer always yields at least one
            // character to project.
            requestedStart = Math.Max(0, Math.Min(Math.Max(0, sourceTotalLength - 1), requestedStart));
            targetCharacter = Math.Max(0, Math.Min(sourceTotalLength, targetCharacter));
            RowDetailV3ViewportPretty.Result result = RowDetailV3ViewportPretty.Create(
                (offset, count) => buffer.GetText(offset, count),
                sourceTotalLength,
                requestedStart,
                EditorPrettyMaximumLines,
                GetPrettyEditorWindowCharacters());

            result = ExpandPrettyToFillLastPage(
                (offset, count) => buffer.GetText(offset, count),
                sourceTotalLength,
                result,
                MaximumDisplayLines,
                EditorPrettyMaximumLines,
                GetPrettyEditorWindowCharacters());

            EditorPrettyProjection = true;
            EditorPrettySourceStart = result.WindowSourceStart;
            EditorPrettySourceEnd = result.WindowSourceEnd;
            EditorPrettySourceMap = result.SourceMap ?? Array.Empty<int>();
            EditorLargeWindowStart = 0;
            EditorLargeWindowOriginalLength = result.Text.Length;
            EditorLargeWindowBaseline = result.Text;
            EditorLargeWindowDirty = false;
            localSelection = RowDetailV3ViewportPretty.MapSourceToPretty(EditorPrettySourceMap, targetCharacter);
            localSelection = Math.Max(0, Math.Min(result.Text.Length, localSelection));
            return result.Text;
        }

        private void ClearPrettyProjection()
        {
            EditorPrettyProjection = false;
            EditorPrettySourceStart = 0;
            EditorPrettySourceEnd = 0;
            EditorPrettySourceMap = Array.Empty<int>();
        }

        /// <summary>
        /// With an empty map, the source offset is the span start plus local, capped at the span
        /// end. Otherwise, local 0 or less returns the first mapped offset, positions past the map
        /// return the span end, and any other position returns its map entry.
        /// </summary>
        private int MapPrettyLocalToSource(int local)
        {
            if (EditorPrettySourceMap.Length == 0)
            {
                return Math.Max(0, Math.Min(EditorPrettySourceEnd, EditorPrettySourceStart + Math.Max(0, local)));
            }

            if (local <= 0) return EditorPrettySourceMap[0];
            if (local >= EditorPrettySourceMap.Length) return Math.Max(EditorPrettySourceStart, EditorPrettySourceEnd);
            return EditorPrettySourceMap[local];
        }

        /// <summary>
        /// Maps a raw offset into the projection and clamps it to the length of the projected
        /// window text.
        /// </summary>
        private int MapSourceToPrettyLocal(int sourceOffset)
        {
            return Math.Max(0, Math.Min(Math.Max(0, EditorLargeWindowOriginalLength), RowDetailV3ViewportPretty.MapSourceToPretty(EditorPrettySourceMap, sourceOffset)));
        }

        /// <summary>
        /// Example: length 3 and start 40 give [40, 41, 42]. After a flush the edited text sits
        /// verbatim in the buffer at those offsets.
        /// </summary>
        private static int[] CreateIdentitySourceMap(int length, int sourceStart)
        {
            length = Math.Max(0, length);
            var map = new int[length];
            for (int i = 0; i < length; i++)
            {
                map[i] = sourceStart + i;
            }

            return map;
        }

        /// <summary>
        /// An explicit preferred start wins. Otherwise a target in the first 8192 characters starts
        /// at 0, a target in the last 8192 shows the final budget, and anything else is centred.
        /// Example: total 1,000,000, budget 20000, target 500000 gives start 490000. For an empty
        /// document, start and count are both 0.
        /// </summary>
        private RawDocumentWindow ResolveRawDocumentWindow(int totalLength, int targetCharacter, int? preferredStart, Func<int, int, string> getText)
        {
            totalLength = Math.Max(0, totalLength);
            targetCharacter = Math.Max(0, Math.Min(totalLength, targetCharacter));
            int budget = GetLargeEditorWindowCharacterBudget();
            int start = preferredStart.HasValue
                ? Math.Max(0, Math.Min(totalLength, preferredStart.Value))
                : targetCharacter <= 8192
                    ? 0
                    : targetCharacter >= totalLength - 8192
                        ? Math.Max(0, totalLength - budget)
                        : targetCharacter - budget / 2;
            start = Math.Max(0, Math.Min(Math.Max(0, totalLength - 1), start));
            int count = Math.Min(budget, totalLength - start);
            NormalizeRawDocumentWindow(totalLength, getText, ref start, ref count);
            return new RawDocumentWindow(start, count);
        }

        /// <summary>
        /// Loads a raw window and records its start, original length and baseline text;
        /// FlushLargeEditorWindow diffs against these later. The local caret is the target minus
        /// the window start, clamped to the text.
        /// </summary>
        private string CreateLargeEditorWindow(int targetCharacter, out int localSelection, int? preferredStart = null)
        {
            if (EditorLargeBuffer == null)
            {
                EditorLargeWindowStart = 0;
                EditorLargeWindowOriginalLength = 0;
                EditorLargeWindowBaseline = string.Empty;
                localSelection = 0;
                return string.Empty;
            }

            int totalLength = EditorLargeBuffer.Length;
            targetCharacter = Math.Max(0, Math.Min(totalLength, targetCharacter));
            var window = ResolveRawDocumentWindow(totalLength, targetCharacter, preferredStart, EditorLargeBuffer.GetText);
            string text = EditorLargeBuffer.GetText(window.Start, window.Length);
            EditorLargeWindowStart = window.Start;
            EditorLargeWindowOriginalLength = window.Length;
            EditorLargeWindowBaseline = text;
            EditorLargeWindowDirty = false;
            localSelection = Math.Max(0, Math.Min(text.Length, targetCharacter - window.Start));
            return text;
        }

        private int GetPrettyEditorWindowCharacters()
        {
            return Math.Min(EditorPrettyMaximumCharacters, GetLargeEditorWindowCharacterBudget());
        }

        /// <summary>
        /// The budget is 50 lines of estimated characters, capped by LargeEditorWindowCharacters
        /// and never below 8192. For example, 120 characters per line gives 6000, so the budget is
        /// 8192.
        /// </summary>
        private int GetLargeEditorWindowCharacterBudget()
        {
            int displayedLineCharacters = Math.Max(1, EstimatedCharactersPerLine);
            int editPage = displayedLineCharacters * 50;
            return Math.Max(
                8192,
                Math.Min(LargeEditorWindowCharacters, editPage));
        }

        /// <summary>
        /// A window that is neither at offset 0 nor at the document end is moved to start just
        /// after the last LF within 8192 characters before it, and its count is recomputed from the
        /// budget. A start inside a surrogate pair or a CRLF moves back one character and extends
        /// the count. An end inside one is shortened by one. Example: '\r' at 4999 and '\n' at 5000
        /// move start 5000 to 4999.
        /// </summary>
        private void NormalizeRawDocumentWindow(int totalLength, Func<int, int, string> getText, ref int start, ref int count)
        {
            bool atDocumentEnd = start + count >= totalLength;

            // Start on a hard-line boundary whenever one is nearby.
            if (start > 0 && !atDocumentEnd)
            {
                int lookbackStart = Math.Max(0, start - 8192);
                string lookback = getText(lookbackStart, start - lookbackStart);
                int lineBreak = lookback.LastIndexOf('\n');
                if (lineBreak >= 0)
                {
                    start = lookbackStart + lineBreak + 1;
                    count = Math.Min(GetLargeEditorWindowCharacterBudget(), totalLength - start);
                }
            }

            // Never expose half of a supplementary-plane character or a CRLF
            // pair at either end of the window.
            if (start > 0)
            {
                string leading = getText(start - 1, Math.Min(2, totalLength - start + 1));
                if (leading.Length == 2 &&
                    ((char.IsHighSurrogate(leading[0]) && char.IsLowSurrogate(leading[1])) ||
                     (leading[0] == '\r' && leading[1] == '\n')))
                {
                    start--;
                    count = Math.Min(count + 1, totalLength - start);
                }
            }

            if (start + count < totalLength && count > 0)
            {
                string trailing = getText(start + count - 1, 2);
                if (trailing.Length == 2 &&
                    ((char.IsHighSurrogate(trailing[0]) && char.IsLowSurrogate(trailing[1])) ||
                     (trailing[0] == '\r' && trailing[1] == '\n')))
                {
                    count--;
                }
            }
        }

        /// <summary>
        /// Does nothing unless large mode is active with a buffer, the window is dirty and no
        /// reload is running. If the text equals the baseline, only the dirty state, the pending
        /// undo entry and the native undo are cleared.
        /// </summary>
        private void FlushLargeEditorWindow()
        {
            if (!EditorLargeMode || EditorLargeBuffer == null || !EditorLargeWindowDirty || EditorLargeWindowReloading)
            {
                return;
            }

            string editedWindow = GetEditorText();
            if (string.Equals(editedWindow, EditorLargeWindowBaseline, StringComparison.Ordinal))
            {
                EditorLargeWindowDirty = false;
                EditorLargePendingUndoEntry = null;
                NativeMethods.SendMessage(EditorHandle, EmEmptyUndoBuffer, IntPtr.Zero, IntPtr.Zero);
                return;
            }

            RowDetailNativeHost.LargeEditorHistoryEntry? pendingUndoEntry = EditorLargePendingUndoEntry;
            // A pending undo entry is reused only if its snapshot matches the current buffer
            // version; otherwise a fresh snapshot of the buffer before the edit is taken.
            if (pendingUndoEntry is { } pending && pending.Snapshot.Version != EditorLargeBuffer.Version)
            {
                pendingUndoEntry = null;
            }

            var undoSnapshot = pendingUndoEntry?.Snapshot ?? EditorLargeBuffer.CreateSnapshot();
            bool selectedAllBeforeEdit = EditorLargeSelectAll;
            int replaceStart;
            int replaceLength;
            int replacementLength;
            string replacement;
            // After select-all, the edited text replaces the whole buffer. In pretty mode the
            // mapped source span is replaced by the edited text exactly as it appears in the
            // editor. In raw mode a single replacement diff gives the span.
            if (selectedAllBeforeEdit)
            {
                replaceStart = 0;
                replaceLength = undoSnapshot.Length;
                replacement = editedWindow;
                replacementLength = editedWindow.Length;
            }
            else if (EditorPrettyProjection)
            {
                // Replace the mapped raw document span rather than the
                // projected local window; every unmapped character keeps its
                // original offset.
                replaceStart = EditorPrettySourceStart;
                replaceLength = Math.Max(0, EditorPrettySourceEnd - EditorPrettySourceStart);
                replacement = editedWindow;
                replacementLength = editedWindow.Length;
            }
            else
            {
                // Reduces the difference between baseline and edited window to one local start,
                // removed length and inserted text, then shifts the start by the window offset to
                // get a buffer position.
                GetSingleReplacement(EditorLargeWindowBaseline, editedWindow, out int localStart, out replaceLength, out replacement);
                replaceStart = EditorLargeWindowStart + localStart;
                replacementLength = replacement.Length;
            }

            RowDetailNativeHost.LargeEditorHistoryEntry undoEntry;
            if (pendingUndoEntry.HasValue)
            {
                undoEntry = pendingUndoEntry.Value;
            }
            else
            {
                // CaptureLargeEditorUiState works in post-edit coordinates, so it receives the
                // post-edit length. The positions are then mapped back to pre-edit offsets for the
                // undo entry. Example: replacing 5 characters with 8 in a 1000-character buffer
                // gives 1003.
                int editedLength = selectedAllBeforeEdit
                    ? editedWindow.Length
                    : undoSnapshot.Length - replaceLength + replacementLength;
                CaptureLargeEditorUiState(editedLength, out int selectionStart, out int selectionEnd, out int anchorCharacter, out int viewportCharacter, out _);
                if (selectedAllBeforeEdit)
                {
                    selectionStart = 0;
                    selectionEnd = undoSnapshot.Length;
                }
                else
                {
                    selectionStart = MapDocumentOffsetBeforeReplace(selectionStart, replaceStart, replaceLength, replacementLength, undoSnapshot.Length);
                    selectionEnd = MapDocumentOffsetBeforeReplace(selectionEnd, replaceStart, replaceLength, replacementLength, undoSnapshot.Length);
                    anchorCharacter = MapDocumentOffsetBeforeReplace(anchorCharacter, replaceStart, replaceLength, replacementLength, undoSnapshot.Length);
                }

                undoEntry = new RowDetailNativeHost.LargeEditorHistoryEntry(
                    undoSnapshot,
                    selectionStart,
                    selectionEnd,
                    anchorCharacter,
                    Math.Max(0, Math.Min(undoSnapshot.Length, viewportCharacter)),
                    selectedAllBeforeEdit);
            }

            // With select-all in pretty mode, the projection becomes an identity map over the
            // whole new buffer.
            if (selectedAllBeforeEdit)
            {
                EditorLargeBuffer.Replace(0, EditorLargeBuffer.Length, editedWindow);
                EditorLargeWindowStart = 0;
                if (EditorPrettyProjection)
                {
                    EditorPrettySourceStart = 0;
                    EditorPrettySourceEnd = editedWindow.Length;
                    EditorPrettySourceMap = CreateIdentitySourceMap(editedWindow.Length, 0);
                }
            }
            else if (EditorPrettyProjection)
            {
                // In pretty mode the span and map now describe the inserted text at its new raw
                // offsets.
                EditorLargeBuffer.Replace(replaceStart, replaceLength, replacement);
                EditorPrettySourceStart = replaceStart;
                EditorPrettySourceEnd = replaceStart + replacement.Length;
                EditorPrettySourceMap = CreateIdentitySourceMap(editedWindow.Length, EditorPrettySourceStart);
                EditorLargeWindowStart = 0;
            }
            else
            {
                // Raw mode writes back the whole original window span. The diff computed earlier
                // only sets the undo selection mapping.
                EditorLargeBuffer.Replace(EditorLargeWindowStart, EditorLargeWindowOriginalLength, editedWindow);
            }
            PushLargeEditorHistoryEntry(EditorLargeUndoHistory, undoEntry);
            EditorLargeRedoHistory.Clear();
            // The edited text becomes the new baseline so the next flush diffs from here. Native
            // undo is emptied because this edit now lives in the large-editor history.
            EditorLargeWindowOriginalLength = editedWindow.Length;
            EditorLargeWindowBaseline = editedWindow;
            EditorLargeWindowDirty = false;
            EditorLargePendingUndoEntry = null;
            NativeMethods.SendMessage(EditorHandle, EmEmptyUndoBuffer, IntPtr.Zero, IntPtr.Zero);
            EditorLargeDirty = true;
            EditorLargeSelectAll = false;
        }

        /// <summary>
        /// Flushes first so pending window edits are not lost, then builds a new window around the
        /// target. The text is loaded with both the reloading and the initializing flag set, so
        /// neither the change notification nor a nested flush treats it as an edit. Afterwards the
        /// selection is restored in local coordinates and the viewport is realigned. With
        /// deferVisualRefresh the caller skips the final layout and invalidate.
        /// </summary>
        private void RebaseLargeEditorWindow(int targetCharacter, int? preferredStart = null, int? viewportCharacter = null, int? selectionStart = null, int? selectionEnd = null, bool selectAll = false, bool deferVisualRefresh = false)
        {
            if (!EditorLargeMode || EditorLargeBuffer == null)
            {
                return;
            }

            FlushLargeEditorWindow();
            targetCharacter = Math.Max(0, Math.Min(EditorLargeBuffer.Length, targetCharacter));
            string localText;
            int selection;
            localText = EditorPrettyProjection
                ? CreatePrettyEditorWindow(targetCharacter, out selection, preferredStart ?? targetCharacter)
                : CreateLargeEditorWindow(targetCharacter, out selection, preferredStart);
            EditorLargeWindowReloading = true;
            EditorInitializing = true;
            try
            {
                NativeMethods.SetWindowText(EditorHandle, localText);
                NativeMethods.SendMessage(EditorHandle, EmEmptyUndoBuffer, IntPtr.Zero, IntPtr.Zero);
                EditorLargeSelectAll = selectAll;
                if (selectAll)
                {
                    NativeMethods.SendMessage(EditorHandle, EmSetSel, IntPtr.Zero, new IntPtr(-1));
                }
                else
                {
                    // Without explicit bounds the selection collapses to a caret at the target.
                    // Mapped results are clamped again because a raw offset outside the window can
                    // map beyond the local text.
                    int surviving = selectionStart ?? targetCharacter;
                    int end = selectionEnd ?? surviving;
                    int selectionStartLocal = EditorPrettyProjection
                        ? MapSourceToPrettyLocal(surviving)
                        : Math.Max(0, Math.Min(localText.Length, surviving - EditorLargeWindowStart));
                    int selectionEndLocal = EditorPrettyProjection
                        ? MapSourceToPrettyLocal(end)
                        : Math.Max(0, Math.Min(localText.Length, end - EditorLargeWindowStart));
                    selectionStartLocal = Math.Max(0, Math.Min(localText.Length, selectionStartLocal));
                    selectionEndLocal = Math.Max(0, Math.Min(localText.Length, selectionEndLocal));
                    NativeMethods.SendMessage(EditorHandle, EmSetSel, new IntPtr(selectionStartLocal), new IntPtr(selectionEndLocal));
                }
            }
            finally
            {
                EditorInitializing = false;
                EditorLargeWindowReloading = false;
            }
            // Geometry is reset to the full-height proxy size before AlignLargeEditorViewport,
            // which aligns the control's view to the viewport character or the target.
            PrepareEditorProxyGeometry();
            AlignLargeEditorViewport(viewportCharacter ?? targetCharacter);
            CaptureEditorViewportAnchor();
            LayoutDirty = true;
            if (!deferVisualRefresh)
            {
                EnsureLayout();
                Invalidate();
            }
        }

    }
}
