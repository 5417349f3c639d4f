/*
 * Sets up a virtualized WPF DataGrid for SQL result rows. InitTableContent applies styles,
 * copy/paste and select-all bindings, keyboard and mouse handlers, pixel-based row recycling, and
 * binds SourceRows as the items source; the Loaded handler repeats the scroll settings once the
 * template's ScrollViewer exists. Font settings drive row height, column header height, the corner
 * button's icon size and the row header width, and these are recomputed when FontSize or
 * HeadersVisibility changes. Column widths come either from a cached layout keyed by name, type
 * and index, used only when every current column has an entry, or from measuring text in the first
 * ResRows up to a sample limit. BuildOptions records current widths and display positions under
 * the same keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Context;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using Mouse = System.Windows.Input.Mouse;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// Virtualized version of TableContent using Data Grid with real row virtualization.
    /// </summary>
    public partial class VirtualTableContent : DataGrid, PluginDelegate
    {
        /// <summary>
        /// Runs once at construction. Scroll virtualization and deferred scrolling are applied here
        /// and again in TableContentRealScrollLoaded, because the inner ScrollViewer can only be
        /// found after the template is applied.
        /// </summary>
        private void InitTableContent()
        {
            // Default colors
            SetResourceReference(RowBackgroundProperty, "DataGridRowBackgroundColorBrush");
            SetResourceReference(AlternatingRowBackgroundProperty, "DataGridAlternatingRowBackgroundColorBrush");

            // Default init values
            ColumnWidth = 150;
            CanUserAddRows = false;
            CanUserDeleteRows = false;
            CanUserResizeRows = false;
            AutoGenerateColumns = false;
            EnableRowVirtualization = true;
            EnableColumnVirtualization = true;
            AlternationCount = 2;
            System.Windows.Media.TextOptions.SetTextFormattingMode(this, System.Windows.Media.TextFormattingMode.Display);
            // Column header sorting goes through SortHandler rather than only the grid's default
            // sort.
            Sorting += SortHandler;

            // Mouse handle
            AddHandler(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(PreviewMouseLeftButtonDownForHeaderResize), true);
            ApplyFastContainerStyles();
            ApplyResetColumnLayoutButtonStyle();

            // Copy & Paste
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Copy, CopyExecuted, CopyCanExecute));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Paste, PasteExecuted, PasteCanExecute));
            // The grid's SelectAllCommand, which the top-left corner button invokes, is redirected
            // to reset column widths. Keyboard select-all is handled separately in Keydown.
            CommandBindings.Add(new CommandBinding(SelectAllCommand, ExecuteSelectAllCommand, CanExecuteSelectAllCommand));
            // During construction the corner button is usually not realized yet, so this may find
            // nothing; the Loaded handler calls it again.
            RefreshResetColumnLayoutButtonVisibility();

            // Font
            UpdateFont();

            // Real virtualization
            VirtualizingPanel.SetIsVirtualizing(this, true);
            VirtualizingPanel.SetVirtualizationMode(this, VirtualizationMode.Recycling);
            ConfigureRealScrollVirtualization();
            DisableDeferredScrolling();

            // Cell events
            BeginningEdit += CellBeginEdit;
            SelectionChanged += RowDidChange;
            PreparingCellForEdit += CellDidBeginditing;
            CellEditEnding += CellDidEndEditing;

            // ContextMenu
            MouseRightButtonUp += ShowContextMenu;

            // Quick look
            MouseDown += ShowQuickLook;
            PreviewKeyDown += Keydown;

            // Double Click
            MouseDoubleClick += RowDoubleClicked;
            CurrentCellChanged += TableContentCurrentCellChanged;

            // Bind Datasource
            ItemsSource = SourceRows;

            // With Recycling mode, row containers are reused for other items, so the row number
            // header has to be rewritten each time a row is loaded.
            LoadingRow += TableContentLoadingRow;
            TiltWheelHorizontalScroller.SetEnableTiltWheelScroll(this, true);
            ScrollViewerHelper.SetShiftWheelScrollsHorizontally(this, true);

            // Buffer Append
            AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(TableContentScrollChanged), true);
            AddHandler(System.Windows.Controls.Primitives.Thumb.DragStartedEvent, new System.Windows.Controls.Primitives.DragStartedEventHandler(TableContentThumbDragStarted), true);
            AddHandler(System.Windows.Controls.Primitives.Thumb.DragCompletedEvent, new System.Windows.Controls.Primitives.DragCompletedEventHandler(TableContentThumbDragCompleted), true);
            Loaded += TableContentRealScrollLoaded;
            Unloaded += TableContentUnloaded;
        }

        /// <summary>
        /// Keeps derived sizes in step with two properties. A HeadersVisibility change resizes or
        /// clears row headers and decides whether the corner button can show. A FontSize change
        /// recomputes row height and column header height; row header width is not re-measured
        /// here.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if (e.Property == HeadersVisibilityProperty)
            {
                RefreshRowHeaderState();
                RefreshResetColumnLayoutButtonVisibility();
            }
            else if (e.Property == TextBlock.FontSizeProperty)
            {
                RowHeight = ActualRowHeight();
                ColumnHeaderHeight = ActualColumnHeaderHeight();
                UpdateResetColumnLayoutButtonIconSize();
            }
        }

        private void ApplyFastContainerStyles()
        {
            // FindResource throws when neither style key exists, whereas the row style below is
            // simply left unchanged when missing.
            RowHeaderStyle = TryFindResource("VirtualTableContentRowHeaderStyle") as Style ?? (Style)FindResource("RowHeaderStyle");

            if (TryFindResource("VirtualTableContentRowStyle") is Style virtualRowStyle)
            {
                RowStyle = virtualRowStyle;
            }
        }

        /// <summary>
        /// Stores the style under DataGridSelectAllButtonStyleKey in this grid's own Resources, so
        /// only this grid's corner button takes the reset-layout look. Nothing changes if the style
        /// resource is absent.
        /// </summary>
        private void ApplyResetColumnLayoutButtonStyle()
        {
            if (TryFindResource(ResetColumnLayoutButtonStyleResourceKey) is Style style)
            {
                Resources[DataGridSelectAllButtonStyleKey] = style;
            }
        }

        private void RefreshResetColumnLayoutButtonVisibility()
        {
            // The corner button sits where the row and column headers meet, so it is shown only
            // when both header kinds are visible and at least one column exists.
            bool canShow = Columns.Count > 0
                           && HeadersVisibility.HasFlag(DataGridHeadersVisibility.Column)
                           && HeadersVisibility.HasFlag(DataGridHeadersVisibility.Row);
            CanShowResetColumnLayoutButton = canShow;
            SetResetColumnLayoutButtonVisibility(canShow ? Visibility.Visible : Visibility.Collapsed);
        }

        private void HideResetColumnLayoutButton()
        {
            // Unlike RefreshResetColumnLayoutButtonVisibility, this clears
            // CanShowResetColumnLayoutButton regardless of columns and header settings.
            CanShowResetColumnLayoutButton = false;
            SetResetColumnLayoutButtonVisibility(Visibility.Collapsed);
        }

        private void SetResetColumnLayoutButtonVisibility(Visibility visibility)
        {
            // If the button is not in the visual tree yet, visibility is left alone; it is set
            // again on a later refresh.
            Button button = FindResetColumnLayoutButton();
            if (button != null)
            {
                UpdateResetColumnLayoutButtonIconSize();
                button.Visibility = visibility;
            }
        }

        private Button FindResetColumnLayoutButton()
        {
            // The cached button is reused only while its Tag still equals
            // ResetColumnLayoutButtonTag; otherwise every descendant Button is searched.
            string oldTag = ResetColumnLayoutButton?.Tag as string;
            if (oldTag != null && oldTag == ResetColumnLayoutButtonTag)
            {
                return ResetColumnLayoutButton;
            }

            foreach (Button button in this.FindChildrens<Button>())
            {
                string tag = button.Tag as string;
                if (tag != null && tag == ResetColumnLayoutButtonTag)
                {
                    ResetColumnLayoutButton = button;
                    // A newly found button invalidates the cached icon, which belonged to the
                    // previous button instance.
                    ResetColumnLayoutButtonIcon = null;
                    return button;
                }
            }

            return null;
        }

        private void UpdateResetColumnLayoutButtonIconSize()
        {
            Image icon = FindResetColumnLayoutButtonIcon();
            if (icon != null)
            {
                // Icon edge is max(12, ceil(FontSize)); for example FontSize 13.5 gives 14 and
                // FontSize 9 gives 12.
                double size = ActualResetColumnLayoutButtonIconSize();
                icon.Width = size;
                icon.Height = size;
            }
        }

        /// <summary>
        /// Looks up the icon in this order: the cached Image, the template part named "Icon", then
        /// the first Image found below the button. The result is cached until
        /// FindResetColumnLayoutButton finds a new button.
        /// </summary>
        private Image FindResetColumnLayoutButtonIcon()
        {
            if (ResetColumnLayoutButtonIcon != null)
            {
                return ResetColumnLayoutButtonIcon;
            }

            Button button = FindResetColumnLayoutButton();
            if (button == null)
            {
                return null;
            }

            // ApplyTemplate makes sure the template's visual tree exists before FindName looks
            // inside it.
            button.ApplyTemplate();
            if (button.Template?.FindName("Icon", button) is Image templateIcon)
            {
                ResetColumnLayoutButtonIcon = templateIcon;
                return templateIcon;
            }

            Image visualIcon = ViewUtils.VisualDownwardSearch<Image>(button);
            if (visualIcon != null)
            {
                ResetColumnLayoutButtonIcon = visualIcon;
                return visualIcon;
            }

            return null;
        }

        private void CanExecuteSelectAllCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            // Marking CanExecute handled keeps the grid's own select-all logic from deciding, so
            // the corner button is always enabled.
            e.CanExecute = true;
            e.Handled = true;
        }

        private void ExecuteSelectAllCommand(object sender, ExecutedRoutedEventArgs e)
        {
            // Widths are reset but no rows are selected.
            ResetColumnWidths();
            e.Handled = true;
        }

        private void TableContentRealScrollLoaded(object sender, RoutedEventArgs e)
        {
            // By Loaded the template is applied, so the ScrollViewer can be found and cached for
            // DisableDeferredScrolling and the scroll handlers.
            RealScrollViewer = this.VisualDownwardSearch<ScrollViewer>();
            ConfigureRealScrollVirtualization();
            DisableDeferredScrolling();
            RefreshResetColumnLayoutButtonVisibility();
        }

        private void TableContentUnloaded(object sender, RoutedEventArgs e)
        {
            // Aborts a dispatcher operation still queued from the end of a thumb drag so it does
            // not run while the grid is unloaded, and clears the drag flag so a later reload does
            // not start in a dragging state.
            PostThumbDragInvalidateOperation?.Abort();
            PostThumbDragInvalidateOperation = null;
            IsScrollBarThumbDragging = false;
        }

        private void ConfigureRealScrollVirtualization()
        {
            // Real virtualization keeps only visible rows/cells realized.
            // CanContentScroll must stay true; false uses a different scrolling model.
            ScrollViewer.SetCanContentScroll(this, true);
            VirtualizingPanel.SetIsVirtualizing(this, true);
            VirtualizingPanel.SetVirtualizationMode(this, VirtualizationMode.Recycling);
            // Pixel scroll units with a cache length of 0 realize only the rows inside the
            // viewport, with no extra rows above or below.
            VirtualizingPanel.SetScrollUnit(this, ScrollUnit.Pixel);
            VirtualizingPanel.SetCacheLength(this, new VirtualizationCacheLength(0));
            VirtualizingPanel.SetCacheLengthUnit(this, VirtualizationCacheLengthUnit.Pixel);
        }

        private void DisableDeferredScrolling()
        {
            // Force an immediate scrollbar update instead of a deferred one.
            SetValue(ScrollViewer.IsDeferredScrollingEnabledProperty, false);
            // RealScrollViewer is filled lazily; before the template exists this is null and only
            // the grid-level property is set.
            ScrollViewer viewer = RealScrollViewer ?? this.VisualDownwardSearch<ScrollViewer>();
            RealScrollViewer = viewer;
            viewer?.SetValue(ScrollViewer.IsDeferredScrollingEnabledProperty, false);
        }

        private void TableContentLoadingRow(object sender, DataGridRowEventArgs e)
        {
            int index = e.Row.GetIndex();
            // Row numbers are 1-based, so item index 0 shows "1". With row headers hidden, a null
            // header reserves no width.
            e.Row.Header = ShouldShowRowHeaders ? (index + 1) : (object)null;
        }

        /// <summary>
        /// Open overview item on table or view
        /// </summary>
        private void RowDoubleClicked(object sender, MouseButtonEventArgs e)
        {
            // Runs only for overview tables with exactly one selected row, and only when the
            // double-click hits a cell outside the "comment" column. The row's raw "name" value is
            // matched against DatabaseSv.Tables; the first matching item is passed as the sender
            // of OverviewOpenItemEvent with null args. If nothing matches, nothing happens.
            if (Type == RowType.Overview)
            {
                if (this.SelectedItems.Count == 1)
                {
                    DependencyObject originalSource = e.OriginalSource as DependencyObject;
                    if (originalSource != null)
                    {
                        DataGridCell cell = GetDataGridCell(originalSource);
                        if (cell != null)
                        {
                            RowInterface row = GetRowDataAtGridCell(cell);
                            if (row != null)
                            {
                                ColumnInterface column = GetColumnDataAtGridCell(cell);
                                if (column != null)
                                {
                                    if (column.Name != "comment")
                                    {
                                        string rowName = row.Raw("name");
                                        if (rowName != null)
                                        {
                                            foreach (SQLItem item in DatabaseSv.Tables)
                                            {
                                                if (item.Name == rowName)
                                                {
                                                    EventHandler handler = OverviewOpenItemEvent;
                                                    handler?.Invoke(item, null);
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
        /// Handle keyboard events
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Keydown(object sender, KeyEventArgs e)
        {
            // With Alt held, WPF reports Key.System and puts the actual key in SystemKey.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            // Every key except Tab and Return sets IsModified, including arrows, modifiers and
            // copy shortcuts.
            switch (key)
            {
                case Key.Tab:
                case Key.Return:
                    break;
                default:
                    IsModified = true;
                    break;
            }
            // Delete removes rows only when no cell is being edited, so inside a cell editor it
            // still deletes text. Overview tables never delete rows.
            if (Type != RowType.Overview && key == Key.Delete && IsEditing == false)
            {
                DeleteRows();
                e.Handled = true;
                return;
            }
            // Select-all is skipped while rows are being appended or are still pending. The key is
            // marked handled in both cases so the grid's own Ctrl+A handling never runs.
            if (key == Key.A && ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control))
            {
                if (!IsAppendingData && !HasPendingAppendData)
                {
                    this.SelectAll();
                }
                e.Handled = true;
                return;
            }
            else if (key == Key.Return || key == Key.Enter)
            {
                // Enter is handled only when the sender is a DataGrid. Ctrl+Enter opens quick look
                // on the current cell. Alt+Enter opens the quick-set menu for Data and View tables
                // when not editing. Otherwise, in cell selection modes focus first moves down one
                // cell, then an active edit is committed or a new one is begun.
                DataGrid sen = sender as DataGrid;
                if (sen != null)
                {
                    if (Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        DataGridCell gridCell = CurrentGridCell(sen);
                        if (gridCell != null)
                        {
                            this.ShowQuickLook(gridCell, new Point(double.MaxValue, double.MaxValue));
                        }
                    }
                    else
                    {
                        if (Keyboard.Modifiers == ModifierKeys.Alt && IsEditing == false && (Type == RowType.Data || Type == RowType.View))
                        {
                            DataGridCell gridCell = CurrentGridCell(sen);
                            if (gridCell != null)
                            {
                                this.ShowQuickSetContextMenuAt(gridCell);
                            }
                        }
                        else
                        {
                            if (sen.SelectionUnit == DataGridSelectionUnit.Cell || sen.SelectionUnit == DataGridSelectionUnit.CellOrRowHeader)
                            {
                                var keyboardFocus = Keyboard.FocusedElement as UIElement;
                                keyboardFocus?.MoveFocus(new TraversalRequest(FocusNavigationDirection.Down));
                            }
                            if (IsEditing)
                            {
                                sen.CommitEdit();
                            }
                            else
                            {
                                sen.BeginEdit();
                            }
                        }
                    }
                    e.Handled = true;
                    return;
                }
            }
            else if (KeyboardExtension.IsShiftControlOn(e, Key.C))
            {
                // shift control C to copy as csv
                DataGridCellInfo info = CurrentCell;
                // With virtualization, a current cell scrolled out of view has no container, so
                // this is null and Shift+Ctrl+C falls through unhandled.
                DataGridCell gridCell = FindDataGridCellFromCellInfo(info);
                if (gridCell != null)
                {
                    this.CopyCellValue(gridCell);
                    e.Handled = true;
                    return;
                }
            }
            else if (key == Key.Down || key == Key.Up)
            {
                // Only while editing with no modifiers, Up and Down carry the edit to the same
                // column in the adjacent row. At the first row with Up, or the last with Down, the
                // target equals the current row, so the edit is committed and restarted on the
                // same cell.
                if (IsEditing && Keyboard.Modifiers == ModifierKeys.None)
                {
                    DataGridCell cell = CurrentGridCell(this);
                    if (cell != null)
                    {
                        DataGridRow row = cell.VisualUpwardSearch<DataGridRow>();
                        if (row != null)
                        {
                            int currentRow = GetRowIndexFromGridRow(row);
                            int targetRow = currentRow;
                            if (key == Key.Up && currentRow > 0)
                            {
                                targetRow = currentRow - 1;
                            }
                            if (key == Key.Down && currentRow < this.Items.Count - 1)
                            {
                                targetRow = currentRow + 1;
                            }
                            int currentColumn = this.Columns.IndexOf(cell.Column);
                            // Also guards against GetRowIndexFromGridRow or IndexOf returning a
                            // value outside Items or Columns, for example -1 for a column not in
                            // Columns.
                            if (targetRow < 0 || targetRow >= this.Items.Count || currentColumn < 0 || currentColumn >= this.Columns.Count)
                                return;
                            // Focus moves to the grid before committing, so the edit is committed
                            // before the selection and current cell move to the target row.
                            this.Focus();
                            CommitEdit();
                            this.SelectedItem = this.Items[targetRow];
                            CurrentCell = new DataGridCellInfo(this.Items[targetRow], this.Columns[currentColumn]);
                            BeginEdit();
                            e.Handled = true;
                        }
                    }
                }
            }
        }

        private void PasteCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Paste is enabled only for non-empty clipboard text; both null and an empty string
            // disable it.
            string text = ClipboardHelper.GetText();
            if (text != null)
            {
                e.CanExecute = text.Length > 0;
            }
            else
            {
                e.CanExecute = false;
            }
        }

        private void PasteExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Overview tables never accept pasted rows.
            if (Type == RowType.Overview)
            {
                return;
            }
            PasteRows();
        }

        private void CopyCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Copy needs at least one selected row.
            if (SelectedItems.Count == 0)
            {
                e.CanExecute = false;
            }
            else
            {
                e.CanExecute = true;
            }
        }

        private void CopyExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            this.CopyData(sender, e);
        }

        /// <summary>
        /// Update the font of current table
        /// </summary>
        public void UpdateFont()
        {
            // The font stretch is derived from the weight setting string, since no separate
            // stretch setting is read.
            string dataFontName = AppDelegate.AppSetting.GetDataFontFamily();
            string dataFontStyle = AppDelegate.AppSetting.GetDataFontStyle();
            string dataFontWeight = AppDelegate.AppSetting.GetDataFontWeight();
            float dataFontSize = AppDelegate.AppSetting.GetDataFontSize();
            FontFamily = FontUtils.GetSafeFontFamily(dataFontName);
            FontSize = dataFontSize;
            FontStyle = SystemService.GetFontStyle(dataFontStyle);
            FontWeight = SystemService.GetFontWeight(dataFontWeight);
            FontStretch = SystemService.GetFontStretch(dataFontWeight);
            RowHeight = ActualRowHeight();
            ColumnHeaderHeight = ActualColumnHeaderHeight();
            UpdateResetColumnLayoutButtonIconSize();
            // Resetting the cached digit count forces the row header width to be re-measured with
            // the new font, even when the row count still has the same number of digits.
            LastAutoRowHeaderWidthDigitCount = 0;
            RefreshRowHeaderState();
        }

        private int ActualRowHeight()
        {
            // Truncates FontSize + 12 to an int; FontSize 13.5 gives a row height of 25.
            return (int)(FontSize + 12);
        }

        private double ActualColumnHeaderHeight()
        {
            // FontSize 13.5 gives ceil(25.5) = 26; any FontSize of 12 or less gives the 24
            // minimum.
            return Math.Max(24, Math.Ceiling(FontSize + 12));
        }

        private double ActualResetColumnLayoutButtonIconSize()
        {
            return Math.Max(12, Math.Ceiling(FontSize));
        }

        private bool ShouldShowRowHeaders
        {
            get
            {
                // True when HeadersVisibility includes the Row flag, which is the case for both
                // Row and All.
                return (HeadersVisibility & DataGridHeadersVisibility.Row) == DataGridHeadersVisibility.Row;
            }
        }

        private void RefreshRowHeaderState()
        {
            LastAutoRowHeaderWidthDigitCount = 0;
            if (!ShouldShowRowHeaders)
            {
                RowHeaderWidth = 0;
                ClearRealizedRowHeaders();
                return;
            }

            // Sizes the header for the larger of the bound rows plus rows still pending append, or
            // the full ResRows count, so the width already fits numbers that are not displayed
            // yet.
            UpdateRowHeaderWidthForRows(Math.Max(SourceRows.Count + PendingAppendRowCount, ResRows.Count));
            UpdateRealizedRowHeaderContent();
        }

        private void ClearRealizedRowHeaders()
        {
            // A DataGrid.RowHeaderWidth setter does not update rows that already exist.
            // Set headers to null so an explicit RowHeaderWidth of 0 reserves no width.
            foreach (DataGridRow row in this.FindChildrens<DataGridRow>())
            {
                row.Header = null;
            }
        }

        private void UpdateRealizedRowHeaderContent()
        {
            // Only realized rows are visited; rows created later are numbered by
            // TableContentLoadingRow.
            foreach (DataGridRow row in this.FindChildrens<DataGridRow>())
            {
                int index = row.GetIndex();
                // A row not yet attached to an item reports -1 and gets no header.
                row.Header = index >= 0 ? (index + 1) : (object)null;
            }
        }

        private void UpdateRowHeaderWidthForRows(int rowCount)
        {
            if (!ShouldShowRowHeaders)
            {
                RowHeaderWidth = 0;
                return;
            }

            // At least 3 digits are measured: 42 rows measures "999" and 12345 rows measures
            // "99999". Widening happens only when the count gains a digit.
            int digitCount = Math.Max(3, Math.Max(1, rowCount).ToString(CultureInfo.InvariantCulture).Length);
            // Skips re-measuring when the digit count is unchanged and the current width is a
            // finite positive number.
            if (digitCount == LastAutoRowHeaderWidthDigitCount && RowHeaderWidth > 0 && !double.IsNaN(RowHeaderWidth) && !double.IsInfinity(RowHeaderWidth))
            {
                return;
            }

            string measuredText = new string('9', digitCount);
            double textWidth = ViewUtils.TextWidth(measuredText, FontFamily, FontStyle, FontWeight, FontStretch, FontSize);
            // Adds 18 to the measured text width and rounds up to a whole pixel.
            RowHeaderWidth = Math.Ceiling(textWidth + 18);
            LastAutoRowHeaderWidthDigitCount = digitCount;
        }

        public Dictionary<string, object> BuildOptions()
        {
            // Only TBTextColumn columns with column data appear, keyed by ColumnSizeCacheKey,
            // which is the same key TryRestoreCachedColumnLayout looks up.
            Dictionary<string, object> options = new Dictionary<string, object>();
            options["columnSize"] = BuildCurrentColumnSizes();
            options["columnPosition"] = BuildCurrentColumnPositions();
            return options;
        }

        private Dictionary<string, DataGridLength> BuildCurrentColumnSizes()
        {
            Dictionary<string, DataGridLength> sizes = new Dictionary<string, DataGridLength>();
            foreach (DataGridColumn column in Columns)
            {
                if (column is TBTextColumn myColumn)
                {
                    ColumnInterface columnData = myColumn.Column;
                    if (columnData != null)
                    {
                        string key = ColumnSizeCacheKey(columnData);
                        // Stores the rendered ActualWidth, so star or auto widths come back as
                        // fixed pixel widths.
                        sizes[key] = column.ActualWidth;
                    }
                }
            }
            return sizes;
        }

        private Dictionary<string, int> BuildCurrentColumnPositions()
        {
            Dictionary<string, int> positions = new Dictionary<string, int>();
            foreach (DataGridColumn column in Columns)
            {
                if (column is TBTextColumn myColumn)
                {
                    ColumnInterface columnData = myColumn.Column;
                    if (columnData != null)
                    {
                        string key = ColumnSizeCacheKey(columnData);
                        positions[key] = column.DisplayIndex;
                    }
                }
            }
            return positions;
        }

        private static string ColumnSizeCacheKey(ColumnInterface column)
        {
            // For example a column named "id" at index 0 gives "id.<Type>.0", so two columns with
            // the same name but a different type or index get separate entries.
            return $"{column.Name}.{column.Type}.{column.Index}";
        }

        private void ResetInitialColumnWidthSampling(bool finalized)
        {
            // Passing finalized as true stops any further sampling, because
            // UpdateInitialColumnWidthSampling returns early once InitialColumnWidthFinalized is
            // set.
            InitialColumnWidthMaxByKey.Clear();
            InitialColumnWidthSampledRows = 0;
            InitialColumnWidthFinalized = finalized;
        }

        private void FinalizeInitialColumnWidthSampling()
        {
            InitialColumnWidthFinalized = true;
        }

        /// <summary>
        /// Positions and sizes are checked separately, so order can be restored without sizes and
        /// the reverse. The result is true only when sizes were applied; orderedColumns stays the
        /// input list unless every position is cached.
        /// </summary>
        private bool TryRestoreCachedColumnLayout(List<DataGridColumn> columns, out List<DataGridColumn> orderedColumns)
        {
            orderedColumns = columns;

            bool hasCachedSizes = HasCachedColumnValues(columns, CachedColumnSize);
            if (HasCachedColumnValues(columns, CachedColumnPosition))
            {
                // OrderBy is stable, so columns with the same cached position keep their input
                // order.
                orderedColumns = columns
                    .OrderBy(column => TryGetColumnCacheKey(column, out string key) ? CachedColumnPosition[key] : column.DisplayIndex)
                    .ToList();
            }

            if (hasCachedSizes)
            {
                foreach (DataGridColumn column in orderedColumns)
                {
                    if (TryGetColumnCacheKey(column, out string key))
                    {
                        DataGridLength size = CachedColumnSize[key];
                        // Restored widths above 1500 are replaced by a fixed 1500 pixels.
                        if (size.Value > 1500)
                        {
                            column.Width = 1500;
                        }
                        else
                        {
                            column.Width = size;
                        }
                    }
                }
            }

            return hasCachedSizes;
        }

        private static bool HasCachedColumnValues<T>(List<DataGridColumn> columns, Dictionary<string, T> cache)
        {
            // Whole-table restore requires a complete cached value for every current column.
            // A missing or stale key (e.g. schema changed) would otherwise leave that column
            // at its old or auto width.
            if (cache.Count != columns.Count)
            {
                // The count check rejects a cache with fewer or with more entries; for example 5
                // columns against 6 cached keys fails even if all 5 keys are present.
                return false;
            }

            foreach (DataGridColumn column in columns)
            {
                // A single column that is not a TBTextColumn, or that has no column data, makes
                // the whole check fail.
                if (!TryGetColumnCacheKey(column, out string columnKey) || !cache.ContainsKey(columnKey))
                {
                    return false;
                }
            }
            return true;
        }

        private static bool TryGetColumnCacheKey(DataGridColumn column, out string key)
        {
            if (column is TBTextColumn myColumn)
            {
                ColumnInterface columnData = myColumn.Column;
                if (columnData != null)
                {
                    key = ColumnSizeCacheKey(columnData);
                    return true;
                }
            }

            // Callers must check the return value; an empty key never matches the caches.
            key = string.Empty;
            return false;
        }

        private void InitializeInitialColumnWidthSampling()
        {
            // The seed is taken once per sampling run; later passes keep the maxima gathered so
            // far until ResetInitialColumnWidthSampling clears them.
            if (InitialColumnWidthMaxByKey.Count > 0 || Columns.Count == 0)
            {
                return;
            }

            foreach (DataGridColumn dataColumn in Columns)
            {
                if (dataColumn is TBTextColumn myColumn)
                {
                    ColumnInterface column = myColumn.Column;
                    if (column != null)
                    {
                        string key = ColumnSizeCacheKey(column);
                        InitialColumnWidthMaxByKey[key] = CalculateInitialColumnHeaderWidth(dataColumn, column);
                    }
                }
            }
        }

        private double CalculateInitialColumnHeaderWidth(DataGridColumn dataColumn, ColumnInterface column)
        {
            // A null or empty header is measured as "EMPTY", so a column is never seeded with zero
            // header width.
            string headerText = dataColumn.Header?.ToString() ?? "EMPTY";
            if (headerText.Length == 0)
            {
                headerText = "EMPTY";
            }

            double headerWidth = ViewUtils.TextWidth(headerText, FontFamily, FontStyle, FontWeight, FontStretch, FontSize);
            // AppendDrainIdleBudgetMs is subtracted here and added back in
            // ApplyInitialColumnWidths. When the base width wins, the final width becomes
            // ceil(CalculateInitialColumnWidth).
            double baseWidth = CalculateInitialColumnWidth(dataColumn, column) - AppendDrainIdleBudgetMs;
            return Math.Max(headerWidth, baseWidth);
        }

        private void UpdateInitialColumnWidthSampling(bool forceFinalize)
        {
            if (InitialColumnWidthFinalized || Columns.Count == 0)
            {
                return;
            }

            // A fixed header width overrides all measuring: every column gets FixedHeaderWidth and
            // sampling ends immediately.
            if (IsFixedHeaderWidth)
            {
                foreach (DataGridColumn column in Columns)
                {
                    column.Width = FixedHeaderWidth;
                }
                FinalizeInitialColumnWidthSampling();
                return;
            }

            InitializeInitialColumnWidthSampling();
            // Sampling is incremental. With 30 rows in ResRows and a higher limit, rows 0–29 are
            // measured and sampling stays open; a later call with 80 rows measures only rows 30
            // onward.
            int rowsToSample = Math.Min(ResRows.Count, InitialColumnWidthSampleRowLimit);
            for (int rowIndex = InitialColumnWidthSampledRows; rowIndex < rowsToSample; rowIndex++)
            {
                RowInterface row = ResRows[rowIndex];
                foreach (DataGridColumn dataColumn in Columns)
                {
                    if (dataColumn is TBTextColumn myColumn)
                    {
                        ColumnInterface column = myColumn.Column;
                        if (column != null)
                        {
                            string key = ColumnSizeCacheKey(column);
                            double requiredWidth = MeasureInitialColumnCellWidth(row, column);
                            if (!InitialColumnWidthMaxByKey.TryGetValue(key, out double currentMax) || currentMax < requiredWidth)
                            {
                                // A single cell counts for at most 500, but a header-based seed
                                // above 500 is not capped.
                                InitialColumnWidthMaxByKey[key] = requiredWidth > 500
                                    ? 500
                                    : requiredWidth;
                            }
                        }
                    }
                }
            }

            InitialColumnWidthSampledRows = rowsToSample;
            // Widths are applied after every pass, so columns can widen as more rows arrive.
            ApplyInitialColumnWidths();

            // Sampling finalizes when the caller forces it or when the row limit has been reached;
            // otherwise later calls continue from InitialColumnWidthSampledRows.
            if (forceFinalize || InitialColumnWidthSampledRows >= InitialColumnWidthSampleRowLimit)
            {
                FinalizeInitialColumnWidthSampling();
            }
        }

        private double MeasureInitialColumnCellWidth(RowInterface row, ColumnInterface column)
        {
            // The value is read by column index. An empty or null value is measured as "EMPTY",
            // and only the first 500 characters of long text are measured.
            string text = row.Raw(column.Index);
            string measuredText = text == null || text.Length == 0 ? "EMPTY" : text;
            if (measuredText.Length > 500)
            {
                measuredText = measuredText.Substring(0, 500);
            }

            double measuredWidth = ViewUtils.TextWidth(measuredText, FontFamily, FontStyle, FontWeight, FontStretch, FontSize);
            // Columns matching NeedsInitialColumnActionPadding are measured
            // AppendDrainIdleBudgetMs wider.
            if (NeedsInitialColumnActionPadding(column))
            {
                measuredWidth += AppendDrainIdleBudgetMs;
            }

            return measuredWidth;
        }

        private bool NeedsInitialColumnActionPadding(ColumnInterface column)
        {
            // True for any column with foreign keys, and, depending on the row type, for
            // foreign_key (column listing with a Table set), data_type (column listing), and event
            // or timing (trigger listing).
            return (column.ForeignKeys != null && column.ForeignKeys.Count > 0)
                   || (Type == RowType.Column && column.Name == "foreign_key" && Table != null)
                   || (column.Name == "data_type" && Type == RowType.Column)
                   || (column.Name == "event" && Type == RowType.Trigger)
                   || (column.Name == "timing" && Type == RowType.Trigger);
        }

        private void ApplyInitialColumnWidths()
        {
            foreach (DataGridColumn dataColumn in Columns)
            {
                if (dataColumn is TBTextColumn myColumn)
                {
                    ColumnInterface column = myColumn.Column;
                    if (column != null && InitialColumnWidthMaxByKey.TryGetValue(ColumnSizeCacheKey(column), out double maxWidth))
                    {
                        // Final width is ceil(max + AppendDrainIdleBudgetMs); columns without a
                        // sampled entry keep their current width.
                        dataColumn.Width = Math.Ceiling(maxWidth + AppendDrainIdleBudgetMs);
                    }
                }
            }
        }

        /// <summary>
        /// Get total rows
        /// </summary>
        /// <returns></returns>
        public int TotalRows()
        {
            // Counts the full result in ResRows, unlike RenderedRows, which counts only the bound
            // SourceRows.
            return ResRows.Count;
        }

        /// <summary>
        /// Get rendered rows
        /// </summary>
        /// <returns></returns>
        public int RenderedRows()
        {
            // Counts only the bound SourceRows, which can differ from the full ResRows count
            // returned by TotalRows.
            return SourceRows.Count;
        }
    }
}
