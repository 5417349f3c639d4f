/*
 * Rebuilds a data grid's backing table and its columns, and handles the grid's cell menus and
 * quick-look popup. ReloadColumns decides whether the column set changed. LoadColumns then creates
 * four backing fields for each column and a sized grid column, using cached widths or measuring
 * sample text. ReloadData and SetRowValue fill those fields per cell with display text, a color
 * key, an edit-state background and a kind, so LoadColumns must run before rows are written. Menu
 * handlers turn clicks into quick filters, edits, foreign-key events, exports or a quick-look
 * window, and FindDataGridCell restores focus to selected rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Views;

namespace MelsaVel.Source.Windows.Workspace
{
    /// <summary>
    /// TableContent inherits from DataGrid to operate with data in fast way
    /// we very carefully handle for whole operations in the component to avoid slow down,
    /// because we can consider the display will be like an excel without sustaining to do that.
    /// Best scenario should we extends the DataGrid and re-construct it,
    /// but that will take lots of effort to do all just work normal like standard DataGrid.Instead, we re-use it.
    /// </summary>
    public partial class TableContent : DataGrid, PluginDelegate
    {
        /// <summary>
        /// Rebuilds every row of Source: first the rows passing the current filter, then the rows
        /// queued for insertion in the table from GetQueryTable, so queued rows always come after
        /// existing ones. Each cell is written by SetRowValue for FilteredColumns only, so Source
        /// must already hold the matching fields created by LoadColumns.
        /// </summary>
        public void ReloadData()
        {
            // Only rows are cleared; Source.Columns stay, so a data reload keeps the current
            // column layout.
            Source.Rows.Clear();
            foreach (var r in FilteredRows.ToList()) // ToList to make a copy of the enumeration
            {
                var row = Source.NewRow(r);
                foreach (var c in FilteredColumns)
                {
                    SetRowValue(r, c, row);
                }
                Source.Rows.Add(row);
            }
            // Populate the rows that will be inserted
            var queryTable = GetQueryTable(null);
            var table = queryTable.Table;
            var type = queryTable.Type;
            // A null table means there is no pending-insert list, so only the filtered rows are
            // shown.
            if (table != null)
            {
                List<RowInterface> newRows = new List<RowInterface>();
                // The row type picks which pending list is appended: rows, columns, indices or
                // triggers. Any other type leaves newRows empty.
                switch (type)
                {
                    case RowType.Data:
                        newRows.AddRange(table.WillInsertRows);
                        break;
                    case RowType.Structure:
                        newRows.AddRange(table.WillInsertColumns);
                        break;
                    case RowType.Index:
                        newRows.AddRange(table.WillInsertIndices);
                        break;
                    case RowType.Trigger:
                        newRows.AddRange(table.WillInsertTriggers);
                        break;
                }
                foreach (var r in newRows)
                {
                    // Queued rows do not pass through FilteredRows, so the local keyword filter is
                    // applied again here, using only their column_name value. A row with no such
                    // value is kept, and so is any row whose score against Keyword is not zero.
                    if (AllowLocalFilter && !string.IsNullOrEmpty(Keyword))
                    {
                        var col = r.Raw("column_name");
                        if (col != null && StringUtils.Score(col, Keyword) == 0)
                        {
                            continue;
                        }
                    }
                    var row = Source.NewRow(r);
                    foreach (var c in FilteredColumns)
                    {
                        SetRowValue(r, c, row);
                    }
                    Source.Rows.Add(row);
                }
            }
        }

        /// <summary>
        /// Keeps the current columns when the incoming list matches ResColumns in count and,
        /// position by position, in name, type, foreign keys and defined type. Otherwise it clears
        /// ResColumns, the grid Columns and Source.Columns together and rebuilds all three so they
        /// stay in step. An empty list is ignored, which leaves the previous columns in place.
        /// </summary>
        private void ReloadColumns(List<ColumnInterface> columns)
        {
            if (columns.Count == 0)
            {
                return;
            }
            // A change in count always forces a full rebuild, without comparing the columns one by
            // one.
            if (ResColumns.Count != columns.Count)
            {
                ResColumns.Clear();
                Columns.Clear();
                Source.Columns.Clear();
                ResColumns.AddRange(columns);
                PopulateColumns(ResColumns);
                LoadColumns(FilteredColumns);
            }
            else
            {
                // In this branch PopulateColumns runs on the incoming list before the comparison,
                // whether or not a difference is found.
                PopulateColumns(columns);
                var isDiff = false;
                // The comparison is by position, so the same columns in a new order count as
                // different and trigger a rebuild.
                for (var i = 0; i < columns.Count; i++)
                {
                    if (IsDiffColumn(columns[i], ResColumns[i]))
                    {
                        isDiff = true;
                        break;
                    }
                }
                if (isDiff)
                {
                    ResColumns.Clear();
                    Columns.Clear();
                    Source.Columns.Clear();
                    ResColumns.AddRange(columns);
                    LoadColumns(FilteredColumns);
                }
            }
        }

        /// <summary>
        /// Two columns count as the same only if name and type are equal and both the foreign keys
        /// and the defined type pass Compare; any mismatch returns true.
        /// </summary>
        private bool IsDiffColumn(ColumnInterface lhs, ColumnInterface rhs)
        {
            if (lhs.Name != rhs.Name || lhs.Type != rhs.Type)
            {
                return true;
            }
            if (!lhs.ForeignKeys.Compare(rhs.ForeignKeys) || !lhs.DefinedType.Compare(rhs.DefinedType))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// For each column, adds four Source fields keyed by the column index (color, background,
        /// kind and the value) and creates a grid column. Widths come from the size cache only when
        /// every text column has an entry; otherwise they are measured from the header and sample
        /// rows. Grid columns are added to the grid last, after ordering and sizing.
        /// </summary>
        private void LoadColumns(List<ColumnInterface> columns)
        {
            // Becomes true only when a cached width is actually applied, and that skips measuring.
            var sizeCached = false;
            var gridColumns = new List<DataGridColumn>();
            foreach (var c in columns)
            {
                // Field names depend only on Index; SetRowValue builds the same key to write into
                // these fields.
                var key = c.Index.ToString();
                var gridColumn = TextColumn(c);
                Source.Columns.Add(key + "_color");
                Source.Columns.Add(key + "_background");
                Source.Columns.Add(key + "_kind");
                Source.Columns.Add(key);
                gridColumns.Add(gridColumn);
            }
            // Only restore the cached layout when every column has a cached size
            var allCached = true;
            foreach (var gridColumn in gridColumns)
            {
                // Grid columns that are not TBTextColumn have no model column, so they do not
                // affect the all-cached check.
                var column = (gridColumn as TBTextColumn)?.Column;
                if (column != null)
                {
                    // Cache entries are keyed by name, type and index joined with dots, so a
                    // change in any of the three misses the cache.
                    var cacheKey = $"{column.Name}.{column.Type}.{column.Index}";
                    if (!CachedColumnSize.ContainsKey(cacheKey))
                    {
                        allCached = false;
                        break;
                    }
                }
            }
            if (allCached)
            {
                // A cached position replaces DisplayIndex as the sort key, and a column without
                // one keeps its DisplayIndex. Widths are assigned inside the key selector as a
                // side effect of the sort.
                gridColumns = gridColumns.OrderBy(gridColumn =>
                {
                    var position = gridColumn.DisplayIndex;
                    var column = (gridColumn as TBTextColumn)?.Column;
                    if (column != null)
                    {
                        var cacheKey = $"{column.Name}.{column.Type}.{column.Index}";
                        if (CachedColumnPosition.ContainsKey(cacheKey))
                        {
                            position = CachedColumnPosition[cacheKey];
                        }
                        if (CachedColumnSize.ContainsKey(cacheKey))
                        {
                            var size = CachedColumnSize[cacheKey];
                            // Cached widths are capped at 1500: a cached 2000 becomes 1500, while
                            // 800 is kept as it is.
                            if (size.Value > 1500)
                            {
                                gridColumn.Width = new DataGridLength(1500);
                            }
                            else
                            {
                                gridColumn.Width = size;
                            }
                            sizeCached = true;
                        }
                    }
                    return position;
                }).ToList();
            }
            // Measuring runs only when no cached width was applied and there are result rows. With
            // no rows the columns keep their default widths.
            if (!sizeCached && ResRows.Count > 0)
            {
                // Measure the header and the first rows to size each column
                var sampleRows = ResRows.Take(300);
                foreach (var gridColumn in gridColumns)
                {
                    // A fixed header width overrides measuring for every column.
                    if (IsFixedHeaderWidth)
                    {
                        gridColumn.Width = FixedHeaderWidth;
                    }
                    else
                    {
                        var header = gridColumn.Header.ToString();
                        // Measuring starts from the header text; an empty header is measured as
                        // the text EMPTY.
                        var width = ViewUtils.TextWidth(string.IsNullOrEmpty(header) ? "EMPTY" : header, FontFamily, FontStyle, FontWeight, FontStretch, FontSize);
                        var column = (gridColumn as TBTextColumn)?.Column;
                        if (column != null)
                        {
                            foreach (var r in sampleRows)
                            {
                                var raw = r.Raw(column.Index);
                                // Null or empty values are measured as EMPTY, and long values are
                                // cut to 500 characters before measuring.
                                var text = string.IsNullOrEmpty(raw) ? "EMPTY" : raw;
                                if (text.Length > 500)
                                {
                                    text = text.Substring(0, 500);
                                }
                                var textWidth = ViewUtils.TextWidth(text, FontFamily, FontStyle, FontWeight, FontStretch, FontSize);
                                // Leave room for the button shown inside the cell
                                if ((column.ForeignKeys != null && column.ForeignKeys.Count > 0)
                                    || (Type == RowType.Structure && column.Name == "foreign_key" && Table != null)
                                    || (column.Name == "data_type" && Type == RowType.Structure)
                                    || (column.Name == "event" && Type == RowType.Trigger)
                                    || (column.Name == "timing" && Type == RowType.Trigger))
                                {
                                    // 20 units are added for cells that show a button: foreign-key
                                    // columns, and certain named columns in structure and trigger
                                    // views.
                                    textWidth += 20;
                                }
                                if (width < textWidth)
                                {
                                    // Width only grows and is capped at 500. A header measuring 80
                                    // with cells measuring 120 and then 700 ends at 500, and a
                                    // later smaller cell leaves it there.
                                    width = textWidth > 500 ? 500 : textWidth;
                                }
                            }
                        }
                        // 20 units of padding are added on top, so the example above gives 520.
                        gridColumn.Width = width + 20;
                    }
                }
            }
            // Columns are added in the sorted order, so with a full cache the cached positions
            // decide the order of the grid.
            foreach (var gridColumn in gridColumns)
            {
                Columns.Add(gridColumn);
            }
        }

        /// <summary>
        /// Fills one cell's four Source fields from the row's latest raw value. The background
        /// comes from the row's edit state, the text and color key from the constant or the value,
        /// and the kind from the row. The key must match the one LoadColumns used to create the
        /// fields.
        /// </summary>
        private void SetRowValue(RowInterface row, ColumnInterface column, DataRow dic)
        {
            var key = column.Index.ToString();
            var raw = row.LastRaw(column.Index);

            // A non-null constant takes priority over the value in SetRowContent.
            var constant = row.Constant(column.Index);
            var val = ProcessRawValue(raw);

            SetRowBackground(row, column, dic, key);
            SetRowContent(column, dic, key, constant, val);
            SetRowKind(row, column, dic, key);
        }

        /// <summary>
        /// Shortens a value to one display line. It first cuts the value to 500 characters plus
        /// "...", then cuts at the first newline. For example "ab\ncd" becomes "ab...", a value
        /// that starts with a newline becomes "...", and null stays null so SetRowContent can show
        /// NULL.
        /// </summary>
        private string ProcessRawValue(string raw)
        {
            if (raw == null) return null;
            if (raw.Length > 500)
            {
                raw = raw.Substring(0, 500) + "...";
            }
            var index = raw.IndexOf('\n');
            if (index == 0) return "...";
            if (index > 0) return raw.Substring(0, index) + "...";
            return raw;
        }

        /// <summary>
        /// States are checked in priority order: a row pending insert shows New even if it has
        /// modified cells, and a pending delete outranks a per-cell modification.
        /// </summary>
        private void SetRowBackground(RowInterface row, ColumnInterface column, DataRow dic, string key)
        {
            if (row.WillInsert)
            {
                dic[key + "_background"] = "New";
            }
            else if (row.WillDelete)
            {
                dic[key + "_background"] = "Deleted";
            }
            else if (row.IsModified(column.Index))
            {
                dic[key + "_background"] = "Modified";
            }
            else
            {
                dic[key + "_background"] = null;
            }
        }

        /// <summary>
        /// Picks the text and color key in this order: the constant, then null shown as NULL, then
        /// an empty string shown as EMPTY (except in the overview), then a typed display value.
        /// Every placeholder uses SecondaryTextBrush.
        /// </summary>
        private void SetRowContent(ColumnInterface column, DataRow dic, string key, string cons, string val)
        {
            if (cons != null)
            {
                dic[key] = cons;
                dic[key + "_color"] = "SecondaryTextBrush";
            }
            else if (val == null)
            {
                dic[key] = "NULL";
                dic[key + "_color"] = "SecondaryTextBrush";
            }
            else if (val == "" && Type != RowType.Overview)
            {
                dic[key] = "EMPTY";
                dic[key + "_color"] = "SecondaryTextBrush";
            }
            else
            {
                dic[key] = DetermineValue(column, val);
                dic[key + "_color"] = DetermineColor(column, val);
            }
        }

        /// <summary>
        /// Boolean columns show TRUE or FALSE, and binary columns show BINARY instead of their
        /// content. All other values pass through unchanged.
        /// </summary>
        private string DetermineValue(ColumnInterface column, string val)
        {
            if (column.IsBool())
            {
                return IsTrueValue(val) ? "TRUE" : "FALSE";
            }
            else if (column.IsBytea())
            {
                return "BINARY";
            }
            return val;
        }

        /// <summary>
        /// Checks run in a fixed order, so a column that matches more than one type check gets the
        /// color key of the first match.
        /// </summary>
        private string DetermineColor(ColumnInterface column, string val)
        {
            if (column.IsBool())
            {
                return "GridRowBool";
            }
            else if (column.IsNumeric())
            {
                return "GridRowNumber";
            }
            else if (column.IsBytea())
            {
                return "GridRowOther";
            }
            else if (column.IsMoment())
            {
                return "GridRowDateTime";
            }
            else if (column.IsString())
            {
                return "GridRowString";
            }
            // Only columns of no recognized type reach this line; an empty value gets the
            // secondary brush and anything else gets GridRowOther.
            return val == "" ? "SecondaryTextBrush" : "GridRowOther";
        }

        /// <summary>
        /// Reads a value as true when its first non-space character, lower-cased, is t, y or 1.
        /// "True", " yes" and "1" are true, while "0", "no" and a blank value are false.
        /// </summary>
        private bool IsTrueValue(string val)
        {
            if (string.IsNullOrWhiteSpace(val)) return false;
            var firstChar = val.ToLower().Trim().First();
            return new char[] { 't', 'y', '1' }.Contains(firstChar);
        }

        /// <summary>
        /// Only the name column of the overview carries a kind, taken lower-cased from the row's
        /// kind value, or an empty string if that value is missing. All other cells get an empty
        /// kind.
        /// </summary>
        private void SetRowKind(RowInterface row, ColumnInterface column, DataRow dic, string key)
        {
            if (Type == RowType.Overview && column.Name == "name")
            {
                dic[key + "_kind"] = row.Raw("kind")?.ToLower() ?? "";
            }
            else
            {
                dic[key + "_kind"] = "";
            }
        }

        /// <summary>
        /// Builds the quick-filter menu entries for a cell value, and each "sep" entry becomes a
        /// separator. A null value offers only IS NULL and IS NOT NULL. Every item stores the
        /// column, value and operator in its CommandParameter for QuickMenuItemClicked.
        /// </summary>
        private List<System.Windows.Controls.Control> GetQuickFilterMenuItems(string value, string column)
        {
            List<System.Windows.Controls.Control> controls = new List<System.Windows.Controls.Control>();
            List<string> operators = new List<string>() { "=", "<>", "<", ">", "<=", ">=", "sep", "Contains", "Not contains", "sep", "Has prefix", "Has suffix", "sep", "IS NULL", "IS NOT NULL" };
            if (value == null) operators = new List<string>() { "IS NULL", "IS NOT NULL" };
            foreach (var o in operators)
            {
                if (o.Equals("sep"))
                {
                    controls.Add(new System.Windows.Controls.Separator());
                    continue;
                }
                var header = GetQuickFilterHeader(column, value, o);
                MenuItem miScript = new MenuItem()
                {
                    Header = header,
                    CommandParameter = new Dictionary<string, string>{
                        { "column", column},
                        { "value", value},
                        { "operator", o}
                    },
                };
                miScript.Click += QuickMenuItemClicked;
                controls.Add(miScript);
            }
            return controls;
        }

        /// <summary>
        /// Underscores in the column name are doubled because WPF menu headers treat a single
        /// underscore as an access-key marker; column user_id with value 5 and "=" gives "user__id
        /// = '5'". The null operators leave out the quoted value.
        /// </summary>
        private string GetQuickFilterHeader(string column, string value, string o)
        {
            string header;
            switch (o)
            {
                case "IS NULL":
                    header = $"{column.Replace("_", "__")} {o}";
                    break;
                case "IS NOT NULL":
                    header = $"{column.Replace("_", "__")} {o}";
                    break;
                default:
                    header = $"{column.Replace("_", "__")} {o} '{value}'";
                    break;
            }
            return header;
        }

        /// <summary>
        /// Reads the three entries stored by GetQuickFilterMenuItems and raises QuickFilter. Only
        /// the column and operator must be non-null, so the null value used by the IS NULL items
        /// passes through.
        /// </summary>
        private void QuickMenuItemClicked(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item)
            {
                Dictionary<string, string> data = item.CommandParameter as Dictionary<string, string>;
                if (data != null)
                {
                    string column, val, c;
                    column = data["column"];
                    val = data["value"];
                    c = data["operator"];
                    if (column != null && c != null)
                    {
                        QuickFilter?.Invoke(column, val, c);
                    }
                }
            }
        }

        /// <summary>
        /// Opens a modal export window for the current result rows and ordered columns. When a
        /// column filter is set, its names are preloaded as tokens.
        /// </summary>
        private void ExportCurrentPage(object sender, RoutedEventArgs e)
        {
            ExportResultWindow resultWindow = new ExportResultWindow
            {
                DatabaseSv = DatabaseSv,
                Item = Table,
                Rows = ResRows,
                Columns = GetOrderedColumns(),
                Owner = Window.GetWindow(this)
            };
            resultWindow.ProgressBar.Owner = Window.GetWindow(this);
            if (FilteredColumnNames != null && FilteredColumnNames.Count > 0)
            {
                resultWindow.ColumnTextBox.AddTokens(FilteredColumnNames);
            }
            resultWindow.ShowDialog();
        }

        /// <summary>
        /// Applies a new column filter that arrives as the sender list. The filter is always
        /// stored, but the columns are rebuilt only when ResColumns is non-empty. Grid and Source
        /// columns are cleared and rebuilt from FilteredColumns before rows are reloaded, because
        /// each column's backing fields change with the filter; ResColumns itself is left as it is.
        /// </summary>
        public void ColumnFilterHandler(object sender, EventArgs e)
        {
            if (sender is List<string> newFilteredColumnNames)
            {
                FilteredColumnNames = newFilteredColumnNames;
                if (ResColumns.Count > 0)
                {
                    Columns.Clear();
                    Source.Columns.Clear();
                    LoadColumns(FilteredColumns);
                    ReloadData();
                }
            }
        }

        /// <summary>
        /// Writes the clicked menu header into the cell's row. EMPTY stores an empty string. In a
        /// structure view's column_default, CURRENT_TIMESTAMP or NOW() is stored as a plain value,
        /// and any other header is stored as a constant. An undo entry is pushed before the update;
        /// after it the row is registered as updated, its grid row is refreshed and RowDataChanged
        /// is raised.
        /// </summary>
        private void SetValue(object sender, RoutedEventArgs e)
        {
            var queryTable = GetQueryTable(null);
            var table = queryTable.Table;
            var type = queryTable.Type;

            // Without a query table the edit cannot be registered, so it is refused with an alert.
            if (table == null)
            {
                Alert.ShowInMain(Localizer.Localized("Cant_edit_this_row"), Localizer.Localized("Error"));
                return;
            }

            if (e.OriginalSource is MenuItem item && item.CommandParameter is DataGridCell cell)
            {
                // Cells not backed by a CustomDataRow are ignored silently.
                if (!(cell.DataContext is DataRowView view)) return;
                if (!(view.Row is CustomDataRow customRow)) return;
                var row = customRow.Row;
                var column = GetColumn(cell.Column);
                var header = item.Header.ToString();
                if (row == null || column == null)
                {
                    Alert.ShowInMain(Localizer.Localized("Cant_edit_this_row"), Localizer.Localized("Error"));
                    return;
                }

                DatabaseSv.AddUndoStack(table, type, row, column, ActionType.Modified);
                if (header == "EMPTY")
                {
                    row.Update("", column.Index);
                } else if (type == RowType.Structure && column.Name == "column_default") {
                    // The match is case-insensitive, so now() or current_timestamp also count as
                    // plain values.
                    if (header.ToUpper() == "CURRENT_TIMESTAMP" || header.ToUpper() == "NOW()") {
                        row.Update(header, column.Index);
                    } else {
                        row.UpdateConstant(header, column.Index);
                    }
                } else
                {
                    row.UpdateConstant(header, column.Index);
                }
                table.AddUpdateRow(type, row);
                ReloadDataRow(customRow);
                RowDataChanged?.Invoke(this, null);
            }
        }

        /// <summary>
        /// Raises OpenForeignKeyEvent with the foreign key and the model row of the clicked cell.
        /// Cells not backed by a CustomDataRow are ignored.
        /// </summary>
        private void OpenForeignKey(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item && item.CommandParameter is Tuple<SQLForeignKey, DataGridCell> pair)
            {
                if (!(pair.Item2.DataContext is DataRowView view)) return;
                if (!(view.Row is CustomDataRow customRow)) return;
                var row = customRow.Row;
                OpenForeignKeyEvent?.Invoke(pair.Item1, row);
            }
        }

        /// <summary>
        /// The parameter is either a foreign key object or a reference string, and either one is
        /// forwarded with the current Table.
        /// </summary>
        private void ShowForeignKeyDetail(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item)
            {
                if (item.CommandParameter is SQLForeignKey fKey)
                {
                    ShowForeignKeyEvent?.Invoke(fKey, Table);
                }
                if (item.CommandParameter is string reference)
                {
                    ShowForeignKeyEvent?.Invoke(reference, Table);
                }
            }
        }

        /// <summary>
        /// Walks up from a clicked element to its DataGridCell along two template shapes: a
        /// TextBlock inside a Grid inside a ContentPresenter, or a Button directly inside a
        /// ContentPresenter. Any other shape returns null.
        /// </summary>
        private DataGridCell GetDataGridCell(DependencyObject o)
        {
            if (o is System.Windows.Controls.TextBlock text)
            {
                if (text.Parent is Grid grid)
                {
                    if (grid.TemplatedParent is ContentPresenter presenter)
                    {
                        if (presenter.Parent is DataGridCell cell)
                        {
                            return cell;
                        }
                    }
                }
            }
            if (o is System.Windows.Controls.Button button)
            {
                if (button.TemplatedParent is ContentPresenter presenter)
                {
                    if (presenter.Parent is DataGridCell cell)
                    {
                        return cell;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Opens quick look for the cell stored in the menu item. Because the cell is non-null,
        /// ShowQuickLook places the window at the cell rather than at this point.
        /// </summary>
        private void ViewQuickLook(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is MenuItem item && item.CommandParameter is Tuple<System.Windows.Point, DataGridCell> pair)
            {
                var cell = pair.Item2;
                if (cell != null)
                {
                    ShowQuickLook(cell, new System.Windows.Point(double.MaxValue, double.MaxValue));
                }
            }
        }

        /// <summary>
        /// A middle click on a cell's text opens quick look. The mouse position is converted to
        /// screen coordinates, but a found cell is passed too, so the window is placed at the cell.
        /// </summary>
        private void ShowQuickLook(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Middle)
            {
                if (e.OriginalSource is System.Windows.Controls.TextBlock block)
                {
                    var cell = GetDataGridCell(block);
                    if (cell != null)
                    {
                        var point = ScreenUtils.GetActualFromPointInScreen(PointToScreen(Mouse.GetPosition(this)));
                        ShowQuickLook(cell, point);
                    }
                }
            }
        }

        /// <summary>
        /// Reuses an open quick-look window by replacing its data, or opens a new one and dims the
        /// parent to 0.75 until its callback runs. In both cases the callback refocuses the cell
        /// after 50 ms. When the callback's sender is true, it also reloads this grid row and calls
        /// RowDidChange.
        /// </summary>
        private void ShowQuickLook(DataGridCell gridCell, System.Windows.Point mousePoint)
        {
            if (!(gridCell.DataContext is DataRowView view)) return;
            if (!(view.Row is CustomDataRow dataRow)) return;
            var row = dataRow.Row;
            var column = GetColumn(gridCell.Column);
            if (row == null || column == null)
            {
                Alert.ShowInMain(Localizer.Localized("Invalid_cell"), Localizer.Localized("Error"));
                return;
            }
            var t = GetQueryTable(column);
            var raw = row.LastRaw(column.Index);
            var binaryRaw = row.Binary(column);
            gridCell.Focus();
            Window parent = Window.GetWindow(this);
            // We dont need to open a new window if the quicklook window is already opened, just update the content
            if (WorkspaceWindow.Quicklook != null)
            {
                WorkspaceWindow.Quicklook.SetData(column, row, t.Table, t.Type, DatabaseSv, binaryRaw, (sender, e) =>
                {
                    // ContinueWith runs off the UI thread, and WPF elements can only be focused on
                    // their dispatcher thread, hence Dispatcher.Invoke.
                    Task.Delay(50).ContinueWith(_ =>
                    {
                        Dispatcher.Invoke(() =>
                        {
                            gridCell.Focus();
                            Keyboard.Focus(gridCell);
                        });
                    });
                    if (sender is bool changed)
                    {
                        if (changed)
                        {
                            ReloadDataRow(dataRow);
                            RowDidChange();
                        }
                    }
                });
            }
            else
            {
                parent.Opacity = 0.75;
                var window = new QuickLookWindow(column, row, t.Table, t.Type, DatabaseSv, binaryRaw, (sender, e) =>
                {
                    Task.Delay(50).ContinueWith(_ =>
                    {
                        Dispatcher.Invoke(() =>
                        {
                            gridCell.Focus();
                            Keyboard.Focus(gridCell);
                        });
                    });
                    if (sender is bool changed)
                    {
                        if (changed)
                        {
                            ReloadDataRow(dataRow);
                            RowDidChange();
                        }
                    }
                    // Only the new-window path restores opacity, which pairs with the dimming set
                    // above.
                    parent.Opacity = 1;
                });
                // Overview cells open in a read-only editor, except the comment column.
                if (t.Type == RowType.Overview && column.Name != "comment")
                {
                    window.EditorController.QueryEditor.DisableEditor();
                }
                // The new window's content-tab events are routed to this grid's handlers.
                window.ContentTab.SelectedItemClosed += ContentTabSelectedItemClosed;
                window.ContentTab.ContentRowsChanged += ContentTabSelectedRowsChanged;
                window.ContentTab.ValidateActionControls += ValidateActions;
                window.ContentTab.BuildTitle += ContentTabBuildTitle;
                window.ContentTab.CustomQuerySave += CustomQuerySaveQuery;
                window.ContentTab.OpenRowDetailHandler += OpenRowDetail;
                window.ParentWindow = parent;
                if (gridCell != null)
                {
                    window.ShowAt(gridCell, 0, VerticalPopupPosition.Bottom);
                }
                else
                {
                    window.ShowAt(mousePoint, 0, VerticalPopupPosition.Bottom);
                }
            }
        }
        // We need to call the refresh method on the workspace tab
        // When we use this kind of click event, it will re-create the tab, which is really slow
        // Prefer to use ctrl + R with quicklook window is a better case
        private void RefreshData(object sender, RoutedEventArgs e)
        {
            RefreshContentHandler?.Invoke(sender, e);
        }

        /// <summary>
        /// Moves focus to the first cell of each selected row that has a generated container. Rows
        /// without a container, such as those virtualized out of view, are skipped. The loop walks
        /// a copy of SelectedItems, so it does not enumerate the live collection while focus
        /// changes.
        /// </summary>
        public void UpdateSelectedStateIfNeeded()
        {
            List<object> selectedClone = new List<object>();
            foreach (var selected in SelectedItems)
            {
                selectedClone.Add(selected);
            }
            foreach (var item in selectedClone)
            {
                if (ItemContainerGenerator.ContainerFromItem(item) is DataGridRow rowContainer)
                {
                    var cell = FindDataGridCell(this, rowContainer, 0);
                    if (cell != null)
                    {
                        cell.Focus();
                    }
                }
            }
        }

        /// <summary>
        /// Finds a cell by column index in a row container. If the cells presenter is missing, the
        /// row template is applied and the search runs again. If the cell container is not
        /// generated, the grid scrolls it into view and tries once more. Returns null when the
        /// index is out of range or no container can be found.
        /// </summary>
        private DataGridCell FindDataGridCell(DataGrid dataGrid, DataGridRow rowContainer, int column)
        {
            DataGridCell cell = null;

            if (rowContainer != null)
            {
                DataGridCellsPresenter presenter = rowContainer.VisualDownwardSearch<DataGridCellsPresenter>();

                if (presenter == null)
                {
                    rowContainer.ApplyTemplate();
                    presenter = rowContainer.VisualDownwardSearch<DataGridCellsPresenter>();
                }
                if (presenter != null)
                {
                    // An index outside the presenter's items returns null rather than throwing.
                    if (column >= 0 && column < presenter.Items.Count)
                    {
                        if (presenter.ItemContainerGenerator.ContainerFromIndex(column) is DataGridCell cellTemp)
                        {
                            cell = cellTemp;
                        }
                        else
                        {
                            // Create the cell if not exists
                            dataGrid.ScrollIntoView(rowContainer, dataGrid.Columns[column]);
                            cell = presenter.ItemContainerGenerator.ContainerFromIndex(column) as DataGridCell;
                        }
                    }
                }
            }
            return cell;
        }
    }
}
