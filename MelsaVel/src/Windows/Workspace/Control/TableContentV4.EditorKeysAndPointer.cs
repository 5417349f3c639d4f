/*
 * Handles keyboard and pointer input for a grid that browses rows and edits cells in place through
 * a native host. Keys are routed by the current keyboard ownership. While editing,
 * TryHandleEditingKeyDown serves editor shortcuts, commits before grid commands or navigation, and
 * reopens the editor on the next cell. While browsing, RouteBrowsingKeyDown tries commands, then
 * navigation, then text input. The in-cell editor keeps its own undo and redo lists of
 * text-and-selection snapshots, seeded by InitializeEditorHistory and cleared by CloseEditor,
 * while pointer calls drive a rectangular selection in begin, update, then finish or cancel order,
 * keeping the row-oriented Selection in step.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Service;

namespace MelsaVel.Source.Windows.Workspace.Control;

public sealed partial class TableContentV4 : Grid, PluginDelegate
{
    /// <summary>
    /// Handles a key while the cell editor owns the keyboard and returns true when the key was
    /// consumed. It returns false at once under any other ownership, and also for keys it does not
    /// claim, such as letters or arrows with modifiers.
    /// </summary>
    internal bool TryHandleEditingKeyDown(int virtualKey, ModifierKeys modifiers)
    {
        if (CurrentKeyboardOwnership != KeyboardOwnership.Editing)
        {
            return false;
        }

        Key key = KeyInterop.KeyFromVirtualKey(virtualKey);
        // Keeps only the four command modifiers so the tests below require an exact combination:
        // Ctrl+Shift+Z compares equal to Control|Shift and reaches redo, never the plain Ctrl+Z
        // undo branch.
        ModifierKeys commands = modifiers & (ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Shift | ModifierKeys.Windows);
        if ((key == Key.V && commands == ModifierKeys.Control) || (key == Key.Insert && commands == ModifierKeys.Shift))
        {
            NativeHost.PasteEditorText();
            return true;
        }

        if (key == Key.Z && commands == ModifierKeys.Control)
        {
            ExecuteEditorUndo();
            return true;
        }

        if ((key == Key.Y && commands == ModifierKeys.Control) ||
            (key == Key.Z && commands == (ModifierKeys.Control | ModifierKeys.Shift)))
        {
            ExecuteEditorRedo();
            return true;
        }

        if (key == Key.A && commands == ModifierKeys.Control)
        {
            NativeHost.SelectAllEditorText();
            return true;
        }

        // Rows are deleted only after the pending edit commits; a failed commit still returns true
        // so the key does not fall through to the grid.
        if ((key == Key.Delete || key == Key.Back) && commands == ModifierKeys.Control)
        {
            if (!CommitEdit()) return true;
            DeleteRows();
            return true;
        }

        // These chords commit first and then run through the browsing command table with the
        // unmasked modifiers.
        if (IsEditingGridFallbackCommand(key, commands))
        {
            if (!CommitEdit()) return true;
            TryExecuteBrowsingCommand(key, modifiers);
            return true;
        }

        // Escape discards the edit without committing it.
        if (key == Key.Escape)
        {
            CancelEdit();
            return true;
        }

        // Only unmodified Up and Down leave the editor, while Enter and Tab are accepted with
        // leftover modifiers such as Shift, because the Ctrl and Alt Enter chords were already
        // taken above.
        bool verticalNavigation = (key == Key.Up || key == Key.Down) && commands == ModifierKeys.None;
        if (key != Key.Enter && key != Key.Return && key != Key.Tab && !verticalNavigation) return false;

        // Read before CommitEdit so the move below starts from the edited cell even if the commit
        // closes the editor, which resets EditingCell to (-1, -1).
        TableContentV4Cell previousCell = EditingCell;
        if (!CommitEdit()) return true;

        // Enter stops after the commit and leaves the selection where it is.
        if (key != Key.Tab && !verticalNavigation) return true;

        int nextRow = previousCell.Row;
        int nextColumn = previousCell.Column;
        if (verticalNavigation)
            nextRow += key == Key.Up ? -1 : 1;
        else
        {
            // Tab wraps across rows: with 5 columns, Tab from column 4 of row 2 goes to column 0
            // of row 3, and Shift+Tab from column 0 of row 2 goes to column 4 of row 1.
            nextColumn += (modifiers & ModifierKeys.Shift) != 0 ? -1 : 1;
            // Rows pushed past either end are clamped later by SelectAndReveal, so Tab from the
            // last cell of the last row lands on column 0 of that same row.
            if (nextColumn < 0) { nextColumn = Math.Max(0, ResColumns.Count - 1); nextRow--; }
            else if (nextColumn >= ResColumns.Count) { nextColumn = 0; nextRow++; }
        }

        SelectAndReveal(nextRow, nextColumn, false);
        TableContentV4Cell selectionCell = Selection.Current;
        // Editing reopens on the cell read back from Selection, which is the clamped target rather
        // than nextRow and nextColumn.
        if (selectionCell.IsValid) NativeBeginEdit(selectionCell.Row, selectionCell.Column, null, false, true);
        return true;
    }

    /// <summary>
    /// Returns whether an undo step was taken.
    /// </summary>
    internal bool NativeEditorUndoRequested()
    {
        return ExecuteEditorUndo();
    }

    /// <summary>
    /// Walks back the editor text history first. Once only the baseline entry is left and the
    /// editing row is a pending insert, it cancels the edit and asks DatabaseSv to undo one step.
    /// It returns false when neither applies.
    /// </summary>
    private bool ExecuteEditorUndo()
    {
        if (EditorUndoHistory.Count > 1)
        {
            // The newest entry's selection is refreshed before it moves to the redo list, so a
            // later redo puts the caret back where the user left it.
            UpdateCurrentEditorHistorySelection();
            UndoEditorText();
            return true;
        }

        // The `!= true` test treats a null EditingRow like a row that is not being inserted.
        if (EditingRow?.WillInsert != true)
        {
            return false;
        }

        CancelEdit();
        DatabaseSv.Undo(1);
        return true;
    }

    /// <summary>
    /// Returns false when the redo list is empty; otherwise replays the latest undone step.
    /// </summary>
    private bool ExecuteEditorRedo()
    {
        if (EditorRedoHistory.Count == 0)
        {
            return false;
        }

        UpdateCurrentEditorHistorySelection();
        RedoEditorText();
        return true;
    }

    /// <summary>
    /// Lists the chords TryHandleEditingKeyDown passes to the grid after committing: Ctrl+Shift+C,
    /// Ctrl+Shift+V, Ctrl+D, Ctrl+I, and Ctrl or Alt with Enter. Plain Ctrl+C is not listed, so
    /// TryHandleEditingKeyDown returns false for it.
    /// </summary>
    private static bool IsEditingGridFallbackCommand(Key key, ModifierKeys commands)
    {
        return (key == Key.C && commands == (ModifierKeys.Control | ModifierKeys.Shift)) ||
            (key == Key.V && commands == (ModifierKeys.Control | ModifierKeys.Shift)) ||
            ((key == Key.D || key == Key.I) && commands == ModifierKeys.Control) ||
            ((key == Key.Enter || key == Key.Return) && (commands == ModifierKeys.Control || commands == ModifierKeys.Alt));
    }

    /// <summary>
    /// Seeds the history when an edit opens. If the editor already shows text different from the
    /// opened value, the history gets two entries: the opened value with the caret at its end, then
    /// the shown text. Otherwise it holds one entry, the opened value with the editor's current
    /// selection. Opening "abc" while the editor shows "abcx" gives ["abc" caret 3, "abcx"], so one
    /// undo returns to "abc".
    /// </summary>
    private void InitializeEditorHistory(string originalText)
    {
        ClearEditorHistory();
        // A null opened value counts as empty for every later comparison and for the modified
        // flag.
        EditorOriginalText = originalText ?? string.Empty;

        EditorHistoryEntry editedSample = CaptureEditorHistoryEntry();
        if (!string.Equals(editedSample.Text, EditorOriginalText, StringComparison.Ordinal))
        {
            // Keep the opened value as the baseline entry so the current text is a
            // separate history step.
            AddEditorUndoEntry(new EditorHistoryEntry(EditorOriginalText, EditorOriginalText.Length, EditorOriginalText.Length));
        }

        AddEditorUndoEntry(string.Equals(editedSample.Text, EditorOriginalText, StringComparison.Ordinal)
            ? new EditorHistoryEntry(EditorOriginalText, editedSample.SelectionStart, editedSample.SelectionEnd)
            : editedSample);
        UpdateEditorModified(editedSample.Text);
    }

    /// <summary>
    /// Takes a snapshot of the editor's text and selection and either replaces the newest entry or
    /// appends a new one.
    /// </summary>
    private void RecordEditorHistory()
    {
        EditorHistoryEntry entry = CaptureEditorHistoryEntry();

        if (EditorUndoHistory.Count > 0 &&
            string.Equals(EditorUndoHistory[EditorUndoHistory.Count - 1].Text, entry.Text, StringComparison.Ordinal))
        {
            // A selection change is not a document change. Replace the current snapshot so
            // a selection event cannot discard redo history or consume another undo slot.
            EditorUndoHistory[EditorUndoHistory.Count - 1] = entry;
        }
        else
        {
            // A text change drops the redo list, since those steps were undone from an older text.
            EditorRedoHistory.Clear();
            AddEditorUndoEntry(entry);
        }

        UpdateEditorModified(entry.Text);
    }

    /// <summary>
    /// Reads text and selection from the native host into one entry.
    /// </summary>
    private EditorHistoryEntry CaptureEditorHistoryEntry()
    {
        NativeHost.GetEditorSelection(out int selectionStart, out int selectionEnd);
        return new EditorHistoryEntry(NativeHost.EditorText, selectionStart, selectionEnd);
    }

    /// <summary>
    /// Rewrites only the selection of the newest undo entry and keeps its text; does nothing on an
    /// empty history.
    /// </summary>
    private void UpdateCurrentEditorHistorySelection()
    {
        if (EditorUndoHistory.Count == 0)
        {
            return;
        }

        NativeHost.GetEditorSelection(out int selectionStart, out int selectionEnd);
        int index = EditorUndoHistory.Count - 1;
        EditorHistoryEntry previous = EditorUndoHistory[index];
        EditorUndoHistory[index] = new EditorHistoryEntry(previous.Text, selectionStart, selectionEnd);
    }

    /// <summary>
    /// Appends an entry and keeps EditorUndoCharacterCount equal to the summed text lengths of all
    /// undo entries. Trimming always removes index 1 while more than three entries exist and either
    /// the entry limit or the 2097152-character limit on intermediate entries is exceeded. For
    /// example, a baseline, four intermediate entries of 600,000 characters and two newest ones
    /// give 2,400,000 intermediate characters, so entry 1 goes and 1,800,000 remain, under the
    /// limit.
    /// </summary>
    private void AddEditorUndoEntry(EditorHistoryEntry entry)
    {
        EditorUndoHistory.Add(entry);
        EditorUndoCharacterCount += entry.Text.Length;

        while (EditorUndoHistory.Count > 3 &&
            (EditorUndoHistory.Count > EditorHistoryMaximumEntries ||
             EditorIntermediateHistoryCharacterCount() > 2097152L))
        {
            // Remove the oldest intermediate step. The original and current entries stay.
            EditorUndoCharacterCount -= EditorUndoHistory[1].Text.Length;
            EditorUndoHistory.RemoveAt(1);
        }
    }

    /// <summary>
    /// Counts the characters in entries other than the baseline and the two newest; zero with three
    /// or fewer entries, since none of those can be trimmed. This depends on the running total
    /// being exact, which holds because entry replacements elsewhere always keep the text.
    /// </summary>
    private long EditorIntermediateHistoryCharacterCount()
    {
        if (EditorUndoHistory.Count <= 3)
        {
            return 0;
        }

        return EditorUndoCharacterCount
            - EditorUndoHistory[0].Text.Length
            - EditorUndoHistory[EditorUndoHistory.Count - 2].Text.Length
            - EditorUndoHistory[EditorUndoHistory.Count - 1].Text.Length;
    }

    /// <summary>
    /// Moves the newest entry to the redo list and shows the one before it. At least two entries
    /// are required, so the baseline is never popped.
    /// </summary>
    private void UndoEditorText()
    {
        if (EditorUndoHistory.Count <= 1)
        {
            return;
        }

        int currentIndex = EditorUndoHistory.Count - 1;
        EditorHistoryEntry current = EditorUndoHistory[currentIndex];
        EditorUndoHistory.RemoveAt(currentIndex);
        EditorUndoCharacterCount -= current.Text.Length;
        EditorRedoHistory.Add(current);
        ApplyEditorHistoryEntry(EditorUndoHistory[EditorUndoHistory.Count - 1]);
    }

    /// <summary>
    /// Pops the latest redo entry back through AddEditorUndoEntry, so the size limits apply again,
    /// and then shows it.
    /// </summary>
    private void RedoEditorText()
    {
        if (EditorRedoHistory.Count == 0)
        {
            return;
        }

        int redoIndex = EditorRedoHistory.Count - 1;
        EditorHistoryEntry redo = EditorRedoHistory[redoIndex];
        EditorRedoHistory.RemoveAt(redoIndex);
        AddEditorUndoEntry(redo);
        ApplyEditorHistoryEntry(redo);
    }

    private void ApplyEditorHistoryEntry(EditorHistoryEntry entry)
    {
        // The flag is set only for the duration of SetEditorState and is reset in finally even if
        // that call throws.
        EditorHistoryApplying = true;
        try
        {
            NativeHost.SetEditorState(entry.Text, entry.SelectionStart, entry.SelectionEnd);
        }
        finally
        {
            EditorHistoryApplying = false;
        }

        UpdateEditorModified(entry.Text);
    }

    /// <summary>
    /// Modified means an ordinal difference from the opened value, so typing a character and
    /// deleting it again clears the flag.
    /// </summary>
    private void UpdateEditorModified(string currentText)
    {
        EditorModified = !string.Equals(currentText, EditorOriginalText, StringComparison.Ordinal);
    }

    /// <summary>
    /// Resets every history field, including the transaction depth and flag, and sets the baseline
    /// text to empty.
    /// </summary>
    private void ClearEditorHistory()
    {
        EditorUndoHistory.Clear();
        EditorRedoHistory.Clear();
        EditorOriginalText = string.Empty;
        EditorUndoCharacterCount = 0;
        EditorHistoryApplying = false;
        EditorHistoryTransactionDepth = 0;
        EditorHistoryChangedInTransaction = false;
    }

    /// <summary>
    /// Marks the editor for focus restore on activation, but only while an edit is open, not
    /// closing, the control is loaded and not cleaned up, and the editor is visible.
    /// </summary>
    internal void NativeEditorLeavingApplication()
    {
        if (IsEditingCell && !EditorClosing && IsLoaded && !IsCleanedUp && NativeHost.IsEditorVisible)
        {
            MarkEditorFocusForActivationRestore();
        }
    }

    /// <summary>
    /// Decides whether losing focus commits the edit. It returns early while no edit is open, while
    /// the editor is closing, or when focus is already back in the editor.
    /// </summary>
    internal void NativeEditorLostFocus(bool? movedOutsideProcess)
    {
        if (!IsEditingCell || EditorClosing || NativeHost.IsEditorFocused)
        {
            return;
        }

        // Focus counts as leaving the application when movedOutsideProcess is true, or when it is
        // null and an owner window exists but is inactive. A null with an active or missing owner
        // window commits instead.
        bool keepEditorOpen = (movedOutsideProcess == true ||
            (movedOutsideProcess == null && InputOwnerWindow != null && !InputOwnerWindow.IsActive)) &&
            IsLoaded && !IsCleanedUp && NativeHost.IsEditorVisible;
        if (keepEditorOpen)
        {
            MarkEditorFocusForActivationRestore();
        }
        else
        {
            ClearPendingEditorFocusRestore();
            // Any pending focus restore is cleared before the commit, so a later activation does
            // not refocus a closed editor.
            CommitEdit(false);
        }
    }

    internal void NativeEditorScrolledOut()
    {
        // Commits later at input priority; IsEditingCell is checked again inside the callback
        // because the edit may have ended before it runs.
        if (IsEditingCell)
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() => { if (IsEditingCell) CommitEdit(); }));
    }

    /// <summary>
    /// Under any ownership other than browsing every key goes to the application. Otherwise
    /// commands are tried before navigation and text keys, so Ctrl+A or Enter never reach the
    /// text-input test.
    /// </summary>
    private BrowsingKeyRoute RouteBrowsingKeyDown(Key key, ModifierKeys modifiers)
    {
        if (CurrentKeyboardOwnership != KeyboardOwnership.Browsing)
        {
            return BrowsingKeyRoute.Application;
        }

        if (TryExecuteBrowsingCommand(key, modifiers) || TryExecuteBrowsingNavigation(key, modifiers))
        {
            return BrowsingKeyRoute.GridAction;
        }

        if (!TableContentV4NativeHost.IsBrowsingTextInputKey(key, modifiers))
        {
            return BrowsingKeyRoute.Application;
        }

        return BrowsingKeyRoute.GridText;
    }

    private bool TryExecuteBrowsingCommand(Key key, ModifierKeys modifiers)
    {
        // Same masking as in the editing path, so each chord below needs an exact modifier match.
        ModifierKeys commands = modifiers & (ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Shift | ModifierKeys.Windows);
        if (key == Key.Escape && commands == ModifierKeys.None)
        {
            ResetRectangularSelection(false);
            Selection.Clear();
            NativeSelectionChanged();
            return true;
        }

        // Delete or Backspace, plain or with Ctrl, deletes rows in every view except the overview.
        if ((key == Key.Delete || key == Key.Back) && (commands == ModifierKeys.Control || commands == ModifierKeys.None) && Type != RowType.Overview)
        {
            DeleteRows();
            return true;
        }

        if (key == Key.C && commands == ModifierKeys.Control)
        {
            CopySelectedRows();
            return true;
        }

        if (key == Key.Insert && commands == ModifierKeys.Control)
        {
            CopySelectedRows();
            return true;
        }

        // Ctrl+Shift+C copies cell text, the rectangle if one exists or else the current cell
        // alone, while Ctrl+C and Ctrl+Insert copy whole rows.
        if (key == Key.C && commands == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            if (HasRectangularSelection)
                CopySelectedCells();
            else
                CopyCurrentCell();
            return true;
        }

        if (key == Key.V && commands == ModifierKeys.Control)
        {
            PasteRowsFromClipboard();
            return true;
        }

        if (key == Key.Insert && commands == ModifierKeys.Shift)
        {
            PasteRowsFromClipboard();
            return true;
        }

        if (key == Key.V && commands == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            PasteSelectedCells();
            return true;
        }

        if (key == Key.D && commands == ModifierKeys.Control)
        {
            DuplicateRows();
            return true;
        }

        if (key == Key.I && commands == ModifierKeys.Control)
        {
            AddEmptyRow();
            return true;
        }

        // Ctrl+A is consumed without selecting while IsAppendingData is set.
        if (key == Key.A && commands == ModifierKeys.Control)
        {
            if (!IsAppendingData)
            {
                ResetRectangularSelection(false);
                Selection.SelectAll(ResRows.Count, ResColumns.Count);
                NativeRectangularSelectionChanged();
            }
            return true;
        }

        if ((key == Key.Enter || key == Key.Return) && commands == ModifierKeys.Control)
        {
            ShowQuickLookCurrent();
            return true;
        }

        // In views other than Data and View, Alt+Enter falls through to the next branch, which
        // ignores modifiers on Enter, and begins editing instead.
        if ((key == Key.Enter || key == Key.Return) && commands == ModifierKeys.Alt)
        {
            if (Type == RowType.Data || Type == RowType.View)
            {
                ShowQuickSetCurrent();
                return true;
            }
        }

        // F2 needs no modifiers, but Enter arrives here with any leftover modifier. The rectangle
        // gets first claim on Enter through NativeConsumeRectangularEnter, and only then does
        // editing start on the current cell.
        if ((key == Key.F2 && commands == ModifierKeys.None) || key == Key.Return || key == Key.Enter)
        {
            if ((key == Key.Return || key == Key.Enter) && NativeConsumeRectangularEnter())
                return true;
            TableContentV4Cell selection = Selection.Current;
            if (selection.IsValid)
                NativeBeginEdit(selection.Row, selection.Column, null, false, false);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Moves the current cell for arrows, Home, End, Page Up, Page Down and Tab. Alt or Windows
    /// blocks all of them, and Tab accepts only Shift. Ctrl jumps to the grid edge, and Shift
    /// extends the selection for every key except Tab, where it moves backwards.
    /// </summary>
    private bool TryExecuteBrowsingNavigation(Key key, ModifierKeys modifiers)
    {
        ModifierKeys commands = modifiers & (ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Shift | ModifierKeys.Windows);
        bool navigationKey = key == Key.Left || key == Key.Right ||
            key == Key.Up || key == Key.Down || key == Key.Home ||
            key == Key.End || key == Key.Prior || key == Key.Next ||
            key == Key.Tab;
        if (!navigationKey || (commands & (ModifierKeys.Alt | ModifierKeys.Windows)) != 0 ||
            (key == Key.Tab && (commands & ~ModifierKeys.Shift) != 0))
            return false;

        TableContentV4Cell cell = Selection.Current;
        if (HasRectangularSelection)
        {
            TableContentV4RectangularSelectionState state = NativeRectangularSelectionState;
            // Continue keyboard navigation from the moving corner of the rectangle.
            cell = new TableContentV4Cell(state.ActiveRow, state.ActiveColumn);
        }
        // With no current cell, plain Up selects the last row and plain Down the first, consuming
        // the key. Other keys start from (0, 0) and then apply their move, so Right with nothing
        // selected ends on (0, 1).
        if (!cell.IsValid && ResRows.Count > 0 && ResColumns.Count > 0 && commands == ModifierKeys.None &&
            (key == Key.Up || key == Key.Down))
        {
            SelectAndReveal(key == Key.Down ? 0 : ResRows.Count - 1, 0, false);
            return true;
        }
        if (!cell.IsValid && ResRows.Count > 0 && ResColumns.Count > 0)
        {
            SelectAndReveal(0, 0, false);
            cell = Selection.Current;
        }
        // Still invalid only when the grid has no rows or columns; the key is then left unhandled.
        if (!cell.IsValid)
            return false;

        int row = cell.Row;
        int column = cell.Column;
        switch (key)
        {
            case Key.Left: column = (modifiers & ModifierKeys.Control) != 0 ? 0 : column - 1; break;
            case Key.Right: column = (modifiers & ModifierKeys.Control) != 0 ? ResColumns.Count - 1 : column + 1; break;
            case Key.Up: row = (modifiers & ModifierKeys.Control) != 0 ? 0 : row - 1; break;
            case Key.Down: row = (modifiers & ModifierKeys.Control) != 0 ? ResRows.Count - 1 : row + 1; break;
            case Key.Home: column = 0; if ((modifiers & ModifierKeys.Control) != 0) row = 0; break;
            case Key.End: column = ResColumns.Count - 1; if ((modifiers & ModifierKeys.Control) != 0) row = ResRows.Count - 1; break;
            // Pages move one row less than the visible count and at least one row: with 20 visible
            // rows Page Down moves 19 rows.
            case Key.Prior: row -= Math.Max(1, NativeHost.VisibleRowCount - 1); break;
            case Key.Next: row += Math.Max(1, NativeHost.VisibleRowCount - 1); break;
            case Key.Tab:
                column += (modifiers & ModifierKeys.Shift) != 0 ? -1 : 1;
                if (column < 0)
                {
                    column = ResColumns.Count - 1;
                    row--;
                }
                else if (column >= ResColumns.Count)
                {
                    column = 0;
                    row++;
                }
                break;
            default: return false;
        }

        // Targets past the edges are clamped by SelectAndReveal, so Up on row 0 stays on row 0.
        SelectAndReveal(row, column, (modifiers & ModifierKeys.Shift) != 0 && key != Key.Tab);
        return true;
    }

    /// <summary>
    /// Clamps the target into the grid, selects it and scrolls it into view; does nothing on an
    /// empty grid. When extending an existing rectangle, the anchor stays put and the rectangle
    /// spans anchor to target. For example, anchor (2, 3) and target (5, 1) give rows 2–5 and
    /// columns 1–3 with the column direction reversed. Otherwise the rectangle collapses to the
    /// target cell.
    /// </summary>
    private void SelectAndReveal(int row, int column, bool extend)
    {
        if (ResRows.Count == 0 || ResColumns.Count == 0)
            return;
        row = Math.Max(0, Math.Min(ResRows.Count - 1, row));
        column = Math.Max(0, Math.Min(ResColumns.Count - 1, column));
        Selection.Select(row, column, ResRows.Count, ResColumns.Count, extend, false);
        if (extend && HasRectangularSelection)
        {
            TableContentV4RectangularSelectionState previous = NativeRectangularSelectionState;
            SetRectangularSelection(Math.Min(previous.AnchorRow, row), Math.Max(previous.AnchorRow, row),
                Math.Min(previous.AnchorColumn, column), Math.Max(previous.AnchorColumn, column), row, column,
                row < previous.AnchorRow, column < previous.AnchorColumn, true);
        }
        else
        {
            SetSingleRectangularSelection(row, column);
        }
        NativeHost.EnsureCellVisible(row, column);
        NativeRectangularSelectionChanged();
    }

    /// <summary>
    /// Closes the editor without committing; does nothing when no edit is open.
    /// </summary>
    public void CancelEdit()
    {
        if (!IsEditingCell)
            return;
        CloseEditor();
    }

    private void CancelPendingEditForDataReplacement()
    {
        if (!IsEditingCell)
        {
            return;
        }

        CancelEdit();
    }

    private void CloseEditor(bool focusGrid = true)
    {
        ClearPendingEditorFocusRestore();
        // EditorClosing stays true for the whole teardown, so NativeEditorLostFocus and
        // NativeEditorLeavingApplication return early if called while the host hides the editor;
        // finally resets it even if hiding throws.
        EditorClosing = true;
        try
        {
            IsEditingCell = false;
            EditorModified = false;
            EditorInitializing = false;
            ClearEditorHistory();
            EditingRow = null;
            EditingColumn = null;
            // (-1, -1) marks that no cell is being edited.
            EditingCell = new TableContentV4Cell(-1, -1);
            NativeHost.HideEditor(focusGrid, true);
        }
        finally
        {
            EditorClosing = false;
        }
    }

    /// <summary>
    /// In the overview only the "comment" column is editable, and only when the row resolves to an
    /// item. Elsewhere every column is editable except foreign_key, Oracle's ROWID in data views,
    /// the trigger "created" column and the check "column_name" column.
    /// </summary>
    private bool CanEditCell(RowInterface row, ColumnInterface column)
    {
        if (Type == RowType.Overview)
            return column.Name == "comment" && ResolveOverviewItem(row) != null;
        if (Type == RowType.Data && DatabaseSv.database?.Driver() == Source.Models.SQLDriver.Oracle && column.Name == "ROWID")
            return false;
        if (Type == RowType.Trigger && column.Name == "created")
            return false;
        if (Type == RowType.Check && column.Name == "column_name")
            return false;
        return column.Name != "foreign_key";
    }

    /// <summary>
    /// The resolver is asked first. The fallback takes the first table whose name matches the row's
    /// raw name, and matches the schema only when the row has one, so a null schema accepts any
    /// schema; null when nothing matches.
    /// </summary>
    private SQLItem ResolveOverviewItem(RowInterface row)
    {
        var resolved = OverviewItemResolver?.Invoke(row);
        if (resolved != null)
            return resolved;
        var name = row.Raw("name");
        var schema = row.Raw("schema");
        return DatabaseSv.Tables.FirstOrDefault(candidate =>
            candidate.Name == name && (schema == null || candidate.Schema == schema));
    }

    /// <summary>
    /// Reads the value through the column's Index rather than its display position, copies null as
    /// an empty string, and does nothing when the current cell is invalid or out of range.
    /// </summary>
    private void CopyCurrentCell()
    {
        TableContentV4Cell selection = Selection.Current;
        if (selection.IsValid && selection.Row < ResRows.Count && selection.Column < ResColumns.Count)
            Source.Service.SystemService.TrySaveToClipboard(ResRows[selection.Row].LastRaw(ResColumns[selection.Column].Index) ?? string.Empty);
    }

    private void CopySelectedRows()
    {
        // Copies the selected rows as tab-separated text.
        CopyRows("\t", false, false);
    }

    internal bool HasRectangularSelection => HasRectangularSelectionState;

    /// <summary>
    /// Interlocked.Read gives an atomic 64-bit read, which plain long reads do not guarantee in a
    /// 32-bit process.
    /// </summary>
    internal long CurrentRectangularSelectionGeneration => Interlocked.Read(ref RectangularSelectionGeneration);

    /// <summary>
    /// Builds a new state value from the current fields each time it is read, so a caller's copy
    /// does not follow later changes.
    /// </summary>
    internal TableContentV4RectangularSelectionState NativeRectangularSelectionState =>
        new TableContentV4RectangularSelectionState(
            HasRectangularSelectionState,
            RectangularSelectionTop,
            RectangularSelectionBottom,
            RectangularSelectionLeft,
            RectangularSelectionRight,
            RectangularSelectionAnchorRow,
            RectangularSelectionAnchorColumn,
            RectangularSelectionActiveRow,
            RectangularSelectionActiveColumn,
            RectangularSelectionRowReversed,
            RectangularSelectionColumnReversed,
            CurrentRectangularSelectionGeneration);

    /// <summary>
    /// Starts a pointer press on a cell. It returns false when a pending commit fails or the cell
    /// is out of bounds. Ctrl or Shift clicks set beginRowSelection, drop the rectangle and also
    /// return false. A plain click selects the cell and starts a Create drag anchored there,
    /// returning true so the caller tracks the pointer.
    /// </summary>
    internal bool NativeBeginCellPointer(int row, int column, ModifierKeys modifiers, out bool beginRowSelection)
    {
        beginRowSelection = false;
        if (IsEditingCell && !CommitEdit())
            return false;
        if (!IsCellInBounds(row, column))
            return false;

        // Ctrl-click and Shift-click keep the row-oriented selection.
        // Plain clicks become rectangular-cell anchors and may later
        // grow into a drag rectangle.
        if ((modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0)
        {
            beginRowSelection = true;
            ResetRectangularSelection(false);
            Selection.Select(row, column, ResRows.Count, ResColumns.Count,
                (modifiers & ModifierKeys.Shift) != 0, (modifiers & ModifierKeys.Control) != 0);
            NativeRectangularSelectionChanged();
            return false;
        }

        Selection.Select(row, column, ResRows.Count, ResColumns.Count, false, false);
        SetSingleRectangularSelection(row, column);
        RectangularSelectionPointerActive = true;
        RectangularSelectionDidDrag = false;
        RectangularSelectionDragMode = TableContentV4RectangularDragMode.Create;
        RectangularSelectionFixedRow = row;
        RectangularSelectionFixedColumn = column;
        NativeHost.InvalidateGrid();
        return true;
    }

    /// <summary>
    /// Starts dragging an edge or corner of the existing rectangle. The rectangle edges are saved,
    /// and the fixed row and column are the opposite edges: dragging the top of rows 2–6 fixes row
    /// 6, so moving the pointer to row 8 later yields rows 6–8.
    /// </summary>
    internal bool NativeBeginRectangularResize(TableContentV4RectangularDragMode mode)
    {
        if (!HasRectangularSelectionState || mode == TableContentV4RectangularDragMode.None ||
            mode == TableContentV4RectangularDragMode.Create)
            return false;
        if (IsEditingCell && !CommitEdit())
            return false;

        RectangularSelectionPointerActive = true;
        RectangularSelectionDidDrag = false;
        RectangularSelectionDragMode = mode;
        RectangularSelectionFixedTop = RectangularSelectionTop;
        RectangularSelectionFixedBottom = RectangularSelectionBottom;
        RectangularSelectionFixedLeft = RectangularSelectionLeft;
        RectangularSelectionFixedRight = RectangularSelectionRight;
        RectangularSelectionFixedRow = mode == TableContentV4RectangularDragMode.ResizeTop ||
            mode == TableContentV4RectangularDragMode.ResizeTopLeft ||
            mode == TableContentV4RectangularDragMode.ResizeTopRight ? RectangularSelectionBottom :
            mode == TableContentV4RectangularDragMode.ResizeBottom ||
            mode == TableContentV4RectangularDragMode.ResizeBottomLeft ||
            mode == TableContentV4RectangularDragMode.ResizeBottomRight ? RectangularSelectionTop :
            RectangularSelectionActiveRow;
        RectangularSelectionFixedColumn = mode == TableContentV4RectangularDragMode.ResizeLeft ||
            mode == TableContentV4RectangularDragMode.ResizeTopLeft ||
            mode == TableContentV4RectangularDragMode.ResizeBottomLeft ? RectangularSelectionRight :
            mode == TableContentV4RectangularDragMode.ResizeRight ||
            mode == TableContentV4RectangularDragMode.ResizeTopRight ||
            mode == TableContentV4RectangularDragMode.ResizeBottomRight ? RectangularSelectionLeft :
            RectangularSelectionActiveColumn;
        return true;
    }

    /// <summary>
    /// Updates the rectangle while a drag is active; pointer positions outside the grid are
    /// ignored. Create and corner modes span the fixed cell to the pointer. Edge modes change one
    /// axis only and keep the other axis's edges, active cell and direction from before the drag.
    /// </summary>
    internal void NativeUpdateRectangularPointer(int row, int column)
    {
        if (!RectangularSelectionPointerActive || !IsCellInBounds(row, column))
            return;

        int top = RectangularSelectionFixedTop;
        int bottom = RectangularSelectionFixedBottom;
        int left = RectangularSelectionFixedLeft;
        int right = RectangularSelectionFixedRight;
        int activeRow = row;
        int activeColumn = column;
        // A direction is reversed when the pointer lies above or left of the fixed cell, e.g.
        // fixed row 6 and pointer row 3.
        bool rowReversed = activeRow < RectangularSelectionFixedRow;
        bool columnReversed = activeColumn < RectangularSelectionFixedColumn;

        switch (RectangularSelectionDragMode)
        {
            case TableContentV4RectangularDragMode.Create:
                top = Math.Min(RectangularSelectionFixedRow, row);
                bottom = Math.Max(RectangularSelectionFixedRow, row);
                left = Math.Min(RectangularSelectionFixedColumn, column);
                right = Math.Max(RectangularSelectionFixedColumn, column);
                break;
            case TableContentV4RectangularDragMode.ResizeTop:
            case TableContentV4RectangularDragMode.ResizeBottom:
                top = Math.Min(RectangularSelectionFixedRow, row);
                bottom = Math.Max(RectangularSelectionFixedRow, row);
                left = RectangularSelectionFixedLeft;
                right = RectangularSelectionFixedRight;
                activeColumn = RectangularSelectionActiveColumn;
                columnReversed = RectangularSelectionColumnReversed;
                break;
            case TableContentV4RectangularDragMode.ResizeLeft:
            case TableContentV4RectangularDragMode.ResizeRight:
                top = RectangularSelectionFixedTop;
                bottom = RectangularSelectionFixedBottom;
                left = Math.Min(RectangularSelectionFixedColumn, column);
                right = Math.Max(RectangularSelectionFixedColumn, column);
                activeRow = RectangularSelectionActiveRow;
                rowReversed = RectangularSelectionRowReversed;
                break;
            default:
                top = Math.Min(RectangularSelectionFixedRow, row);
                bottom = Math.Max(RectangularSelectionFixedRow, row);
                left = Math.Min(RectangularSelectionFixedColumn, column);
                right = Math.Max(RectangularSelectionFixedColumn, column);
                break;
        }

        // Set on every in-bounds update, including a move back to the starting cell.
        RectangularSelectionDidDrag = true;
        SetRectangularSelection(top, bottom, left, right, activeRow, activeColumn,
            rowReversed, columnReversed, true);
        Selection.SelectRange(top, bottom, activeRow, activeColumn,
            ResRows.Count, ResColumns.Count, RectangularSelectionAnchorRow);
        NativeHost.InvalidateGrid();
    }

    /// <summary>
    /// Ends a drag, clears the pointer state and syncs the row selection to the final rectangle.
    /// </summary>
    internal void NativeFinishRectangularPointer()
    {
        if (!RectangularSelectionPointerActive)
            return;
        // Read before the flags are reset; when no update happened, as with a plain click,
        // RectangularSelectionOwnsRowRange is cleared below.
        bool draggedRectangularHeaders = RectangularSelectionDidDrag;
        RectangularSelectionPointerActive = false;
        RectangularSelectionDidDrag = false;
        RectangularSelectionDragMode = TableContentV4RectangularDragMode.None;
        ClearRectangularFixedGeometry();
        if (HasRectangularSelectionState)
        {
            Selection.SelectRange(RectangularSelectionTop, RectangularSelectionBottom,
                RectangularSelectionActiveRow, RectangularSelectionActiveColumn,
                ResRows.Count, ResColumns.Count, RectangularSelectionAnchorRow);
            if (!draggedRectangularHeaders)
            {
                RectangularSelectionOwnsRowRange = false;
            }
            NativeRectangularSelectionChanged();
        }
    }

    /// <summary>
    /// Abandons a drag without the final row-selection sync, leaving the rectangle as the last
    /// update set it, and notifies only when asked.
    /// </summary>
    internal void NativeCancelRectangularPointer(bool notify)
    {
        if (!RectangularSelectionPointerActive)
            return;
        RectangularSelectionPointerActive = false;
        RectangularSelectionDidDrag = false;
        RectangularSelectionDragMode = TableContentV4RectangularDragMode.None;
        ClearRectangularFixedGeometry();
        if (notify)
            NativeRectangularSelectionChanged();
    }

    /// <summary>
    /// Prepares the selection for a context menu. A click inside the rectangle only moves the
    /// current cell. Otherwise the rectangle collapses to the clicked cell, and the row selection
    /// is replaced unless the clicked row was already selected.
    /// </summary>
    internal void NativePrepareRectangularContextMenu(int row, int column)
    {
        if (!IsCellInBounds(row, column))
            return;

        if (HasRectangularSelectionState && NativeRectangularSelectionState.Contains(row, column))
        {
            Selection.MoveCurrent(row, column);
            NativeHost.InvalidateGrid();
            return;
        }

        bool clickedSelectedRow = Selection.ContainsRow(row);
        SetSingleRectangularSelection(row, column);
        if (clickedSelectedRow)
        {
            // Keep an existing row selection and only move the current cell
            // when the context menu opens inside that rowset.
            Selection.MoveCurrent(row, column);
        }
        else
        {
            Selection.Select(row, column, ResRows.Count, ResColumns.Count, false, false);
        }
        NativeRectangularSelectionChanged();
    }

    /// <summary>
    /// Collapses both the row selection and the rectangle to one in-bounds cell, then either
    /// notifies listeners or only repaints the grid.
    /// </summary>
    internal void NativeCollapseRectangularSelectionToCell(int row, int column, bool notify)
    {
        if (!IsCellInBounds(row, column))
            return;
        Selection.Select(row, column, ResRows.Count, ResColumns.Count, false, false);
        SetSingleRectangularSelection(row, column);
        if (notify)
            NativeRectangularSelectionChanged();
        else
            NativeHost.InvalidateGrid();
    }
}
