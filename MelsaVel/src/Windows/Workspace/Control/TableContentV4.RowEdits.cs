/*
 * Handles row-level editing of the result grid: adding, duplicating, deleting, discarding and
 * applying rows, find-and-replace, read-only gating, and keeping the selection in place. Most
 * changing operations run in the same order: refuse when read-only or when check editing blocks,
 * cancel any pending sort, commit the open cell edit, change ResRows and the pending insert or
 * update lists on the SQLItem tables, then bump DataGeneration, tell NativeHost the data changed
 * and raise RowDataChanged, RowDidChange and ValidateActionControls. Selection lives in two
 * parallel forms, Selection and the rectangular selection state, and each operation rewrites both
 * so they stay in step. Adds and deletes push an undo entry through DatabaseSv.AddUndoStack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using SkiaSharp;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using DataGridColumnHeader = System.Windows.Controls.Primitives.DataGridColumnHeader;
using Thumb = System.Windows.Controls.Primitives.Thumb;
using TextBox = System.Windows.Controls.TextBox;
using Array = System.Array;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Utils;
using System.Text.RegularExpressions;
using MelsaVel.Source.Windows;
using MelsaVel.Source.Windows.Workspace;
using Point = System.Windows.Point;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    public sealed partial class TableContentV4 : Grid, PluginDelegate
    {
        public event SortChangedEventHandler SortChanged;
        public event QuickFilterEventHandler QuickFilter;
        public event ShowForeignKeyEventHandler ShowForeignKeyEvent;
        public event EventHandler FilterColumnHandler;
        public event EventHandler HideColumnHandler;
        public event EventHandler RefreshContentHandler;
        public event EventHandler OverviewOpenItemEvent;
        public event EventHandler<DataGridColumnEventArgs> ColumnDisplayIndexChanged;
        public event Action<double> HorizontalScrollChanged;

        public bool AllowLocalFilter { get; set; }
        public bool IsReadOnly
        {
            // Read-only when the flag is set, or by driver. Athena is read-only except on the
            // structure grid of a table that is itself a pending insert, and InfluxDB is always
            // read-only. When DatabaseSv or its database is null, the lifted driver value is null,
            // falls to the default arm and adds no restriction.
            get => isReadOnly || DatabaseSv?.database?.Driver() switch
            {
                SQLDriver.Athena => Type != RowType.Structure || Table?.WillInsert != true,
                SQLDriver.InfluxDB => true,
                _ => false
            };

            set => isReadOnly = value;
        }

        /// <summary>
        /// Shows the read-only alert and returns true only for an Athena connection. A null service
        /// or any other driver returns false without a message.
        /// </summary>
        internal static bool RefusesReadOnlyConnectionEdit(DatabaseService databaseSv)
        {
            if (databaseSv == null || databaseSv.database?.Driver() != SQLDriver.Athena)
                return false;

            Alert.ShowInMain("This connection is read-only.", Localizer.Localized("Error"));
            return true;
        }

        /// <summary>
        /// Returns true whenever IsReadOnly holds, but shows a message only when the refusal comes
        /// from the connection rather than the explicit flag. An InfluxDB grid, which is read-only
        /// but not Athena, is refused silently.
        /// </summary>
        private bool RefusesReadOnlyEdit()
        {
            if (!IsReadOnly)
                return false;

            if (!isReadOnly)
                RefusesReadOnlyConnectionEdit(DatabaseSv);

            return true;
        }

        public bool CanShowResetColumnLayoutButton { get; private set; }
        public bool IsFixedHeaderWidth { get; set; }
        public ScrollBarVisibility VerticalScrollBarVisibility
        {
            get => GridVerticalScrollBarVisibility;
            set
            {
                // Returning early on an unchanged value avoids a needless RefreshPresentation on
                // the native host.
                if (GridVerticalScrollBarVisibility == value)
                    return;

                GridVerticalScrollBarVisibility = value;
                NativeHost.RefreshPresentation();
            }
        }
        public DataGridHeadersVisibility HeadersVisibility
        {
            get => GridHeadersVisibility;
            set
            {
                if (GridHeadersVisibility == value)
                    return;

                GridHeadersVisibility = value;
                // Header visibility feeds the reset-layout button rule, so the button state is
                // recomputed before the presentation refresh.
                RefreshResetColumnLayoutButtonState();
                NativeHost.RefreshPresentation();
            }
        }
        /// <summary>
        /// Flag tests on the headers enum. DataGridHeadersVisibility.All sets both bits, so it
        /// satisfies both properties.
        /// </summary>
        internal bool ShowsColumnHeaders => (GridHeadersVisibility & DataGridHeadersVisibility.Column) != 0;
        internal bool ShowsRowHeaders => (GridHeadersVisibility & DataGridHeadersVisibility.Row) != 0;

        /// <summary>
        /// The button needs at least one column and both header kinds. For example, three columns
        /// with only column headers visible gives false.
        /// </summary>
        internal void RefreshResetColumnLayoutButtonState() =>
            CanShowResetColumnLayoutButton = ResColumns.Count > 0 && ShowsColumnHeaders && ShowsRowHeaders;

        /// <summary>
        /// The getter returns -1 when there is no valid current cell. The setter keeps the current
        /// column, clamped to the column range: a current column of 7 with 5 columns becomes 4, and
        /// no valid current cell gives 0. An out-of-range row clears the selection through
        /// RestoreSelectedCell.
        /// </summary>
        public int SelectedIndex
        {
            get => Selection.Current.IsValid ? Selection.Current.Row : -1;
            set
            {
                var column = Selection.Current.IsValid
                    ? Math.Max(0, Math.Min(ResColumns.Count - 1, Selection.Current.Column))
                    : 0;
                RestoreSelectedCell(value, column);
            }
        }

        private int SelectedColumnIndex => Selection.Current.IsValid ? Selection.Current.Column : -1;
        /// <summary>
        /// Interlocked.Read gives an atomic read of the 64-bit counter, even when another thread
        /// increments it.
        /// </summary>
        private long SelectionRevision => Interlocked.Read(ref SelectionRevisionValue);
        /// <summary>
        /// Multiple means more than one selected row, or a rectangle that spans more than one cell
        /// in either direction.
        /// </summary>
        private bool HasMultipleSelection =>
            Selection.SelectedRowCount > 1 ||
            (HasRectangularSelectionState &&
             (RectangularSelectionTop != RectangularSelectionBottom ||
              RectangularSelectionLeft != RectangularSelectionRight));

        /// <summary>
        /// Prefers the rectangular state and reports its bottom-right corner, which succeeds only
        /// when that corner lies inside the grid. Otherwise it walks Selection.Rows and keeps the
        /// last row yielded, and takes the current column, falling back to 0 when that column is
        /// out of range. It fails when no row is selected or there are no columns.
        /// </summary>
        private bool TryCaptureLastSelection(out int row, out int column)
        {
            if (HasRectangularSelectionState)
            {
                row = RectangularSelectionBottom;
                column = RectangularSelectionRight;
                return row >= 0 && row < ResRows.Count && column >= 0 && column < ResColumns.Count;
            }

            row = -1;
            foreach (var selectedRow in Selection.Rows(ResRows.Count))
                row = selectedRow;

            if (row < 0 || ResColumns.Count == 0)
            {
                column = -1;
                return false;
            }

            column = SelectedColumnIndex;
            if (column < 0 || column >= ResColumns.Count)
                column = 0;
            return true;
        }

        internal void RestoreSelectedCell(int row, int column)
        {
            // An out-of-range cell clears the whole selection instead of being clamped.
            if (row < 0 || row >= ResRows.Count || column < 0 || column >= ResColumns.Count)
            {
                UnselectAll();
                return;
            }

            // Both selection models are set before the single change notification, so listeners
            // see a consistent state.
            Selection.Select(row, column, ResRows.Count, ResColumns.Count, false);
            SetSingleRectangularSelection(row, column);
            NativeSelectionChanged();
        }

        internal void CaptureSelectionAnchor(TableDataLoadSession session)
        {
            session.CaptureSelectionAnchor(CaptureLastSelectionAnchor());
        }

        internal void RestoreSelectionAnchor(TableDataLoadSession session, bool final = false)
        {
            // The anchor is discarded only when ResolveSelectionAnchor reports success. A failed
            // attempt during a load keeps it, so a later call, such as the final one, can retry.
            if (!session.TryGetSelectionAnchor(out var anchor))
                return;

            if (ResolveSelectionAnchor(anchor, final))
                session.DiscardSelectionAnchor();
        }

        internal void AddEmptyRow(bool beginEdit)
        {
            // The refusal checks come first. Cancelling the sort keeps the new row at the end, and
            // a failed commit of the open edit aborts the add.
            if (RefusesReadOnlyEdit()) return;
            if (RefusesCheckEditing()) return;
            CancelPendingSort();
            if (!CommitEdit()) return;

            // An empty value list gives a blank row, and false excludes primary-key values.
            if (!TryAddEmptyRow(new List<string>(), false, out var row)) return;

            ResRows.Add(row);
            TrackNaturalRowAdded(row);
            Interlocked.Increment(ref DataGeneration);
            Selection.Select(ResRows.Count - 1, 0, ResRows.Count, ResColumns.Count, false);
            // The rectangular selection needs a valid column, so it is set only when columns
            // exist. Selection.Select above receives the column count regardless.
            if (ResColumns.Count > 0) SetSingleRectangularSelection(ResRows.Count - 1, 0);
            NativeHost.EnsureCellVisible(ResRows.Count - 1, 0);
            NativeHost.DataChanged(false, true);
            RowDataChanged?.Invoke(this, EventArgs.Empty);
            RowDidChange();
            ValidateActionControls?.Invoke(this, EventArgs.Empty);
            var row0Index = ResRows.Count - 1;
            // Editing starts in the first column the row can edit that is not a binary-file
            // column. If none qualifies, no edit begins even when beginEdit is true.
            var firstEditableColumn = ResColumns.FindIndex(column => CanEditCell(row, column) && !IsBinaryFileColumn(column));
            if (beginEdit && firstEditableColumn >= 0)
                NativeBeginEdit(row0Index, firstEditableColumn, null, false, true);
        }

        public void DeleteRows()
        {
            if (RefusesReadOnlyEdit()) return;
            // The check-editing test runs against the rows about to be deleted.
            if (RefusesCheckEditing(SelectedRowsSnapshot())) return;
            CancelPendingSort();
            if (!CommitEdit()) return;

            var queryTable = GetQueryTable();
            if (queryTable.Table == null)
            {
                Alert.ShowInMain(Localizer.Localized("Cant_detect_table"), Localizer.Localized("Error"));
                return;
            }

            var rows = SelectedRowsSnapshot();
            if (rows.Count == 0) return;
            var current = Selection.Current;
            // Indexes are taken before any removal, because the undo entry records each row's
            // original position.
            var indexes = rows.Select(row => ResRows.IndexOf(row)).Where(index => index >= 0).ToList();
            var lastDeletedIndex = indexes.Count > 0 ? indexes.Max() : -1;
            // The row after the last deleted one is held by reference, because pending-insert rows
            // are removed outright and the indexes shift. For example, deleting rows 2 and 3 of 6
            // where row 3 is a pending insert: the old row 4 object moves to index 3 and is found
            // again below. When the last deleted row is the grid's last row, nothing is selected
            // afterwards.
            var nextRow = lastDeletedIndex >= 0 && lastDeletedIndex + 1 < ResRows.Count ? ResRows[lastDeletedIndex + 1] : null;
            var nextColumn = current.IsValid ? current.Column : 0;
            MarkRowsDeleted(queryTable.Table, queryTable.Type, rows, indexes);
            ResetRectangularSelection(false);
            Selection.Clear();
            var nextRowIndex = nextRow == null ? -1 : ResRows.IndexOf(nextRow);
            if (nextRowIndex >= 0 && ResColumns.Count > 0)
            {
                // The previous column is clamped in case it no longer exists.
                nextColumn = Math.Max(0, Math.Min(ResColumns.Count - 1, nextColumn));
                Selection.Select(nextRowIndex, nextColumn, ResRows.Count, ResColumns.Count, false);
                SetSingleRectangularSelection(nextRowIndex, nextColumn);
            }
            Interlocked.Increment(ref DataGeneration);
            NativeHost.DataChanged(false, true);
            if (nextRowIndex >= 0)
                NativeHost.EnsureCellVisible(nextRowIndex, nextColumn);
            RowDataChanged?.Invoke(this, EventArgs.Empty);
            RowDidChange();
            ValidateActionControls?.Invoke(this, EventArgs.Empty);
        }

        internal void DeleteRows(IReadOnlyList<RowInterface> rows)
        {
            // Uses IsReadOnly directly, so a read-only grid refuses without any message, unlike
            // the selection-based overload.
            if (IsReadOnly || rows.Count == 0) return;
            if (RefusesCheckEditing(rows)) return;
            CancelPendingSort();
            if (!CommitEdit()) return;

            var queryTable = GetQueryTable();
            if (queryTable.Table == null)
            {
                Alert.ShowInMain(Localizer.Localized("Cant_detect_table"), Localizer.Localized("Error"));
                return;
            }

            // Rows no longer in the grid or already marked for deletion are dropped, so repeated
            // calls do not register them again.
            var selectedRows = rows
                .Where(row => ResRows.Contains(row) && !row.WillDelete)
                .ToList();
            if (selectedRows.Count == 0) return;
            // The selection is cleared only when pending inserts will be removed and shift the
            // indexes. Marking existing rows leaves the indexes, and so the selection, intact.
            if (selectedRows.Any(row => row.WillInsert))
            {
                ResetRectangularSelection(false);
                Selection.Clear();
            }

            MarkRowsDeleted(queryTable.Table, queryTable.Type, selectedRows, selectedRows.Select(row => ResRows.IndexOf(row)).ToList());
            Interlocked.Increment(ref DataGeneration);
            NativeHost.DataChanged(false, true);
            RowDataChanged?.Invoke(this, EventArgs.Empty);
            RowDidChange();
            ValidateActionControls?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The undo entry is pushed before any change. rows and indexes are parallel lists. Pending
        /// inserts are dropped from every table in the query and from the grid. Existing rows are
        /// flagged WillDelete and registered as a pending update on item.
        /// </summary>
        private void MarkRowsDeleted(SQLItem item, RowType type, List<RowInterface> rows, List<int> indexes)
        {
            DatabaseSv.AddUndoStack(item, type, rows, null, indexes, ActionType.Delete);
            var allTables = GetAllTablesInQuery();
            foreach (var row in rows)
            {
                if (row.WillInsert)
                {
                    foreach (var table in allTables)
                        table.RemoveInsertRow(type, row);
                    ResRows.Remove(row);
                    TrackNaturalRowRemoved(row);
                }
                else
                {
                    row.WillDelete = true;
                    item.AddUpdateRow(type, row);
                }
            }
        }

        public void DuplicateRows()
        {
            if (RefusesReadOnlyEdit()) return;
            if (RefusesCheckEditing()) return;
            CancelPendingSort();
            if (!CommitEdit()) return;

            var rows = SelectedRowsSnapshot();
            if (rows.Count == 0) return;

            int firstInsertedIndex = -1;
            foreach (var source in rows)
            {
                // Copies each column's last raw value from the source row. On the structure grid
                // the "check" column is left null.
                var last = ResColumns.Select(column => Type == RowType.Structure && column.Name == "check" ? null : source.LastRaw(column.Index)).ToList();
                // A row that cannot be created is skipped, and the loop goes on with the rest.
                if (!TryAddEmptyRow(last, false, out var row)) continue;

                foreach (var column in ResColumns)
                {
                    // When the source column held hex and the new row has no constant for that
                    // column, the copied raw value is stored again through UpdateHex.
                    if (source.LastIsHex(column.Index) && row.Constant(column.Index) == null)
                    {
                        var hex = row.EditedRaw(column.Index);
                        if (hex != null)
                            row.UpdateHex(hex, column.Index);
                    }
                }

                // The index before Add is where the first copy lands.
                if (firstInsertedIndex < 0) firstInsertedIndex = ResRows.Count;
                ResRows.Add(row);
                TrackNaturalRowAdded(row);
            }

            // When no copy was created, the method returns before any notification or selection
            // change.
            if (firstInsertedIndex < 0) return;
            Interlocked.Increment(ref DataGeneration);
            Selection.Select(firstInsertedIndex, 0, ResRows.Count, ResColumns.Count, false);
            SetSingleRectangularSelection(firstInsertedIndex, 0);
            NativeHost.EnsureCellVisible(firstInsertedIndex, 0);
            NativeHost.DataChanged(false, true);
            RowDataChanged?.Invoke(this, EventArgs.Empty);
            RowDidChange();
            ValidateActionControls?.Invoke(this, EventArgs.Empty);
            // Editing begins at column 0 of the first copy, whether or not that column is
            // editable.
            NativeBeginEdit(firstInsertedIndex, 0, null, false, true);
        }

        public void DiscardChanges(bool notifySelection = true)
        {
            // Returns silently on a read-only grid. The open edit is cancelled rather than
            // committed, because all changes are thrown away.
            if (IsReadOnly) return;
            CancelPendingSort();
            if (IsEditingCell) CancelEdit();
            var queryTable = GetQueryTable();
            // The current row and the selected rows are captured as objects before pending inserts
            // are removed, so they can be found again after the indexes shift.
            var previousSelection = Selection.Current;
            var previousCurrentRow = previousSelection.IsValid && previousSelection.Row < ResRows.Count
                ? ResRows[previousSelection.Row]
                : null;
            var previouslySelectedRows = SelectedRowsSnapshot();
            // The fallback is the first selected row index, or 0 when nothing is selected.
            var previousRowFallback = Selection.Rows(ResRows.Count).DefaultIfEmpty(0).First();
            var allTables = GetAllTablesInQuery();
            // The loop runs backwards so that RemoveAt does not skip the row that slides into the
            // freed slot.
            for (var i = ResRows.Count - 1; i >= 0; i--)
            {
                var row = ResRows[i];
                if (row.WillInsert)
                {
                    foreach (var table in allTables)
                        table.RemoveInsertRow(queryTable.Type, row);
                    TrackNaturalRowRemoved(row);
                    ResRows.RemoveAt(i);
                }
                else if (row.IsModified() || row.WillDelete)
                {
                    // The tables already tracking this row as a pending update are collected
                    // before the row is reset. Only those tables get AddUpdateRow again for the
                    // reset row.
                    var pendingTables = allTables
                        .Where(table => HasPendingUpdate(table, queryTable.Type, row))
                        .ToList();
                    row.DiscardChanges();
                    foreach (var table in pendingTables)
                        table.AddUpdateRow(queryTable.Type, row);
                }
            }

            // On the structure grid, pending column inserts are removed and modified columns are
            // reset and re-registered in one AddUpdateRows call. Column reordering is then undone
            // by clearing AfterColumn and the display order override before the display is
            // resynchronised around the previous current row.
            if (queryTable.Type == RowType.Structure && queryTable.Table is { } structureTable)
            {
                // The loop walks a copy, because RemoveInsertRow is called on the same table
                // inside it.
                foreach (var insertedColumn in structureTable.WillInsertColumns.ToList())
                {
                    structureTable.RemoveInsertRow(RowType.Structure, insertedColumn);
                    TrackNaturalRowRemoved(insertedColumn);
                }

                var modifiedColumns = structureTable.WillUpdateColumns.ToList();
                foreach (var column in modifiedColumns)
                    column.DiscardChanges();
                structureTable.AddUpdateRows(modifiedColumns, RowType.Structure);

                foreach (var column in structureTable.CachedStructure)
                    column.AfterColumn = null;
                structureTable.ColumnDisplayOrderOverride = null;
                SynchronizeStructureRowDisplay(structureTable, previousCurrentRow);
            }
            RestoreSelectionAfterRowsChanged(
                previouslySelectedRows,
                previousCurrentRow,
                previousSelection.Column,
                previousRowFallback);
            Interlocked.Increment(ref DataGeneration);
            NativeHost.DataChanged(false, true);
            RowDataChanged?.Invoke(this, EventArgs.Empty);
            // notifySelection lets a caller suppress RowDidChange while the other notifications
            // still fire.
            if (notifySelection) RowDidChange();
            ValidateActionControls?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Data and View rows share WillUpdateRows. Any row type not listed counts as having no
        /// pending update.
        /// </summary>
        private static bool HasPendingUpdate(SQLItem table, RowType type, RowInterface row) =>
            type switch
            {
                RowType.Data => table.WillUpdateRows.Contains(row),
                RowType.View => table.WillUpdateRows.Contains(row),
                RowType.Structure => table.WillUpdateColumns.Contains(row),
                RowType.Index => table.WillUpdateIndices.Contains(row),
                RowType.Check => table.WillUpdateChecks.Contains(row),
                RowType.Trigger => table.WillUpdateTriggers.Contains(row),
                _ => false
            };

        private void RestoreSelectionAfterRowsChanged(
            IReadOnlyList<RowInterface> previouslySelectedRows,
            RowInterface previousCurrentRow,
            int previousColumn,
            int fallbackIndex)
        {
            // With no rows or no columns there is no valid cell, so both selection models are
            // cleared.
            if (ResRows.Count == 0 || ResColumns.Count == 0)
            {
                ResetRectangularSelection(false);
                Selection.Clear();
                return;
            }

            // Maps the previously selected row objects to their new indexes, drops the ones that
            // are gone and sorts the rest.
            var selectedIndexes = previouslySelectedRows
                .Select(row => ResRows.IndexOf(row))
                .Where(index => index >= 0)
                .OrderBy(index => index)
                .ToList();
            var currentIndex = previousCurrentRow == null ? -1 : ResRows.IndexOf(previousCurrentRow);
            var column = Math.Max(0, Math.Min(ResColumns.Count - 1, previousColumn));
            if (selectedIndexes.Count > 0)
            {
                var lastSelectedIndex = selectedIndexes[selectedIndexes.Count - 1];
                // The selection becomes one contiguous range from the lowest to the highest
                // surviving index, and the current row is kept only if it falls inside. For
                // example, surviving indexes 5, 2 and 7 with the current row at 9 select rows 2 to
                // 7 with row 2 as current.
                if (currentIndex < selectedIndexes[0] || currentIndex > lastSelectedIndex)
                    currentIndex = selectedIndexes[0];
                Selection.SelectRange(
                    selectedIndexes[0], lastSelectedIndex,
                    currentIndex, column, ResRows.Count, ResColumns.Count);
                SetSingleRectangularSelection(currentIndex, column);
                return;
            }

            // The fallback row is clamped: a fallback of 12 with 4 rows becomes 3.
            var fallbackRow = Math.Max(0, Math.Min(ResRows.Count - 1, fallbackIndex));
            Selection.Select(fallbackRow, column, ResRows.Count, ResColumns.Count, false);
            SetSingleRectangularSelection(fallbackRow, column);
        }

        public void ApplyChanges(Func<RowInterface, bool> include = null)
        {
            CancelPendingSort();
            if (!CommitEdit()) return;
            var current = Selection.Current;
            var currentRow = current.IsValid && current.Row < ResRows.Count ? ResRows[current.Row] : null;
            // A null include applies to every row. Rows marked WillDelete are removed from both
            // NaturalRows and ResRows, then the remaining included rows accept their changes.
            NaturalRows?.RemoveAll(row => row.WillDelete && (include == null || include(row)));
            ResRows.RemoveAll(row => row.WillDelete && (include == null || include(row)));
            foreach (var row in ResRows.Where(row => include == null || include(row)))
                row.ApplyChanges();
            // The current row is tracked by reference. If it was removed, or its column no longer
            // exists, the selection is cleared instead.
            var nextRow = currentRow == null ? -1 : ResRows.IndexOf(currentRow);
            if (nextRow >= 0 && current.Column < ResColumns.Count)
            {
                Selection.Select(nextRow, current.Column, ResRows.Count, ResColumns.Count, false);
                SetSingleRectangularSelection(nextRow, current.Column);
            }
            else
            {
                ResetRectangularSelection(false);
                Selection.Clear();
            }
            Interlocked.Increment(ref DataGeneration);
            NativeHost.DataChanged(false, true);
            RowDataChanged?.Invoke(this, EventArgs.Empty);
            RowDidChange();
        }

        public void Replace(string fromWord, string toWord, string column, string op, bool matchCases, bool isReplaceAll)
        {
            if (!CommitEdit() || ResRows.Count == 0) return;
            // Replace-all visits every row and every matching column in each row. The error sound
            // plays when nothing changed, and the grid is invalidated either way.
            if (isReplaceAll)
            {
                var replaced = false;
                for (var rowIndex = 0; rowIndex < ResRows.Count; rowIndex++)
                    replaced = ReplaceAt(rowIndex, fromWord, toWord, column, op, matchCases, true) || replaced;
                if (!replaced) SystemService.PlayErrorSound();
                NativeHost.InvalidateGrid();
                if (replaced) RowDidChange();
                return;
            }

            // A single replace starts at the current row and wraps around. For example, with 5
            // rows and start 3, rows 3, 4, 0, 1 and 2 are tried. The first row that changes is
            // selected and revealed, and at most one cell in it is replaced.
            var start = Selection.Current.IsValid ? Selection.Current.Row : 0;
            var currentRowIndex = start;
            do
            {
                if (ReplaceAt(currentRowIndex, fromWord, toWord, column, op, matchCases, false))
                {
                    SelectAndReveal(currentRowIndex, Selection.Current.IsValid ? Selection.Current.Column : 0, false);
                    return;
                }
                currentRowIndex = currentRowIndex + 1 < ResRows.Count ? currentRowIndex + 1 : 0;
            } while (currentRowIndex != start);

            SystemService.PlayErrorSound();
        }

        private bool ReplaceAt(int rowIndex, string fromWord, string toWord, string columnName, string operation, bool matchCases, bool allColumns)
        {
            var row = ResRows[rowIndex];
            var replacedAny = false;
            // The localized "Any_column" label selects every column; any other value matches
            // columns by name.
            foreach (var column in columnName == Localizer.Localized("Any_column") ? ResColumns.AsEnumerable() : ResColumns.Where(column => column.Name == columnName))
            {
                // Bool, bytea and moment columns are never text-replaced.
                if (column.IsBool() || column.IsBytea() || column.IsMoment()) continue;
                var value = row.Raw(column.Index);
                if (value == null || !value.Match(fromWord, operation, matchCases)) continue;
                var replaced = value.Replace(fromWord, toWord, operation, matchCases);
                // A result equal to the column's LastRaw value is skipped and not counted as a
                // replacement.
                if (replaced == row.LastRaw(column.Index)) continue;
                // Only a replacement that ApplyEditedValue accepts counts. In single mode the
                // first accepted cell ends the row.
                if (ApplyEditedValue(row, column, replaced))
                {
                    RowDataChanged?.Invoke(this, EventArgs.Empty);
                    if (!allColumns) return true;
                    replacedAny = true;
                }
            }
            return replacedAny;
        }

        private bool TryAddEmptyRow(List<string> values, bool includePrimary, out RowInterface row)
        {
            row = null;
            var queryTable = GetQueryTable();
            if (queryTable.Table == null)
            {
                Alert.ShowInMain(Localizer.Localized("Cant_detect_table"), Localizer.Localized("Error"));
                return false;
            }

            // Adding rows is not offered for Redis connections, so the method shows a notice and
            // fails.
            if (DatabaseSv.database?.Driver() == SQLDriver.Redis)
            {
                Alert.ShowInMain(Localizer.Localized("This_feature_is_under_development"), Localizer.Localized("Coming_soon"));
                return false;
            }

            row = queryTable.Table.AddEmptyRow(queryTable.Type, GetOrderedColumns(), values, includePrimary);
            // The undo index is ResRows.Count, the slot the row will take when the caller appends
            // it, so callers append the row right after a successful call.
            DatabaseSv.AddUndoStack(queryTable.Table, queryTable.Type, new List<RowInterface> { row }, null, new List<int> { ResRows.Count }, ActionType.Add);
            foreach (var table in GetAllTablesInQuery())
            {
                // The owning table created the row in its own AddEmptyRow call, so only the other
                // tables in the query receive it as a pending insert.
                if (!ReferenceEquals(table, queryTable.Table))
                    table.AddInsertRows(queryTable.Type, row);
            }
            return true;
        }

        private List<SQLItem> GetAllTablesInQuery()
        {
            // With a known table, only that table is returned. Otherwise the distinct tables
            // behind the result columns are collected, in no guaranteed order, and the list is
            // empty when no column resolves to a table.
            if (Table != null)
                return new List<SQLItem> { Table };

            var tables = new HashSet<SQLItem>();
            foreach (var column in ResColumns)
            {
                var table = GetQueryTable(column).Table;
                if (table != null)
                    tables.Add(table);
            }
            return tables.ToList();
        }
    }
}
