/*
 * Gives the table grid its per-column cell styling, a small object model for V8 plugin scripts,
 * lookups from on-screen cells back to row and column models, multi-column sort state, undo/redo
 * refresh and import menu commands. Cell colours come from data triggers bound to each row's
 * "<index>_background" and "<index>_color" strings. Row lookups turn a visual row index into
 * either a filtered row or a pending insert of the current view's type. Every sort command changes
 * CurrentSorts first, then rewrites the column headers, then calls SortDidChange, which either
 * reloads locally or hands the sort list to a SortChanged subscriber.
 */
using Microsoft.ClearScript;
using Microsoft.ClearScript.V8;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Threading;
using MelsaVel.Source;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Drivers.Firebird;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Util;
using MelsaVel.Source.JSExport;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Service.Delegates;
using MelsaVel.Source.Utils;
using static MelsaVel.Source.Windows.Snippet.ExportWindow;
using static MelsaVel.Source.Windows.Workspace.ColumnDefaultWindow;
using ColumnDefaultExpressionValue = MelsaVel.Source.Windows.Workspace.ColumnDefaultWindow.ColumnDefaultExpressionValue;
using ColumnDefaultSequenceValue = MelsaVel.Source.Windows.Workspace.ColumnDefaultWindow.ColumnDefaultSequenceValue;
using ColumnDefaultStringValue = MelsaVel.Source.Windows.Workspace.ColumnDefaultWindow.ColumnDefaultStringValue;

namespace MelsaVel.Source.Windows.Workspace
{
    public partial class TableContent : DataGrid, PluginDelegate
    {
        /// <summary>
        /// Receives the full ordered sort list after any sort change; when a handler is attached,
        /// sorting is left to it instead of the local reload.
        /// </summary>
        public delegate void SortChangedEventHandler(List<HeaderSort> sorts);

        public delegate void ShowForeignKeyEventHandler(object sender, SQLItem item);
        public delegate void ForeignKeyEventHandler(SQLForeignKey key, RowInterface row);
        public delegate void QuicklookEventHandler(Point mousePoint, string originalValue, QuicklookCallback callback = null);
        /// <summary>
        /// Given the value before and after a quicklook edit, so the caller can apply the new one.
        /// </summary>
        public delegate void QuicklookCallback(string oldValue, string newValue);
        public delegate void QuickFilterEventHandler(string column, string value, string op = "=");

