/*
 * Rebuilds the grid's backing DataTable (Source) from the filtered rows and from rows still
 * pending insert, storing a display text, a color name, a background marker and a kind for each
 * cell. It also keeps the grid's columns in line with incoming column definitions, restoring
 * cached widths and positions or measuring sample rows when no cache matches. Context-menu and
 * mouse handlers cover quick filters, setting a cell value with undo, foreign-key navigation, the
 * quick-look editor and export. LoadColumns must create the four Source columns for each column
 * index before ReloadData or SetRowValue write to them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using System.Data;
using MelsaVel.Source.Utils;
using Newtonsoft.Json;
using MelsaVel.Source.Service;
using MelsaVel.Source.Models;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    public partial class TableContent : DataGrid, PluginDelegate
    {
        /// <summary>
        /// Refills Source in two passes: first the rows from FilteredRows, then the pending insert
        /// rows of the current query table, so pending rows end up after the filtered rows.
        /// </summary>
        public void ReloadData()
        {
            // Rows are cleared but columns are kept, so repeated calls don't duplicate rows; the
            // Source columns named by each column index must already exist from LoadColumns.
            Source.Rows.Clear();

            var filteredColumns = FilteredColumns;
            // ToList enumerates FilteredRows once before any rows are added.
            var rows = FilteredRows.ToList();

            foreach (RowInterface row in rows)
            {
                var dataRow = Source.NewRow(row);
                foreach (ColumnInterface FilteredColumn in filteredColumns)
                {
                    SetRowValue(row, FilteredColumn, dataRow);
                }
                Source.Rows.Add(dataRow);
            }

            // GetQueryTable(null) gives the table item and the row type; the type picks which
            // pending-insert list is shown, and a type with no matching case, such as Overview,
            // leaves rowList empty.
            QueryTable Assignment = GetQueryTable(null);
            var tableItem = Assignment.Table;
            var type = Assignment.Type;
            if (tableItem != null)
            {
                var rowList = new List<RowInterface>();
                switch (type)
                {
                    case RowType.Data:
                        rowList.AddRange(tableItem.WillInsertRows);
                        break;
                    case RowType.Structure:
                        rowList.AddRange(tableItem.WillInsertColumns);
                        break;
                    case RowType.Index:
                        rowList.AddRange(tableItem.WillInsertIndices);
                        break;
                    case RowType.Trigger:
                        rowList.AddRange(tableItem.WillInsertTriggers);
                        break;
                }
                foreach (RowInterface row in rowList)
                {
                    // Pending rows pass the keyword filter only through their column_name value: a
                    // row whose column_name scores 0 against Keyword is skipped, and a row with no
                    // column_name is kept.
                    if (AllowLocalFilter && !String.IsNullOrEmpty(Keyword))
                    {
                        string? key = row.Raw("column_name");
                        if (key != null && StringUtils.Score(key, Keyword) == 0) continue;
                    }
                    var dataRow = Source.NewRow(row);
                    foreach (ColumnInterface FilteredColumn in filteredColumns)
                    {
                        SetRowValue(row, FilteredColumn, dataRow);
                    }
                    Source.Rows.Add(dataRow);
                }
            }
        }

        // Base
        private void ReloadColumns(List<ColumnInterface> columns)
        {
            // Both the grid columns and the Source columns are cleared before LoadColumns, because
            // LoadColumns adds the "{index}" columns again and a DataTable throws on a duplicate
            // column name.
            ResColumns.Clear();
            Columns.Clear();
            Source.Columns.Clear();
            ResColumns.AddRange(columns);
            LoadColumns(FilteredColumns);
        }

        private void ReloadColumnsIfNeeded(List<ColumnInterface> columns)
        {
            // An empty definition list leaves the current columns and ResColumns untouched.
            if (columns.Count == 0)
            {
                return;
            }

            // A different count always rebuilds; with the same count, columns are compared
            // pairwise and the grid is rebuilt only when a pair differs.
            if (ResColumns.Count != columns.Count)
            {
                PopulateColumns(columns);
                ReloadColumns(columns);
            }
            else
            {
                PopulateColumns(columns);
                var isDiff = false;
                // The comparison is by position, so the same columns in a new order count as a
                // difference and trigger a rebuild.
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
                    ReloadColumns(columns);
                }
            }
        }

        private bool IsDiffColumn(ColumnInterface lhs, ColumnInterface rhs)
        {
            // Two columns differ on name, type, foreign keys as judged by Compare, or DefinedType;
            // null on one side only is a difference, while null on both sides counts as equal for
            // that part.
            if (lhs.Name != rhs.Name || lhs.Type != rhs.Type) { return true; }
            if (!lhs.ForeignKeys.Compare(rhs.ForeignKeys)) { return true; }
            if (lhs.DefinedType == null && rhs.DefinedType != null) { return true; }
            if (lhs.DefinedType != null && rhs.DefinedType == null) { return true; }
            if (lhs.DefinedType != null && rhs.DefinedType != null && !lhs.DefinedType.Compare(rhs.DefinedType)) { return true; }
            return false;
        }
        private void LoadColumns(List<ColumnInterface> columns)
        {
            // sizeCached becomes true once any column gets a cached width, and that skips the
            // measuring pass below.
            var sizeCached = false;
            var textColumns = new List<DataGridColumn>();

            foreach (var column in columns)
            {
                // Each column adds four Source columns named from its Index; for Index 3 these are
                // "3_color", "3_background", "3_kind" and "3", which SetRowContent,
                // SetRowBackground and SetRowKind later write.
                var index = column.Index;
                string indexString = index.ToString();
                var textColumn = TextColumn(column);

                Source.Columns.Add(indexString + "_color");
                Source.Columns.Add(indexString + "_background");
                Source.Columns.Add(indexString + "_kind");
                Source.Columns.Add(indexString);

                textColumns.Add(textColumn);
            }

            var allColumnsCached = true;
            // The cache counts as a hit only when it holds as many entries as there are columns
            // and, as checked below, contains every column's key.
            if (CachedColumnSize.Count != textColumns.Count)
            {
                allColumnsCached = false;
            }
            else
            {
                foreach (var item in textColumns)
                {
                    if (item is TBTextColumn tbColumn)
                    {
                        if (tbColumn is ColumnInterface columnItem)
                        {
                            // Cache keys join Name, Type and Index with dots, so a column named id
                            // at index 0 gives "id.{Type}.0"; name, type or position changes miss
                            // the cache.
                            string key = $"{columnItem.Name}.{columnItem.Type}.{columnItem.Index}";
                            if (!CachedColumnSize.ContainsKey(key))
                            {
                                allColumnsCached = false;
                                break;
                            }
                        }
                    }
                }
            }

            if (allColumnsCached)
            {
                // OrderBy sorts by the cached position and falls back to the column's current
                // DisplayIndex; the key lambda also sets widths as a side effect, running once per
                // column when ToList enumerates.
                textColumns = textColumns.OrderBy(column =>
                {
                    var index = column.DisplayIndex;
                    if (column is TBTextColumn tbColumn)
                    {
                        if (tbColumn.Column is { } columnItem)
                        {
                            string key = $"{columnItem.Name}.{columnItem.Type}.{columnItem.Index}";
                            if (CachedColumnPosition.ContainsKey(key))
                            {
                                index = CachedColumnPosition[key];
                            }
                            if (CachedColumnSize.ContainsKey(key))
                            {
                                var size = CachedColumnSize[key];
                                // Cached widths are capped at 1500; the double is converted to a
                                // pixel DataGridLength on assignment.
                                if (size.Value > 1500)
                                {
                                    column.Width = 1500;
                                }
                                else
                                {
                                    column.Width = size;
                                }
                                sizeCached = true;
                            }
                        }
                    }
                    return index;
                }).ToList();
            }

            if (!sizeCached)
            {
                // dataGridColumns mirrors textColumns in the same order, one entry per column
                // definition.
                int i = 0;
                var indexes = new List<int>();
                var dataGridColumns = new List<DataGridColumn>();
                foreach (var column in columns)
                {
                    var dataGridColumn = textColumns[i];
                    dataGridColumns.Add(dataGridColumn);
                    indexes.Add(i);
                    i++;
                }

                i = 0;
                // With no loaded rows, no width is set here and each column keeps the width it got
                // from TextColumn.
                if (ResRows.Count > 0)
                {
                    // Only the first 300 rows are measured, which bounds the measuring cost on
                    // large results; Take is lazy and is enumerated again for each column.
                    var taken = ResRows.Take(300);
                    foreach (var column in dataGridColumns)
                    {
                        // A fixed header width replaces measuring for every column.
                        if (IsFixedHeaderWidth)
                        {
                            column.Width = FixedHeaderWidth;
                        }
                        else
                        {
                            // Note: headerText 用于界面显示，可能包含大写/小写变化，务必不能改。
                            var headerText = column.Header.ToString();

                            // Measuring starts from the header text width, or from the width of
                            // "EMPTY" when the header is empty, so a column is never narrower than
                            // its header.
                            var maxWidth = ViewUtils.TextWidth(
                                string.IsNullOrEmpty(headerText) ? "EMPTY" : headerText,
                                FontFamily,
                                FontStyle,
                                FontWeight,
                                FontStretch,
                                FontSize
                            );

                            if (column is TBTextColumn tbColumn)
                            {
                                if (tbColumn.Column is { } column1)
                                {
                                    foreach (var row in taken)
                                    {
                                        var raw = row.Raw(column1.Index);
                                        // Null or empty cells are measured as the word EMPTY, the
                                        // placeholder text SetRowContent shows for empty values.
                                        var v = (raw == null || string.IsNullOrEmpty(raw)) ? "EMPTY" : raw;

                                        // Truncate very long strings
                                        if (v.Length > 500) v = v.Substring(0, 500);

                                        var newWidth = ViewUtils.TextWidth(
                                            v,
                                            FontFamily,
                                            FontStyle,
                                            FontWeight,
                                            FontStretch,
                                            FontSize
                                        );

                                        // These columns get 20 extra units per value before the
                                        // 500 cap, so a 490-wide foreign-key value becomes 510 and
                                        // is then capped at 500.
                                        if ((column1.ForeignKeys != null && column1.ForeignKeys!.Count > 0) ||
                                              (Type == RowType.Structure && column1.Name == "foreign_key" && Table != null) ||
                                              (column1.Name == "data_type" && Type == RowType.Structure) ||
                                              (column1.Name == "event" && Type == RowType.Trigger) || (column1.Name == "timing" && Type == RowType.Trigger)

                                           )
                                        {
                                            newWidth += 20;
                                        }

                                        // maxWidth only grows, and cell widths are capped at 500
                                        // while the header width is not: a header of 80 with cells
                                        // of 120 and 640 gives 120, then 500, and 520 after the
                                        // padding below.
                                        if (maxWidth < newWidth)
                                        {
                                            maxWidth = newWidth > 500 ? 500 : newWidth;
                                        }
                                    }
                                }
                            }

                            // Add padding to the header size const
                            column.Width = maxWidth + 20;
                        }
                        i++;
                    }
                }
            }

            // Columns are added in textColumns order, which on a cache hit is the cached-position
            // order.
            foreach (var column in textColumns)
            {
                this.Columns.Add(column);
            }
        }

        /// <summary>
        /// Fills the four Source fields of one cell; Constant is read next to the value because
        /// SetRowContent shows a constant in place of the value.
        /// </summary>
        private void SetRowValue(RowInterface row, ColumnInterface column, DataRow dic)
        {
            string key = column.Index.ToString();
            string? raw = row.LastRaw(column.Index);
            string? cons = row.Constant(column.Index);

            // Only the display text is shortened; the row itself keeps the full value.
            var val = ProcessRawValue(raw);

            SetRowBackground(row, column, dic, key);
            SetRowContent(column, dic, key, cons, val);
            SetRowKind(row, column, dic, key);
        }

        /// <summary>
        /// Cuts the value to 500 characters plus "..." and then to its first line: "abc\ndef" gives
        /// "abc...", "\nabc" gives "...", a 600-character single line gives its first 500
        /// characters plus "...", and null stays null so it can show as NULL.
        /// </summary>
        private string? ProcessRawValue(string? raw)
        {
            if (raw == null)
            {
                return null;
            }

            if (raw.Length > 500)
            {
                raw = raw.Substring(0, 500) + "...";
            }

            var newlineIndex = raw.IndexOf('\n');
            if (newlineIndex == 0)
            {
                return "...";
            }
            else if (newlineIndex > 0)
            {
                return raw.Substring(0, newlineIndex) + "...";
            }

            return raw;
        }

        private void SetRowBackground(RowInterface row, ColumnInterface column, DataRow dic, string key)
        {
            // The checks run in priority order: a pending insert marks every cell New, then a
            // pending delete marks it Deleted, and only otherwise is the single column checked for
            // modification; null means no marker.
            if (row.WillInsert)
            {
                dic[$"{key}_background"] = "New";
            }
            else if (row.WillDelete)
            {
                dic[$"{key}_background"] = "Deleted";
            }
            else if (row.IsModified(column.Index))
            {
                dic[$"{key}_background"] = "Modified";
            }
            else
            {
                dic[$"{key}_background"] = null;
            }
        }

        private void SetRowContent(ColumnInterface column, DataRow dic, string key, string? cons, string? val)
        {
            // The order decides the display: a constant such as DEFAULT wins over the value, null
            // shows as NULL, an empty string shows as EMPTY except in Overview, and each of these
            // placeholders gets the secondary text color.
            if (cons != null)
            {
                dic[key] = cons;
                dic[$"{key}_color"] = "SecondaryTextBrush";
            }
            else if (val == null)
            {
                dic[key] = "NULL";
                dic[$"{key}_color"] = "SecondaryTextBrush";
            }
            else if (val == "" && Type != RowType.Overview)
            {
                dic[key] = "EMPTY";
                dic[$"{key}_color"] = "SecondaryTextBrush";
            }
            else
            {
                // In Overview an empty string reaches this branch and is shown as is, with its
                // color taken from DetermineColor.
                dic[key] = DetermineValue(column, val);
                dic[$"{key}_color"] = DetermineColor(column, val);
            }
        }

        private string DetermineValue(ColumnInterface column, string? val)
        {
            // Bool columns show TRUE or FALSE whatever the stored spelling, and bytea columns show
            // BINARY instead of their content.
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

        private string DetermineColor(ColumnInterface column, string? val)
        {
            // The first type test that matches decides the color, so a column that is both bool
            // and numeric is colored as bool; an unrecognized type gets the secondary color only
            // for an empty value.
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
            else
            {
                return val == "" ? "SecondaryTextBrush" : "GridRowOther";
            }
        }

        private bool IsTrueValue(string? val)
        {
            // Only the first character after lowercasing and trimming is checked against t, y and
            // 1: "True", "yes" and "10" give true, "false", "0" and "no" give false, and null or
            // whitespace gives false.
            if (!String.IsNullOrWhiteSpace(val))
            {
                return "ty1".Contains(val.ToLower().Trim().First());
            }
            return false;
        }

        private void SetRowKind(RowInterface row, ColumnInterface column, DataRow dic, string key)
        {
            // Only the name column in Overview gets a kind, the row's lowercased "kind" value or
            // "" when missing; every other cell stores "".
            dic[$"{key}_kind"] = (Type == RowType.Overview && column.Name == "name") ? (row.Raw("kind")?.ToLower() ?? "") : "";
        }

        private List<System.Windows.Controls.Control> GetQuickFilterMenuItems(string? value, string column)
        {
            List<System.Windows.Controls.Control> items = new List<System.Windows.Controls.Control>();
            // "sep" entries are separator markers, not operators, and are turned into menu
            // separators below.
            List<string> operators = new List<string>
            {
                "=",
                "<>",
                "<",
                ">",
                "<=",
                ">=",
                "sep",
                "Contains",
                "Not contains",
                "sep",
                "Has prefix",
                "Has suffix",
                "sep",
                "IS NULL",
                "IS NOT NULL"
            };

            // A null cell value only offers the two null tests, and value becomes "" so the
            // command dictionary never holds null.
            if (value == null)
            {
                operators = new List<string> {
                    "IS NULL",
                    "IS NOT NULL"
                };
                value = "";
            }

            foreach (var o in operators)
            {
                if (o.Equals("sep"))
                {
                    items.Add(new Separator());
                }
                else
                {
                    var item = new System.Windows.Controls.MenuItem();
                    item.Header = GetQuickFilterHeader(column, value, o);
                    // The dictionary carries column, value and operator to QuickMenuItemClicked,
                    // which reads all three keys back.
                    item.CommandParameter = new Dictionary<string, string>
                    {
                        { "column", column},
                        { "value", value },
                        { "operator", o },
                    };
                    item.Click += QuickMenuItemClicked;
                    items.Add(item);
                }
            }

            return items;
        }

        private string GetQuickFilterHeader(string column, string value, string o)
        {
            string header = "";
            switch (o)
            {
                case "IS NULL":
                    // Underscores are doubled because a WPF menu header treats a single underscore
                    // as an access-key marker; user_id with value 5 and "=" gives "user__id =
                    // '5'", displayed as "user_id = '5'".
                    header = column.Replace("_", "__") + " " + o;
                    break;
                case "IS NOT NULL":
                    header = column.Replace("_", "__") + " " + o;
                    break;
                default:
                    header = column.Replace("_", "__") + " " + o + " '" + value + "'";
                    break;
            }
            return header;
        }
        private void QuickMenuItemClicked(object sender, RoutedEventArgs e)
        {
            // Reads the dictionary stored by GetQuickFilterMenuItems and hands column, value and
            // operator to the QuickFilter subscriber; without a subscriber nothing happens.
            if (sender is System.Windows.Controls.MenuItem menuItem)
            {
                var dict = menuItem.CommandParameter as Dictionary<string, string>;
                if (dict != null)
                {
                    var column = dict["column"];
                    var value = dict["value"];
                    var o = dict["operator"];
                    if (column != null && o != null)
                    {
                        QuickFilter?.Invoke(column, value, o);
                    }
                }
            }
        }

        // Export

        void ExportCurrentPage(object sender, RoutedEventArgs e)
        {
            // Exports ResRows, all loaded rows of the page, with the columns in their current
            // display order; both windows are owned by the window hosting this grid.
            var window = new ExportResultWindow(DatabaseSv, Table, ResRows, GetOrderedColumns())
            {
                Owner = System.Windows.Window.GetWindow(this)
            };
            window.ProgressBar.Owner = System.Windows.Window.GetWindow(this);
            // Any active column filter is copied into the export window as tokens, so the export
            // starts with the columns currently shown.
            if (FilteredColumnNames != null && FilteredColumnNames.Count > 0)
            {
                window.ColumnTextBox.AddTokens(FilteredColumnNames);
            }
            // ShowDialog is modal and returns only when the export window closes.
            window.ShowDialog();
        }

        public void ColumnFilterHandler(object sender)
        {
            // Any sender that is not a string list is ignored and leaves the current filter
            // unchanged.
            var columnNames = sender as List<string>;
            if (columnNames != null)
            {
                FilteredColumnNames = columnNames;
                // Columns are only rebuilt once definitions are loaded; grid and Source columns
                // are cleared first to avoid duplicate names, and ReloadData then refills the rows
                // for the new column set.
                if (ResColumns.Count > 0)
                {
                    Columns.Clear();
                    Source.Columns.Clear();
                    LoadColumns(FilteredColumns);
                    ReloadData();
                }
            }
        }

        public void ColumnFilterHandler(object sender, EventArgs e)
        {
            // Event-handler form that forwards to the one-argument overload.
            ColumnFilterHandler(sender);
        }

        private void SetValue(object sender, RoutedEventArgs e)
        {
            // Without a table item there is nothing to record the edit against, so an error is
            // shown and the row stays unchanged.
            QueryTable Assignment = GetQueryTable(null);
            var tableItem = Assignment.Table;
            var type = Assignment.Type;
            if (tableItem == null)
            {
                Alert.ShowInMain(Localizer.Localized("Cant_edit_this_row"), Localizer.Localized("Error"));
                return;
            }

            if (e.OriginalSource is System.Windows.Controls.MenuItem menuItem)
            {
                if (menuItem.CommandParameter is DataGridCell gridCell)
                {
                    if (gridCell.DataContext is not DataRowView dataRowView)
                    {
                        return;
                    }

                    if (dataRowView.Row is not CustomDataRow customDataRow)
                    {
                        return;
                    }


                    var row = customDataRow.Row;
                    var column = GetColumnFromGridColumn(gridCell.Column);
                    var tag = menuItem.Tag as string;
                    // The menu Tag takes priority over the header text, so tagged items mean NULL
                    // or DEFAULT while untagged items use their visible label as the value.
                    var val = tag ?? menuItem.Header?.ToString() ?? "";

                    if (row == null || column == null)
                    {
                        Alert.ShowInMain(Localizer.Localized("Cant_edit_this_row"), Localizer.Localized("Error"));
                        return;
                    }

                    // The undo entry is added before the row is changed, so it is recorded ahead
                    // of the edit.
                    DatabaseSv.AddUndoStack(tableItem, type, row, column, ActionType.Modified);

                    // Update stores a value while UpdateConstant stores a constant, which
                    // SetRowContent shows in place of the value.
                    if (tag == QuickSetSqlNullMenuTag)
                    {
                        row.Update(null, column.Index);
                    }
                    else if (tag == QuickSetSqlDefaultMenuTag)
                    {
                        row.UpdateConstant("DEFAULT", column.Index);
                    }
                    else if (val == "EMPTY")
                    {
                        // The EMPTY label stands for an empty string, matching the placeholder
                        // shown for empty cells.
                        row.Update("", column.Index);
                    }
                    else if (type == RowType.Structure && column.Name == "column_default" &&
                        (val.ToUpper() == "CURRENT_TIMESTAMP" || val.ToUpper() == "NOW()"))
                    {
                        row.Update(val, column.Index);
                    }
                    else if (column.DefinedType?.Define is { } defineConstants && defineConstants.Count > 0
                             && defineConstants.Contains(val))
                    {
                        row.Update(val, column.Index); // ENUM cases
                    }
                    else if (val.Equals("NULL", StringComparison.OrdinalIgnoreCase))
                    {
                        row.Update(null, column.Index);
                    }
                    else if (val.Equals("DEFAULT", StringComparison.OrdinalIgnoreCase))
                    {
                        row.UpdateConstant("DEFAULT", column.Index);
                    }
                    else
                    {
                        // Any other label is stored as a constant, so the cell shows that text in
                        // the secondary color.
                        row.UpdateConstant(val, column.Index);
                    }

                    // The change is registered with the table item and the single grid row redrawn
                    // before RowDataChanged is raised.
                    tableItem.AddUpdateRow(type, row);
                    ReloadDataRow(customDataRow);
                    RowDataChanged?.Invoke(this, null);
                }
            }
        }

        private void OpenForeignKey(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.MenuItem menuItem)
            {
                // The command parameter pairs the foreign key with the clicked cell; the cell's
                // model row is sent with the key, and any missing piece ends the handler silently.
                if (menuItem.CommandParameter is Tuple<SQLForeignKey, DataGridCell> commandParameter)
                {
                    if (commandParameter.Item2.DataContext is not DataRowView dataRowView)
                    {
                        return;
                    }

                    if (dataRowView.Row is not CustomDataRow customDataRow)
                    {
                        return;
                    }

                    var row = customDataRow.Row;
                    if (row == null)
                    {
                        return;
                    }

                    OpenForeignKeyEvent?.Invoke(commandParameter.Item1, row);
                }
            }
        }

        private void ShowForeignKeyDetail(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.MenuItem menuItem)
            {
                // Requires a table; the parameter is either a foreign key object or a string, and
                // either form is passed to ShowForeignKeyEvent with that table.
                if (Table != null)
                {
                    if (menuItem.CommandParameter is SQLForeignKey commandSQLForeignKeyParameter)
                    {
                        ShowForeignKeyEvent?.Invoke(commandSQLForeignKeyParameter, Table);
                    }

                    if (menuItem.CommandParameter is string commandStringParameter)
                    {
                        ShowForeignKeyEvent?.Invoke(commandStringParameter, Table);
                    }
                }
            }
        }

        private DataGridCell? GetDataGridCell(DependencyObject o)
        {
            // Recognizes only two template shapes: a TextBlock inside a Grid whose templated
            // parent is a ContentPresenter placed in a cell, or a Button templated by a
            // ContentPresenter placed in a cell; anything else returns null.
            if (o is TextBlock text)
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
            if (o is Button btn)
            {
                if (btn.TemplatedParent is ContentPresenter contentPresenter)
                {
                    if (contentPresenter.Parent is DataGridCell cell)
                    {
                        return cell;
                    }
                }
            }
            return null;
        }
        private void ViewQuickLook(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is System.Windows.Controls.MenuItem menuItem)
            {
                if (menuItem.CommandParameter is Tuple<Point, DataGridCell> commandParameter)
                {
                    var cell = commandParameter.Item2;
                    if (cell != null)
                    {
                        // The menu path has no mouse position, so a point at double.MaxValue is
                        // passed.
                        ShowQuickLook(cell, new Point(double.MaxValue, double.MaxValue));
                    }
                }
            }
        }

        private void ShowQuickLook(object sender, MouseButtonEventArgs e)
        {
            // Only a middle click on a cell's TextBlock opens quick look; the mouse position is
            // converted to screen coordinates for placement.
            if (e.ChangedButton == MouseButton.Middle)
            {
                if (e.OriginalSource is System.Windows.Controls.TextBlock textBlock)
                {
                    var cell = GetDataGridCell(textBlock);
                    if (cell != null)
                    {
                        var point = PointToScreen(Mouse.GetPosition(this)).GetActualFromPointInScreen();
                        ShowQuickLook(cell, point);
                    }
                }
            }
        }

        private void ShowQuickLook(DataGridCell gridCell, Point mousePoint)
        {
            // The cell must be bound to a CustomDataRow, otherwise nothing opens.
            if (gridCell.DataContext is not DataRowView dataRowView)
            {
                return;
            }
            if (dataRowView.Row is not CustomDataRow dataRow)
            {
                return;
            }

            var row = dataRow.Row;
            var column = GetColumnFromGridColumn(gridCell.Column);

            // A cell whose row or column cannot be resolved shows an error instead of opening the
            // editor.
            if (row == null || column == null)
            {
                Alert.ShowInMain(Localizer.Localized("Invalid_cell"), Localizer.Localized("Error"));
                return;
            }

            var assignment = GetQueryTable(column);

            var raw = row.LastRaw(column.Index);
            var bin = row.Binary(column);

            // The cell gets focus before the editor opens so the close callback has a cell to
            // return focus to.
            gridCell.Focus();

            var parent = System.Windows.Window.GetWindow(this);

            // When a shared quick-look window exists it is reused through SetData and no new
            // window is created or dimming applied.
            if (WorkspaceWindow.Quicklook != null)
            {
                WorkspaceWindow.Quicklook.SetData(
                    column,
                    row,
                    assignment.Table,
                    assignment.Type,
                    DatabaseSv,
                    bin,
                    (sender, e) =>
                    {
                        // Task.Delay continues on a pool thread, so the focus calls go through
                        // Dispatcher.Invoke to run on the UI thread, 50 ms after the callback.
                        Task.Delay(50).ContinueWith(_ =>
                                    {
                                        this.Dispatcher.Invoke(() => //runs on UI thread
                                        {
                                            gridCell.Focus(); // reset focus
                                            Keyboard.Focus(gridCell); // reset focus
                                        });
                                    });

                        // Only a true bool sender reloads the grid row and reports the change; any
                        // other sender only restores focus.
                        if (sender is bool isSave)
                        {
                            if (isSave)
                            {
                                ReloadDataRow(dataRow);
                                RowDidChange();
                            }
                        }
                    }
                 );
                return;
            }

            // The parent is dimmed only for a new quick-look window and restored to full opacity
            // in that window's callback.
            parent.Opacity = 0.75;

            var view = new QuickLookWindow(
                column,
                row,
                assignment.Table,
                assignment.Type,
                DatabaseSv,
                bin,
                (sender, e) =>
                {
                    Task.Delay(50).ContinueWith(_ =>
                                    {
                                        this.Dispatcher.Invoke(() => //runs on UI thread
                                        {
                                            gridCell.Focus(); // reset focus
                                            Keyboard.Focus(gridCell); // reset focus
                                        });
                                    });
                    if (sender is bool isSave)
                    {
                        if (isSave)
                        {
                            ReloadDataRow(dataRow);
                            RowDidChange();
                        }
                    }
                    parent.Opacity = 1;
                }
            );

            // Overview cells are read-only in the editor except the comment column.
            if (assignment.Type == RowType.Overview && column.Name != "comment")
            {
                view.EditorController.QueryEditor.DisableEditor();
            }

            // The window's content-tab events are routed to this control's handlers so actions
            // inside quick look reach this grid.
            view.ContentTab.SelectedItemClosed += ContentTabSelectedItemClosed;
            view.ContentTab.ContentRowsChanged += ContentTabSelectedRowsChanged;
            view.ContentTab.ValidateActionControls += ValidateActions;
            view.ContentTab.BuildTitle += ContentTabBuildTitle;
            view.ContentTab.CustomQuerySave += CustomQuerySaveQuery;
            view.ContentTab.OpenRowDetailHandler += OpenRowDetail;
            view.ParentWindow = parent;
            if (gridCell != null)
            {
                view.ShowAt(gridCell);
            }
            else
            {
                view.ShowAt(mousePoint);
            }
        }

        private void RefreshData(object sender, RoutedEventArgs e)
        {
            // Passes the refresh request to RefreshContentHandler; nothing happens without a
            // subscriber.
            RefreshContentHandler?.Invoke(sender, e);
        }

        public void UpdateSelectedStateIfNeeded()
        {
            // SelectedItems is copied first so that selection changes caused by focusing cells
            // don't disturb the loop.
            List<object> items = new List<object>();
            foreach (var item in SelectedItems)
            {
                items.Add(item);
            }

            foreach (var item in items)
            {
                // Rows with no generated container, such as rows not realized by virtualization,
                // are skipped; for the rest the first column's cell is focused, so the last
                // selected row ends up focused.
                var rowContainer = ItemContainerGenerator.ContainerFromItem(item) as DataGridRow;
                if (rowContainer != null)
                {
                    var dataGridCell = FindDataGridCell(this, rowContainer, 0);

                    if (dataGridCell != null)
                    {
                        dataGridCell.Focus();
                    }
                }
            }
        }
    }
}
