/*
 * Row-level commands for the data grid: applying the data font, saving column layout, adding,
 * deleting, duplicating and pasting rows, copying selected rows to the clipboard in several text
 * formats, and opening context menus. Grid items are DataRowView objects whose Row is a
 * CustomDataRow wrapping a RowInterface, and every command unwraps that chain and skips items that
 * do not match it. Edits go to the table returned by GetQueryTable, are appended to the Source
 * data table, are recorded on DatabaseSv's undo stack, and end by raising RowDataChanged. Paste
 * and duplicate both turn rows into tab-separated text and feed it to CreateRowFromCSV, which
 * calls AddEmptyRow once per parsed record.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using CsvHelper;
using Newtonsoft.Json;
using MelsaVel.Source;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;
using MelsaVel.Source.SkiaExtend;
using MelsaVel.Source.Windows.Workspace.Window;
using MelsaVel.Source.Windows.WorkbenchWindow.TableDesigner.Control.SelectCellPopup;
using static MelsaVel.Source.Drivers.SQL.Base.DatabaseUtils;
using static MelsaVel.Source.Service.DatabaseHelper;
using static MelsaVel.Source.Utils.JsonUtils;
using static MelsaVel.Source.Utils.ViewUtils;
using static MelsaVel.Source.Windows.Workspace.Window.WorkspaceWindow;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    public partial class TableContent : DataGrid, PluginDelegate
    {
        /// <summary>
        /// Handler for the grid's copy command; it produces the same tab-separated, unquoted text
        /// as the Copy menu item.
        /// </summary>
        private void CopyExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            CopyData(sender, e);
        }
        
        /// <summary>
        /// Reads the four data-font settings and applies them to the grid. RowHeight is set last
        /// because ActualRowHeight reads the FontSize assigned just above it.
        /// </summary>
        public void UpdateFont()
        {
            var fontFamily = AppDelegate.AppSetting.GetDataFontFamily();
            var fontStyle = AppDelegate.AppSetting.GetDataFontStyle();
            var fontWeight = AppDelegate.AppSetting.GetDataFontWeight();
            var fontSize = AppDelegate.AppSetting.GetDataFontSize();

            FontFamily = FontUtils.GetSafeFontFamily(fontFamily);
            FontSize = fontSize;
            FontStyle = SystemService.GetFontStyle(fontStyle);
            FontWeight = SystemService.GetFontWeight(fontWeight);
            // The stretch is derived from the weight setting, the same value that FontWeight uses
            // on the line above.
            FontStretch = SystemService.GetFontStretch(fontWeight);
            RowHeight = ActualRowHeight();
        }

        /// <summary>
        /// Row height is the font size plus 12, truncated to an integer: a 13.5 font gives 25.
        /// </summary>
        private int ActualRowHeight()
        {
            return (int)(FontSize + 12);
        }

        /// <summary>
        /// Collects each column's current width and display position so the layout can be stored.
        /// Only TBTextColumn columns with a non-null Column are included. The key joins name, type
        /// and index, so two columns with the same name but different indexes get separate entries.
        /// </summary>
        public Dictionary<string, object?> BuildOptions()
        {
            var columnSize = new Dictionary<string, DataGridLength>();
            var columnPosition = new Dictionary<string, int>();
            foreach (var column in Columns)
            {
                if (column is TBTextColumn tbColumn)
                {
                    if (tbColumn.Column is { } actualColunm)
                    {
                        var key = $"{actualColunm.Name}.{actualColunm.Type}.{actualColunm.Index}";
                        // ActualWidth is a double and is stored through DataGridLength's implicit
                        // conversion from double.
                        columnSize[key] = column.ActualWidth;
                        columnPosition[key] = column.DisplayIndex;
                    }
                }
            }
            return new Dictionary<string, object?>()
            {
                ["columnSize"] = columnSize,
                ["columnPosition"] = columnPosition
            };
        }

        /// <summary>
        /// Counts ResRows, the result rows, not the rows in Source or the grid items.
        /// </summary>
        public int TotalRows()
        {
            return ResRows.Count;
        }

        /// <summary>
        /// Creates one row through the query table, appends it to Source, records an undo entry,
        /// registers the row with the other tables in the query, scrolls to the end and raises
        /// RowDataChanged. It returns before changing anything when no table is detected or the
        /// driver is Redis, and each of those cases shows an alert.
        /// </summary>
        void AddEmptyRow(List<string>? values, bool includePrimary)
        {
            var query = GetQueryTable(null);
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
            
            // A copy is taken so that adding the trigger "statement" column does not change
            // FilteredColumns itself.
            var columns = FilteredColumns.ToList();
            if (query.Type == RowType.Trigger)
            {
                if (ResColumns.Find(o => o.Name == "statement") is { } statement)
                {
                    columns.Add(statement);
                }
            }
            var row = query.Table.AddEmptyRow(query.Type, columns, values, includePrimary);

            // The grid row is filled only for FilteredColumns, so the added statement column
            // reaches the table row but not the grid cells.
            var dataRow = Source.NewRow(row);
            foreach (var column in FilteredColumns)
            {
                SetRowValue(row, column, dataRow);
            }

            Source.Rows.Add(dataRow);

            // The undo entry stores the new row's position as the last index of Source, because
            // the row was appended on the line above.
            DatabaseSv.AddUndoStack(query.Table, query.Type, new List<RowInterface>(1) { row }, null, new List<int>(1) { Source.Rows.Count - 1 }, ActionType.Add);

            // Every other table in the query also records the row as a pending insert. The query
            // table is skipped here because it created the row through AddEmptyRow.
            foreach (var table in GetAllTablesInQuery())
            {
                if (table != query.Table)
                {
                    table.AddInsertRows(query.Type, row);
                }
            }
            
            if (Items.Count > 0)
            {
                // Scrolling depends on the grid template's first visual child being a Decorator
                // that wraps the ScrollViewer. With any other template the row is still added, but
                // the view does not scroll.
                if (VisualTreeHelper.GetChild(this, 0) is Decorator { Child: ScrollViewer scrollViewer })
                    scrollViewer.ScrollToEnd();

            }
            RowDataChanged?.Invoke(this, null);
        }

        /// <summary>
        /// Returns the first item in the menu whose header, converted to a string, equals the
        /// title, or null if none matches.
        /// </summary>
        MenuItem? FindMenuItem(ContextMenu menu, string title)
        {
            foreach (var item in menu.Items)
            {
                if (item is MenuItem menuItem && menuItem.Header.ToString() == title)
                {
                    return menuItem;
                }
            }

            return null;
        }

        /// <summary>
        /// A right click first moves focus and the current cell to the clicked cell. It then
        /// chooses between no menu, a column-header menu and the row menu.
        /// </summary>
        void ShowContextMenu(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is DependencyObject source)
            {
                var gridCell = GetDataGridCell(source);
                if (gridCell is { })
                {
                    var gridRow = gridCell.VisualUpwardSearch<DataGridRow>();
                    if (gridRow is not null)
                    {
                        var index = GetRowIndexFromGridRow(gridRow);
                        // When several rows are already selected, the selection is kept, so the
                        // menu acts on all of them. With zero or one row selected, the clicked row
                        // becomes the selection.
                        if (SelectedItems.Count <= 1)
                        {
                            SelectedItem = Items[index];
                        }
                        CurrentCell = new DataGridCellInfo(Items[index], Columns[gridCell.Column.DisplayIndex]);
                        gridCell.Focus();
                        Keyboard.Focus(gridCell);
                    }
                }
            }

            // Trigger grids get no context menu, although the clicked cell has already been
            // focused above.
            if (Type == RowType.Trigger)
            {
                return;
            }
            // A header click is recognised by its Border, whose TemplatedParent is the column
            // header. Overview grids use their own header menu, and all other types use the
            // general one.
            if (e.OriginalSource is Border border)
            {
                if (border.TemplatedParent is DataGridColumnHeader columnHeader)
                {
                    if (Type == RowType.Overview)
                    {
                        CreateOverviewHeaderContextMenu(columnHeader).IsOpen = true;
                        return;
                    }
                        CreateHeaderContextMenu(columnHeader).IsOpen = true;
                        return;
                }
            }
            CreateContextMenu(e).IsOpen = true;
        }

        /// <summary>
        /// Holding Alt while the current cell changes opens the quick-set menu, but only in data
        /// and view grids. The quick-look window, when open, is refreshed for the new cell in every
        /// grid type.
        /// </summary>
        void TableContentCurrentCellChanged(object sender, EventArgs e)
        {
            var gridCell = FindDataGridCellFromCellInfo(CurrentCell);
            if (gridCell != null)
            {
                if (Keyboard.Modifiers == ModifierKeys.Alt)
                {
                    if (Type == RowType.Data || Type == RowType.View)
                    {
                        ShowQuickSetContextMenuAt(gridCell);
                    }
                }
                
                if (WorkspaceWindow.Quicklook != null)
                {
                    var loc = new Point(Double.MaxValue, Double.MaxValue);
                    ShowQuickLook(gridCell, loc);
                }
            }
        }

        void RowDidChange(object sender, SelectionChangedEventArgs e)
        {
            RowDidChange();
        }

        /// <summary>
        /// Tells RowChanged listeners what is selected. An empty list is sent when nothing is
        /// selected, so listeners can clear their state. Otherwise the RowInterface objects are
        /// gathered in SelectedItems order, which is not always display order.
        /// </summary>
        public void RowDidChange()
        {
            if (SelectedIndex < 0)
            {
                RowChanged?.Invoke(new List<RowInterface>(), ResColumns, Type, Table);
                return;
            }
            var selectedRows = new List<RowInterface>();
            foreach (var item in SelectedItems)
            {
                if (item is DataRowView dataRowView)
                {
                    if (dataRowView.Row is CustomDataRow { Row: { } row })
                    {
                        selectedRows.Add(row);   
                    }
                }
            }
            RowChanged?.Invoke(selectedRows, ResColumns, Type, Table);
        }

        /// <summary>
        /// Adds a blank row without primary key values, then selects it and starts editing its
        /// first column. The bounds check stops the selection step when the grid has no columns or
        /// rows.
        /// </summary>
        public void AddEmptyRow()
        {
            AddEmptyRow(new List<string>(), false);
            
            var index = Source.Rows.Count - 1;
            if (Columns.Count > 0 && index >= 0 && index < Items.Count)
            {
                Focus();
                // Any edit in progress is cancelled before the selection and current cell move to
                // the new row.
                CancelEdit();
                SelectedItem = Items[index];
                CurrentCell = new DataGridCellInfo(Items[index], Columns[0]);
                BeginEdit();
            }
        }

        void AddEmptyRow(object sender, RoutedEventArgs e)
        {
            AddEmptyRow();
        }

        void DeleteRows(object sender, RoutedEventArgs e)
        {
            DeleteRows();
        }

        /// <summary>
        /// Deletes the selected rows in one of two ways. Rows not yet saved (WillInsert) are
        /// removed from the table's pending inserts and from Source. Saved rows are marked
        /// WillDelete, queued as updates and redrawn, and they stay visible. Both kinds go into a
        /// single undo entry.
        /// </summary>
        public void DeleteRows()
        {
            var query = GetQueryTable(null);
            if (query.Table == null)
            {
                Alert.ShowInMain(Localizer.Localized("Cant_detect_table"), Localizer.Localized("Error"));
                return;
            }

            var datas = new List<CustomDataRow>();
            var rows = new List<RowInterface>();
            var indices = new List<int>();
            for (var i = 0; i < SelectedItems.Count;i++)
            {
                var sItem = SelectedItems[i];
                if (sItem is null) continue;
                if (!(sItem is DataRowView dataRowView)) continue;
                if (dataRowView.Row is not CustomDataRow customDataRow) continue;
                if (customDataRow.Row is not { } row) continue;
                if (row.WillInsert)
                {
                    datas.Add(customDataRow);
                }
                else
                {
                    row.WillDelete = true;
                    query.Table.AddUpdateRow(query.Type, row);
                    ReloadDataRow(customDataRow);
                }
                rows.Add(row);
                // The recorded index is the row's position in Source.
                indices.Add(Source.Rows.IndexOf(customDataRow));
            }
            DatabaseSv.AddUndoStack(query.Table, query.Type, rows, null, indices, ActionType.Delete);
            // Pending-insert rows are removed only after the loop. The indices were taken while
            // every row was still in Source, and removing rows during the loop would change
            // SelectedItems while it is being walked.
            foreach (var data in datas)
            {
                 if (data.Row is {} row)
                 {
                     query.Table.RemoveInsertRow(query.Type, row);
                 }
                 Source.Rows.Remove(data);
            }
            RowDataChanged?.Invoke(this, null);
        }

        /// <summary>
        /// Parses the clipboard text as tab-separated records and passes includePrimary as true,
        /// unlike DuplicateRows, which passes false.
        /// </summary>
        void PasteRows()
        {
            CreateRowFromCSV(ClipboardHelper.GetText(), true);
        }
        void PasteRows(object sender, RoutedEventArgs e)
        {
            PasteRows();
        }
        void DuplicateRows(object sender, RoutedEventArgs e)
        {
            DuplicateRows();
        }

        /// <summary>
        /// Serializes each selected row as a tab-separated, double-quoted line and adds the lines
        /// back as new rows without primary key values. It then selects the first copy: with 10
        /// rows and 3 duplicated, Source holds 13 and the index is 13 - 3 = 10.
        /// </summary>
        public void DuplicateRows()
        {
            var values = new List<string>();
            var columns = FilteredColumns;
            if (Type == RowType.Trigger)
            {
                if (ResColumns.Find(o => o.Name == "statement") is { } statement)
                {
                    columns.Add(statement);
                }
            }
             foreach (var sItem in SelectedItems)
             {
                 if (sItem is not DataRowView dataRowView) continue;
                 if (dataRowView.Row is not CustomDataRow customDataRow) continue;
                 if (customDataRow.Row is not { } row) continue;

                 // The quote and delimiter passed here match the reader settings in
                 // CreateRowFromCSV, so each line parses back into the same fields.
                 var rawValue = GetCSVLine(row, columns, "\"", "\t", ".");
                 values.Add(rawValue);
             }
         
             CreateRowFromCSV(string.Join("\n", values), false);

             if (Columns.Count > 0 && values.Count > 0)
             {
                 var index = Source.Rows.Count - values.Count;
                 if (index < 0 || index >= Items.Count) return;
                 Focus();
                 CancelEdit();
                 SelectedItem = Items[index];
                 CurrentCell = new DataGridCellInfo(Items[index], Columns[0]);
                 BeginEdit();
             }
        }

        /// <summary>
        /// Reads headerless, tab-delimited text with double quotes. Each field equal to "NULL" in
        /// any letter case becomes null, and other fields have surrounding quotes trimmed. For
        /// example, 1, tab, null, tab, "a" becomes ["1", null, "a"]. Each record goes to
        /// AddEmptyRow separately, so every row gets its own undo entry and RowDataChanged event.
        /// </summary>
        void CreateRowFromCSV(string csvStr, bool includePrimary)
        {
            var sr = new StringReader(csvStr);
            var csvReader = new CsvReader(sr);
            csvReader.Configuration.HasHeaderRecord = false;
            csvReader.Configuration.Delimiter = "\t";
            csvReader.Configuration.Quote = '"';
            // The empty handler replaces CsvHelper's default for bad data, so malformed quoting
            // does not stop the read.
            csvReader.Configuration.BadDataFound = ctx =>
            {
            };
            csvReader.Configuration.ContainsQuotesInRecord = true;
            while (csvReader.Read())
            {
                var record = csvReader.Context.Record.Select(data =>
                {
                    if (data.ToUpper() == "NULL")
                    {
                        return null;
                    }
                    return data.Trim('"');
                }).ToList();
                AddEmptyRow(record, includePrimary);
            }
            
            csvReader.Dispose();
        }
        
        /// <summary>
        /// Builds SQL text for the selected rows in display order through GetSQLLines. Trigger
        /// grids are refused with a warning.
        /// </summary>
        void CopyAsSQL(object sender, RoutedEventArgs e)
        {
            var query = GetQueryTable(null);
            if (query.Type == RowType.Trigger)
            {
                Alert.ShowInMain(Localizer.Localized("Not_support"), Localizer.Localized("Warning"));
                return;
            }
            // When no table is detected, a new SQLItem of kind "table" on the current database is
            // passed so that GetSQLLines still has a table to work with.
            var table = query.Table ?? new SQLItem("", "", "", "table", DatabaseSv.database);
            var columns = FilteredColumns;
            var rows = new List<RowInterface>();
            foreach (var item in OrderedSelectedItems)
            {
                if (item is DataRowView dataRowView)
                {
                    if (dataRowView.Row is CustomDataRow customDataRow)
                    {
                        if (customDataRow.Row is { } row)
                        {
                            rows.Add(row);
                        }
                    }
                }
            }
            SystemService.TrySaveToClipboard(DatabaseHelper.GetSQLLines(DatabaseSv, table, rows, columns));
        }

        /// <summary>
        /// Builds a JSON array by joining strings. Each element after the first is preceded by a
        /// comma and a newline. With nothing selected, the result is "[", two newlines and "]".
        /// </summary>
        void CopyAsJSON(object sender, RoutedEventArgs e)
        {
            var jsonString = "[" + Environment.NewLine;
            var count = 0;
            var columns = FilteredColumns;
            foreach (var item in OrderedSelectedItems)
            {
                if (item is DataRowView dataRowView)
                {
                    if (dataRowView.Row is CustomDataRow customDataRow)
                    {
                        if (customDataRow.Row is {} row)
                        {
                            var json = GetJSONLine(DatabaseSv, row, columns);
                            if (count == 0)
                            {
                                jsonString += json;
                            }
                            else
                            {
                                jsonString += "," + Environment.NewLine + json;
                            }
                            count++;
                        }
                    }
                }
            }
            jsonString += Environment.NewLine + "]";
            SystemService.TrySaveToClipboard(jsonString);
        }
        
        /// <summary>
        /// Comma-separated lines with an empty quote string, one line per selected row, joined with
        /// "\n".
        /// </summary>
        void CopyAsPlainText(object sender, RoutedEventArgs e)
        {
            var values = new List<string>();
            var columns = FilteredColumns;
            foreach (var item in OrderedSelectedItems)
            {
                if (item is DataRowView dataRowView)
                {
                    if (dataRowView.Row is CustomDataRow customDataRow)
                    {
                        if (customDataRow.Row is {} row)
                        {
                            var value = GetCSVLine(row, columns, "", ",", ".");
                            values.Add(value);
                        }
                    }
                }
            }
            SystemService.TrySaveToClipboard(string.Join("\n", values));
        }
        
        /// <summary>
        /// Tab-separated and unquoted. Unlike CopyAsTSV, it calls GetCSVLine without the final true
        /// argument.
        /// </summary>
        void CopyData(object sender, RoutedEventArgs e)
        {
            var values = new List<string>();
            var columns = FilteredColumns;
            foreach (var item in OrderedSelectedItems)
            {
                if (item is DataRowView dataRowView)
                {
                    if (dataRowView.Row is CustomDataRow customDataRow)
                    {
                        if (customDataRow.Row is {} row)
                        {
                            var value = GetCSVLine(row, columns,"", "\t", ".");
                            values.Add(value);
                        }
                    }
                }
            }
            SystemService.TrySaveToClipboard(string.Join("\n", values));
        }

        /// <summary>
        /// Same delimiter and quote as CopyData, but passes true as GetCSVLine's last argument.
        /// </summary>
        void CopyAsTSV(object sender, RoutedEventArgs e)
        {
            var values = new List<string>();
            var columns = FilteredColumns;
            foreach (var item in OrderedSelectedItems)
            {
                if (item is DataRowView dataRowView)
                {
                    if (dataRowView.Row is CustomDataRow customDataRow)
                    {
                        if (customDataRow.Row is {} row)
                        {
                            var value = GetCSVLine(row, columns, "", "\t", ".", true);
                            values.Add(value);
                        }
                    }
                }
            }
            SystemService.TrySaveToClipboard(string.Join("\n", values));
        }

        /// <summary>
        /// Puts a header line of column names before the rows, built with AddQuote and an empty
        /// quote string and joined by tabs. Nothing is copied when no row is selected.
        /// </summary>
        void CopyAsTSVWithHeader(object sender, RoutedEventArgs e)
        {
            if (SelectedItems.Count == 0)
            {
                return;
            }
            var selected = OrderedSelectedItems;
            var values = new List<string>();
            var columns = FilteredColumns;
            var header = columns.Select(col => AddQuote(col.Name, ""));
            var headerString = string.Join("\t", header);
            values.Add(headerString);
            foreach (var item in selected)
            {
                if (item is DataRowView dataRowView)
                {
                    if (dataRowView.Row is CustomDataRow customDataRow)
                    {
                        if (customDataRow.Row is {} row)
                        {
                            var value = GetCSVLine(row, columns, "", "\t", ".", true);
                            values.Add(value);
                        }
                    }
                }
            }
            SystemService.TrySaveToClipboard(string.Join("\n", values));
        }
        
        void CopyAsCSV(object sender, RoutedEventArgs e)
        {
            var values = new List<string>();
            var columns = FilteredColumns;
            foreach (var item in OrderedSelectedItems)
            {
                if (item is DataRowView dataRowView)
                {
                    if (dataRowView.Row is CustomDataRow customDataRow)
                    {
                        if (customDataRow.Row is {} row)
                        {
                            var value = GetCSVLine(row, columns, "", ",", ".", true);
                            values.Add(value);
                        }
                    }
                }
            }
            SystemService.TrySaveToClipboard(string.Join("\n", values));
        }

        /// <summary>
        /// The menu item carries the clicked cell as its CommandParameter. Other senders are
        /// ignored.
        /// </summary>
        void CopyCellValue(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem {CommandParameter: DataGridCell gridCell})
            {
                CopyCellValue(gridCell);
            }
        }
        
        /// <summary>
        /// Copies the cell's LastRaw value for its column index, or an empty string when the value
        /// is null. An alert is shown when the row or the column cannot be resolved.
        /// </summary>
        void CopyCellValue(DataGridCell gridCell)
        {
            if (gridCell.DataContext is not DataRowView dataRowView) return;
            if (dataRowView.Row is not CustomDataRow customDataRow) return;
            var row = customDataRow.Row;
            var column = GetColumnFromGridColumn(gridCell.Column);
            if (row == null || column == null)
            {
                Alert.ShowInMain("Invalid cell", "Error");
                return;
            }
            SystemService.TrySaveToClipboard(row.LastRaw(column.Index) ?? "");
        }
        
        /// <summary>
        /// Copies one column's values across the selected rows, joined with ", ". Numeric columns
        /// are left unquoted, and other columns are wrapped with a single-quote AddQuote. Null
        /// values become "NULL" before quoting, so numeric values 1, null and 3 give "1, NULL, 3".
        /// With no selection, only the clicked cell's value is copied, single-quoted.
        /// </summary>
        void CopyColumnValues(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem { CommandParameter: Tuple<ColumnInterface, DataGridCell> tuple })
            {
                var selected = OrderedSelectedItems;
                if (selected.Count > 0)
                {
                    var column = tuple.Item1;
                    var values = new List<string>();
                    foreach (var item in selected)
                    {
                        if (item is DataRowView dataRowView)
                        {
                            if (dataRowView.Row is CustomDataRow customDataRow)
                            {
                                if (customDataRow.Row is { } row)
                                {
                                    var value = column.IsNumeric()
                                        ? row.LastRaw(column.Index) ?? "NULL"
                                        : AddQuote(row.LastRaw(column.Index) ?? "NULL", "'");
                                    values.Add(value);
                                }
                            }
                        }
                    }
                    SystemService.TrySaveToClipboard(string.Join(", ", values));
                    return;
                }
                SystemService.TrySaveToClipboard(AddQuote(GetValueAt(tuple.Item2) ?? "", "'"));
            }
        }

        /// <summary>
        /// Same as CopyAsTSVWithHeader, but the header and the rows are joined with commas.
        /// </summary>
        void CopyAsCSVWithHeader(object sender, RoutedEventArgs e)
        {
            if (SelectedItems.Count == 0)
            {
                return;
            }
            var selected = OrderedSelectedItems;
            var values = new List<string>();
            var columns = FilteredColumns;
            var header = columns.Select(col => AddQuote(col.Name, ""));
            var headerString = string.Join(",", header);
            values.Add(headerString);
            foreach (var item in selected)
            {
                if (item is DataRowView dataRowView)
                {
                    if (dataRowView.Row is CustomDataRow customDataRow)
                    {
                        if (customDataRow.Row is {} row)
                        {
                            var value = GetCSVLine(row, columns,"", ",", ".", true);
                            values.Add(value);
                        }
                    }
                }
            }
            SystemService.TrySaveToClipboard(string.Join("\n", values));
        }

        /// <summary>
        /// Builds a Markdown table in two passes. The first pass finds each column's width as the
        /// longest of its name and its raw values. The second writes a padded header, a separator
        /// line and one padded line per row. Numeric and money columns are right-aligned. For
        /// column "id" with values "7" and "123", the width is 3, the separator cell is five
        /// dashes, and "7" is written as "  7".
        /// </summary>
        void CopyAsMarkdownTable(object sender, RoutedEventArgs e)
        {
            if (SelectedItems.Count == 0)
            {
                return;
            }

            var columnSizes = new List<int>();
            var columns = FilteredColumns;
            var rows = OrderedSelectedItems;
            foreach (var column in columns)
            {
                var size = column.Name.Count();
                foreach (var item in rows)
                {
                    if (item is DataRowView dataRowView)
                    {
                        if (dataRowView.Row is CustomDataRow customDataRow)
                        {
                            if (customDataRow.Row is {} row)
                            {
                                var valueSize = row.LastRaw(column.Index)?.Count() ?? 0;
                                if (valueSize > size)
                                {
                                    size = valueSize;
                                }
                            }
                        }
                    }
                }
                columnSizes.Add(size);
            }
            var dashList = new List<string>();
            foreach (var size in columnSizes)
            {
                // Two dashes beyond the width cover the single space on each side of a cell in the
                // "| a | b |" layout.
                dashList.Add(new string('-', size + 2));
            }
            var dash = "|" + string.Join("|", dashList) + "|";
            var header = new List<string>();
            for (int i = 0; i < columns.Count; i++)
            {
                var size = columnSizes[i];
                // A literal pipe is escaped so that it does not end the Markdown cell early.
                var column = columns[i].Name.Replace("|", "\\|");
                var spaceColumn = FillSpaces(column, size);
                header.Add(spaceColumn);
            }
            var headerString = "| " + string.Join(" | ", header) + " |\n" + dash;
            foreach (var item in rows)
            {
                if (item is DataRowView dataRowView)
                {
                    if (dataRowView.Row is CustomDataRow customDataRow)
                    {
                        if (customDataRow.Row is {} row)
                        {
                            var value = new List<string>();
                            for (int i = 0; i < columns.Count; i++)
                            {
                                var column = columns[i];
                                var size = columnSizes[i];
                                var columnValue = row.LastRaw(column.Index)?.Replace("|", "\\|") ?? "";
                                var right = column.IsNumeric() || column.IsMoney();
                                var spaceValue = FillSpaces(columnValue, size, right);
                                value.Add(spaceValue);
                            }
                            headerString += "\n| " + string.Join(" | ", value) + " |";
                        }
                    }
                }
            }
            headerString = headerString ?? "";
            SystemService.TrySaveToClipboard(headerString);
        }

        /// <summary>
        /// Pads the value with spaces up to length, on the left when right is true and otherwise on
        /// the right: "ab" with length 4 gives "  ab" or "ab  ". Values already at or over the
        /// length are returned unchanged. A null value with no padding needed becomes "".
        /// </summary>
        string FillSpaces(string value, int length, bool right = false)
        {
            var fillSpace = length - (value?.Count() ?? 0);
            if (fillSpace > 0) {
                return right ? new string(' ', fillSpace) + value : value + new string(' ', fillSpace);
            }
            return value ?? "";
        }
    }
}