        /// <summary>
        /// Returns a style whose trigger bindings include the column index, so column 3 binds
        /// "3_background" and "3_color" on the row item. The default foreground is GridRowOther and
        /// Tag holds SecondaryTextBrush until a trigger replaces them.
        /// </summary>
        private Style GenerateCellStyleFor(ColumnInterface column)
        {
            string t = column.Index.ToString();
            var defStyle = new Style(typeof(DataGridCell))
            {
                Setters =
                {
                    new Setter(BackgroundProperty, null),
                    new Setter(ForegroundProperty,
                        AppDelegate.AppSetting.GetThemeColorFor(ColorKeys.GridRowOther)),
                    new Setter(TagProperty, new DynamicResourceExtension("SecondaryTextBrush"))
                }
            };

            // Row-state triggers match the exact strings "New", "Deleted" and "Modified"; any
            // other value keeps the null background.
            var addedTrigger = new DataTrigger
            {
                Binding = new Binding(t + "_background"), Value = "New",
            };

            addedTrigger.Setters.Add(new Setter(BackgroundProperty,
                AppDelegate.AppSetting.GetThemeColorFor(ColorKeys.GridAdded)));

            var deleteTrigger = new DataTrigger
            {
                Binding = new Binding(t + "_background"), Value = "Deleted"
            };

            deleteTrigger.Setters.Add(new Setter(BackgroundProperty,
                AppDelegate.AppSetting.GetThemeColorFor(ColorKeys.GridDeleted)));

            var updateTrigger = new DataTrigger
            {
                Binding = new Binding(t + "_background"), Value = "Modified"
            };

            updateTrigger.Setters.Add(new Setter(BackgroundProperty,
                AppDelegate.AppSetting.GetThemeColorFor(ColorKeys.GridModified)));

            // Type-colour triggers match the "_color" value against these fixed key names; an
            // unmatched value leaves the default GridRowOther foreground.
            var boolTrigger = new DataTrigger
            {
                Binding = new Binding(t + "_color"), Value = "GridRowBool"
            };

            boolTrigger.Setters.Add(new Setter(ForegroundProperty,
                AppDelegate.AppSetting.GetThemeColorFor(ColorKeys.GridRowBool)));

            var dateTimeTrigger = new DataTrigger
            {
                Binding = new Binding(t + "_color"), Value = "GridRowDateTime"
            };

            dateTimeTrigger.Setters.Add(new Setter(ForegroundProperty,
                AppDelegate.AppSetting.GetThemeColorFor(ColorKeys.GridRowDateTime)));

            var numberTrigger = new DataTrigger
            {
                Binding = new Binding(t + "_color"), Value = "GridRowNumber"
            };

            numberTrigger.Setters.Add(new Setter(ForegroundProperty,
                AppDelegate.AppSetting.GetThemeColorFor(ColorKeys.GridRowNumber)));

            var stringTrigger = new DataTrigger
            {
                Binding = new Binding(t + "_color"), Value = "GridRowString"
            };

            stringTrigger.Setters.Add(new Setter(ForegroundProperty,
                AppDelegate.AppSetting.GetThemeColorFor(ColorKeys.GridRowString)));

            var otherTrigger = new DataTrigger
            {
                Binding = new Binding(t + "_color"), Value = "GridRowOther"
            };

            otherTrigger.Setters.Add(new Setter(ForegroundProperty,
                AppDelegate.AppSetting.GetThemeColorFor(ColorKeys.GridRowOther)));

            // Selection swaps both Foreground and Tag to the selected brush, so anything reading
            // Tag follows the selection colour.
            var selectedTrigger = new Trigger
            {
                Property = DataGridCell.IsSelectedProperty, Value = true
            };

            selectedTrigger.Setters.Add(new Setter(ForegroundProperty,
                new DynamicResourceExtension("DataGridRowSelectedForegroundBrush")));

            selectedTrigger.Setters.Add(new Setter(TagProperty,
                new DynamicResourceExtension("DataGridRowSelectedForegroundBrush")));

            var secondaryTrigger = new DataTrigger
            {
                Binding = new Binding(t + "_color"), Value = "SecondaryTextBrush"
            };
            secondaryTrigger.Setters.Add(new Setter(ForegroundProperty,
                new DynamicResourceExtension("SecondaryTextBrush")));

            var focusTrigger = new Trigger
            {
                Property = UIElement.IsFocusedProperty, Value = true
            };
            focusTrigger.Setters.Add(new Setter(BorderBrushProperty,
                AppDelegate.AppSetting.GetThemeColorFor(ColorKeys.GridSelection)));

            // WPF lets later triggers win when several set the same property, so the order
            // matters: selection overrides the type colours, and secondaryTrigger, added last,
            // keeps SecondaryTextBrush even on a selected cell.
            defStyle.Triggers.Add(addedTrigger);
            defStyle.Triggers.Add(deleteTrigger);
            defStyle.Triggers.Add(updateTrigger);
            defStyle.Triggers.Add(focusTrigger);
            defStyle.Triggers.Add(boolTrigger);
            defStyle.Triggers.Add(dateTimeTrigger);
            defStyle.Triggers.Add(numberTrigger);
            defStyle.Triggers.Add(stringTrigger);
            defStyle.Triggers.Add(otherTrigger);
            defStyle.Triggers.Add(selectedTrigger);
            defStyle.Triggers.Add(secondaryTrigger);

            return defStyle;
        }

