/*
 * Hosts a flow-canvas item where the user picks a saved connection and one of its databases, and
 * keeps a live DatabaseService for that choice that other code reads through
 * TryGetProviderDatabaseService. On load it subscribes to connection-list changes and fills
 * Connections from revisioned snapshots. A pick runs through SelectConnectionAsync,
 * LoadDatabasesForConnectionAsync and ConnectAndLoadDatabasesAsync, which connect on a worker
 * task, list databases, choose a schema and preload items. DatabaseLoadVersion and
 * SelectedConnectionID are checked after each await, so a superseded load shuts down its own
 * service instead of applying results. State changes end in SyncRawData, a redraw and
 * ProviderDatabaseServiceChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MelsaVel.Source;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Service.ConnectionSources;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Metrics.Models;
using RalraRa;
using Connection = MelsaVel.Source.Models.Connection;

namespace MelsaVel.Source.Windows.Metrics.ConnectionComponent
{
    public partial class MetricsConnectionController : UserControl, IFlowCanvasContent
    {
        /// <summary>
        /// The canvas object that receives the selection: its Label is shown on the canvas and its
        /// Raw dictionary is what SyncRawData writes.
        /// </summary>
        private readonly MetricsObject MObject;
        /// <summary>
        /// True while LoadConnectionsAsync runs. A change notification arriving in that window only
        /// sets IsConnectionReloadPending, and the finally block of the load applies one fresh
        /// snapshot.
        /// </summary>
        private bool IsLoadingConnections;
        private bool IsConnectionReloadPending;
        /// <summary>
        /// Guards the subscription to ConnectionService.ConnectionsChanged so repeated Loaded
        /// events add the handler only once and Unloaded removes it only when it was added.
        /// </summary>
        private bool IsSubscribedToConnectionChanges;
        /// <summary>
        /// Revision of the last applied connection snapshot. Zero means nothing has been applied
        /// yet, so the first snapshot is always taken; after that only strictly newer revisions are
        /// applied.
        /// </summary>
        private long ConnectionListRevision;
        /// <summary>
        /// Set around every programmatic change of ConnectionListBox.SelectedItem so
        /// ConnectionListSelectionChanged ignores it and does not treat it as a user pick that
        /// would reset the database.
        /// </summary>
        private bool IsUpdatingSelection;
        private MetricsConnectionOption SelectedOption;
        /// <summary>
        /// Raised whenever the provider service, the selected database or the connection status
        /// changes, so listeners can call TryGetProviderDatabaseService again.
        /// </summary>
        internal event EventHandler ProviderDatabaseServiceChanged;
        /// <summary>
        /// Incremented by each new database load, by ClearConnection and by
        /// ShutdownProviderDatabaseServiceFromOwner. Async work captures the value and compares it
        /// later to learn whether it has been superseded.
        /// </summary>
        private int DatabaseLoadVersion;
        private ConnectionStatus CurrentConnectionStatus;
        private bool IsLoadingDatabases;
        /// <summary>
        /// The connected service for the current selection. It is assigned only at the end of a
        /// successful load that is still current, and is set to null before being shut down.
        /// </summary>
        private DatabaseService ProviderDatabaseSv;
        /// <summary>
        /// Selection waiting to be applied once the connection list is available.
        /// ApplyPendingSelection reads these, and ClearConnection empties them.
        /// </summary>
        private String PendingConnectionID = "";
        private String PendingDatabaseName = "";
        /// <summary>
        /// ID of the connection whose databases currently fill Databases. ShowEditing and
        /// SelectConnectionAsync compare it with the selected ID to decide whether a reconnect is
        /// needed.
        /// </summary>
        private String LoadedDatabaseConnectionID = "";
        private string CurrentConnectionStatusText = "";
        private string ConnectedServerInfo = "";
        /// <summary>
        /// ID of the connection being loaded while IsLoadingDatabases is true; a second request for
        /// the same ID during that time only records its database name.
        /// </summary>
        private string LoadingDatabaseConnectionID = "";

        /// <summary>
        /// After every rebuild in this class the first entry is MetricsConnectionOption.None,
        /// followed by the real connections; ApplyPendingSelection relies on First() being that
        /// None option.
        /// </summary>
        public ObservableCollection<MetricsConnectionOption> Connections { get; } = new ObservableCollection<MetricsConnectionOption>();
        /// <summary>
        /// Besides real database names this list can hold the placeholders "Loading..." or "No
        /// database loaded"; HasLoadedDatabases and DatabaseSelectionChanged filter those out.
        /// </summary>
        public ObservableCollection<String> Databases { get; } = new ObservableCollection<String>();
        public Connection SelectedConnection { get; private set; }
        public String SelectedConnectionID { get; private set; } = "";
        public String SelectedDatabaseName { get; private set; } = "";

        /// <summary>
        /// Prefers the schema chosen on the live provider service. Without a service, or when its
        /// schema is blank, it falls back to the "schema" value already stored in MObject.Raw, so a
        /// saved schema survives until a service connects. For example, a blank service schema with
        /// Raw["schema"] = "sales" yields "sales".
        /// </summary>
        public String SelectedSchemaName
        {
            get
            {
                String SchemaName = ProviderDatabaseSv?.SchemaName ?? "";
                if (!String.IsNullOrWhiteSpace(SchemaName))
                {
                    return SchemaName;
                }

                return ReadRawString("schema");
            }
        }

        /// <summary>
        /// Starts in the None state with the empty view shown. Subscribing to connection changes
        /// and loading the list wait for Loaded, so a control that never enters the visual tree
        /// holds no handler.
        /// </summary>
        public MetricsConnectionController(MetricsObjectSetting setting, MetricsObject mObject)
        {
            MObject = mObject;

            InitializeComponent();
            MetricsObjectView.AttachInspectableText(ConnectionDetail);
            MetricsObjectView.AttachInspectableText(ConnectionMeta);
            SelectedOption = MetricsConnectionOption.None;
            RefreshSelectorDisplay();

            Loaded += ControllerLoaded;
            Unloaded += ControllerUnloaded;
        }

        /// <summary>
        /// Does nothing until the control is loaded. If the database list belongs to a different
        /// connection than the selected one, a new load starts and the popup opens while it runs;
        /// otherwise the stored database is reselected in the combo box before the popup opens.
        /// </summary>
        public void ShowEditing()
        {
            if (!IsLoaded)
            {
                return;
            }

            if (SelectedConnection != null && LoadedDatabaseConnectionID != SelectedConnectionID)
            {
                LoadDatabasesForConnectionAsync(SelectedConnection, SelectedDatabaseName);
            }
            else
            {
                RestoreDatabaseSelection();
            }

            // The placement callback is assigned before every opening so PopupPlacement measures
            // the current window and control position.
            EditPopup.CustomPopupPlacementCallback = new CustomPopupPlacementCallback(PopupPlacement);
            EditPopup.IsOpen = true;
        }

        /// <summary>
        /// Used by the OK and Delete handlers; both popups close so no list stays open after
        /// editing ends.
        /// </summary>
        public void CloseEditing()
        {
            ConnectionListPopup.IsOpen = false;
            EditPopup.IsOpen = false;
        }

        /// <summary>
        /// Stores the IDs both as pending and as selected, then tries to apply them. When the list
        /// is still empty, ApplyPendingSelection returns at once and the pending values wait for
        /// LoadConnectionsAsync, which applies its snapshot without preserving the active selection
        /// and so reads them.
        /// </summary>
        public void SetData(String connectionID, String databaseName)
        {
            PendingConnectionID = connectionID;
            PendingDatabaseName = databaseName;
            SelectedConnectionID = connectionID;
            SelectedDatabaseName = databaseName;
            ApplyPendingSelection();
            RefreshDisplay();
        }

        /// <summary>
        /// Loaded can fire again after Unloaded, so the subscription is guarded by
        /// IsSubscribedToConnectionChanges, and each Loaded reloads the connection list.
        /// </summary>
        private async void ControllerLoaded(object sender, RoutedEventArgs e)
        {
            if (!IsSubscribedToConnectionChanges)
            {
                ConnectionService.ConnectionsChanged += ConnectionServiceConnectionsChanged;
                IsSubscribedToConnectionChanges = true;
            }

            await LoadConnectionsAsync();
        }

        /// <summary>
        /// Removes the handler only when it was added, keeping subscribe and unsubscribe paired
        /// across repeated load and unload cycles.
        /// </summary>
        private void ControllerUnloaded(object sender, RoutedEventArgs e)
        {
            if (!IsSubscribedToConnectionChanges)
            {
                return;
            }

            ConnectionService.ConnectionsChanged -= ConnectionServiceConnectionsChanged;
            IsSubscribedToConnectionChanges = false;
        }

        /// <summary>
        /// Outside a full load, the lightweight UI snapshot is applied at once while keeping the
        /// current connection; during a load the request is parked and replayed by
        /// LoadConnectionsAsync.
        /// </summary>
        private void ConnectionServiceConnectionsChanged(object sender, EventArgs e)
        {
            if (IsLoadingConnections)
            {
                IsConnectionReloadPending = true;
                return;
            }

            ApplyConnectionSnapshot(ConnectionService.GetConnectionListSnapshotForUi(), preserveActiveSelection: true);
        }

        /// <summary>
        /// Re-entrant calls return immediately. The snapshot is read on the thread pool and applied
        /// after the await, back on the caller's context. Change notifications received meanwhile
        /// are replayed once in the finally block.
        /// </summary>
        private async Task LoadConnectionsAsync()
        {
            if (IsLoadingConnections)
            {
                return;
            }

            IsLoadingConnections = true;
            ConnectionListSnapshot snapshot = null;
            try
            {
                // Reading the snapshot off the UI thread keeps the canvas responsive; the result
                // is passed out through the captured local.
                await Task.Run(() =>
                {
                    snapshot = ConnectionService.LoadConnectionListSnapshot();
                });

                if (snapshot != null)
                {
                    ApplyConnectionSnapshot(snapshot, preserveActiveSelection: false);
                }
            }
            catch (Exception ex)
            {
                // On failure the list is reduced to the None option. ApplyPendingSelection then
                // finds no match for any pending ID, falls back to None and calls ClearConnection,
                // which also clears the pending values.
                AppDelegate.Logger("Metrics connection list loading failed: " + ex.Message);
                Connections.Clear();
                Connections.Add(MetricsConnectionOption.None);
                ApplyPendingSelection();
            }
            finally
            {
                // The flag is cleared before the replay so a notification raised during that
                // replay is applied directly instead of being parked with nothing left to read it.
                IsLoadingConnections = false;
                if (IsConnectionReloadPending)
                {
                    IsConnectionReloadPending = false;
                    ApplyConnectionSnapshot(ConnectionService.GetConnectionListSnapshotForUi(), preserveActiveSelection: true);
                }
            }
        }

        /// <summary>
        /// Rebuilds the option list from a snapshot. Connections are added once per ID, using
        /// ordinal comparison with a null ID counted as "", and the first occurrence wins. Without
        /// preserveActiveSelection the pending selection decides. With it, the current ID is looked
        /// up again: if it vanished the connection is cleared, and if found the option and
        /// Connection objects are swapped for the new ones without reconnecting.
        /// </summary>
        private void ApplyConnectionSnapshot(ConnectionListSnapshot snapshot, bool preserveActiveSelection)
        {
            // Example: with revision 5 applied, snapshots with revision 4 or 5 are ignored and
            // revision 6 is applied.
            if (ConnectionListRevision != 0 && snapshot.Revision <= ConnectionListRevision)
            {
                return;
            }

            ConnectionListRevision = snapshot.Revision;
            String SelectedConnectionID = this.SelectedConnectionID;
            Connections.Clear();
            Connections.Add(MetricsConnectionOption.None);

            // A connection reachable both through a group and through a source section appears
            // only once in the list.
            HashSet<String> existingIds = new HashSet<String>(StringComparer.Ordinal);
            foreach (Connection connection in FlattenConnections(snapshot.Roots))
            {
                if (existingIds.Add(connection.ID ?? ""))
                {
                    Connections.Add(new MetricsConnectionOption(connection));
                }
            }

            if (!preserveActiveSelection)
            {
                ApplyPendingSelection();
                return;
            }

            // The rebuilt list holds new option objects, so the previous selection is found again
            // by ID rather than by reference.
            MetricsConnectionOption selectedOption = Connections.FirstOrDefault(option => option.ID == SelectedConnectionID);
            if (selectedOption == null || selectedOption.IsNone)
            {
                // A non-empty ID that no longer matches means the selected connection was removed;
                // ClearConnection also shuts down its service and resets the database list.
                if (!String.IsNullOrEmpty(SelectedConnectionID))
                {
                    ClearConnection();
                    return;
                }

                SelectedOption = MetricsConnectionOption.None;
                SelectedConnection = null;
                IsUpdatingSelection = true;
                ConnectionListBox.SelectedItem = SelectedOption;
                IsUpdatingSelection = false;
                RefreshDisplay();
                return;
            }

            Connection connection2 = selectedOption.Connection;
            if (connection2 != null)
            {
                ConnectionService.EnsureStatusColorIndex(connection2);
            }

            SelectedOption = selectedOption;
            SelectedConnection = selectedOption.Connection;
            // SelectedConnection now refers to the snapshot's object, and PendingConnectionID is
            // kept in step so a later ApplyPendingSelection finds the same connection.
            PendingConnectionID = selectedOption.ID;
            MObject.Label = selectedOption.Name;

            IsUpdatingSelection = true;
            ConnectionListBox.SelectedItem = selectedOption;
            IsUpdatingSelection = false;
            RefreshDisplay();
        }

        /// <summary>
        /// Walks the snapshot tree depth-first and in order: connections are yielded directly,
        /// groups and source sections are expanded recursively, and any other item type is skipped.
        /// </summary>
        private IEnumerable<Connection> FlattenConnections(IEnumerable<object> items)
        {
            foreach (object item in items)
            {
                if (item is Connection connection)
                {
                    yield return connection;
                }
                else if (item is ConnectionGroup group)
                {
                    foreach (Connection member in FlattenConnections(group.Members.Cast<object>()))
                    {
                        yield return member;
                    }
                }
                else if (item is ConnectionSourceSection source)
                {
                    foreach (Connection member in FlattenConnections(source.Members))
                    {
                        yield return member;
                    }
                }
            }
        }

        /// <summary>
        /// Applies PendingConnectionID and PendingDatabaseName to the current list. A blank or
        /// unmatched ID selects the first option, which is None after every rebuild here, and
        /// clears the connection; a match starts SelectConnectionAsync with the pending database
        /// name.
        /// </summary>
        private void ApplyPendingSelection()
        {
            if (Connections.Count == 0)
            {
                return;
            }

            MetricsConnectionOption selected = !String.IsNullOrWhiteSpace(PendingConnectionID) ? Connections.FirstOrDefault(o => o.ID == PendingConnectionID) : null;
            if (selected == null)
            {
                selected = Connections.First();
            }

            // The selection is set under IsUpdatingSelection so the list-box handler does not run
            // a second selection and discard the pending database name.
            IsUpdatingSelection = true;
            SelectedOption = selected;
            ConnectionListBox.SelectedItem = selected;
            IsUpdatingSelection = false;

            if (selected.IsNone)
            {
                ClearConnection();
                return;
            }

            SelectConnectionAsync(selected, PendingDatabaseName);
        }

        /// <summary>
        /// Handles a pick made by the user. Choosing None clears everything; choosing a connection
        /// forgets any pending database, so RestoreDatabaseSelection later uses the connection's
        /// own database or the first one listed.
        /// </summary>
        private async void ConnectionListSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsUpdatingSelection)
            {
                return;
            }

            if (ConnectionListBox.SelectedItem is MetricsConnectionOption selected)
            {
                ConnectionListPopup.IsOpen = false;

                if (selected.IsNone)
                {
                    ClearConnection();
                    return;
                }

                PendingDatabaseName = "";
                await SelectConnectionAsync(selected, "");
            }
        }

        /// <summary>
        /// The click is marked handled so the canvas item underneath does not also react. An empty
        /// list is loaded first, then the list box is synced to the current option without
        /// triggering selection logic before the popup opens.
        /// </summary>
        private async void ConnectionSelectorClicked(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (Connections.Count == 0)
            {
                await LoadConnectionsAsync();
            }

            IsUpdatingSelection = true;
            ConnectionListBox.SelectedItem = SelectedOption ?? MetricsConnectionOption.None;
            IsUpdatingSelection = false;
            ConnectionListPopup.IsOpen = true;
        }

        /// <summary>
        /// Makes the option the current connection and either reuses the database list already
        /// loaded for it or resets the view to a loading state and connects. An option without a
        /// Connection, such as None, clears the selection instead.
        /// </summary>
        private async Task SelectConnectionAsync(MetricsConnectionOption option, String databaseName)
        {
            Connection connection = option.Connection;
            if (connection == null)
            {
                ClearConnection();
                return;
            }

            ConnectionService.EnsureStatusColorIndex(connection);

            SelectedConnection = connection;
            SelectedOption = option;
            SelectedConnectionID = option.ID;
            PendingConnectionID = option.ID;
            MObject.Label = option.Name;
            IsUpdatingSelection = true;
            ConnectionListBox.SelectedItem = option;
            IsUpdatingSelection = false;

            // Reuse path: the list already belongs to this connection and holds real names, so the
            // existing provider service stays and only the database selection is restored.
            if (LoadedDatabaseConnectionID == option.ID && HasLoadedDatabases())
            {
                SetConnectionStatus(ConnectionStatus.Connected);
                RestoreDatabaseSelection(databaseName);
                RefreshDisplay();
                SyncRawData();
                ProviderDatabaseServiceChanged?.Invoke(this, EventArgs.Empty);
                return;
            }

            // The requested database is stored as both selected and pending so
            // RestoreDatabaseSelection and error messages can still use it after the load.
            SelectedDatabaseName = databaseName;
            PendingDatabaseName = databaseName;
            ConnectedServerInfo = "";
            SetConnectionStatus(ConnectionStatus.Loading, Localizer.Localized("Connecting_to_the_database_dots"));
            DatabaseCbb.IsEnabled = false;
            Databases.Clear();
            Databases.Add("Loading...");
            DatabaseCbb.SelectedIndex = 0;
            RefreshDisplay();
            SyncRawData();

            // Yielding at Render priority lets the "Connecting" placeholder paint before the
            // connection work begins.
            await Dispatcher.Yield(DispatcherPriority.Render);

            await LoadDatabasesForConnectionAsync(connection, databaseName);
            SyncRawData();
            RefreshDisplay();
        }

        /// <summary>
        /// Starts a database load for a connection. A second request for the connection already
        /// loading only records its database name. Otherwise it claims a new load version, which
        /// makes all earlier loads stale, shuts down the current provider, shows the loading
        /// placeholder and runs the connect step through MetricsConnectionConnectCoordinator keyed
        /// by the transport signature.
        /// </summary>
        private async Task LoadDatabasesForConnectionAsync(Connection connection, String databaseName)
        {
            if (IsLoadingDatabases && LoadingDatabaseConnectionID == connection.ID)
            {
                if (!String.IsNullOrWhiteSpace(databaseName))
                {
                    PendingDatabaseName = databaseName;
                }

                return;
            }

            IsLoadingDatabases = true;
            LoadingDatabaseConnectionID = connection.ID;
            // Example: with DatabaseLoadVersion at 3 this load captures 4; a later ClearConnection
            // raises it to 5, and every check against 4 then fails.
            int loadVersion = ++DatabaseLoadVersion;
            ShutdownProviderDatabaseService();

            try
            {
                SetConnectionStatus(ConnectionStatus.Loading, Localizer.Localized("Connecting_to_the_database_dots"));
                RefreshDisplay();
                DatabaseCbb.IsEnabled = false;
                Databases.Clear();
                Databases.Add("Loading...");
                DatabaseCbb.SelectedIndex = 0;

                // Non-SSH connections get an empty signature; SSH connections get a key built from
                // their tunnel and database endpoint.
                String transportSignature = BuildTransportSignature(connection);
                // When the coordinator reports active work for the same signature, the status
                // shows a generic loading message until this load's own delegate runs.
                if (MetricsConnectionConnectCoordinator.HasActiveWork(transportSignature))
                {
                    SetConnectionStatus(ConnectionStatus.Loading, Localizer.Localized("Loading_dots"));
                    RenderConnectionMeta();
                }

                await MetricsConnectionConnectCoordinator.RunAsync(transportSignature, async () =>
                {
                    // The selection or load version may have changed before the delegate is
                    // invoked, so it checks again before touching the driver.
                    if (loadVersion != DatabaseLoadVersion || SelectedConnectionID != connection.ID)
                    {
                        return;
                    }

                    SetConnectionStatus(ConnectionStatus.Loading, Localizer.Localized("Connecting_to_the_database_dots"));
                    RefreshDisplay();

                    // Let the "Connecting..." state paint before starting driver operations.
                    await Dispatcher.Yield(DispatcherPriority.Render);

                    await ConnectAndLoadDatabasesAsync(connection, databaseName, loadVersion);
                });
            }
            catch (Exception ex)
            {
                // Failures of a superseded load are dropped silently; only the current load resets
                // the list to "No database loaded" and shows the error.
                if (loadVersion != DatabaseLoadVersion || SelectedConnectionID != connection.ID)
                {
                    return;
                }

                Databases.Clear();
                Databases.Add("No database loaded");
                SelectedDatabaseName = "";
                PendingDatabaseName = "";
                LoadedDatabaseConnectionID = "";
                ConnectedServerInfo = "";
                DatabaseCbb.SelectedIndex = 0;
                DatabaseCbb.IsEnabled = false;

                SetConnectionStatus(ConnectionStatus.Error, BuildConnectionErrorMessage(connection, databaseName, ex.Message));
                RefreshDisplay();
                SyncRawData();
                ProviderDatabaseServiceChanged?.Invoke(this, EventArgs.Empty);
            }
            finally
            {
                // Loading flags are cleared only when no newer load has taken them over, so a
                // stale load cannot end the loading state of its successor.
                if (loadVersion == DatabaseLoadVersion && LoadingDatabaseConnectionID == connection.ID)
                {
                    IsLoadingDatabases = false;
                    LoadingDatabaseConnectionID = "";
                }
            }
        }

        /// <summary>
        /// Connects a new DatabaseService built on a fresh copy of the connection from
        /// CreateRuntimeConnectionSnapshot, then lists databases. Outcomes are: connect failure
        /// shown as an error; a single-file database exposed directly; an empty list left connected
        /// but without a database; or a normal list whose selected database is applied and
        /// preloaded. Each await is followed by a staleness check that shuts down this service when
        /// the load was superseded.
        /// </summary>
        private async Task ConnectAndLoadDatabasesAsync(Connection connection, String databaseName, int loadVersion)
        {
            Connection CurrentConnection = CreateRuntimeConnectionSnapshot(connection, databaseName);
            DatabaseService databaseSv = new DatabaseService(CurrentConnection);
            databaseSv.DatabaseName = ResolveProviderDatabaseName(CurrentConnection, databaseName);
            bool ok = false;
            String errorMessage = "";
            string connectedServerInfo = "";

            // Progress messages from the driver may arrive on worker threads. Blank messages and
            // messages after dispatcher shutdown are skipped, the rest are posted to the UI
            // thread, and the posted action drops messages of a superseded load.
            DatabaseService.StatusCallBack statusHandler = message =>
            {
                if (String.IsNullOrWhiteSpace(message))
                {
                    return;
                }

                // Status callbacks can surface from worker tasks while the
                // Metrics tab is being switched or the UI dispatcher is
                // shutting down. They are advisory only and must never turn
                // an ordinary background-thread event into an unhandled
                // exception after the owning control has gone away.
                if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                {
                    return;
                }

                try
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (loadVersion != DatabaseLoadVersion || SelectedConnectionID != connection.ID)
                        {
                            return;
                        }

                        SetConnectionStatus(ConnectionStatus.Loading, message);
                        RenderConnectionMeta();
                    }));
                }
                catch (TaskCanceledException)
                {
                    // The Metrics tab or its owning control may be disposed
                    // while a provider is still reporting progress. These
                    // status updates are advisory only.
                }
                catch (InvalidOperationException)
                {
                    // The owning control is already detached or its dispatcher
                    // is shutting down. It is safe to ignore advisory status
                    // messages in that state.
                }
            };

            databaseSv.StatusCb += statusHandler;

            try
            {
                try
                {
                    // Init runs on the thread pool. Success requires Init to return true, the
                    // service not to be disconnected and a database object to exist; otherwise the
                    // message comes from LastError, or "" when there is no database object.
                    ok = await Task.Run(async () =>
                    {
                        return await databaseSv.Init();
                    });
                    // Example: Init returns true but IsDisconnected is true, so ok becomes false
                    // and the error text is read from the database object.
                    ok = ok && !databaseSv.IsDisconnected && databaseSv.database != null;
                    if (!ok)
                    {
                        errorMessage = databaseSv.database?.LastError() ?? "";
                    }
                    else
                    {
                        connectedServerInfo = BuildConnectedServerInfo(databaseSv, connection);
                    }
                }
                catch (Exception ex)
                {
                    ok = false;
                    errorMessage = ex.Message;
                }
            }
            finally
            {
                // Always remove the callback, including exceptional paths, so stale callbacks do not keep this
                // control alive or publish status into a newer session.
                databaseSv.StatusCb -= statusHandler;
            }

            if (ok)
            {
                // LoadDatabases runs through the service's own queue; an exception is caught
                // inside the queued action and turned into ok = false with its message, not
                // rethrown.
                await databaseSv.Queue.Enqueue(() =>
                {
                    try
                    {
                        databaseSv.LoadDatabases();
                    }
                    catch (Exception ex)
                    {
                        ok = false;
                        errorMessage = ex.Message;
                    }
                });
            }
            else
            {
                // A service that failed to connect is shut down at once; the error is shown
                // further down if the load is still current.
                ShutdownDatabaseServiceQuietly(databaseSv);
            }

            // Connecting can be slow, so results that arrive after the selection changed or a
            // newer load started are discarded together with the service they created.
            if (loadVersion != DatabaseLoadVersion || SelectedConnectionID != connection.ID)
            {
                ShutdownDatabaseServiceQuietly(databaseSv);
                return;
            }

            Databases.Clear();
            if (ok)
            {
                foreach (SQLDatabase database in databaseSv.Databases)
                {
                    Databases.Add(database.Name);
                }
            }

            // No names were listed. A connected single-file database is exposed under its own
            // name; every other case shows the "No database loaded" placeholder.
            if (Databases.Count == 0)
            {
                if (ok && IsSingleFileDatabaseConnection(connection))
                {
                    // The name comes from the service's current DatabaseName first, which
                    // ResolveProviderDatabaseName already set, and falls back through the
                    // connection's fields.
                    String singleDatabaseName = ResolveSingleFileDatabaseName(connection, databaseSv, databaseName);
                    databaseSv.DatabaseName = singleDatabaseName;
                    databaseSv.connection.Database = singleDatabaseName;

                    // Single-file providers have no server-wide database list. They already represent the database
                    // directly, so expose the connection's own database name as the selected item.
                    Databases.Add(singleDatabaseName);
                    SelectedDatabaseName = singleDatabaseName;
                    PendingDatabaseName = singleDatabaseName;
                    LoadedDatabaseConnectionID = connection.ID;
                    ConnectedServerInfo = connectedServerInfo;
                    DatabaseCbb.SelectedItem = singleDatabaseName;
                    DatabaseCbb.IsEnabled = true;

                    // A preload failure is treated like a connect failure: the service is shut
                    // down, the connection is no longer marked as loaded and the error is shown.
                    try
                    {
                        await PreloadProviderItemsAsync(databaseSv, loadVersion);
                    }
                    catch (Exception ex)
                    {
                        ShutdownDatabaseServiceQuietly(databaseSv);
                        LoadedDatabaseConnectionID = "";
                        ConnectedServerInfo = "";
                        SetConnectionStatus(ConnectionStatus.Error, BuildConnectionErrorMessage(connection, singleDatabaseName, ex.Message));
                        RefreshDisplay();
                        SyncRawData();
                        ProviderDatabaseServiceChanged?.Invoke(this, EventArgs.Empty);
                        return;
                    }

                    if (loadVersion != DatabaseLoadVersion || SelectedConnectionID != connection.ID)
                    {
                        ShutdownDatabaseServiceQuietly(databaseSv);
                        return;
                    }

                    SetConnectionStatus(ConnectionStatus.Connected);
                    ProviderDatabaseSv = databaseSv;
                    RefreshDisplay();
                    SyncRawData();
                    ProviderDatabaseServiceChanged?.Invoke(this, EventArgs.Empty);
                    return;
                }

                Databases.Add("No database loaded");
                SelectedDatabaseName = "";
                PendingDatabaseName = "";
                // After a successful connect with no databases the connection still counts as
                // loaded, so ShowEditing does not reload it, while SelectConnectionAsync still
                // reconnects because the placeholder makes HasLoadedDatabases false.
                LoadedDatabaseConnectionID = ok ? connection.ID : "";
                DatabaseCbb.SelectedIndex = 0;
                DatabaseCbb.IsEnabled = false;

                if (ok)
                {
                    ConnectedServerInfo = connectedServerInfo;
                    SetConnectionStatus(ConnectionStatus.Connected);
                    ProviderDatabaseSv = databaseSv;
                }
                else
                {
                    ShutdownDatabaseServiceQuietly(databaseSv);
                    ConnectedServerInfo = "";
                    SetConnectionStatus(ConnectionStatus.Error, BuildConnectionErrorMessage(connection, databaseName, errorMessage));
                }

                RefreshDisplay();
                SyncRawData();
                ProviderDatabaseServiceChanged?.Invoke(this, EventArgs.Empty);
                return;
            }

            // Databases were found: the list is marked as belonging to this connection, the
            // preferred name is selected, and that database is then applied to the service before
            // it becomes the provider.
            LoadedDatabaseConnectionID = connection.ID;
            ConnectedServerInfo = connectedServerInfo;
            RestoreDatabaseSelection(databaseName);

            try
            {
                await ApplySelectedDatabaseToProviderAsync(databaseSv, loadVersion);
            }
            catch (Exception ex)
            {
                ShutdownDatabaseServiceQuietly(databaseSv);
                LoadedDatabaseConnectionID = "";
                ConnectedServerInfo = "";
                SetConnectionStatus(ConnectionStatus.Error, BuildConnectionErrorMessage(connection, SelectedDatabaseName, ex.Message));
                RefreshDisplay();
                SyncRawData();
                ProviderDatabaseServiceChanged?.Invoke(this, EventArgs.Empty);
                return;
            }

            // A slow driver call can finish after the selected connection changed or a newer load started.
            // Drop those late results.
            if (loadVersion != DatabaseLoadVersion || SelectedConnectionID != connection.ID)
            {
                ShutdownDatabaseServiceQuietly(databaseSv);
                return;
            }

            // The combo box is enabled only after the selected database was applied, so the user
            // cannot switch databases while the first one is still loading.
            DatabaseCbb.IsEnabled = true;
            SetConnectionStatus(ConnectionStatus.Connected);
            ProviderDatabaseSv = databaseSv;
            RefreshDisplay();
            SyncRawData();
            ProviderDatabaseServiceChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Setting DatabaseCbb.SelectedItem from code, as RestoreDatabaseSelection does, also
        /// reaches this handler. Placeholder entries and null are ignored, and a real name is
        /// stored and then applied to the current provider when one exists.
        /// </summary>
        private void DatabaseSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string databaseName = DatabaseCbb.SelectedItem as String;
            if (databaseName == null || databaseName == "Loading..." || databaseName == "No database loaded")
            {
                return;
            }

            SelectedDatabaseName = databaseName;
            PendingDatabaseName = databaseName;
            SyncRawData();
            RefreshDisplay();
            ApplySelectedDatabaseToCurrentProviderAsync(databaseName);
        }

        /// <summary>
        /// Returns to the None state. Raising DatabaseLoadVersion makes every in-flight load stale,
        /// and the loading flags are reset directly because those stale loads will not reset them.
        /// The status becomes Connected as a neutral value, since RenderConnectionMeta draws
        /// nothing without a connection.
        /// </summary>
        private void ClearConnection()
        {
            SelectedConnection = null;
            SelectedOption = Connections.FirstOrDefault(o => o.IsNone) ?? MetricsConnectionOption.None;
            SelectedConnectionID = "";
            SelectedDatabaseName = "";
            PendingConnectionID = "";
            PendingDatabaseName = "";
            LoadedDatabaseConnectionID = "";
            DatabaseLoadVersion++;
            IsLoadingDatabases = false;
            LoadingDatabaseConnectionID = "";
            ConnectedServerInfo = "";
            ShutdownProviderDatabaseService();
            SetConnectionStatus(ConnectionStatus.Connected);

            IsUpdatingSelection = true;
            ConnectionListBox.SelectedItem = SelectedOption;
            IsUpdatingSelection = false;

            Databases.Clear();
            Databases.Add("No database loaded");
            DatabaseCbb.SelectedIndex = 0;
            DatabaseCbb.IsEnabled = false;
            SyncRawData();
            RefreshDisplay();
        }

        /// <summary>
        /// The out parameter receives ProviderDatabaseSv even when false is returned, so callers
        /// must check the result. Checks run in order: no connection, then no database, then a
        /// missing, shut-down or disconnected service, whose message is the current status text or
        /// a built "disconnected" text.
        /// </summary>
        internal bool TryGetProviderDatabaseService(out DatabaseService databaseSv, out String message)
        {
            databaseSv = ProviderDatabaseSv;
            if (SelectedConnection == null)
            {
                message = "No connection selected";
                return false;
            }

            if (String.IsNullOrWhiteSpace(SelectedDatabaseName))
            {
                message = "No database selected";
                return false;
            }

            if (databaseSv == null || databaseSv.IsShutdown || databaseSv.IsDisconnected)
            {
                message = String.IsNullOrWhiteSpace(CurrentConnectionStatusText)
                    ? BuildConnectionErrorMessage(SelectedConnection, SelectedDatabaseName, "")
                    : CurrentConnectionStatusText;
                return false;
            }

            message = "";
            return true;
        }

        /// <summary>
        /// Writes the selected database onto the service and its connection, reloads data through
        /// the service queue unless the load became stale, then preloads items. A blank selection
        /// leaves the service untouched and skips the preload.
        /// </summary>
        private async Task ApplySelectedDatabaseToProviderAsync(DatabaseService databaseSv, int loadVersion)
        {
            if (String.IsNullOrWhiteSpace(SelectedDatabaseName))
            {
                return;
            }

            databaseSv.DatabaseName = SelectedDatabaseName;
            databaseSv.connection.Database = SelectedDatabaseName;
            await databaseSv.Queue.Enqueue(() =>
            {
                if (loadVersion != DatabaseLoadVersion)
                {
                    return;
                }

                databaseSv.ReloadData();
            });
            await PreloadProviderItemsAsync(databaseSv, loadVersion);
        }

        /// <summary>
        /// Switches the live provider to another database picked by the user. It captures
        /// DatabaseLoadVersion without raising it, so the switch does not cancel anything, but its
        /// result is ignored when a newer load started or the provider was replaced. Listeners are
        /// notified both when the loading status starts and when it ends.
        /// </summary>
        private async Task ApplySelectedDatabaseToCurrentProviderAsync(String databaseName)
        {
            if (ProviderDatabaseSv == null || SelectedConnection == null)
            {
                return;
            }

            DatabaseService databaseSv = ProviderDatabaseSv;
            int loadVersion = DatabaseLoadVersion;

            SetConnectionStatus(ConnectionStatus.Loading, Localizer.Localized("Collecting_database_information_dots"));
            RenderConnectionMeta();
            ProviderDatabaseServiceChanged?.Invoke(this, EventArgs.Empty);

            try
            {
                databaseSv.DatabaseName = databaseName;
                databaseSv.connection.Database = databaseName;
                await databaseSv.Queue.Enqueue(() =>
                {
                    if (loadVersion != DatabaseLoadVersion)
                    {
                        return;
                    }

                    databaseSv.ReloadData();
                });
                await PreloadProviderItemsAsync(databaseSv, loadVersion);

                if (loadVersion != DatabaseLoadVersion || ProviderDatabaseSv != databaseSv)
                {
                    return;
                }

                SetConnectionStatus(ConnectionStatus.Connected);
            }
            catch (Exception ex)
            {
                if (loadVersion != DatabaseLoadVersion || ProviderDatabaseSv != databaseSv)
                {
                    return;
                }

                SetConnectionStatus(ConnectionStatus.Error, ex.Message);
            }

            RefreshDisplay();
            ProviderDatabaseServiceChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The field is set to null before the shutdown so listeners notified afterwards see that
        /// no provider is available.
        /// </summary>
        private void ShutdownProviderDatabaseService()
        {
            DatabaseService oldService = ProviderDatabaseSv;
            if (oldService == null)
            {
                return;
            }

            ProviderDatabaseSv = null;
            ShutdownDatabaseServiceQuietly(oldService);
            ProviderDatabaseServiceChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Called by the owning view to release the connection. Raising the version makes in-flight
        /// loads stale, so they shut down the services they are still creating.
        /// </summary>
        internal void ShutdownProviderDatabaseServiceFromOwner()
        {
            DatabaseLoadVersion++;
            IsLoadingDatabases = false;
            LoadingDatabaseConnectionID = "";
            ShutdownProviderDatabaseService();
        }

        /// <summary>
        /// Shutdown exceptions are logged and swallowed, so cleanup on error and stale paths never
        /// throws over the original outcome.
        /// </summary>
        private static void ShutdownDatabaseServiceQuietly(DatabaseService databaseSv)
        {
            if (databaseSv == null)
            {
                return;
            }

            try
            {
                databaseSv.Shutdown();
            }
            catch (Exception ex)
            {
                AppDelegate.Logger("Metrics connection database service shutdown failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs on the service queue after any reload queued earlier. It skips work when no
        /// database is set or the load became stale, and stores the chosen schema on the service
        /// before loading items so SelectedSchemaName reports it.
        /// </summary>
        private async Task PreloadProviderItemsAsync(DatabaseService databaseSv, int loadVersion)
        {
            if (String.IsNullOrWhiteSpace(databaseSv.DatabaseName))
            {
                return;
            }

            await databaseSv.Queue.Enqueue(() =>
            {
                if (loadVersion != DatabaseLoadVersion)
                {
                    return;
                }

                // Load items with an explicit schema rather than none.
                String schemaName = ResolveInitialProviderSchema(databaseSv);
                databaseSv.SchemaName = schemaName;
                databaseSv.LoadItems(databaseSv.DatabaseName, schemaName, databaseSv.connection.IsLazyLoadData());
            });
        }

        /// <summary>
        /// Chooses a schema in this order: the connection's configured schema, then the service's
        /// current schema, each only if listed; then the most recent schema for this database,
        /// accepted even when no schemas are listed; then the driver default if listed; then the
        /// first non-blank listed schema; else "". Example: PostgreSQL with schemas ["audit",
        /// "public"] and nothing configured or recent gives "public".
        /// </summary>
        private static String ResolveInitialProviderSchema(DatabaseService databaseSv)
        {
            List<String> schemas = databaseSv.Schemas;
            Connection connection = databaseSv.connection;
            String configuredSchema = connection.Schema;
            if (configuredSchema != null && !String.IsNullOrWhiteSpace(configuredSchema) && schemas.Contains(configuredSchema))
            {
                return configuredSchema;
            }

            if (!String.IsNullOrWhiteSpace(databaseSv.SchemaName) && schemas.Contains(databaseSv.SchemaName))
            {
                return databaseSv.SchemaName;
            }

            String recentSchema = ResolveRecentProviderSchema(databaseSv);
            if (!String.IsNullOrWhiteSpace(recentSchema) && (schemas.Count == 0 || schemas.Contains(recentSchema)))
            {
                return recentSchema;
            }

            String defaultSchema = connection.Driver() switch
            {
                SQLDriver.PostgreSQL or SQLDriver.Greenplum => "public",
                SQLDriver.MicrosoftSQLServer => "dbo",
                SQLDriver.DuckDB => "main",
                SQLDriver.DynamoDB => "tables",
                _ => ""
            };

            if (!String.IsNullOrWhiteSpace(defaultSchema) && schemas.Contains(defaultSchema))
            {
                return defaultSchema;
            }

            return schemas.FirstOrDefault(schema => !String.IsNullOrWhiteSpace(schema)) ?? "";
        }

        /// <summary>
        /// Recent entries have the form "database.schema"; the first entry starting with the
        /// current database name plus a dot gives the rest. Example: DatabaseName "shop" with
        /// entries ["crm.public", "shop.sales"] gives "sales"; "shop.a.b" would give "a.b".
        /// </summary>
        private static String ResolveRecentProviderSchema(DatabaseService databaseSv)
        {
            if (String.IsNullOrWhiteSpace(databaseSv.DatabaseName) || databaseSv.connection.RecentlySchema == null)
            {
                return "";
            }

            String databasePrefix = databaseSv.DatabaseName + ".";
            foreach (object recentSchema in databaseSv.connection.RecentlySchema)
            {
                String schemaKey = recentSchema?.ToString() ?? "";
                if (schemaKey.StartsWith(databasePrefix))
                {
                    String schemaName = schemaKey.Substring(databasePrefix.Length);
                    if (!String.IsNullOrWhiteSpace(schemaName))
                    {
                        return schemaName;
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// True only when the list holds at least one entry and neither placeholder string, which
        /// means the names came from a completed load.
        /// </summary>
        private bool HasLoadedDatabases()
        {
            return Databases.Count > 0 && !Databases.Contains("Loading...") && !Databases.Contains("No database loaded");
        }

        /// <summary>
        /// Only SQLite and DuckDB count as single-file here; they get the direct database name
        /// instead of a server-wide list.
        /// </summary>
        private static bool IsSingleFileDatabaseConnection(Connection connection)
        {
            SQLDriver driver = connection.Driver();
            return driver == SQLDriver.SQLite || driver == SQLDriver.DuckDB;
        }

        /// <summary>
        /// Builds the Connection used by the provider service: a copy of the raw settings with the
        /// resolved database name, plus the password and key values copied as properties after
        /// InitData. ShouldSave is false, and WindowMode carries this canvas object's ID.
        /// </summary>
        private Connection CreateRuntimeConnectionSnapshot(Connection connection, String databaseName)
        {
            Dictionary<string, object> raw = CloneRuntimeRaw(connection);
            String providerDatabaseName = ResolveProviderDatabaseName(connection, databaseName);
            if (!String.IsNullOrWhiteSpace(providerDatabaseName))
            {
                raw["DatabaseName"] = providerDatabaseName;
            }

            Connection connectionSnapshot = new Connection();
            connectionSnapshot.InitData(raw, connection.SourceID);
            connectionSnapshot.DatabasePassword = connection.DatabasePassword;
            connectionSnapshot.ServerPassword = connection.ServerPassword;
            connectionSnapshot.PrivateKeyPass = connection.PrivateKeyPass;
            connectionSnapshot.PrivateKeyData = connection.PrivateKeyData;
            connectionSnapshot.SafeMode = connection.SafeMode;
            connectionSnapshot.AdvancedSafeMode = connection.AdvancedSafeMode;
            connectionSnapshot.TlsKeyPassword = connection.TlsKeyPassword;
            connectionSnapshot.ShouldSave = false;
            connectionSnapshot.WindowMode = "metrics:" + MObject.ID;
            return connectionSnapshot;
        }

        /// <summary>
        /// Starts from a copy of Raw, or from BuildRaw when Raw is empty, then overwrites identity
        /// fields and replaces collection values with new collections, so the snapshot and the
        /// source do not share those lists and dictionaries at the top level. ItemGroups are copied
        /// deeply through CloneRuntimeRawValue.
        /// </summary>
        private static Dictionary<string, object> CloneRuntimeRaw(Connection connection)
        {
            Dictionary<string, object> raw = connection.Raw.Count > 0
                ? new Dictionary<string, object>(connection.Raw)
                : connection.BuildRaw();
            raw["ID"] = connection.ID;
            raw["GroupID"] = connection.GroupID;
            raw["ConnectionName"] = connection.Name;
            raw["TlsKeyPaths"] = new List<object>(connection.TlsKeyPaths);
            raw["RecentlySchema"] = new List<object>(connection.RecentlySchema);
            raw["Favorites"] = new Dictionary<string, object>(connection.Favorites);
            raw["RecentUsedBackupOptions"] = new List<object>(connection.RecentUsedBackupOptions);
            raw["RecentUsedRestoreOptions"] = new List<object>(connection.RecentUsedRestoreOptions);
            raw["OtherOptions"] = new List<object>(connection.OtherOptions);
            raw["ItemGroups"] = connection.ItemGroups.Select(CloneRuntimeRawValue).ToList();
            raw["SectionStates"] = connection.SectionStates.ToDictionary(pair => pair.Key, pair => (object)pair.Value);
            return raw;
        }

        /// <summary>
        /// Recursively copies nested Dictionary&lt;string, object&gt; and List&lt;object&gt;
        /// values; any other value is returned as the same object.
        /// </summary>
        private static object CloneRuntimeRawValue(object value)
        {
            if (value is Dictionary<string, object> values)
            {
                return values.ToDictionary(pair => pair.Key, pair => CloneRuntimeRawValue(pair.Value));
            }
            if (value is List<object> items)
            {
                return items.Select(CloneRuntimeRawValue).ToList();
            }
            return value;
        }
        /// <summary>
        /// Builds the coordinator key for SSH connections; other connections return "". It combines
        /// tunnel host, port, user and key choice, the private key name with a SHA-256 hash of the
        /// key data, and the driver, database endpoint, user, socket flag and type. Hosts are
        /// trimmed and lower-cased, so "DB.Local" and "db.local" give the same key.
        /// </summary>
        private static String BuildTransportSignature(Connection connection)
        {
            if (connection.IsOverSSH != 1)
            {
                return "";
            }

            String PrivateKeySignature = connection.IsUserPrivateKey == 1
                                       ? NormalizeSignatureValue(connection.PrivateKeyName) + ":" + HashSignatureValue(connection.PrivateKeyData)
                                       : "";
            String[] Parts = new[]
            {
                "ssh",
                NormalizeHost(connection.GetTrimmedServerHost()),
                NormalizeServerPort(connection.GetTrimmedServerPort()),
                NormalizeSignatureValue(connection.GetTrimmedServerUser()),
                connection.IsUserPrivateKey.ToString(),
                PrivateKeySignature,
                connection.Driver().ToString(),
                connection.DriverVersion.ToString(),
                NormalizeHost(connection.GetTrimmedDatabaseHost()),
                connection.GetDatabasePort().ToString(),
                NormalizeSignatureValue(connection.GetTrimmedDatabaseUser()),
                connection.UseSock.ToString(),
                NormalizeSignatureValue(connection.DatabaseType)
            };

            // Each part is Base64-encoded before joining, and Base64 output never contains the
            // separator character, so values containing it cannot make two different part lists
            // produce the same key.
            return String.Join("\u001F", Parts.Select(EscapeSignatureValue));
        }

        private static String NormalizeHost(String value)
        {
            return (value ?? "").Trim().ToLowerInvariant();
        }

        private static String NormalizeSignatureValue(String value)
        {
            return (value ?? "").Trim();
        }

        /// <summary>
        /// A blank SSH port becomes "22", the standard SSH port, so an empty port and an explicit
        /// 22 produce the same signature.
        /// </summary>
        private static String NormalizeServerPort(String value)
        {
            String port = NormalizeSignatureValue(value);
            return String.IsNullOrWhiteSpace(port) ? "22" : port;
        }

        private static String EscapeSignatureValue(String value)
        {
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value ?? ""));
        }

        /// <summary>
        /// Only the Base64 SHA-256 digest of the key data goes into the signature; blank data gives
        /// "".
        /// </summary>
        private static String HashSignatureValue(String value)
        {
            if (String.IsNullOrWhiteSpace(value))
            {
                return "";
            }

            using var sha256 = System.Security.Cryptography.SHA256.Create();
            return Convert.ToBase64String(sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value)));
        }

        /// <summary>
        /// For SQLite and DuckDB the name is the first non-blank, trimmed value of Database,
        /// DatabaseHost, Detail, the requested name and the connection Name. For other drivers a
        /// non-blank requested name wins, otherwise the connection's Database is used unchanged.
        /// </summary>
        private static String ResolveProviderDatabaseName(Connection connection, String databaseName)
        {
            if (IsSingleFileDatabaseConnection(connection))
            {
                // File-backed SQLite/DuckDB connections treat the file path as the "database" and do not expose a
                // server-wide database list. Preserve the canonical connection database.
                return FirstNonEmpty(
                    connection.Database,
                    connection.DatabaseHost,
                    connection.Detail,
                    databaseName,
                    connection.Name);
            }

            return String.IsNullOrWhiteSpace(databaseName) ? connection.Database : databaseName;
        }

        /// <summary>
        /// Same fallback order as ResolveProviderDatabaseName for single-file connections, but the
        /// name already set on the service comes first.
        /// </summary>
        private static String ResolveSingleFileDatabaseName(Connection connection, DatabaseService databaseSv, String databaseName)
        {
            return FirstNonEmpty(
                databaseSv.DatabaseName,
                connection.Database,
                connection.DatabaseHost,
                connection.Detail,
                databaseName,
                connection.Name);
        }

        /// <summary>
        /// Returns the first value that is not null or whitespace, trimmed; "" when every value is
        /// blank or none are passed.
        /// </summary>
        private static String FirstNonEmpty(params String[] values)
        {
            foreach (String value in values)
            {
                if (!String.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return "";
        }

        /// <summary>
        /// Picks the database to select once real names are loaded: the argument, then
        /// SelectedDatabaseName, then PendingDatabaseName, then the connection's Database, and the
        /// first listed name when the choice is blank or absent. Example: only Database "orders"
        /// set and list ["hr", "orders"] gives "orders"; with "orders" missing it gives "hr".
        /// </summary>
        private void RestoreDatabaseSelection(String databaseName = "")
        {
            if (!HasLoadedDatabases() || SelectedConnection == null)
            {
                return;
            }

            String preferredDatabase = !String.IsNullOrWhiteSpace(databaseName) ? databaseName : SelectedDatabaseName;
            if (String.IsNullOrWhiteSpace(preferredDatabase))
            {
                preferredDatabase = PendingDatabaseName;
            }
            if (String.IsNullOrWhiteSpace(preferredDatabase))
            {
                preferredDatabase = SelectedConnection.Database;
            }
            if (String.IsNullOrWhiteSpace(preferredDatabase) || !Databases.Contains(preferredDatabase))
            {
                preferredDatabase = Databases[0];
            }

            SelectedDatabaseName = preferredDatabase;
            PendingDatabaseName = preferredDatabase;
            DatabaseCbb.SelectedItem = preferredDatabase;
        }

        /// <summary>
        /// Writes the current selection into MObject.Raw under fixed keys, with "Connection" as the
        /// label when nothing is selected. Without a provider, the schema written is whatever Raw
        /// already held. The "database_name" key is removed, so only "database" carries the name.
        /// </summary>
        private void SyncRawData()
        {
            MObject.Label = SelectedConnection?.Name ?? "Connection";
            MObject.Raw["label"] = MObject.Label;
            MObject.Raw["type"] = "connection";
            MObject.Raw["connection_id"] = SelectedConnectionID;
            MObject.Raw["database"] = SelectedDatabaseName;
            MObject.Raw["schema"] = SelectedSchemaName;
            MObject.Raw["event_type"] = "none";
            MObject.Raw["refresh_rate"] = 3;
            MObject.Raw.Remove("database_name");
        }

        /// <summary>
        /// A missing key or a null value both give "".
        /// </summary>
        private String ReadRawString(string key)
        {
            return MObject.Raw.TryGetValue(key, out object value) ? value?.ToString() ?? "" : "";
        }

        /// <summary>
        /// The key uses "local" when no source ID is given. The selected connection and the
        /// provider's connection are separate objects, because the provider runs on a copy, so each
        /// is matched and updated on its own; only a change to the selected connection triggers a
        /// redraw.
        /// </summary>
        internal void RefreshConnectionStatusColor(String connectionID, String statusColor, int colorIndex, Connection sourceConnection = null, String sourceID = null)
        {
            ConnectionItemKey key = new ConnectionItemKey(String.IsNullOrEmpty(sourceID) ? "local" : sourceID, connectionID);
            // When the physical connection model is given, only that model is updated;
            // otherwise connections are matched by key.
            bool UpdatedSelectedConnection = SelectedConnection != null && (sourceConnection != null ? ReferenceEquals(SelectedConnection, sourceConnection) : SelectedConnection.Key == key);
            if (UpdatedSelectedConnection)
            {
                SelectedConnection.UpdateStatusColor(statusColor, colorIndex);
            }

            Connection SelectedProviderConnection = ProviderDatabaseSv?.connection;
            if (SelectedProviderConnection != null && (sourceConnection != null ? ReferenceEquals(SelectedProviderConnection, sourceConnection) : SelectedProviderConnection.Key == key))
            {
                SelectedProviderConnection.UpdateStatusColor(statusColor, colorIndex);
            }

            if (UpdatedSelectedConnection)
            {
                RefreshDisplay();
            }
        }

        /// <summary>
        /// Both the selected connection and the provider's copy reload their theme, then the view
        /// is redrawn with the new colours.
        /// </summary>
        internal void ReloadConnectionTheme()
        {
            SelectedConnection?.ReloadTheme();
            ProviderDatabaseSv?.connection.ReloadTheme();
            RefreshDisplay();
        }

        /// <summary>
        /// The selector row is always updated; the detail area switches between the empty state and
        /// the selected state, which shows logo, name, tag, detail text and the status line.
        /// </summary>
        private void RefreshDisplay()
        {
            RefreshSelectorDisplay();
            if (SelectedConnection == null)
            {
                EmptyState.Visibility = Visibility.Visible;
                SelectedState.Visibility = Visibility.Collapsed;
                return;
            }

            EmptyState.Visibility = Visibility.Collapsed;
            SelectedState.Visibility = Visibility.Visible;
            SelectedDriverLogo.Source = LogoFor(SelectedConnection);
            ConnectionNameRun.Text = SelectedConnection.Name;
            // A blank tag shows nothing; otherwise the tag appears in parentheses after a space.
            ConnectionTagRun.Text = String.IsNullOrWhiteSpace(SelectedConnection.Tag) ? "" : " (" + SelectedConnection.Tag + ")";
            ConnectionTagRun.Foreground = SelectedConnection.TagColor;
            ConnectionDetail.Text = SelectedConnection.Detail;
            RenderConnectionMeta();
        }

        /// <summary>
        /// Only stores the status; callers must call RefreshDisplay or RenderConnectionMeta
        /// afterwards for it to appear.
        /// </summary>
        private void SetConnectionStatus(ConnectionStatus status, string message = "")
        {
            CurrentConnectionStatus = status;
            CurrentConnectionStatusText = message;
        }

        /// <summary>
        /// Draws the status line under the connection. Loading and error states show the status
        /// text, the connected state shows the summary from BuildConnectionMeta, and the tooltip
        /// always repeats the shown text. Nothing is drawn without a selected connection.
        /// </summary>
        private void RenderConnectionMeta()
        {
            if (SelectedConnection == null)
            {
                return;
            }

            switch (CurrentConnectionStatus)
            {
                case ConnectionStatus.Loading:
                    ConnectionMetaBorder.Background = ColorUtils.GetColor(SelectedConnection.StatusBackground);
                    ConnectionMeta.Foreground = ColorUtils.GetColor(SelectedConnection.StatusColor);
                    ConnectionMeta.Text = BuildConnectionStatusText(SelectedConnection, CurrentConnectionStatusText);
                    break;
                case ConnectionStatus.Error:
                    // Errors use the error background and white text so they stand out
                    // regardless of the configured status colours.
                    ConnectionMetaBorder.SetResourceReference(Border.BackgroundProperty, "AppConnectionStatusErrorBackgroundBrush");
                    ConnectionMeta.Foreground = Brushes.White;
                    ConnectionMeta.Text = BuildConnectionStatusText(SelectedConnection, CurrentConnectionStatusText);
                    break;
                default:
                    ConnectionMetaBorder.Background = ColorUtils.GetColor(SelectedConnection.StatusBackground);
                    ConnectionMeta.Foreground = ColorUtils.GetColor(SelectedConnection.StatusColor);
                    ConnectionMeta.Text = BuildConnectionMeta(SelectedConnection);
                    break;
            }

            ConnectionMetaBorder.ToolTip = ConnectionMeta.Text;
        }

        /// <summary>
        /// Falls back to the option matching the selected connection and then to None; the None
        /// option shows its own icon in place of a driver logo.
        /// </summary>
        private void RefreshSelectorDisplay()
        {
            MetricsConnectionOption option = SelectedOption;
            if (option == null && SelectedConnection != null)
            {
                option = Connections.FirstOrDefault(o => o.ID == SelectedConnection.ID);
            }
            if (option == null)
            {
                option = MetricsConnectionOption.None;
            }

            Connection connection = option.Connection;
            SelectorDriverLogo.Visibility = connection == null ? Visibility.Collapsed : Visibility.Visible;
            SelectorNoneIcon.Visibility = connection == null ? Visibility.Visible : Visibility.Collapsed;
            SelectorDriverLogo.Source = connection == null ? null : LogoFor(connection);
            SelectorNameRun.Text = option.Name;
            SelectorTagRun.Text = option.TagDisplay;
            SelectorTagRun.Foreground = option.TagColor;
            SelectorDetail.Text = option.Detail;
        }

        /// <summary>
        /// If building the image from LogoPath throws, for example on an empty or malformed path,
        /// the driver's built-in logo is used.
        /// </summary>
        private static ImageSource LogoFor(Connection connection)
        {
            try
            {
                return new BitmapImage(new Uri(connection.LogoPath, UriKind.RelativeOrAbsolute));
            }
            catch
            {
                return SQLDriverUtils.Logo(connection.Driver());
            }
        }

        /// <summary>
        /// Joins server info, name and database with "  :  ", behind the upper-cased tag. Example:
        /// tag "prod", server info "S", name "Main", database "shop" gives "PROD  |  S  :  Main  :
        /// shop". Without server info the driver's display name is used, and LibSQL connections
        /// omit the database.
        /// </summary>
        private String BuildConnectionMeta(Connection connection)
        {
            String prefix = String.IsNullOrWhiteSpace(connection.Tag) ? "" : connection.Tag.ToUpperInvariant() + "  |  ";
            List<String> pieces = new List<String>();
            String serverInfo = String.IsNullOrWhiteSpace(ConnectedServerInfo) ? SQLDriverUtils.DisplayName(connection.Driver()) : ConnectedServerInfo;
            if (!String.IsNullOrWhiteSpace(serverInfo))
            {
                pieces.Add(serverInfo);
            }
            if (!String.IsNullOrWhiteSpace(connection.Name))
            {
                pieces.Add(connection.Name);
            }
            if (!String.IsNullOrWhiteSpace(SelectedDatabaseName) && connection.Driver() != SQLDriver.LibSQL)
            {
                pieces.Add(SelectedDatabaseName);
            }
            return prefix + String.Join("  :  ", pieces);
        }

        /// <summary>
        /// Asks the connected database for its server description and appends " : SSH" for
        /// tunnelled connections; a blank description stays blank.
        /// </summary>
        private static String BuildConnectedServerInfo(DatabaseService databaseSv, Connection connection)
        {
            String serverInfo = databaseSv.database?.ServerInfo() ?? "";
            if (connection.IsOverSSH == 1 && !String.IsNullOrWhiteSpace(serverInfo))
            {
                serverInfo += " : SSH";
            }

            return serverInfo;
        }

        /// <summary>
        /// A blank message is replaced by the "disconnected" text from BuildConnectionErrorMessage;
        /// the tag prefix matches BuildConnectionMeta.
        /// </summary>
        private String BuildConnectionStatusText(Connection connection, String message)
        {
            String prefix = String.IsNullOrWhiteSpace(connection.Tag) ? "" : connection.Tag.ToUpperInvariant() + "  |  ";
            String statusText = String.IsNullOrWhiteSpace(message) ? BuildConnectionErrorMessage(connection, SelectedDatabaseName) : message.Trim();
            return prefix + statusText;
        }

        /// <summary>
        /// A non-blank error message wins, trimmed. Otherwise the database name comes from the
        /// argument, SelectedDatabaseName, PendingDatabaseName or the connection's Database, in
        /// that order. Example: all blank except Database "orders" gives "Database 'orders' is
        /// disconnected"; with none set it gives "Connection is disconnected".
        /// </summary>
        private String BuildConnectionErrorMessage(Connection connection, String databaseName, String errorMessage = "")
        {
            if (!String.IsNullOrWhiteSpace(errorMessage))
            {
                return errorMessage.Trim();
            }

            String selectedDatabaseName = databaseName;
            if (String.IsNullOrWhiteSpace(selectedDatabaseName))
            {
                selectedDatabaseName = SelectedDatabaseName;
            }
            if (String.IsNullOrWhiteSpace(selectedDatabaseName))
            {
                selectedDatabaseName = PendingDatabaseName;
            }
            if (String.IsNullOrWhiteSpace(selectedDatabaseName))
            {
                selectedDatabaseName = connection.Database;
            }
            if (!String.IsNullOrWhiteSpace(selectedDatabaseName))
            {
                return "Database '" + selectedDatabaseName + "' is disconnected";
            }

            return "Connection is disconnected";
        }

        private void OkClick(object sender, RoutedEventArgs e)
        {
            CloseEditing();
        }

        /// <summary>
        /// Finds the enclosing FlowCanvasItem and FlowCanvas by walking up the visual tree; the
        /// item is removed only when both are found.
        /// </summary>
        private void DeleteClicked(object sender, RoutedEventArgs e)
        {
            CloseEditing();
            FlowCanvasItem item = ViewUtils.VisualUpwardSearch<FlowCanvasItem>(this);
            if (item != null)
            {
                FlowCanvas flowCanvas = ViewUtils.VisualUpwardSearch<FlowCanvas>(this);
                if (flowCanvas != null)
                {
                    flowCanvas.RemoveItem(item);
                }
            }
        }

        /// <summary>
        /// Places the edit popup 10 units right of the control, or to its left when it would pass
        /// the screen width. Offsets are divided by the screen scaling ratio. Example: control at X
        /// 1500, width 200, popup 300 on a 1920-wide area gives 2010 &gt; 1920, so it opens to the
        /// left. Without a window the offset is not scaled.
        /// </summary>
        public CustomPopupPlacement[] PopupPlacement(Size popupSize, Size targetSize, Point offset)
        {
            Window mainWin = Window.GetWindow(this);
            if (mainWin != null)
            {
                Rect screen = ScreenUtils.WorkingAreaAt(new Point(mainWin.Left, mainWin.Top));
                double ratio = ScreenUtils.ScreenScaling().Item1;
                Point controlPoint = Container.PointToScreen(new Point());

                if (controlPoint.X + this.ActualWidth + EditPopup.Width + 10 > screen.Width)
                {
                    CustomPopupPlacement placement1 = new CustomPopupPlacement(new Point(-(EditPopup.Width + 10) / ratio, 0), PopupPrimaryAxis.Horizontal);
                    return [placement1];
                }

                CustomPopupPlacement placement = new CustomPopupPlacement(new Point((this.ActualWidth + 10) / ratio, 0), PopupPrimaryAxis.Horizontal);
                return [placement];
            }

            CustomPopupPlacement customPlacement = new CustomPopupPlacement(new Point(this.ActualWidth + 10, 0), PopupPrimaryAxis.Horizontal);
            return [customPlacement];
        }

        /// <summary>
        /// Marking the routed scroll event handled stops it from bubbling to parent scroll handlers
        /// such as the canvas.
        /// </summary>
        private void DataScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Connected also serves as the neutral value after ClearConnection; Loading and Error make
        /// RenderConnectionMeta show the status text instead of the summary.
        /// </summary>
        private enum ConnectionStatus
        {
            Connected,
            Loading,
            Error,
        }
    }
}
