/*
 * Hosts one database table or view in a workspace tab with four sub-tabs: data rows, column
 * structure, indexes and checks. Each sub-tab is a TableContentV4 grid inside its own controller,
 * and the constructor wires the controllers' buttons and the grids' events to handlers here. Row
 * data is fetched through DatabaseSv.Queue in generation-numbered load sessions: each page, sort,
 * filter or refresh bumps a counter, so callbacks from an older query are dropped, and the row
 * counter label is rebuilt from fetched rows plus estimated or exact counts. The structure, index
 * and check grids load the first time their sub-tab is shown and are reloaded only after that.
 * When the database has a document view policy, the data footer's buttons switch between the grid
 * and JSON or tree views, which are built as projections of the grid rows; a one-slot semaphore
 * serialises mode switches, document adds and projection changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MelsaVel.Source.Drivers.Mongo;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Workspace.Control.MongoDocument;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    public class TableTab : ItemTab
    {
        /// <summary>
        /// Holds cached state for rows with pending edits; it is cleared at every data load and
        /// item change, and it prepares and applies restore plans so edited rows keep their pending
        /// changes when fresh rows arrive.
        /// </summary>
        private readonly RowUpdateService RowUpdate = new RowUpdateService();
        /// <summary>
        /// Unix milliseconds of the last intermediate grid or counter push during a streaming load;
        /// AppendData uses it to push at most once every 300 ms.
        /// </summary>
        private long lastTimeRefresh = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        /// <summary>
        /// Lets only one throttled dispatcher push be queued at a time: AppendData clears it before
        /// queuing and the queued action sets it back to true.
        /// </summary>
        private bool needRefresh = true;

        /// <summary>
        /// Fourth tab item, index 3, used for checks; its header is collapsed, so it is reached
        /// only through the controller buttons and NormalizeTabIndex.
        /// </summary>
        internal readonly TabItem CheckTab = new TabItem();
        public readonly TableContentV4 TableData;
        public readonly TableContentV4 TableStructure;
        public readonly TableContentV4 TableIndex;
        public readonly TableContentV4 TableCheck;
        public readonly TableDataController DataController;
        public readonly TableStructureController StructureController;
        public readonly TableIndexController IndexController;
        public readonly TableCheckController CheckController;
        /// <summary>
        /// Exact row count from the last exact count query; 0 until one has succeeded.
        /// </summary>
        private int Total = 0;
        /// <summary>
        /// Count from the estimate query; -1 means no estimate has been parsed yet, which also
        /// makes ShouldCountExactly return false unless the app setting forces exact counting.
        /// </summary>
        private int EstimatedTotal = -1;
        /// <summary>
        /// True when the last parsed count came from the estimate query; the counter then shows a
        /// leading "~" unless the page itself proves the total.
        /// </summary>
        private bool IsEstimate;
        /// <summary>
        /// Paging window sent with every fetch; the limit starts at 300 and the constructor
        /// replaces it with the connection's LimitRowsReturned when that is positive.
        /// </summary>
        private int currentOffset = 0;
        private int currentLimit = 300;
        /// <summary>
        /// Sort clause built from the header sorts; after a load finishes it is compared with the
        /// request's sort, and a mismatch starts another reload.
        /// </summary>
        private string currentSort = "";
        /// <summary>
        /// One-shot flag copied into the next load request and then reset by
        /// BeginTableDataAppendSessionIfNeeded; it is set after the user accepts the Cassandra
        /// ALLOW FILTERING prompt.
        /// </summary>
        private bool allowFiltering = false;
        /// <summary>
        /// Set after the foreign key window closes; makes the next reload clear the grid's data and
        /// columns instead of only its rows.
        /// </summary>
        private bool IsNeedReloadColumn = false;
        /// <summary>
        /// Currently open counter popup, or null; it is kept so UpdateCounter can refresh its text
        /// while it is shown.
        /// </summary>
        private TableDataCounterPopup CounterPopup;
        /// <summary>
        /// Error text shown in the counter label in place of the row count until a successful fetch
        /// clears it.
        /// </summary>
        private string LastErrorMessage;
        /// <summary>
        /// When true, the first LoadItemIfNeeded runs a zero-row probe query and closes the tab if
        /// the table cannot be opened.
        /// </summary>
        private bool IsRestoredFromCache;
        /// <summary>
        /// Counter bumped by every new, invalidated, superseded or removed load; a callback's
        /// generation is current only while it equals both this value and
        /// ActiveTableDataLoadGeneration.
        /// </summary>
        private int TableDataAppendSessionGeneration;
        /// <summary>
        /// Generation of the session that still owns the grid, or 0 when none does; invalidation
        /// leaves it unchanged so the old session's final callback can still complete it.
        /// </summary>
        private int ActiveTableDataLoadGeneration;
        /// <summary>
        /// When the page limit is at least this many rows, fetched rows are pushed to the grid
        /// progressively during the load instead of once at the end.
        /// </summary>
        private const int TableDataAppendSessionRowThreshold = 1000;
        /// <summary>
        /// Session whose buffered rows feed the counter while rows are being fetched; it is
        /// abandoned when a load is force-superseded or the tab is removed.
        /// </summary>
        private TableDataLoadSession ActiveTableDataLoadSession;
        /// <summary>
        /// Set when a running load is invalidated; the superseded session's completion sees it and
        /// starts a fresh reload.
        /// </summary>
        private bool PendingTableDataReload;
        /// <summary>
        /// Whether the current reload has already cleared the old rows, so
        /// PrepareTableDataForReloadAppend clears them only once per session.
        /// </summary>
        private bool TableDataReloadClearedRows;
        /// <summary>
        /// Whether the current session has put any rows on the grid; invalidation uses it to keep
        /// those rows visible until the replacement load publishes.
        /// </summary>
        private bool TableDataReloadPublishedRows;
        /// <summary>
        /// Set once the row stream has finished; together with the count flag below, both must be
        /// true before TryCompleteTableDataLoadSession releases the session.
        /// </summary>
        private bool TableDataAppendSessionFinished;
        private bool TableDataCountSessionFinished;
        /// <summary>
        /// Lazy-load state of the index and check grids; they are fetched only from NotLoaded and
        /// reloaded only from Loaded.
        /// </summary>
        private LoadingState IndexLoadingState = LoadingState.NotLoaded;
        private LoadingState CheckLoadingState = LoadingState.NotLoaded;
        /// <summary>
        /// Number of Add Column clicks made while the structure was loading;
        /// AddPendingStructureRows replays them once loading ends, and an item change discards
        /// them.
        /// </summary>
        private int PendingStructureAddRows = 0;
        /// <summary>
        /// Re-entrancy guards set while one handler copies values into sibling fields, so the
        /// change events that the copy raises are ignored.
        /// </summary>
        private bool IsSyncingPrimaryTokenFields;
        private bool IsSyncingTableHeaderSearch;
        /// <summary>
        /// Page-jump helper for the data grid; it reads paging state through delegates, so it
        /// always sees the current offset and limit.
        /// </summary>
        private readonly GridJumpTablePages JumpTablePages;

        /// <summary>
        /// Current document mode: Data shows the grid, Json and Tree show the matching document
        /// view.
        /// </summary>
        private MongoDocumentMode MongoMode;
        /// <summary>
        /// Set once by RemoveMongoDocument; every awaited document continuation checks it and stops
        /// when the tab is being removed.
        /// </summary>
        private bool MongoRemoved;
        /// <summary>
        /// Coalesces refreshes: while one projection refresh is queued on the dispatcher, further
        /// requests return at once.
        /// </summary>
        private bool MongoRefreshQueued;
        /// <summary>
        /// True while RefreshMongoGrid reloads the grid, so the RenderedRowsChanged this raises
        /// does not trigger another sync and refresh.
        /// </summary>
        private bool MongoApplying;
        /// <summary>
        /// Set when the tab is torn down without closing, so PrepareMongoClose no longer asks the
        /// views to flush.
        /// </summary>
        private bool MongoTeardown;
        /// <summary>
        /// Records that a refresh was skipped because a view had an unsaved draft;
        /// MongoDraftChanged runs it once no draft remains.
        /// </summary>
        private bool MongoRefreshPending;
        /// <summary>
        /// Bumped on every mode switch, reset, removal and refresh; a projection capture stays
        /// valid only while the generation it started with is still current.
        /// </summary>
        private int MongoGeneration;
        /// <summary>
        /// Cancellation source of the projection build in progress, or null; a newer build or a
        /// hidden view cancels it.
        /// </summary>
        private CancellationTokenSource MongoBuild;
        private Task<bool> MongoCloseTask;
        /// <summary>
        /// One-slot semaphore serialising mode switches, document adds and projection changes,
        /// which all await view flushes and must not interleave.
        /// </summary>
        private readonly SemaphoreSlim MongoNavigation = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Row, JSON text, detail version and cell values last sent to the workspace detail panel;
        /// ShowMongoDetail compares them to skip redundant updates.
        /// </summary>
        private (RowInterface Row, string Json, long Version, string[] Cells)? MongoDetailShown;

        /// <summary>
        /// Moves keyboard focus to whichever add-row button the data footer currently shows,
        /// preferring the full-size one.
        /// </summary>
        public void MakeAddButtonFocus()
        {
            if (DataController.AddRowButton.Visibility == Visibility.Visible)
            {
                DataController.AddRowButton.Focus();
                return;
            }
            DataController.AddRowButtonSmall.Focus();
        }

        /// <summary>
        /// The &amp;&amp; operators short-circuit, so the first grid that refuses to commit stops
        /// the others; callers abort paging, sorting or reloading when this is false, so an
        /// unfinished cell edit is not thrown away.
        /// </summary>
        public bool TryCommitPendingEdits()
        {
            return TableData.CommitEdit() && TableStructure.CommitEdit() && TableIndex.CommitEdit() && TableCheck.CommitEdit();
        }

        /// <summary>
        /// Builds the four grids and controllers, wires their events, then loads saved options;
        /// document mode setup runs last because it rewires buttons hooked earlier.
        /// </summary>
        public TableTab(SQLItem item, DatabaseService databaseSv, bool isRestoredFromCache) : base(item, databaseSv)
        {
            RowUpdate.DatabaseSv = databaseSv;
            TableData = new TableContentV4(databaseSv, TableContentV4RowNumbersMode.TableAndView);
            TableStructure = new TableContentV4(databaseSv) { AllowsStructureRowReordering = true };
            TableIndex = new TableContentV4(databaseSv);
            TableCheck = new TableContentV4(databaseSv);

            DataController = new TableDataController(databaseSv);
            DataController.ShowStructureButton.Click += ChangeTab;
            DataController.ShowExtraButton.Click += ChangeTab;
            // On ClickHouse databases with check support, the third footer slot shows Check
            // instead of Index; 54 is passed as the extra tab setting.
            var hasChecks = ShowsChecksInPlaceOfIndex(databaseSv.database);
            DataController.ConfigureExtraTab(hasChecks ? "Check" : "Index", 54);
            Data.Content = DataController;

            StructureController = new TableStructureController();
            StructureController.ShowDataTabButton.Click += ChangeTab;
            StructureController.ShowIndexButton.Click += ChangeTab;
            if (hasChecks)
            {
                StructureController.ShowIndexButton.SetResourceReference(ContentProperty, "Check");
            }
            Structure.Content = StructureController;

            IndexController = new TableIndexController();
            IndexController.ShowDataTabButton.Click += ChangeTab;
            IndexController.ShowStructureButton.Click += ChangeTab;
            Extra.Content = IndexController;

            CheckController = new TableCheckController();
            CheckController.ShowDataTabButton.Click += ChangeTab;
            CheckController.ShowStructureButton.Click += ChangeTab;
            // The check tab stays headerless and collapsed; it becomes visible only through
            // selection, since the tab strip is driven by controller buttons.
            CheckTab.Visibility = Visibility.Collapsed;
            CheckTab.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            CheckTab.VerticalContentAlignment = VerticalAlignment.Stretch;
            CheckTab.Content = CheckController;
            tabControl.Items.Add(CheckTab);

            IsRestoredFromCache = isRestoredFromCache;

            SetResourceReference(StyleProperty, typeof(TabItem));
            DataController.DataContent.Children.Add(TableData);
            DataController.AddRowButton.Click += AddNewDataRow;
            DataController.AddRowButtonSmall.Click += AddNewDataRow;
            DataController.ShowNextPageButton.Click += GotoNextPage;
            DataController.ShowPreviousPageButton.Click += GotoPreviousPage;
            DataController.ShowPaging += UpdatePaging;
            DataController.GotoOffset += GotoOffset;
            DataController.ColumnFilter += DocumentColumnFilterChanged;
            DataController.Filter += ApplyFilter;
            DataController.ShowQuery += ShowSQL;
            DataController.ExportFilterResult += ExportFilter;
            DataController.FilterButton.Click += ShowAdvancedFilter;
            DataController.FilterButtonSmall.Click += ShowAdvancedFilter;
            DataController.DeleteSelectedRows += TableDataDeleteRows;
            DataController.GetColumnsEvent += GetColumsHandler;
            DataController.CountClicked += TableDataCountClicked;
            DataController.AdvancedFilterClosed += DataControllerAdvancedFilterClosed;
            // The item is set on the data controller before cached filters load, which lets those
            // filters be looked up for this table.
            DataController.SetItem(item);
            DataController.LoadCachedFilters();
            StructureController.StructureContent.Children.Add(TableStructure);
            StructureController.NameField.LostFocus += ItemNameFieldLostFocus;
            StructureController.NameField.LostFocus += TableHeaderNameFieldLostFocus;
            StructureController.PrimaryTokenField.TokenFieldChanged += PrimaryTokenFieldChanged;
            StructureController.AddColumnButton.Click += AddNewStructureRow;
            StructureController.ShowDefinitionButton.Click += ShowDefinition;
            StructureController.DeleteSelectedRows += TableStructureDeleteRows;
            StructureController.SearchKeywordEvent += TableStructureSearchKeywordEventHandler;
            StructureController.TriggerButton.Click += ShowTriggers;


            IndexController.IndexContent.Children.Add(TableIndex);
            IndexController.NameField.LostFocus += ItemNameFieldLostFocus;
            IndexController.NameField.LostFocus += TableHeaderNameFieldLostFocus;
            IndexController.PrimaryTokenField.TokenFieldChanged += PrimaryTokenFieldChanged;
            IndexController.AddIndexButton.Click += AddNewIndexRow;
            IndexController.ShowDefinitionButton.Click += ShowDefinition;
            IndexController.DeleteSelectedRows += TableIndexDeleteRows;
            IndexController.SearchKeywordEvent += TableStructureSearchKeywordEventHandler;
            IndexController.ChecksButton.Click += ShowChecks;
            IndexController.TriggerButton.Click += ShowTriggers;


            CheckController.CheckContent.Children.Add(TableCheck);
            CheckController.NameField.LostFocus += ItemNameFieldLostFocus;
            CheckController.NameField.LostFocus += TableHeaderNameFieldLostFocus;
            CheckController.AddCheckButton.Click += AddNewCheckRow;
            CheckController.DeleteSelectedRows += TableCheckDeleteRows;
            CheckController.SearchKeywordEvent += TableCheckSearchKeywordEventHandler;

            TableData.Table = Item;
            TableData.Type = RowType.Data;
            TableData.SortChanged += SortChangedHandler;
            TableData.QuickFilter += QuickFilterHandler;
            TableData.RowChanged += RowChangedHandler;
            TableData.RenderedRowsChanged += RenderedRowsChangedHandler;
            TableData.HideColumnHandler += DataController.HideColumn;
            TableData.FilterColumnHandler += DataController.FilterColumn;
            TableData.RefreshContentHandler += RefreshContent;
            TableData.ColumnDisplayIndexChanged += DataColumnDisplayIndexChanged;
            // The lambdas defer reading paging state, so each jump uses the offset and limit
            // current at that moment rather than at construction.
            JumpTablePages = new GridJumpTablePages(TableData, DataController,
                () => JumpPaging,
                LoadJumpOffset,
                () => currentOffset);
            TableData.JumpKind = GridJumpKind.TableData;
            TableData.JumpPages = JumpTablePages;

            TableStructure.Table = Item;
            TableStructure.Type = RowType.Structure;
            TableStructure.AllowLocalFilter = true;
            TableStructure.ShowForeignKeyEvent += ShowForeignKeyEventHandler;
            TableStructure.RowChanged += RowChangedHandler;
            TableStructure.HeadersVisibility = DataGridHeadersVisibility.Column;

            TableIndex.Table = Item;
            TableIndex.Type = RowType.Index;
            TableIndex.AllowLocalFilter = true;
            TableIndex.RowChanged += RowChangedHandler;
            TableIndex.HeadersVisibility = DataGridHeadersVisibility.Column;

            TableCheck.Table = Item;
            TableCheck.Type = RowType.Check;
            TableCheck.AllowLocalFilter = true;
            TableCheck.RowChanged += RowChangedHandler;
            TableCheck.HeadersVisibility = DataGridHeadersVisibility.Column;
            // A positive per-connection limit becomes this tab's page size; GotoOffset writes
            // changes back to it.
            if (DatabaseSv.connection.LimitRowsReturned > 0)
            {
                currentLimit = DatabaseSv.connection.LimitRowsReturned;
            }
            // Restores the saved grid options and advanced filter state for this connection,
            // database and table before the first load.
            var dict = HistoryService.LoadTableOptions(DatabaseSv.connection, DatabaseSv.DatabaseName, Item);
            LoadOptions(TableData, dict);
            LoadAdvancedFilterState(DataController, dict);
            UpdateIndexTabVisibility();
            UpdateCreationTabAvailability();
            // Must follow the button wiring above, because it unhooks ChangeTab from the data
            // footer buttons and hooks the document mode switches instead.
            InitializeMongoDocumentModes();
        }

        /// <summary>
        /// Supplies the column list for the filter editor: the table's cached field list when there
        /// is one, otherwise the columns of the last fetched result.
        /// </summary>
        private List<ColumnInterface> GetColumsHandler()
        {
            return TableData.Table?.CachedField ?? TableData.ResColumns;
        }

        /// <summary>
        /// Puts focus back on the data after the advanced filter closes, but only when this tab and
        /// its data sub-tab are showing; an active document view takes the focus in place of the
        /// grid.
        /// </summary>
        private void DataControllerAdvancedFilterClosed(object sender, EventArgs e)
        {
            if (IsSelected && tabControl.SelectedIndex == 0)
            {
                if (ActiveMongoView != null)
                {
                    ActiveMongoView.FocusView();
                }
                else
                {
                    TableData.FocusGridInput();
                }
            }
        }

        /// <summary>
        /// Replaces any open counter popup with a new one above the button. The count is marked
        /// estimated only when IsEstimate holds and the page is full or not the first one: with a
        /// limit of 300, 300 rows at offset 0 are estimated, while 120 rows at offset 0 already are
        /// the whole table.
        /// </summary>
        private void TableDataCountClicked(object sender, EventArgs e)
        {
            CounterPopup?.CloseIfNeeded();

            if (sender is Button senderButton)
            {
                if (DataController.QueryCount.Content is string counterText)
                {
                    var isEstimatedResult = IsEstimate && (TableData.TotalRows() == currentLimit || currentOffset != 0);

                    var popup = new TableDataCounterPopup(DatabaseSv, Item, DataController.CurrentFilterCondition);
                    popup.UpdatePopupState(counterText, isEstimatedResult);
                    popup.Closed += (o, args) =>
                    {
                        CounterPopup = null;
                        // Refocus the parent window once the popup has closed
                        Task.Delay(50).ContinueWith(_ =>
                        {
                            // The delay continuation runs on a pool thread, so focusing the window
                            // has to be marshalled back through the dispatcher.
                            this.Dispatcher.Invoke(() =>
                            {
                                var window = Window.GetWindow(this);
                                window.Focus();
                                Keyboard.Focus(window);
                            });
                        });
                    };
                    popup.ShowAt(senderButton, 5, VerticalPopupPosition.Top);
                    CounterPopup = popup;
                }
            }
        }

        /// <summary>
        /// Shows two previews of the row query built with the same paging and sort: one for the
        /// current filter, one combining all checked filters with AND.
        /// </summary>
        private void ShowSQL(object sender, EventArgs e)
        {
            var currentText = BuildPreviewQuery("-- Current filter --", DataController.CurrentFilterCondition);
            var allText = BuildPreviewQuery("-- All checked filters --", DataController.BuildConditionString("AND", false));

            var window = new ViewSQLWindow(currentText, allText)
            {
                Owner = Window.GetWindow(this)
            };
            window.ShowDialog();
        }

        /// <summary>
        /// Returns the raw text that FetchRowQuery produces for the current page and sort, prefixed
        /// by a comment-style label line.
        /// </summary>
        private string BuildPreviewQuery(string prefix, string condition)
        {
            var query = DatabaseSv.FetchRowQuery(
                Item, null, currentOffset, currentLimit, currentSort, condition, allowFiltering,
                AppDelegate.AppSetting.DefaultTableOrderBy).Raw;
            return $"{prefix}\n{query}";
        }

        private void ExportFilter(object sender, EventArgs e)
        {
            if (DatabaseSv.database?.Driver() == SQLDriver.MongoDB)
            {
                Alert.ShowInMain("Coming soon!!!", "Warning");
                return;
            }

            // The export uses the current filter and sort but not the paging window, so the whole
            // filtered result is exported.
            var condition = DataController.CurrentFilterCondition;
            var window = new ExportFilterResultWindow(DatabaseSv, Item, condition, currentSort)
            {
                Owner = Window.GetWindow(this)
            };
            window.ShowDialog();
        }

        /// <summary>
        /// Returns to the first page, invalidates any running load so its rows are dropped,
        /// reloads, and saves options including the filter state.
        /// </summary>
        private void ApplyFilter(object sender, EventArgs e)
        {
            if (!TryCommitPendingEdits())
            {
                return;
            }
            currentOffset = 0;
            InvalidateTableDataLoadSession("apply_filter");
            ReloadItemAsync();
            SaveTableOptions();

            // A filter applied by foreign key navigation clears its one-shot flag instead of
            // marking the tab as used.
            if (IsForeignKeyTrigger)
            {
                IsForeignKeyTrigger = false;
            }
            else
            {
                IsUnusedTab = false; // Alway update table state when reload table data
            }
        }

        /// <summary>
        /// Rebuilds the sort clause for this database and reloads from the same offset; a running
        /// load is invalidated first so its rows, fetched with the old sort, are dropped.
        /// </summary>
        private void SortChangedHandler(List<HeaderSort> sorts)
        {
            if (DatabaseSv.database == null)
            {
                return;
            }
            if (!TryCommitPendingEdits())
            {
                return;
            }
            IsUnusedTab = false;

            currentSort = sorts.SortStatement(DatabaseSv.database);
            InvalidateTableDataLoadSession("sort_changed");
            ReloadItemAsync();
        }

        /// <summary>
        /// Saves filters, grid options and the filter pane state, and returns the dictionary so
        /// callers can reapply it at once. The pane counts as closed when its row is under 10
        /// pixels tall.
        /// </summary>
        public Dictionary<string, object> SaveTableOptions()
        {
            DataController.SaveFilters();

            var dict = TableData.BuildOptions();
            if (DataController.SplitView.RowDefinitions[0].Height.Value < 10)
            {
                // Saving UserPrefKeyFilterState
                dict["filterState"] = "closed";
            }
            else
            {
                dict["filterState"] = "opened";
            }
            HistoryService.SaveTableOptions(
                DatabaseSv.connection, DatabaseSv.DatabaseName, Item, dict);
            return dict;
        }

        private void ShowAdvancedFilter(object sender, RoutedEventArgs e)
        {
            DataController.ToggleFilter();
        }

        /// <summary>
        /// Each controller raises its own delete event, but only the grid of the sub-tab that is
        /// showing acts: 0 is data, 1 structure, 2 index, 3 check.
        /// </summary>
        private void TableDataDeleteRows(object sender, EventArgs e)
        {
            if (tabControl.SelectedIndex == 0)
            {
                TableData.DeleteRows();
            }
        }

        private void TableStructureDeleteRows(object sender, EventArgs e)
        {
            if (tabControl.SelectedIndex == 1)
            {
                TableStructure.DeleteRows();
            }
        }

        private void TableIndexDeleteRows(object sender, EventArgs e)
        {
            if (tabControl.SelectedIndex == 2)
            {
                TableIndex.DeleteRows();
            }
        }

        private void TableCheckDeleteRows(object sender, EventArgs e)
        {
            if (tabControl.SelectedIndex == 3)
            {
                TableCheck.DeleteRows();
            }
        }

        /// <summary>
        /// Check rows are filtered with their own keyword; the sender carries the typed text.
        /// </summary>
        private void TableCheckSearchKeywordEventHandler(object sender, EventArgs e)
        {
            if (sender is string keyword)
            {
                TableCheck.FilterLocalRows(keyword);
            }
        }


        /// <summary>
        /// Structure and index share one search keyword: typing in either copies it into the other
        /// field and then filters both grids.
        /// </summary>
        private void TableStructureSearchKeywordEventHandler(object sender, EventArgs e)
        {
            if (IsSyncingTableHeaderSearch)
            {
                return;
            }
            if (sender is string keyword)
            {
                SyncTableHeaderSearch(keyword);
                ApplyTableHeaderSearch();
            }
        }

        /// <summary>
        /// Reads the keyword from the structure field, which SyncTableHeaderSearch keeps equal to
        /// the index field.
        /// </summary>
        private void ApplyTableHeaderSearch()
        {
            var keyword = StructureController.SearchField.Text ?? "";
            TableStructure.FilterLocalRows(keyword);
            TableIndex.FilterLocalRows(keyword);
        }

        /// <summary>
        /// Setting a field's Text raises its search event again; the guard stops that recursion,
        /// and finally clears it even if a handler throws.
        /// </summary>
        private void SyncTableHeaderSearch(string keyword)
        {
            IsSyncingTableHeaderSearch = true;
            try
            {
                if (StructureController.SearchField.Text != keyword)
                {
                    StructureController.SearchField.Text = keyword;
                }
                if (IndexController.SearchField.Text != keyword)
                {
                    IndexController.SearchField.Text = keyword;
                }
            }
            finally
            {
                IsSyncingTableHeaderSearch = false;
            }
        }

        /// <summary>
        /// Writes only fields whose text differs, so unchanged fields raise no change events.
        /// </summary>
        private void SetTableHeaderName(string name)
        {
            if (StructureController.NameField.Text != name)
            {
                StructureController.NameField.Text = name;
            }
            if (IndexController.NameField.Text != name)
            {
                IndexController.NameField.Text = name;
            }
            if (CheckController.NameField.Text != name)
            {
                CheckController.NameField.Text = name;
            }
        }

        /// <summary>
        /// The name typed on any sub-tab is copied to the other two header name fields when focus
        /// leaves it.
        /// </summary>
        private void TableHeaderNameFieldLostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                SetTableHeaderName(textBox.Text);
            }
        }

        /// <summary>
        /// Adds an empty row to the grid of the showing sub-tab; on the data tab an active document
        /// view handles the insert first. Index 1 and any unknown index go to the structure grid.
        /// </summary>
        public void InsertRow()
        {
            if (tabControl.SelectedIndex == 0)
            {
                if (TryAddDocument())
                {
                    return;
                }
                TableData.AddEmptyRow();
            }
            else if (tabControl.SelectedIndex == 2)
            {
                TableIndex.AddEmptyRow();
            }
            else if (tabControl.SelectedIndex == 3)
            {
                TableCheck.AddEmptyRow();
            }
            else
            {
                TableStructure.AddEmptyRow();
            }
        }

        /// <summary>
        /// Same sub-tab dispatch as InsertRow, with structure as the fallback grid.
        /// </summary>
        public void DuplicateRows()
        {
            if (tabControl.SelectedIndex == 0)
            {
                TableData.DuplicateRows();
            }
            else if (tabControl.SelectedIndex == 2)
            {
                TableIndex.DuplicateRows();
            }
            else if (tabControl.SelectedIndex == 3)
            {
                TableCheck.DuplicateRows();
            }
            else
            {
                TableStructure.DuplicateRows();
            }
        }

        /// <summary>
        /// On the data tab this opens or focuses the advanced filter; on the other tabs it moves
        /// keyboard focus to that tab's search field.
        /// </summary>
        public void ShowFilter()
        {
            if (tabControl.SelectedIndex == 0)
            {
                DataController.ShowOrFocusAdvancedFilter();
                return;
            }

            if (tabControl.SelectedIndex == 1 && StructureController != null)
            {
                StructureController.SearchField.Focus();
                Keyboard.Focus(StructureController.SearchField);
            }
            else if (tabControl.SelectedIndex == 2 && IndexController != null)
            {
                IndexController.SearchField.Focus();
                Keyboard.Focus(IndexController.SearchField);
            }
            else if (tabControl.SelectedIndex == 3 && CheckController != null)
            {
                CheckController.SearchField.Focus();
                Keyboard.Focus(CheckController.SearchField);
            }
        }

        /// <summary>
        /// Switches the tab to another item object. Document view aliases are released and views
        /// reset while Item still points at the old item. A different table (Compare false) also
        /// returns to grid mode, and a new object drops queued Add Column clicks before the four
        /// grids take the new item.
        /// </summary>
        public void SetItem(SQLItem item)
        {
            if (!ReferenceEquals(Item, item))
            {
                MongoDocumentShape.ReleaseViewAliases(Item, TableData.ResRows);
                ResetMongoDocument();
            }
            if (!Item.Compare(item))
            {
                ResetMongoMode();
            }
            if (!ReferenceEquals(Item, item))
            {
                PendingStructureAddRows = 0;
            }
            Item = item;
            if (MongoViews.Any()) MongoWorkspace?.ConnectMongoNotifications(item);
            SetHeader(item);
            RowUpdate.ClearCache();
            TableData.Table = item;
            TableStructure.Table = item;
            TableIndex.Table = item;
            TableCheck.Table = item;
            UpdateCreationTabAvailability();
            RefreshMongoDocument();
        }

        /// <summary>
        /// Drops pending edits in all four grids and the document views, then restores the header
        /// name and primary key tokens from the item.
        /// </summary>
        public void DiscardChanges()
        {
            ResetMongoDocument();
            TableData.DiscardChanges(false);
            TableStructure.DiscardChanges(false);
            TableIndex.DiscardChanges(false);
            TableCheck.DiscardChanges(false);
            RowDidChange();
            SetTableHeaderName(Item.Name);
            SetPrimary(Item.Primary);
        }

        /// <summary>
        /// Reloads all four grids in full with no explicit rows and no selection restriction.
        /// </summary>
        public void ReloadData()
        {
            UpdateCreationTabAvailability();
            ReloadData(false, RowType.Data, new List<RowInterface>());
            ReloadData(false, RowType.Index, new List<RowInterface>());
            ReloadData(false, RowType.Check, new List<RowInterface>());
            ReloadData(false, RowType.Structure, new List<RowInterface>());
        }

        /// <summary>
        /// Reloads one grid with this precedence: the given rows when there are any, else the
        /// selected rows when selection is true, else the whole grid. Primary key tokens are reset
        /// from the item afterwards.
        /// </summary>
        public void ReloadData(bool selection, RowType type, List<RowInterface> rows)
        {
            if (DatabaseSv.database == null)
            {
                return;
            }
            switch (type)
            {
                case RowType.Structure:
                    // Foreign key details are preprocessed on every structure row before the grid
                    // redraws.
                    TableStructure.ResRows.ForEach(row =>
                    {
                        DatabaseHelper.PreprocessForeignKey(DatabaseSv.database, Item, row, TableStructure.ResColumns);
                    });
                    if (rows.Count > 0)
                    {
                        TableStructure.ReloadRowInterfaces(rows);
                    }
                    else if (selection)
                    {
                        TableStructure.ReloadSelectedRows();
                    }
                    else
                    {
                        TableStructure.ReloadData();
                    }
                    break;
                case RowType.Index:
                    if (rows.Count > 0)
                    {
                        TableIndex.ReloadRowInterfaces(rows);
                    }
                    else if (selection)
                    {
                        TableIndex.ReloadSelectedRows();
                    }
                    else
                    {
                        TableIndex.ReloadData();
                    }
                    break;
                case RowType.Check:
                    if (rows.Count > 0)
                    {
                        TableCheck.ReloadRowInterfaces(rows);
                    }
                    else if (selection)
                    {
                        TableCheck.ReloadSelectedRows();
                    }
                    else
                    {
                        TableCheck.ReloadData();
                    }
                    break;
                default:
                    if (rows.Count > 0)
                    {
                        TableData.ReloadRowInterfaces(rows);
                    }
                    else if (selection)
                    {
                        TableData.ReloadSelectedRows();
                    }
                    else
                    {
                        TableData.ReloadData();
                    }
                    break;
            }
            SetPrimary(Item.LastPrimary);
        }

        /// <summary>
        /// Rebuilds both primary key token fields; the guard keeps their change events from
        /// re-entering PrimaryTokenFieldChanged.
        /// </summary>
        private void SetPrimary(List<String> primary)
        {
            IsSyncingPrimaryTokenFields = true;
            try
            {
                SetPrimaryTokens(StructureController.PrimaryTokenField, primary);
                SetPrimaryTokens(IndexController.PrimaryTokenField, primary);
            }
            finally
            {
                IsSyncingPrimaryTokenFields = false;
            }
        }

        /// <summary>
        /// Detaches this handler while clearing and re-adding tokens, so the rebuild does not look
        /// like a user edit.
        /// </summary>
        private void SetPrimaryTokens(TokenField tokenField, List<String> primary)
        {
            tokenField.TokenFieldChanged -= PrimaryTokenFieldChanged;
            tokenField.ClearTokens();
            tokenField.AddTokens(primary);
            tokenField.TokenFieldChanged += PrimaryTokenFieldChanged;
        }

        /// <summary>
        /// Copies the edited key into every primary key field except the one the user changed.
        /// </summary>
        private void SyncPrimaryTokenFields(List<string> primary, TokenField source)
        {
            IsSyncingPrimaryTokenFields = true;
            try
            {
                if (source != StructureController.PrimaryTokenField)
                {
                    SetPrimaryTokens(StructureController.PrimaryTokenField, primary);
                }
                if (source != IndexController.PrimaryTokenField)
                {
                    SetPrimaryTokens(IndexController.PrimaryTokenField, primary);
                }
            }
            finally
            {
                IsSyncingPrimaryTokenFields = false;
            }
        }
        /// <summary>
        /// Applies a primary key edit from the structure or index sub-tab. If the sender is not a
        /// TokenField, the structure field is read. Matching the old key calls the parameterless
        /// UpdatePrimary, a different key passes the new list, and then listeners are notified and
        /// an undo entry is recorded.
        /// </summary>
        private void PrimaryTokenFieldChanged(object sender, EventArgs e)
        {
            if (IsSyncingPrimaryTokenFields)
            {
                return;
            }
            if (Item != null)
            {
                if (tabControl.SelectedIndex != 1 && tabControl.SelectedIndex != 2)
                {
                    return;
                }

                var sourceTokenField = sender as TokenField;
                List<string> primary = sourceTokenField?.GetTokens() ?? StructureController.PrimaryTokenField.GetTokens();
                var oldPrimary = Item.Primary;
                SyncPrimaryTokenFields(primary, sourceTokenField);
                if (primary.SequenceEqual(oldPrimary))
                {
                    Item.UpdatePrimary();
                }
                else
                {
                    Item.UpdatePrimary(primary);
                }
                PrimaryChanged?.Invoke(this, null);
                DatabaseSv.AddUndoStack(Item, ActionType.Primary);
            }
        }
        /// <summary>
        /// In document mode the add runs under the navigation semaphore: the active view is flushed
        /// first, and removal or a change of active view during that await cancels the add.
        /// Document mode never falls back to adding a plain grid row.
        /// </summary>
        private async void AddNewDataRow(object sender, RoutedEventArgs e)
        {
            if (ActiveMongoView is { } view)
            {
                await MongoNavigation.WaitAsync();
                try
                {
                    if (MongoRemoved || MongoWorkspace?.RootCommitInProgress == true)
                    {
                        return;
                    }
                    // Commit the active document view before adding a document.
                    if (!await view.FlushAsync(MongoFlushReason.LeaveMode))
                    {
                        return;
                    }
                    if (MongoRemoved || !ReferenceEquals(view, ActiveMongoView))
                    {
                        return;
                    }
                    if (TryAddDocument())
                    {
                        return;
                    }
                }
                finally
                {
                    MongoNavigation.Release();
                }
                return;
            }

            if (TryAddDocument())
            {
                return;
            }
            TableData.AddEmptyRow();
        }

        /// <summary>
        /// An add requested while the structure is loading or reloading is counted instead, because
        /// the load would replace the grid's rows; AddPendingStructureRows replays it afterwards.
        /// </summary>
        private void AddNewStructureRow(object sender, RoutedEventArgs e)
        {
            if (StructureLoadingState == LoadingState.Loading || StructureLoadingState == LoadingState.Reloading)
            {
                PendingStructureAddRows++;
                return;
            }
            TableStructure.AddEmptyRow();
        }

        /// <summary>
        /// The counter is cleared before the loop, so clicks counted while rows are being added
        /// start a fresh count.
        /// </summary>
        private void AddPendingStructureRows()
        {
            var rowsToAdd = PendingStructureAddRows;
            PendingStructureAddRows = 0;
            for (int i = 0; i < rowsToAdd; i++)
            {
                TableStructure.AddEmptyRow();
            }
        }

        private void AddNewCheckRow(object sender, RoutedEventArgs e)
        {
            TableCheck.AddEmptyRow();
        }

        /// <summary>
        /// Refuses with an alert when the driver has no index support; with no database nothing
        /// happens.
        /// </summary>
        private void AddNewIndexRow(object sender, RoutedEventArgs e)
        {
            if (DatabaseSv.database == null)
            {
                return;
            }
            if (!DatabaseSv.database.HasIndex)
            {
                Alert.Show("This feature is not available for this driver");
                return;
            }
            TableIndex.AddEmptyRow();
        }

        /// <summary>
        /// Opens the definition window and fills it asynchronously: the fetch runs on the database
        /// queue and the result reaches the editor through the dispatcher, which keeps running
        /// while the modal dialog is open. With no rows returned, the editor keeps its initial
        /// text.
        /// </summary>
        private void ShowDefinition(object sender, RoutedEventArgs e)
        {
            if (DatabaseSv.database?.Driver() == SQLDriver.Redis)
            {
                Alert.ShowInMain(Localizer.Localized("Coming_soon"), Localizer.Localized("Warning"));
                return;
            }
            var window = new TableDefinitionWindow(DatabaseSv, Item)
            {
                Owner = Window.GetWindow(this)
            };
            DatabaseSv.Queue.Enqueue(() =>
             {
                 var res = DatabaseSv.FetchItemDefinition(Item);
                 if (res.Rows.Count > 0)
                 {
                     var creation = DatabaseHelper.GetItemDefinition(res.Rows[0]);
                     this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                     {
                         window.EditorController.SetText(creation);
                     }));
                 }
             });
            window.ShowDialog();
        }

        /// <summary>
        /// SQL Server can page only when SupportPaging is true for this item; otherwise an alert is
        /// shown. Moving forward adds one page: offset 300 with limit 300 becomes 600.
        /// </summary>
        private void GotoNextPage(object sender, RoutedEventArgs e)
        {
            if (DatabaseSv.database?.Driver() == SQLDriver.MicrosoftSQLServer)
            {
                if (DatabaseSv.database?.SupportPaging(Item) != true)
                {
                    Alert.ShowInMain(Localizer.Localized("Paging_requires_primary_key_or_ss_2012"), Localizer.Localized("Not_support"));
                    return;
                }
            }
            if (!TryCommitPendingEdits())
            {
                return;
            }
            currentOffset += currentLimit;
            InvalidateTableDataLoadSession("next_page");
            ReloadItemAsync();
        }

        /// <summary>
        /// Steps back one page and clamps at the start: offset 100 with limit 300 gives -200, which
        /// becomes 0.
        /// </summary>
        private void GotoPreviousPage(object sender, RoutedEventArgs e)
        {
            if (!TryCommitPendingEdits())
            {
                return;
            }
            currentOffset -= currentLimit;
            if (currentOffset < 0)
            {
                currentOffset = 0;
            }
            InvalidateTableDataLoadSession("previous_page");
            ReloadItemAsync();
        }

        /// <summary>
        /// Fills the paging editor with the current offset and limit when the controller asks to
        /// show it.
        /// </summary>
        private void UpdatePaging(object sender, EventArgs e)
        {
            DataController.OffsetTextBox.Text = $"{currentOffset}";
            DataController.LimitTextBox.Text = $"{currentLimit}";
        }

        /// <summary>
        /// Paging info for page jumps; null when the limit is not positive. The filtered total is
        /// passed only when an exact positive count exists, and the last flag is true when the page
        /// came back shorter than the limit.
        /// </summary>
        private GridJumpPaging JumpPaging
        {
            get
            {
                if (currentLimit <= 0)
                {
                    return null;
                }
                int? filtered = IsEstimate || Total <= 0 ? (int?)null : Total;
                return new GridJumpPaging(currentOffset, currentLimit, filtered, TableData.ResRows.Count < currentLimit);
            }
        }

        /// <summary>
        /// Jumps to an absolute offset; returns false when SQL Server cannot page this item or a
        /// pending edit will not commit. Offset 0 skips the SQL Server check because the first page
        /// needs no paging support.
        /// </summary>
        private bool LoadJumpOffset(int offset)
        {
            if (DatabaseSv.database?.Driver() == SQLDriver.MicrosoftSQLServer && offset > 0)
            {
                if (DatabaseSv.database?.SupportPaging(Item) != true)
                {
                    Alert.ShowInMain(Localizer.Localized("Paging_requires_primary_key_or_ss_2012"), Localizer.Localized("Not_support"));
                    return false;
                }
            }
            if (!TryCommitPendingEdits())
            {
                return false;
            }
            currentOffset = offset;
            InvalidateTableDataLoadSession("jump_page");
            ReloadItemAsync();
            return true;
        }

        /// <summary>
        /// Applies offset and limit from the paging editor. A changed limit is saved to the
        /// connection, so tabs opened later start with it.
        /// </summary>
        private void GotoOffset(int offset, int limit)
        {
            if (!TryCommitPendingEdits())
            {
                return;
            }
            currentOffset = offset;
            currentLimit = limit;

            if (currentOffset < 0)
            {
                currentOffset = 0;
            }
            if (currentLimit < 0)
            {
                currentOffset = 0;
            }
            // Saving currentLimit
            if (DatabaseSv.connection.LimitRowsReturned != currentLimit)
            {
                DatabaseSv.connection.LimitRowsReturned = currentLimit;
                DatabaseSv.connection.Save();
            }
            InvalidateTableDataLoadSession("goto_offset");
            ReloadItemAsync();
        }

        /// <summary>
        /// Keeps the extra slot consistent with the database: where checks replace the index tab, 2
        /// becomes 3; elsewhere 3 becomes 2.
        /// </summary>
        internal override int NormalizeTabIndex(int index)
        {
            var hasChecks = ShowsChecksInPlaceOfIndex(DatabaseSv.database);
            if (index == 2 && hasChecks)
            {
                return 3;
            }
            if (index == 3 && !hasChecks)
            {
                return 2;
            }
            return index;
        }

        /// <summary>
        /// Buttons tagged 2 or 3 are ignored when that sub-tab is unusable; after a switch the
        /// target sub-tab is loaded if it has not been yet.
        /// </summary>
        internal override void ChangeTab(object sender, RoutedEventArgs e)
        {
            if (sender is Button buttonSender)
            {
                if (buttonSender.Tag?.ToString() == 2.ToString() && !CanUseThirdTab())
                {
                    return;
                }
            }
            if (sender is Button indexButtonSender)
            {
                if (indexButtonSender.Tag?.ToString() == 3.ToString() && !CanUseCheckTab())
                {
                    return;
                }
            }
            base.ChangeTab(sender, e);
            LoadItemIfNeeded();
        }

        /// <summary>
        /// Loads whatever the showing sub-tab still lacks: metadata, first-page rows with counts,
        /// structure, indexes or checks. Document modes always show the data tab. A restored tab
        /// first runs a zero-row probe query and closes itself if the query fails.
        /// </summary>
        public async void LoadItemIfNeeded()
        {
            if (Item == null)
            {
                return;
            }
            if (HasMongoModes)
            {
                tabControl.SelectedIndex = 0;
            }
            if (IsRestoredFromCache)
            {
                IsRestoredFromCache = false;

                // Test simple query for table
                QueryResultInterface res = null;
                await DatabaseSv.Queue.Enqueue(() =>
                {
                    var query = DatabaseSv.FetchRowQuery(Item, null, 0, 0, "", "", allowFiltering, 0);
                    res = DatabaseSv.ExecuteQuery(query);
                });

                // Go back if table/views could not open
                if (res == null || res.Status != 0)
                {
                    CloseTab(this);
                    return;
                }
            }

            // Unsaved foreign key inserts and edits are captured before the metadata load and
            // re-attached afterwards, so they survive it.
            var dirtyForeignKeys = DirtyForeignKeys();

            if (DatabaseSv.database?.Driver() != SQLDriver.Redis && !Item.MetaLoaded)
            {
                Item.MetaLoaded = true;
                var metaItem = Item;
                await DatabaseSv.Queue.Enqueue(() =>
                {
                    DatabaseSv.LoadTableMetaData(Item);
                });
                RestoreDirtyForeignKeys(dirtyForeignKeys);
                // On PostgreSQL an already loaded structure is redrawn once foreign keys arrive,
                // but only if the tab still shows the same item after the await.
                if (DatabaseSv.database?.Driver() == SQLDriver.PostgreSQL &&
                    ReferenceEquals(Item, metaItem) &&
                    StructureLoadingState == LoadingState.Loaded &&
                    Item.ForeignKeys.Count > 0)
                {
                    ReloadData(false, RowType.Structure, new List<RowInterface>());
                }
            }
            SetTableHeaderName(Item.LastName);
            SetPrimary(Item.LastPrimary);
            UpdateIndexTabVisibility();
            UpdateCreationTabAvailability();
            if (tabControl.SelectedIndex == 0)
            {
                // Rows are already present or on their way, so only selection state and the
                // document projection are refreshed.
                if (DataLoadingState != LoadingState.NotLoaded)
                {
                    TableData.UpdateSelectedStateIfNeeded();
                    RefreshMongoDocument();
                    return;
                }
                DataLoadingState = LoadingState.Loading;

                RowUpdate.ClearCache();

                // Clear up all rows
                TableData.CleanUpRows();

                // The rows arrive through AppendData callbacks; awaiting the queue only waits for
                // the fetch call to finish.
                var session = BeginTableDataAppendSessionIfNeeded();
                var request = session.Request;
                if (!await ExecuteTableDataRequestAsync(session))
                {
                    return;
                }
                if (!IsCurrentTableDataLoadGeneration(request.Generation))
                {
                    return;
                }
                // The estimate count never updates the label by itself; an exact count follows
                // when ShouldCountExactly allows it. After every await the generation is checked
                // again, so results for a superseded load are dropped.
                QueryResultInterface ResCount = null;
                if (CountsRows())
                {
                    await DatabaseSv.Queue.Enqueue(() =>
                    {
                        ResCount = DatabaseSv.CountRows(Item, true);
                    });
                }
                if (!IsCurrentTableDataLoadGeneration(request.Generation))
                {
                    return;
                }
                UpdateCounter(ResCount, true, false); // first query should always be estiamted

                if (CountsRows() && ShouldCountExactly(EstimatedTotal))
                {
                    await DatabaseSv.Queue.Enqueue(() =>
                    {
                        ResCount = DatabaseSv.CountRows(Item, false, request.Condition);
                    });
                    if (!IsCurrentTableDataLoadGeneration(request.Generation))
                    {
                        return;
                    }
                    UpdateCounter(ResCount, false);
                }
                else
                {
                    UpdateCounter();
                }
                FinishTableDataCountSession(request.Generation);
            }
            if (tabControl.SelectedIndex == 1)
            {
                if (StructureLoadingState != LoadingState.NotLoaded)
                {
                    return;
                }

                StructureLoadingState = LoadingState.Loading;
                var structureFromCache = Item.CachedStructureResult != null;
                LogTableStructureLoadStart("initial", structureFromCache, Item.WillInsert);
                // The var pattern always matches, so this branch depends only on WillInsert;
                // insertColumnRow may be null, and then the structure opens with no columns.
                if (Item.WillInsert && Item.WillInsertColumns.FirstOrDefault() is var insertColumnRow)
                {
                    var columns = insertColumnRow?.AllColumns ?? new List<ColumnInterface>();

                    TableStructure.AppendData(columns, new List<RowInterface>());
                    TableStructure.FinishLoadingData();
                }
                else
                {
                    QueryResultInterface structureRes = null;

                    // The cached structure result is reused when present; otherwise the fetch
                    // fills the item's structure cache and marks columns loaded only when the
                    // query status is 0.
                    await DatabaseSv.Queue.Enqueue(() =>
                    {
                        // REMOVE CACHE WHEN CHANGE TAB OR RELOAD
                        if (Item.CachedStructureResult != null)
                        {
                            structureRes = Item.CachedStructureResult;
                            return;
                        }
                        structureRes = DatabaseSv.FetchStructure(Item);
                        Item.CachedStructureResult = structureRes;
                        Item.CachedStructure = structureRes.Rows;
                        Item.IsColumnLoaded = structureRes.Status == 0;
                    });
                    if (structureRes != null)
                    {
                        DatabaseHelper.FormatStructureResult(DatabaseSv, Item, structureRes);

                        // With pending column updates, each fetched row is registered so those
                        // edits re-attach to the fresh rows.
                        if (Item.WillUpdateColumns.Count > 0)
                        {
                            foreach (var row in structureRes.Rows)
                            {
                                Item.AddUpdateRow(RowType.Structure, row);
                            }
                        }

                        // For a table still being created, fetched rows are cleared, so only the
                        // new columns appear.
                        if (Item.WillInsert)
                        {
                            structureRes.Rows.Clear();
                        }

                        var columns = DatabaseHelper.GetStructureColumns(structureRes.Columns ?? new List<ColumnInterface>(), Item);
                        TableStructure.LoadData(structureRes, columns);
                    }
                    if (Item.ColumnsLoaded)
                    {
                        Item.RebuildColumns();
                    }
                }
                // After the structure loads, the shared search is reapplied, the state becomes
                // Loaded, and queued Add Column clicks are replayed.
                ApplyTableHeaderSearch();
                StructureLoadingState = LoadingState.Loaded;
                AddPendingStructureRows();
            }
            // Index and check sub-tabs load once, and only where the database and a saved table
            // allow them.
            if (tabControl.SelectedIndex == 2)
            {
                if (!CanUseIndexTab())
                {
                    return;
                }
                if (IndexLoadingState != LoadingState.NotLoaded)
                {
                    return;
                }
                IndexLoadingState = LoadingState.Loading;
                await LoadTableIndexAsync("initial");
                IndexLoadingState = LoadingState.Loaded;
            }
            if (tabControl.SelectedIndex == 3)
            {
                if (!CanUseCheckTab())
                {
                    return;
                }
                if (CheckLoadingState != LoadingState.NotLoaded)
                {
                    return;
                }
                CheckLoadingState = LoadingState.Loading;
                await LoadTableChecksAsync();
                CheckLoadingState = LoadingState.Loaded;
            }
        }

        /// <summary>
        /// Reloads every part already loaded: data, structure, indexes and checks. Data reloads
        /// only from Loaded or when ALLOW FILTERING was just accepted, so a load still running is
        /// left to finish; its superseded completion then sees PendingTableDataReload and calls
        /// this again with the state set to Loaded.
        /// </summary>
        public async void ReloadItemAsync()
        {
            if (Item == null)
            {
                return;
            }
            if (!TryCommitPendingEdits())
            {
                return;
            }
            // No query is sent while disconnected; the workspace window offers to reconnect
            // instead.
            if (DatabaseSv.IsDisconnected)
            {
                if (Window.GetWindow(this) is WorkspaceWindow window)
                {
                    window.ShowReconnectDialog();
                }
                return;
            }

            var dirtyForeignKeys = DirtyForeignKeys();

            if (DatabaseSv.database?.Driver() != SQLDriver.Redis && !Item.MetaLoaded)
            {
                Item.MetaLoaded = true;
                await DatabaseSv.Queue.Enqueue(() =>
                {
                    DatabaseSv.LoadTableMetaData(Item);
                });
                RestoreDirtyForeignKeys(dirtyForeignKeys);
            }
            SetTableHeaderName(Item.LastName);
            SetPrimary(Item.LastPrimary);
            UpdateIndexTabVisibility();
            UpdateCreationTabAvailability();

            if (DataLoadingState == LoadingState.Loaded || allowFiltering)
            {
                // A document view that refuses to flush its draft cancels the whole reload.
                if (!await BeforeMongoReloadAsync())
                {
                    return;
                }
                DataLoadingState = LoadingState.Reloading;
                RowUpdate.ClearCache();
                var session = BeginTableDataAppendSessionIfNeeded();
                var request = session.Request;
                // Captured from the request because BeginTableDataAppendSessionIfNeeded has
                // already reset the field.
                var allowCountFiltering = request.AllowFiltering;
                if (!await ExecuteTableDataRequestAsync(session))
                {
                    return;
                }
                if (!IsCurrentTableDataLoadGeneration(request.Generation))
                {
                    return;
                }
                QueryResultInterface ResCount = null;
                if (CountsRows())
                {
                    await DatabaseSv.Queue.Enqueue(() =>
                    {
                        ResCount = DatabaseSv.CountRows(Item, true, "", allowCountFiltering);
                    });
                }
                if (!IsCurrentTableDataLoadGeneration(request.Generation))
                {
                    return;
                }
                UpdateCounter(ResCount, true, false); // first query should always be estiamted

                if (CountsRows() && ShouldCountExactly(EstimatedTotal))
                {
                    await DatabaseSv.Queue.Enqueue(() =>
                    {
                        ResCount = DatabaseSv.CountRows(Item, false, request.Condition, allowCountFiltering);
                    });
                    if (!IsCurrentTableDataLoadGeneration(request.Generation))
                    {
                        return;
                    }
                    UpdateCounter(ResCount, false);
                }
                else
                {
                    UpdateCounter();
                }
                FinishTableDataCountSession(request.Generation);
            }
            if (StructureLoadingState == LoadingState.Loaded)
            {
                // Cached triggers and structure are dropped, so the structure is fetched from the
                // database again.
                StructureLoadingState = LoadingState.Reloading;
                // REMOVE CACHE WHEN CHANGE TAB OR RELOAD
                Item.CachedTriggers = null;
                Item.CachedStructureResult = null;
                QueryResultInterface ResStructure = null;
                var structureFromCache = Item.CachedStructureResult != null;
                LogTableStructureLoadStart("reload", structureFromCache, Item.WillInsert);
                await DatabaseSv.Queue.Enqueue(() =>
                {
                    if (Item.CachedStructureResult != null)
                    {
                        ResStructure = Item.CachedStructureResult;
                        return;
                    }
                    ResStructure = DatabaseSv.FetchStructure(Item);
                    Item.CachedStructureResult = ResStructure;
                    Item.CachedStructure = ResStructure.Rows;
                    Item.IsColumnLoaded = ResStructure.Status == 0;
                });
                if (ResStructure != null)
                {
                    DatabaseHelper.FormatStructureResult(DatabaseSv, Item, ResStructure);
                    if (Item.WillUpdateColumns.Count > 0)
                    {
                        foreach (var row in ResStructure.Rows)
                        {
                            Item.AddUpdateRow(RowType.Structure, row);
                        }
                    }
                    if (Item.WillInsert)
                    {
                        ResStructure.Rows.Clear();
                    }
                    var columns = DatabaseHelper.GetStructureColumns(ResStructure.Columns, Item);
                    TableStructure.LoadData(ResStructure, columns);
                }
                if (Item.ColumnsLoaded)
                {
                    Item.RebuildColumns();
                }
                ApplyTableHeaderSearch();
                StructureLoadingState = LoadingState.Loaded;
                AddPendingStructureRows();
            }
            if (IndexLoadingState == LoadingState.Loaded && CanUseIndexTab())
            {
                IndexLoadingState = LoadingState.Reloading;
                await LoadTableIndexAsync("reload");
                IndexLoadingState = LoadingState.Loaded;
            }
            if (CheckLoadingState == LoadingState.Loaded && CanUseCheckTab())
            {
                CheckLoadingState = LoadingState.Reloading;
                await LoadTableChecksAsync();
                CheckLoadingState = LoadingState.Loaded;
            }
        }

        /// <summary>
        /// Reloads only the sub-tab that is showing. On the data tab any running load is
        /// force-superseded first, so this refresh takes over at once instead of waiting for it.
        /// </summary>
        public async void ReloadCurrentTabAsync()
        {
            if (Item == null)
            {
                return;
            }
            if (!TryCommitPendingEdits())
            {
                return;
            }
            if (tabControl.SelectedIndex == 0)
            {
                ForceSupersedeTableDataLoadSession("manual_current_tab_reload");
            }
            if (DatabaseSv.IsDisconnected)
            {
                if (Window.GetWindow(this) is WorkspaceWindow window)
                {
                    window.ShowReconnectDialog();
                }
                return;
            }
            UpdateIndexTabVisibility();
            UpdateCreationTabAvailability();

            if (tabControl.SelectedIndex == 0)
            {
                if ((DataLoadingState == LoadingState.Loading || DataLoadingState == LoadingState.Reloading) && !allowFiltering)
                {
                    return;
                }
                if (!await BeforeMongoReloadAsync())
                {
                    return;
                }

                DataLoadingState = LoadingState.Reloading;

                var session = BeginTableDataAppendSessionIfNeeded();
                var request = session.Request;
                var allowCountFiltering = request.AllowFiltering;
                if (!await ExecuteTableDataRequestAsync(session))
                {
                    return;
                }
                if (!IsCurrentTableDataLoadGeneration(request.Generation))
                {
                    return;
                }
                QueryResultInterface ResCount = null;
                if (CountsRows())
                {
                    await DatabaseSv.Queue.Enqueue(() =>
                    {
                        ResCount = DatabaseSv.CountRows(Item, true, "", allowCountFiltering);
                    });
                }
                if (!IsCurrentTableDataLoadGeneration(request.Generation))
                {
                    return;
                }
                UpdateCounter(ResCount, true, false); // first query should always be estiamted

                if (CountsRows() && ShouldCountExactly(EstimatedTotal))
                {
                    await DatabaseSv.Queue.Enqueue(() =>
                   {
                       ResCount = DatabaseSv.CountRows(Item, false, request.Condition, allowCountFiltering);
                   });
                    if (!IsCurrentTableDataLoadGeneration(request.Generation))
                    {
                        return;
                    }
                    UpdateCounter(ResCount, false);
                }
                else
                {
                    UpdateCounter();
                }
                FinishTableDataCountSession(request.Generation);
            }
            if (tabControl.SelectedIndex == 1)
            {
                // The structure sub-tab also refreshes metadata and the header fields, with dirty
                // foreign keys kept across the load.
                var dirtyForeignKeys = DirtyForeignKeys();
                if (DatabaseSv.database?.Driver() != SQLDriver.Redis && !Item.MetaLoaded)
                {
                    Item.MetaLoaded = true;
                    await DatabaseSv.Queue.Enqueue(() =>
                    {
                        DatabaseSv.LoadTableMetaData(Item);
                    });
                    RestoreDirtyForeignKeys(dirtyForeignKeys);
                }
                SetTableHeaderName(Item.LastName);
                SetPrimary(Item.LastPrimary);

                // A structure load already running is not started twice.
                if (StructureLoadingState != LoadingState.Loading && StructureLoadingState != LoadingState.Reloading)
                {
                    StructureLoadingState = LoadingState.Reloading;
                    // REMOVE CACHE WHEN CHANGE TAB OR RELOAD
                    Item.CachedStructureResult = null;
                    QueryResultInterface ResStructure = null;
                    var structureFromCache = Item.CachedStructureResult != null;
                    LogTableStructureLoadStart("current_tab_reload", structureFromCache, Item.WillInsert);
                    await DatabaseSv.Queue.Enqueue(() =>
                    {
                        if (Item.CachedStructureResult != null)
                        {
                            ResStructure = Item.CachedStructureResult;
                            return;
                        }
                        ResStructure = DatabaseSv.FetchStructure(Item);
                        Item.CachedStructureResult = ResStructure;
                        Item.CachedStructure = ResStructure.Rows;
                        Item.IsColumnLoaded = ResStructure.Status == 0;
                    });
                    if (ResStructure != null)
                    {
                        DatabaseHelper.FormatStructureResult(DatabaseSv, Item, ResStructure);

                        if (Item.WillUpdateColumns.Count > 0)
                        {
                            foreach (var row in ResStructure.Rows)
                            {
                                Item.AddUpdateRow(RowType.Structure, row);
                            }
                        }

                        if (Item.WillInsert)
                        {
                            ResStructure.Rows.Clear();
                        }

                        var columns = DatabaseHelper.GetStructureColumns(ResStructure.Columns, Item);
                        TableStructure.LoadData(ResStructure, columns);
                    }
                    if (Item.ColumnsLoaded)
                    {
                        Item.RebuildColumns();
                    }
                    ApplyTableHeaderSearch();
                    StructureLoadingState = LoadingState.Loaded;
                    AddPendingStructureRows();
                }
            }
            if (tabControl.SelectedIndex == 2 && CanUseIndexTab())
            {
                if (IndexLoadingState != LoadingState.Loading && IndexLoadingState != LoadingState.Reloading)
                {
                    IndexLoadingState = LoadingState.Reloading;
                    await LoadTableIndexAsync("current_tab_reload");
                    IndexLoadingState = LoadingState.Loaded;
                }
            }
            if (tabControl.SelectedIndex == 3 && CanUseCheckTab())
            {
                if (CheckLoadingState != LoadingState.Loading && CheckLoadingState != LoadingState.Reloading)
                {
                    CheckLoadingState = LoadingState.Reloading;
                    await LoadTableChecksAsync();
                    CheckLoadingState = LoadingState.Loaded;
                }
            }
        }

        /// <summary>
        /// Returns null when nothing was fetched or no row updates are pending; document rows pass
        /// the item so their pending changes can be matched.
        /// </summary>
        private RowUpdateService.RestorePlan PrepareDirtyRestorePlan(List<RowInterface> rows)
        {
            if (rows.Count == 0 || Item.WillUpdateRows.Count == 0)
            {
                return null;
            }
            return RowUpdate.PrepareRestorePlan(rows, HasMongoRows ? Item : null);
        }

        /// <summary>
        /// A null plan means nothing needs restoring.
        /// </summary>
        private void ApplyDirtyRestorePlan(RowUpdateService.RestorePlan plan)
        {
            if (plan == null)
            {
                return;
            }
            RowUpdate.ApplyRestorePlan(plan);
        }

        /// <summary>
        /// Receives every callback of the row query: partial batches with finished false, then a
        /// final call with finished true. Stale or abandoned callbacks are dropped, successful
        /// batches are buffered into the session, and the buffered rows are published to the grid
        /// through its dispatcher, at the end or throttled to one push per 300 ms while the load
        /// streams.
        /// </summary>
        private void AppendData(TableDataLoadSession session, bool finished, QueryResultInterface res)
        {
            if (session.IsAbandoned)
            {
                return;
            }
            var request = session.Request;
            if (!IsCurrentTableDataLoadGeneration(request.Generation))
            {
                HandleStaleTableDataCallback(session, finished);
                return;
            }

            if (res != null && res.Status == 0)
            {
                // A session that refuses more rows has been closed, so this batch is ignored.
                if (!session.TryAppendRows(res.Rows))
                {
                    return;
                }
                DataController.UpdateCachedField(Item, res);
                SetError(null);
            }

            DataController.ShowFilterIfNeeded();

            if (finished)
            {
                if (res != null && res.Status == 1)
                {
                    // Cassandra reports a query that needs ALLOW FILTERING; if the user says yes,
                    // the flag is set and a reload sends it once.
                    if (DatabaseSv.database?.Driver() == SQLDriver.Cassandra && res.Message.Contains("ALLOW FILTERING"))
                    {
                        TableData.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                        {
                            var result = Alert.Show(res.Message, "ALLOW FILTERING", new AlertOption(buttonType: MessageBoxButton.YesNo));
                            if (result == MessageBoxResult.Yes)
                            {
                                allowFiltering = true;
                                ReloadItemAsync();
                            }
                        }));
                    }
                    else
                    {
                        SetError("Error");
                        Alert.ShowInMain(res.Message, Localizer.Localized("Error"), new AlertOption()
                        {
                            DatabaseSv = DatabaseSv,
                        });
                    }
                }

                // Takes all rows still buffered; if the session has none to give, nothing is
                // published.
                if (!session.TryTakeBufferedRows(out var rows))
                {
                    return;
                }
                // The restore plan is prepared before switching to the UI thread, so only its
                // application runs there.
                var restorePlan = PrepareDirtyRestorePlan(rows);
                TableData.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                {
                    // The generation is checked again on the UI thread, because a newer load may
                    // have started while this was queued.
                    if (!IsCurrentTableDataLoadGeneration(request.Generation))
                    {
                        CompleteSupersededTableDataLoadSession(request);
                        return;
                    }
                    if (res != null && res.Status == 0)
                    {
                        // On a reload, the old rows are cleared right before the first new rows
                        // are appended, so the grid is never left empty while the query runs.
                        PrepareTableDataForReloadAppend(session);
                        ApplyDirtyRestorePlan(restorePlan);
                        TableData.AppendData(res.Columns, rows);
                        TableData.RestoreSelectionAnchor(session);
                        TableDataReloadPublishedRows = TableDataReloadPublishedRows || rows.Count > 0;
                    }
                    else
                    {
                        // A failed or empty final callback still clears the pending-replacement
                        // and appending flags, so the grid stops waiting for rows.
                        TableData.IsDataReplacementPending = false;
                        TableData.IsAppendingData = false;
                    }
                    // Once the grid finishes, the load is marked done: document rows are rebound
                    // and the projection refreshed, then paging buttons and the jump helper are
                    // updated and the append session is closed.
                    TableData.FinishLoadingData(() =>
                    {
                        if (!IsCurrentTableDataLoadGeneration(request.Generation))
                        {
                            CompleteSupersededTableDataLoadSession(request);
                            return;
                        }
                        DataLoadingState = LoadingState.Loaded;
                        if (HasMongoRows)
                        {
                            foreach (var fetchedRow in TableData.ResRows)
                            {
                                MongoDocumentShape.RebindDiscoveredFields(fetchedRow);
                            }
                            TableData.ColumnFilterHandler(DataController.CopyAppliedColumnNames(), EventArgs.Empty);
                        }
                        RefreshMongoDocument();
                        PendingTableDataReload = false;
                        TableData.RestoreSelectionAnchor(session, true);
                        UpdateCounter();
                        DataController.UpdatedFilters();
                        DataController.ValidatePagingButtons(TableData.TotalRows(), currentOffset, currentLimit);
                        DataController.UpdateFilterState(res != null && res.Status == 0);
                        DataController.LoadCachedFieldAsyncIfNeeded();
                        JumpTablePages.DidFinishLoad(res != null && res.Status == 0);
                        FinishTableDataAppendSession(request.Generation);
                        // If the sort or filter changed while this load ran, its rows belong to
                        // the old query, so another reload starts.
                        if (currentSort != request.Sort || request.Condition != DataController.CurrentFilterCondition)
                        {
                            ReloadItemAsync();
                        }
                    });
                }));
            }
            else if (DataLoadingState != LoadingState.Reloading || TableData.IsAppendingData) // just append some rows
            {
                // Progressive pushes happen only when not reloading or in appending mode. With the
                // last push at t=0, a batch at t=100 stays buffered; the first batch after t=300
                // takes everything buffered so far.
                if (DateTimeOffset.Now.ToUnixTimeMilliseconds() - lastTimeRefresh > 300 && needRefresh)
                {
                    lastTimeRefresh = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                    needRefresh = false;

                    if (!session.TryTakeBufferedRows(out var rows))
                    {
                        // No rows to take, so the throttle slot is reopened for the next batch.
                        needRefresh = true;
                        return;
                    }
                    var restorePlan = PrepareDirtyRestorePlan(rows);

                    if (res != null && res.Status == 0)
                    {
                        TableData.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                        {
                            if (!IsCurrentTableDataLoadGeneration(request.Generation))
                            {
                                // A stale push only reopens the throttle slot; its rows are
                                // dropped.
                                needRefresh = true;
                                return;
                            }
                            PrepareTableDataForReloadAppend(session);
                            ApplyDirtyRestorePlan(restorePlan);
                            TableData.AppendData(res.Columns, rows);
                            TableData.RestoreSelectionAnchor(session);
                            TableDataReloadPublishedRows = TableDataReloadPublishedRows || rows.Count > 0;
                            UpdateCounter();
                            needRefresh = true;
                        }));
                    }
                }
            }
            else if (DateTimeOffset.Now.ToUnixTimeMilliseconds() - lastTimeRefresh > 300 && needRefresh)
            {
                // Just update quickly a row counter
                lastTimeRefresh = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                // During a non-appending reload the rows stay buffered; only the counter is
                // refreshed, showing the buffered count.
                needRefresh = false;
                TableData.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                {
                    UpdateCounter();
                    needRefresh = true;
                }));
            }
        }

        /// <summary>
        /// Starts a new session: both generation counters get the new value, state from the
        /// previous session is cleared, and a snapshot of offset, limit, sort, filter and the
        /// one-shot ALLOW FILTERING flag becomes the request. During a reload the grid keeps its
        /// old rows until replacements arrive.
        /// </summary>
        private TableDataLoadSession BeginTableDataAppendSessionIfNeeded()
        {
            TableData.IsDataReplacementPending = DataLoadingState == LoadingState.Reloading;
            TableDataAppendSessionGeneration += 1;
            ActiveTableDataLoadGeneration = TableDataAppendSessionGeneration;
            PendingTableDataReload = false;
            TableDataReloadClearedRows = false;
            TableDataReloadPublishedRows = false;
            TableDataAppendSessionFinished = false;
            TableDataCountSessionFinished = false;
            needRefresh = true;
            TableData.CancelPendingAppendQueue();
            // Pages of 1000 rows or more are appended progressively; smaller pages are published
            // once at the end.
            TableData.IsAppendingData = currentLimit >= TableDataAppendSessionRowThreshold;
            ResetTableDataCounterState();
            var request = new TableDataLoadRequest(
                TableDataAppendSessionGeneration,
                currentOffset,
                currentLimit,
                currentSort,
                DataController.CurrentFilterCondition,
                allowFiltering);
            allowFiltering = false;
            var session = new TableDataLoadSession(request);
            ActiveTableDataLoadSession = session;
            return session;
        }

        /// <summary>
        /// Queues the fetch for the session's request, with every callback routed to AppendData.
        /// Redis counts the table first. An exception shows the error, completes the session as
        /// failed and returns false, so callers skip counting.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> ExecuteTableDataRequestAsync(TableDataLoadSession session)
        {
            var request = session.Request;
            try
            {
                await DatabaseSv.Queue.Enqueue(() =>
               {
                   if (DatabaseSv.database?.Driver() == SQLDriver.Redis)
                   {
                       DatabaseSv.CountTable(Item);
                   }
                   var query = DatabaseSv.FetchRowQuery(Item, null, request.Offset, request.Limit, request.Sort, request.Condition, request.AllowFiltering,
                                                        AppDelegate.AppSetting.DefaultTableOrderBy);
                   query.UseCompactRows = true;
                   DatabaseSv.ExecuteQuery(query, (finished, res) =>
                   {
                       AppendData(session, finished, res);
                   });
               });
                return true;
            }
            catch (Exception)
            {
                SetError("Error");
                CompleteFailedTableDataLoadSession(request);
                return false;
            }
        }

        /// <summary>
        /// Marks a running load as outdated without stopping it. Only the session counter is
        /// bumped, so its callbacks stop being current; the active generation still matches it,
        /// which lets its final callback complete it and start the pending reload. Does nothing
        /// when no load is running.
        /// </summary>
        private void InvalidateTableDataLoadSession(string reason)
        {
            if (DataLoadingState != LoadingState.Loading && DataLoadingState != LoadingState.Reloading)
            {
                return;
            }
            PendingTableDataReload = true;

            // Bump generation first to make all in-flight fetch/count stale.
            TableDataAppendSessionGeneration += 1;
            needRefresh = true;
            TableData.CancelPendingAppendQueue();
            if (TableDataReloadPublishedRows)
            {
                // Rows from the abandoned load are already on screen; keep
                // showing them until the replacement load publishes its own
                // rows, so the grid never flashes to empty.
                TableDataReloadPublishedRows = false;
                TableData.IsDataReplacementPending = true;
            }
        }

        /// <summary>
        /// Drops a running load at once: the session is abandoned and the active generation zeroed,
        /// so even its final callback completes nothing. The state becomes Loaded, so the caller's
        /// ReloadItemAsync fetches data immediately.
        /// </summary>
        private void ForceSupersedeTableDataLoadSession(string reason)
        {
            if (DataLoadingState != LoadingState.Loading && DataLoadingState != LoadingState.Reloading)
            {
                return;
            }
            TableDataAppendSessionGeneration += 1;
            ActiveTableDataLoadGeneration = 0;
            ActiveTableDataLoadSession?.Abandon();
            ActiveTableDataLoadSession = null;
            PendingTableDataReload = false;
            TableDataReloadClearedRows = false;
            TableDataReloadPublishedRows = false;
            TableDataAppendSessionFinished = false;
            TableDataCountSessionFinished = false;
            needRefresh = true;
            TableData.CancelPendingAppendQueue();
            TableData.IsAppendingData = false;
            TableData.IsDataReplacementPending = false;
            DataLoadingState = LoadingState.Loaded;
            UpdateCounter();
        }

        /// <summary>
        /// Current only while no later session has started or been invalidated and the session
        /// still owns the grid; either mismatch makes a callback stale.
        /// </summary>
        private bool IsCurrentTableDataLoadGeneration(int generation)
        {
            return generation == ActiveTableDataLoadGeneration && generation == TableDataAppendSessionGeneration;
        }

        /// <summary>
        /// Buffered rows of a stale session are discarded; only its final callback completes it,
        /// which clears the loading state.
        /// </summary>
        private void HandleStaleTableDataCallback(TableDataLoadSession session, bool finished)
        {
            if (session.IsAbandoned)
            {
                return;
            }
            session.DiscardBufferedRows();
            if (!finished)
            {
                return;
            }

            // Close the session even if it was never made current; only the
            // final callback is allowed to clear the loading indicator.
            CompleteSupersededTableDataLoadSession(session.Request);
        }

        /// <summary>
        /// Posted to the dispatcher and applied only if this request still owns the grid. It
        /// releases the grid, then reloads when an invalidation is pending or the sort or filter
        /// changed, or otherwise just marks the load done.
        /// </summary>
        private void CompleteSupersededTableDataLoadSession(TableDataLoadRequest request)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (request.Generation != ActiveTableDataLoadGeneration)
                {
                    return;
                }
                ActiveTableDataLoadGeneration = 0;
                ActiveTableDataLoadSession = null;
                TableData.IsAppendingData = false;
                TableData.IsDataReplacementPending = false;
                if (PendingTableDataReload || currentSort != request.Sort || request.Condition != DataController.CurrentFilterCondition)
                {
                    PendingTableDataReload = false;
                    DataLoadingState = LoadingState.Loaded;
                    ReloadItemAsync();
                    return;
                }
                DataLoadingState = LoadingState.Loaded;
                UpdateCounter();
            }));
        }

        /// <summary>
        /// A failed load is finished the same way as a superseded one, which may start a pending
        /// reload.
        /// </summary>
        private void CompleteFailedTableDataLoadSession(TableDataLoadRequest request)
        {
            CompleteSupersededTableDataLoadSession(request);
        }

        /// <summary>
        /// Runs once per reload and only during a reload. The selection anchor is captured before
        /// rows are cleared, so it can be restored after the new rows appear. After a foreign key
        /// change, columns are rebuilt as well.
        /// </summary>
        private void PrepareTableDataForReloadAppend(TableDataLoadSession session)
        {
            if (DataLoadingState != LoadingState.Reloading || TableDataReloadClearedRows)
            {
                return;
            }
            TableData.CaptureSelectionAnchor(session);
            if (IsNeedReloadColumn)
            {
                TableData.CleanUpData();
            }
            else
            {
                TableData.PrepareRowsForReloadAppend();
            }
            TableData.IsDataReplacementPending = false;
            TableData.IsAppendingData = currentLimit >= TableDataAppendSessionRowThreshold;
            TableDataReloadClearedRows = true;
        }

        /// <summary>
        /// Waits 200 ms before leaving appending mode, and only if the same session is still
        /// current; a newer session keeps its own state.
        /// </summary>
        private void FinishTableDataAppendSession(int generation)
        {
            Dispatcher.Delay(200, new Action(() =>
            {
                if (generation == TableDataAppendSessionGeneration && generation == ActiveTableDataLoadGeneration)
                {
                    TableData.IsAppendingData = false;
                    TableDataAppendSessionFinished = true;
                    TryCompleteTableDataLoadSession(generation);
                }
            }));
        }

        /// <summary>
        /// Marks the count half as done for a current session and tries to complete it.
        /// </summary>
        private void FinishTableDataCountSession(int generation)
        {
            if (!IsCurrentTableDataLoadGeneration(generation))
            {
                return;
            }
            TableDataCountSessionFinished = true;
            TryCompleteTableDataLoadSession(generation);
        }

        /// <summary>
        /// Releases the session only when the row stream and the count have both finished and it is
        /// still current; whichever finishes second completes it.
        /// </summary>
        private void TryCompleteTableDataLoadSession(int generation)
        {
            if (generation != ActiveTableDataLoadGeneration || generation != TableDataAppendSessionGeneration || !TableDataAppendSessionFinished || !TableDataCountSessionFinished)
            {
                return;
            }
            ActiveTableDataLoadGeneration = 0;
            ActiveTableDataLoadSession = null;
            TableData.IsDataReplacementPending = false;
        }

        /// <summary>
        /// Clears the counts before each new session so totals from the previous query are not
        /// shown.
        /// </summary>
        private void ResetTableDataCounterState()
        {
            Total = 0;
            EstimatedTotal = -1;
            IsEstimate = false;
        }

        private void LogTableStructureLoadStart(string loadKind, bool fromCache, bool willInsert)
        {
        }

        private void LogTableIndexLoadStart(string loadKind)
        {
        }

        /// <summary>
        /// Parses the first cell of the first row as an int: "12345" with estimate true sets
        /// EstimatedTotal to 12345 and IsEstimate to true. Empty results, non-numeric text and
        /// values too large for an int leave the state unchanged.
        /// </summary>
        private void UpdateCounter(QueryResultInterface res, bool estimate, bool updateLabel = true)
        {
            if (res != null)
            {
                if (res.Rows.Count == 0)
                {
                    return;
                }
                var content = res.Rows[0]?.Raw(0) ?? "";
                if (content == null)
                {
                    return;
                }
                if (!int.TryParse(content, out int count))
                {
                    return;
                }
                if (estimate)
                {
                    EstimatedTotal = count;
                }
                else
                {
                    Total = count;
                }
                IsEstimate = estimate;
                if (updateLabel)
                {
                    UpdateCounter();
                }
            }
        }

        /// <summary>
        /// Vertica counts rows only where the helper reports estimate support; every other driver,
        /// and a missing database, counts.
        /// </summary>
        private bool CountsRows()
        {
            if (DatabaseSv.database?.Driver() is SQLDriver driver and SQLDriver.Vertica)
            {
                return DatabaseHelper.IsSupportEstimate(driver);
            }
            return true;
        }

        /// <summary>
        /// Builds the counter label in this order: error, fetching progress, zero rows, plain range
        /// when not counting, selection count, estimated total, exact total. Document views count
        /// one selected document at most. Example: offset 300, 300 rows and estimate 10000 show
        /// 301-600 of ~10,000.
        /// </summary>
        private void UpdateCounter()
        {
            var selectedRows = MongoJson is { } json ? (json.CurrentSelection.Row == null ? 0 : 1)
                : MongoTreeDocument is { } tree ? (tree.CurrentSelection.Row == null ? 0 : 1)
                : TableData.EffectiveSelectedRowCount;
            var fetching = IsFetchingTableDataRows();
            var totalRows = fetching ? CurrentFetchingRowsCount() : TableData.TotalRows();
            if (!string.IsNullOrEmpty(LastErrorMessage))
            {
                // Use "Query Count" for overwriting to show error from later-run query (ex. 'Atlas Search' indexes in MongoDB)
                DataController.QueryCount.Content = LastErrorMessage;
            }
            else if (fetching)
            {
                if (totalRows <= 0)
                {
                    DataController.QueryCount.Content = Localizer.Localized("loading_rows_dots");
                }
                else
                {
                    DataController.QueryCount.Content = string.Format(Localizer.Localized("Fetching_rows"), totalRows.ToString("N0"));
                }
            }
            else if (totalRows == 0)
            {
                if (DataLoadingState == LoadingState.Loaded)
                {
                    DataController.QueryCount.Content = Localizer.Localized("0_rows");
                }
                else
                {
                    DataController.QueryCount.Content = Localizer.Localized("loading_rows_dots");
                }
            }
            else if (!CountsRows() && selectedRows == 0)
            {
                DataController.QueryCount.Content = $"{currentOffset + 1:N0}-{currentOffset + totalRows:N0} {Localizer.Localized("rows_lower")}";
            }
            else if (selectedRows > 0)
            {
                if (IsEstimate)
                {
                    var resTotal = Math.Max(totalRows, Math.Max(EstimatedTotal, Total));
                    // The "~" is dropped when the page itself proves the total: offset 0, 120
                    // rows, limit 300 and estimate 118 give a total of 120, shown exactly.
                    var isExact = resTotal == totalRows && totalRows < currentLimit && currentOffset == 0;
                    DataController.QueryCount.Content = string.Format(Localizer.Localized("Rows_selected_of_total"), selectedRows, (isExact ? "" : "~") + resTotal.ToString("N0"));
                }
                else
                {
                    var resTotal = Math.Max(totalRows, Total);
                    DataController.QueryCount.Content = string.Format(Localizer.Localized("Rows_selected_of_total"), selectedRows, resTotal.ToString("N0"));
                }
            }
            else if (IsEstimate)
            {
                var resTotal = Math.Max(totalRows, Math.Max(EstimatedTotal, Total));
                var isExact = resTotal == totalRows && totalRows < currentLimit && currentOffset == 0;
                DataController.QueryCount.Content = string.Format(Localizer.Localized("Rows_range_of_total"), $"{currentOffset + 1:N0}-{currentOffset + totalRows:N0}", (isExact ? "" : "~") + resTotal.ToString("N0"));
            }
            else
            {
                var resTotal = Math.Max(totalRows, Total);
                DataController.QueryCount.Content = string.Format(Localizer.Localized("Rows_range_of_total"), $"{currentOffset + 1:N0}-{currentOffset + totalRows:N0}", resTotal.ToString("N0"));
            }
            UpdateCounterPopupIfExists();
        }
        /// <summary>
        /// Data counts as being fetched while it is loading or reloading.
        /// </summary>
        private bool IsFetchingTableDataRows()
        {
            return DataLoadingState == LoadingState.Loading || DataLoadingState == LoadingState.Reloading;
        }

        /// <summary>
        /// While fetching, counts rows the user will see: buffered rows before a reload has cleared
        /// the grid, grid rows once appending has begun.
        /// </summary>
        private int CurrentFetchingRowsCount()
        {
            if (TableData.IsAppendingData)
            {
                if (DataLoadingState == LoadingState.Reloading && !TableDataReloadClearedRows)
                {
                    return ActiveTableDataLoadSession?.BufferedRowCount ?? 0;
                }
                return TableData.TotalRows();
            }
            if (DataLoadingState == LoadingState.Reloading)
            {
                return ActiveTableDataLoadSession?.BufferedRowCount ?? 0;
            }
            return TableData.TotalRows();
        }

        /// <summary>
        /// Keeps an open popup in step with the label, using the same estimate rule as when it
        /// opened.
        /// </summary>
        private void UpdateCounterPopupIfExists()
        {
            if (CounterPopup != null)
            {
                if (DataController.QueryCount.Content is string text)
                {
                    var isEstimatedResult = IsEstimate && (TableData.TotalRows() == currentLimit || currentOffset != 0);
                    CounterPopup.UpdatePopupState(text, isEstimatedResult);
                }
            }
        }

        /// <summary>
        /// Merges index rows that share index_name into the first such row, joining column names
        /// with commas in order: (idx_a, col1) and (idx_a, col2) become (idx_a, "col1,col2"). MySQL
        /// index prefixes are applied first.
        /// </summary>
        private List<RowInterface> PreprocessIndexRows(List<RowInterface> rows)
        {
            DatabaseHelper.ApplyMySQLIndexPrefixes(DatabaseSv.database, rows);
            List<RowInterface> tmp = new List<RowInterface>();
            foreach (var indexRow in rows)
            {
                var shouldAdd = false;
                foreach (var row in tmp)
                {
                    if (row.Raw("index_name") == indexRow.Raw("index_name"))
                    {
                        shouldAdd = true;
                        string prevColumnNames = row.Raw("column_name");
                        string currentColumnNames = indexRow.Raw("column_name");
                        string newColumnNames = prevColumnNames + "," + currentColumnNames;
                        row.Set(newColumnNames, "column_name");
                        break;
                    }
                }
                if (!shouldAdd)
                {
                    tmp.Add(indexRow);
                }
            }
            return tmp;
        }

        /// <summary>
        /// Fetches indexes on the queue, merges them per index, re-attaches pending index edits,
        /// hides two columns and reapplies the shared search. A null result leaves the grid as it
        /// was.
        /// </summary>
        private async System.Threading.Tasks.Task LoadTableIndexAsync(string loadKind)
        {
            QueryResultInterface indexRes = null;
            LogTableIndexLoadStart(loadKind);
            await DatabaseSv.Queue.Enqueue(() =>
            {
                indexRes = DatabaseSv.FetchIndex(Item);
            });
            if (indexRes == null)
            {
                return;
            }

            indexRes.Rows = PreprocessIndexRows(indexRes.Rows);

            if (Item.WillUpdateIndices.Count > 0)
            {
                foreach (var row in indexRes.Rows)
                {
                    Item.AddUpdateRow(RowType.Index, row);
                }
            }
            var columns = GetIndexColumns(indexRes.Columns);
            TableIndex.LoadData(indexRes, columns);
            ApplyTableHeaderSearch();
        }

        /// <summary>
        /// Fetches checks on the queue, re-attaches pending check edits, then reapplies the check
        /// search text; a null result changes nothing.
        /// </summary>
        private async System.Threading.Tasks.Task LoadTableChecksAsync()
        {
            QueryResultInterface checkRes = null;

            await DatabaseSv.Queue.Enqueue(() =>
            {
                checkRes = DatabaseSv.FetchChecks(Item);
            });
            if (checkRes == null)
            {
                return;
            }
            if (Item.WillUpdateChecks.Count > 0)
            {
                foreach (var row in checkRes.Rows)
                {
                    Item.AddUpdateRow(RowType.Check, row);
                }
            }
            TableCheck.LoadData(checkRes, checkRes.Columns);
            TableCheck.FilterLocalRows(CheckController.SearchField.Text ?? "");
        }

        /// <summary>
        /// Drops the index_definition and index_length columns from the index grid and keeps the
        /// others in order.
        /// </summary>
        private List<ColumnInterface> GetIndexColumns(List<ColumnInterface> cols)
        {
            var columns = new List<ColumnInterface>();
            var needRemoves = new List<string> { "index_definition", "index_length" };
            foreach (var column in cols)
            {
                if (!needRemoves.Contains(column.Name))
                {
                    columns.Add(column);
                }
            }
            return columns;
        }

        /// <summary>
        /// A quick filter from a grid cell becomes a filter entry in the controller; a null value
        /// becomes an empty string.
        /// </summary>
        private void QuickFilterHandler(string column, string value, string op)
        {
            DataController.AddQuickFilter(column, value ?? "", op);
        }

        /// <summary>
        /// Ignores row changes from grids whose sub-tab is hidden. Data row changes in a document
        /// view update the document detail instead of the base handler, and the data tab also
        /// refreshes its counter.
        /// </summary>
        internal override void RowChangedHandler(List<RowInterface> rows, List<ColumnInterface> columns, RowType type, SQLItem item)
        {
            bool activeTabOwnsType;
            switch (tabControl.SelectedIndex)
            {
                case 0: activeTabOwnsType = type == RowType.Data; break;
                case 1: activeTabOwnsType = type == RowType.Structure; break;
                case 2: activeTabOwnsType = type == RowType.Index; break;
                case 3: activeTabOwnsType = type == RowType.Check; break;
                default: activeTabOwnsType = false; break;
            }
            if (!activeTabOwnsType)
            {
                return;
            }
            if (type != RowType.Data || !TryShowDocumentDetail())
            {
                base.RowChangedHandler(rows, columns, type, item);
            }
            if (tabControl.SelectedIndex == 0)
            {
                UpdateCounter();
            }
        }

        /// <summary>
        /// Visible data rows affect the fetched and selected counts, so the counter is refreshed.
        /// </summary>
        private void RenderedRowsChangedHandler(object sender, EventArgs e)
        {
            if (tabControl.SelectedIndex == 0)
            {
                UpdateCounter();
            }
        }

        /// <summary>
        /// Clears selection only in the showing grid; the data tab also refreshes its selection
        /// count.
        /// </summary>
        public void ClearCurrentVisibleSelection()
        {
            if (tabControl.SelectedIndex == 0)
            {
                TableData.UnselectAll();
                UpdateCounter();
            }
            else if (tabControl.SelectedIndex == 1)
            {
                TableStructure.UnselectAll();
            }
            else if (tabControl.SelectedIndex == 2)
            {
                TableIndex.UnselectAll();
            }
            else if (tabControl.SelectedIndex == 3)
            {
                TableCheck.UnselectAll();
            }
        }

        public void AddQueryIfNeeded(string query)
        {
            DataController.AddQueryIfNeeded(query);
        }

        public void AddFilterIfNeeded(AdvancedFilter filter)
        {
            DataController.AddFilterIfNeeded(filter);
        }

        /// <summary>
        /// Sender is either an existing key to edit or a column name for a new key. After the modal
        /// window closes, the structure grid is redrawn and the next reload rebuilds its columns.
        /// </summary>
        private void ShowForeignKeyEventHandler(object sender, SQLItem item)
        {
            if (sender is SQLForeignKey foreignKey)
            {
                var owner = Window.GetWindow(this);

                var window = new ForeignKeyWindow(DatabaseSv, item, foreignKey, null)
                {
                    Owner = owner,
                };
                window.ShowDialog();
                IsNeedReloadColumn = true;
                ReloadData(false, RowType.Structure, new List<RowInterface>());
                TableStructure.NotifyRowDataChanged();
            }
            else if (sender is String columnName)
            {
                var owner = Window.GetWindow(this);

                var window = new ForeignKeyWindow(DatabaseSv, item, null, columnName)
                {
                    Owner = owner,
                };
                window.ShowDialog();
                IsNeedReloadColumn = true;
                ReloadData(false, RowType.Structure, new List<RowInterface>());
                TableStructure.NotifyRowDataChanged();
            }
        }

        /// <summary>
        /// Collects unsaved foreign key work: new keys themselves, and the edited copy of each
        /// changed key.
        /// </summary>
        private List<SQLForeignKey> DirtyForeignKeys()
        {
            List<SQLForeignKey> keys = new List<SQLForeignKey>();
            foreach (var key in Item.ForeignKeys)
            {
                if (key.WillInsert)
                {
                    keys.Add(key);
                }
                else if (key.EditedForeignKey != null)
                {
                    keys.Add(key.EditedForeignKey);
                }
            }
            return keys;
        }
        /// <summary>
        /// New keys are re-added unless the same instance is already present; edits re-attach by
        /// constraint name, and an edit whose constraint no longer exists is dropped.
        /// </summary>
        private void RestoreDirtyForeignKeys(List<SQLForeignKey> keys)
        {
            foreach (var key in keys)
            {
                if (key.WillInsert)
                {
                    if (!Item.ForeignKeys.Exists(fk => fk == key))
                    {
                        Item.ForeignKeys.Add(key);
                    }
                }
                else
                {
                    var exist = Item.ForeignKeys.Find(fk => fk.ConstraintName == key.ConstraintName);
                    if (exist != null)
                    {
                        exist.EditedForeignKey = key;
                    }
                }
            }
        }

        /// <summary>
        /// A refresh request from the data grid replaces any running load instead of queuing behind
        /// it.
        /// </summary>
        private void RefreshContent(object sender, EventArgs e)
        {
            if (!TryCommitPendingEdits())
            {
                return;
            }
            ForceSupersedeTableDataLoadSession("refresh_content");
            ReloadItemAsync();
        }

        /// <summary>
        /// BigQuery always keeps the estimate. Otherwise the app setting can force exact counts; if
        /// not, counting happens only when the estimate is positive and below the configured
        /// maximum. With a maximum of 100000, 5000 is counted exactly while 2000000 and -1 are not.
        /// </summary>
        private bool ShouldCountExactly(int total)
        {
            if (DatabaseSv.database?.Driver() == SQLDriver.BigQuery)
            {
                // Return estimate count result cause we cannot get exact result without charging
                return false;
            }
            return AppDelegate.AppSetting.IsCountRowExactly
                || (total > 0 && total < AppDelegate.AppSetting.GetMaxRowCountExactly());
        }

        /// <summary>
        /// Saves the new column order and reloads the options, so the grid and document views
        /// follow the stored layout.
        /// </summary>
        private void DataColumnDisplayIndexChanged(object sender, DataGridColumnEventArgs e)
        {
            // Saving UserPrefKeyColumnWidth
            var dict = SaveTableOptions();
            LoadOptions(TableData, dict);
            RefreshMongoDocument();
        }

        /// <summary>
        /// Forwards an undo or redo to every grid the database supports and to any open trigger or
        /// check dialog. A state change for this item redraws the structure before the header
        /// fields are reset.
        /// </summary>
        public void UndoRedoUI(IChangeObject changeObject)
        {
            TableData.UndoRedoUI(changeObject);
            TableStructure.UndoRedoUI(changeObject);
            if (DatabaseSv.database?.HasIndex == true)
            {
                TableIndex.UndoRedoUI(changeObject);
            }
            if (SQLCheck.Support(DatabaseSv.database) != SQLCheckSupport.Unsupported)
            {
                TableCheck.UndoRedoUI(changeObject);
            }
            TriggerWindow?.TableTrigger.UndoRedoUI(changeObject);

            CheckWindow?.TableCheck.UndoRedoUI(changeObject);

            if (changeObject is StateChangeObject stateChange)
            {
                if (stateChange.Item?.Compare(Item) == true)
                {
                    ReloadData(false, RowType.Structure, new List<RowInterface>());
                }
            }
            RowDidChange();
            UpdateCounter();
            // Should put under RowDidChange because it will called loadData of structure
            SetTableHeaderName(Item.LastName);
            SetPrimary(Item.LastPrimary);
        }

        /// <summary>
        /// Non-null only while the modal trigger dialog is open; this blocks a second dialog and
        /// lets undo and redo reach its grid.
        /// </summary>
        private TriggerWindow TriggerWindow;
        private void ShowTriggers(object sender, RoutedEventArgs e)
        {
            if (DatabaseSv.database?.HasTrigger != true)
            {
                Alert.Show("This feature is not available for this driver");
                return;
            }
            if (TriggerWindow != null)
            {
                return;
            }
            TriggerWindow = new TriggerWindow(Item, DatabaseSv)
            {
                Owner = Window.GetWindow(this),
            };
            TriggerWindow.TableTrigger.RowDataChanged += TriggerChanged;
            TriggerWindow.TriggerChanged += TriggerChanged;
            TriggerWindow.ShowDialog();
            TriggerWindow = null;
        }

        public event EventHandler PrimaryChanged;
        public event EventHandler TriggerChanged;
        public event EventHandler ChecksChanged;

        private CheckWindow CheckWindow;
        /// <summary>
        /// Opens the check dialog for saved tables on databases with check support; it is null
        /// again once the dialog closes.
        /// </summary>
        private void ShowChecks(object sender, RoutedEventArgs e)
        {
            if (Item.WillInsert || !HasChecks())
            {
                return;
            }
            if (CheckWindow != null)
            {
                return;
            }
            CheckWindow = new CheckWindow(Item, DatabaseSv)
            {
                Owner = Window.GetWindow(this),
                Workspace = MelsaVel.Source.Windows.Workspace.CheckWindow.WorkspaceOf(this)
            };
            CheckWindow.TableCheck.RowDataChanged += CheckWindowChanged;
            CheckWindow.ChecksChanged += CheckWindowChanged;
            CheckWindow.ShowDialog();
            CheckWindow = null;
        }

        /// <summary>
        /// Passes edits made in the check dialog on to listeners of this tab.
        /// </summary>
        private void CheckWindowChanged(object sender, EventArgs e)
        {
            ChecksChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Skips unchanged messages; the label update is invoked on the UI thread because
        /// AppendData callbacks report errors.
        /// </summary>
        private void SetError(string error)
        {
            if (LastErrorMessage == error)
            {
                return;
            }
            LastErrorMessage = error;
            this.Dispatcher.Invoke(() =>
            {
                UpdateCounter();
            });
        }

        /// <summary>
        /// The workspace reload replaces any running data load and reloads every loaded part.
        /// </summary>
        public override void ReloadTabData()
        {
            if (!TryCommitPendingEdits())
            {
                return;
            }
            ForceSupersedeTableDataLoadSession("reload_tab_data");
            ReloadItemAsync();
        }

        internal override void ForceSupersedeActiveLoad()
        {
            ForceSupersedeTableDataLoadSession("workspace_reload");
        }

        /// <summary>
        /// Indexes are usable only on a saved table whose database supports them.
        /// </summary>
        private bool CanUseIndexTab()
        {
            if (!Item.WillInsert)
            {
                return DatabaseSv.database?.HasIndex ?? false;
            }
            return false;
        }

        private bool HasChecks()
        {
            return SQLCheck.Support(DatabaseSv.database) != SQLCheckSupport.Unsupported;
        }

        /// <summary>
        /// Static so the constructor can use it before the tab is set up: true only on ClickHouse
        /// databases with check support.
        /// </summary>
        internal static bool ShowsChecksInPlaceOfIndex(DatabaseInterface database)
        {
            return database?.Driver() == SQLDriver.ClickHouse && SQLCheck.Support(database) != SQLCheckSupport.Unsupported;
        }

        private bool CanUseCheckTab()
        {
            return !Item.WillInsert && ShowsChecksInPlaceOfIndex(DatabaseSv.database);
        }

        /// <summary>
        /// The third footer slot means checks or indexes, depending on the database.
        /// </summary>
        private bool CanUseThirdTab()
        {
            return ShowsChecksInPlaceOfIndex(DatabaseSv.database) ? CanUseCheckTab() : CanUseIndexTab();
        }

        /// <summary>
        /// Always shows the extra footer slot, then moves the selection back to structure if the
        /// index or check sub-tab is showing but cannot be used.
        /// </summary>
        private void UpdateIndexTabVisibility()
        {
            DataController.SetExtraTabVisible(true);
            StructureController.SetIndexTabVisible(true);
            if (!CanUseIndexTab() && tabControl.SelectedIndex == 2)
            {
                tabControl.SelectedIndex = 1;
            }
            if (!CanUseCheckTab() && tabControl.SelectedIndex == 3)
            {
                tabControl.SelectedIndex = 1;
            }
        }

        /// <summary>
        /// A table still being created has no data, so every data button is disabled; check editing
        /// needs Editable support, not just readable support.
        /// </summary>
        private void UpdateCreationTabAvailability()
        {
            var isTableCreation = Item.WillInsert;

            DataController.ShowDataTabButton.IsEnabled = !isTableCreation;
            DataController.ShowExtraButton.IsEnabled = CanUseThirdTab();

            StructureController.ShowDataTabButton.IsEnabled = !isTableCreation;
            StructureController.ShowIndexButton.IsEnabled = CanUseThirdTab();

            IndexController.ShowDataTabButton.IsEnabled = !isTableCreation;
            IndexController.ChecksButton.IsEnabled = HasChecks();

            CheckController.ShowDataTabButton.IsEnabled = !isTableCreation;
            CheckController.AddCheckButton.IsEnabled = SQLCheck.Support(DatabaseSv.database) == SQLCheckSupport.Editable;
            ConfigureMongoDocumentButtons();
        }

        /// <summary>
        /// Document views go first, then the generation is bumped, the active generation zeroed and
        /// the session abandoned so in-flight callbacks are dropped, before the grids are detached
        /// from their controllers.
        /// </summary>
        protected override void OnCleanUpForRemoval()
        {
            PendingStructureAddRows = 0;
            RemoveMongoDocument();
            var activeLoadSession = ActiveTableDataLoadSession;
            TableDataAppendSessionGeneration += 1;
            ActiveTableDataLoadGeneration = 0;
            activeLoadSession?.Abandon();
            ActiveTableDataLoadSession = null;
            RowUpdate.ClearCache();
            DataController.AdvancedFilterClosed -= DataControllerAdvancedFilterClosed;
            TableData.ColumnDisplayIndexChanged -= DataColumnDisplayIndexChanged;
            TableData.CleanUpForRemoval();
            TableStructure.CleanUpForRemoval();
            TableIndex.CleanUpForRemoval();
            TableCheck.CleanUpForRemoval();
            DataController.DataContent.Children.Remove(TableData);
            StructureController.StructureContent.Children.Remove(TableStructure);
            IndexController.IndexContent.Children.Remove(TableIndex);
            CheckController.CheckContent.Children.Remove(TableCheck);
        }

        internal MongoJsonView MongoJson { get; private set; }
        internal MongoTreeView MongoTreeDocument { get; private set; }
        /// <summary>
        /// Null when the database has no document view; HasMongoRows is true only for the Mongo
        /// policy itself.
        /// </summary>
        private DocumentViewPolicy MongoPolicy => DocumentViewPolicy.For(DatabaseSv.database);
        private bool HasMongoModes => MongoPolicy != null;
        private bool HasMongoRows => ReferenceEquals(MongoPolicy, DocumentViewPolicy.Mongo);
        /// <summary>
        /// Found by walking up the visual tree, so it is null while the tab is not attached to a
        /// workspace.
        /// </summary>
        private WorkspaceController MongoWorkspace => this.VisualUpwardSearch<WorkspaceController>();
        internal IMongoDocumentView ActiveMongoView => MongoMode switch
        {
            MongoDocumentMode.Json => MongoJson,
            MongoDocumentMode.Tree => MongoTreeDocument,
            _ => null
        };
        /// <summary>
        /// Yields only the views created so far; each is created on first use.
        /// </summary>
        internal IEnumerable<IMongoDocumentView> MongoViews
        {
            get
            {
                if (MongoJson != null)
                {
                    yield return MongoJson;
                }
                if (MongoTreeDocument != null)
                {
                    yield return MongoTreeDocument;
                }
            }
        }
        /// <summary>
        /// Only for databases with a document view policy: the data footer's structure and extra
        /// buttons stop switching sub-tabs and select Data, Json or Tree mode instead.
        /// </summary>
        private void InitializeMongoDocumentModes()
        {
            if (!HasMongoModes)
            {
                return;
            }
            DataController.ShowStructureButton.Click -= ChangeTab;
            DataController.ShowExtraButton.Click -= ChangeTab;
            DataController.ShowDataTabButton.Click += MongoModeClicked;
            DataController.ShowStructureButton.Click += MongoModeClicked;
            DataController.ShowExtraButton.Click += MongoModeClicked;
            TableData.RenderedRowsChanged += MongoRowsChanged;
            ConfigureMongoDocumentButtons();
        }

        /// <summary>
        /// Relabels the footer as mode switches and marks the button for the current mode as
        /// selected.
        /// </summary>
        private void ConfigureMongoDocumentButtons()
        {
            if (!HasMongoModes)
            {
                return;
            }
            DataController.ShowDataTabButton.IsHitTestVisible = true;
            DataController.ShowStructureButton.Content = Localizer.Localized("Json");
            DataController.ShowExtraButton.Content = Localizer.Localized("Tree");
            DataController.ShowExtraButton.IsEnabled = true;
            HookButton.SetIsSelected(DataController.ShowDataTabButton, MongoMode == MongoDocumentMode.Data);
            HookButton.SetIsSelected(DataController.ShowStructureButton, MongoMode == MongoDocumentMode.Json);
            HookButton.SetIsSelected(DataController.ShowExtraButton, MongoMode == MongoDocumentMode.Tree);
            StyleDocumentFooter();
        }

        /// <summary>
        /// Styles the footer segment, the three mode buttons and the add button from the current
        /// document palette; the selected button gets white text.
        /// </summary>
        private void StyleDocumentFooter()
        {
            var palette = DocumentViewPalette.Current;
            if (DataController.ShowDataTabButton.Parent is FrameworkElement { Parent: Border segment })
            {
                segment.Background = palette.SegmentBackground;
                segment.BorderThickness = new Thickness(0);
                segment.CornerRadius = new CornerRadius(6);
                segment.Resources["AppSegmentSelectedBackgroundBrush"] = palette.SegmentSelected;
            }
            foreach (var menu in new[] { DataController.ShowDataTabButton, DataController.ShowStructureButton, DataController.ShowExtraButton })
            {
                menu.Width = 66;
                CornerRadiusHook.SetCornerRadius(menu, new CornerRadius(6));
                menu.Foreground = HookButton.GetIsSelected(menu) ? Brushes.White : palette.SegmentText;
            }
            var singleAdd = DataController.AddRowButton;
            singleAdd.Width = 80;
            singleAdd.Background = palette.SegmentBackground;
            singleAdd.BorderThickness = new Thickness(0);
            singleAdd.Foreground = palette.SegmentText;
            CornerRadiusHook.SetCornerRadius(singleAdd, new CornerRadius(6));
            if (singleAdd.Content is FrameworkElement singleAddContent)
            {
                singleAddContent.Width = 80;
            }
        }

        /// <summary>
        /// Restyles the footer after a theme change, unless the document views have been removed.
        /// </summary>
        internal void ReloadDocumentTheme()
        {
            if (HasMongoModes && !MongoRemoved)
            {
                StyleDocumentFooter();
            }
        }

        private async void MongoModeClicked(object sender, RoutedEventArgs e)
        {
            // The button that was clicked decides the mode; any other sender selects the grid.
            var mode = sender == DataController.ShowStructureButton ? MongoDocumentMode.Json
                : sender == DataController.ShowExtraButton ? MongoDocumentMode.Tree
                : MongoDocumentMode.Data;
            await SelectMongoModeAsync(mode);
        }

        /// <summary>
        /// Casts the index straight to a mode, so 0, 1 and 2 must follow the enum order; the switch
        /// runs unawaited.
        /// </summary>
        internal bool TrySelectMongoMode(int index)
        {
            if (!HasMongoModes || index < 0 || index > 2)
            {
                return false;
            }
            _ = SelectMongoModeAsync((MongoDocumentMode)index);
            return true;
        }

        /// <summary>
        /// Creates a view, connects it to the workspace's commit state and row detail editor,
        /// subscribes to its events and adds its element next to the grid.
        /// </summary>
        private IMongoDocumentView CreateMongoView(MongoDocumentMode mode)
        {
            IMongoDocumentView view;
            if (mode == MongoDocumentMode.Json)
            {
                var textView = new MongoJsonView(DatabaseSv);
                textView.DocumentSelectionChanged += MongoSelectionChanged;
                view = textView;
            }
            else
            {
                var treeView = new MongoTreeView();
                treeView.DeleteDocumentRequested += MongoDeleteDocument;
                treeView.DocumentSelectionChanged += MongoSelectionChanged;
                view = treeView;
            }
            view.CommitInProgress = () => MongoWorkspace?.RootCommitInProgress == true;
            view.CommitRevision = () => MongoWorkspace?.RootCommitRevision ?? 0;
            view.FinishOtherEditors = () => MongoWorkspace?.FinishMongoRowDetailAsync() ?? Task.CompletedTask;
            view.Applied += MongoApplied;
            view.DraftChanged += MongoDraftChanged;
            view.Element.IsVisibleChanged += MongoVisibilityChanged;
            DataController.DataContent.Children.Add(view.Element);
            return view;
        }

        /// <summary>
        /// Switches modes under the navigation semaphore. The leaving view is flushed, grid and row
        /// detail edits are finished, then the generation is bumped and the old view hidden. The
        /// chosen view is created if needed, shown and filled; returning to the grid focuses it.
        /// Any refusal along the way keeps the old mode.
        /// </summary>
        private async Task SelectMongoModeAsync(MongoDocumentMode mode)
        {
            await MongoNavigation.WaitAsync();
            try
            {
                if (MongoRemoved || MongoWorkspace?.RootCommitInProgress == true)
                {
                    return;
                }
                if (mode == MongoMode)
                {
                    return;
                }
                var leaving = ActiveMongoView;
                if (leaving != null && !await leaving.FlushAsync(MongoFlushReason.LeaveMode))
                {
                    return;
                }
                // Removal may happen during the awaited flush, so it is checked again.
                if (MongoRemoved)
                {
                    return;
                }
                // Finish any open grid cell edit, then wait for the row detail editor.
                TableData.CommitEdit();
                if (MongoWorkspace != null && !await MongoWorkspace.FinishMongoRowDetailAsync())
                {
                    return;
                }
                // Cancels projection builds for the leaving view before the mode changes.
                MongoGeneration++;
                MongoBuild?.Cancel();
                if (leaving != null)
                {
                    leaving.Element.Visibility = Visibility.Collapsed;
                }
                MongoMode = mode;
                tabControl.SelectedIndex = 0;
                TableData.Visibility = mode == MongoDocumentMode.Data ? Visibility.Visible : Visibility.Collapsed;
                if (mode != MongoDocumentMode.Data)
                {
                    MongoWorkspace?.ConnectMongoNotifications(Item);
                    var view = mode == MongoDocumentMode.Json
                        ? (IMongoDocumentView)(MongoJson ?? (MongoJson = (MongoJsonView)CreateMongoView(mode)))
                        : MongoTreeDocument ?? (MongoTreeDocument = (MongoTreeView)CreateMongoView(mode));
                    // A warm view refreshes at normal priority before it is shown; a cold one is
                    // shown first and then filled at background priority.
                    var warm = view.HasWarmCache;
                    if (warm)
                    {
                        RefreshMongoDocument(DispatcherPriority.Normal);
                    }
                    view.Element.Visibility = Visibility.Visible;
                    if (!warm)
                    {
                        RefreshMongoDocument();
                    }
                    ShowMongoDetail();
                }
                else
                {
                    TableData.FocusGridInput();
                    TableData.RowDidChange();
                }
                ConfigureMongoDocumentButtons();
                UpdateCounter();
            }
            finally
            {
                MongoNavigation.Release();
            }
        }

        /// <summary>
        /// A deletion requested by the tree view goes through the grid, which owns the rows, and
        /// the projection is rebuilt.
        /// </summary>
        private void MongoDeleteDocument(object sender, RowInterfaceEventArgs e)
        {
            if (MongoRemoved || MongoWorkspace?.RootCommitInProgress == true)
            {
                return;
            }
            TableData.DeleteRows(new[] { e.Row });
            RefreshMongoDocument();
        }

        /// <summary>
        /// Returns true when document mode handled the add, including while a workspace commit
        /// blocks it, so callers add no grid row. The new document is the grid's last row, and the
        /// active view is asked to reveal it once it appears.
        /// </summary>
        private bool TryAddDocument()
        {
            var view = ActiveMongoView;
            if (view == null || MongoRemoved)
            {
                return false;
            }
            if (MongoWorkspace?.RootCommitInProgress == true)
            {
                return true;
            }
            TableData.AddEmptyRow(false);
            var document = TableData.ResRows.LastOrDefault();
            if (document is { WillInsert: true })
            {
                switch (view)
                {
                    case MongoJsonView jsonView: jsonView.RevealWhenShown(document); break;
                    case MongoTreeView treeView: treeView.RevealWhenShown(document); break;
                }
            }
            RefreshMongoDocument();
            return true;
        }

        /// <summary>
        /// Only the active view's selection drives the detail panel and the counter; events from a
        /// hidden view are ignored.
        /// </summary>
        private void MongoSelectionChanged(object sender, DocumentSelectionEventArgs e)
        {
            if (ReferenceEquals(sender, ActiveMongoView))
            {
                ShowMongoDetail(force: false);
                UpdateCounter();
            }
        }

        /// <summary>
        /// In document mode, row changes show the selected document's detail instead of the grid
        /// row.
        /// </summary>
        private bool TryShowDocumentDetail()
        {
            if (ActiveMongoView == null)
            {
                return false;
            }
            ShowMongoDetail(force: false);
            return true;
        }

        /// <summary>
        /// Each column's constant value, or else its last raw value; used to notice edits to a row
        /// whose identity has not changed.
        /// </summary>
        private static string[] DetailCells(RowInterface row) => row
            ?.AllColumns.Select(c => row.Constant(c.Index) ?? row.LastRaw(c.Index)).ToArray();

        /// <summary>
        /// Shows the selected document in the workspace detail panel, only while this tab is the
        /// selected one. Unless forced, the call is skipped when row, JSON, detail version and cell
        /// values all match the last call. No row shows an empty detail; a JSON object node gets a
        /// row built from its JSON; otherwise the row is shown with merged columns.
        /// </summary>
        private void ShowMongoDetail(bool force = true)
        {
            var workspace = MongoWorkspace;
            var selection = ActiveMongoView switch
            {
                MongoJsonView json => json.CurrentSelection,
                MongoTreeView tree => tree.CurrentSelection,
                _ => null
            };
            if (selection == null || workspace == null || MongoRemoved || workspace.WPSplitView.GetSelectedTab() != this)
            {
                return;
            }
            var detailIdentity = (Row: selection.Row, Json: selection.Node?.Json);
            var detailCells = DetailCells(selection.Row);
            if (!force && MongoDetailShown is (var row, var shownJson, var version, var cells)
                && ReferenceEquals(row, detailIdentity.Row)
                && shownJson == detailIdentity.Json
                && version == workspace.DocumentDetailVersion
                && (cells ?? Array.Empty<string>()).SequenceEqual(detailCells ?? Array.Empty<string>(), StringComparer.Ordinal))
            {
                return;
            }
            var detailColumns = TableData.ResColumns.ToList();
            if (selection.Row == null)
            {
                workspace.ShowDocumentDetail(new List<RowInterface>(), detailColumns, Item, false);
            }
            else if (selection.Node is { } node
                && DocumentDetailRow.ForObject(node.Json) is var detail
                && detail.HasValue)
            {
                workspace.ShowDocumentDetail(new List<RowInterface> { detail.Value.Item1 }, detail.Value.Item2, Item, true);
            }
            else
            {
                // Prefer the row's own hidden columns over the grid's columns
                // of the same name, then append the remaining hidden ones.
                var ownColumns = selection.Row.AllColumns.Where(c => c.Index < 0).ToList();
                var columns = detailColumns
                    .Select(c => ownColumns.FirstOrDefault(o => o.Name == c.Name) ?? c)
                    .ToList();
                columns.AddRange(ownColumns.Where(o => !columns.Contains(o)));
                workspace.ShowDocumentDetail(new List<RowInterface> { selection.Row }, columns, Item, false);
            }
            MongoDetailShown = (detailIdentity.Row, detailIdentity.Json, workspace.DocumentDetailVersion, detailCells);
        }

        /// <summary>
        /// Returns true when a document view took the search focus; false leaves the caller to
        /// search the grid.
        /// </summary>
        internal bool TryFocusDocumentSearch()
        {
            switch (ActiveMongoView)
            {
                case MongoTreeView tree:
                    tree.FocusSearch();
                    return true;
                case MongoJsonView json:
                    json.FocusSearch();
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// With document views, a column filter change is a projection change: the list is copied
        /// before awaiting, the active view flushes, then the views reset, the grid applies the
        /// filter and the projection is rebuilt.
        /// </summary>
        private async void DocumentColumnFilterChanged(object sender, EventArgs e)
        {
            if (!HasMongoModes)
            {
                TableData.ColumnFilterHandler(sender, e);
                return;
            }
            var names = (sender as List<string>)?.ToList();
            await MongoNavigation.WaitAsync();
            try
            {
                if (MongoRemoved)
                {
                    return;
                }
                if (ActiveMongoView != null && !await ActiveMongoView.FlushAsync(MongoFlushReason.ProjectionChange))
                {
                    return;
                }
                ResetMongoDocument();
                TableData.ColumnFilterHandler(names, e);
                RefreshMongoDocument();
            }
            finally
            {
                MongoNavigation.Release();
            }
        }

        /// <summary>
        /// While any view has a draft, the tab counts as used; once drafts are gone, a refresh held
        /// back earlier runs.
        /// </summary>
        private void MongoDraftChanged(object sender, EventArgs e)
        {
            if (MongoViews.Any(v => v.HasDraft))
            {
                IsUnusedTab = false;
            }
            else if (MongoRefreshPending)
            {
                RefreshMongoDocument();
            }
            MongoWorkspace?.ValidateActionControls();
        }

        /// <summary>
        /// A hidden view stops its build and forgets the last detail shown, so it is shown again
        /// when it reappears.
        /// </summary>
        private void MongoVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is bool visible && !visible)
            {
                MongoBuild?.Cancel();
                MongoDetailShown = null;
            }
            else
            {
                RefreshMongoDocument();
            }
        }

        /// <summary>
        /// Grid row changes are synchronised to the workspace and rebuilt into the projection,
        /// except during RefreshMongoGrid's own reload.
        /// </summary>
        private void MongoRowsChanged(object sender, EventArgs e)
        {
            if (MongoApplying)
            {
                return;
            }
            MongoWorkspace?.SynchronizeMongoChanges();
            RefreshMongoDocument();
        }

        /// <summary>
        /// The public entry queues at background priority, after rendering and input.
        /// </summary>
        internal void RefreshMongoDocument()
        {
            RefreshMongoDocument(DispatcherPriority.Background);
        }

        /// <summary>
        /// Rebuilds the active view's projection from the grid rows on the dispatcher. Requests are
        /// coalesced, held back while a draft exists, and skipped when hidden or removed. While
        /// data is loading the view only shows loading. A newer build cancels the older one, and
        /// the capture stays valid only while generation and item are unchanged.
        /// </summary>
        private void RefreshMongoDocument(DispatcherPriority priority)
        {
            var activeView = ActiveMongoView;
            var policy = MongoPolicy;
            if (policy == null || MongoRemoved || !IsSelected || !IsVisible || activeView == null || MongoRefreshQueued)
            {
                return;
            }
            if (activeView.HasDraft)
            {
                MongoRefreshPending = true;
                return;
            }
            MongoRefreshQueued = true;
            Dispatcher.BeginInvoke(priority, new Action(async () =>
            {
                MongoRefreshQueued = false;
                var view = ActiveMongoView;
                if (MongoRemoved || !IsSelected || !IsVisible || view == null)
                {
                    return;
                }
                if (view.HasDraft)
                {
                    MongoRefreshPending = true;
                    return;
                }
                MongoRefreshPending = false;
                if (DataLoadingState != LoadingState.Loaded)
                {
                    view.ShowLoading();
                    return;
                }
                MongoBuild?.Cancel();
                var cancellation = new CancellationTokenSource();
                MongoBuild = cancellation;
                var generation = ++MongoGeneration;
                var item = Item;
                if (view.HasWarmCache)
                {
                    view.BeginCapture();
                }
                else
                {
                    view.ShowLoading();
                }
                try
                {
                    var projection = await MongoDocumentProjection.CaptureAsync(
                        item, policy, TableData.ResRows, TableData.ResColumns, Dispatcher,
                        () => !MongoRemoved && generation == MongoGeneration && ReferenceEquals(Item, item),
                        cancellation.Token);
                    await view.SetProjectionAsync(projection, cancellation.Token);
                    if (ReferenceEquals(view, ActiveMongoView))
                    {
                        ShowMongoDetail(force: false);
                    }
                }
                catch (OperationCanceledException)
                {
                    // A cancellation not caused by this build's own token, with the generation
                    // unchanged, leads to another attempt.
                    if (!cancellation.IsCancellationRequested && generation == MongoGeneration)
                    {
                        RefreshMongoDocument();
                    }
                }
                catch (Exception exception)
                {
                    AppDelegate.LogFile("Mongo document projection failed: " + exception.GetType().Name + "\n" + exception.StackTrace);
                    if (!MongoRemoved && generation == MongoGeneration)
                    {
                        view.ShowUnavailable();
                    }
                }
                finally
                {
                    // Only the build that still owns MongoBuild clears it; a newer build may
                    // already have replaced it.
                    if (ReferenceEquals(MongoBuild, cancellation))
                    {
                        MongoBuild = null;
                    }
                    cancellation.Dispose();
                }
            }));
        }

        /// <summary>
        /// After a view applies edits, the workspace syncs, this grid reloads, and the workspace
        /// refreshes every document view.
        /// </summary>
        private void MongoApplied(object sender, EventArgs e)
        {
            MongoWorkspace?.SynchronizeMongoChanges();
            RefreshMongoGrid();
            MongoWorkspace?.RefreshMongoDocuments();
        }

        /// <summary>
        /// Reloads the grid with the rows-changed handler muted, then refreshes the grid row or
        /// document detail if this tab is selected.
        /// </summary>
        internal void RefreshMongoGrid()
        {
            MongoApplying = true;
            try
            {
                TableData.ReloadData();
                if (MongoWorkspace?.WPSplitView.GetSelectedTab() == this)
                {
                    if (ActiveMongoView == null)
                    {
                        TableData.RowDidChange();
                    }
                    else
                    {
                        ShowMongoDetail();
                    }
                }
            }
            finally
            {
                MongoApplying = false;
            }
        }

        /// <summary>
        /// The bumped generation invalidates running captures, and each created view drops its
        /// projection.
        /// </summary>
        internal void ResetMongoDocument()
        {
            MongoGeneration++;
            MongoBuild?.Cancel();
            foreach (var view in MongoViews)
            {
                view.Reset();
            }
        }

        // Called at the top of a data load/reload. Flushes the active document
        // view; returns false when the flush was refused and the load is skipped.
        private async Task<bool> BeforeMongoReloadAsync()
        {
            if (!HasMongoModes)
            {
                return true;
            }
            if (ActiveMongoView != null && !await ActiveMongoView.FlushAsync(MongoFlushReason.Reload))
            {
                return false;
            }
            MongoDocumentShape.ReleaseViewAliases(Item, TableData.ResRows);
            ResetMongoDocument();
            ActiveMongoView?.ShowLoading();
            return true;
        }

        /// <summary>
        /// Joins the current editor close scope: closing starts by flushing drafts, and succeeds
        /// only when that task completed with true and no view still has a draft. Without a scope
        /// it returns false; without document views, or during teardown, it returns true.
        /// </summary>
        internal bool PrepareMongoClose()
        {
            if (!HasMongoModes)
            {
                return true;
            }
            if (MongoTeardown)
            {
                return true;
            }
            var scope = EditorCloseScope.Current;
            return scope != null && scope.Prepare(this, () =>
            {
                MongoCloseTask = FinishMongoCloseAsync();
                return true;
            }, () => MongoCloseTask,
               () => MongoCloseTask?.Status == TaskStatus.RanToCompletion && MongoCloseTask.Result
                   && !MongoViews.Any(v => v.HasDraft),
               scope.Cancel, null, () => { });
        }

        /// <summary>
        /// Marks teardown so closing no longer flushes, and drops projections in progress.
        /// </summary>
        internal void CancelMongoForTeardown()
        {
            if (HasMongoModes)
            {
                MongoTeardown = true;
                ResetMongoDocument();
            }
        }

        /// <summary>
        /// Flushes each view that has a draft and stops at the first refusal, then waits for the
        /// workspace row detail editor unless there is no workspace.
        /// </summary>
        private async Task<bool> FinishMongoCloseAsync()
        {
            foreach (var view in MongoViews.ToArray())
            {
                if (view.HasDraft && !await view.FlushAsync(MongoFlushReason.CloseTab))
                {
                    return false;
                }
            }
            return MongoWorkspace == null || await MongoWorkspace.FinishMongoRowDetailAsync();
        }

        /// <summary>
        /// Returns to grid mode with every document view hidden.
        /// </summary>
        private void ResetMongoMode()
        {
            MongoMode = MongoDocumentMode.Data;
            foreach (var view in MongoViews)
            {
                view.Element.Visibility = Visibility.Collapsed;
            }
            TableData.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Run once at removal: aliases are released, the removed flag and generation bump stop
        /// pending continuations, and every view is unsubscribed, cleaned up and detached before
        /// both references are cleared.
        /// </summary>
        private void RemoveMongoDocument()
        {
            MongoDocumentShape.ReleaseViewAliases(Item, TableData.ResRows);
            MongoRemoved = true;
            MongoGeneration++;
            MongoBuild?.Cancel();
            TableData.RenderedRowsChanged -= MongoRowsChanged;
            foreach (var view in MongoViews.ToArray())
            {
                if (view is MongoTreeView treeView)
                {
                    treeView.DeleteDocumentRequested -= MongoDeleteDocument;
                    treeView.DocumentSelectionChanged -= MongoSelectionChanged;
                }
                if (view is MongoJsonView textView)
                {
                    textView.DocumentSelectionChanged -= MongoSelectionChanged;
                }
                view.Applied -= MongoApplied;
                view.DraftChanged -= MongoDraftChanged;
                view.Element.IsVisibleChanged -= MongoVisibilityChanged;
                view.CleanUp();
                DataController.DataContent.Children.Remove(view.Element);
            }
            MongoJson = null;
            MongoTreeDocument = null;
        }
    }
}
