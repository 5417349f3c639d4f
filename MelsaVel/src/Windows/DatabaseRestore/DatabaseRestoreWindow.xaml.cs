/*
 * Shows saved connections in a searchable tree and restores a chosen file into a database of the
 * selected connection. Choosing a connection creates or reuses a cached DatabaseService, whose
 * databases, tool versions and restore options fill the right-hand panel. The restore itself runs
 * on a background task, and its log goes to a ProcessLogWindow. The connection tree comes from a
 * revisioned snapshot stored in ConnectionGroups; LoadConnections then rebuilds a filtered copy of
 * it for display. ClearContent must detach the option handlers before it empties the panel, and
 * ReloadContent attaches them again only after refilling it, so that filling the controls never
 * writes back into the connection's remembered settings.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Service.ConnectionSources;
using MelsaVel.Source.Windows;
using MelsaVel.Source.Windows.DatabaseBackup;
using MelsaVel.Source.Windows.Sync;
using MelsaVel.Source.Windows.Workspace;
using MelsaVel.Source.Windows.Components;
using MelsaVel.Source.Windows.Workspace.Control;
using Task = System.Threading.Tasks.Task;

namespace MelsaVel.Source.Windows.DatabaseRestore
{
    public partial class DatabaseRestoreWindow : Window
    {
        

        /// <summary>
        /// Service for the connection selected in the tree. It is null while nothing usable is
        /// selected or while that connection's service is still initializing, and every option
        /// handler checks it before use.
        /// </summary>
        private DatabaseService CurrentDatabaseSv;
        /// <summary>
        /// Display names taken from the keys of the driver's VersionsSupported dictionary.
        /// GetVersion maps the selected name back to its value.
        /// </summary>
        public ObservableCollection<string> DriverSQLVersionSource { get; } = [];
        /// <summary>
        /// Items of the restore-option picker. ReloadContent always puts the "Add_option" header
        /// item, tagged with a string, at index 0.
        /// </summary>
        public ObservableCollection<ComboBoxItem> DumpOptionSource { get; } = [];
        /// <summary>
        /// Cache with one service per connection key. An entry is added only after Init succeeded,
        /// and it is kept for the life of the window; OnClosing saves the connection of each entry.
        /// </summary>
        private readonly Dictionary<ConnectionItemKey, DatabaseService> DatabaseServices = [];
        /// <summary>
        /// Keys whose service is being initialized. ConnectionListSelectionChanged returns early
        /// for these keys, so clicking the same connection again does not start a second Init.
        /// </summary>
        private readonly List<ConnectionItemKey> ProcessingDatabaseServices = [];

        /// <summary>
        /// Top-level items of the last applied snapshot: sections, groups, connections and
        /// placeholders. FilterConnections builds the shown tree from it as new section and group
        /// copies that reuse the same Connection objects.
        /// </summary>
        private readonly List<object> ConnectionGroups = [];
        private readonly ConnectionTreeReorderController connectionTreeReorderController;
        /// <summary>
        /// Revision of the last applied snapshot. Older snapshots are ignored, and the reorder
        /// controller reads this value through a getter.
        /// </summary>
        private long connectionListRevision;
        /// <summary>
        /// Set while LoadConnections swaps the tree's ItemsSource, so the selection events raised
        /// by the swap do not clear and reload the panel.
        /// </summary>
        private bool isReloadingConnectionList;
        /// <summary>
        /// Set by the database search box so that the next ReloadDatabases selects the first match
        /// instead of keeping the previous selection. ReloadDatabases clears it again.
        /// </summary>
        private bool IsSearching;
        public DatabaseRestoreWindow()
        {
            InitializeComponent();
            // The controller allows dragging only while the connection search box is empty,
            // because a filtered tree is not the full list. It reads the current revision and
            // calls ReloadConnectionListSnapshot after a reorder.
            connectionTreeReorderController = new(
                this,
                ConnectionListTree,
                ConnectionDragOverlay,
                () => string.IsNullOrEmpty(ConnSearchTextBox.Text),
                () => connectionListRevision,
                ReloadConnectionListSnapshot);
            Loaded += RestoreWindowLoaded;
            Unloaded += RestoreWindowUnloaded;
            // InitDataAsync is async void and is not awaited. The constructor returns at once, and
            // the tree fills later, when the background load completes.
            InitDataAsync();
            ConnSearchTextBox.TextChanged += SearchForConnection;
            DBSearchTextBox.TextChanged += SearchForDatabase;

        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // Applied here because the native window handle exists by the time OnSourceInitialized
            // runs.
            WindowNativeFrame.SetMinimumContentSize(this, 700, 400);
        }

        private void RestoreWindowLoaded(object sender, RoutedEventArgs e)
        {
            // The handler removes itself, so ConnectionsChanged is subscribed only once even if
            // Loaded is raised again.
            Loaded -= RestoreWindowLoaded;
            ConnectionService.ConnectionsChanged += OnConnectionListFilesChangedForRestore;
        }

        private void RestoreWindowUnloaded(object sender, RoutedEventArgs e)
        {
            // Detaches every handler attached in the constructor, in Loaded and in ReloadContent,
            // including the handler on ConnectionService's event. That event is raised from
            // outside this window, so leaving the handler attached would keep the unloaded window
            // referenced.
            connectionTreeReorderController.Dispose();
            DriverSQLVersion.SelectionChanged -= DriverSQLVersionChanged;
            DumpOption.SelectionChanged -= DumpOptionSelectionChanged;
            DumpOptionFied.TokenFieldChanged -= DumpOptionChanged;
            ConnSearchTextBox.TextChanged -= SearchForConnection;
            DBSearchTextBox.TextChanged -= SearchForDatabase;
            ConnectionService.ConnectionsChanged -= OnConnectionListFilesChangedForRestore;
        }

        private void OnConnectionListFilesChangedForRestore(object sender, EventArgs e)
        {
            // Any drag in progress is cancelled before the tree items it refers to are replaced.
            connectionTreeReorderController.Cancel();
            ApplyConnectionListSnapshot(ConnectionService.GetConnectionListSnapshotForUi());
            LoadConnections();
        }

        /// <summary>
        /// Callback handed to the reorder controller. It runs the same three steps as the change
        /// handler: cancel, apply a fresh snapshot, rebuild the tree.
        /// </summary>
        private void ReloadConnectionListSnapshot()
        {
            connectionTreeReorderController.Cancel();
            ApplyConnectionListSnapshot(ConnectionService.GetConnectionListSnapshotForUi());
            LoadConnections();
        }

        private void ApplyConnectionListSnapshot(ConnectionListSnapshot snapshot)
        {
            // Stale snapshots are dropped. For example, with revision 5 applied, a revision-4
            // snapshot from a slow background load is ignored, while a second snapshot with
            // revision 5 is applied again.
            if (snapshot.Revision < connectionListRevision) return;
            connectionListRevision = snapshot.Revision;
            ConnectionGroups.Clear();
            ConnectionGroups.AddRange(snapshot.Roots);
        }        
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Saves each cached connection, which holds the driver name and restore options the
            // handlers remembered. A connection that was never selected has no service here, so it
            // is not saved.
            foreach (var item in DatabaseServices)
            {
                item.Value.connection.Save();
            }
            base.OnClosing(e);
        }

        private async void InitDataAsync()
        {
            ConnectionListSnapshot snapshot = null;
            // The snapshot loads on the thread pool and is captured by the closure; the code after
            // the await applies it on the UI thread.
            await Task.Run(() =>
            {
                snapshot = ConnectionService.LoadConnectionListSnapshot();
            });
            // A null snapshot leaves ConnectionGroups unchanged, but LoadConnections still runs,
            // so the tree gets whatever items are present.
            if (snapshot != null) ApplyConnectionListSnapshot(snapshot);
            LoadConnections();
        }

        private void ViewDidLoad(object sender, RoutedEventArgs e)
        {
            ConnectionListTree.Focus();
        }

        private async void ConnectionListSelectionChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Ignores selection changes raised while LoadConnections replaces the tree's items.
            if (isReloadingConnectionList) return;
            // The panel is cleared before anything else. Selecting a group, or a connection whose
            // service is still loading, therefore leaves the panel empty and disabled.
            ClearContent();
            CurrentDatabaseSv = null;
            var conn = ConnectionForAction();
            if (conn != null)
            {
                if (string.IsNullOrEmpty(conn.ID)) return;

                var connKey = conn.Key;
                if (DatabaseServices.ContainsKey(connKey))
                {
                    CurrentDatabaseSv = DatabaseServices[connKey];
                    ReloadContent();
                }
                else
                {
                    // Another selection is already initializing this key. That earlier call shows
                    // the content itself if this connection is still selected when it finishes.
                    if (ProcessingDatabaseServices.Contains(connKey)) return;
                    var sv = new DatabaseService(conn);
                    var ok = false;
                    ProcessingDatabaseServices.Add(connKey);
                    // Init runs through the service's Queue and is awaited, and ok is set inside
                    // the closure. If Init fails, the key is released and nothing is cached, so
                    // selecting the connection again retries.
                    await sv.Queue.Enqueue(async () => { ok = await sv.Init(true); });
                    if (!ok)
                    {
                        ProcessingDatabaseServices.Remove(connKey);
                        return;
                    }
                    await sv.Queue.Enqueue(() =>
                    {
                        sv.LoadDatabases();
                        // After the databases load, the service is shut down but stays cached
                        // along with its Databases list. CreateDatabaseAsync calls Init again
                        // before it uses the service.
                        sv.Shutdown();
                    });
                    ProcessingDatabaseServices.Remove(connKey);
                    DatabaseServices.Add(connKey, sv);
                    // The user may have selected another item during the awaits. In that case the
                    // new service is only cached, and the panel is left as it is.
                    if (ConnectionForAction() == conn)
                    {
                        CurrentDatabaseSv = sv;
                        ReloadContent();
                    }
                }
            }
        }

        private void DumpOptionSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                foreach (var i in e.AddedItems)
                {
                    // Items with a string Tag are the "Add_option" header, so they are skipped.
                    // Any other option becomes a token unless an identical token exists, so
                    // picking the same option twice still gives one token.
                    if (i is ComboBoxItem item && item.Tag is not string && item.Content is string content)
                    {
                        if (!DumpOptionFied.GetTokens().Contains(content))
                        {
                            DumpOptionFied.AddToken(content);
                        }
                    }
                }
            }
            // Resetting to the header makes the picker act as a menu, so the same option can be
            // picked again. This reset raises SelectionChanged with the header as the added item,
            // and that item is skipped above.
            DumpOption.SelectedIndex = 0;
        }

        private void DumpOptionChanged(object sender, EventArgs e)
        {
            if (CurrentDatabaseSv == null) return;
            // Replaces the remembered list with the current tokens, in order, on every change.
            // OnClosing saves it.
            CurrentDatabaseSv.connection.RecentUsedRestoreOptions.Clear();
            CurrentDatabaseSv.connection.RecentUsedRestoreOptions.AddRange(DumpOptionFied.GetTokens());
        }

        private void DriverSQLVersionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CurrentDatabaseSv == null) return;
            // Stores the display name, not the mapped version value; ReloadContent looks the name
            // up in the picker again.
            if (DriverSQLVersion.SelectedValue is string versionName)
                CurrentDatabaseSv.connection.RecentUsedBackupDriverName = versionName;
        }

        private void OpenSyncDatabase(object sender, RoutedEventArgs e)
        {
            SyncWindow.Open();
            Close();
        }

        /// <summary>
        /// Checks run in this order: a connection service exists, a database is selected, the
        /// driver supports backup and restore, and the SafeMode prompt passes. Only then is the
        /// file picker shown.
        /// </summary>
        private void StartRestore(object sender, RoutedEventArgs e)
        {
            if (CurrentDatabaseSv == null)
            {
                Alert.ShowInMain(Localizer.Localized("Select_connection"), Localizer.Localized("MelsaVel"), new AlertOption(this, null, MessageBoxButton.OK));
                return;
            }
            if (DatabaseListTree.SelectedItem is not SQLDatabase database)
            {
                Alert.ShowInMain(Localizer.Localized("Select_database"), Localizer.Localized("MelsaVel"), new AlertOption(this, null, MessageBoxButton.OK));
                return;
            }
            // Comparing with true also rejects a null database, so a missing driver gives the same
            // alert as an unsupported one.
            if (CurrentDatabaseSv.database?.SupportBackupAndRestore != true)
            {
                Alert.ShowInMain(string.Format(Localizer.Localized("Not_support_feature"), CurrentDatabaseSv.database?.Driver()), Localizer.Localized("MelsaVel"), new AlertOption(this, null, MessageBoxButton.OK));
                return;
            }
            if (SafeMode.Validate(string.Format(Localizer.Localized("Please_enter_database_password"), CurrentDatabaseSv.connection.Name), Localizer.Localized("Ok"), CurrentDatabaseSv.connection, this))
            {
                OpenFileDialog openFileDialog = new()
                {
                    Filter = Localizer.Localized("All_files") + " (*.*)|*.*",
                };
                // Cancelling the dialog, or getting an empty file name, returns without any
                // message.
                if (!(openFileDialog.ShowDialog() ?? false) || string.IsNullOrWhiteSpace(openFileDialog.FileName)) return;
                var fullPath = Path.GetFullPath(openFileDialog.FileName);
                if (File.Exists(fullPath))
                {
                    var _ = CurrentDatabaseSv.connection;
                    var dbname = database.Name;
                    var version = GetVersion();
                    var options = DumpOptionFied.GetTokens();
                    // The selection is copied into locals before Task.Run. The restore then uses
                    // the database, version, options and service from the moment of the click,
                    // even if the user selects something else later.
                    var sv = CurrentDatabaseSv;

                    var window = new ProcessLogWindow();
                    window.TitleTb.SetResourceReference(TextBlock.TextProperty, "Restore_database");
                    var cmd = new DatabaseCommand();
                    window.DatabaseCommand = cmd;
                    // The log callback is attached before the restore starts. It is removed when
                    // the log window closes, so later output is no longer passed to that window's
                    // UpdateLog.
                    cmd.Cb += window.UpdateLog;
                    window.Closed += (o, e) =>
                    {
                        cmd.Cb -= window.UpdateLog;
                    };
                    // The task is not awaited, and the log window shows at once. Progress and
                    // results reach the user only through the command's log callback.
                    Task.Run(() =>
                    {
                        cmd.RestoreDatabase(dbname, version, fullPath, options, sv);
                    });
                    window.Show();
                }
                else
                {
                    Alert.ShowInMain(Localizer.Localized("File_path_not_exist"), Localizer.Localized("Error"), new AlertOption(this, null, MessageBoxButton.OK));
                }
            }
        }

        private void CreateNewDatabase(object sender, RoutedEventArgs e)
        {
            if (CurrentDatabaseSv == null) return;
            if (SafeMode.Validate(string.Format(Localizer.Localized("Please_enter_database_password"), CurrentDatabaseSv.connection.Name), Localizer.Localized("Ok"), CurrentDatabaseSv.connection, this))
            {
                var sv = CurrentDatabaseSv;
                // The dialog is modal. The service is captured before it opens, so the database is
                // created on the connection that was selected when the button was pressed.
                new CreateDatabaseWindow(CurrentDatabaseSv, (dbname, encoding, collation) =>
                {
                    CreateDatabaseAsync(sv, dbname, encoding, collation);
                })
                { Owner = this }.ShowDialog();
            }
        }

        /// <summary>
        /// The service is shut down and its tasks cancelled first, then Init runs again through the
        /// Queue, because the service was shut down after its last load. Its key stays in
        /// ProcessingDatabaseServices until either the failed-Init return or the end of the method.
        /// </summary>
        private async void CreateDatabaseAsync(DatabaseService sv, string dbname, string encoding, string collation)
        {
            sv.Shutdown();
            sv.CancelTasks();
            var ok = false;
            ProcessingDatabaseServices.Add(sv.connection.Key);
            await sv.Queue.Enqueue(async () => { ok = await sv.Init(true); });
            if (!ok)
            {
                ProcessingDatabaseServices.Remove(sv.connection.Key);
                return;
            }
            // The panel is cleared before the create. CreateDatabase is called directly, not
            // through the Queue.
            ClearContent();
            var resp = sv.CreateDatabase(dbname, encoding, collation);
            // A null response shows no alert and does not reload the database list, but the panel
            // is still refilled below.
            if (resp != null)
            {
                if (resp.IsOk)
                {
                    // On success, the database list reloads through the Queue and the service is
                    // shut down again, as in the first load.
                    await sv.Queue.Enqueue(() =>
                    {
                        sv.LoadDatabases();
                        sv.Shutdown();
                    });
                }
                else
                {
                    // The driver's message is shown, and the previously loaded Databases list is
                    // kept.
                    Alert.ShowInMain(resp.Message, Localizer.Localized("Error"), new AlertOption(this, null, MessageBoxButton.OK));
                }
            }
            // The panel is refilled only if the same Connection object is still selected in the
            // tree.
            if (ConnectionForAction() == sv.connection)
            {
                ReloadContent();
            }
            ProcessingDatabaseServices.Remove(sv.connection.Key);
        }
        private Connection ConnectionForAction()
        {
            // Returns null for groups, sections and placeholders, and also when nothing is
            // selected.
            return ConnectionListTree.SelectedItem is Connection connection ? connection : null;
        }
        private void ClearContent()
        {
            // The handlers are detached before the controls are emptied, so the changes made here
            // are not written into the connection's remembered driver name and restore options.
            DriverSQLVersion.SelectionChanged -= DriverSQLVersionChanged;
            DumpOption.SelectionChanged -= DumpOptionSelectionChanged;
            DumpOptionFied.TokenFieldChanged -= DumpOptionChanged;

            DriverSQLVersionSource.Clear();
            DriverSQLVersion.IsEnabled = false;
            DumpOptionSource.Clear();
            DumpOption.IsEnabled = false;
            DumpOptionFied.ClearTokens();

            DatabaseListTree.ItemsSource = null;
            DatabaseListTree.Items.Refresh();
        }

        private void ReloadContent()
        {
            if (CurrentDatabaseSv == null) return;

            DriverSQLVersion.IsEnabled = true;
            DumpOption.IsEnabled = true;

            // With no database object, the version list stays empty even though the picker is
            // enabled.
            foreach (var item2 in CurrentDatabaseSv.database?.VersionsSupported() ?? [])
            {
                DriverSQLVersionSource.Add(item2.Key);
            }

            DriverSQLVersion.Items.Refresh();
            if (string.IsNullOrEmpty(CurrentDatabaseSv.connection.RecentUsedBackupDriverName))
            {
                var database = CurrentDatabaseSv.database;
                // With no remembered driver, the name from DatabaseCommand.PostgreSQLToolTitle is
                // chosen. A null name gives index 0, and a name missing from the list gives
                // IndexOf -1, which Math.Max raises to 0. A name at position 2 gives index 2.
                var driverName = database != null ? DatabaseCommand.PostgreSQLToolTitle(database, DriverSQLVersionSource) : null;
                DriverSQLVersion.SelectedIndex = driverName == null ? 0 : Math.Max(DriverSQLVersionSource.IndexOf(driverName), 0);
            }
            else
            {
                // A remembered name that is no longer offered falls back to index 0. No handler is
                // attached yet, so this choice does not overwrite the remembered name.
                var idx = DriverSQLVersionSource.IndexOf(CurrentDatabaseSv.connection.RecentUsedBackupDriverName);
                DriverSQLVersion.SelectedIndex = idx >= 0 ? idx : 0;
            }

            // The header item is added first, so SelectedIndex 0 shows it.
            DumpOptionSource.Add(Localizer.SetLocalizedContent(new ComboBoxItem { Tag = "AddOption" }, "Add_option"));
            foreach (var item2 in CurrentDatabaseSv.database?.RestoreDatabaseOptions() ?? [])
            {
                DumpOptionSource.Add(new ComboBoxItem { Content = item2 });
            }
            DumpOption.SelectedIndex = 0;
            DumpOption.Items.Refresh();

            ReloadDatabases();

            // An empty remembered list gives the driver defaults. Because DumpOptionChanged stores
            // every change, removing all tokens brings the defaults back the next time. Remembered
            // entries that are not strings are skipped.
            if (CurrentDatabaseSv.connection.RecentUsedRestoreOptions.Count == 0)
            {
                var list = CurrentDatabaseSv.database?.RestoreDatabaseDefaultOptions() ?? [];
                DumpOptionFied.AddTokens(list);
            }
            else
            {
                foreach (var item in CurrentDatabaseSv.connection.RecentUsedRestoreOptions)
                {
                    if (item is string content)
                    {
                        DumpOptionFied.AddToken(content);
                    }
                }
            }

            // The handlers are attached only after every control holds its final value.
            DriverSQLVersion.SelectionChanged += DriverSQLVersionChanged;
            DumpOption.SelectionChanged += DumpOptionSelectionChanged;
            DumpOptionFied.TokenFieldChanged += DumpOptionChanged;
        }

        private void ReloadDatabases()
        {
            // Filters the service's Databases by a case-insensitive substring match, with both
            // sides lowercased, into a new list used as ItemsSource. It then chooses which
            // database to select.
            if (CurrentDatabaseSv == null) return;
            var templist = CurrentDatabaseSv.Databases;
            var keyword = DBSearchTextBox.Text?.ToLower() ?? "";
            var currentSelectedItem = DatabaseListTree.SelectedItem;
            var filteredDatabases = new List<SQLDatabase>();
            foreach (var item in templist)
            {
                // Null entries are skipped. IsSelected is cleared on every database, hidden ones
                // included, so only the one chosen below ends up selected.
                if (item == null) continue;
                item.IsSelected = false;
                if (string.IsNullOrEmpty(keyword) || item.Name.ToLower().Contains(keyword))
                {
                    filteredDatabases.Add(item);
                }
            }

            DatabaseListTree.ItemsSource = filteredDatabases;
            DatabaseListTree.Items.Refresh();

            // The first match is selected when nothing was selected, or when the user has just
            // typed a non-empty search. For example, typing "sal" over "sales" and "salt" selects
            // "sales", the first in list order.
            if (currentSelectedItem == null || (IsSearching && !string.IsNullOrEmpty(keyword)))
            {
                if (filteredDatabases.Count > 0)
                {
                    filteredDatabases[0].IsSelected = true;
                    // Sets both the model flag and the TreeViewItem. When no container is
                    // returned, only the model flag is set.
                    var item = Workspace.Control.TreeViewVirtualizingStackPanel.GetTreeViewItem(DatabaseListTree, filteredDatabases[0]);
                    if (item != null)
                        item.IsSelected = true;
                }
            }
            else if (currentSelectedItem != null)
            {
                // Otherwise the previous selection is looked up by name, so it survives reloads
                // that bring new SQLDatabase objects. If it is no longer shown, the first match is
                // selected.
                var itemToSelect = FindItem(currentSelectedItem, filteredDatabases);
                if (itemToSelect != null)
                {

                    if (itemToSelect is SQLDatabase db)
                    {
                        db.IsSelected = true;
                        var item = Workspace.Control.TreeViewVirtualizingStackPanel.GetTreeViewItem(DatabaseListTree, db);
                        if (item != null)
                            item.IsSelected = true;
                    }
                }
                else if (filteredDatabases.Count > 0)
                {
                    filteredDatabases[0].IsSelected = true;
                    var item = Workspace.Control.TreeViewVirtualizingStackPanel.GetTreeViewItem(DatabaseListTree, filteredDatabases[0]);
                    if (item != null)
                        item.IsSelected = true;
                }
            }
            // Cleared so that later reloads, such as after creating a database, keep the previous
            // selection.
            IsSearching = false;
        }
        /// <summary>
        /// Maps the selected display name to its value in VersionsSupported. It returns an empty
        /// string when there is no service or database, no selection, or a name missing from the
        /// dictionary.
        /// </summary>
        private string GetVersion()
        {
            if (CurrentDatabaseSv?.database != null)
            {
                if (DriverSQLVersion.SelectedValue is string versionName)
                {
                    var dict = CurrentDatabaseSv.database.VersionsSupported();
                    if (dict.ContainsKey(versionName))
                    {
                        return dict[versionName];
                    }
                }
            }
            return "";
        }

        private void ListBoxContentSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (sender is FrameworkElement fe)
            {
                // Clips the element to a rectangle the size of its new bounds, with corners of
                // radius 7, on every resize.
                fe.Clip = new System.Windows.Media.RectangleGeometry(new Rect(e.NewSize), 7, 7);
            }
        }

        private void DumpOptionFieldTextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TokenField tf)
            {
                if (OptionsPlaceholder is not null)
                {
                    // The placeholder shows only when there are no tokens and no typed text.
                    var isEmpty = tf.GetTokens().Count == 0 && string.IsNullOrWhiteSpace(tf.Text);
                    OptionsPlaceholder.Visibility = isEmpty ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        private void WindowKeyDown(object sender, KeyEventArgs e)
        {
            if (sender != this) return;
            // Ctrl+F focuses the connection search. Tab switches between the two search boxes, and
            // from any other element it goes to the connection search; marking Tab handled stops
            // the default focus navigation.
            if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
            {
                Keyboard.Focus(ConnSearchTextBox);
            }
            if (e.Key == Key.Tab)
            {
                if (Keyboard.FocusedElement == ConnSearchTextBox)
                {
                    Keyboard.Focus(DBSearchTextBox);
                }
                else
                {
                    Keyboard.Focus(ConnSearchTextBox);
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Matches by Name, not by reference, and returns the first database with that name from
        /// the new list. It returns null when the item is not an SQLDatabase.
        /// </summary>
        private object FindItem(object item, List<SQLDatabase> items)
        {
            foreach (var i in items)
            {
                if (item is SQLDatabase db && i is SQLDatabase db2 && db.Name == db2.Name) return db2;
            }
            return null;
        }
        private void SearchForDatabase(object sender, TextChangedEventArgs e)
        {
            // The flag is set before the reload so that the first match gets selected.
            IsSearching = true;
            ReloadDatabases();
        }
        /// <summary>
        /// Lets Up and Down in the search box move the selection in the database tree. With a
        /// current selection it moves to the neighbour; with none, Down picks the first database
        /// and Up the last. Other keys leave item null, and nothing changes.
        /// </summary>
        private void DBSearchPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (DatabaseListTree.ItemsSource is List<SQLDatabase> groups)
            {
                object item = null;
                if (e.IsDown)
                {
                    var curItem = DatabaseListTree.SelectedItem;
                    if (curItem != null)
                    {
                        if (e.Key == Key.Down)
                        {
                            item = NextItem(groups, curItem);
                        }
                        if (e.Key == Key.Up)
                        {
                            item = PreviousItem(groups, curItem);
                        }
                    }
                    else
                    {
                        if (groups.Count > 0)
                        {
                            if (e.Key == Key.Down)
                            {
                                item = groups[0];
                            }
                            if (e.Key == Key.Up)
                            {
                                item = groups[groups.Count - 1];
                            }
                        }
                    }
                }
                else
                {
                    if (groups.Count > 0)
                    {
                        if (e.Key == Key.Down)
                        {
                            item = groups[0];
                        }
                        if (e.Key == Key.Up)
                        {
                            item = groups[groups.Count - 1];
                        }
                    }
                }
                if (item != null)
                {
                    var obj = Workspace.Control.TreeViewVirtualizingStackPanel.GetTreeViewItem(DatabaseListTree, item);
                    if (obj != null)
                    {
                        obj.IsSelected = true;
                    }
                }
            }
        }

        /// <summary>
        /// Flattens the non-null databases in order. Down stops at the last item, and a current
        /// item missing from the list gives index -1, so Down moves to the first item.
        /// </summary>
        private object NextItem(List<SQLDatabase> groups, object currentItem)
        {
            var items = new List<object>();
            foreach (SQLDatabase grp in groups)
            {
                if (grp != null)
                {
                    items.Add(grp);
                }
            }
            if (currentItem == null) return items[0];
            var index = items.IndexOf(currentItem);
            if (index == items.Count - 1)
            {
                return items[index];
            }
            else
            {
                return items[index + 1];
            }
        }

        private object PreviousItem(List<SQLDatabase> groups, object currentItem)
        {
            var items = new List<object>();
            foreach (SQLDatabase grp in groups)
            {
                if (grp != null)
                {
                    items.Add(grp);
                }
            }
            if (currentItem == null) return items[0];
            var index = items.IndexOf(currentItem);
            // Up stops at the first item. A current item missing from the list gives index -1,
            // so Up moves to the first item.
            if (index <= 0)
            {
                return items[0];
            }
            else if (index > items.Count)
            {
                return items[items.Count - 1];
            }
            else
            {
                return items[index - 1];
            }
        }
        /// <summary>
        /// Recursive search that matches sections, groups and connections by Key rather than by
        /// reference, because the shown tree is rebuilt from new copies each time. Sections are
        /// searched through their members. A group matches a group with the same Key, or else its
        /// members are searched. A connection matches by Key directly or inside a group's members.
        /// </summary>
        private object FindItem(object item, List<object> items)
        {
            foreach (var grp in items)
            {
                if (grp is ConnectionSourceSection section)
                {
                    var foundInSection = FindItem(item, section.Members.ToList());
                    // Not found in this section, so the search goes on with the next top-level
                    // item.
                    if (foundInSection is null) continue;
                    return foundInSection;
                }
                if (item is ConnectionGroup sg1 && grp is ConnectionGroup sg2)
                {
                    if (sg1.Key == sg2.Key)
                    {
                        return sg2;
                    }
                    else
                    {
                        var foundInGroup = FindItem(item, sg2.Members.ToList());
                        if (foundInGroup is null) continue;
                        return foundInGroup;
                    }
                }
                else if (item is Connection c1)
                {
                    if (grp is Connection c2 && c1.Key == c2.Key)
                    {
                        return c2;
                    }
                    else if (grp is ConnectionGroup g1)
                    {
                        var foundConnection = FindItem(c1, g1.Members.ToList());
                        if (foundConnection is null) continue;
                        return foundConnection;
                    }
                }
            }
            return null;
        }

        private void LoadConnections()
        {
            // A drag in progress is cancelled first. The flag keeps ConnectionListSelectionChanged
            // quiet while the items are swapped, and the finally block clears it even if filtering
            // throws.
            connectionTreeReorderController.Cancel();
            isReloadingConnectionList = true;
            try
            {
                var currentSelectedItem = ConnectionListTree.SelectedItem;
                var filtered = FilterConnections();

                // FilterConnections clears IsSelected on the connections it visits. The match for
                // the old selection, found by Key, is then marked selected before the new items
                // are bound, so the same row stays selected after the rebuild.
                if (currentSelectedItem != null && FindItem(currentSelectedItem, filtered) is { } itemToSelect)
                {
                    if (itemToSelect is ConnectionGroup grp)
                        grp.IsSelected = true;
                    else if (itemToSelect is Connection conn)
                        conn.IsSelected = true;
                }

                ConnectionListTree.ItemsSource = filtered;
                ConnectionListTree.Items.Refresh();
            }
            finally
            {
                isReloadingConnectionList = false;
            }
        }

        /// <summary>
        /// Builds a new group from the source's Raw and SourceID and recurses into subgroups.
        /// Nested groups are kept even when empty, unlike top-level groups in FilterItems. Kept
        /// connections are the same objects, not copies.
        /// </summary>
        private ConnectionGroup FilterGroup(ConnectionGroup source, string keyword)
        {
            var filteredGroup = new ConnectionGroup();
            filteredGroup.InitData(source.Raw, source.SourceID);
            foreach (var item in source.Members)
            {
                if (item is ConnectionGroup grp)
                {
                    grp.IsSelected = false;
                    filteredGroup.Members.Add(FilterGroup(grp, keyword));
                }
                else if (item is Connection conn)
                {
                    conn.IsSelected = false;
                    if (string.IsNullOrEmpty(keyword) || conn.Name.ToLower().Contains(keyword))
                    {
                        filteredGroup.Members.Add(conn);
                    }
                }
            }
            return filteredGroup;
        }

        /// <summary>
        /// Sections are cloned without members and refilled with their filtered members. While
        /// searching, sections with no match are dropped and shown expanded; with an empty search
        /// every section is kept with its own Expanded state. Other items go through FilterItems
        /// one at a time.
        /// </summary>
        private List<object> FilterConnections()
        {
            var filtered = new List<object>();
            var keyword = ConnSearchTextBox.Text?.ToLower() ?? "";

            foreach (var item in ConnectionGroups)
            {
                if (item is ConnectionSourceSection section)
                {
                    var members = FilterItems(section.Members, keyword);
                    if (!string.IsNullOrEmpty(keyword) && members.Count == 0) continue;

                    var filteredSection = section.CloneWithoutMembers();
                    if (!string.IsNullOrEmpty(keyword)) filteredSection.Expanded = true;
                    foreach (var member in members)
                    {
                        filteredSection.Members.Add(member);
                    }
                    filtered.Add(filteredSection);
                }
                else
                {
                    filtered.AddRange(FilterItems([item], keyword));
                }
            }
            return filtered;
        }

        /// <summary>
        /// Groups are filtered recursively and dropped when a search leaves them empty. Connections
        /// are kept by name match, and placeholders only when the search is empty.
        /// </summary>
        private List<object> FilterItems(IEnumerable<object> items, string keyword)
        {
            var filtered = new List<object>();
            foreach (var item in items)
            {
                if (item is ConnectionGroup grp)
                {
                    var filteredGroup = FilterGroup(grp, keyword);
                    if (!string.IsNullOrEmpty(keyword) && filteredGroup.Members.Count == 0)
                    {
                        continue;
                    }
                    filtered.Add(filteredGroup);
                }
                else if (item is Connection conn)
                {
                    conn.IsSelected = false;
                    if (string.IsNullOrEmpty(keyword) || conn.Name.ToLower().Contains(keyword))
                    {
                        filtered.Add(conn);
                    }
                }
                else if (item is ConnectionSourcePlaceholder && string.IsNullOrEmpty(keyword))
                {
                    filtered.Add(item);
                }
            }
            return filtered;
        }

        private void SearchForConnection(object sender, TextChangedEventArgs e)
        {
            LoadConnections();
        }

        /// <summary>
        /// Lets Up and Down in the connection search move through the visible rows. TopLevelRows
        /// puts the members of expanded sections in place of the sections. The neighbour is then
        /// chosen over visible groups and their direct members, and it is selected through
        /// ContainerFor, because the row may sit inside a section's container.
        /// </summary>
        private void ConnSearchPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (ConnectionListTree.ItemsSource is List<object> topLevel)
            {
                if (topLevel.Select(o => o is ConnectionGroup groupFilter && groupFilter.GroupVisibility == Visibility.Visible).FirstOrDefault() != null)
                {
                    var rows = TopLevelRows(topLevel);
                    object item = null;
                    if (rows.Count > 0 && e.IsDown)
                    {
                        var curItem = ConnectionListTree.SelectedItem;
                        if (curItem != null)
                        {
                            if (e.Key == Key.Down)
                            {
                                item = NextItem(rows, curItem);
                            }
                            if (e.Key == Key.Up)
                            {
                                item = PreviousItem(rows, curItem);
                            }
                        }
                        else
                        {
                            if (e.Key == Key.Down)
                            {
                                item = rows[0];
                            }
                            if (e.Key == Key.Up)
                            {
                                item = rows[rows.Count - 1];
                            }
                        }
                    }
                    else
                    {
                        if (rows.Count > 0)
                        {
                            if (e.Key == Key.Down)
                            {
                                item = rows[0];
                            }
                            if (e.Key == Key.Up)
                            {
                                item = rows[rows.Count - 1];
                            }
                        }
                    }
                    if (item != null)
                    {
                        var container = ContainerFor(item);
                        if (container != null)
                        {
                            container.IsSelected = true;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Flattens the rows in order: each visible group followed by its direct members, then
        /// standalone connections; other items are skipped. For [G(a,b), c] the order is G, a, b,
        /// c, so Down from b gives c, and Down from c stays on c.
        /// </summary>
        private object NextItem(List<object> groups, object currentItem)
        {
            var items = new List<object>();
            foreach (var group in groups)
            {
                if (group is ConnectionGroup grp && grp.GroupVisibility == Visibility.Visible)
                {
                    items.Add(grp);
                    items.AddRange(grp.Members);
                }
                else if (group is Connection conn)
                {
                    items.Add(conn);
                }
            }
            if (currentItem == null) return items[0];
            var index = items.IndexOf(currentItem);
            if (index == items.Count - 1)
            {
                return items[index];
            }
            return items[index + 1];
        }

        private object PreviousItem(List<object> groups, object currentItem)
        {
            var items = new List<object>();
            foreach (var group in groups)
            {
                if (group is ConnectionGroup grp && grp.GroupVisibility == Visibility.Visible)
                {
                    items.Add(grp);
                    items.AddRange(grp.Members);
                }
                else if (group is Connection conn)
                {
                    items.Add(conn);
                }
            }
            if (currentItem == null) return items[0];
            var index = items.IndexOf(currentItem);
            if (index <= 0)
            {
                return items[0];
            }
            if (index > items.Count)
            {
                return items[items.Count - 1];
            }
            return items[index - 1];
        }

        /// <summary>
        /// Raises a TagColor change on every Connection in ConnectionGroups. The filtered tree
        /// reuses those same Connection objects, so the shown rows update too.
        /// </summary>
        public void UpdateTagColors()
        {
            UpdateTagColorFor(ConnectionGroups);
        }

        private void UpdateTagColorFor(IEnumerable<object> items)
        {
            foreach (var item in items)
            {
                // Sections and groups are walked recursively, so connections at any depth are
                // reached.
                if (item is ConnectionSourceSection section)
                {
                    UpdateTagColorFor(section.Members);
                    continue;
                }
                if (item is ConnectionGroup grp)
                {
                    UpdateTagColorFor(grp.Members);
                }
                else if (item is Connection conn)
                {
                    conn.OnPropertyChanged("TagColor");
                }
            }
        }

        private void ConnectionTreePreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A press on a section row is marked handled so the section never becomes selected,
            // and only the first click of a series toggles it, so a double-click toggles once.
            // Presses on placeholder rows are swallowed.
            var container = ContainerAt(e.OriginalSource as DependencyObject);

            if (container?.Header is ConnectionSourceSection section)
            {
                e.Handled = true;
                if (e.ClickCount == 1) ToggleSection(section);
            }
            else if (container?.Header is ConnectionSourcePlaceholder)
            {
                e.Handled = true;
            }
        }

        private void ConnectionTreeItemLoaded(object sender, RoutedEventArgs e)
        {
            // Section and placeholder rows cannot take keyboard focus, so Tab and arrow keys skip
            // them.
            if (sender is TreeViewItem { Header: ConnectionSourceSection or ConnectionSourcePlaceholder } item)
            {
                item.Focusable = false;
            }
        }

        /// <summary>
        /// Before a section collapses, the first selected row inside it is deselected. The clicked
        /// section is the copy shown in the tree; the loop carries its new state to every section
        /// in ConnectionGroups with the same SourceID, from which the next filtered tree is built,
        /// and the state is stored through SetCollapsed.
        /// </summary>
        private void ToggleSection(ConnectionSourceSection section)
        {
            if (section.Expanded)
            {
                if (ConnectionListTree.ItemContainerGenerator.ContainerFromItem(section) is TreeViewItem container) DeselectWithin(container);
            }
            section.Expanded = !section.Expanded;
            foreach (var other in ConnectionGroups.OfType<ConnectionSourceSection>())
            {
                if (other.SourceID == section.SourceID) other.Expanded = section.Expanded;
            }
            ConnectionService.SetCollapsed(section.SourceID, !section.Expanded);
        }

        /// <summary>
        /// Walks up from the clicked element to the nearest TreeViewItem. It uses the visual parent
        /// for Visual and Visual3D elements and the logical parent for others, such as text content
        /// elements. It returns null when no TreeViewItem encloses the element.
        /// </summary>
        private static TreeViewItem ContainerAt(DependencyObject source)
        {
            while (source != null && source is not TreeViewItem)
            {
                source = source is System.Windows.Media.Visual || source is System.Windows.Media.Media3D.Visual3D
                    ? System.Windows.Media.VisualTreeHelper.GetParent(source)
                    : LogicalTreeHelper.GetParent(source);
            }
            return source as TreeViewItem;
        }

        /// <summary>
        /// An expanded section is replaced by its members, without placeholders, while a collapsed
        /// section adds nothing. Every other item is added as it is.
        /// </summary>
        private static List<object> TopLevelRows(IEnumerable<object> items)
        {
            var rows = new List<object>();
            foreach (var item in items)
            {
                if (item is ConnectionSourceSection section)
                {
                    if (section.Expanded)
                    {
                        rows.AddRange(section.Members.Where(member => member is not ConnectionSourcePlaceholder));
                    }
                    continue;
                }
                rows.Add(item);
            }
            return rows;
        }
        /// <summary>
        /// Finds the section that holds the item, directly or inside groups, and searches under
        /// that section's container instead of the tree root. If the container has not been
        /// generated yet, UpdateLayout forces its generation first; without a section, the search
        /// starts at the tree root.
        /// </summary>
        private TreeViewItem ContainerFor(object item)
        {
            ItemsControl parent = ConnectionListTree;
            if (ConnectionListTree.ItemsSource is List<object> items)
            {
                var section = items.OfType<ConnectionSourceSection>().FirstOrDefault(section => Holds(section.Members, item));
                if (section != null)
                {
                    if (ConnectionListTree.ItemContainerGenerator.ContainerFromItem(section) == null) ConnectionListTree.UpdateLayout();
                    if (ConnectionListTree.ItemContainerGenerator.ContainerFromItem(section) is TreeViewItem container) parent = container;
                }
            }
            return Workspace.Control.TreeViewVirtualizingStackPanel.GetTreeViewItem(parent, item);
        }

        /// <summary>
        /// Depth-first walk over the generated containers only. It deselects the first selected one
        /// it finds and stops, returning true.
        /// </summary>
        private static bool DeselectWithin(ItemsControl parent)
        {
            foreach (var item in parent.Items)
            {
                if (parent.ItemContainerGenerator.ContainerFromItem(item) is not TreeViewItem container) continue;
                if (container.IsSelected)
                {
                    container.IsSelected = false;
                    return true;
                }
                if (DeselectWithin(container)) return true;
            }
            return false;
        }

        /// <summary>
        /// Compares by reference and recurses into groups, so a connection nested in any group of
        /// the list counts as held.
        /// </summary>
        private static bool Holds(IEnumerable<object> items, object item)
        {
            foreach (var current in items)
            {
                if (current == item) return true;
                if (current is ConnectionGroup group && Holds(group.Members, item)) return true;
            }
            return false;
        }
    }
}
