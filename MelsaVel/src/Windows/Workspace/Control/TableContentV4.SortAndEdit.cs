/*
 * Reorders the grid's result rows by one or more column sorts and handles in-place cell editing. A
 * sort request either goes to a SortChanged handler, which only updates the header state, or is
 * sorted here on a background copy of ResRows. The SortOperation counter and DataGeneration let a
 * finished worker detect that it is stale and drop its result. While a worker runs, one request is
 * held (RequestedSortList or RequestedSortColumn) and ContinueWithQueuedSort starts it afterwards.
 * NaturalRows keeps the unsorted order so it can be restored, and rows appended during a sort are
 * merged into place. Edits open the host editor, then commit through ApplyEditedValue, which
 * records undo and queues the row update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Globalization;
using Newtonsoft.Json;

using MelsaVel.Source.Models;
using MelsaVel.Source.Service;

using MelsaVel.Source.Drivers.SQL;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;

using System.Runtime.InteropServices.ComTypes;

namespace MelsaVel.Source.Windows.Workspace.Control {
    public sealed partial class TableContentV4 : Grid, PluginDelegate {

        #region Sort
        /// <summary>
        /// With multiple set, the column's old entry is removed and any new entry goes after the
        /// remaining sorts; without it, the list starts empty. Unsorted only removes the column.
        /// Example: sorts [A asc, B desc], multiple request for B Unsorted, result [A asc].
        /// </summary>
        void RequestColumnSort(ColumnInterface column, HeaderSortDirection direction, bool multiple) {
            if (!CanUserSortColumns || !ResColumns.Contains(column)) return;
            var nextSorts = multiple
                ? CurrentSorts.Where(item => !item.Column.Compare(column)).ToList()
                : new List<HeaderSort>();
            if (direction != HeaderSortDirection.Unsorted) nextSorts.Add(new HeaderSort(column, direction));
            // A SortChanged handler takes over ordering: the grid records the sorts for the header
            // and passes a copy, but does not reorder ResRows itself.
            if (SortChanged != null) {
                CurrentSorts.Clear();
                CurrentSorts.AddRange(nextSorts);
                ClearRequestedSort();
                NativeHost.InvalidateHeader();
                SortChanged(nextSorts.ToList());
                return;
            }
            if (multiple) {
                RequestedSortList = nextSorts;
                RequestedSortColumn = null;
                // Bumping SortOperation makes the running worker's result fail its staleness
                // check, so the queued list replaces it rather than following it.
                if (SortWorkerActive) {
                    Interlocked.Increment(ref SortOperation);
                    HasQueuedSort = true;
                    NativeHost.InvalidateHeader();
                    return;
                }
                ExecuteRequestedMultiSort(nextSorts);
                return;
            }
            RequestedSortList = null;
            RequestedSortColumn = column;
            RequestedSortDirection = direction;
            // Unlike the multi-sort path, SortOperation is not bumped here, so the running
            // worker's result can still be applied before this queued request runs.
            if (SortWorkerActive) {
                HasQueuedSort = true;
                NativeHost.InvalidateHeader();
                return;
            }
            ExecuteRequestedSort(column, direction);
        }
        /// <summary>
        /// An empty list clears every sort and puts back the natural order synchronously, with no
        /// worker.
        /// </summary>
        void ExecuteRequestedMultiSort(List<HeaderSort> sorts) {
            HasQueuedSort = false;
            if (sorts.Count == 0) {
                CurrentSorts.Clear();
                RestoreNaturalRowOrder();
                CompleteSortPresentation();
                ClearRequestedSort();
                return;
            }
            StartMultiColumnSort(sorts);
        }
        /// <summary>
        /// Sorts a copy of ResRows on the thread pool while ResRows stays untouched until the
        /// result is known to be current. The natural snapshot is taken only when NaturalRows is
        /// null, because ResRows is still in natural order then.
        /// </summary>
        async void StartMultiColumnSort(List<HeaderSort> sorts) {
            var requested = sorts.ToList();
            long generation = Interlocked.Read(ref DataGeneration);
            var naturalSnapshot = NaturalRows == null ? ResRows.ToList() : null;
            var sortedRows = ResRows.ToList();
            var columns = requested.Columns();
            var directions = requested.Sorts();
            int comparisons = 0;
            long operation = Interlocked.Increment(ref SortOperation);
            ActiveSortOperation = operation;
            SortWorkerActive = true;
            NativeHost.InvalidateHeader();
            try {
                await Task.Run(() => sortedRows.Sort((left, right) => {
                    // The counter is checked once every 1024 comparisons (at 1024, 2048, …), so a
                    // superseded sort stops partway without paying for a read on every comparison.
                    if ((++comparisons & 1023) == 0 &&
                        operation != Interlocked.Read(ref SortOperation)) {
                        throw new OperationCanceledException();
                    }
                    return left.Compare(right, columns, directions);
                }));
            } catch (OperationCanceledException) {
                FinishSortWorker(operation);
                ContinueWithQueuedSort();
                return;
            } catch (Exception) {
                FinishSortWorker(operation);
                ContinueWithQueuedSort();
                return;
            }
            // The result is applied only if no newer operation started, the data was not replaced
            // meanwhile and the control is still alive. Otherwise it is discarded, but the worker
            // is still finished below.
            if (operation == Interlocked.Read(ref SortOperation) &&
                generation == Interlocked.Read(ref DataGeneration) &&
                !IsCleanedUp) {
                CurrentSorts.Clear();
                CurrentSorts.AddRange(requested);
                // NaturalRows is kept from the first sort away from natural order, so later
                // re-sorts never overwrite the original order with an already sorted one.
                if (NaturalRows == null) NaturalRows = naturalSnapshot;
                ResRows.Clear();
                ResRows.AddRange(sortedRows);
                CompleteSortPresentation();
            }
            FinishSortWorker(operation);
            ContinueWithQueuedSort();
        }
        /// <summary>
        /// No work is done when the direction matches and is Unsorted, or when this column is
        /// already the only sort. Example: sorts [A asc, B desc] and a request for A asc re-sorts
        /// to just [A asc].
        /// </summary>
        void ExecuteRequestedSort(ColumnInterface column, HeaderSortDirection direction) {
            HasQueuedSort = false;
            var current = CurrentSorts.Find(column);
            var currentDirection = current?.Direction ?? HeaderSortDirection.Unsorted;
            if (direction == currentDirection &&
                (direction == HeaderSortDirection.Unsorted || CurrentSorts.Count == 1)) {
                ClearRequestedSort();
                NativeHost.InvalidateHeader();
                return;
            }
            // Unsorted on a single-column request clears all sorts, not only this column's, and
            // restores the natural order.
            if (direction == HeaderSortDirection.Unsorted) {
                CurrentSorts.Clear();
                RestoreNaturalRowOrder();
                CompleteSortPresentation();
                ClearRequestedSort();
                return;
            }
            StartColumnSort(column, direction);
        }
        /// <summary>
        /// Same flow as the multi-column worker, but the key sort has no cancellation check inside.
        /// Staleness is only tested afterwards, including whether the column still exists.
        /// </summary>
        async void StartColumnSort(ColumnInterface column, HeaderSortDirection direction) {
            long generation = Interlocked.Read(ref DataGeneration);
            var naturalSnapshot = NaturalRows == null ? ResRows.ToList() : null;
            var sortedRows = ResRows.ToList();
            long operation = Interlocked.Increment(ref SortOperation);
            ActiveSortOperation = operation;
            SortWorkerActive = true;
            NativeHost.InvalidateHeader();
            try {
                await Task.Run(() => SortRowsByMaterializedKey(sortedRows, column, direction == HeaderSortDirection.Acending));
            } catch (Exception) {
                FinishSortWorker(operation);
                ContinueWithQueuedSort();
                return;
            }
            if (operation == Interlocked.Read(ref SortOperation) &&
                generation == Interlocked.Read(ref DataGeneration) &&
                !IsCleanedUp && ResColumns.Contains(column)) {
                CurrentSorts.Clear();
                CurrentSorts.Add(new HeaderSort(column, direction));
                if (NaturalRows == null) NaturalRows = naturalSnapshot;
                ResRows.Clear();
                ResRows.AddRange(sortedRows);
                CompleteSortPresentation();
            }
            FinishSortWorker(operation);
            ContinueWithQueuedSort();
        }

        /// <summary>
        /// Numeric and money columns compare by parsed decimal keys. Every other column compares by
        /// its raw text.
        /// </summary>
        static void SortRowsByMaterializedKey(List<RowInterface> rows, ColumnInterface column, bool ascending) {
            if (column.IsNumeric() || column.IsMoney()) {
                SortRowsByNumericKey(rows, column, ascending);
                return;
            }
            SortRowsByTextKey(rows, column, ascending);
        }

        /// <summary>
        /// Each row's raw value is read once into an entry array, so the sort compares cached keys
        /// instead of re-reading cells.
        /// </summary>
        static void SortRowsByTextKey(List<RowInterface> rows, ColumnInterface column, bool ascending) {
            var entries = new TextSortEntry[rows.Count];
            string constant = null;
            bool hasConstant = false;
            bool isConstant = true;
            for (int index = 0; index < rows.Count; index++) {
                var value = rows[index].Raw(column.Index);
                entries[index] = new TextSortEntry(rows[index], value);
                if (!hasConstant) {
                    constant = value;
                    hasConstant = true;
                } else if (!string.Equals(constant, value, StringComparison.Ordinal)) {
                    isConstant = false;
                }
            }
            // When every key is ordinally equal (including all null, or zero rows), the sort is
            // skipped. Array.Sort is not stable, so this keeps the existing order intact.
            if (isConstant) return;
            Array.Sort(entries, ascending ? TextSortEntryComparer.Ascending : TextSortEntryComparer.Descending);
            // The rows are written back into the same list, so the caller's copy holds the sorted
            // result.
            for (int index = 0; index < entries.Length; index++) rows[index] = entries[index].Row;
        }

        static void SortRowsByNumericKey(List<RowInterface> rows, ColumnInterface column, bool ascending) {
            var entries = new NumericSortEntry[rows.Count];
            var constant = new NumericSortEntry();
            bool hasConstant = false;
            bool isConstant = true;
            // Only money columns that are not also numeric have "$" stripped before parsing.
            // Example: "$12.50" becomes the key 12.50.
            bool moneyDecimal = !column.IsNumeric() && column.IsMoney();
            for (int index = 0; index < rows.Count; index++) {
                var value = rows[index].Raw(column.Index);
                // Null cells get an entry without a numeric key. KeysEqual and the comparers
                // decide how those order against parsed values.
                var entry = value == null
                    ? new NumericSortEntry(rows[index])
                    : new NumericSortEntry(
                        rows[index],
                        ParseSortDecimal(moneyDecimal ? value.Replace("$", "") : value));
                entries[index] = entry;
                if (!hasConstant) {
                    constant = entry;
                    hasConstant = true;
                } else if (!NumericSortEntryComparer.KeysEqual(constant, entry)) {
                    isConstant = false;
                }
            }
            if (isConstant) return;
            Array.Sort(entries, ascending ? NumericSortEntryComparer.Ascending : NumericSortEntryComparer.Descending);
            for (int index = 0; index < entries.Length; index++) rows[index] = entries[index].Row;
        }

        /// <summary>
        /// Any parse failure turns into the key 0, so unparsable text sorts together with zero
        /// values.
        /// </summary>
        static ExtendedNumerics.BigDecimal ParseSortDecimal(string value) {
            try { return ExtendedNumerics.BigDecimal.Parse(value); }
            catch { return new ExtendedNumerics.BigDecimal(0); }
        }
        /// <summary>
        /// Out-of-range or identical indices only redraw the header. Otherwise the same
        /// remove-and-insert is applied to ResColumns and to the physical indices from
        /// ColumnLayout, keeping the two lists aligned.
        /// </summary>
        internal void NativeMoveColumn(int sourceIndex, int targetIndex) {
            if (!CanUserReorderColumns || sourceIndex < 0 || sourceIndex >= ResColumns.Count ||
                targetIndex < 0 || targetIndex >= ResColumns.Count || sourceIndex == targetIndex) {
                NativeHost.InvalidateHeader();
                return;
            }
            int previousRow;
            int previousColumn;
            bool hadSelectedCell = TryCaptureLastSelection(out previousRow, out previousColumn);
            var visibleColumns = Enumerable.Range(0, ColumnLayout.Count)
                .Select(index => ColumnLayout[index]).ToList();
            var movedColumn = ResColumns[sourceIndex];
            var movedPhysicalIndex = visibleColumns[sourceIndex];
            ResColumns.RemoveAt(sourceIndex);
            visibleColumns.RemoveAt(sourceIndex);
            // After the removal the list is one shorter, so the target is clamped to the new
            // count. Example: [A,B,C] moving 0 to 2 gives [B,C] and then [B,C,A].
            targetIndex = Math.Max(0, Math.Min(ResColumns.Count, targetIndex));
            ResColumns.Insert(targetIndex, movedColumn);
            visibleColumns.Insert(targetIndex, movedPhysicalIndex);
            ColumnLayout.Reset(visibleColumns);
            FoldVisibleColumnOrderIntoCompleteSet();
            // Cached column positions depend on display order, so they are rebuilt before the host
            // redraws.
            CachedColumnPosition = BuildCurrentColumnPositions();
            ResetRectangularSelection(false);
            Selection.Clear();
            NativeHost.DataChanged(false, true);
            if (hadSelectedCell) RestoreSelectedCell(previousRow, previousColumn);
            else RowDidChange();
            RaiseColumnDisplayIndexChanged();
        }
        /// <summary>
        /// NativeRows is reset to null after copying so the next sort takes a fresh natural
        /// snapshot. A null value means ResRows is already natural.
        /// </summary>
        void RestoreNaturalRowOrder() {
            if (NaturalRows == null) return;
            ResRows.Clear();
            ResRows.AddRange(NaturalRows);
            NaturalRows = null;
        }

        /// <summary>
        /// Notes the last selected cell, clears the selection, tells the host the data changed,
        /// then restores that cell or reports a row change. Action controls are then told to
        /// revalidate.
        /// </summary>
        void CompleteSortPresentation() {
            int selectedRow;
            int selectedColumn;
            bool hadCell = TryCaptureLastSelection(out selectedRow, out selectedColumn);
            NativeResetRectangularSelection(false);
            Selection.Clear();
            NativeHost.DataChanged(false, true);
            if (hadCell) RestoreSelectedCell(selectedRow, selectedColumn);
            else RowDidChange();
            ValidateActionControls?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The flag is released only by the worker that is still recorded as active. A superseded
        /// worker only redraws the header.
        /// </summary>
        void FinishSortWorker(long operation) {
            if (operation == ActiveSortOperation) {
                SortWorkerActive = false;
                ActiveSortOperation = 0;
            }
            NativeHost.InvalidateHeader();
        }

        /// <summary>
        /// Bumping the counter makes the running worker's result fail its check, and a multi-column
        /// worker stops early. SortWorkerActive stays set until the worker itself finishes.
        /// </summary>
        void CancelPendingSort() {
            if (!SortWorkerActive) return;
            Interlocked.Increment(ref SortOperation);
            HasQueuedSort = false;
            ClearRequestedSort();
            NativeHost.InvalidateHeader();
        }

        /// <summary>
        /// A queued multi-column list takes precedence. A queued single column runs only if it
        /// still exists and the control is not cleaned up; otherwise the request is dropped.
        /// </summary>
        void ContinueWithQueuedSort() {
            if (HasQueuedSort && RequestedSortList != null) {
                var requestedMultiple = RequestedSortList.ToList();
                HasQueuedSort = false;
                ExecuteRequestedMultiSort(requestedMultiple);
                return;
            }
            if (!HasQueuedSort || RequestedSortColumn == null || IsCleanedUp ||
                !ResColumns.Contains(RequestedSortColumn)) {
                HasQueuedSort = false;
                ClearRequestedSort();
                NativeHost.InvalidateHeader();
                return;
            }
            var requestedColumn = RequestedSortColumn;
            var requestedDirection = RequestedSortDirection;
            HasQueuedSort = false;
            ExecuteRequestedSort(requestedColumn, requestedDirection);
        }

        void ClearRequestedSort() {
            RequestedSortColumn = null;
            RequestedSortDirection = HeaderSortDirection.Unsorted;
            RequestedSortList = null;
        }

        /// <summary>
        /// Without sorts the rows are simply appended. With sorts, the incoming rows join
        /// NaturalRows, are sorted by the current sorts, and are merged into the already sorted
        /// ResRows in one pass.
        /// </summary>
        void AppendRowsToCurrentView(IReadOnlyList<RowInterface> rows) {
            if (rows.Count == 0) return;
            // A running sort works on an older copy of the rows, so its result is dropped.
            CancelPendingSort();
            if (CurrentSorts.Count == 0) {
                ResRows.AddRange(rows);
                CollapseMultipleSelectionToLast();
                return;
            }
            int selectedRow;
            int selectedColumn;
            bool hadCell = TryCaptureLastSelection(out selectedRow, out selectedColumn);
            ResetRectangularSelection(false);
            Selection.Clear();
            if (NaturalRows == null) NaturalRows = ResRows.ToList();
            NaturalRows.AddRange(rows);
            var columns = CurrentSorts.Columns();
            var directions = CurrentSorts.Sorts();
            var incoming = rows.ToList();
            incoming.Sort((left, right) => left.Compare(right, columns, directions));
            var merged = new List<RowInterface>(ResRows.Count + incoming.Count);
            int oldIndex = 0;
            int newIndex = 0;
            while (oldIndex < ResRows.Count && newIndex < incoming.Count) {
                // On ties (<= 0) the existing row goes first, so current rows stay ahead of equal
                // new ones. Example: existing [1,3,5] and incoming [4,2], sorted to [2,4], merge
                // to [1,2,3,4,5].
                if (ResRows[oldIndex].Compare(incoming[newIndex], columns, directions) <= 0) {
                    merged.Add(ResRows[oldIndex++]);
                } else {
                    merged.Add(incoming[newIndex++]);
                }
            }
            while (oldIndex < ResRows.Count) merged.Add(ResRows[oldIndex++]);
            while (newIndex < incoming.Count) merged.Add(incoming[newIndex++]);
            ResRows.Clear();
            ResRows.AddRange(merged);
            if (hadCell) RestoreSelectedCell(selectedRow, selectedColumn);
        }

        /// <summary>
        /// Keeps NaturalRows in step while a sort is shown. When it is null, ResRows is the natural
        /// order and there is nothing to track.
        /// </summary>
        void TrackNaturalRowAdded(RowInterface row) {
            NaturalRows?.Add(row);
        }

        void TrackNaturalRowRemoved(RowInterface row) {
            NaturalRows?.Remove(row);
        }

        /// <summary>
        /// Cancels any worker and forgets both the sorts and the natural snapshot, so the current
        /// rows become the new natural order.
        /// </summary>
        void ResetSortState() {
            CancelPendingSort();
            CurrentSorts.Clear();
            NaturalRows = null;
        }
        #endregion
        #region Data
        /// <summary>
        /// Nothing happens if the current cell is already the target. Otherwise the selection
        /// extends to it, bounded by the row and column counts.
        /// </summary>
        internal void NativeExtendRowSelection(int row, int column) {
            ResetRectangularSelection(false);
            var current = Selection.Current;
            if (current.Row == row && current.Column == column) return;
            Selection.Select(row, column, ResRows.Count, ResColumns.Count, extend: true);
            NativeSelectionChanged();
        }
        /// <summary>
        /// The pending sort is cancelled first, so a finishing worker cannot reorder ResRows while
        /// an editor holds a row.
        /// </summary>
        internal void NativeBeginEdit(int row, int column, string initialText,
            bool replaceExisting, bool automatic = false) {
            CancelPendingSort();
            // A user-started edit on a read-only grid may show a refusal; automatic edits never
            // do. Read-only stops the edit either way.
            if (IsReadOnly && !automatic && RefusesReadOnlyEdit()) return;
            if (IsReadOnly || IsDataReplacementPending ||
                row < 0 || row >= ResRows.Count || column < 0 || column >= ResColumns.Count) return;
            var currentColumn = ResColumns[column];
            if (IsStructureCheckLocked(currentColumn)) {
                if (!automatic) {
                    Alert.ShowInMain(
                        CheckEditMessage(),
                        Localizer.Localized("Check"));
                }
                return;
            }
            if (!CanEditCell(ResRows[row], currentColumn)) return;
            if (RefusesCheckEditing(new[] { ResRows[row] })) return;
            // Binary file cells open quick look instead of the text editor, except in structure
            // and index views.
            if (IsBinaryFileColumn(currentColumn) && Type != RowType.Structure && Type != RowType.Index) {
                if (!automatic) ShowQuickLook(new TableContentV4Cell(row, column));
                return;
            }
            // Reopening on the same row and column object is a no-op. Moving to another cell first
            // commits the open edit, and a failed commit keeps the user there.
            if (IsEditingCell) {
                if (ReferenceEquals(EditingRow, ResRows[row]) && ReferenceEquals(EditingColumn, currentColumn)) return;
                if (!CommitEdit()) return;
            }
            ClearPendingEditorFocusRestore();
            Selection.Select(row, column, ResRows.Count, ResColumns.Count);
            SetSingleRectangularSelection(row, column);
            NativeHost.EnsureCellVisible(row, column);
            EditingRow = ResRows[row];
            EditingColumn = currentColumn;
            EditingCell = new TableContentV4Cell(row, column);
            IsEditingCell = true;
            // In replace mode the edit counts as modified from the start. EditorInitializing makes
            // NativeEditorTextChanged ignore the text the host sets while opening.
            EditorModified = replaceExisting;
            EditorInitializing = true;
            // LastRaw gives the value the editor starts from and the value history starts at. A
            // null cell opens as empty text.
            var committedText = EditingRow.LastRaw(currentColumn.Index) ?? string.Empty;
            var text = replaceExisting ? (initialText ?? string.Empty) : committedText;
            bool shown = NativeHost.ShowEditor(row, column, text, selectAll: !replaceExisting);
            EditorInitializing = false;
            // If the host could not show the editor, the edit state is closed without moving focus
            // to the grid.
            if (!shown) {
                CloseEditor(false);
                return;
            }
            InitializeEditorHistory(committedText);
            EditSession++;
            RowDidChange();
        }
        internal void NativeShowQuickLook(int x, int y) {
            if (NativeHost.TryHitCell(x, y, out var row, out var column)) ShowQuickLook(new TableContentV4Cell(row, column));
        }
        internal void NativeShowQuickLook(TableContentV4Cell cell) => ShowQuickLook(cell);
        /// <summary>
        /// The comment column is skipped because that cell is edited in place rather than opened.
        /// </summary>
        internal void NativeOpenOverviewItem(int rowIndex, int columnIndex) {
            if (rowIndex < 0 || rowIndex >= ResRows.Count || columnIndex < 0 || columnIndex >= ResColumns.Count ||
                ResColumns[columnIndex].Name == "comment") return;
            var item = ResolveOverviewItem(ResRows[rowIndex]);
            if (item != null) RaiseOverviewOpenItem(item);
        }
        public bool CommitEdit() => CommitEdit(true);

        /// <summary>
        /// Finds the edited row and column again by reference, since a sort or column move may have
        /// shifted indices. If either is gone, the editor closes and the commit reports failure.
        /// </summary>
        bool CommitEdit(bool focusGrid) {
            if (!IsEditingCell) return true;
            var row = EditingRow;
            var column = EditingColumn;
            if (row == null || column == null || !ResColumns.Contains(column)) {
                CloseEditor(focusGrid);
                return false;
            }
            int currentRow = ResRows.IndexOf(row);
            int currentColumn = ResColumns.IndexOf(column);
            if (currentRow < 0 || currentColumn < 0) {
                CloseEditor(focusGrid);
                return false;
            }
            EditingCell = new TableContentV4Cell(currentRow, currentColumn);
            var newValue = NativeHost.EditorText;
            var rawValue = row.LastRaw(column.Index);
            // For non-string columns, empty text or NULL in any case means SQL null. Example: an
            // int cell with a null raw value and empty editor text commits nothing.
            bool committingSqlNull = !column.IsString() &&
                (string.IsNullOrEmpty(newValue) || string.Equals(newValue, "NULL", StringComparison.OrdinalIgnoreCase));
            if (!EditorModified || (rawValue != null && string.Equals(newValue, rawValue, StringComparison.Ordinal)) ||
                (rawValue == null && committingSqlNull)) {
                CloseEditor(focusGrid);
                return true;
            }
            // The editor closes before the value is applied, so a refused value is lost rather
            // than kept open.
            CloseEditor(focusGrid);
            if (!ApplyEditedValue(row, column, newValue)) return false;
            NativeHost.InvalidateGrid();
            RowDataChanged?.Invoke(this, EventArgs.Empty);
            RowDidChange();
            return true;
        }

        /// <summary>
        /// Overview rows accept only the comment column, which is written through the resolved
        /// item. Other rows run guards for table, view, primary key and row type before the value
        /// is stored, with undo recorded first.
        /// </summary>
        bool ApplyEditedValue(RowInterface row, ColumnInterface column, string newValue) {
            CancelPendingSort();
            if (Type == RowType.Overview) {
                if (column.Name != "comment") return false;
                var item = ResolveOverviewItem(row);
                if (item == null) {
                    Alert.ShowInMain(Localizer.Localized("Cant_detect_table"), Localizer.Localized("Error"));
                    return false;
                }
                item.UpdateComment(newValue);
                row.Update(newValue, column.Index);
                return true;
            }
            if (column.Name == "ordinal_position" && DatabaseSv.database?.AllowAlterColumnPosition != true) {
                Alert.ShowInMain(Localizer.Localized("This_driver_not_support_changing_column_position"), Localizer.Localized("Warning"));
                return false;
            }
            var queryTable = GetQueryTable(column);
            if (queryTable.Table == null) {
                Alert.ShowInMain(Localizer.Localized("Cant_detect_table"), Localizer.Localized("Error"));
                return false;
            }
            if (column.Name == "ordinal_position" &&
                (queryTable.Table.Type == "view" || queryTable.Table.Type == "materializedview")) {
                Alert.ShowInMain(Localizer.Localized("MelsaVel_does_not_support_editing_this_content"), Localizer.Localized("Error"));
                return false;
            }
            // Data edits on a keyed table need every primary key column among the row's columns.
            // Example: primary [id] with result columns [name, email] is refused.
            if (queryTable.Type == RowType.Data && queryTable.Table.Primary.Count > 0 && row.AllColumns.Count > 0) {
                var available = new HashSet<string>(row.AllColumns.Select(item => item.Org_Name));
                if (queryTable.Table.Primary.Any(primary => !available.Contains(primary))) {
                    Alert.ShowInMain(Localizer.Localized("The_table_has_primary_key_but_the_result_not_contains_primary_key"), Localizer.Localized("Error"));
                    return false;
                }
            }
            // Text that does not parse as an invariant integer is refused without a message.
            if (queryTable.Type == RowType.Structure && column.Name == "ordinal_position") {
                if (!int.TryParse(newValue.Trim(),
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out var ordinalPosition)) {
                    return false;
                }

                // Without reorder handles, only this row's rank is set, without refreshing other
                // positions, and the normal field undo is used.
                if (!ShowsStructureRowReorderHandles) {
                    DatabaseSv.AddUndoStack(queryTable.Table, queryTable.Type, row, column, ActionType.Modified);
                    queryTable.Table.ApplyStructureColumnDisplayRank(
                        row,
                        ordinalPosition,
                        refreshExistingPositions: false);
                    queryTable.Table.AddUpdateRow(queryTable.Type, row);
                    return true;
                }
                if (!CanChangeStructureColumnPosition(queryTable.Table, row)) {
                    return false;
                }
                // Existing columns must stay within 1..the cached structure count. Rows still to
                // be inserted skip the range check.
                if (!row.WillInsert &&
                    (ordinalPosition < 1 || ordinalPosition > queryTable.Table.CachedStructure.Count)) {
                    Alert.ShowInMain(
                        string.Format(
                            Localizer.Localized("Ordinal_position_must_be_between_1_and_N"),
                            queryTable.Table.CachedStructure.Count),
                        Localizer.Localized("Warning"));
                    return false;
                }

                DatabaseSv.AddStructurePositionUndoStack(queryTable.Table, row);
                if (row.WillInsert) {
                    queryTable.Table.ApplyInsertedStructureColumnRank(row, ordinalPosition);
                    queryTable.Table.AddUpdateRow(queryTable.Type, row);
                } else {
                    var affected = queryTable.Table.ApplyStructureColumnDisplayRank(
                        row,
                        ordinalPosition,
                        refreshExistingPositions: true);
                    queryTable.Table.AddUpdateRows(affected.ToList(), queryTable.Type);
                }
                SynchronizeStructureRowDisplay(queryTable.Table, row);
                return true;
            }
            // Only these row types accept edits; views only when the table itself is a plain view.
            if (queryTable.Type != RowType.Data &&
                !(queryTable.Type == RowType.View && queryTable.Table.Type == "view") &&
                queryTable.Type != RowType.Structure && queryTable.Type != RowType.Index &&
                queryTable.Type != RowType.Check && queryTable.Type != RowType.Trigger) {
                Alert.ShowInMain(Localizer.Localized("MelsaVel_does_not_support_editing_this_content"), Localizer.Localized("Error"));
                return false;
            }
            if (RefusesCockroachCheckReplace(row, column)) {
                return false;
            }
            // Structure edits drop the display-order override unless reorder handles are shown and
            // existing columns have pending position changes.
            if (queryTable.Type == RowType.Structure &&
                (!ShowsStructureRowReorderHandles || !queryTable.Table.HasPendingExistingStructureColumnPositions())) {
                queryTable.Table.ColumnDisplayOrderOverride = null;
            }
            DatabaseSv.AddUndoStack(queryTable.Table, queryTable.Type, row, column, ActionType.Modified);
            // String columns store the text as typed, so empty stays empty. Other columns map
            // empty or NULL to null, and date/time columns store CURRENT_TIMESTAMP or NOW() as a
            // constant instead of a literal.
            if (column.IsString()) row.Update(newValue, column.Index);
            else if (string.IsNullOrEmpty(newValue) || string.Equals(newValue, "NULL", StringComparison.OrdinalIgnoreCase)) row.Update(null, column.Index);
            else if (column.IsMoment() && (string.Equals(newValue, "CURRENT_TIMESTAMP", StringComparison.OrdinalIgnoreCase) || string.Equals(newValue, "NOW()", StringComparison.OrdinalIgnoreCase))) row.UpdateConstant(newValue, column.Index);
            else row.Update(newValue, column.Index);
            //Add flag for Action
            queryTable.Table.AddUpdateRow(queryTable.Type, row);
            return true;
        }

        /// <summary>
        /// Changes during editor setup or history replay are ignored. Inside a transaction they are
        /// only flagged; otherwise they are recorded at once.
        /// </summary>
        internal void NativeEditorTextChanged() {
            if (EditorInitializing || EditorHistoryApplying) return;
            if (EditorHistoryTransactionDepth > 0) {
                EditorHistoryChangedInTransaction = true;
                return;
            }
            RecordEditorHistory();
        }

        /// <summary>
        /// Transactions nest. Only the outermost start clears the flag and records the current
        /// selection.
        /// </summary>
        internal void NativeEditorHistoryTransactionStarting() {
            bool startingOuterTransaction = EditorHistoryTransactionDepth == 0;
            EditorHistoryTransactionDepth++;
            if (!startingOuterTransaction) return;

            EditorHistoryChangedInTransaction = false;
            if (IsEditingCell && !EditorInitializing && !EditorHistoryApplying) {
                UpdateCurrentEditorHistorySelection();
            }
        }

        /// <summary>
        /// An unmatched completion is ignored. The outermost completion records one history entry
        /// if anything changed. Example: start, start, two edits, complete, complete gives a single
        /// entry.
        /// </summary>
        internal void NativeEditorHistoryTransactionCompleted() {
            if (EditorHistoryTransactionDepth <= 0) return;
            EditorHistoryTransactionDepth--;
            if (EditorHistoryTransactionDepth > 0) return;

            bool changed = EditorHistoryChangedInTransaction;
            EditorHistoryChangedInTransaction = false;
            if (changed && IsEditingCell && !EditorInitializing && !EditorHistoryApplying) {
                RecordEditorHistory();
            }
        }
        #endregion
    }
}
