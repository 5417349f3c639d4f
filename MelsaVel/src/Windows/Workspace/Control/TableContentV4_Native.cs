/*
 * Handles the TableContentV4 grid's selection anchors, data loading, column and row filtering,
 * column width caching, and binary cell file actions. When data or visible columns change, the
 * last selected cell's row and column indexes are captured first and passed back to
 * RestoreSelectedCell afterwards. Column filtering keeps two lists: UnfilteredColumns holds the
 * complete ordered set while a filter is active, and ResColumns holds what is shown, picked by
 * name from ActiveVisibleColumnNames. Binary edits first check editability, then encode the bytes,
 * then record undo, write the row and queue a table update, and finally invalidate the grid and
 * raise change events.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Workspace.Control;
using Microsoft.Win32;
using SkiaSharp;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Windows.Workspace.Control;

public sealed partial class TableContentV4
{
    internal void RestoreSelectionAnchor(TableContentV4SelectionAnchor selectionAnchor)
    {
        // Passing final: true means the stored cell is restored even when it now lies outside the
        // grid's bounds.
        ResolveSelectionAnchor(selectionAnchor, final: true);
    }

    internal TableContentV4SelectionAnchor? CaptureLastSelectionAnchor()
    {
        // The revision is read before the selection is captured, so the anchor records the
        // selection state it was taken from; the method returns null when there is no last
        // selection.
        var revision = SelectionRevision;
        if (!TryCaptureLastSelection(out var row, out var column)) return null;
        return new TableContentV4SelectionAnchor(row, column, revision);
    }

    /// <summary>
    /// Returns true when the anchor is settled and false only when it is still pending. An anchor
    /// whose revision no longer matches, or one met while SelectedIndex is already set, is dropped
    /// as settled. Example: an anchor at row 120, column 2 with only 50 rows loaded returns false
    /// when final is false, but with final true RestoreSelectedCell still receives row 120.
    /// </summary>
    private bool ResolveSelectionAnchor(TableContentV4SelectionAnchor selectionAnchor, bool final)
    {
        if (selectionAnchor.Revision != SelectionRevision || SelectedIndex >= 0) return true;
        if (IsCellInBounds(selectionAnchor.Row, selectionAnchor.Column))
        {
            RestoreSelectedCell(selectionAnchor.Row, selectionAnchor.Column);
            return true;
        }
        // When the cell is out of bounds and the call is not final, this reports the anchor as
        // unresolved instead of restoring it.
        if (!final) return false;
        RestoreSelectedCell(selectionAnchor.Row, selectionAnchor.Column);
        return true;
    }

    /// <summary>
    /// Nothing happens unless more than one cell is selected and a last selection can be captured.
    /// </summary>
    private void CollapseMultipleSelectionToLast()
    {
        if (!HasMultipleSelection || !TryCaptureLastSelection(out var row, out var column)) return;
        RestoreSelectedCell(row, column);
    }

    public System.Collections.IList SelectedItems
    {
        get
        {
            // This property and OrderedSelectedItems both return SelectedRowsSnapshot(), so the
            // two yield the same rows in the same order.
            return SelectedRowsSnapshot();
        }
    }

    public System.Collections.IList OrderedSelectedItems
    {
        get
        {
            return SelectedRowsSnapshot();
        }
    }

    internal int EffectiveSelectedRowCount => SelectedRowCount;

    internal IList EffectiveSelectedItems => SelectedRowsSnapshot();

    public int TotalRows()
    {
        return this.ResRows.Count;
    }

    public double GetColumnWidth(int columnIndex)
    {
        // Any index outside ColumnLayout, such as -1 or ColumnLayout.Count, yields 0 instead of
        // throwing.
        return columnIndex >= 0 && columnIndex < ColumnLayout.Count ? ColumnLayout[columnIndex] : 0;
    }

    public void LoadData(MelsaVel.Source.Drivers.SQL.Interfaces.QueryResultInterface? result)
    {
        // A null result passes an empty column list, and the overload then returns right after
        // cleanup.
        LoadData(result, result?.Columns ?? new());
    }

    public void LoadData(
        MelsaVel.Source.Drivers.SQL.Interfaces.QueryResultInterface? result,
        List<MelsaVel.Source.Drivers.SQL.Interfaces.ColumnInterface> columns)
    {
        // The selected cell is captured before CleanUpData. It is later reapplied by index, so it
        // lands on whatever row and column occupy that position in the new data.
        var hasSelectionAnchor = TryCaptureLastSelection(
            out var anchorRow,
            out var anchorColumn);

        CleanUpData();
        // A null result leaves the grid cleaned and empty, and no selection is restored.
        if (result == null) return;
        // This is a reference comparison. PrepareRows runs only when the caller supplied a column
        // list other than result.Columns itself.
        if (result.Columns != null && columns != result.Columns)
        {
            PrepareRows(result.Columns, result.Rows);
        }
        AppendData(columns, result.Rows);
        if (hasSelectionAnchor)
        {
            RestoreSelectedCell(anchorRow, anchorColumn);
        }
    }

    public void NotifyRowDataChanged()
    {
        RowDataChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ReloadStructureRowVisual(RowInterface targetRow)
    {
        // Rows not found in ResRows are ignored, so a stale row reference never redraws the grid
        // or raises events.
        if (!ResRows.Contains(targetRow)) return;
        NativeHost.InvalidateGrid();
        NotifyRowDataChanged();
    }
    public void UpdateSelectedStateIfNeeded()
    {
        if (Selection.Current.IsValid)
        {
            NativeHost.FocusGrid();
        }
    }

    public void CancelPendingAppendQueue()
    {
        // The lock guards both the queue and AppendDrainScheduled. Every queued append's
        // completion is set to false, so anything awaiting it gets a result instead of waiting.
        // CompletePendingFinishCompletions runs after the lock is released.
        lock (AppendSync)
        {
            while (PendingAppends.Count > 0)
            {
                PendingAppends.Dequeue().Completion.TrySetResult(false);
            }

            AppendDrainScheduled = false;
        }
        CompletePendingFinishCompletions();
    }

    public void PrepareRowsForReloadAppend()
    {
        // Pending edits, detached pending rows, queued appends and the sort are all cancelled
        // before ResRows is cleared. LocalFilterRows is reset so the next local filter snapshots
        // the new rows. DataGeneration is incremented atomically, so any saved generation compared
        // against it shows a change.
        if (IsCleanedUp) return;
        CancelPendingEditForDataReplacement();
        DetachCompactPendingRowsFromSources();
        CancelPendingAppendQueue();
        CancelPendingSort();
        RefreshColumnMetadataOnNextAppend = true;
        this.ResRows.Clear();
        LocalFilterRows = null;
        NativeResetRectangularSelection(false);
        Selection.Clear();
        Interlocked.Increment(ref DataGeneration);
    }

    public void ColumnFilterHandler(object? sender)
    {
        // The sender must be a list of visible column names; an empty list clears the filter. The
        // first non-empty filter saves the current ResColumns as the complete set. Example: with
        // columns A, B, C and visible [C, A], ResColumns becomes A, C, following the complete
        // set's order rather than the list's.
        if (sender is not List<string> visible) return;
        if (visible.Count > 0 && UnfilteredColumns == null)
        {
            UnfilteredColumns = ResColumns.ToList();
        }
        var complete = CompleteColumnSet.ToList();
        ActiveVisibleColumnNames = visible.Count == 0
            ? null
            : new(visible, StringComparer.Ordinal);
        var nextColumns = VisibleColumnsFrom(complete);
        // If nothing would change, widths and selection are left untouched. When the filter is
        // being cleared, the saved complete set is still dropped here.
        if (AreColumnsAlreadyVisible(nextColumns))
        {
            if (ActiveVisibleColumnNames == null) UnfilteredColumns = null;
            return;
        }

        // Widths are snapshotted by key before ResColumns is replaced, so columns that become
        // hidden keep their last width.
        CachedColumnSize = BuildCurrentColumnSizes();
        // The anchor is a pair of indexes, so after the column change the same column index may
        // refer to a different column.
        var hasSelectionAnchor = TryCaptureLastSelection(
            out var anchorRow,
            out var anchorColumn);
        NativeResetRectangularSelection(false);
        Selection.Clear();
        ResColumns.Clear();
        ResColumns.AddRange(nextColumns);
        if (ActiveVisibleColumnNames == null)
        {
            // Restoring non-filtered visibility makes the current order the
            // complete canonical schema again.
            UnfilteredColumns = null;
        }
        RebuildColumnLayout();
        if (hasSelectionAnchor)
        {
            RestoreSelectedCell(anchorRow, anchorColumn);
        }
    }

    /// <summary>
    /// This is the complete ordered schema: UnfilteredColumns while a filter is active, otherwise
    /// the visible ResColumns.
    /// </summary>
    private IReadOnlyList<ColumnInterface> CompleteColumnSet =>
        UnfilteredColumns ?? ResColumns;

    private List<ColumnInterface> VisibleColumnsFrom(
        IEnumerable<ColumnInterface> columns)
    {
        // The result keeps the order of the input columns; ActiveVisibleColumnNames only decides
        // membership.
        return ActiveVisibleColumnNames == null
            ? columns.ToList()
            : columns.Where(column => ActiveVisibleColumnNames.Contains(column.Name))
                .ToList();
    }

    /// <summary>
    /// With a filter active, names missing from the new column set are removed from
    /// ActiveVisibleColumnNames, and new columns absent from it stay hidden. Example: visible {A,
    /// C} with new columns A, B, D leaves visible {A}, and ResColumns holds only A.
    /// </summary>
    private void InstallCompleteColumnSet(List<ColumnInterface> columns)
    {
        ResColumns.Clear();
        if (ActiveVisibleColumnNames == null)
        {
            UnfilteredColumns = null;
            ResColumns.AddRange(columns);
            return;
        }

        var complete = new HashSet<string>(columns.Select(column => column.Name), StringComparer.Ordinal);
        ActiveVisibleColumnNames.IntersectWith(complete);
        UnfilteredColumns = columns;
        ResColumns.AddRange(VisibleColumnsFrom(columns));
    }

    /// <summary>
    /// Assumes ResColumns holds exactly the visible columns, in their current order. Example:
    /// complete A, B, C, D, visible {A, C}, ResColumns reordered to C, A gives complete C, B, A, D.
    /// </summary>
    private void FoldVisibleColumnOrderIntoCompleteSet()
    {
        if (UnfilteredColumns == null || ActiveVisibleColumnNames == null)
        {
            return;
        }

        // Keep every hidden column in its previous canonical slot and only
        // write the current visible order into the visible slots.
        var nextVisible = 0;
        for (var i = 0; i < UnfilteredColumns.Count; i++)
        {
            if (ActiveVisibleColumnNames.Contains(UnfilteredColumns[i].Name))
            {
                UnfilteredColumns[i] = ResColumns[nextVisible++];
            }
        }
    }

    private bool AreColumnsAlreadyVisible(
        IReadOnlyCollection<ColumnInterface> columns)
    {
        // The comparison is order-sensitive, so the same columns in a new order count as a change.
        return ResColumns.SequenceEqual(columns);
    }

    public void ColumnFilterHandler(object? sender, EventArgs e)
    {
        ColumnFilterHandler(sender);
    }

    public void FilterLocalRows(string? keyword)
    {
        // The selected cell is captured before ResRows is replaced.
        if (!AllowLocalFilter) return;
        var hasSelectionAnchor = TryCaptureLastSelection(out var anchorRow, out var anchorColumn);
        // The first call snapshots ResRows. Later calls filter that snapshot rather than the
        // current rows, so keywords do not narrow results cumulatively.
        LocalFilterRows ??= ResRows.ToList();
        LocalFilterKeyword = keyword ?? string.Empty;
        ResRows.Clear();
        // A null or empty keyword restores every snapshotted row. Check rows use CheckRowMatches.
        // Other rows keep only those whose "column_name" value exists and scores non-zero against
        // the keyword.
        ResRows.AddRange(string.IsNullOrEmpty(LocalFilterKeyword)
            ? LocalFilterRows
            : LocalFilterRows.Where(filterRow => Type == RowType.Check
                ? CheckRowMatches(filterRow, LocalFilterKeyword)
                : filterRow.Raw("column_name") is { } s
                && StringUtils.Score(s, LocalFilterKeyword) != 0));
        NativeResetRectangularSelection(false);
        Selection.Clear();
        NativeHost.DataChanged(false, true);
        if (hasSelectionAnchor)
        {
            RestoreSelectedCell(anchorRow, anchorColumn);
        }

        RenderedRowsChanged?.Invoke(this, EventArgs.Empty);
    }

    public void CacheColumnSizesAndWidths()
    {
        CachedColumnSize = BuildCurrentColumnSizes();
        CachedColumnPosition = BuildCurrentColumnPositions();
    }

    private Dictionary<string, DataGridLength> BuildCurrentColumnSizes()
    {
        // Cached widths are copied first for every column in the complete set, so hidden columns
        // keep theirs. Live pixel widths of the visible columns then overwrite them, up to the
        // shorter of ResColumns and ColumnLayout.
        var sizes = new Dictionary<string, DataGridLength>();
        foreach (var column in CompleteColumnSet)
        {
            var key = ColumnCacheKey(column);
            if (CachedColumnSize.TryGetValue(key, out var width)) sizes[key] = width;
        }
        for (var i = 0; i < ResColumns.Count && i < ColumnLayout.Count; i++)
        {
            sizes[ColumnCacheKey(ResColumns[i])] =
                new(ColumnLayout[i], DataGridLengthUnitType.Pixel);
        }
        return sizes;
    }

    private Dictionary<string, int> BuildCurrentColumnPositions()
    {
        // Positions are indexes in the complete set, hidden columns included.
        var positions = new Dictionary<string, int>();
        var complete = CompleteColumnSet;
        for (var i = 0; i < complete.Count; i++) positions[ColumnCacheKey(complete[i])] = i;
        return positions;
    }

    internal void NativeHorizontalOffsetChanged(double offsetDip)
    {
        HorizontalScrollChanged?.Invoke(offsetDip);
    }

    internal void RaiseColumnDisplayIndexChanged()
    {
        // A placeholder DataGridTextColumn is passed because the event arguments require a column;
        // it is not any of the grid's columns.
        CanShowResetColumnLayoutButton = true;
        ColumnDisplayIndexChanged?.Invoke(
            this,
            new DataGridColumnEventArgs(new DataGridTextColumn()));
    }

    internal void RaiseOverviewOpenItem(SQLItem item)
    {
        OverviewOpenItemEvent?.Invoke(item, EventArgs.Empty);
    }
    /// <summary>
    /// Falls back to SQLDriver.Unknown when there is no database service or database.
    /// </summary>
    private SQLDriver CurrentDriver => DatabaseSv?.database?.Driver() ?? SQLDriver.Unknown;

    internal bool IsBinaryFileColumn(ColumnInterface column) =>
        BinaryCellData.IsFileColumn(column, CurrentDriver);

    private void OpenBinaryCellAction(int rowIndex, int columnIndex)
    {
        var row = ResRows[rowIndex];
        var column = ResColumns[columnIndex];
        // Each menu entry is enabled according to whether the cell holds a value and whether it
        // can be edited. Hex editing also opens on an empty but editable cell.
        var hasValue = BinaryCellHasValue(row, column);
        var canEdit = CanEditBinaryCell(row, column);

        var menu = new ContextMenu();
        menu.Items.Add(Item("Quick_look_editor",
            () => ShowBinaryQuickLook(rowIndex, columnIndex, BinaryQuickLookMode.Preview),
            enabled: hasValue));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Save_as_dots", () => SaveBinaryCellToFile(row, column), enabled: hasValue));
        menu.Items.Add(Item("Add_a_file_dots", () => LoadBinaryCellFromFile(row, column), enabled: canEdit));
        menu.Items.Add(Item("Edit_hex_dots",
            () => ShowBinaryQuickLook(rowIndex, columnIndex, BinaryQuickLookMode.Hex),
            enabled: hasValue || canEdit));
        menu.Items.Add(new Separator());
        menu.Items.Add(ItemWithHeader(Localizer.Localized("NULL"), () => SetCurrentValue("NULL"), enabled: canEdit));
        menu.Items.Add(ItemWithHeader(Localizer.Localized("DEFAULT"), () => SetCurrentValue("DEFAULT"), enabled: canEdit));

        OpenContextMenuAt(
            PrepareContextMenu(menu),
            NativeHost.CellBottomLeftDip(rowIndex, columnIndex));
    }

    private static bool BinaryCellHasValue(RowInterface row, ColumnInterface column) =>
        BinaryCellData.TryGetHead(row, column, 0, out _, out _, out _);

    internal bool CanEditBinaryCell(RowInterface row, ColumnInterface column)
    {
        // Editing is refused when the grid is read-only or sits inside a QuickLookWindow.
        // Otherwise it needs a resolved table that is either a Data table or a View whose table
        // type is "view".
        if (IsReadOnly || Window.GetWindow(this) is QuickLookWindow) return false;
        var queryTable = GetQueryTable(column);
        return queryTable.Table != null && (
            queryTable.Type == RowType.Data ||
            (queryTable.Type == RowType.View && queryTable.Table.Type == "view"));
    }

    private void ShowBinaryQuickLook(
        int rowIndex,
        int columnIndex,
        BinaryQuickLookMode mode)
    {
        // Invalid indexes return silently, and so does a failed commit of an in-progress edit.
        // Missing bytes are shown as an empty array. The owner window is dimmed until the quick
        // look closes, and edits are written back only when the cell is editable.
        CancelPendingSort();

        if (rowIndex < 0 || rowIndex >= ResRows.Count ||
            columnIndex < 0 || columnIndex >= ResColumns.Count) return;
        if (IsEditingCell && !CommitEdit(false)) return;
        var row = ResRows[rowIndex];
        var column = ResColumns[columnIndex];
        var bytes = BinaryCellData.GetBytes(row, column) ?? [];
        var editable = CanEditBinaryCell(row, column);
        var parent = Window.GetWindow(this);
        if (parent != null) parent.Opacity = 0.75;
        var window = new BinaryQuickLookWindow(
            bytes,
            mode,
            editable,
            editable ? new Action<byte[]>(edited => ApplyBinaryCellValue(row, column, edited)) : null);

        window.Closed += (_, _) =>
        {
            if (parent != null) parent.Opacity = 1;
            // Let Windows/WPF complete the popup and owner activation changes before
            // restoring keyboard focus to the native DirectX widget.
            Task.Delay(50).ContinueWith(_ => Dispatcher.BeginInvoke(new Action(NativeHost.FocusGrid)));
        };
        window.CloseWhenActivated(parent);
        window.ShowAt(
            ScreenUtils.GetActualFromPointInScreen(PointToScreen(NativeHost.CellBottomLeftDip(rowIndex, columnIndex))));
    }

    internal void SaveBinaryCellToFile(RowInterface row, ColumnInterface column)
    {
        var bytes = BinaryCellData.GetBytes(row, column);
        // When the cell holds no bytes, nothing is saved and no dialog opens.
        if (bytes != null) BinaryFileActions.Save(Window.GetWindow(this), column.Name, bytes);
    }

    internal void LoadBinaryCellFromFile(RowInterface row, ColumnInterface column)
    {
        var bytes = BinaryFileActions.Open(Window.GetWindow(this));
        // A cancelled chooser returns null and leaves the cell unchanged.
        if (bytes != null) ApplyBinaryCellValue(row, column, bytes);
    }

    internal bool ApplyBinaryCellValue(RowInterface row, ColumnInterface column, byte[] bytes)
    {
        // The row and column are checked again because a reload can replace ResRows or ResColumns
        // while a quick look or file dialog is open.
        CancelPendingSort();
        if (!ResRows.Contains(row) || !ResColumns.Contains(column))
        {
            Alert.ShowInMain(Localizer.Localized("Binary_row_unavailable"), Localizer.Localized("Error"));
            return false;
        }
        if (!CanEditBinaryCell(row, column)) return false;
        var queryTable = GetQueryTable(column);
        if (queryTable.Table == null)
        {
            Alert.ShowInMain(Localizer.Localized("Cant_detect_table"), Localizer.Localized("Error"));
            return false;
        }

        // For Data tables with a primary key, every key column's Org_Name must appear among the
        // row's columns; otherwise the update is refused with an error.
        if (queryTable.Type == RowType.Data && queryTable.Table.Primary.Count > 0 && row.AllColumns.Count > 0)
        {
            var available = new HashSet<string>(row.AllColumns.Select(item => item.Org_Name));
            if (queryTable.Table.Primary.Any(primary => !available.Contains(primary)))
            {
                Alert.ShowInMain(
                    Localizer.Localized("The_table_has_primary_key_but_the_result_not_contains_primary_key"),
                    Localizer.Localized("Error"));
                return false;
            }
        }

        if (!TryEncodeBinary(column, bytes, out var encoded)) return false;
        // The undo entry is added before ApplyTo, so at that call the row still holds its old
        // value.
        DatabaseSv.AddUndoStack(queryTable.Table, queryTable.Type, row, column, ActionType.Modified);
        encoded.ApplyTo(row, column.Index);
        queryTable.Table.AddUpdateRow(queryTable.Type, row);
        NativeHost.InvalidateGrid();
        RowDataChanged?.Invoke(this, EventArgs.Empty);
        RowDidChange();
        return true;
    }

    private void AddFileToSelectedCells()
    {
        if (RefusesReadOnlyEdit()) return;
        // Reload mode can append rows while the chooser is open and remap the point
        // captured at command time, so the active sort cannot outlive this selection.
        CancelPendingSort();
        // The rectangle is taken from the current cell when none exists. Every column is validated
        // before any cell, and every cell before the file dialog opens, so a bad column aborts
        // without asking for a file.
        EnsureRectangularSelectionFromCurrentCell();
        if (!HasRectangularSelectionState ||
            !EnsureRectangularBulkLimits("set a value on")) return;
        var selectedColumns = new List<PastedColumnTarget>();
        for (var columnIndex = RectangularSelectionLeft;
            columnIndex <= RectangularSelectionRight;
            columnIndex++)
        {
            if (!TryCreatePastedColumnTarget(
                ResColumns[columnIndex],
                out var target,
                out var error))
            {
                Alert.ShowInMain(error!, Localizer.Localized("Error"));
                return;
            }
            selectedColumns.Add(target!);
        }
        var cells = new List<PastedCellTarget>();
        for (var rowIndex = RectangularSelectionTop; rowIndex <= RectangularSelectionBottom; rowIndex++)
        {
            foreach (var target in selectedColumns)
            {
                if (!TryCreatePastedCellTarget(
                    rowIndex,
                    target,
                    value: null,
                    out var cell,
                    out var error))
                {
                    Alert.ShowInMain(
                        error!,
                        Localizer.Localized("Error"));
                    return;
                }
                cells.Add(cell!);
            }
        }
        if (cells.Count == 0) return;
        var bytes = BinaryFileActions.Open(Window.GetWindow(this));
        if (bytes == null) return;
        // Each column's bytes are encoded once and reused for every row. All encoding finishes
        // before any row is written.
        var encodedColumns = new Dictionary<ColumnInterface, EncodedBinary>();
        foreach (var target in selectedColumns)
        {
            if (!TryEncodeBinary(target.Column, bytes, out var encoded))
            {
                // Invalid bytes belong to their column and must not partially update
                // an arbitrary rectangle of rows or erase the grid selection.
                return;
            }
            encodedColumns[target.Column] = encoded;
        }
        DatabaseSv.AddUndoStack(
            cells.Select(cell => (cell.Table, cell.Type, cell.Row, cell.Column)).ToList(),
            ActionType.Modified);
        foreach (var cell in cells)
        {
            encodedColumns[cell.Column].ApplyTo(cell.Row, cell.Column.Index);
        }
        // Updates are queued once per (Table, Type) pair with distinct rows. Example: 3 rows by 2
        // columns of one table gives 6 cells, 1 group and 3 rows queued.
        foreach (var group in cells.GroupBy(cell => (cell.Table, cell.Type)))
        {
            group.Key.Table.AddUpdateRows(
                group.Select(cell => cell.Row).Distinct().ToList(),
                group.Key.Type);
        }

        NativeHost.InvalidateGrid();
        RowDataChanged?.Invoke(this, EventArgs.Empty);
        RowDidChange();
    }

    private bool CanAddFileToSelectedCells()
    {
        // The current cell must be valid, inside ResRows and editable. With a rectangle, each of
        // its columns must also support file actions for the current driver; the other rows are
        // not checked here.
        if (!Selection.Current.IsValid ||
            Selection.Current.Row >= ResRows.Count ||
            !CanEditBinaryCell(ResRows[Selection.Current.Row], ResColumns[Selection.Current.Column])) return false;
        if (!HasRectangularSelectionState) return true;
        for (var columnIndex = RectangularSelectionLeft; columnIndex <= RectangularSelectionRight; columnIndex++)
        {
            if (!BinaryCellData.SupportsFileActions(ResColumns[columnIndex], CurrentDriver)) return false;
        }
        return true;
    }
}
