/*
 * A WPF DataGrid that shows result rows and columns held in ResRows and ResColumns through a
 * backing CustomDataTable, and turns cell edits into row updates. Combobox cell templates and key
 * handlers send changes to the ChangeXByCombobox methods. Each of those pushes an undo entry on
 * DatabaseSv, updates the RowInterface, registers it with the current query table, reloads the
 * grid row and raises RowDataChanged. FilteredRows and FilteredColumns build the visible set from
 * the raw lists using Keyword, FilteredColumnNames, CurrentSorts and the grid's current column
 * order. Type switches behaviour between modes, for example whether Delete, Paste, Alt+Enter and
 * double-click do anything.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using MelsaVel.Source.Constant;
using MelsaVel.Source.Drivers.SQL;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Microsoft;
using MelsaVel.Source.Drivers.SQL.PostgreSQL;
using MelsaVel.Source.Extension;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Windows.Workspace.Control {
    public partial class TableContent : DataGrid, PluginDelegate {
        /// <summary>
        /// When SortChanged has a subscriber, FilteredRows leaves row order alone and the
        /// subscriber is expected to handle sorting.
        /// </summary>
        public event SelectedRowsEventHandler? RowChanged;
        public event SortChangedEventHandler? SortChanged;
        public event QuickFilterEventHandler? QuickFilter;
        public event ForeignKeyEventHandler? OpenForeignKeyEvent;
        public event ShowForeignKeyEventHandler? ShowForeignKeyEvent;
        /// <summary>
        /// Raised after every successful combobox edit in this control, and on demand through
        /// NotifyRowDataChanged.
        /// </summary>
        public event EventHandler? RowDataChanged;

        /// <summary>
        /// Lets code outside the control raise RowDataChanged, since an event can only be invoked
        /// from its declaring class.
        /// </summary>
        public void NotifyRowDataChanged() {
            RowDataChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Mode flag checked across the handlers: Overview blocks Delete and Paste and enables
        /// double-click opening, Data hides the new_sequence column, and Data or View allow the
        /// Alt+Enter quick-set menu.
        /// </summary>
        public RowType Type = RowType.Unknown;

        public event EventHandler? ShowAllColumnEvent;
        public event EventHandler? FilterColumnHandler;
        public event EventHandler? HideColumnHandler;
        public event EventHandler? OpenRowDetailHandler;
        public event EventHandler? RefreshContentHandler;
        public readonly List<MelsaVel.Source.Drivers.SQL.Interfaces.ColumnInterface> ResColumns = new();
        public readonly List<MelsaVel.Source.Drivers.SQL.Interfaces.RowInterface> ResRows = new();
        public event EventHandler? OverviewOpenItemEvent;
        /// <summary>
        /// Replaced by the DatabaseService passed to the second constructor; the parameterless
        /// constructor keeps this one built on a fresh Connection.
        /// </summary>
        public readonly DatabaseService DatabaseSv = new(new Connection());
        /// <summary>
        /// Its DefaultView is set as ItemsSource in InitTableContent, so grid rows are DataRowViews
        /// over CustomDataRows that wrap the RowInterface being edited.
        /// </summary>
        private readonly CustomDataTable Source = new();
        public double FixedHeaderWidth = 100;

        /// <summary>
        /// Computes a new list on each read, filtered by Keyword and sorted by CurrentSorts, so
        /// callers can reorder it without touching ResRows.
        /// </summary>
        private List<MelsaVel.Source.Drivers.SQL.Interfaces.RowInterface> FilteredRows {
            get {
                List<MelsaVel.Source.Drivers.SQL.Interfaces.RowInterface> rows;
                // The local filter only applies when AllowLocalFilter is set and Keyword is
                // non-empty; it matches on the raw "column_name" value, so rows without that field
                // drop out.
                if (AllowLocalFilter && !string.IsNullOrEmpty(Keyword)) {
                    rows = ResRows.FindAll(row => {
                        string? rowName = row.Raw("column_name");
                        // A non-zero StringUtils.Score counts as a match; for example, a row whose
                        // column_name scores 0 against the keyword is excluded.
                        if (rowName != null && StringUtils.Score(rowName, Keyword) != 0) {
                            return true;
                        }
                        return false;
                    });
                }
                else {
                    // ToList copies the list so the in-place Sort below does not reorder ResRows
                    // itself.
                    rows = ResRows.ToList();
                }
                // Sorting is done here only when no SortChanged subscriber exists and at least one
                // HeaderSort is active; the sort columns and directions are passed together to
                // RowInterface.Compare.
                if (SortChanged == null && CurrentSorts.Count > 0) {
                    var sortCols = HeaderSortListExtension.Columns(CurrentSorts);
                    var sortDirections = HeaderSortListExtension.Sorts(CurrentSorts);

                    rows.Sort((l, r) => {
                        return l.Compare(r, sortCols, sortDirections);
                    });
                }
                return rows;
            }
        }

        private List<string> FilteredColumnNames { get; set; } = new();
        /// <summary>
        /// Recomputed on each read: drops new_sequence in Data mode, keeps only names listed in
        /// FilteredColumnNames when that list is non-empty, then orders the result by the
        /// DisplayIndex of matching TBTextColumns.
        /// </summary>
        private List<ColumnInterface> FilteredColumns {
            get {
                List<ColumnInterface> filteredColumns = new();
                var columns = ResColumns.FindAll(o => {
                    if (Type == RowType.Data && o.Name == "new_sequence") {
                        return false;
                    }
                    return true;
                });

                // Filter columns names
                if (FilteredColumnNames != null && FilteredColumnNames.Count > 0) {
                    foreach (var column in columns) {
                        if (FilteredColumnNames.Contains(column.Name)) {
                            filteredColumns.Add(column);
                        }
                    }
                } else {
                    filteredColumns.AddRange(columns);
                }

                // Re-order columns
                if (Columns != null && Columns.Count > 0) {
                    var sortedColumns = Columns.OfType<TBTextColumn>().ToList();
                    filteredColumns.Sort((l, r) => {
                        TBTextColumn? leftView = sortedColumns.Find(o => o.Column == l);
                        TBTextColumn? rightView = sortedColumns.Find(o => o.Column == r);
                        if (leftView != null && rightView != null) {
                            return leftView.DisplayIndex.CompareTo(rightView.DisplayIndex);
                        } else {
                            return 1;
                        }
                    });
                }
                return filteredColumns;
            }
        }

        // Save Size Config
        public Dictionary<string, DataGridLength> CachedColumnSize = new();
        /// <summary>
        /// Keyed by column name, these dictionaries hold widths and positions so they can be reused
        /// when columns are rebuilt.
        /// </summary>
        public Dictionary<string, int> CachedColumnPosition = new();

        // Sort
        private readonly List<HeaderSort> CurrentSorts = new();

        /// <summary>
        /// Empty by default, which turns the local row filter in FilteredRows off.
        /// </summary>
        private string Keyword = "";

        public TableContent() {
            // Shared setup for both constructors; it must run before the grid is used because it
            // sets ItemsSource and wires every event handler.
            InitTableContent();
        }

        public TableContent(DatabaseService databaseSv) {
            DatabaseSv = databaseSv;
            InitTableContent();
        }

        /// <summary>
        /// Adds a BEFORE/AFTER combobox and an arrow button to a cell template grid built by the
        /// caller. The combobox spans columns 1 and 2, and the button sits in column 2 on top of
        /// it. Picking an item routes the change through ChangeDataTypeByCombobox.
        /// </summary>
        private void CustomTriggerTimingCellTemplate(FrameworkElementFactory gridFactory,
            FrameworkElementFactory gridColumn, FrameworkElementFactory tBlockFactory, string key, ColumnInterface column) {

            var comboBoxFactory = new FrameworkElementFactory(typeof(ComboBox));
            comboBoxFactory.SetValue(Grid.ColumnProperty, 1);
            comboBoxFactory.SetValue(Grid.ColumnSpanProperty, 2);
            comboBoxFactory.SetValue(ItemsControl.ItemsSourceProperty, new List<string>() { "BEFORE", "AFTER" });
            comboBoxFactory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            comboBoxFactory.SetValue(MarginProperty, new Thickness(0, 22, 0, 0));
            // The Text binding to the row field named by key is TwoWay, so the combobox shows the
            // current value.
            comboBoxFactory.SetValue(TextBlock.TextProperty, new Binding(key) { Mode = BindingMode.TwoWay });
            comboBoxFactory.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            comboBoxFactory.SetValue(BackgroundProperty, Brushes.Transparent);
            comboBoxFactory.SetValue(BorderThicknessProperty, new Thickness(0));
            comboBoxFactory.SetValue(BorderBrushProperty, Brushes.Transparent);
            // SelectedItem is reset to null after handling so picking the same value again still
            // fires SelectionChanged; the reset itself fires the event again with a null item,
            // which the string check ignores.
            comboBoxFactory.AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler((o, e) => {
                if (o is ComboBox comboBox) {
                    // The owning DataGridRow is reached through the combobox's BindingGroup, which
                    // supplies the row data the edit needs.
                    if (comboBox.BindingGroup.Owner is DataGridRow owner) {
                        if (comboBox.SelectedItem is string newValue) {
                            ChangeDataTypeByCombobox(owner, column, newValue);
                            comboBox.SelectedItem = null;
                        }
                    }
                }
            }));
            gridFactory.AppendChild(comboBoxFactory);

            // Narrows the caller's grid column to 16 units to fit the layout of the text and
            // arrow.
            gridColumn.SetValue(ColumnDefinition.WidthProperty, new GridLength(16));

            tBlockFactory.SetValue(MarginProperty, new Thickness(3, 0, 0, 0));

            var borderFactory = CreateButtonFactory("ComboBoxRightArrowIcon", 45, new Thickness(6, -2, 0, 0));
            // Clicking the arrow finds the first ComboBox among its sibling children in the parent
            // Grid and opens its dropdown, so the small arrow acts as the dropdown toggle.
            borderFactory.AddHandler(Button.ClickEvent, new RoutedEventHandler((o, e) => {
                if (o is Button btnShowCombobox) {
                    if (btnShowCombobox.Parent is Grid parentGrid) {
                        foreach (var child in parentGrid.Children) {
                            if (child is ComboBox cbx) {
                                cbx.IsDropDownOpen = true;
                                break;
                            }
                        }
                    }
                }
            }));
            gridFactory.AppendChild(borderFactory);
        }

        /// <summary>
        /// Builds the editor shown while a cell is edited: a borderless TextBox in grid column 1
        /// that uses the row background resource, so editing keeps the row's look.
        /// </summary>
        private DataTemplate GetEditingCellTemplate(ColumnInterface column) {
            DataTemplate template = new();
            FrameworkElementFactory factory = new(typeof(TextBox));
            factory.SetValue(Grid.ColumnProperty, 1);
            factory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Stretch);
            factory.SetValue(MarginProperty, new Thickness(0));
            factory.SetValue(TextBoxHooks.CornerRadiusProperty, new CornerRadius(0));
            factory.SetValue(PaddingProperty, new Thickness(0));
            factory.SetResourceReference(BackgroundProperty, "DataGridRowBackgroundColorBrush");
            template.VisualTree = factory;

            // Text Alignment
            if (column.IsNumeric() || column.IsMoney()) {
                factory.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
            } else if (column.IsBool()) {
                factory.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
            }
            return template;
        }

        /// <summary>
        /// Builds a flat icon button for column 2 of a cell grid, with the image drawn 6x6 and
        /// rotated by the given angle. For example, 45 degrees is used for the combobox arrow.
        /// FindResource throws if iconName or IconButtonStyle is not in scope.
        /// </summary>
        private FrameworkElementFactory CreateButtonFactory(string iconName, double rotate, Thickness margin) {
            var buttonFactory = new FrameworkElementFactory(typeof(Button));
            var imageFactory = new FrameworkElementFactory(typeof(Image));
            TransformGroup transformGroup = new();
            RotateTransform rotateTransform = new(rotate);
            transformGroup.Children.Add(rotateTransform);
            imageFactory.SetValue(Image.SourceProperty, FindResource(iconName));
            imageFactory.SetValue(BackgroundProperty, Brushes.Transparent);
            imageFactory.SetValue(MarginProperty, margin);
            imageFactory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            imageFactory.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            imageFactory.SetValue(RenderTransformProperty, transformGroup);
            imageFactory.SetValue(WidthProperty, 6.0);
            imageFactory.SetValue(HeightProperty, 6.0);
            buttonFactory.AppendChild(imageFactory);
            buttonFactory.SetValue(Grid.ColumnProperty, 2);
            // Foreground follows the Tag of the nearest DataGridCell ancestor, so the icon colour
            // tracks what the cell puts in its Tag.
            buttonFactory.SetValue(ForegroundProperty, new Binding("Tag") {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(DataGridCell), 1)
            });
            buttonFactory.SetValue(MarginProperty, new Thickness(0));
            buttonFactory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            buttonFactory.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            buttonFactory.SetValue(BackgroundProperty, Brushes.Transparent);
            buttonFactory.SetValue(BorderThicknessProperty, new Thickness(0));
            buttonFactory.SetValue(HeightProperty, 22.0);
            buttonFactory.SetValue(StyleProperty, FindResource("IconButtonStyle"));
            return buttonFactory;
        }

        /// <summary>
        /// Applies a value picked from a cell combobox to the row behind gridRow. The sentinel
        /// "Manual input..." opens the row detail view instead.
        /// </summary>
        private void ChangeDataTypeByCombobox(DataGridRow gridRow, ColumnInterface? column, string newValue) {
            if (newValue == "Manual input...") {
                OpenRowDetailHandler?.Invoke(this, null);
                return;
            }

            // The grid row must be a DataRowView over a CustomDataRow; anything else is ignored
            // silently.
            if (gridRow.DataContext is not DataRowView rowView) {
                return;
            }

            if (rowView.Row is not CustomDataRow customRow) {
                return;
            }

            var row = customRow.Row;
            var col = column;
            if (row == null || col == null) {
                Alert.ShowInMain("Can't edit this row", "Error");
                return;
            }

            // Nothing happens when the value equals the last raw value, or when it is empty and no
            // key has been typed since IsModified was last cleared.
            if (newValue == row.LastRaw(col.Index) || (string.IsNullOrEmpty(newValue) && !IsModified)) {
                return;
            }

            var currentTable = GetQueryTable();
            var table = currentTable.Table;
            var type = currentTable.Type;
            if (table == null) {
                Alert.ShowInMain(Localizer.Localized("Cant_detect_table"), Localizer.Localized("Error"));
                // The row is reloaded even on failure so the cell shows the stored value again
                // rather than the rejected pick.
                ReloadDataRow(customRow);
                return;
            }

            // The undo entry is pushed before the row is changed, in the same order the other edit
            // paths use.
            DatabaseSv.AddUndoStack(table, type, row, col, ActionType.Modified);
            // Update new value
            if (col.IsString()) {
                row.Update(newValue, col.Index);
            } else if (newValue == "" || newValue.ToUpper() == "NULL") {
                row.Update(null, col.Index);
            } else if (col.IsMoment() && newValue.ToUpper() is "CURRENT_TIMESTAMP" or "NOW()") {
                row.UpdateConstant(newValue, col.Index);
            } else {
                row.Update(newValue, col.Index);
            }
            // Cache row data
            table.AddUpdateRow(type, row);
            // Reload data row
            ReloadDataRow(customRow);
            RowDataChanged?.Invoke(this, null);
        }

        /// <summary>
        /// Handles the column-default combobox. EMPTY, NULL, DEFAULT and NOW() in any casing are
        /// applied at once, "advanced..." opens ColumnDefaultWindow, and any other value is
        /// ignored. The column comes from the cell, not from a parameter.
        /// </summary>
        private void ChangeColumnDefaultByCombobox(DataGridRow gridRow, DataGridCell gridCell,
            ColumnInterface? column, string newValue) {

            if (gridCell.DataContext is not DataRowView rowView) {
                return;
            }

            var dataRow = rowView.Row;
            var dataRowView = dataRow as CustomDataRow;
            if (dataRowView == null) {
                return;
            }

            var row = dataRowView.Row;
            var col = GetColumnFromGridColumn(gridCell.Column);
            if (row == null || col == null) {
                Alert.ShowInMain(Localizer.Localized("Cant_edit_this_row"), Localizer.Localized("Error"));
                return;
            }

            var currentTable = GetQueryTable();
            var table = currentTable.Table;
            var type = currentTable.Type;
            if (table == null) {
                Alert.ShowInMain(Localizer.Localized("Cant_detect_table"), Localizer.Localized("Error"));
                return;
            }

            // The check is done on a lowercased copy, so "Null" and "NULL" both qualify; anything
            // other than the four keywords or "advanced..." returns here.
            string text = newValue.ToLower();
            if (!(text == "empty") && !(text == "null") && !(text == "default") && !(text == "now()")) {
                if (!(text == "advanced...")) {
                    return;
                }
            } else {
                DatabaseSv.AddUndoStack(table, type, row, col, ActionType.Modified);
                // Only the exact upper-case "EMPTY" stores an empty string. For a Data row's
                // column_default, CURRENT_TIMESTAMP or NOW() is stored as a plain value. Every
                // other accepted keyword is stored through UpdateConstant.
                if (newValue == "EMPTY") {
                    row.Update("", col.Index);
                } else if (type == RowType.Data && col.Name == "column_default"
                    && (newValue.ToUpper() == "CURRENT_TIMESTAMP" || newValue.ToUpper() == "NOW()")) {
                    row.Update(newValue, col.Index);
                } else {
                    row.UpdateConstant(newValue, col.Index);
                }
                table.AddUpdateRow(type, row);
                ReloadDataRow(dataRowView);
                RowDataChanged?.Invoke(this, null);
                return;
            }

            // The parent window is dimmed while the popup is open; the callback restores the
            // opacity, reloads the row and raises RowDataChanged.
            Window parent = Window.GetWindow(this);
            parent.Opacity = 0.75;
            var win = new ColumnDefaultWindow(col, row, table, DatabaseSv, delegate {
                parent.Opacity = 1;
                ReloadDataRow(dataRowView);
                RowDataChanged?.Invoke(this, null);
            }) { ParentWindow = parent };
            // The popup is shown under the edited cell with no offset.
            win.ShowAt(gridCell, 0, VerticalPopupPosition.Bottom);
        }

        /// <summary>
        /// Same flow as ChangeDataTypeByCombobox for user-defined type cells, with no string-column
        /// branch. "" or any casing of "null" becomes null, the exact "DEFAULT" is stored as a
        /// constant, and anything else is stored as text.
        /// </summary>
        private void ChangeUserDefinedTypeByCombobox(DataGridRow gridRow, ColumnInterface? column, string newValue) {
            if (gridRow.DataContext is not DataRowView rowView) {
                return;
            }

            if (rowView.Row is not CustomDataRow customRow) {
                return;
            }

            var row = customRow.Row;
            var col = column;
            if (row == null || col == null) {
                Alert.ShowInMain("Can't edit this row", "Error");
                return;
            }

            // Skips values equal to the last raw value, and empty picks made before any key was
            // typed.
            if (newValue == row.LastRaw(col.Index) || (string.IsNullOrEmpty(newValue) && !IsModified)) {
                return;
            }

            var currentTable = GetQueryTable();
            var table = currentTable.Table;
            var type = currentTable.Type;
            if (table == null) {
                Alert.ShowInMain(Localizer.Localized("Cant_detect_table"), Localizer.Localized("Error"));
                ReloadDataRow(customRow);
                return;
            }

            DatabaseSv.AddUndoStack(table, type, row, col, ActionType.Modified);
            // Update new value
            if (newValue == "" || newValue.ToUpper() == "NULL") {
                row.Update(null, col.Index);
            }
            else if (newValue == "DEFAULT") {
                row.UpdateConstant(newValue, col.Index);
            }
            else {
                row.Update(newValue, col.Index);
            }
            // Cache row data
            table.AddUpdateRow(type, row);
            // Reload data row
            ReloadDataRow(customRow);
            RowDataChanged?.Invoke(this, null);
        }

        #region Init Methods

        /// <summary>
        /// Sets theme brushes, grid behaviour, commands and handlers. ItemsSource is bound to
        /// Source.DefaultView, so rows come only from the backing table and not from generated
        /// columns.
        /// </summary>
        private void InitTableContent() {
            // Theme Colors
            this.SetResourceReference(RowBackgroundProperty, "DataGridRowBackgroundColorBrush");
            this.SetResourceReference(AlternatingRowBackgroundProperty, "DataGridAlternatingRowBackgroundColorBrush");

            // UI Properties
            ColumnWidth = 150;
            CanUserAddRows = false;
            CanUserDeleteRows = false;
            AutoGenerateColumns = false;
            EnableRowVirtualization = true;
            EnableColumnVirtualization = true;
            AlternationCount = 2;

            // Header clicks go to SortHandler, which feeds CurrentSorts or the SortChanged
            // subscribers.
            Sorting += SortHandler;

            RowHeaderStyle = (Style)FindResource("RowHeaderStyle");

            // Copy and Paste are routed through command bindings, so Ctrl+C, Ctrl+V and menu
            // commands share the same CanExecute checks.
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Copy, CopyExecuted, CopyCanExecute));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Paste, PasteExecuted, PasteCanExecute));
            UpdateFont();
            VirtualizingPanel.SetIsVirtualizing(this, true);
            // Recycling reuses row containers while scrolling, which is why row headers are set
            // again in LoadingRow.
            VirtualizingPanel.SetVirtualizationMode(this, VirtualizationMode.Recycling);

            // Event Handlers
            BeginningEdit += CellBeginEdit;
            SelectionChanged += RowDidChange;
            PreparingCellForEdit += CellDidBeginditing;
            CellEditEnding += CellDidEndEditing;
            MouseRightButtonUp += ShowContextMenu;
            MouseDown += ShowQuickLook;
            PreviewKeyDown += Keydown;
            MouseDoubleClick += RowDoubleClicked;
            CurrentCellChanged += TableContentCurrentCellChanged;

            // Init data source
            ItemsSource = Source.DefaultView;

            // Row headers are 1-based: the row at index 0 shows 1. The header is set each time a
            // container is loaded or reused.
            LoadingRow += (o, e) => {
                // Row Header
                e.Row.Header = (e.Row.GetIndex() + 1);
            };

            TiltWheelHorizontalScroller.SetEnableTiltWheelScroll(this, true);
            ScrollViewerHelper.SetShiftWheelScrollsHorizontally(this, true);
        }

        /// <summary>
        /// In Overview mode, a double-click on a single selected row opens the item whose name
        /// matches the row's "name" value. The match is found in DatabaseSv.Tables and passed as
        /// the sender of OverviewOpenItemEvent.
        /// </summary>
        private void RowDoubleClicked(object sender, MouseButtonEventArgs e) {
            if (Type == RowType.Overview) {
                if (SelectedItems.Count == 1) {
                    if (e.OriginalSource is DependencyObject obj) {
                        var cell = GetDataGridCell(obj);
                        if (cell != null) {
                            if (GetRowDataAtGridCell(cell) is MelsaVel.Source.Drivers.SQL.Interfaces.RowInterface row) {
                                if (GetColumnDataAtGridCell(cell) is MelsaVel.Source.Drivers.SQL.Interfaces.ColumnInterface col) {
                                    // Double-clicks on the comment column do not open the item.
                                    if (col.Name != "comment") {
                                        var itemName = row.Raw("name");
                                        if (itemName != null) {
                                            foreach (var item in DatabaseSv.Tables) {
                                                if (item.Name == itemName) {
                                                    OverviewOpenItemEvent?.Invoke(item, null);
                                                    return;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Central key handler for the grid. It tracks whether the user typed anything, then deals
        /// with Delete, Ctrl+A, the Enter variants, Ctrl+Shift+C and Up/Down while editing.
        /// </summary>
        private void Keydown(object sender, KeyEventArgs e) {
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so
            // Alt+Enter is seen as Return here.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;

            // Any key other than Tab or Return sets IsModified, which later lets the combobox
            // handlers accept an empty value.
            switch (key) {
                case Key.Tab:
                case Key.Return:
                    break;
                default:
                    if (key != Key.Return) {
                        IsModified = true;
                    }
                    break;
            }

            // Delete
            if (Type != RowType.Overview && key == Key.Delete) {
                if (!IsEditing) {
                    DeleteRows();
                }
            }

            // All
            if (key == Key.A && Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) {
                // Ctrl+A is always marked handled, but it selects everything only when data is not
                // being appended.
                if (!IsAppendingData) {
                    SelectAll();
                }
                e.Handled = true;
            }

            // Enter
            if (key == Key.Return || key == Key.Return) {
                if (sender is DataGrid grid) {
                    // Ctrl + Enter for quicklook
                    if (Keyboard.Modifiers == ModifierKeys.Control) {
                        var cell = CurrentGridCell(grid);
                        if (cell != null) {
                            // Passing double.MaxValue for both coordinates is the position used
                            // for keyboard-triggered quick look.
                            ShowQuickLook(cell, new Point(double.MaxValue, double.MaxValue));
                        }
                    }
                    // Alt + Enter for Quick set
                    else if (Keyboard.Modifiers == ModifierKeys.Alt && !IsEditing && (Type == RowType.Data || Type == RowType.View)) {
                        var cell = CurrentGridCell(grid);
                        if (cell != null) {
                            ShowQuickSetContextMenuAt(cell);
                        }
                    } else {
                        // In cell selection modes, Enter moves focus down one cell, then toggles
                        // between committing an edit and starting a new one.
                        if (grid.SelectionUnit == DataGridSelectionUnit.Cell || grid.SelectionUnit == DataGridSelectionUnit.CellOrRowHeader) {
                            if (Keyboard.FocusedElement is UIElement focusedElement) {
                                focusedElement.MoveFocus(new TraversalRequest(FocusNavigationDirection.Down));
                            }
                        }
                        if (IsEditing) {
                            grid.CommitEdit();
                        } else {
                            grid.BeginEdit();
                        }
                    }
                    e.Handled = true;
                }
            } else {
                // Ctrl + Shift + C
                if (KeyboardExtension.IsShiftControlOn(e, Key.C)) {
                    var cellInfo = CurrentCell;
                    var cell = FindDataGridCellFromCellInfo(cellInfo);
                    if (cell != null) {
                        CopyCellValue(cell);
                        e.Handled = true;
                    }
                }

                // Up/Down with no modifiers while editing commits the edit, moves to the same
                // column in the adjacent row and starts editing there. At the edges the index
                // stays put: Up on row 0 re-edits row 0.
                if (key == Key.Down || key == Key.Up) {
                    if (IsEditing && Keyboard.Modifiers == 0) {
                        var cell = CurrentGridCell(this);
                        if (cell != null) {
                            var row = cell.VisualUpwardSearch<DataGridRow>();
                            if (row != null) {
                                var fromIndex = GetRowIndexFromGridRow(row);
                                var toIndex = fromIndex;
                                if (key == Key.Up) {
                                    if (fromIndex > 0) {
                                        toIndex = fromIndex - 1;
                                    }
                                }
                                if (key == Key.Down) {
                                    if (fromIndex < Items.Count - 1) {
                                        toIndex = fromIndex + 1;
                                    }
                                }
                                Focus();
                                CommitEdit();
                                // Select a row
                                SelectedItem = Items[toIndex];
                                // Move to cell
                                CurrentCell = new DataGridCellInfo(Items[toIndex], cell.Column);
                                // Edit
                                BeginEdit();
                                e.Handled = true;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Paste is enabled only when the clipboard holds non-empty text.
        /// </summary>
        private void PasteCanExecute(object sender, CanExecuteRoutedEventArgs e) {
            if (ClipboardHelper.GetText() is string clipboard) {
                e.CanExecute = clipboard.Length > 0;
            } else {
                e.CanExecute = false;
            }
        }

        /// <summary>
        /// Overview rows are read-only, so paste does nothing there.
        /// </summary>
        private void PasteExecuted(object sender, ExecutedRoutedEventArgs e) {
            if (Type == RowType.Overview) {
                return;
            }
            PasteRows();
        }

        /// <summary>
        /// Copy needs at least one selected item.
        /// </summary>
        private void CopyCanExecute(object sender, CanExecuteRoutedEventArgs e) {
            if (SelectedItems.Count == 0) {
                e.CanExecute = false;
                return;
            }
            e.CanExecute = true;
        }
        #endregion
    }
}