        // PluginDelegate
        public void RunScript(object sender, EventArgs e)
        {
            // Only plugin menu items start a script; any other sender does nothing.
            if (sender is PluginMenuItem item)
            {
                var script = PluginService.LoadScript(item.Plugin, item.Script);
                // A new engine is made for each run and disposed in finally, so scripts never
                // share state between runs.
                var engine = new V8ScriptEngine();
                // Scripts reach the grid through "context", and with it the lowercase public
                // methods below such as alert, update and clickedRow.
                engine.AddHostObject("context", this);
                engine.AddHostType("Application", typeof(JSApplication));
                engine.AddHostType("SystemService", typeof(JSAppService));

                try
                {
                    // The script body must run first so that it defines the handler function that
                    // is evaluated next.
                    engine.Execute(script);
                    var handler = item.Script.Handler;

                    if (string.IsNullOrWhiteSpace(handler))
                    {
                        // A missing or blank handler name falls back to calling onRun(context).
                        handler = "onRun";
                    }

                    engine.Evaluate(handler + "(context);");
                }
                catch (Exception ex)
                {
                    // Script failures are only logged; the user sees no alert.
                    AppDelegate.Logger("JS run script error: " + ex.Message);
                }
                finally
                {
                    engine.Dispose();
                }
            }
        }

        public void alert(object title, object content)
        {
            // Formatting with "{0}" turns any script value into text, and a null becomes an empty
            // string.
            Alert.ShowInMain(string.Format("{0}", content), string.Format("{0}", title));
        }

        public void update()
        {
            // Reloads the row under the current cell, then raises RowDataChanged with null
            // arguments so listeners refresh.
            int rowIndex = CurrentRowIndex();
            ReloadRow(rowIndex);

            RowDataChanged?.Invoke(this, null);
        }

        public RowInterface clickedRow()
        {
            return CurrentCellRowData();
        }

        public ColumnInterface clickedColumn()
        {
            return CurrentCellColumnData();
        }

        public SQLItem currentItem()
        {
            // Only a data view exposes its table to scripts; column, index and trigger views
            // return null.
            if (Type == RowType.Data)
            {
                return Table;
            }

            return null;
        }

        public string clickedRowValue()
        {
            RowInterface row = CurrentCellRowData();

            if (row != null)
            {
                ColumnInterface col = CurrentCellColumnData();

                if (col != null)
                {
                    // Gives the row's last raw value for the current column, or null when no cell
                    // is current.
                    return row.LastRaw(col.Index);
                }
            }

            return null;
        }

        public void openURL(string url)
        {
            try
            {
                AppDelegate.OpenURL(url);
            }
            catch (Exception ex)
            {
                // Unlike script errors, URL failures are both logged and shown to the user.
                AppDelegate.Logger("JS open URL error: " + ex.Message);
                Alert.ShowInMain(ex.ToString(), "Error");
            }
        }

        /* Reading */
        private string GetValueAt(DataGridCell gridCell)
        {
            // Resolves the cell's column and row models and reads that row's last raw value; any
            // missing step gives null.
            if (gridCell != null)
            {
                ColumnInterface column = GetColumnDataAtGridCell(gridCell);

                if (column != null)
                {
                    RowInterface row = GetRowDataAtGridCell(gridCell);

                    if (row != null)
                    {
                        return row.LastRaw(column.Index);
                    }
                }
            }

            return null;
        }

        private int GetRowIndexFromGridRow(DataGridRow gridRow)
        {
            // Position within Items; IndexFromContainer gives -1 when the row container does not
            // belong to this grid.
            return ItemContainerGenerator.IndexFromContainer(gridRow);
        }

        private ColumnInterface GetColumnDataAtGridCell(DataGridCell gridCell)
        {
            if (gridCell != null)
            {
                return GetColumnDataAtGridColumn(gridCell.Column);
            }

            return null;
        }

