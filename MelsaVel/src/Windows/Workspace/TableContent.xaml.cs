using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using MelsaVel.Source.Service;
using MelsaVel.Source.Models;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.BigQuery;
using MelsaVel.Source.Drivers.Snowflake;
using MelsaVel.Source.Windows.Workspace.Control;

namespace MelsaVel.Source.Windows.Workspace
{
    public partial class TableContent : DataGrid, PluginDelegate
    {
        private void AddResultMenuItems(ContextMenu Menu, MouseButtonEventArgs e)
        {
            DataGridCell cell = GetDataGridCelFromCellElement(e.OriginalSource);

            MenuItem menuCopy = new MenuItem() { Header = Localizer.Localized("Copy"), InputGestureText = "Ctrl C", IsEnabled = cell != null };
            MenuItem menuCopyCell = new MenuItem() { Header = Localizer.Localized("Copy_cell_value"), IsEnabled = cell != null };
            MenuItem menuCopyCol = new MenuItem() { Header = Localizer.Localized("Copy_all_column_values"), IsEnabled = cell != null };

            MenuItem menuCopyAs = new MenuItem() { Header = Localizer.Localized("Copy_as"), IsEnabled = cell != null };
            MenuItem menuTxtPlain = new MenuItem() { Header = Localizer.Localized("Plain_text"), IsEnabled = cell != null };
            MenuItem menuTxtMarkdown = new MenuItem() { Header = Localizer.Localized("Markdown_table"), IsEnabled = cell != null };
            MenuItem menuTxtTSV = new MenuItem() { Header = Localizer.Localized("TSV"), IsEnabled = cell != null };
            MenuItem menuTxtTSVHeader = new MenuItem() { Header = Localizer.Localized("TSV_with_header"), IsEnabled = cell != null };
            MenuItem menuTxtCSV = new MenuItem() { Header = Localizer.Localized("CSV"), IsEnabled = cell != null };
            MenuItem menuTxtCSVHeader = new MenuItem() { Header = Localizer.Localized("CSV_with_header"), IsEnabled = cell != null };
            MenuItem menuCopyAsJSON = new MenuItem() { Header = Localizer.Localized("JSON"), IsEnabled = cell != null };
            MenuItem menuCopyAsSQLInsert = new MenuItem() { Header = Localizer.Localized("SQL Insert Statement"), IsEnabled = cell != null };

            MenuItem menuQuickLook = new MenuItem() { Header = Localizer.Localized("Quick_look_editor"), InputGestureText = "Ctrl Enter", IsEnabled = cell != null };
            MenuItem menuPaste = new MenuItem() { Header = Localizer.Localized("Paste"), InputGestureText = "Ctrl V", IsEnabled = cell != null };
            MenuItem menuDuplicate = new MenuItem() { Header = Localizer.Localized("Duplicate"), InputGestureText = "Ctrl D", IsEnabled = cell != null };
            MenuItem menuExportResult = new MenuItem() { Header = Localizer.Localized("Export_result_dots"), IsEnabled = cell != null };

            MenuItem menuDelete = new MenuItem() { Header = Localizer.Localized("Delete_rows"), InputGestureText = "Delete", IsEnabled = cell != null };

            MenuItem menuSetValue = new MenuItem() { Header = Localizer.Localized("Set_value"), IsEnabled = cell != null };
            MenuItem menuSetNull = new MenuItem() { Header = Localizer.Localized("NULL"), IsEnabled = cell != null, CommandParameter = cell };
            MenuItem menuSetEmpty = new MenuItem() { Header = Localizer.Localized("EMPTY"), IsEnabled = cell != null, CommandParameter = cell };
            MenuItem menuSetDefault = new MenuItem() { Header = Localizer.Localized("DEFAULT"), IsEnabled = cell != null, CommandParameter = cell };
            MenuItem menuSetNow = new MenuItem() { Header = Localizer.Localized("NOW()"), IsEnabled = false, CommandParameter = cell };

            // Delegates
            menuDelete.Click += DeleteRows;
            menuTxtTSV.Click += CopyAsTSV;
            menuTxtTSVHeader.Click += CopyAsTSVWithHeader;
            menuTxtCSV.Click += CopyAsCSV;
            menuCopy.Click += CopyAsTSV;
            menuPaste.Click += PasteRows;
            menuCopyCell.Click += CopyCellValue;
            menuCopyCol.Click += CopyColumnValues;
            menuQuickLook.Click += ViewQuickLook;
            menuDuplicate.Click += DuplicateRows;
            menuCopyAsSQLInsert.Click += CopyAsSQL;
            menuCopyAsJSON.Click += CopyAsJSON;
            menuExportResult.Click += ExportCurrentPage;
            menuTxtMarkdown.Click += CopyAsMarkdownTable;
            menuTxtPlain.Click += CopyAsPlainText;
            menuTxtCSVHeader.Click += CopyAsCSVWithHeader;
            menuSetNull.Click += SetValue;
            menuSetEmpty.Click += SetValue;
            menuSetDefault.Click += SetValue;
            menuSetNow.Click += SetValue;

            Point pos = e.GetPosition(null);
            menuQuickLook.CommandParameter = new Tuple<Point, DataGridCell>(pos, cell);
            
            if (cell != null)
            {
                TBTextColumn txtCol = cell.Column as TBTextColumn;
                if (txtCol != null)
                {
                    ColumnInterface column = txtCol.Column;
                    menuCopyCol.CommandParameter = new Tuple<ColumnInterface, DataGridCell>(column, cell);
                    menuSetNow.IsEnabled = column != null && column.IsMoment();
                    menuCopyCell.CommandParameter = cell;
                }
            }

            menuCopyAs.Items.Add(menuTxtPlain);
            menuCopyAs.Items.Add(new Separator());
            menuCopyAs.Items.Add(menuCopyAsJSON);
            menuCopyAs.Items.Add(new Separator());
            menuCopyAs.Items.Add(menuTxtMarkdown);
            menuCopyAs.Items.Add(new Separator());
            menuCopyAs.Items.Add(menuTxtTSV);
            menuCopyAs.Items.Add(menuTxtTSVHeader);
            menuCopyAs.Items.Add(new Separator());
            menuCopyAs.Items.Add(menuTxtCSV);
            menuCopyAs.Items.Add(menuTxtCSVHeader);
            menuCopyAs.Items.Add(new Separator());
            menuCopyAs.Items.Add(menuCopyAsSQLInsert);

            menuSetValue.Items.Add(menuSetEmpty);
            menuSetValue.Items.Add(new Separator());
            menuSetValue.Items.Add(menuSetNull);
            menuSetValue.Items.Add(menuSetDefault);
            
            if (cell != null)
            {
                TBTextColumn txtCol = cell.Column as TBTextColumn;

                if (txtCol != null)
                {
                    ColumnInterface column = txtCol.Column;
                    if (column != null && column.IsMoment())
                    {
                        menuSetValue.Items.Add(new Separator());
                        menuSetValue.Items.Add(menuSetNow);
                    }
                }
            }
           
            Menu.Items.Add(menuQuickLook);
            Menu.Items.Add(new Separator());
            Menu.Items.Add(menuPaste);
            Menu.Items.Add(menuDuplicate);
            Menu.Items.Add(new Separator());
            Menu.Items.Add(menuSetValue);
            Menu.Items.Add(new Separator());
            Menu.Items.Add(menuCopy);
            Menu.Items.Add(menuCopyCell);
            Menu.Items.Add(menuCopyCol);
            Menu.Items.Add(menuCopyAs);
            Menu.Items.Add(new Separator());
            Menu.Items.Add(menuExportResult);
            Menu.Items.Add(new Separator());
            Menu.Items.Add(menuDelete);

            List<System.Windows.Controls.Control> Plugins = PluginService.GetPluginMenuItems("data", this);
            if (Plugins.Count > 0)
            {
                foreach (var el in Plugins)
                {
                    Menu.Items.Add(el);
                }
            }
        }

