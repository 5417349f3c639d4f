/*
 * Builds the context menus for the data grid and wires each menu item's Click to a handler on the
 * same class. CreateContextMenu picks a builder based on the grid's Type and then its DataContext,
 * and returns the filled menu without opening it. ShowQuickSetContextMenuAt and
 * OpenForeignKeyContextMenu open their menus themselves: the first is anchored under a cell, the
 * second is toggled. Items that act on a cell carry that cell in CommandParameter, sometimes
 * paired in a Tuple with the bound column or the mouse position. Quick-set items also carry the
 * value in Tag, and they share the SetValue handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;
using Newtonsoft.Json;
using SkiaSharp;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Libs;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Model;
using MelsaVel.Source.Windows.Workspace.Base;
using MelsaVel.Source.Windows.Workspace.Window;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    public partial class VirtualTableContent : DataGrid, PluginDelegate
    {
        /// <summary>
        /// Only a cell in a TBTextColumn with a bound column gets a menu; any other cell returns
        /// quietly and nothing opens. A new menu is built on every call instead of reusing the
        /// cell's own ContextMenu.
        /// </summary>
        private void ShowQuickSetContextMenuAt(DataGridCell gridCell)
        {
            TBTextColumn txtCol = gridCell.Column as TBTextColumn;
            if (txtCol is null) return;
            var col = txtCol.Column;
            if (col is null) return;

            var Menu = new AltProofContextMenu();
            // The null-conditional means a column with no defined type, or an empty Define list,
            // falls through to the generic branch below. For example, a defined type listing three
            // values gives three items tagged with their own text, then a separator, then NULL and
            // DEFAULT.
            var Definitions = col.DefinedType?.Define;
            if (Definitions != null && Definitions.Count > 0)
            {
                foreach (string dt in Definitions)
                {
                    var mi = new MenuItem { Header = dt, Tag = dt, CommandParameter = gridCell };
                    mi.Click += SetValue;
                    Menu.Items.Add(mi);
                }

                Menu.Items.Add(new Separator());

                // In this branch, the NULL and DEFAULT tags come from the QuickSetSql tag fields
                // rather than the literal strings used in the generic branch.
                var itemNull = new MenuItem { Header = Localizer.Localized("NULL"), Tag = QuickSetSqlNullMenuTag, CommandParameter = gridCell };
                var itemDefault = new MenuItem { Header = Localizer.Localized("DEFAULT"), Tag = QuickSetSqlDefaultMenuTag, CommandParameter = gridCell };
                itemNull.Click += SetValue;
                itemDefault.Click += SetValue;
                Menu.Items.Add(itemNull);
                Menu.Items.Add(itemDefault);
            }
            else
            {
                // Every item here except manual input has a Tag naming the value to set. Manual
                // input has no Tag and goes to OpenRowDetail instead of SetValue.
                var itemEmpty = new MenuItem { Header = Localizer.Localized("EMPTY"), Tag = "EMPTY", CommandParameter = gridCell };
                var itemNull = new MenuItem { Header = Localizer.Localized("NULL"), Tag = "NULL", CommandParameter = gridCell };
                var itemDefault = new MenuItem { Header = Localizer.Localized("DEFAULT"), Tag = "DEFAULT", CommandParameter = gridCell };
                var itemManualInput = Localizer.SetLocalizedHeader(new MenuItem { CommandParameter = gridCell }, "Manual_input_dots");
                var itemNow = new MenuItem { Header = Localizer.Localized("NOW()"), Tag = "NOW()", CommandParameter = gridCell };
                itemDefault.Click += SetValue;
                itemEmpty.Click += SetValue;
                itemNull.Click += SetValue;
                itemNow.Click += SetValue;
                itemManualInput.Click += OpenRowDetail;

                // EMPTY is offered only for string columns and NOW() only for moment columns. A
                // text column gets EMPTY, separator, NULL, DEFAULT, separator, manual input. A
                // moment column gets NULL, DEFAULT, separator, NOW(), separator, manual input.
                if (col.IsString())
                {
                    Menu.Items.Add(itemEmpty);
                    Menu.Items.Add(new Separator());
                }
                Menu.Items.Add(itemNull);
                Menu.Items.Add(itemDefault);
                if (col.IsMoment())
                {
                    Menu.Items.Add(new Separator());
                    Menu.Items.Add(itemNow);
                }
                Menu.Items.Add(new Separator());
                Menu.Items.Add(itemManualInput);
            }

            // Placement is relative to the cell, so the menu drops just below it. Setting IsOpen
            // shows the menu right away, without a right-click.
            Menu.PlacementTarget = gridCell;
            Menu.Placement = PlacementMode.Bottom;
Menu.IsOpen = true;
        }

        /// <summary>
        /// Lists the foreign keys that use the column described by a structure row. It does nothing
        /// when there is no table or the row item can't be resolved to a RowInterface.
        /// </summary>
        private void OpenForeignKeyContextMenu(DataGridRow gridRow)
        {
            if (Table == null)
            {
                return;
            }

            RowInterface row = GetRowFromItem(gridRow.DataContext);
            if (row == null)
            {
                return;
            }

            // The row's raw "column_name" value names the column; a null value skips the menu
            // entirely.
            string columName = row.LastRaw("column_name");
            if (columName != null)
            {
                // A key matches when its child columns include this column and it is not flagged
                // WillDelete, so keys marked for deletion are left out of the menu.
                List<SQLForeignKey> filter = Table.ForeignKeys.FindAll((SQLForeignKey fk) =>
                {
                    return fk.ChildColumns.Contains(columName) && !fk.WillDelete;

                });

                var menu = GetStructureForeignKeyContextMenu(filter, columName);
                // Toggling instead of setting true means a menu that is already open gets closed
                // by this call.
                menu.IsOpen = !menu.IsOpen;
            }
        }

        /// <summary>
        /// The order of the checks matters. Type is tested before DataContext, so an Overview grid
        /// gets the overview menu even if it is bound to a TableDataController. Only grids that
        /// match no Type case and have a different DataContext get result items. The caller decides
        /// when and where to show the returned menu.
        /// </summary>
        private ContextMenu CreateContextMenu(MouseButtonEventArgs e)
        {
            ContextMenu Menu = new ContextMenu();

            if (Type == RowType.Overview)
            {
                CreateOverviewDataContextMenu(e, Menu);
            }
            else if (Type == RowType.Index || Type == RowType.Column)
            {
                // Index and Column grids get the fixed structure items first;
                // PreviewMetaContextMenu then receives the click event and the same menu.
                AddMetaMenuItems(Menu);
                PreviewMetaContextMenu(e, Menu);
            }
            else if (DataContext is TableDataController)
            {
                AddDataMenuItems(Menu, e);
            }
            else
            {
                AddResultMenuItems(Menu, e);
            }

            return Menu;
        }

        /// <summary>
        /// Builds a read-only menu of quick look, copy and export items, with no editing entries.
        /// When the click did not land on a cell, every cell-dependent item, including the Copy
        /// rows as submenu, is created disabled.
        /// </summary>
        private void CreateOverviewDataContextMenu(MouseButtonEventArgs e, ContextMenu Menu)
        {
            DataGridCell cell = GetDataGridCelFromCellElement(e.OriginalSource);
            bool hasCell = cell != null;

            var mnuQuickLook = Localizer.SetLocalizedHeader(new MenuItem { InputGestureText = "Ctrl Enter", IsEnabled = hasCell }, "Quick_look_editor");
            var mnuCopy = Localizer.SetLocalizedHeader(new MenuItem { InputGestureText = "Ctrl C", IsEnabled = hasCell }, "Copy");
            var mnuCopyCell = Localizer.SetLocalizedHeader(new MenuItem { InputGestureText = "Ctrl Shift C", IsEnabled = hasCell }, "Copy_cell_value");
            var mnuCopyColumn = Localizer.SetLocalizedHeader(new MenuItem { IsEnabled = hasCell }, "Copy_all_column_values");


            MenuItem mnuCopyRowsAs = Localizer.SetLocalizedHeader(new MenuItem { IsEnabled = hasCell }, "Copy_Rows_As");
            MenuItem mnuCopyAsSclAs = Localizer.SetLocalizedHeader(new MenuItem(), "Plain_text");
            MenuItem mnuCopyAsJSON = new MenuItem() { Header = Localizer.Localized("JSON") };
            MenuItem mnuCopyAsMarkdownTable = Localizer.SetLocalizedHeader(new MenuItem(), "Markdown_table");
            MenuItem mnuCopyAsTSV = new MenuItem() { Header = Localizer.Localized("TSV") };
            MenuItem mnuCopyAsTSVWithHeader = Localizer.SetLocalizedHeader(new MenuItem(), "TSV_with_header");
            MenuItem mnuCopyAsCSV = new MenuItem() { Header = Localizer.Localized("CSV") };
            MenuItem mnuCopyAsCSVWithHeader = Localizer.SetLocalizedHeader(new MenuItem(), "CSV_with_header");

            var mnuExportCurrentPage = Localizer.SetLocalizedHeader(new MenuItem { }, "Export_current_page_dots");

            if (cell != null)
            {
                RowInterface row = GetRowFromItem(cell.DataContext);
                ColumnInterface col = GetColumnFromGridColumn(cell.Column);

                // Returning here skips all the Items.Add calls at the end, so the passed-in menu
                // stays empty.
                if (col == null || row == null)
                {
                    return;
                }

                // Copy all column values receives the grid column's bound ColumnInterface together
                // with the cell. For a non-text column its CommandParameter is not set here.
                if (cell.Column is TBTextColumn txtCol)
                {
                    ColumnInterface column = txtCol.Column;
                    mnuCopyColumn.CommandParameter = new Tuple<ColumnInterface, DataGridCell>(column, cell);
                }

                // GetPosition(null) gives the click point relative to the root element, and quick
                // look receives it together with the cell.
                var mousePosition = e.GetPosition(null);
                mnuQuickLook.CommandParameter = new Tuple<Point, DataGridCell>(mousePosition, cell);
                mnuCopyCell.CommandParameter = cell;
            }

            mnuQuickLook.Click += ViewQuickLook;
            mnuCopy.Click += CopyData;
            mnuCopyCell.Click += CopyCellValue;
            mnuCopyColumn.Click += CopyColumnValues;
            mnuCopyAsTSV.Click += CopyAsTSV;
            mnuCopyAsTSVWithHeader.Click += CopyAsTSVWithHeader;
            mnuCopyAsCSV.Click += CopyAsCSV;
            mnuCopyAsCSVWithHeader.Click += CopyAsCSVWithHeader;
            mnuCopyAsJSON.Click += CopyAsJSON;
            mnuCopyAsSclAs.Click += CopyAsPlainText;
            mnuCopyAsMarkdownTable.Click += CopyAsMarkdownTable;
            mnuExportCurrentPage.Click += ExportCurrentPage;

            // The submenu groups the formats with separators: plain text, JSON, Markdown, the two
            // TSV variants, then the two CSV variants.
            mnuCopyRowsAs.Items.Add(mnuCopyAsSclAs);
            mnuCopyRowsAs.Items.Add(new Separator());
            mnuCopyRowsAs.Items.Add(mnuCopyAsJSON);
            mnuCopyRowsAs.Items.Add(new Separator());
            mnuCopyRowsAs.Items.Add(mnuCopyAsMarkdownTable);
            mnuCopyRowsAs.Items.Add(new Separator());
            mnuCopyRowsAs.Items.Add(mnuCopyAsTSV);
            mnuCopyRowsAs.Items.Add(mnuCopyAsTSVWithHeader);
            mnuCopyRowsAs.Items.Add(new Separator());
            mnuCopyRowsAs.Items.Add(mnuCopyAsCSV);
            mnuCopyRowsAs.Items.Add(mnuCopyAsCSVWithHeader);

            Menu.Items.Add(mnuQuickLook);
            Menu.Items.Add(new Separator());
            Menu.Items.Add(mnuCopy);
            Menu.Items.Add(mnuCopyCell);
            Menu.Items.Add(mnuCopyColumn);
            Menu.Items.Add(mnuCopyRowsAs);
            Menu.Items.Add(new Separator());
            Menu.Items.Add(mnuExportCurrentPage);
        }

        /// <summary>
        /// Builds the full editing menu for grids bound to a TableDataController. It covers quick
        /// look, refresh, row edits, set value, copy, quick filter, import, export, delete, and
        /// then any plugin items.
        /// </summary>
        private void AddDataMenuItems(ContextMenu Menu, MouseButtonEventArgs e)
        {
            var cell = GetDataGridCelFromCellElement(e.OriginalSource);
            bool hasCell = cell != null;

            var mnuCopy = Localizer.SetLocalizedHeader(new MenuItem { InputGestureText = "Ctrl C", IsEnabled = hasCell }, "Copy");
            // CommandParameter is set when the item is created, so it is null when the click
            // missed a cell; the item is disabled in that case.
            var mnuCopyCell = Localizer.SetLocalizedHeader(new MenuItem { IsEnabled = hasCell, CommandParameter = cell }, "Copy_cell_value");
            var mnuCopyColumn = Localizer.SetLocalizedHeader(new MenuItem { IsEnabled = hasCell }, "Copy_all_column_values");

            MenuItem mnuCopyAsSclAs = Localizer.SetLocalizedHeader(new MenuItem(), "Plain_text");
            MenuItem mnuCopyAsMarkdownTable = Localizer.SetLocalizedHeader(new MenuItem(), "Markdown_table");
            MenuItem mnuCopyAsTSV = new MenuItem() { Header = "TSV" };
            MenuItem mnuCopyAsTSVWithHeader = Localizer.SetLocalizedHeader(new MenuItem(), "TSV_with_header");
            MenuItem mnuCopyAsCSV = new MenuItem() { Header = "CSV" };
            MenuItem mnuCopyAsCSVWithHeader = Localizer.SetLocalizedHeader(new MenuItem(), "CSV_with_header");
            MenuItem mnuCopyAsJSON = new MenuItem() { Header = "JSON" };
            MenuItem mnuCopyAsSQL = Localizer.SetLocalizedHeader(new MenuItem(), "Insert_statement");
            MenuItem mnuCopyAs = Localizer.SetLocalizedHeader(new MenuItem { IsEnabled = hasCell }, "Copy_as");

            var mnuPasteRows = Localizer.SetLocalizedHeader(new MenuItem { InputGestureText = "Ctrl V", IsEnabled = hasCell }, "Paste");
            var mnuDuplicate = Localizer.SetLocalizedHeader(new MenuItem { InputGestureText = "Ctrl D", IsEnabled = hasCell }, "Duplicate");
            var mnuAddRow = Localizer.SetLocalizedHeader(new MenuItem { InputGestureText = "Ctrl I" }, "Add_row");

            var mnuSetValue = Localizer.SetLocalizedHeader(new MenuItem { IsEnabled = hasCell }, "Set_value");
            // Unlike the quick-set menu, these Set value items carry no Tag. Only their localized
            // Header and the cell tell them apart for SetValue.
            var mnuSetValueNull = new MenuItem { Header = Localizer.Localized("NULL"), CommandParameter = cell };
            var mnuSetValueEmpty = new MenuItem { Header = Localizer.Localized("EMPTY"), CommandParameter = cell };
            var mnuSetValueDefault = new MenuItem { Header = Localizer.Localized("DEFAULT"), CommandParameter = cell };
            var mnuSetValueNow = new MenuItem { Header = Localizer.Localized("NOW()"), CommandParameter = cell };
            var mnuDeleteRow = Localizer.SetLocalizedHeader(new MenuItem { InputGestureText = "Delete", IsEnabled = hasCell }, "Delete_rows");

            var mnuExportCurrentPage = Localizer.SetLocalizedHeader(new MenuItem { }, "Export_current_page_dots");

            var mnuImport = new MenuItem { Header = Localizer.Localized("Import") };
            var mnuImportCSV = new MenuItem { Header = Localizer.Localized("From_CSV_dots") };
            var mnuImportJSON = new MenuItem { Header = Localizer.Localized("From_JSON_dots") };
            var mnuImportSQL = new MenuItem { Header = Localizer.Localized("From_SQL_dump_dots") };
            var mnuQuickLook = Localizer.SetLocalizedHeader(new MenuItem { InputGestureText = "Ctrl Enter", IsEnabled = hasCell }, "Quick_look_editor");
            var mnuRefresh = Localizer.SetLocalizedHeader(new MenuItem { InputGestureText = "Ctrl Alt R" }, "Refresh");
            var mnuQuickFilter = Localizer.SetLocalizedHeader(new MenuItem { IsEnabled = hasCell }, "Quick_filter");

            mnuDeleteRow.Click += DeleteRows;
            mnuCopyAsTSV.Click += CopyAsTSV;
            mnuCopyAsTSVWithHeader.Click += CopyAsTSVWithHeader;
            mnuCopyAsCSV.Click += CopyAsCSV;
            mnuCopy.Click += CopyData;
            mnuCopyAsCSVWithHeader.Click += CopyAsCSVWithHeader;
            mnuCopyCell.Click += CopyCellValue;
            mnuCopyColumn.Click += CopyColumnValues;
            mnuPasteRows.Click += PasteRows;
            mnuDuplicate.Click += DuplicateRows;
            mnuCopyAsSQL.Click += CopyAsSQL;
            mnuCopyAsJSON.Click += CopyAsJSON;
            mnuCopyAsSclAs.Click += CopyAsPlainText;
            mnuCopyAsMarkdownTable.Click += CopyAsMarkdownTable;
            mnuExportCurrentPage.Click += ExportCurrentPage;
            mnuAddRow.Click += AddEmptyRow;
            mnuQuickLook.Click += ViewQuickLook;
            mnuSetValueNull.Click += SetValue;
            mnuSetValueEmpty.Click += SetValue;
            mnuSetValueDefault.Click += SetValue;
            mnuSetValueNow.Click += SetValue;
            mnuRefresh.Click += RefreshData;
            mnuImportCSV.Click += ImportFromCSV;
            mnuImportJSON.Click += ImportFromJSON;
            mnuImportSQL.Click += ImportFromSQL;

            if (cell != null)
            {
                RowInterface row = GetRowFromItem(cell.DataContext);
                ColumnInterface col = GetColumnFromGridColumn(cell.Column);

                if (col == null || row == null)
                {
                    return;
                }

                if (cell.Column is TBTextColumn txtCol)
                {
                    // The raw cell text feeds the quick filter. NUL characters are trimmed from
                    // both ends, and hex-flagged values are wrapped as a SQL hex literal, so raw
                    // 0A1B becomes X'0A1B'. A null raw value stays null and is passed on as is.
                    string content = row.LastRaw(col.Index);
                    if (content != null)
                    {
                        content = content.Trim('\0');

                        if (row.IsHex(col.Index))
                        {
                            content = $"X'{content}'";
                        }
                    }
                    // Filter entries are built only for Data and View grids, from the prepared
                    // text and the column name. Clear removes any existing children before the new
                    // entries are added.
                    if (Type == RowType.Data || Type == RowType.View)
                    {
                        var quickFilterLists = GetQuickFilterMenuItems(content, txtCol.Column.Name);
                        mnuQuickFilter.Items.Clear();
                        foreach (System.Windows.Controls.Control item in quickFilterLists)
                        {
                            mnuQuickFilter.Items.Add(item);
                        }
                        mnuQuickFilter.IsEnabled = true;
                    }
                    ColumnInterface column = txtCol.Column;
                    mnuCopyColumn.CommandParameter = new Tuple<ColumnInterface, DataGridCell>(column, cell);
                }

                // Quick look gets the click point and the cell, as in the overview menu; the copy
                // and set-value items already hold the cell from construction.
                var mousePosition = e.GetPosition(null);
                mnuQuickLook.CommandParameter = new Tuple<Point, DataGridCell>(mousePosition, cell);
            }

            mnuCopyAs.Items.Add(mnuCopyAsSclAs);
            mnuCopyAs.Items.Add(new Separator());
            mnuCopyAs.Items.Add(mnuCopyAsJSON);
            mnuCopyAs.Items.Add(new Separator());
            mnuCopyAs.Items.Add(mnuCopyAsMarkdownTable);
            mnuCopyAs.Items.Add(new Separator());
            mnuCopyAs.Items.Add(mnuCopyAsTSV);
            mnuCopyAs.Items.Add(mnuCopyAsTSVWithHeader);
            mnuCopyAs.Items.Add(new Separator());
            mnuCopyAs.Items.Add(mnuCopyAsCSV);
            mnuCopyAs.Items.Add(mnuCopyAsCSVWithHeader);
            mnuCopyAs.Items.Add(new Separator());
            mnuCopyAs.Items.Add(mnuCopyAsSQL);

            // EMPTY, NULL and DEFAULT are always listed here, unlike the quick-set menu, which
            // limits EMPTY to strings. NOW() is appended only when the clicked cell's bound column
            // is a moment column.
            mnuSetValue.Items.Add(mnuSetValueEmpty);
            mnuSetValue.Items.Add(new Separator());
            mnuSetValue.Items.Add(mnuSetValueNull);
            mnuSetValue.Items.Add(mnuSetValueDefault);
            if (cell != null) {
                TBTextColumn txtColumn = cell.Column as TBTextColumn;
                if (txtColumn != null) {
                    var column = txtColumn.Column;
                    if (column != null && column.IsMoment()) {
                        mnuSetValue.Items.Add(new Separator());
                        mnuSetValue.Items.Add(mnuSetValueNow);
                    }
                }
            }

            // The import submenu lists CSV and JSON together, then the SQL dump after a separator.
            mnuImport.Items.Add(mnuImportCSV);
            mnuImport.Items.Add(mnuImportJSON);
            mnuImport.Items.Add(new Separator());
            mnuImport.Items.Add(mnuImportSQL);

            // The top-level order puts quick look and refresh first, then row edits, set value,
            // copy, quick filter, import and export. Delete rows comes last before the plugin
            // items.
            Menu.Items.Add(mnuQuickLook);
            Menu.Items.Add(new Separator());
            Menu.Items.Add(mnuRefresh);
            Menu.Items.Add(new Separator());
            Menu.Items.Add(mnuPasteRows);
            Menu.Items.Add(mnuAddRow);
            Menu.Items.Add(mnuDuplicate);
            Menu.Items.Add(new Separator());
            Menu.Items.Add(mnuSetValue);
            Menu.Items.Add(new Separator());
            Menu.Items.Add(mnuCopy);
            Menu.Items.Add(mnuCopyCell);
            Menu.Items.Add(mnuCopyColumn);
            Menu.Items.Add(mnuCopyAs);
            Menu.Items.Add(new Separator());
            Menu.Items.Add(mnuQuickFilter);
            Menu.Items.Add(new Separator());
            Menu.Items.Add(mnuImport);
            Menu.Items.Add(mnuExportCurrentPage);
            Menu.Items.Add(new Separator());
            Menu.Items.Add(mnuDeleteRow);

            // Plugin items registered under the "data" key are appended straight after Delete
            // rows, without a separator in front. For an empty list the Count check skips the
            // loop.
            List<System.Windows.Controls.Control> menuItems = PluginService.GetPluginMenuItems("data", this);
            if (menuItems.Count > 0)
            {
                foreach (System.Windows.Controls.Control item in menuItems)
                {
                    Menu.Items.Add(item);
                }
            }
        }

        /// <summary>
        /// Builds the menu for column and index structure grids. Its items carry neither a cell nor
        /// a Tag, and they are always enabled because no click position is examined.
        /// </summary>
        private void AddMetaMenuItems(ContextMenu Menu)
        {
            // Column grids get a New column header; every other caller, which is an Index grid,
            // gets New index.
            var mnuNew = new MenuItem { Header = this.Type == RowType.Column ? Localizer.Localized("New_column") : Localizer.Localized("New_index") };
            var mnuCopy = new MenuItem { Header = Localizer.Localized("Copy") };
            var mnuDuplicate = new MenuItem { Header = Localizer.Localized("Duplicate") };
            var mnuPasteRows = new MenuItem { Header = Localizer.Localized("Paste") };
            var mnuDeleteRow = new MenuItem { Header = Localizer.Localized("Delete") };

            var mnuSetValue = new MenuItem { Header = Localizer.Localized("Set_value") };
            var mnuSetNull = new MenuItem { Header = Localizer.Localized("NULL") };
            var mnuSetEmpty = new MenuItem { Header = Localizer.Localized("EMPTY") };
            var mnuSetDefault = new MenuItem { Header = Localizer.Localized("DEFAULT") };
            var mnuSetNow = new MenuItem { Header = Localizer.Localized("NOW()") };

            mnuNew.Click += AddEmptyRow;
            // Copy here is wired directly to CopyAsTSV, so copying structure rows always produces
            // TSV.
            mnuCopy.Click += CopyAsTSV;
            mnuDuplicate.Click += DuplicateRows;
            mnuPasteRows.Click += PasteRows;
            mnuDeleteRow.Click += DeleteRows;
            mnuSetNull.Click += SetValue;
            mnuSetEmpty.Click += SetValue;
            mnuSetDefault.Click += SetValue;
            mnuSetNow.Click += SetValue;

            mnuSetValue.Items.Add(mnuSetEmpty);
            mnuSetValue.Items.Add(new Separator());
            mnuSetValue.Items.Add(mnuSetNull);
            mnuSetValue.Items.Add(mnuSetDefault);

            // NOW() is offered only on Column grids, after a separator; Index grids get just
            // EMPTY, NULL and DEFAULT.
            if (this.Type == RowType.Column)
            {
                mnuSetValue.Items.Add(new Separator());
                mnuSetValue.Items.Add(mnuSetNow);
            }

            // Top-level order: new, copy and duplicate, set value, paste, and then delete, each
            // group split by separators.
            Menu.Items.Add(mnuNew);
            Menu.Items.Add(new Separator());
            Menu.Items.Add(mnuCopy);
            Menu.Items.Add(mnuDuplicate);
            Menu.Items.Add(new Separator());
            Menu.Items.Add(mnuSetValue);
            Menu.Items.Add(new Separator());
            Menu.Items.Add(mnuPasteRows);
            Menu.Items.Add(new Separator());
            Menu.Items.Add(mnuDeleteRow);
        }
    }
}
