/*
 * Turns raw row values into what each grid cell shows, and handles the grid's context-menu and
 * mouse actions. A row's pending constant, raw text and change state become a display value, a
 * color key, a background state and a kind. These go either into a DataRow under per-column keys
 * or into a TableContentRowItem by column index, as change-notifying or initial values.
 * ColumnMaterializationInfo, built from a column and the grid's Type, carries the keys and type
 * flags these steps read. Menu handlers build quick filters, set cell values through the row and
 * undo stack, open foreign keys and quick look, export the page and apply column filters.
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

namespace MelsaVel.Source.Windows.Workspace.Control
{
    public partial class VirtualTableContent : DataGrid, PluginDelegate
    {
        /// <summary>
        /// Builds one info per column in input order, so position i of the result belongs to
        /// columns[i]; the list capacity is preset to the column count.
        /// </summary>
        List<ColumnMaterializationInfo> BuildColumnMaterializationInfos(List<ColumnInterface> columns)
        {
            var columnInfos = new List<ColumnMaterializationInfo>(columns.Count);
            foreach (var column in columns)
            {
                columnInfos.Add(BuildColumnMaterializationInfo(column));
            }
            return columnInfos;
        }

        /// <summary>
        /// Returns one more than the highest Index, the array length needed to hold a cell at every
        /// index. For indices 0, 4 and 2 the result is 5; an empty list gives 0.
        /// </summary>
        static int GetColumnStorageCapacity(List<ColumnMaterializationInfo> columnInfos)
        {
            var maxIndex = 0;
            foreach (var columnInfo in columnInfos)
            {
                // Because maxIndex starts at 0, the >= test lets an Index of 0 raise the result to
                // 1.
                if (columnInfo.Index >= maxIndex)
                {
                    maxIndex = columnInfo.Index + 1;
                }
            }
            return maxIndex;
        }

        /// <summary>
        /// Each call builds a new info bound to the grid's current Type; the overloads that take a
        /// ColumnMaterializationInfo let a caller reuse one built beforehand.
        /// </summary>
        ColumnMaterializationInfo BuildColumnMaterializationInfo(ColumnInterface column)
        {
            return new ColumnMaterializationInfo(column, Type);
        }

        /// <summary>
        /// Convenience overloads that build the column info on every call before delegating.
        /// </summary>
        void SetRowValue(RowInterface row, ColumnInterface column, DataRow dic) => SetRowValue(row, BuildColumnMaterializationInfo(column), dic);
        void SetRowValue(RowInterface row, ColumnInterface column, TableContentRowItem item) => SetRowValue(row, BuildColumnMaterializationInfo(column), item);

        /// <summary>
        /// Fills one column of a DataRow: background, display content and kind go under separate
        /// keys of the same DataRow, and a pending constant outranks the raw value when content is
        /// chosen.
        /// </summary>
        void SetRowValue(RowInterface row, ColumnMaterializationInfo columnInfo, DataRow dic)
        {
            var raw = row.LastRaw(columnInfo.Index); // can be null
            // A constant is a value set through UpdateConstant, such as DEFAULT from SetValue, and
            // it is shown in place of the raw value.
            var cons = row.Constant(columnInfo.Index);

            // Fix for issue where value like: abc\ncde
            var val = ProcessRawValue(raw);

            SetRowBackground(row, columnInfo, dic);
            SetRowContent(columnInfo, dic, cons, val);
            SetRowKind(row, columnInfo, dic);
        }

        /// <summary>
        /// Passes a default RowMaterializationContext, which this overload never reads on the
        /// notifying path.
        /// </summary>
        void SetRowValue(RowInterface row, ColumnMaterializationInfo columnInfo, TableContentRowItem item, bool notifyChanges = true) =>
            SetRowValue(row, columnInfo, item, default, notifyChanges);

        /// <summary>
        /// With notifyChanges false every cell field is written at once through SetInitialCell, and
        /// the background comes from rowContext rather than GetRowBackground. With notifyChanges
        /// true the three setters below each write through SetValue.
        /// </summary>
        void SetRowValue(RowInterface row, ColumnMaterializationInfo columnInfo, TableContentRowItem item, RowMaterializationContext rowContext, bool notifyChanges)
        {
            var raw = row.LastRaw(columnInfo.Index); // can be null
            var cons = row.Constant(columnInfo.Index);

            // Fix for issue where value like: abc\ncde
            var val = ProcessRawValue(raw);

            if (!notifyChanges)
            {
                var content = GetRowContent(columnInfo, cons, val);
                // The cell is written with value, color, background and kind in one call instead
                // of four separate initial writes.
                item.SetInitialCell(columnInfo.Index, content.Value, content.Color, rowContext.Background(row, columnInfo.Index), GetRowKind(row, columnInfo));
                return;
            }

            SetRowBackground(row, columnInfo, item, notifyChanges);
            SetRowContent(columnInfo, item, cons, val, notifyChanges);
            SetRowKind(row, columnInfo, item, notifyChanges);
        }

        /// <summary>
        /// Shortens raw text for grid display: it cuts at the first newline, caps the length at 500
        /// characters and appends "...". For example "abc\ncde" gives "abc...", "\nabc" gives
        /// "...", and a 600-character line gives its first 500 characters plus "...". Null stays
        /// null so that the content step shows NULL.
        /// </summary>
        string ProcessRawValue(string raw)
        {
            if (raw is null) return null;

            var indexOfSlash = raw.IndexOf('\n');

            if (indexOfSlash == 0)
            {
                return "...";
            }
            else if (indexOfSlash > 0)
            {
                // A newline at position 800 still yields only the first 500 characters, because of
                // the Math.Min cap.
                return raw.Substring(0, Math.Min(indexOfSlash, 500)) + "...";
            }
            else if (raw.Length > 500)
            {
                return raw.Substring(0, 500) + "...";
            }

            return raw;
        }

        /// <summary>
        /// Background priority is pending insert, then pending delete, then a change in this
        /// particular column; otherwise the key is cleared to null.
        /// </summary>
        void SetRowBackground(RowInterface row, ColumnMaterializationInfo columnInfo, DataRow dic)
        {
            if (row.WillInsert)
            {
                dic[columnInfo.BackgroundKey] = "New";
            }
            else if (row.WillDelete)
            {
                dic[columnInfo.BackgroundKey] = "Deleted";
            }
            else if (row.IsModified(columnInfo.Index))
            {
                dic[columnInfo.BackgroundKey] = "Modified";
            }
            else
            {
                dic[columnInfo.BackgroundKey] = null;
            }
        }

        /// <summary>
        /// With notifyChanges the background is written through SetValue, otherwise through
        /// SetInitialValue.
        /// </summary>
        static void SetRowBackground(RowInterface row, ColumnMaterializationInfo columnInfo, TableContentRowItem item, bool notifyChanges)
        {
            var background = GetRowBackground(row, columnInfo);
            if (notifyChanges)
            {
                item.SetValue(columnInfo.Index, TableContentCellMeta.Background, background);
            }
            else
            {
                item.SetInitialValue(columnInfo.Index, TableContentCellMeta.Background, background);
            }
        }

        /// <summary>
        /// Uses the same priority as the DataRow variant but returns the state instead of writing
        /// it, so the item path can choose between notifying and initial writes.
        /// </summary>
        static string GetRowBackground(RowInterface row, ColumnMaterializationInfo columnInfo)
        {
            if (row.WillInsert)
            {
                return "New";
            }
            if (row.WillDelete)
            {
                return "Deleted";
            }
            if (row.IsModified(columnInfo.Index))
            {
                return "Modified";
            }
            return null;
        }

        /// <summary>
        /// Content precedence is: a constant, then null shown as "NULL", then an empty string shown
        /// as "EMPTY" outside Overview grids, then the formatted value. All placeholders use the
        /// SecondaryTextBrush color key.
        /// </summary>
        void SetRowContent(ColumnMaterializationInfo columnInfo, DataRow dic, string cons, string val)
        {
            if (cons is not null)
            {
                dic[columnInfo.Key] = cons;
                dic[columnInfo.ColorKey] = "SecondaryTextBrush";
            }
            else if (val is null)
            {
                dic[columnInfo.Key] = "NULL";
                dic[columnInfo.ColorKey] = "SecondaryTextBrush";
            }
            else if (val is "" && Type != RowType.Overview)
            {
                dic[columnInfo.Key] = "EMPTY";
                dic[columnInfo.ColorKey] = "SecondaryTextBrush";
            }
            else
            {
                dic[columnInfo.Key] = DetermineValue(columnInfo, val);
                dic[columnInfo.ColorKey] = DetermineColor(columnInfo, val);
            }
        }

        /// <summary>
        /// Computes content once through GetRowContent and writes value and color either as
        /// notifying or as initial values.
        /// </summary>
        void SetRowContent(ColumnMaterializationInfo columnInfo, TableContentRowItem item, string cons, string val, bool notifyChanges)
        {
            var content = GetRowContent(columnInfo, cons, val);

            if (notifyChanges)
            {
                item.SetValue(columnInfo.Index, TableContentCellMeta.Value, content.Value);
                item.SetValue(columnInfo.Index, TableContentCellMeta.Color, content.Color);
            }
            else
            {
                item.SetInitialValue(columnInfo.Index, TableContentCellMeta.Value, content.Value);
                item.SetInitialValue(columnInfo.Index, TableContentCellMeta.Color, content.Color);
            }
        }

        (string Value, string Color) GetRowContent(ColumnMaterializationInfo columnInfo, string cons, string val)
        {
            // Mirrors the DataRow SetRowContent precedence but returns a (Value, Color) pair, so
            // both the item setters and SetInitialCell can use it.
            if (cons is not null)
            {
                return (cons, "SecondaryTextBrush");
            }
            if (val is null)
            {
                return ("NULL", "SecondaryTextBrush");
            }
            if (val is "" && Type != RowType.Overview)
            {
                return ("EMPTY", "SecondaryTextBrush");
            }

            return (DetermineValue(columnInfo, val), DetermineColor(columnInfo, val));
        }

        /// <summary>
        /// Bool columns show TRUE or FALSE through IsTrueValue, and bytea columns show the
        /// placeholder "BINARY" instead of their data. Since the bool test comes first, a column
        /// with both flags shows TRUE or FALSE.
        /// </summary>
        string DetermineValue(ColumnMaterializationInfo columnInfo, string val)
        {
            if (columnInfo.IsBool)
            {
                return IsTrueValue(val) ? "TRUE" : "FALSE";
            }
            if (columnInfo.IsBytea)
            {
                return "BINARY";
            }
            return val;
        }

        /// <summary>
        /// The first matching flag wins, in the order bool, numeric or money, bytea, moment,
        /// string. Only a column with none of these flags and an empty value gets
        /// SecondaryTextBrush.
        /// </summary>
        string DetermineColor(ColumnMaterializationInfo columnInfo, string val)
        {
            if (columnInfo.IsBool) return "GridRowBool";
            if (columnInfo.IsNumeric || columnInfo.IsMoney) return "GridRowNumber";
            if (columnInfo.IsBytea) return "GridRowOther";
            if (columnInfo.IsMoment) return "GridRowDateTime";
            if (columnInfo.IsString) return "GridRowString";
            if (val is "") return "SecondaryTextBrush";
            return "GridRowOther";
        }

        /// <summary>
        /// Decides truth from the first non-whitespace character alone: t, y or 1 in any case mean
        /// true. " True", "yes" and "10" give true; "false", "0" and "" give false.
        /// </summary>
        static bool IsTrueValue(string val)
        {
            if (string.IsNullOrWhiteSpace(val)) return false;

            for (var i = 0; i < val.Length; i++)
            {
                // The guard above ensures at least one non-whitespace character, so the switch
                // always decides the result.
                if (char.IsWhiteSpace(val[i])) continue;

                switch (char.ToLowerInvariant(val[i]))
                {
                    // Truthy single-character SQL/app values.
                    case 't':
                    case 'y':
                    case '1':
                        return true;
                    default:
                        return false;
                }
            }

            return false;
        }


        /// <summary>
        /// Stores the lowercased "kind" raw value only for the overview-name column, and "" for
        /// other columns or when kind is missing.
        /// </summary>
        void SetRowKind(RowInterface row, ColumnMaterializationInfo columnInfo, DataRow dic)
        {
            dic[columnInfo.KindKey] = columnInfo.IsOverviewName ? row.Raw("kind")?.ToLower() ?? "" : "";
        }

        /// <summary>
        /// The item variant gets its kind from GetRowKind, which yields null where the DataRow
        /// variant stores "".
        /// </summary>
        static void SetRowKind(RowInterface row, ColumnMaterializationInfo columnInfo, TableContentRowItem item, bool notifyChanges)
        {
            var kind = GetRowKind(row, columnInfo);
            if (notifyChanges)
            {
                item.SetValue(columnInfo.Index, TableContentCellMeta.Kind, kind);
            }
            else
            {
                item.SetInitialValue(columnInfo.Index, TableContentCellMeta.Kind, kind);
            }
        }

        static string GetRowKind(RowInterface row, ColumnMaterializationInfo columnInfo)
        {
            return columnInfo.IsOverviewName ? row.Raw("kind")?.ToLower() : null;
        }

        /// <summary>
        /// Builds the quick-filter menu: each "sep" entry becomes a Separator, and every other
        /// operator becomes a MenuItem whose CommandParameter dictionary QuickMenuItemClicked reads
        /// back. A null cell value leaves only IS NULL and IS NOT NULL, with the value replaced by
        /// "".
        /// </summary>
        List<System.Windows.Controls.Control> GetQuickFilterMenuItems(string value, string column)
        {
            var items = new List<System.Windows.Controls.Control>();

            var opertators = new List<string> { "=", "<>", "<", ">", "<=", ">=", "sep", "Contains", "Not contains", "sep", "Has prefix", "Has suffix", "sep", "IS NULL", "IS NOT NULL" };
            var v = value;
            if (v is null)
            {
                opertators = new List<string> { "IS NULL", "IS NOT NULL" };
                v = "";
            }

            foreach (string o in opertators)
            {
                if (o.Equals("sep"))
                {
                    items.Add(new Separator());
                    continue;
                }

                // The dictionary keys column, value and operator must match the keys
                // QuickMenuItemClicked reads.
                var item = new MenuItem { Header = GetQuickFilterHeader(column, v, o), CommandParameter = new Dictionary<string, string> { ["column"] = column, ["value"] = v, ["operator"] = o } };
                item.Click += QuickMenuItemClicked;
                items.Add(item);
            }

            return items;
        }

        /// <summary>
        /// Underscores in the column name are doubled because a single underscore in a WPF menu
        /// header marks an access key. For example, column "user_id", operator "=" and value "5"
        /// give "user__id = '5'", which is displayed as user_id = '5'.
        /// </summary>
        string GetQuickFilterHeader(string column, string value, string o)
        {
            switch (o)
            {
                case "IS NULL":
                    return $"{column.Replace("_", "__")} {o}";
                case "IS NOT NULL":
                    return $"{column.Replace("_", "__")} {o}";
                default:
                    return $"{column.Replace("_", "__")} {o} '{value}'";
            }
        }

        /// <summary>
        /// Raises QuickFilter only when column and operator are non-null; the value may be "", as
        /// it is for the null-cell menu.
        /// </summary>
        void QuickMenuItemClicked(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item && item.CommandParameter is Dictionary<string, string> command)
            {
                var column = command["column"];
                var value = command["value"];
                var op = command["operator"];

                if (column is not null && op is not null)
                {
                    QuickFilter?.Invoke(column, value, op);
                }
            }
        }

        /// <summary>
        /// Opens a modal export dialog with the current ResRows and the columns in on-screen order,
        /// owned by this grid's window. When a column filter is active, its names are pre-filled as
        /// tokens.
        /// </summary>
        void ExportCurrentPage(object sender, RoutedEventArgs e)
        {
            var exportResultWindow = new ExportResultWindow(DatabaseSv, Table, ResRows, GetOrderedColumns())
            {
                Owner = Window.GetWindow(this),
            };
            exportResultWindow.ProgressBar.Owner = Window.GetWindow(this);
            if (FilteredColumnNames is not null && FilteredColumnNames.Count > 0)
            {
                exportResultWindow.ColumnTextBox.AddTokens(FilteredColumnNames);
            }

            exportResultWindow.ShowDialog();
        }

        /// <summary>
        /// Ignores senders that are not a List&lt;string&gt;. The filter is always stored, but the
        /// grid is rebuilt only when result columns exist; grid and Source columns are both cleared
        /// before LoadColumns so no column is added twice, then the data is reloaded.
        /// </summary>
        public void ColumnFilterHandler(object sender)
        {
            if (sender is List<string> filters)
            {
                FilteredColumnNames = filters;
                if (ResColumns.Count > 0)
                {
                    HideResetColumnLayoutButton();
                    Columns.Clear();
                    Source.Columns.Clear();
                    LoadColumns(FilteredColumns);
                    ReloadData();
                }
            }
        }

        /// <summary>
        /// Adapts the single-argument handler to the standard event-handler signature.
        /// </summary>
        public void ColumnFilterHandler(object sender, EventArgs e)
        {
            ColumnFilterHandler(sender);
        }

        /// <summary>
        /// Resolves the editable table first and alerts when it is null. The target cell is then
        /// resolved, the column looked up, and the menu Tag preferred over the header text as the
        /// chosen value.
        /// </summary>
        void SetValue(object sender, RoutedEventArgs e)
        {
            var speedPlanQueryTable = GetQueryTable();

            var table = speedPlanQueryTable.Table;
            var type = speedPlanQueryTable.Type;

            if (table is null)
            {
                Alert.ShowInMain(Localizer.Localized("Cant_edit_this_row"), Localizer.Localized("Error"));
                return;
            }

            if (e.OriginalSource is MenuItem item && ResolveSetValueGridCell(item) is DataGridCell gridCell && gridCell.DataContext is TableContentRowItem rowItem)
            {
                var row = rowItem.Row;
                ColumnInterface column = GetColumnFromGridColumn(gridCell.Column);
                var tag = item.Tag as string;
                var name = tag ?? item.Header?.ToString() ?? "";
                if (column is null)
                {
                    Alert.ShowInMain(Localizer.Localized("Cant_edit_this_row"), Localizer.Localized("Error"));
                    return;
                }

                // The undo entry is recorded before the row is changed below.
                DatabaseSv.AddUndoStack(table, type, row, column, ActionType.Modified);
                // Tags are checked first, so the SQL NULL and DEFAULT entries work whatever their
                // header says. Header matches follow: "EMPTY" becomes an empty string,
                // CURRENT_TIMESTAMP or NOW() on column_default in Object grids is stored as a
                // plain value, and a name in the column's defined list is stored as a value.
                // "NULL" and "DEFAULT" in any case become null or the DEFAULT constant, and
                // anything else is stored as a constant.
                if (tag == QuickSetSqlNullMenuTag)
                {
                    row.Update(null, column.Index);
                }
                else if (tag == QuickSetSqlDefaultMenuTag)
                {
                    row.UpdateConstant("DEFAULT", column.Index);
                }
                else if (name == "EMPTY")
                {
                    row.Update("", column.Index);
                }
                else if (type == RowType.Object && column.Name == "column_default" && (name.ToUpper() == "CURRENT_TIMESTAMP" || name.ToUpper() == "NOW()"))
                {
                    row.Update(name, column.Index);
                }
                else if (column.DefinedType?.Define is not null && column.DefinedType.Define.Count > 0 && column.DefinedType.Define.Contains(name))
                {
                    row.Update(name, column.Index);
                }
                else if (name.Equals("NULL", StringComparison.OrdinalIgnoreCase))
                {
                    row.Update(null, column.Index);
                }
                else if (name.Equals("DEFAULT", StringComparison.OrdinalIgnoreCase))
                {
                    row.UpdateConstant("DEFAULT", column.Index);
                }
                else
                {
                    row.UpdateConstant(name, column.Index);
                }

                // After the update the row is queued on the table, its grid item is reloaded, and
                // listeners are notified.
                table.AddUpdateRow(type, row);
                ReloadDataRow(rowItem);

                RowDataChanged?.Invoke(this, null);
                RowDidChange();
            }
        }

        /// <summary>
        /// Tries the cell carried in the CommandParameter, then CurrentGridCell, then the valid
        /// CurrentCell. A null result makes SetValue do nothing.
        /// </summary>
        DataGridCell ResolveSetValueGridCell(MenuItem item)
        {
            if (item.CommandParameter is DataGridCell targetGridCell)
            {
                return targetGridCell;
            }
            if (CurrentGridCell(this) is DataGridCell fallbackGridCell)
            {
                return fallbackGridCell;
            }
            return CurrentCell.IsValid ? FindDataGridCellFromCellInfo(CurrentCell) : null;
        }

        /// <summary>
        /// Expects a tuple of foreign key and cell, and gets the row from the cell's DataContext;
        /// the event is raised only when all three match.
        /// </summary>
        void OpenForeignKey(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item && item.CommandParameter is Tuple<SQLForeignKey, DataGridCell> param && GetRowFromItem(param.Item2.DataContext) is RowInterface row)
            {
                OpenForeignKeyEvent?.Invoke(param.Item1, row);
            }
        }

        /// <summary>
        /// The CommandParameter may be an SQLForeignKey or a string, and either is passed to
        /// ShowForeignKeyEvent together with Table.
        /// </summary>
        void ShowForeignKeyDetail(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item && Table is not null)
            {
                if (item.CommandParameter is SQLForeignKey key)
                {
                    ShowForeignKeyEvent?.Invoke(key, Table);
                }
                if (item.CommandParameter is string text)
                {
                    ShowForeignKeyEvent?.Invoke(text, Table);
                }
            }
        }

        /// <summary>
        /// Maps a hit-test element to its cell: the element itself, then a visual ancestor search,
        /// then the template-parent chains of a TextBlock inside a Grid or of a Button. Returns
        /// null when none of these match.
        /// </summary>
        DataGridCell GetDataGridCell(DependencyObject o)
        {
            if (o is DataGridCell targetCell)
            {
                return targetCell;
            }
            if (ViewUtils.VisualUpwardSearch<DataGridCell>(o) is DataGridCell parentCell)
            {
                return parentCell;
            }
            if (o is TextBlock textBlock && textBlock.Parent is Grid g && g.TemplatedParent is ContentPresenter cp && cp.Parent is DataGridCell cell)
            {
                return cell;
            }
            if (o is Button btn && btn.TemplatedParent is ContentPresenter cp2 && cp2.Parent is DataGridCell cell2)
            {
                return cell2;
            }
            return null;
        }

        /// <summary>
        /// The Point in the tuple is not used; a cell is always passed, so placement follows the
        /// cell rather than the point.
        /// </summary>
        void ViewQuickLook(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is MenuItem item && item.CommandParameter is Tuple<Point, DataGridCell> value && value.Item2 is not null)
            {
                ShowQuickLook(value.Item2, new Point(double.MaxValue, double.MaxValue));
            }
        }

        /// <summary>
        /// Reacts only to the middle mouse button, converting the pointer position to screen
        /// coordinates through ScreenUtils.
        /// </summary>
        void ShowQuickLook(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Middle && e.OriginalSource is DependencyObject origin && GetDataGridCell(origin) is DataGridCell gridCell)
            {
                var p = ScreenUtils.GetActualFromPointInScreen(PointToScreen(Mouse.GetPosition(this)));
                ShowQuickLook(gridCell, p);
            }
        }

        /// <summary>
        /// Opens the value editor for one cell. A shared WorkspaceWindow.Quicklook is reused
        /// through SetData when present; otherwise a new QuickLookWindow is created. Both callbacks
        /// reload the row and call RowDidChange only when the sender is the bool true.
        /// </summary>
        void ShowQuickLook(DataGridCell gridCell, Point mousePoint)
        {
            if (gridCell.DataContext is not TableContentRowItem rowItem)
            {
                return;
            }
            var row = rowItem.Row;
            var column = GetColumnFromGridColumn(gridCell.Column);
            if (column is null)
            {
                Alert.ShowInMain(Localizer.Localized("Invalid_cell"), Localizer.Localized("Error"));
                return;
            }
            var table = GetQueryTable(column);
            var val = row.LastRaw(column.Index);
            var bin = row.Binary(column);

            gridCell.Focus();
            var parent = Window.GetWindow(this);
            if (WorkspaceWindow.Quicklook is not null)
            {
                WorkspaceWindow.Quicklook.SetData(column, row, table.Table, table.Type, DatabaseSv, bin, (sender, e) =>
                {
                    if (sender is bool refresh)
                    {
                        if (refresh)
                        {
                            ReloadDataRow(rowItem); RowDidChange();
                        }
                    }
                });
            }
            else
            {
                // The parent window stays dimmed while the popup is open, and the close callback
                // sets its opacity back to 1.
                parent.Opacity = AppendDrainThumbDragBudgetMs;
                var b = new QuickLookWindow(column, row, table.Table, table.Type, DatabaseSv, bin, (sender, e) =>
                {
                    // delay for window fully closed
                    Task.Delay(InitialColumnWidthSampleRowLimit).ContinueWith((_) => BeginInvokeIfDispatcherAvailable(() =>
                    {
                        // Runs through BeginInvokeIfDispatcherAvailable because a ContinueWith
                        // continuation is not bound to the UI thread; both logical and keyboard
                        // focus return to the cell.
                        gridCell.Focus();
                        Keyboard.Focus(gridCell);
                    }));

                    if (sender is bool refresh)
                    {
                        if (refresh)
                        {
                            ReloadDataRow(rowItem); RowDidChange();
                        }
                    }
                    parent.Opacity = 1;
                });

                // In Overview grids the editor is read-only for every column except comment.
                if (table.Type == RowType.Overview && column.Name != "comment")
                {
                    b.EditorController.QueryEditor.DisableEditor();
                }

                // The popup's content tab reuses this grid's handlers for closing, row changes,
                // action validation, titles, query saving and row details.
                b.ContentTab.SelectedItemClosed += ContentTabSelectedItemClosed;
                b.ContentTab.ContentRowsChanged += ContentTabSelectedRowsChanged;
                b.ContentTab.ValidateActionControls += ValidateActions;
                b.ContentTab.BuildTitle += ContentTabBuildTitle;
                b.ContentTab.CustomQuerySave += CustomQuerySaveQuery;
                b.ContentTab.OpenRowDetailHandler += OpenRowDetail;

                b.ParentWindow = parent;

                if (gridCell != null)
                {
                    b.ShowAt(gridCell, horizontalOffset: 0, position: VerticalPopupPosition.Bottom);
                }
                else
                {
                    b.ShowAt(mousePoint, 0, position: VerticalPopupPosition.Bottom);
                }
            }
        }

        /// <summary>
        /// Forwards to RefreshContentHandler with the original sender and arguments.
        /// </summary>
        void RefreshData(object sender, RoutedEventArgs e) => RefreshContentHandler?.Invoke(sender, e);

        /// <summary>
        /// Copies SelectedItems into a list so the loop does not enumerate the live collection
        /// while cells take focus. Rows without a realized container are skipped, and focus ends on
        /// column 0 of the last selected row that has one.
        /// </summary>
        public void UpdateSelectedStateIfNeeded()
        {
            var items = new List<object>();

            foreach (var i in this.SelectedItems) items.Add(i);


            foreach (var index in items)
            {
                if (ItemContainerGenerator.ContainerFromItem(index) is DataGridRow c && FindDataGridCell(this, c, 0) is DataGridCell cell)
                {
                    cell.Focus();
                }
            }
        }

        /// <summary>
        /// Applies the row template if no cells presenter exists yet, and scrolls the column into
        /// view when its cell container has not been generated. Returns null for an out-of-range
        /// column or a cell that is still missing.
        /// </summary>
        DataGridCell FindDataGridCell(DataGrid dataGrid, DataGridRow rowContainer, int column)
        {
            if (rowContainer is not null)
            {
                var presenter = ViewUtils.VisualDownwardSearch<DataGridCellsPresenter>(rowContainer);

                if (presenter is null)
                {
                    rowContainer.ApplyTemplate();
                    presenter = ViewUtils.VisualDownwardSearch<DataGridCellsPresenter>(rowContainer);
                }
                if (presenter is not null && column >= 0 && column < presenter.Items.Count)
                {
                    if (presenter.ItemContainerGenerator.ContainerFromIndex(column) is DataGridCell c)
                    {
                        return c;
                    }

                    // bring the column into view
                    dataGrid.ScrollIntoView(rowContainer, dataGrid.Columns[column]);
                    return presenter.ItemContainerGenerator.ContainerFromIndex(column) as DataGridCell;
                }
            }

            return null;
        }


        /// <summary>
        /// Get ordered ResColumn by DisplayIndex of Columns (current columns)
        /// </summary>
        /// <returns></returns>
        public List<ColumnInterface> GetOrderedColumns()
        {
            var resCol = ResColumns.ToList();
            if (Columns is not null && Columns.Count > 0)
            {
                // Only TBTextColumn entries take part; other grid column types are ignored.
                var sortedColumns = Columns.OfType<TBTextColumn>().ToList();

                // Columns without a grid column compare as greater and so move to the end.
                // The order among those columns is not defined.
                resCol.Sort((l, r) =>
                {
                    var o1 = sortedColumns.Find((o) => o.Column == l);
                    var o2 = sortedColumns.Find((o) => o.Column == r);
                    if (o1 is not null && o2 is not null)
                    {
                        // For example, display indices 2 and 0 compare as greater, so the
                        // right-hand column is placed first.
                        return o1.DisplayIndex.CompareTo(o2.DisplayIndex);
                    }
                    if (o1 is null && o2 is null)
                    {
                        return 0;
                    }
                    return o1 is null ? 1 : -1;
                });
            }

            return resCol;
        }

    }
}
