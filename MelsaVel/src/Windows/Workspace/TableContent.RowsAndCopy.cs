/*
 * Handles row-level editing and clipboard export for a grid whose Source rows are CustomDataRow
 * objects wrapping RowInterface rows. The add, duplicate, paste and delete actions resolve the
 * target table through GetQueryTable, change its pending insert or update lists, record an undo
 * entry through DatabaseSv and then raise RowDataChanged. Paste and duplicate both pass
 * tab-delimited text through CreateRowFromCSV, which calls AddEmptyRow once per record. The copy
 * actions walk OrderedSelectedItems, skip any item that is not a DataRowView over a CustomDataRow,
 * format the rows over FilteredColumns and hand the text to SystemService.TrySaveToClipboard. The
 * file also applies font settings, opens context menus, publishes selection changes and maps a
 * grid index to a row, including pending inserts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using CsvHelper;
using MelsaVel.Source;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Base.MySQL;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Utils;
using MelsaVel.Source.Extensions;
using MelsaVel.Source.Managers;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows;
using MelsaVel.Source.Windows.Tables;
using MelsaVel.Source.Windows.Tables.ColumnActions;
using MelsaVel.Source.Windows.Tables.InputFields;
using MelsaVel.Source.Windows.Tables.SearchFilter;
using MelsaVel.Source.Windows.Tables.SearchFilter.RowEditor;
using MelsaVel.Source.Windows.Tables.SearchFilter.Wheres;
using MelsaVel.Source.Windows.Workspace;
using MelsaVel.Source.Windows.Workspace.SideBar.OverviewView;
using static MelsaVel.Source.Windows.Tables.ColumnActions.QuickLookWindow;
using DataTable = System.Data.DataTable;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace MelsaVel.Source.Windows.Workspace;

public partial class TableContent : DataGrid, PluginDelegate
{
    /// <summary>
    /// Reads the data font settings and applies them to the grid. RowHeight is set last because
    /// ActualRowHeight reads the FontSize assigned just above.
    /// </summary>
    public void UpdateFont()
    {
        var fontFamily = AppDelegate.AppSetting.GetDataFontFamily();
        var fontStyle = AppDelegate.AppSetting.GetDataFontStyle();
        var fontWeight = AppDelegate.AppSetting.GetDataFontWeight();
        var fontSize = AppDelegate.AppSetting.GetDataFontSize();
        FontFamily = new FontFamily(fontFamily);
        FontSize = fontSize;
        FontStyle = SystemService.GetFontStyle(fontStyle);
        FontWeight = SystemService.GetFontWeight(fontWeight);
        FontStretch = SystemService.GetFontStretch(fontWeight);
        RowHeight = ActualRowHeight();
    }

    /// <summary>
    /// Row height is the font size plus 12, truncated to an int. For example, FontSize 13 gives 25,
    /// and 13.5 also gives 25 because 25.5 is truncated.
    /// </summary>
    private int ActualRowHeight()
    {
        return (int)(FontSize + 12);
    }

    /// <summary>
    /// Records each column's width and display position under the key "name.type.index" so the
    /// layout can be restored later. Only TBTextColumn columns with a non-null Column are recorded.
    /// If two columns produce the same key, the later one overwrites the earlier, and ActualWidth
    /// is stored as an absolute DataGridLength.
    /// </summary>
    public Dictionary<string, object> BuildOptions()
    {
        var columSize = new Dictionary<string, DataGridLength>();
        var columnPosition = new Dictionary<string, int>();
        foreach (var column in Columns)
        {
            ColumnInterface column2 = null;
            if (column is TBTextColumn textClumn)
            {
                column2 = textClumn.Column;
            }

            if (column2 != null)
            {
                var key = $"{column2.Name}.{column2.Type}.{column2.Index}";
                columSize[key] = column.ActualWidth;
                columnPosition[key] = column.DisplayIndex;
            }
        }

        return new Dictionary<string, object>
        {
            ["columnSize"] = columSize,
            ["columnPosition"] = columnPosition
        };
    }

    /// <summary>
    /// Counts ResRows, the whole result set, not the filtered rows or the pending inserts.
    /// </summary>
    public int TotalRows()
    {
        return ResRows.Count;
    }

    /// <summary>
    /// Creates a pending insert row in the target table and mirrors it into Source as a new grid
    /// row. values are matched to the column list, and an empty list gives a blank row. The method
    /// stops with an alert when no table is detected or when the database uses the Redis driver.
    /// </summary>
    private void AddEmptyRow(List<string> values, bool includePrimary)
    {
        var queryTable = GetQueryTable();
        if (queryTable.Table == null)
        {
            Alert.ShowInMain(Localizer.Localized("Cant_detect_table"), Localizer.Localized("Error"));
            return;
        }

        if (DatabaseSv.database.Driver() == SQLDriver.Redis)
        {
            Alert.ShowInMain(Localizer.Localized("This_feature_is_under_development"), Localizer.Localized("Coming_soon"));
            return;
        }

        //Hack statement colum
        var cols = FilteredColumns.ToList();
        if (queryTable.Type == RowType.Trigger)
        {
            var statementColumn = ResColumns.Find(o => o.Name == "statement");
            if (statementColumn != null)
            {
                cols.Add(statementColumn);
            }
        }

        var sqlRow = queryTable.Table.AddEmptyRow(queryTable.Type, cols, values, includePrimary);
        var row = Source.NewRow(sqlRow);
        // Only FilteredColumns are written into the grid row, so the appended statement column
        // reaches the table row but not the displayed DataRow.
        foreach (var col in FilteredColumns)
        {
            SetRowValue(sqlRow, col, row);
        }

        Source.Rows.Add(row);
        // The undo index is read after Source.Rows.Add, so Count - 1 is the position of the new
        // row. For example, with 10 existing rows it records 10.
        DatabaseSv.AddUndoStack(queryTable.Table, queryTable.Type, new List<RowInterface>(1) { sqlRow }, null, new List<int>(1) { Source.Rows.Count - 1 }, ActionType.Add);

        //Notify other tabs
        foreach (var tab in GetAllTablesInQuery())
        {
            // The target table already holds the new row, so only the other tables from
            // GetAllTablesInQuery are sent the insert.
            if (tab == queryTable.Table) continue;
            tab.AddInsertRows(queryTable.Type, sqlRow);
        }

        // The grid scrolls to the end so the appended row is visible. This relies on the
        // template's first child being a Decorator that wraps a ScrollViewer; if it is not,
        // nothing scrolls.
        if (Items.Count > 0)
        {
            Decorator firstBorder = VisualTreeHelper.GetChild(this, 0) as Decorator;
            if (firstBorder != null)
            {
                ScrollViewer scrollViewer = firstBorder.Child as ScrollViewer;
                if (scrollViewer != null)
                {
                    scrollViewer.ScrollToEnd();
                }
            }
        }

        RowDataChanged?.Invoke(this, null);
    }


    /// <summary>
    /// Returns the first MenuItem whose header text equals title, or null. Non-MenuItem entries
    /// such as separators are skipped.
    /// </summary>
    private MenuItem FindMenuItem(ContextMenu menu, string title)
    {
        foreach (var item in menu.Items)
        {
            if (!(item is MenuItem mi)) continue;

            if (mi.Header.ToString() == title)
            {
                return mi;
            }
        }

        return null;
    }

    /// <summary>
    /// Moves the selection and the current cell to the clicked cell before choosing a menu, so the
    /// menu actions work on that cell. Trigger grids update the selection but show no menu. A click
    /// on a column header shows a header menu, and any other click shows the row menu.
    /// </summary>
    private void ShowContextMenu(object sender, MouseButtonEventArgs e)
    {
        //find the cell that was clicked
        var gridCell = GetDataGridCell(e.OriginalSource as DependencyObject);
        if (gridCell != null)
        {
            var row = gridCell.VisualUpwardSearch<DataGridRow>();
            if (row != null)
            {
                var index = GetRowIndexFromGridRow(row);

                //Check if clicked on an selected row
                if (SelectedItems.Count <= 1)
                {
                    //Select the row that was clicked
                    SelectedItem = Items[index];
                }

                CurrentCell = new DataGridCellInfo(Items[index], Columns[gridCell.Column.DisplayIndex]);

                gridCell.Focus();
                Keyboard.Focus(gridCell);
            }
        }

        //Ignore trigger
        if (Type == RowType.Trigger)
        {
            return;
        }

        //Create table header menu
        if (e.OriginalSource is Border border)
        {
            if (border.TemplatedParent is DataGridColumnHeader headerColumn)
            {
                if (Type == RowType.Overview)
                {
                    CreateOverviewHeaderContextMenu(headerColumn).IsOpen = true;
                }
                else
                {
                    CreateHeaderContextMenu(headerColumn).IsOpen = true;
                }

                return;
            }
        }

        //Create table contex menu
        CreateContextMenu(e).IsOpen = true;
    }

    /// <summary>
    /// Holding Alt while the current cell changes opens the quick-set menu, but only for data and
    /// view grids. If a QuickLook window is open, it follows the new current cell.
    /// </summary>
    private void TableContentCurrentCellChanged(object sender, EventArgs e)
    {
        //find the DataGridCell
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
                var point = new Point(double.MaxValue, double.MaxValue);
                ShowQuickLook(gridCell, point);
            }
        }
    }

    private void RowDidChange(object sender, SelectionChangedEventArgs e)
    {
        RowDidChange();
    }

    /// <summary>
    /// Sends a null row list when nothing is selected and a possibly empty list otherwise, so
    /// subscribers can tell the two apart. Rows are listed in SelectedItems order rather than
    /// OrderedSelectedItems.
    /// </summary>
    public void RowDidChange()
    {
        if (SelectedIndex < 0)
        {
            RowChanged?.Invoke(null, ResColumns, Type, Table);
            return;
        }

        var selectedRows = new List<RowInterface>();
        foreach (var item in SelectedItems)
        {
            if (!(item is DataRowView rowView)) continue;

            if (!(rowView.Row is CustomDataRow dataRow)) continue;

            selectedRows.Add(dataRow.Row);
        }

        RowChanged?.Invoke(selectedRows, ResColumns, Type, Table);
    }

    public void AddEmptyRow()
    {
        // Neither argument is typed, and null cannot convert to bool, so this resolves to the
        // event-handler overload. That overload adds a blank row and starts editing it.
        AddEmptyRow(null, null);
    }

    /// <summary>
    /// Adds a blank row with includePrimary false, then selects the last Source row and opens its
    /// first column for editing. CancelEdit ends any edit already in progress before the selection
    /// moves.
    /// </summary>
    private void AddEmptyRow(object sender, RoutedEventArgs e)
    {
        AddEmptyRow(new List<string>(), false);
        var row = Source.Rows.Count - 1;
        // The bounds check keeps the Items lookups below from running when there are no columns or
        // the index falls outside Items.
        if (Columns.Count > 0 && row >= 0 && row < Items.Count)
        {
            Focus();
            CancelEdit();
            SelectedItem = Items[row];
            CurrentCell = new DataGridCellInfo(Items[row], Columns[0]);
            BeginEdit();
        }
    }

    private void DeleteRows(object sender, RoutedEventArgs e)
    {
        DeleteRows();
    }

    /// <summary>
    /// Pending inserts among the selected rows are dropped outright. Existing rows are flagged
    /// WillDelete and registered as pending updates, so their deletion waits for a later save while
    /// the row is redrawn. Both kinds go into one Delete undo entry together with their Source
    /// positions.
    /// </summary>
    public void DeleteRows()
    {
        var queryTable = GetQueryTable();
        if (queryTable.Table == null)
        {
            Alert.ShowInMain(Localizer.Localized("Cant_detect_table"), Localizer.Localized("Error"));
            return;
        }

        var dataRowsWillRemove = new List<CustomDataRow>();
        var sqlRowsWillRemove = new List<RowInterface>();
        var indexesWillRemove = new List<int>();
        // SelectedItems is only read inside this loop; rows are removed from Source after the loop
        // and after the undo entry, so the selection and the captured indexes stay stable while
        // they are read.
        for (var i = 0; i < SelectedItems.Count; ++i)
        {
            var item = SelectedItems[i];
            if (item == null) continue;

            if (!(item is DataRowView rowView)) continue;

            if (!(rowView.Row is CustomDataRow dataRow)) continue;

            var sqlRow = dataRow.Row;
            if (sqlRow.WillInsert)
            {
                dataRowsWillRemove.Add(dataRow);
            }
            else
            {
                sqlRow.WillDelete = true;
                queryTable.Table.AddUpdateRow(queryTable.Type, sqlRow);
                ReloadDataRow(dataRow);
            }

            sqlRowsWillRemove.Add(sqlRow);
            // The index recorded here is the row position in Source.
            indexesWillRemove.Add(Source.Rows.IndexOf(dataRow));
        }

        // Indexes were captured before any removal, so they refer to positions before the delete.
        // For example, deleting pending rows at 4 and 5 records 4 and 5, not 4 and 4.
        DatabaseSv.AddUndoStack(queryTable.Table, queryTable.Type, sqlRowsWillRemove, null, indexesWillRemove, ActionType.Delete);
        // Only pending insert rows leave Source. Existing rows stay visible, marked for deletion.
        foreach (var row in dataRowsWillRemove)
        {
            //remove new table first
            queryTable.Table.RemoveInsertRow(queryTable.Type, row.Row);
            Source.Rows.Remove(row);
        }

        RowDataChanged?.Invoke(this, null);
    }

    private void PasteRows(object sender, RoutedEventArgs e)
    {
        // Clipboard text is parsed as tab-separated records, and includePrimary true keeps the
        // pasted primary key values, unlike duplicate and the blank-row command.
        CreateRowFromCSV(ClipboardHelper.GetText(), true);
    }

    private void DuplicateRows(object sender, RoutedEventArgs e)
    {
        DuplicateRows();
    }

    /// <summary>
    /// Serializes the selected rows to text and feeds it back through CreateRowFromCSV with
    /// includePrimary false. Then it starts editing the first copy.
    /// </summary>
    public void DuplicateRows()
    {
        var records = new List<string>();
        var columns = FilteredColumns;
        if (Type == RowType.Trigger)
        {
            var statementColumn = ResColumns.Find(o => o.Name == "statement");
            if (statementColumn != null)
            {
                columns.Add(statementColumn);
            }
        }

        foreach (var item in SelectedItems)
        {
            if (!(item is DataRowView rowView)) continue;

            if (!(rowView.Row is CustomDataRow dataRow)) continue;

            // CreateRowFromCSV reads these lines back split on tabs with double quotes, so this
            // default-format line has to stay readable by that reader.
            var csvLine = DatabaseHelper.GetCSVLine(dataRow.Row, columns);
            records.Add(csvLine);
        }

        CreateRowFromCSV(string.Join("\n", records), false);
        if (Columns.Count > 0 && records.Count > 0)
        {
            // The copies are appended at the end, so the first copy is records.Count rows from the
            // end. For example, 10 rows plus 3 duplicates gives 13 rows, and the first copy is at
            // index 10.
            var row = Source.Rows.Count - records.Count;

            Focus();
            CancelEdit();
            SelectedItem = Items[row];
            CurrentCell = new DataGridCellInfo(Items[row], Columns[0]);
            BeginEdit();
        }
    }

    /// <summary>
    /// Parses tab-delimited text with no header row and calls AddEmptyRow once per record, so each
    /// row gets its own undo entry. Setting BadDataFound to null stops CsvHelper from raising an
    /// error on malformed quoting.
    /// </summary>
    private void CreateRowFromCSV(string csvStr, bool includePrimary)
    {
        var reader = new CsvReader(new StringReader(csvStr));
        reader.Configuration.HasHeaderRecord = false;
        reader.Configuration.Delimiter = "\t";
        reader.Configuration.Quote = '\"';
        reader.Configuration.BadDataFound = null;
        reader.Configuration.ContainsQuotesInRecord = true;
        while (reader.Read())
        {
            // A field that reads NULL in any letter case becomes a null value, and other fields
            // lose their leading and trailing double quotes. For example, fields 5, null and "x"
            // give "5", null and x.
            var values = reader.Context.Record.Select(data => data.ToUpper() == "NULL" ? null : data.Trim('\"')).ToList();
            AddEmptyRow(values, includePrimary);
        }

        reader.Dispose();
    }

    /// <summary>
    /// Copies the selected rows as SQL statements built by GetSQLLines. Structure grids are refused
    /// with an alert.
    /// </summary>
    private void CopyAsSQL(object sender, RoutedEventArgs e)
    {
        var queryTable = GetQueryTable();
        if (queryTable.Type == RowType.Structure)
        {
            Alert.ShowInMain(Localizer.Localized("Not_support"), Localizer.Localized("Warning"));
            return;
        }

        var table = queryTable.Table;
        // When no table is detected, an SQLItem with empty identifiers on the current database is
        // built so that GetSQLLines still receives a table object.
        if (table == null)
        {
            table = new SQLItem("", "", "", "table", DatabaseSv.database);
        }

        var columns = FilteredColumns;
        var sqlRows = new List<RowInterface>();
        foreach (var item in OrderedSelectedItems)
        {
            if (!(item is DataRowView rowView)) continue;

            if (!(rowView.Row is CustomDataRow dataRow)) continue;

            var sqlRow = dataRow.Row;
            sqlRows.Add(sqlRow);
        }

        SystemService.TrySaveToClipboard(DatabaseHelper.GetSQLLines(DatabaseSv, table, sqlRows, columns));
    }

    /// <summary>
    /// Builds a JSON array by joining GetJSONLine output. order puts a comma and newline before
    /// every element except the first. With no rows selected the result is "[", two newlines and
    /// "]".
    /// </summary>
    private void CopyAsJSON(object sender, RoutedEventArgs e)
    {
        var jsonStr = "[" + Environment.NewLine;
        var order = 0;

        var columns = FilteredColumns;

        foreach (var item in OrderedSelectedItems)
        {
            if (!(item is DataRowView rowView)) continue;

            if (!(rowView.Row is CustomDataRow dataRow)) continue;

            var sqlRow = dataRow.Row;
            var line = DatabaseHelper.GetJSONLine(DatabaseSv, sqlRow, columns);
            if (order == 0)
            {
                jsonStr += line;
            }
            else
            {
                jsonStr += "," + Environment.NewLine + line;
            }

            order++;
        }

        jsonStr += Environment.NewLine + "]";
        SystemService.TrySaveToClipboard(jsonStr);
    }

    /// <summary>
    /// Copies rows as comma-separated lines. The only difference from CopyData, CopyAsTSV and
    /// CopyAsCSV is the arguments passed to GetCSVLine.
    /// </summary>
    private void CopyAsPlainText(object sender, RoutedEventArgs e)
    {
        var records = new List<string>();
        var columns = FilteredColumns;

        foreach (var item in OrderedSelectedItems)
        {
            if (!(item is DataRowView rowView)) continue;

            if (!(rowView.Row is CustomDataRow dataRow)) continue;

            var csvLine = DatabaseHelper.GetCSVLine(dataRow.Row, columns, "", ",");
            records.Add(csvLine);
        }

        SystemService.TrySaveToClipboard(string.Join("\n", records));
    }

    /// <summary>
    /// Uses GetCSVLine with only the third argument set, so its other arguments keep their
    /// defaults, the same defaults DuplicateRows uses.
    /// </summary>
    private void CopyData(object sender, RoutedEventArgs e)
    {
        var records = new List<string>();
        var columns = FilteredColumns;

        foreach (var item in OrderedSelectedItems)
        {
            if (!(item is DataRowView rowView)) continue;

            if (!(rowView.Row is CustomDataRow dataRow)) continue;

            var csvLine = DatabaseHelper.GetCSVLine(dataRow.Row, columns, "");
            records.Add(csvLine);
        }

        SystemService.TrySaveToClipboard(string.Join("\n", records));
    }

    /// <summary>
    /// Tab-separated output with the same trailing arguments (".", true) that CopyAsCSV uses with
    /// commas.
    /// </summary>
    private void CopyAsTSV(object sender, RoutedEventArgs e)
    {
        var records = new List<string>();
        var columns = FilteredColumns;

        foreach (var item in OrderedSelectedItems)
        {
            if (!(item is DataRowView rowView)) continue;

            if (!(rowView.Row is CustomDataRow dataRow)) continue;

            var csvLine = DatabaseHelper.GetCSVLine(dataRow.Row, columns, "", "\t", ".", true);
            records.Add(csvLine);
        }

        SystemService.TrySaveToClipboard(string.Join("\n", records));
    }

    /// <summary>
    /// Does nothing when no rows are selected. Otherwise it copies a tab-joined header line of the
    /// FilteredColumns names, then the same rows CopyAsTSV produces, so the header fields line up
    /// with the row fields.
    /// </summary>
    private void CopyAsTSVWithHeader(object sender, RoutedEventArgs e)
    {
        if (SelectedItems.Count == 0) return;

        var orderedSelectedItems = OrderedSelectedItems;
        var records = new List<string>();
        var columns = FilteredColumns;

        //Header
        var headers = columns.Select(col => col.Name.AddQuote(""));
        var headerCSVLine = string.Join("\t", headers);
        records.Add(headerCSVLine);

        //Rows
        foreach (var item in orderedSelectedItems)
        {
            if (!(item is DataRowView rowView)) continue;

            if (!(rowView.Row is CustomDataRow dataRow)) continue;

            var csvLine = DatabaseHelper.GetCSVLine(dataRow.Row, columns, "", "\t", ".", true);
            records.Add(csvLine);
        }

        SystemService.TrySaveToClipboard(string.Join("\n", records));
    }

    private void CopyAsCSV(object sender, RoutedEventArgs e)
    {
        var records = new List<string>();
        var columns = FilteredColumns;

        foreach (var item in OrderedSelectedItems)
        {
            if (!(item is DataRowView rowView)) continue;

            if (!(rowView.Row is CustomDataRow dataRow)) continue;

            var csvLine = DatabaseHelper.GetCSVLine(dataRow.Row, columns, "", ",", ".", true);
            records.Add(csvLine);
        }

        SystemService.TrySaveToClipboard(string.Join("\n", records));
    }

    private void CopyCellValue(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem menu)
        {
            if (menu.CommandParameter is DataGridCell gridCell)
            {
                CopyCellValue(gridCell);
            }
        }
    }

    /// <summary>
    /// Copies the cell's latest raw value, and a null value becomes an empty string. The alert
    /// covers cells whose column is not a TBTextColumn or whose row is missing.
    /// </summary>
    private void CopyCellValue(DataGridCell gridCell)
    {
        if (!(gridCell.DataContext is DataRowView rowView)) return;

        if (!(rowView.Row is CustomDataRow dataRow)) return;

        var sqlRow = dataRow.Row;
        var column = GetColumn(gridCell.Column);
        if (sqlRow == null || column == null)
        {
            Alert.ShowInMain("Invalid cell", "Error");
            return;
        }

        SystemService.TrySaveToClipboard(sqlRow.LastRaw(column.Index) ?? "");
    }

    /// <summary>
    /// Joins the chosen column's values from the selected rows with ", ". Numeric columns stay
    /// unquoted, and other values are wrapped in single quotes. For example, numeric values 1, null
    /// and 3 give "1, NULL, 3", and the text value a gives 'a'.
    /// </summary>
    private void CopyColumnValues(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem menu)
        {
            if (menu.CommandParameter is Tuple<ColumnInterface, DataGridCell> headerColumn)
            {
                var items = OrderedSelectedItems;
                if (items.Count > 0)
                {
                    var column = headerColumn.Item1;
                    var formatted = new List<string>();
                    foreach (var item in items)
                    {
                        if (!(item is DataRowView rowView)) continue;

                        if (!(rowView.Row is CustomDataRow dataRow)) continue;

                        var sqlRow = dataRow.Row;
                        var value = column.IsNumeric() ? (sqlRow.LastRaw(column.Index) ?? "NULL") : (sqlRow.LastRaw(column.Index) ?? "NULL").AddQuote("'");
                        formatted.Add(value);
                    }

                    SystemService.TrySaveToClipboard(string.Join(", ", formatted));
                }
                else
                {
                    // With no rows selected, it copies only the clicked cell's value, wrapped in
                    // single quotes.
                    SystemService.TrySaveToClipboard((GetValueAt(headerColumn.Item2) ?? "").AddQuote("'"));
                }
            }
        }
    }

    /// <summary>
    /// Does nothing when no rows are selected. Otherwise it copies a comma-joined header of the
    /// column names, then rows formatted exactly as CopyAsCSV formats them.
    /// </summary>
    private void CopyAsCSVWithHeader(object sender, RoutedEventArgs e)
    {
        if (SelectedItems.Count == 0) return;

        var orderedSelectedItems = OrderedSelectedItems;
        var records = new List<string>();
        var columns = FilteredColumns;

        //Header
        var headers = columns.Select(col => col.Name.AddQuote(""));
        var headerCSVLine = string.Join(",", headers);
        records.Add(headerCSVLine);

        //Rows
        foreach (var item in orderedSelectedItems)
        {
            if (!(item is DataRowView rowView)) continue;

            if (!(rowView.Row is CustomDataRow dataRow)) continue;

            var csvLine = DatabaseHelper.GetCSVLine(dataRow.Row, columns, "", ",", ".", true);
            records.Add(csvLine);
        }

        SystemService.TrySaveToClipboard(string.Join("\n", records));
    }

    /// <summary>
    /// Builds a Markdown table in two passes. The first pass finds each column's width, the longer
    /// of the header name and any value in characters. The second pass pads every cell to that
    /// width with one space on each side. Numeric and money values are right-aligned.
    /// </summary>
    private void CopyAsMarkdownTable(object sender, RoutedEventArgs e)
    {
        if (SelectedItems.Count == 0) return;

        var columns = FilteredColumns;
        var maxSizes = new List<int>();
        var orderedSelectedItems = OrderedSelectedItems;
        foreach (var col in columns)
        {
            var max = col.Name.Count();
            foreach (var item in orderedSelectedItems)
            {
                if (!(item is DataRowView rowView)) continue;

                if (!(rowView.Row is CustomDataRow dataRow)) continue;

                // Widths are measured on the raw values, before any pipe characters are escaped.
                var value = dataRow.Row.LastRaw(col.Index);
                var size = value?.Count() ?? 0;
                if (size > max)
                {
                    max = size;
                }
            }

            maxSizes.Add(max);
        }

        //Make table dash
        var dashValues = new List<string>();
        foreach (var size in maxSizes)
        {
            // Each dash run is the column width plus 2, which covers the single space on each side
            // of a cell. For example, width 3 gives "-----".
            dashValues.Add(new string('-', size + 2));
        }

        var tableDash = "|" + string.Join("|", dashValues) + "|";

        //Make header
        var headerValues = new List<string>();
        for (var i = 0; i < columns.Count; i++)
        {
            var size = maxSizes[i];
            //col name has escape |
            var value = columns[i].Name.Replace("|", "\\|");
            // Header names are left-aligned. For example, a column named id that holds values 7
            // and 123 has width 3, so the header cell is "id " and the value cells are "  7" and
            // "123".
            var strVal = FillSpaces(value, size, false);
            headerValues.Add(strVal);
        }

        var headerStr = "| " + string.Join(" | ", headerValues) + " |\n" + tableDash;

        //Make content
        foreach (var item in orderedSelectedItems)
        {
            if (!(item is DataRowView rowView)) continue;

            if (!(rowView.Row is CustomDataRow dataRow)) continue;

            var row = dataRow.Row;
            var rowValues = new List<string>();
            for (var i = 0; i < columns.Count; i++)
            {
                var col = columns[i];
                var size = maxSizes[i];
                var rowValue = row.LastRaw(col.Index)?.Replace("|", "\\|") ?? "";
                var isRightSpaced = col.IsNumeric() || col.IsMoney();
                var strVal = FillSpaces(rowValue, size, isRightSpaced);
                rowValues.Add(strVal);
            }

            headerStr += "\n| " + string.Join(" | ", rowValues) + " |";
        }

        headerStr = headerStr ?? "";
        SystemService.TrySaveToClipboard(headerStr);
    }

    /// <summary>
    /// Pads value to length with spaces, on the left when right is true and on the right otherwise.
    /// For example, ("7", 3, true) gives "  7". A value already at or over length is returned
    /// unchanged, and a null value that needs padding becomes only spaces.
    /// </summary>
    private string FillSpaces(string value, int length, bool right)
    {
        var needSpaces = length - (value?.Count() ?? 0);
        if (needSpaces > 0)
        {
            if (right)
            {
                return new string(' ', needSpaces) + value;
            }
            else
            {
                return value + new string(' ', needSpaces);
            }
        }

        return value;
    }

    /// <summary>
    /// Maps a grid index to a row. Indexes below FilteredRows.Count come from FilteredRows, and
    /// higher indexes continue into the target table's pending inserts for the grid type. For
    /// example, with 5 filtered rows and 2 pending inserts, index 6 gives insertRows[1] and index 7
    /// gives null. Negative indexes return null, as do grid types without a case here.
    /// </summary>
    private RowInterface GetRowInterfaceAt(int index, ColumnInterface column = null)
    {
        if (index < 0)
        {
            return null;
        }

        var filteredRows = FilteredRows.Count;
        if (index >= filteredRows)
        {
            // column is passed through to GetQueryTable, which chooses the table whose pending
            // insert list is read.
            var queryTable = GetQueryTable(column);
            if (queryTable.Table != null)
            {
                switch (queryTable.Type)
                {
                    case RowType.Data:
                    case RowType.View:
                    {
                        var insertRows = queryTable.Table.WillInsertRows;
                        if (index - filteredRows < insertRows.Count)
                        {
                            return insertRows[index - filteredRows];
                        }

                        return null;
                    }
                    case RowType.Structure:
                    {
                        var insertRows = queryTable.Table.WillInsertColumns;
                        if (index - filteredRows < insertRows.Count)
                        {
                            return insertRows[index - filteredRows];
                        }

                        return null;
                    }
                    case RowType.Index:
                    {
                        var insertRows = queryTable.Table.WillInsertIndices;
                        if (index - filteredRows < insertRows.Count)
                        {
                            return insertRows[index - filteredRows];
                        }

                        return null;
                    }
                    case RowType.Trigger:
                    {
                        var insertRows = queryTable.Table.WillInsertTriggers;
                        if (index - filteredRows < insertRows.Count)
                        {
                            return insertRows[index - filteredRows];
                        }

                        return null;
                    }
                }
            }

            return null;
        }

        return FilteredRows[index];
    }

    /// <summary>
    /// Only a TBTextColumn carries a ColumnInterface. Any other column gives null, and callers such
    /// as CopyCellValue treat null as an invalid cell.
    /// </summary>
    private ColumnInterface GetColumn(DataGridColumn column)
    {
        if (column is TBTextColumn textColumn)
        {
            return textColumn.Column;
        }

        return null;
    }
}
