/*
 * Keeps the grid's row and column lists in step with their source tables and turns stored values
 * into the text shown in each cell. ResRows and ResColumns are the shared state. The methods that
 * append, clear, rebind or reconcile them increment DataGeneration through Interlocked when the
 * row set is replaced or has actually changed, then tell NativeHost to redraw. Clearing follows a
 * fixed order: pending compact rows are detached while Table and ResColumns still identify their
 * sources, and only then are the lists emptied. Cell text flows from CellText or
 * CellTextForRender, which check the indexes, into CellTextCore. CellTextCore chooses between
 * placeholder labels and a shortened preview of the value.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Dynamic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;
using System.Net.Http;
using System.Threading;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using MelsaVel;
using MelsaVel.Source.Service;
using MelsaVel.Source.Models;
using MelsaVel.Source.Windows;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Drivers.SQL;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    public sealed partial class TableContentV4 : Grid, PluginDelegate
    {
        /// <summary>
        /// Appends the rows that Table has queued for insertion. The queue is chosen by Type: data
        /// and view grids use WillInsertRows, structure grids use WillInsertColumns, and so on; any
        /// other Type gives an empty sequence. Rows already in ResRows are skipped with a linear
        /// Contains, so a second call adds nothing.
        /// </summary>
        private void AppendPendingInsertedRows()
        {
            if (Table == null) return;
            bool changed = false;
            foreach (var row in Type switch
            {
                RowType.Data => Table.WillInsertRows,
                RowType.View => Table.WillInsertRows,
                RowType.Structure => Table.WillInsertColumns,
                RowType.Index => Table.WillInsertIndices,
                RowType.Check => Table.WillInsertChecks,
                RowType.Trigger => Table.WillInsertTriggers,
                _ => (IEnumerable<RowInterface>)Array.Empty<RowInterface>()
            })
            {
                if (!ResRows.Contains(row))
                {
                    ResRows.Add(row);
                    changed = true;
                }
            }
            // DataGeneration only moves when at least one row was actually appended.
            if (changed) Interlocked.Increment(ref DataGeneration);
        }

        /// <summary>
        /// Copies and clears the queued callbacks while holding AppendSync, so each callback is
        /// taken once even if another thread is queueing. The callbacks then run outside the lock.
        /// When defer is set, or the caller is not on the UI thread, they are posted to the
        /// Dispatcher at Normal priority instead of running inline.
        /// </summary>
        private void CompletePendingFinishCompletions(bool defer = false)
        {
            List<Action> completions;
            lock (AppendSync)
            {
                // An empty queue returns before anything is posted to the Dispatcher.
                if (PendingFinishCompletions.Count == 0) return;
                completions = PendingFinishCompletions.ToList();
                PendingFinishCompletions.Clear();
            }
            if (defer || !Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => { foreach (var completion in completions) completion(); }));
                return;
            }
            foreach (var completion in completions) completion();
        }

        /// <summary>
        /// Does nothing once CleanUpForRemoval has run. Any pending sort is cancelled before the
        /// host is told the data changed; RenderedRowsChanged is raised afterwards.
        /// </summary>
        public void ReloadData()
        {
            if (IsCleanedUp) return;
            CancelPendingSort();
            NativeHost.DataChanged(false, true);
            RenderedRowsChanged?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// Both reload methods cancel a pending sort and repaint the whole grid; the given rows and
        /// column are not used to narrow the repaint.
        /// </summary>
        public void ReloadRowInterfaces(List<RowInterface> rows, ColumnInterface column = null) { if (IsCleanedUp) return; CancelPendingSort(); NativeHost.InvalidateGrid(); }
        public void ReloadSelectedRows(ColumnInterface column = null) { if (IsCleanedUp) return; CancelPendingSort(); NativeHost.InvalidateGrid(); }
        /// <summary>
        /// ReloadTheme runs even after cleanup or while unloaded, whereas ReloadColors returns
        /// early in either case.
        /// </summary>
        public void ReloadTheme() { Palette = null; NativeHost.RefreshPresentation(); }
        private void ReloadColors() { if (IsCleanedUp || !IsLoaded) return; Palette = null; NativeHost.RefreshColors(); }

        /// <summary>
        /// Reads the data font settings into the fields used for drawing and measuring. NativeHost
        /// is null-checked, so this can run before the host exists.
        /// </summary>
        public void UpdateFont()
        {
            DataFontFamily = FontUtils.GetSafeFontFamilyName(AppDelegate.AppSetting.GetDataFontFamily());
            DataFontFamilyForMeasurement = FontUtils.GetSafeFontFamily(DataFontFamily);
            DataFontStyle = SystemService.GetFontStyle(AppDelegate.AppSetting.GetDataFontStyle());
            DataFontWeight = SystemService.GetFontWeight(AppDelegate.AppSetting.GetDataFontWeight());
            DataFontStretch = SystemService.GetFontStretch(AppDelegate.AppSetting.GetDataFontWeight());
            // The size is floored at 6 points: a configured size of 4 becomes 6, and 12 stays 12.
            DataFontSize = Math.Max(6, (double)AppDelegate.AppSetting.GetDataFontSize());
            NativeHost?.RefreshPresentation();
        }

        /// <summary>
        /// Clears both rows and columns, but keeps the column layout by snapshotting widths and
        /// positions into the cached dictionaries first. Pending rows are detached before
        /// ResColumns is cleared, because their sources are found through the columns.
        /// </summary>
        public void CleanUpData()
        {
            if (IsCleanedUp) return;
            DetachCompactPendingRowsFromSources();
            CancelPendingEditForDataReplacement();
            ResetSortState();
            CancelPendingAppendQueue();
            // With no columns, the earlier cached layout is kept rather than overwritten with
            // empty maps.
            if (CompleteColumnSet.Count > 0)
            {
                CachedColumnSize = BuildCurrentColumnSizes();
                CachedColumnPosition = BuildCurrentColumnPositions();
            }
            ResRows.Clear();
            ResColumns.Clear();
            UnfilteredColumns = null;
            LocalFilterRows = null;
            LocalFilterKeyword = string.Empty;
            ColumnLayout.Reset(Array.Empty<int>());
            NativeResetRectangularSelection(false);
            Selection.Clear();
            RefreshResetColumnLayoutButtonState();
            Interlocked.Increment(ref DataGeneration);
            NativeHost.DataChanged(false, false);
        }

        /// <summary>
        /// Same teardown as CleanUpData for rows, selection and the local filter, but columns,
        /// column layout and the layout caches are left as they are.
        /// </summary>
        public void CleanUpRows()
        {
            if (IsCleanedUp) return;
            DetachCompactPendingRowsFromSources();
            CancelPendingEditForDataReplacement();
            ResetSortState();
            CancelPendingAppendQueue();
            ResRows.Clear(); LocalFilterRows = null; LocalFilterKeyword = string.Empty; NativeResetRectangularSelection(false); Selection.Clear();
            Interlocked.Increment(ref DataGeneration);
            NativeHost.DataChanged(false, false);
        }

        /// <summary>
        /// Final teardown before the control is discarded. IsCleanedUp is set right after pending
        /// rows are detached, while Table is still set; from then on the guarded methods in this
        /// class return immediately, and a second call stops at the first check.
        /// </summary>
        public void CleanUpForRemoval()
        {
            if (IsCleanedUp) return;
            DetachCompactPendingRowsFromSources();
            IsCleanedUp = true;
            CloseActiveContextMenu(false);
            CancelPendingEditForDataReplacement();
            ClearEditorHistory();
            ResetSortState(); NativeResetRectangularSelection(false); Selection.Clear();
            DetachThemeChanged();
            DetachRowNumberSettingsWindow();
            DetachWheelInputSource();
            DetachInputOwnerWindow();
            // Every queued append is completed with false so awaiting callers resume instead of
            // waiting forever; TrySetResult does not throw for a completion that is already
            // finished. Queued finish callbacks are dropped without running.
            lock (AppendSync)
            {
                while (PendingAppends.Count > 0) PendingAppends.Dequeue().Completion.TrySetResult(false);
                PendingFinishCompletions.Clear();
                AppendDrainScheduled = false;
            }
            // TrimExcess also releases the lists' capacity, not just their contents.
            ResRows.Clear(); ResRows.TrimExcess();
            ResColumns.Clear(); ResColumns.TrimExcess();
            NaturalRows = null; LocalFilterRows = null; UnfilteredColumns = null; ActiveVisibleColumnNames = null; LocalFilterKeyword = string.Empty;
            CurrentSorts.Clear(); CurrentSorts.TrimExcess(); ClearRequestedSort(); HasQueuedSort = false;
            ColumnLayout.Reset(Array.Empty<int>()); CachedColumnSize = new Dictionary<string, DataGridLength>(); CachedColumnPosition = new Dictionary<string, int>();
            // With Type set to Unknown, the switch in AppendPendingInsertedRows yields no rows.
            Table = null; Query = null; Type = RowType.Unknown;
            OverviewItemResolver = null; IsAppendingData = false; IsDataReplacementPending = false;
            Interlocked.Increment(ref DataGeneration);
            NativeHost.CleanUp();
            // Unhooks the load events and nulls every event field so the removed control keeps no
            // references to its subscribers.
            Loaded -= OnLoaded;
            Unloaded -= OnUnloaded;
            RowChanged = null;
            RowDataChanged = null;
            RenderedRowsChanged = null;
            OpenForeignKeyEvent = null;
            SelectedItemClosed = null;
            ContentRowsChanged = null;
            ValidateActionControls = null;
            BuildTitle = null;
            CustomQuerySave = null;
            OpenRowDetailHandler = null;
            SortChanged = null;
            QuickFilter = null;
            ShowForeignKeyEvent = null;
            FilterColumnHandler = null;
            HideColumnHandler = null;
            RefreshContentHandler = null;
            OverviewOpenItemEvent = null;
            ColumnDisplayIndexChanged = null;
            HorizontalScrollChanged = null;
        }

        /// <summary>
        /// Bumps the selection revision, clears both the rectangular and the regular selection,
        /// repaints, and raises RowChanged with a fresh snapshot.
        /// </summary>
        public void UnselectAll()
        {
            Interlocked.Increment(ref SelectionRevisionValue);
            NativeResetRectangularSelection(false); Selection.Clear(); NativeHost.InvalidateGrid(); RowDidChange();
        }
        public int RenderedRows() => ResRows.Count;
        /// <summary>
        /// Keys are columnSize and columnPosition, each built from the current column layout.
        /// </summary>
        public Dictionary<string, object> BuildOptions() => new Dictionary<string, object> { ["columnSize"] = BuildCurrentColumnSizes(), ["columnPosition"] = BuildCurrentColumnPositions() };
        /// <summary>
        /// Returns a copy, so callers cannot change ResColumns through it.
        /// </summary>
        public List<ColumnInterface> GetOrderedColumns() => ResColumns.ToList();

        /// <summary>
        /// Without a custom query the grid shows Table itself, so the column argument is ignored.
        /// With a query, the given column, or else the first result column, is resolved through
        /// DatabaseSv. A query with no columns gives a QueryTable with a null table.
        /// </summary>
        public QueryTable GetQueryTable(ColumnInterface column = null)
        {
            if (string.IsNullOrWhiteSpace(Query)) return new QueryTable(Table, Type);
            if (column != null) return DatabaseSv.GetQueryTable(column);
            return ResColumns.Count > 0 ? DatabaseSv.GetQueryTable(ResColumns[0]) : new QueryTable(null, Type);
        }

        /// <summary>
        /// Does nothing for the same service unless force is set. Edits are cancelled and pending
        /// rows detached before DatabaseSv is replaced, because detaching resolves column sources
        /// through GetQueryTable and so through the old service. Unlike CleanUpData, no column
        /// layout is cached here.
        /// </summary>
        public void RebindDatabaseService(DatabaseService databaseSv, bool force = false)
        {
            if (!force && ReferenceEquals(DatabaseSv, databaseSv)) return;
            CancelPendingEditForDataReplacement();
            DetachCompactPendingRowsFromSources();
            IsDataReplacementPending = false;
            ResetSortState();
            CancelPendingAppendQueue();
            DatabaseSv = databaseSv;
            Table = null; Query = null;
            ResRows.Clear(); ResColumns.Clear(); UnfilteredColumns = null; ActiveVisibleColumnNames = null; LocalFilterRows = null; LocalFilterKeyword = string.Empty;
            ColumnLayout.Reset(Array.Empty<int>());
            NativeResetRectangularSelection(false); Selection.Clear();
            RefreshResetColumnLayoutButtonState();
            Interlocked.Increment(ref DataGeneration);
            NativeHost.DataChanged(true, true);
        }

        /// <summary>
        /// Resolves each column's source table and loads metadata once per distinct table, using
        /// the HashSet. Table ends up as the source of the last column that has one. Example:
        /// columns from A, B, A load metadata for A and B, and Table becomes A. If no column
        /// resolves, Table is left unchanged.
        /// </summary>
        public void UpdateTable()
        {
            var loadedTables = new HashSet<SQLItem>();
            SQLItem firstTable = null;
            foreach (var column in CompleteColumnSet)
            {
                var item = GetQueryTable(column).Table;
                if (item == null) continue;
                if (loadedTables.Add(item)) LoadTableMetadata(item);
                firstTable = item;
            }
            if (firstTable != null) Table = firstTable;
        }

        /// <summary>
        /// Calls DetachCompactPendingRows once per distinct source: Table plus every result
        /// column's source table.
        /// </summary>
        private void DetachCompactPendingRowsFromSources()
        {
            var sources = new HashSet<SQLItem>();
            if (Table != null && sources.Add(Table)) Table.DetachCompactPendingRows();
            foreach (var column in ResColumns)
            {
                var item = GetQueryTable(column).Table;
                if (item != null && sources.Add(item)) item.DetachCompactPendingRows();
            }
        }

        /// <summary>
        /// Tables whose metadata is already loaded, and tables that are still pending insert, are
        /// populated right away. Otherwise MetaLoaded is set before the load is queued, so a repeat
        /// call does not queue a second load. The load runs on DatabaseSv.Queue, and population is
        /// sent back to the Dispatcher.
        /// </summary>
        private void LoadTableMetadata(SQLItem item)
        {
            if (item.MetaLoaded || item.WillInsert) { PopulateColumnsFromTable(item); return; }
            item.MetaLoaded = true;
            DatabaseSv.Queue.Enqueue(() =>
            {
                DatabaseSv.LoadTableMetaData(item);
                // Skips population if the control was removed or the item no longer feeds this
                // grid by the time the load finishes.
                Dispatcher.BeginInvoke((Action)(() => { if (!IsCleanedUp && IsMetadataItemCurrent(item)) PopulateColumnsFromTable(item); }));
            });
        }

        /// <summary>
        /// Without a query, only Table counts as current; with a query, any result column whose
        /// resolved source is this item counts.
        /// </summary>
        private bool IsMetadataItemCurrent(SQLItem item)
        {
            if (string.IsNullOrWhiteSpace(Query)) return ReferenceEquals(Table, item);
            return CompleteColumnSet.Any(column => ReferenceEquals(GetQueryTable(column).Table, item));
        }

        /// <summary>
        /// In base mode, columns are matched by whether the item contains them. Otherwise they are
        /// matched by the identity of their resolved source table. The grid is repainted either
        /// way.
        /// </summary>
        private void PopulateColumnsFromTable(SQLItem item)
        {
            bool baseMode = string.IsNullOrWhiteSpace(Query) && ReferenceEquals(Table, item);
            foreach (var column in CompleteColumnSet)
            {
                if (baseMode ? item.ContainColumn(column) : ReferenceEquals(GetQueryTable(column).Table, item))
                    DatabaseSv.PopulateColumn(column, item);
            }
            NativeHost.InvalidateGrid();
        }

        /// <summary>
        /// Ignores changes to tables this grid does not show. A structure position move only
        /// resynchronizes the row display around the current row object. For other changes, the
        /// current cell is remembered before the reload so it can be selected again afterwards.
        /// </summary>
        public void UndoRedoUI(IChangeObject changeObject)
        {
            if (!CanUndoRedoWith(changeObject)) return;
            if (changeObject is StructurePositionChangeObject move && Type == RowType.Structure)
            {
                // The current row is taken as an object, and only when its index is still inside
                // ResRows.
                var currentRow = Selection.Current.IsValid && Selection.Current.Row < ResRows.Count ? ResRows[Selection.Current.Row] : null;
                SynchronizeStructureRowDisplay(move.Item, currentRow);
                RowDidChange();
                return;
            }
            var preservedSelection = Selection.Current;
            // Any action other than Modified may add or remove pending rows, so the rectangular
            // selection is reset and the lists are reconciled before the reload.
            bool removesCreatedRows = changeObject.Action != ActionType.Modified;
            if (removesCreatedRows) { ResetRectangularSelection(false); ReconcilePendingInsertRows(changeObject); }
            ReloadData();
            if (removesCreatedRows)
            {
                // The old cell is selected again only if it still fits. Example: row 5 was
                // selected and undoing an add leaves five rows (0 to 4), so the selection is
                // cleared.
                if (preservedSelection.IsValid && preservedSelection.Row < ResRows.Count && preservedSelection.Column < ResColumns.Count)
                {
                    Selection.Select(preservedSelection.Row, preservedSelection.Column, ResRows.Count, ResColumns.Count, false, false); SetSingleRectangularSelection(preservedSelection.Row, preservedSelection.Column);
                }
                else Selection.Clear();
                RowDidChange();
                return;
            }
            // For a Modified change, the old cell is restored only if the reload left no valid
            // current cell.
            if (!Selection.Current.IsValid && preservedSelection.IsValid && preservedSelection.Row < ResRows.Count && preservedSelection.Column < ResColumns.Count)
            {
                Selection.Select(preservedSelection.Row, preservedSelection.Column, ResRows.Count, ResColumns.Count, false, false); SetSingleRectangularSelection(preservedSelection.Row, preservedSelection.Column);
            }
            RowDidChange();
        }

        /// <summary>
        /// For each Add or Delete of a pending-insert row aimed at this grid, the source's pending
        /// queue decides the outcome. If the row is still queued, it is inserted at its recorded
        /// index into ResRows and, where they exist, NaturalRows and LocalFilterRows; if not, it is
        /// removed from all three. Only ResRows changes decide whether DataGeneration is bumped.
        /// </summary>
        private void ReconcilePendingInsertRows(IChangeObject changeObject)
        {
            if (changeObject.Action != ActionType.Add && changeObject.Action != ActionType.Delete) return;
            // A single row change is wrapped in a one-item list, and a multi-row change supplies
            // its Objects; any other change type stops here.
            List<RowChangeObject> changedRows = changeObject is RowChangeObject row ? new List<RowChangeObject> { row } : (changeObject is MultiRowsChangeObject rows ? rows.Objects : null);
            if (changedRows == null) return;
            bool changed = false;
            foreach (var rowChange in changedRows)
            {
                if (!rowChange.Row.WillInsert || !ContainsUndoRedoTarget(rowChange.Item, rowChange.RowType)) continue;
                if (ContainsPendingInsertRow(rowChange.Item, rowChange.RowType, rowChange.Row))
                {
                    changed |= InsertUndoRedoRow(ResRows, rowChange.Row, rowChange.RowIndex);
                    if (NaturalRows != null) InsertUndoRedoRow(NaturalRows, rowChange.Row, rowChange.RowIndex);
                    if (LocalFilterRows != null) InsertUndoRedoRow(LocalFilterRows, rowChange.Row, rowChange.RowIndex);
                }
                else
                {
                    changed |= ResRows.Remove(rowChange.Row);
                    NaturalRows?.Remove(rowChange.Row);
                    LocalFilterRows?.Remove(rowChange.Row);
                }
            }
            if (changed) Interlocked.Increment(ref DataGeneration);
        }

        private static bool ContainsPendingInsertRow(SQLItem item, RowType rowType, RowInterface row) => rowType switch
        {
            RowType.Data or RowType.View => item.WillInsertRows.Contains(row),
            RowType.Structure => item.WillInsertColumns.Contains(row),
            RowType.Index => item.WillInsertIndices.Contains(row),
            RowType.Check => item.WillInsertChecks.Contains(row),
            RowType.Trigger => item.WillInsertTriggers.Contains(row),
            _ => false
        };

        /// <summary>
        /// Skips rows already in the list and returns false for them. An index outside 0 to Count
        /// appends instead: rowIndex 7 or -1 on a three-row list inserts at 3.
        /// </summary>
        private static bool InsertUndoRedoRow(List<RowInterface> rows, RowInterface row, int rowIndex)
        {
            if (rows.Contains(row)) return false;
            int insertionIndex = rowIndex < 0 || rowIndex > rows.Count ? rows.Count : rowIndex;
            rows.Insert(insertionIndex, row);
            return true;
        }

        /// <summary>
        /// A multi-row change with no objects, or an unrecognized change type, is treated as not
        /// belonging to this grid.
        /// </summary>
        private bool CanUndoRedoWith(IChangeObject changeObject)
        {
            if (changeObject is StructurePositionChangeObject move) return ContainsUndoRedoTarget(move.Item, RowType.Structure);
            if (changeObject is RowChangeObject row) return ContainsUndoRedoTarget(row.Item, row.RowType);
            if (changeObject is MultiRowsChangeObject multiRowChange && multiRowChange.Objects.Count > 0)
            {
                if (string.IsNullOrWhiteSpace(Query)) return Table != null && multiRowChange.Contains(Table, Type);
                return ResColumns.Any(column => { var query = GetQueryTable(column); return query.Table != null && multiRowChange.Contains(query.Table, query.Type); });
            }
            return false;
        }

        /// <summary>
        /// Tables are matched with Compare rather than by reference, and the row type must match as
        /// well. In query mode, any result column's source can match.
        /// </summary>
        private bool ContainsUndoRedoTarget(SQLItem changedTable, RowType changedType)
        {
            if (string.IsNullOrWhiteSpace(Query)) return Table != null && changedType == Type && changedTable.Compare(Table);
            return ResColumns.Any(column => { var query = GetQueryTable(column); return query.Table != null && query.Type == changedType && changedTable.Compare(query.Table); });
        }
        /// <summary>
        /// Each notification gets a new list of the selected rows, together with the live
        /// ResColumns list.
        /// </summary>
        public void RowDidChange() => RowChanged?.Invoke(SelectedRowsSnapshot(), ResColumns, Type, Table);

        /// <summary>
        /// After repainting and notifying, refreshes Quick Look if that window is open. In a data
        /// or view grid with Alt held, ShowQuickSetCurrent is posted at Input priority so it runs
        /// after this handler rather than inline.
        /// </summary>
        internal void NativeSelectionChanged()
        {
            Interlocked.Increment(ref SelectionRevisionValue);
            NativeHost.InvalidateGrid(); RowDidChange(); ValidateActionControls?.Invoke(this, EventArgs.Empty);
            if (WorkspaceWindow.Quicklook != null && Selection.Current.IsValid) ShowQuickLookCurrent();
            if (Keyboard.Modifiers == ModifierKeys.Alt && (Type == RowType.Data || Type == RowType.View)) Dispatcher.BeginInvoke(DispatcherPriority.Input, (Action)ShowQuickSetCurrent);
        }

        /// <summary>
        /// Capacity is preset from SelectedRowCount. The indexes are produced against
        /// ResRows.Count.
        /// </summary>
        internal List<RowInterface> SelectedRowsSnapshot()
        {
            var snapshot = new List<RowInterface>(Selection.SelectedRowCount);
            foreach (var index in Selection.Rows(ResRows.Count)) snapshot.Add(ResRows[index]);
            return snapshot;
        }

        /// <summary>
        /// Out-of-range indexes give an empty string instead of throwing. The bool flag is true
        /// only when the column reports IsBool and its Type is not SL_boolean.
        /// </summary>
        internal string CellText(int rowIndex, int columnIndex) => CellText(rowIndex, columnIndex, out _);
        internal string CellText(int rowIndex, int columnIndex, out bool secondary)
        {
            secondary = false;
            if (rowIndex < 0 || rowIndex >= ResRows.Count || columnIndex < 0 || columnIndex >= ResColumns.Count) return string.Empty;
            var row = ResRows[rowIndex];
            var column = ResColumns[columnIndex];
            return CellTextCore(row, column, column.IsBytea(), column.Type != DataType.SL_boolean && column.IsBool(), out secondary);
        }

        /// <summary>
        /// Same as CellText, but takes the bytea and bool flags from the caller instead of working
        /// them out for each cell.
        /// </summary>
        internal string CellTextForRender(int rowIndex, int columnIndex, bool isBytea, bool isBool, out bool secondary)
        {
            secondary = false;
            if (rowIndex < 0 || rowIndex >= ResRows.Count || columnIndex < 0 || columnIndex >= ResColumns.Count) return string.Empty;
            return CellTextCore(ResRows[rowIndex], ResColumns[columnIndex], isBytea, isBool, out secondary);
        }

        /// <summary>
        /// Checks run in a fixed order: constant text, NULL, binary file label, EMPTY (except in
        /// Overview grids), BINARY for bytea, boolean text, and finally the preview. secondary is
        /// true for the placeholder labels and false for BINARY and for value text.
        /// </summary>
        private string CellTextCore(RowInterface row, ColumnInterface column, bool isBytea, bool isBool, out bool secondary)
        {
            secondary = false;
            if (row is CompactRowData compact)
            {
                // Asks the compact row for one character more than the preview limit, the same
                // length FormatCellPreview inspects.
                compact.GetRenderValue(column.Index, CellPreviewMaximumCharacters + 1, out string constant, out string raw, out bool isBinary, out bool isTruncated);
                if (constant != null) { secondary = true; return constant; }
                if (raw == null) { secondary = true; return "NULL"; }
                if (TryBinaryCellLabel(row, column, isBytea, out string binaryLabel)) { secondary = true; return binaryLabel; }
                if (raw.Length == 0 && Type != RowType.Overview) { secondary = true; return "EMPTY"; }
                if (isBytea) return "BINARY";
                if (isBool) return FormatBoolCellText(raw);
                // When the compact row already truncated the value, each "..." becomes a single
                // ellipsis character and FormatCellPreview is skipped.
                return isTruncated ? raw.Replace("...", "…") : FormatCellPreview(raw);
            }

            var constantText = row.Constant(column.Index);
            if (constantText != null) { secondary = true; return constantText; }
            var modifiedText = row.LastRaw(column.Index);
            if (modifiedText == null) { secondary = true; return "NULL"; }
            if (TryBinaryCellLabel(row, column, isBytea, out string modifiedBinaryLabel)) { secondary = true; return modifiedBinaryLabel; }
            if (modifiedText.Length == 0 && Type != RowType.Overview) { secondary = true; return "EMPTY"; }
            if (isBytea) return "BINARY";
            return isBool ? FormatBoolCellText(modifiedText) : FormatCellPreview(modifiedText);
        }

        /// <summary>
        /// A label is produced only for columns that BinaryCellData treats as file columns for the
        /// current driver; otherwise label stays empty.
        /// </summary>
        private bool TryBinaryCellLabel(RowInterface row, ColumnInterface column, bool isBytea, out string label)
        {
            label = string.Empty;
            return BinaryCellData.IsFileColumn(column, isBytea, CurrentDriver) && BinaryCellData.TryGetLabel(row, column, out label);
        }

        /// <summary>
        /// The first non-whitespace character decides the result: t, T, y, Y or 1 give TRUE, and
        /// anything else gives FALSE. For example, " yes" gives TRUE and "0" gives FALSE. An
        /// all-whitespace value also gives FALSE.
        /// </summary>
        private static string FormatBoolCellText(string raw)
        {
            for (int index = 0; index < raw.Length; ++index) if (!char.IsWhiteSpace(raw[index]))
            {
                return raw[index] == 't' || raw[index] == 'T' || raw[index] == 'y' || raw[index] == 'Y' || raw[index] == '1' ? "TRUE" : "FALSE";
            }
            return "FALSE";
        }

        /// <summary>
        /// Stops at the first CR or LF within the limit plus one characters and appends an
        /// ellipsis; a break at index 0 gives just the ellipsis. For example, "abc\ndef" becomes
        /// "abc…". Without a break, text longer than the limit is cut to the limit and an ellipsis
        /// is added.
        /// </summary>
        private static string FormatCellPreview(string raw)
        {
            int inspectionLength = Math.Min(raw.Length, CellPreviewMaximumCharacters + 1);
            for (int index = 0; index < inspectionLength; ++index)
            {
                if (raw[index] != '\r' && raw[index] != '\n') continue;
                return index == 0 ? "…" : raw.Substring(0, Math.Min(index, CellPreviewMaximumCharacters)) + "…";
            }
            return raw.Length <= CellPreviewMaximumCharacters ? raw : raw.Substring(0, CellPreviewMaximumCharacters) + "…";
        }
        /// <summary>
        /// Out-of-range indexes report unmodified. Otherwise the row is asked about the column's
        /// Index, not its position in ResColumns.
        /// </summary>
        internal bool CellModified(int rowIndex, int columnIndex) => rowIndex >= 0 && rowIndex < ResRows.Count && columnIndex >= 0 && columnIndex < ResColumns.Count && ResRows[rowIndex].IsModified(ResColumns[columnIndex].Index);
    }
}
