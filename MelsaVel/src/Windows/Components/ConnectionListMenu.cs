/*
 * Builds the right-click menus of a connection sources tree and carries out their actions:
 * creating, editing, duplicating, importing, exporting, sorting and deleting connections and
 * groups, plus reloading, revealing or removing a whole source. The host supplies all shared
 * state: the shown source, the action target and multi-selection, the revision the list was shown
 * at, and the displayed and root items. Menus are built from the item passed in, but most click
 * handlers read host.ActionTarget again when clicked. Destinations come from GetSourceID and
 * GetGroupID, which send new items to "local" when the target's source is read-only. Work goes to
 * ConnectionService, and results come back through host.OnConnectionFormReload and
 * host.ReloadConnectionList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using MelsaVel.Source.MCP;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Service.ConnectionSources;
using MelsaVel.Source.Windows.Form;
using MelsaVel.Source.Windows.Layout;
using MelsaVel.Source.Windows.Workspace;
using Microsoft.Win32;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace MelsaVel.Source.Windows.Components
{
    /// <summary>
    /// The right-click menu of the sources tree. Its action target is an item under the cursor — a
    /// connection, a group, a section header, or the placeholder row of an unavailable source — or
    /// nothing at all, which means the background.
    /// </summary>
    internal sealed class ConnectionListMenu
    {
        /// <summary>
        /// Window that owns every form and dialog opened here; its IsLoaded flag decides whether
        /// results are still reported after async work.
        /// </summary>
        private readonly Window owner;
        /// <summary>
        /// Supplies the target, selection, revision and tree items, and receives the create and
        /// reload calls.
        /// </summary>
        private readonly IConnectionListMenuHost host;
        /// <summary>
        /// True makes ShowFormOf open connection forms with ShowDialog; otherwise they open with
        /// Show.
        /// </summary>
        private readonly bool showConnectionFormModally;
        /// <summary>
        /// Set just before a delete's background work and cleared in its finally block; while it is
        /// set, a further DeleteItemsAsync call returns without doing anything.
        /// </summary>
        private bool isDeleting;

        public ConnectionListMenu(Window owner, IConnectionListMenuHost host, bool showConnectionFormModally = false)
        {
            this.owner = owner;
            this.host = host;
            this.showConnectionFormModally = showConnectionFormModally;
        }

        /// <summary>
        /// Export file-name suffix: the current culture's full month name, the day without a
        /// leading zero and the four-digit year, joined by underscores and lower-cased.
        /// </summary>
        private static string ExportingDate => DateTime.Now.Date.ToString("MMMM_d_yyyy").ToLower();

        /// <summary>
        /// Fills a context menu for the given target — null being the background ("blank").
        /// </summary>
        public void AddItemActions(ItemsControl menu, object item)
        {
            // A null shown source leaves New and Import enabled on any row, because GetSourceID
            // then redirects a read-only target to "local".
            string sourceID = host.ShownSourceID;

            /* blank space */
            if (item is null)
            {
                MenuItem newItem = NewMenuItem();
                // The background menu's New is disabled only when a read-only source is shown; its
                // export menu gets a null item, so Export connection is disabled.
                newItem.IsEnabled = sourceID == null || !ConnectionService.IsReadOnly(sourceID);
                menu.Items.Add(newItem);
                menu.Items.Add(ExportMenuItem(null));
                return;
            }

            /* a section header adds to that source no matter which one is showing */
            if (item is ConnectionSourceSection || item is ConnectionSourcePlaceholder)
            {
                // A section or placeholder with no SourceID is treated as the local source.
                AddSourceActions(menu, SourceIDOf(item) ?? "local");
                return;
            }

            /* connection list group */
            if (item is ConnectionGroup)
            {
                // With a single source shown, New and Import follow the target's writability; with
                // none shown they stay enabled, since the new item will land in "local".
                bool canWrite = CanWrite(item);
                bool addsToActiveSource = canWrite || sourceID == null;
                MenuItem newItem = NewMenuItem();
                newItem.IsEnabled = addsToActiveSource;
                menu.Items.Add(newItem);

                // Edit is always offered; EditItem itself warns about a group with a null ID.
                menu.Items.Add(EditMenuItem());

                // Sorting and deleting only appear for writable sources.
                if (canWrite)
                {
                    menu.Items.Add(new Separator());
                    menu.Items.Add(SortMenuItem());
                }

                menu.Items.Add(new Separator());

                MenuItem importItem = ImportMenuItem();
                importItem.IsEnabled = addsToActiveSource;
                menu.Items.Add(importItem);
                // A group target disables Export connection but keeps Export group, which exports
                // the group itself.
                menu.Items.Add(ExportMenuItem(item));

                if (canWrite)
                {
                    menu.Items.Add(new Separator());
                    menu.Items.Add(DeleteMenuItem());
                }
            }
            else
            {
                // Any other target, normally a connection, also gets Duplicate and Copy URL; their
                // handlers do nothing unless the target is a Connection when clicked.
                bool canWrite = CanWrite(item);
                bool addsToActiveSource = canWrite || sourceID == null;
                MenuItem newItem = NewMenuItem();
                newItem.IsEnabled = addsToActiveSource;
                menu.Items.Add(newItem);

                menu.Items.Add(EditMenuItem());
                menu.Items.Add(DuplicateMenuItem());

                menu.Items.Add(new Separator());
                menu.Items.Add(CopyURLMenuItem());

                if (canWrite)
                {
                    menu.Items.Add(new Separator());
                    menu.Items.Add(SortMenuItem());
                }

                menu.Items.Add(new Separator());

                MenuItem importItem = ImportMenuItem();
                importItem.IsEnabled = addsToActiveSource;
                menu.Items.Add(importItem);
                menu.Items.Add(ExportMenuItem(item));

                if (canWrite)
                {
                    menu.Items.Add(new Separator());
                    menu.Items.Add(DeleteMenuItem());
                }
            }
        }

        /// <summary>
        /// Each create or import here first calls host.WillAddItemsTo with this section's source,
        /// then runs the same action the New menu runs.
        /// </summary>
        private void AddSourceActions(ItemsControl menu, string sourceID)
        {
            /* writes stop where writing stops */
            bool writable = !ConnectionService.IsReadOnly(sourceID);

            MenuItem newConnectionItem = new MenuItem { IsEnabled = writable }.SetLocalizedHeader("Sources_new_connection_dots");
            newConnectionItem.Click += (o, e) => { host.WillAddItemsTo(sourceID); host.CreateConnection(); };

            MenuItem newGroupItem = new MenuItem { IsEnabled = writable }.SetLocalizedHeader("Sources_new_group_dots");
            newGroupItem.Click += (o, e) => { host.WillAddItemsTo(sourceID); CreateGroup(); };

            MenuItem importItem = ImportMenuItem(() => host.WillAddItemsTo(sourceID));
            importItem.IsEnabled = writable;

            /* files the source's connections live in */
            MenuItem showInExplorerItem = new MenuItem { IsEnabled = ConnectionService.Status(sourceID) != ConnectionSourceStatus.Unavailable }.SetLocalizedHeader("Sources_show_in_explorer");
            showInExplorerItem.Click += (o, e) => ShowSourceInExplorer(sourceID);

            // Reload stays enabled whatever the source's status or writability.
            MenuItem reloadItem = new MenuItem().SetLocalizedHeader("Reload");
            reloadItem.Click += (o, e) => ReloadSource(sourceID);

            menu.Items.Add(newConnectionItem);
            menu.Items.Add(newGroupItem);
            menu.Items.Add(importItem);
            menu.Items.Add(new Separator());
            menu.Items.Add(showInExplorerItem);
            menu.Items.Add(reloadItem);

            /* the local source is always there */
            if (sourceID != "local")
            {
                // RemoveSource checks again and ignores an unknown or local source.
                MenuItem removeItem = new MenuItem().SetLocalizedHeader("Sources_remove_source_dots");
                removeItem.Click += (o, e) => RemoveSource(sourceID);
                menu.Items.Add(new Separator());
                menu.Items.Add(removeItem);
            }
        }

        /// <summary>
        /// Builds a fresh submenu on every call, because a WPF MenuItem can sit under only one
        /// parent.
        /// </summary>
        public MenuItem NewMenuItem()
        {
            MenuItem newItem = new MenuItem().SetLocalizedHeader("New");
            foreach (object item in NewSubmenuItems())
            {
                newItem.Items.Add(item);
            }

            return newItem;
        }

        /// <summary>
        /// The "New" menu's own items.
        /// </summary>
        public List<object> NewSubmenuItems()
        {
            MenuItem groupMenu = new MenuItem().SetLocalizedHeader("Group_dots");
            MenuItem connectionMenu = new MenuItem
            {
                Header = Localizer.Localized("Connection_dots"),
            };

            groupMenu.Click += (o, e) => CreateGroup();
            connectionMenu.Click += (o, e) => host.CreateConnection();

            return new List<object>
            {
                groupMenu,
                connectionMenu,
                ImportMenuItem()
            };
        }

        /// <summary>
        /// willImport runs before either import starts, so AddSourceActions can set the destination
        /// first; the file import reads GetSourceID only at click time, after the hook.
        /// </summary>
        public MenuItem ImportMenuItem(Action willImport = null)
        {
            MenuItem menu = new MenuItem().SetLocalizedHeader("Import_connection");
            MenuItem urlMenu = new MenuItem().SetLocalizedHeader("Import_connection_from_url_dots");
            MenuItem fileMenu = new MenuItem().SetLocalizedHeader("Import_connection_from_file_dots");

            urlMenu.Click += (o, e) =>
            {
                willImport?.Invoke();
                ImportConnectionFromURL();
            };
            fileMenu.Click += (o, e) =>
            {
                willImport?.Invoke();
                ImportConnectionsFromFile(GetSourceID());
            };

            menu.Items.Add(urlMenu);
            menu.Items.Add(fileMenu);
            return menu;
        }

        private MenuItem EditMenuItem()
        {
            MenuItem editItem = new MenuItem().SetLocalizedHeader("Edit_dots");
            // Acts on the target at click time, not on the item the menu was built for.
            editItem.Click += (o, e) => EditItem(host.ActionTarget);
            return editItem;
        }

        private MenuItem DuplicateMenuItem()
        {
            /* only connections duplicate */
            MenuItem duplicateItem = new MenuItem().SetLocalizedHeader("Duplicate");
            duplicateItem.Click += (o, e) =>
            {
                if (host.ActionTarget is Connection connection)
                {
                    ConnectionService.CloneConnection(connection);
                }
            };
            return duplicateItem;
        }

        private MenuItem CopyURLMenuItem()
        {
            /* only connections have a URL */
            MenuItem copyItem = new MenuItem().SetLocalizedHeader("Copy_url");
            copyItem.Click += (o, e) => CopyConnectionAsURL();
            return copyItem;
        }

        private MenuItem SortMenuItem()
        {
            MenuItem sortMenu = new MenuItem().SetLocalizedHeader("Sort_by");
            sortMenu.Items.Add(SortByMenuItem("Tag", "tag"));
            sortMenu.Items.Add(SortByMenuItem("Name", "name"));
            sortMenu.Items.Add(SortByMenuItem("Driver", "driver"));
            return sortMenu;
        }

        private MenuItem SortByMenuItem(string headerKey, string sortBy)
        {
            MenuItem item = new MenuItem().SetLocalizedHeader(headerKey);
            // Uses ActionSourceID, which keeps a read-only source instead of redirecting it to
            // "local"; the sort menu is only added for writable targets.
            item.Click += (o, e) => ConnectionService.SortConnections(sortBy, ActionSourceID());
            return item;
        }

        /// <summary>
        /// The item only decides whether Export connection is enabled; all three handlers read the
        /// target when clicked.
        /// </summary>
        private MenuItem ExportMenuItem(object item)
        {
            MenuItem allMenu = new MenuItem().SetLocalizedHeader("Export_all");
            allMenu.Click += (o, e) => ExportAll();

            MenuItem groupMenu = new MenuItem().SetLocalizedHeader("Export_group");
            groupMenu.Click += (o, e) => ExportGroup();

            MenuItem connectionMenu = new MenuItem { IsEnabled = item is Connection }.SetLocalizedHeader("Export_connection");
            connectionMenu.Click += (o, e) => ExportConnection();

            MenuItem exportMenu = new MenuItem().SetLocalizedHeader("Export_connections");
            exportMenu.Items.Add(allMenu);
            exportMenu.Items.Add(new Separator());
            exportMenu.Items.Add(groupMenu);
            exportMenu.Items.Add(connectionMenu);
            return exportMenu;
        }

        private MenuItem DeleteMenuItem()
        {
            MenuItem deleteItem = new MenuItem().SetLocalizedHeader("Delete");
            deleteItem.Click += async (o, e) =>
            {
                // Target and revision are captured before the await so DeleteItemsAsync checks
                // against the list the menu was opened on.
                object target = host.ActionTarget;
                long expectedRevision = host.ActionRevision;
                // Prefers the host's multi-selection, then the single target; an empty list makes
                // the delete a no-op.
                IReadOnlyList<object> items = host.ActionItems.Count > 0 ? host.ActionItems : (target == null ? Array.Empty<object>() : new[] { target });
                await DeleteItemsAsync(items, expectedRevision);
            };
            return deleteItem;
        }

        /// <summary>
        /// Connections open their form; a group with a null ID gets a warning instead of the modal
        /// group form; any other target is ignored.
        /// </summary>
        public void EditItem(object item)
        {
            if (item is Connection conn)
            {
                ShowFormOf(conn);
            }
            else if (item is ConnectionGroup group)
            {
                if (group.ID == null)
                {
                    Alert.Show(Localizer.Localized("Cannot_delete_group"), Localizer.Localized("Warning"));
                    return;
                }

                FormGroup formGroup = new FormGroup(group) { Owner = owner };
                formGroup.ConnectionReload += host.OnConnectionFormReload;
                formGroup.ShowDialog();
            }
        }

        /// <summary>
        /// Loads the connection's credentials first; ContinueWith runs on a thread pool thread
        /// whether or not that task faulted, so the form is created on the owner's Dispatcher. If
        /// SQLDriverUtils.Form returns null, nothing is shown.
        /// </summary>
        public void ShowFormOf(Connection connection)
        {
            List<Connection> droppedConnections = new List<Connection> { connection };
            ConnectionService.PopulateConnectionCredentialsAsync(droppedConnections)
                .ContinueWith(_ =>
                {
                    return owner.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        FormConnection formConnection = SQLDriverUtils.Form(connection);
                        if (formConnection is null)
                        {
                            return;
                        }

                        formConnection.Owner = owner;
                        formConnection.ConnectionReload += host.OnConnectionFormReload;

                        if (showConnectionFormModally)
                        {
                            formConnection.ShowDialog();
                        }
                        else
                        {
                            formConnection.Show();
                        }
                    }));
                });
        }

        /// <summary>
        /// The new group's parent is GetGroupID ("" when the target is outside the destination
        /// source) and its source is GetSourceID; the form is always modal.
        /// </summary>
        public void CreateGroup()
        {
            ConnectionGroup connectionGroup = new ConnectionGroup
            {
                GroupID = GetGroupID(),
                SourceID = GetSourceID()
            };
            FormGroup formGroup = new FormGroup(connectionGroup) { Owner = owner };
            formGroup.ConnectionReload += host.OnConnectionFormReload;
            formGroup.ShowDialog();
        }

        private void ImportConnectionFromURL()
        {
            // Destination group and source are read before the input dialog opens.
            string groupID = GetGroupID();
            string sourceID = GetSourceID();
            SimpleInputWindow inputWindow = new SimpleInputWindow(Localizer.Localized("Connection_url"), "", "")
            {
                Owner = owner
            };

            inputWindow.ValueTextBox.Height = 60;
            inputWindow.ValueTextBox.VerticalContentAlignment = VerticalAlignment.Top;
            inputWindow.Height = 180;
            inputWindow.Width = 480;
            inputWindow.OkButton.Content = "Import";

            // Clipboard text is pre-filled only when it parses into a connection with a known
            // driver, so unrelated clipboard contents are not offered.
            string clipboardText = ClipboardHelper.GetText();
            if (clipboardText is not null && !string.IsNullOrWhiteSpace(clipboardText))
            {
                Connection connection = ConnectionService.BuildConnectionModel(clipboardText.Trim());
                if (connection is not null && connection.Driver() != SQLDriver.Unknown)
                {
                    inputWindow.ValueTextBox.Text = clipboardText.Trim();
                }
            }

            if (inputWindow.ShowInputDialog())
            {
                string input = inputWindow.ValueTextBox.Text;
                if (input is not null && !string.IsNullOrWhiteSpace(input))
                {
                    Connection connection = ConnectionService.BuildConnectionModel(input.Trim());
                    if (connection is not null && connection.Driver() != SQLDriver.Unknown)
                    {
                        // A URL without an ID counts as new and takes the destination source. One
                        // with an ID keeps its parsed source and gets the target group only if
                        // that source matches: for example, target group g in "local" plus a URL
                        // with an ID from source S leaves the group as parsed.
                        if (string.IsNullOrEmpty(connection.ID))
                        {
                            connection.SourceID = sourceID;
                        }
                        /* only keep the selected group while importing into the same source */
                        if (connection.SourceID == sourceID)
                        {
                            connection.GroupID = groupID;
                        }
                        ShowFormOf(connection);
                        return;
                    }
                }

                // Reached for blank input, an unparsable URL or an unknown driver; cancelling the
                // dialog shows nothing.
                Alert.ShowInMain(Localizer.Localized("Invalid_url"), Localizer.Localized("Error"));
            }
        }

        /// <summary>
        /// A cancelled file dialog imports nothing; otherwise the chosen file goes to
        /// ImportConnections with the given source.
        /// </summary>
        private static void ImportConnectionsFromFile(string sourceID)
        {
            OpenFileDialog openFile = new OpenFileDialog
            {
                DefaultExt = "*.melsavelconnection"
            };

            if (openFile.ShowDialog() == true)
            {
                ConnectionService.ImportConnections(openFile.FileName, sourceID);
            }
        }

        /// <summary>
        /// Credentials are populated first; the URL is then built and copied on the UI thread,
        /// because the continuation runs off it.
        /// </summary>
        private void CopyConnectionAsURL()
        {
            if (host.ActionTarget is Connection connection)
            {
                ConnectionService.PopulateConnectionCredentialsAsync(new List<Connection> { connection })
                    .ContinueWith(_ =>
                    {
                        owner.Dispatcher.Invoke(() =>
                        {
                            SystemService.TrySaveToClipboard(ConnectionService.ExportConnectionURL(connection, true, true));
                        });
                    });
            }
        }

        /// <summary>
        /// The group a new item joins. A target from another source gives none.
        /// </summary>
        public string GetGroupID()
        {
            // Example: a connection in writable source S with GroupID g returns g only if
            // FindGroup finds g in S. If S is read-only, GetSourceID gives "local", which differs
            // from S, so the result is "". Background and section targets return "" too; a group
            // target returns its ID, which may be null.
            object item = host.ActionTarget;
            string targetSourceID = SourceIDOf(item);
            if (targetSourceID == null || GetSourceID() != targetSourceID)
            {
                return "";
            }

            if (item is ConnectionGroup group)
            {
                return group.ID;
            }

            if (item is Connection connection && !string.IsNullOrEmpty(connection.GroupID))
            {
                /* only a group that still exists in this source can be a home */
                ConnectionItemKey key = new ConnectionItemKey(targetSourceID, connection.GroupID);
                return ConnectionService.FindGroup(key) is not null ? connection.GroupID : "";
            }

            return "";
        }

        /// <summary>
        /// The source a new item lands in: the target's, else the shown one; a missing or
        /// read-only one falls back to local.
        /// </summary>
        public string GetSourceID()
        {
            // Example: a target in read-only source S gives "local"; a null target with no shown
            // source also gives "local".
            string sourceID = SourceIDOf(host.ActionTarget) ?? host.ShownSourceID;
            return sourceID == null || ConnectionService.IsReadOnly(sourceID) ? "local" : sourceID;
        }

        /// <summary>
        /// The source an action applies to: the row's, else the shown one, else local.
        /// </summary>
        private string ActionSourceID() => SourceIDOf(host.ActionTarget) ?? host.ShownSourceID ?? "local";

        /// <summary>
        /// Which source an item belongs to — the section or placeholder's own, a connection's
        /// origin, or a group's origin. Null for anything else.
        /// </summary>
        private static string SourceIDOf(object item)
        {
            // Connection and group SourceIDs go through ConnectionService.SourceIdOf, while
            // sections and placeholders use theirs directly.
            return item switch
            {
                ConnectionSourceSection section => section.SourceID,
                ConnectionSourcePlaceholder placeholder => placeholder.SourceID,
                Connection connection => ConnectionService.SourceIdOf(connection.SourceID),
                ConnectionGroup group => ConnectionService.SourceIdOf(group.SourceID),
                _ => null
            };
        }

        /// <summary>
        /// Whether an action targeted at this item's source should be enabled at all — a shared
        /// (read-only) source offers none of them.
        /// </summary>
        private static bool CanWrite(object item) => !ConnectionService.IsReadOnly(SourceIDOf(item) ?? "local");

        private void ExportAll()
        {
            // A flat list without sections is exported exactly as displayed. With sections, only
            // the action source's top-level connections and groups are kept; nested members travel
            // inside their groups.
            List<object> allItems = host.DisplayedItems.ToList();
            if (allItems.Any(item => item is ConnectionSourceSection))
            {
                /* the action source's own arrangement — never another's */
                string sourceID = ActionSourceID();
                allItems = allItems.OfType<ConnectionSourceSection>()
                    .Where(section => section.SourceID == sourceID)
                    .SelectMany(section => (IEnumerable<object>)section.Members)
                    .Where(member => member is Connection || member is ConnectionGroup)
                    .ToList();
            }

            ShowExportDialog("all_dump_" + ExportingDate, allItems);
        }

        /// <summary>
        /// For a connection target, its group is found in the tree by the Key of a probe group
        /// carrying the connection's GroupID and source. Failing that, the service's groups are
        /// scanned, matching equal IDs or both-blank IDs. No resolvable group means no dialog.
        /// </summary>
        private void ExportGroup()
        {
            ConnectionGroup group = null;
            object item = host.ActionTarget;
            if (item is Connection connection)
            {
                string sourceID = ConnectionService.SourceIdOf(connection.SourceID);
                group = FindItem(new ConnectionGroup { ID = connection.GroupID, SourceID = sourceID }, host.RootItems.ToList()) as ConnectionGroup;
                /* a group missing from the tree is looked up among the source's groups */
                if (group is null)
                {
                    foreach (ConnectionGroup candidate in ConnectionService.Groups(sourceID))
                    {
                        if (candidate.ID == connection.GroupID || (string.IsNullOrWhiteSpace(candidate.ID) && string.IsNullOrWhiteSpace(connection.GroupID)))
                        {
                            group = candidate;
                            break;
                        }
                    }
                }
            }
            else if (item is ConnectionGroup selectedGroup)
            {
                group = selectedGroup;
            }
            if (group is null)
            {
                return;
            }

            ShowExportDialog("group_dump_" + ExportingDate, new List<object> { group });
        }

        private void ExportConnection()
        {
            if (host.ActionTarget is Connection connection)
            {
                ShowExportDialog("connection_dump_" + ExportingDate, new List<object> { connection });
            }
        }

        /// <summary>
        /// The confirmation window calls back with a password and two include flags; the save
        /// dialog opens only then, and cancelling it exports nothing. ExportItemsAsync takes the
        /// servers flag before the databases flag, the reverse of the callback's order. A failure
        /// is logged, and the alert appears only while the owner is still loaded.
        /// </summary>
        private void ShowExportDialog(string fileName, List<object> items)
        {
            ExportConfirmationWindow confirmationWindow = new ExportConfirmationWindow(async (password, includeDatabasesPassword, includeServersPassword) =>
            {
                SaveFileDialog saveFile = new SaveFileDialog
                {
                    DefaultExt = "melsavelconnection",
                    FileName = fileName
                };

                if (saveFile.ShowDialog() != true)
                {
                    return;
                }

                try
                {
                    await ConnectionService.ExportItemsAsync(items, includeServersPassword, includeDatabasesPassword, password, saveFile.FileName);
                }
                catch (Exception ex)
                {
                    AppDelegate.Logger("Connection export failed: " + ex);
                    if (owner.IsLoaded)
                    {
                        Alert.Show("Something went wrong :/", "Export error", new AlertOption(owner));
                    }
                }
            })
            {
                Owner = owner
            };
            confirmationWindow.ShowDialog();
        }

        /// <summary>
        /// Deletion goes through the service, checked against the revision the menu was opened on.
        /// </summary>
        public async Task DeleteItemsAsync(IReadOnlyList<object> items, long expectedRevision)
        {
            if (isDeleting)
            {
                return;
            }

            List<object> rootItems = host.RootItems.ToList();
            // Keeps only connections and groups, collapses duplicates by a kind-prefixed key so a
            // connection and a group with equal keys stay distinct, swaps each group for the
            // tree's instance so its Members are current, then drops read-only items. Example: [A,
            // A, G, a section] becomes [A, tree's G].
            List<object> distinctItems = items
                .Where(item => item is Connection || item is ConnectionGroup)
                .GroupBy(item => item is Connection connection
                    ? "C:" + connection.Key.ToString()
                    : "G:" + ((ConnectionGroup)item).Key.ToString())
                .Select(group =>
                {
                    if (group.First() is not ConnectionGroup groupItem)
                    {
                        return group.First();
                    }

                    return FindItem(groupItem, rootItems) ?? groupItem;
                })
                .Where(CanWrite)
                .ToList();

            if (distinctItems.Count == 0)
            {
                return;
            }

            // One group with a blank ID cancels the whole delete.
            if (distinctItems.OfType<ConnectionGroup>().Any(group => string.IsNullOrWhiteSpace(group.ID)))
            {
                Alert.Show(Localizer.Localized("Cannot_delete_group"), Localizer.Localized("Warning"), new AlertOption(owner));
                return;
            }

            /* items of a shared source get a note in the confirmation */
            string sharedNote = distinctItems.Select(SourceIDOf)
                .FirstOrDefault(sourceID => sourceID != null && sourceID != "local") is { } sourceSharedID
                ? " " + string.Format(Localizer.Localized("Sources_delete_shared_note"), ConnectionService.Source(sourceSharedID)?.DisplayName ?? "")
                : "";

            // Several items always ask for confirmation. A single item asks only when it is a
            // group with members or comes from a shared source, so a lone local connection or
            // empty local group is deleted without a prompt.
            if (distinctItems.Count > 1)
            {
                if (Alert.Show(Localizer.Localized("Delete_all_selected_items_with_subitems") + sharedNote, Localizer.Localized("Warning"), new AlertOption(owner, buttonType: MessageBoxButton.YesNo)) != MessageBoxResult.Yes)
                {
                    return;
                }
            }
            else
            {
                string deleteMessage = "";
                ConnectionGroup deletingGroup = distinctItems[0] as ConnectionGroup;
                // The member count comes from the tree's instance of the group when one is found.
                if (deletingGroup != null && (FindItem(deletingGroup, rootItems) as ConnectionGroup ?? deletingGroup).Members.Count > 0)
                {
                    deleteMessage = Localizer.Localized("Delete_group_with_subitems");
                }
                else if (sharedNote.Length > 0)
                {
                    /* a lone item's name */
                    deleteMessage = string.Format(Localizer.Localized("Sources_delete_one"), NameOf(distinctItems[0]));
                }
                if (deleteMessage.Length > 0 &&
                    Alert.Show(deleteMessage + sharedNote, Localizer.Localized("Warning"), new AlertOption(owner, buttonType: MessageBoxButton.YesNo)) != MessageBoxResult.Yes)
                {
                    return;
                }
            }

            isDeleting = true;
            try
            {
                // The delete runs on a thread pool thread inside
                // MCPConnectionResolver.KeepingTokenAccess; the service compares expectedRevision
                // to report StaleSnapshot.
                ConnectionListDeleteResult result = await Task.Run(() => MCPConnectionResolver.KeepingTokenAccess(() =>
                    ConnectionService.DeleteConnectionListItems(distinctItems, expectedRevision)));
                // If the window closed during the delete, nothing is reloaded or shown.
                if (!owner.IsLoaded)
                {
                    return;
                }

                if (result == ConnectionListDeleteResult.Deleted)
                {
                    host.ReloadConnectionList();
                    return;
                }

                /* the list changed since it was shown: the rows come back and the selection is
                 * asked for again */
                if (result == ConnectionListDeleteResult.StaleSnapshot)
                {
                    host.ReloadConnectionList();
                    Alert.Show(Localizer.Localized("Connection_list_changed_review_and_delete_again"), Localizer.Localized("Warning"), new AlertOption(owner));
                    return;
                }

                // Any result not handled above ends the method without a reload or message.
                if (result == ConnectionListDeleteResult.PersistenceFailed)
                {
                    host.ReloadConnectionList();
                    Alert.Show(Localizer.Localized("Delete_selected_items_failed"), Localizer.Localized("Error"), new AlertOption(owner));
                    return;
                }
            }
            catch (Exception ex)
            {
                // The list is reloaded and the error shown only while the owner is still loaded.
                AppDelegate.Logger("Delete connection list items failed: " + ex);
                if (owner.IsLoaded)
                {
                    host.ReloadConnectionList();
                    Alert.Show(Localizer.Localized("Delete_selected_items_failed"), Localizer.Localized("Error"), new AlertOption(owner));
                }
            }
            finally
            {
                // Runs on every exit path, early returns included, so later deletes are not
                // blocked.
                isDeleting = false;
            }
        }

        /// <summary>
        /// Matches the sources then their members — connections and nested groups — all the way
        /// down.
        /// </summary>
        private static object FindItem(object item, IReadOnlyList<object> items)
        {
            foreach (object current in items)
            {
                if (current is ConnectionSourceSection section)
                {
                    if (FindItem(item, section.Members.ToList()) is { } nested)
                    {
                        return nested;
                    }
                    continue;
                }

                if (item is ConnectionGroup targetGroup)
                {
                    if (current is ConnectionGroup currentGroup)
                    {
                        if (targetGroup.Key == currentGroup.Key)
                        {
                            return currentGroup;
                        }

                        if (FindItem(item, currentGroup.Members.ToList()) is { } nestedGroup)
                        {
                            return nestedGroup;
                        }
                    }
                }
                else if (item is Connection targetConnection)
                {
                    if (current is Connection currentConnection && targetConnection.Key == currentConnection.Key)
                    {
                        return currentConnection;
                    }

                    if (current is ConnectionGroup groupItem && FindItem(item, groupItem.Members.ToList()) is { } groupMatch)
                    {
                        return groupMatch;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Only called with connections or groups, which the delete filter guarantees.
        /// </summary>
        private static string NameOf(object item) => item is Connection connection ? connection.Name : ((ConnectionGroup)item).Name;

        /// <summary>
        /// Opens the folder of the source's file; nothing happens for a source without one.
        /// </summary>
        private static void ShowSourceInExplorer(string sourceID)
        {
            // Errors from opening the folder are logged with their message only and not shown.
            string folder = ConnectionService.FolderOf(sourceID);
            if (folder == null || string.IsNullOrEmpty(folder))
            {
                return;
            }

            try
            {
                AppUtils.OpenContainingFolder(folder);
            }
            catch (Exception ex)
            {
                AppDelegate.Logger("Show connection source in Explorer failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Reloads the source without asking.
        /// </summary>
        private static async void ReloadSource(string sourceID)
        {
            try
            {
                await ConnectionService.ReloadSourceAsync(sourceID);
            }
            catch (Exception ex)
            {
                AppDelegate.Logger("Reload connection source failed: " + ex.Message);
            }
        }

        private void RemoveSource(string sourceID)
        {
            ConnectionSource source = ConnectionService.Source(sourceID);
            if (source is null || source.IsLocal)
            {
                return;
            }

            // The dialog title carries the source's name; anything other than Yes leaves the
            // source in place.
            if (Alert.Show(Localizer.Localized("Sources_remove_detail"), string.Format(Localizer.Localized("Sources_remove_title"), source.Name), new AlertOption(owner, okTitle: Localizer.Localized("Remove"), noTitle: Localizer.Localized("Cancel"), buttonType: MessageBoxButton.YesNo)) != MessageBoxResult.Yes)
            {
                return;
            }

            // Removal runs inside KeepingTokenAccess, and afterwards the collapsed state stored
            // for that ID is set to false.
            MCPConnectionResolver.KeepingTokenAccess(() => ConnectionService.RemoveSource(sourceID));
            ConnectionService.SetCollapsed(sourceID, false);
        }
    }
}
