using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Components;
using MelsaVel.Source.Windows.Form;
using MelsaVel.Source.Windows.Schedules;
using MelsaVel.Source.Windows.Workspace;

namespace MelsaVel.Source.Windows
{
    /// <summary>
    /// The start window: the saved connections of every source, and the backup schedules.
    /// </summary>
    public partial class MainWindow : Window, IConnectionListMenuHost
    {
        private readonly ConnectionListMenu connectionListMenu;
        private readonly ConnectionTreeSelectionController selection;
        private readonly ConnectionTreeReorderController reorder;
        private readonly WelcomeBackupsController backups;
        private readonly List<object> rootItems = new();
        private long connectionListRevision = -1;
        private object contextTarget;
        private ContextMenu contextMenu;
        private string addingToSourceID;

        public MainWindow()
        {
            InitializeComponent();
            connectionListMenu = new ConnectionListMenu(this, this);
            selection = new ConnectionTreeSelectionController(ConnectionListTree);
            selection.ConnectionDoubleClicked += OpenConnection;
            reorder = new ConnectionTreeReorderController(this, ConnectionListTree, ConnectionDragOverlay,
                () => true, () => connectionListRevision, ReloadConnectionList,
                item => selection.IsSelected(item) ? selection.GetSelectedItemsInVisualOrder() : new[] { item },
                selection.NotifyDragStarted);

            backups = new WelcomeBackupsController();
            backups.SelectedConnection = () => selection.FocusedItem as Connection;
            BackupsListHost.Content = backups.ListView;
            BackupsDetailHost.Content = backups.DetailHost;
            // The add button, the badge on the Backups tab and the search box the controller
            // tells its host about.
            backups.AddEnabledChanged += enabled => AddBackupButton.IsEnabled = enabled;
            backups.BadgeChanged += shows => Dispatcher.BeginInvoke(new Action(() => BackupsBadge.Visibility = shows ? Visibility.Visible : Visibility.Collapsed));
            backups.SearchTextReset += text => BackupsSearchBox.Text = text;
            AddBackupButton.IsEnabled = backups.CanAddSchedule;
            BackupsBadge.Visibility = backups.ShowsBadge ? Visibility.Visible : Visibility.Collapsed;
            BackupsSearchPlaceholder.Text = WelcomeBackupsController.SearchPlaceholder;

            ConnectionService.ConnectionsChanged += OnConnectionsChanged;
            Closed += (sender, e) =>
            {
                ConnectionService.ConnectionsChanged -= OnConnectionsChanged;
                reorder.Dispose();
                selection.Dispose();
                backups.Detach();
            };
            LoadConnectionsAsync();
        }

        private async void LoadConnectionsAsync()
        {
            // The saved lists are read off the UI thread; the snapshot is shown back on it.
            ConnectionListSnapshot snapshot = await Task.Run(() => ConnectionService.LoadConnectionListSnapshot());
            ApplyConnectionListSnapshot(snapshot);
        }

        private void OnConnectionsChanged(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(ReloadConnectionList));
        }

        private void ApplyConnectionListSnapshot(ConnectionListSnapshot snapshot)
        {
            // A snapshot older than the one shown is dropped, so a slow load cannot undo a newer
            // change.
            if (snapshot == null || snapshot.Revision < connectionListRevision) return;
            reorder.Cancel();
            connectionListRevision = snapshot.Revision;
            rootItems.Clear();
            rootItems.AddRange(snapshot.Roots);
            ConnectionListTree.ItemsSource = null;
            ConnectionListTree.ItemsSource = rootItems;
        }

