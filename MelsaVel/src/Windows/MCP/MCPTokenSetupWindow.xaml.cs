/*
 * Runs one shared window that either builds a new MCP access token from a form or shows an
 * existing token's details read-only. ShowCreate and ShowDetails reuse one instance through
 * GetOrCreate, bring it forward, then Reload rebuilds the connection tree from the saved
 * connections and groups and either resets the form or fills it from the token. The checkbox,
 * level and combo handlers all read and write shared selection state: enabledConnectionIds,
 * connectionLevels and fallbackLevel. The isReadOnlyMode, isCreatingToken and isUpdatingControls
 * flags gate what those handlers may change. Creating a token checks the form and turns it into a
 * configuration tuple, generates the token on a background task through the token store, then
 * shows the plaintext and copies it to the clipboard.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MelsaVel.Source.MCP;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Service.ConnectionSources;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Workspace.Control;

namespace MelsaVel.Source.Windows.MCP
{
    using MelsaVel = global::MelsaVel.Source.MCP.MelsaVel;
    public partial class MCPTokenSetupWindow : Window
    {
        /// <summary>
        /// The one live instance handed out by GetOrCreate; OnClosed clears it, so the next request
        /// builds a fresh window.
        /// </summary>
        private static MCPTokenSetupWindow shared;
        private const string TokenDetailDateFormat = "yyyy-MM-dd HH:mm";
        /// <summary>
        /// Index 3 of the permission combo can never stay selected, because
        /// PermissionSelectionChanged puts the previous index back. Index 4 selects custom
        /// per-connection levels.
        /// </summary>
        private const int PermissionSeparatorIndex = 3;
        private const int CustomPermissionIndex = 4;

        /// <summary>
        /// Root nodes of the connection tree. ReloadConnectionItems replaces this list, and
        /// ReloadConnectionTree binds it to the TreeView.
        /// </summary>
        private List<MCPTokenConnectionTreeNode> connectionItems = new List<MCPTokenConnectionTreeNode>();
        /// <summary>
        /// Caches each Connection's Guid by object identity, so the caching ignores any Equals
        /// override on Connection. It is cleared on every reload.
        /// </summary>
        private readonly Dictionary<Connection, Guid> connectionIdsByObject =
            new Dictionary<Connection, Guid>(ReferenceComparer<Connection>.Instance);
        /// <summary>
        /// False while InitializeComponent runs, so change events raised while the XAML loads are
        /// ignored by the handlers.
        /// </summary>
        private readonly bool controlsReady;
        /// <summary>
        /// Counts the TrackConnection calls made during the last tree build, which means it counts
        /// only connections that were actually placed in the tree.
        /// </summary>
        private int connectionCount;
        private readonly RotateTransform progressRotation = new RotateTransform();
        private bool isCreatingToken;
        private bool isReadOnlyMode;
        /// <summary>
        /// Set while code fills the controls, so change handlers skip clearing errors and
        /// refreshing toggles.
        /// </summary>
        private bool isUpdatingControls;
        /// <summary>
        /// Maps a Connection to its Guid. TokenConnectionItems replaces it with a map built from
        /// the loaded snapshot before any connection is tracked.
        /// </summary>
        private Func<Connection, Guid> connectionUuid = MCPConnectionResolver.UuidFor;
        private HashSet<Guid> enabledConnectionIds = new HashSet<Guid>();
        private Dictionary<Guid, TokenPermissions> connectionLevels = new Dictionary<Guid, TokenPermissions>();
        /// <summary>
        /// Level used for any connection that has no entry in connectionLevels. It is ReadWrite
        /// when creating, and the token's base permission when showing details.
        /// </summary>
        private TokenPermissions fallbackLevel = TokenPermissions.ReadWrite;
        /// <summary>
        /// Last selected index other than the separator. It starts at 2, which matches the
        /// FullAccess default that ResetForm selects.
        /// </summary>
        private int lastPermissionIndex = 2;

        public MCPTokenSetupWindow()
        {
            InitializeComponent();
            // The transform is attached once here, and the progress animation later rotates this
            // same instance.
            ProgressIndicator.RenderTransform = progressRotation;
            Loaded += WindowLoaded;
            controlsReady = true;
        }

        /// <summary>
        /// Connection access combo index 0 means all connections and index 1 means only the checked
        /// ones.
        /// </summary>
        private bool IsLimitedConnectionAccess => ConnectionAccessComboBox.SelectedIndex == 1;

        private bool IsCustomPermissions => PermissionComboBox.SelectedIndex == CustomPermissionIndex;

        public static MCPTokenSetupWindow GetOrCreate()
        {
            // A new window gets an owner only when it is first created, so a reused window keeps
            // the owner it had.
            if (shared != null) return shared;
            MCPTokenSetupWindow window = new MCPTokenSetupWindow();
            AssignOwner(window);
            shared = window;
            return shared;
        }

        public static void ShowCreate()
        {
            // Present comes before Reload, so the window is shown and loaded when the form and
            // tree are rebuilt.
            MCPTokenSetupWindow control = GetOrCreate();
            control.Present();
            control.Reload();
        }

        public static void ShowDetails(MCPAuthToken token)
        {
            if (token == null) throw new ArgumentNullException(nameof(token));
            MCPTokenSetupWindow control = GetOrCreate();
            control.Present();
            control.Reload(token);
        }

        /// <summary>
        /// Sets the owner only when that window is loaded, visible and not this same window. Any
        /// exception is just logged, and the window then opens without an owner.
        /// </summary>
        private static void AssignOwner(Window window)
        {
            try
            {
                Window owner = AppDelegate.GetOwnerWindow();
                if (owner != null && !ReferenceEquals(owner, window) && owner.IsLoaded && owner.IsVisible)
                {
                    window.Owner = owner;
                    window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                }
            }
            catch (Exception ex)
            {
                MelsaVel.Notice("Could not set the owner of the MCP token window: " + ex.Message);
            }
        }

        private void Present()
        {
            if (!IsVisible) Show();
            SystemService.ActivateWindow(this);
        }

        /// <summary>
        /// The spinner animation is stopped first. The static instance is cleared only if it still
        /// points to this window, so closing an older instance cannot drop a newer one.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            StopProgressAnimation();
            base.OnClosed(e);
            if (ReferenceEquals(shared, this)) shared = null;
        }

        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            // Searches the visual tree below this window for a TitleBar and empties its text. The
            // window's Title resource is still set in Reload.
            TitleBar title = ViewUtils.VisualDownwardSearch<TitleBar>(this);
            if (title != null) title.Title = string.Empty;
        }

        /// <summary>
        /// Order matters here. The tree and connectionCount are rebuilt first, and the selection
        /// state is cleared, before ResetForm runs. ResetForm ends in SetCreating, which walks the
        /// new nodes to refresh toggles and the hint.
        /// </summary>
        public void Reload()
        {
            isReadOnlyMode = false;
            this.SetResourceReference(TitleProperty, "MCP_Create_token_window");
            ReloadConnectionItems();
            enabledConnectionIds = new HashSet<Guid>();
            connectionLevels = new Dictionary<Guid, TokenPermissions>();
            fallbackLevel = TokenPermissions.ReadWrite;
            ResetForm();
            ReloadConnectionTree();
            ExpandConnectionGroups();
            UpdateConnectionHint();
        }

        /// <summary>
        /// ConfigureForTokenDetails must run after the tree is rebuilt, because for an all-access
        /// token it marks every connection in the tree as enabled.
        /// </summary>
        public void Reload(MCPAuthToken token)
        {
            if (token == null) throw new ArgumentNullException(nameof(token));
            isReadOnlyMode = true;
            this.SetResourceReference(TitleProperty, "MCP_Token_details_window");
            ReloadConnectionItems();
            ConfigureForTokenDetails(token);
            ReloadConnectionTree();
            ExpandConnectionGroups();
            UpdateConnectionHint();
        }

        private void ReloadConnectionTree()
        {
            RefreshVisibleConnectionToggleStates();
            // The source is set to null and then back, so the TreeView regenerates its items even
            // when connectionItems is the same list instance.
            ConnectionTreeView.ItemsSource = null;
            ConnectionTreeView.ItemsSource = connectionItems;
        }

        private void NameTextChanged(object sender, TextChangedEventArgs e)
        {
            if (!controlsReady || isUpdatingControls) return;
            ClearError();
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Any exception that escaped this async void handler would be raised on the dispatcher, so
        /// it is caught here and logged.
        /// </summary>
        private async void CreateTokenClick(object sender, RoutedEventArgs e)
        {
            try
            {
                await CreateTokenAsync();
            }
            catch (Exception ex)
            {
                MelsaVel.Notice("Failed to create MCP token: " + ex.Message);
            }
        }

        private async Task CreateTokenAsync()
        {
            // Nothing happens in details mode. A null configuration means BuildConfiguration has
            // already shown the error.
            if (isReadOnlyMode) return;
            var configuration = BuildConfiguration();
            if (configuration == null) return;

            // Controls are disabled and the spinner started before the first await, so the form
            // cannot be edited or submitted twice while the token is generated.
            SetCreating(true);
            string token;
            try
            {
                MCPTokenStore store = await TokenStoreForSetupAsync();
                // The tuple values are read into locals on the UI thread, and the background
                // lambda captures only those locals.
                string name = configuration.Value.Name;
                TokenPermissions permissions = configuration.Value.Permissions;
                ConnectionAccess connectionAccess = configuration.Value.ConnectionAccess;
                var connectionPermissions = configuration.Value.ConnectionPermissions;
                var result = await Task.Run(() => store.Generate(
                    name,
                    permissions,
                    connectionAccess,
                    null,
                    true,
                    true,
                    connectionPermissions));
                token = result.PlaintextToken;
            }
            catch (Exception ex)
            {
                MelsaVel.Notice("Failed to generate MCP token: " + ex.Message);
                SetCreating(false);
                ShowError(ex.Message);
                return;
            }

            // The change notice is posted only after a successful generate. It is sent before the
            // token text is displayed.
            MCPTokenStore.PostDidChange();
            SetCreating(false);
            DisplayGeneratedToken(token);
        }

        private void ConnectionAccessSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!controlsReady || isUpdatingControls) return;
            ClearError();
            UpdateConnectionAccessMode();
        }

        /// <summary>
        /// The separator check runs even during programmatic updates. Setting SelectedIndex here
        /// raises this handler again with the restored index, and that second call records it as
        /// lastPermissionIndex.
        /// </summary>
        private void PermissionSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!controlsReady) return;
            if (PermissionComboBox.SelectedIndex == PermissionSeparatorIndex)
            {
                PermissionComboBox.SelectedIndex = lastPermissionIndex;
                return;
            }

            lastPermissionIndex = PermissionComboBox.SelectedIndex;
            if (isUpdatingControls) return;
            ClearError();
            // Toggles are refreshed because the level popups on each connection appear only when
            // the custom index is selected.
            RefreshVisibleConnectionToggleStates();
        }

        /// <summary>
        /// Callback from a connection node's level control: index 0 stores ReadOnly and any other
        /// index stores ReadWrite. In details mode nothing is stored, and the refresh puts the
        /// controls back to the stored state.
        /// </summary>
        private void ConnectionLevelChanged(MCPTokenConnectionNode node, int index)
        {
            if (isReadOnlyMode)
            {
                RefreshVisibleConnectionToggleStates();
                return;
            }
            connectionLevels[ConnectionId(node.Connection)] = index == 0
                ? TokenPermissions.ReadOnly
                : TokenPermissions.ReadWrite;
            ClearError();
        }

        private void ConnectionCheckBoxClick(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = sender as CheckBox;
            if (checkBox?.DataContext is not MCPTokenConnectionNode node) return;

            // In details mode the click is undone by redrawing every toggle from
            // enabledConnectionIds.
            if (isReadOnlyMode)
            {
                RefreshVisibleConnectionToggleStates();
                return;
            }
            Guid id = ConnectionId(node.Connection);
            if (checkBox.IsChecked == true)
            {
                enabledConnectionIds.Add(id);
            }
            else
            {
                enabledConnectionIds.Remove(id);
            }
            ClearError();
            // The whole tree is refreshed, not just this node, so each parent group's tri-state
            // checkbox follows the change.
            RefreshVisibleConnectionToggleStates();
            UpdateConnectionHint();
        }

        /// <summary>
        /// A fully checked group unchecks all its connections, and a partial or empty one checks
        /// them all. Example: a group with three connections, one of them enabled, has state null,
        /// so all three ids are added.
        /// </summary>
        private void ConnectionGroupCheckBoxClick(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = sender as CheckBox;
            if (checkBox?.DataContext is not MCPTokenConnectionContainerNode node) return;

            if (isReadOnlyMode)
            {
                RefreshVisibleConnectionToggleStates();
                return;
            }
            List<Guid> ids = ConnectionIds(node);
            // A group with no connections beneath it has nothing to toggle, so its checkbox is
            // only redrawn.
            if (ids.Count == 0)
            {
                RefreshVisibleConnectionToggleStates();
                return;
            }

            if (ConnectionState(node) == true)
            {
                foreach (Guid id in ids) enabledConnectionIds.Remove(id);
            }
            else
            {
                enabledConnectionIds.UnionWith(ids);
            }
            ClearError();
            RefreshVisibleConnectionToggleStates();
            UpdateConnectionHint();
        }

        /// <summary>
        /// The expansion is written both to the node's group and to the live group from
        /// ConnectionService when one is found, so later reloads read the same state. The group is
        /// saved only when its Raw data holds a non-blank "ID" entry, and a failed save is only
        /// logged.
        /// </summary>
        private void GroupExpansionChanged(MCPTokenConnectionGroupNode node, bool expanded)
        {
            bool value = expanded;
            node.Group.IsExpanded = value;
            ConnectionGroup liveGroup = LiveConnectionGroup(node.Group) ?? node.Group;
            liveGroup.IsExpanded = value;
            try
            {
                if (liveGroup.Raw.TryGetValue("ID", out object groupId) &&
                    !string.IsNullOrWhiteSpace(groupId?.ToString()))
                {
                    liveGroup.Save();
                }
            }
            catch (Exception ex)
            {
                MelsaVel.Notice("Failed to save the connection group expansion state: " + ex.Message);
            }
        }

        /// <summary>
        /// Looks the group up by Key. It returns null for a blank ID or when the lookup throws, and
        /// the caller then falls back to the node's own group.
        /// </summary>
        private static ConnectionGroup LiveConnectionGroup(ConnectionGroup group)
        {
            if (string.IsNullOrWhiteSpace(group.ID)) return null;
            try
            {
                return ConnectionService.FindGroup(group.Key);
            }
            catch (Exception ex)
            {
                MelsaVel.Notice("Failed to look up the connection group: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns null after showing an inline error. A name made only of spaces trims to empty
        /// and is rejected. Limited access needs at least one connection in the tree and at least
        /// one enabled id.
        /// </summary>
        private (
            string Name,
            TokenPermissions Permissions,
            ConnectionAccess ConnectionAccess,
            Dictionary<Guid, TokenPermissions> ConnectionPermissions)? BuildConfiguration()
        {
            string name = (NameTextBox.Text ?? "").Trim();
            if (name.Length == 0)
            {
                ShowError(Localizer.Localized("MCP_Token_name_required"));
                return null;
            }

            if (IsLimitedConnectionAccess)
            {
                if (connectionCount <= 0)
                {
                    ShowError(Localizer.Localized("MCP_No_connections_for_limited"));
                    return null;
                }
                if (enabledConnectionIds.Count == 0)
                {
                    ShowError(Localizer.Localized("MCP_Enable_one_connection"));
                    return null;
                }
            }

            return (name, SelectedPermissions(), SelectedConnectionAccess(), SelectedConnectionPermissions());
        }

        /// <summary>
        /// Maps combo indexes to the base permission: 1 is ReadWrite, 2 is FullAccess, custom is
        /// ReadWrite, and anything else, such as 0, is ReadOnly.
        /// </summary>
        private TokenPermissions SelectedPermissions()
        {
            switch (PermissionComboBox.SelectedIndex)
            {
                case 1: return TokenPermissions.ReadWrite;
                case 2: return TokenPermissions.FullAccess;
                case CustomPermissionIndex: return TokenPermissions.ReadWrite;
                default: return TokenPermissions.ReadOnly;
            }
        }

        /// <summary>
        /// Empty unless custom levels are chosen. Each connection in scope gets its explicit level
        /// or fallbackLevel. Example: with a fallback of ReadWrite, A set to ReadOnly and B left
        /// alone, the result is {A: ReadOnly, B: ReadWrite}.
        /// </summary>
        private Dictionary<Guid, TokenPermissions> SelectedConnectionPermissions()
        {
            var permissions = new Dictionary<Guid, TokenPermissions>();
            if (!IsCustomPermissions) return permissions;

            IEnumerable<Guid> ids = IsLimitedConnectionAccess
                ? enabledConnectionIds
                : new HashSet<Guid>(connectionItems.SelectMany(item => ConnectionIds(item)));
            foreach (Guid id in ids)
            {
                permissions[id] = connectionLevels.TryGetValue(id, out TokenPermissions explicitLevel)
                    ? explicitLevel
                    : fallbackLevel;
            }
            return permissions;
        }

        private ConnectionAccess SelectedConnectionAccess()
        {
            if (!IsLimitedConnectionAccess) return ConnectionAccess.All;
            // Limited access with no connections becomes All. BuildConfiguration already blocks
            // that case before a token is created.
            return connectionCount <= 0 ? ConnectionAccess.All : ConnectionAccess.Limited(enabledConnectionIds);
        }

        /// <summary>
        /// The output box shows the detail text instead of a secret. All control changes run under
        /// isUpdatingControls, so the handlers leave the loaded state alone.
        /// </summary>
        private void ConfigureForTokenDetails(MCPAuthToken token)
        {
            TitleTextBlock.SetResourceReference(TextBlock.TextProperty, "MCP_Access_token_details");
            TokenOutputTitleTextBlock.SetResourceReference(TextBlock.TextProperty, "MCP_Token_details");
            TokenOutputMessageTextBlock.SetResourceReference(TextBlock.TextProperty, "MCP_Token_shown_once");
            TokenTextBox.Text = TokenDetailText(token);
            isUpdatingControls = true;
            try
            {
                NameTextBox.Text = token.Name;
                // The base permission is selected first so fallbackLevel and the combo agree. A
                // token with custom levels then moves the combo to index 4.
                SelectPermissions(token.Permissions);
                connectionLevels = token.ConnectionPermissions.ToDictionary(pair => pair.Key, pair => pair.Value);
                fallbackLevel = token.Permissions;
                if (token.HasCustomPermissions) PermissionComboBox.SelectedIndex = CustomPermissionIndex;
                if (token.ConnectionAccess.IsAll)
                {
                    ConnectionAccessComboBox.SelectedIndex = 0;
                    // For an all-access token, every connection in the tree is marked enabled so
                    // the read-only toggles all appear checked.
                    enabledConnectionIds = new HashSet<Guid>(connectionItems.SelectMany(item => ConnectionIds(item)));
                }
                else
                {
                    ConnectionAccessComboBox.SelectedIndex = 1;
                    enabledConnectionIds = new HashSet<Guid>(token.ConnectionAccess.AllowedIds ?? Array.Empty<Guid>());
                }
            }
            finally
            {
                isUpdatingControls = false;
            }
            CreateButton.Visibility = Visibility.Hidden;
            ClearError();
            SetCreating(false);
        }

        /// <summary>
        /// Any permission value other than the three listed leaves the current selection unchanged.
        /// </summary>
        private void SelectPermissions(TokenPermissions permissions)
        {
            if (permissions == TokenPermissions.ReadOnly)
            {
                PermissionComboBox.SelectedIndex = 0;
            }
            else if (permissions == TokenPermissions.ReadWrite)
            {
                PermissionComboBox.SelectedIndex = 1;
            }
            else if (permissions == TokenPermissions.FullAccess)
            {
                PermissionComboBox.SelectedIndex = 2;
            }
        }

        /// <summary>
        /// Each localized string is used as a format string with one value. The "-" marks a token
        /// that has never been used, and the expiry line appears only when an expiry is set. Lines
        /// are joined with "\n".
        /// </summary>
        private static string TokenDetailText(MCPAuthToken token)
        {
            var lines = new List<string>
            {
                string.Format(Localizer.Localized("MCP_Detail_prefix"), token.Prefix),
                string.Format(Localizer.Localized("MCP_Detail_status"), TokenStatus(token)),
                string.Format(Localizer.Localized("MCP_Detail_created"), FormatTokenDetailDate(token.CreatedAt)),
                string.Format(Localizer.Localized("MCP_Detail_last_used"),
                    token.LastUsedAt.HasValue ? FormatTokenDetailDate(token.LastUsedAt.Value) : "-")
            };
            if (token.ExpiresAt.HasValue)
            {
                lines.Add(string.Format(Localizer.Localized("MCP_Detail_expires"), FormatTokenDetailDate(token.ExpiresAt.Value)));
            }
            lines.Add(Localizer.Localized("MCP_Detail_token_value"));
            return string.Join("\n", lines);
        }

        private static string FormatTokenDetailDate(DateTime date)
        {
            // A value of Unspecified kind is taken as UTC before it is converted to local time.
            // Times are formatted with the invariant culture, so the fixed pattern's separators do
            // not change with locale.
            DateTime utcDate = date.Kind == DateTimeKind.Unspecified
                ? DateTime.SpecifyKind(date, DateTimeKind.Utc)
                : date;
            return utcDate.ToLocalTime().ToString(TokenDetailDateFormat, CultureInfo.InvariantCulture);
        }

        private static string TokenStatus(MCPAuthToken token)
        {
            // Active is checked first and expired next. A token that is neither active nor expired
            // is shown as revoked.
            if (token.IsEffectivelyActive) return Localizer.Localized("MCP_Token_active");
            if (token.IsExpired) return Localizer.Localized("MCP_Token_expired");
            return Localizer.Localized("MCP_Token_revoked");
        }

        /// <summary>
        /// Restores the create-mode defaults: a localized placeholder name, permission index 2
        /// (FullAccess) and all-connection access, with the Create button visible again.
        /// </summary>
        private void ResetForm()
        {
            TitleTextBlock.SetResourceReference(TextBlock.TextProperty, "MCP_Create_access_token");
            TokenOutputTitleTextBlock.SetResourceReference(TextBlock.TextProperty, "MCP_Access_token");
            TokenOutputMessageTextBlock.SetResourceReference(TextBlock.TextProperty, "MCP_Save_token_warning");
            TokenTextBox.Text = "";
            isUpdatingControls = true;
            try
            {
                NameTextBox.Text = Localizer.Localized("MCP_Untitled_token");
                PermissionComboBox.SelectedIndex = 2;
                ConnectionAccessComboBox.SelectedIndex = 0;
            }
            finally
            {
                isUpdatingControls = false;
            }
            CreateButton.Visibility = Visibility.Visible;
            ClearError();
            SetCreating(false);
        }

        /// <summary>
        /// Enabled and visible state for the controls is recomputed here for every mode. Cancel is
        /// disabled while a token is generated. In details mode the Create button stays hidden and
        /// disabled even when creation is not running. The method ends by refreshing the tree,
        /// toggles and hint.
        /// </summary>
        private void SetCreating(bool isCreating)
        {
            isCreatingToken = isCreating;
            ProgressIndicator.Visibility = isCreating ? Visibility.Visible : Visibility.Hidden;
            if (isCreating) StartProgressAnimation();
            else StopProgressAnimation();
            CreateButton.IsEnabled = !isCreating;
            CancelButton.IsEnabled = !isCreating;
            NameTextBox.IsEnabled = !isReadOnlyMode && !isCreating;
            PermissionComboBox.IsEnabled = !isReadOnlyMode && !isCreating;
            ConnectionAccessComboBox.IsEnabled = !isReadOnlyMode && !isCreating;
            if (isReadOnlyMode)
            {
                CreateButton.Visibility = Visibility.Hidden;
                CreateButton.IsEnabled = false;
            }
            UpdateConnectionAccessMode();
        }

        private void StartProgressAnimation()
        {
            // One full turn per second, repeated until StopProgressAnimation removes it by passing
            // a null animation.
            DoubleAnimation animation = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(1)));
            animation.RepeatBehavior = RepeatBehavior.Forever;
            progressRotation.BeginAnimation(RotateTransform.AngleProperty, animation);
        }

        private void StopProgressAnimation()
        {
            progressRotation.BeginAnimation(RotateTransform.AngleProperty, null);
        }

        private void DisplayGeneratedToken(string tokenText)
        {
            TokenTextBox.Text = tokenText;
            CreateButton.Visibility = Visibility.Hidden;
            CreateButton.IsEnabled = false;
            // The text box keeps the token after the copy, and the hidden, disabled Create button
            // stops a second token from being made from the same form.
            SystemService.TrySaveToClipboard(tokenText);
        }

        private void ShowError(string message)
        {
            ErrorTextBlock.Text = message;
            // The tooltip repeats the same message as the text.
            ErrorTextBlock.ToolTip = message;
            ErrorTextBlock.Visibility = Visibility.Visible;
        }

        private void ClearError()
        {
            ErrorTextBlock.Text = "";
            ErrorTextBlock.ToolTip = null;
            // Hidden rather than Collapsed keeps the error line's layout space, so the form does
            // not shift when an error comes and goes.
            ErrorTextBlock.Visibility = Visibility.Hidden;
        }

        private void UpdateConnectionHint()
        {
            // Only enabled ids that are still in the tree are counted, so stored ids for
            // connections no longer in the tree do not inflate the count. Example: 5 connections
            // with 2 enabled gives the "N of M" text with 2 and 5.
            int selectedCount = VisibleEnabledConnectionCount();
            if (!IsLimitedConnectionAccess)
            {
                ConnectionHintTextBlock.Text = connectionCount == 0
                    ? Localizer.Localized("MCP_No_connection")
                    : Localizer.Localized("MCP_Token_all_connections");
                return;
            }
            if (connectionCount == 0)
            {
                ConnectionHintTextBlock.Text = Localizer.Localized("MCP_No_connection");
            }
            else if (selectedCount == connectionCount)
            {
                ConnectionHintTextBlock.Text = Localizer.Localized("MCP_All_connections_enabled");
            }
            else
            {
                ConnectionHintTextBlock.Text = string.Format(
                    Localizer.Localized("MCP_N_of_M_connections_enabled"),
                    selectedCount.ToString(CultureInfo.InvariantCulture),
                    connectionCount.ToString(CultureInfo.InvariantCulture));
            }
        }

        private void UpdateConnectionAccessMode()
        {
            ConnectionTreeView.IsEnabled = !isCreatingToken;
            RefreshVisibleConnectionToggleStates();
            UpdateConnectionHint();
        }

        private void RefreshVisibleConnectionToggleStates()
        {
            // Connection checkboxes are editable only in limited mode, outside details mode and
            // while no token is being created.
            bool isEnabled = !isReadOnlyMode && !isCreatingToken && IsLimitedConnectionAccess;
            foreach (MCPTokenConnectionTreeNode node in AllNodes(connectionItems))
            {
                if (node is MCPTokenConnectionContainerNode container)
                {
                    // A group shows the tri-state from ConnectionState and stays disabled when it
                    // has no connections beneath it.
                    node.UpdateToggle(ConnectionState(container), isEnabled && ConnectionIds(container).Count > 0);
                    continue;
                }
                if (node is MCPTokenConnectionNode connectionNode)
                {
                    node.UpdateToggle(enabledConnectionIds.Contains(ConnectionId(connectionNode.Connection)), isEnabled);
                    ConfigureLevelPopup(connectionNode);
                }
            }
        }

        /// <summary>
        /// The popup appears only for custom permissions. Under limited access it is editable only
        /// for checked connections. Any level that satisfies ReadWrite, FullAccess included, shows
        /// as index 1, and anything else shows as 0.
        /// </summary>
        private void ConfigureLevelPopup(MCPTokenConnectionNode node)
        {
            Guid id = ConnectionId(node.Connection);
            TokenPermissions level = connectionLevels.TryGetValue(id, out TokenPermissions explicitLevel)
                ? explicitLevel
                : fallbackLevel;
            bool isEnabled = !IsLimitedConnectionAccess || enabledConnectionIds.Contains(id);
            node.UpdateLevel(IsCustomPermissions, !isReadOnlyMode && !isCreatingToken && isEnabled,
                level.Satisfies(TokenPermissions.ReadWrite) ? 1 : 0);
        }

        /// <summary>
        /// Walks the tree depth-first, yielding each node before its children.
        /// </summary>
        private static IEnumerable<MCPTokenConnectionTreeNode> AllNodes(IEnumerable<MCPTokenConnectionTreeNode> items)
        {
            foreach (MCPTokenConnectionTreeNode item in items)
            {
                yield return item;
                if (item is MCPTokenConnectionContainerNode container)
                {
                    foreach (MCPTokenConnectionTreeNode child in AllNodes(container.Items))
                    {
                        yield return child;
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when all of the group's connections are enabled, false when none are or
        /// when it has none, and null for a partial selection, which drives the tri-state checkbox.
        /// </summary>
        private bool? ConnectionState(MCPTokenConnectionContainerNode group)
        {
            List<Guid> ids = ConnectionIds(group);
            if (ids.Count == 0) return false;
            int enabledCount = 0;
            foreach (Guid id in ids)
            {
                if (enabledConnectionIds.Contains(id)) enabledCount++;
            }
            if (enabledCount == 0) return false;
            if (enabledCount == ids.Count) return true;
            return null;
        }

        /// <summary>
        /// Collects connection ids from the whole subtree below a container in tree order. Any node
        /// that is neither a connection nor a container gives an empty list.
        /// </summary>
        private List<Guid> ConnectionIds(MCPTokenConnectionTreeNode item)
        {
            if (item is MCPTokenConnectionNode connectionNode) return new List<Guid> { ConnectionId(connectionNode.Connection) };
            if (item is MCPTokenConnectionContainerNode container)
            {
                return container.Items
                    .SelectMany(child => ConnectionIds(child))
                    .ToList();
            }
            return new List<Guid>();
        }

        private int VisibleEnabledConnectionCount()
        {
            var visibleIds = new HashSet<Guid>(connectionItems.SelectMany(item => ConnectionIds(item)));
            visibleIds.IntersectWith(enabledConnectionIds);
            return visibleIds.Count;
        }

        private void ReloadConnectionItems()
        {
            // The counter and cache are reset before the build because TrackConnection adds to
            // both for each connection it places.
            connectionCount = 0;
            connectionIdsByObject.Clear();
            connectionItems = TokenConnectionItems();
        }

        private List<MCPTokenConnectionTreeNode> TokenConnectionItems()
        {
            IReadOnlyList<Connection> connections;
            List<ConnectionGroup> groups;
            try
            {
                // If the snapshot fails to load, the failure is logged and the tree is built from
                // empty lists.
                var snapshot = MCPConnectionResolver.SavedConnectionsAndGroups();
                connections = snapshot.Connections;
                groups = snapshot.Groups.ToList();
            }
            catch (Exception ex)
            {
                MelsaVel.Notice("Failed to load saved connections for the MCP token window: " + ex.Message);
                connections = Array.Empty<Connection>();
                groups = new List<ConnectionGroup>();
            }
            connectionUuid = MCPConnectionResolver.UuidMap(connections);

            IReadOnlyList<ConnectionSource> sources = ConnectionService.Sources;
            // With at most one source, groups and connections are laid out directly without source
            // nodes.
            if (sources.Count <= 1) return TokenConnectionItems(groups, connections);

            var sourceIDs = new HashSet<string>(sources.Select(source => source.Id), StringComparer.Ordinal);
            // Items whose SourceID is null or unknown fall into the "local" bucket. They appear
            // only if some source has the Id "local"; otherwise they are never tracked.
            string Bucket(string sourceID) => sourceID != null && sourceIDs.Contains(sourceID) ? sourceID : "local";
            var result = new List<MCPTokenConnectionTreeNode>();
            foreach (ConnectionSource source in sources)
            {
                var node = new MCPTokenConnectionSourceNode(source);
                node.Items.AddRange(TokenConnectionItems(
                    groups.Where(group => Bucket(group.SourceID) == source.Id).ToList(),
                    connections.Where(connection => Bucket(connection.SourceID) == source.Id).ToList()));
                // A source node with no connections anywhere beneath it is left out.
                if (ConnectionIds(node).Count > 0) result.Add(node);
            }
            return result;
        }

        private List<MCPTokenConnectionTreeNode> TokenConnectionItems(
            List<ConnectionGroup> groups, IReadOnlyList<Connection> connections)
        {
            // Maps group ID to node, with a null ID stored as "". A later group with the same ID
            // replaces the earlier one in this map.
            var nodes = new Dictionary<string, MCPTokenConnectionGroupNode>(StringComparer.Ordinal);
            foreach (ConnectionGroup group in groups)
            {
                nodes[group.ID ?? ""] = new MCPTokenConnectionGroupNode(group, GroupExpansionChanged);
            }

            var roots = new List<MCPTokenConnectionTreeNode>();
            foreach (ConnectionGroup group in groups)
            {
                if (!string.IsNullOrEmpty(group.GroupID)) continue;
                if (nodes.TryGetValue(group.ID ?? "", out MCPTokenConnectionGroupNode node))
                    roots.Add(node);
            }
            // Each connection is tracked and then placed under its group's node. A connection
            // whose group ID is empty or unknown becomes a root.
            foreach (Connection connection in connections)
            {
                TrackConnection(connection);
                var item = new MCPTokenConnectionNode(connection, ConnectionLevelChanged);
                if (!string.IsNullOrEmpty(connection.GroupID) &&
                    nodes.TryGetValue(connection.GroupID, out MCPTokenConnectionGroupNode groupNode))
                {
                    groupNode.Items.Add(item);
                }
                else
                {
                    roots.Add(item);
                }
            }

            // Nested groups are attached last, using parentOf to record each attachment. A group
            // whose parent is missing, or whose attachment would form a loop, becomes a root
            // instead. Example: with A under B and B under A, A is attached to B first, then B
            // becomes a root.
            var parentOf = new Dictionary<MCPTokenConnectionGroupNode, MCPTokenConnectionGroupNode>();
            foreach (ConnectionGroup group in groups)
            {
                if (string.IsNullOrEmpty(group.GroupID)) continue;
                if (!nodes.TryGetValue(group.ID ?? "", out MCPTokenConnectionGroupNode node)) continue;
                if (nodes.TryGetValue(group.GroupID, out MCPTokenConnectionGroupNode parent) &&
                    !WouldCreateCycle(node, parent, parentOf))
                {
                    parent.Items.Add(node);
                    parentOf[node] = parent;
                }
                else
                {
                    roots.Add(node);
                }
            }
            return roots;
        }

        /// <summary>
        /// Climbs from the proposed parent through the recorded parents. Reaching the node itself
        /// means attaching it would close a loop.
        /// </summary>
        private static bool WouldCreateCycle(
            MCPTokenConnectionGroupNode node,
            MCPTokenConnectionGroupNode parent,
            Dictionary<MCPTokenConnectionGroupNode, MCPTokenConnectionGroupNode> parentOf)
        {
            for (MCPTokenConnectionGroupNode current = parent; current != null;
                current = parentOf.TryGetValue(current, out MCPTokenConnectionGroupNode next) ? next : null)
            {
                if (ReferenceEquals(current, node)) return true;
            }
            return false;
        }

        /// <summary>
        /// Stores the Guid and counts the connection once for each call.
        /// </summary>
        private void TrackConnection(Connection connection)
        {
            Guid id = connectionUuid(connection);
            connectionIdsByObject[connection] = id;
            connectionCount += 1;
        }

        /// <summary>
        /// Looks up the cached Guid and computes one on a miss. This covers a Connection object
        /// that TrackConnection has not seen.
        /// </summary>
        private Guid ConnectionId(Connection connection)
        {
            if (connectionIdsByObject.TryGetValue(connection, out Guid id)) return id;
            id = connectionUuid(connection);
            connectionIdsByObject[connection] = id;
            return id;
        }

        private void ExpandConnectionGroups()
        {
            foreach (MCPTokenConnectionTreeNode item in connectionItems)
            {
                ExpandConnectionGroupIfNeeded(item);
            }
        }

        /// <summary>
        /// Source nodes are always expanded, while groups open only when their saved state says so.
        /// Children of a collapsed group are not visited.
        /// </summary>
        private static void ExpandConnectionGroupIfNeeded(MCPTokenConnectionTreeNode item)
        {
            if (item is MCPTokenConnectionSourceNode source)
            {
                source.IsExpanded = true;
                foreach (MCPTokenConnectionTreeNode child in source.Items) ExpandConnectionGroupIfNeeded(child);
                return;
            }
            if (item is not MCPTokenConnectionGroupNode group) return;
            if (group.Group.Expanded)
            {
                group.SetExpandedSilently(true);
                foreach (MCPTokenConnectionTreeNode child in group.Items) ExpandConnectionGroupIfNeeded(child);
            }
        }

        private async Task<MCPTokenStore> TokenStoreForSetupAsync()
        {
            // This local "shared" is the running server's store and shadows the static field. When
            // no store is available, a new store is created and loaded on a background thread.
            MCPTokenStore shared = MCPServerManager.Shared.TokenStore;
            if (shared != null) return shared;

            return await Task.Run(() =>
            {
                MCPTokenStore store = new MCPTokenStore();
                store.Load();
                return store;
            });
        }

        /// <summary>
        /// Compares by object identity and uses the runtime identity hash, ignoring any Equals or
        /// GetHashCode overrides on the type.
        /// </summary>
        private sealed class ReferenceComparer<T> : IEqualityComparer<T> where T : class
        {
            public static readonly ReferenceComparer<T> Instance = new ReferenceComparer<T>();
            public bool Equals(T x, T y) => ReferenceEquals(x, y);
            public int GetHashCode(T obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }
    }
}
