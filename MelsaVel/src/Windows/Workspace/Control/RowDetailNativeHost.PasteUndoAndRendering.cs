/*
 * Handles pasting, undo/redo and caret navigation for a native EDIT control, plus the GDI drawing
 * helpers around it. The EDIT either holds a small value directly or shows a loaded window (plain
 * or pretty-projected) into a large text buffer. For a paste, the selection is captured first as
 * buffer offsets; when the clipboard text arrives, ApplyEditorPaste checks the session and buffer
 * version. It then either splices the text into the EDIT or replaces a range in the buffer, and it
 * promotes a small value to large mode once the result reaches the size threshold. In large mode,
 * each replacement, undo or redo goes through snapshot stacks and ends by rebasing the loaded
 * window so the caret stays visible. The rest of the file rebuilds DPI-scaled fonts and brushes,
 * paints the placeholder, sets the cursor and manages an off-screen bitmap for painting.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MelsaVel.Source.Service;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    internal sealed partial class RowDetailNativeHost : HwndHost
    {
        /// <summary>
        /// Reports the selection in buffer coordinates, not EDIT-local ones. Large select-all
        /// covers the whole buffer without querying the EDIT. Pretty projection maps both ends
        /// through MapPrettyLocalToSource, and a plain window adds its start offset. For example, a
        /// window start of 10000 with an EDIT selection of 50..20 gives removeStart 10020 and
        /// removeLength 30.
        /// </summary>
        private void CaptureEditorPasteSelection(out int removeStart, out int removeLength)
        {
            removeStart = 0;
            removeLength = 0;
            // Without an editor the range stays 0/0, which means an empty removal at offset 0.
            if (EditorHandle == IntPtr.Zero)
            {
                return;
            }

            if (EditorLargeMode && EditorLargeBuffer != null)
            {
                if (EditorLargeSelectAll)
                {
                    removeLength = EditorLargeBuffer.Length;
                    return;
                }

                NativeMethods.SendMessage(
                    EditorHandle,
                    EmGetSel,
                    out var selectionStart,
                    out var selectionEnd);
                // Normalising the order keeps the length non-negative whichever end the EDIT
                // reports first.
                var first = Math.Min(selectionStart, selectionEnd);
                var last = Math.Max(selectionStart, selectionEnd);
                if (EditorPrettyProjection)
                {
                    removeStart = MapPrettyLocalToSource(first);
                    // Clamped at zero so a mapped end that lands before the mapped start cannot
                    // produce a negative length.
                    removeLength = Math.Max(0, MapPrettyLocalToSource(last) - removeStart);
                    return;
                }

                // Window-local offsets become buffer offsets by adding the window's start position
                // in the buffer.
                removeStart = EditorLargeWindowStart + first;
                removeLength = last - first;
                return;
            }

            NativeMethods.SendMessage(
                EditorHandle,
                EmGetSel,
                out var smallSelectionStart,
                out var smallSelectionEnd);
            removeStart = Math.Min(smallSelectionStart, smallSelectionEnd);
            removeLength = Math.Abs(smallSelectionEnd - smallSelectionStart);
        }

        /// <summary>
        /// Finishes a paste whose clipboard text was read after the selection was captured. The
        /// session id, the mode at capture time (wasLarge) and the expected buffer version reject a
        /// paste that no longer matches the editor. Empty text, a hidden editor or a changed
        /// session drops the paste silently.
        /// </summary>
        private void ApplyEditorPaste(
            string clipboardText,
            long session,
            bool wasLarge,
            int expectedVersion,
            int removeStart,
            int removeLength)
        {
            if (string.IsNullOrEmpty(clipboardText)
                || !EditorVisible
                || EditorSessionId != session)
            {
                return;
            }

            if (wasLarge)
            {
                // The captured offsets refer to the large buffer, so they cannot be applied if the
                // editor has since left large mode or lost its buffer.
                if (!EditorLargeMode || EditorLargeBuffer is null)
                {
                    return;
                }

                // Pending edits in the native window are flushed into the buffer before the
                // version check and the range replacement.
                FlushLargeEditorWindow();
                if (EditorLargeBuffer.Version != expectedVersion)
                {
                    // A Clear/Undo/Redo happened while clipboard text was in flight.  Do not
                    // resurrect stale pasted text into the replacement snapshot.
                    return;
                }

                ApplyLargeEditorPaste(clipboardText, removeStart, removeLength);
                return;
            }

            var currentText = GetEditorText();
            // The text may have changed since capture, so the range is clamped to it. For example,
            // with length 10, removeStart 12 and removeLength 5, the range becomes start 10 and
            // length 0, so the paste appends.
            removeStart = Math.Max(0, Math.Min(currentText.Length, removeStart));
            removeLength = Math.Max(0, Math.Min(currentText.Length - removeStart, removeLength));
            // The resulting length is computed in long to avoid int overflow. When it reaches
            // 262144 characters, the value moves into large mode and the paste goes to the buffer
            // instead of the EDIT. For example, 200000 current, 0 removed and 70000 pasted gives
            // 270000, which triggers promotion.
            if (currentText.Length - (long)removeLength + clipboardText.Length
                >= 262144L)
            {
                PromoteSmallEditorToLarge(currentText);
                ApplyLargeEditorPaste(clipboardText, removeStart, removeLength);
                return;
            }

            // The capacity is precomputed as the kept characters plus the inserted ones, and the
            // text is assembled as prefix, clipboard text, suffix.
            var builder = new StringBuilder(
                    Math.Max(0, currentText.Length - removeLength) + clipboardText.Length)
                .Append(currentText, 0, removeStart)
                .Append(clipboardText)
                .Append(currentText, removeStart + removeLength,
                    currentText.Length - removeStart - removeLength);
            // The flag is raised only around the programmatic text set and caret move, and the
            // finally block lowers it even if a native call throws.
            EditorInitializing = true;
            try
            {
                NativeMethods.SetWindowText(EditorHandle, builder.ToString());
                // The caret collapses at the end of the inserted text, capped at the new length.
                // For example, removeStart 4 with 3 pasted characters puts the caret at 7.
                var insertEnd = Math.Min(builder.Length, SaturatingAdd(removeStart, clipboardText.Length));
                NativeMethods.SendMessage(
                    EditorHandle,
                    EmSetSel,
                    new IntPtr(insertEnd),
                    new IntPtr(insertEnd));
            }
            finally
            {
                EditorInitializing = false;
            }

            // History is recorded only after the new text is in place and the initializing flag is
            // cleared.
            RecordEditorHistory();
            QueueEditorVisualRefresh();
        }

        /// <summary>
        /// Moves the current text into a new large buffer and resets all large-mode state to match
        /// it. That state covers the dirty flag against the original text, the clean baseline
        /// version, select-all and the pretty projection choice for the row. Both history systems
        /// are emptied, and the loaded window is set to the whole text starting at offset 0.
        /// </summary>
        private void PromoteSmallEditorToLarge(string currentText)
        {
            EditorLargeMode = true;
            EditorLargeBuffer = new RowDetailV3LargeTextBuffer(currentText);
            EditorLargeDirty = !string.Equals(
                currentText,
                EditorOriginalText,
                StringComparison.Ordinal);
            // The baseline version is the buffer's clean state; undo and redo compare against it
            // to recompute the dirty flag. A promoted value that already differs from the original
            // has no clean version in this buffer, so no version can match it.
            EditorLargeBaselineVersion = EditorLargeDirty ? int.MinValue : EditorLargeBuffer.Version;
            EditorLargeWindowDirty = false;
            EditorLargeSelectAll = false;
            // Pretty projection is chosen only when EditingRow indexes an existing row and that
            // row qualifies.
            EditorPrettyProjection = EditingRow >= 0
                && EditingRow < Rows.Count
                && ShouldUsePrettyProjection(Rows[EditingRow]);
            // The large and small histories are both cleared, so undo cannot step back across a
            // promotion into the old small-mode states.
            EditorLargeUndoHistory.Clear();
            EditorLargeRedoHistory.Clear();
            EditorLargePendingUndoEntry = null;
            ClearEditorHistory();
            // The window starts at offset 0, its original length is the full text, and that text
            // is kept as its baseline.
            EditorLargeWindowStart = 0;
            EditorLargeWindowOriginalLength = currentText.Length;
            EditorLargeWindowBaseline = currentText;
        }

        /// <summary>
        /// Replaces a range of the large buffer with pasted text, then picks a window start that
        /// keeps both the viewport and the new caret inside the loaded window. The range is clamped
        /// to the buffer first, so a stale capture cannot address past its end.
        /// </summary>
        private void ApplyLargeEditorPaste(string clipboardText, int removeStart, int removeLength)
        {
            if (EditorLargeBuffer is null)
            {
                return;
            }

            removeStart = Math.Max(0, Math.Min(EditorLargeBuffer.Length, removeStart));
            removeLength = Math.Max(
                0,
                Math.Min(EditorLargeBuffer.Length - removeStart, removeLength));
            // The anchor is taken in pre-replacement offsets and then mapped through
            // MapDocumentOffsetAfterReplace, so the view stays on the same text.
            var sourceViewportAnchor = CaptureEditorViewportAnchor();

            ReplaceLargeBufferRange(removeStart, removeLength, clipboardText);
            var insertEnd = Math.Min(
                EditorLargeBuffer.Length,
                SaturatingAdd(removeStart, clipboardText.Length));
            var targetStart = MapDocumentOffsetAfterReplace(
                sourceViewportAnchor,
                removeStart,
                removeLength,
                clipboardText.Length,
                EditorLargeBuffer.Length);
            // Estimates how many characters the window shows: characters per line times one less
            // than the maximum lines, at least 1.
            var windowCharacters = Math.Max(
                1,
                EstimatedCharactersPerLine * Math.Max(1, MaximumDisplayLines - 1));
            // For example, with the mapped anchor at 5000 and 4000 window characters: insertEnd
            // 3000 moves the start to 3000, insertEnd 12000 exceeds 9000 so the start becomes
            // 8000, and insertEnd 7000 leaves it at 5000.
            if (insertEnd < targetStart)
            {
                // Paste before the viewport: anchor the new content's end.
                targetStart = insertEnd;
            }
            else if (insertEnd > (long)targetStart + windowCharacters)
            {
                // Paste inside/past the viewport: keep the native caret in the loaded window.
                targetStart = Math.Max(0, insertEnd - windowCharacters);
            }

            RebaseLargeEditorWindow(
                insertEnd,
                targetStart,
                viewportCharacter: targetStart,
                selectAll: false);
        }

        /// <summary>
        /// Maps an offset taken before a replacement to the matching offset after it. Offsets at or
        /// before the start do not move, offsets at or after the old end shift by the inserted
        /// length minus the removed length, and offsets inside the removed text collapse to the end
        /// of the insertion. For example, replacing 20 characters at 100 with 5: 90 stays 90, 150
        /// becomes 135 and 110 becomes 105.
        /// </summary>
        private static int MapDocumentOffsetAfterReplace(
            int documentOffset,
            int replaceStart,
            int removeLength,
            int insertLength,
            int documentLengthAfterReplace)
        {
            var safeRemoveLength = Math.Max(0, removeLength);
            var safeInsertLength = Math.Max(0, insertLength);
            var oldEnd = (long)replaceStart + safeRemoveLength;
            long mapped;
            if (documentOffset <= replaceStart)
            {
                mapped = documentOffset;
            }
            else if (documentOffset >= oldEnd)
            {
                mapped = (long)documentOffset - safeRemoveLength + safeInsertLength;
            }
            else
            {
                mapped = (long)replaceStart + safeInsertLength;
            }

            // Computed in long and clamped into 0..documentLengthAfterReplace, so negative lengths
            // or overflow cannot produce an out-of-range offset.
            return (int)Math.Max(
                0,
                Math.Min((long)documentLengthAfterReplace, mapped));
        }

        /// <summary>
        /// Inverse of MapDocumentOffsetAfterReplace: maps an offset in the replaced text back to
        /// the text before the replacement. For example, after 20 characters at 100 were replaced
        /// by 5, offset 135 maps back to 150, 90 stays 90, and 102, inside the insertion, maps to
        /// 100.
        /// </summary>
        private static int MapDocumentOffsetBeforeReplace(
            int documentOffsetAfterReplace,
            int replaceStart,
            int removeLength,
            int insertLength,
            int documentLengthBeforeReplace)
        {
            var safeRemoveLength = Math.Max(0, removeLength);
            var safeInsertLength = Math.Max(0, insertLength);
            var replacementEnd = (long)replaceStart + safeInsertLength;
            long mapped;
            if (documentOffsetAfterReplace <= replaceStart)
            {
                mapped = documentOffsetAfterReplace;
            }
            else if (documentOffsetAfterReplace >= replacementEnd)
            {
                mapped = (long)documentOffsetAfterReplace - safeInsertLength + safeRemoveLength;
            }
            else
            {
                // The original insertion was deleted by an undo/paste replacement.  The
                // replacement start is the deterministic source boundary.
                mapped = replaceStart;
            }

            return (int)Math.Max(
                0,
                Math.Min((long)documentLengthBeforeReplace, mapped));
        }

        /// <summary>
        /// The only path here that changes the buffer by range. It snapshots the state, replaces
        /// the range, pushes the snapshot as an undo point and drops the redo branch. The dirty
        /// flag is set unconditionally, even when the new text equals the old.
        /// </summary>
        private void ReplaceLargeBufferRange(int offset, int removeLength, string insertedText)
        {
            if (EditorLargeBuffer is null)
            {
                return;
            }

            var baseline = CaptureLargeEditorHistoryEntry(EditorLargeBuffer.CreateSnapshot());
            EditorLargeBuffer.Replace(offset, removeLength, insertedText);
            // Record the content snapshot taken *before* this replacement as the previous
            // undo point (standard undo semantics).
            PushLargeEditorHistoryEntry(EditorLargeUndoHistory, baseline);
            // A new edit makes the redo states unreachable, so they are discarded.
            EditorLargeRedoHistory.Clear();
            EditorLargeDirty = true;
            EditorLargeSelectAll = false;
        }

        /// <summary>
        /// Ctrl+Home and Ctrl+End are handled entirely here by rebasing to the start or end of the
        /// buffer. Shift is masked out of the check, so Ctrl+Shift+Home also matches. Any other
        /// Alt, Ctrl or Win combination is left alone. Unmodified keys may rebase the window first
        /// but still return false, so the EDIT moves the caret itself.
        /// </summary>
        private bool TryHandleLargeEditorNavigation(Key key, ModifierKeys modifiers)
        {
            if (EditorLargeBuffer is null)
            {
                return false;
            }

            var modifierMask = modifiers & (ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Windows);
            if (modifierMask == ModifierKeys.Control && key == Key.Home)
            {
                RebaseLargeEditorWindow(0);
                return true;
            }

            if (modifierMask == ModifierKeys.Control && key == Key.End)
            {
                RebaseLargeEditorWindow(EditorLargeBuffer.Length);
                return true;
            }

            if (modifierMask != ModifierKeys.None)
            {
                return false;
            }

            TryRebaseLargeEditorWindowForCaretNavigation(key);

            // Keyboard movement inside the current replacement window remains owned by the
            // native EDIT control.  The buffer receives the text back on the next flush.
            return false;
        }

        /// <summary>
        /// Checks whether a navigation key is about to move past the edge of the loaded text and,
        /// if more of the buffer lies beyond, loads a new window around the caret. It reads the
        /// EDIT's selection, length, first visible line, line count and caret line, and derives the
        /// visible line count from client height divided by font height.
        /// </summary>
        private void TryRebaseLargeEditorWindowForCaretNavigation(Key key)
        {
            if (EditorHandle == IntPtr.Zero || EditorLargeBuffer is null)
            {
                return;
            }

            var navigatesStart = key is Key.Left or Key.Up or Key.Prior;
            var navigatesEnd = key is Key.Right or Key.Down or Key.Next;
            if (!navigatesStart && !navigatesEnd)
            {
                return;
            }

            NativeMethods.SendMessage(EditorHandle, EmGetSel, out var selectionStart, out var selectionEnd);
            var textLength = NativeMethods.GetWindowTextLength(EditorHandle);
            var firstLine = NativeMethods.SendMessage(
                EditorHandle,
                EmGetFirstVisibleLine,
                IntPtr.Zero,
                IntPtr.Zero).ToInt32();
            var lineCount = Math.Max(1, NativeMethods.SendMessage(
                EditorHandle,
                EmGetLineCount,
                IntPtr.Zero,
                IntPtr.Zero).ToInt32());
            NativeMethods.GetClientRect(EditorHandle, out var editorRect);
            var visibleLines = Math.Max(1, (editorRect.Bottom - editorRect.Top) / Math.Max(1, FontHeightPixels));
            // Backward keys track the selection start and forward keys the selection end, because
            // those are the ends that reach the edge first.
            var caret = navigatesStart ? selectionStart : selectionEnd;
            var caretLine = NativeMethods.SendMessage(
                EditorHandle,
                EmLineFromChar,
                new IntPtr(Math.Max(0, caret)),
                IntPtr.Zero).ToInt32();
            var startBoundary = firstLine <= 0
                && (key == Key.Prior || caretLine <= 0 || selectionStart <= 0);
            var endBoundary = firstLine + visibleLines >= lineCount - 1
                && (key == Key.Next || caretLine >= lineCount - 1 || selectionEnd >= Math.Max(0, textLength - 1));
            if (EditorPrettyProjection)
            {
                // Moving back only helps if the pretty window does not already begin at source
                // offset 0.
                if (navigatesStart && startBoundary && EditorPrettySourceStart > 0)
                {
                    var caretSource = MapPrettyLocalToSource(selectionStart);
                    // PageUp asks for at least a screenful of pretty lines above the caret, while
                    // other keys ask for one.
                    var minimumLinesBefore = key == Key.Prior
                        ? Math.Max(1, visibleLines)
                        : 1;
                    var start = FindPrettyEditorStartBeforeCaret(caretSource, minimumLinesBefore);
                    RebaseLargeEditorWindow(
                        caretSource,
                        preferredStart: start,
                        viewportCharacter: caretSource,
                        selectionStart: caretSource,
                        selectionEnd: caretSource);
                    return;
                }

                // Forward movement restarts the pretty window at the caret, provided the window
                // does not already reach the buffer end.
                if (navigatesEnd && endBoundary && EditorPrettySourceEnd < EditorLargeBuffer.Length)
                {
                    var caretSource = MapPrettyLocalToSource(selectionEnd);
                    RebaseLargeEditorWindow(
                        caretSource,
                        preferredStart: caretSource,
                        viewportCharacter: caretSource,
                        selectionStart: caretSource,
                        selectionEnd: caretSource);
                }

                return;
            }

            // A plain window steps back by a key-dependent character count while the caret keeps
            // its document position.
            if (navigatesStart && startBoundary && EditorLargeWindowStart > 0)
            {
                var caretDocument = EditorLargeWindowStart + selectionStart;
                var backwardStep = LargeEditorNavigationSourceStep(key);
                var start = Math.Max(0, EditorLargeWindowStart - backwardStep);
                RebaseLargeEditorWindow(
                    caretDocument,
                    preferredStart: start,
                    viewportCharacter: caretDocument,
                    selectionStart: caretDocument,
                    selectionEnd: caretDocument);
                return;
            }

            // Forward rebasing is needed only while the loaded slice ends before the buffer does.
            // The new window starts 32768 characters before the caret, or at 0.
            if (navigatesEnd
                && endBoundary
                && EditorLargeWindowStart + EditorLargeWindowOriginalLength < EditorLargeBuffer.Length)
            {
                var caretDocument = EditorLargeWindowStart + selectionEnd;
                RebaseLargeEditorWindow(
                    caretDocument,
                    preferredStart: Math.Max(0, caretDocument - 32768),
                    viewportCharacter: caretDocument,
                    selectionStart: caretDocument,
                    selectionEnd: caretDocument);
            }
        }

        /// <summary>
        /// The step is a full MaximumDisplayLines for PageUp or PageDown and half of it for other
        /// keys, times the estimated characters per line, and never less than 256. For example,
        /// with 80 characters per line and 40 lines, Up gives 1600 and PageUp 3200.
        /// </summary>
        private int LargeEditorNavigationSourceStep(Key key)
        {
            var linesBehindViewport = key is Key.Prior or Key.Next
                ? Math.Max(1, MaximumDisplayLines)
                : Math.Max(1, MaximumDisplayLines / 2);
            return Math.Max(
                256,
                EstimatedCharactersPerLine * linesBehindViewport);
        }

        /// <summary>
        /// Finds a source offset from which a pretty window contains the caret with at least
        /// minimumLinesBefore output lines above it, using at most six trial builds. If the caret
        /// is inside the window but has too few lines above it, the start moves back another step.
        /// If the caret falls outside the window, the start moves halfway toward prettyStart and
        /// the step halves. When no trial qualifies, the result is one character before
        /// prettyStart.
        /// </summary>
        private int FindPrettyEditorStartBeforeCaret(int caret, int minimumLinesBefore)
        {
            if (EditorLargeBuffer is null)
            {
                return 0;
            }

            var total = EditorLargeBuffer.Length;
            caret = Math.Max(0, Math.Min(total, caret));
            // The search never starts after the current pretty window, and a window already at
            // offset 0 cannot move back.
            var prettyStart = Math.Max(0, Math.Min(caret, EditorPrettySourceStart));
            if (prettyStart == 0)
            {
                return 0;
            }

            minimumLinesBefore = Math.Max(1, minimumLinesBefore);
            // The first step covers the requested lines at the estimated line width, but never
            // less than 64 characters.
            var backwardStep = Math.Max(
                64,
                EstimatedCharactersPerLine * minimumLinesBefore);
            var candidateStart = Math.Max(0, prettyStart - backwardStep);

            for (var attempt = 0; attempt < 6; ++attempt)
            {
                var candidate = RowDetailV3ViewportPretty.Create(
                    (offset, count) => EditorLargeBuffer.GetText(offset, count),
                    total,
                    candidateStart,
                    EditorPrettyMaximumLines,
                    GetPrettyEditorWindowCharacters());
                var caretPretty = RowDetailV3ViewportPretty.MapSourceToPretty(
                    candidate.SourceMap,
                    caret);
                // The caret counts only if the window reaches it and it maps strictly inside the
                // pretty text, not onto its first character.
                var caretParticipates = candidate.WindowSourceEnd >= caret
                    && caretPretty > 0
                    && caretPretty < Math.Max(1, candidate.Text.Length);
                if (caretParticipates)
                {
                    var linesBefore = CountPrettyOutputLinesInPrefix(candidate.Text, caretPretty);
                    // Offset 0 is accepted even with too few lines above the caret, because
                    // nothing earlier exists.
                    if (linesBefore >= minimumLinesBefore || candidateStart == 0)
                    {
                        return candidateStart;
                    }

                    candidateStart = Math.Max(0, candidateStart - backwardStep);
                    continue;
                }

                // For example, prettyStart 1000 with candidateStart 600 gives midpoint 800. With
                // candidateStart 999 the midpoint reaches 1000, so the search stops at 999.
                var midpoint = candidateStart
                    + Math.Max(1, (prettyStart - candidateStart) / 2);
                if (midpoint >= prettyStart)
                {
                    return Math.Max(0, prettyStart - 1);
                }

                candidateStart = midpoint;
                backwardStep = Math.Max(
                    32,
                    backwardStep / 2);
            }

            return Math.Max(0, prettyStart - 1);
        }

        /// <summary>
        /// Counts newline characters among the first length characters, capped at the text length.
        /// Null, empty or non-positive input gives 0. For example, "a\nb\nc" with length 3 gives 1.
        /// </summary>
        private static int CountPrettyOutputLinesInPrefix(string text, int length)
        {
            if (string.IsNullOrEmpty(text) || length <= 0)
            {
                return 0;
            }

            var count = 0;
            var limit = Math.Min(text.Length, length);
            for (var index = 0; index < limit; ++index)
            {
                if (text[index] == '\n')
                {
                    ++count;
                }
            }

            return count;
        }

        private bool IsHandledEditorControlCharacter(int character)
        {
            // Character messages arrive even for Ctrl+A/V/Z/Y (and Ctrl+C/X while a large
            // value is fully selected).  Keep the native EDIT from receiving those control
            // characters and duplicating KEYDOWN shortcuts.
            return character == 0x01 // Ctrl+A
                || character == 0x16 // Ctrl+V
                || character == 0x1A // Ctrl+Z
                || character == 0x19 // Ctrl+Y
                || (EditorLargeMode && EditorLargeSelectAll && (character == 0x03 || character == 0x18));
        }

        /// <summary>
        /// Copies the whole large value, then empties the buffer through the native window. Order
        /// matters: state is captured before the native text is cleared, and the window is marked
        /// dirty before FlushLargeEditorWindow runs and before rebasing to offset 0.
        /// </summary>
        private void CutEntireLargeEditorValue()
        {
            CopyEntireLargeEditorValue();
            CaptureLargeEditorStateBeforeNativeMutation();
            EditorInitializing = true;
            try
            {
                NativeMethods.SetWindowText(EditorHandle, string.Empty);
            }
            finally
            {
                EditorInitializing = false;
            }

            EditorLargeWindowDirty = true;
            FlushLargeEditorWindow();
            RebaseLargeEditorWindow(0);
        }

        /// <summary>
        /// Exactly Control must be held among Alt, Control and Win, while Shift chooses the action.
        /// Ctrl+Z undoes, and Ctrl+Y or Ctrl+Shift+Z redoes. Ctrl+Shift+Y is neither and returns
        /// false. The handler matching the current mode runs, and the key is reported handled.
        /// </summary>
        private bool TryHandleEditorUndoOrRedo(Key key, ModifierKeys modifiers)
        {
            if ((modifiers & (ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Windows))
                != ModifierKeys.Control)
            {
                return false;
            }

            var shift = (modifiers & ModifierKeys.Shift) != 0;
            var undo = key == Key.Z && !shift;
            var redo = (key == Key.Y && !shift) || (key == Key.Z && shift);
            if (!undo && !redo)
            {
                return false;
            }

            if (EditorLargeMode)
            {
                if (redo)
                {
                    RedoLargeEditorText();
                }
                else
                {
                    UndoLargeEditorText();
                }

                return true;
            }

            if (redo)
            {
                RedoEditorText();
            }
            else
            {
                UndoEditorText();
            }

            return true;
        }

        /// <summary>
        /// Flushes first so typing in the native window becomes part of the current state; the
        /// flush happens even when the undo stack is empty. The current snapshot goes onto the redo
        /// stack before the top undo entry is restored. The dirty flag is then recomputed against
        /// the baseline version, and the selection and view are restored last.
        /// </summary>
        private void UndoLargeEditorText()
        {
            if (EditorLargeBuffer is null)
            {
                return;
            }

            FlushLargeEditorWindow();
            if (EditorLargeUndoHistory.Count == 0)
            {
                return;
            }

            var current = CaptureLargeEditorHistoryEntry(EditorLargeBuffer.CreateSnapshot());
            var index = EditorLargeUndoHistory.Count - 1;
            var target = EditorLargeUndoHistory[index];
            EditorLargeUndoHistory.RemoveAt(index);
            PushLargeEditorHistoryEntry(EditorLargeRedoHistory, current);
            EditorLargeBuffer.Restore(target.Snapshot);
            // A baseline of int.MinValue never matches, so a value promoted while already modified
            // stays dirty through any number of undos.
            EditorLargeDirty = EditorLargeBuffer.Version != EditorLargeBaselineVersion;
            RestoreLargeEditorHistoryEntry(target);
        }

        /// <summary>
        /// Mirror of UndoLargeEditorText: the current state goes onto the undo stack and the top
        /// redo entry is restored.
        /// </summary>
        private void RedoLargeEditorText()
        {
            if (EditorLargeBuffer is null)
            {
                return;
            }

            FlushLargeEditorWindow();
            if (EditorLargeRedoHistory.Count == 0)
            {
                return;
            }

            var current = CaptureLargeEditorHistoryEntry(EditorLargeBuffer.CreateSnapshot());
            var index = EditorLargeRedoHistory.Count - 1;
            var target = EditorLargeRedoHistory[index];
            EditorLargeRedoHistory.RemoveAt(index);
            PushLargeEditorHistoryEntry(EditorLargeUndoHistory, current);
            EditorLargeBuffer.Restore(target.Snapshot);
            EditorLargeDirty = EditorLargeBuffer.Version != EditorLargeBaselineVersion;
            RestoreLargeEditorHistoryEntry(target);
        }

        /// <summary>
        /// Stored positions are clamped to the restored buffer's length, and the selection end is
        /// kept at or after its start. Select-all entries centre on the saved viewport character,
        /// others on the selection end.
        /// </summary>
        private void RestoreLargeEditorHistoryEntry(LargeEditorHistoryEntry entry)
        {
            if (EditorLargeBuffer is null)
            {
                return;
            }

            var total = EditorLargeBuffer.Length;
            var selectionStart = Math.Max(0, Math.Min(total, entry.SelectionStart));
            var selectionEnd = Math.Max(selectionStart, Math.Min(total, entry.SelectionEnd));
            var viewport = Math.Max(0, Math.Min(total, entry.ViewportCharacter));
            var windowStart = Math.Max(0, Math.Min(total, entry.WindowStart));
            var centerCharacter = entry.SelectAll ? viewport : selectionEnd;
            RebaseLargeEditorWindow(
                centerCharacter,
                preferredStart: windowStart,
                viewportCharacter: viewport,
                selectionStart: selectionStart,
                selectionEnd: selectionEnd,
                selectAll: entry.SelectAll);
        }

        /// <summary>
        /// Paints the row's placeholder straight onto the EDIT's device context. This happens only
        /// when the editor is visible, the row index is valid, the EDIT is empty, the placeholder
        /// is non-empty and a native font exists. Text is drawn transparently inside the EDIT's
        /// formatting rectangle, using the palette's placeholder colour.
        /// </summary>
        private void DrawEditorPlaceholder(IntPtr hwnd)
        {
            if (!EditorVisible
                || EditingRow < 0
                || EditingRow >= Rows.Count
                || NativeMethods.GetWindowTextLength(hwnd) != 0
                || string.IsNullOrEmpty(Rows[EditingRow].PlaceHolder)
                || NativeFont == IntPtr.Zero)
            {
                return;
            }

            var deviceContext = NativeMethods.GetDC(hwnd);
            if (deviceContext == IntPtr.Zero)
            {
                return;
            }

            // The previous font is reselected and the DC released in finally, so a failed draw
            // does not leak the DC or leave our font selected.
            var previousFont = NativeMethods.SelectObject(deviceContext, NativeFont);
            try
            {
                var rectangle = new NativeMethods.Rect();
                NativeMethods.SendMessage(hwnd, EmGetRect, IntPtr.Zero, ref rectangle);
                NativeMethods.SetBkMode(deviceContext, NativeMethods.TransparentBackground);
                NativeMethods.SetTextColor(
                    deviceContext,
                    ColorRef(Owner.ResolveNativePalette().PlaceholderText));
                const int DrawTextWordBreak = 0x0010;
                const int DrawTextEditControl = 0x2000;
                const int DrawTextFlags = DrawTextWordBreak
                    | NativeMethods.DrawTextNoPrefix
                    | DrawTextEditControl;
                var placeholder = Rows[EditingRow].PlaceHolder;
                const int SingleLineBelow = NativeMethods.DrawTextTop
                    | NativeMethods.DrawTextLeft
                    | NativeMethods.DrawTextSingleLine
                    | NativeMethods.DrawTextNoPrefix
                    | NativeMethods.DrawTextEndEllipsis;
                var textTruncated = EditingRow < RowTextTruncated.Length && RowTextTruncated[EditingRow];
                // A placeholder that fits on one line is drawn top-left as a single line with an
                // end ellipsis. Longer text word-wraps like an edit control and gets an ellipsis
                // only when the row is flagged as truncated.
                var singleLine = IsSingleVisualLine(placeholder, Math.Max(1, rectangle.Right - rectangle.Left));
                var flags = singleLine
                    ? SingleLineBelow
                    : DrawTextFlags | (textTruncated ? NativeMethods.DrawTextEndEllipsis : 0);
                NativeMethods.DrawText(
                    deviceContext,
                    placeholder,
                    placeholder.Length,
                    ref rectangle,
                    flags);
            }
            finally
            {
                NativeMethods.SelectObject(deviceContext, previousFont);
                NativeMethods.ReleaseDC(hwnd, deviceContext);
            }
        }

        /// <summary>
        /// Builds a closed rounded-rectangle path inside bounds, inset on every side by inset
        /// (negative values count as 0). The diameter is twice the radius, clamped to the smaller
        /// half-side and at least 2. For example, 40x20 bounds with a 0.5 inset and radius 12 give
        /// a 39x19 rectangle and a diameter of 19. The caller owns the returned GraphicsPath.
        /// </summary>
        private static System.Drawing.Drawing2D.GraphicsPath CreateRoundedRectanglePath(
            System.Drawing.Rectangle bounds,
            int radius,
            float inset = 0.5f)
        {
            var path = new System.Drawing.Drawing2D.GraphicsPath();
            var offset = Math.Max(0f, inset);
            var rectangle = new System.Drawing.RectangleF(
                bounds.Left + offset,
                bounds.Top + offset,
                Math.Max(0f, bounds.Width - offset * 2f),
                Math.Max(0f, bounds.Height - offset * 2f));
            var diameter = Math.Max(
                    1f,
                    Math.Min((float)radius, Math.Min(rectangle.Width, rectangle.Height) / 2f))
                * 2f;
            // A rectangle one pixel or less in width or height cannot hold arcs, so it is added as
            // a plain rectangle.
            if (rectangle.Width <= 1f || rectangle.Height <= 1f)
            {
                path.AddRectangle(rectangle);
                return path;
            }

            path.AddArc(rectangle.Left, rectangle.Top, diameter, diameter, 180f, 90f);
            path.AddArc(rectangle.Right - diameter, rectangle.Top, diameter, diameter, 270f, 90f);
            path.AddArc(rectangle.Right - diameter, rectangle.Bottom - diameter, diameter, diameter, 0f, 90f);
            path.AddArc(rectangle.Left, rectangle.Bottom - diameter, diameter, diameter, 90f, 90f);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Rebuilds every font from the current DPI and data-font settings and pushes the result to
        /// both native editors. DPI is never below 96 and falls back to 96 without a window handle.
        /// Old managed fonts and GDI handles are released before replacement. Sizes become pixels,
        /// so size 12 at 144 DPI gives 18 pixels, and the label font is one unit smaller but at
        /// least 1.
        /// </summary>
        private void RefreshDpiAndFont()
        {
            Dpi = NativeHandle == IntPtr.Zero
                ? 96
                : Math.Max(96, NativeMethods.GetWindowDpi(NativeHandle));
            Font?.Dispose();
            LabelFont?.Dispose();
            if (NativeFont != IntPtr.Zero)
            {
                NativeMethods.DeleteObject(NativeFont);
                NativeFont = IntPtr.Zero;
            }

            if (NativeLabelFont != IntPtr.Zero)
            {
                NativeMethods.DeleteObject(NativeLabelFont);
                NativeLabelFont = IntPtr.Zero;
            }

            var family = AppDelegate.AppSetting.GetDataFontFamily();
            var size = Math.Max(6f, AppDelegate.AppSetting.GetDataFontSize());
            var labelSize = Math.Max(1f, size - 1f);
            var systemStyle = SystemService.GetFontStyle(AppDelegate.AppSetting.GetDataFontStyle());
            var systemWeight = SystemService.GetFontWeight(AppDelegate.AppSetting.GetDataFontWeight());
            var style = System.Drawing.FontStyle.Regular;
            // The settings' style and weight reduce to GDI+ flags: italic or oblique becomes
            // Italic, and SemiBold or heavier becomes Bold.
            if (systemStyle == System.Windows.FontStyles.Italic
                || systemStyle == System.Windows.FontStyles.Oblique)
            {
                style |= System.Drawing.FontStyle.Italic;
            }

            if (systemWeight >= System.Windows.FontWeights.SemiBold)
            {
                style |= System.Drawing.FontStyle.Bold;
            }

            try
            {
                Font = new System.Drawing.Font(
                    family,
                    size * Dpi / 96f,
                    style,
                    System.Drawing.GraphicsUnit.Pixel);
                LabelFont = new System.Drawing.Font(
                    family,
                    labelSize * Dpi / 96f,
                    style,
                    System.Drawing.GraphicsUnit.Pixel);
            }
            catch
            {
                Font = new System.Drawing.Font(
                    System.Windows.Forms.Control.DefaultFont.FontFamily,
                    size * Dpi / 96f,
                    style,
                    System.Drawing.GraphicsUnit.Pixel);
                LabelFont = new System.Drawing.Font(
                    System.Windows.Forms.Control.DefaultFont.FontFamily,
                    labelSize * Dpi / 96f,
                    style,
                    System.Drawing.GraphicsUnit.Pixel);
            }

            NativeFont = Font.ToHfont();
            NativeLabelFont = LabelFont.ToHfont();
            NativeTextHeightPixels = MeasureNativeTextHeight();
            if (EditorHandle != IntPtr.Zero)
            {
                // WM_SETFONT with a non-zero lParam also asks the EDIT to redraw with the new
                // font.
                NativeMethods.SendMessage(EditorHandle, WmSetFont, NativeFont, new IntPtr(1));
                RefreshEditorBrush();
            }

            if (LayoutEditorHandle != IntPtr.Zero)
            {
                // Any layout text is cleared and the cached width and height reset to -1, so the
                // next layout does not reuse measurements taken with the old font.
                if (LayoutEditorAssignedCharacters > 0)
                {
                    NativeMethods.SetWindowText(LayoutEditorHandle, string.Empty);
                    LayoutEditorAssignedCharacters = 0;
                }

                NativeMethods.SendMessage(LayoutEditorHandle, WmSetFont, NativeFont, new IntPtr(1));
                LayoutEditorWidth = -1;
                LayoutEditorHeight = -1;
            }

            LayoutDirty = true;
        }

        /// <summary>
        /// Measures one line of text by running DT_CALCRECT on "Ag" in a memory DC with the native
        /// font selected. Without a native font it falls back to 14 scaled DIPs. If no DC can be
        /// created it uses the managed font's height at the current DPI, or 14 DIPs if there is no
        /// managed font. The result is at least 1.
        /// </summary>
        private int MeasureNativeTextHeight()
        {
            if (NativeFont == IntPtr.Zero)
            {
                return Math.Max(1, ScaleDip(14));
            }

            var screenDc = NativeMethods.CreateCompatibleDC(IntPtr.Zero);
            if (screenDc == IntPtr.Zero)
            {
                return Math.Max(1, (int)Math.Ceiling(Font?.GetHeight(Dpi) ?? ScaleDip(14)));
            }

            var previousFont = NativeMethods.SelectObject(screenDc, NativeFont);
            try
            {
                const string Probe = "Ag";
                var rectangle = new NativeMethods.Rect
                {
                    Left = 0,
                    Top = 0,
                    Right = Math.Max(1, ScaleDip(100)),
                    Bottom = Math.Max(1, ScaleDip(100)),
                };
                const int Flags = NativeMethods.DrawTextCalculateRectangle
                    | NativeMethods.DrawTextTop
                    | NativeMethods.DrawTextLeft
                    | NativeMethods.DrawTextSingleLine
                    | NativeMethods.DrawTextNoPrefix;
                NativeMethods.DrawText(screenDc, Probe, Probe.Length, ref rectangle, Flags);
                return Math.Max(1, rectangle.Bottom - rectangle.Top);
            }
            finally
            {
                NativeMethods.SelectObject(screenDc, previousFont);
                NativeMethods.DeleteDC(screenDc);
            }
        }

        /// <summary>
        /// The background brush is recreated from the palette even when no editor exists, so it is
        /// ready once one is created. Only the old handle is deleted first.
        /// </summary>
        private void RefreshEditorBrush()
        {
            var palette = Owner.ResolveNativePalette();
            if (EditorBackgroundBrush != IntPtr.Zero)
            {
                NativeMethods.DeleteObject(EditorBackgroundBrush);
            }

            EditorBackgroundBrush = NativeMethods.CreateSolidBrush(
                ColorRef(palette.ValueBackground));
            if (EditorHandle == IntPtr.Zero)
            {
                return;
            }

            // WS_CLIPCHILDREN means the parent's synchronous repaint does not scrub the
            // area behind a visible child EDIT.  Without this invalidation, reopening a
            // detail drawer can reveal the previous cell text inside the new editor until it
            // is clicked again and WM_CTLCOLOREDIT recreates leftover character cells.
            NativeMethods.InvalidateRect(EditorHandle, IntPtr.Zero, erase: false);
        }

        /// <summary>
        /// Uses the measured native text height once known, otherwise 14 scaled DIPs.
        /// </summary>
        private int FontHeightPixels
        {
            get
            {
                if (NativeTextHeightPixels > 0)
                {
                    return NativeTextHeightPixels;
                }

                return ScaleDip(14);
            }
        }

        /// <summary>
        /// Two scaled DIPs above and two below the text.
        /// </summary>
        private int EditorVerticalChromePixels => ScaleDip(2) * 2;

        private int ContentWidth => Math.Max(0, ClientWidth);

        private int ValueHorizontalMargin => ScaleDip(1);

        /// <summary>
        /// Content width less one scaled DIP on each side, never below 1.
        /// </summary>
        private int ValueWidth => Math.Max(1, ContentWidth - ValueHorizontalMargin * 2);

        /// <summary>
        /// Bottom of the last row: its top plus its height, or 0 when there are no rows.
        /// </summary>
        private int TotalHeight =>
            RowTops.Length == 0
                ? 0
                : SaturatingAdd(
                    RowTops[RowTops.Length - 1],
                    RowHeights[RowHeights.Length - 1]);

        /// <summary>
        /// Computed in long and clamped at zero. For example, total 500 with client 800 gives 0,
        /// and total 1200 with client 800 gives 400.
        /// </summary>
        private long MaxVerticalOffset => Math.Max(0L, (long)TotalHeight - ClientHeight);

        /// <summary>
        /// Requests one leave notification for the native window. The flag keeps TrackMouseEvent's
        /// result, so a failed request is tried again on the next call.
        /// </summary>
        private void EnsureMouseLeaveTracking()
        {
            if (TrackingMouseLeave)
            {
                return;
            }

            var tracking = new NativeMethods.TrackMouseEventData
            {
                Size = (uint)Marshal.SizeOf<NativeMethods.TrackMouseEventData>(),
                Flags = NativeMethods.TrackMouseLeave,
                Target = NativeHandle,
                HoverTime = 0,
            };
            TrackingMouseLeave = NativeMethods.TrackMouseEvent(ref tracking);
        }

        /// <summary>
        /// Marks the whole window invalid without erasing; painting happens later when WM_PAINT is
        /// processed.
        /// </summary>
        private void Invalidate()
        {
            if (NativeHandle != IntPtr.Zero)
            {
                NativeMethods.InvalidateRect(NativeHandle, IntPtr.Zero, erase: false);
            }
        }

        /// <summary>
        /// Unlike Invalidate, this repaints before returning, because RDW_UPDATENOW forces the
        /// paint immediately.
        /// </summary>
        private void InvalidateAndUpdate()
        {
            if (NativeHandle == IntPtr.Zero)
            {
                return;
            }

            const int RedrawWindowInvalidate = 0x0001;
            const int RedrawWindowNoErase = 0x0020;
            const int RedrawWindowUpdateNow = 0x0100;
            NativeMethods.RedrawWindow(
                NativeHandle,
                IntPtr.Zero,
                IntPtr.Zero,
                RedrawWindowInvalidate
                    | RedrawWindowNoErase
                    | RedrawWindowUpdateNow);
        }

        private bool SetNativeCursor()
        {
            // The native HWND can receive WM_SETCURSOR before WPF's HwndSource hit-tests
            // this host. Set the I-beam cursor ourselves when the pointer is over an
            // editable value; otherwise use the arrow.
            if (!NativeMethods.GetCursorPos(out var screenPoint)
                || !NativeMethods.ScreenToClient(NativeHandle, ref screenPoint))
            {
                return false;
            }

            // The arrow is the default, and the I-beam shows only over a row's value area, outside
            // its action and cell scrollbar regions. Returns false without setting a cursor if the
            // pointer position cannot be read or converted.
            var cursor = IdcArrow;
            var row = HitRow(screenPoint.Y);
            if (HitValue(row, screenPoint.Y)
                && !HitAction(row, screenPoint.X, screenPoint.Y)
                && !HitCellScrollbar(row, screenPoint.X, screenPoint.Y))
            {
                cursor = IdcIBeam;
            }

            NativeMethods.SetCursor(NativeMethods.LoadCursor(
                IntPtr.Zero,
                new IntPtr(cursor)));
            return true;
        }

        /// <summary>
        /// Keeps the off-screen DC and bitmap when the size is unchanged, otherwise rebuilds both
        /// to match referenceDc. If either creation fails, both are released, leaving MemoryDc zero
        /// and the recorded size 0x0. The bitmap the DC started with is saved so it can be
        /// reselected on release.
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
            if (MemoryDc == IntPtr.Zero || MemoryBitmap == IntPtr.Zero)
            {
                ReleaseBackBuffer();
                return;
            }

            PreviousBitmap = NativeMethods.SelectObject(MemoryDc, MemoryBitmap);
            BufferWidth = width;
            BufferHeight = height;
        }

        /// <summary>
        /// Reselects the original bitmap before deleting ours, since GDI must not delete a bitmap
        /// still selected into a DC. Each handle is zeroed after release, so repeated calls do
        /// nothing.
        /// </summary>
        private void ReleaseBackBuffer()
        {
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
    }
}
