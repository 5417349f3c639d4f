/*
 * Builds the right-click menus for a DataGrid-based table view and locates the cells those menus
 * act on. CreateContextMenu picks one of four layouts from the Type field and the DataContext:
 * overview rows, index or meta rows, table data, or plain results. Each item is wired to a handler
 * of this class. The clicked cell travels to that handler in CommandParameter, either alone or
 * paired with a column or a mouse point. Helpers find a cell container under virtualization, order
 * result columns by on-screen position, and open quick-set and foreign-key popups for a cell or
 * row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;


using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;

using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Workspace.Popup;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    public partial class TableContent : DataGrid, PluginDelegate
    {
        /// <summary>
        /// Returns the cell container at index column inside rowContainer. It returns null when the
        /// row is null, when no cells presenter can be found, or when the index is outside the
        /// presenter's items.
        /// </summary>
        private DataGridCell FindDataGridCell(DataGrid dataGrid, DataGridRow rowContainer, int column)
        {
            if (rowContainer == null) return null;

            // The presenter lives in the row's visual tree. If the row template has not been
            // applied yet, the search finds nothing.
            var presenter = rowContainer.VisualDownwardSearch<DataGridCellsPresenter>();

            // try to get the presenter
            if (presenter == null)
            {
                // Forcing the template builds the row's visual tree, so the second search has
                // something to find.
                rowContainer.ApplyTemplate();
                presenter = rowContainer.VisualDownwardSearch<DataGridCellsPresenter>();
            }

            // This bounds check guards both ContainerFromIndex and dataGrid.Columns[column]. For
            // example, a presenter with 5 items rejects column 5 and column -1 and returns null.
            if (presenter != null && 0 <= column && column < presenter.Items.Count)
            {
                // try to get the cell but it may possibly be column-virtualized
                DataGridCell cell = presenter.ItemContainerGenerator.ContainerFromIndex(column) as DataGridCell;

                // A column that is virtualized has no generated container, so ContainerFromIndex
                // gives null. Scrolling that row and column into view makes the grid realize it,
                // and the lookup is then repeated once.
                if (cell == null)
                {
                    dataGrid.ScrollIntoView(rowContainer, dataGrid.Columns[column]);
                    cell = presenter.ItemContainerGenerator.ContainerFromIndex(column) as DataGridCell;
                }
                // The second lookup can still yield null. Callers get whatever it produced.
                return cell;
            }
            return null;
        }


        /// <summary>
        /// Returns ResColumns ordered by the DisplayIndex of the TBTextColumn bound to each one,
        /// which is the order the user currently sees after dragging headers. Example: ResColumns
        /// [a, b, c] with display indices a=2, b=0, c=1 comes back as [b, c, a].
        /// </summary>
        public List<ColumnInterface> GetOrderedColumns()
        {
            // ToList sorts a copy, so ResColumns keeps its own order.
            List<ColumnInterface> orderedColumns = ResColumns.ToList();

            // With no grid columns, the copy is returned in ResColumns order without sorting.
            if (Columns != null && Columns.Count > 0)
            {
                List<TBTextColumn> sortedColumns = Columns.OfType<TBTextColumn>().ToList();

                // The comparison returns 1 whenever either side has no matching TBTextColumn. Only
                // pairs that are both bound are compared by display index.
                orderedColumns.Sort((l, r) =>
                {
                    // Each comparison does a linear Find over the grid columns, matching on the
                    // bound Column with ==.
                    TBTextColumn lc = sortedColumns.Find((o) => o.Column == l);
                    TBTextColumn rc = sortedColumns.Find((o) => o.Column == r);
                    if (lc != null && rc != null) {
                        return lc.DisplayIndex.CompareTo(rc.DisplayIndex);
                    }
                    return 1;
                });
            }
            return orderedColumns;
        }

        /// <summary>
        /// Pops up a quick-set menu under a cell. It does nothing unless the cell's column is a
        /// TBTextColumn with a non-null Column. Columns with defined values list those values; all
        /// other columns get the generic NULL/DEFAULT menu.
        /// </summary>
        private void ShowQuickSetContextMenuAt(DataGridCell gridCell)
        {
            if (!(gridCell.Column is TBTextColumn textColumn) || textColumn.Column is not { } column) return;

            AltProofContextMenu dialog = new();

            // Each defined value becomes an item whose Tag is the value itself. SetValue receives
            // that item, and CommandParameter carries the target cell.
            var enums = column.DefinedType?.Define;
            if (enums != null && enums.Count > 0)
            {
                foreach (var e in enums)
                {
                    MenuItem menuItem = new()
                    {
                        Header = e,
                        Tag = e,
                        CommandParameter = gridCell,
                    };
                    menuItem.Click += new RoutedEventHandler(this.SetValue);
                    dialog.Items.Add(menuItem);
                }
                dialog.Items.Add(new Separator());

                // Here the NULL and DEFAULT items carry the prefixed tag constants, not the words
                // themselves. They therefore differ from a defined value that is literally "NULL"
                // or "DEFAULT".
                MenuItem nullItem = new()
                {
                    Header = Localizer.Localized("NULL"),
                    Tag = QuickSetSqlNullMenuTag,
                    CommandParameter = gridCell,
                };
                MenuItem defaultItem = new()
                {
                    Header = Localizer.Localized("DEFAULT"),
                    Tag = QuickSetSqlDefaultMenuTag,
                    CommandParameter = gridCell,
                };
                nullItem.Click += new RoutedEventHandler(this.SetValue);
                defaultItem.Click += new RoutedEventHandler(this.SetValue);
                dialog.Items.Add(nullItem);
                dialog.Items.Add(defaultItem);

            }
            else
            {
                // In the generic layout the tags are plain strings. EMPTY is added only for string
                // columns and NOW() only for moment columns.
                MenuItem emptyItem = new()
                {
                    Header = Localizer.Localized("EMPTY"),
                    Tag = "EMPTY",
                    CommandParameter = gridCell
                };
                MenuItem nullItem = new()
                {
                    Header = Localizer.Localized("NULL"),
                    Tag = "NULL",
                    CommandParameter = gridCell
                };
                MenuItem defaultItem = new()
                {
                    Header = Localizer.Localized("DEFAULT"),
                    Tag = "DEFAULT",
                    CommandParameter = gridCell
                };
                // Manual input carries no Tag and opens OpenRowDetail instead of SetValue.
                MenuItem setValueItem = Localizer.SetLocalizedHeader(new MenuItem()
                {
                    CommandParameter = gridCell
                }, "Manual_input_dots");
                MenuItem quickSetDate = new()
                {
                    Header = Localizer.Localized("NOW()"),
                    Tag = "NOW()",
                    CommandParameter = gridCell,
                };
                defaultItem.Click += new RoutedEventHandler(this.SetValue);
                emptyItem.Click += new RoutedEventHandler(this.SetValue);
                nullItem.Click += new RoutedEventHandler(this.SetValue);
                quickSetDate.Click += new RoutedEventHandler(this.SetValue);
                setValueItem.Click += OpenRowDetail;
                if (column.IsString())
                {
                    dialog.Items.Add(emptyItem);
                    dialog.Items.Add(new Separator());
                }
                dialog.Items.Add(nullItem);
                dialog.Items.Add(defaultItem);
                if (column.IsMoment())
                {
                    dialog.Items.Add(new Separator());
                    dialog.Items.Add(quickSetDate);
                }
                dialog.Items.Add(new Separator());
                dialog.Items.Add(setValueItem);
            }

            // Anchors the popup below the cell. Setting IsOpen shows it.
            dialog.PlacementTarget = gridCell;
            dialog.Placement = PlacementMode.Bottom;
            dialog.IsOpen = true;
        }
        
        /// <summary>
        /// Reads the column_name value of a structure row and collects the table's foreign keys
        /// that list that name among their child columns and are not marked WillDelete. It then
        /// toggles the resulting menu. Each guard returns silently when Table, the row view, the
        /// custom row or the name is missing.
        /// </summary>
        private void OpenForeignKeyContextMenu(DataGridRow gridRow)
        {
            if (Table == null) { return; }
            if (gridRow.DataContext is not DataRowView rowV) { return; }
            // The pattern requires a CustomDataRow whose inner Row is non-null, because LastRaw is
            // called on that inner row next.
            if (rowV.Row is not CustomDataRow { Row: not null } customDataRow) { return; }
            if (customDataRow.Row.LastRaw("column_name") is not { } columnName) { return; }

            var fks = Table.ForeignKeys.FindAll((fk) => fk.ChildColumns.Contains(columnName) && !fk.WillDelete);
            var fkMenu = GetStructureForeignKeyContextMenu(fks, columnName);
            // IsOpen is flipped rather than set to true, so a menu that is already open closes.
            fkMenu.IsOpen = !fkMenu.IsOpen;
        }

        /// <summary>
        /// Table the grid belongs to, used for foreign-key lookup. While it is null,
        /// OpenForeignKeyContextMenu does nothing.
        /// </summary>
        public MelsaVel.Source.Drivers.SQL.Base.SQLItem Table;

        /// <summary>
        /// Tag values for the enum quick-set menu's NULL and DEFAULT entries. They are kept
        /// distinct from the plain "NULL" and "DEFAULT" tags of the generic layout.
        /// </summary>
        private const string QuickSetSqlNullMenuTag = "MelsaVel.QuickSet.SqlNull";
        private const string QuickSetSqlDefaultMenuTag = "MelsaVel.QuickSet.SqlDefault";

        private readonly CustomDataTable Source;
        /// <summary>
        /// Result columns as loaded. GetOrderedColumns sorts a copy of this list by current display
        /// position.
        /// </summary>
        public readonly List<ColumnInterface> ResColumns;
        /// <summary>
        /// Selects which context-menu layout CreateContextMenu builds, and gates quick filter and
        /// NOW() items.
        /// </summary>
        public RowType Type;

        /// <summary>
        /// createContextMenu create contextMenu for the data grid
        /// </summary>
        private ContextMenu CreateContextMenu(MouseButtonEventArgs e)
        {
            // Type is checked before DataContext. An Overview, Index or Meta grid therefore gets
            // its own layout even when backed by a TableDataController, and only other types fall
            // through to data or result menus.
            ContextMenu Menu = new();
            if (Type == RowType.Overview)
            {
                CreateOverviewDataContextMenu(e, Menu);
            }
            else if (Type == RowType.Index || Type == RowType.Meta)
            {
                // For index and meta grids the standard items are added first, and
                // PreviewMetaContextMenu then runs against the filled menu.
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
        /// CreateOverviewDataContextMenu
        /// </summary>
        /// <param name="e">MouseButtonEventArgs</param>
        /// <param name="Menu">ContextMenu</param>
        private void CreateOverviewDataContextMenu(MouseButtonEventArgs e, ContextMenu Menu)
        {
            // cell content
            bool isSelectedCell = GetDataGridCelFromCellElement(e.OriginalSource) is DataGridCell;
            // Every cell-dependent item is disabled when the right-click did not land on a cell.
            // Export stays enabled because it works on the whole page.
            MenuItem ViewDetail = Localizer.SetLocalizedHeader(new MenuItem()
            {
                InputGestureText = "Ctrl Enter",
                IsEnabled = isSelectedCell,
            }, "Quick_look_editor");

            MenuItem Copy = Localizer.SetLocalizedHeader(new MenuItem()
            {
                InputGestureText = "Ctrl C",
                IsEnabled = isSelectedCell,
            }, "Copy");

            MenuItem CopyCellValue = Localizer.SetLocalizedHeader(new MenuItem()
            {
                InputGestureText = "Ctrl Shift C",
                IsEnabled = isSelectedCell
            }, "Copy_cell_value");

            MenuItem CopyColumnValues = Localizer.SetLocalizedHeader(new MenuItem()
            {
                IsEnabled = isSelectedCell,
            }, "Copy_all_column_values");

            // Only the parent Copy-as item is disabled without a cell. Its format children stay
            // enabled but cannot be reached.
            MenuItem CopyAs = Localizer.SetLocalizedHeader(new MenuItem()
            {
                IsEnabled = isSelectedCell,
            }, "Copy_Rows_As");

            MenuItem CopyAsPlainText = Localizer.SetLocalizedHeader(new MenuItem(), "Plain_text");
            MenuItem CopyAsJSON = new()
            {
                Header = Localizer.Localized("JSON")
            };
            MenuItem CopyAsMarkdown = Localizer.SetLocalizedHeader(new MenuItem(), "Markdown_table");

            MenuItem CopyAsTSV = new()
            {
                Header = Localizer.Localized("TSV")
            };
            MenuItem CopyAsTSVHeader = Localizer.SetLocalizedHeader(new MenuItem(), "TSV_with_header");

            MenuItem CopyAsCSV = new()
            {
                Header = Localizer.Localized("CSV")
            };
            MenuItem CopyAsCSVHeader = Localizer.SetLocalizedHeader(new MenuItem(), "CSV_with_header");
            MenuItem ExportCurrentPage = Localizer.SetLocalizedHeader(new MenuItem(), "Export_current_page_dots");
            // These guards return from the whole method before any handler is attached or any item
            // is added. A cell whose row is not a CustomDataRow with a RowInterface, or whose
            // column cannot be resolved, yields an empty menu.
            if (GetDataGridCelFromCellElement(e.OriginalSource) is DataGridCell cell)
            {
                if (cell.DataContext is not DataRowView dataRow) { return; }
                if (dataRow.Row is not CustomDataRow customDataRow) { return; }
                if (customDataRow.Row is not RowInterface row) { return; }
                if (GetColumnFromGridColumn(cell.Column) is not { } column) { return; }
                if (cell.Column is TBTextColumn tbColumn)
                {
                    var val = row.LastRaw(column.Index);
                    if (val != null)
                    {
                        val = val.Trim('\0');
                        if (row.IsHex(column.Index))
                        {
                            val = $"X'{val}'";
                        }
                    }
                    var TableColumn = tbColumn.Column;
                    // Copy-all-column-values receives the table column and the cell as a pair. It
                    // is set only for TBTextColumn cells and otherwise stays null.
                    CopyColumnValues.CommandParameter = new Tuple<ColumnInterface, DataGridCell>(TableColumn, cell);
                }

                // GetPosition(null) measures relative to the root element, so the quick-look
                // editor gets a window-level point plus the cell.
                Point hitPoint = e.GetPosition(null);
                ViewDetail.CommandParameter = new Tuple<Point, DataGridCell>(hitPoint, cell);
                // Copy-cell-value receives the cell alone.
                CopyCellValue.CommandParameter = cell;
            }

            ViewDetail.Click += new RoutedEventHandler(this.ViewQuickLook);
            Copy.Click += new RoutedEventHandler(this.CopyData);
            CopyCellValue.Click += new RoutedEventHandler(this.CopyCellValue);
            CopyColumnValues.Click += new RoutedEventHandler(this.CopyColumnValues);

            CopyAsTSV.Click += new RoutedEventHandler(this.CopyAsTSV);
            CopyAsTSVHeader.Click += new RoutedEventHandler(this.CopyAsTSVWithHeader);
            CopyAsCSV.Click += new RoutedEventHandler(this.CopyAsCSV);
            CopyAsCSVHeader.Click += new RoutedEventHandler(this.CopyAsCSVWithHeader);
            CopyAsJSON.Click += new RoutedEventHandler(this.CopyAsJSON);
            CopyAsPlainText.Click += new RoutedEventHandler(this.CopyAsPlainText);
            CopyAsMarkdown.Click += new RoutedEventHandler(this.CopyAsMarkdownTable);

            ExportCurrentPage.Click += new RoutedEventHandler(this.ExportCurrentPage);

            // The Copy-as submenu groups formats with separators: plain text, JSON, Markdown, the
            // two TSV entries, then the two CSV entries.
            CopyAs.Items.Add(CopyAsPlainText);
            CopyAs.Items.Add(new Separator());
            CopyAs.Items.Add(CopyAsJSON);
            CopyAs.Items.Add(new Separator());
            CopyAs.Items.Add(CopyAsMarkdown);
            CopyAs.Items.Add(new Separator());
            CopyAs.Items.Add(CopyAsTSV);
            CopyAs.Items.Add(CopyAsTSVHeader);
            CopyAs.Items.Add(new Separator());
            CopyAs.Items.Add(CopyAsCSV);
            CopyAs.Items.Add(CopyAsCSVHeader);

            // Final overview layout: quick look, then copy actions, then export. There are no
            // editing items in the overview.
            Menu.Items.Add(ViewDetail);
            Menu.Items.Add(new Separator());
            Menu.Items.Add(Copy);
            Menu.Items.Add(CopyCellValue);
            Menu.Items.Add(CopyColumnValues);
            Menu.Items.Add(CopyAs);
            Menu.Items.Add(new Separator());
            Menu.Items.Add(ExportCurrentPage);
        }

        /// <summary>
        /// AddDataMenuItems
        /// </summary>
        /// <param name="Menu">Context Menu</param>
        /// <returns>Void</returns>
        private void AddDataMenuItems(ContextMenu Menu, MouseButtonEventArgs e)
        {

            // cell content
            bool isSelectedCell = GetDataGridCelFromCellElement(e.OriginalSource) is DataGridCell;
            // Builds the full menu for editable table data: quick look, refresh, row editing,
            // set-value, copy variants, quick filter, import/export, delete, and any plugin items.
            // Items that need a cell are disabled when the click missed one.
            MenuItem Copy = Localizer.SetLocalizedHeader(new MenuItem()
            {
                InputGestureText = "Ctrl C",
                IsEnabled = isSelectedCell,
            }, "Copy");

            // The target cell is looked up again from the click source here and in the set-value
            // items. CommandParameter is null when the click was not on a cell.
            MenuItem CloneCellContent = Localizer.SetLocalizedHeader(new MenuItem()
            {
                CommandParameter =
                GetDataGridCelFromCellElement(e.OriginalSource) as DataGridCell,
                IsEnabled = isSelectedCell,
            }, "Copy_cell_value");

            MenuItem CloneColContent = Localizer.SetLocalizedHeader(new MenuItem()
            {
                IsEnabled = isSelectedCell
            }, "Copy_all_column_values");

            // Copy As
            MenuItem CopyAs = Localizer.SetLocalizedHeader(new MenuItem()
            {
                IsEnabled = isSelectedCell
            }, "Copy_as");

            MenuItem CopyAsPlainText = Localizer.SetLocalizedHeader(new MenuItem(), "Plain_text");
            MenuItem CopyAsMarkdown = Localizer.SetLocalizedHeader(new MenuItem(), "Markdown_table");
            MenuItem CopyAsTSV = new()
            {
                Header = "TSV"
            };
            MenuItem CopyAsTSVHeader = Localizer.SetLocalizedHeader(new MenuItem(), "TSV_with_header");
            MenuItem CopyAsCSV = new()
            {
                Header = "CSV"
            };
            MenuItem CopyAsCSVHeader = Localizer.SetLocalizedHeader(new MenuItem(), "CSV_with_header");
            MenuItem CopyAsJSON = new()
            {
                Header = "JSON"
            };
            MenuItem CopyAsSQL = Localizer.SetLocalizedHeader(new MenuItem(), "Insert_statement");

            MenuItem Paste = Localizer.SetLocalizedHeader(new MenuItem()
            {
                InputGestureText = "Ctrl V",
                IsEnabled = isSelectedCell,
            }, "Paste");

            MenuItem Duplicate = Localizer.SetLocalizedHeader(new MenuItem()
            {
                InputGestureText = "Ctrl D",
                IsEnabled = isSelectedCell,
            }, "Duplicate");

            // Add row, Refresh, Import and Export do not depend on a cell and are always enabled.
            MenuItem AddEmptyRowMenu = Localizer.SetLocalizedHeader(new MenuItem()
            {
                InputGestureText = "Ctrl I"
            }, "Add_row");

            MenuItem SetRawContent = Localizer.SetLocalizedHeader(new MenuItem()
            {
                IsEnabled = isSelectedCell
            }, "Set_value");
            // Unlike the quick-set popup, these set-value items carry no Tag, only the target
            // cell.
            MenuItem SetNullItem = new()
            {
                Header = Localizer.Localized("NULL") ,
                CommandParameter = GetDataGridCelFromCellElement(e.OriginalSource) as DataGridCell
            };
            MenuItem SetEmptyItem = new()
            {
                Header = Localizer.Localized("EMPTY"),
                CommandParameter = GetDataGridCelFromCellElement(e.OriginalSource) as DataGridCell
            };
           
            MenuItem SetDefaultValue = new()
            {
                Header = Localizer.Localized("DEFAULT"),
                CommandParameter = GetDataGridCelFromCellElement(e.OriginalSource) as DataGridCell
            };
            MenuItem SetCurrentDateTime = new()
            {
                Header = Localizer.Localized("NOW()"),
                CommandParameter = GetDataGridCelFromCellElement(e.OriginalSource) as DataGridCell
            };

            MenuItem Delete = Localizer.SetLocalizedHeader(new MenuItem()
            {
                InputGestureText = "Delete",
                IsEnabled = isSelectedCell,

            }, "Delete_rows");

            MenuItem ExportCurrentPage = Localizer.SetLocalizedHeader(new MenuItem(), "Export_current_page_dots");
           

            MenuItem Import = new()
            {
                Header = Localizer.Localized("Import")
            };

            MenuItem ImportFromCSV = new()
            {
                Header = Localizer.Localized("From_CSV_dots"),
            };
            MenuItem ImportFromJSON = new()
            {
                Header = Localizer.Localized("From_JSON_dots")
            };
            MenuItem ImportFromSQL = new()
            {
                Header = Localizer.Localized("From_SQL_dump_dots")
            };

            MenuItem ViewDetail = Localizer.SetLocalizedHeader(new MenuItem()
            {
                InputGestureText = "Ctrl Enter",
                IsEnabled = isSelectedCell,
            }, "Quick_look_editor");

            MenuItem RefreshMenu = Localizer.SetLocalizedHeader(new MenuItem()
            {
                InputGestureText = "Ctrl Alt R"
            }, "Refresh");

            // Quick filter starts disabled. It is enabled below only when a Data or View grid was
            // clicked on a text column cell.
            MenuItem QuickFilter = Localizer.SetLocalizedHeader(new MenuItem()
            {
                IsEnabled = isSelectedCell
            }, "Quick_filter");

            Delete.Click += new RoutedEventHandler(this.DeleteRows);

            CopyAsTSV.Click += new RoutedEventHandler(this.CopyAsTSV);
            CopyAsTSVHeader.Click += new RoutedEventHandler(this.CopyAsTSVWithHeader);
            CopyAsCSV.Click += new RoutedEventHandler(this.CopyAsCSV);
            Copy.Click += new RoutedEventHandler(this.CopyData);
            CopyAsCSVHeader.Click += new RoutedEventHandler(this.CopyAsCSVWithHeader);
            CloneCellContent.Click += new RoutedEventHandler(this.CopyCellValue);
            CloneColContent.Click += new RoutedEventHandler(this.CopyColumnValues);
            Paste.Click += new RoutedEventHandler(this.PasteRows);
            Duplicate.Click += new RoutedEventHandler(this.DuplicateRows);
            CopyAsSQL.Click += new RoutedEventHandler(this.CopyAsSQL);
            CopyAsJSON.Click += new RoutedEventHandler(this.CopyAsJSON);
            CopyAsPlainText.Click += new RoutedEventHandler(this.CopyAsPlainText);
            CopyAsMarkdown.Click += new RoutedEventHandler(this.CopyAsMarkdownTable);

            ExportCurrentPage.Click += new RoutedEventHandler(this.ExportCurrentPage);

            AddEmptyRowMenu.Click += new RoutedEventHandler(this.AddEmptyRow);

            ViewDetail.Click += new RoutedEventHandler(this.ViewQuickLook);

            SetNullItem.Click += new RoutedEventHandler(this.SetValue);
            SetEmptyItem.Click += new RoutedEventHandler(this.SetValue);
            SetDefaultValue.Click += new RoutedEventHandler(this.SetValue);
            SetCurrentDateTime.Click += new RoutedEventHandler(this.SetValue);
            RefreshMenu.Click += new RoutedEventHandler(RefreshData);
            ImportFromCSV.Click += new RoutedEventHandler(this.ImportFromCSV);
            ImportFromJSON.Click += new RoutedEventHandler(this.ImportFromJSON);
            ImportFromSQL.Click += new RoutedEventHandler(this.ImportFromSQL);

            // As in the overview menu, a failed guard returns before any submenu or top-level item
            // is added, so the menu stays empty.
            if (GetDataGridCelFromCellElement(e.OriginalSource) is DataGridCell cell)
            {
                if (cell.DataContext is not DataRowView dataRow) { return; }
                if (dataRow.Row is not CustomDataRow customDataRow) { return; }
                if (customDataRow.Row is not RowInterface row) { return; }
                if (GetColumnFromGridColumn(cell.Column) is not { } column) { return; }

                if (cell.Column is TBTextColumn tbColumn)
                {
                    // The filter value is the cell's last raw text with NUL characters trimmed.
                    // Hex-flagged values become an X'..' literal; for example, raw 0A1B becomes
                    // X'0A1B'. A null raw value is passed on as null.
                    var val = row.LastRaw(column.Index);
                    if (val != null)
                    {
                        val = val.Trim('\0');
                        if (row.IsHex(column.Index))
                        {
                            val = $"X'{val}'";
                        }
                    }

                    // Quick filter items are built only for Data and View grids. For any other
                    // Type the item stays disabled even on a valid cell.
                    if(Type == RowType.Data || Type == RowType.View)
                    {
                        List<System.Windows.Controls.Control> filterMenuItems = GetQuickFilterMenuItems(val, tbColumn.Column.Name);
                        // The submenu is cleared before the generated filter items are added, so
                        // only the items built for this click appear.
                        QuickFilter.Items.Clear();
                        foreach (System.Windows.Controls.Control filterItem in filterMenuItems)
                        {
                            QuickFilter.Items.Add(filterItem);
                        }
                        QuickFilter.IsEnabled = true;
                    }

                    var TableColumn = tbColumn.Column;

                    // Copy-all-column-values receives the table column and the cell as a pair.
                    // Without a TBTextColumn it stays null.
                    CloneColContent.CommandParameter = new Tuple<ColumnInterface, DataGridCell>(TableColumn, cell);
                }

                // The point is taken relative to the root element and paired with the cell for the
                // quick-look editor.
                Point hitPoint = e.GetPosition(null);
                ViewDetail.CommandParameter = new Tuple<Point, DataGridCell>(hitPoint, cell);
            }
          

            CopyAs.Items.Add(CopyAsPlainText);
            CopyAs.Items.Add(new Separator());
            CopyAs.Items.Add(CopyAsJSON);
            CopyAs.Items.Add(new Separator());
            CopyAs.Items.Add(CopyAsMarkdown);
            CopyAs.Items.Add(new Separator());
            CopyAs.Items.Add(CopyAsTSV);
            CopyAs.Items.Add(CopyAsTSVHeader);
            CopyAs.Items.Add(new Separator());
            CopyAs.Items.Add(CopyAsCSV);
            CopyAs.Items.Add(CopyAsCSVHeader);
            CopyAs.Items.Add(new Separator());
            CopyAs.Items.Add(CopyAsSQL);
            // Set-value always offers EMPTY, NULL and DEFAULT. NOW() is added only when the
            // clicked cell's column is a moment column.
            SetRawContent.Items.Add(SetEmptyItem);
            SetRawContent.Items.Add(new Separator());
            SetRawContent.Items.Add(SetNullItem);
            SetRawContent.Items.Add(SetDefaultValue);
            if (GetDataGridCelFromCellElement(e.OriginalSource) is DataGridCell selectedCell
                && selectedCell.Column is TBTextColumn selectedColumn
                && selectedColumn.Column is { } momentColumn
                && momentColumn.IsMoment())
            {
                SetRawContent.Items.Add(new Separator());
                SetRawContent.Items.Add(SetCurrentDateTime);
            }
           
            Import.Items.Add(ImportFromCSV);
            Import.Items.Add(ImportFromJSON);
            Import.Items.Add(new Separator());
            Import.Items.Add(ImportFromSQL);

            Menu.Items.Add(ViewDetail);
            Menu.Items.Add(new Separator());
            Menu.Items.Add(RefreshMenu);
            Menu.Items.Add(new Separator());
            Menu.Items.Add(Paste);
            Menu.Items.Add(AddEmptyRowMenu);
            Menu.Items.Add(Duplicate);
            Menu.Items.Add(new Separator());
            Menu.Items.Add(SetRawContent);
            Menu.Items.Add(new Separator());
            Menu.Items.Add(Copy);
            Menu.Items.Add(CloneCellContent);
            Menu.Items.Add(CloneColContent);
            Menu.Items.Add(CopyAs);
            Menu.Items.Add(new Separator());
            Menu.Items.Add(QuickFilter);
            Menu.Items.Add(new Separator());
            Menu.Items.Add(Import);
            Menu.Items.Add(ExportCurrentPage);
            Menu.Items.Add(new Separator());
            Menu.Items.Add(Delete);

            // Plugin items for the "data" menu are requested with this grid as the delegate and
            // appended after Delete.
            List<System.Windows.Controls.Control> pluginMenuItems = PluginService.GetPluginMenuItems("data", this);
            if(pluginMenuItems.Count > 0)
            {
                foreach (System.Windows.Controls.Control pluginMenuItem in pluginMenuItems)
                {
                    Menu.Items.Add(pluginMenuItem);
                }
            }
        }

        /// <summary>
        /// Builds the menu for column and index structure grids. No item is disabled and none
        /// carries a CommandParameter, so the handlers must work from the current selection. The
        /// add item reads New column for Meta and New index otherwise.
        /// </summary>
        private void AddMetaMenuItems(ContextMenu Menu)
        {
            MenuItem AddEmptyRowMenu = new()
            {
                Header = Type == RowType.Meta ? Localizer.Localized("New_column") : Localizer.Localized("New_index")
            };
            // The item labelled Copy is wired to the TSV copy handler.
            MenuItem CopyAsTSV = new()
            {
                Header = Localizer.Localized("Copy")
            };

            MenuItem Duplicate = new()
            {
                Header = Localizer.Localized("Duplicate")
            };

            MenuItem Paste = new()
            {
                Header = Localizer.Localized("Paste")
            };

            MenuItem Delete = new()
            {
                Header = Localizer.Localized("Delete")
            };

            MenuItem SetValue = new()
            {
                Header = Localizer.Localized("Set_value")
            };

            MenuItem SetNullItem = new()
            {
                Header = Localizer.Localized("NULL")
            };
            MenuItem SetEmptyItem = new()
            {
                Header = Localizer.Localized("EMPTY")
            };
            MenuItem SetDefaultValue = new()
            {
                Header = Localizer.Localized("DEFAULT")
            };
            MenuItem SetCurrentDateTime = new()
            {
                Header = Localizer.Localized("NOW()")
            };

            AddEmptyRowMenu.Click += new RoutedEventHandler(this.AddEmptyRow);
            CopyAsTSV.Click += new RoutedEventHandler(this.CopyAsTSV);
            Duplicate.Click += new RoutedEventHandler(this.DuplicateRows);
            Paste.Click += new RoutedEventHandler(this.PasteRows);
            Delete.Click += new RoutedEventHandler(this.DeleteRows);
            SetNullItem.Click += new RoutedEventHandler(this.SetValue);
            SetEmptyItem.Click += new RoutedEventHandler(this.SetValue);
            SetDefaultValue.Click += new RoutedEventHandler(this.SetValue);
            SetCurrentDateTime.Click += new RoutedEventHandler(this.SetValue);

            SetValue.Items.Add(SetEmptyItem);
            SetValue.Items.Add(new Separator());
            SetValue.Items.Add(SetNullItem);
            SetValue.Items.Add(SetDefaultValue);
            // NOW() is offered only on column structure (Meta) grids, not on index grids.
            if(Type == RowType.Meta)
            {
                SetValue.Items.Add(new Separator());
                SetValue.Items.Add(SetCurrentDateTime);
            }
           
            Menu.Items.Add(AddEmptyRowMenu);
            Menu.Items.Add(new Separator());
            Menu.Items.Add(CopyAsTSV);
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
