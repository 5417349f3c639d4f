/*
 * Handles the per-cell actions of the grid, plugin scripts and drag reordering of structure rows.
 * A cell's action comes from NativeCellAction, and NativeOpenCellAction dispatches to a foreign
 * key, dropdown or binary handler whose menus write values through SetCurrentValue. RunScript
 * hosts a plugin in a V8 engine with this control exposed as "context", and the lowercase methods
 * are what such a script calls. Structure reordering is a sequence: NativeBeginStructureRowReorder
 * checks and selects, preview moves the row object inside ResRows, and cancel restores a snapshot
 * or commit records undo and rebuilds the display lists. Each change to ResRows bumps
 * DataGeneration and then notifies NativeHost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQLite;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Windows.Workspace.Control {
    public sealed partial class TableContentV4 : System.Windows.Controls.Grid, PluginDelegate {

        /// <summary>
        /// Cancels any pending sort, checks the cell against the current rows and columns, and
        /// stops if an edit in progress fails to commit. When there is no shared quick look panel,
        /// binary file columns outside structure and index grids show a preview if the cell has a
        /// value, or a hex editor if it is empty but editable. Otherwise nothing is shown.
        /// </summary>
        private void ShowQuickLook(TableContentV4Cell cell) {
            CancelPendingSort();
            if (!cell.IsValid || cell.Row >= ResRows.Count || cell.Column >= ResColumns.Count)
                return;
            if (IsEditingCell && !CommitEdit(false))
                return;
            RowInterface row = ResRows[cell.Row];
            ColumnInterface column = ResColumns[cell.Column];
            // This branch always returns, so binary columns never reach the text quick look unless
            // a shared Quicklook panel exists.
            if (WorkspaceWindow.Quicklook == null && IsBinaryFileColumn(column) && Type != RowType.Structure && Type != RowType.Index) {
                if (BinaryCellHasValue(row, column)) {
                    ShowBinaryQuickLook(cell.Row, cell.Column, BinaryQuickLookMode.Preview);
                    return;
                }
                if (CanEditBinaryCell(row, column))
                    ShowBinaryQuickLook(cell.Row, cell.Column, BinaryQuickLookMode.Hex);
                return;
            }
            var editorInfo = GetQueryTable(column);
            byte[] bytes = row.Binary(column);
            // A shared panel gets the data directly, and only RowDataChanged is relayed from its
            // callback. No popup is built and the window is not dimmed.
            if (WorkspaceWindow.Quicklook != null) {
                WorkspaceWindow.Quicklook.SetData(column, row, editorInfo.Table, editorInfo.Type, DatabaseSv, bytes, delegate(object sender, EventArgs args) {
                    RowDataChanged?.Invoke(this, EventArgs.Empty);
                });
                return;
            }
            // The parent is dimmed to 0.75 while the popup is open, and the popup's close callback
            // sets it back to 1.0. Without a parent window neither step happens.
            Window parentWindow = Window.GetWindow(this);
            if (parentWindow != null) {
                parentWindow.Opacity = 0.75;
            }
            var quickLook = new QuickLookWindow(column, row, editorInfo.Table, editorInfo.Type, DatabaseSv, bytes, delegate(object sender, EventArgs args) {
                if (parentWindow != null)
                    parentWindow.Opacity = 1.0;
            });
            // In overview grids only the comment column stays editable inside the popup.
            if (editorInfo.Type == RowType.Overview && column.Name != "comment") {
                quickLook.EditorController.QueryEditor.DisableEditor();
            }
            // Events from the popup's content tab are re-raised as this control's own events, so
            // listeners of the grid react to changes made in the popup.
            quickLook.ContentTab.SelectedItemClosed += delegate (object _, EventArgs _) {
                RowDataChanged?.Invoke(this, EventArgs.Empty);
            };
            quickLook.ContentTab.ContentRowsChanged += delegate {
                RowDataChanged?.Invoke(this, EventArgs.Empty);
            };
            quickLook.ContentTab.ValidateActionControls += delegate(object sender, EventArgs args) {
                ValidateActionControls?.Invoke(sender, args);
            };
            quickLook.ContentTab.BuildTitle += delegate(object sender, EventArgs args) {
                if (BuildTitle != null)
                {
                    BuildTitle(sender, args);
                }
            };
            quickLook.ContentTab.CustomQuerySave += delegate(object sender, EventArgs args) {
                CustomQuerySave?.Invoke(sender, args);
            };
            quickLook.ContentTab.OpenRowDetailHandler += delegate(object sender, EventArgs args) {
                if (OpenRowDetailHandler != null)
                {
                    OpenRowDetailHandler(sender, args);
                }
            };
            quickLook.ParentWindow = parentWindow;
            // The popup is anchored at the cell's bottom-left corner. That corner is given in
            // DIPs, converted with PointToScreen and ScreenUtils, and the popup opens below it.
            quickLook.ShowAt(ScreenUtils.GetActualFromPointInScreen(PointToScreen(NativeHost.CellBottomLeftDip(cell.Row, cell.Column))), 0.0, VerticalPopupPosition.Bottom);
        }

        /// <summary>
        /// Checks run in priority order: foreign key, then dropdown, then binary. A column that has
        /// both foreign keys and a DefinedType reports ForeignKey. Inside a QuickLookWindow every
        /// column reports None. For example, "data_type" in a structure grid and "timing" in a
        /// trigger grid both give Dropdown.
        /// </summary>
        internal TableContentV4CellAction NativeCellAction(int columnIndex) {
            if (columnIndex < 0 || columnIndex >= ResColumns.Count || System.Windows.Window.GetWindow(this) is QuickLookWindow)
                return TableContentV4CellAction.None;
            ColumnInterface column = ResColumns[columnIndex];
            if ((column.ForeignKeys?.Count ?? 0) > 0 || (Type == RowType.Structure && column.Name == "foreign_key" && Table != null))
                return TableContentV4CellAction.ForeignKey;
            if (column.DefinedType != null || (Type == RowType.Structure && (column.Name == "data_type" || column.Name == "column_default")) || (Type == RowType.Trigger && (column.Name == "event" || column.Name == "timing")))
                return TableContentV4CellAction.Dropdown;
            if (IsBinaryFileColumn(column) && Type != RowType.Structure && Type != RowType.Index && Type != RowType.Overview)
                return TableContentV4CellAction.Binary;
            return TableContentV4CellAction.None;
        }

        /// <summary>
        /// Selects the cell before dispatching, because the dropdown menu is anchored at
        /// Selection.Current and SetCurrentValue acts on the current cell.
        /// </summary>
        internal void NativeOpenCellAction(int rowIndex, int columnIndex) {
            if (rowIndex < 0 || rowIndex >= ResRows.Count || columnIndex < 0 || columnIndex >= ResColumns.Count)
                return;
            Selection.Select(rowIndex, columnIndex, ResRows.Count, ResColumns.Count, false, false);
            SetSingleRectangularSelection(rowIndex, columnIndex);
            NativeSelectionChanged();
            TableContentV4CellAction action = NativeCellAction(columnIndex);
            if (action == TableContentV4CellAction.ForeignKey) {
                OpenForeignKeyCellAction(rowIndex, columnIndex);
                return;
            }
            if (action == TableContentV4CellAction.Dropdown) {
                OpenDropdownCellAction(columnIndex);
                return;
            }
            if (action == TableContentV4CellAction.Binary)
                OpenBinaryCellAction(rowIndex, columnIndex);
        }

        /// <summary>
        /// Has two paths. The structure grid's foreign_key column lists the table's keys that match
        /// the row's column_name, then adds a create item. Other columns use their own ForeignKeys:
        /// a single key fires OpenForeignKeyEvent directly, and several keys show a menu followed
        /// by the standard set-value items.
        /// </summary>
        private void OpenForeignKeyCellAction(int rowIndex, int columnIndex) {
            var row = ResRows[rowIndex];
            var column = ResColumns[columnIndex];
            if (Type == RowType.Structure && column.Name == "foreign_key" && Table != null) {
                string columnName = row.LastRaw("column_name");
                // A row with no column_name skips the structure menu and falls through to the
                // column's own ForeignKeys list.
                if (columnName != null) {
                    // The callbacks are wired before the items are built, so the actions below
                    // route to ShowForeignKeyEvent.
                    JoinForeignKeyWindow(Table);
                    var fkMenu = new System.Windows.Controls.ContextMenu();
                    foreach (SQLForeignKey key in Table.ForeignKeys.FindAll(foreignKey => foreignKey.Compare(columnName))) {
                        // EditedForeignKey, if present, supplies only the title. The click still
                        // passes the original key.
                        SQLForeignKey displayedKey = key.EditedForeignKey ?? key;
                        fkMenu.Items.Add(ItemWithHeader(DatabaseSv.database?.HasSchema ?? false ? displayedKey.GetFullTitle() : displayedKey.GetShortTitle(), () => {
                            if (key.ShowForeignKeyTables != null)
                                key.ShowForeignKeyTables(row, false, null);
                        }));
                    }
                    // A separator goes in only when at least one key item precedes the create
                    // item.
                    if (fkMenu.Items.Count > 0)
                        fkMenu.Items.Add(new System.Windows.Controls.Separator());
                    fkMenu.Items.Add(ItemWithHeader(string.Format(Localizer.Localized("Create_new_foreign_key_on_column_name"), columnName), () => {
                        if (Table.AddForeignKeys != null)
                            Table.AddForeignKeys(row, false);
                    }));
                    OpenContextMenuAt(PrepareContextMenu(fkMenu), NativeHost.CellBottomLeftDip(rowIndex, columnIndex));
                    return;
                }
            }
            List<SQLForeignKey> foreignKeys = column.ForeignKeys;
            if (foreignKeys == null || foreignKeys.Count == 0)
                return;
            // With exactly one key no menu appears, so the EMPTY, NULL and DEFAULT items are not
            // offered.
            if (foreignKeys.Count == 1) {
                OpenForeignKeyEvent?.Invoke(foreignKeys[0], row);
                return;
            }
            var menu = new System.Windows.Controls.ContextMenu();
            foreach (SQLForeignKey key in foreignKeys) {
                SQLForeignKey displayedKey = key.EditedForeignKey ?? key;
                // The chosen key goes to the referenced row, as a single key does.
                menu.Items.Add(ItemWithHeader(DatabaseSv.database?.HasSchema ?? false ? displayedKey.GetFullTitle() : displayedKey.GetShortTitle(), () => OpenForeignKeyEvent?.Invoke(key, row)));
            }
            menu.Items.Add(new System.Windows.Controls.Separator());
            AddStandardSetValueItems(menu, column);
            OpenContextMenuAt(PrepareContextMenu(menu), NativeHost.CellBottomLeftDip(rowIndex, columnIndex));
        }

        /// <summary>
        /// The structure grid's key menu opens ForeignKeyWindow through ShowForeignKeyEvent: a key
        /// of the table by the key, a new key by the name of the row's column.
        /// </summary>
        private void JoinForeignKeyWindow(SQLItem table) {
            // Callbacks are assigned with "=" on each call, so earlier handlers on the table and
            // its keys are replaced rather than stacked. Each key's lambda captures that key's own
            // loop variable.
            table.AddForeignKeys = (keyRow, _) => ShowForeignKeyEvent?.Invoke(keyRow.LastRaw("column_name"), table);
            foreach (SQLForeignKey key in table.ForeignKeys)
                key.ShowForeignKeyTables = (_, _, _) => ShowForeignKeyEvent?.Invoke(key, table);
        }

        /// <summary>
        /// Builds the value menu that matches the column, anchored at the current cell. If no
        /// branch adds items, for example a dropdown column that falls into none of these cases, no
        /// menu opens.
        /// </summary>
        private void OpenDropdownCellAction(int columnIndex) {
            var column = ResColumns[columnIndex];
            var menu = new System.Windows.Controls.ContextMenu();
            if (Type == RowType.Structure && column.Name == "data_type") {
                // The list is sorted in place. With no database it is empty, and only the manual
                // input item is offered.
                var dataTypes = DatabaseSv.database?.DataTypes() ?? new List<string>();
                dataTypes.Sort();
                AddValueItems(menu, dataTypes, SetCurrentValue);
                menu.Items.Add(new System.Windows.Controls.Separator());
                menu.Items.Add(ItemWithHeader("Manual input...", () => OpenRowDetailHandler?.Invoke(this, EventArgs.Empty)));
            } else if (Type == RowType.Structure && column.Name == "column_default") {
                AddStandardSetValueItems(menu, column);
                // Default expressions for specific drivers follow the standard items. SLDatabase
                // and CRDatabase pass true as the second argument of SetCurrentValue, while
                // SSDatabase does not.
                if (DatabaseSv.database is MelsaVel.Source.Drivers.MicrosoftSQLServer.SSDatabase) {
                    menu.Items.Add(new System.Windows.Controls.Separator());
                    menu.Items.Add(ItemWithHeader("GETDATE()", () => SetCurrentValue("GETDATE()")));
                    menu.Items.Add(ItemWithHeader("GETUTCDATE()", () => SetCurrentValue("GETUTCDATE()")));
                }
                if (DatabaseSv.database is SLDatabase) {
                    menu.Items.Add(new System.Windows.Controls.Separator());
                    menu.Items.Add(ItemWithHeader("CURRENT_TIMESTAMP", () => SetCurrentValue("CURRENT_TIMESTAMP", true)));
                }
                if (DatabaseSv.database is MelsaVel.Source.Drivers.PostgreSQL.CRDatabase) {
                    menu.Items.Add(new System.Windows.Controls.Separator());
                    menu.Items.Add(ItemWithHeader("NOW()", () => SetCurrentValue("NOW()", true)));
                }
                menu.Items.Add(new System.Windows.Controls.Separator());
                // For a PGDatabase "Advanced..." opens the column default window. For every other
                // database it opens the quick look on the current cell.
                menu.Items.Add(ItemWithHeader("Advanced...", DatabaseSv.database is MelsaVel.Source.Drivers.PostgreSQL.PGDatabase ? ShowColumnDefaultWindowCurrent : ShowQuickLookCurrent));
            } else if (column.DefinedType != null) {
                // A DefinedType with a null Define list yields only the NULL and DEFAULT items.
                AddValueItems(menu, column.DefinedType.Define ?? new List<string>(), SetCurrentValue);
                menu.Items.Add(new System.Windows.Controls.Separator());
                menu.Items.Add(ItemWithHeader("NULL", () => SetCurrentValue("NULL")));
                menu.Items.Add(ItemWithHeader("DEFAULT", () => SetCurrentValue("DEFAULT")));
            } else if (Type == RowType.Trigger && column.Name == "event") {
                AddValueItems(menu, new[] { "INSERT", "UPDATE", "DELETE" }, SetCurrentValue);
            } else if (Type == RowType.Trigger && column.Name == "timing") {
                AddValueItems(menu, new[] { "BEFORE", "AFTER" }, SetCurrentValue);
            }
            if (menu.Items.Count > 0)
                OpenContextMenuAt(PrepareContextMenu(menu), NativeHost.CellBottomLeftDip(Selection.Current.Row, Selection.Current.Column));
        }

        /// <summary>
        /// The headers are localized, but the values written are the fixed strings EMPTY, NULL,
        /// DEFAULT and NOW(). NOW() is offered only for columns where IsMoment is true.
        /// </summary>
        private void AddStandardSetValueItems(System.Windows.Controls.ItemsControl menu, ColumnInterface column) {
            menu.Items.Add(ItemWithHeader(Localizer.Localized("EMPTY"), () => SetCurrentValue("EMPTY")));
            menu.Items.Add(new System.Windows.Controls.Separator());
            menu.Items.Add(ItemWithHeader(Localizer.Localized("NULL"), () => SetCurrentValue("NULL")));
            menu.Items.Add(ItemWithHeader(Localizer.Localized("DEFAULT"), () => SetCurrentValue("DEFAULT")));
            if (column.IsMoment()) {
                menu.Items.Add(new System.Windows.Controls.Separator());
                menu.Items.Add(ItemWithHeader(Localizer.Localized("NOW()"), () => SetCurrentValue("NOW()")));
            }
        }

        /// <summary>
        /// Items appear in the order given, and each writes its own string through the supplied
        /// action.
        /// </summary>
        private static void AddValueItems(System.Windows.Controls.ItemsControl menu, IEnumerable<string> values, Action<string> action) {
            foreach (string value in values) {
                string selectedValue = value;
                menu.Items.Add(ItemWithHeader(selectedValue, () => action(selectedValue)));
            }
        }

        /// <summary>
        /// Looks the header up as a resource key. ItemWithHeader takes the header text literally.
        /// </summary>
        private static System.Windows.Controls.MenuItem Item(string resourceKey, Action action, bool enabled = true, string gesture = null) {
            return ItemWithHeader(Localizer.Localized(resourceKey), action, enabled, gesture);
        }

        private static System.Windows.Controls.MenuItem ItemWithHeader(string header, Action action, bool enabled = true, string gesture = null) {
            var item = new System.Windows.Controls.MenuItem {
                Header = header.Replace("_", "__"),
                IsEnabled = enabled,
                InputGestureText = gesture ?? string.Empty
            };
            item.Click += (_, _) => action();
            return item;
        }

        /// <summary>
        /// Acts only when the sender is a PluginMenuItem. A fresh V8 engine is created per run and
        /// disposed afterwards. It exposes this control as "context" plus the Application and
        /// SystemService host types, runs the script, then calls the handler with context. Failures
        /// in either step are logged, not rethrown.
        /// </summary>
        public void RunScript(object sender, EventArgs e) {
            CancelPendingSort();
            if (sender is not PluginMenuItem pluginMenuItem)
                return;
            var code = PluginService.LoadScript(pluginMenuItem.Plugin, pluginMenuItem.Script);
            using (var engine = new Microsoft.ClearScript.V8.V8ScriptEngine()) {
                engine.AddHostObject("context", this);
                engine.AddHostType("Application", typeof(MelsaVel.Source.JSExport.JSApplication));
                engine.AddHostType("SystemService", typeof(MelsaVel.Source.JSExport.JSAppService));

                try {
                    engine.Execute(code);
                    // A blank Handler falls back to onRun. The name is placed into the evaluated
                    // source, so Handler "onExport" evaluates onExport(context);.
                    var handlerName = string.IsNullOrWhiteSpace(pluginMenuItem.Script.Handler) ? "onRun" : pluginMenuItem.Script.Handler;
                    engine.Evaluate($"{handlerName}(context);");
                } catch (Exception ex) {
                    AppDelegate.Logger("JS run script error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Both arguments are formatted with "{0}", so a null prints as empty text and other
        /// objects use ToString. Content is passed before title to ShowInMain.
        /// </summary>
        public void alert(object title, object content) {
            Alert.ShowInMain(string.Format("{0}", content), string.Format("{0}", title));
        }

        /// <summary>
        /// Lets a script that changed row data redraw the grid and raise RowDataChanged.
        /// </summary>
        public void update() {
            CancelPendingSort();
            NativeHost.InvalidateGrid();
            RowDataChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns null when there is no valid current cell or its row index is beyond the current
        /// rows.
        /// </summary>
        public RowInterface clickedRow() {
            if (!Selection.Current.IsValid || Selection.Current.Row >= ResRows.Count)
                return null;
            return ResRows[Selection.Current.Row];
        }

        public ColumnInterface clickedColumn() {
            if (!Selection.Current.IsValid || Selection.Current.Column >= ResColumns.Count)
                return null;
            return ResColumns[Selection.Current.Column];
        }

        /// <summary>
        /// Only data grids expose their table to scripts. Structure, index and other grids return
        /// null.
        /// </summary>
        public SQLItem currentItem() {
            if (Type != RowType.Data) {
                return null;
            }
            return Table;
        }

        public string clickedRowValue() {
            // Looks the raw value up by the column's Index. It passes -1 when no column is
            // selected, and the result is null when no row is selected.
            return clickedRow()?.LastRaw(clickedColumn()?.Index ?? -1);
        }

        /// <summary>
        /// Failures are logged and also shown to the user as an error alert.
        /// </summary>
        public void openURL(string url) {
            try {
                AppDelegate.OpenURL(url);
            } catch (Exception ex) {
                AppDelegate.Logger("JS open URL error: " + ex.Message);
                Alert.ShowInMain(ex.ToString(), "Error");
            }
        }

        internal TableContentV4Cell EditingPosition => EditingCell;

        /// <summary>
        /// Handles appear only when reordering is allowed, the grid shows the structure of a
        /// "table" item with no custom query, and the database allows altering column position. The
        /// driver must also be MySQL, MariaDB or ClickHouse.
        /// </summary>
        internal bool ShowsStructureRowReorderHandles => AllowsStructureRowReordering &&
            Type == RowType.Structure &&
            Table?.Type == "table" &&
            string.IsNullOrWhiteSpace(Query) &&
            DatabaseSv.database?.AllowAlterColumnPosition == true &&
            DatabaseSv.connection.Driver() is SQLDriver.MySQL or SQLDriver.MariaDB or SQLDriver.ClickHouse;

        /// <summary>
        /// Shown handles become inert when there is no table, when filtering or sorting changes the
        /// displayed order, or when any cached structure row is marked for deletion.
        /// </summary>
        internal bool StructureRowReorderIsDisabled => Table == null ||
            StructurePositionPresentationIsBlocked() ||
            Table.CachedStructure.Any(row => row.WillDelete);

        /// <summary>
        /// Any filter keyword, active sort, queued sort or requested sort means the screen order is
        /// not the table's column order, so a drop position would not match a column rank.
        /// </summary>
        private bool StructurePositionPresentationIsBlocked() => !string.IsNullOrEmpty(LocalFilterKeyword) ||
            CurrentSorts.Count > 0 || HasQueuedSort || RequestedSortColumn != null || RequestedSortList != null;

        /// <summary>
        /// The row must be the very object held by the table: pending inserts are looked up in
        /// WillInsertColumns, other rows in CachedStructure. The match is by reference, not by
        /// value.
        /// </summary>
        private bool CanChangeStructureColumnPosition(SQLItem table, RowInterface row) => ShowsStructureRowReorderHandles && (row.WillInsert ?
            table.WillInsertColumns.Any(candidate => ReferenceEquals(candidate, row)) :
            table.CachedStructure.Any(candidate => ReferenceEquals(candidate, row)));

        /// <summary>
        /// Returns false, changing nothing, when the index is out of range, there are no columns or
        /// table, reordering is disabled, the row cannot move, or an open edit fails to commit.
        /// Otherwise it selects the dragged row.
        /// </summary>
        internal bool NativeBeginStructureRowReorder(int rowIndex) {
            if (rowIndex < 0 || rowIndex >= ResRows.Count || ResColumns.Count == 0 ||
                Table is not { } table || StructureRowReorderIsDisabled ||
                !CanChangeStructureColumnPosition(table, ResRows[rowIndex]) || IsEditingCell && !CommitEdit())
                return false;
            int column = Selection.Current.IsValid ? Selection.Current.Column : 0;
            // The current column is clamped into range. For example, column 7 with 5 columns
            // selects column 4, and no valid current cell selects column 0.
            Selection.Select(rowIndex, Math.Max(0, Math.Min(ResColumns.Count - 1, column)), ResRows.Count, ResColumns.Count, false, false);
            SetSingleRectangularSelection(rowIndex, Math.Max(0, Math.Min(ResColumns.Count - 1, column)));
            NativeSelectionChanged();
            return true;
        }

        /// <summary>
        /// The target is capped at the last row that is not a pending insert. For example, with
        /// rows [a, b, c, new1] the maximum is 2, so a target of 3 becomes 2. If every row is a
        /// pending insert the maximum is -1 and nothing moves.
        /// </summary>
        internal void NativePreviewStructureRowReorder(RowInterface row, int targetIndex) {
            int maximum = ResRows.FindLastIndex(candidate => !candidate.WillInsert);
            targetIndex = Math.Min(targetIndex, maximum);
            int rowIndex = ResRows.IndexOf(row);
            if (rowIndex < 0 || targetIndex < 0 || targetIndex >= ResRows.Count || rowIndex == targetIndex)
                return;
            // Only the order of ResRows changes here. The table's data is untouched until commit.
            ResRows.RemoveAt(rowIndex);
            ResRows.Insert(targetIndex, row);
            Interlocked.Increment(ref DataGeneration);
            NativeHost.DataChanged(false, false);
        }

        /// <summary>
        /// Replaces ResRows with the snapshot the caller took before the drag, then reselects the
        /// dragged row wherever it now sits.
        /// </summary>
        internal void NativeCancelStructureRowReorder(IReadOnlyList<RowInterface> originalRows, RowInterface row) {
            ResRows.Clear();
            ResRows.AddRange(originalRows);
            RestoreStructureReorderSelection(row);
            Interlocked.Increment(ref DataGeneration);
            NativeHost.DataChanged(false, true);
            RowDidChange();
        }

        /// <summary>
        /// Captures the selected row before the rebuild and pushes the undo entry before ranks
        /// change. The display rank is the one-based drop index, so a drop at index 0 gives rank 1.
        /// The rows that rank change returns are queued as structure updates.
        /// </summary>
        internal void NativeCommitStructureRowReorder(RowInterface row) {
            if (Table is not { } table)
                return;
            int rowIndex = ResRows.IndexOf(row);
            if (rowIndex < 0)
                return;
            // Held as a row object rather than an index, because ResRows is rebuilt below and
            // indices may shift.
            var selectedRow = Selection.Current.IsValid && Selection.Current.Row < ResRows.Count ?
                ResRows[Selection.Current.Row] : null;
            DatabaseSv.AddStructurePositionUndoStack(table, row);
            var changed = table.ApplyStructureColumnDisplayRank(row, rowIndex + 1, true);
            table.AddUpdateRows(changed.ToList(), RowType.Structure);
            SynchronizeStructureRowDisplay(table, selectedRow);
            RowDataChanged?.Invoke(this, EventArgs.Empty);
            RowDidChange();
            ValidateActionControls?.Invoke(this, EventArgs.Empty);
        }

        private void SynchronizeStructureRowDisplay(SQLItem table, RowInterface selectedRow) {
            // The table's logical order comes first and pending inserts are appended last, so new
            // columns always follow the existing ones.
            var naturalRows = table.GetStructureRowsInLogicalOrder().Concat(table.WillInsertColumns).ToList();
            NaturalRows?.Clear();
            NaturalRows?.AddRange(naturalRows);
            LocalFilterRows?.Clear();
            LocalFilterRows?.AddRange(naturalRows);
            // ResRows is rebuilt only when no sort is active. With a keyword, rows are kept when
            // StringUtils.Score of their column_name is nonzero, and rows with no column_name are
            // dropped.
            if (CurrentSorts.Count == 0) {
                ResRows.Clear();
                ResRows.AddRange(string.IsNullOrEmpty(LocalFilterKeyword) ? naturalRows : naturalRows.Where(filterRow => {
                    var columnName = filterRow.Raw("column_name");
                    return columnName != null && StringUtils.Score(columnName, LocalFilterKeyword) != 0;
                }));
            }
            RestoreStructureReorderSelection(selectedRow);
            Interlocked.Increment(ref DataGeneration);
            NativeHost.DataChanged(false, true);
        }

        /// <summary>
        /// If the row is gone or there are no columns, both the cell and rectangular selections are
        /// cleared. Otherwise the current column is clamped and reused.
        /// </summary>
        private void RestoreStructureReorderSelection(RowInterface row) {
            int rowIndex = row == null ? -1 : ResRows.IndexOf(row);
            if (rowIndex < 0 || ResColumns.Count == 0) {
                ResetRectangularSelection(false);
                Selection.Clear();
                return;
            }
            int columnIndex = Selection.Current.IsValid ? Selection.Current.Column : 0;
            columnIndex = Math.Max(0, Math.Min(ResColumns.Count - 1, columnIndex));
            Selection.Select(rowIndex, columnIndex, ResRows.Count, ResColumns.Count, false, false);
            SetSingleRectangularSelection(rowIndex, columnIndex);
        }

        /// <summary>
        /// Refuses the click when an open edit fails to commit. Otherwise it passes the Shift and
        /// Control flags to Selection.Select and drops any rectangular selection.
        /// </summary>
        internal bool NativeLeftButtonDown(int row, int column, ModifierKeys modifiers) {
            if (IsEditingCell && !CommitEdit())
                return false;
            Selection.Select(row, column, ResRows.Count, ResColumns.Count, modifiers.HasFlag(ModifierKeys.Shift), modifiers.HasFlag(ModifierKeys.Control));
            ResetRectangularSelection(false);
            NativeSelectionChanged();
            return true;
        }

        internal bool NativeBeginHeaderInteraction() => !IsEditingCell || CommitEdit();

        /// <summary>
        /// In structure grids the ordinal_position header is always "#". Otherwise a requested sort
        /// list wins, then a requested single column, then the current sorts. Positions are
        /// numbered only when more than one sort exists, and -1 is passed otherwise.
        /// </summary>
        internal string NativeHeaderText(int columnIndex) {
            if (columnIndex < 0 || columnIndex >= ResColumns.Count)
                return string.Empty;
            ColumnInterface column = ResColumns[columnIndex];
            string baseText = NativeBaseHeaderText(column);
            if (Type == RowType.Structure && column.Name == "ordinal_position")
                return baseText;
            if (RequestedSortList != null) {
                HeaderSort requestedSort = RequestedSortList.Find(column);
                if (requestedSort == null)
                    return baseText;
                int requestedPosition = RequestedSortList.Count > 1 ? RequestedSortList.IndexOf(requestedSort) + 1 : -1;
                // Double underscores in the sorted name are collapsed to single ones.
                return requestedSort.HeaderSortedName(requestedPosition).Replace("__", "_");
            }
            if (RequestedSortColumn != null) {
                if (!RequestedSortColumn.Compare(column))
                    return baseText;
                if (RequestedSortDirection == HeaderSortDirection.Acending)
                    return column.Name + " ↑";
                if (RequestedSortDirection == HeaderSortDirection.Descending)
                    return column.Name + " ↓";
                return baseText;
            }
            HeaderSort sort = CurrentSorts.Find(column);
            if (sort == null)
                return baseText;
            int position = CurrentSorts.Count > 1 ? CurrentSorts.IndexOf(sort) + 1 : -1;
            return sort.HeaderSortedName(position).Replace("__", "_");
        }

        private string NativeBaseHeaderText(ColumnInterface column) =>
            Type == RowType.Structure && column.Name == "ordinal_position" ? "#" : column.Name ?? string.Empty;

        /// <summary>
        /// The direction is read from the requested sort when it targets this column, else from the
        /// current sorts, else Unsorted, and the next direction is requested. Nothing happens when
        /// sorting is off, the index is out of range, or data is appending with no SortChanged
        /// handler.
        /// </summary>
        internal void NativeCycleColumnSort(int columnIndex) {
            if (!CanUserSortColumns || columnIndex < 0 || columnIndex >= ResColumns.Count ||
                IsAppendingData && SortChanged == null)
                return;
            ColumnInterface column = ResColumns[columnIndex];
            HeaderSortDirection currentDirection = RequestedSortColumn != null && RequestedSortColumn.Compare(column) ?
                RequestedSortDirection : CurrentSorts.Find(column)?.Direction ?? HeaderSortDirection.Unsorted;
            RequestColumnSort(column, currentDirection.Next(), false);
        }
    }
}
