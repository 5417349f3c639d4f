/*
 * Shows the server's process list for one connection and lets the user refresh it or kill selected
 * processes. The constructor builds its own DatabaseService and a read-only result grid, disables
 * both buttons and starts loading. Initialization, database listing, process listing and kill
 * queries all run through DatabaseSv.Queue, and the UI is updated after each await. The sidebar is
 * only given width when the driver can filter processes by database. In that case the checked
 * sidebar items decide which databases the process query covers, and toggling one reloads the list
 * at once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Workspace.Control;

namespace MelsaVel.Source.Windows.Workspace
{
    /// <summary>
    /// Interaction logic for ProcessingListWindow.xaml
    /// </summary>
    public partial class ProcessingListWindow : Window, INotifyPropertyChanged
    {
        public readonly TableContentV4 TableData;
        private readonly DatabaseService DatabaseSv;
        private readonly DatabaseInterface? Database;
        private readonly String? DatabaseName;

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Filled inside the queued query work and read back on the UI side after the await, so
        /// each reload clears and refills the same lists.
        /// </summary>
        private List<RowInterface> Rows { get; set; }
        private List<ColumnInterface> Cols { get; set; }
        public DataGridHeadersVisibility TableAndViewHeadersVisibility => DataGridHeadersVisibility.Column;

        public ProcessingListWindow(Models.Connection connection, DatabaseInterface? database, String? databaseName)
        {
            Database = database;
            DatabaseName = databaseName;
            DatabaseSv = new DatabaseService(connection);
            TableData = new TableContentV4(DatabaseSv)
            {
                Margin = new Thickness(0),
                IsReadOnly = true,
                Type = RowType.Data
            };

            Rows = new List<RowInterface>();
            Cols = new List<ColumnInterface>();

            InitializeComponent();
            TableContainer.Children.Add(TableData);

            Localizer.SetLocalizedText(StatusLabel, "Fetching_dots");
            RefreshButton.IsEnabled = false;
            KillButton.IsEnabled = false;

            InitData(connection, database, databaseName);
        }

        private async void InitData(Models.Connection connection, DatabaseInterface? database, string? databaseName)
        {
            SetupSidebarUI(database);

            // The database list is loaded only after the connection is ready, and the process list
            // only after the database list, because DatabaseNames reads the sidebar's checked
            // items.
            if (!await InitConnection(connection, databaseName))
            {
                return;
            }

            SetupSidebarData(database, databaseName);
        }

        private async Task<bool> InitConnection(Models.Connection conn, String? database)
        {
            bool ok = false;
            // Init runs inside the queue, so the result is carried out through the captured flag.
            // On failure the window closes and no further loading happens.
            await DatabaseSv.Queue.Enqueue(async () => ok = await DatabaseSv.Init());
            if (!ok)
            {
                Close();
                return false;
            }
            
            Localizer.SetLocalizedText(StatusLabel, "Initializing_dots");

            DatabaseSv.DatabaseName = database;

            await DatabaseSv.Queue.Enqueue(async () =>
            {
                // SQL Server and the PostgreSQL-family drivers open a connection here. The other
                // listed drivers call ReloadData instead, and any driver not listed does neither.
                switch (DatabaseSv.connection.Driver())
                {
                    case SQLDriver.MicrosoftSQLServer:
                        await DatabaseSv.Connect();
                        break;
                    case SQLDriver.MySQL:
                    case SQLDriver.Cassandra:
                    case SQLDriver.Snowflake:
                    case SQLDriver.ClickHouse:
                    case SQLDriver.BigQuery:
                    case SQLDriver.LibSQL:
                    case SQLDriver.CloudflareD1:
                        DatabaseSv.ReloadData();
                        break;
                    case SQLDriver.PostgreSQL:
                    case SQLDriver.Greenplum:
                    case SQLDriver.Redshift:
                    case SQLDriver.Vertica:
                        await DatabaseSv.Connect();
                        break;
                }
            });
            
            return true;
        }

        private async void ReloadProcessList() 
        {
            Localizer.SetLocalizedText(StatusLabel, "Getting_process_list_dots");
            KillButton.IsEnabled = false;
            RefreshButton.IsEnabled = false;

            var names = DatabaseNames();
            // A driver may return several queries, but only the first is run. With no driver or an
            // empty list the method returns early, so the status text stays on the fetching
            // message and both buttons stay disabled.
            List<string> queries = DatabaseSv.database?.ProcessListQuery(names) ?? new List<string>();
            if (queries.Count == 0)
            {
                return;
            }
            string data = queries[0];

            await DatabaseSv.Queue.Enqueue(() =>
            {
                var query = new QueryParams(data, QueryType.Data, "", null, QuerySyntax.Command) { UseCompactRows = true };
                QueryResultInterface res = DatabaseSv.ExecuteQuery(query);

                // Columns with these names are dropped from the grid; any other column is shown
                // unchanged.
                List<string> unneccessaryCols = new List<string> {
                    "xact_start", "datid", "wait_event_type", "state_change",
                    "backend_start", "wait_event", "backend_xid", "backend_xmin",
                    "backend_type", "usesysid", "client_hostname"
                };
                    
                Cols.Clear();
                Rows.Clear();

                // On an error status the alert is shown and the lambda returns with Cols and Rows
                // already cleared, so the code after the await still runs and the grid is reset to
                // empty.
                if (res.Status == 1)
                {
                    Alert.ShowInMain(res.Message, Localizer.Localized("Error"), new AlertOption{DatabaseSv = DatabaseSv});
                    return;
                }
                Cols.AddRange(res.Columns.FindAll(o => !unneccessaryCols.Contains(o.Name)));
                // Hides the row for this very listing query: its text is taken from INFO, then
                // text, then QUERY_TEXT (the first non-null wins), and compared with the query
                // that was sent.
                Rows.AddRange(res.Rows.FindAll(
                    o => (o.Raw("INFO") ?? o.Raw("text") ?? o.Raw("QUERY_TEXT")) != data)
                );
            });

            StatusLabel.Text = "";
            TableData.CleanUpRows();
            TableData.AppendData(Cols, Rows);
            // The buttons come back on only once the grid reports that loading has finished, which
            // keeps a second reload or kill from starting mid-load.
            TableData.FinishLoadingData(() =>
            {
                KillButton.IsEnabled = true;
                RefreshButton.IsEnabled = true;
            });
        }

        // Gets selected databases if the driver supports checkboxes + multiple database queries.
        // Otherwise returns only currently selected database.
        private List<String> DatabaseNames()
        {
            // Items that are not DatabaseItem, or are unchecked, are skipped. If none are checked,
            // an empty list goes to ProcessListQuery.
            if (Database != null && Database.CanFilterProcessesInDatabase)
            {
                List<String> names = new List<String>();
                foreach (var item in DatabaseListTree.ItemsSource)
                {
                    DatabaseItem? checkbox = item as DatabaseItem;
                    if (checkbox != null && checkbox.IsChecked)
                    {
                        names.Add(checkbox.Name);
                    }
                }

                return names;
            }

            // This is a single-element list, which holds null when no database name was set.
            return new List<string> { DatabaseSv.DatabaseName };
        }

        // Gets selected RowInterface objects.
        private List<RowInterface> RowsForAction()
        {
            List<RowInterface> rows = new List<RowInterface>();
            // Selected items that are not RowInterface are skipped, so a selection with no rows
            // yields an empty list.
            foreach (object item in TableData.EffectiveSelectedItems)
            {
                RowInterface? row = item as RowInterface;
                if (row != null)
                {
                    rows.Add(row);
                }
            }
            return rows;
        }

        private void CancelClicked(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Refresh(object sender, RoutedEventArgs e)
        {
            ReloadProcessList();
        }

        // Kill selected processlist Rows
        private void KillProcess(object sender, RoutedEventArgs e)
        {
            var rows = RowsForAction();

            // Each selected row can produce its own kill statement. With no driver, or no
            // statements, the click does nothing.
            List<String> killQueries = DatabaseSv.database?.KillProcessQuery(rows) ?? new List<String>();
            if (killQueries.Count > 0)
            {
                // All statements are joined with newlines so they pass SafeMode.Validate and run
                // as one command; the kill runs only when Validate returns true.
                string allKilled = String.Join("\n", killQueries);
                if (SafeMode.Validate(allKilled, DatabaseSv, this, true, null, "Run"))
                {
                    KillProcessAsync(allKilled);
                }
            }
        }

        private async void KillProcessAsync(String query)
        {
            Localizer.SetLocalizedText(StatusLabel, "Killing_dots");
            KillButton.IsEnabled = false;
            RefreshButton.IsEnabled = false;

            // The kill result is not inspected, and the list is reloaded whether or not the kill
            // succeeded.
            await DatabaseSv.Queue.Enqueue(() => DatabaseSv.ExecuteQuery(new QueryParams(query, QueryType.Data, "", null, QuerySyntax.Command)));
            ReloadProcessList();
        }

        // Sets the sidebar to visible automatically if the database can list processes from all databases.
        private void SetupSidebarUI(DatabaseInterface? database)
        {
            if (database != null && database.CanFilterProcessesInDatabase)
            {
                SetSidebarOpen(true);
            }
            else
            {
                SetSidebarOpen(false);
            }
        }

        private async void SetupSidebarData(DatabaseInterface? database, String? databaseName)
        {
            if (database != null && database.CanFilterProcessesInDatabase)
            {
                await ReloadDatabaseAsync(databaseName);
            }

            ReloadProcessList();
        }

        private void SetSidebarOpen(bool value)
        {
            if (value)
            {
                // A fixed 230-pixel pane. Width 0 together with a collapsed separator hides the
                // sidebar entirely.
                LeftPaneSize.Width = new GridLength(230);
                LeftSeparator.Visibility = Visibility.Visible;
            }
            else
            {
                LeftPaneSize.Width = new GridLength(0);
                LeftSeparator.Visibility = Visibility.Collapsed;
            }
        }

        public async Task<bool> ReloadDatabaseAsync(string? databaseName)
        {
            Localizer.SetLocalizedText(StatusLabel, "Getting_database_list_dots");

            // LoadDatabases runs on the queue, and the result is then filtered by whatever is
            // already typed in the search box. The method always returns true.
            await DatabaseSv.Queue.Enqueue(() => DatabaseSv.LoadDatabases());
            string keyword = DbSearchTb.Text?.ToLower() ?? "";
            FilterDatabases(databaseName, keyword);
            return true;
        }

        private void FilterDatabases(string? databaseName, string keyword)
        {
            var databases = DatabaseSv.Databases.ToList();

            // The sidebar can temporarily have no items yet, so fall back to the current database.
            if (databases.Count == 0 && !string.IsNullOrWhiteSpace(databaseName))
            {
                databases.Add(new SQLDatabase { Name = databaseName});
            }

            // The match ignores case, because both sides are lowercased. For example, keyword
            // "sal" keeps "Sales". An empty keyword keeps every database, and only the entry whose
            // name equals databaseName starts checked.
            var items = databases
                .FindAll(o => keyword == "" || o.Name.ToLower().Contains(keyword))
                .Select(o => new DatabaseItem(o, databaseName == o.Name))
                .ToList();

            // Replacing ItemsSource builds new DatabaseItem objects, so any checkboxes the user
            // toggled earlier go back to having only the current database checked.
            DatabaseListTree.ItemsSource = items;
            DatabaseListTree.Items.Refresh();
        }

        private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
        {
            // With no current database name, typing in the search box leaves the list unchanged.
            if (string.IsNullOrWhiteSpace(DatabaseName))
            {
                return;
            }

            string keyword = DbSearchTb.Text?.ToLower() ?? "";
            FilterDatabases(DatabaseName, keyword);
        }

        // Ignores Esc key presses when the search bar is focused.
        private void OnWindowKeyDown(object sender, KeyEventArgs e)
        {
            // Esc closes the window unless the search box has focus. In that case the key is left
            // to OnSearchPreviewKeyDown, which clears the box.
            if (e.Key == Key.Escape)
            {
                if (Keyboard.FocusedElement == DbSearchTb)
                {
                    return;
                }
                Close();
                e.Handled = true;
            }
            else if (e.Key == Key.F)
            {
                // Ctrl+F is ignored when the sidebar is hidden, since the search box is then not
                // visible.
                if (Database == null || !Database.CanFilterProcessesInDatabase)
                {
                    return;
                }
                if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    DbSearchTb.Focus();
                    DbSearchTb.SelectAll();
                    e.Handled = true;
                }
            }
        }

        // Clears the search bar if Esc key is pressed while focused.
        private void OnSearchPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Acts only when the event comes from the search box itself and that box has keyboard
            // focus.
            if (sender != DbSearchTb || Keyboard.FocusedElement != DbSearchTb)
            {
                return;
            }
            else if (e.Key == Key.Escape)
            {
                DbSearchTb.Text = "";
            }
        }

        // Fixes bug where items in the database sidebar lists are not clickable
        private void DatabaseItemPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Prevents the TreeView control from highlighting items when clicks pass through.
            e.Handled = true;
            // Each click flips the item's checkbox and immediately re-runs the process query with
            // the new set of databases.
            if (sender is TreeViewItem s && s.Header is DatabaseItem item)
            {
                item.IsChecked = !item.IsChecked;
                ReloadProcessList();
            }
        }
    }
}