        private void ConnectionTreePreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            reorder.Cancel();
            DependencyObject source = e.OriginalSource as DependencyObject;
            while (source != null && source is not TreeViewItem)
            {
                source = source is Visual ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source);
            }
            contextTarget = (source as TreeViewItem)?.Header;
            var menu = new ContextMenu();
            contextMenu = menu;
            connectionListMenu.AddItemActions(menu, contextTarget);
            // A menu item's click runs after its menu has closed (at Render priority): the target
            // is cleared after it, and not when another menu has opened meanwhile.
            menu.Closed += (o, args) => Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!ReferenceEquals(contextMenu, menu)) return;
                contextMenu = null;
                contextTarget = null;
            }), DispatcherPriority.Background);
            menu.IsOpen = true;
            e.Handled = true;
        }

        private void OpenConnection(Connection connection)
        {
            if (!WorkspaceWindow.CanOpenAnotherWorkspace()) return;
            var workspace = new WorkspaceWindow();
            workspace.Show();
            workspace.AddConnection(connection);
            Close();
        }

        /// <summary>The keymap's Global actions answer here too: Preferences.</summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Handled || !KeymapService.Matches("workspace.openPreferences", e)) return;
            AppDelegate.ShowPreferences();
            e.Handled = true;
        }

        private void NewConnectionClicked(object sender, RoutedEventArgs e)
        {
            CreateConnectionIn("", addingToSourceID ?? "local");
        }

        /// <summary>
        /// Offers the engines, then opens the form of a new connection of the chosen one in the
        /// given group and source.
        /// </summary>
        public void CreateConnectionIn(string groupID, string sourceID)
        {
            var menu = new ContextMenu { PlacementTarget = NewConnectionButton };
            foreach (SQLDriver driver in Enum.GetValues(typeof(SQLDriver)).Cast<SQLDriver>().Distinct().Where(SQLDriverUtils.HasForm))
            {
                var item = new MenuItem { Header = SQLDriverUtils.DisplayName(driver) };
                item.Click += (o, e) =>
                {
                    var connection = new Connection { GroupID = groupID, SourceID = sourceID, DriverName = driver.ToString() };
                    FormConnection form = SQLDriverUtils.Form(connection);
                    if (form == null) return;
                    form.Owner = this;
                    form.ConnectionReload += OnConnectionFormReload;
                    form.Show();
                };
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        }

        /// <summary>Asks every shown connection to redraw its tag colour.</summary>
        public void UpdateTagColors()
        {
            UpdateTagColorFor(rootItems);
        }

        private static void UpdateTagColorFor(IEnumerable<object> items)
        {
            foreach (object item in items)
            {
                if (item is ConnectionSourceSection section) UpdateTagColorFor(section.Members);
                else if (item is ConnectionGroup group) UpdateTagColorFor(group.Members);
                else if (item is Connection connection) connection.OnPropertyChanged("TagColor");
            }
        }

        private void AddBackupClicked(object sender, RoutedEventArgs e)
        {
            backups.NewSchedule();
        }

        private void BackupsSearchChanged(object sender, TextChangedEventArgs e)
        {
            BackupsSearchPlaceholder.Visibility = BackupsSearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            backups?.Filter(BackupsSearchBox.Text);
        }

        private void ModeChanged(object sender, RoutedEventArgs e)
        {
            if (BackupsPane == null) return;
            bool isBackups = BackupsTab.IsChecked == true;
            ConnectionsPane.Visibility = isBackups ? Visibility.Collapsed : Visibility.Visible;
            BackupsPane.Visibility = isBackups ? Visibility.Visible : Visibility.Collapsed;
            backups?.Apply(isBackups);
        }

        /// <summary>
        /// Shows the backups of the start window, opening one if none is open, at the given
        /// schedule and run.
        /// </summary>
        public static void ShowWelcomeBackups(Guid scheduleId, Guid? runId = null)
        {
            MainWindow main = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault() ?? new MainWindow();
            main.Show();
            main.Activate();
            main.BackupsTab.IsChecked = true;
            main.backups.Show(scheduleId, runId);
        }

        /// <summary>
        /// Shows the form of a connection read from a database link (given at start or handed
        /// over by another copy of the app) in the start window, opening one if none is open.
        /// </summary>
        public static void ShowFormOfLink(Connection connection)
        {
            MainWindow main = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault() ?? new MainWindow();
            main.Show();
            main.Activate();
            main.connectionListMenu.ShowFormOf(connection);
        }

        object IConnectionListMenuHost.ActionTarget => contextTarget ?? selection.FocusedItem;

        /// <summary>The right-clicked row's items (the selection when that row is selected), else the selection.</summary>
        IReadOnlyList<object> IConnectionListMenuHost.ActionItems => contextTarget != null
            ? selection.GetContextActionItems(contextTarget)
            : selection.GetSelectedItemsInVisualOrder();

        long IConnectionListMenuHost.ActionRevision => connectionListRevision;

        IReadOnlyList<object> IConnectionListMenuHost.RootItems => rootItems;

        IReadOnlyList<object> IConnectionListMenuHost.DisplayedItems => rootItems;

        string IConnectionListMenuHost.ShownSourceID => null;

        void IConnectionListMenuHost.WillAddItemsTo(string sourceID)
        {
            addingToSourceID = sourceID;
        }

        public void ReloadConnectionList()
        {
            ApplyConnectionListSnapshot(ConnectionService.GetConnectionListSnapshotForUi());
        }

        void IConnectionListMenuHost.CreateConnection()
        {
            string groupID = (contextTarget ?? selection.FocusedItem) switch
            {
                ConnectionGroup group => group.ID,
                Connection connection => connection.GroupID,
                _ => ""
            };
            CreateConnectionIn(groupID, addingToSourceID ?? connectionListMenu.GetSourceID());
        }

        public void OnConnectionFormReload(object sender, EventArgs e)
        {
            ReloadConnectionList();
        }
    }
}
