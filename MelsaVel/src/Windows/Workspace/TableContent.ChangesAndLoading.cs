/*
 * Handles cell editing in the grid and loading result rows into the DataTable the grid is bound
 * to. An edit passes through three handlers in order. CellBeginEdit cancels edits on read-only or
 * special columns and can open a menu instead. CellDidBeginditing fills the editor with the row's
 * raw value and sets IsEditing. CellDidEndEditing writes the text into the row model, records an
 * undo entry and registers the row with its table as a pending update. Loading moves row models
 * from ResRows and columns from ResColumns into Source, and SetRowValue copies each filtered
 * column's value into a CustomDataRow.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SkiaSharp;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using static System.String;
using DataFormats = System.Windows.DataFormats;
using DragEventArgs = System.Windows.DragEventArgs;

namespace MelsaVel.Source.Windows.Workspace
{
    public partial class TableContent : DataGrid, PluginDelegate
    {
        /// <summary>
        /// Decides whether a cell may enter edit mode. Setting e.Cancel keeps the cell in display
        /// mode. The checks run in order, and the first one that cancels ends the method.
        /// </summary>
        void CellBeginEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            // In the overview grid only the comment column can be edited. Every other TBTextColumn
            // is cancelled here, before the foreign key and Alt checks below are reached.
            if (Type == RowType.Overview)
            {
                if (e.Column is TBTextColumn txtCell && txtCell.Column.Name != "comment")
                {
                    e.Cancel = true;
                    return;
                }
            }

            // A foreign_key cell never enters edit mode. Clicking it opens the foreign key menu
            // for the row instead, and the edit is cancelled even when the row is null.
            if (e.Column is TBTextColumn textColumn && textColumn.Column.Name == "foreign_key")
            {
                var row = e.Row;
                if (row != null)
                {
                    OpenForeignKeyContextMenu(row);
                }
                e.Cancel = true;
                return;
            }

            // The trigger's created column is read-only.
            if (Type == RowType.Trigger && e.Column is TBTextColumn textColumn2 && textColumn2.Column.Name == "created")
            {
                e.Cancel = true;
                return;
            }

            // Holding Alt while starting an edit in a data or view grid opens the quick-set menu
            // for the clicked cell. The edit is cancelled only when the click came from a
            // TextBlock that maps to a cell; otherwise editing goes ahead normally.
            if (Keyboard.Modifiers == ModifierKeys.Alt)
            {
                if (Type == RowType.Data || Type == RowType.View)
                {
                    if (e.EditingEventArgs != null)
                    {
                        if (e.EditingEventArgs.OriginalSource is TextBlock txt)
                        {
                            var cell = GetDataGridCell(txt);
                            if (cell != null)
                            {
                                ShowQuickSetContextMenuAt(cell);
                                e.Cancel = true;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Prepares the editor once WPF has created it. The editor gets the row's LastRaw value,
        /// not the formatted display text, so the user edits the stored value. IsModified is reset
        /// for every edit because CellDidEndEditing reads it to decide whether empty text counts as
        /// a change.
        /// </summary>
        void CellDidBeginditing(object sender, DataGridPreparingCellForEditEventArgs e)
        {
            if (!(e.Row.DataContext is DataRowView rowView)) return;
            if (!(rowView.Row is CustomDataRow customDataRow)) return;
            var row = customDataRow.Row;
            var col = GetColumn(e.Column);
            if (row == null || col == null) return;

            IsEditing = true;
            IsModified = false;

            var rawValue = row.LastRaw(col.Index);
            TextBox txt = GetTextBox(e.EditingElement);
            if (txt != null)
            {
                // A null or empty raw value shows an empty editor.
                if (IsNullOrEmpty(rawValue))
                {
                    txt.Text = "";
                }
                else
                {
                    txt.Text = rawValue;
                }
                txt.Focus();
                txt.SelectAll();
                // With AcceptsReturn set, Enter inserts a line break in the editor, so multi-line
                // values can be typed.
                txt.AcceptsReturn = true;
                // The handler is removed before it is added, so it is attached once even if the
                // same TextBox is prepared for editing again.
                txt.PreviewKeyDown -= ValueTextKeyDown;
                txt.PreviewKeyDown += ValueTextKeyDown;
            }
        }

        /// <summary>
        /// Sets AcceptsTab on each key press. When Tab is pressed the box stops accepting it, so
        /// the key is not typed into the text. Any other key turns AcceptsTab back on.
        /// </summary>
        void ValueTextKeyDown(object sender, KeyEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (textBox != null)
            {
                if (e.Key == Key.Tab)
                {
                    textBox.AcceptsTab = false;
                }
                else
                {
                    textBox.AcceptsTab = true;
                }
            }

        }

        /// <summary>
        /// Looks only at the first visual child of the editing element and returns it if it is a
        /// TextBox. If a template wraps the box in another element, this returns null, and the
        /// callers skip their text handling.
        /// </summary>
        TextBox GetTextBox(DependencyObject o)
        {
            if (VisualTreeHelper.GetChildrenCount(o) > 0)
            {
                if (VisualTreeHelper.GetChild(o, 0) is TextBox textBox)
                {
                    return textBox;
                }
            }

            return null;
        }

        /// <summary>
        /// Restores displayed rows by pairing Source.Rows[i] with FilteredRows[i] by position. Only
        /// rows that are modified or marked for deletion are reset and repainted. Source rows past
        /// the end of FilteredRows are collected first and removed after the loop, because removing
        /// them inside the index loop would shift the later indexes. Example: 5 Source rows and 3
        /// filtered rows, so Source rows 3 and 4 are removed.
        /// </summary>
        public void DiscardChanges()
        {
            var cols = FilteredColumns;
            var rows = FilteredRows.ToList();
            List<DataRow> willRemoved = new List<DataRow>();

            for (int i = 0; i < Source.Rows.Count; i++)
            {
                if (i >= rows.Count)
                {
                    willRemoved.Add(Source.Rows[i]);
                    continue;
                }

                var dr = Source.Rows[i];
                var row = rows[i];

                if (row.IsModified() || row.WillDelete)
                {
                    row.DiscardChanges();
                    foreach (var col in cols)
                    {
                        SetRowValue(row, col, dr);
                    }
                }
            }

            foreach (var row in willRemoved)
            {
                Source.Rows.Remove(row);
            }
        }

        /// <summary>
        /// Commits pending work after a save. It drops rows marked for deletion, appends the
        /// table's pending inserts, commits every remaining row and reloads the grid. The selection
        /// is restored only if its index is still in range. Example: index 4 was selected and two
        /// deleted rows leave 3 rows, so the selection is not restored.
        /// </summary>
        public void ApplyChanges()
        {
            var tableRowIndex = SelectedIndex;
            // newRows is a separate list, so clearing ResRows next does not empty it.
            var newRows = ResRows.FindAll(e => !e.WillDelete);

            ResRows.Clear();
            ResRows.AddRange(newRows);

            // When Table is null, the pending inserts of the query's table are cleared without
            // being added to ResRows.
            if (Table != null)
            {
                ResRows.AddRange(Table.WillInsertRows);
                Table.WillInsertRows.Clear();
            }
            else
            {
                GetQueryTable().Table?.WillInsertRows.Clear();
            }

            foreach (var row in ResRows)
            {
                row.ApplyChanges();
            }

            // ReloadData runs only after every row in ResRows has had ApplyChanges called.
            ReloadData();

            if (tableRowIndex > -1 && tableRowIndex < ResRows.Count)
            {
                SelectedIndex = tableRowIndex;
            }
        }

        /// <summary>
        /// Commits a finished cell edit. IsEditing is cleared before any early return, so it is
        /// reset even when the row or column cannot be resolved.
        /// </summary>
        void CellDidEndEditing(object sender, DataGridCellEditEndingEventArgs e)
        {
            IsEditing = false;

            if (!(e.Row.DataContext is DataRowView rowView)) return;
            if (!(rowView.Row is CustomDataRow customDataRow)) return;
            var row = customDataRow.Row;
            var col = GetColumn(e.Column);
            if (row == null || col == null) return;

            TextBox txt = GetTextBox(e.EditingElement);
            if (txt != null)
            {
                var txtTxt = txt.Text;
                
                Console.WriteLine("raw: " + row.LastRaw(col.Index));
                
                // Text equal to the raw value, or empty text while IsModified is still false, ends
                // the edit with no undo entry and no update.
                if (txtTxt == row.LastRaw(col.Index) || (IsNullOrEmpty(txtTxt) && !IsModified))
                {
                    return;
                }

                // A cancelled edit leaves the row model untouched.
                if (e.EditAction == DataGridEditAction.Cancel)
                {
                    return;
                }

                // In the overview grid only a comment edit is applied. The method looks up the
                // table object whose name matches the row's name value, updates its comment, then
                // updates the row, refreshes it and raises the change events. Edits to any other
                // column are ignored.
                if (Type == RowType.Overview)
                {
                    if (col.Name == "comment")
                    {
                        var table = DatabaseSv.Tables.Find(o => o.Name == row.Raw("name"));
                        if (table != null)
                        {
                            table.UpdateComment(txtTxt);
                        }
                        row.Update(txtTxt, col.Index);
                        ReloadDataRow(customDataRow);
                        RowDataChanged?.Invoke(sender, e);
                        RowDidChange();
                    }
                    return;
                }

                // The driver cannot move columns, so the edit is undone by repainting the row from
                // its model before the warning is shown.
                if (col.Name == "ordinal_position" && !DatabaseSv.database.AllowAlterColumnPosition)
                {
                    ReloadDataRow(customDataRow);
                    Alert.ShowInMain(Localizer.Localized("This_driver_not_support_changing_column_position"), Localizer.Localized("Warning"));
                    return;
                }

                // Works out which table the column comes from and which row type applies. If no
                // table is found, the edit is reverted and an error is shown.
                var q = GetQueryTable(col);

                if (q.Table == null)
                {
                    Alert.ShowInMain(Localizer.Localized("Cant_detect_table"), Localizer.Localized("Error"));
                    ReloadDataRow(customDataRow);
                    return;
                }

                if (e.EditAction == DataGridEditAction.Cancel)
                {
                    return;
                }

                if (row == null || col == null)
                {
                    Alert.ShowInMain(Localizer.Localized("Cant_edit_this_row"), Localizer.Localized("Error"));
                    return;
                }

                // For data rows of a table that has a primary key, every primary key column must
                // appear among the result's Org_Name values. If one is missing, the edit is
                // refused before any undo entry or update is recorded.
                if (q.Type == RowType.Data && q.Table.Primary.Count > 0 && row.AllColumns.Count > 0)
                {
                    var columnNames = row.AllColumns.Select(o => o.Org_Name);
                    for (int i = 0; i < q.Table.Primary.Count; i++)
                    {
                        string primary = q.Table.Primary[i];
                        if (!columnNames.Contains(primary))
                        {
                            Alert.ShowInMain(Localizer.Localized("The_table_has_primary_key_but_the_result_not_contains_primary_key"), Localizer.Localized("Error"));
                            return;
                        }
                    }
                }

                // Only these combinations can be edited. View rows count only when the resolved
                // table's type is "view".
                if (q.Type == RowType.Data ||
                    (q.Type == RowType.View && q.Table.Type == "view") ||
                    q.Type == RowType.Structure ||
                    q.Type == RowType.Index ||
                    q.Type == RowType.Trigger)
                {
                    // The undo entry is added before the row value changes.
                    DatabaseSv.AddUndoStack(q.Table, q.Type, row, col, ActionType.Modified);

                    // String columns keep the text as typed, so "" or "NULL" is stored as literal
                    // text there.
                    if (col.IsString())
                    {
                        row.Update(txtTxt, col.Index);
                    }
                    else if (txtTxt == "" || txtTxt.ToUpper() == "NULL")
                    {
                        // For non-string columns, empty text or NULL in any letter case becomes a
                        // real null, and the editor text is cleared.
                        row.Update(null, col.Index);
                        txt.Text = "";
                    }
                    else if (col.IsMoment() && (txtTxt.ToUpper() == "CURRENT_TIMESTAMP" || txtTxt.ToUpper() == "NOW()"))
                    {
                        // On date/time columns, CURRENT_TIMESTAMP or NOW() (any case) is stored
                        // through UpdateConstant instead of as a literal value.
                        row.UpdateConstant(txtTxt, col.Index);
                        txt.Text = "";
                    }
                    else
                    {
                        row.Update(txtTxt, col.Index);
                    }

                    // Registers the row with its table as a pending update for this row type.
                    q.Table.AddUpdateRow(q.Type, row);
                }
                else
                {
                    Alert.ShowInMain(Localizer.Localized("MelsaVel_does_not_support_editing_this_content"), Localizer.Localized("Error"));
                    return;
                }

                // After a column's position changes in the structure grid, finds the column it
                // should follow. Example: the new position is 3 and the other columns sit at 1, 2
                // and 4. Positions 1 and 2 are kept and sorted ascending, the last one (2) is
                // taken, and its column_name becomes AfterColumn. For position 1 nothing
                // qualifies, so AfterColumn is "".
                if (col.Name == "ordinal_position" && q.Type == RowType.Structure && q.Table != null)
                {
                    try
                    {
                        var pos = int.Parse(txtTxt);
                        var prevIndexColumns = q.Table.CachedStructure.ToList().FindAll(o =>
                        {
                            var v = o.LastRaw(col.Index);
                            return (v != null && int.Parse(v) < pos);
                        });

                        prevIndexColumns.Sort((lhs, rhs) =>
                        {
                            var l = lhs.LastRaw(col.Index);
                            var r = rhs.LastRaw(col.Index);
                            if (l != null && r != null)
                            {
                                int pLeft = int.Parse(l);
                                int pRight = int.Parse(r);
                                return pLeft.CompareTo(pRight);
                            }
                            // Reached only when a position is null, which the filter above has
                            // already excluded.
                            return -1;
                        });

                        var prev = prevIndexColumns.LastOrDefault();

                        if (prev != null)
                        {
                            row.AfterColumn = prev.LastRaw("column_name");
                        }
                        else
                        {
                            row.AfterColumn = "";
                        }
                    }
                    catch
                    {
                        // If the typed position or any stored position is not an integer,
                        // int.Parse throws and AfterColumn is set to null.
                        row.AfterColumn = null;
                    }

                }

            }

            // Also reached when the editing element has no TextBox, in which case the row is only
            // repainted and the events are raised.
            ReloadDataRow(customDataRow);
            RowDataChanged?.Invoke(sender, e);
            RowDidChange();
        }

        /// <summary>
        /// Builds a grid column for one result column. Underscores are doubled so the header shows
        /// them literally instead of treating one as an access-key marker. Sorting uses the column
        /// index as SortMemberPath.
        /// </summary>
        DataGridColumn TextColumn(ColumnInterface column)
        {
            var colName = (column.Name ?? "").Replace("_", "__");
            HeaderSort sortHeader = HeaderSortListExtension.Find(CurrentSorts, column);
            if (sortHeader != null)
            {
                // A sort number is shown only when more than one sort is active. Example: with
                // sorts [a, b], column b gets 2; with a single sort the index is -1.
                var sortIndex = CurrentSorts.Count > 1 ? (CurrentSorts.IndexOf(sortHeader) + 1) : -1;
                colName = sortHeader.HeaderSortedName(sortIndex);
            }

            // The header style is based on the shared ColumnHeaderTyle resource, with the column's
            // data type name added as a tooltip.
            var headerTyle = (Style)Application.Current.FindResource("ColumnHeaderTyle");

            var style = new Style(typeof(DataGridColumnHeader), headerTyle);
            style.Setters.Add(new Setter(ToolTipProperty, DataTypeHelper.GetName(column)));
            var txtCol = new TBTextColumn()
            {
                Header = colName,
                HeaderStyle = style,
                CellStyle = GenerateCellStyleFor(column),
                Column = column,
                SortMemberPath = column.Index.ToString(),
            };
            txtCol.CellTemplate = GetCellTemplate(txtCol, column);
            txtCol.CellEditingTemplate = GetEditingCellTemplate(column);
            // In the structure grid the ordinal_position header becomes "#", replacing any sorted
            // name set above.
            if (Type == RowType.Structure)
            {
                if (column.Name == "ordinal_position")
                {
                    txtCol.Header = "#";
                }
            }

            return txtCol;
        }

        /// <summary>
        /// Builds the menu for a data cell. It adds one item per foreign key, titled from the
        /// edited key when there is one, while the command parameter carries the original key and
        /// the cell. Then come the EMPTY, NULL and DEFAULT presets, plus NOW() for date/time
        /// columns only; all presets are handled by SetValue with the cell.
        /// </summary>
        ContextMenu GetForeignKeyContextMenu(Button button, ColumnInterface column, DataGridCell cell)
        {
            ContextMenu contextMenu = new ContextMenu();

            if (column.ForeignKeys != null && column.ForeignKeys.Count > 0)
            {
                foreach (var key in column.ForeignKeys)
                {
                    var k = key.EditedForeignKey ?? key;
                    string title;
                    // Titles include the schema only when the database has schemas.
                    if (DatabaseSv.database.HasSchema)
                    {
                        title = k.GetFullTitle();
                    }
                    else
                    {
                        title = k.GetShortTitle();
                    }
                    var item = new MenuItem()
                    {
                        Header = title,
                        CommandParameter = new Tuple<SQLForeignKey, DataGridCell>(key, cell),
                        Style = (Style)FindResource("ForeignKeyStyle")
                    };

                    item.Click += OpenForeignKey;
                    contextMenu.Items.Add(item);
                }
                contextMenu.Items.Add(new Separator());
            }
            var setEMPTY = new MenuItem()
            {
                Header = Localizer.Localized("EMPTY"),
                CommandParameter = cell
            };
            var setNULL = new MenuItem()
            {
                Header = Localizer.Localized("NULL"),
                CommandParameter = cell
            };
            var setDefault = new MenuItem()
            {
                Header = Localizer.Localized("DEFAULT"),
                CommandParameter = cell
            };
            var setNow = new MenuItem()
            {
                Header = Localizer.Localized("NOW()"),
                CommandParameter = cell
            };
            setEMPTY.Click += SetValue;
            setNULL.Click += SetValue;
            setDefault.Click += SetValue;
            setNow.Click += SetValue;

            contextMenu.Items.Add(setEMPTY);
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(setNULL);
            contextMenu.Items.Add(setDefault);
            if (column.IsMoment())
            {
                contextMenu.Items.Add(new Separator());
                contextMenu.Items.Add(setNow);
            }

            return contextMenu;
        }

        /// <summary>
        /// Builds the menu for a structure row: one item per existing key, then an item that
        /// creates a new key. All items share ShowForeignKeyDetail and differ only in
        /// CommandParameter: an SQLForeignKey for an existing key, or the column name string for
        /// the create item.
        /// </summary>
        ContextMenu GetStructureForeignKeyContextMenu(IList<SQLForeignKey> keys, string columnName)
        {
            ContextMenu contextMenu = new ContextMenu();
            

            if (keys.Count > 0)
            {
                foreach (var key in keys)
                {
                    var k = key.EditedForeignKey ?? key;
                    string title;
                    if (DatabaseSv.database.HasSchema)
                    {
                        title = k.GetFullTitle();
                    }
                    else
                    {
                        title = k.GetShortTitle();
                    }
                    var item = new MenuItem()
                    {
                        Header = title,
                        CommandParameter = key
                    };
                    item.Style = (Style)FindResource("ForeignKeyStyle");

                    item.Click += ShowForeignKeyDetail;
                    contextMenu.Items.Add(item);
                }
                contextMenu.Items.Add(new Separator());
            }

            var newItem = new MenuItem()
            {
                Header = string.Format(Localizer.Localized("Create_new_foreign_key_on_column_name"), columnName.Replace("_", "__")),
                CommandParameter = columnName
            };
            newItem.Click += ShowForeignKeyDetail;
            contextMenu.Items.Add(newItem);

            return contextMenu;
        }

        /// <summary>
        /// Empties the row models, the result columns, the grid columns and the DataTable's rows
        /// and columns.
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
        /// Clears only the rows and keeps all column definitions.
        /// </summary>
        public void CleanUpRows()
        {
            ResRows.Clear();
            Source.Rows.Clear();
        }

        /// <summary>
        /// Everything is cleared before the null check, so a null result leaves an empty grid. Rows
        /// are added before the columns are rebuilt, so ReloadData has both.
        /// </summary>
        public void LoadData(QueryResultInterface res)
        {
            CleanUpData();
            if (res == null) return;

            ResRows.AddRange(res.Rows);

            ReloadColumns(res.Columns);
            ReloadData();
        }

        /// <summary>
        /// Same as the other overload but uses the caller's column list instead of res.Columns.
        /// </summary>
        public void LoadData(QueryResultInterface res, List<ColumnInterface> cols)
        {
            CleanUpData();
            if (res == null) return;
            ResRows.AddRange(res.Rows);
            ReloadColumns(cols);
            ReloadData();
        }

        /// <summary>
        /// Fills in table details for each column, caching tables already found in a set. Matching
        /// order: a non-blank Oid other than "0" is matched by Oid. Otherwise a blank schema
        /// matches by table name alone. Otherwise schema and name must both match, ignoring case.
        /// If nothing matches, GetQueryTable(column) is tried and any table found is cached.
        /// Columns with no table are left as they are.
        /// </summary>
        private void PopulateColumns(List<ColumnInterface> columns)
        {
            HashSet<SQLItem> tables = new HashSet<SQLItem>();
            foreach (var column in columns)
            {
                var colSchema = column.Org_Schema.ToLower();
                var colTable = column.Org_Table.ToLower();
                var colTableOid = column.Org_TableOid;
                var sourceTable = tables.FirstOrDefault(table =>
                {
                    if (!IsNullOrWhiteSpace(colTableOid) && colTableOid != "0")
                    {
                        return table.Oid == colTableOid;
                    }
                    if (IsNullOrWhiteSpace(colSchema))
                    {
                        return table.Name.ToLower() == colTable;
                    }
                    return table.Schema.ToLower() == colSchema && table.Name.ToLower() == colTable;
                });

                if (sourceTable != null)
                {
                    DatabaseSv.PopulateColumn(column, sourceTable);
                }
                else
                {
                    var q = GetQueryTable(column);
                    var aTable = q.Table;
                    if (aTable != null)
                    {
                        tables.Add(aTable);
                        DatabaseSv.PopulateColumn(column, aTable);
                    }
                }
            }
        }

        /// <summary>
        /// Appends one batch of rows. Grid columns are rebuilt only when the new columns differ
        /// from ResColumns, so later batches with the same structure keep the existing grid
        /// columns. Each row becomes a Source row holding a value for every filtered column.
        /// </summary>
        public void AppendData(List<ColumnInterface> cols, List<RowInterface> rows)
        {
            ResRows.AddRange(rows);

            PopulateColumns(cols);

            // An empty column list leaves the current columns unchanged.
            if (cols.Count > 0)
            {
                if (!IsSameColumnStructure(ResColumns, cols))
                {
                    ResColumns.Clear();
                    Columns.Clear();
                    Source.Columns.Clear();
                    ResColumns.AddRange(cols);
                    LoadColumns(FilteredColumns);
                }
            }

            var thisCols = FilteredColumns;

            foreach (var row in rows)
            {
                var dr = Source.NewRow(row);

                foreach (var col in thisCols)
                {
                    SetRowValue(row, col, dr);
                }

                Source.Rows.Add(dr);
            }

            // RowHeight is only ever raised to fit content, never lowered.
            var height = ActualRowHeight();
            if ((int)RowHeight < height)
            {
                RowHeight = height;
            }
        }

        /// <summary>
        /// Compares two column lists position by position: index, name, type, table, foreign keys
        /// and defined type. The Oid is compared only when the old column has one. A null old list
        /// or a different count returns false.
        /// </summary>
        private bool IsSameColumnStructure(List<ColumnInterface> oldCols, List<ColumnInterface> newCols)
        {
            if (oldCols == null || oldCols.Count != newCols.Count)
            {
                return false;
            }

            for (int i = 0; i < oldCols.Count; i++)
            {
                var oldCol = oldCols[i];
                var newCol = newCols[i];
                if (oldCol.Index != newCol.Index || oldCol.Name != newCol.Name || oldCol.Type != newCol.Type)
                {
                    return false;
                }
                if (!IsNullOrWhiteSpace(oldCol.Org_TableOid) && oldCol.Org_TableOid != newCol.Org_TableOid)
                {
                    return false;
                }
                if (oldCol.Org_Table != newCol.Org_Table)
                {
                    return false;
                }
                if (!SQLForeignKeyListExtensions.Compare(oldCol.ForeignKeys, newCol.ForeignKeys))
                {
                    return false;
                }
                if (!oldCol.DefinedType.Compare(newCol.DefinedType))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Appends the table's pending inserts for the current row type (data, columns, indices or
        /// triggers) to Source. Other row types add nothing. The rows go into Source only, not into
        /// ResRows.
        /// </summary>
        public void FinishLoadingData()
        {
            var q = GetQueryTable();
            var table = q.Table;
            var type = q.Type;
            if (table != null)
            {
                List<RowInterface> willInsertRows = new List<RowInterface>();
                switch (type)
                {
                    case RowType.Data:
                        willInsertRows.AddRange(table.WillInsertRows);
                        break;
                    case RowType.Structure:
                        willInsertRows.AddRange(table.WillInsertColumns);
                        break;
                    case RowType.Index:
                        willInsertRows.AddRange(table.WillInsertIndices);
                        break;
                    case RowType.Trigger:
                        willInsertRows.AddRange(table.WillInsertTriggers);
                        break;
                }

                foreach (var row in willInsertRows)
                {
                    var dr = Source.NewRow(row);

                    foreach (var col in FilteredColumns)
                    {
                        SetRowValue(row, col, dr);
                    }

                    Source.Rows.Add(dr);
                }
            }
        }

        /// <summary>
        /// Repaints the selected rows from their models, either for one column or for all filtered
        /// columns. Selected items that are not backed by a CustomDataRow are skipped.
        /// </summary>
        public void ReloadSelectedRows(ColumnInterface column = null)
        {
            var cols = column == null ? FilteredColumns : new List<ColumnInterface>(1) { column };

            foreach (var select in SelectedItems)
            {
                if (select is DataRowView rowView && rowView.Row is CustomDataRow dr)
                {
                    var row = dr.Row;
                    foreach (var col in cols)
                    {
                        SetRowValue(row, col, dr);
                    }
                }
            }
        }

        /// <summary>
        /// An index at or past Source.Rows.Count, or a row that is not a CustomDataRow, is ignored.
        /// </summary>
        public void ReloadRow(int index)
        {
            if (index >= Source.Rows.Count) return;
            if (!(Source.Rows[index] is CustomDataRow r)) return;
            var dr = Source.Rows[index];
            var row = r.Row;
            var thisCols = FilteredColumns;

            foreach (var col in thisCols)
            {
                SetRowValue(row, col, dr);
            }
        }

        /// <summary>
        /// Repaints one row from its model for every filtered column. Rows that are not a
        /// CustomDataRow are ignored.
        /// </summary>
        public void ReloadDataRow(DataRow dr)
        {
            if (!(dr is CustomDataRow r)) return;
            var row = r.Row;

            var thisCols = FilteredColumns;

            foreach (var col in thisCols)
            {
                SetRowValue(row, col, r);
            }
        }
    }
}
