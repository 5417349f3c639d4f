/*
 * Connects the workspace's sidebar, menus and toolbar to the split view, the favorites and history
 * trees, and the database service. A query search hit is turned into a Query (a history entry, a
 * known favorite or a plain file), then handed to the split view to open or run. A hit whose file
 * is gone refreshes its list instead. The favorites New button builds its menu on demand, and
 * those menu items write persisted AppSetting values and reload the tree when the sort key
 * changes. Reload, reconnect and disconnect first deal with pending edits or running transfers. A
 * version counter plus the captured queue keep a late reconnect completion from clearing a newer
 * reconnect's flag.
 */
using Google.Cloud.BigQuery.V2;
using GenerativeAI;
using GenerativeAI.Types;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.UserManagement;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.CodeDom.Compiler;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Text.Json;
using System.Threading;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;
using LicenseFeature = MelsaVel.Source.Service.LicenseFeature;
using LicensePolicy = MelsaVel.Source.Service.LicensePolicy;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    public partial class WorkspaceController : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Opens a search hit in the split view at the matched span. With no match it passes line
        /// -1 and zero column and length, and WPSplitView decides what that position means.
        /// </summary>
        private void OpenQuerySearchResult(
            QuerySearchItem item,
            QuerySearchMatch match)
        {
            var query = QuerySearchResultQuery(item);
            // Null means the file no longer exists and the source list has already been refreshed,
            // so there is nothing to open.
            if (query == null) return;
            WPSplitView.OpenQuerySearchResult(
                query,
                match?.Line ?? -1,
                match?.Column ?? 0,
                match?.Length ?? 0
            );
        }

        /// <summary>
        /// Takes the same path as the InsertQuery event handler, except that it passes true rather
        /// than false as the second argument to WPSplitView.InsertQuery.
        /// </summary>
        private void RunQuerySearchResult(QuerySearchItem item)
        {
            var query = QuerySearchResultQuery(item);
            if (query != null) WPSplitView.InsertQuery(query, true);
        }

        /// <summary>
        /// Checks that the file exists first, so a deleted file never yields a Query. History hits
        /// get a new Query with an empty tag. Other hits reuse the matching favorite instance when
        /// QuerySearchSources has one, and only otherwise build one from the path.
        /// </summary>
        private Query QuerySearchResultQuery(QuerySearchItem item)
        {
            if (!File.Exists(item.Path))
            {
                // Refreshes the list the stale item came from, so the dead entry disappears from
                // that list only.
                var stale = item.IsHistory ? HistorySearchResults : QuerySearchResults;
                stale.Refresh();
                return null;
            }
            // A history entry is shown under its containing folder's name, e.g. a path ending in
            // abc\query.sql gets the display name "abc".
            if (item.IsHistory)
                return new Query(item.Name, item.Path, "")
                {
                    DisplayName = Path.GetFileName(Path.GetDirectoryName(item.Path)),
                    IsHistory = true
                };
            return QuerySearchSources.FindFavorite(item.Path) ?? Query.FromPath(item.Path);
        }

        #region Event Handler

        /// <summary>
        /// Shared by the EventArgs overload below, so both insert routes pass false to the split
        /// view.
        /// </summary>
        private void InsertQuery(object sender)
        {
            WPSplitView.InsertQuery(sender, false);
        }

        /// <summary>
        /// Open file in new tab <br/>
        /// Callback of TreeViewItem.MouseDoubleClick event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OpenFavoriteInNewTab(object sender, EventArgs e)
        {
            // Only Query senders open a tab; any other sender is ignored.
            if (sender is Query query)
            {
                WPSplitView.AddCustomQueryTab(query, false);
            }
        }

        private void InsertQuery(object sender, EventArgs e)
        {
            InsertQuery(sender);
        }

        private void AddFavorite(object sender, RoutedEventArgs e)
        {
            FavoriteListTree.AddFavorite(sender, e);
        }

        private void AddFavoriteGroup(object sender, RoutedEventArgs e)
        {
            FavoriteListTree.AddFavoriteGroup(sender, e);
        }

        public void AddFolder(object sender, RoutedEventArgs e)
        {
            FavoriteListTree.AddFolder(sender, e);
        }

        /// <summary>
        /// The key comes from the int CommandParameter set when the New button menu is built: 0 for
        /// name, 1 for date created, 2 for date modified. Settings are saved and the tree reloaded
        /// only when the key actually differs. Re-clicking the already checked entry, a
        /// non-MenuItem sender, or a non-int parameter does nothing.
        /// </summary>
        public void FavoriteSortChanged(object sender, RoutedEventArgs e)
        {
            bool changed = false;
            if (sender is MenuItem mnuSender)
            {
                if (mnuSender.CommandParameter is int key)
                {
                    if (AppDelegate.AppSetting.FavoriteSortKey != key)
                    {
                        AppDelegate.AppSetting.FavoriteSortKey = key;
                        AppDelegate.AppSetting.Save();
                        changed = true;
                    }
                }
            }
            if (changed)
            {
                FavoriteListTree.ReloadFavorites();
            }
        }

        /// <summary>
        /// Every text change pushes the current text into the results list first. It then passes
        /// the search box, favorites tree and results list to ShowQuerySearch, so that method sees
        /// the updated text.
        /// </summary>
        private void SearchForQuery(object sender, TextChangedEventArgs e)
        {
            QuerySearchResults.SetText(SearchQueryTextBox.Text);
            ShowQuerySearch(SearchQueryTextBox, FavoriteListTree, QuerySearchResults);
        }

        private void SearchQueryKeyDown(object sender, KeyEventArgs e)
        {
            // Marks the key handled only when the results list consumed it; otherwise the TextBox
            // processes the key normally.
            if (QuerySearchResults.HandleSearchFieldKey(e)) e.Handled = true;
        }

        private void FocusQuerySearchField()
        {
            FocusSearchField(SearchQueryTextBox);
        }

        /// <summary>
        /// The setting is stored inverted: a checked item means auto-save is on, so the disable
        /// flag becomes the negation of IsChecked. The item is checkable, so IsChecked already
        /// holds the toggled value by the time Click fires.
        /// </summary>
        private void FavoriteAutoSaveQueriesChanged(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mnuSender)
            {
                bool isChecked = mnuSender.IsChecked;
                AppDelegate.AppSetting.DisableAutoSaveFavorites = !isChecked;
                AppDelegate.AppSetting.Save();
            }
        }

        /// <summary>
        /// Unlike auto-save, this flag is stored with the same sense as the check mark.
        /// </summary>
        private void FavoriteDoubleClickInsertEditorChanged(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mnuSender)
            {
                bool isChecked = mnuSender.IsChecked;
                AppDelegate.AppSetting.DoubleClickToInsertFavorite = isChecked;
                AppDelegate.AppSetting.Save();
            }
        }

        /// <summary>
        /// Only tree items whose header is a FavoriteSection forward the change. Query leaves and
        /// other headers are ignored.
        /// </summary>
        private void FavoriteExpandationChanged(object sender, RoutedEventArgs e)
        {
            if (sender is TreeViewItem viewItem)
            {
                if (viewItem.Header is FavoriteSection section)
                {
                    FavoriteListTree.ExpandationChangedOnGroup(section);
                }
            }
        }

        /// <summary>
        /// The menu is rebuilt on each click, so its check marks always reflect the current
        /// AppSetting values. The sort entries are not checkable; their marks come only from
        /// comparing the saved key with 0, 1 and 2, so a new choice shows on the next opening.
        /// </summary>
        private void FavoriteNewButtonClicked(object sender, RoutedEventArgs e)
        {
            ContextMenu cm = new ContextMenu();

            MenuItem mnuCreateUserQuery = Localizer.SetLocalizedHeader(new MenuItem(), "New_file_dots");
            MenuItem mnuCreateUserGroup = Localizer.SetLocalizedHeader(new MenuItem(), "New_folder_dots");
            MenuItem mnuAddFolder = Localizer.SetLocalizedHeader(new MenuItem(), "Add_folder_to_queries_dots");
            MenuItem mnuSortBy = Localizer.SetLocalizedHeader(new MenuItem(), "Sort_by");
            // The boxed int CommandParameter is what FavoriteSortChanged matches with its int
            // pattern; a different type there would make the sort entries do nothing.
            MenuItem mnuSortByName = Localizer.SetLocalizedHeader(new MenuItem() { CommandParameter = 0, IsChecked = (AppDelegate.AppSetting.FavoriteSortKey == 0) }, "Name");
            MenuItem mnuSortByCreateDate = Localizer.SetLocalizedHeader(new MenuItem() { CommandParameter = 1, IsChecked = (AppDelegate.AppSetting.FavoriteSortKey == 1) }, "Date_created");
            MenuItem mnuSortByModifiedDate = Localizer.SetLocalizedHeader(new MenuItem() { CommandParameter = 2, IsChecked = (AppDelegate.AppSetting.FavoriteSortKey == 2) }, "Date_modified");
            MenuItem mnuSettings = Localizer.SetLocalizedHeader(new MenuItem(), "Settings");
            // Checked when auto-save is enabled, i.e. the opposite of the stored Disable flag.
            MenuItem mnuAutoSaveQueries = Localizer.SetLocalizedHeader(new MenuItem() { IsChecked = !AppDelegate.AppSetting.DisableAutoSaveFavorites, IsCheckable = true }, "Auto_save_queries");
            MenuItem mnuDoubleClickInsertEditor = Localizer.SetLocalizedHeader(new MenuItem() { IsChecked = AppDelegate.AppSetting.DoubleClickToInsertFavorite, IsCheckable = true }, "Double_click_to_insert_into_editor");

            mnuSortBy.Items.Add(mnuSortByName);
            mnuSortBy.Items.Add(mnuSortByCreateDate);
            mnuSortBy.Items.Add(mnuSortByModifiedDate);

            mnuSettings.Items.Add(mnuAutoSaveQueries);
            mnuSettings.Items.Add(mnuDoubleClickInsertEditor);

            cm.Items.Add(mnuCreateUserQuery);
            cm.Items.Add(mnuCreateUserGroup);
            cm.Items.Add(new Separator());
            cm.Items.Add(mnuAddFolder);
            cm.Items.Add(new Separator());
            cm.Items.Add(mnuSortBy);
            cm.Items.Add(mnuSettings);

            mnuCreateUserQuery.Click += AddFavorite;
            mnuCreateUserGroup.Click += AddFavoriteGroup;
            mnuAddFolder.Click += AddFolder;
            mnuSortByName.Click += FavoriteSortChanged;
            mnuSortByCreateDate.Click += FavoriteSortChanged;
            mnuSortByModifiedDate.Click += FavoriteSortChanged;
            mnuAutoSaveQueries.Click += FavoriteAutoSaveQueriesChanged;
            mnuDoubleClickInsertEditor.Click += FavoriteDoubleClickInsertEditorChanged;

            // Anchors the menu directly below the New buttons. Setting IsOpen last opens it after
            // all items and handlers are attached.
            cm.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            cm.PlacementTarget = FavoriteNewButtons;
            cm.IsOpen = true;
        }

        /// <summary>
        /// After the split view reloads the current tab, the document list is refreshed and the
        /// action controls are revalidated, so their state matches the new rows.
        /// </summary>
        private void RowDetailReloadCurrentTab(RowType type, SQLItem table, ColumnInterface column, List<RowInterface> rows)
        {
            WPSplitView.RowDetailReloadCurrentTab(type, table, column, rows);
            RefreshMongoDocuments(null);
            ValidateActionControls();
        }

        /// <summary>
        /// Any right pane narrower than 10 pixels counts as closed, e.g. the width 0 that
        /// ToggleDetailPane sets when hiding it.
        /// </summary>
        private System.Windows.Visibility RowDetailVisibilityInParentHandler()
        {
            if (RightPaneSize.ActualWidth > 10)
            {
                return System.Windows.Visibility.Visible;
            }
            return System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Tab index 0 is the item list, 1 the saved queries and 2 the history. Each branch sets
        /// that tab's hint text and visibility. Using Hidden rather than Collapsed keeps the layout
        /// space reserved.
        /// </summary>
        private void UpdateLeftSideBarTutorial()
        {
            if (LeftSidebarTab.SelectedIndex == 0)
            {
                // On the items tab, the hint and the item list are shown in turn, switching on
                // whether a database name is set.
                Localizer.SetLocalizedText(LeftSidebarTutorial, "No_database_selected_press_control_k_to_select");
                LeftSidebarTutorial.Visibility = string.IsNullOrEmpty(DatabaseSv.DatabaseName)
                    ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                ItemListControl.Visibility = string.IsNullOrEmpty(DatabaseSv.DatabaseName)
                    ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible;
            }
            if (LeftSidebarTab.SelectedIndex == 1)
            {
                Localizer.SetLocalizedText(
                    LeftSidebarTutorial,
                    "No_query_added_right_click_to_add_new_query"
                );
                // The hint stays hidden while search results are active, even with an empty tree,
                // so it never sits over the results.
                LeftSidebarTutorial.Visibility =
                    FavoriteListTree.Items.Count == 0 && !QuerySearchResults.IsActive
                    ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
            }
            if (LeftSidebarTab.SelectedIndex == 2)
            {
                Localizer.SetLocalizedText(LeftSidebarTutorial, "No_history_added_make_a_change_to_database");
                // While history is locked, the locked view is shown instead, so the hint stays
                // hidden.
                LeftSidebarTutorial.Visibility = !IsHistoryLocked
                    && HistoryListTree.Items.Count == 0 && !HistorySearchResults.IsActive
                    ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
            }
        }

        /// <summary>
        /// The lock state is read from the view's visibility rather than a separate field, so
        /// UpdateHistoryLock compares the policy against what is actually on screen.
        /// </summary>
        private bool IsHistoryLocked => HistoryLockedView.Visibility == System.Windows.Visibility.Visible;

        private void LicensePolicyChanged(object sender, EventArgs e) => UpdateHistoryLock();

        /// <summary>
        /// Returns early when the policy already matches the view. On locking, it clears keyboard
        /// focus if focus is inside the history content before hiding it. On unlocking, it reloads
        /// the history tree and search results. The hint update runs last because it reads
        /// IsHistoryLocked, which only changes once the visibilities are set.
        /// </summary>
        private void UpdateHistoryLock()
        {
            var locked = LicensePolicy.IsDisabled(LicenseFeature.History);
            if (locked == IsHistoryLocked) return;
            if (locked && HistoryTabContent.IsKeyboardFocusWithin) Keyboard.ClearFocus();
            HistoryTabContent.Visibility = locked ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible;
            HistoryLockedView.Visibility = locked ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            if (!locked)
            {
                HistoryListTree.ReloadHistory();
                HistorySearchResults.Refresh();
            }
            UpdateLeftSideBarTutorial();
        }

        /// <summary>
        /// Callback of LeftSidebarTabChanged event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UpdateLeftSideBarTutorial(object sender, EventArgs e)
        {
            UpdateLeftSideBarTutorial();
        }

        /// <summary>
        /// Gives the workspace keyboard focus once it has loaded.
        /// </summary>
        private void WorkspaceDidLoad(object sender, RoutedEventArgs e)
        {
            this.Focus();
        }

        #endregion

        #region Main menu

        /// <summary>
        /// Callback of "File > Open SQL File" <br/>
        /// Click event of OpenSQLMenuItem
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OpenSQLFile(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "SQL files (*.sql)|*.sql|Txt files (*.txt)|*.txt|All files (*.*)|*.*"
            };
            bool? result = dialog.ShowDialog();
            if (result == true)
            {
                // A confirmed dialog with a blank file name ends without a message.
                if (string.IsNullOrWhiteSpace(dialog.FileName)) return;
                var filePath = Path.GetFullPath(dialog.FileName);

                if (File.Exists(filePath))
                {
                    try
                    {
                        string name = Path.GetFileNameWithoutExtension(filePath);
                        string path = filePath;
                        string tagPath = filePath + ".tag";

                        string? tag = SystemService.ReadFile(tagPath);

                        // The created and modified dates are taken from the file system, so they
                        // match the file at the moment it is opened.
                        var query = new Query(name, path, tag)
                        {
                            DisplayName = Path.GetFileName(filePath),
                            CreatedDate = File.GetCreationTime(filePath),
                            ModifiedDate = File.GetLastWriteTime(filePath)
                        };

                        WPSplitView.InsertQuery(query, false);
                    }
                    catch (Exception ex)
                    {
                        AppDelegate.Logger("Open SQL file error: " + ex.Message);
                        Alert.ShowInMain(ex.Message, Localizer.Localized("Error"));
                    }
                }
                else
                {
                    Alert.ShowInMain(Localizer.Localized("File_path_not_exist"), Localizer.Localized("Error"));
                }
            }
        }

        /// <summary>
        /// Callback of "File > New Workspace" <br/>
        /// Click event of WorkspaceMenuItem
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public static void OpenNewWorkspace(object sender, RoutedEventArgs e)
        {
            // Static, so menus can call it without a workspace instance.
            NewConnectionFlow.PresentMainWindowForNewConnection("", "local");
        }

        /// <summary>
        /// Proceeds only on OK in the OK/Cancel dialog owned by this control's window.
        /// EditConnectionWithoutPrompt takes the same closing path without asking.
        /// </summary>
        public void EditConnection(object sender, RoutedEventArgs e)
        {
            if (Alert.Show("Do you want to close this Workspace and edit the connection?",
                "Warning", new AlertOption(Window.GetWindow(this), null,
                System.Windows.MessageBoxButton.OKCancel)) == MessageBoxResult.OK)
            {
                CloseWorkspaceAndEditConnection();
            }
        }

        public void EditConnectionWithoutPrompt()
        {
            CloseWorkspaceAndEditConnection();
        }

        /// <summary>
        /// Callback of "File > Open database(CMD+K)" <br/>
        /// Click event of OpenDatabaseMenuItem
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OpenDatabaseList(object sender, RoutedEventArgs e)
        {
            // For these drivers the database picker is refused with a warning before any window is
            // created.
            var specialDriver = new List<SQLDriver>() { SQLDriver.Redis, SQLDriver.DuckDB, SQLDriver.LibSQL, SQLDriver.CloudflareD1, SQLDriver.ElasticSearch };
            if (specialDriver.Contains(Conn.Driver()))
            {
                Alert.ShowInMain(Localizer.Localized("This_feature_is_not_available_for_this_driver"), Localizer.Localized("Warning"));
                return;
            }
            // The open handler is attached and loading started before ShowDialog blocks.
            // ReloadDatabaseAsync is not awaited, so the list fills while the modal window is up.
            DatabaseWindow window = new DatabaseWindow(DatabaseSv);
            window.Owner = Window.GetWindow(this);
            window.DatabaseOpen += OpenDatabaseAsync;
            window.ReloadDatabaseAsync();
            window.ShowDialog();
        }

        /// <summary>
        /// Callback of "File > Import From SQL" <br/>
        /// Click event of ImportSQLMenuItem
        /// </summary>
        public void ImportSQL()
        {
            ItemListControl.ImportSQL();
        }

        /// <summary>
        /// Callback of "File > Import From SQL" <br/>
        /// Click event of ImportSQLMenuItem
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void ImportSQL(object sender, RoutedEventArgs e)
        {
            ImportSQL();
        }

        /// <summary>
        /// Callback of "File > Import From CSV"
        /// </summary>
        /// <param name="sender"></param>
        public void ImportCSV(object sender)
        {
            ItemListControl.ImportCSV(sender);
        }

        /// <summary>
        /// Callback of "File > Import From CSV"
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void ImportCSV(object sender, RoutedEventArgs e)
        {
            ImportCSV(sender);
        }

        /// <summary>
        /// Callback of "File > Import From Json" <br/>
        /// Click event of ImportJsonMenuItem
        /// </summary>
        /// <param name="sender"></param>
        public void ImportJSON(object sender)
        {
            ItemListControl.ImportJSON(sender);
        }

        /// <summary>
        /// Callback of "File > Import From Json" <br/>
        /// Click event of ImportJsonMenuItem
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void ImportJSON(object sender, RoutedEventArgs e)
        {
            ImportJSON(sender);
        }

        /// <summary>
        /// Callback of "File > Save Change(CMD+S)" <br/>
        /// Click event of CommitGridMenuItem
        /// </summary>
        public void CommitData()
        {
            CommitChanges();
        }

        /// <summary>
        /// Preview SQL about to execute <br/>
        /// Click event of PreviewSQLMenuItem
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public async void PreviewSQLChanges(object sender, RoutedEventArgs e)
        {
            // Document-view workspaces first prepare pending document edits; other workspaces
            // first push grid edits from the split view into DatabaseSv. Either way GenerateSQL
            // then sees them, and the statements are joined with a blank line, e.g. "A" and "B"
            // become "A\n\nB". Being async void, an exception after an await surfaces on the
            // dispatcher.
            List<string> sql;
            if (HasDocumentViews)
            {
                // Re-entrancy guard: a second click while a root commit is in progress does
                // nothing.
                if (RootCommitInProgress) return;
                // Each attempt advances RootCommitRevision, so the shared counter marks a new
                // commit attempt.
                var generation = RootCommitRevision + 1;
                RootCommitRevision = generation;
                RootCommitInProgress = true;
                try
                {
                    // If preparation reports failure, no preview is shown, but the finally block
                    // still runs.
                    if (!await PrepareMongoCommitAsync()) return;
                }
                finally
                {
                    // The flag is cleared even on early return or exception. Documents are
                    // refreshed whenever changes remain pending, so the view reflects their
                    // current state.
                    RootCommitInProgress = false;
                    if (MongoChanges.Count > 0) RefreshMongoDocuments(null);
                }
            }
            else
            {
                WPSplitView.CommitData();
            }
            sql = DatabaseHelper.GenerateSQL(DatabaseSv);
            string strSql = string.Join("\n\n", sql);
            var window = new PreviewSQLWindow(null, strSql);
            window.Owner = Window.GetWindow(this);
            window.ShowDialog();
        }

        /// <summary>
        /// Callback of Reset Change in Edit Menu
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void DiscardChanges(object sender, RoutedEventArgs e)
        {
            DiscardChanges();
        }

        /// <summary>
        /// Pushes split-view edits into DatabaseSv first so GenerateSQL counts them. It returns
        /// true at once when no statements are pending. Otherwise anything but Yes on the
        /// Discard/Cancel dialog returns false and keeps the changes. Yes discards them and returns
        /// true.
        /// </summary>
        private bool ConfirmDiscardPendingChanges()
        {
            WPSplitView.CommitData();
            if (DatabaseHelper.GenerateSQL(DatabaseSv).Count == 0) return true;
            if (Alert.Show(
                Localizer.Localized("Discard_all_changes_or_you_can_save"),
                Localizer.Localized("Warning"),
                new AlertOption(
                    Window.GetWindow(this),
                    null,
                    MessageBoxButton.YesNo,
                    null,
                    0,
                    Localizer.Localized("Discard"),
                    0,
                    Localizer.Localized("Cancel")
                )) != MessageBoxResult.Yes) return false;
            DiscardChanges();
            return true;
        }

        /// <summary>
        /// Reload all data <br/>
        /// Click event of ReloadMenuItem <br/>
        /// <br/>
        /// If disconnected, it reload the connection
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public async void ReloadData(object sender, RoutedEventArgs e)
        {
            // The order is: flush document edits, confirm discarding pending grid changes, then
            // reconnect or reload. A failure or cancel at either first step stops everything.
            if (!await FlushMongoReloadAsync()) return;
            if (!ConfirmDiscardPendingChanges()) return;
            if (DatabaseSv.IsDisconnected)
            {
                // The reconnect path raises none of the user catalog reload events.
                ReconnectConnection(sender, e);
            }
            else
            {
                // Exactly one ending event follows the started event. Completed fires only when
                // both the queued service reload and ReloadDataCoreAsync finish without throwing;
                // otherwise Failed fires, and the exception still propagates.
                WPSplitView.ForceSupersedeActiveItemLoads();
                bool success = false;
                RaiseUserCatalogReloadStarted();
                try
                {
                    UpdateTitle(Localizer.Localized("Reload_workspace_dots"));
                    // The service reload runs on the service's own queue, and the core reload
                    // waits until that queued work has finished.
                    await DatabaseSv.Queue.Enqueue(new Action(() => DatabaseSv.ReloadData()));
                    await ReloadDataCoreAsync();
                    success = true;
                }
                finally
                {
                    if (success) RaiseUserCatalogReloadCompleted();
                    else RaiseUserCatalogReloadFailed();
                }
            }
        }

        /// <summary>
        /// Close the current connection and reconnect. 
        /// </summary>
        public void ReconnectConnection()
        {
            // Stops here if the user declines to stop running transfers. Otherwise it supersedes
            // active item loads, disconnects, cancels service tasks, then raises IsReconnecting
            // before LoadConnectionAsync runs. Dispatcher.Invoke runs that call synchronously,
            // waiting for it when called from another thread.
            if (!ConfirmStopTransfers()) return;
            WPSplitView.ForceSupersedeActiveItemLoads();
            DisconnectConnection();
            DatabaseSv.CancelTasks();
            IsReconnecting = true;
            OnPropertyChanged("IsReconnecting");
            this.Dispatcher.Invoke(
                DispatcherPriority.Normal,
                new Action(LoadConnectionAsync)
            );
            this.Focus();
        }

        /// <summary>
        /// Captures reconnectVersion and the current queue when created. Interlocked.Exchange lets
        /// only the first invocation act, even across threads. It does nothing if the dispatcher is
        /// shutting down. On the UI thread it clears the flag only if the workspace is open, the
        /// version is unchanged and the queue is the same. E.g. created at version 3, then
        /// ResetReconnectState moves it to 4, so a late call sees 3 != 4 and leaves the state
        /// alone.
        /// </summary>
        private Action CreateReconnectCompletion()
        {
            var version = reconnectVersion;
            var queue = DatabaseSv.Queue;
            int completed = 0;
            return () =>
            {
                if (Interlocked.Exchange(ref completed, 1) != 0 || this.Dispatcher.HasShutdownStarted) return;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (IsWorkspaceClosed || version != reconnectVersion || queue != DatabaseSv.Queue) return;
                    IsReconnecting = false;
                    OnPropertyChanged("IsReconnecting");
                    BuildTitle();
                }));
            };
        }

        /// <summary>
        /// The version is bumped even when not reconnecting, so any outstanding completion becomes
        /// stale. The property notification is raised only when the flag actually changes.
        /// </summary>
        private void ResetReconnectState()
        {
            reconnectVersion++;
            if (!IsReconnecting) return;
            IsReconnecting = false;
            OnPropertyChanged("IsReconnecting");
        }

        public void ReconnectConnection(object sender, RoutedEventArgs e)
        {
            this.ReconnectConnection();
        }

        /// <summary>
        /// Callback of "Tools > User Management" <br/>
        /// Click event of UserManagementMenuItem
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OpenUserManagement(object sender, RoutedEventArgs e)
        {
            // A null database or a false HasUserManagement both fail this check. Only PostgreSQL
            // and MySQL get a dialog; any other driver that passes the check falls to the empty
            // default and nothing opens.
            if (DatabaseSv.database?.HasUserManagement != true)
            {
                Alert.ShowInMain(Localizer.Localized("MelsaVel_only_support_mysql_postgresql_user_management"), Localizer.Localized("User_management"));
                return;
            }
            switch (DatabaseSv.database.Driver())
            {
                case SQLDriver.PostgreSQL:
                    UserManagementPostgreSQL postgresql = new UserManagementPostgreSQL(DatabaseSv);
                    postgresql.Owner = Window.GetWindow(this);
                    postgresql.ShowDialog();
                    break;
                case SQLDriver.MySQL:
                    UserManagementMySQL mysql = new UserManagementMySQL(DatabaseSv);
                    mysql.Owner = Window.GetWindow(this);
                    mysql.ShowDialog();
                    break;
                default:
                    break;
            }
        }

        public void OpenProcessingList(object sender, EventArgs e)
        {
            // A null database fails this check as well. The window receives the service's
            // connection, database and current database name, and its dialog result is discarded.
            if (DatabaseSv.database?.CanKillQuery != true)
            {
                Alert.ShowInMain(Localizer.Localized("MelsaVel_doesnot_support_show_process_list_on_this_driver"), Localizer.Localized("Warning"));
                return;
            }
            var queryTabWindow = new ProcessingListWindow(DatabaseSv.connection, DatabaseSv.database, DatabaseSv.DatabaseName);
            queryTabWindow.Owner = Window.GetWindow(this);
            _ = queryTabWindow.ShowDialog();
        }

        /// <summary>
        /// Callback of "Tools > Disconnected" <br/>
        /// Click event of DisconnectedMenuItem
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void DisconnectConnection(object sender, RoutedEventArgs e)
        {
            // If transfers are stopped, it disconnects and then forces a full garbage collection.
            if (!ConfirmStopTransfers()) return;
            DisconnectConnection();
            GC.Collect();
        }

        /// <summary>
        /// With no owning window there is no prompt, but owned transfers are still stopped. It
        /// returns false only when the user declines in the confirmation.
        /// </summary>
        private bool ConfirmStopTransfers()
        {
            var owner = Window.GetWindow(this);
            if (owner != null && !TransferOperation.ConfirmClose(DatabaseSv, owner)) return false;
            TransferOperation.StopOwned(DatabaseSv);
            return true;
        }

        /// <summary>
        /// Increase the font size of Logger and the font size of Row Detail if it is open
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void IncreaseFontSize(object sender, RoutedEventArgs e)
        {
            WPSplitView.IncreaseFontSize();
        }

        /// <summary>
        /// Decrease the font size of Logger and the font size of Row Detail if it is open
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void DecreaseFontSize(object sender, RoutedEventArgs e)
        {
            WPSplitView.DecreaseFontSize();
        }

        /// <summary>
        /// Callback of "View > Item Pane(CMD+1)" <br/>
        /// Click event of ItemPaneMenuItem
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void ToggleItemsPane(object sender, RoutedEventArgs e)
        {
            // Reopening uses the saved width, and any value of 20 or less becomes 200, e.g. a
            // saved 0 opens at 200 while a saved 250 opens at 250. Hiding sets the width to 0.
            if (IsHideLeftPane)
            {
                int width = AppDelegate.AppSetting.LeftSidebarWidth;
                if (width <= 20) width = 200;
                SetLeftPaneWidth(width);
            }
            else
            {
                SetLeftPaneWidth(0);
            }
        }

        /// <summary>
        /// Callback of "View > Results Pane(CMD+2)" <br/>
        /// Click event of ResultsPaneMenuItem
        /// </summary>
        public void ToggleResultsPane()
        {
            WPSplitView.ToggleResultsPane();
        }

        /// <summary>
        /// Callback of "View > Detail Pane(CMD+3)" <br/>
        /// Click event of DetailPaneMenuItem
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void ToggleDetailPane(object sender, RoutedEventArgs e)
        {
            // Same width rule as the items pane. Hiding also reloads the row detail.
            if (IsHideRightPane)
            {
                int width = AppDelegate.AppSetting.RightSidebarWidth;
                if (width <= 20) width = 200;
                SetRightPaneWidth(width);
            }
            else
            {
                SetRightPaneWidth(0);
                RowDetail.ReloadData();
            }
        }

        /// <summary>
        /// Callback of "View > Console Pane(CMD+4)" <br/>
        /// Click event of ConsolePaneMenuItem
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void ToggleConsolePane(object sender, RoutedEventArgs e)
        {
            // Same rule for the saved height. In the hiding branch the console editor is filled
            // with all logs joined by blank lines and scrolled to the last line. The placeholder
            // is visible only when there are no logs.
            if (IsHideBottomPane)
            {
                int height = AppDelegate.AppSetting.ConsoleBottomBarHeight;
                if (height <= 20) height = 200;
                SetBottomPaneHeight(height);
            }
            else
            {
                SetBottomPaneHeight(0);
                EditorController.SetText(string.Join("\n\n", Logs));
                EditorController.QueryEditor.ScrollToLine(EditorController.QueryEditor.LineCount - 1);
                if (Logs.Count > 0)
                {
                    ConsolePlaceholder.Visibility = System.Windows.Visibility.Collapsed;
                }
                else
                {
                    ConsolePlaceholder.Visibility = System.Windows.Visibility.Visible;
                }
            }
        }

        #endregion

        #region Extensions

        /// <summary>
        /// Callback of "About" <br/>
        /// Click event of AboutMenuItem
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public static void OpenAboutWindow(object sender, RoutedEventArgs e)
        {
            // Opens the shared preferences window on its About tab; static, like the other
            // application-wide handlers.
            AppDelegate.ShowPreferences(PreferencesWindow.PreferencesTab.About);
        }

        /// <summary>
        /// Callback of "Preferences(CMD+,)" <br/>
        /// Click event of PreferenceMenuItem
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public static void OpenPreferences(object sender, RoutedEventArgs e)
        {
            // Keeps a single preferences window: an existing one is activated. Otherwise a new one
            // is shown modelessly and stored in AppDelegate.
            var pref = AppDelegate.Preferences;
            if (pref != null)
            {
                SystemService.ActivateWindow(pref);
            }
            else
            {
                PreferencesWindow newPreferences = new PreferencesWindow();
                newPreferences.Show();
                AppDelegate.Preferences = newPreferences;
            }
        }

        /// <summary>
        /// Callback of "Register Your Copy" <br/>
        /// Click event of RegisterMenuItem
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public static void RegisterLicense(object sender, RoutedEventArgs e)
        {
            // Opens the preferences window on its License tab.
            AppDelegate.ShowPreferences(PreferencesWindow.PreferencesTab.License);
        }

        /// <summary>
        /// Callback of "Check for updates" <br/>
        /// Click event of UpdateCheckMenuItem
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public static void CheckForUpdates(object sender, RoutedEventArgs e)
        {
            AppDelegate.CheckForUpdate();
        }

        /// <summary>
        /// Callback of "Help > Search Community Support" <br/>
        /// Click event of SupportMenuItem
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public static void GotoSupportPage(object sender, RoutedEventArgs e)
        {
            AppDelegate.OpenURL("https://support.example/issues");
        }

        /// <summary>
        /// Callback of "Help > Changelog" <br/>
        /// Click event of ChangelogMenuItem
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public static void GotoChangelog(object sender, RoutedEventArgs e)
        {
            AppDelegate.OpenURL("https://updates.example/win/changelog");
        }

        #endregion

        /// <summary>
        /// Only a control hosted directly in a WorkspaceWindow toggles the palette; otherwise
        /// nothing happens.
        /// </summary>
        public void OpenAnythingSearch(object sender, EventArgs e)
        {
            if (Window.GetWindow(this) is WorkspaceWindow workspace)
                workspace.ToggleOpenAnythingPalette();
        }

        /// <summary>
        /// Focus the search bar in sidebar <br/>
        /// If LeftSidebarTab selects Items, focus the search bar in item list <br/>
        /// If LeftSidebarTab selects Favorites, focus the search bar in favorite list
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void SearchForItem(object sender, EventArgs e)
        {
            // Tab 1 focuses the query search box. Tab 2 focuses the history search box unless
            // history is locked, in which case it returns without moving focus. Every other index
            // falls back to the item list's search box. The query and history boxes also select
            // their text, so typing replaces the previous term.
            TextBox? searchField;
            switch (LeftSidebarTab.SelectedIndex)
            {
                case 1:
                    searchField = SearchQueryTextBox;
                    break;
                case 2:
                    searchField = IsHistoryLocked ? null : SearchHistoryTextBox;
                    break;
                default:
                    searchField = null;
                    break;
            }
            if (searchField == null && LeftSidebarTab.SelectedIndex == 2) return;
            if (searchField == null)
            {
                // Calls both logical Focus and Keyboard.Focus, so the item search box gets both
                // logical and keyboard focus.
                ItemListControl.SearchTermTextBox.Focus();
                Keyboard.Focus(ItemListControl.SearchTermTextBox);
            }
            else
            {
                FocusSearchField(searchField);
                searchField.SelectAll();
            }
        }

        /// <summary>
        /// Raises WorkspaceTabClosed, with the hosting tab item as sender and null arguments, only
        /// when the direct parent is a WorkspaceTabItem; otherwise nothing happens.
        /// </summary>
        public void CloseWorkspace()
        {
            if (this.Parent is WorkspaceTabItem workspaceTabItem)
            {
                WorkspaceTabClosed?.Invoke(workspaceTabItem, null);
            }
        }
    }
}
