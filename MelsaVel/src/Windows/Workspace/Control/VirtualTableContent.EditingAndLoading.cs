/*
 * Handles editing and data loading for a DataGrid that shows query results, table structure,
 * indices, triggers or an overview of tables. Editing moves through CellBeginEdit, which can
 * cancel the edit or open a menu instead, then CellDidBeginditing, which fills the editor with the
 * row's raw value, then CellDidEndEditing, which checks the new text and records it on the row and
 * its table. DiscardChanges and ApplyChanges then undo or merge the pending inserts, updates and
 * deletes. Loading clears the grid and fills ResRows from a result. Appending either builds row
 * items right away or queues a batch that is drained later, and the pending-append state is shared
 * with the scroll and cleanup methods.
 */
using Microsoft.Win32;
using Snowflake.Data.Client;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;
using MelsaVel.Source.Plugins;
using MelsaVel.Source.Plugins.Handle;
using MelsaVel.Source.Plugins.Handle.UI;
using MelsaVel.Source.Service;
using MelsaVel.Source.Service.DataService;
using MelsaVel.Source.Service.SSHService;
using MelsaVel.Source.Service.Utility;
using MelsaVel.Source.Windows.Common.Components;
using MelsaVel.Source.Windows.Common.Components.Element;
using MelsaVel.Source.Windows.Workspace.Control.FilterCondition;
using MelsaVel.Source.Windows.Workspace.Control.FilterCondition.UI;
using MelsaVel.Source.Windows.Workspace.Control.Property;
using MelsaVel.Source.Windows.Workspace.Control.QueryEditor;
using MelsaVel.Source.Windows.Workspace.State;
using MelsaVel.Source.Windows.Workspace.UI.Control;
using Application = System.Windows.Application;
using DataGrid = System.Windows.Controls.DataGrid;
using Dock = MelsaVel.Source.Service.DataService.Dock;
using MenuItem = System.Windows.Controls.MenuItem;
using Path = System.IO.Path;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    public partial class VirtualTableContent : DataGrid, PluginDelegate
    {
        /// <summary>
        /// Maps a grid row index to a row. Indices inside FilteredRows return that row. Later
        /// indices point into the table's pending-insert list for the query type. For example, with
        /// 10 filtered rows, index 12 in Data mode returns WillInsertRows[2]. Negative indices,
        /// indices past both lists, a missing table and other row types return null.
        /// </summary>
        private RowInterface GetRowInterfaceAt(int index, ColumnInterface column = null)
        {
            if (index < 0) return null;

            int resRowsCount = FilteredRows.Count;

            if (index < resRowsCount)
            {
                return FilteredRows[index];
            }
            else
            {
                // The query table is resolved through the given column, so with no column
                // GetQueryTable decides which table applies.
                QueryTable qt = GetQueryTable(column);
                if (qt.Table != null)
                {
                    switch (qt.Type)
                    {
                        case RowType.Data:
                        case RowType.View:
                            if (index - resRowsCount < qt.Table.WillInsertRows.Count)
                            {
                                return qt.Table.WillInsertRows[index - resRowsCount];
                            }
                            break;
                        case RowType.Structure:
                            if (index - resRowsCount < qt.Table.WillInsertColumns.Count)
                            {
                                return qt.Table.WillInsertColumns[index - resRowsCount];
                            }
                            break;
                        case RowType.Index:
                            if (index - resRowsCount < qt.Table.WillInsertIndices.Count)
                            {
                                return qt.Table.WillInsertIndices[index - resRowsCount];
                            }
                            break;
                        case RowType.Trigger:
                            if (index - resRowsCount < qt.Table.WillInsertTriggers.Count)
                            {
                                return qt.Table.WillInsertTriggers[index - resRowsCount];
                            }
                            break;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Only TBTextColumn carries a ColumnInterface. Any other grid column yields null, and
        /// callers use that null to stop.
        /// </summary>
        private ColumnInterface GetColumnFromGridColumn(DataGridColumn column)
        {
            if (column is TBTextColumn textColumn)
            {
                return textColumn.Column;
            }
            return null;
        }

        // Handler for cell editing
        private void CellBeginEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            // Kiểm tra nếu là chế độ Overview thì chỉ cho phép edit cột comment
            if (Type == RowType.Overview)
            {
                // In Overview mode only the column named "comment" can be edited, because
                // CellDidEndEditing only saves that column.
                if (e.Column is TBTextColumn textColumn && textColumn.Column.Name != "comment")
                {
                    e.Cancel = true;
                    return;
                }
            }
            
            // Kiểm tra nếu là chế độ Trigger thì không cho phép edit cột created
            if (Type == RowType.Trigger)
            {
                if (e.Column is TBTextColumn textColumn && textColumn.Column.Name == "created")
                {
                    e.Cancel = true;
                    return;
                }
            }

            // Alt plus a start-edit gesture on a data or view cell opens the quick-set menu over
            // that cell instead of starting an edit. This only happens when the gesture came from
            // an input event whose source lies inside a cell.
            if (System.Windows.Input.Keyboard.Modifiers == ModifierKeys.Alt)
            {
                if (Type == RowType.Data || Type == RowType.View)
                {
                    if (e.EditingEventArgs != null)
                    {
                        if (e.EditingEventArgs.OriginalSource is DependencyObject originalSource)
                        {
                            DataGridCell parentDataGridCell = GetDataGridCell(originalSource);
                            var cell = parentDataGridCell;
                            if (cell != null)
                            {
                                ShowQuickSetContextMenuAt(cell);
                                e.Cancel = true;
                                return;
                            }
                        }
                    }
                }
            }

            // Chặn edit nếu nhấn single click và mode edit là double click.
            if (IsSingleLeftMouseEdit(e))
            {
                e.Cancel = true;
                return;
            }
            
            // Foreign key column: open the context menu instead of editing.
            if (e.Column is TBTextColumn textColumn2 && textColumn2.Column.Name == "foreign_key")
            {
                var row = e.Row;
                if (row != null)
                {
                    OpenForeignKeyContextMenu(row);
                }
                e.Cancel = true;
            }
        }

        private static bool IsSingleLeftMouseEdit(DataGridBeginningEditEventArgs e)
        {
            // A left button event with ClickCount 1 counts as a single click. Keyboard gestures,
            // double clicks and other buttons return false.
            return e.EditingEventArgs is MouseButtonEventArgs args && args.ChangedButton == MouseButton.Left && !(args.ClickCount > 1);
        }

        private void CellDidBeginditing(object sender, DataGridPreparingCellForEditEventArgs e)
        {
            // Both the row and the column must resolve. Otherwise the editing flags stay unchanged
            // and the editor keeps whatever text the template gave it.
            RowInterface currentRow = GetRowFromItem(e.Row.DataContext);
            ColumnInterface currentColumn = GetColumnFromGridColumn(e.Column);
            if (currentRow == null || currentColumn == null) return;

            // IsModified is reset here, and CellDidEndEditing reads it to decide whether an empty
            // result counts as a real change.
            IsEditing = true;
            IsModified = false;

            // The editor starts from LastRaw, the row's latest raw value including unsaved edits,
            // rather than from the displayed text. Null and empty both become an empty editor.
            string originValue = currentRow.LastRaw(currentColumn.Index);
            var editingText = GetTextBox(e.EditingElement);
            if (editingText != null)
            {
                if (string.IsNullOrEmpty(originValue))
                {
                    editingText.Text = "";
                }
                else
                {
                    editingText.Text = originValue;
                }

                editingText.Focus();
                editingText.SelectAll();
                // AcceptsReturn lets Enter add a line break inside the value rather than commit
                // the edit.
                editingText.AcceptsReturn = true;
                // The handler is removed before it is added so that a reused TextBox never gets it
                // twice.
                editingText.PreviewKeyDown -= ValueTextKeyDown;
                editingText.PreviewKeyDown += ValueTextKeyDown;
            }
        }

        /// <summary>
        /// PreviewKeyDown runs before the TextBox handles the key. Turning AcceptsTab off only for
        /// Tab lets that key pass on to the grid, while AcceptsTab is turned back on after any
        /// other key.
        /// </summary>
        private void ValueTextKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is System.Windows.Controls.TextBox textbox)
            {
                if (e.Key == Key.Tab)
                {
                    textbox.AcceptsTab = false;
                }
                else
                {
                    textbox.AcceptsTab = true;
                }
            }
        }
        
        private System.Windows.Controls.TextBox GetTextBox(DependencyObject o)
        {
            // Only the first visual child is checked, so an editor whose TextBox sits deeper in
            // the template returns null and the value text is skipped.
            if (VisualTreeHelper.GetChildrenCount(o) > 0)
            {
                DependencyObject v = VisualTreeHelper.GetChild(o, 0);
                if (v is System.Windows.Controls.TextBox textbox)
                    return textbox;
            }

            return null;
        }

        /// <summary>
        /// Rows added in the grid are removed from SourceRows. Modified or delete-marked rows get
        /// their stored changes dropped and their cells rebuilt from the restored values. Rows with
        /// no changes are left as they are.
        /// </summary>
        public void DiscardChanges()
        {
            var cols = FilteredColumns;
            List<TableContentRowItem> removeRows = new List<TableContentRowItem>();
            // Rows to remove are collected first because SourceRows is being enumerated.
            foreach (var row in SourceRows)
            {
                var rowInterface = row.Row;
                if (rowInterface.WillInsert)
                {
                    // Đánh dấu row mới chờ xóa bên ngoài index loop.
                    removeRows.Add(row);
                }
                else if (rowInterface.IsModified() || rowInterface.WillDelete)
                {
                    // Reset row will delete or Modified
                    rowInterface.DiscardChanges();
                    ReloadDataRow(row, cols);
                }
            }

            foreach (var removeRow in removeRows)
            {
                SourceRows.Remove(removeRow);
            }
        }

        /// <summary>
        /// Merges pending edits into the result. Delete-marked rows are dropped, pending inserts
        /// for the current mode are appended, and each remaining row applies its own changes before
        /// the grid reloads.
        /// </summary>
        public void ApplyChanges()
        {
            int selectedIndex = this.SelectedIndex;

            // Merge changes.
            var qt = GetQueryTable(null);
            // The control's own Table and Type take priority. The query table is the fallback when
            // no Table is set.
            SQLItem appendingTable = Table ?? qt.Table;
            RowType type = Table != null ? this.Type : qt.Type;

            // Remove willdeletes
            List<RowInterface> deleteRows = ResRows.FindAll(e => { return !e.WillDelete; });
            ResRows.Clear();
            ResRows.AddRange(deleteRows);

            // Add Willinserts
            if (appendingTable != null)
            {
                List<RowInterface> insertRows = GetPendingInsertRows(appendingTable, type);
                ResRows.AddRange(insertRows);
                // AddRange has already copied the references into ResRows, so clearing the pending
                // list does not remove them from the result.
                insertRows.Clear();
            }
            else
            {
                qt.Table?.WillInsertRows.Clear();
            }

            foreach (var row in ResRows)
            {
                row.ApplyChanges();
            }

            ReloadData();

            // The old selection is restored only if that index still exists after deletes. For
            // example, index 5 with only 4 rows left leaves the selection unset.
            if (selectedIndex > -1 && selectedIndex < ResRows.Count)
            {
                this.SelectedIndex = selectedIndex;
            }
        }

        /// <summary>
        /// Picks the pending-insert list that matches the row type. Data, View and any other type
        /// fall back to WillInsertRows.
        /// </summary>
        private static List<RowInterface> GetPendingInsertRows(SQLItem table, RowType type)
        {
            switch (type)
            {
                case RowType.Structure:
                    return table.WillInsertColumns;
                case RowType.Index:
                    return table.WillInsertIndices;
                case RowType.Trigger:
                    return table.WillInsertTriggers;
                default:
                    return table.WillInsertRows;
            }
        }

        /// <summary>
        /// Commits the edited text to the row. It returns without change when the text equals
        /// LastRaw, when the result is empty and nothing was modified, or when the edit was
        /// cancelled. Overview and structure ordinal edits take their own paths. Other edits go
        /// through the undo stack and are recorded on the table with AddUpdateRow. Cells are
        /// redrawn and listeners notified at the end.
        /// </summary>
        private void CellDidEndEditing(object sender, DataGridCellEditEndingEventArgs e)
        {
            IsEditing = false;
            if (!(e.Row.DataContext is TableContentRowItem rowItem)) return;
            RowInterface row = rowItem.Row;
            ColumnInterface currentColumn = GetColumnFromGridColumn(e.Column);
            if (currentColumn == null) return;
            var editingText = GetTextBox(e.EditingElement);
            if (editingText != null)
            {
                var newText = editingText.Text;
                if (newText == row.LastRaw(currentColumn.Index) || (string.IsNullOrEmpty(newText) && !IsModified)) return;

                if (e.EditAction == DataGridEditAction.Cancel) return;

                if (Type == RowType.Overview)
                {
                    if (currentColumn.Name == "comment")
                    {
                        // The overview row is matched to a table by its "name" cell. The row is
                        // updated even if no matching table is found.
                        var targetTable = DatabaseSv.Tables.Find(o => o.Name == row.Raw("name"));
                        if (targetTable != null)
                        {
                            targetTable.UpdateComment(newText);
                        }
                        row.Update(newText, currentColumn.Index);
                        ReloadDataRow(rowItem);
                        RowDataChanged?.Invoke(sender, e);
                        RowDidChange();
                    }
                    return;
                }

                if (currentColumn.Name == "ordinal_position")
                {
                    // Moving a column needs driver support. Without it, ReloadDataRow puts the old
                    // value back in the cell before the warning is shown.
                    if (DatabaseSv.database?.AllowAlterColumnPosition != true)
                    {
                        ReloadDataRow(rowItem);
                        Alert.ShowInMain(Localizer.Localized("This_driver_not_support_changing_column_position"), Localizer.Localized("Warning"));
                        return;
                    }
                }

                var qt = GetQueryTable(currentColumn);
                if (qt.Table == null)
                {
                    Alert.ShowInMain(Localizer.Localized("Cant_detect_table"), Localizer.Localized("Error"));
                    ReloadDataRow(rowItem);
                    return;
                }

                if (currentColumn.Name == "ordinal_position")
                {
                    if (qt.Table.Type == "view" || qt.Table.Type == "materializedview")
                    {
                        ReloadDataRow(rowItem);
                        Alert.ShowInMain(Localizer.Localized("MelsaVel_does_not_support_editing_this_content"), Localizer.Localized("Error"));
                        return;
                    }
                }

                if (e.EditAction == DataGridEditAction.Cancel) return;

                if (row == null || currentColumn == null)
                {
                    Alert.ShowInMain(Localizer.Localized("Cant_edit_this_row"), Localizer.Localized("Error"));
                    return;
                }

                // Editing data needs every primary key column of the table to be in the result,
                // matched by the result column's Org_Name. Otherwise the edit stops with an error
                // and the cell keeps the typed text.
                if (qt.Type == RowType.Data && qt.Table.Primary.Count > 0 && row.AllColumns.Count > 0)
                {
                    // If table has primary, this result must contain primary key to edit.
                    var resultPrimaries = row.AllColumns.Select(o => { return o.Org_Name; });
                    for (var i = 0; i < qt.Table.Primary.Count; i += 1)
                    {
                        var primary = qt.Table.Primary[i];
                        if (!resultPrimaries.Contains(primary))
                        {
                            Alert.ShowInMain(
                                Localizer.Localized("The_table_has_primary_key_but_the_result_not_contains_primary_key"),
                                Localizer.Localized("Error"));
                            return;
                        }
                    }
                }

                if (qt.Type == RowType.Structure && currentColumn.Name == "ordinal_position" && qt.Table != null)
                {
                    // The new position must be an integer in invariant culture, with spaces
                    // trimmed. Text such as "abc" just redraws the row, so the cell shows its old
                    // value again.
                    if (!int.TryParse(newText.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int newOrdinalPosition))
                    {
                        ReloadDataRow(rowItem);
                        RowDataChanged?.Invoke(sender, e);
                        RowDidChange();
                        return;
                    }

                    // The undo entry is added before the rank changes, so it captures the state
                    // before the edit.
                    DatabaseSv.AddUndoStack(qt.Table, qt.Type, row, currentColumn, ActionType.Modified);
                    // ApplyStructureColumnDisplayRank decides how the new position reorders the
                    // columns. The row is then queued as an update.
                    qt.Table.ApplyStructureColumnDisplayRank(row, newOrdinalPosition);
                    qt.Table.AddUpdateRow(qt.Type, row);
                    ReloadDataRow(rowItem);
                    RowDataChanged?.Invoke(sender, e);
                    RowDidChange();
                    return;
                }

                // Views can be edited in View mode only when the table's Type is "view". A
                // materialized view, for example, reaches the unsupported message.
                if (qt.Table != null &&
                    (qt.Type == RowType.Data ||
                    (qt.Type == RowType.View && qt.Table.Type == "view") ||
                     qt.Type == RowType.Structure ||
                     qt.Type == RowType.Index ||
                     qt.Type == RowType.Trigger))
                {
                    var table = qt.Table;

                    if (qt.Type == RowType.Structure)
                    {
                        // A plain structure edit clears any display order set earlier by ordinal
                        // changes.
                        table.ColumnDisplayOrderOverride = null;
                    }

                    DatabaseSv.AddUndoStack(table, qt.Type, row, currentColumn, ActionType.Modified);

                    // String columns keep the text as typed, so "NULL" stays a literal string.
                    // Non-string columns treat an empty text or any case of "null" as SQL NULL and
                    // clear the editor.
                    if (currentColumn.IsString())
                    {
                        row.Update(newText, currentColumn.Index);
                    }
                    else
                    {
                        if (newText == "" || newText.ToUpper() == "NULL")
                        {
                            row.Update(null, currentColumn.Index);
                            editingText.Text = "";
                        }
                        else
                        {
                            if (currentColumn.IsMoment())
                            {
                                // For date and time columns, CURRENT_TIMESTAMP and NOW(), in any
                                // case, are stored through UpdateConstant as constant expressions
                                // rather than as values.
                                if (newText.ToUpper() == "CURRENT_TIMESTAMP" || newText.ToUpper() == "NOW()")
                                {
                                    // Treat is constant.
                                    row.UpdateConstant(newText, currentColumn.Index);
                                    editingText.Text = "";
                                }
                                else
                                {
                                    row.Update(newText, currentColumn.Index);
                                }
                            }
                            else
                            {
                                row.Update(newText, currentColumn.Index);
                            }
                        }
                    }

                    table.AddUpdateRow(qt.Type, row);
                }
                else
                {
                    Alert.ShowInMain(Localizer.Localized("MelsaVel_does_not_support_editing_this_content"), Localizer.Localized("Error"));
                    return;
                }
            }

            ReloadDataRow(rowItem);
            RowDataChanged?.Invoke(sender, e);
            RowDidChange();
        }

        /// <summary>
        /// Builds a grid column bound by the column's index, using the shared header style plus a
        /// tooltip with the column's name.
        /// </summary>
        private DataGridColumn TextColumn(ColumnInterface column)
        {
            // Underscores are doubled because WPF reads a single underscore in header text as an
            // access key marker.
            string title = (column.Name ?? "").Replace("_", "__");
            var sortType = CurrentSorts.Find(column);
            if (sortType != null)
            {
                // Sort positions are numbered only when more than one sort is active. For example,
                // the second of three sorts gets 2, while a single sort passes -1.
                int index = CurrentSorts.Count > 1 ? CurrentSorts.IndexOf(sortType) + 1 : -1;
                title = sortType.HeaderSortedName(index);
            }

            Style originStyle = (Style)Application.Current.FindResource("ColumnHeaderTyle");
            Style headerStype = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader), originStyle);
            headerStype.Setters.Add(new Setter(ToolTipService.ToolTipProperty, column.GetName()));

            var style = GenerateCellStyleFor(column);
            string binding = column.Index.ToString();

            var tbCell = new VirtualTableContentTextColumn(
                this,
                column,
                title,
                headerStype,
                style,
                binding,
                GetCellTextAlignment(column),
                GetCellAction(column),
                HasLeadingIcon(column));
            tbCell.CellEditingTemplate = GetEditingCellTemplate(column);

            // Với Structure-> Hiển thị cột số thứ tự thay vì tên header.
            if (Type == RowType.Structure)
            {
                // In Structure mode the ordinal_position header reads "#".
                if (column.Name == "ordinal_position")
                {
                    tbCell.Header = "#";
                }
            }

            return tbCell;
        }

        /// <summary>
        /// Builds the cell menu. There is one item per foreign key, carrying the original key and
        /// the cell as a tuple, and its title comes from the edited key if there is one.
        /// Quick-value items follow and share the SetValue handler, each getting the cell as its
        /// parameter. NOW() is shown only for date and time columns.
        /// </summary>
        private ContextMenu GetForeignKeyContextMenu(Button button, ColumnInterface column, DataGridCell cell)
        {
            var menu = new ContextMenu();
            if (column.ForeignKeys != null && column.ForeignKeys.Count > 0)
            {
                foreach (var key in column.ForeignKeys)
                {
                    string headerString;
                    // Show latest changes if possible.
                    var actualKey = key.EditedForeignKey ?? key;
                    // Full titles are used only when the database reports schema support. Short
                    // titles are used otherwise, including when no database is set.
                    if (DatabaseSv.database?.HasSchema == true)
                    {
                        headerString = actualKey.GetFullTitle();
                    }
                    else
                    {
                        headerString = actualKey.GetShortTitle();
                    }
                    var item = new MenuItem()
                    {
                        Header = headerString,
                        CommandParameter = new Tuple<SQLForeignKey, DataGridCell>(key, cell),
                        Style = (Style)FindResource("ForeignKeyStyle")
                    };
                    item.Click += OpenForeignKey;
                    menu.Items.Add(item);
                }

                menu.Items.Add(new Separator());
            }
            var emptyItem = new MenuItem()
            {
                Header = Localizer.Localized("EMPTY"),
                CommandParameter = cell
            };
            var nullItem = new MenuItem()
            {
                Header = Localizer.Localized("NULL"),
                CommandParameter = cell
            };
            var defaultItem = new MenuItem()
            {
                Header = Localizer.Localized("DEFAULT"),
                CommandParameter = cell
            };
            var nowItem = new MenuItem()
            {
                Header = Localizer.Localized("NOW()"),
                CommandParameter = cell
            };
            emptyItem.Click += SetValue;
            nullItem.Click += SetValue;
            defaultItem.Click += SetValue;
            nowItem.Click += SetValue;

            menu.Items.Add(emptyItem);
            menu.Items.Add(new Separator());
            menu.Items.Add(nullItem);
            menu.Items.Add(defaultItem);
            if (column.IsMoment())
            {
                menu.Items.Add(new Separator());
                menu.Items.Add(nowItem);
            }

            return menu;
        }

        /// <summary>
        /// Lists existing keys, each with the key as its parameter, plus a create item whose
        /// parameter is the column name string. Both go to ShowForeignKeyDetail, so that handler
        /// gets either type.
        /// </summary>
        private ContextMenu GetStructureForeignKeyContextMenu(IList<SQLForeignKey> keys, string columnName)
        {
            var menu = new ContextMenu();
            if (keys.Count > 0)
            {
                foreach (var key in keys)
                {
                    string headerString;
                    var actualKey = key.EditedForeignKey ?? key;
                    if (DatabaseSv.database?.HasSchema == true)
                    {
                        headerString = actualKey.GetFullTitle();
                    }
                    else
                    {
                        headerString = actualKey.GetShortTitle();
                    }
                    var item = new MenuItem()
                    {
                        Header = headerString,
                        CommandParameter = key
                    };
                    item.Style = (Style)FindResource("ForeignKeyStyle");
                    item.Click += ShowForeignKeyDetail;
                    menu.Items.Add(item);
                }

                menu.Items.Add(new Separator());
            }

            var newItem = new MenuItem()
            {
                Header = string.Format(Localizer.Localized("Create_new_foreign_key_on_column_name"), columnName.Replace("_", "__")),
                CommandParameter = columnName
            };
            newItem.Click += ShowForeignKeyDetail;

            menu.Items.Add(newItem);

            return menu;
        }

        /// <summary>
        /// Full reset: the pending append queue is cancelled first, then result rows, result
        /// columns, grid columns, displayed rows and source columns are cleared, and width sampling
        /// is reset.
        /// </summary>
        public void CleanUpData()
        {
            CancelPendingAppendData();
            ResRows.Clear();
            ResColumns.Clear();
            HideResetColumnLayoutButton();
            Columns.Clear();
            SourceRows.Clear();
            Source.Columns.Clear();
            ResetInitialColumnWidthSampling(true);
        }

        /// <summary>
        /// Clears rows only. Columns and their widths stay, and width sampling is finalized rather
        /// than reset.
        /// </summary>
        public void CleanUpRows()
        {
            CancelPendingAppendData();
            ResRows.Clear();
            SourceRows.Clear();
            FinalizeInitialColumnWidthSampling();
        }

        /// <summary>
        /// Prepares a reload that will append new rows. If rows are shown, they stay in SourceRows
        /// and the flag tells the next publish to replace them. If none are shown, SourceRows is
        /// cleared now.
        /// </summary>
        public void PrepareRowsForReloadAppend()
        {
            CancelPendingAppendData();
            ResRows.Clear();
            ReplaceSourceRowsOnNextPublish = SourceRows.Count > 0;
            if (!ReplaceSourceRowsOnNextPublish)
            {
                SourceRows.Clear();
            }
            FinalizeInitialColumnWidthSampling();
        }

        public void CancelPendingAppendQueue()
        {
            CancelPendingAppendData();
        }

        /// <summary>
        /// Called before the control is dropped. It stops queued appends, timers and a pending
        /// dispatcher operation, then clears every event and handler field so that no further
        /// callbacks fire.
        /// </summary>
        internal void CleanUpForRemoval()
        {
            CancelPendingAppendData();
            IsAppendingDataRequested = false;
            AppendDrainThrottleTimer?.Stop();
            PostThumbDragInvalidateOperation?.Abort();
            PostThumbDragInvalidateOperation = null;

            RowChanged = null;
            SortChanged = null;
            QuickFilter = null;
            OpenForeignKeyEvent = null;
            ShowForeignKeyEvent = null;
            RowDataChanged = null;
            RenderedRowsChanged = null;
            ShowAllColumnEvent = null;
            FilterColumnHandler = null;
            HideColumnHandler = null;
            OpenRowDetailHandler = null;
            RefreshContentHandler = null;
            OverviewOpenItemEvent = null;
            ContentRowsChanged = null;
            SelectedItemClosed = null;
            ValidateActionControls = null;
            BuildTitle = null;
            CustomQuerySave = null;
        }

        /// <summary>
        /// CleanUpData runs even when res is null, so a null result leaves an empty grid. Width
        /// sampling is enabled only when the result has rows and no append session is running.
        /// </summary>
        public void LoadData(QueryResultInterface res)
        {
            CleanUpData();

            if (res == null)
            {
                return;
            }
            ResRows.AddRange(res.Rows);
            ReloadColumnsIfNeeded(res.Columns);
            UpdateInitialColumnWidthSampling(res.Rows.Count > 0 && !IsAppendingData);
            ReloadData();
            UpdateTableIfNeeded();
        }

        /// <summary>
        /// Same as the overload above, except the grid columns come from cols rather than from
        /// res.Columns.
        /// </summary>
        public void LoadData(QueryResultInterface res, List<ColumnInterface> cols)
        {
            CleanUpData();

            if (res == null)
            {
                return;
            }
            ResRows.AddRange(res.Rows);
            ReloadColumnsIfNeeded(cols);
            UpdateInitialColumnWidthSampling(res.Rows.Count > 0 && !IsAppendingData);
            ReloadData();
            UpdateTableIfNeeded();
        }

        /// <summary>
        /// Fills column metadata from the tables the columns come from. Tables found earlier in the
        /// loop are reused, so GetQueryTable runs only for a column whose table has not matched
        /// yet.
        /// </summary>
        private void PopulateColumns(List<ColumnInterface> columns)
        {
            var populatedTables = new HashSet<SQLItem>();

            foreach (var col in columns)
            {
                var colSchema = (col.Org_Schema ?? "").ToLowerInvariant();
                var colTable = (col.Org_Table ?? "").ToLowerInvariant();
                var colTableOid = col.Org_TableOid;

                var populatedTable = populatedTables.FirstOrDefault(table =>
                {
                    // A table OID that is set and not "0" decides the match alone. Otherwise names
                    // are compared without regard to case, and the schema is compared only when
                    // the column has one.
                    if (!string.IsNullOrWhiteSpace(colTableOid) && colTableOid != "0")
                    {
                        return table.Oid == colTableOid;
                    }

                    if (string.IsNullOrWhiteSpace(colSchema))
                    {
                        if ((table.Name ?? "").ToLowerInvariant() == colTable)
                        {
                            return true;
                        }
                    }
                    else
                    {
                        if ((table.Schema ?? "").ToLowerInvariant() == colSchema)
                        {
                            if ((table.Name ?? "").ToLowerInvariant() == colTable)
                            {
                                return true;
                            }
                        }
                    }
                    return false;
                });

                if (populatedTable != null)
                {
                    DatabaseSv.PopulateColumn(col, populatedTable);
                    continue;
                }

                var loaded = GetQueryTable(col);
                if (loaded.Table != null)
                {
                    populatedTables.Add(loaded.Table);
                    DatabaseSv.PopulateColumn(col, loaded.Table);
                }
            }
        }

        /// <summary>
        /// Starts an append and ignores the task it returns.
        /// </summary>
        public void AppendData(List<ColumnInterface> cols, List<RowInterface> rows)
        {
            AppendDataWithCompletion(cols, rows);
        }

        /// <summary>
        /// Small appends build row items at once and finish with true. Larger appends, or any
        /// append made while another is running or queued, go into the queue and return that
        /// batch's completion task.
        /// </summary>
        public Task<bool> AppendDataWithCompletion(List<ColumnInterface> cols, List<RowInterface> rows)
        {
            if (ShouldQueueAppendData(rows.Count, cols.Count))
            {
                return EnqueueAppendData(cols, rows);
            }

            AppendDataSynchronously(cols, rows);
            return Task.FromResult(true);
        }

        private bool ShouldQueueAppendData(int rowCount, int columnCount)
        {
            // An empty append never queues, even during an append session.
            if (rowCount <= 0)
            {
                return false;
            }

            if (IsAppendingData || HasPendingAppendData)
            {
                return true;
            }

            // The threshold is 20000 estimated cells. For example, 500 rows by 30 columns is 15000
            // and runs at once, while 1000 by 30 is 30000 and is queued.
            return EstimateAppendCellWork(rowCount, columnCount) >= 20000L;
        }

        private static long EstimateAppendCellWork(int rowCount, int columnCount)
        {
            // The product is computed in long so large batches cannot overflow, and zero columns
            // count as one.
            return (long)rowCount * Math.Max(1, columnCount);
        }

        /// <summary>
        /// Gives a label for why an append would be queued. The checks run in priority order: an
        /// append session, then pending work, then cell count, with "sync" otherwise.
        /// </summary>
        private string BuildAppendQueueReason(int rowCount, int columnCount)
        {
            if (IsAppendingDataRequested)
            {
                return "append_session";
            }

            if (HasPendingAppendData)
            {
                return "pending_append";
            }

            if (EstimateAppendCellWork(rowCount, columnCount) >= 20000L)
            {
                return "cell_work";
            }

            return "sync";
        }

        private bool HasPendingAppendData
        {
            get
            {
                // The queue is busy while any batch is waiting, any counted row is unpublished, or
                // a drain is scheduled or running. Queueing while busy keeps appends in order.
                return PendingAppendDataBatches.Count > 0 ||
                    PendingAppendRowCount > 0 ||
                    IsAppendDrainScheduled ||
                    IsAppendDrainRunning;
            }
        }

        private void AppendDataSynchronously(List<ColumnInterface> cols, List<RowInterface> rows)
        {
            // Rows go into ResRows before columns reload, so the result and the grid stay in step.
            ResRows.AddRange(rows);
            UpdateRowHeaderWidthForRows(ResRows.Count);
            ReloadColumnsIfNeeded(cols);
            UpdateInitialColumnWidthSampling(false);

            var filteredCols = FilteredColumns;
            // Materialization info is built once per call and reused for every row. Each row gets
            // its own context while its cells are filled.
            var materializationInfos = BuildColumnMaterializationInfos(filteredCols);
            var newRows = new List<TableContentRowItem>(rows.Count);
            int columnCapacity = GetColumnStorageCapacity(materializationInfos);

            foreach (var row in rows)
            {
                var rowItem = new TableContentRowItem(row, columnCapacity);
                var context = new RowMaterializationContext(row);
                foreach (var info in materializationInfos)
                {
                    SetRowValue(row, info, rowItem, context);
                }

                newRows.Add(rowItem);
            }
            // The row header width is sized for the displayed rows plus the new ones before they
            // are published.
            UpdateRowHeaderWidthForRows(SourceRows.Count + newRows.Count);
            PublishSourceRows(newRows);

            UpdateRowHeightAfterAppend();
            NotifyRenderedRowsChanged();
        }

        private Task<bool> EnqueueAppendData(List<ColumnInterface> cols, List<RowInterface> rows)
        {
            // The rows and filtered columns are copied so the queued batch does not change when
            // the caller or a column reload later changes the original lists.
            var ownedRows = rows.ToList();
            ResRows.AddRange(ownedRows);
            ReloadColumnsIfNeeded(cols);
            UpdateInitialColumnWidthSampling(false);

            var ownedColumns = FilteredColumns.ToList();
            var materializationInfos = BuildColumnMaterializationInfos(ownedColumns);
            var pendingBatch = new PendingAppendDataBatch(ownedRows, ownedColumns, materializationInfos);
            PendingAppendDataBatches.Enqueue(pendingBatch);
            // PendingAppendRowCount adds up rows that are queued but not yet published. The header
            // width and SourceRows capacity are sized for displayed plus pending rows.
            PendingAppendRowCount += ownedRows.Count;
            UpdateRowHeaderWidthForRows(SourceRows.Count + PendingAppendRowCount);
            EnsureSourceRowsCapacityForPendingAppend();
            ScheduleAppendDrain();
            return pendingBatch.Completion;
        }

        private void TableContentScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Scroll events with no vertical or horizontal movement, such as those caused by
            // resizing content, do not update the timestamp.
            bool verticalChanged = Math.Abs(e.VerticalChange) > 0.0;
            bool horizontalChanged = Math.Abs(e.HorizontalChange) > 0.0;
            if (!verticalChanged && !horizontalChanged)
            {
                return;
            }

            // The timestamp is a Stopwatch tick count. It records the last real scroll.
            LastAppendScrollTicks = System.Diagnostics.Stopwatch.GetTimestamp();
        }
    }
}
