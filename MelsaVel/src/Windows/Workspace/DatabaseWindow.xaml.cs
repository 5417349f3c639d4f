/*
 * Lists the databases of the current connection in a searchable tree and lets the user open, copy
 * the name of, create or drop one. Server drivers fill the list through DatabaseService, whose
 * queue runs LoadDatabases, CreateDatabase and DropDatabase, with results marshalled back through
 * the Dispatcher. SQLite connections instead list database files found in the folder of the
 * connection's path, and create or delete those files directly. FilterDatabases rebuilds the tree
 * from whichever source applies, narrowed by the search text. A right-click records the row under
 * the mouse so context menu commands act on that row, and opening a database hides the window and
 * raises DatabaseOpen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Workspace.Components;
using MelsaVel.Source.Windows.Workspace.Control;

namespace MelsaVel.Source.Windows.Workspace
{
    /// <summary>
    /// Interaction logic for DatabaseWindow.xaml
    /// </summary>
    public partial class DatabaseWindow : Window
    {
        /// <summary>
        /// Service shared with the owner; the window reads its connection, database list, current
        /// DatabaseName and work queue. It is assigned once in the constructor.
        /// </summary>
        public readonly DatabaseService DatabaseSv;
        /// <summary>
        /// Header of the tree item under the last right-click, or null when the click hit no item;
        /// context menu commands use it in place of SelectedItem when the two differ.
        /// </summary>
        object clickedItem;

        /// <summary>
        /// Re-evaluated on every access; a null connection gives false, so the server path is
        /// taken.
        /// </summary>
        private bool IsSQLite => DatabaseSv.connection?.Driver() == SQLDriver.SQLite;
        /// <summary>
        /// File list used in SQLite mode, replaced on each reload and appended to after a file is
        /// created.
        /// </summary>
        private List<SQLDatabase> sqliteFiles = new List<SQLDatabase>();

        public DatabaseWindow(DatabaseService databaseSv)
        {
            DatabaseSv = databaseSv;
            InitializeComponent();
        }

        private void OnPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Preview handler runs before the TreeView handles the click, so clickedItem is
            // already set when the context menu command runs.
            TreeViewItem treeViewItem = VisualUpwardSearch(e.OriginalSource as DependencyObject);
            clickedItem = treeViewItem?.Header;
        }

        private static TreeViewItem VisualUpwardSearch(DependencyObject source)
        {
            // Walks up from the element actually hit, such as a text block inside the item
            // template, until a TreeViewItem or the root is reached.
            while (source != null && !(source is TreeViewItem))
                source = VisualTreeHelper.GetParent(source);

            return source as TreeViewItem;
        }

        private void CancelClicked(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// async void, so callers cannot await it; the list is refreshed only after the queued or
        /// deferred work finishes.
        /// </summary>
        public async void ReloadDatabaseAsync()
        {
            if (IsSQLite)
            {
                sqliteFiles = LoadSQLiteFiles();
                // File enumeration runs synchronously here; the filter is queued on the Dispatcher
                // at Loaded priority rather than called inline.
                await Dispatcher.InvokeAsync(FilterDatabases, System.Windows.Threading.DispatcherPriority.Loaded);
            }
            else
            {
                // LoadDatabases runs on the service queue; after the await, FilterDatabases reads
                // the refreshed DatabaseSv.Databases.
                await DatabaseSv.Queue.Enqueue(() =>
                {
                    DatabaseSv.LoadDatabases();
                });
                FilterDatabases();
            }
        }

        private void SwitchDatabase(object sender, RoutedEventArgs e)
        {
            var selectedItem = DatabaseListTree.SelectedItem;
            // Example: row A is selected and row B is right-clicked, so SelectedItem is A and
            // clickedItem is B, and B is used. A right-click on empty space leaves clickedItem
            // null, so nothing is opened.
            if (selectedItem == null || clickedItem != selectedItem)
            {
                selectedItem = clickedItem;
            }
            if (selectedItem is SQLDatabase database)
            {
                OpenDatabase(database);
            }
        }

        private void CopyName(object sender, RoutedEventArgs e)
        {
            // Same selection rule as SwitchDatabase: the right-clicked row wins over the
            // selection.
            var selectedItem = DatabaseListTree.SelectedItem;
            if (selectedItem == null || clickedItem != selectedItem)
            {
                selectedItem = clickedItem;
            }
            if (selectedItem is SQLDatabase database)
            {
                SystemService.TrySaveToClipboard(database.Name);
            }
        }

        private void OpenDatabase(object sender, RoutedEventArgs e)
        {
            if (DatabaseListTree.SelectedItem is SQLDatabase database)
            {
                OpenDatabase(database);
            }
        }

        private void OpenDatabaseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The first click of a double-click has already selected the row, so SelectedItem is
            // the row clicked twice.
            if (e.ClickCount == 2)
            {
                if (DatabaseListTree.SelectedItem is SQLDatabase database)
                {
                    OpenDatabase(database);
                }
            }
        }

        private void OpenDatabaseContextMenu(object sender, MouseButtonEventArgs e)
        {
            // A new menu is built on every call, so the handlers below are attached to fresh items
            // and never stack up.
            ContextMenu contextMenu = new ContextMenu();
            MenuItem switchDatabaseMenu = new MenuItem().SetLocalizedHeader("Open");
            MenuItem copyNameMenu = new MenuItem().SetLocalizedHeader("Copy_name");
            MenuItem createNewDatabaseMenu = new MenuItem().SetLocalizedHeader("New_dots");
            MenuItem dropDatabaseMenu = new MenuItem().SetLocalizedHeader("Drop_dots");

            contextMenu.Items.Add(switchDatabaseMenu);
            contextMenu.Items.Add(copyNameMenu);
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(createNewDatabaseMenu);
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(dropDatabaseMenu);

            switchDatabaseMenu.Click += SwitchDatabase;
            copyNameMenu.Click += CopyName;
            createNewDatabaseMenu.Click += CreateNewDatabase;
            dropDatabaseMenu.Click += DropDatabase;

            contextMenu.IsOpen = true;
        }

        internal delegate void DatabaseOpenEventHandler(SQLDatabase database, bool force);
        /// <summary>
        /// Raised with force always true from this window; the subscriber does the actual switch.
        /// </summary>
        internal event DatabaseOpenEventHandler DatabaseOpen;
        private void OpenDatabase(SQLDatabase database)
        {
            // Hide rather than Close keeps this window instance usable for showing again.
            Hide();
            DatabaseOpen?.Invoke(database, true);
        }

        private void CreateNewDatabase(object sender, RoutedEventArgs e)
        {
            // Checks run in order: connection present, then connected (else reconnect prompt),
            // then the SafeMode password check, and only then the name dialog.
            if (DatabaseSv == null || DatabaseSv.connection == null) return;
            if (PromptReconnectIfDisconnected()) return;
            string host = DatabaseSv.connection.Name;
            if (SafeMode.Validate(string.Format(Localizer.Localized("Please_enter_database_password"), host), Localizer.Localized("Ok"), DatabaseSv.connection, this))
            {
                ShowDatabaseNameWindow();
            }
        }

        private void DropDatabase(object sender, RoutedEventArgs e)
        {
            if (DatabaseSv == null || DatabaseSv.connection == null) return;
            if (PromptReconnectIfDisconnected()) return;
            var selectedItem = DatabaseListTree.SelectedItem;
            if (selectedItem == null || clickedItem != selectedItem)
            {
                selectedItem = clickedItem;
            }
            if (selectedItem is SQLDatabase database)
            {
                // In SQLite mode the file whose name equals the current DatabaseName cannot be
                // dropped; no such check is made here for server drivers.
                if (IsSQLite && database.Name == DatabaseSv.DatabaseName)
                {
                    Alert.ShowInMain(Localizer.Localized("You_can_not_drop_the_current_database"), Localizer.Localized("Warning"));
                    return;
                }
                if (SafeMode.Validate(string.Format(Localizer.Localized("Please_enter_database_password"), DatabaseSv.connection.Name), Localizer.Localized("Ok"), DatabaseSv.connection, this))
                {
                    // Delay 0.01s before backing to Main thread
                    System.Threading.Tasks.Task.Delay(10).ContinueWith((task) =>
                    {
                        // ContinueWith runs on a thread-pool thread, so the confirmation dialog is
                        // created back on the UI thread through Invoke.
                        this.Dispatcher.Invoke(() =>
                        {
                            // The callback only runs when the user confirms; cancelling the dialog
                            // leads to no call, so nothing is dropped or reported.
                            ValidateDropDatabase(database, (dropError) =>
                            {
                                // The connection is checked again because it may have dropped
                                // while the confirmation dialog was open.
                                if (PromptReconnectIfDisconnected()) return;
                                if (dropError == null)
                                {
                                    if (IsSQLite)
                                    {
                                        DropSQLiteFile(database.Name);
                                    }
                                    else
                                    {
                                        // Not awaited; the result is handled inside the queued
                                        // work, and a null response is silently ignored.
                                        DatabaseSv.Queue.Enqueue(() =>
                                        {
                                            var response = DatabaseSv.DropDatabase(database.Name);
                                            if (response != null)
                                            {
                                                if (response.IsOk)
                                                {
                                                    // Reload is marshalled onto the UI thread because it
                                                    // touches the tree and the Dispatcher-bound window.
                                                    this.Dispatcher.Invoke(() =>
                                                    {
                                                        ReloadDatabaseAsync();
                                                    });
                                                }
                                                else
                                                {
                                                    Alert.ShowInMain(response.Message, Localizer.Localized("Error"));
                                                }
                                            }
                                        });
                                    }
                                }
                                else
                                {
                                    Alert.ShowInMain(dropError, Localizer.Localized("Error"));
                                }
                            });
                        });
                    });
                }
            }
            else
            {
                Alert.ShowInMain(Localizer.Localized("Please_select_database_to_delete"), Localizer.Localized("Warning"));
            }
        }

        private void ShowDatabaseNameWindow()
        {
            // BigQuery stops here with a warning before any dialog opens.
            if (DatabaseSv.database?.Driver() == SQLDriver.BigQuery)
            {
                Alert.ShowInMain("This feature is not avaialble for this driver", "Warning");
                return;
            }
            // Modal dialog owned by this window; its callback hands the entered name, encoding and
            // collation to CreateDatabase.
            CreateDatabaseWindow createDatabaseWindow = new CreateDatabaseWindow(DatabaseSv, (string dbname, string encoding, string collation) =>
            {
                CreateDatabase(dbname, encoding, collation);
            }) { Owner = this };

            createDatabaseWindow.ShowDialog();
        }

        private delegate void DatabaseCreateDropSupportedDelegate(string error);

        private void ValidateDropDatabase(SQLDatabase database, DatabaseDropCheckingDelegate cb)
        {
            // The typed text must equal the database name exactly, using case-sensitive string
            // equality. Example: dropping "Sales" and typing "sales" reports the not-matched error
            // instead of dropping.
            ConfirmationWindow confirmationWindow = new ConfirmationWindow(Localizer.Localized("Warning"), (bool isCancel, string result) =>
            {
                if (!isCancel)
                {
                    if (result == database.Name)
                    {
                        cb?.Invoke(null);
                    }
                    else
                    {
                        cb?.Invoke(Localizer.Localized("Database_name_not_matched"));
                    }
                }
            })
            { Owner = this };
            // Builds the dialog's title text with the database name and sets the prompt and the
            // two button labels before it is shown.
            confirmationWindow.SetupConfirmationData(string.Format(Localizer.Localized("Drop_database_name"), database.Name), Localizer.Localized("Enter_database_name_to_confirm"), Localizer.Localized("Cancel"), Localizer.Localized("Drop"));
            confirmationWindow.ShowDialog();
        }

        private delegate void DatabaseDropCheckingDelegate(string error);

        private void CreateDatabase(string dbname, string encoding, string collation)
        {
            if (PromptReconnectIfDisconnected()) return;
            // SQLite mode creates a file and ignores encoding and collation.
            if (IsSQLite)
            {
                CreateSQLiteFile(dbname);
                return;
            }
            DatabaseSv.Queue.Enqueue(() =>
            {
                SQLResponse sQLResponse = DatabaseSv.CreateDatabase(dbname, encoding, collation);
                // A null response is ignored; success reloads the list on the UI thread, failure
                // shows the driver's message.
                if (sQLResponse != null)
                {
                    if (sQLResponse.IsOk)
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            ReloadDatabaseAsync();
                        });
                    }
                    else
                    {
                        Alert.ShowInMain(sQLResponse.Message, Localizer.Localized("Error"));
                    }
                }
            });
        }

        #region SQLite file mode
        // SQLite has no server-side databases; the list shows the database files in the connection folder instead.
        private string SQLiteFolder()
        {
            // Folder part of the connection's trimmed path, e.g. C:\data\app.db gives C:\data; a
            // null result becomes an empty string.
            return System.IO.Path.GetDirectoryName(DatabaseSv.connection.GetTrimmedDatabaseHost()) ?? "";
        }

        private List<SQLDatabase> LoadSQLiteFiles()
        {
            try
            {
                // Any exception while enumerating, such as a missing or unreadable folder, falls
                // through to the empty list below.
                return System.IO.Directory.EnumerateFiles(SQLiteFolder())
                    .Select(System.IO.Path.GetFileName)
                    .Where(name => name.EndsWith(".sqlite", StringComparison.Ordinal) || name.EndsWith(".db", StringComparison.Ordinal) || name.EndsWith(".sqlite3", StringComparison.Ordinal))
                    .OrderBy(name => name)
                    .Select(name => new SQLDatabase(name))
                    .ToList();
            }
            catch
            {
                return new List<SQLDatabase>();
            }
        }

        private void CreateSQLiteFile(string dbname)
        {
            // Example: "shop" becomes "shop.sqlite3" in the connection's folder.
            string fileName = dbname + ".sqlite3";
            string path = SQLiteFolder() + System.IO.Path.DirectorySeparatorChar + fileName;
            try
            {
                // Gives a localized message for an existing file; CreateNew also throws if one
                // appears before the open, and that is caught below.
                if (System.IO.File.Exists(path))
                {
                    Alert.ShowInMain(Localizer.Localized("File_existed"), Localizer.Localized("Error"));
                    return;
                }
                // Creates a zero-byte file and closes the handle at once.
                using (new System.IO.FileStream(path, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write)) { }
            }
            catch (Exception ex)
            {
                Alert.ShowInMain(ex.Message, Localizer.Localized("Error"));
                return;
            }
            // The local list is extended without rescanning the folder, then the tree is
            // refreshed.
            sqliteFiles.Add(new SQLDatabase(fileName));
            FilterDatabases();
        }

        private void DropSQLiteFile(string name)
        {
            try
            {
                // The name already carries its extension, as listed by LoadSQLiteFiles.
                System.IO.File.Delete(SQLiteFolder() + System.IO.Path.DirectorySeparatorChar + name);
            }
            catch (Exception ex)
            {
                Alert.ShowInMain(ex.Message, Localizer.Localized("Error"));
            }
            // Runs even after a failed delete, so the list is rebuilt from what is on disk.
            ReloadDatabaseAsync();
        }
        #endregion

        /// <summary>
        /// Returns true when disconnected so the caller aborts. It sets the warning flag and, only
        /// if the owner is a WorkspaceWindow, asks it to show the reconnect dialog.
        /// </summary>
        private bool PromptReconnectIfDisconnected()
        {
            if (DatabaseSv.IsDisconnected)
            {
                AppDelegate.ShouldShowDisconnectedWarning = true;
                if (Owner is WorkspaceWindow workspaceWindow)
                {
                    workspaceWindow.ShowReconnectDialog(this);
                }
                return true;
            }
            return false;
        }

        private void WindownKeyDown(object sender, KeyEventArgs e)
        {
            // Escape closes the window from anywhere inside it.
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        private void TreeViewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Return)
            {
                if (DatabaseListTree.SelectedItem is SQLDatabase database)
                {
                    OpenDatabase(database);
                }
            }
        }

        private void ViewDidLoad(object sender, RoutedEventArgs e)
        {
            // Initial focus goes to the tree; FilterDatabases later moves focus to the search
            // field.
            DatabaseListTree.Focus();
        }

        private void FilterDatabases()
        {
            // Matching is case-insensitive by lowercasing both sides; an empty filter keeps every
            // item. Example: "pro" matches "Production".
            string filter = DatabaseSearchField.Text?.ToLower() ?? "";
            // FindAll returns a new list each time, so ItemsSource always gets a fresh
            // List<SQLDatabase>, which SearchPreviewKeyDown relies on.
            List<SQLDatabase> filteredDatabases = (IsSQLite ? sqliteFiles : DatabaseSv.Databases).FindAll(o => string.IsNullOrEmpty(filter) || o.Name.ToLower().Contains(filter));
            DatabaseListTree.ItemsSource = filteredDatabases;
            DatabaseListTree.Items.Refresh();
            if (filteredDatabases.Count > 0)
            {
                // SQLite mode preselects the current database file when it survives the filter,
                // else the first item; server mode always selects the first item.
                var selectedDatabase = (IsSQLite ? filteredDatabases.Find(o => o.Name == DatabaseSv.DatabaseName) : null) ?? filteredDatabases[0];
                // With virtualization the item may have no generated container yet; then nothing
                // is selected.
                if (TreeViewVirtualizingStackPanel.GetTreeViewItem(DatabaseListTree, selectedDatabase) is TreeViewItem treeViewItem)
                    treeViewItem.IsSelected = true;
            }
            // Focus returns to the search field so typing continues and arrow keys reach
            // SearchPreviewKeyDown.
            DatabaseSearchField.Focus();
        }

        private void FilterDatabases(object sender, TextChangedEventArgs e)
        {
            FilterDatabases();
        }

        private void SearchPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Acts only while ItemsSource is the list set by FilterDatabases and a database is
            // selected; otherwise the keys fall through to the search field.
            if (DatabaseListTree.ItemsSource is List<SQLDatabase> filteredDatabases)
            {
                if (filteredDatabases.Count == 0) return;
                if (e.IsDown)
                {
                    var selectedDatabase = DatabaseListTree.SelectedItem as SQLDatabase;
                    if (selectedDatabase != null)
                    {
                        if (e.Key == Key.Down)
                        {
                            // Down moves the selection one item forward in the filtered list,
                            // stopping at the last item.
                            var database = NextItem(filteredDatabases, selectedDatabase);
                            if (TreeViewVirtualizingStackPanel.GetTreeViewItem(DatabaseListTree, database) is TreeViewItem treeViewItem)
                                treeViewItem.IsSelected = true;
                        }

                        if (e.Key == Key.Up)
                        {
                            // Up moves the selection one item back, stopping at the first item.
                            var database = PreviousItem(filteredDatabases, selectedDatabase);
                            if (TreeViewVirtualizingStackPanel.GetTreeViewItem(DatabaseListTree, database) is TreeViewItem treeViewItem)
                                treeViewItem.IsSelected = true;
                        }

                        if (e.Key == Key.Return || e.Key == Key.Return)
                        {
                            // Return in the search field opens the selected database directly.
                            OpenDatabase(selectedDatabase);
                        }
                    }
                }
            }
        }

        private delegate void SafeModeCheckingDelegate(string error);
        /// <summary>
        /// Requires a non-empty list. Example with three items: index 2 stays on items[2]. An item
        /// not in the list gives index -1, so items[0] is returned.
        /// </summary>
        private T NextItem<T>(List<T> items, T currentItem)
        {
            if (currentItem == null)
            {
                return items[0];
            }
            int index = items.IndexOf(currentItem);
            if (index == items.Count - 1)
            {
                return items[index];
            }
            return items[index + 1];
        }

        /// <summary>
        /// Clamps at the start: index 1 gives items[0], and index 0 stays on items[0]. Requires a
        /// non-empty list.
        /// </summary>
        private T PreviousItem<T>(List<T> items, T currentItem)
        {
            if (currentItem == null)
            {
                return items[0];
            }
            int index = items.IndexOf(currentItem);
            if (index == 0)
            {
                return items[0];
            }
            else if (index > items.Count)
            {
                return items[items.Count - 1];
            }
            return items[index - 1];
        }
    }
}