        private RowInterface GetRowDataAtGridCell(DataGridCell gridCell)
        {
            // Walks the visual tree up from the cell to find the row that holds it.
            DataGridRow gridRow = gridCell.VisualUpwardSearch<DataGridRow>();

            if (gridRow != null)
            {
                return GetRowDataAtGridRow(gridRow);
            }

            return null;
        }

        private ColumnInterface GetColumnDataAtGridColumn(DataGridColumn gridColumn)
        {
            // Only TBTextColumn carries a model column; any other grid column type maps to null.
            if (gridColumn is TBTextColumn col)
            {
                return col.Column;
            }

            return null;
        }

        private RowInterface GetRowDataAtGridRow(DataGridRow gridRow)
        {
            int rowIndex = GetRowIndexFromGridRow(gridRow);
            return GetRowDataAtRowIndex(rowIndex);
        }

        private RowInterface GetRowDataAtRowIndex(int index)
        {
            // Indexes run through FilteredRows first and then the pending inserts for the view
            // type. With 10 filtered rows and 2 pending data rows, index 11 gives
            // WillInsertRows[1] and index 12 gives null.
            if (index < 0)
            {
                return null;
            }

            List<RowInterface> rows = FilteredRows;
            int offset = rows.Count;
            QueryTable query = GetQueryTable();

            SQLItem table = query.Table;
            RowType type = query.Type;

            // When the query has no table, even indexes inside the filtered rows give null.
            if (table != null)
            {
                if (index < offset)
                {
                    return rows[index];
                }
                else if (type == RowType.Data && index - offset < table.WillInsertRows.Count)
                {
                    return table.WillInsertRows[index - offset];
                }
                else if (type == RowType.Column && index - offset < table.WillInsertColumns.Count)
                {
                    return table.WillInsertColumns[index - offset];
                }
                else if (type == RowType.Index && index - offset < table.WillInsertIndices.Count)
                {
                    return table.WillInsertIndices[index - offset];
                }
                else if (type == RowType.Trigger && index - offset < table.WillInsertTriggers.Count)
                {
                    return table.WillInsertTriggers[index - offset];
                }
            }

            return null;
        }

        public DataGridCell CurrentGridCell(DataGrid grid)
        {
            DataGridCellInfo cellInfo = CurrentCell;

            if (CurrentCell.IsValid)
            {
                // GetCellContent only returns an element for a realized row, so a virtualized
                // current cell yields null.
                FrameworkElement content = cellInfo.Column.GetCellContent(cellInfo.Item);

                if (content != null)
                {
                    // The content element's parent is the DataGridCell itself; any other parent
                    // counts as no cell.
                    if (content.Parent is DataGridCell parent)
                    {
                        return parent;
                    }
                }
            }

            return null;
        }

        public RowInterface CurrentCellRowData()
        {
            DataGridCell grid = CurrentGridCell(this);

            if (grid != null)
            {
                RowInterface row = GetRowDataAtGridCell(grid);

                if (row != null)
                {
                    return row;
                }
            }

            return null;
        }

        public ColumnInterface CurrentCellColumnData()
        {
            DataGridCell grid = CurrentGridCell(this);

            if (grid != null)
            {
                ColumnInterface column = GetColumnDataAtGridCell(grid);

                if (column != null)
                {
                    return column;
                }
            }

            return null;
        }

        /// <summary>
        /// Visual index of the current cell's row, or -1 when there is no current cell or row.
        /// </summary>
        public int CurrentRowIndex()
        {
            DataGridCell grid = CurrentGridCell(this);

            if (grid != null)
            {
                DataGridRow row = grid.VisualUpwardSearch<DataGridRow>();

                if (row != null)
                {
                    int index = GetRowIndexFromGridRow(row);
                    return index;
                }
            }

            return -1;
        }

