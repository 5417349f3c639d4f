/*
 * A WPF data grid shows database rows and columns, filters and sorts them in memory, and writes
 * cell edits back into row objects. It binds to the default view of a CustomDataTable. The visible
 * column list is built from ResColumns, an optional list of column names and the grid's current
 * display order, and it is cached until marked dirty. The constructor wires keyboard, mouse and
 * clipboard handling: Enter begins or commits an edit, Ctrl+Enter opens quick look, Alt+Enter
 * opens the quick-set menu, Delete removes rows, and Up or Down moves an open edit to the next
 * row. The combo box handlers find the row behind a grid row and, for value changes, push an undo
 * entry, update the row, register it with the table, reload it and raise RowDataChanged.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Implementations;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using System.Windows;
using System.Windows.Media;
using MelsaVel.Source.Models;

namespace MelsaVel.Source.Windows.Workspace
{
    public partial class TableContent : DataGrid, PluginDelegate
    {
        public double FixedHeaderWidth = 100;
        /// <summary>
        /// Backing table whose DefaultView the constructor sets as ItemsSource. Being readonly,
        /// that binding target is never swapped for another table.
        /// </summary>
        private readonly CustomDataTable Source = new CustomDataTable();
        /// <summary>
        /// Full, unfiltered row list. FilteredRows derives filtered and sorted copies from it and
        /// never reorders it.
        /// </summary>
        public readonly List<RowInterface> ResRows = new List<RowInterface>();
        /// <summary>
        /// Backing list for ResColumns. Assign through the property so the filtered-column cache is
        /// invalidated.
        /// </summary>
        private List<ColumnInterface> resColumns = new List<ColumnInterface>();
        private List<string> filteredColumnNames = new List<string>();
        public Dictionary<string, DataGridLength> CachedColumnSize = new Dictionary<string, DataGridLength>();
        public Dictionary<string, int> CachedColumnPosition = new Dictionary<string, int>();

        public event SelectedRowsEventHandler RowChanged;
        /// <summary>
        /// Raised after a combo box edit has changed a row and the row has been reloaded.
        /// </summary>
        public event EventHandler RowDataChanged;
        public event EventHandler ShowAllColumnEvent;
        public event EventHandler FilterColumnHandler;
        public event EventHandler HideColumnHandler;
        /// <summary>
        /// Raised when the data type combo box returns the "Manual input..." entry, in place of
        /// writing a value.
        /// </summary>
        public event EventHandler OpenRowDetailHandler;
        public event EventHandler RefreshContentHandler;
        /// <summary>
        /// Raised on an overview double-click. The matched SQLItem is passed as sender and the
        /// event args are null.
        /// </summary>
        public event EventHandler OverviewOpenItemEvent;
        /// <summary>
        /// Assigning a new list marks the column cache dirty. Adding to or removing from the
        /// existing list in place does not, so FilteredColumns may keep returning the old result.
        /// </summary>
        public List<ColumnInterface> ResColumns
        {
            get
            {
                return resColumns;
            }
            set
            {
                resColumns = value;
                MarkFilteredColumnsDirty();
            }
        }
        /// <summary>
        /// Empty means no name filter. Assigning a list marks the column cache dirty, like
        /// ResColumns.
        /// </summary>
        private List<string> FilteredColumnNames
        {
            get
            {
                return filteredColumnNames;
            }
            set
            {
                filteredColumnNames = value;
                MarkFilteredColumnsDirty();
            }
        }
        /// <summary>
        /// Header sorts applied in memory by FilteredRows, in list order. The first entry is the
        /// primary key.
        /// </summary>
        private readonly List<HeaderSort> CurrentSorts = new List<HeaderSort>();
        /// <summary>
        /// Rebuilt on every read and never cached, so each access filters and sorts again.
        /// </summary>
        private List<RowInterface> FilteredRows
        {
            get
            {
                List<RowInterface> items;
                // Local filtering runs only when AllowLocalFilter is set and Keyword is non-empty.
                // A row is kept when its raw "column_name" value is non-null and Score against the
                // keyword is non-zero, so rows without that value are dropped.
                if (AllowLocalFilter && !string.IsNullOrEmpty(Keyword))
                {
                    items = ResRows.FindAll(row =>
                    {
                        string column_name = row.Raw("column_name");
                        if (column_name != null && column_name.Score(Keyword) != 0)
                        {
                            return true;
                        }
                        return false;
                    });
                }
                else
                {
                    // Copies the list so the in-place sort below does not reorder ResRows.
                    items = ResRows.ToList();
                }
                // Rows are sorted in memory only when no SortChanged handler is attached and at
                // least one sort is recorded. Columns and directions are paired by position from
                // CurrentSorts.
                if (SortChanged == null && CurrentSorts.Count > 0)
                {
                    List<ColumnInterface> sortCols = CurrentSorts.Columns();
                    List<bool> sortDirections = CurrentSorts.Sorts();
                    items.Sort((l, r) =>
                    {
                        return l.Compare(r, sortCols, sortDirections);
                    });
                }
                return items;
            }
        }
        /// <summary>
        /// Starts true so the first read of FilteredColumns builds the list.
        /// </summary>
        private bool _isFilteredColumnsDirty = true;

        /// <summary>
        /// Cached column list. It is recomputed only after MarkFilteredColumnsDirty or while the
        /// cache field is null.
        /// </summary>
        private List<ColumnInterface> FilteredColumns
        {
            get
            {
                if (!_isFilteredColumnsDirty && _filteredColumnsCache != null)
                {
                    return _filteredColumnsCache;
                }

                // In Structure mode the "new_sequence" column is removed. In every other mode all
                // columns pass this step.
                var handlers = ResColumns.Where(o => Type != RowType.Structure || o.Name != "new_sequence").ToList();

                // A null or empty name list keeps all columns. Otherwise only columns whose Name
                // appears in it remain.
                if (FilteredColumnNames?.Count > 0)
                {
                    handlers = handlers.Where(col => FilteredColumnNames.Contains(col.Name)).ToList();
                }

                // Columns are ordered by the DisplayIndex of the TBTextColumn bound to each one. A
                // column with no grid column goes after those that have one: l present and r
                // absent gives false.CompareTo(true) = -1, so l comes first. Two absent columns
                // compare as equal.
                if (Columns?.Count > 0)
                {
                    var sortedColumns = Columns.OfType<TBTextColumn>().ToDictionary(o => o.Column, o => o.DisplayIndex);
                    handlers.Sort((l, r) =>
                    {
                        bool hasL = sortedColumns.TryGetValue(l, out int indexL);
                        bool hasR = sortedColumns.TryGetValue(r, out int indexR);
                        if (!hasL || !hasR)
                        {
                            return hasR.CompareTo(hasL);
                        }
                        return indexL.CompareTo(indexR);
                    });
                }

                _filteredColumnsCache = handlers;
                _isFilteredColumnsDirty = false;
                return _filteredColumnsCache;
            }
        }


        /// <summary>
        /// An empty keyword turns off local row filtering in FilteredRows.
        /// </summary>
        private string Keyword = "";
        public TableContent()
        {
            // Brushes are set as resource references, so a change to those resources updates the
            // grid without rebuilding it.
            SetResourceReference(DataGrid.RowBackgroundProperty, "DataGridRowBackgroundColorBrush");
            SetResourceReference(DataGrid.AlternatingRowBackgroundProperty, "DataGridAlternatingRowBackgroundColorBrush");

            ColumnWidth = 150;
            CanUserAddRows = false;
            CanUserDeleteRows = false;
            // Columns come from code, not from the DataTable schema.
            AutoGenerateColumns = false;
            EnableRowVirtualization = true;
            EnableColumnVirtualization = true;
            // An AlternationCount of 2 pairs with AlternatingRowBackground to give rows two
            // alternating backgrounds.
            AlternationCount = 2;
            Sorting += SortHandler;
            // FindResource throws if "RowHeaderStyle" cannot be found from this element.
            RowHeaderStyle = (Style)FindResource("RowHeaderStyle");

            // These bindings route the standard copy and paste commands (Ctrl+C, Ctrl+V) to the
            // handlers below.
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Copy, CopyExecuted, CopyCanExecute));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Paste, PasteExecuted, PasteCanExecute));

            UpdateFont();

            VirtualizingPanel.SetIsVirtualizing(this, true);
            // In recycling mode row containers are reused for other items, so per-row visuals must
            // be reset whenever a row loads.
            VirtualizingPanel.SetVirtualizationMode(this, VirtualizationMode.Recycling);
            BeginningEdit += CellBeginEdit;
            SelectionChanged += RowDidChange;
            PreparingCellForEdit += CellDidBeginditing;
            CellEditEnding += CellDidEndEditing;
            MouseRightButtonUp += ShowContextMenu;
            MouseDown += ShowQuickLook;
            PreviewKeyDown += Keydown;
            MouseDoubleClick += RowDoubleClicked;
            CurrentCellChanged += TableContentCurrentCellChanged;
            ItemsSource = Source.DefaultView;

            // The row header shows a 1-based position; index 0 shows 1. It is set again on every
            // load because a recycled row may now hold a different index.
            LoadingRow += (o, e) =>
            {
                e.Row.Header = e.Row.GetIndex() + 1;
            };
            // Enables horizontal scrolling from a tilting mouse wheel and from Shift plus the
            // vertical wheel.
            TiltWheelHorizontalScroller.SetEnableTiltWheelScroll(this, true);
            ScrollViewerHelper.SetShiftWheelScrollsHorizontally(this, true);

        }

        /// <summary>
        /// Acts only in Overview mode with exactly one selected item. Double-clicking any cell
        /// except "comment" looks up the row's raw "name" among DatabaseSv.Tables and raises
        /// OverviewOpenItemEvent for the first table with that name.
        /// </summary>
        private void RowDoubleClicked(object sender, MouseButtonEventArgs e)
        {
            if (Type == RowType.Overview && SelectedItems.Count == 1)
            {
                DataGridCell cell = GetDataGridCell(e.OriginalSource as DependencyObject);
                if (cell != null)
                {
                    RowInterface gridRow = GetRowDataAtGridCell(cell);
                    if (gridRow != null)
                    {
                        ColumnInterface column = GetColumnDataAtGridCell(cell);
                        if (column != null && column.Name != "comment")
                        {
                            string name = gridRow.Raw("name");
                            if (name != null)
                            {
                                foreach (SQLItem table in DatabaseSv.Tables)
                                {
                                    if (table.Name == name)
                                    {
                                        OverviewOpenItemEvent?.Invoke(table, null);
                                        return;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        private void Keydown(object sender, KeyEventArgs e)
        {
            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so
            // Alt+Enter is seen here as Return.
            Key actualKey = e.Key == Key.System ? e.SystemKey : e.Key;
            // Every key other than Tab and Return sets IsModified, including arrows and modifier
            // keys. The combo box handlers read IsModified to decide whether an empty value counts
            // as a change.
            switch (actualKey)
            {
                case Key.Tab:
                case Key.Return:
                    break;
                default:
                    if (actualKey != Key.Return)
                    {
                        IsModified = true;
                    }
                    break;
            }
            // Delete removes rows outside Overview mode, but only when no cell is being edited, so
            // Delete inside a text box still edits its text.
            if (Type != RowType.Overview)
            {
                if (actualKey == Key.Delete && !IsEditing)
                {
                    DeleteRows();
                    return;
                }
            }
            // Ctrl+A selects all rows unless data is still being appended. The key is marked
            // handled either way, so the grid's own select-all does not run.
            if (actualKey == Key.A && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                if (!IsAppendingData)
                {
                    SelectAll();
                }
                e.Handled = true;
                return;
            }
            if (actualKey == Key.Return || actualKey == Key.Return)
            {
                if (sender is System.Windows.Controls.DataGrid dataGrid)
                {
                    // The modifier test uses exact equality, so Ctrl+Shift+Enter does not open
                    // quick look.
                    if (Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        System.Windows.Controls.DataGridCell dataGridCell = CurrentGridCell(dataGrid);
                        if (dataGridCell != null)
                        {
                            ShowQuickLook(dataGridCell, new Point(double.MaxValue, double.MaxValue));
                        }
                    }
                    else
                    {
                        // Alt+Enter opens the quick-set menu for the current cell, but only in
                        // Data or View mode and only when no cell is being edited.
                        if (Keyboard.Modifiers == ModifierKeys.Alt && !IsEditing && (Type == RowType.Data || Type == RowType.View))
                        {
                            DataGridCell dataGridCell2 = CurrentGridCell(dataGrid);
                            if (dataGridCell2 != null)
                            {
                                ShowQuickSetContextMenuAt(dataGridCell2);
                            }
                        }
                        else
                        {
                            // With plain Enter in a cell selection mode, focus first moves down.
                            // After that, an open edit is committed, or otherwise an edit begins.
                            if (dataGrid.SelectionUnit == DataGridSelectionUnit.Cell || dataGrid.SelectionUnit == DataGridSelectionUnit.CellOrRowHeader)
                            {
                                (Keyboard.FocusedElement as System.Windows.UIElement)?.MoveFocus(new TraversalRequest(FocusNavigationDirection.Down));
                            }
                            if (IsEditing)
                            {
                                dataGrid.CommitEdit();
                            }
                            else
                            {
                                dataGrid.BeginEdit();
                            }
                        }
                    }
                    // The key is marked handled so the grid's default Enter handling does not run
                    // as well.
                    e.Handled = true;
                    return;
                }
            }
            else
            {
                // Ctrl+Shift+C copies only the current cell's value, apart from the Copy command,
                // which works on the selection.
                if (e.IsShiftControlOn(Key.C))
                {
                    System.Windows.Controls.DataGridCellInfo dataGridCellInfo = CurrentCell;
                    System.Windows.Controls.DataGridCell dataGridCell3 = FindDataGridCellFromCellInfo(dataGridCellInfo);
                    if (dataGridCell3 != null)
                    {
                        CopyCellValue(dataGridCell3);
                        e.Handled = true;
                        return;
                    }
                }
                // Up or Down with no modifier during an edit commits the edit and starts editing
                // the same column in the next row. The index is clamped, so Up on row 0 keeps
                // newInd at 0 and editing restarts on the same row.
                if (actualKey == Key.Down || actualKey == Key.Up)
                {
                    if (IsEditing && Keyboard.Modifiers == ModifierKeys.None)
                    {
                        DataGridCell dataGridCell = CurrentGridCell(this);
                        if (dataGridCell != null)
                        {
                            DataGridRow dataGridRow = dataGridCell.VisualUpwardSearch<DataGridRow>();
                            if (dataGridRow != null)
                            {
                                int rowInd = GetRowIndexFromGridRow(dataGridRow);
                                int newInd = rowInd;
                                if (actualKey == Key.Up && rowInd > 0)
                                {
                                    newInd = rowInd - 1;
                                }
                                if (actualKey == Key.Down && rowInd < Items.Count - 1)
                                {
                                    newInd = rowInd + 1;
                                }
                                // The current edit is committed before SelectedItem and
                                // CurrentCell change. BeginEdit then acts on the new current cell.
                                Focus();
                                CommitEdit();
                                SelectedItem = Items[newInd];
                                CurrentCell = new DataGridCellInfo(Items[newInd], dataGridCell.Column);
                                BeginEdit();
                                e.Handled = true;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Paste is enabled only when the clipboard text is non-null and has at least one
        /// character.
        /// </summary>
        private void PasteCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            string copiedData = ClipboardHelper.GetText();
            if (copiedData != null)
            {
                e.CanExecute = copiedData.Length > 0;
                return;
            }
            e.CanExecute = false;
        }

        /// <summary>
        /// Paste does nothing in Overview mode. Otherwise it calls PasteRows with null sender and
        /// args.
        /// </summary>
        private void PasteExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (Type == RowType.Overview)
            {
                return;
            }
            PasteRows(null, null);
        }

        /// <summary>
        /// Copy is enabled when at least one item is selected.
        /// </summary>
        private void CopyCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (SelectedItems.Count == 0)
            {
                e.CanExecute = false;
                return;
            }
            e.CanExecute = true;
        }
        private void CopyExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            CopyData(sender, e);
        }

        /// <summary>
        /// The next read of FilteredColumns rebuilds its list instead of returning the cache.
        /// </summary>
        private void MarkFilteredColumnsDirty()
        {
            _isFilteredColumnsDirty = true;
        }

        /// <summary>
        /// Adds a BEFORE/AFTER combo box and an arrow button to the cell grid being built. Choosing
        /// an item passes it to ChangeDataTypeByCombobox, and the arrow button opens the combo
        /// box's drop-down.
        /// </summary>
        private void CustomTriggerTimingCellTemplate(FrameworkElementFactory gridFactory, FrameworkElementFactory gridColumn, FrameworkElementFactory tBlockFactory, string key, ColumnInterface column)
        {
            FrameworkElementFactory comboBox = new FrameworkElementFactory(typeof(ComboBox));
            comboBox.SetValue(Grid.ColumnProperty, 1);
            comboBox.SetValue(Grid.ColumnSpanProperty, 2);
            comboBox.SetValue(ItemsControl.ItemsSourceProperty, new List<string> { "BEFORE", "AFTER" });
            comboBox.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            comboBox.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 22, 0, 0));
            comboBox.SetValue(TextBlock.TextProperty, new Binding(key) { Mode = BindingMode.TwoWay });
            comboBox.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            comboBox.SetValue(Control.BackgroundProperty, Brushes.Transparent);
            comboBox.SetValue(Control.BorderThicknessProperty, new Thickness(0));
            comboBox.SetValue(Control.BorderBrushProperty, Brushes.Transparent);
            comboBox.AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler((o, e) =>
            {
                // The grid row is taken from the combo box's BindingGroup owner. Nothing happens
                // unless that owner is a DataGridRow and the selected item is a string.
                if (o is ComboBox box && box.BindingGroup.Owner is DataGridRow gridRow && box.SelectedItem is string selected)
                {
                    ChangeDataTypeByCombobox(gridRow, column, selected);
                    // Clearing the selection lets choosing the same entry again raise
                    // SelectionChanged once more.
                    box.SelectedItem = null;
                }
            }));
            gridFactory.AppendChild(comboBox);

            // Sets the caller's grid column width to 16 and the text block's left margin to 3.
            gridColumn.SetValue(ColumnDefinition.WidthProperty, new GridLength(16));
            tBlockFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(3, 0, 0, 0));

            // The arrow icon is rotated 45 degrees and placed in grid column 2 by
            // CreateButtonFactory.
            FrameworkElementFactory button = CreateButtonFactory("ComboBoxRightArrowIcon", 45, new Thickness(6, -2, 0, 0));
            button.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((o, e) =>
            {
                // Opens the first ComboBox found among the children of the button's parent Grid,
                // then stops.
                if (o is Button btn && btn.Parent is Grid grid)
                {
                    foreach (object child in grid.Children)
                    {
                        if (child is ComboBox box)
                        {
                            box.IsDropDownOpen = true;
                            return;
                        }
                    }
                }
            }));
            gridFactory.AppendChild(button);
        }

        /// <summary>
        /// Builds a TextBox editing template in grid column 1. Text is right-aligned for numeric
        /// and money columns and centered for bool columns; other columns keep the default
        /// alignment.
        /// </summary>
        private DataTemplate GetEditingCellTemplate(ColumnInterface column)
        {
            DataTemplate template = new DataTemplate();
            FrameworkElementFactory textBox = new FrameworkElementFactory(typeof(TextBox));
            textBox.SetValue(Grid.ColumnProperty, 1);
            textBox.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            textBox.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 0));
            textBox.SetResourceReference(Control.BackgroundProperty, "DataGridRowBackgroundColorBrush");
            template.VisualTree = textBox;
            if (column.IsNumeric() || column.IsMoney())
            {
                textBox.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
            }
            else if (column.IsBool())
            {
                textBox.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
            }
            return template;
        }

        /// <summary>
        /// Builds a flat, transparent Button in grid column 2, 22 units high, showing the named
        /// image resource rotated by the given number of degrees.
        /// </summary>
        private FrameworkElementFactory CreateButtonFactory(string iconName, double rotate, Thickness margin)
        {
            FrameworkElementFactory button = new FrameworkElementFactory(typeof(Button));
            FrameworkElementFactory image = new FrameworkElementFactory(typeof(Image));
            TransformGroup transformGroup = new TransformGroup();
            transformGroup.Children.Add(new RotateTransform(rotate));

            // FindResource throws if the key is missing, and the cast throws if the resource is
            // not a DrawingImage.
            image.SetValue(Image.SourceProperty, (DrawingImage)FindResource(iconName));
            image.SetValue(Control.BackgroundProperty, Brushes.Transparent);
            image.SetValue(FrameworkElement.MarginProperty, margin);
            image.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            image.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            image.SetValue(UIElement.RenderTransformProperty, transformGroup);
            button.AppendChild(image);

            button.SetValue(Grid.ColumnProperty, 2);
            // The foreground comes from the Tag of the nearest enclosing DataGridCell, since
            // ancestor level 1 means the first match.
            button.SetValue(Control.ForegroundProperty, new Binding("Tag")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(DataGridCell), 1)
            });
            button.SetValue(FrameworkElement.MarginProperty, new Thickness(0));
            button.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            button.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            button.SetValue(Control.BackgroundProperty, Brushes.Transparent);
            button.SetValue(Control.BorderThicknessProperty, new Thickness(0));
            button.SetValue(FrameworkElement.HeightProperty, 22d);
            return button;
        }

        private void ChangeDataTypeByCombobox(DataGridRow gridRow, ColumnInterface column, string newValue)
        {
            // "Manual input..." is not stored. It raises OpenRowDetailHandler instead.
            if (newValue == "Manual input...")
            {
                OpenRowDetailHandler?.Invoke(this, null);
                return;
            }
            // The grid row must wrap a DataRowView over a CustomDataRow. If it does not, the
            // method returns without any message.
            if (!(gridRow.DataContext is DataRowView rowView))
            {
                return;
            }
            if (!(rowView.Row is CustomDataRow dataRow))
            {
                return;
            }
            RowInterface row = dataRow.Row;
            if (row == null || column == null)
            {
                Alert.ShowInMain("Can't edit this row", "Error");
                return;
            }
            // The condition groups as equal || (empty && !IsModified), because && binds tighter.
            // For example, "" with IsModified false returns early, while "" after a keystroke goes
            // on and stores null.
            if (newValue == row.LastRaw(column.Index) || string.IsNullOrEmpty(newValue) && !IsModified)
            {
                return;
            }
            // GetQueryTable(null) supplies both the table that receives the update and the row
            // type passed to the undo stack.
            QueryTable queryTable = GetQueryTable(null);
            SQLItem table = queryTable.Table;
            RowType type = queryTable.Type;
            if (table == null)
            {
                Alert.ShowInMain(Localizer.Localized("Cant_detect_table"), Localizer.Localized("Error"));
                // Reloading puts the cell back to the row's stored value after the change is
                // refused.
                ReloadDataRow(dataRow);
                return;
            }
            // This runs before the row is changed; moving it after the update would change the row
            // state it sees.
            DatabaseSv.AddUndoStack(table, type, row, column, ActionType.Modified);
            // String columns store the text as it is, even "" or "NULL". Other columns map "" or
            // any casing of NULL to null. Moment columns send CURRENT_TIMESTAMP or NOW() through
            // UpdateConstant. So "now()" on a numeric column is stored with Update.
            if (column.IsString())
            {
                row.Update(newValue, column.Index);
            }
            else if (newValue == "" || newValue.ToUpper() == "NULL")
            {
                row.Update((string)null, column.Index);
            }
            else if (column.IsMoment() && (newValue.ToUpper() == "CURRENT_TIMESTAMP" || newValue.ToUpper() == "NOW()"))
            {
                row.UpdateConstant(newValue, column.Index);
            }
            else
            {
                row.Update(newValue, column.Index);
            }
            // The row is registered with the table as updated, then reloaded so the grid shows the
            // new value.
            table.AddUpdateRow(type, row);
            ReloadDataRow(dataRow);
            RowDataChanged?.Invoke(this, null);
        }

        /// <summary>
        /// The row and column are resolved from the cell's DataContext and its grid column through
        /// GetColumn.
        /// </summary>
        private void ChangeColumnDefaultByCombobox(DataGridRow gridRow, DataGridCell gridCell, ColumnInterface column, string newValue)
        {
            if (!(gridCell.DataContext is DataRowView rowView))
            {
                return;
            }
            if (!(rowView.Row is CustomDataRow dataRow))
            {
                return;
            }
            RowInterface row = dataRow.Row;
            ColumnInterface col = GetColumn(gridCell.Column);
            if (row == null || col == null)
            {
                Alert.ShowInMain(Localizer.Localized("Cant_edit_this_row"), Localizer.Localized("Error"));
                return;
            }
            QueryTable queryTable = GetQueryTable(null);
            SQLItem table = queryTable.Table;
            RowType type = queryTable.Type;
            if (table == null)
            {
                Alert.ShowInMain(Localizer.Localized("Cant_detect_table"), Localizer.Localized("Error"));
                return;
            }
            // Matching is case-insensitive. "empty", "null", "default" and "now()" write a value,
            // "advanced..." opens an editor, and any other text does nothing.
            switch (newValue.ToLower())
            {
                case "empty":
                case "null":
                case "default":
                case "now()":
                    DatabaseSv.AddUndoStack(table, type, row, col, ActionType.Modified);
                    // "EMPTY" writes an empty string. In Structure mode, NOW() on column_default
                    // goes through Update. Everything else in this group, such as "NULL", goes
                    // through UpdateConstant.
                    if (newValue == "EMPTY")
                    {
                        row.Update("", col.Index);
                    }
                    else if (type == RowType.Structure && col.Name == "column_default" && (newValue.ToUpper() == "CURRENT_TIMESTAMP" || newValue.ToUpper() == "NOW()"))
                    {
                        row.Update(newValue, col.Index);
                    }
                    else
                    {
                        row.UpdateConstant(newValue, col.Index);
                    }
                    table.AddUpdateRow(type, row);
                    ReloadDataRow(dataRow);
                    RowDataChanged?.Invoke(this, null);
                    break;
                // The advanced editor receives the column, the row and the table directly. Here
                // the parent window is dimmed until it closes and no undo entry is pushed.
                case "advanced...":
                    Window parent = Window.GetWindow(this);
                    parent.Opacity = 0.75;
                    new ColumnDefaultWindow(col, row, table, DatabaseSv, delegate { parent.Opacity = 1; })
                    {
                        // The popup is placed below the clicked cell with a horizontal offset of
                        // 0.
                        ParentWindow = parent
                    }.ShowAt(gridCell, 0, VerticalPopupPosition.Bottom);
                    break;
            }
        }

        /// <summary>
        /// Uses the same guards and early return as ChangeDataTypeByCombobox but has no "Manual
        /// input..." entry and no string-column case. "" or NULL becomes null, the exact text
        /// "DEFAULT" goes through UpdateConstant, and any other value is stored as it is.
        /// </summary>
        private void ChangeUserDefinedTypeByCombobox(DataGridRow gridRow, ColumnInterface column, string newValue)
        {
            if (!(gridRow.DataContext is DataRowView rowView))
            {
                return;
            }
            if (!(rowView.Row is CustomDataRow dataRow))
            {
                return;
            }
            RowInterface row = dataRow.Row;
            if (row == null || column == null)
            {
                Alert.ShowInMain("Can't edit this row", "Error");
                return;
            }
            if (newValue == row.LastRaw(column.Index) || string.IsNullOrEmpty(newValue) && !IsModified)
            {
                return;
            }
            QueryTable queryTable = GetQueryTable(null);
            SQLItem table = queryTable.Table;
            RowType type = queryTable.Type;
            if (table == null)
            {
                Alert.ShowInMain(Localizer.Localized("Cant_detect_table"), Localizer.Localized("Error"));
                ReloadDataRow(dataRow);
                return;
            }
            DatabaseSv.AddUndoStack(table, type, row, column, ActionType.Modified);
            // For example, "null" becomes null here, while "default" in lower case is stored as
            // the literal text.
            if (newValue == "" || newValue.ToUpper() == "NULL")
            {
                row.Update((string)null, column.Index);
            }
            else if (newValue == "DEFAULT")
            {
                row.UpdateConstant(newValue, column.Index);
            }
            else
            {
                row.Update(newValue, column.Index);
            }
            // The same order as in the data type handler: register the row with the table, reload
            // it, then raise RowDataChanged.
            table.AddUpdateRow(type, row);
            ReloadDataRow(dataRow);
            RowDataChanged?.Invoke(this, null);
        }
    }
}
