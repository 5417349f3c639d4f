/*
 * Hosts one database view in a tab with three sub-tabs, chosen by tabControl index: 0 is the row
 * grid, 1 is the read-only column structure, 2 is the SQL definition editor. Each sub-tab has a
 * loading state, so LoadItemIfNeeded fetches a sub-tab only while it is Unload, and
 * ReloadItemAsync refreshes only sub-tabs already loaded. Row loads run as numbered sessions:
 * every begin, invalidate, supersede or removal bumps a generation counter, and any callback whose
 * generation no longer matches both the active and the latest counter is dropped. Query batches
 * flow into AppendData, which buffers them in the session and flushes them to the grid on the
 * dispatcher in throttled batches. A session completes only after its append phase and its count
 * phase (an estimate, then an optional exact count) have both finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Threading;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Workspace.Control;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// Tab item for a view; the Data, Structure and Extra slots inherited from ItemTab receive the
    /// three controllers built in the constructor.
    /// </summary>
    public class ViewTab : ItemTab
    {
        /// <summary>
        /// Raised after the user edits the definition text and Item's creation statement has been
        /// updated; SetQuery detaches the handler, so text loaded by code does not raise it.
        /// </summary>
        public event System.EventHandler CreationStatementChanged;

        public TableDataController DataController;
        
        public ViewStructureController StructureController;
        public ViewSqlController SqlController;
        private TableDataCounterPopup CounterPopup;

        /// <summary>
        /// Holds row-update state for dirty rows; it is cleared before every fresh load and on
        /// SetItem, and it builds the restore plans applied while batches are appended.
        /// </summary>
        private global::MelsaVel.Source.Service.RowUpdateService RowUpdate = new global::MelsaVel.Source.Service.RowUpdateService();

        /// <summary>
        /// Grid that shows the view's rows; its row type is RowType.View, which RowChangedHandler
        /// uses to tell its events apart from the structure grid's.
        /// </summary>
        public readonly TableContentV4 TableData;
        /// <summary>
        /// Read-only grid for the view's columns, filtered locally by the header search fields; its
        /// rows use RowType.Unknown.
        /// </summary>
        public readonly TableContentV4 ViewStructure;

        /// <summary>
        /// Sort clause built from the grid headers by SortChangedHandler; an empty string means no
        /// explicit sort is requested.
        /// </summary>
        private string currentSort = "";
        /// <summary>
        /// When non-empty, UpdateCounter shows this text in place of any row count; SetError(null)
        /// clears it after a successful batch.
        /// </summary>
        private string LastErrorMessage;
        /// <summary>
        /// Throttle flag for AppendData: it is false while a flush to the grid is queued, so
        /// overlapping callbacks skip flushing until the dispatcher work sets it back.
        /// </summary>
        private bool needRefresh = true;
        /// <summary>
        /// Row estimate from the first count query; -1 means no estimate is known, which also keeps
        /// ShouldCountExactly from using the size rule.
        /// </summary>
        private int EstimatedTotal = -1;
        /// <summary>
        /// Page size, 300 unless the connection's LimitRowsReturned is positive; GotoOffset can
        /// change it and then writes it back to the connection.
        /// </summary>
        private int currentLimit = 300;
        /// <summary>
        /// True when the last count parsed by UpdateCounter was an estimate, which adds "~" to the
        /// label and hides the total from jump paging.
        /// </summary>
        private bool IsEstimate = false;
        /// <summary>
        /// One-shot flag set after the user accepts the Cassandra ALLOW FILTERING prompt. It is
        /// copied into the next request and then reset, and while set it also makes ReloadItemAsync
        /// reload data whatever the loading state.
        /// </summary>
        private bool allowFiltering = false;

        /// <summary>
        /// Unix-millisecond time of the last throttled flush in AppendData; flushes are spaced more
        /// than 300 ms apart while clearing for a reload and more than 100 ms apart while
        /// appending.
        /// </summary>
        private long lastTimeRefresh = DateTimeOffset.Now.ToUnixTimeMilliseconds();

        // Restore data to the grid
        private bool IsRestoredFromCache = false;

        /// <summary>
        /// Exact row count from the second count query; 0 means unknown, so the label and jump
        /// paging fall back to other values.
        /// </summary>
        private int Total = 0;
        /// <summary>
        /// Pages of at least this many rows load in appending mode: with the default limit of 300
        /// TableData.IsAppendingData is false, and with a limit of 1000 or more it is true.
        /// </summary>
        private const int TableDataAppendSessionRowThreshold = 1000;
        /// <summary>
        /// Zero-based row offset of the current page, kept non-negative by the paging handlers and
        /// used for the "301-600" style range label.
        /// </summary>
        private int currentOffset = 0;
        /// <summary>
        /// Latest issued load generation, incremented by every begin, invalidate, forced supersede
        /// and removal, so older callbacks can detect that they are stale.
        /// </summary>
        private int TableDataAppendSessionGeneration = 0;
        /// <summary>
        /// Generation of the session still being served, or 0 when none is; a callback is current
        /// only if its generation equals both this field and the latest generation.
        /// </summary>
        private int ActiveTableDataLoadGeneration = 0;
        /// <summary>
        /// Session whose buffered rows are counted while a reload has not yet cleared the old rows;
        /// it is set to null once the session completes or is superseded.
        /// </summary>
        private TableDataLoadSession ActiveTableDataLoadSession;
        /// <summary>
        /// Set when a running load is invalidated; once the stale session winds down,
        /// CompleteSupersededTableDataLoadSession sees it and starts the reload that was asked for.
        /// </summary>
        private bool PendingTableDataReload = false;
        /// <summary>
        /// Becomes true the first time a reload replaces the grid's old rows, so
        /// PrepareTableDataForReloadAppend clears them only once per session.
        /// </summary>
        private bool TableDataReloadClearedRows = false;
        /// <summary>
        /// Records whether the current reload has already put rows in the grid; invalidation uses
        /// it to mark the grid for replacement.
        /// </summary>
        private bool TableDataReloadPublishedRows = false;
        /// <summary>
        /// The two finished flags below must both be true before TryCompleteTableDataLoadSession
        /// releases the session.
        /// </summary>
        private bool TableDataAppendSessionFinished = false;
        private bool TableDataCountSessionFinished = false;

        /// <summary>
        /// Loading state of the SQL sub-tab; the data and structure states come from the base
        /// class.
        /// </summary>
        private LoadingState SqlLoadingState = LoadingState.Unload;
        /// <summary>
        /// Re-entrancy guard: setting the search field text in SyncViewHeaderSearch can raise the
        /// search event again, and the handler returns while this is set.
        /// </summary>
        private bool IsSyncingViewHeaderSearch = false;
        private readonly GridJumpTablePages JumpTablePages;

        /// <summary>
        /// Builds the controllers and grids and wires them together. It restores saved grid options
        /// and filters, sets whether the definition editor can be edited, and enables the sub-tab
        /// buttons according to creation mode.
        /// </summary>
        public ViewTab(SQLItem item, DatabaseService databaseSv, bool isRestoredFromCache) : base(item, databaseSv)
        {
            RowUpdate.DatabaseSv = databaseSv;

            TableData = new TableContentV4(databaseSv, TableContentV4RowNumbersMode.TableAndView);
            ViewStructure = new TableContentV4(databaseSv);

            DataController = new TableDataController(databaseSv);
            DataController.ShowStructureButton.Click += ChangeTab;
            DataController.ShowExtraButton.Click += ChangeTab;
            // Labels the data controller's extra-tab button as DDL, which switches to the SQL
            // definition sub-tab.
            DataController.ConfigureExtraTabText("DDL", 54);

            Data.Content = DataController;

            StructureController = new ViewStructureController();
            StructureController.ShowDataTabButton.Click += ChangeTab;
            StructureController.ShowSQLButton.Click += ChangeTab;

            Structure.Content = StructureController;

            SqlController = new ViewSqlController(databaseSv);
            SqlController.ShowDataTabButton.Click += ChangeTab;
            SqlController.ShowStructureButton.Click += ChangeTab;

            Extra.Content = SqlController;

            this.IsRestoredFromCache = isRestoredFromCache;

            this.SetResourceReference(StyleProperty, typeof(TabItem));

            DataController = (TableDataController)Data.Content;
            StructureController = (ViewStructureController)Structure.Content;
            SqlController = (ViewSqlController)Extra.Content;

            // The row grid becomes a child of the data controller's content panel;
            // OnCleanUpForRemoval removes it again.
            DataController.DataContent.Children.Add(TableData);

            DataController.AddRowButton.Click += AddNewDataRow;
            DataController.AddRowButtonSmall.Click += AddNewDataRow;
            DataController.ShowNextPageButton.Click += GotoNextPage;
            DataController.ShowPreviousPageButton.Click += GotoPreviousPage;
            DataController.ShowPaging += UpdatePaging;
            DataController.GotoOffset += GotoOffset;
            DataController.ColumnFilter += TableData.ColumnFilterHandler;
            DataController.FilterButton.Click += ToogleFilter;
            DataController.FilterButtonSmall.Click += ToogleFilter;
            DataController.Filter += ApplyFilter;
            DataController.ShowQuery += ShowSQL;
            DataController.ExportFilterResult += ExportFilter;
            DataController.DeleteSelectedRows += TableDataDeleteRows;
            DataController.GetColumnsEvent += GetColumnsHandler;
            DataController.CountClicked += TableDataCountClicked;
            DataController.AdvancedFilterClosed += DataControllerAdvancedFilterClosed;

            DataController.SetItem(item);
            DataController.LoadCachedFilters();

            // Both name fields get two handlers: the base handler for the item name, and
            // ViewHeaderNameFieldLostFocus, which copies the text to the other sub-tab's name
            // field.
            StructureController.NameField.LostFocus += ItemNameFieldLostFocus;
            StructureController.NameField.LostFocus += ViewHeaderNameFieldLostFocus;
            StructureController.DeleteSelectedRows += ViewStructureDeleteRows;
            StructureController.SearchKeywordEvent += ViewStructureSearchKeywordEventHandler;

            StructureController.StructureContent.Children.Add(ViewStructure);

            SqlController.NameField.LostFocus += ItemNameFieldLostFocus;
            SqlController.NameField.LostFocus += ViewHeaderNameFieldLostFocus;
            SqlController.SearchKeywordEvent += ViewStructureSearchKeywordEventHandler;

            TableData.Table = Item;
            TableData.Type = RowType.View;
            TableData.SortChanged += SortChangedHandler;
            TableData.QuickFilter += QuickFilterHandler;
            TableData.RowChanged += RowChangedHandler;
            TableData.RenderedRowsChanged += RenderedRowsChangedHandler;
            TableData.HideColumnHandler += DataController.HideColumn;
            TableData.FilterColumnHandler += DataController.FilterColumn;
            TableData.RefreshContentHandler += RefreshContent;
            TableData.ColumnDisplayIndexChanged += DataColumnDisplayIndexChanged;
            // The paging state and the offset are passed as lambdas, so the jump control reads
            // currentOffset, currentLimit and the totals at the moment it needs them instead of
            // copies made here.
            JumpTablePages = new GridJumpTablePages(
                TableData,
                DataController,
                () => JumpPaging,
                LoadJumpOffset,
                () => currentOffset);
            TableData.JumpKind = GridJumpKind.TableData;
            TableData.JumpPages = JumpTablePages;

            // The structure grid is read-only and filtered on the client through FilterLocalRows,
            // with column headers only.
            ViewStructure.Table = Item;
            ViewStructure.Type = RowType.Unknown;
            ViewStructure.IsReadOnly = true;
            ViewStructure.AllowLocalFilter = true;
            ViewStructure.RowChanged += RowChangedHandler;
            ViewStructure.HeadersVisibility = DataGridHeadersVisibility.Column;

            if (this.DatabaseSv.connection.LimitRowsReturned > 0)
            {
                this.currentLimit = this.DatabaseSv.connection.LimitRowsReturned;
            }

            // Saved options for this connection, database and item restore the grid layout and the
            // advanced filter state before any data is loaded.
            var options = HistoryService.LoadTableOptions(DatabaseSv.connection, DatabaseSv.DatabaseName, Item);
            LoadOptions(TableData, options);
            LoadAdvancedFilterState(DataController, options);

            // A plain view's definition can always be edited, while a materialized view's can be
            // edited only while it is being created; ReloadData applies the same rule again.
            switch (item.Type)
            {
                case "view":
                    {
                        SqlController.EditorController.QueryEditor.IsReadOnly = false;
                        break;
                    }
                case "materializedview":
                    {
                        SqlController.EditorController.QueryEditor.IsReadOnly = !item.WillInsert;
                        break;
                    }
            }

            UpdateCreationTabAvailability();
        }

        /// <summary>
        /// Commits open cell edits in both grids. The &amp;&amp; short-circuits, so the structure
        /// grid is not committed when the data grid fails, and callers abandon their paging, sort
        /// or reload action on false.
        /// </summary>
        public bool TryCommitPendingEdits()
        {
            return TableData.CommitEdit() && ViewStructure.CommitEdit();
        }

        private List<ColumnInterface> GetColumnsHandler() { return this.TableData.ResColumns; }

        /// <summary>
        /// Returns keyboard focus to the grid only when this tab is selected and the data sub-tab
        /// is visible.
        /// </summary>
        private void DataControllerAdvancedFilterClosed(object sender, System.EventArgs e)
        {
            if (IsSelected && tabControl.SelectedIndex == 0)
            {
                TableData.FocusGridInput();
            }
        }

        /// <summary>
        /// Opens the row-count popup above the count button, closing any popup already open first.
        /// It does nothing unless the sender is a Button and the count label holds a string.
        /// </summary>
        private void TableDataCountClicked(object sender, System.EventArgs e)
        {
            if (CounterPopup != null)
            {
                CounterPopup.CloseIfNeeded();
            }

            var button = sender as Button;
            if (button == null) { return; }

            var tooltip = DataController.QueryCount.Content as string;
            if (tooltip == null) { return; }

            // The data counts as partial when the total is only an estimate and the page is full
            // or not the first one, for example 300 rows with a limit of 300, or any page at
            // offset 300.
            var hasPartialData = IsEstimate && (TableData.TotalRows() == currentLimit || currentOffset != 0);

            var popup = new TableDataCounterPopup(DatabaseSv, Item, DataController.CurrentFilterCondition);
            popup.UpdatePopupState(tooltip, hasPartialData);
            // When the popup closes, the field is cleared and, after a 50 ms delay, focus goes
            // back to the owning window through the dispatcher, because the delay continuation
            // does not run on the UI thread.
            popup.Closed += (o, args) =>
            {
                CounterPopup = null;
                Task.Delay(50).ContinueWith((p) =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        var win = Window.GetWindow(this);
                        win.Focus();
                        Keyboard.Focus(win);
                    });
                });
            };
            popup.ShowAt(button, 5, VerticalPopupPosition.Top);
            CounterPopup = popup;
        }

        private void QueryEditorTextChanged(object sender, System.EventArgs e)
        {
            Item.UpdateCreationStatement(SqlController.EditorController.QueryEditor.Text);
            CreationStatementChanged?.Invoke(sender, e);
        }

        private void ToogleFilter(object sender, RoutedEventArgs e)
        {
            DataController.ToggleFilter();
        }

        /// When Duplicate Rows (Cmd + D)
        public void DuplicateRows()
        {
            TableData.DuplicateRows();
        }

        /// <summary>
        /// Ctrl-style find: the data sub-tab opens or focuses the advanced filter, while the
        /// structure and SQL sub-tabs focus their search fields.
        /// </summary>
        public void ShowAdvancedFilter()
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
                return;
            }

            if (tabControl.SelectedIndex == 2 && SqlController != null)
            {
                SqlController.SearchField.Focus();
                Keyboard.Focus(SqlController.SearchField);
            }
        }

        public void ReloadTheme()
        {
            TableData.ReloadTheme();

            SqlController.EditorController.ReloadTheme();
        }

        /// <summary>
        /// Shows two previews of the same page query: one with the current filter only, and one
        /// with every checked filter joined with AND.
        /// </summary>
        private void ShowSQL(object sender, System.EventArgs e)
        {
            string currentSQL = this.BuildPreviewQuery("-- Current filter --", DataController.CurrentFilterCondition);
            string condition = DataController.BuildConditionString("AND");
            string allCheckedSQL = this.BuildPreviewQuery("-- All checked filters --", condition);
            var win = new ViewSQLWindow(currentSQL, allCheckedSQL) { Owner = Window.GetWindow(this) };
            win.ShowDialog();
        }

        /// <summary>
        /// Builds the fetch query with the live offset, limit and sort, so the preview matches the
        /// page being shown, and puts the prefix line above the raw SQL.
        /// </summary>
        private string BuildPreviewQuery(string prefix, string condition)
        {
            var query = DatabaseSv.FetchRowQuery(Item, null, currentOffset, currentLimit, currentSort, condition, allowFiltering, AppDelegate.AppSetting.DefaultTableOrderBy);
            string q = query.Raw;
            return String.Format("{0}\n{1}", prefix, q);
        }

        /// <summary>
        /// Export is not offered for MongoDB connections; otherwise it exports with the current
        /// filter and sort.
        /// </summary>
        private void ExportFilter(object sender, System.EventArgs e)
        {
            if (DatabaseSv.database?.Driver() == SQLDriver.MongoDB)
            {
                Alert.ShowInMain("Coming soon!!!", "Warning");
                return;
            }

            var condition = DataController.CurrentFilterCondition;
            var win = new ExportFilterResultWindow(DatabaseSv, Item, condition, currentSort) { Owner = Window.GetWindow(this) };
            win.ShowDialog();
        }

        /// <summary>
        /// Applying a filter starts again at offset 0. If a load is still running,
        /// InvalidateTableDataLoadSession marks it stale with a pending reload; the ReloadItemAsync
        /// call reloads right away only when the data is already Loaded.
        /// </summary>
        private void ApplyFilter(object sender, System.EventArgs e)
        {
            if (!TryCommitPendingEdits())
            {
                return;
            }
            currentOffset = 0;
            InvalidateTableDataLoadSession("apply_filter");
            ReloadItemAsync();
            SaveTableOptions();

            // A filter that came from following a foreign key clears that one-shot flag without
            // marking the tab used; only later filters set IsUnusedTab to false.
            if (IsForeignKeyTrigger)
            {
                IsForeignKeyTrigger = false;
            }
            else
            {
                IsUnusedTab = false;
            }
        }

        /// <summary>
        /// Deletes only when the data sub-tab is showing, so the delete event does not act on a
        /// grid the user cannot see.
        /// </summary>
        private void TableDataDeleteRows(object sender, System.EventArgs e)
        {
            if (tabControl.SelectedIndex == 0)
            {
                TableData.DeleteRows();
            }
        }

        private void ViewStructureDeleteRows(object sender, System.EventArgs e)
        {
            if (tabControl.SelectedIndex == 1)
            {
                ViewStructure.DeleteRows();
            }
        }

        /// <summary>
        /// The keyword arrives as the sender object; it is copied to both sub-tabs' search fields,
        /// then applied as a local filter on the structure grid.
        /// </summary>
        private void ViewStructureSearchKeywordEventHandler(object sender, EventArgs e)
        {
            if (IsSyncingViewHeaderSearch)
            {
                return;
            }

            if (sender is string keyword)
            {
                SyncViewHeaderSearch(keyword);
                ViewStructure.FilterLocalRows(keyword);
            }
        }

        /// <summary>
        /// Mirrors a name into both header name fields, assigning only when the text differs so no
        /// change is raised for an equal value.
        /// </summary>
        private void SetViewHeaderName(string name)
        {
            if (StructureController.NameField.Text != name)
            {
                StructureController.NameField.Text = name;
            }
            if (SqlController.NameField.Text != name)
            {
                SqlController.NameField.Text = name;
            }
        }

        private void ViewHeaderNameFieldLostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                SetViewHeaderName(textBox.Text);
            }
        }

        /// <summary>
        /// The finally block clears the guard even if setting the text throws, so later search
        /// events are not ignored for good.
        /// </summary>
        private void SyncViewHeaderSearch(string keyword)
        {
            IsSyncingViewHeaderSearch = true;
            try
            {
                if (StructureController.SearchField.Text != keyword)
                {
                    StructureController.SearchField.Text = keyword;
                }
                if (SqlController.SearchField.Text != keyword)
                {
                    SqlController.SearchField.Text = keyword;
                }
            }
            finally
            {
                IsSyncingViewHeaderSearch = false;
            }
        }

        /// <summary>
        /// Saves the filters, then stores the grid options plus the filter panel state: a first
        /// split row under 10 px high is saved as "closed", anything taller as "opened". The
        /// options are also returned so callers can apply them again.
        /// </summary>
        public Dictionary<string, object> SaveTableOptions()
        {
            DataController.SaveFilters();

            var options = TableData.BuildOptions();
            var filterOption = DataController.SplitView.RowDefinitions[0].Height.Value < 10 ? "closed" : "opened";
            options["filterState"] = filterOption;

            HistoryService.SaveTableOptions(DatabaseSv.connection, DatabaseSv.DatabaseName, Item, options);

            return options;
        }

        /// <summary>
        /// Needs a database to turn the header sorts into a statement; a changed sort invalidates
        /// any running load and reloads with the new currentSort.
        /// </summary>
        private void SortChangedHandler(List<HeaderSort> sorts)
        {
            var db = DatabaseSv.database;
            if (db == null) { return; }
            if (!TryCommitPendingEdits())
            {
                return;
            }
            IsUnusedTab = false;
            currentSort = sorts.SortStatement(db);
            InvalidateTableDataLoadSession("sort_changed");
            ReloadItemAsync();
        }

        /// <summary>
        /// Points every grid and controller at the new item and clears the row-update cache, so
        /// updates tracked for the old item are dropped.
        /// </summary>
        public void SetItem(SQLItem item)
        {
            Item = item;
            SetHeader(item);

            RowUpdate.ClearCache();

            TableData.Table = item;
            ViewStructure.Table = item;
            DataController.Item = item;
            UpdateCreationTabAvailability();
        }

        /// <summary>
        /// Rolls back grid edits, then puts back the saved name and definition; SetQuery keeps that
        /// programmatic text from raising CreationStatementChanged.
        /// </summary>
        public void DiscardChanges()
        {
            TableData.DiscardChanges(false);
            RowDidChange();
            SetViewHeaderName(Item.Name);
            SetQuery(Item.CreationStatement);
            UpdateCreationTabAvailability();
        }

        /// <summary>
        /// Resets all three sub-tab states to Unload. Only the visible sub-tab is fetched now; the
        /// others are fetched on their next ChangeTab.
        /// </summary>
        public void ReloadData()
        {
            UpdateCreationTabAvailability();
            SqlController.EditorController.QueryEditor.IsReadOnly = !Item.WillInsert && Item.Type == "materializedview";
            this.DataLoadingState = LoadingState.Unload;
            this.StructureLoadingState = LoadingState.Unload;
            this.SqlLoadingState = LoadingState.Unload;
            LoadItemIfNeeded();
        }

        private void AddNewDataRow(object sender, RoutedEventArgs e)
        {
            TableData.AddEmptyRow();
        }

        /// <summary>
        /// On SQL Server, paging works only where the database reports paging support for the item;
        /// otherwise an alert is shown and the offset is unchanged. For example, offset 0 with
        /// limit 300 moves to 300.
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
        /// Steps back one page and clamps at zero: offset 100 with limit 300 gives -200, which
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

        private void UpdatePaging(object sender, EventArgs e)
        {
            DataController.OffsetTextBox.Text = $"{currentOffset}";
            DataController.LimitTextBox.Text = $"{currentLimit}";
        }

        /// <summary>
        /// Paging state for the jump control, or null when the limit is not positive. The total is
        /// passed only when it is an exact positive count, and the last argument is true when the
        /// page holds fewer rows than the limit.
        /// </summary>
        private GridJumpPaging JumpPaging
        {
            get
            {
                if (currentLimit <= 0)
                {
                    return null;
                }
                return new GridJumpPaging(
                    currentOffset,
                    currentLimit,
                    IsEstimate || Total <= 0 ? (int?)null : Total,
                    TableData.ResRows.Count < currentLimit);
            }
        }

        /// <summary>
        /// Jump handler; it returns false when the jump is refused (SQL Server without paging
        /// support at a non-zero offset, or uncommitted edits) so the jump control can react, and
        /// true once a reload is started.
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
        /// Sets the offset and limit from the paging fields, clamping a negative offset to 0. A
        /// limit that differs from the connection's is saved to the connection, so later tabs start
        /// with it too.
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

            if (this.DatabaseSv.connection.LimitRowsReturned != currentLimit)
            {
                this.DatabaseSv.connection.LimitRowsReturned = currentLimit;
                this.DatabaseSv.connection.Save();
            }

            InvalidateTableDataLoadSession("goto_offset");
            ReloadItemAsync();
        }

        /// <summary>
        /// After switching sub-tab, loads the newly shown one if it has not been loaded yet.
        /// </summary>
        internal override void ChangeTab(object sender, RoutedEventArgs e)
        {
            base.ChangeTab(sender, e);
            LoadItemIfNeeded();
        }

        /// <summary>
        /// First-time load of whichever sub-tab is showing. A tab restored from cache first runs a
        /// zero-row probe query, and if that fails or returns a non-zero status the tab closes
        /// itself instead of showing a view that no longer works.
        /// </summary>
        public async void LoadItemIfNeeded()
        {
            if (Item == null)
            {
                return;
            }

            if (IsRestoredFromCache)
            {
                IsRestoredFromCache = false;
                QueryResultInterface res = null;
                await DatabaseSv.Queue.Enqueue(() =>
                {
                    var query = DatabaseSv.FetchRowQuery(Item, null, 0, 0, "", "", allowFiltering, 0);
                    res = DatabaseSv.ExecuteQuery(query);
                });
                if (res == null || res.Status != 0)
                {
                    CloseTab(this);
                    return;
                }
            }

            SetViewHeaderName(Item.LastName);

            // Tab Data
            if (tabControl.SelectedIndex == 0)
            {
                // Data already loaded or still loading: only the selection state is refreshed,
                // with no query.
                if (DataLoadingState != LoadingState.Unload) {
                    TableData.UpdateSelectedStateIfNeeded();
                    return;
                };

                DataLoadingState = LoadingState.Loading;

                RowUpdate.ClearCache();
                // A first load clears the grid at once, unlike ReloadItemAsync, which keeps the
                // old rows until the first new batch arrives.
                TableData.CleanUpRows();

                var session = BeginTableDataAppendSessionIfNeeded();
                var request = session.Request;
                if (!await ExecuteTableDataRequestAsync(session)) { return; }

                // Each await can be overtaken by a newer session, so the generation is checked
                // again after every queued step before touching shared state.
                if (!(IsCurrentTableDataLoadGeneration(request.Generation))) { return; }

                QueryResultInterface ResCount = null;

                if (CountsRows())
                {
                    await DatabaseSv.Queue.Enqueue(() =>
                    {
                        ResCount = DatabaseSv.CountRows(Item, true);
                    });
                }

                if (!(IsCurrentTableDataLoadGeneration(request.Generation))) { return; }

                // Stores the estimate without changing the label; the label is drawn after the
                // optional exact count.
                UpdateCounter(ResCount, true, false);

                // An exact count runs when the setting asks for it or the estimate is between 1
                // and the configured maximum; it uses the request's condition, so it counts the
                // filter that was actually fetched.
                if ((CountsRows()) && (ShouldCountExactly(EstimatedTotal)))
                {
                    await DatabaseSv.Queue.Enqueue(() =>
                    {
                        ResCount = DatabaseSv.CountRows(Item, false, request.Condition);
                    });
                    if (!(IsCurrentTableDataLoadGeneration(request.Generation))) { return; }
                    UpdateCounter(ResCount, false);
                }
                else
                {
                    UpdateCounter();
                }
                // Marks the count phase done; the session is released only once the append phase
                // has also finished.
                FinishTableDataCountSession(request.Generation);
            }

            // structure
            if (tabControl.SelectedIndex == 1)
            {
                // Structure and SQL load once per Unload state; reloads go through ReloadItemAsync
                // or ReloadCurrentTabAsync, which clear the structure cache first.
                if (StructureLoadingState != LoadingState.Unload) { return; };

                StructureLoadingState = LoadingState.Loading;
                await LoadViewStructureAsync("initial");

                StructureLoadingState = LoadingState.Loaded;
            }


            // tab editor
            if (tabControl.SelectedIndex == 2)
            {
                if (SqlLoadingState != LoadingState.Unload) { return; };

                SqlLoadingState = LoadingState.Loading;
                await LoadViewSqlAsync();
                SqlLoadingState = LoadingState.Loaded;
            }
        }

        /// <summary>
        /// Fills the structure grid. An item still being created has no structure, so the grid is
        /// only cleared. Otherwise the cached result is used when present, or it is fetched and
        /// stored on the item together with the rows and whether the status was 0.
        /// </summary>
        private async Task LoadViewStructureAsync(string loadKind)
        {
            bool fromCache = Item.CachedStructureResult != null;
            LogViewStructureLoadStart(loadKind, fromCache);
            if (Item.WillInsert)
            {
                this.ViewStructure.CleanUpRows();
            }
            else
            {
                QueryResultInterface resStructure = null;
                await DatabaseSv.Queue.Enqueue(() =>
                {
                    if (Item.CachedStructureResult != null)
                    {
                        resStructure = Item.CachedStructureResult;
                    }
                    else
                    {
                        resStructure = DatabaseSv.FetchStructure(Item);
                        Item.CachedStructureResult = resStructure;
                        Item.CachedStructure = resStructure.Rows;
                        Item.IsColumnLoaded = resStructure.Status == 0;
                    }
                });

                this.ViewStructure.LoadData(resStructure);

                // Rebuilds the item's column list from the newly loaded structure only when the
                // item reports its columns as loaded.
                if (Item.ColumnsLoaded)
                {
                    Item.RebuildColumns();
                }
            }
        }

        /// <summary>
        /// An item being created shows its last edited statement. Otherwise the definition is
        /// fetched, and only when it returns a row is the first row turned into the creation
        /// statement; an empty result leaves the editor as it was.
        /// </summary>
        private async Task LoadViewSqlAsync()
        {
            if (Item.WillInsert)
            {
                SetQuery(Item.LastCreationStatement);
            }
            else
            {
                QueryResultInterface resDefine = null;
                await DatabaseSv.Queue.Enqueue(() =>
                {
                    resDefine = this.DatabaseSv.FetchViewDefinition(Item);
                });

                if (resDefine != null && resDefine.Rows.Count > 0)
                {
                    Item.CreationStatement = DatabaseHelper.GetItemDefinition(resDefine.Rows[0]);
                    SetQuery(Item.CreationStatement);
                }
            }
        }

        /// <summary>
        /// Refreshes every sub-tab that has already loaded. When disconnected it only opens the
        /// reconnect dialog. The data part runs when the data is Loaded or allowFiltering is set; a
        /// load still running is handled by the pending-reload flag instead.
        /// </summary>
        public async void ReloadItemAsync()
        {
            if (Item == null) { return; }
            if (!TryCommitPendingEdits())
            {
                return;
            }

            if (this.DatabaseSv.IsDisconnected)
            {
                var workspaceWindow = Window.GetWindow(this) as WorkspaceWindow;
                if (workspaceWindow != null)
                {
                    workspaceWindow.ShowReconnectDialog(null);
                }
                return;
            }

            SetViewHeaderName(Item.LastName);

            if (DataLoadingState == LoadingState.Loaded || allowFiltering == true)
            {
                // Reloading keeps the current rows on screen: BeginTableDataAppendSessionIfNeeded
                // marks them for replacement, and PrepareTableDataForReloadAppend clears them when
                // the first new batch is appended.
                DataLoadingState = LoadingState.Reloading;
                RowUpdate.ClearCache();
                var session = BeginTableDataAppendSessionIfNeeded();
                var request = session.Request;
                if (!await ExecuteTableDataRequestAsync(session)) { return; }

                if (!(IsCurrentTableDataLoadGeneration(request.Generation))) { return; }

                QueryResultInterface ResCount = null;

                if (CountsRows())
                {
                    await DatabaseSv.Queue.Enqueue(() =>
                    {
                        ResCount = DatabaseSv.CountRows(Item, true);
                    });
                }

                if (!(IsCurrentTableDataLoadGeneration(request.Generation))) { return; }

                UpdateCounter(ResCount, true, false);

                if ((CountsRows()) && (ShouldCountExactly(EstimatedTotal)))
                {
                    await DatabaseSv.Queue.Enqueue(() =>
                    {
                        ResCount = DatabaseSv.CountRows(Item, false, request.Condition);
                    });
                    if (!(IsCurrentTableDataLoadGeneration(request.Generation))) { return; }
                    UpdateCounter(ResCount, false);
                }
                else
                {
                    UpdateCounter();
                }
                FinishTableDataCountSession(request.Generation);
            }

            // structure
            if (StructureLoadingState == LoadingState.Loaded)
            {
                StructureLoadingState = LoadingState.Reloading;

                // Dropping the cached result makes LoadViewStructureAsync fetch the structure
                // again instead of reusing the old one.
                Item.CachedStructureResult = null; // Clear cache
                await LoadViewStructureAsync("reload");

                StructureLoadingState = LoadingState.Loaded;
            }

            // tab SQL
            if (SqlLoadingState == LoadingState.Loaded)
            {
                SqlLoadingState = LoadingState.Reloading;
                await LoadViewSqlAsync();
                SqlLoadingState = LoadingState.Loaded;
            }
        }

        /// <summary>
        /// Manual reload of the visible sub-tab only. For the data sub-tab any running load is
        /// force-superseded first; that sets the state to Loaded, so the check below lets a new
        /// load start at once.
        /// </summary>
        public async void ReloadCurrentTabAsync()
        {
            if (Item == null) { return; }
            if (!TryCommitPendingEdits())
            {
                return;
            }
            if (tabControl.SelectedIndex == 0)
            {
                ForceSupersedeTableDataLoadSession("manual_current_tab_reload");
            }

            if (this.DatabaseSv.IsDisconnected)
            {
                var workspaceWindow = Window.GetWindow(this) as WorkspaceWindow;
                if (workspaceWindow != null)
                {
                    workspaceWindow.ShowReconnectDialog(null);
                }
                return;
            }
            // Tab Data
            if (tabControl.SelectedIndex == 0)
            {
                // A load is started only when none is running, or when allowFiltering requests a
                // rerun.
                if (((DataLoadingState != LoadingState.Loading) && (DataLoadingState != LoadingState.Reloading)) || allowFiltering == true) {

                    DataLoadingState = LoadingState.Reloading;

                    var session = BeginTableDataAppendSessionIfNeeded();
                    var request = session.Request;
                    if (!await ExecuteTableDataRequestAsync(session)) { return; }
                    if (!(IsCurrentTableDataLoadGeneration(request.Generation))) { return; }

                    QueryResultInterface ResCount = null;

                    if (CountsRows())
                    {
                        await DatabaseSv.Queue.Enqueue(() =>
                        {
                            ResCount = DatabaseSv.CountRows(Item, true);
                        });
                    }

                    if (!(IsCurrentTableDataLoadGeneration(request.Generation))) { return; }

                    UpdateCounter(ResCount, true, false);

                    if ((CountsRows()) && (ShouldCountExactly(EstimatedTotal)))
                    {
                        await DatabaseSv.Queue.Enqueue(() =>
                        {
                            ResCount = DatabaseSv.CountRows(Item, false, request.Condition);
                        });
                        if (!(IsCurrentTableDataLoadGeneration(request.Generation))) { return; }
                        UpdateCounter(ResCount, false);
                    }
                    else
                    {
                        UpdateCounter();
                    }
                    FinishTableDataCountSession(request.Generation);
                }
            }

            // tab structure
            if (tabControl.SelectedIndex == 1)
            {
                SetViewHeaderName(Item.LastName);
                if ((StructureLoadingState != LoadingState.Loading) && (StructureLoadingState != LoadingState.Reloading))
                {
                    StructureLoadingState = LoadingState.Reloading;

                    Item.CachedStructureResult = null; // Clear cache
                    await LoadViewStructureAsync("current_tab_reload");

                    StructureLoadingState = LoadingState.Loaded;
                }
            }

            // tab SQL
            if (tabControl.SelectedIndex == 2)
            {
                if ((SqlLoadingState != LoadingState.Loading) && (SqlLoadingState != LoadingState.Reloading))
                {
                    SqlLoadingState = LoadingState.Reloading;
                    await LoadViewSqlAsync();
                    SqlLoadingState = LoadingState.Loaded;
                }
            }
        }

        /// <summary>
        /// Reads the count from the first cell of the first row; a missing or non-numeric value is
        /// ignored. An estimate goes to EstimatedTotal and an exact count to Total, and IsEstimate
        /// follows the latest call.
        /// </summary>
        private void UpdateCounter(QueryResultInterface res, bool estimate, bool updateLabel = true)
        {
            if (res == null || res.Rows.Count == 0) { return; }
            var realtotal = res.Rows[0]?.Raw(0) ?? "";
            if (realtotal == null) { return; }

            if (!int.TryParse(realtotal, out int currentTotal))
            {
                return;
            }

            if (estimate) { EstimatedTotal = currentTotal; } else { Total = currentTotal; };
            IsEstimate = estimate;

            if (updateLabel)
            {
                UpdateCounter();
            }
        }

        /// <summary>
        /// Only Vertica connections may skip row counting, depending on whether the driver supports
        /// estimates; every other driver counts.
        /// </summary>
        private bool CountsRows()
        {
            var driver = DatabaseSv.database?.Driver();
            if (driver == SQLDriver.Vertica)
            {
                return DatabaseHelper.IsSupportEstimate((SQLDriver)driver);
            }

            return true;
        }

        // Update text 1-300 of 1,069,902
        private void UpdateCounter()
        {
            var selected = TableData.EffectiveSelectedRowCount;
            var isFetchingRows = IsFetchingTableDataRows();
            var total = isFetchingRows ? CurrentFetchingRowsCount() : TableData.TotalRows();
            if (!string.IsNullOrEmpty(LastErrorMessage))
            {
                DataController.QueryCount.Content = LastErrorMessage;
            }
            else if (isFetchingRows)
            {
                if (total <= 0)
                {
                    DataController.QueryCount.Content = Localizer.Localized("loading_rows_dots");
                }
                else
                {
                    DataController.QueryCount.Content = String.Format(Localizer.Localized("Fetching_rows"), total.ToString("N0"));
                }
            }
            else if (total == 0)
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
            else if ((!CountsRows()) && (selected == 0))
            {
                DataController.QueryCount.Content = (currentOffset + 1).ToString("N0") + "-" + (currentOffset + total).ToString("N0") + " " + Localizer.Localized("rows_lower");
            }
            else if (selected > 0)
            {
                if (IsEstimate)
                {
                    // The largest known figure is used as the total; the "~" is dropped when the
                    // first page holds fewer rows than the limit and no larger total is known, for
                    // example 42 rows with a limit of 300 shows 42 exactly.
                    var realTotal = Math.Max(total, Math.Max(EstimatedTotal, Total));
                    var hasNoMoreRows = (realTotal == total && total < currentLimit && currentOffset == 0);
                    DataController.QueryCount.Content = String.Format(Localizer.Localized("Rows_selected_of_total"), selected, ((hasNoMoreRows ? "" : "~") + realTotal.ToString("N0")));
                }
                else
                {
                    var realTotal = Math.Max(total, Total);
                    DataController.QueryCount.Content = String.Format(Localizer.Localized("Rows_selected_of_total"), selected, realTotal.ToString("N0"));
                }
            }
            else
            {
                if (IsEstimate)
                {
                    var realTotal = Math.Max(total, Math.Max(EstimatedTotal, Total));
                    var hasNoMoreRows = (realTotal == total && total < currentLimit && currentOffset == 0);
                    DataController.QueryCount.Content =
                        String.Format(Localizer.Localized("Rows_range_of_total"), (currentOffset + 1).ToString("N0") + "-" + (currentOffset + total).ToString("N0"), ((hasNoMoreRows ? "" : "~") + realTotal.ToString("N0")));
                }
                else
                {
                    var realTotal = Math.Max(total, Total);
                    DataController.QueryCount.Content =
                        String.Format(Localizer.Localized("Rows_range_of_total"), (currentOffset + 1).ToString("N0") + "-" + (currentOffset + total).ToString("N0"), realTotal.ToString("N0"));
                }
            }

            UpdateCounterPopupIfExists();
        }

        private bool IsFetchingTableDataRows()
        {
            return DataLoadingState == LoadingState.Loading || DataLoadingState == LoadingState.Reloading;
        }

        /// <summary>
        /// While a reload has not yet cleared the old rows, the grid still shows the previous page,
        /// so the rows buffered in the session are counted instead; once rows are being appended to
        /// the grid, its own total is used.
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

            return DataLoadingState == LoadingState.Reloading
                ? ActiveTableDataLoadSession?.BufferedRowCount ?? 0
                : TableData.TotalRows();
        }

        private void UpdateCounterPopupIfExists()
        {
            if (CounterPopup != null)
            {
                var tooltip = DataController.QueryCount.Content as string;
                if (tooltip != null)
                {
                    var hasPartialData = IsEstimate && (TableData.TotalRows() == currentLimit || currentOffset != 0);
                    CounterPopup.UpdatePopupState(tooltip, hasPartialData);
                }
            }
        }

        /// <summary>
        /// Returns null when there are no rows or the item has no pending row updates, so no
        /// restore work is done; the plan is prepared before the dispatcher call that uses it.
        /// </summary>
        private RowUpdateService.RestorePlan PrepareDirtyRestorePlan(List<RowInterface> rows)
        {
            if (rows.Count == 0 || Item.WillUpdateRows.Count == 0)
            {
                return null;
            }

            return RowUpdate.PrepareRestorePlan(rows);
        }

        private void ApplyDirtyRestorePlan(RowUpdateService.RestorePlan plan)
        {
            if (plan == null)
            {
                return;
            }

            RowUpdate.ApplyRestorePlan(plan);
        }

        /// <summary>
        /// Receives each query batch plus one final call with finished set. Batches for a current
        /// session are buffered in the session and flushed to the grid through the dispatcher; a
        /// stale session's batches are discarded instead.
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
                // If the session does not accept the rows, this callback stops here and neither
                // the cached field nor the error state is touched.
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
                    // A Cassandra error asking for ALLOW FILTERING becomes a Yes/No prompt; Yes
                    // sets the one-shot flag, and it takes effect in the request of the reload
                    // started next.
                    if (DatabaseSv.database?.Driver() == SQLDriver.Cassandra && res.Message.Contains("ALLOW FILTERING"))
                    {
                        TableData.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                        {
                            if (Alert.Show(res.Message, "ALLOW FILTERING", new AlertOption(null, null, MessageBoxButton.YesNo)) == MessageBoxResult.Yes)
                            {
                                allowFiltering = true;
                                ReloadItemAsync();
                            }
                        }));
                    }
                    else
                    {
                        SetError("Error");
                        Alert.ShowInMain(res.Message, Localizer.Localized("Error"), new AlertOption() { DatabaseSv = DatabaseSv });
                    }
                }

                // append the left over in the queue
                if (!session.TryTakeBufferedRows(out var leftovers))
                {
                    return;
                }
                var restorePlan = PrepareDirtyRestorePlan(leftovers);
                TableData.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                {
                    // Checked again on the dispatcher, because a newer session may have started
                    // between the callback and this invoke.
                    if (!IsCurrentTableDataLoadGeneration(request.Generation))
                    {
                        CompleteSupersededTableDataLoadSession(request);
                        return;
                    }

                    if (res != null && res.Status == 0)
                    {
                        // Abort any ongoing updates until all rows are added
                        PrepareTableDataForReloadAppend(session);
                        ApplyDirtyRestorePlan(restorePlan);
                        TableData.AppendData(res.Columns, leftovers);
                        TableData.RestoreSelectionAnchor(session);
                        TableDataReloadPublishedRows = TableDataReloadPublishedRows || leftovers.Count > 0;
                    }
                    else
                    {
                        // On failure nothing is appended, and the replacement and appending flags
                        // are cleared so the grid leaves its loading mode.
                        TableData.IsDataReplacementPending = false;
                        TableData.IsAppendingData = false;
                    }

                    // Once the grid has finished loading, the data is marked Loaded, the selection
                    // anchor, label, paging buttons and filter state are updated, and the append
                    // phase is closed after a delay.
                    TableData.FinishLoadingData(() =>
                    {
                        if (!IsCurrentTableDataLoadGeneration(request.Generation))
                        {
                            CompleteSupersededTableDataLoadSession(request);
                            return;
                        }

                        DataLoadingState = LoadingState.Loaded;
                        PendingTableDataReload = false;
                        TableData.RestoreSelectionAnchor(session, true);
                        UpdateCounter();
                        DataController.UpdatedFilters();
                        DataController.ValidatePagingButtons(TableData.TotalRows(), currentOffset, currentLimit);
                        DataController.UpdateFilterState(res != null && res.Status == 0);
                        DataController.LoadCachedFieldAsyncIfNeeded();
                        JumpTablePages.DidFinishLoad(res != null && res.Status == 0);
                        FinishTableDataAppendSession(request.Generation);
                    });
                }));
            }
            else
            {
                // A reload of a page under the appending threshold keeps its batches buffered in
                // the session until the final call; meanwhile the old rows are cleared, at most
                // once per 300 ms, and the label shows the buffered count.
                if (DataLoadingState == LoadingState.Reloading && !TableData.IsAppendingData) // cmd+r
                {
                    if (DateTimeOffset.Now.ToUnixTimeMilliseconds() - lastTimeRefresh > 300 && needRefresh)
                    {
                        lastTimeRefresh = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                        needRefresh = false;
                        TableData.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                        {
                            // Abort any ongoing updates until all rows are added
                            TableData.UnselectAll();
                            TableData.CleanUpRows();
                            UpdateCounter();
                            needRefresh = true;
                        }));
                    }
                }
                else
                {
                    // Other batches are flushed at most once per 100 ms: a batch arriving 50 ms
                    // after the last flush stays buffered, and one arriving at 120 ms takes
                    // everything buffered so far.
                    if (DateTimeOffset.Now.ToUnixTimeMilliseconds() - lastTimeRefresh > 100 && needRefresh)
                    {
                        lastTimeRefresh = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                        needRefresh = false;
                        if (!session.TryTakeBufferedRows(out var rows))
                        {
                            // Nothing to take, so the flag is reset at once; otherwise later
                            // batches could never flush.
                            needRefresh = true;
                            return;
                        }
                        var restorePlan = PrepareDirtyRestorePlan(rows);
                        TableData.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                        {
                            if (!IsCurrentTableDataLoadGeneration(request.Generation))
                            {
                                needRefresh = true;
                                return;
                            }

                            if (res != null && res.Status == 0)
                            {
                                // Abort any ongoing updates until all rows are added
                                PrepareTableDataForReloadAppend(session);
                                ApplyDirtyRestorePlan(restorePlan);
                                TableData.AppendData(res.Columns, rows);
                                TableData.RestoreSelectionAnchor(session);
                                TableDataReloadPublishedRows = TableDataReloadPublishedRows || rows.Count > 0;
                                UpdateCounter();
                                needRefresh = true;
                            }
                        }));
                    }
                }
            }
        }

        /// <summary>
        /// Starts a new session: bumps the generation and makes it active, clears the per-session
        /// flags and counters, and snapshots offset, limit, sort, filter and allowFiltering into
        /// the request, so later changes to these fields do not alter the running query.
        /// </summary>
        private TableDataLoadSession BeginTableDataAppendSessionIfNeeded()
        {
            TableData.IsDataReplacementPending = DataLoadingState == LoadingState.Reloading;
            TableDataAppendSessionGeneration++;
            ActiveTableDataLoadGeneration = TableDataAppendSessionGeneration;
            PendingTableDataReload = false;
            TableDataReloadClearedRows = false;
            TableDataReloadPublishedRows = false;
            TableDataAppendSessionFinished = false;
            TableDataCountSessionFinished = false;
            needRefresh = true;
            TableData.CancelPendingAppendQueue();
            TableData.IsAppendingData = currentLimit >= TableDataAppendSessionRowThreshold;
            ResetTableDataCounterState();

            var request = new TableDataLoadRequest(
                TableDataAppendSessionGeneration,
                currentOffset,
                currentLimit,
                this.currentSort,
                DataController.CurrentFilterCondition,
                allowFiltering);
            // Reset after being copied into the request, so ALLOW FILTERING applies only to this
            // one load.
            allowFiltering = false;
            var session = new TableDataLoadSession(request);
            ActiveTableDataLoadSession = session;
            return session;
        }

        /// <summary>
        /// Runs the page query on the database queue with compact rows and sends each batch to
        /// AppendData. Redis first runs a table count. An exception sets the error label, winds the
        /// session down through the superseded path and returns false so the caller stops.
        /// </summary>
        private async Task<bool> ExecuteTableDataRequestAsync(TableDataLoadSession session)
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
                    var query = this.DatabaseSv.FetchRowQuery(
                        Item,
                        null,
                        request.Offset,
                        request.Limit,
                        request.Sort,
                        request.Condition,
                        request.AllowFiltering,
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
            }
            return false;
        }

        /// <summary>
        /// Only affects a load still running. It bumps the latest generation but leaves the active
        /// one, so the running session's callbacks become stale and its final callback calls
        /// CompleteSupersededTableDataLoadSession, which sees PendingTableDataReload and reloads.
        /// </summary>
        private void InvalidateTableDataLoadSession(string reason)
        {
            if (DataLoadingState != LoadingState.Loading && DataLoadingState != LoadingState.Reloading)
            {
                return;
            }

            PendingTableDataReload = true;
            TableDataAppendSessionGeneration++;
            needRefresh = true;
            TableData.CancelPendingAppendQueue();
            // If this session already put rows in the grid, the next load must replace them
            // instead of appending to them.
            if (TableDataReloadPublishedRows)
            {
                TableDataReloadPublishedRows = false;
                TableData.IsDataReplacementPending = true;
            }
        }

        /// <summary>
        /// Ends a running load immediately: abandons the session, zeroes the active generation,
        /// resets every flag and sets the state to Loaded, so a reload started right after is not
        /// blocked by a load still running.
        /// </summary>
        private void ForceSupersedeTableDataLoadSession(string reason)
        {
            if (DataLoadingState != LoadingState.Loading && DataLoadingState != LoadingState.Reloading)
            {
                return;
            }

            TableDataAppendSessionGeneration++;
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
        /// The active counter catches forced supersedes and completion, and the latest counter
        /// catches invalidation; both must match the callback's generation.
        /// </summary>
        private bool IsCurrentTableDataLoadGeneration(int generation)
        {
            return generation == ActiveTableDataLoadGeneration && generation == TableDataAppendSessionGeneration;
        }

        /// <summary>
        /// Abandoned sessions are ignored completely. Otherwise buffered rows are dropped, and only
        /// the final callback winds the session down.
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

            CompleteSupersededTableDataLoadSession(session.Request);
        }

        /// <summary>
        /// Posted to the dispatcher, and skipped if another session became active in the meantime.
        /// It clears the active session and grid flags, then reloads if a reload is pending or the
        /// sort or filter changed since the request was made; otherwise it marks the data Loaded
        /// and redraws the label.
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

        private void CompleteFailedTableDataLoadSession(TableDataLoadRequest request)
        {
            CompleteSupersededTableDataLoadSession(request);
        }

        /// <summary>
        /// Runs once per reload session: it captures the selection anchor before the old rows are
        /// replaced, then switches the grid from replacement-pending to appending according to the
        /// page size.
        /// </summary>
        private void PrepareTableDataForReloadAppend(TableDataLoadSession session)
        {
            if (DataLoadingState != LoadingState.Reloading || TableDataReloadClearedRows)
            {
                return;
            }

            TableData.CaptureSelectionAnchor(session);
            TableData.PrepareRowsForReloadAppend();
            TableData.IsDataReplacementPending = false;
            TableData.IsAppendingData = currentLimit >= TableDataAppendSessionRowThreshold;
            TableDataReloadClearedRows = true;
        }

        /// <summary>
        /// After a 200 ms delay, closes the append phase if the session is still current, then
        /// tries to release the whole session.
        /// </summary>
        private void FinishTableDataAppendSession(int generation)
        {
            TableData.Dispatcher.Delay(200, () =>
            {
                if (generation != TableDataAppendSessionGeneration || generation != ActiveTableDataLoadGeneration)
                {
                    return;
                }
                TableData.IsAppendingData = false;
                TableDataAppendSessionFinished = true;
                TryCompleteTableDataLoadSession(generation);
            });
        }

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
        /// Releases the session only once both phases are done and it is still current; a zero
        /// active generation makes any later callback for it stale.
        /// </summary>
        private void TryCompleteTableDataLoadSession(int generation)
        {
            if (generation != ActiveTableDataLoadGeneration ||
                generation != TableDataAppendSessionGeneration ||
                !TableDataAppendSessionFinished ||
                !TableDataCountSessionFinished)
            {
                return;
            }

            ActiveTableDataLoadGeneration = 0;
            ActiveTableDataLoadSession = null;
            TableData.IsDataReplacementPending = false;
        }

        private void ResetTableDataCounterState()
        {
            Total = 0;
            EstimatedTotal = -1;
            IsEstimate = false;
        }

        private void LogViewStructureLoadStart(string loadKind, bool fromCache)
        {
        }

        private void QuickFilterHandler(string column, string value, string op)
        {
            DataController.AddQuickFilter(column, value ?? "", op);
        }

        /// <summary>
        /// Handles row changes only from the visible grid: View rows while the data sub-tab is
        /// shown, Unknown rows from the structure grid while the structure sub-tab is shown.
        /// </summary>
        internal override void RowChangedHandler(
            List<RowInterface> rows,
            List<ColumnInterface> columns,
            RowType type,
            SQLItem item)
        {
            var shouldHandle = (tabControl.SelectedIndex == 0 && type == RowType.View)
                || (tabControl.SelectedIndex == 1 && type == RowType.Unknown);
            if (!shouldHandle) { return; }

            base.RowChangedHandler(rows, columns, type, item);
            if (tabControl.SelectedIndex == 0)
            {
                UpdateCounter();
            }
        }

        private void RenderedRowsChangedHandler(object sender, EventArgs e)
        {
            if (tabControl.SelectedIndex == 0)
            {
                UpdateCounter();
            }
        }

        public void ClearCurrentVisibleSelection()
        {
            if (tabControl.SelectedIndex == 0)
            {
                TableData.UnselectAll();
                UpdateCounter();
            }
            else if (tabControl.SelectedIndex == 1)
            {
                ViewStructure.UnselectAll();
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
        /// A refresh from the grid cancels any running load outright before reloading, unlike
        /// filter and paging changes, which only invalidate it.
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
        /// True when the setting asks for exact counts, or when the estimate is positive and below
        /// the configured maximum; with an estimate of -1 only the setting decides.
        /// </summary>
        private bool ShouldCountExactly(int total)
        {
            return AppDelegate.AppSetting.IsCountRowExactly || (total > 0 && total < AppDelegate.AppSetting.GetMaxRowCountExactly());
        }

        /// <summary>
        /// Saves the new column order and applies the saved options back to the grid.
        /// </summary>
        private void DataColumnDisplayIndexChanged(object sender, DataGridColumnEventArgs e)
        {
            var options = SaveTableOptions();
            LoadOptions(TableData, options);
        }

        /// <summary>
        /// The handler is detached while text is set from code, so loading a definition does not
        /// update the item or raise CreationStatementChanged.
        /// </summary>
        private void SetQuery(string query)
        {
            SqlController.EditorController.QueryEditor.TextChanged -= QueryEditorTextChanged;
            SqlController.EditorController.SetText(query);
            SqlController.EditorController.QueryEditor.TextChanged += QueryEditorTextChanged;
        }

        public void UndoRedoUI(IChangeObject changeObject)
        {
            TableData.UndoRedoUI(changeObject);
            ViewStructure.UndoRedoUI(changeObject);
            RowDidChange();
            SetViewHeaderName(Item.LastName);
        }

        /// <summary>
        /// Does nothing when the message is unchanged. The label update runs through
        /// Dispatcher.Invoke, since it can be called from the query callbacks.
        /// </summary>
        private void SetError(string error)
        {
            if (LastErrorMessage == error) { return; }
            LastErrorMessage = error;
            this.Dispatcher.Invoke(() =>
            {
                UpdateCounter();
            });
        }

        /// <summary>
        /// While a view is being created, the data and structure buttons are disabled on all three
        /// controllers, leaving only the SQL sub-tab usable.
        /// </summary>
        private void UpdateCreationTabAvailability()
        {
            var isCreationMode = Item.WillInsert;
            DataController.ShowDataTabButton.IsEnabled = !isCreationMode;
            DataController.ShowStructureButton.IsEnabled = !isCreationMode;
            StructureController.ShowDataTabButton.IsEnabled = !isCreationMode;
            StructureController.ShowStructureButton.IsEnabled = !isCreationMode;
            SqlController.ShowDataTabButton.IsEnabled = !isCreationMode;
            SqlController.ShowStructureButton.IsEnabled = !isCreationMode;
        }

        public override void ReloadTabData()
        {
            if (!TryCommitPendingEdits())
            {
                return;
            }
            ForceSupersedeTableDataLoadSession("reload_tab_data");
            ReloadItemAsync();
        }

        /// <summary>
        /// Called for a workspace-wide reload to cancel this tab's running row load without
        /// starting a new one.
        /// </summary>
        internal override void ForceSupersedeActiveLoad()
        {
            ForceSupersedeTableDataLoadSession("workspace_reload");
        }

        // This function is used for ctrl + r (refresh only selected rows or the whole list)
        public void ReloadData(bool selection, RowType type, List<RowInterface> rows)
        {
            if (type == RowType.View)
            {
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
            }
        }

        /// <summary>
        /// Bumping the generation and zeroing the active one makes any callback still on the way
        /// stale before the session is abandoned; the handlers are detached and both grids are
        /// removed from their panels.
        /// </summary>
        protected override void OnCleanUpForRemoval()
        {
            var session = ActiveTableDataLoadSession;
            TableDataAppendSessionGeneration++;
            ActiveTableDataLoadGeneration = 0;
            session?.Abandon();
            ActiveTableDataLoadSession = null;
            RowUpdate.ClearCache();
            DataController.AdvancedFilterClosed -= DataControllerAdvancedFilterClosed;
            TableData.ColumnDisplayIndexChanged -= DataColumnDisplayIndexChanged;
            TableData.CleanUpForRemoval();
            ViewStructure.CleanUpForRemoval();
            DataController.DataContent.Children.Remove(TableData);
            StructureController.StructureContent.Children.Remove(ViewStructure);
        }

    }
}