        private void PreviewMetaContextMenu(MouseButtonEventArgs e, ContextMenu ctxMenu)
        {
            MenuItem menuCopyMenu = FindMenuItem(ctxMenu, Localizer.Localized("Copy"));
            MenuItem menuDuplicate = FindMenuItem(ctxMenu, Localizer.Localized("Duplicate"));
            MenuItem menuDeleteMenu = FindMenuItem(ctxMenu, Localizer.Localized("Delete"));
            MenuItem menuSetValue = FindMenuItem(ctxMenu, Localizer.Localized("Set_value"));

            DataGridCell cell = GetDataGridCelFromCellElement(e.OriginalSource);
            bool isEnabled = cell != null;
            menuCopyMenu.IsEnabled = isEnabled;
            menuDuplicate.IsEnabled = isEnabled;
            menuDeleteMenu.IsEnabled = isEnabled;
            menuSetValue.IsEnabled = isEnabled;

            foreach (object obj in ((IEnumerable)menuSetValue.Items))
            {
                MenuItem menuItem = obj as MenuItem;
                if (menuItem != null)
                {
                    menuItem.CommandParameter = cell;
                }
            }
        }

        private System.Windows.Controls.ContextMenu CreateHeaderContextMenu(DataGridColumnHeader header)
        {
            System.Windows.Controls.ContextMenu view = new System.Windows.Controls.ContextMenu();

            MenuItem menuCopy = Localizer.SetLocalizedHeader(new MenuItem() { Header = "Copy name" }, "Copy_name");
            MenuItem menuFilterWidthColumn = Localizer.SetLocalizedHeader(new MenuItem() { Header = "Filter with column" }, "Filter_with_column");
            MenuItem menuHideColumn = Localizer.SetLocalizedHeader(new MenuItem() { Header = "Hide this column" }, "Hide_this_column");
            MenuItem menuAscending = new MenuItem() { Header = Localizer.Localized("Menu_Sort_Ascending") };
            MenuItem menuDescending = new MenuItem() { Header = Localizer.Localized("Menu_Sort_Descending") };
            MenuItem menuMultiple = new MenuItem() { Header = Localizer.Localized("Menu_Sort_multiple_Columns") };
            MenuItem menuMultipleAScending = new MenuItem() { Header = Localizer.Localized("Menu_Ascending") };
            MenuItem menuMultipleDescending = new MenuItem() { Header = Localizer.Localized("Menu_Descending") };
            MenuItem menuClearSort = Localizer.SetLocalizedHeader(new MenuItem() { Header = "Remove sort" }, "Remove_sort");
            MenuItem menuResetSortPosition = Localizer.SetLocalizedHeader(new MenuItem() { Header = "Reset column Positions and Widths" }, "Reset_column_positions_and_widths");

            // Menu delegates
            menuCopy.Click += CopyHeaderName;
            menuFilterWidthColumn.Click += FilterWidthColumn;
            menuHideColumn.Click += HideColumn;
            menuAscending.Click += ExecuteSortColumn;
            menuDescending.Click += ExecuteSortColumn;
            menuClearSort.Click += ExecuteSortColumn;
            menuResetSortPosition.Click += ResetColumnPositionsAndWidths;
            menuMultipleAScending.Click += ExecuteSortMultipleColumns;
            menuMultipleDescending.Click += ExecuteSortMultipleColumns;
            TBTextColumn textCol = header.Column as TBTextColumn;
            if (textCol != null)
            {
                menuCopy.CommandParameter = textCol;
                menuFilterWidthColumn.CommandParameter = textCol;
                menuHideColumn.CommandParameter = textCol;
                menuAscending.CommandParameter = new HeaderSort(textCol.Column, HeaderSortDirection.Acending);
                menuDescending.CommandParameter = new HeaderSort(textCol.Column, HeaderSortDirection.Descending);
                menuClearSort.CommandParameter = new HeaderSort(textCol.Column, HeaderSortDirection.Unsorted);
                menuMultipleAScending.CommandParameter = new HeaderSort(textCol.Column, HeaderSortDirection.Acending);
                menuMultipleDescending.CommandParameter = new HeaderSort(textCol.Column, HeaderSortDirection.Descending);
            }

            menuMultiple.Items.Add(menuMultipleAScending);
            menuMultiple.Items.Add(menuMultipleDescending);
            view.Items.Add(menuCopy);
            view.Items.Add(new Separator());
            if (DataContext is TableDataController)
            {
                view.Items.Add(menuFilterWidthColumn);
                view.Items.Add(menuHideColumn);
                view.Items.Add(new Separator());
            }
            view.Items.Add(menuResetSortPosition);
            view.Items.Add(new Separator());
            view.Items.Add(menuAscending);
            view.Items.Add(menuDescending);
            view.Items.Add(menuMultiple);
            view.Items.Add(new Separator());
            view.Items.Add(menuClearSort);

            return view;
        }

