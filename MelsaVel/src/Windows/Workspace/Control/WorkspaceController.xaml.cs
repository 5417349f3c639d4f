/*
 * Hosts one database workspace. The constructor builds a DatabaseService from the connection and
 * gives it to the item list, split view, assistant, search, history, favorites and row-detail
 * controls, then subscribes to their events so this control routes actions between them. Loading
 * runs the service's Init inside DatabaseSv.Queue; only when that succeeds and the workspace is
 * still open and connected does it load safe mode, reload data, start the watchers and raise
 * DatabaseChanged. Service callbacks for traffic and queued tasks become TaskProgress and subtitle
 * updates. The lowercase public methods at the end are called by plugin scripts, which receive
 * this control as "context".
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.JSExport;
using MelsaVel.Source.Models;
using MelsaVel.Source.Models.WorkspaceCache;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Layout;
using MelsaVel.Source.Windows.Workspace.Control.MongoDocument;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;

namespace MelsaVel.Source.Windows.Workspace.Control;

/// <summary>
/// Interaction logic for WorkspaceController.xaml
/// </summary>
public partial class WorkspaceController : UserControl, INotifyPropertyChanged
{
    public Models.Connection Conn;

    public readonly DatabaseService DatabaseSv;
    public readonly ItemController ItemListControl;
    public readonly WorkspaceSplitViewController WPSplitView;
    public readonly AssistantController AssistantTab;

    /// <summary>
    /// Percentage from 0 to 100 derived from the number of queued tasks, for example 3 remaining
    /// tasks give 1/(3+1)*100 = 25.
    /// </summary>
    public double TaskProgress { get; set; } = 0.0;
    /// <summary>
    /// Menu items and separators built once by LoadViewUsingEncodings and re-sent as is until
    /// ReloadDataCoreAsync clears the list.
    /// </summary>
    private readonly List<object> ViewUsingEncodings = new();

    private CancellationTokenSource LogSoure;
    private bool HistorySearchStale;
    private ConcurrentQueue<string> Logs = new ConcurrentQueue<string>();
    private const int MaxLogCount = 1000;
    private long _lastSyncedItemModelVersion = -1;
    public string NetworkTraffic { get; set; } = "";

    private DirectoryWatcher HistoryWatcher;
    private DirectoryWatcher FavoriteWatcher;

    private int LastTabIndex;
    private bool MongoNotificationsConnected;
    private bool MongoSynchronizing;
    private bool MongoLegacyRefreshQueued;
    private readonly Dictionary<SQLItem, Action> MongoObservers = new Dictionary<SQLItem, Action>();
    private readonly Dictionary<(SQLItem, RowInterface, string), ColumnInterface> MongoChanges = new Dictionary<(SQLItem, RowInterface, string), ColumnInterface>();

    /// <summary>
    /// Keys for digits 1 to 9 from both the main row and the number pad; 0 is not in the list.
    /// </summary>
    private readonly List<Key> NumberKeys = new()
    {
        Key.D1,
        Key.D2,
        Key.D3,
        Key.D4,
        Key.D5,
        Key.D6,
        Key.D7,
        Key.D8,
        Key.D9,
        Key.NumPad1, Key.NumPad2, Key.NumPad3,
        Key.NumPad4, Key.NumPad5, Key.NumPad6,
        Key.NumPad7, Key.NumPad8, Key.NumPad9,
    };
    
    public event PropertyChangedEventHandler PropertyChanged;
    protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    public event ToolBarEventHandler TitleChanged, ViewUsingEncodingsChanged, SafeModeChanged, PaneStateUpdated;
    public event ToolBarEventHandler DatabaseOpened;
    public event EventHandler TrafficUpdated, TaskUpdated, WorkspaceTabClosed,DatabaseChanged;
    public event EventHandler<DatabaseChangesFinalizedEventArgs> DatabaseChangesFinalized;
    public event EventHandler UserCatalogReloadStarted;
    public event EventHandler UserCatalogReloadCompleted;
    public event EventHandler UserCatalogReloadFailed;
    public event EventHandler ActionControlsValidated;
    public event OpenMetricsEventHandler OnOpenMetrics;

    /// <summary>
    /// When the sidebar is on a tab past index 2, returns LastTabIndex if it points below the final
    /// tab, otherwise 0. For example, with 5 tabs and LastTabIndex 4, the final tab, the result is
    /// 0.
    /// </summary>
    public int SelectedIndex
    {
        get
        {
            if (this.LeftSidebarTab.SelectedIndex > 2)
            {
                // Assistant is it's last tab, and it's not a list item
                if (this.LastTabIndex >= 0 && this.LastTabIndex < this.LeftSidebarTab.Items.Count - 1)
                {
                    return this.LastTabIndex;
                }

                return 0;
            }

            return this.LeftSidebarTab.SelectedIndex;
        }
    }

    /// <summary>
    /// Hide flags, which LoadPaneStates negates into visibility values.
    /// </summary>
    private bool IsHideLeftPane = false, IsHideRightPane = false, IsHideBottomPane = false;
    public int RightSideBarTabIndex {  get; set; }
    private bool IsWorkspaceClosed = false;
    private int reconnectVersion = 0;
    public bool IsUserCatalogReloading { get; private set; } = false;
    public bool IsReconnecting { get; private set; } = false;
    public FrameworkElement LoadingView => this.BackgroundView;
    private WorkspaceCache.WorkspaceItemCache Cache;

    /// <summary>
    /// The service and child controls are created before InitializeComponent, but they can only be
    /// added to the named containers after it, because those fields are assigned inside
    /// InitializeComponent.
    /// </summary>
    public WorkspaceController(Models.Connection connection, WorkspaceCache.WorkspaceItemCache cache)
    {
        this.Conn = connection;
        this.Cache = cache;
        this.DatabaseSv = new DatabaseService(connection);
        this.ItemListControl = new ItemController(this.DatabaseSv);
        this.WPSplitView = new WorkspaceSplitViewController(this.DatabaseSv);
        this.AssistantTab = new AssistantController(this.DatabaseSv);
        
        InitializeComponent();
        
        this.ItemListContainer.Children.Add(this.ItemListControl);
        this.SplitContainer.Children.Add(this.WPSplitView);
        this.AssistantTabContainer.Children.Add(this.AssistantTab);
        
        // Setup loading screen
        if (TPTheme.IsDarkTheme() == false)
        {
            // Only the light theme swaps the loading image; otherwise LoadingImage keeps the
            // source it already has.
            this.LoadingImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Images/workspaceLoading_light@2x.png"));
        }
        
        /* events */
        this.GotFocus += WorkspaceControllerGotFocus;
        this.DatabaseSv.StatusCb += UpdateConnectionProgress;
        this.DatabaseSv.TrafficCb += ReportTraffic;
        this.DatabaseSv.TaskCb += ReportTask;
        this.DatabaseSv.ExecuteCb += LogQuery;
        this.DatabaseSv.RunPlugin += RunPlugin;
        this.DatabaseSv.Refresh += UndoRedoUI;
        this.DatabaseSv.DatabaseDisconnected += DatabaseDisconnected;
        // Content stays hidden behind the loading view until ReloadDataCoreAsync swaps the two.
        this.ContentView.Visibility = Visibility.Hidden;
        
        /* itemList events - tree */
        this.ItemListControl.ItemListTree.DatabaseSv = this.DatabaseSv;
        this.ItemListControl.ItemListTree.LoadItem += LoadItem;
        this.ItemListControl.ItemListTree.OpenItemOverviewEvent += this.OpenItemOverview;
        this.ItemListControl.ItemListTree.ShowDiagramEvent += this.ShowDiagram;
        this.ItemListControl.ItemListTree.ValidateControlsHandler += ValidateActionControls;
        this.ItemListControl.ItemListTree.AfterTreeColumnStructureChanged += OnAfterTreeColumnStructureChanged;
        this.ItemListControl.ItemListTree.FilterItemsHandler += this.FilterItemsHandler;
        this.ItemListControl.ItemListTree.CleanUpTabHandler += this.CleanUpTab;
        this.ItemListControl.ValidateControlsHandler += ValidateActionControls;
        this.ItemListControl.SchemaChanged += ChangeSchema;
        this.ItemListControl.OpenStructure += OpenStructure;
        this.ItemListControl.OpenDocumentMode += OpenDocumentMode;
        this.ItemListControl.OpenSearchInDatabaseHandler += OpenSearchInDatabase;
        this.ItemListControl.OnReloadData += this.ReloadDataFromItemList;
        
        /* databaseSearch events */
        this.DatabaseSearchControl.DatabaseSv = this.DatabaseSv;
        this.DatabaseSearchControl.SearchInDatabaseClosed += CloseSearchInDatabase;
        this.DatabaseSearchControl.OpenSearchInDatabaseResult += OpenSearchInDatabaseResult;
        
        /* contentTab events */
        this.WPSplitView.SelectedItemClosed += this.ContentTabSelectedItemClosed;
        this.WPSplitView.ContentRowsChanged += this.ContentTabSelectedRowsChanged;
        this.WPSplitView.ValidateActionControls += ValidateActionControls;
        this.WPSplitView.BuildTitle += ContentTabBuildTitle;
        this.WPSplitView.CustomQuerySave += CustomQuerySaveQuery;
        this.WPSplitView.OpenRowDetailHandler += OpenRowDetail;
        this.WPSplitView.OverviewOpenItemEvent += OverviewOpenItem;
        this.WPSplitView.OnSwitchTab += ContentTabOnSwitchTab;
        this.WPSplitView.OnSplitViewEmpty += OnSplitViewEmpty;
        this.WPSplitView.OnOpenItemOverview += OnOpenItemOverview;
        this.WPSplitView.CreateItemOnLoaded();
        
        /* historyTree events */
        HistoryListTree.DatabaseSv = this.DatabaseSv;
        HistoryListTree.HistoryQueryOpened += InsertHistoryQuery;
        HistoryListTree.HistorySavedHandler += this.HistorySaved;
        HistoryListTree.HistoryReloadHandler += this.UpdateLeftSideBarTutorial;
        
        /* favoriteTree events */
        FavoriteListTree.DatabaseSv = this.DatabaseSv;
        FavoriteListTree.InsertQueryHandler += this.InsertQuery;
        FavoriteListTree.OpenQueryInNewTabHandler += this.OpenFavoriteInNewTab;
        FavoriteListTree.RunQueryHandler += this.RunQuery;
        FavoriteListTree.FavoriteReloadedHandler += this.UpdateLeftSideBarTutorial;
        FavoriteListTree.FavoriteReloadedHandler += RefreshQuerySearch;

        // Search query fields (favorites / history)
        QuerySearchResults.ItemsProvider = QuerySearchSources.Favorites;
        QuerySearchResults.OpenRequested += OpenQuerySearchResult;
        QuerySearchResults.RunRequested += RunQuerySearchResult;
        QuerySearchResults.EscapeRequested += FocusQuerySearchField;
        // A lambda, so the history list is read from DatabaseSv.connection each time results are
        // requested rather than once here.
        HistorySearchResults.ItemsProvider = () => QuerySearchSources.History(DatabaseSv.connection);
        HistorySearchResults.OpenRequested += OpenQuerySearchResult;
        HistorySearchResults.RunRequested += RunQuerySearchResult;
        HistorySearchResults.EscapeRequested += FocusHistorySearchField;
        LicensePolicy.Changed += LicensePolicyChanged;
        // Applies the current license state once now; later changes arrive through
        // LicensePolicyChanged.
        UpdateHistoryLock();

        /* rowDetail events */
        this.RowDetail.DatabaseSv = this.DatabaseSv;
        this.RowDetail.RowDetailValueChanged += RowDetailReloadCurrentTab;
        this.RowDetail.VisibilityInParent += RowDetailVisibilityInParentHandler;

        /* configurations */
        this.EditorController.QueryEditor.IsReadOnly = true;
        this.EditorController.QueryEditor.ShowLineNumbers = false;
        this.EditorController.QueryEditor.Options.ShowEndOfLine = false;
        this.EditorController.QueryEditor.Options.ShowSpaces = false;
        this.EditorController.QueryEditor.Options.ShowTabs = false;
        SetupPaneLocal();
        UpdateAssistantTab();
        ShowItemTab();
        ValidateActionControls();
    }

    /// <summary>
    /// Runs Init(true, ...) as a job on the service queue and waits for it. If Init fails, the
    /// workspace closes. If the workspace closed meanwhile, nothing else runs. If the service
    /// reports it is disconnected, only the title is rebuilt. Otherwise full loading continues.
    /// </summary>
    public async void LoadConnectionAsync()
    {
        bool ok = false;
        // A completion callback is passed only while reconnecting; a first connect passes null.
        var onConnectionCompleted = IsReconnecting ? CreateReconnectCompletion() : null;

        await DatabaseSv.Queue.Enqueue(async () =>
        {
            ok = await this.DatabaseSv.Init(true, onConnectionCompleted);
        });
        
        if (!ok)
        {
            this.CloseWorkspace();
            return;
        }
        
        if (IsWorkspaceClosed)
        {
            return;
        }
        
        if (DatabaseSv.IsDisconnected)
        {
            BuildTitle();
            return;
        }
        AppDelegate.LogEvent(this.Conn.Driver().ToString(), "driver", "info");
        LoadSafeMode();
        ReloadData();
        StartWatcher();
        DatabaseChanged?.Invoke(this, null);
    }

    /// <summary>
    /// A non-null gate lets only one holder load at a time, since a load may prompt the user. After
    /// waiting, the workspace may have closed, so the service is shut down instead of loading. The
    /// release in finally lets the next waiter proceed even if loading throws.
    /// </summary>
    internal async void LoadPreloadedConnectionAsync(SemaphoreSlim interactivePromptGate)
    {
        if (interactivePromptGate == null)
        {
            await LoadPreloadedConnectionCoreAsync();
            return;
        }

        await interactivePromptGate.WaitAsync();
        try
        {
            if (IsWorkspaceClosed)
            {
                DatabaseSv.Shutdown();
                return;
            }

            await LoadPreloadedConnectionCoreAsync();
        }
        finally
        {
            interactivePromptGate.Release();
        }
    }

    /// <summary>
    /// The queue is captured before Init so later checks can tell whether the service has moved to
    /// another queue while this load ran. When it has, this result is stale and is dropped without
    /// closing the workspace.
    /// </summary>
    private async Task LoadPreloadedConnectionCoreAsync()
    {
        var queue = DatabaseSv.Queue;
        bool ok = false;

        try
        {
            await queue.Enqueue(() =>
            {
                // Blocks inside the queued job until Init finishes, so the queued job only
                // completes once Init's result is known.
                ok = DatabaseSv.Init(false, null).ConfigureAwait(false).GetAwaiter().GetResult();
            });
        }
        catch (Exception error)
        {
            // A closed workspace shuts the service down rather than reporting the error.
            if (IsWorkspaceClosed)
            {
                DatabaseSv.Shutdown();
                return;
            }

            if (!ReferenceEquals(queue, DatabaseSv.Queue))
            {
                return;
            }

            // Only an error from the current queue on an open workspace is logged, and it then
            // closes the workspace.
            AppDelegate.Logger("Load connection failed: " + error);
            CloseWorkspace();
            return;
        }

        if (IsWorkspaceClosed)
        {
            DatabaseSv.Shutdown();
            return;
        }

        if (!ReferenceEquals(queue, DatabaseSv.Queue))
        {
            return;
        }

        if (!ok)
        {
            CloseWorkspace();
            return;
        }

        if (IsWorkspaceClosed)
        {
            return;
        }

        if (DatabaseSv.IsDisconnected)
        {
            BuildTitle();
            return;
        }

        // Same finishing sequence as LoadConnectionAsync once the connection is confirmed.
        AppDelegate.LogEvent(this.Conn.Driver().ToString(), "driver", "info");
        LoadSafeMode();
        ReloadData();
        StartWatcher();
        DatabaseChanged?.Invoke(this, null);
    }

    /// <summary>
    /// Fire-and-forget wrapper for callers that don't await.
    /// </summary>
    public async void ReloadData()
    {
        await ReloadDataCoreAsync();
    }

    /// <summary>
    /// Order matters: the schema list is reloaded and possibly set from the workspace cache before
    /// the selected schema is read. Items are then loaded for that schema before ChangeSchema and
    /// before the expanded sidebar columns are refreshed.
    /// </summary>
    private async Task ReloadDataCoreAsync()
    {
        this.ItemListControl.ReloadSchemaList();
        LoadSchemaFromWorkspaceCacheIfAvailable();
        var schema = this.ItemListControl.SelectedSchema();
        await ReloadItemsList(schema);
        ChangeSchema(schema);
        await ItemListControl.RefreshExpandedSidebarColumnsAfterItemsReloadAsync(schema);
        this.DatabaseSearchControl.ReloadData();
        this.WPSplitView.ReloadData();
        // Clearing forces LoadViewUsingEncodings to rebuild the menu rather than re-send the old
        // list.
        this.ViewUsingEncodings.Clear();
       
        LoadViewUsingEncodings();
        this.FavoriteListTree.ReloadFavorites();
        RestoreSidebarSelection();
        
        this.RowDetail.ReloadData();
        this.BuildTitle();
        
        BackgroundView.Visibility = Visibility.Hidden;
        ContentView.Visibility = Visibility.Visible;
        
        if (!DatabaseSv.IsDisconnected)
        {
            // Set only when the service is connected.
            AppDelegate.ShouldShowDisconnectedWarning = true;
            
            Models.Connection conn = DatabaseSv.connection;
            var tableName = conn.Table;
            var viewName = conn.View;
            // With Table blank, the View name is matched; otherwise the Table name is matched.
            // Either way only items of type "table" count, and the last match wins. For example,
            // Table "" and View "orders" pick the last table-typed item named orders; both blank
            // pick nothing.
            var selectedItem = DatabaseSv.Tables.FindAll(o => string.IsNullOrWhiteSpace(tableName) ? (string.IsNullOrWhiteSpace(viewName) == false && o.Name == viewName && o.Type == "table") : o.Name == tableName && o.Type == "table").LastOrDefault();
            // Column, Operation and Value must all be set. This path returns early, so the
            // workspace cache is not loaded.
            if (selectedItem != null && conn.Column != null && conn.Operation != null && conn.Value != null)
            {
                OpenItemWithAdvancedFilter(selectedItem, conn.Column, conn.Operation, conn.Value);
                return;
            }
        }
        
        LoadWorkspaceCache();
    }
    
    /// <summary>
    /// Builds a "Raw SQL" advanced filter from the driver-quoted column, the operation as given,
    /// and the single-quoted value. For example, column age, operation &gt;, value 30 yield the
    /// quoted column, then " &gt; ", then '30'. Does nothing when no database driver is loaded.
    /// </summary>
    private void OpenItemWithAdvancedFilter(SQLItem item, string column, string operation, string value)
    {
        if (DatabaseSv.database == null)
        {
            return;
        }
        // Null column or value become empty strings before quoting.
        var quotedColumn = DatabaseSv.database.AddQuote(column ?? "");
        var quotedValue = StringUtils.SingleQuote(value ?? "");
        var advancedFilter = new AdvancedFilter
        {
            IsEnabled = true,
            Formula = AppDelegate.AppSetting.GetDefaultAdvancedFilterOperator(),
            Column = "Raw SQL",
            Value = quotedColumn + " " + operation + " " + quotedValue,
            IsFilterApplied = false,
            AppliedStatus = ""
        };
        this.WPSplitView.OpenSearchInDatabaseResult(item, advancedFilter);
    }
    
    public void AddSQLQueryTab(object sender, RoutedEventArgs e)
    {
        this.WPSplitView.AddCustomQueryTab(null, false);
    }

    public void InsertAndRunQuery(string query)
    {
        this.WPSplitView.InsertQuery(query, true);
    }
    
    /// <summary>
    /// Acts only when hosted in a WorkspaceTabItem. An existing list, or a missing database, is
    /// re-sent as is, possibly empty. Otherwise each encoding group becomes checkable menu items:
    /// the header is the display value, DataContext is the key, and an item is checked when its key
    /// equals CurrentEncoding.
    /// </summary>
    public void LoadViewUsingEncodings()
    {
        if (this.Parent is WorkspaceTabItem workspaceTab)
        {
            if(this.ViewUsingEncodings.Count > 0 || DatabaseSv.database == null)
            {
                this.ViewUsingEncodingsChanged?.Invoke(workspaceTab, this.ViewUsingEncodings);
            } else
            {
                var availableEncodings = DatabaseSv.database.SupportedEncodings();
                var usingEncoding = DatabaseSv.database.CurrentEncoding();
                
                foreach(var availableEncoding in availableEncodings)
                {
                    foreach(var encoding in availableEncoding)
                    {
                        var menuItem = new MenuItem()
                        {
                            Header = encoding.Value,
                            DataContext = encoding.Key,
                            IsChecked = encoding.Key == usingEncoding
                        };
                        
                        // Each item routes its click to ChangeViewUsingEncoding, which reads the
                        // key from DataContext.
                        menuItem.Click += ChangeViewUsingEncoding;
                        ViewUsingEncodings.Add(menuItem);
                    }
                    
                    // A separator goes between groups, and none follows the final group.
                    if(availableEncoding != availableEncodings.Last())
                    {
                        this.ViewUsingEncodings.Add(new Separator());
                    }
                }
                
                this.ViewUsingEncodingsChanged?.Invoke(workspaceTab, this.ViewUsingEncodings);
            }
        }
    }

    /// <summary>
    /// Maps the connection's SafeMode to an icon name with AdvancedSafeMode + 1 as its suffix. For
    /// example, High with AdvancedSafeMode 0 gives "SafeMode_1"; any other mode gives "UnlockIcon".
    /// </summary>
    public void LoadSafeMode()
    {
        if (DatabaseSv.connection == null)
        {
            return;
        }
        if (this.Parent is WorkspaceTabItem workspaceTab)
        {
            switch (DatabaseSv.connection.SafeMode)
            {
                case (int) SafeModeStyle.Warning:
                    this.SafeModeChanged?.Invoke(workspaceTab, $"WarningMode_{DatabaseSv.connection.AdvancedSafeMode + 1}");
                    break;
                case (int) SafeModeStyle.High:
                    this.SafeModeChanged?.Invoke(workspaceTab, $"SafeMode_{DatabaseSv.connection.AdvancedSafeMode + 1}");
                    break;
                default:
                    this.SafeModeChanged?.Invoke(workspaceTab, "UnlockIcon");
                    break;
            }
        }
    }

    public void LoadPaneStates() {
        if (this.Parent is WorkspaceTabItem workspaceTab) {
            // Tuple order is left, right, bottom, each true when that pane is shown.
            this.PaneStateUpdated?.Invoke(workspaceTab, new Tuple<bool, bool, bool>(!IsHideLeftPane, !IsHideRightPane, !IsHideBottomPane));
        }
    }
    
    /// <summary>
    /// Open Mongo table views get the new theme through MongoTables, then document views through
    /// AllMongoTables.
    /// </summary>
    public void ReloadTheme()
    {
        this.EditorController.ReloadTheme();
        this.RowDetail.ReloadTheme();
        foreach(var tableTab in MongoTables())
        {
            tableTab.MongoViews.ToList().ForEach(v => v.ReloadTheme());
        }
        foreach (var tableTab in AllMongoTables())
        {
            tableTab.ReloadDocumentTheme();
        }
    }
    
    /// <summary>
    /// Font changes go to the split view, editor and row detail, and to Mongo JSON views through
    /// their ReloadTheme. The three trees refresh their items so entries redraw with the new font.
    /// </summary>
    public void ReloadFonts()
    {
        this.WPSplitView.ApplyFontSetting();
        this.EditorController.QueryEditor.UpdateFont();
        this.RowDetail.ReloadFonts();
        foreach (var tableTab in MongoTables())
        {
            tableTab.MongoJson?.ReloadTheme();
        }
        this.ItemListControl.ItemListTree.Items.Refresh();
        this.HistoryListTree.Items.Refresh();
        this.FavoriteListTree.Items.Refresh();
    }

    public void UpdateConfigs()
    {
        this.WPSplitView.UpdateConfigs();
    }

    /// <summary>
    /// The watchers are stopped while favorites, history and history search results reload, and
    /// restarted only after that.
    /// </summary>
    public void ReloadQueryPath()
    {
        StopWatcher();
        this.FavoriteListTree.ReloadFavorites();
        this.HistoryListTree.ReloadHistory();
        HistorySearchResults.Refresh();
        StartWatcher();
    }
    
    /// <summary>
    /// The sender carries the remaining task count. At 0, progress jumps to 100 only if a run was
    /// in progress, so an idle 0 stays 0. Otherwise 1 remaining gives 50 and 4 give 20. The title
    /// is rebuilt on the UI thread when disconnected, whatever the sender.
    /// </summary>
    private void ReportTask(object sender, EventArgs e)
    {
        if (sender is int remainingTasks)
        {
            if (remainingTasks == 0)
            {
                if (this.TaskProgress != 0 && this.TaskProgress != 100)
                {
                    this.TaskProgress = 100;
                }
            }
            else {
                this.TaskProgress = 1.0 / (remainingTasks + 1) * 100;
            }
            // Listeners are notified on the UI thread, with the hosting parent as sender.
            this.Dispatcher.Invoke(() =>
            {
                this.TaskUpdated?.Invoke(this.Parent, null);
            });
        }

        if (DatabaseSv.IsDisconnected)
        {
            this.Dispatcher.Invoke(() =>
            {
                this.BuildTitle();
            });
        }
    }

    /// <summary>
    /// Ping entries are excluded from the count, so Count 5 with PingCount 2 gives 3 tasks and 25%.
    /// Progress already running between 0 and 100 is not overwritten, and an empty queue changes
    /// nothing.
    /// </summary>
    private void RefreshTaskProgressFromQueue()
    {
        var total = Math.Max(0, DatabaseSv.Queue.Count - DatabaseSv.Queue.PingCount);
        if (total == 0 || (this.TaskProgress > 0 && this.TaskProgress != 100))
        {
            return;
        }

        this.TaskProgress = 1.0 / (total + 1) * 100;
        this.Dispatcher.Invoke(() =>
        {
            this.TaskUpdated?.Invoke(this.Parent, null);
        });
    }
    
    /// <summary>
    /// The sender carries the rate as a long. For example, 2500000 gives "2.50 MB/s", 1500 gives "1
    /// KB/s" through integer division, and 999 gives "999 B/s". Any other sender clears the
    /// subtitle, and any positive rate first refreshes progress from the queue.
    /// </summary>
    private void ReportTraffic(object sender, EventArgs e)
    {
        var traffic = "";
        if (sender is long bitsPerSec)
        {
            if (bitsPerSec > 0)
            {
                RefreshTaskProgressFromQueue();
            }
            if (bitsPerSec >= 1000000)
            {
                traffic = $"{bitsPerSec / 1000000.0:0.00} MB/s";
            }
            else if (bitsPerSec >= 1000)
            {
                traffic = $"{bitsPerSec / 1000} KB/s";
            }
            else
            {
                traffic = $"{bitsPerSec} B/s";
            }
        }
        UpdateSubtitle(traffic);
    }
    
    /// <summary>
    /// Loads the plugin's script into a new V8 engine, exposing this control as "context" plus the
    /// two host types. The script runs, then its handler, or "onRun" when none is named, is called
    /// with context. Errors are logged by message only.
    /// </summary>
    private void RunPlugin(object sender, EventArgs e)
    {
        if (sender is PluginMenuItem pluginMenuItem)
        {
            string str = PluginService.LoadScript(pluginMenuItem.Plugin, pluginMenuItem.Script);
            var engine = new Microsoft.ClearScript.V8.V8ScriptEngine();
            engine.AddHostObject("context", this);
            engine.AddHostType("Application", typeof(JSApplication));
            engine.AddHostType("SystemService", typeof(JSAppService));
            try
            {
                engine.Execute(str);
                string funcName = pluginMenuItem.Script.Handler;
                if (string.IsNullOrWhiteSpace(funcName))
                {
                    funcName = "onRun";
                }
                engine.Evaluate($"{funcName}(context);");
            }
            catch (Exception ex)
            {
                AppDelegate.Logger($"JS run error: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Pending Mongo edits are synchronized before the item list and split view replay the change,
    /// and Mongo documents refresh after. Listeners then get the modified flag as the sender.
    /// </summary>
    private void UndoRedoUI(IChangeObject changeObject)
    {
        SynchronizeMongoChanges();
        this.ItemListControl.UndoRedoUI(changeObject);
        this.WPSplitView.UndoRedoUI(changeObject);
        RefreshMongoDocuments();

        var modified = IsDatabaseConnectionModified();
        ActionControlsValidated?.Invoke(modified, null);
    }

    private void DatabaseDisconnected(object? sender, EventArgs e)
    {
        // Runs on the application dispatcher; the reconnect dialog appears only when the hosting
        // window is a WorkspaceWindow.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            if (Window.GetWindow(this) is WorkspaceWindow workspace)
            {
                workspace.ShowReconnectDialog();
            }
        });
    }

    // Javascript function
    // Type Refer as => MelsaVel.Source.JSExport.JSApplication
    public void alert(object title, object content)
    {
        // Content comes before title in the call. Interpolation turns any object into text, and
        // null becomes empty.
        Alert.ShowInMain($"{content}", $"{title}");
    }

    public object currentQueryEditor()
    {
        return this.WPSplitView.CurrentQueryEditor();
    }
    
    public WebViewWindow loadFile(string index, string path)
    {
        // The window is opened from index alone and returned so the script can keep working with
        // it.
        WebViewWindow webviewWeb = new WebViewWindow(index);
        webviewWeb.Show();
        return webviewWeb;
    }

    public string currentSchema()
    {
        // The schema name as currently shown in the schema box.
        return this.ItemListControl.SchemaList.Text;
    }

    public string currentThemeName()
    {
        string themeName = TPTheme.GetThemeName(TPTheme.Current);
        // The display name of the current theme, lowercased.
        return ThemeCatalog.GetDisplayName(themeName).ToLower();
    }

    public string driver()
    {
        // With no database loaded, the result is the name of SQLDriver.Unknown.
        return ((SQLDriver)(DatabaseSv.database?.Driver() ?? SQLDriver.Unknown)).ToString();
    }

    public object getEditorConfigs()
    {
        return this.EditorController.QueryEditor.BuildConfigs();
    }
}
