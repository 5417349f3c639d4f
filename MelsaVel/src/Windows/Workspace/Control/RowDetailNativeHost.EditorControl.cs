/*
 * Hosts a subclassed native edit control that edits the value of the row at EditingRow, and
 * mirrors its selection, scroll position and caret back into host state. Large values stay in
 * EditorLargeBuffer, and only a window of them, starting at EditorLargeWindowStart, is loaded into
 * the native control. The viewport and wheel helpers move that window as the user scrolls. Small
 * values keep whole-text undo and redo lists, while large values keep snapshot history entries.
 * EditorWindowProc sees every message first: it swallows the keys, clipboard commands, wheel and
 * paint messages the host handles itself and passes the rest to the original procedure.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    internal sealed partial class RowDetailNativeHost : HwndHost
    {
        /// <summary>
        /// Keeps the loaded slice of a large value in step with the row's stored viewport offset.
        /// If the viewport still sits comfortably inside the slice, the control is only scrolled;
        /// otherwise the slice is rebased around the viewport.
        /// </summary>
        private void SynchronizeLargeEditorWindowToViewport()
        {
            if (!EditorVisible ||
                !EditorLargeMode ||
                EditorLargeBuffer == null ||
                EditingRow < 0 ||
                EditingRow >= Rows.Count)
            {
                return;
            }

            var document = Rows[EditingRow].DisplayDocument;
            if (document == null || document.VisualLineCount == 0)
            {
                return;
            }

            // The absolute document offset of the first visible character, as last recorded on the
            // row.
            int viewportStart = GetDocumentViewportStartOffset(EditingRow);
            int windowEnd = EditorLargeWindowStart + EditorLargeWindowOriginalLength;

            // The viewport must lie at least 8192 characters inside both edges of the loaded slice
            // to avoid a reload. With start 0 and length 50000, offsets 8192 to 41808 only scroll,
            // while 45000 rebases. A slice shorter than 16384 characters can never pass this test,
            // so it always rebases.
            if (viewportStart >= EditorLargeWindowStart + 8192 &&
                viewportStart <= windowEnd - 8192)
            {
                AlignLargeEditorViewport(viewportStart);
                return;
            }

            RebaseLargeEditorWindow(viewportStart, viewportStart, null, null, null, false, false);
        }

        /// <summary>
        /// Scrolls the native control so the line holding an absolute document offset becomes the
        /// first visible line.
        /// </summary>
        private void AlignLargeEditorViewport(int documentOffset)
        {
            if (EditorHandle == IntPtr.Zero)
            {
                return;
            }

            // Converts the absolute offset to a character index inside the native text, either
            // through the pretty mapping or by subtracting the slice start. With start 100000 and
            // offset 100250, the index is 250, clamped to the range 0 to slice length.
            int targetLocalOffset = EditorPrettyProjection
                ? MapSourceToPrettyLocal(documentOffset)
                : Math.Max(0, Math.Min(EditorLargeWindowOriginalLength, documentOffset - EditorLargeWindowStart));
            // EmLineFromChar returns the zero-based line that contains the character index.
            int targetLine = (int)NativeMethods.SendMessage(
                EditorHandle,
                EmLineFromChar,
                new IntPtr(targetLocalOffset),
                IntPtr.Zero);

            ScrollNativeToFirstVisibleLine(EditorHandle, targetLine);
        }

        /// <summary>
        /// Returns 0 for a row index out of range, and also clamps a negative stored offset to 0.
        /// </summary>
        private int GetDocumentViewportStartOffset(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= Rows.Count)
            {
                return 0;
            }

            return Math.Max(0, Rows[rowIndex].DisplayViewportCharacter);
        }

        /// <summary>
        /// Picks the document length used for clamping: the full buffer length in large mode,
        /// otherwise the native text length, or 0 when no window exists.
        /// </summary>
        private int CaptureEditorViewportAnchor()
        {
            int documentLength = EditorLargeMode && EditorLargeBuffer != null
                ? EditorLargeBuffer.Length
                : EditorHandle == IntPtr.Zero
                    ? 0
                    : NativeMethods.GetWindowTextLength(EditorHandle);

            return CaptureEditorViewportAnchor(documentLength);
        }

        /// <summary>
        /// Converts the control's first visible line into an absolute document offset, stores it on
        /// the editing row as DisplayViewportCharacter and returns it. This method has a side
        /// effect, so calling it also updates the row's saved scroll position.
        /// </summary>
        private int CaptureEditorViewportAnchor(int documentLength)
        {
            if (!EditorVisible ||
                EditorHandle == IntPtr.Zero ||
                EditingRow < 0 ||
                EditingRow >= Rows.Count)
            {
                return 0;
            }

            int firstVisibleLine = Math.Max(
                0,
                (int)NativeMethods.SendMessage(EditorHandle, EmGetFirstVisibleLine, IntPtr.Zero, IntPtr.Zero));
            // EmLineIndex gives the character index where the first visible line starts in the
            // native text; a negative result is clamped to 0.
            int localOffset = (int)NativeMethods.SendMessage(EditorHandle, EmLineIndex, new IntPtr(firstVisibleLine), IntPtr.Zero);
            localOffset = Math.Max(0, localOffset);

            // In large mode the local index is shifted by the slice start. For example, slice
            // start 100000 and local 250 give 100250. The pretty projection uses its own mapping
            // back to source offsets.
            int absoluteOffset = EditorPrettyProjection
                ? MapPrettyLocalToSource(localOffset)
                : EditorLargeMode
                    ? EditorLargeWindowStart + localOffset
                    : localOffset;

            absoluteOffset = Math.Max(0, Math.Min(Math.Max(0, documentLength), absoluteOffset));
            Rows[EditingRow].DisplayViewportCharacter = absoluteOffset;
            return absoluteOffset;
        }

        /// <summary>
        /// Pairs a buffer snapshot with the current selection, viewport and slice start. The
        /// snapshot's own length is used for clamping, so the recorded positions never exceed the
        /// text they belong to.
        /// </summary>
        private LargeEditorHistoryEntry CaptureLargeEditorHistoryEntry(RowDetailV3LargeTextBuffer.Snapshot snapshot)
        {
            CaptureLargeEditorUiState(
                snapshot.Length,
                out var selectionStart,
                out var selectionEnd,
                out var viewportCharacter,
                out var windowStart,
                out var selectAll);

            return new LargeEditorHistoryEntry(
                snapshot,
                selectionStart,
                selectionEnd,
                viewportCharacter,
                windowStart,
                selectAll);
        }

        /// <summary>
        /// Records at most one pending undo entry before the native control changes large-mode
        /// text. It refuses while the slice is already dirty, reloading or initializing, or when a
        /// pending entry already exists, so the earliest state is kept. Returns true only when it
        /// created the entry, which lets the caller discard it if nothing changed.
        /// </summary>
        private bool CaptureLargeEditorStateBeforeNativeMutation()
        {
            if (!EditorVisible ||
                !EditorLargeMode ||
                EditorLargeBuffer == null ||
                EditorLargeWindowDirty ||
                EditorLargeWindowReloading ||
                EditorInitializing ||
                EditorLargePendingUndoEntry.HasValue)
            {
                return false;
            }

            EditorLargePendingUndoEntry = CaptureLargeEditorHistoryEntry(EditorLargeBuffer.CreateSnapshot());
            return true;
        }

        /// <summary>
        /// Reads the large-editor UI state, clamped into 0 to documentLength, for storing in
        /// history.
        /// </summary>
        private void CaptureLargeEditorUiState(
            int documentLength,
            out int selectionStart,
            out int selectionEnd,
            out int viewportCharacter,
            out int windowStart,
            out bool selectAll)
        {
            documentLength = Math.Max(0, documentLength);
            selectAll = EditorLargeSelectAll;

            // The virtual select-all state reports the whole document as selected, even though the
            // native control holds only a slice.
            if (selectAll)
            {
                selectionStart = 0;
                selectionEnd = documentLength;
            }
            else if (TryGetEditorSelectionAbsolute(out selectionStart, out selectionEnd))
            {
                // The end is clamped to at least the start. A length of 10 with a selection of 12
                // to 4 therefore becomes 10 to 10.
                selectionStart = Math.Max(0, Math.Min(documentLength, selectionStart));
                selectionEnd = Math.Max(selectionStart, Math.Min(documentLength, selectionEnd));
            }
            else
            {
                selectionStart = 0;
                selectionEnd = 0;
            }

            viewportCharacter = CaptureEditorViewportAnchor(documentLength);
            windowStart = Math.Max(0, Math.Min(documentLength,
                EditorPrettyProjection ? EditorPrettySourceStart : EditorLargeWindowStart));
        }

        /// <summary>
        /// Appends to a bounded history list. At most one oldest entry is dropped per push, so the
        /// count stays within LargeEditorHistoryMaximumEntries as long as it was within the limit
        /// before.
        /// </summary>
        private static void PushLargeEditorHistoryEntry(
            List<LargeEditorHistoryEntry> history,
            LargeEditorHistoryEntry entry)
        {
            history.Add(entry);
            if (history.Count > LargeEditorHistoryMaximumEntries)
            {
                history.RemoveAt(0);
            }
        }

        /// <summary>
        /// Schedules one layout and repaint pass at Input priority, and restarts the caret blink on
        /// every call. Repeated calls before the callback runs collapse into a single pass through
        /// EditorVisualRefreshPending.
        /// </summary>
        private void QueueEditorVisualRefresh()
        {
            if (!EditorVisible)
            {
                return;
            }

            RestartEditorCaretBlink();

            if (EditorVisualRefreshPending)
            {
                return;
            }

            EditorVisualRefreshPending = true;
            // The session id is captured so that a callback queued for an editor that has since
            // closed or reopened does nothing.
            long session = EditorSessionId;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, (Action)(() =>
            {
                // The pending flag is cleared before the checks, so a later call can queue again
                // even when this callback exits early.
                EditorVisualRefreshPending = false;
                if (!EditorVisible || session != EditorSessionId)
                {
                    return;
                }

                // Capturing the anchor first stores the current scroll offset on the row before
                // the layout pass runs.
                CaptureEditorViewportAnchor();
                LayoutDirty = true;
                EnsureLayout();
                Invalidate();
            }));
        }

        /// <summary>
        /// Stops any running blink, then shows the caret and restarts the timer only when
        /// CanBlinkEditorCaret allows it.
        /// </summary>
        private void RestartEditorCaretBlink()
        {
            EditorCaretBlinkTimer?.Stop();
            EditorCaretVisible = CanBlinkEditorCaret();

            if (!EditorCaretVisible)
            {
                return;
            }

            uint blinkTime = NativeMethods.GetCaretBlinkTime();
            // GetCaretBlinkTime returns INFINITE when blinking is turned off, so the caret stays
            // visible and steady.
            if (blinkTime == uint.MaxValue)
            {
                return;
            }

            // A zero blink time falls back to a fixed 530 ms interval.
            if (blinkTime == 0)
            {
                blinkTime = 530u;
            }

            // The timer is created once on the host's dispatcher and then reused, so the Tick
            // handler is attached only one time.
            if (EditorCaretBlinkTimer == null)
            {
                EditorCaretBlinkTimer = new System.Windows.Threading.DispatcherTimer(
                    System.Windows.Threading.DispatcherPriority.Background,
                    Dispatcher);
                EditorCaretBlinkTimer.Tick += EditorCaretBlinkTimerTick;
            }

            EditorCaretBlinkTimer.Interval = TimeSpan.FromMilliseconds(blinkTime);
            EditorCaretBlinkTimer.Start();
        }

        /// <summary>
        /// The caret may blink only while the native editor is visible and focused, not detached,
        /// and not in large virtual select-all.
        /// </summary>
        private bool CanBlinkEditorCaret()
        {
            if (!EditorVisible ||
                EditorHandle == IntPtr.Zero ||
                NativeMethods.GetFocus() != EditorHandle ||
                EditorDetachedFromViewport ||
                IsDetachedPrettyEditorPaint() ||
                EditorLargeMode && EditorLargeSelectAll)
            {
                return false;
            }

            // EmGetSel returning equal start and end means there is a caret and no selected range.
            NativeMethods.SendMessage(EditorHandle, EmGetSel, out int selectionStart, out int selectionEnd);
            return selectionStart == selectionEnd;
        }

        /// <summary>
        /// Each tick flips caret visibility and repaints. Once the blink conditions fail, the timer
        /// stops with the caret hidden.
        /// </summary>
        private void EditorCaretBlinkTimerTick(object sender, EventArgs e)
        {
            if (!CanBlinkEditorCaret())
            {
                StopEditorCaretBlink(false);
                Invalidate();
                return;
            }

            EditorCaretVisible = !EditorCaretVisible;
            Invalidate();
        }

        private void StopEditorCaretBlink(bool showCaret)
        {
            EditorCaretBlinkTimer?.Stop();
            EditorCaretVisible = showCaret;
        }

        /// <summary>
        /// Returns every large-mode field to its small-mode default, including both large history
        /// lists, the pending undo entry and the pretty projection.
        /// </summary>
        private void ResetLargeEditorState()
        {
            EditorLargeMode = false;
            EditorLargeDirty = false;
            EditorLargeBaselineVersion = 0;
            EditorLargeWindowDirty = false;
            EditorLargeWindowReloading = false;
            EditorLargeSelectAll = false;
            EditorLargeWindowStart = 0;
            EditorLargeWindowOriginalLength = 0;
            EditorLargeWindowBaseline = string.Empty;
            EditorLargeBuffer = null;
            EditorLargeUndoHistory.Clear();
            EditorLargeRedoHistory.Clear();
            EditorLargePendingUndoEntry = null;
            ClearPrettyProjection();
        }

        /// <summary>
        /// The editor is destroyed and recreated with the other style rather than changed in place.
        /// Nothing happens when no editor exists or when it already has the requested style.
        /// </summary>
        private void ApplyLargeEditorStyle(bool largeMode)
        {
            if (EditorHandle == IntPtr.Zero || EditorUsesLargeNoWrapStyle == largeMode)
            {
                return;
            }

            DestroyEditorControl();
            CreateEditor(largeMode);
        }

        /// <summary>
        /// Starts small-mode history from scratch. Large mode keeps no text history here.
        /// </summary>
        private void InitializeEditorHistory(string originalText)
        {
            ClearEditorHistory();

            if (EditorLargeMode)
            {
                return;
            }

            EditorOriginalText = originalText ?? string.Empty;
            var initialEntry = CaptureEditorHistoryEntry();

            // When the control already holds text that differs from the original, the original is
            // pushed first, with the caret at its end, so undo can return to it.
            if (!string.Equals(initialEntry.Text, EditorOriginalText, StringComparison.Ordinal))
            {
                AddEditorUndoEntry(new EditorHistoryEntry(
                    EditorOriginalText,
                    EditorOriginalText.Length,
                    EditorOriginalText.Length));
            }

            AddEditorUndoEntry(initialEntry);
        }

        /// <summary>
        /// Adds the current text as a new undo step. When only the selection changed, it refreshes
        /// the top entry in place and keeps the redo list.
        /// </summary>
        private void RecordEditorHistory()
        {
            if (EditorLargeMode)
            {
                return;
            }

            var current = CaptureEditorHistoryEntry();

            if (EditorUndoHistory.Count > 0)
            {
                if (string.Equals(
                    EditorUndoHistory[EditorUndoHistory.Count - 1].Text,
                    current.Text,
                    StringComparison.Ordinal))
                {
                    EditorUndoHistory[EditorUndoHistory.Count - 1] = current;
                    return;
                }
            }

            // A real text change invalidates everything that could be redone.
            EditorRedoHistory.Clear();
            AddEditorUndoEntry(current);
        }

        /// <summary>
        /// The selection stays 0 to 0 when the native window has not been created.
        /// </summary>
        private EditorHistoryEntry CaptureEditorHistoryEntry()
        {
            int selectionStart = 0;
            int selectionEnd = 0;

            if (EditorHandle != IntPtr.Zero)
            {
                NativeMethods.SendMessage(EditorHandle, EmGetSel, out selectionStart, out selectionEnd);
            }

            return new EditorHistoryEntry(GetEditorText(), selectionStart, selectionEnd);
        }

        /// <summary>
        /// Keeps the newest entries within 256 entries and EditorHistoryMaximumCharacters of total
        /// text, dropping the oldest first. At least two entries always survive trimming, even when
        /// they alone exceed the character budget.
        /// </summary>
        private void AddEditorUndoEntry(EditorHistoryEntry entry)
        {
            EditorUndoHistory.Add(entry);
            EditorUndoCharacterCount += entry.Text.Length;

            while (EditorUndoHistory.Count > 2 &&
                   (EditorUndoHistory.Count > 256 ||
                    EditorUndoCharacterCount > EditorHistoryMaximumCharacters))
            {
                EditorUndoCharacterCount -= EditorUndoHistory[0].Text.Length;
                EditorUndoHistory.RemoveAt(0);
            }
        }

        /// <summary>
        /// The top undo entry always mirrors the current text, so undo needs at least two entries.
        /// It moves the top entry to redo and applies the one now on top.
        /// </summary>
        private void UndoEditorText()
        {
            if (EditorUndoHistory.Count <= 1)
            {
                return;
            }

            int currentIndex = EditorUndoHistory.Count - 1;
            var current = EditorUndoHistory[currentIndex];
            EditorUndoHistory.RemoveAt(currentIndex);
            EditorUndoCharacterCount -= current.Text.Length;
            EditorRedoHistory.Add(current);

            ApplyEditorHistoryEntry(EditorUndoHistory[EditorUndoHistory.Count - 1]);
        }

        /// <summary>
        /// Pushing the redo entry back through AddEditorUndoEntry lets the size limits trim old
        /// entries again.
        /// </summary>
        private void RedoEditorText()
        {
            if (EditorRedoHistory.Count == 0)
            {
                return;
            }

            int redoIndex = EditorRedoHistory.Count - 1;
            var next = EditorRedoHistory[redoIndex];
            EditorRedoHistory.RemoveAt(redoIndex);
            AddEditorUndoEntry(next);
            ApplyEditorHistoryEntry(next);
        }

        /// <summary>
        /// Writes the entry's text and selection into the native control. The flag stays raised for
        /// the whole replacement and is cleared in finally, even when a call throws.
        /// </summary>
        private void ApplyEditorHistoryEntry(EditorHistoryEntry entry)
        {
            EditorHistoryApplying = true;
            try
            {
                NativeMethods.SetWindowText(EditorHandle, entry.Text);
                // The stored selection is clamped to the restored text. Text of length 5 with a
                // selection of 7 to 3 becomes 5 to 5.
                int safeStart = Math.Max(0, Math.Min(entry.Text.Length, entry.SelectionStart));
                int safeEnd = Math.Max(safeStart, Math.Min(entry.Text.Length, entry.SelectionEnd));
                NativeMethods.SendMessage(EditorHandle, EmSetSel, new IntPtr(safeStart), new IntPtr(safeEnd));
            }
            finally
            {
                EditorHistoryApplying = false;
            }
        }

        private void ClearEditorHistory()
        {
            EditorUndoHistory.Clear();
            EditorRedoHistory.Clear();
            EditorOriginalText = string.Empty;
            EditorUndoCharacterCount = 0;
            EditorHistoryApplying = false;
        }

        /// <summary>
        /// Creates the hidden 1 by 1 native edit child, subclasses it with EditorWindowProc and
        /// applies the font, text limit and brush.
        /// </summary>
        private void CreateEditor(bool largeNoWrap)
        {
            // WS_CHILD | WS_TABSTOP | ES_MULTILINE | ES_AUTOVSCROLL | ES_WANTRETURN
            int style = 0x40011044;

            if (largeNoWrap)
            {
                // ES_AUTOHSCROLL
                style |= 0x80;
            }

            EditorHandle = NativeMethods.CreateWindowEx(
                0,
                EditorClassName,
                string.Empty,
                style,
                0,
                0,
                1,
                1,
                NativeHandle,
                IntPtr.Zero,
                IntPtr.Zero,
                IntPtr.Zero);

            if (EditorHandle == IntPtr.Zero)
            {
                throw new InvalidOperationException("Unable to create Row Detail native editor.");
            }

            // The delegate is kept in a field so it stays reachable for as long as native code
            // holds the function pointer made from it.
            EditorUsesLargeNoWrapStyle = largeNoWrap;
            EditorProc = EditorWindowProc;
            PreviousEditorProc = NativeMethods.SetWindowLongPtr(
                EditorHandle,
                NativeMethods.GwlpWndProc,
                Marshal.GetFunctionPointerForDelegate(EditorProc));

            if (NativeFont != IntPtr.Zero)
            {
                NativeMethods.SendMessage(EditorHandle, WmSetFont, NativeFont, new IntPtr(1));
            }

            // EmSetLimitText raises the native text capacity to 4194304 characters.
            NativeMethods.SendMessage(EditorHandle, EmSetLimitText, new IntPtr(4194304), IntPtr.Zero);
            RefreshEditorBrush();
            NativeMethods.ShowWindow(EditorHandle, NativeMethods.SwHide);
        }

        /// <summary>
        /// Restores the original window procedure before destroying the window, then clears the
        /// handle, the saved procedure and the delegate so a later CreateEditor starts clean.
        /// </summary>
        private void DestroyEditorControl()
        {
            if (EditorHandle == IntPtr.Zero)
            {
                return;
            }

            if (PreviousEditorProc != IntPtr.Zero)
            {
                NativeMethods.SetWindowLongPtr(EditorHandle, NativeMethods.GwlpWndProc, PreviousEditorProc);
            }

            NativeMethods.DestroyWindow(EditorHandle);
            EditorHandle = IntPtr.Zero;
            PreviousEditorProc = IntPtr.Zero;
            EditorProc = null;
        }

        /// <summary>
        /// Creates a second hidden edit child with the same font but no tab stop or return
        /// handling.
        /// </summary>
        private void CreateLayoutEditor()
        {
            LayoutEditorHandle = NativeMethods.CreateWindowEx(
                0,
                EditorClassName,
                string.Empty,
                // WS_CHILD | ES_MULTILINE | ES_AUTOVSCROLL
                0x40000044,
                0,
                0,
                1,
                1,
                NativeHandle,
                IntPtr.Zero,
                IntPtr.Zero,
                IntPtr.Zero);

            if (LayoutEditorHandle == IntPtr.Zero)
            {
                throw new InvalidOperationException("Unable to create Row Detail layout editor.");
            }

            // Cached size fields start at -1 so that any first measured size counts as a change.
            LayoutEditorAssignedCharacters = 0;
            LayoutEditorWidth = -1;
            LayoutEditorHeight = -1;

            if (NativeFont != IntPtr.Zero)
            {
                NativeMethods.SendMessage(LayoutEditorHandle, WmSetFont, NativeFont, new IntPtr(1));
            }
        }

        /// <summary>
        /// Subclassed procedure for the native editor. Host-owned behaviour runs first, and the
        /// message is either consumed by returning early or passed to the original procedure. The
        /// order matters: key handling, clipboard commands and undo capture must run before the
        /// native control acts on the message.
        /// </summary>
        private IntPtr EditorWindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam)
        {
            var key = System.Windows.Input.Key.None;
            bool capturedLargeUndo = false;

            if (msg == WmGetDlgCode)
            {
                return new IntPtr(WmGetDlgCode);
            }

            // 0x0100 is the Win32 key-down message; the virtual key in wParam is converted to a
            // WPF Key.
            if (msg == 0x0100)
            {
                int virtualKey = wParam.ToInt32();
                key = System.Windows.Input.KeyInterop.KeyFromVirtualKey(virtualKey);
                var modifiers = GetModifiers();

                // Keys the native editor will process bring the editing row into view, unless the
                // key ends the editing session.
                if (TableContentV4NativeHost.ShouldDispatchToNativeEditor(virtualKey, key, modifiers) &&
                    !EndsCurrentEditorSession(key, modifiers))
                {
                    RevealEditingRowForKeyboardInput();
                }

                // Keys the host handles itself never reach the native control, but they still
                // trigger a refresh.
                if (TryHandleEditorOwnedKeyDown(key, modifiers))
                {
                    QueueEditorVisualRefresh();
                    return IntPtr.Zero;
                }
            }

            if (msg == WmChar && IsHandledEditorControlCharacter(wParam.ToInt32()))
            {
                return IntPtr.Zero;
            }

            if (msg == WmChar)
            {
                RevealEditingRowForKeyboardInput();
            }

            // Over the client area, the cursor becomes an arrow above the action glyph and an
            // I-beam elsewhere. Returning 1 stops default cursor handling.
            if (msg == WmSetCursor && LowWord(lParam) == NativeMethods.HtClient)
            {
                bool hit = IsPointerOverEditorAction();
                NativeMethods.SetCursor(NativeMethods.LoadCursor(
                    IntPtr.Zero,
                    new IntPtr(hit ? IdcArrow : IdcIBeam)));
                return new IntPtr(1);
            }

            // Mouse-leave tracking is renewed on each move so the hover state can be cleared when
            // the pointer exits.
            if (msg == WmMouseMove)
            {
                EnsureEditorMouseLeaveTracking();
                SetEditorActionHover(HitEditorAction(
                    LowWordSigned(lParam),
                    HighWordSigned(lParam)));
            }

            if (msg == WmMouseLeave)
            {
                EditorTrackingMouseLeave = false;
                SetEditorActionHover(false);
                return IntPtr.Zero;
            }

            // A click on the action closes the editor first and then opens the field menu for the
            // same row. The click is never passed to the native control.
            if (msg == WmLButtonDown &&
                HitEditorAction(LowWordSigned(lParam), HighWordSigned(lParam)))
            {
                var row = EditingRow >= 0 && EditingRow < Rows.Count ? Rows[EditingRow] : null;
                if (row != null)
                {
                    CloseEditor(true);
                    Owner.NativeShowFieldMenu(row, false);
                }

                return IntPtr.Zero;
            }

            // Native paste is replaced by the asynchronous clipboard read.
            if (msg == WmPaste)
            {
                RevealEditingRowForKeyboardInput();
                PasteIntoEditorAsync();
                return IntPtr.Zero;
            }

            // Edit Row already displays the complete value. Ctrl+A only enters
            // Large Value's virtual select-all state, so the next Ctrl+C must use
            // the complete buffer instead of the intentionally partial edit window.
            if (EditorLargeMode && EditorLargeSelectAll && msg == WmCopy)
            {
                CopyEntireLargeEditorValue();
                return IntPtr.Zero;
            }

            if (EditorLargeMode && EditorLargeSelectAll && msg == WmCut)
            {
                CutEntireLargeEditorValue();
                return IntPtr.Zero;
            }

            // A click in large mode ends virtual select-all and then continues to the native
            // control for normal caret placement.
            if (msg == WmLButtonDown && EditorLargeMode)
            {
                EditorLargeSelectAll = false;
            }

            // Wheel input goes to the host's own scrolling, so the native control never scrolls by
            // itself.
            if (msg == WmMouseWheel || msg == WmPointerWheel)
            {
                HandleMouseWheel(HighWordSigned(wParam));
                return IntPtr.Zero;
            }

            // The native control draws nothing. BeginPaint and EndPaint only validate the update
            // region so WM_PAINT is not sent again.
            if (msg == WmPaint)
            {
                var paint = new NativeMethods.PaintStruct
                {
                    Reserved = new byte[32]
                };
                NativeMethods.BeginPaint(hwnd, ref paint);
                NativeMethods.EndPaint(hwnd, ref paint);
                return IntPtr.Zero;
            }

            if (msg == WmSetFocus)
            {
                RestartEditorCaretBlink();
                Invalidate();
            }

            // Losing focus closes the editor only if focus has still not returned once the
            // dispatcher reaches Input priority. This lets brief focus changes pass without ending
            // the edit.
            if (msg == WmKillFocus && EditorVisible && !EditorClosing)
            {
                StopEditorCaretBlink(false);
                Invalidate();
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, (Action)(() =>
                {
                    if (EditorVisible && NativeMethods.GetFocus() != EditorHandle)
                    {
                        CloseEditor(true);
                    }
                }));
            }

            // In large mode, characters, Delete, cut and clear can change the slice, so the undo
            // state is captured just before the native control applies them.
            if (EditorLargeMode)
            {
                bool mutatingKey =
                    msg == WmChar ||
                    msg == 0x0100 &&
                    key == System.Windows.Input.Key.Delete;
                bool mutatingCommand = msg == WmCut || msg == WmClear;

                if (mutatingKey || mutatingCommand)
                {
                    capturedLargeUndo = CaptureLargeEditorStateBeforeNativeMutation();
                }
            }

            var result = CallPreviousEditorProc(hwnd, msg, wParam, lParam);

            // If the native call left the slice clean, nothing changed, and the entry captured for
            // it is discarded.
            if (capturedLargeUndo &&
                !EditorLargeWindowDirty)
            {
                EditorLargePendingUndoEntry = null;
            }

            if (msg == WmKeyDown || msg == WmChar)
            {
                QueueEditorVisualRefresh();
            }

            return result;
        }

        /// <summary>
        /// Rebases the large slice when a wheel scroll reaches either edge of the loaded text and
        /// more document lies beyond it. A negative delta scrolls down.
        /// </summary>
        private void MaybeRebaseLargeEditorAfterWheel(int delta)
        {
            if (EditorLargeBuffer == null)
            {
                return;
            }

            int firstVisibleLine = (int)NativeMethods.SendMessage(EditorHandle, EmGetFirstVisibleLine, IntPtr.Zero, IntPtr.Zero);
            int lineCount = Math.Max(1, (int)NativeMethods.SendMessage(EditorHandle, EmGetLineCount, IntPtr.Zero, IntPtr.Zero));
            NativeMethods.GetClientRect(EditorHandle, out var clientRect);
            // The page size in lines is the client height divided by the font height, with a
            // minimum of 1.
            int pageLines = Math.Max(1, (clientRect.Bottom - clientRect.Top) / Math.Max(1, FontHeightPixels));
            int configuredLines = System.Windows.Forms.SystemInformation.MouseWheelScrollLines;
            // A negative system setting means page-wise wheel scrolling, so one page is used per
            // notch.
            int linesPerNotch = configuredLines < 0 ? pageLines : Math.Max(1, configuredLines);
            int notches = Math.Max(1, Math.Abs(delta) / 120);
            // The distance to move, in characters, is estimated per line, per notch and per notch
            // count. A delta of -240 is 2 notches; with 3 lines per notch and 80 characters per
            // line, that gives 480 characters.
            int threshold = Math.Max(1, EstimatedCharactersPerLine * linesPerNotch * notches);

            if (EditorPrettyProjection)
            {
                // Scrolling down is at the bottom when the last page reaches the final line and
                // the source range ends before the buffer does. The slice then moves forward from
                // the anchor by the threshold, but never before the current source end.
                if (delta < 0 &&
                    firstVisibleLine + pageLines >= lineCount - 1 &&
                    EditorPrettySourceEnd < EditorLargeBuffer.Length)
                {
                    RebaseLargeEditorWindow(
                        Math.Min(EditorLargeBuffer.Length, Math.Max(EditorPrettySourceEnd, CaptureEditorViewportAnchor() + threshold)),
                        null,
                        null,
                        null,
                        null,
                        false,
                        false);
                }
                else if (delta > 0 && firstVisibleLine <= 0 && EditorPrettySourceStart > 0)
                {
                    RebaseLargeEditorWindow(
                        Math.Max(0, Math.Min(EditorPrettySourceStart, CaptureEditorViewportAnchor()) - threshold),
                        null,
                        null,
                        null,
                        null,
                        false,
                        false);
                }

                return;
            }

            // Without projection, the same edge tests use the raw slice bounds, measured from the
            // captured anchor.
            if (delta < 0 &&
                firstVisibleLine + pageLines >= lineCount - 1 &&
                EditorLargeWindowStart + EditorLargeWindowOriginalLength < EditorLargeBuffer.Length)
            {
                int anchor = CaptureEditorViewportAnchor();
                RebaseLargeEditorWindow(Math.Min(EditorLargeBuffer.Length, anchor + threshold), null, null, null, null, false, false);
            }
            else if (delta > 0 && firstVisibleLine <= 0 && EditorLargeWindowStart > 0)
            {
                int anchor = CaptureEditorViewportAnchor();
                RebaseLargeEditorWindow(Math.Max(0, anchor - threshold), null, null, null, null, false, false);
            }
        }

        private bool IsPointerOverEditorAction()
        {
            if (!NativeMethods.GetCursorPos(out var point) || !NativeMethods.ScreenToClient(EditorHandle, ref point))
            {
                return false;
            }

            return HitEditorAction(point.X, point.Y);
        }

        /// <summary>
        /// Read-only rows have no action, so the action area never hits for them.
        /// </summary>
        private bool HitEditorAction(int x, int y)
        {
            return EditorVisible &&
                   EditingRow >= 0 &&
                   EditingRow < Rows.Count &&
                   !Rows[EditingRow].ReadOnly &&
                   GetEditorActionBounds().Contains(x, y);
        }

        /// <summary>
        /// The action hit area is derived from the client rectangle grown by 2 DIP on every side. A
        /// 200 by 20 client area becomes (-2, -2, 204, 24) before GetActionBounds is applied.
        /// </summary>
        private System.Drawing.Rectangle GetEditorActionBounds()
        {
            if (EditorHandle == IntPtr.Zero ||
                !NativeMethods.GetClientRect(EditorHandle, out var clientRect))
            {
                return System.Drawing.Rectangle.Empty;
            }

            int overhang = ScaleDip(2);
            var editBounds = new System.Drawing.Rectangle(
                -overhang,
                -overhang,
                Math.Max(1, clientRect.Right - clientRect.Left + overhang * 2),
                Math.Max(1, clientRect.Bottom - clientRect.Top + overhang * 2));

            return GetActionBounds(editBounds, false);
        }

        private void EnsureEditorMouseLeaveTracking()
        {
            if (EditorTrackingMouseLeave || EditorHandle == IntPtr.Zero)
            {
                return;
            }

            var track = new NativeMethods.TrackMouseEventData
            {
                Size = (uint)Marshal.SizeOf<NativeMethods.TrackMouseEventData>(),
                Flags = NativeMethods.TmeLeave,
                Target = EditorHandle,
                HoverTime = 0
            };

            EditorTrackingMouseLeave = NativeMethods.TrackMouseEvent(ref track);
        }

        private void SetEditorActionHover(bool hovered)
        {
            if (EditorActionHovered == hovered)
            {
                return;
            }

            EditorActionHovered = hovered;

            if (EditorHandle != IntPtr.Zero)
            {
                NativeMethods.InvalidateRect(EditorHandle, IntPtr.Zero, false);
            }
        }

        /// <summary>
        /// Draws directly on the native window's device context: an optional hover fill behind the
        /// action, then the glyph.
        /// </summary>
        private void DrawEditorActionOverlay(IntPtr hwnd)
        {
            if (!EditorVisible ||
                EditingRow < 0 ||
                EditingRow >= Rows.Count ||
                Rows[EditingRow].ReadOnly)
            {
                return;
            }

            IntPtr deviceContext = NativeMethods.GetDC(hwnd);
            if (deviceContext == IntPtr.Zero)
            {
                return;
            }

            try
            {
                using (var graphics = System.Drawing.Graphics.FromHdc(deviceContext))
                {
                    graphics.PageUnit = System.Drawing.GraphicsUnit.Pixel;
                    var actionBounds = GetEditorActionBounds();

                    if (EditorActionHovered)
                    {
                        using (var path = CreateRoundedRectanglePath(actionBounds, ScaleDip(3), 0.5f))
                        {
                            var palette = Owner.ResolveNativePalette();
                            // The hover fill alpha is capped at 64, whatever the palette's own
                            // alpha is.
                            using (var hoverBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(
                                Math.Min(64, (int)palette.ActionHover.A),
                                palette.ActionHover.R,
                                palette.ActionHover.G,
                                palette.ActionHover.B)))
                            {
                                // Smoothing is switched to anti-alias only for the fill and
                                // restored afterwards, even if the fill throws.
                                var previousSmoothing = graphics.SmoothingMode;
                                try
                                {
                                    graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                                    graphics.FillPath(hoverBrush, path);
                                }
                                finally
                                {
                                    graphics.SmoothingMode = previousSmoothing;
                                }
                            }
                        }
                    }

                    DrawActionGlyph(graphics, GetEditorValueBounds(), Owner.ResolveNativePalette(), false);
                }
            }
            finally
            {
                NativeMethods.ReleaseDC(hwnd, deviceContext);
            }
        }

        /// <summary>
        /// This is the same grown rectangle that GetEditorActionBounds passes to GetActionBounds,
        /// so the drawn glyph lines up with the hit area.
        /// </summary>
        private System.Drawing.Rectangle GetEditorValueBounds()
        {
            if (EditorHandle == IntPtr.Zero ||
                !NativeMethods.GetClientRect(EditorHandle, out var clientRect))
            {
                return System.Drawing.Rectangle.Empty;
            }

            int overhang = ScaleDip(2);
            return new System.Drawing.Rectangle(
                -overhang,
                -overhang,
                Math.Max(1, clientRect.Right - clientRect.Left + overhang * 2),
                Math.Max(1, clientRect.Bottom - clientRect.Top + overhang * 2));
        }

        /// <summary>
        /// Falls back to DefWindowProc when there is no saved original procedure.
        /// </summary>
        private IntPtr CallPreviousEditorProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam)
        {
            return PreviousEditorProc != IntPtr.Zero
                ? NativeMethods.CallWindowProc(PreviousEditorProc, hwnd, msg, wParam, lParam)
                : NativeMethods.DefWindowProc(hwnd, msg, wParam, lParam);
        }

        /// <summary>
        /// Handles host-owned keys in priority order: navigation, large-mode navigation, clipboard
        /// shortcuts, select-all, then undo and redo. Returns true when the key must not reach the
        /// native control.
        /// </summary>
        private bool TryHandleEditorOwnedKeyDown(
            System.Windows.Input.Key key,
            System.Windows.Input.ModifierKeys modifiers)
        {
            if (HandleEditorNavigationKey(key, modifiers))
            {
                return true;
            }

            // Large-mode navigation is skipped during accelerator preflight, so a preflight pass
            // does not move the slice.
            if (EditorLargeMode &&
                !EditorAcceleratorPreflight &&
                TryHandleLargeEditorNavigation(key, modifiers))
            {
                return true;
            }

            // Only exact modifier combinations match below, so Ctrl+Shift+V is not treated as
            // Ctrl+V.
            var commandModifiers = modifiers & (
                System.Windows.Input.ModifierKeys.Alt |
                System.Windows.Input.ModifierKeys.Control |
                System.Windows.Input.ModifierKeys.Shift |
                System.Windows.Input.ModifierKeys.Windows);

            if (commandModifiers == System.Windows.Input.ModifierKeys.Control &&
                key == System.Windows.Input.Key.V)
            {
                PasteIntoEditorAsync();
                return true;
            }

            // While virtual select-all is active, Ctrl+C, Ctrl+Insert and Ctrl+X act on the whole
            // buffer instead of the native slice.
            if (EditorLargeMode &&
                commandModifiers == System.Windows.Input.ModifierKeys.Control)
            {
                if ((key == System.Windows.Input.Key.C || key == System.Windows.Input.Key.Insert) &&
                    EditorLargeSelectAll)
                {
                    CopyEntireLargeEditorValue();
                    return true;
                }

                if (key == System.Windows.Input.Key.X && EditorLargeSelectAll)
                {
                    CutEntireLargeEditorValue();
                    return true;
                }
            }

            // Native edit controls otherwise synthesize a WM_PASTE from Shift+Insert.
            if ((EditorLargeMode || EditorVisible) &&
                commandModifiers == System.Windows.Input.ModifierKeys.Shift &&
                key == System.Windows.Input.Key.Insert)
            {
                PasteIntoEditorAsync();
                return true;
            }

            // Shift+Delete in virtual select-all is treated as a cut of the whole buffer.
            if (EditorLargeMode &&
                commandModifiers == System.Windows.Input.ModifierKeys.Shift &&
                key == System.Windows.Input.Key.Delete &&
                EditorLargeSelectAll)
            {
                CutEntireLargeEditorValue();
                return true;
            }

            if (key == System.Windows.Input.Key.A &&
                commandModifiers == System.Windows.Input.ModifierKeys.Control)
            {
                if (EditorLargeMode)
                {
                    // Do not copy the unbounded document into the native edit window.
                    // The large-value editor keeps a virtual whole-document selection.
                    FlushLargeEditorWindow();
                    EditorLargeSelectAll = true;
                }

                // EmSetSel from 0 to -1 also selects all native text, so the control shows a full
                // selection.
                NativeMethods.SendMessage(EditorHandle, EmSetSel, IntPtr.Zero, new IntPtr(-1));
                return true;
            }

            return TryHandleEditorUndoOrRedo(key, modifiers);
        }

        /// <summary>
        /// Flushes pending slice edits, then builds the full text from a snapshot on the thread
        /// pool and saves it to the clipboard. If building the text faults, the clipboard is left
        /// unchanged.
        /// </summary>
        private void CopyEntireLargeEditorValue()
        {
            if (EditorLargeBuffer == null)
            {
                return;
            }

            FlushLargeEditorWindow();
            System.Threading.Tasks.Task.Run(EditorLargeBuffer.CreateSnapshot().Materialize)
                .ContinueWith(task =>
                {
                    if (task.IsFaulted)
                    {
                        return;
                    }

                    MelsaVel.Source.Service.SystemService.TrySaveToClipboard(task.Result);
                });
        }

        /// <summary>
        /// Reads the clipboard on a separate thread and applies the text back on the dispatcher.
        /// </summary>
        private void PasteIntoEditorAsync()
        {
            if (!EditorVisible)
            {
                return;
            }

            if (EditorLargeMode)
            {
                FlushLargeEditorWindow();
            }

            // The target range, buffer version, session and mode are captured now, so
            // ApplyEditorPaste can tell whether the editor changed while the clipboard was being
            // read. The version is -1 when there is no buffer.
            CaptureEditorPasteSelection(out int removeStart, out int removeLength);

            int expectedVersion = EditorLargeBuffer?.Version ?? -1;
            long session = EditorSessionId;
            bool wasLarge = EditorLargeMode;

            var thread = new System.Threading.Thread(() =>
            {
                var text = ClipboardHelper.GetText();
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, (Action)(() =>
                {
                    ApplyEditorPaste(text, session, wasLarge, expectedVersion, removeStart, removeLength);
                }));
            })
            {
                IsBackground = true,
                Name = "RowDetailV3ClipboardReader"
            };

            // OLE clipboard access requires a single-threaded apartment, so the reader thread is
            // set to STA before it starts.
            thread.SetApartmentState(System.Threading.ApartmentState.STA);
            thread.Start();
        }
    }
}
