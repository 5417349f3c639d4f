/*
 * Builds and runs the right-click menus of the result grid. A native right-button release is
 * hit-tested against the header or the body, and a header or result menu is built whose entries
 * depend on the row Type. OpenContextMenuAt keeps one open menu in ActiveContextMenu and
 * ActiveContextMenuOwnerWindow, and hooks the window's preview mouse-down, thread-wide input
 * preprocessing and the menu's Closed event. Every close path goes through
 * DetachActiveContextMenu, which unhooks all three and clears that state. The file also holds
 * check-constraint edit guards, binary encoding that reports out-of-memory, and a quick filter
 * submenu with a bounded preview of the cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Interop;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    public sealed partial class TableContentV4 : Grid, PluginDelegate
    {
        /// <summary>
        /// Encodes the bytes for the column through BinaryCellData.Encode and returns true on
        /// success. Only OutOfMemoryException is caught: it assigns a default result, shows an
        /// alert and returns false. Any other exception propagates to the caller.
        /// </summary>
        bool TryEncodeBinary(
            ColumnInterface column,
            byte[] bytes,
            out EncodedBinary encoded)
        {
            try
            {
                // The wait cursor scope is disposed whether the encode finishes or throws.
                using (new WaitCursorScope())
                {
                    encoded = BinaryCellData.Encode(
                        column,
                        bytes,
                        CurrentDriver);
                }
                return true;
            }
            catch (OutOfMemoryException)
            {
                // An out parameter must be assigned on every return path, so the failure path sets
                // a default value that callers should not use.
                encoded = default(EncodedBinary);
                Alert.ShowInMain(
                    string.Format(
                        Localizer.Localized("Binary_file_open_failed"),
                        "Out of memory"),
                    Localizer.Localized("Error"));
                return false;
            }
        }

        /// <summary>
        /// Returns true, after alerting, only on the Check tab when CheckEditRefusal gives a
        /// message; every other row type returns false without checking. With rows left null, only
        /// database support is checked.
        /// </summary>
        internal bool RefusesCheckEditing(
            IEnumerable<RowInterface> rows = null)
        {
            if (Type != RowType.Check) return false;
            var refusal = CheckEditRefusal(rows);
            if (refusal == null) return false;
            Alert.ShowInMain(refusal, Localizer.Localized("Check"));
            return true;
        }

        /// <summary>
        /// Returns a localized refusal message, or null when editing is allowed. Database support
        /// is tested first, so a database that is not Editable refuses whatever rows are passed.
        /// After that, any row that SQLCheck.IsReadOnlyRow flags refuses the whole request. An
        /// empty sequence or null rows pass this second test.
        /// </summary>
        string CheckEditRefusal(IEnumerable<RowInterface> rows)
        {
            if (SQLCheck.Support(DatabaseSv.database) !=
                SQLCheckSupport.Editable)
                return
                    Localizer.Localized("Check_database_cant_change");
            if (rows != null &&
                rows.Any(SQLCheck.IsReadOnlyRow))
                return Localizer.Localized("Check_part_of_column");
            return null;
        }

        /// <summary>
        /// Locks the "check" column on the Structure tab unless the table will be inserted. If
        /// Table is null, `Table?.WillInsert != true` is true, so the column counts as locked.
        /// </summary>
        bool IsStructureCheckLocked(ColumnInterface column)
        {
            return Type == RowType.Structure &&
                column.Name == "check" &&
                Table?.WillInsert != true;
        }

        /// <summary>
        /// Picks the message shown when a check cannot be edited in place. A database whose check
        /// support is not Editable gets the cannot-change text. Otherwise the text points either to
        /// the check tab or to the checks button, depending on TableTab.ShowsChecksInPlaceOfIndex.
        /// </summary>
        string CheckEditMessage()
        {
            if (SQLCheck.Support(DatabaseSv.database) !=
                SQLCheckSupport.Editable)
                return
                    Localizer.Localized("Check_database_cant_change");
            return Localizer.Localized(
                TableTab.ShowsChecksInPlaceOfIndex(
                    DatabaseSv.database)
                    ? "Check_edit_in_check_tab"
                    : "Check_edit_with_checks_button");
        }

        /// <summary>
        /// Refuses only one case: on the Check tab, the definition of an existing row on a
        /// Cockroach database whose check_name still equals its last raw value. A new row, another
        /// column or tab, another driver or a renamed check all return false without an alert. When
        /// database is null the driver compares as unequal, which also returns false.
        /// </summary>
        bool RefusesCockroachCheckReplace(
            RowInterface row,
            ColumnInterface column)
        {
            if (Type != RowType.Check ||
                column.Name != "definition" ||
                row.WillInsert ||
                (DatabaseSv.database?.Driver() !=
                    SQLDriver.Cockroach ||
                row.LastRaw("check_name") !=
                    row.Raw("check_name")))
                return false;
            Alert.ShowInMain(
                Localizer.Localized("Check_cockroach_same_name"),
                Localizer.Localized("Check"));
            return true;
        }

        /// <summary>
        /// Matches the keyword as a case-insensitive substring in the current culture against
        /// check_name, column_name and definition, and skips null values. An empty keyword matches
        /// any row that has a non-null value, because IndexOf of an empty string returns 0.
        /// </summary>
        static bool CheckRowMatches(RowInterface row, string keyword)
        {
            return new[]
            {
                row.Raw("check_name"),
                row.Raw("column_name"),
                row.Raw("definition")
            }.Any(value => value != null &&
                value.IndexOf(
                    keyword,
                    StringComparison.CurrentCultureIgnoreCase) >= 0);
        }

        /// <summary>
        /// x and y are device pixels from the native host. Trigger tabs get no menu. A pending cell
        /// edit must commit first; if the commit fails, no menu opens and the editor stays.
        /// </summary>
        internal void NativeRightButtonUp(int x, int y)
        {
            if (Type == RowType.Trigger)
                return;
            if (IsEditingCell && !CommitEdit())
                return;

            // Hit tests take the raw pixels, but menu placement needs device-independent units, so
            // the point is converted once here.
            var point = NativeHost.PixelsToDipPoint(x, y);
            if (NativeHost.TryHitHeader(x, y, out var columnIndex))
            {
                OpenContextMenuAt(
                    CreateHeaderContextMenu(ResColumns[columnIndex]),
                    point);
                return;
            }

            // A press that hits neither a cell nor the body viewport opens nothing. A press on
            // empty body space still opens the result menu, with hasTargetCell false so the
            // cell-bound entries are disabled.
            var hasTargetCell = NativeHost.TryHitCell(
                x,
                y,
                out var targetRow,
                out var targetColumn);
            if (!hasTargetCell &&
                !NativeHost.IsBodyViewportPoint(x, y))
                return;
            // The selection is prepared before the menu is built, because CreateResultContextMenu
            // reads Selection.Current to decide which entries are enabled.
            if (hasTargetCell)
                NativePrepareRectangularContextMenu(
                    targetRow,
                    targetColumn);
            OpenContextMenuAt(
                CreateResultContextMenu(hasTargetCell),
                point);
        }

        /// <summary>
        /// Any earlier menu is closed first without a focus restore, so only one menu is tracked at
        /// a time. The menu is placed relative to this control at the given point. All state and
        /// hooks are set before IsOpen becomes true, so input that arrives while the menu opens is
        /// already watched.
        /// </summary>
        private void OpenContextMenuAt(
            ContextMenu menu,
            Point point)
        {
            CloseActiveContextMenu(false);

            menu.PlacementTarget = this;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Relative;
            menu.HorizontalOffset = point.X;
            menu.VerticalOffset = point.Y;
            ActiveContextMenu = menu;
            menu.Closed += ActiveContextMenuClosed;
            ActiveContextMenuOwnerWindow = Window.GetWindow(this);
            // The last argument true registers for events that are already handled, so a click
            // that another element consumed still closes the menu.
            ActiveContextMenuOwnerWindow?.AddHandler(
                Mouse.PreviewMouseDownEvent,
                new MouseButtonEventHandler(
                    ActiveContextMenuOwnerPreviewMouseDown),
                true);
            // PreProcessInput sees input for every element on this dispatcher thread, not only the
            // owner window, so presses outside the window tree are caught too.
            InputManager.Current.PreProcessInput +=
                ActiveContextMenuPreProcessInput;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Returns the menu as given. Each menu builder returns through this call.
        /// </summary>
        private ContextMenu PrepareContextMenu(ContextMenu menu)
        {
            return menu;
        }

        /// <summary>
        /// A mouse button press outside the active menu closes it and is marked handled, so the
        /// click does not also act on the grid. Button releases and non-mouse input pass through.
        /// </summary>
        private void ActiveContextMenuPreProcessInput(
            object sender,
            PreProcessInputEventArgs e)
        {
            if (ActiveContextMenu == null ||
                !(e.StagingItem.Input is MouseButtonEventArgs mouse) ||
                mouse.ButtonState != MouseButtonState.Pressed ||
                IsMouseInputInsideActiveContextMenu(mouse))
                return;

            mouse.Handled = true;
            CloseActiveContextMenu(true);
        }

        /// <summary>
        /// A mouse event counts as inside when the menu reports the mouse over it, when the source
        /// or a visual ancestor is the menu, or when a MenuItem's container chain leads back to the
        /// menu. The source falls back to Mouse.DirectlyOver when OriginalSource is not a
        /// DependencyObject.
        /// </summary>
        private bool IsMouseInputInsideActiveContextMenu(
            MouseButtonEventArgs mouse)
        {
            var menu = ActiveContextMenu;
            if (menu == null)
                return false;
            if (menu.IsMouseOver)
                return true;
            var source = mouse.OriginalSource as DependencyObject
                ?? Mouse.DirectlyOver as DependencyObject;
            if (source == null)
                return false;
            if (source == menu ||
                ViewUtils.VisualUpwardSearch<ContextMenu>(source) == menu)
                return true;
            // Submenu items are shown in their own popups, whose visual tree does not reach the
            // menu, so they are matched through item containers instead.
            var item = source as MenuItem ??
                ViewUtils.VisualUpwardSearch<MenuItem>(source);
            // Each step moves to the ItemsControl that generated the item. The loop stops at the
            // menu, or at an owner that is not a MenuItem, and returns false in that case.
            while (item != null)
            {
                var owner = ItemsControl.ItemsControlFromItemContainer(item);
                if (owner == menu)
                    return true;
                item = owner as MenuItem;
            }
            return false;
        }

        /// <summary>
        /// This handler and PreProcessInput can both see one press. Whichever runs second finds
        /// ActiveContextMenu null after the first one closed it, and returns.
        /// </summary>
        private void ActiveContextMenuOwnerPreviewMouseDown(
            object sender,
            MouseButtonEventArgs e)
        {
            if (ActiveContextMenu == null ||
                IsMouseInputInsideActiveContextMenu(e))
                return;
            e.Handled = true;
            CloseActiveContextMenu(true);
        }

        /// <summary>
        /// Handles closes started by WPF itself, such as Escape or an item click. A Closed event
        /// from a menu that is no longer the active one is ignored, so it cannot detach its
        /// replacement.
        /// </summary>
        private void ActiveContextMenuClosed(
            object sender,
            RoutedEventArgs e)
        {
            if (!(sender is ContextMenu menu) ||
                !ReferenceEquals(menu, ActiveContextMenu))
                return;
            DetachActiveContextMenu(menu);
            RestoreGridFocusAfterContextMenu();
        }

        /// <summary>
        /// The menu is detached before IsOpen is cleared, so the Closed handler is already removed
        /// and does not run a second detach or focus restore. Callers pass false when a new menu is
        /// about to replace this one.
        /// </summary>
        private void CloseActiveContextMenu(bool restoreGridFocus)
        {
            var menu = ActiveContextMenu;
            if (menu == null)
                return;
            DetachActiveContextMenu(menu);
            if (menu.IsOpen)
                menu.IsOpen = false;
            if (restoreGridFocus)
                RestoreGridFocusAfterContextMenu();
        }

        /// <summary>
        /// RemoveHandler and the -= operator work with new delegate instances, because delegates
        /// compare equal by target and method. ActiveContextMenu is cleared only if it still refers
        /// to this menu.
        /// </summary>
        private void DetachActiveContextMenu(ContextMenu menu)
        {
            menu.Closed -= ActiveContextMenuClosed;
            ActiveContextMenuOwnerWindow?.RemoveHandler(
                Mouse.PreviewMouseDownEvent,
                new MouseButtonEventHandler(
                    ActiveContextMenuOwnerPreviewMouseDown));
            InputManager.Current.PreProcessInput -=
                ActiveContextMenuPreProcessInput;
            ActiveContextMenuOwnerWindow = null;
            if (ReferenceEquals(ActiveContextMenu, menu))
                ActiveContextMenu = null;
        }

        /// <summary>
        /// Focus is not restored when the control is unloaded or a cell editor is open, so the
        /// editor keeps its focus. It is also skipped when the window is inactive, so focus is not
        /// moved inside a background window.
        /// </summary>
        private void RestoreGridFocusAfterContextMenu()
        {
            if (!IsLoaded || IsEditingCell)
                return;
            var window = Window.GetWindow(this);
            if (window?.IsActive == true)
                FocusGridInput();
        }

        /// <summary>
        /// Copy name is always the first entry. The Overview tab gets only ascending, descending
        /// and remove sort, and returns early. A TableDataController context adds filter, hide and
        /// show-all entries. All sort entries follow CanUserSortColumns; true is passed to
        /// RequestColumnSort only from the multiple-columns submenu.
        /// </summary>
        private ContextMenu CreateHeaderContextMenu(ColumnInterface column)
        {
            var menu = new ContextMenu();
            var copyHeader = Item("Copy_name", () =>
            {
                var name = column.Name;
                SystemService.TrySaveToClipboard(name);
            });
            menu.Items.Add(copyHeader);
            menu.Items.Add(new Separator());
            if (Type == RowType.Overview)
            {
                menu.Items.Add(ItemWithHeader(
                    "ASC",
                    () =>
                    {
                        RequestColumnSort(
                            column,
                            HeaderSortDirection.Acending,
                            false);
                    },
                    CanUserSortColumns));
                menu.Items.Add(ItemWithHeader(
                    "DESC",
                    () =>
                    {
                        RequestColumnSort(
                            column,
                            HeaderSortDirection.Descending,
                            false);
                    },
                    CanUserSortColumns));
                menu.Items.Add(new Separator());
                menu.Items.Add(Item("Remove_sort", () =>
                {
                    RequestColumnSort(
                        column,
                        HeaderSortDirection.Unsorted,
                        false);
                }, CanUserSortColumns));
                return PrepareContextMenu(menu);
            }

            if (DataContext is TableDataController)
            {
                menu.Items.Add(Item("Filter_with_column", () =>
                {
                    // The handlers receive the column name as their sender argument.
                    FilterColumnHandler?.Invoke(
                        column.Name,
                        EventArgs.Empty);
                }));
                menu.Items.Add(Item("Hide_this_column", () =>
                {
                    HideColumnHandler?.Invoke(
                        column.Name,
                        EventArgs.Empty);
                }));
                menu.Items.Add(new Separator());
            }
            menu.Items.Add(Item(
                "Expand_columns_to_fit_content",
                ResetColumnWidths));
            menu.Items.Add(Item(
                "Reset_column_positions",
                ResetColumnPositions));
            if (DataContext is TableDataController)
            {
                menu.Items.Add(Item(
                    "Show_all_columns",
                    ShowAllColumns));
            }
            menu.Items.Add(new Separator());
            menu.Items.Add(ItemWithHeader(
                Localizer.Localized("Menu_Sort_Ascending"),
                () =>
                {
                    RequestColumnSort(
                        column,
                        HeaderSortDirection.Acending,
                        false);
                },
                CanUserSortColumns));
            menu.Items.Add(ItemWithHeader(
                Localizer.Localized("Menu_Sort_Descending"),
                () =>
                {
                    RequestColumnSort(
                        column,
                        HeaderSortDirection.Descending,
                        false);
                },
                CanUserSortColumns));
            var multiColumnSort = new MenuItem
            {
                Header = Localizer.Localized("Menu_Sort_multiple_Columns"),
                IsEnabled = CanUserSortColumns
            };
            // The child items carry no enable flag of their own; the parent's IsEnabled =
            // CanUserSortColumns blocks them.
            multiColumnSort.Items.Add(ItemWithHeader(
                Localizer.Localized("Menu_Ascending"),
                () =>
                {
                    RequestColumnSort(
                        column,
                        HeaderSortDirection.Acending,
                        true);
                }));
            multiColumnSort.Items.Add(ItemWithHeader(
                Localizer.Localized("Menu_Descending"),
                () =>
                {
                    RequestColumnSort(
                        column,
                        HeaderSortDirection.Descending,
                        true);
                }));
            menu.Items.Add(multiColumnSort);
            menu.Items.Add(new Separator());
            menu.Items.Add(Item("Remove_sort", () =>
            {
                RequestColumnSort(
                    column,
                    HeaderSortDirection.Unsorted,
                    false);
            }, CanUserSortColumns));
            return PrepareContextMenu(menu);
        }

        /// <summary>
        /// hasCell needs both a hit cell and a valid current selection. There are three layouts:
        /// Overview, Structure/Index/Check, and all other types, of which only Data and View get
        /// refresh, add row, quick filter and import. The shared submenus are built once before the
        /// layout is chosen, and each layout uses only some of them. Plugin items are added only in
        /// the last layout.
        /// </summary>
        private ContextMenu CreateResultContextMenu(bool hasTargetCell)
        {
            var hasCell = hasTargetCell && Selection.Current.IsValid;
            var isDataRowsResult =
                Type == RowType.Data ||
                Type == RowType.View;
            var menu = new ContextMenu();
            var setValue = new MenuItem
            {
                Header = Localizer.Localized("Set_value"),
                IsEnabled = hasCell
            };
            setValue.Items.Add(ItemWithHeader(
                Localizer.Localized("EMPTY"),
                () => SetCurrentValue("EMPTY")));
            setValue.Items.Add(new Separator());
            setValue.Items.Add(ItemWithHeader(
                Localizer.Localized("NULL"),
                () => SetCurrentValue("NULL")));
            setValue.Items.Add(ItemWithHeader(
                Localizer.Localized("DEFAULT"),
                () => SetCurrentValue("DEFAULT")));
            // The current row is checked against ResRows.Count before the column is asked whether
            // file actions apply.
            if (hasCell &&
                Selection.Current.Row < ResRows.Count &&
                BinaryCellData.SupportsFileActions(
                    ResColumns[Selection.Current.Column],
                    CurrentDriver))
            {
                setValue.Items.Add(Item(
                    "Add_a_file_dots",
                    AddFileToSelectedCells,
                    CanAddFileToSelectedCells()));
            }
            // NOW() is always offered on the Structure tab; elsewhere it needs a hit cell in a
            // column for which IsMoment() is true.
            if (Type == RowType.Structure ||
                (hasCell &&
                ResColumns[Selection.Current.Column].IsMoment()))
            {
                setValue.Items.Add(new Separator());
                setValue.Items.Add(ItemWithHeader(
                    Localizer.Localized("NOW()"),
                    () => SetCurrentValue("NOW()")));
            }
            var copyAs = new MenuItem
            {
                Header = Localizer.Localized("Copy_Rows_As"),
                IsEnabled = hasCell
            };
            // Plain text uses a comma with both flags false. TSV and CSV differ only in the
            // separator, and each with-header variant also sets the last flag.
            copyAs.Items.Add(Item(
                "Plain_text",
                () => CopyRows(",", false, false)));
            copyAs.Items.Add(new Separator());
            copyAs.Items.Add(ItemWithHeader(
                "JSON",
                () => CopyAsJson()));
            copyAs.Items.Add(new Separator());
            copyAs.Items.Add(Item(
                "Markdown_table",
                () => CopyAsMarkdown()));
            copyAs.Items.Add(new Separator());
            copyAs.Items.Add(ItemWithHeader(
                "TSV",
                () => CopyRows("\t", true, false)));
            copyAs.Items.Add(Item(
                "TSV_with_header",
                () => CopyRows("\t", true, true)));
            copyAs.Items.Add(new Separator());
            copyAs.Items.Add(ItemWithHeader(
                "CSV",
                () => CopyRows(",", true, false)));
            copyAs.Items.Add(Item(
                "CSV_with_header",
                () => CopyRows(",", true, true)));
            copyAs.Items.Add(new Separator());
            copyAs.Items.Add(Item("Insert_statement", () => CopyAsSql()));

            var copyCellsAs = CreateCopySelectedCellsAsMenu(hasCell);
            var copyCells = Item(
                "Copy_selected_cells",
                CopySelectedCells,
                hasCell,
                "Ctrl Shift C");
            // Paste into cells needs a hit cell and also a grid that is not IsReadOnly.
            var pasteCells = Item(
                "Paste_to_selected_cells",
                () => PasteSelectedCells(),
                hasCell && !IsReadOnly,
                "Ctrl Shift V");

            // The Overview layout offers quick look, copy and export, but no set value, paste,
            // add, duplicate or delete entries.
            if (Type == RowType.Overview)
            {
                menu.Items.Add(Item(
                    "Quick_look_editor",
                    ShowQuickLookCurrent,
                    hasCell,
                    "Ctrl Enter"));
                menu.Items.Add(new Separator());
                AddCopyItems(menu, copyAs, hasCell);
                menu.Items.Add(copyCells);
                menu.Items.Add(copyCellsAs);
                menu.Items.Add(new Separator());
                menu.Items.Add(Item(
                    "Export_current_page_dots",
                    ExportCurrentResult));
                return PrepareContextMenu(menu);
            }

            if (Type == RowType.Structure ||
                Type == RowType.Index ||
                Type == RowType.Check)
            {
                menu.Items.Add(Item(
                    "Quick_look_editor",
                    ShowQuickLookCurrent,
                    hasCell,
                    "Ctrl Enter"));
                menu.Items.Add(setValue);
                menu.Items.Add(new Separator());
                menu.Items.Add(Item(
                    "Paste",
                    PasteRowsFromClipboard,
                    hasCell));
                menu.Items.Add(pasteCells);
                // The header is chosen from the row type: a new column on Structure, a new check
                // on Check, and a new index otherwise.
                menu.Items.Add(ItemWithHeader(
                    Localizer.Localized(
                        Type == RowType.Structure
                            ? "New_column"
                            : Type == RowType.Check
                                ? "New_check"
                                : "New_index"),
                    AddEmptyRow));
                menu.Items.Add(Item(
                    "Duplicate",
                    DuplicateRows,
                    hasCell));
                menu.Items.Add(new Separator());
                menu.Items.Add(Item(
                    "Copy_rows",
                    () => CopyRows("\t", true, false),
                    hasCell,
                    "Ctrl C"));
                menu.Items.Add(copyAs);
                menu.Items.Add(copyCells);
                menu.Items.Add(copyCellsAs);
                menu.Items.Add(new Separator());
                menu.Items.Add(Item(
                    "Delete",
                    DeleteRows,
                    hasCell,
                    "Delete"));
                return PrepareContextMenu(menu);
            }

            menu.Items.Add(Item(
                "Quick_look_editor",
                ShowQuickLookCurrent,
                hasCell,
                "Ctrl Enter"));
            // InputGestureText only labels the item in the menu; it does not bind any key.
            if (isDataRowsResult)
                setValue.InputGestureText = "Alt Enter";
            menu.Items.Add(setValue);
            menu.Items.Add(new Separator());
            if (isDataRowsResult)
            {
                // Refresh is enabled only while a RefreshContentHandler is attached.
                menu.Items.Add(Item(
                    "Refresh",
                    () =>
                    {
                        RefreshContentHandler?.Invoke(
                            this,
                            EventArgs.Empty);
                    },
                    RefreshContentHandler != null,
                    "Ctrl Alt R"));
                menu.Items.Add(new Separator());
            }
            menu.Items.Add(Item(
                "Paste",
                PasteRowsFromClipboard,
                hasCell,
                "Ctrl V"));
            menu.Items.Add(pasteCells);
            if (isDataRowsResult)
            {
                menu.Items.Add(Item(
                    "Add_row",
                    AddEmptyRow,
                    true,
                    "Ctrl I"));
            }
            menu.Items.Add(Item(
                "Duplicate",
                DuplicateRows,
                hasCell,
                "Ctrl D"));
            menu.Items.Add(new Separator());
            menu.Items.Add(Item(
                "Copy_rows",
                () => CopyRows("\t", true, false),
                hasCell,
                "Ctrl C"));
            menu.Items.Add(copyAs);
            menu.Items.Add(copyCells);
            menu.Items.Add(copyCellsAs);
            menu.Items.Add(Item(
                "Copy_all_column_values",
                CopyCurrentColumnValues,
                hasCell));
            menu.Items.Add(new Separator());
            if (isDataRowsResult)
            {
                menu.Items.Add(CreateQuickFilterMenu(hasCell));
                menu.Items.Add(new Separator());
                menu.Items.Add(CreateImportMenu());
            }
            // Data and View tabs always enable export with the current-page label; other types
            // need a hit cell.
            menu.Items.Add(Item(
                isDataRowsResult
                    ? "Export_current_page_dots"
                    : "Export_result_dots",
                ExportCurrentResult,
                isDataRowsResult || hasCell));
            menu.Items.Add(new Separator());
            menu.Items.Add(Item(
                "Delete_rows",
                DeleteRows,
                hasCell,
                "Delete"));

            // Plugin items registered for "data" are added after the built-in entries.
            foreach (System.Windows.Controls.Control item in
                     PluginService.GetPluginMenuItems("data", this))
            {
                menu.Items.Add(item);
            }

            return PrepareContextMenu(menu);
        }

        /// <summary>
        /// Does nothing when DataContext is not a TableDataController.
        /// </summary>
        private void ShowAllColumns()
        {
            (DataContext as TableDataController)?.ShowAllColumns(
                this,
                EventArgs.Empty);
        }

        /// <summary>
        /// Used only by the Overview layout. Adds copy, copy cell value and copy column values,
        /// then the copyAs submenu passed in by the caller.
        /// </summary>
        private void AddCopyItems(
            ItemsControl menu,
            MenuItem copyAs,
            bool hasCell)
        {
            menu.Items.Add(Item(
                "Copy",
                () => CopyRows("\t", true, false),
                hasCell,
                "Ctrl C"));
            menu.Items.Add(Item(
                "Copy_cell_value",
                CopyCurrentCell,
                hasCell,
                "Ctrl Shift C"));
            menu.Items.Add(Item(
                "Copy_all_column_values",
                CopyCurrentColumnValues,
                hasCell));
            menu.Items.Add(copyAs);
        }

        /// <summary>
        /// Offers the same formats as the Copy Rows As submenu, but for the selected cells, through
        /// SelectedCellCopyFormat. The children have no own flag; the parent is disabled when there
        /// is no hit cell.
        /// </summary>
        private MenuItem CreateCopySelectedCellsAsMenu(bool hasCell)
        {
            var menu = new MenuItem
            {
                Header = Localizer.Localized("Copy_selected_cells_as"),
                IsEnabled = hasCell
            };
            menu.Items.Add(Item(
                "Plain_text",
                () => CopySelectedCellsAs(SelectedCellCopyFormat.PlainText)));
            menu.Items.Add(new Separator());
            menu.Items.Add(ItemWithHeader(
                "JSON",
                () => CopySelectedCellsAs(SelectedCellCopyFormat.Json)));
            menu.Items.Add(new Separator());
            menu.Items.Add(Item(
                "Markdown_table",
                () => CopySelectedCellsAs(SelectedCellCopyFormat.Markdown)));
            menu.Items.Add(new Separator());
            menu.Items.Add(ItemWithHeader(
                "TSV",
                () => CopySelectedCellsAs(SelectedCellCopyFormat.Tsv)));
            menu.Items.Add(Item(
                "TSV_with_header",
                () => CopySelectedCellsAs(
                    SelectedCellCopyFormat.TsvWithHeader)));
            menu.Items.Add(new Separator());
            menu.Items.Add(ItemWithHeader(
                "CSV",
                () => CopySelectedCellsAs(SelectedCellCopyFormat.Csv)));
            menu.Items.Add(Item(
                "CSV_with_header",
                () => CopySelectedCellsAs(
                    SelectedCellCopyFormat.CsvWithHeader)));
            menu.Items.Add(new Separator());
            menu.Items.Add(Item(
                "Insert_statement",
                () => CopySelectedCellsAs(
                    SelectedCellCopyFormat.InsertStatement)));
            return menu;
        }

        /// <summary>
        /// The submenu is disabled and empty when there is no hit cell or no QuickFilter
        /// subscriber. It is also returned empty when the selection lies outside ResRows or
        /// ResColumns. The cell context is captured here, so a selection change after the menu
        /// opens does not change which value is filtered.
        /// </summary>
        private MenuItem CreateQuickFilterMenu(bool hasCell)
        {
            var menu = new MenuItem
            {
                Header = Localizer.Localized("Quick_filter"),
                IsEnabled = hasCell && QuickFilter != null
            };
            if (!menu.IsEnabled)
                return menu;

            var current = Selection.Current;
            if (!current.IsValid ||
                current.Row >= ResRows.Count ||
                current.Column >= ResColumns.Count)
                return menu;

            var column = ResColumns[current.Column];
            var row = ResRows[current.Row];
            var context = new QuickFilterCellContext(
                row,
                column,
                QuickFilterPreview(row, column)
            );
            // A null cell offers only IS NULL and IS NOT NULL. The "sep" entries become
            // separators. For a value 42 in column id, the headers read "id = '42'" through "id IS
            // NOT NULL".
            var operators = context.IsNull
                ? new[] { "IS NULL", "IS NOT NULL" }
                : new[]
                {
                    "=", "<>", "<", ">", "<=", ">=", "sep",
                    "Contains", "Not contains", "sep",
                    "Has prefix", "Has suffix", "sep",
                    "IS NULL", "IS NOT NULL"
                };

            foreach (var filterOperator in operators)
            {
                if (filterOperator == "sep")
                {
                    menu.Items.Add(new Separator());
                    continue;
                }

                // Since C# 5 each foreach iteration has its own variable, so every lambda applies
                // its own operator.
                menu.Items.Add(ItemWithHeader(
                    QuickFilterHeader(
                        column.Name,
                        context.Preview,
                        filterOperator),
                    () => ApplyQuickFilter(context, filterOperator)));
            }
            return menu;
        }

        /// <summary>
        /// A CompactRowData is asked for its render value with the preview limit plus one; other
        /// rows give LastRaw. Both results are then cut by BoundedQuickFilterPreview.
        /// </summary>
        private static string QuickFilterPreview(
            RowInterface row,
            ColumnInterface column)
        {
            string raw;
            if (row is CompactRowData compactRow)
                compactRow.GetRenderValue(
                    column.Index,
                    QuickFilterPreviewMaximumCharacters + 1,
                    out _,
                    out raw,
                    out _,
                    out _);
            else
                raw = row.LastRaw(column.Index);
            return BoundedQuickFilterPreview(raw);
        }

        /// <summary>
        /// Null or empty values are returned unchanged. Otherwise the text is cut at the first line
        /// break within the limit, or at the limit itself. NUL characters at both ends are trimmed,
        /// and an ellipsis is added when anything was cut. Example with a limit of at least 3:
        /// "ab\ncd" gives end 2 and returns "ab…".
        /// </summary>
        private static string BoundedQuickFilterPreview(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            var end = Math.Min(
                value.Length,
                QuickFilterPreviewMaximumCharacters);
            for (var index = 0; index < end; index++)
            {
                if (value[index] == '\r' || value[index] == '\n')
                {
                    end = index;
                    break;
                }
            }
            // If the cut would split a surrogate pair, the high surrogate is dropped too, so no
            // broken character reaches the header.
            if (end > 0 &&
                end < value.Length &&
                char.IsHighSurrogate(value[end - 1]) &&
                char.IsLowSurrogate(value[end]))
                end--;
            // Trim('\0') removes NUL characters only at the ends, not inside the text.
            var preview = end == value.Length
                ? value.Trim('\0')
                : value.Substring(0, end).Trim('\0');
            return end < value.Length ? preview + "…" : preview;
        }

        /// <summary>
        /// QuickFilter is read again at click time, and the method returns if it was unsubscribed
        /// after the menu was built. The null operators send an empty value. The others send
        /// context.ResolveValue(), not the possibly shortened preview shown in the header.
        /// </summary>
        private void ApplyQuickFilter(
            QuickFilterCellContext context,
            string filterOperator)
        {
            var handler = QuickFilter;
            if (handler == null)
                return;
            var value = filterOperator == "IS NULL" ||
                filterOperator == "IS NOT NULL"
                ? string.Empty
                : context.ResolveValue();
            handler(context.Column.Name, value, filterOperator);
        }

        /// <summary>
        /// Builds display text only, such as "name Contains 'bob'". The value is not escaped here,
        /// because the handler receives it as a separate argument.
        /// </summary>
        private static string QuickFilterHeader(
            string column,
            string value,
            string filterOperator)
        {
            if (filterOperator == "IS NULL" ||
                filterOperator == "IS NOT NULL")
                return column + " " + filterOperator;
            return column + " " + filterOperator + " '" + value + "'";
        }

        /// <summary>
        /// The CSV and JSON entries act on the current table; the SQL dump entry takes no table.
        /// </summary>
        private MenuItem CreateImportMenu()
        {
            var menu = new MenuItem
            {
                Header = Localizer.Localized("Import")
            };
            menu.Items.Add(ItemWithHeader(
                Localizer.Localized("From_CSV_dots"),
                ImportCsv));
            menu.Items.Add(ItemWithHeader(
                Localizer.Localized("From_JSON_dots"),
                ImportJson));
            menu.Items.Add(new Separator());
            menu.Items.Add(ItemWithHeader(
                Localizer.Localized("From_SQL_dump_dots"),
                ImportSql));
            return menu;
        }

        /// <summary>
        /// Does nothing when the control is not hosted in a WorkspaceWindow or when GetQueryTable()
        /// has no Table.
        /// </summary>
        private void ImportCsv()
        {
            if (Window.GetWindow(this) is WorkspaceWindow window)
            {
                var table = GetQueryTable().Table;
                if (table != null)
                    window.ImportCSV(table);
            }
        }

        private void ImportJson()
        {
            if (Window.GetWindow(this) is WorkspaceWindow window)
            {
                var table = GetQueryTable().Table;
                if (table != null)
                    window.ImportJSON(table);
            }
        }

        /// <summary>
        /// Unlike CSV and JSON, the SQL dump import needs only the hosting WorkspaceWindow.
        /// </summary>
        private void ImportSql()
        {
            if (Window.GetWindow(this) is WorkspaceWindow window)
                window.ImportSQL();
        }
    }
}
