/*
 * Handles row-level work for the grid: it adds, deletes, duplicates and pastes rows, keeps the
 * current cell drawn correctly, opens context menus, and copies selected rows to the clipboard in
 * several text formats. Grid items come in two shapes, TableContentRowItem or a DataRowView over a
 * CustomDataRow, and GetRowFromItem reduces both to a RowInterface. Every new row goes through the
 * private AddEmptyRow: the query table builds the row, a row item is created and appended to
 * SourceRows, an undo entry is pushed, other tables in the query receive the insert, and
 * RowDataChanged fires. Paste and duplicate first turn text into tab-separated records and call
 * AddEmptyRow once for each record. Copy handlers read OrderedSelectedItems against
 * FilteredColumns, while selection notification and duplication iterate SelectedItems directly.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;
using MelsaVel.Source.Properties.Langs;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Workspace.RowDetail;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    public partial class VirtualTableContent: DataGrid, PluginDelegate
    {
        /// <summary>
        /// Returns the RowInterface behind either supported item shape, or null for anything else,
        /// including null. Every caller in this file checks for null, so items with no row are
        /// skipped.
        /// </summary>
        internal static RowInterface GetRowFromItem(object item)
        {
            if (item is TableContentRowItem row) {
                return row.Row;
            }
            if (item is DataRowView rowView && rowView.Row is CustomDataRow customRow) {
                return customRow.Row;
            }
            return null;
        }

        /// <summary>
        /// With a null suffix this reads the cell's value. The four named suffixes map to typed
        /// meta slots on a TableContentRowItem, and any other suffix uses the string key
        /// "index_suffix". For example, column index 3 with suffix "note" gives the key "3_note". A
        /// DataRowView is always read through that composite key, even for the named suffixes.
        /// </summary>
        internal static string ReadCellMetaFromItem(object item, ColumnInterface column, string suffix)
        {
            string index = column.Index.ToString();
            string metaKey = suffix == null ? index : index + "_" + suffix;

            if (item is TableContentRowItem tableItem) {
                return suffix switch {
                    null => tableItem.GetValue(column.Index, TableContentCellMeta.Value),
                    "color" => tableItem.GetValue(column.Index, TableContentCellMeta.Color),
                    "background" => tableItem.GetValue(column.Index, TableContentCellMeta.Background),
                    "kind" => tableItem.GetValue(column.Index, TableContentCellMeta.Kind),
                    _ => tableItem.GetValue(metaKey)
                };
            }

            // The Contains check comes before the indexer because indexing a DataRowView with a
            // missing column name throws. A DBNull value is returned as null, so both item shapes
            // report a missing value the same way.
            if (item is DataRowView rowView && rowView.DataView.Table.Columns.Contains(metaKey)) {
                object value = rowView[metaKey];
                return value == DBNull.Value ? null : value?.ToString();
            }

            return null;
        }

        /// <summary>
        /// Sizes the item's storage from the column infos and shares one materialization context
        /// across all columns of the row while each value is set.
        /// </summary>
        private TableContentRowItem CreateRowItem(RowInterface row, List<ColumnMaterializationInfo> columnInfos)
        {
            TableContentRowItem rowItem = new TableContentRowItem(row, GetColumnStorageCapacity(columnInfos));
            RowMaterializationContext context = new RowMaterializationContext(row);
            foreach (ColumnMaterializationInfo info in columnInfos) {
                SetRowValue(row, info, rowItem, context, false);
            }
            return rowItem;
        }

        // MARK: - DataGrid Interactions

        private void AddEmptyRow(System.Collections.Generic.List<string> values, bool includePrimary)
        {
            // Refuses with an alert when no table can be resolved, or when the connection uses the
            // Redis driver. A null database does not count as Redis, so it continues.
            QueryTable query = GetQueryTable();
            if (query.Table == null)
            {
                Alert.ShowInMain(Localizer.Localized("Cant_detect_table"), Localizer.Localized("Error"));
                return;
            }

            if (DatabaseSv.database?.Driver() == SQLDriver.Redis)
            {
                Alert.ShowInMain(Localizer.Localized("This_feature_is_under_development"), Localizer.Localized("Coming_soon"));
                return;
            }

            // ToList copies the list, so appending the trigger "statement" column affects only the
            // columns passed to the table for this call.
            var columns = FilteredColumns.ToList();
            if (query.Type == RowType.Trigger)
            {
                var res = ResColumns.Find((ColumnInterface o) => { return o.Name == "statement"; });
                if (res != null)
                {
                    columns.Add(res);
                }
            }
            var row = query.Table.AddEmptyRow(query.Type, columns, values, includePrimary);
            // The row item is built from FilteredColumns alone, not from the extended list that
            // may contain the trigger statement column.
            TableContentRowItem newRowItem = CreateRowItem(row, BuildColumnMaterializationInfos(FilteredColumns));
            // The item has to be appended before the undo entry is built, because the undo entry
            // records SourceRows.Count - 1 as the new row's index.
            SourceRows.Add(newRowItem);

            //add to undo stack
            DatabaseSv.AddUndoStack(query.Table, query.Type, new System.Collections.Generic.List<RowInterface>(1) { row }, null, new List<int>(1) { SourceRows.Count - 1 }, Service.ActionType.Add);

            //add insert to other queries
            foreach (var table in GetAllTablesInQuery())
            {
                // The owning table already holds the row from AddEmptyRow, so only the other
                // tables in the query are given it as an insert.
                if (!ReferenceEquals(table, query.Table))
                {
                    table.AddInsertRows(query.Type, row);
                }
            }

            // Scroll to the new row
            if (this.Items.Count > 0)
            {
                // The first visual child is expected to be a Decorator that wraps the
                // ScrollViewer. With any other template the cast yields null and no scrolling
                // happens.
                var scrollViewer = VisualTreeHelper.GetChild(this, 0) as Decorator;
                if (scrollViewer?.Child is ScrollViewer sv)
                {
                    sv.ScrollToEnd();
                }
            }
            // Raised once per added row, so a paste of N records raises it N times.
            RowDataChanged?.Invoke(this, null);
        }

        // MARK: - Context Menu

        private MenuItem FindMenuItem(ContextMenu menu, string title)
        {
            // Compares each header's ToString() with the title and returns the first match.
            // Entries that are not MenuItem, such as separators, are skipped, and null is returned
            // when nothing matches.
            foreach (var item in menu.Items)
            {
                if (item is not MenuItem)
                {
                    continue;
                }
                var menuItem = item as MenuItem;
                if (menuItem.Header.ToString() == title)
                {
                    return menuItem;
                }
            }
            return null;
        }

        /// <summary>
        /// Before a menu opens, the selection and current cell are moved to the cell under the
        /// mouse, so menu actions act on the cell that was clicked.
        /// </summary>
        private void ShowContextMenu(object sender, MouseButtonEventArgs e)
        {
            // Ensure the cell under the mouse is current before opening the menu.
            if (e.OriginalSource is DependencyObject originalSource)
            {
                DataGridCell gridCell = GetDataGridCell(originalSource);
                if (gridCell != null)
                {
                    DataGridRow gridRow = global::MelsaVel.Source.Utils.ViewUtils.VisualUpwardSearch<DataGridRow>(gridCell);
                    if (gridRow != null)
                    {
                        int rowIndex = GetRowIndexFromGridRow(gridRow);
                        int columnIndex = gridCell.Column.DisplayIndex;
                        // The bounds check keeps a stale row or column index from throwing when
                        // Items or Columns are read.
                        if (rowIndex >= 0 && rowIndex < this.Items.Count && columnIndex >= 0 && columnIndex < Columns.Count)
                        {
                            // When several rows are selected, that multi-selection is kept and
                            // only the current cell moves. A single selection or no selection is
                            // replaced by the clicked row.
                            if (this.SelectedItems.Count <= 1)
                            {
                                this.SelectedItem = this.Items[rowIndex];
                            }
                            CurrentCell = new global::System.Windows.Controls.DataGridCellInfo(this.Items[rowIndex], Columns[columnIndex]);
                            gridCell.Focus();
                            Keyboard.Focus(gridCell);
                        }
                    }
                }
            }

            // Trigger tables get no context menu at all, although the current cell has already
            // moved.
            if (Type == RowType.Trigger)
            {
                return;
            }

            // Show custom context menu for column headers
            if (e.OriginalSource is Border border)
            {
                // Column headers are detected through a Border whose templated parent is a
                // DataGridColumnHeader. The early return stops the cell menu from opening as well.
                System.Windows.Controls.Primitives.DataGridColumnHeader header = border.TemplatedParent as System.Windows.Controls.Primitives.DataGridColumnHeader;
                if (header != null)
                {
                    // Check if this is an Overview table to determine which context menu to show
                    if (Type == RowType.Overview)
                    {
                        // Create and show overview-specific context menu for column headers
                        ContextMenu overviewHeaderMenu = CreateOverviewHeaderContextMenu(header);
                        overviewHeaderMenu.IsOpen = true;
                    }
                    else
                    {
                        // Create and show normal context menu for column headers
                        var headerMenu = CreateHeaderContextMenu(header);
                        headerMenu.IsOpen = true;
                    }
                    return;
                }
            }

            // For regular cells, use the normal context menu
            var contextMenu = CreateContextMenu(e);
            contextMenu.IsOpen = true;
        }

        // MARK: - Current cell tracking

        private void InvalidateCellVisual(DataGridCellInfo cellInfo)
        {
            // Does nothing for an invalid cell info, or when no DataGridCell is found for it.
            if (cellInfo.IsValid && FindDataGridCellFromCellInfo(cellInfo) is DataGridCell gridCell)
            {
                InvalidateCellVisual(gridCell);
            }
        }

        /// <summary>
        /// Redraws only the first TableContentCellView found inside the cell, and does nothing when
        /// there is none.
        /// </summary>
        private static void InvalidateCellVisual(DataGridCell gridCell)
        {
            global::MelsaVel.Source.Utils.ViewUtils
                .VisualDownwardSearch<TableContentCellView>(gridCell)?
                .InvalidateVisual();
        }

        /// <summary>
        /// Coalesces requests: while one queued operation is still pending, further calls return at
        /// once. The queued work clears the field before redrawing every TableContentCellView
        /// descendant at Render priority, so a later call can queue again.
        /// </summary>
        private void ScheduleVisibleCellRendererInvalidation()
        {
            if (PostThumbDragInvalidateOperation?.Status == DispatcherOperationStatus.Pending)
            {
                return;
            }

            PostThumbDragInvalidateOperation = Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    PostThumbDragInvalidateOperation = null;
                    foreach (TableContentCellView cellView in global::MelsaVel.Source.Utils.ViewUtils.FindChildrens<TableContentCellView>(this))
                    {
                        cellView.InvalidateVisual();
                    }
                }),
                DispatcherPriority.Render);
        }

        /// <summary>
        /// Both the previous and the new current cell are redrawn, so the current-cell highlight
        /// leaves one and appears on the other. If the previous cell is no longer realized, its
        /// redraw is skipped.
        /// </summary>
        private void TableContentCurrentCellChanged(object sender, System.EventArgs e)
        {
            // Invalidate the previous current cell for visual update
            if (LastVisualCurrentCell.HasValue)
            {
                InvalidateCellVisual(LastVisualCurrentCell.Value);
            }

            // Invalidate the new current cell for visual update
            LastVisualCurrentCell = CurrentCell;
            // LastVisualCurrentCell is updated even when the new cell has no realized
            // DataGridCell, so the next change still redraws the right cell.
            if (FindDataGridCellFromCellInfo(CurrentCell) is DataGridCell gridCell)
            {
                InvalidateCellVisual(gridCell);

                // Handle alt key for quick set context menu
                if (Keyboard.Modifiers == ModifierKeys.Alt)
                {
                    if (Type == RowType.Data || Type == RowType.View)
                    {
                        ShowQuickSetContextMenuAt(gridCell);
                    }
                }

                // Show QuickLook to update preview for the newly selected cell
                if (WorkspaceWindow.Quicklook != null)
                {
                    // QuickLook is refreshed only while its window exists, and it receives this
                    // fixed point rather than a mouse position.
                    Point p = new Point(double.MaxValue, double.MaxValue);
                    ShowQuickLook(gridCell, p);
                }
            }
        }

        // MARK: - Row Selection Changes
        private void RowDidChange(object sender, SelectionChangedEventArgs e)
        {
            RowDidChange();
        }

        /// <summary>
        /// With no selection, listeners get an empty list. Otherwise rows are collected in
        /// SelectedItems order, and items without a row are left out.
        /// </summary>
        public void RowDidChange()
        {
            if (this.SelectedIndex < 0)
            {
                RowChanged?.Invoke(new List<RowInterface>(), ResColumns, Type, Table);
                return;
            }

            List<RowInterface> selectedRows = new List<RowInterface>();
            foreach (var selectedItem in this.SelectedItems)
            {
                RowInterface row = GetRowFromItem(selectedItem);
                if (row != null)
                {
                    selectedRows.Add(row);
                }
            }
            RowChanged?.Invoke(selectedRows, ResColumns, Type, Table);
        }

        /// <summary>
        /// Adds a row with no values and without primary values, then selects it and starts editing
        /// in the first column. The Items index is taken from SourceRows.Count, and the bounds
        /// check only keeps it within Items. If the add was refused, the existing last row is
        /// selected.
        /// </summary>
        public void AddEmptyRow()
        {
            AddEmptyRow(new List<string>(), false);

            var lastIndex = SourceRows.Count - 1;
            if (Columns.Count > 0 && lastIndex >= 0 && lastIndex < this.Items.Count)
            {
                this.Focus();
                // Any edit in progress is cancelled before selection and the current cell move,
                // and BeginEdit then opens the new cell.
                CancelEdit();
                this.SelectedItem = this.Items[lastIndex];
                CurrentCell = new DataGridCellInfo(this.Items[lastIndex], Columns[0]);
                // Enter edit mode so the user can start typing immediately
                BeginEdit();
            }
        }

        private void AddEmptyRow(object sender, RoutedEventArgs e)
        {
            AddEmptyRow();
        }

        private void DeleteRows(object sender, RoutedEventArgs e)
        {
            DeleteRows();
        }

        /// <summary>
        /// Rows that are only pending insert are removed outright. Rows that already exist are
        /// marked WillDelete, registered as update rows and redrawn, and they stay in SourceRows.
        /// Items that are not TableContentRowItem are ignored, and an undo entry is pushed even
        /// when the lists are empty.
        /// </summary>
        public void DeleteRows()
        {
            int count = this.SelectedItems.Count;
            QueryTable query = GetQueryTable();
            if (query.Table == null)
            {
                Alert.ShowInMain(Localizer.Localized("Cant_detect_table"), Localizer.Localized("Error"));
                return;
            }

            List<TableContentRowItem> rowToRemoveList = new List<TableContentRowItem>();
            List<RowInterface> rows = new List<RowInterface>();
            List<int> rowIndexes = new List<int>();
            for (int i = 0; i < this.SelectedItems.Count; i++)
            {
                object item = this.SelectedItems[i];
                if (item == null) continue;
                if (item is TableContentRowItem rowItem) {
                    RowInterface row = rowItem.Row;
                    if (row.WillInsert)
                    {
                        rowToRemoveList.Add(rowItem);
                    }
                    else
                    {
                        row.WillDelete = true;
                        query.Table.AddUpdateRow(query.Type, row);
                        ReloadDataRow(rowItem);
                    }
                    rows.Add(row);
                    // Indexes are captured before any removal, so the undo entry records the
                    // positions the rows had before the pending inserts were taken out.
                    rowIndexes.Add(SourceRows.IndexOf(rowItem));
                }
            }
            DatabaseSv.AddUndoStack(query.Table, query.Type, rows, null, rowIndexes, Service.ActionType.Delete);

            // Removal waits until the loop has finished, because removing from SourceRows inside
            // the index loop could change SelectedItems while it is being walked.
            foreach (var rowItem in rowToRemoveList)
            {
                query.Table.RemoveInsertRow(query.Type, rowItem.Row);
                SourceRows.Remove(rowItem);
            }
            RowDataChanged?.Invoke(this, null);
        }

        /// <summary>
        /// Clipboard text is parsed as tab-separated records. includePrimary is true here, while
        /// duplication passes false.
        /// </summary>
        private void PasteRows()
        {
            var copiedContent = ClipboardHelper.GetText();
            CreateRowFromCSV(copiedContent, true);
        }

        private void PasteRows(object sender, RoutedEventArgs e)
        {
            PasteRows();
        }

        private void DuplicateRows(object sender, RoutedEventArgs e)
        {
            DuplicateRows();
        }

        /// <summary>
        /// Each selected row is written as a tab-separated, double-quoted line and fed back through
        /// CreateRowFromCSV, so duplicates take the same path as pasted rows. Primary values are
        /// excluded.
        /// </summary>
        public void DuplicateRows()
        {
            var count = this.SelectedItems.Count;
            List<string> lines = new List<string>();
            List<ColumnInterface> columns = FilteredColumns;
            if (Type == RowType.Trigger)
            {
                var res = ResColumns.Find((ColumnInterface o) => { return o.Name == "statement"; });
                if (res != null)
                {
                    columns.Add(res);
                }
            }

            foreach (var item in this.SelectedItems)
            {
                RowInterface row = GetRowFromItem(item);
                if (row == null) continue;
                var line = DatabaseHelper.GetCSVLine(row, columns, "\"", "\t", ".", false, false);
                lines.Add(line);
            }
            CreateRowFromCSV(string.Join("\n", lines), false);

            // Scroll to the last added row and enter edit mode
            if (Columns.Count > 0 && lines.Count > 0)
            {
                // With 10 rows and 3 duplicated, SourceRows grows to 13 and this index is 10, the
                // first of the new rows.
                int lastIndex = SourceRows.Count - lines.Count;
                if (lastIndex >= 0 && lastIndex < this.Items.Count)
                {
                    this.Focus();
                    CancelEdit();
                    this.SelectedItem = this.Items[lastIndex];
                    CurrentCell = new DataGridCellInfo(this.Items[lastIndex], Columns[0]);
                    BeginEdit();
                }
            }
        }

        /// <summary>
        /// Each record becomes one AddEmptyRow call. A value equal to NULL in any letter case
        /// becomes null, and leading or trailing double quotes left in a value are trimmed. For
        /// example, the line "5&lt;tab&gt;null&lt;tab&gt;ab" yields ["5", null, "ab"]. Empty input
        /// adds nothing.
        /// </summary>
        private void CreateRowFromCSV(string csvStr, bool includePrimary)
        {
            var csv = new global::CsvHelper.CsvReader(new StringReader(csvStr));
            csv.Configuration.HasHeaderRecord = false;
            csv.Configuration.Delimiter = "\t";
            csv.Configuration.Quote = '"';
            // The empty handler makes malformed quoting be passed over instead of stopping the
            // parse.
            csv.Configuration.BadDataFound = (context) => { };
            csv.Configuration.ContainsQuotesInRecord = true;
            while (csv.Read())
            {
                var rowValues = csv.Context.Record.Select(data =>
                {
                    if (data.ToUpper() == "NULL")
                    {
                        return null;
                    }
                    return data.Trim('"');
                }).ToList();
                AddEmptyRow(rowValues, includePrimary);
            }
            csv.Dispose();
        }

        /// <summary>
        /// Overview tables are refused. When no table resolves, an SQLItem with empty names is used
        /// so the SQL text can still be produced for the selected rows.
        /// </summary>
        private void CopyAsSQL(object sender, RoutedEventArgs e)
        {
            QueryTable query = GetQueryTable();
            if (query.Type == RowType.Overview)
            {
                Alert.ShowInMain(Localizer.Localized("Not_support"), Localizer.Localized("Warning"));
                return;
            }

            // Create a temporary SQLItem if table is missing (edge case)
            SQLItem sqlItem = query.Table ?? new SQLItem("", "", "", "table", DatabaseSv.database);
            var columns = FilteredColumns;
            List<RowInterface> rows = new List<RowInterface>();
            foreach (var item in OrderedSelectedItems)
            {
                RowInterface row = GetRowFromItem(item);
                if (row != null)
                {
                    rows.Add(row);
                }
            }
            SystemService.TrySaveToClipboard(DatabaseHelper.GetSQLLines(DatabaseSv, sqlItem, rows, columns));
        }

        /// <summary>
        /// Builds the JSON array by hand: "[", a newline, then objects separated by a comma and a
        /// newline, then a newline and "]". The index counts only rows that were written, so
        /// skipped items never cause a leading comma. An empty selection gives "[", two newlines
        /// and "]".
        /// </summary>
        private void CopyAsJSON(object sender, RoutedEventArgs e)
        {
            var str = "[" + Environment.NewLine;
            int index = 0;
            List<ColumnInterface> columns = FilteredColumns;
            foreach (var item in OrderedSelectedItems)
            {
                RowInterface row = GetRowFromItem(item);
                if (row == null) continue;
                var json = DatabaseHelper.GetJSONLine(DatabaseSv, row, columns);
                if (index == 0)
                {
                    str += json;
                }
                else
                {
                    str += "," + Environment.NewLine + json;
                }
                index += 1;
            }
            str = str + Environment.NewLine + "]";
            SystemService.TrySaveToClipboard(str);
        }

        /// <summary>
        /// Writes comma-separated lines with no quote string. Lines here and in the other text
        /// copies are joined with "\n", not Environment.NewLine.
        /// </summary>
        private void CopyAsPlainText(object sender, RoutedEventArgs e)
        {
            var lines = new List<string>();
            var columns = FilteredColumns;
            foreach (var item in OrderedSelectedItems)
            {
                RowInterface row = GetRowFromItem(item);
                if (row == null) continue;
                var line = DatabaseHelper.GetCSVLine(row, columns, "", ",", ".", false, false);
                lines.Add(line);
            }
            SystemService.TrySaveToClipboard(String.Join("\n", lines));
        }

        /// <summary>
        /// Writes tab-separated lines with no quote string and false as the sixth GetCSVLine
        /// argument.
        /// </summary>
        private void CopyData(object sender, RoutedEventArgs e) {
            var lines = new List<string>();
            var columns = FilteredColumns;
            foreach (var item in OrderedSelectedItems)
            {
                RowInterface row = GetRowFromItem(item);
                if (row == null) continue;
                var line = DatabaseHelper.GetCSVLine(row, columns, "", "\t", ".", false, false);
                lines.Add(line);
            }
            SystemService.TrySaveToClipboard(String.Join("\n", lines));
        }

        /// <summary>
        /// Differs from CopyData only in passing true as the sixth GetCSVLine argument.
        /// </summary>
        private void CopyAsTSV(object sender, RoutedEventArgs e)
        {
            var lines = new List<string>();
            var columns = FilteredColumns;
            foreach (var item in OrderedSelectedItems)
            {
                RowInterface row = GetRowFromItem(item);
                if (row == null) continue;
                var line = DatabaseHelper.GetCSVLine(row, columns, "", "\t", ".", true, false);
                lines.Add(line);
            }
            SystemService.TrySaveToClipboard(String.Join("\n", lines));
        }

        /// <summary>
        /// Returns early on an empty selection. Otherwise it puts a tab-joined header of the column
        /// names, each passed through AddQuote with an empty quote argument, before the rows.
        /// </summary>
        private void CopyAsTSVWithHeader(object sender, RoutedEventArgs e)
        {
            if (this.SelectedItems.Count == 0)
            {
                return;
            }

            IList selectedItems = OrderedSelectedItems;
            var lines = new List<string>();
            var columns = FilteredColumns;

            // Add header row
            var headerNames = columns.Select(col => DatabaseUtils.AddQuote(col.Name, "")).ToList();
            var headerLine = string.Join("\t", headerNames);
            lines.Add(headerLine);

            // Add data rows
            foreach (var item in selectedItems)
            {
                RowInterface row = GetRowFromItem(item);
                if (row == null) continue;
                var line = DatabaseHelper.GetCSVLine(row, columns, "", "\t", ".", true, false);
                lines.Add(line);
            }
            SystemService.TrySaveToClipboard(String.Join("\n", lines));
        }

        private void CopyAsCSV(object sender, RoutedEventArgs e)
        {
            var lines = new List<string>();
            var columns = FilteredColumns;
            foreach (var item in OrderedSelectedItems)
            {
                RowInterface row = GetRowFromItem(item);
                if (row == null) continue;
                var line = DatabaseHelper.GetCSVLine(row, columns, "", ",", ".", true, false);
                lines.Add(line);
            }
            SystemService.TrySaveToClipboard(String.Join("\n", lines));
        }

        /// <summary>
        /// The menu item's CommandParameter carries the DataGridCell to copy. Any other parameter
        /// does nothing.
        /// </summary>
        private void CopyCellValue(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem)
            {
                if (menuItem.CommandParameter is DataGridCell gridCell)
                {
                    CopyCellValue(gridCell);
                }
            }
        }

        /// <summary>
        /// Copies the cell's LastRaw text, with null copied as an empty string. An alert appears
        /// when the row or column cannot be resolved.
        /// </summary>
        private void CopyCellValue(DataGridCell gridCell)
        {
            RowInterface row = GetRowFromItem(gridCell.DataContext);
            ColumnInterface column = GetColumnFromGridColumn(gridCell.Column);

            if (row == null || column == null)
            {
                Alert.ShowInMain("Invalid cell", "Error");
                return;
            }

            var value = row.LastRaw(column.Index) ?? "";
            SystemService.TrySaveToClipboard(value);
        }

        /// <summary>
        /// The CommandParameter pairs the column with the clicked cell. One column's values across
        /// the selected rows are joined with ", ". Numeric values are left unquoted, so 1, null and
        /// 3 give "1, NULL, 3". A null non-numeric value is passed to AddQuote as the text NULL.
        /// </summary>
        private void CopyColumnValues(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem)
            {
                if (menuItem.CommandParameter is Tuple<ColumnInterface, DataGridCell> columnParam)
                {
                    IList orderedSelectedItems = OrderedSelectedItems;
                    if (orderedSelectedItems.Count > 0)
                    {
                        ColumnInterface column = columnParam.Item1;
                        List<string> values = new List<string>();
                        foreach (var item in orderedSelectedItems)
                        {
                            RowInterface row = GetRowFromItem(item);
                            if (row == null) continue;

                            string formattedValue;
                            if (column.IsNumeric())
                            {
                                formattedValue = row.LastRaw(column.Index) ?? "NULL";
                            }
                            else
                            {
                                formattedValue = DatabaseUtils.AddQuote(row.LastRaw(column.Index) ?? "NULL");
                            }

                            values.Add(formattedValue);
                        }

                        SystemService.TrySaveToClipboard(String.Join(", ", values));
                    }
                    else
                    {
                        // If no rows are selected, copy the value from the cell
                        string fallbackValue = GetValueAt(columnParam.Item2);
                        // Without a selection, only the clicked cell's value is copied, through
                        // AddQuote, with null treated as empty.
                        SystemService.TrySaveToClipboard(DatabaseUtils.AddQuote(fallbackValue ?? ""));
                    }
                }
            }
        }

#region Copy as markdown

        /// <summary>
        /// Matches the tab version with a header, but uses commas for both the header and the rows.
        /// </summary>
        private void CopyAsCSVWithHeader(object sender, RoutedEventArgs e)
        {
            if (this.SelectedItems.Count == 0)
            {
                return;
            }

            IList selectedItems = OrderedSelectedItems;
            var lines = new List<string>();
            var columns = FilteredColumns;

            // Add header row
            var headerNames = columns.Select(col => DatabaseUtils.AddQuote(col.Name, "")).ToList();
            var headerLine = string.Join(",", headerNames);
            lines.Add(headerLine);

            // Add data rows
            foreach (var item in selectedItems)
            {
                RowInterface row = GetRowFromItem(item);
                if (row == null) continue;
                var line = DatabaseHelper.GetCSVLine(row, columns, "", ",", ".", true, false);
                lines.Add(line);
            }
            SystemService.TrySaveToClipboard(String.Join("\n", lines));
        }

        /// <summary>
        /// Works in two passes over the selection. The first finds each column's width as the
        /// longest of its name and its raw values, counted in chars. The second pads every cell to
        /// that width. Numeric and money cells are right-aligned and the rest left-aligned. Returns
        /// early on an empty selection.
        /// </summary>
        private void CopyAsMarkdownTable(object sender, RoutedEventArgs e)
        {
            if (this.SelectedItems.Count == 0)
            {
                return;
            }

            var maxColumnWidths = new List<int>();
            var columns = FilteredColumns;
            IList selectedItems = OrderedSelectedItems;

            // First, calculate the maximum width for each column
            foreach (var column in columns)
            {
                int maxWidth = column.Name.Count(); // Account for column name
                foreach (var item in selectedItems)
                {
                    RowInterface row = GetRowFromItem(item);
                    if (row == null) continue;
                    var cellValue = row.LastRaw(column.Index);
                    int cellWidth = cellValue?.Count() ?? 0;
                    if (cellWidth > maxWidth)
                    {
                        maxWidth = cellWidth;
                    }
                }
                maxColumnWidths.Add(maxWidth);
            }

            // Create markdown table header separators
            var headerSeparators = new List<string>();
            foreach (var width in maxColumnWidths)
            {
                // Two extra dashes cover the single space on each side of a cell. For a column
                // "id" with values "7" and "123" the width is 3, the separator is "-----", the
                // header is "| id  |" and the rows are "|   7 |" and "| 123 |".
                headerSeparators.Add(new string('-', width + 2));
            }
            var separatorLine = "|" + string.Join("|", headerSeparators) + "|";

            // Create data rows
            var markdownTable = "";

            // Header row
            var headerCells = new List<string>();
            for (int i = 0; i < columns.Count; i++)
            {
                // Pipes are escaped so they are not read as cell borders. Widths are measured
                // before escaping.
                var columnName = columns[i].Name.Replace("|", "\\|"); // Escape pipe characters
                var paddedName = FillSpaces(columnName, maxColumnWidths[i], false);
                headerCells.Add(paddedName);
            }
            markdownTable = "| " + string.Join(" | ", headerCells) + " |\n" + separatorLine;

            // Data rows
            foreach (var item in selectedItems)
            {
                RowInterface row = GetRowFromItem(item);
                if (row == null) continue;
                var dataCells = new List<string>();
                for (int i = 0; i < columns.Count; i++)
                {
                    var column = columns[i];
                    var maxWidth = maxColumnWidths[i];
                    var cellValue = row.LastRaw(column.Index)?.Replace("|", "\\|") ?? ""; // Escape pipe characters

                    // Determine if column is numeric
                    bool isNumeric = column.IsNumeric() || column.IsMoney();
                    var paddedValue = FillSpaces(cellValue, maxWidth, isNumeric);
                    dataCells.Add(paddedValue);
                }

                var row_str = "| " + string.Join(" | ", dataCells) + " |";
                markdownTable += "\n" + row_str;
            }

            markdownTable = markdownTable ?? "";
            SystemService.TrySaveToClipboard(markdownTable);
        }

        /// <summary>
        /// Pads the value with spaces up to the length, on the left when right is true and
        /// otherwise on the right. For example, ("7", 3, true) gives "  7". A value already at or
        /// past the length comes back unchanged, and a null value with nothing to pad becomes an
        /// empty string.
        /// </summary>
        private string FillSpaces(string value, int length, bool right)
        {
            int count = length - (value?.Count() ?? 0);
            if (count > 0)
            {
                if (right)
                {
                    return new string(' ', count) + value;
                }
                return value + new string(' ', count);
            }
            return value ?? "";
        }
#endregion
    }
}