        private System.Windows.Controls.ContextMenu CreateOverviewHeaderContextMenu(DataGridColumnHeader header)
        {
            System.Windows.Controls.ContextMenu view = new System.Windows.Controls.ContextMenu();

            MenuItem menuCopy = Localizer.SetLocalizedHeader(new MenuItem(), "Copy_name");
            MenuItem menuAscending = new MenuItem() { Header = "ASC" };
            MenuItem menuDescending = new MenuItem() { Header = "DESC" };
            MenuItem menuClearSort = Localizer.SetLocalizedHeader(new MenuItem(), "Remove_sort");

            // Menu delegates
            menuCopy.Click += CopyHeaderName;
            menuAscending.Click += ExecuteSortColumn;
            menuDescending.Click += ExecuteSortColumn;
            menuClearSort.Click += ExecuteSortColumn;
            TBTextColumn textCol = header.Column as TBTextColumn;
            if (textCol != null)
            {
                menuCopy.CommandParameter = textCol;
                menuAscending.CommandParameter = new HeaderSort(textCol.Column, HeaderSortDirection.Acending);
                menuDescending.CommandParameter = new HeaderSort(textCol.Column, HeaderSortDirection.Descending);
                menuClearSort.CommandParameter = new HeaderSort(textCol.Column, HeaderSortDirection.Unsorted);
            }
           
            view.Items.Add(menuCopy);
            view.Items.Add(new Separator());
            view.Items.Add(menuAscending);
            view.Items.Add(menuDescending);
            view.Items.Add(new Separator());
            view.Items.Add(menuClearSort);

            return view;
        }

