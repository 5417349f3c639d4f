/*
 * Handles pointer and wheel input for a natively hosted row detail panel. It animates an overlay
 * cell scrollbar, turns scrollbar drags into a character viewport, starts editing and text
 * selection on clicks, and sends wheel messages either to the active native editor or to the
 * panel's vertical offset. A scrollbar drag stores the latest requested character in pending
 * fields and posts one Render-priority dispatcher callback. That callback applies the value only
 * if the same row object is still at that index. Selection offsets are kept as document offsets
 * and are converted to editor-local offsets (shifted by the large-mode window start, or mapped
 * through the pretty projection) only when they are sent with EM_SETSEL. Starting a drag or a
 * selection sets mouse capture, and the End methods release it only while the host still holds it.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace MelsaVel.Source.Windows.Workspace.Control;

internal sealed partial class RowDetailNativeHost : HwndHost {
    /// <summary>
    /// When client-area animation is off, both values jump to their targets and the panel repaints.
    /// Otherwise the handler subscribes to per-frame rendering, and the flag stops a second call
    /// from subscribing twice and doubling the step rate.
    /// </summary>
    private void StartCellScrollbarAnimation() {
        if (!SystemParameters.ClientAreaAnimation) {
            CellScrollbarOpacity = CellScrollbarOpacityTarget;
            CellScrollbarExpansion = CellScrollbarExpansionTarget;
            Invalidate();
            return;
        }
        if (!CellScrollbarAnimating) {
            CellScrollbarAnimating = true;
            // The timestamp is reset so that the first frame measures elapsed time from now, not
            // from the end of an earlier animation.
            CellScrollbarAnimationTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
            CompositionTarget.Rendering += AdvanceCellScrollbarAnimation;
        }
    }

    /// <summary>
    /// Unsubscribes only when subscribed, so repeated calls after the first do nothing.
    /// </summary>
    private void StopCellScrollbarAnimation() {
        if (CellScrollbarAnimating) {
            CellScrollbarAnimating = false;
            CompositionTarget.Rendering -= AdvanceCellScrollbarAnimation;
        }
    }

    private void AdvanceCellScrollbarAnimation(object? sender, EventArgs e) {
        long timestamp = System.Diagnostics.Stopwatch.GetTimestamp();
        // Converts Stopwatch ticks to milliseconds since the previous frame. At 60 fps this is
        // about 16.7 ms per frame.
        double elapsedMs = (timestamp - CellScrollbarAnimationTimestamp) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
        CellScrollbarAnimationTimestamp = timestamp;
        CellScrollbarOpacity = StepCellScrollbarPhase(CellScrollbarOpacity, CellScrollbarOpacityTarget, elapsedMs, OverlayScrollBarBehavior.FadeInDuration, OverlayScrollBarBehavior.FadeOutDuration);
        CellScrollbarExpansion = StepCellScrollbarPhase(CellScrollbarExpansion, CellScrollbarExpansionTarget, elapsedMs, OverlayScrollBarBehavior.ExpandDuration, OverlayScrollBarBehavior.CollapseDuration);
        // Exact equality is reliable here because StepCellScrollbarPhase clamps to the target with
        // Min and Max, so both values land exactly on their targets.
        if (CellScrollbarOpacity == CellScrollbarOpacityTarget && CellScrollbarExpansion == CellScrollbarExpansionTarget) StopCellScrollbarAnimation();
        Invalidate();
    }

    /// <summary>
    /// Moves current toward target at one full unit per duration, using rise when increasing and
    /// fall when decreasing, and never overshoots. Example: current 0.2, target 1, 50 ms elapsed,
    /// rise 250 ms gives 0.2 + 0.2 = 0.4. When current already equals target, the Max branch
    /// returns it unchanged.
    /// </summary>
    private static double StepCellScrollbarPhase(double current, double target, double elapsedMs, TimeSpan rise, TimeSpan fall) {
        return current < target
            ? Math.Min(target, current + elapsedMs / rise.TotalMilliseconds)
            : Math.Max(target, current - elapsedMs / fall.TotalMilliseconds);
    }

    /// <summary>
    /// Unhooking Tick stops the idle handler from running after teardown. The running animation is
    /// stopped as well.
    /// </summary>
    private void StopCellScrollbarTimers() {
        if (CellScrollbarIdleTimer is { } timer) {
            timer.Stop();
            timer.Tick -= HideCellScrollbarWhenIdle;
            CellScrollbarIdleTimer = null;
        }
        StopCellScrollbarAnimation();
    }

    /// <summary>
    /// Maps the pointer y during a thumb drag to a document character. If the geometry or metrics
    /// are no longer available, the drag ends and capture is released.
    /// </summary>
    private void DragCellScrollbar(int y) {
        int row = CellScrollbarDragRow;
        if (!TryGetCellScrollbarGeometry(row, GetCellValueBoundsInClient(row), out var track, out var thumb) ||
            !TryGetCellViewportMetrics(row, out var documentLength, out _, out var visibleCharacters)) {
            EndCellScrollbarDrag(true);
            return;
        }
        // travel is the pixel range the thumb's top can move through. maxCharacter is the highest
        // first-visible character that still fills the viewport.
        int travel = track.Height - thumb.Height;
        int maxCharacter = Math.Max(0, documentLength - visibleCharacters);
        // When the thumb cannot move or the whole document fits, the viewport is pinned to the
        // start.
        if (travel <= 0 || maxCharacter <= 0) {
            QueueCellViewportCharacter(row, 0);
            return;
        }
        // The thumb's top is the pointer minus the offset at which it was grabbed, clamped so the
        // thumb stays inside the track.
        int thumbTop = Math.Max(track.Top, Math.Min(track.Bottom - thumb.Height, y - CellScrollbarDragGrabOffset));
        // Linear mapping. Example: track top 100, height 300, thumb 60 gives travel 240. Document
        // 10000 with 2000 visible gives maxCharacter 8000. y 250 with grab offset 30 gives
        // thumbTop 220, and 120 * 8000 / 240 = 4000.
        int target = (int)Math.Round((thumbTop - track.Top) * (double)maxCharacter / travel);
        QueueCellViewportCharacter(row, target);
    }

    /// <summary>
    /// Updates the row's display viewport at once so painting follows the pointer. The heavier
    /// editor update is combined into a single dispatcher callback.
    /// </summary>
    private void QueueCellViewportCharacter(int row, int targetCharacter) {
        if (row < 0 || row >= Rows.Count) return;
        int documentLength = GetCellDocumentLength(row);
        // Clamps to 0 through documentLength - 1. An empty document gives 0.
        targetCharacter = Math.Max(0, Math.Min(Math.Max(0, documentLength - 1), targetCharacter));
        CellScrollbarDragVirtualCharacter = targetCharacter;
        Rows[row].DisplayViewportCharacter = targetCharacter;
        PendingCellScrollbarRow = row;
        // The row object is stored as well as its index so the callback can tell whether Rows has
        // changed in the meantime.
        PendingCellScrollbarSource = Rows[row];
        PendingCellScrollbarCharacter = targetCharacter;
        LayoutDirty = true;
        Invalidate();
        // While a callback is already posted, only the pending fields are overwritten, so that
        // callback applies the newest target. Nothing is posted once dispatcher shutdown has
        // begun.
        if (CellScrollbarViewportUpdatePending || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
        CellScrollbarViewportUpdatePending = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(ApplyPendingCellScrollbarViewport));
    }

    private void ApplyPendingCellScrollbarViewport() {
        // `BeginInvoke` schedules one wake-up, not one update per mouse move.
        CellScrollbarViewportUpdatePending = false;
        // The pending fields are read and then reset before applying, so a second run, or one
        // after CancelPendingCellScrollbarViewport, sees row -1 and does nothing.
        int row = PendingCellScrollbarRow;
        var source = PendingCellScrollbarSource;
        int target = PendingCellScrollbarCharacter;
        PendingCellScrollbarRow = -1;
        PendingCellScrollbarSource = null;
        PendingCellScrollbarCharacter = 0;
        // Skips the update if the row was removed or replaced by a different object at the same
        // index.
        if (row < 0 || row >= Rows.Count || source is null || !ReferenceEquals(Rows[row], source)) return;
        ApplyCellViewportCharacter(row, target);
    }

    /// <summary>
    /// Leaves CellScrollbarViewportUpdatePending set. The callback already posted then finds row
    /// -1, returns, and clears the flag.
    /// </summary>
    private void CancelPendingCellScrollbarViewport() {
        PendingCellScrollbarRow = -1;
        PendingCellScrollbarSource = null;
        PendingCellScrollbarCharacter = 0;
    }

    /// <summary>
    /// Sets the row's viewport. If the row is open in the native editor, it also scrolls the editor
    /// to match, in one of three ways depending on editor mode.
    /// </summary>
    private void ApplyCellViewportCharacter(int row, int targetCharacter) {
        if (row < 0 || row >= Rows.Count) return;
        int documentLength = GetCellDocumentLength(row);
        targetCharacter = Math.Max(0, Math.Min(Math.Max(0, documentLength - 1), targetCharacter));
        Rows[row].DisplayViewportCharacter = targetCharacter;
        RevealCellScrollbar(row);

        if (EditorVisible && EditingRow == row && EditorHandle != IntPtr.Zero) {
            // During a drag in pretty projection the editor is not moved. Only the projection is
            // re-laid out; EndCellScrollbarDrag does the real alignment once.
            if (CellScrollbarDragRow == row && EditorPrettyProjection) {
                // Keep the native source selection stable during the drag, but
                // refresh the highlighted projection at the requested viewport.
                LayoutDirty = true;
                Invalidate();
                return;
            }
            // In large mode the editor holds only a window of the buffer. A target inside the
            // loaded range (the pretty source span, or the window start through start plus its
            // original length) is aligned in place. Any other target rebuilds the window around it
            // and passes the current absolute selection along.
            if (EditorLargeMode && EditorLargeBuffer is not null) {
                TryGetEditorSelectionAbsolute(out var selectionStart, out var selectionEnd);
                if (EditorPrettyProjection) {
                    if (targetCharacter >= EditorPrettySourceStart && targetCharacter <= EditorPrettySourceEnd) {
                        AlignLargeEditorViewport(targetCharacter);
                        CaptureEditorViewportAnchor();
                    } else {
                        RebaseLargeEditorWindow(targetCharacter, targetCharacter, targetCharacter, selectionStart, selectionEnd, EditorLargeSelectAll, true);
                    }
                } else {
                    int windowEnd = EditorLargeWindowStart + EditorLargeWindowOriginalLength;
                    if (targetCharacter >= EditorLargeWindowStart && targetCharacter <= windowEnd) {
                        AlignLargeEditorViewport(targetCharacter);
                        CaptureEditorViewportAnchor();
                    } else {
                        RebaseLargeEditorWindow(targetCharacter, targetCharacter, targetCharacter, selectionStart, selectionEnd, EditorLargeSelectAll, true);
                    }
                }
            } else {
                int targetLine = Math.Max(0, NativeMethods.SendMessage(EditorHandle, EmLineFromChar, (IntPtr)targetCharacter, IntPtr.Zero).ToInt32());
                ScrollNativeToFirstVisibleLine(EditorHandle, targetLine);
                CaptureEditorViewportAnchor();
            }
        }

        LayoutDirty = true;
        Invalidate();
    }

    private void EndCellScrollbarDrag(bool releaseCapture) {
        // Does nothing when no drag is active, because the row is -1.
        if (CellScrollbarDragRow < 0) return;
        int row = CellScrollbarDragRow;
        // Apply any queued viewport once, then release the drag.
        ApplyPendingCellScrollbarViewport();
        CellScrollbarDragRow = -1;
        CellScrollbarDragGrabOffset = 0;
        CellScrollbarDragVirtualCharacter = 0;
        UpdateCellScrollbarExpansion();
        if (releaseCapture && NativeHandle != IntPtr.Zero && NativeMethods.GetCapture() == NativeHandle)
            NativeMethods.ReleaseCapture();
        // With the drag row now cleared, this second call goes down the full editor path and
        // aligns the editor to the final position.
        if (row >= 0 && row < Rows.Count && EditorVisible && EditingRow == row && EditorPrettyProjection) {
            // Reformat ONCE for the finished drag position.
            ApplyCellViewportCharacter(row, Rows[row].DisplayViewportCharacter);
        }
        Invalidate();
    }

    /// <summary>
    /// An armed drag may be promoted to a selection first. While selecting, moves only extend the
    /// selection. While armed but not yet moved past the threshold, hover state stays frozen.
    /// </summary>
    private void HandleMouseMove(int x, int y) {
        if (EditorPointerDragArmed) PromoteEditorPointerDragIfMoved(x, y);
        if (EditorPointerSelecting) {
            UpdateEditorPointerSelection(x, y);
            return;
        }
        if (EditorPointerDragArmed) return;
        var row = HitRow(y);
        SetCellScrollbarHover(row, GetCellScrollbarPart(row, x, y));
        SetHover(HitValue(row, y) ? row : -1, HitAction(row, x, y));
    }

    /// <summary>
    /// Repaints only when hover state actually changes, not on every mouse move.
    /// </summary>
    private void SetHover(int row, bool action) {
        if (HoveredRow == row && HoveredAction == action) return;
        HoveredRow = row;
        HoveredAction = action;
        Invalidate();
    }

    /// <summary>
    /// The checks run in order: a click outside any row's value commits the editor; then scrollbar
    /// parts; then the action area or binary rows open the menu; then enumerated or boolean rows
    /// open the menu with true; then text editing. Read-only text rows do nothing.
    /// </summary>
    private void HandleLeftButtonDown(int x, int y) {
        if (!InputEnabled) return;
        int row = HitRow(y);
        if (row < 0 || row >= Rows.Count) {
            CommitEditor();
            return;
        }
        if (!HitValue(row, y)) {
            CommitEditor();
            return;
        }
        if (HandleCellScrollbarLeftButtonDown(row, x, y)) return;
        if (HitAction(row, x, y) || Rows[row].IsBinary) {
            CommitEditor();
            Owner.NativeShowFieldMenu(Rows[row], false);
            return;
        }
        if (!Rows[row].ReadOnly) {
            // When DatabaseType is null, the lifted comparison is false, so the row falls through
            // to text editing.
            if (Rows[row].DatabaseType?.Define.Count > 0 || Rows[row].RowType == DetailRowType.BOOLEAN) {
                CommitEditor();
                Owner.NativeShowFieldMenu(Rows[row], true);
                return;
            }
            int? clickedSourceCharacter = FindDocumentCharacterAtPoint(row, x, y);
            // A second click on the same row within DoubleClickTime and half of DoubleClickSize is
            // handled here as a word double-click.
            bool repeatedClick = IsFallbackEditorDoubleClick(row, x, y);
            if (repeatedClick) {
                HandleLeftButtonDoubleClick(x, y);
                return;
            }
            RememberEditorClick(row, x, y);
            bool sameEditor = EditorVisible && EditingRow == row;
            var modifiers = GetModifiers();
            int? extendedSelectionAnchor = null;
            // Shift-click in the open editor extends the selection from the end farther from the
            // click. Example: selection 10–20, click at 5 keeps 20 as the anchor; click at 30
            // keeps 10.
            if ((modifiers & ModifierKeys.Shift) != 0
                && sameEditor
                && clickedSourceCharacter is { } target
                && TryGetEditorSelectionAbsolute(out var selectionStart, out var selectionEnd))
                extendedSelectionAnchor = target <= selectionStart ? selectionEnd : selectionStart;
            if (BeginEditing(row, false, clickedSourceCharacter)) {
                // A click in an editor that is already open, or a shift extension, starts
                // selecting at once. A click that first opens the editor only arms a drag, so a
                // plain click leaves the caret where BeginEditing placed it.
                if (sameEditor || extendedSelectionAnchor.HasValue) {
                    BeginEditorPointerSelection(row, clickedSourceCharacter, extendedSelectionAnchor);
                } else {
                    ArmEditorPointerDrag(row, x, y);
                }
            }
            return;
        }
    }

    private void HandleLeftButtonDoubleClick(int x, int y) {
        // Resetting the timestamp stops a third click from counting as another double-click.
        LastEditorClickTimestamp = 0;
        if (!InputEnabled) return;
        int row = HitRow(y);
        // Excludes the same rows and areas as a single click, plus the cell scrollbar.
        if (row < 0 || row >= Rows.Count || Rows[row].ReadOnly || Rows[row].IsBinary
            || !HitValue(row, y) || HitCellScrollbar(row, x, y) || HitAction(row, x, y)
            || Rows[row].DatabaseType?.Define.Count > 0 || Rows[row].RowType == DetailRowType.BOOLEAN)
            return;
        int? clicked = FindDocumentCharacterAtPoint(row, x, y);
        if (clicked is not { } target || !BeginEditing(row, false, clicked)) return;
        if (!TryGetEditorWordRange(target, out int selectionStart, out int selectionEnd)) return;
        // Word-unit selection means a drag after the double-click extends by whole words.
        BeginEditorPointerSelection(row, selectionStart, selectionEnd, EditorPointerSelectionUnit.Word);
    }

    /// <summary>
    /// The tick difference is compared as an unsigned value, so the elapsed time stays correct
    /// across TickCount wraparound. The position tolerance is half of DoubleClickSize on each axis,
    /// with a minimum of 1 pixel; a 4×4 size allows 2 pixels.
    /// </summary>
    private bool IsFallbackEditorDoubleClick(int rowIndex, int x, int y) {
        if (LastEditorClickTimestamp == 0 || LastEditorClickRow != rowIndex
            || unchecked((uint)(Environment.TickCount - LastEditorClickTimestamp))
                > (uint)SystemInformation.DoubleClickTime)
            return false;
        var interval = SystemInformation.DoubleClickSize;
        int widthSlack = Math.Max(1, interval.Width / 2);
        int heightSlack = Math.Max(1, interval.Height / 2);
        return Math.Abs(x - LastEditorClickX) <= widthSlack
            && Math.Abs(y - LastEditorClickY) <= heightSlack;
    }

    private void RememberEditorClick(int rowIndex, int x, int y) {
        LastEditorClickTimestamp = Environment.TickCount;
        LastEditorClickRow = rowIndex;
        LastEditorClickX = x;
        LastEditorClickY = y;
    }

    /// <summary>
    /// Does nothing unless the editor is open on this row. Capture is taken so that moves outside
    /// the host still reach the promotion check.
    /// </summary>
    private void ArmEditorPointerDrag(int rowIndex, int x, int y) {
        if (!EditorVisible || EditorHandle == IntPtr.Zero || EditingRow != rowIndex) return;
        NativeMethods.SendMessage(EditorHandle, EmGetSel, out int selectionStart, out int selectionEnd);
        EditorPointerDragArmed = true;
        EditorPointerDragOriginX = x;
        EditorPointerDragOriginY = y;
        // The drag starts from the lower selection end, converted from the editor-local offsets
        // EM_GETSEL returns to document offsets.
        EditorPointerDragAnchor = Math.Min(selectionStart, selectionEnd) + (EditorLargeMode && !EditorPrettyProjection ? EditorLargeWindowStart : 0);
        EditorPointerSelectionRow = rowIndex;
        if (NativeHandle != IntPtr.Zero) NativeMethods.SetCapture(NativeHandle);
    }

    /// <summary>
    /// Promotes the drag once the pointer leaves half of DoubleClickSize on either axis. The
    /// selection starts empty at the recorded anchor and grows on later moves.
    /// </summary>
    private void PromoteEditorPointerDragIfMoved(int x, int y) {
        if (!EditorPointerDragArmed || EditorPointerSelecting) return;
        var dragSize = SystemInformation.DoubleClickSize;
        int thresholdX = Math.Max(1, dragSize.Width / 2);
        int thresholdY = Math.Max(1, dragSize.Height / 2);
        if (Math.Abs(x - EditorPointerDragOriginX) <= thresholdX && Math.Abs(y - EditorPointerDragOriginY) <= thresholdY) return;
        int row = EditorPointerSelectionRow;
        int anchor = EditorPointerDragAnchor;
        EditorPointerDragArmed = false;
        BeginEditorPointerSelection(row, anchor, null);
    }

    /// <summary>
    /// Character-unit selection. Both anchor fields hold one point: the shift anchor if given,
    /// otherwise the clicked character. If the editor is not open on the row, nothing changes and
    /// no capture is taken.
    /// </summary>
    private void BeginEditorPointerSelection(
        int rowIndex,
        int? targetCharacter,
        int? extendedSelectionAnchor) {
        if (!targetCharacter.HasValue || !EditorVisible || EditorHandle == IntPtr.Zero || EditingRow != rowIndex)
            return;

        int anchorCharacter = extendedSelectionAnchor ?? targetCharacter.Value;
        EditorPointerSelecting = true;
        EditorPointerSelectionRow = rowIndex;
        EditorPointerSelectionAnchorStart = anchorCharacter;
        EditorPointerSelectionAnchorEnd = anchorCharacter;
        EditorPointerSelectionMode = EditorPointerSelectionUnit.Character;
        EditorLargeSelectAll = false;
        ApplyEditorPointerSelectionRange(anchorCharacter, targetCharacter.Value);
        if (NativeHandle != IntPtr.Zero) NativeMethods.SetCapture(NativeHandle);
    }

    /// <summary>
    /// Word-unit overload. The anchor is the whole initial word, and both ends are kept so that
    /// dragging backwards still includes the word's end.
    /// </summary>
    private void BeginEditorPointerSelection(int rowIndex, int selectionStart, int selectionEnd, EditorPointerSelectionUnit unit) {
        EditorPointerSelecting = true;
        EditorPointerSelectionRow = rowIndex;
        EditorPointerSelectionAnchorStart = selectionStart;
        EditorPointerSelectionAnchorEnd = selectionEnd;
        EditorPointerSelectionMode = unit;
        EditorLargeSelectAll = false;
        ApplyEditorPointerSelectionRange(selectionStart, selectionEnd);
        if (NativeHandle != IntPtr.Zero) NativeMethods.SetCapture(NativeHandle);
    }

    private void UpdateEditorPointerSelection(int x, int y) {
        // Ends the selection and releases capture if the editor closed or moved to another row
        // during the drag.
        if (!EditorPointerSelecting || !EditorVisible || EditingRow != EditorPointerSelectionRow) {
            EndEditorPointerSelection(releaseCapture: true);
            return;
        }
        // Clamping snaps the pointer to the row's nearest visual line, so dragging above or below
        // the text keeps selecting.
        if (FindDocumentCharacterAtPoint(EditorPointerSelectionRow, x, y, true) is { } character) {
            if (EditorPointerSelectionMode == EditorPointerSelectionUnit.Word && TryGetEditorWordRange(character, out int wordStart, out int wordEnd)) {
                // In word mode, dragging before the anchor word selects from the anchor's end to
                // the start of the pointed word; otherwise from the anchor's start to the pointed
                // word's end. Example: anchor 10–15, pointer in word 0–5 gives 15..0. If no word
                // range is found, it falls back to character selection.
                ApplyEditorPointerSelectionRange(character < EditorPointerSelectionAnchorStart ? EditorPointerSelectionAnchorEnd : EditorPointerSelectionAnchorStart,
                    character < EditorPointerSelectionAnchorStart ? wordStart : wordEnd);
            } else {
                ApplyEditorPointerSelectionRange(EditorPointerSelectionAnchorStart, character);
            }
        }
    }

    private void ApplyEditorPointerSelectionRange(int selectionStart, int selectionEnd) {
        if (EditorHandle == IntPtr.Zero) return;
        // Both ends are clamped to the editor's current text length before EM_SETSEL, keeping the
        // order given.
        int length = NativeMethods.GetWindowTextLength(EditorHandle);
        int start = ToEditorLocalCharacter(selectionStart, length);
        int end = ToEditorLocalCharacter(selectionEnd, length);
        NativeMethods.SendMessage(EditorHandle, EmSetSel, (IntPtr)start, (IntPtr)end);
        QueueEditorVisualRefresh();
    }

    /// <summary>
    /// In pretty projection, a value up to the text length is used as a local offset, and only
    /// larger values are mapped from source offsets. Otherwise the large-mode window start is
    /// subtracted; example: window start 5000, character 5120 gives 120, then clamped to the text
    /// length.
    /// </summary>
    private int ToEditorLocalCharacter(int character, int textLength) {
        if (EditorPrettyProjection) {
            if (character > textLength) character = MapSourceToPrettyLocal(character);
            return Math.Max(0, Math.Min(textLength, character));
        }
        int localOffset = EditorLargeMode ? EditorLargeWindowStart : 0;
        return Math.Max(0, Math.Min(textLength, character - localOffset));
    }

    /// <summary>
    /// Returns ordered document offsets. It returns false, with both ends 0, only when there is no
    /// editor handle.
    /// </summary>
    private bool TryGetEditorSelectionAbsolute(out int selectionStart, out int selectionEnd) {
        selectionStart = selectionEnd = 0;
        if (EditorHandle == IntPtr.Zero) return false;
        // Large-mode select-all reports 0 through the buffer length without asking the editor,
        // because the editor holds only a window of the buffer.
        if (EditorLargeMode && EditorLargeSelectAll && EditorLargeBuffer is not null) {
            selectionEnd = EditorLargeBuffer.Length;
            return true;
        }
        NativeMethods.SendMessage(EditorHandle, EmGetSel, out int localStart, out int localEnd);
        if (EditorPrettyProjection) {
            // Selection lives in the pretty projection, so map both
            // endpoints back to source offsets.
            selectionStart = MapPrettyLocalToSource(Math.Min(localStart, localEnd));
            selectionEnd = MapPrettyLocalToSource(Math.Max(localStart, localEnd));
            return true;
        }
        int localOffset = EditorLargeMode ? EditorLargeWindowStart : 0;
        selectionStart = localOffset + Math.Min(localStart, localEnd);
        selectionEnd = localOffset + Math.Max(localStart, localEnd);
        return true;
    }

    /// <summary>
    /// A word is the longest run of characters of one class around the character. At the end of the
    /// text the last character is used. Empty text returns true with an empty range at
    /// documentCharacter. Example: "foo bar" at 5 gives 4..7.
    /// </summary>
    private bool TryGetEditorWordRange(int documentCharacter, out int wordStart, out int wordEnd) {
        wordStart = wordEnd = documentCharacter;
        if (EditorHandle == IntPtr.Zero) return false;
        string text = GetEditorText();
        if (text.Length == 0) return true;

        int localCharacter = EditorPrettyProjection
            ? ToEditorLocalCharacter(documentCharacter, text.Length)
            : Math.Max(0, Math.Min(text.Length, documentCharacter - (EditorLargeMode ? EditorLargeWindowStart : 0)));
        if (localCharacter == text.Length) localCharacter--;
        int cls = GetEditorWordCharacterClass(text[localCharacter]);
        int localStart = localCharacter;
        while (localStart > 0 && GetEditorWordCharacterClass(text[localStart - 1]) == cls) localStart--;
        int localEnd = localCharacter + 1;
        while (localEnd < text.Length && GetEditorWordCharacterClass(text[localEnd]) == cls) localEnd++;

        // In pretty projection the local range is returned unshifted. ToEditorLocalCharacter
        // passes such values through because they do not exceed the text length.
        int documentOffset = EditorPrettyProjection ? 0 : EditorLargeMode ? EditorLargeWindowStart : 0;
        wordStart = documentOffset + localStart;
        wordEnd = documentOffset + localEnd;
        return true;
    }

    /// <summary>
    /// The three classes are 0 for whitespace, 1 for letters, digits, non-spacing marks and
    /// underscore, and 2 for everything else. So "a.b" splits into three words.
    /// </summary>
    private static int GetEditorWordCharacterClass(char value) {
        if (char.IsWhiteSpace(value)) return 0;
        if (char.IsLetterOrDigit(value) || char.GetUnicodeCategory(value) == System.Globalization.UnicodeCategory.NonSpacingMark || value == '_') return 1;
        return 2;
    }

    private void EndEditorPointerSelection(bool releaseCapture) {
        EditorPointerSelecting = false;
        EditorPointerDragArmed = false;
        EditorPointerSelectionRow = -1;
        EditorPointerSelectionAnchorStart = 0;
        EditorPointerSelectionAnchorEnd = 0;
        EditorPointerSelectionMode = EditorPointerSelectionUnit.Character;
        EditorPointerDragOriginX = EditorPointerDragOriginY = EditorPointerDragAnchor = 0;
        // Capture is released only if this host holds it, so capture owned by another window is
        // left alone.
        if (releaseCapture && NativeHandle != IntPtr.Zero && NativeMethods.GetCapture() == NativeHandle)
            NativeMethods.ReleaseCapture();
    }

    /// <summary>
    /// Scrolls the panel by pixels, with 120 delta units per notch; a positive delta moves the
    /// offset up.
    /// </summary>
    private void ScrollWheel(int delta) {
        if (!InputEnabled || delta == 0) return;

        // Wheel navigation supersedes any pending editor request.
        CancelPendingEditorRequest();

        int configuredLines = SystemInformation.MouseWheelScrollLines;
        // A negative lines setting, used for page scrolling, scrolls one client height per notch.
        // Otherwise each line counts as the larger of the font height and 16 DIP.
        int pixelsPerNotch = configuredLines < 0
            ? ClientHeight
            : Math.Max(1, configuredLines) * Math.Max(FontHeightPixels, ScaleDip(16.0));
        int direction = Math.Sign(delta);
        // Reversing direction discards the leftover fraction so it does not slow the first step
        // the other way.
        if (OuterWheelDirection != 0 && OuterWheelDirection != direction)
            OuterWheelPixelRemainder = 0.0;
        OuterWheelDirection = direction;

        // Carries fractional pixels from small high-resolution deltas. Example: 60 px per notch
        // and delta -7 give 3.5 px, so 3 px move now and 0.5 is kept; the next -7 asks for 4.0.
        double requestedPixels = -delta * pixelsPerNotch / 120.0 + OuterWheelPixelRemainder;
        double maximumPixels = Math.Max(1.0, pixelsPerNotch * MaximumOuterWheelNotchesPerMessage);
        double boundedPixels = Math.Max(-maximumPixels, Math.Min(maximumPixels, requestedPixels));
        long whole = (long)Math.Truncate(boundedPixels);
        // Keep the fractional remainder only when the request was not clamped.
        OuterWheelPixelRemainder = requestedPixels == boundedPixels ? boundedPixels - whole : 0.0;
        if (whole != 0) SetVerticalOffset(VerticalOffset + whole);
    }

    internal static bool IsWheelMessage(int message) =>
        message == WmMouseWheel || message == WmPointerWheel;

    /// <summary>
    /// The delta is the signed high word of wParam. False means the message was not consumed, so
    /// the caller can pass it on.
    /// </summary>
    internal bool TryHandleWheelMessage(int message, nint wParam) {
        if (!IsWheelMessage(message)) return false;
        return HandleMouseWheel(HighWordSigned(wParam));
    }

    /// <summary>
    /// Returns false when input is disabled or the pointer is outside the host.
    /// </summary>
    private bool HandleMouseWheel(int delta) {
        if (!InputEnabled) return false;
        var target = GetPointerWheelTarget();
        if (target == PointerWheelTarget.Outside) return false;

        // The editor scrolls itself only while it shows its own scrollbar;
        // otherwise the panel viewport scrolls.
        if (target == PointerWheelTarget.Editor && ActiveEditorOwnsWheel()) ScrollActiveEditor(delta);
        else ScrollWheel(delta);
        return true;
    }

    private bool ActiveEditorOwnsWheel() {
        if (!EditorVisible || EditingRow < 0 || EditingRow >= Rows.Count) return false;
        // Layout is brought up to date first so HasCellScrollbar reflects the current size.
        EnsureLayout();
        return HasCellScrollbar(EditingRow);
    }

    private PointerWheelTarget GetPointerWheelTarget() {
        // Uses the live cursor position. The result is outside when there is no handle, a
        // conversion fails, or the point lies beyond the client area or beyond the native clip
        // rectangle once that is set.
        if (NativeHandle == IntPtr.Zero || !NativeMethods.GetCursorPos(out var pointer)
            || !NativeMethods.ScreenToClient(NativeHandle, ref pointer)) return PointerWheelTarget.Outside;
        bool inHost = pointer.X >= 0 && pointer.X < ClientWidth && pointer.Y >= 0 && pointer.Y < ClientHeight
            && (!NativeClipInitialized || NativeClipRectangle.Contains(pointer.X, pointer.Y));
        if (!inHost) return PointerWheelTarget.Outside;
        // The editor is the target only while the pointer is over the editing row's value, inside
        // the value column.
        if (EditorVisible && EditingRow >= 0 && EditingRow < Rows.Count &&
            HitValue(EditingRow, pointer.Y) &&
            pointer.X >= ValueHorizontalMargin && pointer.X < ValueHorizontalMargin + ValueWidth)
            return PointerWheelTarget.Editor;
        return PointerWheelTarget.RowDetail;
    }

    private void ScrollActiveEditor(int delta) {
        if (EditorHandle == IntPtr.Zero || delta == 0) return;
        RevealCellScrollbar(EditingRow);

        // Scrolls the editor by whole lines instead of pixels: the configured lines per notch, or
        // one visible page for the page-scroll setting.
        int configuredLines = SystemInformation.MouseWheelScrollLines;
        NativeMethods.GetClientRect(EditorHandle, out var editorClient);
        int visibleLines = Math.Max(1, (editorClient.Bottom - editorClient.Top) / Math.Max(1, FontHeightPixels));
        int lines = configuredLines < 0 ? visibleLines : Math.Max(1, configuredLines);
        // Each message scrolls at least one notch, so unlike ScrollWheel no fraction is kept.
        // Example: 3 lines and delta -240 scroll 6 lines down.
        int notches = Math.Max(1, Math.Abs(delta) / 120);
        int lineDelta = lines * notches * (delta > 0 ? -1 : 1);
        NativeMethods.SendMessage(EditorHandle, EmLineScroll, IntPtr.Zero, (IntPtr)lineDelta);
        // After the scroll, the first visible line is clamped and the anchor is captured so later
        // re-layout keeps this position. Large mode may then rebuild its window.
        ClampEditorFirstVisibleLine(EditorHandle);
        CaptureEditorViewportAnchor();
        if (EditorLargeMode) {
            MaybeRebaseLargeEditorAfterWheel(delta);
        }
        QueueEditorVisualRefresh();
    }

    /// <summary>
    /// Clamps to 0 through MaxVerticalOffset. The editor is moved and the panel repainted only when
    /// the offset changes.
    /// </summary>
    private void SetVerticalOffset(long value) {
        long target = Math.Max(0, Math.Min(MaxVerticalOffset, value));
        if (target == VerticalOffset) return;
        VerticalOffset = target;
        PositionEditor();
        Invalidate();
    }

    /// <summary>
    /// Re-clamps the current offset, for example after MaxVerticalOffset shrinks. It neither moves
    /// the editor nor repaints.
    /// </summary>
    private void ClampOffset() => VerticalOffset = Math.Max(0, Math.Min(MaxVerticalOffset, VerticalOffset));

    /// <summary>
    /// Returns the document offset of a character boundary on the row's line under y. It returns
    /// null when no line matches or no font is set.
    /// </summary>
    private int? FindDocumentCharacterAtPoint(int rowIndex, int x, int y, bool clampToVisibleRow = false) {
        // Find the visual line under the pointer, or the nearest one of the
        // row when clamping.
        NativeDocumentVisualLine? hit = null;
        long bestDistance = long.MaxValue;
        for (int candidateIndex = 0; candidateIndex < DocumentVisualLines.Count; candidateIndex++) {
            var candidate = DocumentVisualLines[candidateIndex];
            if (candidate.RowIndex != rowIndex) continue;
            if (y >= candidate.Bounds.Top && y < candidate.Bounds.Bottom) {
                hit = candidate;
                break;
            }
            if (clampToVisibleRow) {
                long distance = y < candidate.Bounds.Top ? (long)candidate.Bounds.Top - y : (long)y - candidate.Bounds.Bottom + 1L;
                if (distance < bestDistance) {
                    bestDistance = distance;
                    hit = candidate;
                }
            }
        }
        if (hit is not { } line || NativeFont == IntPtr.Zero) return null;

        // Convert the horizontal pixel to the nearest cell-local character.
        // Split surrogate pairs at their UTF-16 boundary, then translate back to
        // the logical document offset captured with the visual line. The pretty
        // projection of the active editor must not use the per-character table.
        int localX = Math.Max(0, x - line.Bounds.Left);
        // Creates a memory DC for measuring only. If creation fails, the line's start offset is
        // returned.
        var device = NativeMethods.CreateCompatibleDC(IntPtr.Zero);
        if (device == IntPtr.Zero) return line.SourceOffset;
        var previous = NativeMethods.SelectObject(device, NativeFont);
        try {
            int insertion = line.Text.Length;
            // The count of characters that fit within localX becomes the insertion point. Empty
            // text keeps insertion at 0.
            if (line.Text.Length > 0 && NativeMethods.GetTextExtentExPoint(
                    device, line.Text, line.Text.Length, localX, out int fit, IntPtr.Zero, out _))
                insertion = Math.Max(0, Math.Min(line.Text.Length, fit));
            // Stepping back one position keeps the offset from landing between the two halves of a
            // surrogate pair.
            if (insertion > 0 && insertion < line.Text.Length
                && char.IsHighSurrogate(line.Text[insertion - 1])
                && char.IsLowSurrogate(line.Text[insertion]))
                insertion--;
            // The per-character table is used for rows not shown in a pretty-projected editor. It
            // is clamped to its last entry, so a point past the end maps to the final entry.
            if (!(EditorPrettyProjection && EditorVisible &&
                EditingRow == rowIndex) &&
                line.CharacterSourceOffsets is not null &&
                line.CharacterSourceOffsets.Length > 0) {
                int local = Math.Max(0, Math.Min(
                    line.CharacterSourceOffsets.Length - 1,
                    insertion));
                return line.CharacterSourceOffsets[local];
            }
            return line.SourceOffset + insertion;
        } finally {
            // The original font is restored before the DC is deleted, on every return path.
            NativeMethods.SelectObject(device, previous);
            NativeMethods.DeleteDC(device);
        }
    }
}
