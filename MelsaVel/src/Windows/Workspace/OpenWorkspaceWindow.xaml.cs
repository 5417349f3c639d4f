/*
 * Shows a dialog that lists saved connections in a tree so the user can pick one to open as a
 * workspace, in a new tab or a new window. The caller reads SelectedConnection and OpenInNewWindow
 * after the window closes. Connection data arrives as numbered snapshots from the connection
 * service: one is loaded on a background thread at construction, and a new one is applied whenever
 * the service reports a change. Each snapshot replaces the root list, then FilterConnections
 * builds a filtered list as the tree's ItemsSource and selects the first visible entry. A
 * drag-reorder controller and a shared context-menu helper work on the window through its
 * IConnectionListMenuHost members, and every rebuild first cancels any drag in progress.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MelsaVel.Source.Windows.Components;

namespace MelsaVel.Source.Windows.Workspace
{
    public partial class OpenWorkspaceWindow : Window, IConnectionListMenuHost
    {
        /// <summary>
        /// Set only in OpenConnection(connection, inNewWindow), just before the window closes; it
        /// stays null when the dialog is cancelled, closed with Escape or closed by the window
        /// button, so null means nothing was chosen.
        /// </summary>
        public Models.Connection? SelectedConnection { get; set; }
        /// <summary>
        /// Unfiltered roots from the last applied snapshot: source sections, groups and
        /// connections. The tree shows a filtered list built from these, and this list is also
        /// handed to the menu helper as RootItems.
        /// </summary>
        private readonly List<object> ConnectionGroups = new();
        private readonly ConnectionTreeReorderController connectionTreeReorderController;
        private readonly ConnectionListMenu connectionListMenu;
        /// <summary>
        /// Revision of the last applied snapshot. Snapshots with a lower number are dropped, so a
        /// slow background load cannot overwrite a newer snapshot that a change event already
        /// applied.
        /// </summary>
        private long connectionListRevision;
        private ContextMenu? contextMenu;
        /// <summary>
        /// Separates "a menu is targeting something, possibly nothing" from "no menu target". While
        /// it is true, actions use contextTarget, even when that is null because empty space was
        /// right-clicked, and not the tree selection.
        /// </summary>
        private bool hasContextTarget;
        private object? contextTarget;
        /// <summary>
        /// Holds the row highlighted as the menu target. It is set only when that row was not
        /// already selected, so the highlight can be removed later without touching the selection.
        /// </summary>
        private TreeViewItem? contextTargetContainer;
        public bool OpenInNewWindow { get; private set; } = false;

        public OpenWorkspaceWindow()
        {
            InitializeComponent();
            connectionListMenu = new(this, this, true);
            // The first callback is true only while the search box is empty, because the tree
            // otherwise shows filtered copies. The controller also gets the current revision and a
            // callback that reloads the list.
            connectionTreeReorderController = new(this, ConnectionListTree, ConnectionDragOverlay,
                () => string.IsNullOrEmpty(ConnectionSearchField.Text),
                () => connectionListRevision,
                ReloadConnectionListSnapshot, null, null);
            // The service event is static, so the subscription is made on Loaded and removed on
            // Unloaded; otherwise the service would keep the window alive after it closes.
            Loaded += OnOpenWorkspaceLoaded;
            Unloaded += OnOpenWorkspaceUnloaded;
            // This call starts the work and returns at once; the tree stays empty until the
            // background load finishes and FilterConnections runs.
            InitDataAsync();
        }

        private void OnOpenWorkspaceLoaded(object sender, RoutedEventArgs e)
        {
            // The handler removes itself so that a second Loaded cannot subscribe the change
            // handler twice.
            Loaded -= OnOpenWorkspaceLoaded;
            Service.ConnectionService.ConnectionsChanged += OnConnectionServiceConnectionsChanged;
        }

        private void OnOpenWorkspaceUnloaded(object? sender, RoutedEventArgs e)
        {
            connectionTreeReorderController.Dispose();
            Service.ConnectionService.ConnectionsChanged -= OnConnectionServiceConnectionsChanged;
        }

        private void OnConnectionServiceConnectionsChanged(object? sender, EventArgs e)
        {
            // Any drag in progress refers to rows that are about to be replaced, so it is
            // cancelled before the new snapshot is applied.
            connectionTreeReorderController.Cancel();
            ApplyConnectionListSnapshot(Service.ConnectionService.GetConnectionListSnapshotForUi());
            FilterConnections(false);
        }

        /// <summary>
        /// Same steps as the service change handler; this is the reload callback given to the
        /// reorder controller and to the menu helper.
        /// </summary>
        private void ReloadConnectionListSnapshot()
        {
            connectionTreeReorderController.Cancel();
            ApplyConnectionListSnapshot(Service.ConnectionService.GetConnectionListSnapshotForUi());
            FilterConnections(false);
        }

        private void ApplyConnectionListSnapshot(Service.ConnectionListSnapshot snapshot)
        {
            // Example: if a change event already applied revision 7 and the first background load
            // then returns revision 5, that snapshot is ignored. A snapshot with the same revision
            // is still applied.
            if (snapshot.Revision < connectionListRevision)
            {
                return;
            }

            // An open menu holds handlers bound to connection objects from the old snapshot, so it
            // is closed before the roots are replaced.
            if (contextMenu != null)
            {
                contextMenu.IsOpen = false;
            }

            ClearContextTarget();
            connectionListRevision = snapshot.Revision;
            // Only the roots change here. The tree keeps showing the old filtered list until
            // FilterConnections runs, and every caller calls it next.
            ConnectionGroups.Clear();
            ConnectionGroups.AddRange(snapshot.Roots);
        }

        async void InitDataAsync()
        {
            await FetchConnectionsAsync();
            FilterConnections(false);
        }

        private async Task FetchConnectionsAsync()
        {
            Service.ConnectionListSnapshot? snapshot = null;
            // The load runs on the thread pool and writes the result through the closure. After
            // the await, the code resumes on the UI thread, where applying the snapshot is
            // allowed. A null result leaves the current list as it is.
            await Task.Run(() => { snapshot = Service.ConnectionService.LoadConnectionListSnapshot(); });
            if (snapshot != null)
            {
                ApplyConnectionListSnapshot(snapshot);
            }
        }

        private object? ConnectionForAction()
        {
            // While a context menu is targeting something, its target takes priority over the tree
            // selection.
            return hasContextTarget ? contextTarget : ConnectionListTree.SelectedItem;
        }

        private void ConnectionMouseClicked(object sender, MouseButtonEventArgs e)
        {
            // A double click opens the selection only when it is a connection; double-clicking a
            // group does nothing here.
            if (e.ClickCount == 2)
            {
                OpenConnection();
            }
        }

        /// <summary>
        /// Builds a 16 by 16 image from the driver's logo.
        /// </summary>
        private Image GetLogo(Models.SQLDriver driver)
        {
            Image image = new()
            {
                Source = Models.SQLDriverUtils.Logo(driver),
                Width = 16
            };
            image.Height = 16;
            return image;
        }

        private void NewConnection(object sender, RoutedEventArgs e)
        {
            // Starts the new-connection flow in the main window for the source ID reported by the
            // menu helper; this dialog stays open.
            NewConnectionFlow.PresentMainWindowForNewConnection("", connectionListMenu.GetSourceID());
        }

        private void CancelClicked(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OpenConnection(object sender, RoutedEventArgs e)
        {
            OpenConnection();
        }

        private void OpenConnection()
        {
            if (ConnectionListTree.SelectedItem is Models.Connection connection)
            {
                OpenConnection(connection, false);
            }
        }

        /// <summary>
        /// If another workspace cannot be opened, the method returns and the dialog stays open with
        /// nothing recorded. Closing the window is how the choice reaches the caller.
        /// </summary>
        private void OpenConnection(Models.Connection connection, bool inNewWindow)
        {
            if (!WorkspaceWindow.CanOpenAnotherWorkspace())
            {
                return;
            }

            SelectedConnection = connection;
            OpenInNewWindow = inNewWindow;
            Close();
        }

        private void OnPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            connectionTreeReorderController.Cancel();
            // The container is null when empty space is clicked; the menu still opens, with only
            // the helper's general actions. Marking the event handled keeps the click from
            // reaching the tree and its items.
            TreeViewItem? container = VisualUpwardSearch(e.OriginalSource as DependencyObject);
            ShowContextMenu(container);
            e.Handled = true;
        }

        private void ShowContextMenu(TreeViewItem? container)
        {
            // The new menu is stored before the old one is closed. The old menu's Closed handler
            // then sees that it was replaced and leaves the new target alone.
            ContextMenu? oldContextMenu = contextMenu;
            ContextMenu newContextMenu = new();
            contextMenu = newContextMenu;
            if (oldContextMenu?.IsOpen == true)
            {
                oldContextMenu.IsOpen = false;
            }
            ClearContextTarget();

            // Rows are generated from ItemsSource, so the header is the data item itself: a
            // connection, group, section or placeholder.
            object? item = container?.Header;
            if (item is Models.Connection connection)
            {
                MenuItem openInNewTab = Localizer.SetLocalizedHeader<MenuItem>(new(), "Open_in_new_tab");
                // The tab item passes inNewWindow false and the window item passes true; each
                // handler keeps the connection that was right-clicked.
                openInNewTab.Click += delegate (object o, RoutedEventArgs e) { OpenConnection(connection, false); };
                MenuItem openInNewWindow = Localizer.SetLocalizedHeader<MenuItem>(new(), "Open_in_new_window");
                openInNewWindow.Click += delegate (object o, RoutedEventArgs e) { OpenConnection(connection, true); };
                newContextMenu.Items.Add(openInNewTab);
                newContextMenu.Items.Add(openInNewWindow);
                newContextMenu.Items.Add(new Separator());
            }
            else if (item is Models.ConnectionGroup)
            {
                newContextMenu.Items.Add(Localizer.SetLocalizedHeader<MenuItem>(new(), "Open_in_new_tab"));
                newContextMenu.Items.Add(Localizer.SetLocalizedHeader<MenuItem>(new(), "Open_in_new_window"));
                newContextMenu.Items.Add(new Separator());
            }
            // The helper adds its own actions for the item; the item can be null when empty space
            // was clicked.
            connectionListMenu.AddItemActions(newContextMenu, item);

            newContextMenu.Closed += delegate
            {
                // A menu that has already been replaced must not clear state that now belongs to
                // the newer menu.
                if (!ReferenceEquals(contextMenu, newContextMenu))
                {
                    return;
                }

                contextMenu = null;
                if (contextTargetContainer != null)
                {
                    ConnectionTreeSelectionController.SetIsContextTarget(contextTargetContainer, false);
                    contextTargetContainer = null;
                }
                // The highlight is removed at once, but the target is cleared later at Background
                // priority, so a menu command that runs after Closed still finds the right-clicked
                // item through ConnectionForAction. The check is repeated in case a new menu
                // opened in the meantime.
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    if (contextMenu == null)
                    {
                        ClearContextTarget();
                    }
                }), DispatcherPriority.Background);
            };
            // The target is set even when the item is null, so that actions apply to nothing
            // rather than falling back to the current selection.
            hasContextTarget = true;
            contextTarget = item;
            // A selected row already stands out, so only an unselected row gets the context-target
            // highlight.
            if (container != null && !container.IsSelected)
            {
                contextTargetContainer = container;
                ConnectionTreeSelectionController.SetIsContextTarget(container, true);
            }
            newContextMenu.IsOpen = true;
        }

        private void ClearContextTarget()
        {
            if (contextTargetContainer != null)
            {
                ConnectionTreeSelectionController.SetIsContextTarget(contextTargetContainer, false);
                contextTargetContainer = null;
            }
            hasContextTarget = false;
            contextTarget = null;
        }

        private TreeViewItem? VisualUpwardSearch(DependencyObject? source)
        {
            try
            {
                // Walks up until a TreeViewItem is found. The visual parent is used where it
                // exists, and the logical parent otherwise, including for content elements such as
                // text runs, which are not Visuals. Any exception during the walk gives null.
                while (source != null && source is not TreeViewItem)
                {
                    source = (source is Visual || source is System.Windows.Media.Media3D.Visual3D) ?
                        (VisualTreeHelper.GetParent(source) ?? LogicalTreeHelper.GetParent(source))
                        : LogicalTreeHelper.GetParent(source);
                }
                return source as TreeViewItem;
            }
            catch
            {
                return null;
            }
        }

        private void FilterConnections(object sender, TextChangedEventArgs e)
        {
            FilterConnections(true);
        }

        private void FilterConnections(bool shouldFocus)
        {
            connectionTreeReorderController.Cancel();
            List<object> filtered = new();
            // The keyword is lowercased and later matched as a substring of lowercased connection
            // names, so the search ignores case.
            string keyword = ConnectionSearchField.Text?.ToLower() ?? "";

            // With no keyword the original root objects are shown as they are. With a keyword the
            // tree gets new section and group objects holding the matching connections.
            if (string.IsNullOrEmpty(keyword))
            {
                filtered.AddRange(ConnectionGroups);
            }
            else
            {
                foreach (object item in ConnectionGroups)
                {
                    if (item is Models.ConnectionSourceSection section)
                    {
                        // The copy is forced open so that matches show even inside a collapsed
                        // section, while the original keeps its state. Sections with no matches
                        // are left out.
                        Models.ConnectionSourceSection filteredSection = section.CloneWithoutMembers();
                        filteredSection.Expanded = true;
                        foreach (object member in FilterItems(section.Members, keyword))
                        {
                            filteredSection.Members.Add(member);
                        }
                        if (filteredSection.Members.Count > 0)
                        {
                            filtered.Add(filteredSection);
                        }
                    }
                    else
                    {
                        filtered.AddRange(FilterItems(new[] { item }, keyword));
                    }
                }
            }
            ConnectionListTree.ItemsSource = filtered;
            ConnectionListTree.Items.Refresh();

            // Example: for roots [collapsed section S1, open section S2 holding connection c] the
            // first item is c, and its row is selected. If no row container is found, nothing is
            // selected.
            object? item0 = FirstItem(filtered);
            if (item0 != null)
            {
                TreeViewItem? item0Container = ContainerFor(item0);
                if (item0Container != null)
                {
                    item0Container.IsSelected = true;
                }
            }
            // True only for changes to the search text, so focus stays in the search box while the
            // user types; snapshot reloads leave focus where it is.
            if (shouldFocus)
            {
                ConnectionSearchField.Focus();
            }
        }

        /// <summary>
        /// Connections are kept when their name contains the keyword; groups are filtered
        /// recursively and dropped when nothing is left. Any other kind of item, such as a
        /// placeholder, is dropped. Example: for "prod", group Servers holding Prod-DB and Test
        /// becomes a copy holding only Prod-DB.
        /// </summary>
        private List<object> FilterItems(IEnumerable<object> items, string keyword)
        {
            List<object> filtered = new();
            foreach (object item in items)
            {
                if (item is Models.ConnectionGroup group)
                {
                    Models.ConnectionGroup filteredGroup = FilterGroup(group, keyword);
                    if (filteredGroup.Members.Count > 0)
                    {
                        filtered.Add(filteredGroup);
                    }
                }
                else if (item is Models.Connection connection)
                {
                    if (string.IsNullOrEmpty(keyword) || connection.Name.ToLower().Contains(keyword))
                    {
                        filtered.Add(item);
                    }
                }
            }
            return filtered;
        }

        private Models.ConnectionGroup FilterGroup(Models.ConnectionGroup source, string keyword)
        {
            Models.ConnectionGroup filteredGroup = new();
            // A new group is built from the source's Raw and SourceID rather than reused, so
            // filtering never changes the real group's members. Only connection names are tested,
            // so a group whose own name matches but whose members do not is dropped.
            filteredGroup.InitData(source.Raw, source.SourceID);
            foreach (object item in source.Members)
            {
                if (item is Models.ConnectionGroup group)
                {
                    Models.ConnectionGroup filteredSubGroup = FilterGroup(group, keyword);
                    if (filteredSubGroup.Members.Count > 0)
                    {
                        filteredGroup.Members.Add(filteredSubGroup);
                    }
                }
                else if (item is Models.Connection)
                {
                    if (string.IsNullOrEmpty(keyword) || ((Models.Connection)item).Name.ToLower().Contains(keyword))
                    {
                        filteredGroup.Members.Add(item);
                    }
                }
            }
            return filteredGroup;
        }

        private void StartSearchingConnections(object sender, ExecutedRoutedEventArgs e)
        {
            // Selecting all the text lets the next keystroke replace the old search.
            ConnectionSearchField.Focus();
            ConnectionSearchField.SelectAll();
        }

        private void ConnectionTreePreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            TreeViewItem? item = VisualUpwardSearch(e.OriginalSource as DependencyObject);
            // Section headers are handled here, so the tree never selects them. Only the first
            // press toggles the section, so a double click toggles it once. Placeholder rows
            // swallow clicks so they can never be selected.
            if (item?.Header is Models.ConnectionSourceSection section)
            {
                e.Handled = true;
                if (e.ClickCount == 1)
                {
                    ToggleSection(section);
                }
            }
            else if (item?.Header is Models.ConnectionSourcePlaceholder)
            {
                e.Handled = true;
            }
        }

        private void ConnectionTreeItemLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is TreeViewItem item &&
                item.Header is Models.ConnectionSourceSection or Models.ConnectionSourcePlaceholder)
            {
                // Sections and placeholders cannot take focus, so keyboard navigation in the tree
                // skips them.
                item.Focusable = false;
            }
        }

        private void ToggleSection(Models.ConnectionSourceSection section)
        {
            // Before a section collapses, a selected row inside it is deselected so that the
            // selection is not left hidden.
            if (section.Expanded &&
                ConnectionListTree.ItemContainerGenerator.ContainerFromItem(section) is TreeViewItem container)
            {
                DeselectWithin(container);
            }
            section.Expanded = !section.Expanded;
            // While filtering, the clicked section is a copy, so the matching sections among the
            // roots are updated too; that state survives the next filter pass. The new state is
            // then saved with the service.
            foreach (Models.ConnectionSourceSection other in ConnectionGroups.OfType<Models.ConnectionSourceSection>())
            {
                if (other.SourceID == section.SourceID)
                {
                    other.Expanded = section.Expanded;
                }
            }
            Service.ConnectionService.SetCollapsed(section.SourceID, !section.Expanded);
        }

        /// <summary>
        /// Collapsed sections are skipped, and open sections are searched recursively. For a group,
        /// its first member is returned, whatever its type, or null when it is empty, and the
        /// search stops there. A connection is returned as it is.
        /// </summary>
        private static object? FirstItem(IEnumerable<object> items)
        {
            foreach (object item in items)
            {
                if (item is Models.ConnectionSourceSection section)
                {
                    if (!section.Expanded)
                    {
                        continue;
                    }

                    object? memberItem = FirstItem(section.Members);
                    if (memberItem != null)
                    {
                        return memberItem;
                    }
                    continue;
                }
                else if (item is Models.ConnectionGroup group)
                {
                    return group.Members.Count > 0 ? group.Members[0] : null;
                }
                else if (item is Models.Connection)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Turns the roots into one list of rows: members of open sections, without placeholders,
        /// plus the other roots. Collapsed sections add nothing, and group members are not expanded
        /// here.
        /// </summary>
        private static List<object> TopLevelRows(IEnumerable<object> items)
        {
            List<object> flattened = new();
            foreach (object item in items)
            {
                if (item is Models.ConnectionSourceSection section)
                {
                    if (section.Expanded)
                    {
                        flattened.AddRange(section.Members.Where(member => member is not Models.ConnectionSourcePlaceholder));
                    }
                }
                else
                {
                    flattened.Add(item);
                }
            }
            return flattened;
        }

        private TreeViewItem? ContainerFor(object item)
        {
            ItemsControl parent = ConnectionListTree;
            // When the item is anywhere inside a section, even in nested groups, the lookup starts
            // from that section's row. UpdateLayout forces the row to be generated if it does not
            // exist yet. Otherwise the lookup starts from the tree itself.
            if (ConnectionListTree.ItemsSource is List<object> rows &&
                rows.OfType<Models.ConnectionSourceSection>()
                    .FirstOrDefault(section => Holds(section.Members, item)) is { } section)
            {
                if (ConnectionListTree.ItemContainerGenerator.ContainerFromItem(section) == null)
                {
                    ConnectionListTree.UpdateLayout();
                }
                if (ConnectionListTree.ItemContainerGenerator.ContainerFromItem(section) is TreeViewItem sectionContainer)
                {
                    parent = sectionContainer;
                }
            }
            return Control.TreeViewVirtualizingStackPanel.GetTreeViewItem(parent, item);
        }

        /// <summary>
        /// Searches depth-first through generated rows only, and clears only the first selected row
        /// it finds. Returns true when a row was deselected.
        /// </summary>
        private static bool DeselectWithin(ItemsControl parent)
        {
            foreach (object item in parent.Items)
            {
                if (parent.ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem container)
                {
                    if (container.IsSelected)
                    {
                        container.IsSelected = false;
                        return true;
                    }
                    if (DeselectWithin(container))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Compares by reference and descends through group members, but not through section
        /// members.
        /// </summary>
        private static bool Holds(IEnumerable<object> items, object item)
        {
            foreach (object member in items)
            {
                if (ReferenceEquals(member, item))
                {
                    return true;
                }
                if (member is Models.ConnectionGroup group && Holds(group.Members, item))
                {
                    return true;
                }
            }
            return false;
        }

        private void WindownKeyDown(object sender, KeyEventArgs e)
        {
            // Escape closes the dialog without a choice, leaving SelectedConnection null.
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        private void ConnectionListKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Return)
            {
                OpenConnection();
            }
        }

        private void ViewDidLoad(object sender, RoutedEventArgs e)
        {
            // Focus starts in the tree, so the arrow keys and Return act on the list straight
            // away.
            ConnectionListTree.Focus();
        }

        private void SearchPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (ConnectionListTree.ItemsSource is List<object> groups &&
                groups.Select(o => o is Models.ConnectionGroup x && x.GroupVisibility == Visibility.Visible) != null &&
                e.IsDown)
            {
                // The arrow keys move the tree selection while focus stays in the search box.
                // Nothing happens until some item is selected.
                object? selectedItem = ConnectionListTree.SelectedItem;
                if (selectedItem != null)
                {
                    List<object> flattened = TopLevelRows(groups);
                    if (e.Key == Key.Down && flattened.Count > 0)
                    {
                        // Example: rows [visible group G holding a and b, connection c] become [G,
                        // a, b, c]. If a is selected, Down selects b; if c is selected, it stays
                        // on c. An item not in the list gives index -1, so Down selects the first
                        // entry.
                        object item = NextItem(flattened, selectedItem);
                        if (ContainerFor(item) is TreeViewItem container)
                        {
                            container.IsSelected = true;
                        }
                    }
                    if (e.Key == Key.Up && flattened.Count > 0)
                    {
                        object item = PreviousItem(flattened, selectedItem);
                        if (ContainerFor(item) is TreeViewItem container)
                        {
                            container.IsSelected = true;
                        }
                    }
                    if (e.Key == Key.Return || e.Key == Key.Return)
                    {
                        OpenConnection();
                    }
                }
            }
        }

        /// <summary>
        /// Only visible groups are added, each followed by its direct members; connections at the
        /// top level are added as they are, and all other items are dropped. Only one level of
        /// group members is expanded.
        /// </summary>
        private object NextItem(List<object> groups, object? currentItem)
        {
            List<object> flattened = new();
            foreach (object item in groups)
            {
                if (item is Models.ConnectionGroup group && group.GroupVisibility == Visibility.Visible)
                {
                    flattened.Add(group);
                    flattened.AddRange(group.Members);
                }
                else if (item is Models.Connection connection)
                {
                    flattened.Add(connection);
                }
            }
            if (currentItem == null)
            {
                return flattened[0];
            }
            int currentIndex = flattened.IndexOf(currentItem);
            return currentIndex == flattened.Count - 1 ? flattened[currentIndex] : flattened[currentIndex + 1];
        }

        private object PreviousItem(List<object> groups, object? currentItem)
        {
            List<object> flattened = new();
            foreach (object item in groups)
            {
                if (item is Models.ConnectionGroup group && group.GroupVisibility == Visibility.Visible)
                {
                    flattened.Add(group);
                    flattened.AddRange(group.Members);
                }
                else if (item is Models.Connection connection)
                {
                    flattened.Add(connection);
                }
            }
            if (currentItem == null)
            {
                return flattened[0];
            }

            int currentIndex = flattened.IndexOf(currentItem);
            // Up at the first entry stays there, and an item not in the list (index -1) also gives
            // the first entry; otherwise the previous entry is returned.
            return currentIndex <= 0 ? flattened[0] : currentIndex > flattened.Count ? flattened[flattened.Count - 1] : flattened[currentIndex - 1];
        }

        /// <summary>
        /// Filtered lists hold the same connection objects as the roots, so notifying the roots
        /// also updates the rows on screen.
        /// </summary>
        public void UpdateTagColors()
        {
            UpdateTagColorFor(ConnectionGroups);
        }

        private void UpdateTagColorFor(IEnumerable<object> items)
        {
            foreach (object item in items)
            {
                if (item is Models.ConnectionSourceSection section)
                {
                    UpdateTagColorFor(section.Members);
                }
                else if (item is Models.ConnectionGroup group)
                {
                    UpdateTagColorFor(group.Members);
                }
                else if (item is Models.Connection connection)
                {
                    // Raising the change for TagColor makes bindings read the color again; the
                    // connection itself is not changed.
                    connection.OnPropertyChanged("TagColor");
                }
            }
        }

        /// <summary>
        /// Same as the first load: fetch in the background, then rebuild the tree. The method is
        /// fire-and-forget, so callers cannot await it.
        /// </summary>
        public async void ReloadOnConnectionPathChanged()
        {
            await FetchConnectionsAsync();
            FilterConnections(false);
        }

        /// <summary>
        /// The menu helper's actions use the right-clicked item while a menu is targeting one, and
        /// the tree selection otherwise.
        /// </summary>
        object? IConnectionListMenuHost.ActionTarget => ConnectionForAction();

        IReadOnlyList<object> IConnectionListMenuHost.ActionItems => Array.Empty<object>();

        long IConnectionListMenuHost.ActionRevision => connectionListRevision;

        IReadOnlyList<object> IConnectionListMenuHost.RootItems => ConnectionGroups;

        /// <summary>
        /// The list the tree currently shows, or a new empty list when ItemsSource is not a
        /// List&lt;object&gt;.
        /// </summary>
        IReadOnlyList<object> IConnectionListMenuHost.DisplayedItems => ConnectionListTree.ItemsSource
            as List<object> ?? new List<object>();

        /// <summary>
        /// Returns null and shows all sources; the two empty members below do nothing in this
        /// dialog.
        /// </summary>
        string? IConnectionListMenuHost.ShownSourceID => null;

        void IConnectionListMenuHost.WillAddItemsTo(string sourceID) { }

        void IConnectionListMenuHost.ReloadConnectionList()
        {
            ReloadConnectionListSnapshot();
        }

        void IConnectionListMenuHost.CreateConnection()
        {
            NewConnectionFlow.PresentMainWindowForNewConnection("", connectionListMenu.GetSourceID());
        }

        void IConnectionListMenuHost.OnConnectionFormReload(object? sender, EventArgs e) { }
    }

    /// <summary>
    /// Holds a name and its own observable list of the given plugins. The plugin objects are
    /// shared, but later changes to the passed list do not reach Plugins. A null list throws when
    /// the plugins are copied.
    /// </summary>
    public class PluginSection
    {
        public ObservableCollection<Models.Plugin> Plugins { get; set; }
        public string Name { get; set; }

        public PluginSection(string name, List<Models.Plugin> plugins)
        {
            Name = name;
            Plugins = new();
            plugins.ForEach(o => Plugins.Add(o));
        }
    }
}
