/*
 * Builds the right-click menus for a partial DataGrid class that can show table data, column or
 * index structure rows, an overview grid, or query results. CreateContextMenu picks a builder from
 * the Type field and the DataContext. Each builder creates MenuItems, wires their Click events to
 * handler methods of the same class, and nests format variants under submenus. Items that need a
 * cell are disabled when the click did not land on one, and their handlers get the cell (and
 * sometimes the column or mouse position) through CommandParameter. Separate methods open a
 * quick-set menu under one cell and a foreign-key menu for a structure row, and GetOrderedColumns
 * returns the result columns in the order currently on screen.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Shared;

namespace MelsaVel.Source.Windows.Workspace
{
    public partial class TableContent : DataGrid, PluginDelegate
    {
        /// <summary>
        /// Table whose ForeignKeys are searched when the foreign-key menu is opened for a structure
        /// row.
        /// </summary>
        public SQLItem Table;
        /// <summary>
        /// Kind of rows this grid shows; it picks the menu in CreateContextMenu, limits the quick
        /// filter to Data and View grids, and limits NOW() in the structure menu to Column grids.
        /// </summary>
        public RowType Type;
        readonly CustomDataTable Source;

        #region Base

        /// <summary>
        /// Starts as null, so it must be assigned before GetOrderedColumns is called, because
        /// copying a null list into a new List throws ArgumentNullException.
        /// </summary>
        public List<ColumnInterface> ResColumns { get; set; } = null;

        /// <summary>
        /// Returns a copy of ResColumns sorted by the DisplayIndex of the grid column bound to each
        /// one, so column reordering by dragging is reflected. Example: ResColumns [a, b, c] with c
        /// shown at index 0, a at 1 and b at 2 gives [c, a, b]. With no grid columns the copy keeps
        /// ResColumns order.
        /// </summary>
        public List<ColumnInterface> GetOrderedColumns()
        {
            var columns = new List<ColumnInterface>(ResColumns);

            if (Columns != null && Columns.Count > 0)
            {
                // Each grid column is cast to TBTextColumn so its bound ColumnInterface and its
                // DisplayIndex can be matched against the ResColumns entries.
                var sortedColumns = Columns.Select((o) => o as TBTextColumn).ToList();
                columns.Sort((l, r) =>
                {
                    var left = sortedColumns.Find((o) => o.Column == l);
                    var right = sortedColumns.Find((o) => o.Column == r);
                    // Both entries must have a matching grid column for DisplayIndex to be
                    // compared; otherwise the comparer answers 1, treating the left entry as the
                    // greater one.
                    if (left != null & right != null)
                    {
                        return left.DisplayIndex.CompareTo(right.DisplayIndex);
                    }
                    else
                    {
                        return 1;
                    }
                });
            }

            return columns;
        }

        #endregion Base

        #region Quick Set Cell

        /// <summary>
        /// Opens a small menu directly below one cell with quick values for it. It only runs when
        /// the cell's column is a TBTextColumn bound to a ColumnInterface. Each value item carries
        /// the cell as CommandParameter, so the shared SetValue handler knows which cell to change.
        /// </summary>
        private void ShowQuickSetContextMenuAt(DataGridCell gridCell)
        {
            if (gridCell.Column is TBTextColumn col && col.Column is ColumnInterface colInterface)
            {
                var menu = new AltProofContextMenu();

                var Empty = new MenuItem() { Header = Localizer.Localized("EMPTY"), CommandParameter = gridCell };
                var DBNull = new MenuItem() { Header = Localizer.Localized("NULL"), CommandParameter = gridCell };
                var Default = new MenuItem() { Header = Localizer.Localized("DEFAULT"), CommandParameter = gridCell };
                var Manual = Localizer.SetLocalizedHeader(new MenuItem() { CommandParameter = gridCell }, "Manual_input_dots");
                var Now = new MenuItem() { Header = Localizer.Localized("NOW()"), CommandParameter = gridCell };

                Default.Click += SetValue;
                Empty.Click += SetValue;
                DBNull.Click += SetValue;
                Now.Click += SetValue;
                Manual.Click += OpenRowDetail;

                // EMPTY is offered only when the column reports IsString, and NOW() only when it
                // reports IsMoment; NULL, DEFAULT and manual input are always present.
                if (colInterface.IsString())
                {
                    menu.Items.Add(Empty);
                    menu.Items.Add(new Separator());
                }
                menu.Items.Add(DBNull);
                menu.Items.Add(Default);
                if (colInterface.IsMoment())
                {
                    menu.Items.Add(new Separator());
                    menu.Items.Add(Now);
                }
                menu.Items.Add(new Separator());
                menu.Items.Add(Manual);

                // The menu is opened by hand, anchored under the cell, rather than being attached
                // to the cell's ContextMenu property.
                menu.PlacementTarget = gridCell;
                menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                menu.IsOpen = true;
            }
        }

        #endregion Quick Set Cell

        #region Foreign Key Navigation

        /// <summary>
        /// For a structure row, reads the row's "column_name" value and collects the table's
        /// foreign keys whose child columns contain that name and that are not marked WillDelete.
        /// Rows with no column name open nothing.
        /// </summary>
        private void OpenForeignKeyContextMenu(DataGridRow gridRow)
        {
            if (gridRow.DataContext is DataRowView view && view.Row is CustomDataRow row)
            {
                var rowItem = row.Row;
                var columnName = rowItem.LastRaw("column_name");
                if (columnName != null)
                {
                    var keys = Table
                        .ForeignKeys
                        .FindAll((fk) => fk.ChildColumns.Contains(columnName) && !fk.WillDelete);

                    var menu = GetStructureForeignKeyContextMenu(keys, columnName);
                    // IsOpen is flipped rather than set to true, so calling this while the
                    // returned menu is already open closes it.
                    menu.IsOpen = !menu.IsOpen;
                }
            }
        }

        #endregion

        /// <summary>
        /// Chooses the menu for a mouse click. Type is checked before DataContext, so overview and
        /// structure grids get their own menus whatever their DataContext. Only the remaining grids
        /// are split into table data (DataContext is a TableDataController) and results.
        /// </summary>
        private ContextMenu CreateContextMenu(MouseButtonEventArgs e)
        {
            var result = new ContextMenu();
            if (Type == RowType.Overview)
            {
                CreateOverviewDataContextMenu(e, result);
            }
            else if (Type == RowType.Index || Type == RowType.Column)
            {
                AddMetaMenuItems(result);
                PreviewMetaContextMenu(e, result);
            }
            else if (DataContext is Workspace.Control.TableDataController)
            {
                AddDataMenuItems(result, e);
            }
            else
            {
                AddResultMenuItems(result, e);
            }
            return result;
        }

        /// <summary>
        /// Read-only menu for the overview grid: quick look, copy, copy in several formats and
        /// export of the current page. It has no editing items.
        /// </summary>
        private void CreateOverviewDataContextMenu(MouseButtonEventArgs e, ContextMenu Menu)
        {
            // Null when the click was not on a cell, such as on a header or empty area; every
            // cell-dependent item is then disabled, but the menu is still built.
            var cell = GetDataGridCelFromCellElement(e.OriginalSource);

            var isCopyEnabled = cell != null;
            var QuickLook = Localizer.SetLocalizedHeader(new MenuItem() { InputGestureText = "Ctrl Enter", IsEnabled = isCopyEnabled }, "Quick_look_editor");
            var Copy = Localizer.SetLocalizedHeader(new MenuItem() { InputGestureText = "Ctrl C", IsEnabled = isCopyEnabled }, "Copy");
            var CopyCellValue = Localizer.SetLocalizedHeader(new MenuItem() { InputGestureText = "Ctrl Shift C", IsEnabled = isCopyEnabled }, "Copy_cell_value");
            var CopyColumnValues = Localizer.SetLocalizedHeader(new MenuItem() { IsEnabled = isCopyEnabled }, "Copy_all_column_values");
            var CopyAsExportVariants = Localizer.SetLocalizedHeader(new MenuItem() { IsEnabled = isCopyEnabled }, "Copy_Rows_As");
            var CopyAsPlain = Localizer.SetLocalizedHeader(new MenuItem(), "Plain_text");
            var CopyAsJSON = new MenuItem() { Header = Localizer.Localized("JSON") };
            var CopyAsMarkdownTable = Localizer.SetLocalizedHeader(new MenuItem(), "Markdown_table");
            var CopyAsTSV = new MenuItem() { Header = Localizer.Localized("TSV") };
            var CopyAsTSVWithHeader = Localizer.SetLocalizedHeader(new MenuItem(), "TSV_with_header");
            var CopyAsCSV = new MenuItem() { Header = Localizer.Localized("CSV") };
            var CopyAsCSVWithHeader = Localizer.SetLocalizedHeader(new MenuItem(), "CSV_with_header");
            var ExportCurrent = Localizer.SetLocalizedHeader(new MenuItem(), "Export_current_page_dots");

            if (cell != null)
            {
                // When the cell's row or column cannot be resolved, the method returns before
                // adding any items, so the caller gets an empty menu.
                if (!(cell.DataContext is DataRowView view && view.Row is CustomDataRow row && row.Row is RowInterface dataRow && GetColumn(cell.Column) is ColumnInterface column))
                {
                    return;
                }

                if (cell.Column is TBTextColumn col)
                {
                    var cellValue = dataRow.LastRaw(column.Index);
                    if (cellValue != null)
                    {
                        cellValue = cellValue.Trim('\0');
                        if (dataRow.IsHex(column.Index)) { cellValue = $"X'{cellValue}'"; }
                    }

                    ColumnInterface textColumn = col.Column;
                    // Copy_all_column_values gets both the column and the clicked cell as a tuple.
                    CopyColumnValues.CommandParameter = new Tuple<ColumnInterface, DataGridCell>(textColumn, cell);
                }
                var mousePos = e.GetPosition(null);
                // Quick look receives the mouse position, taken relative to the root element
                // because null is passed, together with the cell.
                QuickLook.CommandParameter = new Tuple<Point, DataGridCell>(mousePos, cell);
                CopyCellValue.CommandParameter = cell;
            }

            // Handlers are attached whether or not the items are enabled. The format submenu items
            // are not disabled themselves; their parent item is disabled when there is no cell.
            QuickLook.Click += ViewQuickLook;
            Copy.Click += CopyData;
            CopyCellValue.Click += this.CopyCellValue;
            CopyColumnValues.Click += this.CopyColumnValues;
            CopyAsTSV.Click += this.CopyAsTSV;
            CopyAsTSVWithHeader.Click += this.CopyAsTSVWithHeader;
            CopyAsCSV.Click += this.CopyAsCSV;
            CopyAsCSVWithHeader.Click += this.CopyAsCSVWithHeader;
            CopyAsJSON.Click += this.CopyAsJSON;
            CopyAsPlain.Click += CopyAsPlainText;
            CopyAsMarkdownTable.Click += this.CopyAsMarkdownTable;
            ExportCurrent.Click += ExportCurrentPage;
            CopyAsExportVariants.Items.Add(CopyAsPlain);
            CopyAsExportVariants.Items.Add(new Separator());
            CopyAsExportVariants.Items.Add(CopyAsJSON);
            CopyAsExportVariants.Items.Add(new Separator());
            CopyAsExportVariants.Items.Add(CopyAsMarkdownTable);
            CopyAsExportVariants.Items.Add(new Separator());
            CopyAsExportVariants.Items.Add(CopyAsTSV);
            CopyAsExportVariants.Items.Add(CopyAsTSVWithHeader);
            CopyAsExportVariants.Items.Add(new Separator());
            CopyAsExportVariants.Items.Add(CopyAsCSV);
            CopyAsExportVariants.Items.Add(CopyAsCSVWithHeader);

            Menu.Items.Add(QuickLook);
            Menu.Items.Add(new Separator());
            Menu.Items.Add(Copy);
            Menu.Items.Add(CopyCellValue);
            Menu.Items.Add(CopyColumnValues);
            Menu.Items.Add(CopyAsExportVariants);
            Menu.Items.Add(new Separator());
            Menu.Items.Add(ExportCurrent);
        }

        /// <summary>
        /// Full menu for editable table data: quick look, refresh, paste, add, duplicate, set
        /// value, copy, copy as, quick filter, import, export, delete, and finally any plugin
        /// items.
        /// </summary>
        private void AddDataMenuItems(ContextMenu Menu, MouseButtonEventArgs e)
        {
            var cell = GetDataGridCelFromCellElement(e.OriginalSource);

            var isCopyEnabled = cell != null;
            var Copy = Localizer.SetLocalizedHeader(new MenuItem() { InputGestureText = "Ctrl C", IsEnabled = isCopyEnabled }, "Copy");
            // The cell, which may be null, is stored as CommandParameter; with a null cell the
            // item is disabled, so its handler is not reached through this menu.
            var CopyCellValue = Localizer.SetLocalizedHeader(new MenuItem() { IsEnabled = isCopyEnabled, CommandParameter = cell }, "Copy_cell_value");
            var CopyColumnValues = Localizer.SetLocalizedHeader(new MenuItem() { IsEnabled = isCopyEnabled }, "Copy_all_column_values");
            var CopyToExportVariants = Localizer.SetLocalizedHeader(new MenuItem(), "Plain_text");
            var CopyAsMarkdownTable = Localizer.SetLocalizedHeader(new MenuItem(), "Markdown_table");
            var CopyAsTSV = new MenuItem() { Header = "TSV" };
            var CopyAsTSVWithHeader = Localizer.SetLocalizedHeader(new MenuItem(), "TSV_with_header");
            var CopyAsCSV = new MenuItem() { Header = "CSV" };
            var CopyAsCSVWithHeader = Localizer.SetLocalizedHeader(new MenuItem(), "CSV_with_header");
            var CopyAsJSON = new MenuItem() { Header = "JSON" };
            var CopyAsSQL = Localizer.SetLocalizedHeader(new MenuItem(), "Insert_statement");
            var CopyAs = Localizer.SetLocalizedHeader(new MenuItem() { IsEnabled = isCopyEnabled }, "Copy_as");
            var PasteRow = Localizer.SetLocalizedHeader(new MenuItem() { InputGestureText = "Ctrl V", IsEnabled = isCopyEnabled }, "Paste");
            var DublicateRow = Localizer.SetLocalizedHeader(new MenuItem() { InputGestureText = "Ctrl D", IsEnabled = isCopyEnabled }, "Duplicate");
            var AddRow = Localizer.SetLocalizedHeader(new MenuItem() { InputGestureText = "Ctrl I" }, "Add_row");
            var SetValue = Localizer.SetLocalizedHeader(new MenuItem() { IsEnabled = isCopyEnabled }, "Set_value");
            // Each set-value item carries the cell, so the shared SetValue handler receives the
            // target cell.
            var SetValueToDBNull = new MenuItem() { Header = Localizer.Localized("NULL"), CommandParameter = cell };
            var SetValueToEmpty = new MenuItem() { Header = Localizer.Localized("EMPTY"), CommandParameter = cell };
            var SetValueToDefault = new MenuItem() { Header = Localizer.Localized("DEFAULT"), CommandParameter = cell };
            var SetValueToNow = new MenuItem() { Header = Localizer.Localized("NOW()"), CommandParameter = cell };
            var DeleteRow = Localizer.SetLocalizedHeader(new MenuItem() { InputGestureText = "Delete", IsEnabled = isCopyEnabled }, "Delete_rows");
            var ExportCurrentPage = Localizer.SetLocalizedHeader(new MenuItem(), "Export_current_page_dots");
            var Import = new MenuItem() { Header = Localizer.Localized("Import") };
            var ImportFromCSV = new MenuItem() { Header = Localizer.Localized("From_CSV_dots") };
            var ImportFromSQL = new MenuItem() { Header = Localizer.Localized("From_SQL_dump_dots") };
            var QuickLook = Localizer.SetLocalizedHeader(new MenuItem() { InputGestureText = "Ctrl Enter", IsEnabled = isCopyEnabled }, "Quick_look_editor");

            var Refresh = Localizer.SetLocalizedHeader(new MenuItem() { InputGestureText = "Ctrl Alt R" }, "Refresh");
            // Starts disabled when there is no cell; it is enabled further down only after filter
            // items have been built for a Data or View grid.
            var quickFilter = Localizer.SetLocalizedHeader(new MenuItem() { IsEnabled = isCopyEnabled }, "Quick_filter");

            if (cell != null)
            {
                if (!(cell.DataContext is DataRowView view && view.Row is CustomDataRow row && row.Row is RowInterface dataRow && GetColumn(cell.Column) is ColumnInterface column))
                {
                    return;
                }

                if (cell.Column is TBTextColumn col)
                {
                    // The raw value is trimmed of NUL characters, and hex columns are wrapped in
                    // SQL hex-literal form, so a hex value 0A1B becomes X'0A1B' before it is
                    // handed to the quick filter builder.
                    var cellValue = dataRow.LastRaw(column.Index);
                    if (cellValue != null)
                    {
                        cellValue = cellValue.Trim('\0');
                        if (dataRow.IsHex(column.Index)) { cellValue = $"X'{cellValue}'"; }
                    }

                    #region Quick Filter Menu

                    // Filter items are built only for Data and View grids. Items is cleared first
                    // so the submenu holds only the entries made for this cell and column name.
                    if (Type == RowType.Data || Type == RowType.View)
                    {
                        var filterMenuItems = GetQuickFilterMenuItems(cellValue, col.Column.Name);
                        quickFilter.Items.Clear();
                        foreach (var item in filterMenuItems)
                        {
                            quickFilter.Items.Add(item);
                        }
                        quickFilter.IsEnabled = true;
                    }

                    // End of Quick Filter Menu

                    #endregion Quick Filter Menu

                    ColumnInterface textColumn = col.Column;
                    CopyColumnValues.CommandParameter = new Tuple<ColumnInterface, DataGridCell>(textColumn, cell);
                }
                var mousePos = e.GetPosition(null);
                QuickLook.CommandParameter = new Tuple<Point, DataGridCell>(mousePos, cell);
            }

            #region Binding Event

            // Every item is wired here, including disabled ones, so enabling an item later needs
            // no extra wiring.
            DeleteRow.Click += DeleteRows;
            CopyAsTSV.Click += this.CopyAsTSV;
            CopyAsTSVWithHeader.Click += this.CopyAsTSVWithHeader;
            CopyAsCSV.Click += this.CopyAsCSV;
            Copy.Click += CopyData;
            CopyAsCSVWithHeader.Click += this.CopyAsCSVWithHeader;
            CopyCellValue.Click += this.CopyCellValue;
            CopyColumnValues.Click += this.CopyColumnValues;
            PasteRow.Click += PasteRows;
            DublicateRow.Click += DuplicateRows;
            CopyAsSQL.Click += this.CopyAsSQL;
            CopyAsJSON.Click += this.CopyAsJSON;
            CopyToExportVariants.Click += CopyAsPlainText;
            CopyAsMarkdownTable.Click += this.CopyAsMarkdownTable;
            ExportCurrentPage.Click += this.ExportCurrentPage;
            AddRow.Click += AddEmptyRow;
            QuickLook.Click += ViewQuickLook;
            SetValueToDBNull.Click += this.SetValue;
            SetValueToEmpty.Click += this.SetValue;
            SetValueToDefault.Click += this.SetValue;
            SetValueToNow.Click += this.SetValue;
            Refresh.Click += RefreshData;
            ImportFromCSV.Click += this.ImportFromCSV;
            ImportFromSQL.Click += this.ImportFromSQL;

            #endregion Binding Event

            CopyAs.Items.Add(CopyToExportVariants);
            CopyAs.Items.Add(new Separator());
            CopyAs.Items.Add(CopyAsJSON);
            CopyAs.Items.Add(new Separator());
            CopyAs.Items.Add(CopyAsMarkdownTable);
            CopyAs.Items.Add(new Separator());
            CopyAs.Items.Add(CopyAsTSV);
            CopyAs.Items.Add(CopyAsTSVWithHeader);
            CopyAs.Items.Add(new Separator());
            CopyAs.Items.Add(CopyAsCSV);
            CopyAs.Items.Add(CopyAsCSVWithHeader);
            CopyAs.Items.Add(new Separator());
            CopyAs.Items.Add(CopyAsSQL);

            // EMPTY, NULL and DEFAULT are always listed under Set value.
            SetValue.Items.Add(SetValueToEmpty);
            SetValue.Items.Add(new Separator());
            SetValue.Items.Add(SetValueToDBNull);
            SetValue.Items.Add(SetValueToDefault);
            // NOW() is added only when the clicked cell's column is known and reports IsMoment;
            // col.Column is checked for null first.
            if (cell != null)
            {
                if (cell.Column is TBTextColumn col)
                {
                    var column = col.Column;
                    if (column != null && column.IsMoment())
                    {
                        SetValue.Items.Add(new Separator());
                        SetValue.Items.Add(SetValueToNow);
                    }
                }
            }

            Import.Items.Add(ImportFromCSV);
            Import.Items.Add(new Separator());
            Import.Items.Add(ImportFromSQL);


            Menu.Items.Add(QuickLook);
            Menu.Items.Add(new Separator());

            Menu.Items.Add(Refresh);
            Menu.Items.Add(new Separator());
            Menu.Items.Add(PasteRow);
            Menu.Items.Add(AddRow);
            Menu.Items.Add(DublicateRow);
            Menu.Items.Add(new Separator());
            Menu.Items.Add(SetValue);
            Menu.Items.Add(new Separator());
            Menu.Items.Add(Copy);
            Menu.Items.Add(CopyCellValue);
            Menu.Items.Add(CopyColumnValues);
            Menu.Items.Add(CopyAs);
            Menu.Items.Add(new Separator());
            Menu.Items.Add(quickFilter);
            Menu.Items.Add(new Separator());
            Menu.Items.Add(Import);
            Menu.Items.Add(ExportCurrentPage);
            Menu.Items.Add(new Separator());

            Menu.Items.Add(DeleteRow);

            // Plugins registered for "data" may add items, passing this grid as the
            // PluginDelegate; they are placed after Delete rows.
            var items = PluginService.GetPluginMenuItems("data", this);
            if (items.Count > 0)
            {
                foreach (var item in items)
                {
                    Menu.Items.Add(item);
                }
            }
        }

        /// <summary>
        /// Menu for column and index structure grids. Unlike the data menu, its items carry no
        /// CommandParameter and are never disabled, so their handlers work from the grid's own
        /// state.
        /// </summary>
        private void AddMetaMenuItems(ContextMenu Menu)
        {
            // The same add item reads as New column in a Column grid and as New index otherwise.
            var AddColumn = new MenuItem() { Header = Type == RowType.Column ? Localizer.Localized("New_column") : Localizer.Localized("New_index") };
            var Copy = new MenuItem() { Header = Localizer.Localized("Copy") };
            var Duplicate = new MenuItem() { Header = Localizer.Localized("Duplicate") };
            var Paste = new MenuItem() { Header = Localizer.Localized("Paste") };
            var Delete = new MenuItem() { Header = Localizer.Localized("Delete") };
            var SetValue = new MenuItem() { Header = Localizer.Localized("Set_value") };
            var SetValueToNull = new MenuItem() { Header = Localizer.Localized("NULL") };
            var SetValueToEmpty = new MenuItem() { Header = Localizer.Localized("EMPTY") };
            var SetValueToDefault = new MenuItem() { Header = Localizer.Localized("DEFAULT") };
            var SetValueToTimestamp = new MenuItem() { Header = Localizer.Localized("NOW()") };
            AddColumn.Click += AddEmptyRow;
            // Copy in this menu copies the rows as TSV.
            Copy.Click += CopyAsTSV;
            Duplicate.Click += DuplicateRows;
            Paste.Click += PasteRows;
            Delete.Click += DeleteRows;
            SetValueToNull.Click += this.SetValue;
            SetValueToEmpty.Click += this.SetValue;
            SetValueToDefault.Click += this.SetValue;
            SetValueToTimestamp.Click += this.SetValue;

            // Set Value
            SetValue.Items.Add(SetValueToEmpty);
            SetValue.Items.Add(new Separator());
            SetValue.Items.Add(SetValueToNull);
            SetValue.Items.Add(SetValueToDefault);
            // NOW() is offered only in Column grids; Index grids get EMPTY, NULL and DEFAULT only.
            if (Type == RowType.Column){
                SetValue.Items.Add(new Separator());
                SetValue.Items.Add(SetValueToTimestamp);
            }

            Menu.Items.Add(AddColumn);
            Menu.Items.Add(new Separator());
            Menu.Items.Add(Copy);
            Menu.Items.Add(Duplicate);
            Menu.Items.Add(new Separator());
            Menu.Items.Add(SetValue);
            Menu.Items.Add(new Separator());
            Menu.Items.Add(Paste);
            Menu.Items.Add(new Separator());
            Menu.Items.Add(Delete);
        }
    }
}