        private void HideColumn(object sender, RoutedEventArgs e)
        {
            MenuItem menu = sender as MenuItem;
             if (menu != null)
            {
                TBTextColumn textCol = menu.CommandParameter as TBTextColumn;
                if (textCol != null)
                {
                    HideColumnHandler?.Invoke(textCol.Column.Name, null);
                }
            }
        }

        private void FilterWidthColumn(object sender, RoutedEventArgs e)
        {
            MenuItem menu = sender as MenuItem;
            if (menu != null)
            {
                TBTextColumn textCol = menu.CommandParameter as TBTextColumn;
                if (textCol != null)
                {
                    FilterColumnHandler?.Invoke(textCol.Column.Name, null);
                }
            }
        }

        private void CopyHeaderName(object sender, RoutedEventArgs e)
        {
            MenuItem menu = sender as MenuItem;
            if (menu != null)
            {
                TBTextColumn textCol = menu.CommandParameter as TBTextColumn;
                if (textCol != null)
                {
                    SystemService.TrySaveToClipboard(textCol.Column.Name);
                }
            }
        }

        private void ResetColumnPositionsAndWidths(object sender, RoutedEventArgs e)
        {
            CachedColumnPosition = new Dictionary<string, int>();
            CachedColumnSize = new Dictionary<string, DataGridLength>();

            ShowAllColumnEvent?.Invoke(this, null);
            Columns.Clear();
            Source.Columns.Clear();
            LoadColumns(FilteredColumns);
            ReloadData();
        }

