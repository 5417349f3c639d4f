/*
 * Edits, commits, discards and loads the rows of this grid, which shows result rows (ResRows)
 * through a DataTable (Source) whose CustomDataRow items each wrap one RowInterface. Editing runs
 * as a sequence: CellBeginEdit decides whether a cell may open an editor, CellDidBeginditing fills
 * the editor TextBox from the row, and CellDidEndEditing writes the text back into the row,
 * records an undo entry and queues the row on its table. Loading clears everything, fills ResRows,
 * rebuilds columns and data, and can then be extended by AppendData batches and by
 * FinishLoadingData, which appends the table's pending inserts. IsEditing and IsModified are
 * shared between the editing handlers, and every refresh path funnels through SetRowValue for each
 * FilteredColumns entry.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;
using Newtonsoft.Json;
using MelsaVel.Source.Helper;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Popup;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using DataGridRow = System.Windows.Controls.DataGridRow;
using TextBox = System.Windows.Controls.TextBox;
using static SQLParserCS.SQLParserCSMethods;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    public partial class TableContent : System.Windows.Controls.DataGrid, PluginDelegate
    {
        /// <summary>
        /// Maps a grid index to a row: indexes below FilteredRows.Count return the filtered row,
        /// and higher ones index into the query table's pending-insert list for its row type. For
        /// example, with 5 filtered rows in Data mode, index 6 returns WillInsertRows[1]. Negative
        /// indexes, indexes past the pending list, a missing table or any other row type give null.
        /// </summary>
        private RowInterface GetRowInterfaceAt(int index, ColumnInterface column = null)
        {
            if (index < 0)
            {
                return null;
            }

            var rowsCount = FilteredRows.Count;

            if (index < rowsCount)
            {
                return FilteredRows[index];
            }

            // The optional column is passed on so the query table can be resolved from that
            // column.
            var queryTable = GetQueryTable(column);

            if (queryTable.Table != null)
            {
                switch (queryTable.Type)
                {
                    case RowType.Data:
                    // Data and View results share the same pending row list.
                    case RowType.View:
                        if (index - rowsCount < queryTable.Table.WillInsertRows.Count)
                        {
                            return queryTable.Table.WillInsertRows[index - rowsCount];
                        }
                        else
                        {
                            return null;
                        }

                    case RowType.Structure:
                        if (index - rowsCount < queryTable.Table.WillInsertColumns.Count)
                        {
                            return queryTable.Table.WillInsertColumns[index - rowsCount];
                        }
                        else
                        {
                            return null;
                        }

                    case RowType.Index:
                        if (index - rowsCount < queryTable.Table.WillInsertIndices.Count)
                        {
                            return queryTable.Table.WillInsertIndices[index - rowsCount];
                        }
                        else
                        {
                            return null;
                        }

                    case RowType.Trigger:
                        if (index - rowsCount < queryTable.Table.WillInsertTriggers.Count)
                        {
                            return queryTable.Table.WillInsertTriggers[index - rowsCount];
                        }
                        else
                        {
                            return null;
                        }
                }
            }

            return null;
        }
        
        /// <summary>
        /// Yields null for any grid column that is not a TBTextColumn, which makes the editing
        /// handlers return early.
        /// </summary>
        private ColumnInterface GetColumnFromGridColumn(DataGridColumn column)
        {
            return (column as TBTextColumn)?.Column;
        }
        
        /// <summary>
        /// Vetoes or redirects an edit before an editor opens. In Overview mode only the comment
        /// column stays editable. The foreign_key column never opens a text editor and shows its
        /// menu instead. A trigger's created column is read-only. Alt plus click in Data or View
        /// shows the quick-set menu in place of the editor.
        /// </summary>
        private void CellBeginEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            if (Type == RowType.Overview)
            {
                // Columns that are not TBTextColumn do not match this pattern, so they are not
                // cancelled here.
                if (e.Column is TBTextColumn {Column: {Name: not "comment"}})
                {
                    e.Cancel = true;
                    return;
                }
            }
            
            // Cancelled even when there is no row, so this column never enters text editing.
            if (e.Column is TBTextColumn {Column: {Name: "foreign_key"}})
            {
                if (e.Row is {} sender2)
                {
                    OpenForeignKeyContextMenu(sender2);
                }
                e.Cancel = true;
                return;
            }
                
            if (Type == RowType.Trigger)
            {
                if (e.Column is TBTextColumn {Column: {Name: "created"}})
                {
                    e.Cancel = true;
                    return;
                }
            }

            // This is an exact comparison, so Alt combined with Ctrl or Shift opens the normal
            // editor.
            if (Keyboard.Modifiers == ModifierKeys.Alt) // Easy set forgot select menu
            {
                if (Type == RowType.Data || 
                    Type == RowType.View)
                {
                    // The menu is only used when the edit started from an input event on a cell's
                    // TextBlock; edits started any other way fall through to the normal editor.
                    if (e.EditingEventArgs is {} event_ &&
                        event_.OriginalSource is TextBlock clickedCell)
                    {
                        if (GetDataGridCell(clickedCell) is {} cell)
                        {
                            ShowQuickSetContextMenuAt(cell);
                            e.Cancel = true;
                        }
                    }
                }
            }
        }
        

        /// <summary>
        /// Prepares the editor for a cell that is known to wrap a RowInterface with a resolvable
        /// column. It marks the grid as editing and clears IsModified, which CellDidEndEditing
        /// later consults for empty input.
        /// </summary>
        private void CellDidBeginditing(object sender, DataGridPreparingCellForEditEventArgs e)
        {
            if (!(e.Row.DataContext is DataRowView drv))
            {
                return;
            }

            if (!(drv.Row is CustomDataRow dr))
            {
                return;
            }

            RowInterface row = dr.Row;
            ColumnInterface column = GetColumnFromGridColumn(e.Column);

            if (row == null || column == null)
            {
                return;
            }

            IsEditing = true;
            IsModified = false;

            // The editor starts from LastRaw for this column index, not from the displayed cell
            // text.
            string currentValue = row.LastRaw(column.Index);

            if (GetTextBox(e.EditingElement) is TextBox valText)
            {
                // Null and empty values both open as an empty editor.
                if (string.IsNullOrEmpty(currentValue))
                {
                    valText.Text = "";
                }
                else
                {
                    valText.Text = currentValue;
                }

                valText.Focus();
                valText.SelectAll();
                // AcceptsReturn lets Enter insert line breaks, so values can span lines.
                valText.AcceptsReturn = true;

                // Removing before adding keeps the handler attached once even if the same TextBox
                // is prepared again.
                valText.PreviewKeyDown -= ValueTextKeyDown;
                valText.PreviewKeyDown += ValueTextKeyDown;
            }
        }

        /// <summary>
        /// Runs on PreviewKeyDown, before the TextBox handles the key: on Tab it turns AcceptsTab
        /// off so the key moves focus instead of inserting a tab, and any other key turns it back
        /// on.
        /// </summary>
        private void ValueTextKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (sender is TextBox txt)
            {
                if (e.Key == Key.Tab)
                {
                    txt.AcceptsTab = false;
                    return;
                }

                txt.AcceptsTab = true;
            }
        }
        
        /// <summary>
        /// Checks only the first visual child of the editing element; an editor nested deeper or of
        /// another type gives null, and callers then skip their TextBox work.
        /// </summary>
        private TextBox? GetTextBox(DependencyObject o)
        {
            if (VisualTreeHelper.GetChildrenCount(o) > 0)
            {
                if (VisualTreeHelper.GetChild(o, 0) is TextBox text)
                {
                    return text;
                }
            }

            return null;
        }
        
        /// <summary>
        /// Reverts the grid to its unedited state: rows pending insertion are dropped from Source,
        /// and modified or delete-marked rows are reverted through their own DiscardChanges and
        /// redrawn cell by cell.
        /// </summary>
        public void DiscardChanges()
        {
            var dataColumns = FilteredColumns;
            var mustGarbageCollect = new List<DataRow>();
            
            foreach (var dr0 in Source.Rows)
            {
                var dr = dr0 as CustomDataRow;
                
                if (dr?.Row is {} row)
                {
                    // This check comes first, so a pending insert is dropped even if it was also
                    // edited.
                    if (row.WillInsert)
                    {
                        // Removal is deferred to the second loop because removing from Source.Rows
                        // while enumerating it would break the enumeration.
                        mustGarbageCollect.Add(dr);
                        continue;
                    }

                    if (row.IsModified() || row.WillDelete)
                    {
                        row.DiscardChanges();

                        foreach (var column in dataColumns)
                        {
                            SetRowValue(row, column, dr);
                        }
                    }
                }
            }

            foreach (var row in mustGarbageCollect)
            {
                Source.Rows.Remove(row);
            }
        }

        /// <summary>
        /// Makes pending changes permanent in the grid: rows marked WillDelete are removed from
        /// ResRows, the table's pending inserts become ordinary result rows, every row applies its
        /// changes, and the grid is rebuilt with the previous selection restored when it still
        /// fits.
        /// </summary>
        public void ApplyChanges()
        {
            var index = SelectedIndex;

            // The filtered rows are copied into a new list before Clear, because the Where is lazy
            // over ResRows and clearing first would leave nothing to copy.
            List<RowInterface> dontInsertRows = new(ResRows.Where(e => !e.WillDelete));
            ResRows.Clear();
            ResRows.AddRange(dontInsertRows);

            if (Table != null)
            {
                // Pending inserts are moved into ResRows and then cleared, so they are not added
                // twice on the next apply.
                ResRows.AddRange(Table.WillInsertRows);
                Table.WillInsertRows.Clear();
            }
            else
            {
                // Without a Table the query table's pending inserts are cleared without being
                // added to ResRows.
                var queryTable = GetQueryTable();
                queryTable.Table?.WillInsertRows.Clear();
            }
            
            foreach (var row in ResRows)
            {
                row.ApplyChanges();
            }

            ReloadData();
            
            // The selection is restored only if the old index still exists; for example, index 4
            // is not restored when deletions leave 3 rows, and -1 (no selection) is never
            // restored.
            if (index > -1 && index < ResRows.Count)
            {
                SelectedIndex = index;
            }
        }
        
        /// <summary>
        /// Commits the editor text into the row. It returns early for unchanged text, for empty
        /// text while IsModified is false, for cancelled edits and for rejected cases, most of
        /// which redraw the row and show an alert. Accepted edits push an undo entry, update the
        /// row and register it with its table through AddUpdateRow.
        /// </summary>
        private void CellDidEndEditing(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Cleared before any early return, so the grid never stays in editing state.
            IsEditing = false;

            if (!(e.Row.DataContext is DataRowView drv))
            {
                return;
            }

            if (!(drv.Row is CustomDataRow dr))
            {
                return;
            }

            RowInterface row = dr.Row;
            ColumnInterface column = GetColumnFromGridColumn(e.Column);

            if (row == null || column == null)
            {
                return;
            }

            if (GetTextBox(e.EditingElement) is TextBox valText)
            {
                var value = valText.Text;

                // Text equal to the stored raw value returns without a redraw or change events.
                if (value == row.LastRaw(column.Index))
                {
                    return;
                }
                
                // Empty text is treated as no change unless IsModified is true.
                if (string.IsNullOrEmpty(value) && !IsModified)
                {
                    return;
                }
                
                // In Overview mode only comment edits are stored: the matching table in
                // DatabaseSv.Tables, found by the row's name value, receives the comment, and no
                // undo entry or AddUpdateRow is recorded.
                if (Type == RowType.Overview)
                {
                    if (e.EditAction == DataGridEditAction.Cancel)
                    {
                        return;
                    }

                    if (column.Name == "comment")
                    {
                        var predicate = new Predicate<SQLItem>(o => o.Name == row.Raw("name"));
                        var table = DatabaseSv.Tables.Find(predicate);
                        
                        if (table != null)
                        {
                            table.UpdateComment(value);
                        }

                        row.Update(value, column.Index);

                        ReloadDataRow(dr);
                        RowDataChanged?.Invoke(sender, e);
                        RowDidChange();
                    }

                    return;
                }

                // Moving a column requires the driver to allow it; a null database also counts as
                // not allowed, because the check is "!= true".
                if (column.Name == "ordinal_position")
                {
                    if (DatabaseSv.database?.AllowAlterColumnPosition != true)
                    {
                        // Redrawing from the unchanged row replaces the typed text with the stored
                        // value.
                        ReloadDataRow(dr);
                        Alert.ShowInMain(Localizer.Localized("This_driver_not_support_changing_column_position"), Localizer.Localized("Warning"));
                        return;
                    }
                }

                var queryTable = GetQueryTable(column);

                if (queryTable.Table == null)
                {
                    Alert.ShowInMain(Localizer.Localized("Cant_detect_table"), Localizer.Localized("Error"));
                    ReloadDataRow(dr);
                    return;
                }

                // Views and materialized views reject column-position edits even on drivers that
                // support them.
                if (column.Name == "ordinal_position")
                {
                    if (queryTable.Table.Type == "view" || queryTable.Table.Type == "materializedview")
                    {
                        ReloadDataRow(dr);
                        Alert.ShowInMain(Localizer.Localized("MelsaVel_does_not_support_editing_this_content"), Localizer.Localized("Error"));
                        return;
                    }
                }

                if (e.EditAction == DataGridEditAction.Cancel)
                {
                    return;
                }
                
                if (row == null ||
                    column == null)
                {
                    Alert.ShowInMain(Localizer.Localized("Cant_edit_this_row"), Localizer.Localized("Error"));
                    return;
                }

                // For table data with a primary key, every primary key name must appear among the
                // result columns' Org_Name values, compared case-sensitively. For example, primary
                // [id] with result columns name and email is rejected, because the row could not
                // be located.
                if (queryTable.Type == RowType.Data &&
                    queryTable.Table.Primary.Count > 0 &&
                    row.AllColumns.Count > 0)
                {
                    // Check if primary is accessable to modify
                    var names = row.AllColumns.Select(o => o.Org_Name);
                    var primaries = queryTable.Table.Primary;

                    for (var i = 0; i < primaries.Count; i++)
                    {
                        var primary = primaries[i];

                        if (!names.Contains(primary))
                        {
                            Alert.ShowInMain(Localizer.Localized("The_table_has_primary_key_but_the_result_not_contains_primary_key"), Localizer.Localized("Error"));
                            return;
                        }
                    }
                }

                // Structure edits of the position column are parsed as an invariant-culture
                // integer after trimming, so " 3 " becomes 3, while "3a" or "" revert the cell.
                if (queryTable.Type == RowType.Structure && 
                    column.Name == "ordinal_position" &&
                    queryTable.Table != null)
                {
                    if (!int.TryParse(
                            value.Trim(),
                            NumberStyles.Integer,
                            CultureInfo.InvariantCulture,
                            out var newIndex))
                    {
                        // Revert back old value
                        ReloadDataRow(dr);
                        RowDataChanged?.Invoke(sender, e);
                        RowDidChange();
                        return;
                    }

                    // The undo entry is pushed before the rank change and the update registration,
                    // so it is recorded ahead of the modification it undoes.
                    DatabaseSv.AddUndoStack(queryTable.Table, queryTable.Type, row, column, ActionType.Modified);
                    
                    queryTable.Table.ApplyStructureColumnDisplayRank(row, newIndex);
                    queryTable.Table.AddUpdateRow(queryTable.Type, row);
                }
                else
                {
                    // Editable targets are table data, views whose table type is exactly "view"
                    // (materialized views are excluded), structure, index and trigger rows.
                    if (queryTable.Table != null && 
                        (queryTable.Type == RowType.Data || 
                         (queryTable.Type == RowType.View && queryTable.Table.Type == "view") ||
                         queryTable.Type == RowType.Structure ||
                         queryTable.Type == RowType.Index || 
                         queryTable.Type == RowType.Trigger))
                    {
                        var table = queryTable.Table;
                        if (queryTable.Type == RowType.Structure)
                        {
                            // Any other structure edit clears the display-order override left by
                            // earlier position edits.
                            table.ColumnDisplayOrderOverride = null;
                        }
                        DatabaseSv.AddUndoStack(table, queryTable.Type, row, column, ActionType.Modified);

                        // String columns store the text as typed, so "" and "NULL" remain literal
                        // strings there.
                        if (column.IsString())
                        {
                            row.Update(value, column.Index);
                        }
                        else if (value == "" ||
                                 value.ToUpper() == "NULL")
                        {
                            // For non-string columns, empty text or NULL in any letter case stores
                            // a real null and clears the editor.
                            row.Update((string)null, column.Index);
                            valText.Text = "";
                        }
                        else
                        {
                            // Date-time columns accept CURRENT_TIMESTAMP or NOW() in any case as a
                            // constant through UpdateConstant instead of as literal text.
                            if (column.IsMoment() &&
                                (value.ToUpper() == "CURRENT_TIMESTAMP" || 
                                 value.ToUpper() == "NOW()"))
                            {
                                row.UpdateConstant(value, column.Index);
                                valText.Text = "";
                            }
                            else
                            {
                                row.Update(value, column.Index);
                            }
                        }
                            
                        table.AddUpdateRow(queryTable.Type, row);
                    }
                    else
                    {
                        Alert.ShowInMain(Localizer.Localized("MelsaVel_does_not_support_editing_this_content"), Localizer.Localized("Error"));
                        return;
                    }
                }
            }

            // Common tail for accepted edits, also reached when no editor TextBox was found:
            // redraw the row from its data, then raise RowDataChanged and RowDidChange.
            ReloadDataRow(dr);

            RowDataChanged?.Invoke(sender, e);
            RowDidChange();
        }

        /// <summary>
        /// Builds a TBTextColumn for a result column, with a sort-aware header, a tooltip showing
        /// the column name, a generated cell style, display and editing templates, and cells bound
        /// through the column's Index as text, such as "3".
        /// </summary>
        private DataGridColumn TextColumn(ColumnInterface column)
        {
            // Underscores are doubled so they display literally wherever WPF reads a single
            // underscore as an access-key marker.
            string header = (column.Name ?? "").Replace("_", "__");

            HeaderSort? existSort = CurrentSorts.Find(column);

            if (existSort != null)
            {
                // Sort numbers appear only when several sorts are active and are 1-based; for
                // example, with sorts on a and b, column b gets 2, while a single sort passes -1.
                var sortNum = CurrentSorts.Count > 1 ? CurrentSorts.IndexOf(existSort) + 1 : -1;
                header = existSort.HeaderSortedName(sortNum);
            }

            var headerStyle = (Style)Application.Current.FindResource("ColumnHeaderTyle");
            var style = new Style(typeof(DataGridColumnHeader), headerStyle)
            {
                Setters = { new Setter(ToolTipService.ToolTipProperty, column.GetName()) }
            };
            
            var cellStyle = GenerateCellStyleFor(column);

            var propName = column.Index.ToString();

            var res = new TBTextColumn(column, header, style, cellStyle, propName);
            res.CellTemplate = GetCellTemplate(res, column);
            res.CellEditingTemplate = GetEditingCellTemplate(column);

            // This runs after the sort header is set, so the position column always shows "#" in
            // Structure mode.
            if (Type == RowType.Structure && column.Name == "ordinal_position")
            {
                res.Header = "#";
            }

            return res;
        }

        /// <summary>
        /// Builds the value menu for a data cell: one entry per foreign key, each opening that key
        /// for the cell, then EMPTY, NULL and DEFAULT, plus NOW() for date-time columns, all
        /// handled by SetValue with the cell as parameter.
        /// </summary>
        private ContextMenu? GetForeignKeyContextMenu(Button button, ColumnInterface column, DataGridCell cell)
        {
            var contextMenu = new ContextMenu();

            if (column.ForeignKeys != null && column.ForeignKeys.Count > 0)
            {
                foreach (var foreignKey in column.ForeignKeys)
                {
                    // The title comes from the edited version of the key when there is one, but
                    // CommandParameter keeps the original key.
                    var fk = foreignKey.EditedForeignKey ?? foreignKey;
                    
                    string title;
                    if (DatabaseSv.database?.HasSchema ?? false)
                    {
                        title = fk.GetFullTitle();
                    }
                    else
                    {
                        title = fk.GetShortTitle();
                    }

                    var item = new MenuItem
                    {
                        Header = title,
                        CommandParameter = new Tuple<SQLForeignKey, DataGridCell>(foreignKey, cell),
                        Style = (Style)FindResource("ForeignKeyStyle")
                    };
                    item.Click += OpenForeignKey;

                    contextMenu.Items.Add(item);
                }
                
                // The separator is added only when there is at least one foreign key entry above
                // it.
                contextMenu.Items.Add(new System.Windows.Controls.Separator());
            }
                
            var item1 = new MenuItem
            {
                Header = Localizer.Localized("EMPTY"),
                CommandParameter = cell
            };
            
            var item2 = new MenuItem
            {
                Header = Localizer.Localized("NULL"),
                CommandParameter = cell
            };
                
            var item3 = new MenuItem
            {
                Header = Localizer.Localized("DEFAULT"),
                CommandParameter = cell
            };
                
            // Built for every column but added to the menu only for date-time columns.
            var item4 = new MenuItem
            {
                Header = Localizer.Localized("NOW()"),
                CommandParameter = cell
            };
                
            item1.Click += SetValue;
            item2.Click += SetValue;
            item3.Click += SetValue;
            item4.Click += SetValue;
            
            contextMenu.Items.Add(item1);
            contextMenu.Items.Add(new System.Windows.Controls.Separator());
            contextMenu.Items.Add(item2);
            contextMenu.Items.Add(item3);

            if (column.IsMoment())
            {
                contextMenu.Items.Add(new System.Windows.Controls.Separator());
                contextMenu.Items.Add(item4);
            }

            return contextMenu;
        }

        /// <summary>
        /// Builds the structure-view foreign key menu: existing keys pass their SQLForeignKey to
        /// ShowForeignKeyDetail, and the final create entry passes the column name string to the
        /// same handler.
        /// </summary>
        private ContextMenu GetStructureForeignKeyContextMenu(IList<SQLForeignKey> keys, string columnName)
        {
            var contextMenu = new ContextMenu();

            if (keys.Count > 0)
            {
                foreach (var foreignKey in keys)
                {
                    var fk = foreignKey.EditedForeignKey ?? foreignKey;
                    
                    string title;
                    if (DatabaseSv.database?.HasSchema ?? false)
                    {
                        title = fk.GetFullTitle();
                    }
                    else
                    {
                        title = fk.GetShortTitle();
                    }

                    
                    var item = new MenuItem
                    {
                        Header = title,
                        Style = (Style)FindResource("ForeignKeyStyle"),
                        CommandParameter = foreignKey
                    };
                    item.Click += ShowForeignKeyDetail;
                    
                    contextMenu.Items.Add(item);
                }
                
                contextMenu.Items.Add(new Separator());
            }
            
            var item1 = new MenuItem
            {
                Header = string.Format(Localizer.Localized("Create_new_foreign_key_on_column_name"), columnName.Replace("_", "__")),
                CommandParameter = columnName
            };

            item1.Click += ShowForeignKeyDetail;
                
            contextMenu.Items.Add(item1);

            return contextMenu;
        }

        /// <summary>
        /// Empties result rows and columns, grid columns and the backing DataTable, so a following
        /// load starts from a blank grid.
        /// </summary>
        public void CleanUpData()
        {
            ResRows.Clear();
            ResColumns.Clear();
            Columns.Clear();
            Source.Rows.Clear();
            Source.Columns.Clear();
        }
        
        /// <summary>
        /// Clears only rows and keeps the column layout, so new rows can reuse the existing
        /// columns.
        /// </summary>
        public void CleanUpRows()
        {
            ResRows.Clear();
            Source.Rows.Clear();
        }

        /// <summary>
        /// Replaces the grid contents with a query result. A null result leaves the grid cleared.
        /// Rows go into ResRows before columns are rebuilt and ReloadData runs, and the table is
        /// updated last.
        /// </summary>
        public void LoadData(QueryResultInterface? res)
        {
            CleanUpData();

            if (res == null)
            {
                return;
            }

            ResRows.AddRange(res.Rows);
            
            ReloadColumnsIfNeeded(res.Columns);

            ReloadData();

            UpdateTableIfNeeded();
        }
        
        /// <summary>
        /// Same sequence as the other overload, but the columns come from the given list instead of
        /// res.Columns.
        /// </summary>
        public void LoadData(QueryResultInterface? res, List<ColumnInterface> cols)
        {
            CleanUpData();

            if (res == null)
            {
                return;
            }

            ResRows.AddRange(res.Rows);
            
            ReloadColumnsIfNeeded(cols);

            ReloadData();

            UpdateTableIfNeeded();
        }

        /// <summary>
        /// Links each result column to its source table while resolving each table at most once.
        /// Tables already resolved are kept in a local set and matched by Oid when the column has
        /// one other than blank or "0", otherwise by case-insensitive name and, when the column has
        /// a schema, schema. For example, a column with schema "Public" and table "Users" reuses a
        /// cached public.users. Columns whose table cannot be resolved are left unpopulated.
        /// </summary>
        private void PopulateColumns(List<ColumnInterface> columns)
        {
            var queryTables = new HashSet<SQLItem>();
            
            foreach (var column in columns)
            {
                // Populate table by just name and schema
                var colSchema = column.Org_Schema.ToLower();
                var colTable = column.Org_Table.ToLower();
                var colTableOid = column.Org_TableOid;

                var existTable = queryTables.FirstOrDefault(
                    table =>
                    {
                        if (!string.IsNullOrWhiteSpace(colTableOid) &&
                            colTableOid != "0")
                        {
                            return table.Oid == colTableOid;
                        }
                        else
                        {
                            // A blank schema matches on table name alone, so equal names in
                            // different schemas resolve to the first cached one.
                            if (string.IsNullOrWhiteSpace(colSchema))
                            {
                                if (table.Name.ToLower() == colTable)
                                {
                                    return true;
                                }
                            }
                            else
                            {
                                if (table.Schema.ToLower() == colSchema && table.Name.ToLower() == colTable)
                                {
                                    return true;
                                }
                            }
                        }
                        return false;
                    }
                );

                if (existTable != null)
                {
                    DatabaseSv.PopulateColumn(column, existTable);
                    continue;
                }

                var queryTable = GetQueryTable(column).Table;

                if (queryTable != null)
                {
                    queryTables.Add(queryTable);
                    DatabaseSv.PopulateColumn(column, queryTable);
                }
            }
        }
        
        /// <summary>
        /// Adds a batch of rows after the existing ones without clearing, creating one DataRow per
        /// row filled for every filtered column.
        /// </summary>
        public void AppendData(List<ColumnInterface> cols, List<RowInterface> rows)
        {
            ResRows.AddRange(rows);

            ReloadColumnsIfNeeded(cols);

            var dataColumns = FilteredColumns;
            
            foreach (var row in rows)
            {
                var dr = Source.NewRow(row);

                foreach (var column in dataColumns)
                {
                    SetRowValue(row, column, dr);
                }
                
                Source.Rows.Add(dr);
            }
            int height = ActualRowHeight();
            // Row height only grows to fit the measured height and is never reduced here.
            if ((int)RowHeight < height)
            {
                RowHeight = height;
            }
        }

        /// <summary>
        /// After loading, appends the table's pending inserts for Data, Structure, Index or Trigger
        /// to the grid so unsaved new rows stay visible; they go into Source only, not ResRows, and
        /// other row types add none.
        /// </summary>
        public void FinishLoadingData()
        {
            var queryTable = GetQueryTable();
            var table = queryTable.Table;
            var rowType = queryTable.Type;

            if (table != null)
            {
                var dataColumns = FilteredColumns;
                List<RowInterface> rows = new();

                switch (rowType)
                {
                    case RowType.Data:
                        rows.AddRange(table.WillInsertRows);
                        break;
                    case RowType.Structure:
                        rows.AddRange(table.WillInsertColumns);
                        break;
                    case RowType.Index:
                        rows.AddRange(table.WillInsertIndices);
                        break;
                    case RowType.Trigger:
                        rows.AddRange(table.WillInsertTriggers);
                        break;
                }

                foreach (var row in rows)
                {
                    var dr = Source.NewRow(row);

                    foreach (var column in dataColumns)
                    {
                        SetRowValue(row, column, dr);
                    }

                    Source.Rows.Add(dr);
                }
            }

            UpdateTableIfNeeded();
        }

        /// <summary>
        /// Redraws the grid rows whose wrapped RowInterface is in the list, for one column when
        /// given or for all filtered columns; the list lookup is linear for each grid row.
        /// </summary>
        public void ReloadRowInterfaces(List<RowInterface> rows, ColumnInterface? column = null)
        {
            var dataColumns = column == null ? FilteredColumns : new List<ColumnInterface>(1) { column };
            
            if (rows.Count > 0)
            {
                foreach (var raw in Source.Rows)
                {
                    if (raw is CustomDataRow {Row: { } row} dr && rows.Contains(row))
                    {
                        foreach (var cell in dataColumns)
                        {
                            SetRowValue(row, cell, dr);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Redraws only the selected rows, reached through each selected DataRowView's
        /// CustomDataRow.
        /// </summary>
        public void ReloadSelectedRows(ColumnInterface? column = null)
        {
            var dataColumns = column == null ? FilteredColumns : new List<ColumnInterface>(1) { column };
            
            foreach (var raw in SelectedItems)
            {
                if (raw is DataRowView {Row: CustomDataRow {Row: { } row} dr})
                {
                    foreach (var cell in dataColumns)
                    {
                        SetRowValue(row, cell, dr);
                    }
                }
            }
        }

        /// <summary>
        /// Redraws one row by its position in Source.Rows; indexes at or past the row count are
        /// ignored.
        /// </summary>
        public void ReloadRow(int index)
        {
            if (index < Source.Rows.Count)
            {
                var raw = Source.Rows[index];
                
                if (raw is not CustomDataRow dr)
                {
                    return;
                }

                var represent = Source.Rows[index];

                if (dr.Row is not { } row)
                {
                    return;
                }

                foreach (var cell in FilteredColumns)
                {
                    SetRowValue(row, cell, represent);
                }
            }
        }
        
        /// <summary>
        /// Rewrites every filtered cell of one row from its RowInterface; rows that are not
        /// CustomDataRow or have no wrapped row are ignored.
        /// </summary>
        public void ReloadDataRow(DataRow dr)
        {
            if (dr is not CustomDataRow customRow)
            {
                return;
            }

            if (customRow.Row is not { } row)
            {
                return;
            }

            foreach (var cell in FilteredColumns)
            {
                SetRowValue(row, cell, customRow);
            }
        }

        /// <summary>
        /// Finds the grid row wrapping this exact RowInterface object by reference identity,
        /// redraws it, raises RowDataChanged with null arguments and stops at the first match; no
        /// match does nothing.
        /// </summary>
        public void ReloadStructureRowVisual(RowInterface targetRow)
        {
            foreach (var rowObj in Source.Rows)
            {
                if (rowObj is CustomDataRow dr && ReferenceEquals(dr.Row, targetRow))
                {
                    ReloadDataRow(dr);
                    RowDataChanged?.Invoke(this, null);
                    return;
                }
            }
        }
    }
}