        /* Local Filter */
        public void FilterLocalRows(string keyword)
        {
            // Ignored unless local filtering is allowed; the keyword is stored before the reload
            // so the reload can use it.
            if (AllowLocalFilter == true)
            {
                Keyword = keyword;
                ReloadData();
            }
        }

        private void SortDidChange()
        {
            // With no SortChanged subscriber the grid reloads locally; otherwise only the
            // subscriber is told, with CurrentSorts.
            if (SortChanged == null)
            {
                ReloadData();
            }
            else
            {
                SortChanged?.Invoke(CurrentSorts);
            }
        }

        /// <summary>
        /// Clicking a header makes a single-column sort: it steps that column's direction with
        /// Next(), drops every other sort, and sets e.Handled so the DataGrid's built-in sort does
        /// not run.
        /// </summary>
        private void SortHandler(object sender, DataGridSortingEventArgs e)
        {
            if (e.Column is TBTextColumn col)
            {
                var currentDirection = HeaderSortDirection.Unsorted;
                HeaderSort currentSort = CurrentSorts.Find(col.Column);

                if (currentSort != null)
                {
                    currentDirection = currentSort.Direction;
                }

                ColumnInterface column = col.Column;
                HeaderSortDirection nextDirection = currentDirection.Next();

                CurrentSorts.Clear();
                // If Next() returns Unsorted, AddSortColumn adds nothing, so the sort list ends up
                // empty.
                AddSortColumn(new HeaderSort(column, nextDirection));

                UpdateColumnHeaders();
                SortDidChange();

                e.Handled = true;
            }
        }

        private void ExecuteSortColumn(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item)
            {
                if (item.CommandParameter is HeaderSort sort)
                {
                    // The menu's single-column sort replaces every existing sort, while
                    // ExecuteSortMultipleColumns below keeps them and adds or updates one.
                    CurrentSorts.Clear();
                    AddSortColumn(sort);
                    UpdateColumnHeaders();
                    SortDidChange();
                }
            }
        }