        public void Replace(string fromWord, string toWord, string column, string op, bool matchCases, bool isReplaceAll)
        {
            if (isReplaceAll)
            {
                bool isAnyChanged = false;
                for (int i = 0; i < ResRows.Count; i++)
                {
                    isAnyChanged = ReplaceTextAt(i, fromWord, toWord, column, op, matchCases) || isAnyChanged;
                }

                if (!isAnyChanged)
                {
                    SystemService.PlayErrorSound();
                }
            }
            else
            {
                object item = this.SelectedItem;
                if (this.SelectedItem == null && this.Items.Count > 0)
                {
                    item = this.Items[0];
                }

                if (item == null)
                {
                    return;
                }

                int index = this.Items.IndexOf(item);            
                if (ReplaceTextAt(index, fromWord, toWord, column, op, matchCases))
                {
                    this.SelectedItem = item;
                    ScrollToSelectedItem();
                    return;
                }

                for (int i = GetNextIndexOrReturnTop(index); i != index; i = GetNextIndexOrReturnTop(i))
                {
                    bool isChanged = ReplaceTextAt(i, fromWord, toWord, column, op, matchCases);
                    if (isChanged)
                    {
                        this.SelectedItem = this.Items[i];
                        ScrollToSelectedItem();
                        return;
                    }
                }

                SystemService.PlayErrorSound();
            }
        }

        private int GetNextIndexOrReturnTop(int index)
        {
            if (index + 1 < this.Items.Count)
            {
                return index + 1;
            }
            return 0;
        }

        private bool ReplaceTextAt(int rowIndex, string fromWord, string toWord, string column, string op, bool matchCases)
        {
            RowInterface row = GetRowInterfaceAt(rowIndex, null);
            if (column == Localizer.Localized("Any_column"))
            {
                foreach (ColumnInterface col in ResColumns)
                {
                    if (!CanFindWithColumn(col))
                    {
                        continue;
                    }

                    string val = row.Raw(col.Index);
                    if (val == null)
                    {
                        continue;
                    }

                    if (StringUtils.Match(val, fromWord, op, matchCases))
                    {
                        string newVal = StringUtils.Replace(val, fromWord, toWord, op, matchCases);
                        if (newVal == row.LastRaw(col.Index))
                        {
                            continue;
                        }

                        UpdateRow(rowIndex, col, newVal);
                        return true;
                    }
                }
            }
            else
            {
                ColumnInterface col = ResColumns.Find(o => o.Name == column);
                if (col != null && CanFindWithColumn(col))
                {
                    string val = row.Raw(col.Index);
                    if (val != null && StringUtils.Match(val, fromWord, op, matchCases))
                    {
                        string newVal = StringUtils.Replace(val, fromWord, toWord, op, matchCases);
                        if (newVal == row.LastRaw(col.Index))
                        {
                            return false;
                        }

                        UpdateRow(rowIndex, col, newVal);
                        return true;
                    }
                }
            }
            
            return false;
        }

        private bool CanFindWithColumn(ColumnInterface column)
        {
            return !column.IsBool() && !column.IsBytea() && !column.IsMoment();
        }

