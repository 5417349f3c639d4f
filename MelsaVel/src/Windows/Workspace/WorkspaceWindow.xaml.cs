/*
 * Runs one window whose tab control holds workspace, diagram and metrics tabs. Every opener goes
 * through AddTab, which selects the new tab and recomputes the headers. Workspace title, task and
 * traffic events reach the window's own properties only when they come from the selected tab; a
 * selection change reads them again and raises PropertyChanged so bindings refresh. Closing
 * happens in two steps: WorkspaceWindowClosing gathers pending changes and may cancel, then
 * WorkspaceWindowClosed caches the workspaces before RemoveTab shuts each tab down. Many public
 * methods act on CurrentWorkspace and do nothing while a diagram or metrics tab is selected.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelsaVel.Source.Models;
using MelsaVel.Source.Models.WorkspaceCache;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Diagram;
using MelsaVel.Source.Windows.Metrics.Models;
using MelsaVel.Source.Windows.Workspace.Control;

namespace MelsaVel.Source.Windows.Workspace
{
    /// <summary>
    /// The workspace window: one tab a connection, each hosting a workspace, with diagram and
    /// metrics tabs beside them.
    /// </summary>
    public partial class WorkspaceWindow
    {
        /// <summary>
        /// The computed properties below (NetworkTraffic, ProgressBarStyle, IsLicensed) have no
        /// setter that notifies, so callers raise this by name through OnPropertyChanged when what
        /// they read changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Set when the window closes for a reason that must not be asked about (the passcode
        /// service closing every workspace): pending changes are dropped without a prompt.
        /// </summary>
        public bool IsForceClosing { get; set; }

        /// <summary>
        /// The connection whose form opens once this window has closed (its last workspace closed
        /// to edit the connection).
        /// </summary>
        public Connection WillEditConnection { get; set; }

        /// <summary>
        /// Set only from the selected workspace, or to 0 when another kind of tab is selected; the
        /// setter does not notify, so each assignment here is followed by OnPropertyChanged.
        /// </summary>
        public double TaskProgress { get; set; } = 0.0;
        /// <summary>
        /// Gives an empty string instead of null while a diagram or metrics tab is selected.
        /// </summary>
        public string NetworkTraffic => CurrentWorkspace?.NetworkTraffic ?? "";

        public double RowNumbersWidth { get; set; } = double.NaN;

        /// <summary>
        /// Read from the app settings on every get; with row numbers disabled only column headers
        /// show, otherwise row headers show too.
        /// </summary>
        public DataGridHeadersVisibility TableAndViewHeadersVisibility => AppDelegate.AppSetting.IsDisableRowNumbersInItemViews
            ? DataGridHeadersVisibility.Column
            : DataGridHeadersVisibility.All;
        public DataGridHeadersVisibility QueryResultHeadersVisibility => AppDelegate.AppSetting.IsDisableRowNumbersInQueryResults
            ? DataGridHeadersVisibility.Column
            : DataGridHeadersVisibility.All;

        /// <summary>
        /// The stored style ID passes through Normalize before bindings see it;
        /// RefreshProgressBarStyle raises the change after the setting moves.
        /// </summary>
        public int ProgressBarStyle => ProgressBarStyleIDs.Normalize(AppDelegate.AppSetting.ProgressBarStyleID);
        /// <summary>
        /// Asks the license each time it is read; UpdatePropertiesBasedOnLicense raises the change.
        /// </summary>
        public bool IsLicensed => AppDelegate.License.IsLicensed();

        /// <summary>
        /// The open palette, or null when none is open; its Closed handler sets it back to null, so
        /// at most one palette exists per window.
        /// </summary>
        private OpenAnythingWindow openAnythingPalette;

        public WorkspaceWindow()
        {
            InitializeComponent();
            // The free plan's workspace limit reads this count.
            AppDelegate.WorkspaceCount++;
            // Each window adds one when it is created and takes it back when it closes, so the
            // count follows windows, not tabs.
            Closed += (sender, e) => AppDelegate.WorkspaceCount--;
        }

        public void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// The workspace of the selected tab; null when a diagram or metrics tab is selected.
        /// </summary>
        private WorkspaceController CurrentWorkspace => (WorkspaceTab.SelectedItem as WorkspaceTabItem)?.Workspace;

        /// <summary>
        /// Evaluated lazily on each use, so callers always see the current tab list; diagram and
        /// metrics tabs are filtered out.
        /// </summary>
        private IEnumerable<WorkspaceTabItem> WorkspaceTabs => WorkspaceTab.Items.OfType<WorkspaceTabItem>();

        /// <summary>
        /// Opens the connection in a new tab, on the given database, restoring the cached tab state
        /// when one is given. Tabs given a prompt gate (restored at the start) load one prompt at a
        /// time, once the window holds them.
        /// </summary>
        public void AddConnection(Connection connection, string databaseName = null, WorkspaceCache.WorkspaceItemCache cache = null, SemaphoreSlim promptGate = null)
        {
            // Workspace events are wired after AddTab but before StartPreloadedLoading, so updates
            // raised while loading reach the handlers below.
            var tab = promptGate == null ? new WorkspaceTabItem(connection, databaseName, cache) : WorkspaceTabItem.CreatePreloaded(connection, databaseName, cache);
            AddTab(tab);
            var workspace = tab.Workspace;
            // Routing the workspace's own close request through CloseWorkspaceOf gives it the same
            // pending-change prompt as closing from the window.
            workspace.WorkspaceTabClosed += (sender, e) => CloseWorkspaceOf(workspace);
            workspace.TitleChanged += WorkspaceTitleChanged;
            workspace.TaskUpdated += WorkspaceTaskUpdated;
            workspace.TrafficUpdated += WorkspaceTrafficUpdated;
            // A metrics board opened from a workspace starts with no chart to add, hence the null.
            workspace.OnOpenMetrics += databaseSv => OpenMetrics(databaseSv, null);
            JoinMenu(workspace);
            tab.StartPreloadedLoading(promptGate);
        }

        private void AddTab(TabItemBase tab)
        {
            WorkspaceTab.Items.Add(tab);
            // Setting SelectedItem raises WorkspaceTabSelectionChanged, which reads TaskProgress
            // and NetworkTraffic again for the new tab.
            WorkspaceTab.SelectedItem = tab;
            UpdateTabsVisibility();
        }

        /// <summary>
        /// A lone tab hides its header; with two or more every header shows, with the connection
        /// name when two tabs share a database name.
        /// </summary>
        private void UpdateTabsVisibility()
        {
            // The choice rests on the count alone: with 2 tabs each gets SetMultipleTabs and
            // ShouldShowConnectionName true; with 1 it gets SetSingleTab and false.
            var tabs = WorkspaceTab.Items.OfType<TabItemBase>().ToList();
            foreach (var tab in tabs)
            {
                switch (tab)
                {
                    case WorkspaceTabItem item:
                        if (tabs.Count == 1) item.SetSingleTab(); else item.SetMultipleTabs();
                        item.ShouldShowConnectionName = tabs.Count > 1;
                        item.UpdateHeader();
                        break;
                    case DiagramTabItem item:
                        if (tabs.Count == 1) item.SetSingleTab(); else item.SetMultipleTabs();
                        item.ShouldShowConnectionName = tabs.Count > 1;
                        item.UpdateHeader();
                        break;
                    case MetricsTabItem item:
                        if (tabs.Count == 1) item.SetSingleTab(); else item.SetMultipleTabs();
                        item.ShouldShowConnectionName = tabs.Count > 1;
                        item.UpdateHeader();
                        break;
                }
            }
        }

        private void WorkspaceTitleChanged(object sender, object data)
        {
            // The sender is compared by reference with the selected tab item; titles from
            // background tabs and data that is not a string are ignored.
            if (sender == WorkspaceTab.SelectedItem && data is string title)
            {
                Title = title;
            }
        }

        private void WorkspaceTaskUpdated(object sender, EventArgs e)
        {
            // Progress from background tabs is dropped; it is read from the workspace again when
            // that tab is selected.
            if (sender == WorkspaceTab.SelectedItem && sender is WorkspaceTabItem item)
            {
                TaskProgress = item.Workspace.TaskProgress;
                OnPropertyChanged(nameof(TaskProgress));
            }
        }

        private void WorkspaceTrafficUpdated(object sender, EventArgs e)
        {
            // Only notifies, because NetworkTraffic reads the selected workspace on every get.
            if (sender == WorkspaceTab.SelectedItem)
            {
                OnPropertyChanged(nameof(NetworkTraffic));
            }
        }

        private void WorkspaceTabSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from selectors nested inside the tab content, such as
            // lists and grids; only changes from the window's own tab control are handled.
            if (e.OriginalSource != WorkspaceTab)
                return;
            var workspace = CurrentWorkspace;
            if (workspace != null)
            {
                // Rebuilds the newly selected workspace's title; the window title changes only
                // through WorkspaceTitleChanged, which accepts the selected tab.
                workspace.BuildTitle();
                TaskProgress = workspace.TaskProgress;
            }
            else
            {
                // A diagram or metrics tab shows no progress.
                TaskProgress = 0;
            }
            OnPropertyChanged(nameof(TaskProgress));
            OnPropertyChanged(nameof(NetworkTraffic));
            // A diagram shown again applies the schema changes made while it was hidden.
            (WorkspaceTab.SelectedItem as DiagramTabItem)?.Diagram.Activate();
        }

        private void WorkspaceWindowKeyDown(object sender, KeyEventArgs e)
        {
            // Every key except Escape goes to HandleWorkspaceKey; Escape goes to the selected tab,
            // whatever its type.
            if (e.Key != Key.Escape)
            {
                HandleWorkspaceKey(e);
                return;
            }
            switch (WorkspaceTab.SelectedItem)
            {
                case WorkspaceTabItem item: item.HandleEsc(); break;
                case DiagramTabItem item: item.HandleEsc(); break;
                case MetricsTabItem item: item.HandleEsc(); break;
            }
        }

        #region Closing
        /// <summary>
        /// Closes the tab hosting the workspace after asking about its pending changes. Returns
        /// false when the user keeps the workspace open. The window closes with its last tab.
        /// </summary>
        public bool CloseWorkspaceOf(WorkspaceController workspace)
        {
            // A workspace this window does not host gives false without a prompt.
            var tab = WorkspaceTabs.FirstOrDefault(item => item.Workspace == workspace);
            if (tab == null)
                return false;
            if (!IsForceClosing && !ConfirmDiscard(tab.PendingChangeQueries()))
                return false;
            RemoveTab(tab);
            // Close ends the window once its last tab is gone.
            if (WorkspaceTab.Items.Count == 0)
            {
                Close();
            }
            return true;
        }

        private void RemoveTab(TabItemBase tab)
        {
            // A metrics tab works on its workspace's very service: a service is shut down with
            // the last workspace or metrics tab that uses it.
            var service = OwnedService(tab);
            // Example: workspace tab A and metrics tab M share one service. Closing A finds M, so
            // shared is true and A only closes its content; closing M later finds no other user,
            // so it shuts the service down.
            bool shared = service != null && WorkspaceTab.Items.OfType<TabItemBase>().Any(other => other != tab && OwnedService(other) == service);
            switch (tab)
            {
                case WorkspaceTabItem item: item.CloseContent(); if (!shared) item.Shutdown(); break;
                // A diagram tab owns no shared service here, so it is always shut down.
                case DiagramTabItem item: item.CloseContent(); item.Shutdown(); break;
                case MetricsTabItem item: item.CloseContent(); if (!shared) item.Shutdown(); break;
            }
            // The tab is removed after its shutdown, then the headers are recomputed for the new
            // count.
            WorkspaceTab.Items.Remove(tab);
            UpdateTabsVisibility();
        }

        /// <summary>
        /// Diagram tabs map to null, so they never count as sharing a service.
        /// </summary>
        private static DatabaseService OwnedService(TabItemBase tab) => tab switch
        {
            WorkspaceTabItem item => item.Workspace?.DatabaseSv,
            MetricsTabItem item => item.Metrics.DatabaseSv,
            _ => null
        };

        /// <summary>
        /// True when nothing is pending or the user chose to discard.
        /// </summary>
        private bool ConfirmDiscard(List<string> pendingChanges)
        {
            // Nothing pending means no dialog.
            if (pendingChanges.Count == 0)
                return true;
            // Only Yes, the button titled Discard, allows the discard; any other result, including
            // a dismissed dialog, keeps the changes.
            return Alert.Show(
                Localizer.Localized("Discard_all_changes_or_you_can_save"),
                Localizer.Localized("Warning"),
                new AlertOption(
                    this,
                    null,
                    MessageBoxButton.YesNo,
                    null,
                    0,
                    Localizer.Localized("Discard"),
                    0,
                    Localizer.Localized("Cancel")
                )) == MessageBoxResult.Yes;
        }

        private void WorkspaceWindowClosing(object sender, CancelEventArgs e)
        {
            // A forced close skips the prompt, and pending changes are dropped.
            if (IsForceClosing)
                return;
            var pending = new List<string>();
            foreach (var tab in WorkspaceTab.Items.OfType<TabItemBase>())
            {
                switch (tab)
                {
                    // Diagram tabs add no pending changes to this prompt.
                    case WorkspaceTabItem item: pending.AddRange(item.PendingChangeQueries()); break;
                    case MetricsTabItem item: pending.AddRange(item.PendingChangeQueries()); break;
                }
            }
            if (!ConfirmDiscard(pending))
            {
                // Cancelling keeps the window and every tab open.
                e.Cancel = true;
            }
        }

        private void WorkspaceWindowClosed(object sender, EventArgs e)
        {
            // The window's workspaces (not a tab closed alone) are kept for the next start.
            var metrics = WorkspaceTab.Items.OfType<MetricsTabItem>().ToList();
            // Each workspace builds its cache given all of the window's metrics tabs; null caches
            // are left out, and nothing is saved when none remain.
            var workspaces = WorkspaceTabs.Select(item => item.BuildCache(metrics)).Where(cache => cache != null).ToList();
            if (workspaces.Count > 0)
                WorkspaceCacheService.Save(new WorkspaceCache { CreatedAt = DateTime.Now, Workspaces = workspaces });
            // ToList takes a copy, because RemoveTab removes items from the collection being
            // walked.
            foreach (var tab in WorkspaceTab.Items.OfType<TabItemBase>().ToList())
            {
                RemoveTab(tab);
            }
            // The palette's Closed handler sets the field back to null.
            openAnythingPalette?.Close();
            if (WillEditConnection != null)
            {
                // The field is cleared before the form shows, so the form opens only once; Form
                // may return null, and then nothing opens.
                var form = WillEditConnection.Form();
                WillEditConnection = null;
                if (form != null)
                {
                    form.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    form.Show();
                }
            }
        }
        #endregion

        #region Database services
        public bool OwnsDatabaseService(DatabaseService databaseSv)
        {
            // Only workspace tabs are checked; a metrics tab that uses the service does not count.
            return WorkspaceTabs.Any(item => item.Workspace.DatabaseSv == databaseSv);
        }

        public void ReconnectConnection(DatabaseService databaseSv)
        {
            // Acts on the first workspace with this service; with no match nothing happens.
            WorkspaceTabs.FirstOrDefault(item => item.Workspace.DatabaseSv == databaseSv)?.Workspace.ReconnectConnection();
        }

        public void EditConnectionWithoutPrompt(DatabaseService databaseSv)
        {
            WorkspaceTabs.FirstOrDefault(item => item.Workspace.DatabaseSv == databaseSv)?.Workspace.EditConnectionWithoutPrompt();
        }

        /// <summary>
        /// Tells that the selected workspace is disconnected and offers to reconnect it.
        /// </summary>
        public void ShowReconnectDialog(Window owner = null)
        {
            var workspace = CurrentWorkspace;
            if (workspace == null)
                return;
            // The Yes button is titled Ok and No is titled Reconnect; only No reconnects.
            var result = Alert.Show(
                Localizer.Localized("Connection_is_disconnected_press_control_shift_r_to_reconnect_dots"),
                Localizer.Localized("Warning"),
                new AlertOption
                {
                    Owner = owner ?? this,
                    DatabaseSv = workspace.DatabaseSv,
                    ButtonType = MessageBoxButton.YesNo,
                    OkTitle = Localizer.Localized("Ok"),
                    NoTitle = Localizer.Localized("Reconnect")
                });
            if (result == MessageBoxResult.No)
            {
                workspace.ReconnectConnection();
            }
        }
        #endregion

        #region Import
        /// <summary>
        /// The import methods forward to the selected workspace and do nothing while a diagram or
        /// metrics tab is selected; their RoutedEventArgs parameters let them serve as event
        /// handlers.
        /// </summary>
        public void ImportCSV(object sender, RoutedEventArgs e = null)
        {
            CurrentWorkspace?.ImportCSV(sender);
        }

        public void ImportJSON(object sender)
        {
            CurrentWorkspace?.ImportJSON(sender);
        }

        public void ImportSQL(object sender = null, RoutedEventArgs e = null)
        {
            CurrentWorkspace?.ImportSQL();
        }

        public void InsertAndRunQuery(string query)
        {
            // Ignored unless a workspace tab is selected.
            CurrentWorkspace?.InsertAndRunQuery(query);
        }
        #endregion

        #region Diagram and metrics
        /// <summary>
        /// Selects the diagram tab of the service, opening one beside the workspace when there is
        /// none.
        /// </summary>
        public void ShowDiagramBoardFor(DatabaseService databaseSv)
        {
            // At most one diagram tab per service in this window: an existing one is reused.
            var existing = WorkspaceTab.Items.OfType<DiagramTabItem>().FirstOrDefault(item => item.Diagram.DatabaseSv == databaseSv);
            if (existing != null)
            {
                // Selecting it activates it (WorkspaceTabSelectionChanged); a selected one is activated here.
                if (WorkspaceTab.SelectedItem == existing)
                    existing.Diagram.Activate();
                WorkspaceTab.SelectedItem = existing;
                return;
            }
            // A new tab is selected by AddTab, and that selection change activates it.
            AddTab(new DiagramTabItem(databaseSv, this));
        }

        public static IEnumerable<DiagramController> OpenDiagramControllers()
        {
            // Looks at every open workspace window of the application, not just this one; ToList
            // takes a snapshot.
            return Application.Current.Windows.OfType<WorkspaceWindow>()
                .SelectMany(window => window.WorkspaceTab.Items.OfType<DiagramTabItem>())
                .Select(item => item.Diagram)
                .ToList();
        }

        /// <summary>
        /// Opens the metrics board of the selected workspace's service with the chart added to it.
        /// </summary>
        public void OpenMetricsAndAddingChart(MetricsObject chart)
        {
            var workspace = CurrentWorkspace;
            if (workspace == null)
                return;
            OpenMetrics(workspace.DatabaseSv, chart);
        }

        private void OpenMetrics(DatabaseService databaseSv, MetricsObject willAddObject)
        {
            // Each call adds a new metrics tab; unlike diagrams, existing ones are not reused.
            AddTab(new MetricsTabItem(databaseSv, this, willAddObject));
        }
        #endregion

        #region Open anything
        public void ToggleOpenAnythingPalette()
        {
            // A second call while the palette is open closes it instead.
            if (openAnythingPalette != null)
            {
                openAnythingPalette.Close();
                return;
            }
            var workspace = CurrentWorkspace;
            if (workspace == null)
                return;
            // With no database object both flags become false.
            var database = workspace.DatabaseSv.database;
            openAnythingPalette = new OpenAnythingWindow(database?.CanKillQuery == true, database?.HasUserManagement == true, workspace.DatabaseSv)
            {
                Owner = this
            };
            openAnythingPalette.Closed += (sender, e) =>
            {
                // The field is cleared first so the next toggle opens a new palette; a browse
                // target wins over a quick action, and both act on the workspace captured when the
                // palette opened, even if the selection has since changed.
                var palette = (OpenAnythingWindow)sender;
                openAnythingPalette = null;
                if (palette.SelectedBrowsePayload != null)
                {
                    workspace.NavigateFromQuickActionsDialog(palette.SelectedBrowsePayload);
                }
                else if (palette.SelectedDefinition != null)
                {
                    RunQuickAction(workspace, palette.SelectedDefinition);
                }
            };
            // Shown without blocking, so the window stays usable while it is open.
            openAnythingPalette.Show();
        }

        public void TryRefocusOpenAnythingPalette()
        {
            openAnythingPalette?.TryFocusSearch();
        }

        private void RunQuickAction(WorkspaceController workspace, DatabaseQuickActionDefinition definition)
        {
            // An ID matching no case does nothing; some actions use the captured workspace, others
            // open windows for the whole app.
            switch (definition.Id)
            {
                case "sync":
                    Sync.SyncWindow.Open();
                    break;
                case "backup":
                    // The backup window gets the names of every database on the service and the
                    // current database's name.
                    new DatabaseBackup.DatabaseBackupWindow(workspace.Conn, workspace.DatabaseSv.Databases.Select(database => database.Name), workspace.DatabaseSv.DatabaseName) { Owner = this }.Show();
                    break;
                case "open-connection":
                    OpenConnectionDialog();
                    break;
                case "diagram":
                    ShowDiagramBoardFor(workspace.DatabaseSv);
                    break;
                case "restore":
                    new DatabaseRestore.DatabaseRestoreWindow { Owner = this }.Show();
                    break;
                case "open-database":
                    workspace.OpenDatabaseList(this, null);
                    break;
                case "cancel-queries":
                    workspace.OpenProcessingList(this, null);
                    break;
                case "user-management":
                    workspace.OpenUserManagement(this, null);
                    break;
                case "mcp-server":
                    AppDelegate.ShowPreferences(PreferencesWindow.PreferencesTab.MCP);
                    break;
                case "mcp-activity":
                    MCP.MCPIntegrationsActivityWindow.Present();
                    break;
                case "settings":
                    WorkspaceController.OpenPreferences(this, null);
                    break;
            }
        }
        #endregion

        #region Settings and theme
        public void ReloadTheme()
        {
            // Every tab type reloads its theme and then repaints its foreground.
            foreach (var tab in WorkspaceTab.Items.OfType<TabItemBase>())
            {
                switch (tab)
                {
                    case WorkspaceTabItem item: item.ReloadTheme(); item.UpdateForeground(); break;
                    case DiagramTabItem item: item.ReloadTheme(); item.UpdateForeground(); break;
                    case MetricsTabItem item: item.ReloadTheme(); item.UpdateForeground(); break;
                }
            }
        }

        public void ReloadFonts()
        {
            // Fonts and configs apply to workspace tabs only.
            foreach (var item in WorkspaceTabs)
            {
                item.Workspace.ReloadFonts();
            }
        }

        public void UpdateConfigs()
        {
            foreach (var item in WorkspaceTabs)
            {
                item.Workspace.UpdateConfigs();
            }
        }

        public void UpdateAssistantTab()
        {
            foreach (var item in WorkspaceTabs)
            {
                item.Workspace.UpdateAssistantTab();
            }
            // Diagram tabs carry their own assistant pane, updated separately.
            foreach (var item in WorkspaceTab.Items.OfType<DiagramTabItem>()) item.Diagram.UpdateAssistantPane();
        }

        public void RefreshProgressBarStyle()
        {
            OnPropertyChanged(nameof(ProgressBarStyle));
        }

        public void UpdatePropertiesBasedOnLicense()
        {
            OnPropertyChanged(nameof(IsLicensed));
        }

        /// <summary>
        /// Repaints the tabs of the connection with its new status colour; the tab given as
        /// excludedTab was repainted by the caller. A connection without ID, given in its place, is
        /// matched by itself.
        /// </summary>
        public void RefreshDatabaseIconForConnection(string connectionID, string statusColor, int colorIndex, object excludedTab, string sourceID)
        {
            foreach (var tab in WorkspaceTab.Items.OfType<TabItemBase>())
            {
                if (ReferenceEquals(tab, excludedTab))
                    continue;
                Connection conn = tab switch
                {
                    WorkspaceTabItem item => item.Conn,
                    DiagramTabItem item => item.Conn,
                    MetricsTabItem item => item.Conn,
                    _ => null
                };
                if (conn == null)
                    continue;
                // Matches on connection ID, and on source ID too when one is given; a null
                // sourceID matches any source.
                bool matches = (!string.IsNullOrEmpty(connectionID) && conn.ID == connectionID && (sourceID == null || conn.SourceID == sourceID))
                    || ReferenceEquals(conn, excludedTab);
                if (!matches)
                    continue;
                // The connection's colour changes first, then the tab repaints its foreground from
                // it.
                conn.UpdateStatusColor(statusColor, colorIndex);
                switch (tab)
                {
                    case WorkspaceTabItem item: item.UpdateForeground(); break;
                    case DiagramTabItem item: item.UpdateForeground(); break;
                    case MetricsTabItem item: item.UpdateForeground(); break;
                }
            }
        }
        #endregion

        /// <summary>
        /// A click on the title shows the selected workspace's connection information.
        /// </summary>
        public void TitleClicked()
        {
            var workspace = CurrentWorkspace;
            if (workspace == null)
                return;
            var window = new WorkspaceInformationWindow(workspace.DatabaseSv)
            {
                Owner = this
            };
            // ShowDialog is modal and returns only once the information window closes.
            window.ShowDialog();
        }
    
        /// <summary>
        /// The query data handler of the window's custom query tabs.
        /// </summary>
        public static class CustomQueryDataHandler
        {
        }
    }
}