        private void ExecuteSortMultipleColumns(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item)
            {
                if (item.CommandParameter is HeaderSort sort)
                {
                    AddSortColumn(sort);
                    UpdateColumnHeaders();
                    SortDidChange();
                }
            }
        }

        /// <summary>
        /// An existing entry is changed in place and keeps its priority, and Unsorted removes it. A
        /// new entry is appended only when it has a direction, so it ranks after the sorts already
        /// present.
        /// </summary>
        private void AddSortColumn(HeaderSort sort)
        {
            var index = CurrentSorts.Find(sort.Column);

            if (index != null)
            {
                if (sort.Direction == HeaderSortDirection.Unsorted)
                {
                    CurrentSorts.Remove(index);
                }
                else
                {
                    index.Direction = sort.Direction;
                }
            }
            else if (sort.Direction != HeaderSortDirection.Unsorted)
            {
                CurrentSorts.Add(sort);
            }
        }

        private void UpdateColumnHeaders()
        {
            for (var i = 0; i < Columns.Count; i++)
            {
                var gridColumn = Columns[i];
                if (gridColumn is TBTextColumn col)
                {
                    ColumnInterface column = col.Column;

                    if (column != null)
                    {
                        // Underscores are doubled so the header shows them literally
                        col.Header = column.Name.Replace("_", "__");
                        // Resets the plain name first so a column removed from the sort loses its
                        // old marker.
                        var sort = CurrentSorts.Find(column);

                        if (sort != null)
                        {
                            // Priority numbers show only when more than one column is sorted: with
                            // three sorts the second is 2, and a lone sort passes -1.
                            var index = CurrentSorts.Count > 1 ? CurrentSorts.IndexOf(sort) + 1 : -1;
                            col.Header = sort.HeaderSortedName(index);
                        }
                    }
                }
            }
        }

        /*
         * For Undo/Redo action to correctly refresh table UI
         * if current opened table contains changed object
         */
        public void UndoRedoUI(IChangeObject changeObject)
        {
            if (CanUndoRedoWith(changeObject))
            {
                // The selection is kept by position, since ReloadData can replace the item
                // objects.
                int index = SelectedIndex;

                ReloadData();

                // Bounds check because the reload may leave fewer rows than before.
                if (index > -1 && index < Items.Count)
                {
                    SelectedItem = Items[index];
                }
            }
        }

        private bool CanUndoRedoWith(IChangeObject changeObject)
        {
            // A change matters only when it targets this view's table and row type.
            QueryTable queryTable = GetQueryTable();
            SQLItem table = queryTable.Table;
            RowType type = queryTable.Type;

            if (table != null)
            {
                if (changeObject is RowChangeObject rowChange)
                {
                    if (rowChange.Item.Compare(table) && rowChange.RowType == type)
                    {
                        return true;
                    }
                }

                if (changeObject is MultiRowsChangeObject rowsChange)
                {
                    // For a multi-row change only the first object is checked, which assumes all
                    // of them share one table and row type.
                    if (rowsChange.Objects.Count > 0)
                    {
                        if (rowsChange.Objects[0].Item.Compare(table))
                        {
                            if (rowsChange.Objects[0].RowType == type)
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        private void ImportFromCSV(object sender, RoutedEventArgs e)
        {
            if (Window.GetWindow(this) is WorkspaceWindow window)
            {
                // The table can be null for a query with no resolvable table, and it is passed on
                // as is.
                SQLItem item = GetQueryTable().Table;
                window.ImportCSV(item, null);
            }
        }

        private void ImportFromSQL(object sender, RoutedEventArgs e)
        {
            if (Window.GetWindow(this) is WorkspaceWindow window)
            {
                window.ImportSQL(this, null);
            }
        }

        public void CacheColumnSizesAndWidths()
        {
            Dictionary<string, object> options = BuildOptions();
            // Depends on BuildOptions filling both keys; a missing key throws
            // KeyNotFoundException, and a value of another type becomes null through the "as"
            // cast.
            CachedColumnPosition = options["columnPosition"] as Dictionary<string, int>;
            CachedColumnSize = options["columnSize"] as Dictionary<string, DataGridLength>;
        }

        /// <summary>
        /// Sorted by grid position rather than click order, using one Items.IndexOf lookup per
        /// selected item.
        /// </summary>
        public IList OrderedSelectedItems =>
        SelectedItems.Cast<object>().OrderBy(o => Items.IndexOf(o)).ToList();

        /// <summary>
        /// Resolution order is the bound Table, then the given column, then the first result
        /// column; with none of these the QueryTable has a null table and the view's Type.
        /// </summary>
        public QueryTable GetQueryTable(ColumnInterface column = null)
        {
            if (Table != null)
            {
                return new QueryTable(Table, Type);
            }

            if (column != null)
            {
                return DatabaseSv.GetQueryTable(column);
            }

            ColumnInterface column0 = ResColumns.FirstOrDefault();

            if (column0 != null)
            {
                return DatabaseSv.GetQueryTable(column0);
            }

            return new QueryTable(null, Type);
        }

        private List<SQLItem> GetAllTablesInQuery()
        {
            if (Table != null)
            {
                return new List<SQLItem> { Table };
            }

            // A query result can join several tables, so each result column is resolved and
            // duplicates are removed through SQLItem equality; the list order is not defined.
            var tableSet = new HashSet<SQLItem>();
            foreach (var column in ResColumns)
            {
                QueryTable query = GetQueryTable(column);
                if (query.Table != null)
                {
                    tableSet.Add(query.Table);
                }
            }

            return tableSet.ToList();
        }

    }

    /// <summary>
    /// Pairs one SQL item with the columns chosen from it.
    /// </summary>
    public class ExportSource
    {
        public SQLItem Item { set; get; }
        public List<ColumnInterface> Columns { set; get; }
    }
}
