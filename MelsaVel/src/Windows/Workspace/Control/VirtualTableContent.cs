/*
 * A WPF DataGrid that shows rows from a DatabaseService in several views (table data, structure,
 * triggers, overview) and turns rendered cells into foreign-key links and dropdown editors. Each
 * grid column gets a cell template whose alignment, action and icon flag are fixed from the column
 * and the current Type. When a cell is clicked, the cell view calls HandleRenderedCellAction,
 * which opens a foreign-key event or menu, or a dropdown ContextMenu. Dropdown items call one of
 * the Change*ByCombobox methods, which resolve the target table through GetQueryTable, record an
 * undo entry, write the new value into the row, register it with AddUpdateRow, redraw the row and
 * raise RowDataChanged. Row and column lists are filtered and sorted locally, but rows are sorted
 * here only when no SortChanged subscriber exists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.ExtendComponent.InView;
using MelsaVel.Source.Helper;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Airtable;
using MelsaVel.Source.Windows.Popover;
using MelsaVel.Source.Windows.QuickLook;
using MelsaVel.Source.Windows.SQLEditor;
using MelsaVel.Source.Windows.Sidebar.TableDetail;
using static MelsaVel.Source.Service.ConnectionEnum;
using static MelsaVel.Source.Service.DataImportManager;
using static MelsaVel.Source.Service.DataType;
using static MelsaVel.Source.Service.DatabaseService;
using static MelsaVel.Source.Service.ExportManager;
using static MelsaVel.Source.Service.GlobalFunction;
using static MelsaVel.Source.Utils.ViewUtils;
using static MelsaVel.Resources.Localized.Localizer;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    public partial class VirtualTableContent : DataGrid, PluginDelegate
    {
        private const string QuickSetSqlNullMenuTag = "MelsaVel.QuickSet.SqlNull";
        private const string QuickSetSqlDefaultMenuTag = "MelsaVel.QuickSet.SqlDefault";
        private const string ResetColumnLayoutButtonStyleResourceKey =
            "VirtualTableContentResetColumnLayoutButtonStyle";
        private const string ResetColumnLayoutButtonTag =
            "MelsaVel.VirtualTableContent.ResetColumnLayoutButton";

        /// <summary>
        /// Selects the view-specific rules for alignment, cell actions and default widths;
        /// templates read it when they are built, so later changes do not alter existing templates.
        /// </summary>
        public RowType Type = RowType.Unknown;
        /// <summary>
        /// Must be non-null for the Structure view's foreign_key column to get the ForeignKey
        /// action and open the per-row foreign key menu.
        /// </summary>
        public SQLItem Table;
        public bool IsFixedHeaderWidth = false;
        public string Query;
        public double FixedHeaderWidth = 100;
        private long SuppressHeaderSortUntilTicks = 0;

        private bool IsEditing = false;
        /// <summary>
        /// Read by the dropdown editors: an empty choice is ignored unless this is set.
        /// </summary>
        private bool IsModified = false;
        private bool IsAppendingDataRequested = false;
        private bool IsAppendDrainScheduled = false;
        private bool IsAppendDrainRunning = false;
        private bool FinishLoadingDataAfterAppendDrain = false;
        private bool ReplaceSourceRowsOnNextPublish = false;
        private int PendingAppendRowCount = 0;
        private DispatcherOperation AppendDrainOperation = null;
        private DispatcherTimer AppendDrainThrottleTimer;
        private long LastAppendScrollTicks = 0;
        private long LastAppendThumbDragTicks = 0;
        private long LastAppendDrainCompletedTicks = 0;
        private long AppendDrainGeneration = 0;
        private long AppendDrainThrottleGeneration = 0;
        private bool IsScrollBarThumbDragging = false;
        private ScrollViewer RealScrollViewer;
        private DispatcherOperation PostThumbDragInvalidateOperation = null;
        private Style CachedFastCellStyle;
        private DataGridCellInfo? LastVisualCurrentCell = null;
        private int InitialColumnWidthSampledRows = 0;
        private int LastAutoRowHeaderWidthDigitCount = 0;
        private const int AppendDrainIdleMaxRowsPerPass = 1024;
        private const int AppendDrainScrollMaxRowsPerPass = 128;
        private const int AppendDrainThumbDragMaxRowsPerPass = 16;
        private const int AppendQueueCellWorkThreshold = 20000;
        private const int AppendDrainIdleMaxCellsPerPass = 50000;
        private const int AppendDrainScrollMaxCellsPerPass = 10000;
        private const int AppendDrainThumbDragMaxCellsPerPass = 1000;
        private const double AppendDrainIdleBudgetMs = 20;
        private const double AppendDrainScrollBudgetMs = 1.5;
        private const double AppendDrainThumbDragBudgetMs = 0.75;
        private const double AppendThumbDragDrainIntervalMs = 16;
        private const double AppendScrollActiveWindowMs = 250;
        private const double HeaderResizeSortSuppressMs = 1500;
        private const int SourceRowsCapacityGrowthBlock = 16384;
        private const int InitialColumnWidthSampleRowLimit = 50;

        private readonly CustomDataTable Source = new CustomDataTable();
        private readonly TableContentRowCollection SourceRows = new TableContentRowCollection();
        public readonly List<ColumnInterface> ResColumns = new List<ColumnInterface>();
        public readonly List<RowInterface> ResRows = new List<RowInterface>();
        public readonly DatabaseService DatabaseSv = new DatabaseService(new Connection());
        private List<string> FilteredColumnNames { get; set; } = new List<string>();
        public Dictionary<string, DataGridLength> CachedColumnSize = new Dictionary<string, DataGridLength> { };
        public Dictionary<string, int> CachedColumnPosition = new Dictionary<string, int>();

        /// <summary>
        /// Sort state applied locally by FilteredRows, but only when nothing is subscribed to
        /// SortChanged.
        /// </summary>
        private readonly List<HeaderSort> CurrentSorts = new List<HeaderSort>();
        private readonly List<DataGridColumn> SuppressedHeaderResizeSortColumns = new List<DataGridColumn>();
        private readonly Queue<Action> PendingFinishLoadingCallbacks = new Queue<Action>();
        /// <summary>
        /// Queued append batches; a non-empty queue alone makes IsAppendingData report true.
        /// </summary>
        private readonly Queue<PendingAppendDataBatch> PendingAppendDataBatches = new Queue<PendingAppendDataBatch>();
        private readonly Dictionary<string, double> InitialColumnWidthMaxByKey = new Dictionary<string, double>();
        private bool InitialColumnWidthFinalized = true;
        /// <summary>
        /// Search text for local row filtering; it takes effect only when AllowLocalFilter is also
        /// set.
        /// </summary>
        private string Keyword = "";

        public new event SelectedRowsEventHandler RowChanged;
        public event SortChangedEventHandler SortChanged;
        public event QuickFilterEventHandler QuickFilter;
        public event ForeignKeyEventHandler OpenForeignKeyEvent;
        public event ShowForeignKeyEventHandler ShowForeignKeyEvent;
        public event EventHandler RowDataChanged;
        public event EventHandler RenderedRowsChanged;

        public void NotifyRowDataChanged() => RowDataChanged?.Invoke(this, EventArgs.Empty);
        public event EventHandler ShowAllColumnEvent;
        public event EventHandler FilterColumnHandler;
        public event EventHandler HideColumnHandler;
        public event EventHandler OpenRowDetailHandler;
        public event EventHandler RefreshContentHandler;
        public event EventHandler OverviewOpenItemEvent;
        Button ResetColumnLayoutButton;
        Image ResetColumnLayoutButtonIcon;
        public bool AllowLocalFilter = false;

        /// <summary>
        /// Only this class can set the value, because the setter is private; the registered default
        /// is false.
        /// </summary>
        public bool CanShowResetColumnLayoutButton
        {
            get => (bool)GetValue(CanShowResetColumnLayoutButtonProperty);
            private set => SetValue(CanShowResetColumnLayoutButtonProperty, value);
        }

        public static readonly DependencyProperty CanShowResetColumnLayoutButtonProperty =
            DependencyProperty.Register(
                nameof(CanShowResetColumnLayoutButton),
                typeof(bool),
                typeof(VirtualTableContent),
                new PropertyMetadata(false));

        /// <summary>
        /// Reports true while an append is requested or any batch is still queued, so setting it to
        /// false reads back false only after the queue has emptied.
        /// </summary>
        public bool IsAppendingData
        {
            get => IsAppendingDataRequested || HasPendingAppendData;
            set => IsAppendingDataRequested = value;
        }

        private bool HasPendingAppendData => PendingAppendDataBatches.Count > 0;

        /// <summary>
        /// Both this property and IsThumbDraggingForFastCellRender report the same scrollbar
        /// thumb-drag flag.
        /// </summary>
        internal bool IsFastScrollingForCellRender => IsScrollBarThumbDragging;

        internal bool IsThumbDraggingForFastCellRender => IsFastScrollingForCellRender;

        /// <summary>
        /// Posts work to the UI dispatcher asynchronously. If the dispatcher is shutting down or
        /// already shut down, or if BeginInvoke throws InvalidOperationException or
        /// TaskCanceledException, the action is silently dropped, so callers must not depend on it
        /// running.
        /// </summary>
        private void BeginInvokeIfDispatcherAvailable(
            System.Action action, DispatcherPriority priority = DispatcherPriority.Normal)
        {
            var dispatcher = Dispatcher;
            if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
                return;
            }

            try
            {
                dispatcher.BeginInvoke(priority, action);
            }
            catch (InvalidOperationException)
            {
            }
            catch (TaskCanceledException)
            {
            }

        }

        /// <summary>
        /// Always returns a new list, so the in-place Sort below never reorders ResRows itself.
        /// </summary>
        private List<RowInterface> FilteredRows
        {
            get
            {
                List<RowInterface> result;
                // With local filtering on, only rows whose column_name raw value scores non-zero
                // against Keyword are kept. Rows with no column_name value are dropped.
                if (AllowLocalFilter && !string.IsNullOrEmpty(Keyword))
                {
                    result = ResRows.FindAll(row =>
                    {
                        var columnName = row.Raw("column_name");
                        return columnName != null && columnName.Score(Keyword) != 0;
                    });
                }
                else
                {
                    result = ResRows.ToList();
                }

                // A SortChanged subscriber takes over sorting, for example by re-querying. Without
                // one, rows are ordered by every header sort in CurrentSorts, in list order.
                if (SortChanged == null && CurrentSorts.Count > 0)
                {
                    var sortCols = CurrentSorts.Columns();
                    var sortDirections = CurrentSorts.Sorts();
                    result.Sort((l, r) => l.Compare(r, sortCols, sortDirections));
                }

                return result;
            }
        }

        //Columns are actual seleted headers to show
        private List<ColumnInterface> FilteredColumns
        {
            get
            {
                var result = new List<ColumnInterface>();
                var tmpSorted = ResColumns.FindAll(o =>
                {
                    if (Type == RowType.Structure && o.Name == "new_sequence") return false;
                    return true;
                });

                // The whitelist is checked by exact name, and the order stays that of ResColumns.
                // For example, names {"b","a"} over columns a,b,c give a,b before display sorting.
                if (FilteredColumnNames != null && FilteredColumnNames.Count > 0)
                {
                    foreach (var o in tmpSorted)
                    {
                        if (FilteredColumnNames.Contains(o.Name)) result.Add(o);
                    }
                }
                else result.AddRange(tmpSorted);

                // Columns are matched to grid columns by reference through TBTextColumn.Column.
                // When either side has no matching grid column, the comparison returns 1.
                if (Columns != null && Columns.Count > 0)
                {
                    var sortedColumns = Columns.OfType<TBTextColumn>().ToList();

                    // sort by display index
                    result.Sort((l, r) =>
                    {
                        var objLeft = sortedColumns.Find(o => o.Column == l);
                        var objRight = sortedColumns.Find(o => o.Column == r);

                        if (objLeft != null && objRight != null)
                            return objLeft.DisplayIndex.CompareTo(objRight.DisplayIndex);
                        return 1;
                    });
                }

                return result;
            }
        }

        public VirtualTableContent()
        {
            InitTableContent();
        }

        /// <summary>
        /// Replaces the DatabaseService created by the field initializer; the readonly field can
        /// still be assigned here because this is a constructor.
        /// </summary>
        public VirtualTableContent(DatabaseService databaseSv)
        {
            DatabaseSv = databaseSv;
            InitTableContent();
        }

        /// <summary>
        /// Builds the display template from a FrameworkElementFactory for TableContentCellView. The
        /// column, text alignment, click action and leading-icon flag are stored as factory values,
        /// so every generated cell shares them until a new template is built.
        /// </summary>
        private DataTemplate GetCellTemplate(TBTextColumn dataColumn, ColumnInterface column, bool updateWidth = false)
        {
            // When requested, the column's width is reset to the computed default as part of
            // template creation.
            if (updateWidth)
                dataColumn.Width = CalculateInitialColumnWidth(dataColumn, column);

            DataTemplate dataTemplate = new DataTemplate();
            var cellView = new FrameworkElementFactory(typeof(TableContentCellView));
            cellView.SetValue(TableContentCellView.ColumnProperty, column);
            cellView.SetValue(TableContentCellView.CellTextAlignmentProperty, GetCellTextAlignment(column));
            cellView.SetValue(TableContentCellView.CellActionProperty, GetCellAction(column));
            cellView.SetValue(TableContentCellView.HasLeadingIconProperty, HasLeadingIcon(column));
            cellView.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            cellView.SetValue(VerticalAlignmentProperty, VerticalAlignment.Stretch);

            dataTemplate.VisualTree = cellView;
            return dataTemplate;
        }

        /// <summary>
        /// Checks run in order: numeric or money types align right first, then bool or user-defined
        /// types align center, then the Overview size columns align right, and everything else
        /// aligns left.
        /// </summary>
        private TextAlignment GetCellTextAlignment(ColumnInterface column)
        {
            if (column.IsNumeric() || column.IsMoney())
                return TextAlignment.Right;

            if (column.IsBool() || column.DefinedType != null)
                return TextAlignment.Center;

            if (Type == RowType.Overview)
            {
                switch (column.Name)
                {
                    case "estimated_row":
                    case "total_size":
                    case "data_size":
                    case "index_size":
                        return TextAlignment.Right;
                }
            }

            return TextAlignment.Left;
        }

        private TableContentCellAction GetCellAction(ColumnInterface column)
        {
            // Foreign keys are checked before dropdowns, so a column that has foreign keys and a
            // DefinedType gets the ForeignKey action.
            if ((column.ForeignKeys != null && column.ForeignKeys.Count > 0) ||
                (Type == RowType.Structure && column.Name == "foreign_key" && Table != null))
            {
                return TableContentCellAction.ForeignKey;
            }

            // These conditions match the branches of OpenRenderedDropdownAction, so every Dropdown
            // column builds a menu there.
            if ((Type == RowType.Structure && column.Name == "data_type") ||
                (Type == RowType.Structure && column.Name == "column_default") ||
                column.DefinedType != null ||
                (column.Name == "event" && Type == RowType.Trigger) ||
                (column.Name == "timing" && Type == RowType.Trigger))
            {
                return TableContentCellAction.Dropdown;
            }

            return TableContentCellAction.None;
        }

        private bool HasLeadingIcon(ColumnInterface column)
        {
            return Type == RowType.Overview && column.Name == "name";
        }

        /// <summary>
        /// The width starts at seven units per header character plus ten, then a per-type minimum
        /// is applied: 40 for numeric or money, InitialColumnWidthSampleRowLimit (50) for bool, and
        /// 60 for other types. For example, the header "created_at" (10 chars) gives 80, which
        /// stays 80, while "id" gives 24 and is raised to 40 if numeric.
        /// </summary>
        private double CalculateInitialColumnWidth(DataGridColumn dataColumn, ColumnInterface column)
        {
            var maxLength = dataColumn.Header.ToString().Length * 7 + 10;
            if (column.IsNumeric() || column.IsMoney())
            {
                if (maxLength < 40) maxLength = 40;
            }
            else if (column.IsBool())
            {
                if (maxLength < InitialColumnWidthSampleRowLimit) maxLength = InitialColumnWidthSampleRowLimit;
            }
            else if (maxLength < 60) maxLength = 60;

            // For Trigger table
            if (column.Name == "event" && Type == RowType.Trigger)
            {
                maxLength = 350;
            }
            if (column.Name == "timing" && Type == RowType.Trigger)
            {
                maxLength = 200;
            }

            if (column.Name == "column_default" && Type == RowType.Structure)
            {
                maxLength = 200;
            }

            return maxLength;
        }

        /// <summary>
        /// Builds the editor template as a flat TextBox with no margin, padding or corner radius
        /// and the row background brush. The text aligns right for numeric and money, center for
        /// bool, and otherwise keeps the TextBox default.
        /// </summary>
        private DataTemplate GetEditingCellTemplate(ColumnInterface column)
        {
            DataTemplate dataTemplate = new DataTemplate();

            var textBox = new FrameworkElementFactory(typeof(TextBox));
            textBox.SetValue(Grid.ColumnProperty, 1);
            textBox.SetValue(VerticalAlignmentProperty, VerticalAlignment.Stretch);
            textBox.SetValue(MarginProperty, new Thickness(0, 0, 0, 0));
            textBox.SetValue(TextBoxHooks.CornerRadiusProperty, new CornerRadius(0));
            textBox.SetValue(PaddingProperty, new Thickness(0));
            textBox.SetResourceReference(BackgroundProperty, "DataGridRowBackgroundColorBrush");

            dataTemplate.VisualTree = textBox;

            if (column.IsNumeric() || column.IsMoney())
            {
                textBox.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
            }
            else if (column.IsBool())
            {
                textBox.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
            }

            return dataTemplate;
        }

        internal void HandleRenderedCellAction(
            DataGridCell gridCell,
            ColumnInterface column,
            TableContentCellAction action)
        {
            // Cell actions do nothing when the grid is hosted in a QuickLookWindow.
            if (Window.GetWindow(this) is QuickLookWindow) return;

            if (action == TableContentCellAction.ForeignKey)
            {
                OpenRenderedForeignKeyAction(gridCell, column);
            }
            else if (action == TableContentCellAction.Dropdown)
            {
                OpenRenderedDropdownAction(gridCell, column);
            }
        }

        private void OpenRenderedForeignKeyAction(DataGridCell gridCell, ColumnInterface column)
        {
            // In the Structure view, the foreign_key cell opens the row-level foreign key context
            // menu instead of following a key.
            if (Type == RowType.Structure && column.Name == "foreign_key" && Table != null)
            {
                var row = gridCell.VisualUpwardSearch<DataGridRow>();
                if (row != null) OpenForeignKeyContextMenu(row);
                return;
            }

            if (column.ForeignKeys == null || column.ForeignKeys.Count == 0) return;
            // With more than one foreign key, the user picks one from a menu anchored below the
            // cell; a throwaway Button is passed as the menu's source argument.
            if (column.ForeignKeys.Count > 1)
            {
                var foreignKeyMenu = GetForeignKeyContextMenu(new Button(), column, gridCell);
                foreignKeyMenu.PlacementTarget = gridCell;
                foreignKeyMenu.Placement = PlacementMode.Bottom;
                foreignKeyMenu.IsOpen = true;
                return;
            }

            // With exactly one key, the event fires with that key and the row behind the cell's
            // DataContext. It does not fire if the item cannot be mapped to a row.
            var foreignKeyRow = GetRowFromItem(gridCell.DataContext);
            if (foreignKeyRow != null) OpenForeignKeyEvent?.Invoke(column.ForeignKeys[0], foreignKeyRow);
        }

        private void OpenRenderedDropdownAction(DataGridCell gridCell, ColumnInterface column)
        {
            // Dropdowns need the containing DataGridRow, because the change handlers read the row
            // item from its DataContext.
            var gridRow = gridCell.VisualUpwardSearch<DataGridRow>();
            if (gridRow == null) return;

            var contextMenu = new ContextMenu
            {
                PlacementTarget = gridCell,
                Placement = PlacementMode.Bottom
            };

            // The branch order matters: a Structure data_type column uses the database type list
            // even if it also has a DefinedType. A missing database gives an empty list, so only
            // the "Manual input..." entry appears.
            if (column.Name == "data_type" && Type == RowType.Structure)
            {
                var dataTypes = DatabaseSv.database?.DataTypes() ?? new List<string>();
                dataTypes.Sort();
                AddDropdownMenuItems(contextMenu, dataTypes, value =>
                    ChangeDataTypeByCombobox(gridRow, column, value));
                contextMenu.Items.Add(new Separator());
                AddDropdownMenuItem(contextMenu, "Manual input...", value =>
                    ChangeDataTypeByCombobox(gridRow, column, value));
            }
            else if (column.Name == "column_default" && Type == RowType.Structure)
            {
                // These labels are the exact strings that ChangeColumnDefaultByCombobox matches
                // case-insensitively; renaming one here without changing the switch there turns
                // its menu item into a no-op.
                AddDropdownMenuItem(contextMenu, "EMPTY", value =>
                    ChangeColumnDefaultByCombobox(gridRow, gridCell, column, value));
                contextMenu.Items.Add(new Separator());
                AddDropdownMenuItem(contextMenu, "NULL", value =>
                    ChangeColumnDefaultByCombobox(gridRow, gridCell, column, value));
                AddDropdownMenuItem(contextMenu, "DEFAULT", value =>
                    ChangeColumnDefaultByCombobox(gridRow, gridCell, column, value));
                contextMenu.Items.Add(new Separator());
                AddDropdownMenuItem(contextMenu, "NOW()", value =>
                    ChangeColumnDefaultByCombobox(gridRow, gridCell, column, value));
                contextMenu.Items.Add(new Separator());
                AddDropdownMenuItem(contextMenu, "Advanced...", value =>
                    ChangeColumnDefaultByCombobox(gridRow, gridCell, column, value));
            }
            else if (column.DefinedType != null)
            {
                AddDropdownMenuItems(contextMenu, column.DefinedType.Define ?? new List<string>(), value =>
                    ChangeUserDefinedTypeByCombobox(gridRow, column, value));
                contextMenu.Items.Add(new Separator());
                AddDropdownMenuItem(contextMenu, "NULL", value =>
                    ChangeUserDefinedTypeByCombobox(gridRow, column, value));
                AddDropdownMenuItem(contextMenu, "DEFAULT", value =>
                    ChangeUserDefinedTypeByCombobox(gridRow, column, value));
            }
            else if (column.Name == "event" && Type == RowType.Trigger)
            {
                // Trigger event and timing choices are applied through the data type handler,
                // which writes the chosen text into the row like any other value.
                AddDropdownMenuItems(contextMenu, new[] { "INSERT", "UPDATE", "DELETE" }, value =>
                    ChangeDataTypeByCombobox(gridRow, column, value));
            }
            else if (column.Name == "timing" && Type == RowType.Trigger)
            {
                AddDropdownMenuItems(contextMenu, new[] { "BEFORE", "AFTER" }, value =>
                    ChangeDataTypeByCombobox(gridRow, column, value));
            }

            // The menu opens only when at least one item was added.
            if (contextMenu.Items.Count > 0) contextMenu.IsOpen = true;
        }

        private void AddDropdownMenuItems(ContextMenu menu, IEnumerable<string> values, Action<string> action)
        {
            foreach (var value in values)
            {
                AddDropdownMenuItem(menu, value, action);
            }
        }

        private void AddDropdownMenuItem(ContextMenu menu, string value, Action<string> action)
        {
            var item = new MenuItem { Header = value };
            // Each handler captures its own value, so clicking an item passes that item's label to
            // the action.
            item.Click += (_, _) => action.Invoke(value);
            menu.Items.Add(item);
        }

        /// <summary>
        /// Applies a dropdown choice for Structure data types and for trigger event and timing.
        /// "Manual input..." is a sentinel label that opens the row detail view instead of writing
        /// a value.
        /// </summary>
        private void ChangeDataTypeByCombobox(DataGridRow gridRow, ColumnInterface column, string newValue)
        {
            if (newValue == "Manual input...")
            {
                OpenRowDetailHandler?.Invoke(this, null);
                return;
            }

            var rowItem = gridRow.DataContext as TableContentRowItem;
            if (rowItem == null) return;
            var row = rowItem.Row;
            var col = column;
            if (col == null)
            {
                Alert.ShowInMain("Can't edit this row", "Error");
                return;
            }

            // Nothing happens when the choice equals the row's current value, or when it is empty
            // and IsModified is false.
            if (newValue == row.LastRaw(col.Index) || (string.IsNullOrEmpty(newValue) && !IsModified)) return;

            var uppercase = newValue?.ToUpperInvariant() ?? "";

            var tableInfo = GetQueryTable();
            var currentTable = tableInfo.Table;
            var type = tableInfo.Type;
            if (currentTable == null)
            {
                // When no target table can be found, the row is redrawn so the cell shows its
                // stored value again, and nothing is written.
                Alert.ShowInMain(Localized("Cant_detect_table"), Localized("Error"));
                ReloadDataRow(rowItem);
                return;
            }

            // The undo entry is recorded before the row is changed, and the row is then registered
            // with the table as updated.
            DatabaseSv.AddUndoStack(currentTable, type, row, col, ActionType.Modified);
            // String columns keep the text as typed, so choosing "NULL" on a string column stores
            // the literal text. Other types map "" or NULL (any case) to a real null, and
            // CURRENT_TIMESTAMP or NOW() on date/time columns to a constant via UpdateConstant.
            if (col.IsString())
            {
                row.Update(newValue, col.Index);
            }
            else if (newValue == "" || uppercase == "NULL")
            {
                row.Update((string) null, col.Index);
            }
            else if (col.IsMoment() && (uppercase == "CURRENT_TIMESTAMP" || uppercase == "NOW()"))
            {
                row.UpdateConstant(newValue, col.Index);
            }
            else
            {
                row.Update(newValue, col.Index);
            }

            currentTable.AddUpdateRow(type, row);
            ReloadDataRow(rowItem);

            RowDataChanged?.Invoke(this, null);
        }

        /// <summary>
        /// Applies a column_default menu choice. The column comes from the clicked cell's grid
        /// column, not from the column passed in, and there is no check for an unchanged value, so
        /// picking the current value still records undo and an update.
        /// </summary>
        private void ChangeColumnDefaultByCombobox(
            DataGridRow gridRow, DataGridCell gridCell, ColumnInterface column, string newValue)
        {
            var rowItem = gridCell.DataContext as TableContentRowItem;
            if (rowItem == null) return;
            var row = rowItem.Row;
            var col = GetColumnFromGridColumn(gridCell.Column);
            if (col == null)
            {
                Alert.ShowInMain(Localized("Cant_edit_this_row"), Localized("Error"));
                return;
            }

            var tableInfo = GetQueryTable();
            var table = tableInfo.Table;
            var type = tableInfo.Type;
            if (table == null)
            {
                Alert.ShowInMain(Localized("Cant_detect_table"), Localized("Error"));
                return;
            }

            // Matching is case-insensitive, but "EMPTY" is compared exactly below. For example,
            // "EMPTY" stores an empty string, "NOW()" on a Structure column_default is stored
            // through Update, and "NULL" or "DEFAULT" go through UpdateConstant.
            switch (newValue.ToLower())
            {
                case "empty":
                case "null":
                case "default":
                case "now()":
                    DatabaseSv.AddUndoStack(table, type, row, col, ActionType.Modified);
                    if (newValue == "EMPTY")
                    {
                        row.Update("", col.Index);
                    }
                    else if (type == RowType.Structure &&
                             col.Name == "column_default" &&
                             (newValue.ToUpper() == "CURRENT_TIMESTAMP" || newValue.ToUpper() == "NOW()"))
                    {
                        row.Update(newValue, col.Index);
                    }
                    else
                    {
                        row.UpdateConstant(newValue, col.Index);
                    }

                    table.AddUpdateRow(type, row);
                    ReloadDataRow(rowItem);

                    RowDataChanged?.Invoke(this, null);

                    break;

                // Opens the advanced default editor at the cell. The parent window is dimmed to
                // 0.75 opacity, and the callback restores full opacity before anything else,
                // including on cancel.
                case "advanced...":
                    var parent = Window.GetWindow(this);
                    if (parent == null) return;
                    parent.Opacity = 0.75;
                    new ColumnDefaultWindow(col, row, table, DatabaseSv, (isCancel, cmdType, str) =>
                    {
                        parent.Opacity = 1;
                        if (isCancel) return;

                        DatabaseSv.AddUndoStack(table, type, row, col, ActionType.Modified);
                        // SEQUENCE stores the returned text as a plain value. CUSTOMIZE stores
                        // CURRENT_TIMESTAMP or NOW() as a plain value on a Structure
                        // column_default, and everything else as a constant. A null result becomes
                        // "" in both cases, and a callback type matching neither case changes
                        // nothing, although undo has already been recorded.
                        switch (cmdType)
                        {
                            case DefaultType.SEQUENCE:
                                if (string.IsNullOrEmpty(str)) str = "";
                                row.Update(str, col.Index);
                                table.AddUpdateRow(type, row);
                                ReloadDataRow(rowItem);

                                RowDataChanged?.Invoke(this, null);

                                break;

                            case DefaultType.CUSTOMIZE:
                                if (string.IsNullOrEmpty(str)) str = "";
                                if (type == RowType.Structure && col.Name == "column_default" &&
                                    (str.ToUpper() == "CURRENT_TIMESTAMP" || str.ToUpper() == "NOW()"))
                                {
                                    row.Update(str, col.Index);
                                }
                                else
                                {
                                    row.UpdateConstant(str, col.Index);
                                }

                                table.AddUpdateRow(type, row);
                                ReloadDataRow(rowItem);

                                RowDataChanged?.Invoke(this, null);

                                break;
                        }
                    })
                    {
                        ParentWindow = parent
                    }.ShowAt(gridCell);

                    break;
            }
        }

        /// <summary>
        /// Applies a user-defined type choice, with the same unchanged and empty checks and table
        /// lookup as the data type handler.
        /// </summary>
        private void ChangeUserDefinedTypeByCombobox(DataGridRow gridRow, ColumnInterface column, string newValue)
        {
            var rowItem = gridRow.DataContext as TableContentRowItem;
            if (rowItem == null) return;
            var row = rowItem.Row;

            var col = column;
            if (col == null)
            {
                Alert.ShowInMain("Can't edit this row", "Error");
                return;
            }

            if (newValue == row.LastRaw(col.Index) || (string.IsNullOrEmpty(newValue) && !IsModified)) return;

            var tableInfo = GetQueryTable();
            var currentTable = tableInfo.Table;
            var type = tableInfo.Type;
            if (currentTable == null)
            {
                Alert.ShowInMain(Localized("Cant_detect_table"), Localized("Error"));
                ReloadDataRow(rowItem);
                return;
            }


            DatabaseSv.AddUndoStack(currentTable, type, row, col, ActionType.Modified);
            // "" or NULL (any case) stores a real null, and "DEFAULT" matched exactly is stored as
            // a constant. Any other member of the type's list is stored as a plain value.
            if (newValue == "" || newValue.ToUpper() == "NULL")
            {
                row.Update((string) null, col.Index);
            }
            else if (newValue == "DEFAULT")
            {
                row.UpdateConstant(newValue, col.Index);
            }
            else
            {
                row.Update(newValue, col.Index);
            }

            currentTable.AddUpdateRow(type, row);
            ReloadDataRow(rowItem);

            RowDataChanged?.Invoke(this, null);
        }
    }
}