        private void UpdateRow(int rowIndex, ColumnInterface col, string newValue)
        {
            RowInterface row = GetRowInterfaceAt(rowIndex, null);

            // Row is null. do not edit
            if (row == null || col == null)
            {
                Alert.ShowInMain(Localizer.Localized("Cant_edit_this_row"), Localizer.Localized("Error"));
                return;
            }

            if (newValue == row.LastRaw(col.Index))
            {
                return;
            }

            if (string.IsNullOrEmpty(newValue) && !IsModified)
            {
                return;
            }

            QueryTable table = GetQueryTable(col);

            // No table detected
            if (table.Table == null)
            {
                Alert.ShowInMain(Localizer.Localized("Cant_detect_table"), Localizer.Localized("Error"));
                if (rowIndex >= 0)
                {
                    ReloadRow(rowIndex);
                }

                return;
            }

            DatabaseSv.AddUndoStack(table.Table, table.Type, row, col, ActionType.Modified);
            if (col.IsString())
            {
                row.Update(newValue, col.Index);
            }
            else
            {
                if (newValue == "" || newValue.ToUpper() == "NULL")
                {
                    row.Update(null, col.Index);
                }
                else if (col.IsMoment() &&(newValue.ToUpper() == "CURRENT_TIMESTAMP" || newValue.ToUpper() == "NOW()"))
                {
                    row.UpdateConstant(newValue, col.Index);
                }
                else
                {
                    row.Update(newValue, col.Index);
                }
            }

            table.Table.AddUpdateRow(table.Type, row);
            if (rowIndex >= 0)
            {
                ReloadRow(rowIndex);
                RowDataChanged?.Invoke(this, null);
            }
        }

        private void ScrollToSelectedItem()
        {
            UpdateLayout();
            ScrollIntoView(this.SelectedItem);
        }

        // Event receiver
        public event SelectedRowsEventHandler ContentRowsChanged;
        public event EventHandler SelectedItemClosed;
        public event EventHandler ValidateActionControls;
        public event EventHandler BuildTitle;
        public event EventHandler CustomQuerySave;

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
            SelectedItemClosed?.Invoke(sender, e);
        }
        private void CustomQuerySaveQuery(object sender, EventArgs e)
        {
            CustomQuerySave?.Invoke(sender, e);
        }
        private void OpenRowDetail(object sender, EventArgs e)
        {
            OpenRowDetailHandler?.Invoke(sender, e);
        }
        private void ValidateActions(object sender, EventArgs e)
        {
            ValidateActionControls?.Invoke(sender, e);
        }

        // Private methods
        private DataGridCell GetDataGridCelFromCellElement(object element)
        {
            DataGridCell cell = element as DataGridCell;
            if (cell != null)
            {
                return cell;
            }

            Grid element1 = element as Grid;
            if (element1 != null)
            {
                ContentPresenter cp = element1.TemplatedParent as ContentPresenter;
                if (cp != null)
                {
                    DataGridCell cell1 = cp.Parent as DataGridCell;
                    if (cell1 != null)
                    {
                        return cell1;
                    }
                }
            }

            Border element2 = element as Border;
            if (element2 != null)
            {
                DataGridCell cell2 = element2.TemplatedParent as DataGridCell;
                if (cell2 != null)
                {
                    return cell2;
                }
            }

            TextBlock element3 = element as TextBlock;
            if (element3 != null)
            {
                DataGridCell cell3 = GetDataGridCell(element3);
                if (cell3 != null)
                {
                    return cell3;
                }
            }

            return null;
        }

        private DataGridCell FindDataGridCellFromCellInfo(DataGridCellInfo cellInfo)
        {
            DataGridCell cell = null;

            DataGridRow row = (DataGridRow)this.ItemContainerGenerator.ContainerFromItem(cellInfo.Item);
            if (row != null)
            {
                int columnIndex = this.Columns.IndexOf(cellInfo.Column);
                if (columnIndex > -1)
                {
                    DataGridCellsPresenter presenter = ViewUtils.VisualDownwardSearch<DataGridCellsPresenter>(row);
                    cell = presenter.ItemContainerGenerator.ContainerFromIndex(columnIndex) as DataGridCell;
                }
            }

            return cell;
        }

        public void ReloadTheme()
        {
            // Only column change
            foreach (DataGridColumn dataGridColumn in Columns)
            {
                TBTextColumn column = dataGridColumn as TBTextColumn;
                if (column != null)
                {
                    column.CellStyle = GenerateCellStyleFor(column.Column);
                }
            }
        }
    }
}
