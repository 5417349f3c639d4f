/*
 * Builds the right-click menus for result cells and column headers, does find-and-replace over the
 * result rows, and re-raises events that come from content tabs. Each menu item carries its target
 * in CommandParameter, such as the clicked cell, a column, a tuple or a HeaderSort, and the click
 * handlers read it back from the sender. Replace either sweeps every row or starts at the selected
 * row and wraps around. Each match goes through UpdateRow, which pushes an undo entry, writes the
 * converted value into the row, queues the row on its table and reloads the visible row. The
 * header reset action empties the cached column positions and widths, then rebuilds the columns
 * from FilteredColumns and reloads the data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using MelsaVel.Source.Service;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Models;
using MelsaVel.Source.Windows.Dialog;
using MelsaVel.Source.Windows.Component;
using System.Windows.Automation.Peers;
using MelsaVel.Source.Windows.Workspace.Dialog;

namespace MelsaVel.Source.Windows.Workspace.Control;

public partial class TableContent : DataGrid, PluginDelegate
{
    /// <summary>
    /// Fills the given cell context menu with quick look, paste, duplicate, set value, copy, export
    /// and delete items, then any plugin items. It returns at once and adds nothing when the click
    /// did not land on a cell.
    /// </summary>
    private void AddResultMenuItems(ContextMenu Menu, MouseButtonEventArgs e)
    {
        // e.OriginalSource is the innermost element that was hit, often a Grid, Border or
        // TextBlock inside the cell template, so it has to be mapped back to its cell.
        var cell = this.GetDataGridCelFromCellElement(e.OriginalSource);

        if (cell == null)
        {
            return;
        }

        // Past the early return the cell is set, so these items start enabled; NOW() alone starts
        // disabled and is enabled further down only for moment columns.
        var copyTSVMenu = new MenuItem { Header = Localizer.Localized("Copy"), InputGestureText = "Ctrl C", IsEnabled = cell != null };
        var copyCellItem = new MenuItem { Header = Localizer.Localized("Copy_cell_value"), IsEnabled = cell != null };
        var copyColumnItem = new MenuItem { Header = Localizer.Localized("Copy_all_column_values"), IsEnabled = cell != null };
        var copyPlainItem = new MenuItem { Header = Localizer.Localized("Plain_text"), IsEnabled = cell != null };
        var copyMarkdownItem = new MenuItem { Header = Localizer.Localized("Markdown_table"), IsEnabled = cell != null };
        var copyTSVItem = new MenuItem { Header = Localizer.Localized("TSV"), IsEnabled = cell != null };
        var copyTSVHeaderItem = new MenuItem { Header = Localizer.Localized("TSV_with_header"), IsEnabled = cell != null };
        var copyCSVItem = new MenuItem { Header = Localizer.Localized("CSV"), IsEnabled = cell != null };
        var copyCSVHeaderItem = new MenuItem { Header = Localizer.Localized("CSV_with_header"), IsEnabled = cell != null };
        var copyJSONItem = new MenuItem { Header = Localizer.Localized("JSON"), IsEnabled = cell != null };
        var copyInsertItem = new MenuItem { Header = Localizer.Localized("Insert_statement"), IsEnabled = cell != null };
        var copyAsItem = new MenuItem { Header = Localizer.Localized("Copy_as"), IsEnabled = cell != null };
        var viewQuickLookItem = new MenuItem { Header = Localizer.Localized("Quick_look_editor"), InputGestureText = "Ctrl Enter", IsEnabled = cell != null };
        var pasteItem = new MenuItem { Header = Localizer.Localized("Paste"), InputGestureText = "Ctrl V", IsEnabled = cell != null };
        var duplicateItem = new MenuItem { Header = Localizer.Localized("Duplicate"), InputGestureText = "Ctrl D", IsEnabled = cell != null };
        var exportResultItem = new MenuItem { Header = Localizer.Localized("Export_result_dots"), IsEnabled = cell != null };
        var deleteRowItem = new MenuItem { Header = Localizer.Localized("Delete_rows"), InputGestureText = "Delete", IsEnabled = cell != null };
        var setValueItem = new MenuItem { Header = Localizer.Localized("Set_value"), IsEnabled = cell != null };
        // The four Set value items all share the SetValue handler, so each one carries the clicked
        // cell as its CommandParameter.
        var nullValueItem = new MenuItem { Header = Localizer.Localized("NULL"), IsEnabled = cell != null, CommandParameter = cell };
        var emptyValueItem = new MenuItem { Header = Localizer.Localized("EMPTY"), IsEnabled = cell != null, CommandParameter = cell };
        var defaultValueItem = new MenuItem { Header = Localizer.Localized("DEFAULT"), IsEnabled = cell != null, CommandParameter = cell };
        var nowValueItem = new MenuItem { Header = Localizer.Localized("NOW()"), IsEnabled = false, CommandParameter = cell };

        deleteRowItem.Click += new RoutedEventHandler(DeleteRows);
        copyTSVItem.Click += new RoutedEventHandler(CopyAsTSV);
        copyTSVHeaderItem.Click += new RoutedEventHandler(CopyAsTSVWithHeader);
        copyCSVItem.Click += new RoutedEventHandler(CopyAsCSV);
        // The top-level Copy item (Ctrl C) runs the same handler as the TSV entry under Copy as.
        copyTSVMenu.Click += new RoutedEventHandler(CopyAsTSV);
        pasteItem.Click += new RoutedEventHandler(PasteRows);
        copyCellItem.Click += new RoutedEventHandler(CopyCellValue);
        copyColumnItem.Click += new RoutedEventHandler(CopyColumnValues);
        viewQuickLookItem.Click += new RoutedEventHandler(ViewQuickLook);
        duplicateItem.Click += new RoutedEventHandler(DuplicateRows);
        copyInsertItem.Click += new RoutedEventHandler(CopyAsSQL);
        copyJSONItem.Click += new RoutedEventHandler(CopyAsJSON);
        exportResultItem.Click += new RoutedEventHandler(ExportCurrentPage);
        copyMarkdownItem.Click += new RoutedEventHandler(CopyAsMarkdownTable);
        copyPlainItem.Click += new RoutedEventHandler(CopyAsPlainText);
        copyCSVHeaderItem.Click += new RoutedEventHandler(CopyAsCSVWithHeader);
        nullValueItem.Click += new RoutedEventHandler(SetValue);
        emptyValueItem.Click += new RoutedEventHandler(SetValue);
        defaultValueItem.Click += new RoutedEventHandler(SetValue);
        nowValueItem.Click += new RoutedEventHandler(SetValue);

        // GetPosition(null) measures the point relative to the root element, and quick look gets
        // that point together with the cell as a tuple.
        var mousePosition = e.GetPosition(null);
        viewQuickLookItem.CommandParameter = new Tuple<Point, DataGridCell>(mousePosition, cell);

        if (cell != null)
        {
            if (cell.Column is TBTextColumn column)
            {
                // column.Column is the model column behind this grid column; copy-column gets it
                // paired with the cell, and NOW() is enabled only when that column reports
                // IsMoment.
                ColumnInterface? columnInterface = column.Column;
                copyColumnItem.CommandParameter = new Tuple<ColumnInterface, DataGridCell>(columnInterface, cell);
                nowValueItem.IsEnabled = columnInterface != null && columnInterface.IsMoment();
                copyCellItem.CommandParameter = cell;
            }
        }

        copyAsItem.Items.Add(copyPlainItem);
        copyAsItem.Items.Add(new Separator());
        copyAsItem.Items.Add(copyJSONItem);
        copyAsItem.Items.Add(new Separator());
        copyAsItem.Items.Add(copyMarkdownItem);
        copyAsItem.Items.Add(new Separator());
        copyAsItem.Items.Add(copyTSVItem);
        copyAsItem.Items.Add(copyTSVHeaderItem);
        copyAsItem.Items.Add(new Separator());
        copyAsItem.Items.Add(copyCSVItem);
        copyAsItem.Items.Add(copyCSVHeaderItem);
        copyAsItem.Items.Add(new Separator());
        copyAsItem.Items.Add(copyInsertItem);

        setValueItem.Items.Add(emptyValueItem);
        setValueItem.Items.Add(new Separator());
        setValueItem.Items.Add(nullValueItem);
        setValueItem.Items.Add(defaultValueItem);
        // NOW() joins the submenu only for moment columns, so for any other column the item is
        // built but never shown.
        if (cell != null)
        {
            if (cell.Column is TBTextColumn column)
            {
                ColumnInterface? columnInterface = column.Column;

                if (columnInterface != null && columnInterface.IsMoment())
                {
                    setValueItem.Items.Add(new Separator());
                    setValueItem.Items.Add(nowValueItem);
                }
            }
        }

        Menu.Items.Add(viewQuickLookItem);

        Menu.Items.Add(new Separator());

        Menu.Items.Add(pasteItem);
        Menu.Items.Add(duplicateItem);

        Menu.Items.Add(new Separator());

        Menu.Items.Add(setValueItem);
        Menu.Items.Add(new Separator());
        Menu.Items.Add(copyTSVMenu);
        Menu.Items.Add(copyCellItem);
        Menu.Items.Add(copyColumnItem);
        Menu.Items.Add(copyAsItem);

        Menu.Items.Add(new Separator());

        Menu.Items.Add(exportResultItem);
        Menu.Items.Add(new Separator());
        Menu.Items.Add(deleteRowItem);

        // Plugin items for the "data" context are appended after the built-in items, and this grid
        // is passed in as the plugin delegate.
        var pluginMenuItems = PluginService.GetPluginMenuItems("data", this);
        if (pluginMenuItems.Count > 0)
        {
            // Written out in full because, inside this namespace, the bare name Control resolves
            // to the namespace segment. Every returned item must be a Control, or this foreach
            // cast throws.
            foreach (System.Windows.Controls.Control item in pluginMenuItems)
            {
                Menu.Items.Add(item);
            }
        }
    }

    /// <summary>
    /// Updates a menu that already exists instead of building one. Copy, Duplicate, Delete and Set
    /// value are enabled only when the click is over a cell, and each Set value subitem is pointed
    /// at the newly clicked cell.
    /// </summary>
    private void PreviewMetaContextMenu(MouseButtonEventArgs e, ContextMenu ctxMenu)
    {
        // The lookups match on localized header text, so an item whose header does not match the
        // localized string is left unchanged.
        var menuCopy = this.FindMenuItem(ctxMenu, Localizer.Localized("Copy"));
        var menuDup = this.FindMenuItem(ctxMenu, Localizer.Localized("Duplicate"));
        var menuDel = this.FindMenuItem(ctxMenu, Localizer.Localized("Delete"));
        var menuSetValue = this.FindMenuItem(ctxMenu, Localizer.Localized("Set_value"));

        var cell = this.GetDataGridCelFromCellElement(e.OriginalSource);
        var isEnabled = cell != null;

        if (menuCopy != null)
        {
            menuCopy.IsEnabled = isEnabled;
        }

        if (menuDup != null)
        {
            menuDup.IsEnabled = isEnabled;
        }

        if (menuDel != null)
        {
            menuDel.IsEnabled = isEnabled;
        }

        if (menuSetValue != null)
        {
            menuSetValue.IsEnabled = isEnabled;

            // Separators are not MenuItem and are skipped; when no cell was hit, the subitems
            // receive a null parameter.
            foreach (var item in menuSetValue.Items)
            {
                if (item is MenuItem sub)
                    sub.CommandParameter = cell;
            }
        }
    }

    /// <summary>
    /// Builds one column header's menu. The single-column sort items all go to ExecuteSortColumn,
    /// with a HeaderSort giving the direction (Unsorted for Remove sort). The two multi-column
    /// items go to ExecuteSortMultipleColumns. If the header's column is not a TBTextColumn, no
    /// item gets a CommandParameter.
    /// </summary>
    private ContextMenu CreateHeaderContextMenu(DataGridColumnHeader header)
    {
        ContextMenu ctxMenu = new ContextMenu();

        var copyHeader = Localizer.SetLocalizedHeader(new MenuItem { Header = "Copy name" }, "Copy_name");
        var filterWidthColumn = Localizer.SetLocalizedHeader(new MenuItem { Header = "Filter with column" }, "Filter_with_column");
        var hideThisColumn = Localizer.SetLocalizedHeader(new MenuItem { Header = "Hide this column" }, "Hide_this_column");
        var menuSortAsc = new MenuItem { Header = Localizer.Localized("Menu_Sort_Ascending") };
        var menuSortDesc = new MenuItem { Header = Localizer.Localized("Menu_Sort_Descending") };
        var menuSortMultipleCols = new MenuItem { Header = Localizer.Localized("Menu_Sort_multiple_Columns") };
        var menuMultipleAsc = new MenuItem { Header = Localizer.Localized("Menu_Ascending") };
        var menuMultipleDesc = new MenuItem { Header = Localizer.Localized("Menu_Descending") };
        var menuSortClear = Localizer.SetLocalizedHeader(new MenuItem { Header = "Remove sort" }, "Remove_sort");
        var resetColumnWidthPosition = Localizer.SetLocalizedHeader(new MenuItem { Header = "Reset column Positions and Widths" }, "Reset_column_positions_and_widths");

        copyHeader.Click += new RoutedEventHandler(CopyHeaderName);
        filterWidthColumn.Click += new RoutedEventHandler(FilterWidthColumn);
        hideThisColumn.Click += new RoutedEventHandler(HideColumn);
        menuSortAsc.Click += new RoutedEventHandler(ExecuteSortColumn);
        menuSortDesc.Click += new RoutedEventHandler(ExecuteSortColumn);
        menuSortClear.Click += new RoutedEventHandler(ExecuteSortColumn);
        resetColumnWidthPosition.Click += new RoutedEventHandler(ResetColumnPositionsAndWidths);

        menuMultipleAsc.Click += new RoutedEventHandler(ExecuteSortMultipleColumns);
        menuMultipleDesc.Click += new RoutedEventHandler(ExecuteSortMultipleColumns);

        if (header.Column is TBTextColumn column)
        {
            copyHeader.CommandParameter = column;
            filterWidthColumn.CommandParameter = column;
            hideThisColumn.CommandParameter = column;
            menuSortAsc.CommandParameter = new HeaderSort(column.Column, HeaderSortDirection.Acending);
            menuSortDesc.CommandParameter = new HeaderSort(column.Column, HeaderSortDirection.Descending);
            menuSortClear.CommandParameter = new HeaderSort(column.Column, HeaderSortDirection.Unsorted);

            menuMultipleAsc.CommandParameter = new HeaderSort(column.Column, HeaderSortDirection.Acending);
            menuMultipleDesc.CommandParameter = new HeaderSort(column.Column, HeaderSortDirection.Descending);
        }

        menuSortMultipleCols.Items.Add(menuMultipleAsc);
        menuSortMultipleCols.Items.Add(menuMultipleDesc);

        ctxMenu.Items.Add(copyHeader);
        ctxMenu.Items.Add(new Separator());
        // Filter and hide are offered only when the grid's DataContext is a TableDataController.
        if (DataContext is TableDataController)
        {
            ctxMenu.Items.Add(filterWidthColumn);
            ctxMenu.Items.Add(hideThisColumn);
            ctxMenu.Items.Add(new Separator());
        }
        ctxMenu.Items.Add(resetColumnWidthPosition);
        ctxMenu.Items.Add(new Separator());
        ctxMenu.Items.Add(menuSortAsc);
        ctxMenu.Items.Add(menuSortDesc);
        ctxMenu.Items.Add(menuSortMultipleCols);
        ctxMenu.Items.Add(new Separator());
        ctxMenu.Items.Add(menuSortClear);

        return ctxMenu;
    }

    /// <summary>
    /// Reduced header menu with only copy name, ASC, DESC and Remove sort. It has no filter, hide,
    /// reset or multi-column sort, and its sort items share ExecuteSortColumn with the full header
    /// menu.
    /// </summary>
    private ContextMenu CreateOverviewHeaderContextMenu(DataGridColumnHeader header)
    {
        ContextMenu ctxMenu = new ContextMenu();

        var copyHeader = Localizer.SetLocalizedHeader(new MenuItem(), "Copy_name");
        var menuSortAsc = new MenuItem { Header = "ASC" };
        var menuSortDesc = new MenuItem { Header = "DESC" };
        var menuSortClear = Localizer.SetLocalizedHeader(new MenuItem(), "Remove_sort");

        copyHeader.Click += new RoutedEventHandler(CopyHeaderName);
        menuSortAsc.Click += new RoutedEventHandler(ExecuteSortColumn);
        menuSortDesc.Click += new RoutedEventHandler(ExecuteSortColumn);
        menuSortClear.Click += new RoutedEventHandler(ExecuteSortColumn);

        if (header.Column is TBTextColumn column)
        {
            copyHeader.CommandParameter = column;
            menuSortAsc.CommandParameter = new HeaderSort(column.Column, HeaderSortDirection.Acending);
            menuSortDesc.CommandParameter = new HeaderSort(column.Column, HeaderSortDirection.Descending);
            menuSortClear.CommandParameter = new HeaderSort(column.Column, HeaderSortDirection.Unsorted);
        }

        ctxMenu.Items.Add(copyHeader);
        ctxMenu.Items.Add(new Separator());
        ctxMenu.Items.Add(menuSortAsc);
        ctxMenu.Items.Add(menuSortDesc);
        ctxMenu.Items.Add(new Separator());
        ctxMenu.Items.Add(menuSortClear);

        return ctxMenu;
    }

    /// <summary>
    /// Passes the column's model name to HideColumnHandler with null args. It does nothing if no
    /// handler is set or if the parameter is not a TBTextColumn.
    /// </summary>
    private void HideColumn(object sender, RoutedEventArgs e)
    {
        var menu = sender as MenuItem;
        if (menu is not null)
        {
            var column = menu.CommandParameter as TBTextColumn;
            if (column is not null)
            {
                HideColumnHandler?.Invoke(column.Column.Name, null);
            }
        }
    }

    /// <summary>
    /// Same pattern as HideColumn, but the column name goes to FilterColumnHandler.
    /// </summary>
    private void FilterWidthColumn(object sender, RoutedEventArgs e)
    {
        MenuItem? menu = sender as MenuItem;
        if (menu is not null)
        {
            TBTextColumn? column = menu.CommandParameter as TBTextColumn;
            if (column is not null)
            {
                FilterColumnHandler?.Invoke(column.Column.Name, null);
            }
        }
    }

    /// <summary>
    /// Copies the model column name, not the header caption, to the clipboard through
    /// SystemService.TrySaveToClipboard.
    /// </summary>
    private void CopyHeaderName(object sender, RoutedEventArgs e)
    {
        MenuItem? menu = sender as MenuItem;
        if (menu is not null)
        {
            TBTextColumn? column = menu.CommandParameter as TBTextColumn;
            if (column is not null)
            {
                SystemService.TrySaveToClipboard(column.Column.Name);
            }
        }
    }

    /// <summary>
    /// Replaces both layout caches with empty dictionaries and raises ShowAllColumnEvent. It then
    /// clears the grid's columns and Source.Columns before LoadColumns runs, so the rebuilt set
    /// does not pile up on the old one, and finally reloads the data.
    /// </summary>
    private void ResetColumnPositionsAndWidths(object sender, RoutedEventArgs e)
    {
        CachedColumnPosition = new Dictionary<string, int>();
        CachedColumnSize = new Dictionary<string, DataGridLength>();
        ShowAllColumnEvent?.Invoke(this, null);

        this.Columns.Clear();
        this.Source.Columns.Clear();
        this.LoadColumns(this.FilteredColumns);
        this.ReloadData();
    }

    /// <summary>
    /// Entry point for find-and-replace; column is either the localized "Any_column" label or an
    /// exact column name. Replace-all tries every index below ResRows.Count once, and ReplaceTextAt
    /// changes at most one column per row. If nothing changed anywhere, the error sound plays.
    /// </summary>
    public void Replace(string fromWord, string toWord, string column, string op, bool matchCases, bool isReplaceAll)
    {
        if (isReplaceAll)
        {
            bool updated = false;
            for (int index = 0; index < this.ResRows.Count; index++)
            {
                // The call is written before || updated so short-circuiting can never skip the
                // remaining rows once one row has changed.
                updated = this.ReplaceTextAt(index, fromWord, toWord, column, op, matchCases) || updated;
            }

            if (!updated)
            {
                SystemService.PlayErrorSound();
                return;
            }
        }
        else
        {
            // Single replace starts at the selected item, or at the first item when nothing is
            // selected, and does nothing on an empty grid.
            object? selectedItem = this.SelectedItem;
            if (this.SelectedItem == null && this.Items.Count > 0)
            {
                selectedItem = this.Items[0];
            }

            if (selectedItem == null)
            {
                return;
            }

            int rowIndex = this.Items.IndexOf(selectedItem);
            bool replaced = this.ReplaceTextAt(rowIndex, fromWord, toWord, column, op, matchCases);

            if (replaced)
            {
                this.SelectedItem = selectedItem;
                this.ScrollToSelectedItem();
            }
            else
            {
                // On a miss it walks forward with wraparound until it is back at the start row,
                // and the first row that changes becomes the selection. Example: with 3 items and
                // row 2 selected, it tries 2, then 0 and 1, and stops before 2 again.
                int nextIndex = GetNextIndexOrReturnTop(rowIndex);
                while (nextIndex != rowIndex)
                {
                    if (this.ReplaceTextAt(nextIndex, fromWord, toWord, column, op, matchCases))
                    {
                        this.SelectedItem = this.Items[nextIndex];
                        this.ScrollToSelectedItem();
                        return;
                    }
                    nextIndex = GetNextIndexOrReturnTop(nextIndex);
                }

                SystemService.PlayErrorSound();
            }
        }
    }

    /// <summary>
    /// Next index with wraparound. With Count 5, index 2 gives 3 and index 4 gives 0. With Count 1,
    /// index 0 gives 0, so Replace's loop ends at once.
    /// </summary>
    private int GetNextIndexOrReturnTop(int index)
    {
        if (index + 1 < this.Items.Count)
        {
            return index + 1;
        }

        return 0;
    }

    /// <summary>
    /// Returns true only when it called UpdateRow. In Any column mode it scans ResColumns in order
    /// and stops at the first searchable column whose non-null raw text matches; otherwise it uses
    /// only the column with that exact name. A match whose replacement equals LastRaw counts as no
    /// change, which is the same test UpdateRow uses to skip edits.
    /// </summary>
    private bool ReplaceTextAt(int rowIndex, string fromWord, string toWord, string column, string op, bool matchCases)
    {
        RowInterface? row = GetRowInterfaceAt(rowIndex);
        if (row != null)
        {
            if (column == Localizer.Localized("Any_column"))
            {
                foreach (var col in ResColumns)
                {
                    if (this.CanFindWithColumn(col))
                    {
                        string? text = row.Raw(col.Index);
                        if (text != null && StringUtils.Match(text, fromWord, op, matchCases))
                        {
                            string newText = StringUtils.Replace(text, fromWord, toWord, op, matchCases);
                            if (newText != row.LastRaw(col.Index))
                            {
                                this.UpdateRow(rowIndex, col, newText);
                                return true;
                            }
                        }
                    }
                }
            }
            else
            {
                // List.Find yields null when no column has this name, and the method then returns
                // false.
                ColumnInterface? col = this.ResColumns.Find(o => o.Name == column);

                if (col != null && this.CanFindWithColumn(col))
                {
                    string? text = row.Raw(col.Index);
                    if (text != null && StringUtils.Match(text, fromWord, op, matchCases))
                    {
                        string newText = StringUtils.Replace(text, fromWord, toWord, op, matchCases);
                        if (newText != row.LastRaw(col.Index))
                        {
                            this.UpdateRow(rowIndex, col, newText);
                            return true;
                        }
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Bool, bytea and moment columns are left out of find and replace; every other column type is
    /// searched.
    /// </summary>
    private bool CanFindWithColumn(ColumnInterface column)
    {
        return !column.IsBool() && !column.IsBytea() && !column.IsMoment();
    }

    /// <summary>
    /// Writes one cell edit into the row model. It checks the row and column, skips edits that
    /// change nothing, resolves the owning table, pushes the undo entry before changing the row,
    /// converts the value, queues the row on the table, then reloads the row and raises
    /// RowDataChanged.
    /// </summary>
    private void UpdateRow(int rowIndex, ColumnInterface? col, string newValue)
    {
        RowInterface? rowInterface = this.GetRowInterfaceAt(rowIndex);

        if (rowInterface == null || col == null)
        {
            Alert.ShowInMain(Localizer.Localized("Cant_edit_this_row"), Localizer.Localized("Error"));
            return;
        }

        // An edit is skipped when the value equals LastRaw, or when it is null or empty while
        // IsModified is false.
        if (newValue == rowInterface.LastRaw(col.Index) || (String.IsNullOrEmpty(newValue) && this.IsModified == false))
        {
            return;
        }

        // If no table can be resolved for the column, the user is alerted and the row is reloaded,
        // and nothing is queued.
        QueryTable query = this.GetQueryTable(col);

        if (query.Table == null)
        {
            Alert.ShowInMain(Localizer.Localized("Cant_detect_table"), Localizer.Localized("Error"));

            if (rowIndex >= 0)
            {
                this.ReloadRow(rowIndex);
            }
            return;
        }

        // The undo entry is pushed while the row still holds its current value, before any Update
        // call below.
        this.DatabaseSv.AddUndoStack(query.Table, query.Type, rowInterface, col, ActionType.Modified);

        // String columns store the text as-is, even "" or "NULL". Other columns turn "" or "null"
        // in any case into null. Moment columns send CURRENT_TIMESTAMP or now() in any case
        // through UpdateConstant. Example: "null" on an integer column becomes null, but on a text
        // column it stays the four letters.
        if (col.IsString())
        {
            rowInterface.Update(newValue, col.Index);
        }
        else if (newValue == "" || newValue.ToUpper() == "NULL")
        {
            rowInterface.Update(null, col.Index);
        }
        else
        {
            if (col.IsMoment())
            {
                if (newValue.ToUpper() == "CURRENT_TIMESTAMP" || newValue.ToUpper() == "NOW()")
                {
                    rowInterface.UpdateConstant(newValue, col.Index);
                }
                else
                {
                    rowInterface.Update(newValue, col.Index);
                }
            }
            else
            {
                rowInterface.Update(newValue, col.Index);
            }
        }

        // Queues the changed row on its table's update list, under the query type taken from
        // GetQueryTable.
        query.Table.AddUpdateRow(query.Type, rowInterface);

        // A negative index skips both the row reload and the RowDataChanged event.
        if (rowIndex >= 0)
        {
            this.ReloadRow(rowIndex);
            RowDataChanged?.Invoke(this, null);
        }
    }

    /// <summary>
    /// UpdateLayout runs first so the grid's layout and containers reflect the new selection before
    /// ScrollIntoView brings it into view.
    /// </summary>
    private void ScrollToSelectedItem()
    {
        UpdateLayout();
        ScrollIntoView(SelectedItem);
    }

    /// <summary>
    /// Events re-raised from content tabs; each Content handler below only forwards its arguments
    /// unchanged.
    /// </summary>
    public event SelectedRowsEventHandler? ContentRowsChanged;
    public event EventHandler? SelectedItemClosed;
    public event EventHandler? ValidateActionControls;
    public event EventHandler? BuildTitle;
    public event EventHandler? CustomQuerySave;

    private void ContentTabBuildTitle(object sender, EventArgs e)
    {
        BuildTitle?.Invoke(sender, e);
    }

    private void ContentTabSelectedRowsChanged(List<RowInterface> rows, List<ColumnInterface> columns, RowType type, SQLItem item)
    {
        ContentRowsChanged?.Invoke(rows, columns, type, item);
    }

    private void ContentTabSelectedItemClosed(object sender, EventArgs e)
    {
        this.SelectedItemClosed?.Invoke(sender, e);
    }

    private void CustomQuerySaveQuery(object sender, EventArgs e)
    {
        this.CustomQuerySave?.Invoke(sender, e);
    }

    /// <summary>
    /// Forwards to OpenRowDetailHandler when one is set and does nothing otherwise.
    /// </summary>
    private void OpenRowDetail(object sender, EventArgs e)
    {
        if (OpenRowDetailHandler != null)
        {
            OpenRowDetailHandler(sender, e);
        }
    }

    private void ValidateActions(object sender, EventArgs e)
    {
        this.ValidateActionControls?.Invoke(sender, e);
    }

    /// <summary>
    /// Maps a hit element back to its cell. It handles the cell itself, a Grid whose templated
    /// ContentPresenter has the cell as its Parent, a Border templated by the cell, and a TextBlock
    /// resolved through GetDataGridCell. Anything else yields null, and the cell menu then stays
    /// empty.
    /// </summary>
    private DataGridCell? GetDataGridCelFromCellElement(object element)
    {
        if (element is DataGridCell cell)
        {
            return cell;
        }
        else if (element is Grid grid)
        {
            if (grid.TemplatedParent is ContentPresenter contentPresenter)
            {
                if (contentPresenter.Parent is DataGridCell dataGridCell)
                {
                    return dataGridCell;
                }
            }
        }
        else if (element is Border border)
        {
            if (border.TemplatedParent is DataGridCell dataGridCell)
            {
                return dataGridCell;
            }
        }
        else if (element is TextBlock textBlock)
        {
            DataGridCell? dataGridCell = this.GetDataGridCell(textBlock);
            if (dataGridCell != null)
            {
                return dataGridCell;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns null when the row has no container, for example when it is virtualized out of view,
    /// when the column is not in Columns, or when no cells presenter is found under the row.
    /// </summary>
    private DataGridCell? FindDataGridCellFromCellInfo(DataGridCellInfo cellInfo)
    {
        DataGridCell? cell = null;

        DataGridRow? row = (DataGridRow)this.ItemContainerGenerator.ContainerFromItem(cellInfo.Item);
        if (row != null)
        {
            int columnIndex = this.Columns.IndexOf(cellInfo.Column);
            if (columnIndex > -1)
            {
                DataGridCellsPresenter? presenter = ViewUtils.VisualDownwardSearch<DataGridCellsPresenter>(row);
                if (presenter != null)
                {
                    // The cell is found by the column's position in Columns, through the cells
                    // presenter's own generator.
                    cell = presenter.ItemContainerGenerator.ContainerFromIndex(columnIndex) as DataGridCell;
                }
            }
        }

        return cell;
    }

    /// <summary>
    /// Rebuilds each TBTextColumn's CellStyle from its model column so theme changes reach the
    /// cells; columns of any other type are left as they are.
    /// </summary>
    public void ReloadTheme()
    {
        foreach (var item in Columns)
        {
            if (item is TBTextColumn column)
            {
                column.CellStyle = this.GenerateCellStyleFor(column.Column);
            }
        }
    }
}
