/*
 * Edits MySQL accounts in a window: it reads privilege names, schemas and mysql.user rows, groups
 * the accounts by name in a searchable tree, and shows one account's name, host, password, global
 * privilege checkboxes, resource limits and per-database privileges. Every server query runs as a
 * job on DatabaseService.Queue. Edits stay in memory on each SQLUser, in its EditedValue fields
 * and its DbEdited map. Checkbox toggles are copied at once through SyncStates, while the text
 * boxes are copied only when another account is selected or the statements are built. On Apply,
 * GetQueries collects each loaded user's statements, Workspace.SafeMode.PreviewSQL must return
 * true, and one queued query runs them, closing the window on success.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Workspace.Control;

namespace MelsaVel.Source.Windows.UserManagement
{
    /// <summary>
    /// Interaction logic for UserManagementMySQL.xaml
    /// </summary>
    public partial class UserManagementMySQL: Window
    {
        /// <summary>
        /// Every query in this window runs as a job on this service's Queue. Its database member
        /// supplies the per-user statements in GetQueries.
        /// </summary>
        private readonly DatabaseService DatabaseSv;
        /// <summary>
        /// The account shown in the editor. Checkbox changes reach its EditedValue fields right
        /// away. The name, host, password and limit boxes are copied in only by SelectItem, before
        /// another account replaces it, and by GetQueries.
        /// </summary>
        private Models.SQLUser CurrentUser { get; set; }

        /// <summary>
        /// Every account read from mysql.user, in the order of the query, which sorts by user, plus
        /// users created from a group's context menu.
        /// FilterUsers rebuilds UserGroups from this list, so a user missing from it never appears
        /// in the tree after a search.
        /// </summary>
        public List<Models.SQLUser> Users { get; set; } = [];
        /// <summary>
        /// Top-level items of the user tree: one group per distinct Name.Value among the users that
        /// match the search, then NewUserGroup if it has users. FilterUsers clears and refills it
        /// with new group objects each time.
        /// </summary>
        public ObservableCollection<SQLUserGroup> UserGroups { get; set; } = [];
        /// <summary>
        /// Schema names from SHOW DATABASES without the four system schemas. The selected entry is
        /// the key that DbChanged and the grant and revoke handlers use in the current user's
        /// DbEdited map.
        /// </summary>
        public ObservableCollection<string> Databases { get; set; } = [];


        /// <summary>
        /// Privileges the current user holds on the selected database. DbChanged builds it from
        /// DbEdited, and the grant and revoke handlers move items between it and
        /// AvailablePrivileges.
        /// </summary>
        public ObservableCollection<Previlege> GrantedPrivileges { get; set; } = [];
        /// <summary>
        /// The granted items the revoke handler moves. It is cleared after each move and whenever
        /// DbChanged runs.
        /// </summary>
        public ObservableCollection<Previlege> SelectedGrantedPrivileges { get; set; } = [];

        /// <summary>
        /// Supported privileges that are not in GrantedPrivileges for the selected database.
        /// </summary>
        public ObservableCollection<Previlege> AvailablePrivileges { get; set; } = [];
        /// <summary>
        /// The available items the grant handler moves. It is cleared after each move and by
        /// DbChanged.
        /// </summary>
        public ObservableCollection<Previlege> SelectedAvailablePrivileges { get; set; } = [];

        /// <summary>
        /// Lower-case names reported by SHOW PRIVILEGES that also appear in the supported list in
        /// LoadData, kept in the server's row order. DbChanged offers these as available
        /// privileges.
        /// </summary>
        private readonly List<string> Privileges = [];
        /// <summary>
        /// Holds the users made by CreateNewUser. FilterUsers never rebuilds it and only appends it
        /// when it has users. Its users are not in Users, so GetQueries reaches each of them
        /// exactly once through Users.Concat(NewUserGroup.Users).
        /// </summary>
        private readonly SQLUserGroup NewUserGroup = new("New users");
        /// <summary>
        /// False while code sets the checkboxes itself. ToggleOption then skips SyncStates, so
        /// half-updated checkbox states are not copied into CurrentUser.
        /// </summary>
        private bool ShouldSyncStates;

        /// <summary>
        /// The editor and button panels stay hidden until a user is picked in the tree. LoadData is
        /// async void, so the constructor returns, and the window can show, before the queued
        /// queries finish.
        /// </summary>
        public UserManagementMySQL(DatabaseService databaseSv)
        {
            DatabaseSv = databaseSv;

            InitializeComponent();
            ContentContainer.Visibility = Visibility.Hidden;
            ButtonContainer.Visibility = Visibility.Hidden;
            LoadData();
        }

        /// <summary>
        /// Reloads everything in three queued jobs, each awaited before the next: supported
        /// privileges, then databases, then accounts. All four lists are cleared first, so a second
        /// call does not duplicate entries. If the account query fails, Users stays empty and the
        /// tree is still rebuilt.
        /// </summary>
        private async void LoadData()
        {
            Users.Clear();
            UserGroups.Clear();
            Privileges.Clear();
            Databases.Clear();

            string privilegesQuery = "SHOW PRIVILEGES;";
            string databaseQuery = "SHOW DATABASES;";

            await DatabaseSv.Queue.Enqueue(() =>
            {
                // Only these names survive the filter. The server value is lower-cased first, so a
                // reported Select matches select, while a name that is not listed, such as create
                // user, is dropped.
                List<string> supportedPrivileges =
                [
                    "select",
                    "insert",
                    "update",
                    "delete",
                    "create",
                    "drop",
                    "grant option",
                    "references",
                    "index",
                    "alter",
                    "create temporary tables",
                    "lock tables",
                    "create view",
                    "show view",
                    "create routine",
                    "alter routine",
                    "execute",
                    "event",
                    "trigger"
                ];

                var result = DatabaseSv.ExecuteQuery(new Drivers.SQL.Base.QueryParams(privilegesQuery, Drivers.SQL.Base.QueryType.Data, "", null, Drivers.SQL.Base.QuerySyntax.Command));
                // A row whose Privilege column is null yields an empty string, which the supported
                // list does not contain, so that row is dropped.
                Privileges.AddRange(result.Rows.Select((o)=> o.Raw("Privilege")?.ToLower() ?? "").ToList().FindAll(o=> supportedPrivileges.Contains(o)));
            });

            // The queued job fills this local list, and the bound Databases collection is filled
            // only after the await, outside the job.
            List<string> databases = [];
            await DatabaseSv.Queue.Enqueue(() =>
            {
                List<string> notSupportedSchemas =
                [
                    "sys",
                    "mysql",
                    "information_schema",
                    "performance_schema",
                ];

                var result = DatabaseSv.ExecuteQuery(new Drivers.SQL.Base.QueryParams(databaseQuery, Drivers.SQL.Base.QueryType.Data, "", null, Drivers.SQL.Base.QuerySyntax.Command));
                databases.AddRange(result.Rows.Select((o) => o.Raw("Database") ?? "").ToList().FindAll(o=> !notSupportedSchemas.Contains(o)));
            });

            databases.ForEach(o =>
            {
                Databases.Add(o);
            });

            // Sorting by user keeps accounts with the same name together, and FilterUsers creates
            // the groups in the order names first appear.
            string userQuery = "SELECT * FROM mysql.user ORDER BY user;";

            await DatabaseSv.Queue.Enqueue(() =>
            {
                var queryResult = DatabaseSv.ExecuteQuery(new Drivers.SQL.Base.QueryParams(userQuery, Drivers.SQL.Base.QueryType.Data, "", null, Drivers.SQL.Base.QuerySyntax.Command));
                // On error, the job passes the message to Alert.ShowInMain and returns before
                // adding any user. FilterUsers below still runs and shows only NewUserGroup, if it
                // has users.
                if (queryResult.Status == Drivers.SQL.Base.QueryResultStatus.Error)
                {
                    Alert.ShowInMain(queryResult.Message, Localizer.Localized("Error"));
                    return;
                }

            

                foreach (var item in queryResult.Rows)
                {
                    SQLUser user = new();
                    // Each row becomes a new SQLUser parsed with true. LoadUser parses that
                    // account's row again, with false, when the account is selected.
                    user.ParseMSData(item, true);
                    Users.Add(user);
                }
            });
            // Runs after the last await, so the tree is built only once Users is complete, and it
            // applies any text already typed in the search field.
            FilterUsers();
        }

        /// <summary>
        /// Refreshes one account from the server before the editor shows it, then calls callback. A
        /// user not yet created has nothing to read and gets the callback at once. Otherwise two
        /// awaited jobs read the matching mysql.user row and mysql.db rows. The callback runs after
        /// both jobs even when no mysql.user row matched, and the user is then left as it was.
        /// </summary>
        private async void LoadUser(Models.SQLUser user, EventHandler callback)
        {
            if (user.WillCreate)
            {
                callback.Invoke(this, null);
                return;
            }

            // Name.Value and Host.Value are used, not the edited values, so an account renamed in
            // the editor is still looked up by the name and host it was read with.
            string userQuery = "SELECT * FROM mysql.user WHERE User = " + Drivers.SQL.Base.DatabaseUtils.AddSingleQuote(user.Name.Value)
                + " AND Host = " + Drivers.SQL.Base.DatabaseUtils.AddSingleQuote(user.Host.Value) + ";";
            string dbPrivilegesQuery = "SELECT * FROM mysql.db WHERE User = " + Drivers.SQL.Base.DatabaseUtils.AddSingleQuote(user.Name.Value)
                + " AND Host = " + Drivers.SQL.Base.DatabaseUtils.AddSingleQuote(user.Host.Value) + ";";

            await DatabaseSv.Queue.Enqueue(() =>
            {
                var query = DatabaseSv.ExecuteQuery(new Drivers.SQL.Base.QueryParams(userQuery, Drivers.SQL.Base.QueryType.Data, "", null, Drivers.SQL.Base.QuerySyntax.Command));
                if (query.Rows.Count > 0)
                {
                    var firstRow = query.Rows[0];
                    user.ParseMSData(firstRow, false);
                }
            });

            await DatabaseSv.Queue.Enqueue(() =>
            {
                var query = DatabaseSv.ExecuteQuery(new Drivers.SQL.Base.QueryParams(dbPrivilegesQuery, Drivers.SQL.Base.QueryType.Data, "", null, Drivers.SQL.Base.QuerySyntax.Command));
                // Every mysql.db row for the account, possibly none, is handed to
                // ParseMSPrivileges.
                user.ParseMSPrivileges(query.Rows);
            });

            callback.Invoke(this, null);
        }

        /// <summary>
        /// Shows user in the editor once LoadUser has refreshed it. The callback saves the text
        /// boxes into the previous CurrentUser, then switches CurrentUser and repaints the controls
        /// and privilege lists from it.
        /// </summary>
        private void SelectItem(Models.SQLUser user)
        {
            LoadUser(user, (sender, e) =>
            {
                ContentContainer.Visibility = Visibility.Visible;
                ButtonContainer.Visibility = Visibility.Visible;

                // Copy data to memory
                if (CurrentUser != null)
                {
                    // This copy must happen before CurrentUser is replaced, because the boxes
                    // still show the previous account. Without it, typed changes to that account's
                    // name, host, password or limits would be lost when LoadButtonStates
                    // overwrites the boxes.
                    CurrentUser.Name.EditedValue = UserUsername.Text;
                    CurrentUser.Host.EditedValue = UserDomain.Text;
                    CurrentUser.Password.EditedValue = UserPassword.Password;
                    // A limit box with empty or non-numeric text keeps the previous edited value.
                    CurrentUser.ResourceMaxUpdates.EditedValue = int.TryParse(ResourceMaxUpdates.Text, out int maxUpdates) ? maxUpdates : CurrentUser.ResourceMaxUpdates.EditedValue;
                    CurrentUser.ResourceMaxConnections.EditedValue = int.TryParse(ResourceMaxConnections.Text, out int maxConnections) ? maxConnections : CurrentUser.ResourceMaxConnections.EditedValue;
                    CurrentUser.ResourceMaxQuestions.EditedValue = int.TryParse(ResourceMaxQuestions.Text, out int maxQuestions) ? maxQuestions : CurrentUser.ResourceMaxQuestions.EditedValue;
                }

                // Display data from new item
                CurrentUser = user;
                // LoadButtonStates fills the controls from the new user's EditedValue fields, and
                // DbChanged rebuilds both privilege lists for the selected database.
                LoadButtonStates();
                DbChanged();
            });
        }

        /// <summary>
        /// Switches ManagementTab to the index held in the clicked button's Tag: a Tag of "2"
        /// selects the third tab. A string Tag must hold an integer, because int.Parse throws
        /// otherwise. A non-string Tag, or a sender that is not a Button, is ignored.
        /// </summary>
        private void UserManagementTabChanged(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn)
            {
                if (btn.Tag is string index)
                {
                    ManagementTab.SelectedIndex = int.Parse(index);
                }
            }
        }

        /// <summary>
        /// Copies CurrentUser's edited values into every editor control. ShouldSyncStates stays
        /// false while the controls are written, so any ToggleOption call they cause skips
        /// SyncStates. Otherwise SyncStates would read checkboxes that are not yet updated back
        /// into CurrentUser.
        /// </summary>
        private void LoadButtonStates() 
        {
            // With no current user, the flag and the controls are left unchanged.
            if (CurrentUser == null) return;
            ShouldSyncStates = false;


            // Display basic info
            UserUsername.Text = CurrentUser.Name.EditedValue;
            UserDomain.Text = CurrentUser.Host.EditedValue;
            // The password box shows the edited password, and SelectItem and GetQueries read it
            // back from UserPassword.Password.
            UserPassword.Password = CurrentUser.Password.EditedValue;


            // Display global privileges states

            // Table and database scoped
            GlobalPrivilegesDatabaseAndTableSelect.IsChecked = CurrentUser.GlobalPrivilegesDatabaseAndTableSelect.EditedValue;
            GlobalPrivilegesDatabaseAndTableInsert.IsChecked = CurrentUser.GlobalPrivilegesDatabaseAndTableInsert.EditedValue;
            GlobalPrivilegesDatabaseAndTableUpdate.IsChecked = CurrentUser.GlobalPrivilegesDatabaseAndTableUpdate.EditedValue;
            GlobalPrivilegesDatabaseAndTableDelete.IsChecked = CurrentUser.GlobalPrivilegesDatabaseAndTableDelete.EditedValue;
            GlobalPrivilegesDatabaseAndTableReferences.IsChecked = CurrentUser.GlobalPrivilegesDatabaseAndTableReferences.EditedValue;
            GlobalPrivilegesDatabaseAndTableCreate.IsChecked = CurrentUser.GlobalPrivilegesDatabaseAndTableCreate.EditedValue;
            GlobalPrivilegesDatabaseAndTableDrop.IsChecked = CurrentUser.GlobalPrivilegesDatabaseAndTableDrop.EditedValue;
            GlobalPrivilegesDatabaseAndTableAlter.IsChecked = CurrentUser.GlobalPrivilegesDatabaseAndTableAlter.EditedValue;
            GlobalPrivilegesDatabaseAndTableIndex.IsChecked = CurrentUser.GlobalPrivilegesDatabaseAndTableIndex.EditedValue;
            GlobalPrivilegesDatabaseAndTableTrigger.IsChecked = CurrentUser.GlobalPrivilegesDatabaseAndTableTrigger.EditedValue;

            // Replication
            GlobalPrivilegesReplicationClient.IsChecked = CurrentUser.GlobalPrivilegesReplicationClient.EditedValue;
            GlobalPrivilegesReplicationSlave.IsChecked = CurrentUser.GlobalPrivilegesReplicationSlave.EditedValue;
            GlobalPrivilegesReplicationCreateView.IsChecked = CurrentUser.GlobalPrivilegesReplicationCreateView.EditedValue;
            GlobalPrivilegesReplicationShowView.IsChecked = CurrentUser.GlobalPrivilegesReplicationShowView.EditedValue;
            GlobalPrivilegesReplicationCreateRoutine.IsChecked = CurrentUser.GlobalPrivilegesReplicationCreateRoutine.EditedValue;
            GlobalPrivilegesReplicationAlterRoutine.IsChecked = CurrentUser.GlobalPrivilegesReplicationAlterRoutine.EditedValue;
            GlobalPrivilegesReplicationExecute.IsChecked = CurrentUser.GlobalPrivilegesReplicationExecute.EditedValue;

            // Administration
            GlobalPrivilegesAdminReload.IsChecked = CurrentUser.GlobalPrivilegesAdminReload.EditedValue;
            GlobalPrivilegesAdminShutdown.IsChecked = CurrentUser.GlobalPrivilegesAdminShutdown.EditedValue;
            GlobalPrivilegesAdminFile.IsChecked = CurrentUser.GlobalPrivilegesAdminFile.EditedValue;
            GlobalPrivilegesAdminProcess.IsChecked = CurrentUser.GlobalPrivilegesAdminProcess.EditedValue;
            GlobalPrivilegesAdminSuper.IsChecked = CurrentUser.GlobalPrivilegesAdminSuper.EditedValue;
            GlobalPrivilegesAdminCreateTempTable.IsChecked = CurrentUser.GlobalPrivilegesAdminCreateTempTable.EditedValue;
            GlobalPrivilegesAdminLockTable.IsChecked = CurrentUser.GlobalPrivilegesAdminLockTable.EditedValue;
            GlobalPrivilegesAdminShowDatabases.IsChecked = CurrentUser.GlobalPrivilegesAdminShowDatabases.EditedValue;
            GlobalPrivilegesAdminCreateUsers.IsChecked = CurrentUser.GlobalPrivilegesAdminCreateUsers.EditedValue;
            GlobalPrivilegesAdminGrant.IsChecked = CurrentUser.GlobalPrivilegesAdminGrant.EditedValue;
            GlobalPrivilegesAdminEvent.IsChecked = CurrentUser.GlobalPrivilegesAdminEvent.EditedValue;
            GlobalPrivilegesAdminCreateTablespace.IsChecked = CurrentUser.GlobalPrivilegesAdminCreateTablespace.EditedValue;


            // Display resource limits
            ResourceMaxUpdates.Text = $"{CurrentUser.ResourceMaxUpdates.EditedValue}";
            // Limits are shown as plain integers: the same text that SyncStates, SelectItem and
            // GetQueries parse back with int.TryParse.
            ResourceMaxConnections.Text = $"{CurrentUser.ResourceMaxConnections.EditedValue}";
            ResourceMaxQuestions.Text = $"{CurrentUser.ResourceMaxQuestions.EditedValue}";


            // Turned back on only after every control holds the new user's values.
            ShouldSyncStates = true;
        }

        /// <summary>
        /// Writes every checkbox state and the three limit boxes into CurrentUser's EditedValue
        /// fields. The name, host and password boxes are not read here. An indeterminate checkbox,
        /// whose IsChecked is null, counts as unchecked.
        /// </summary>
        private void SyncStates() 
        {
            if (CurrentUser == null) return;

            // States
            CurrentUser.GlobalPrivilegesDatabaseAndTableSelect.EditedValue = GlobalPrivilegesDatabaseAndTableSelect.IsChecked ?? false;
            CurrentUser.GlobalPrivilegesDatabaseAndTableInsert.EditedValue = GlobalPrivilegesDatabaseAndTableInsert.IsChecked ?? false;
            CurrentUser.GlobalPrivilegesDatabaseAndTableUpdate.EditedValue = GlobalPrivilegesDatabaseAndTableUpdate.IsChecked ?? false;
            CurrentUser.GlobalPrivilegesDatabaseAndTableDelete.EditedValue = GlobalPrivilegesDatabaseAndTableDelete.IsChecked ?? false;
            CurrentUser.GlobalPrivilegesDatabaseAndTableReferences.EditedValue = GlobalPrivilegesDatabaseAndTableReferences.IsChecked ?? false;
            CurrentUser.GlobalPrivilegesDatabaseAndTableCreate.EditedValue = GlobalPrivilegesDatabaseAndTableCreate.IsChecked ?? false;
            CurrentUser.GlobalPrivilegesDatabaseAndTableDrop.EditedValue = GlobalPrivilegesDatabaseAndTableDrop.IsChecked ?? false;
            CurrentUser.GlobalPrivilegesDatabaseAndTableAlter.EditedValue = GlobalPrivilegesDatabaseAndTableAlter.IsChecked ?? false;
            CurrentUser.GlobalPrivilegesDatabaseAndTableIndex.EditedValue = GlobalPrivilegesDatabaseAndTableIndex.IsChecked ?? false;
            CurrentUser.GlobalPrivilegesDatabaseAndTableTrigger.EditedValue = GlobalPrivilegesDatabaseAndTableTrigger.IsChecked ?? false;
            CurrentUser.GlobalPrivilegesReplicationClient.EditedValue = GlobalPrivilegesReplicationClient.IsChecked ?? false;
            CurrentUser.GlobalPrivilegesReplicationSlave.EditedValue = GlobalPrivilegesReplicationSlave.IsChecked ?? false;
            CurrentUser.GlobalPrivilegesReplicationCreateView.EditedValue = GlobalPrivilegesReplicationCreateView.IsChecked ?? false;
            CurrentUser.GlobalPrivilegesReplicationShowView.EditedValue = GlobalPrivilegesReplicationShowView.IsChecked ?? false;
            CurrentUser.GlobalPrivilegesReplicationCreateRoutine.EditedValue = GlobalPrivilegesReplicationCreateRoutine.IsChecked ?? false;
            CurrentUser.GlobalPrivilegesReplicationAlterRoutine.EditedValue = GlobalPrivilegesReplicationAlterRoutine.IsChecked ?? false;
            CurrentUser.GlobalPrivilegesReplicationExecute.EditedValue = GlobalPrivilegesReplicationExecute.IsChecked ?? false;
            CurrentUser.GlobalPrivilegesAdminReload.EditedValue = GlobalPrivilegesAdminReload.IsChecked ?? false;
            CurrentUser.GlobalPrivilegesAdminShutdown.EditedValue = GlobalPrivilegesAdminShutdown.IsChecked ?? false;
            CurrentUser.GlobalPrivilegesAdminFile.EditedValue = GlobalPrivilegesAdminFile.IsChecked ?? false;
            CurrentUser.GlobalPrivilegesAdminProcess.EditedValue = GlobalPrivilegesAdminProcess.IsChecked ?? false;
            CurrentUser.GlobalPrivilegesAdminSuper.EditedValue = GlobalPrivilegesAdminSuper.IsChecked ?? false;
            CurrentUser.GlobalPrivilegesAdminCreateTempTable.EditedValue = GlobalPrivilegesAdminCreateTempTable.IsChecked ?? false;
            CurrentUser.GlobalPrivilegesAdminLockTable.EditedValue = GlobalPrivilegesAdminLockTable.IsChecked ?? false;
            CurrentUser.GlobalPrivilegesAdminShowDatabases.EditedValue = GlobalPrivilegesAdminShowDatabases.IsChecked ?? false;
            CurrentUser.GlobalPrivilegesAdminCreateUsers.EditedValue = GlobalPrivilegesAdminCreateUsers.IsChecked ?? false;
            CurrentUser.GlobalPrivilegesAdminGrant.EditedValue = GlobalPrivilegesAdminGrant.IsChecked ?? false;
            CurrentUser.GlobalPrivilegesAdminEvent.EditedValue = GlobalPrivilegesAdminEvent.IsChecked ?? false;
            CurrentUser.GlobalPrivilegesAdminCreateTablespace.EditedValue = GlobalPrivilegesAdminCreateTablespace.IsChecked ?? false;

            // These run on every checkbox toggle. A non-numeric limit box keeps the previous
            // edited value.
            CurrentUser.ResourceMaxUpdates.EditedValue = int.TryParse(ResourceMaxUpdates.Text, out int maxUpdates) ? maxUpdates : CurrentUser.ResourceMaxUpdates.EditedValue;
            CurrentUser.ResourceMaxConnections.EditedValue = int.TryParse(ResourceMaxConnections.Text, out int maxConnections) ? maxConnections : CurrentUser.ResourceMaxConnections.EditedValue;
            CurrentUser.ResourceMaxQuestions.EditedValue = int.TryParse(ResourceMaxQuestions.Text, out int maxQuestions) ? maxQuestions : CurrentUser.ResourceMaxQuestions.EditedValue;
        }

        /// <summary>
        /// Rebuilds both privilege lists for the database selected in DatabaseListTree. Both lists
        /// and their selections are cleared first, so they stay empty when there is no current user
        /// or no selected database. Granted entries come from CurrentUser.DbEdited under that name,
        /// and the available entries are the supported privileges that are not granted.
        /// </summary>
        private void DbChanged() 
        {
            // A non-string selection yields an empty name, and so does no selection, though the
            // SelectedItem check below returns in that case.
            string? dbName = GetCurrentDatabase();
            // Clear granted privileges list
            GrantedPrivileges.Clear();
            SelectedGrantedPrivileges.Clear();
            GrantedPrevilegeListTree.DeselectAllItems();

            // Clear available privileges list
            AvailablePrivileges.Clear();
            SelectedAvailablePrivileges.Clear();
            AvailablePrevilegeListTree.DeselectAllItems();

            if (CurrentUser == null) return;
            if (DatabaseListTree.SelectedItem == null) return;

            // Fill privileges
            if (CurrentUser != null)
            {
                // A database with no DbEdited entry shows nothing as granted, so every supported
                // privilege is offered as available.
                if (CurrentUser.DbEdited.ContainsKey(dbName))
                {
                    var privileges = CurrentUser.DbEdited[dbName];
                    if (privileges != null)
                    {
                        
                        // Sorts the list stored in DbEdited in place. The granted list shows
                        // alphabetically, and the stored order changes too.
                        privileges.Sort();
                        privileges.ForEach(o =>
                        {
                            // Granted names need not be in Privileges, so a name the supported
                            // list dropped can still appear here.
                            GrantedPrivileges.Add(new Previlege(o, false, false));
                        });
                    }
                }
            }
            // Fill available privileges list as ungranted privileges;
            Privileges.Select(o => new Previlege(o, false, false)).ToList().FindAll((Previlege p) => !GrantedPrivileges.Contains(p)).ForEach(p => 
            {
                // Each supported privilege becomes a new Previlege and is added only when
                // GrantedPrivileges.Contains reports it missing, so the match depends on
                // Previlege's own equality. The available list keeps the order of Privileges.
                AvailablePrivileges.Add(p);
            });
        }

        /// <summary>
        /// Name of the selected database, or an empty string when nothing, or a non-string item, is
        /// selected. The grant and revoke handlers warn and stop on the empty string.
        /// </summary>
        private string GetCurrentDatabase()
        {
            return DatabaseListTree.SelectedItem is string dbName ? dbName : "";
        }

        /// <summary>
        /// Builds the SQL for every loaded user in Users and NewUserGroup. The current user's text
        /// fields are copied in first so unsaved edits are included. Users hidden by the search
        /// filter are included as well.
        /// </summary>
        private List<string> GetQueries()
        {
            // Without a database driver no statements can be built; Apply then gets an empty
            // string and does nothing.
            if (DatabaseSv.database == null) return [];

            // The text boxes are copied here because only checkbox toggles reach CurrentUser as
            // they happen. Accounts shown earlier had their boxes copied by SelectItem when the
            // selection moved on.
            if (CurrentUser != null) 
            {
                CurrentUser.Name.EditedValue = UserUsername.Text;
                CurrentUser.Host.EditedValue = UserDomain.Text;
                CurrentUser.Password.EditedValue = UserPassword.Password;
                CurrentUser.ResourceMaxUpdates.EditedValue = int.TryParse(ResourceMaxUpdates.Text, out int maxUpdates) ? maxUpdates : CurrentUser.ResourceMaxUpdates.EditedValue;
                CurrentUser.ResourceMaxConnections.EditedValue = int.TryParse(ResourceMaxConnections.Text, out int maxConnections) ? maxConnections : CurrentUser.ResourceMaxConnections.EditedValue;
                CurrentUser.ResourceMaxQuestions.EditedValue = int.TryParse(ResourceMaxQuestions.Text, out int maxQuestions) ? maxQuestions : CurrentUser.ResourceMaxQuestions.EditedValue;
            }

            List<string> queries = [];
            // Users holds the server accounts and the users added through a group's context menu,
            // and NewUserGroup holds the rest. Each user is visited once, whatever the search
            // filter shows.
            foreach (var user in Users.Concat(NewUserGroup.Users))
            {
                    // Users whose IsLoaded is false produce no statements. Users created in this
                    // window set it to true when they are made.
                    if (!user.IsLoaded) continue;
                    // The statements for one user stay together and keep the order UpdateUserQuery
                    // returns.
                    var userEditQueries = DatabaseSv.database.UpdateUserQuery(user);
                    queries.AddRange(userEditQueries);
            }
            if (queries.Count > 0)
            {
                // Appended once, and only when some statement exists, so with no changes the list
                // stays empty. For example, users yielding two statements and one statement give
                // four entries.
                queries.Add("FLUSH PRIVILEGES;");
            }
            return queries;
        }

        private void Cancel(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Builds the statements, joins them with blank lines for Workspace.SafeMode.PreviewSQL and
        /// runs them only when that call returns true. An empty or whitespace-only result does
        /// nothing, and the window stays open.
        /// </summary>
        private void Apply(object sender, RoutedEventArgs e)
        {
            var queries = GetQueries();
            string synthedQuery = String.Join("\n\n", queries);
            if (!string.IsNullOrWhiteSpace(synthedQuery))
            {
                if (Workspace.SafeMode.PreviewSQL(synthedQuery, DatabaseSv.connection, this))
                {
                    // ApplyChanges gets the list, not the preview text, and joins it with single
                    // newlines.
                    ApplyChanges(queries);
                }
            }
        }

        /// <summary>
        /// Sends every statement to the server as one query in a single queued job. On error the
        /// message goes to Alert.ShowInMain and the window stays open with its in-memory edits. On
        /// success the window closes.
        /// </summary>
        private void ApplyChanges(List<string> queries)
        {
            // Not awaited. The window closes from the queued job only when the query succeeds.
            DatabaseSv.Queue.Enqueue(() =>
            {
                var queryResult = DatabaseSv.ExecuteQuery(new Drivers.SQL.Base.QueryParams(String.Join("\n", queries), Drivers.SQL.Base.QueryType.Data, "", null, Drivers.SQL.Base.QuerySyntax.Command));
                if (queryResult.Status == Drivers.SQL.Base.QueryResultStatus.Error)
                {
                    Alert.ShowInMain(queryResult.Message, Localizer.Localized("Error"));
                    return;
                }
                // Close is routed through the window's Dispatcher so it runs on the window's
                // thread, whichever thread runs the queued job.
                Dispatcher.Invoke(() =>
                {
                    Close();
                });
            });
        }

        /// <summary>
        /// Checks every global privilege checkbox. Syncing is off while the boxes are set, and one
        /// SyncStates call at the end copies all of them into CurrentUser. With no current user,
        /// that call does nothing.
        /// </summary>
        private void CheckAll(object sender, RoutedEventArgs e)
        {
            ShouldSyncStates = false;
            // Checking all global states
            // Table and database scoped
            GlobalPrivilegesDatabaseAndTableSelect.IsChecked = true;
            GlobalPrivilegesDatabaseAndTableInsert.IsChecked = true;
            GlobalPrivilegesDatabaseAndTableUpdate.IsChecked = true;
            GlobalPrivilegesDatabaseAndTableDelete.IsChecked = true;
            GlobalPrivilegesDatabaseAndTableReferences.IsChecked = true;
            GlobalPrivilegesDatabaseAndTableCreate.IsChecked = true;
            GlobalPrivilegesDatabaseAndTableDrop.IsChecked = true;
            GlobalPrivilegesDatabaseAndTableAlter.IsChecked = true;
            GlobalPrivilegesDatabaseAndTableIndex.IsChecked = true;
            GlobalPrivilegesDatabaseAndTableTrigger.IsChecked = true;

            // Replication
            GlobalPrivilegesReplicationClient.IsChecked = true;
            GlobalPrivilegesReplicationSlave.IsChecked = true;
            GlobalPrivilegesReplicationCreateView.IsChecked = true;
            GlobalPrivilegesReplicationShowView.IsChecked = true;
            GlobalPrivilegesReplicationCreateRoutine.IsChecked = true;
            GlobalPrivilegesReplicationAlterRoutine.IsChecked = true;
            GlobalPrivilegesReplicationExecute.IsChecked = true;

            // Administration
            GlobalPrivilegesAdminReload.IsChecked = true;
            GlobalPrivilegesAdminShutdown.IsChecked = true;
            GlobalPrivilegesAdminFile.IsChecked = true;
            GlobalPrivilegesAdminProcess.IsChecked = true;
            GlobalPrivilegesAdminSuper.IsChecked = true;
            GlobalPrivilegesAdminCreateTempTable.IsChecked = true;
            GlobalPrivilegesAdminLockTable.IsChecked = true;
            GlobalPrivilegesAdminShowDatabases.IsChecked = true;
            GlobalPrivilegesAdminCreateUsers.IsChecked = true;
            GlobalPrivilegesAdminGrant.IsChecked = true;
            GlobalPrivilegesAdminEvent.IsChecked = true;
            GlobalPrivilegesAdminCreateTablespace.IsChecked = true;

            ShouldSyncStates = true;
            SyncStates();
        }

        /// <summary>
        /// Clears every global privilege checkbox with syncing off, then copies all the states in
        /// one SyncStates call.
        /// </summary>
        private void UncleckAll(object sender, RoutedEventArgs e)
        {
            ShouldSyncStates = false;
            // Unchecking all global states
            // Table and database scoped
            GlobalPrivilegesDatabaseAndTableSelect.IsChecked = false;
            GlobalPrivilegesDatabaseAndTableInsert.IsChecked = false;
            GlobalPrivilegesDatabaseAndTableUpdate.IsChecked = false;
            GlobalPrivilegesDatabaseAndTableDelete.IsChecked = false;
            GlobalPrivilegesDatabaseAndTableReferences.IsChecked = false;
            GlobalPrivilegesDatabaseAndTableCreate.IsChecked = false;
            GlobalPrivilegesDatabaseAndTableDrop.IsChecked = false;
            GlobalPrivilegesDatabaseAndTableAlter.IsChecked = false;
            GlobalPrivilegesDatabaseAndTableIndex.IsChecked = false;
            GlobalPrivilegesDatabaseAndTableTrigger.IsChecked = false;

            // Replication
            GlobalPrivilegesReplicationClient.IsChecked = false;
            GlobalPrivilegesReplicationSlave.IsChecked = false;
            GlobalPrivilegesReplicationCreateView.IsChecked = false;
            GlobalPrivilegesReplicationShowView.IsChecked = false;
            GlobalPrivilegesReplicationCreateRoutine.IsChecked = false;
            GlobalPrivilegesReplicationAlterRoutine.IsChecked = false;
            GlobalPrivilegesReplicationExecute.IsChecked = false;

            // Administration
            GlobalPrivilegesAdminReload.IsChecked = false;
            GlobalPrivilegesAdminShutdown.IsChecked = false;
            GlobalPrivilegesAdminFile.IsChecked = false;
            GlobalPrivilegesAdminProcess.IsChecked = false;
            GlobalPrivilegesAdminSuper.IsChecked = false;
            GlobalPrivilegesAdminCreateTempTable.IsChecked = false;
            GlobalPrivilegesAdminLockTable.IsChecked = false;
            GlobalPrivilegesAdminShowDatabases.IsChecked = false;
            GlobalPrivilegesAdminCreateUsers.IsChecked = false;
            GlobalPrivilegesAdminGrant.IsChecked = false;
            GlobalPrivilegesAdminEvent.IsChecked = false;
            GlobalPrivilegesAdminCreateTablespace.IsChecked = false;

            ShouldSyncStates = true;
            SyncStates();
        }

        /// <summary>
        /// Moves the selected granted privileges to the end of the available list and stores the
        /// new granted set for the selected database. Without a selected database it warns and
        /// stops. With an empty selection nothing happens.
        /// </summary>
        private void RevokePrivileges(object sender, RoutedEventArgs e)
        {
            string dbName = GetCurrentDatabase();
            if (dbName.Length == 0)
            {
                Alert.ShowInMain(Localizer.Localized("Please_select_database"), Localizer.Localized("Warning"));
                return;
            }
            
            if (SelectedGrantedPrivileges.Count > 0)
            {
                // Position of the first entry in SelectedGrantedPrivileges, taken before the move.
                // That is first in the collection's order, not necessarily the topmost row.
                int removedIndex = -1;
                Previlege? first = SelectedGrantedPrivileges.First();
                if(first != null)
                {
                    removedIndex = GrantedPrivileges.IndexOf(first);
                }

                // ToList copies the selection, because the loop changes the collections and
                // SelectedGrantedPrivileges is cleared right after.
                SelectedGrantedPrivileges.ToList().ForEach(p =>
                {
                    AvailablePrivileges.Add(p);
                    GrantedPrivileges.Remove(p);
                });
                SelectedGrantedPrivileges.Clear();

                // The tree's own focused item is looked up in GrantedPrivileges, and its
                // container, if one exists, is deselected.
                Previlege? itemInFocusPrev = GrantedPrevilegeListTree.SelectedItem as Previlege;
                if (itemInFocusPrev != null)
                {
                    int itemInFocusPrevIndex = GrantedPrivileges.IndexOf(itemInFocusPrev);
                    TreeViewItem? treeViewItemInFocustPrev = GrantedPrevilegeListTree.ItemContainerGenerator.ContainerFromIndex(itemInFocusPrevIndex) as TreeViewItem;
                    if (treeViewItemInFocustPrev != null)
                    {
                        treeViewItemInFocustPrev.IsSelected = false;
                    }
                }

                // Reselects the row that moved into the first removed position, or the last row
                // when that position is now past the end. With alter, create, drop, index and
                // create selected, index 1 selects drop. With index selected, 3 is past the three
                // rows left, so drop, the last row, is selected.
                if (removedIndex >= 0 && removedIndex < GrantedPrivileges.Count)
                {
                    // ContainerFromIndex returns null for a row that has no generated container,
                    // and then nothing is selected.
                    TreeViewItem? treeViewItem = GrantedPrevilegeListTree.ItemContainerGenerator.ContainerFromIndex(removedIndex) as TreeViewItem;
                    if (treeViewItem != null)
                    {
                        MultiSelectTreeView.SetIsItemSelected(treeViewItem, true);
                    }
                }
                else if(GrantedPrivileges.Count > 0)
                {
                    TreeViewItem? treeViewItem = GrantedPrevilegeListTree.ItemContainerGenerator.ContainerFromIndex(GrantedPrivileges.Count - 1) as TreeViewItem;
                    if (treeViewItem != null)
                    {
                        MultiSelectTreeView.SetIsItemSelected(treeViewItem, true);
                    }
                }

                // Clears the other tree's selection so only one list has selected rows.
                AvailablePrevilegeListTree.DeselectAllItems();
                // Save to database
                if (CurrentUser != null)
                {
                    // The full granted list replaces any earlier entry for this database. It stays
                    // in memory until GetQueries passes the user to UpdateUserQuery.
                    if (CurrentUser.DbEdited.ContainsKey(dbName))
                    {
                        CurrentUser.DbEdited[dbName] = GrantedPrivileges.Select(o => o.Name).ToList();
                    }
                    else
                    {
                        CurrentUser.DbEdited.Add(dbName, GrantedPrivileges.Select(o => o.Name).ToList());
                    }

                }
            }
        }

        /// <summary>
        /// Mirror of the revoke handler: it moves the selected available privileges to the end of
        /// GrantedPrivileges. It then reselects the available row now at the first moved item's
        /// position, or the last row, and stores the granted names under the selected database.
        /// </summary>
        private void GrantPrivileges(object sender, RoutedEventArgs e)
        {
            string dbName = GetCurrentDatabase();
            if (dbName.Length == 0)
            {
                Alert.ShowInMain(Localizer.Localized("Please_select_database"), Localizer.Localized("Warning"));
                return;
            }

            if (SelectedAvailablePrivileges.Count > 0)
            {
                int addedIndex = -1;
                Previlege? first = SelectedAvailablePrivileges.First();
                if (first != null)
                {
                    addedIndex = AvailablePrivileges.IndexOf(first);
                }
                
                SelectedAvailablePrivileges.ToList().ForEach(p =>
                {
                    AvailablePrivileges.Remove(p);
                    GrantedPrivileges.Add(p);
                });
                SelectedAvailablePrivileges.Clear();

                Previlege? itemInFocusAvail = AvailablePrevilegeListTree.SelectedItem as Previlege;
                if(itemInFocusAvail != null)
                {
                    int itemInFocusAvailIndex = AvailablePrivileges.IndexOf(itemInFocusAvail);
                    TreeViewItem? treeViewItemRowInFocusAvail = AvailablePrevilegeListTree.ItemContainerGenerator.ContainerFromIndex(itemInFocusAvailIndex) as TreeViewItem;
                    if (treeViewItemRowInFocusAvail != null)
                    {
                        treeViewItemRowInFocusAvail.IsSelected = false;
                    }
                }

                // Same reselection rule as the revoke handler, applied to AvailablePrivileges.
                if (addedIndex >= 0 && addedIndex < AvailablePrivileges.Count)
                {
                    TreeViewItem? treeViewItem = AvailablePrevilegeListTree.ItemContainerGenerator.ContainerFromIndex(addedIndex) as TreeViewItem;
                    if(treeViewItem != null) 
                    {
                        MultiSelectTreeView.SetIsItemSelected(treeViewItem, true);
                    }
                }
                else if (AvailablePrivileges.Count > 0)
                {
                    TreeViewItem? treeViewItem = AvailablePrevilegeListTree.ItemContainerGenerator.ContainerFromIndex(AvailablePrivileges.Count - 1) as TreeViewItem;
                    if (treeViewItem != null)
                    {
                        MultiSelectTreeView.SetIsItemSelected(treeViewItem, true);
                    }
                }

                GrantedPrevilegeListTree.DeselectAllItems();
                // Save to database
                if (CurrentUser != null)
                {
                    if (CurrentUser.DbEdited.ContainsKey(dbName))
                    {
                        CurrentUser.DbEdited[dbName] = GrantedPrivileges.Select(o => o.Name).ToList();
                    }
                    else
                    {
                        CurrentUser.DbEdited.Add(dbName, GrantedPrivileges.Select(o => o.Name).ToList());
                    }
                }
            }
        }

        /// <summary>
        /// Every change of database selection rebuilds both privilege lists and drops their
        /// selections.
        /// </summary>
        private void DatabaseSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            DbChanged();
        }

        /// <summary>
        /// Picking a user loads and shows it. Picking a group, or clearing the selection, hides the
        /// editor and buttons but leaves CurrentUser as it was.
        /// </summary>
        private void SelectedUserChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if(UserGroupListTree.SelectedItem is Models.SQLUser user)
            {
                SelectItem(user);
            }
            else
            {
                ContentContainer.Visibility = Visibility.Hidden;
                ButtonContainer.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Copies the control states only when ShouldSyncStates is true, so updates made by code
        /// are not written back partway through.
        /// </summary>
        private void ToggleOption(object sender, RoutedEventArgs e)
        {
            if (ShouldSyncStates)
            {
                SyncStates();
            }
        }

        /// <summary>
        /// Adds a user named new_user at localhost to NewUserGroup. WillCreate makes LoadUser skip
        /// the server read, and IsLoaded lets GetQueries include the user. Each click adds another
        /// user with the same name and host.
        /// </summary>
        private void CreateNewUser(object sender, RoutedEventArgs e)
        {
            Models.SQLUser user = new() { WillCreate = true, IsLoaded = true };
            user.Name.Value = "new_user";
            user.Host.Value = "localhost";

            NewUserGroup.Users.Add(user);
            // The group is added to the tree only if it is not already there.
            var addedgroups = UserGroups.ToList().FindAll(o => o == NewUserGroup);
            if (addedgroups.Count == 0)
            {
                UserGroups.Add(NewUserGroup);
            }

            // ContainerFromItem returns null when the group has no container yet, and then the
            // user is added without being expanded into view or selected.
            if(UserGroupListTree.ItemContainerGenerator.ContainerFromItem(NewUserGroup) is TreeViewItem containerItem)
            {
                containerItem.IsExpanded = true;
                // Both the model's IsSelected flag and the tree container's selection are set.
                user.IsSelected = true;
                if(containerItem.ItemContainerGenerator.ContainerFromItem(user) is TreeViewItem userItem)
                {
                    userItem.IsSelected = true;
                }
            }
        }

        /// <summary>
        /// Adds a new user to the group whose context menu was used, named after the group and
        /// placed at localhost: a group named app gives app at localhost. It then expands the group
        /// and selects the user when the containers exist.
        /// </summary>
        private void CreateNewUserInGroup(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem)
            {
                if (menuItem.DataContext is SQLUserGroup group) 
                {
                    Models.SQLUser user = new() { WillCreate = true, IsLoaded = true };
                    user.Name.Value = group.Name;
                    user.Host.Value = "localhost";

                    group.Users.Add(user);
                    // FilterUsers rebuilds the groups from Users, so the user is kept there too.
                    if (group != NewUserGroup)
                    {
                        Users.Add(user);
                    }

                    if (UserGroupListTree.ItemContainerGenerator.ContainerFromItem(group) is TreeViewItem containerItem)
                    {
                        containerItem.IsExpanded = true;
                        user.IsSelected = true;
                        if (containerItem.ItemContainerGenerator.ContainerFromItem(user) is TreeViewItem userItem)
                        {
                            userItem.IsSelected = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the user selected in the tree. A selected group, or no selection, is ignored.
        /// </summary>
        private void DeleteUser(object sender, RoutedEventArgs e)
        {
            if (UserGroupListTree.SelectedItem is Models.SQLUser user)
            {
                DeleteUserInternal(user);
            }
        }
        /// <summary>
        /// Expands and selects the user's row in the first group of UserGroups that contains it,
        /// then deletes it. A user in no group is deleted without being selected.
        /// </summary>
        private void DeleteUserFromContextMenu(object sender, RoutedEventArgs e)
        {
            if(sender is MenuItem menuItem)
            {
                if(menuItem.DataContext is Models.SQLUser user)
                {
                    foreach (var group in UserGroups)
                    {
                        if (group.Users.Contains(user))
                        {
                            if (UserGroupListTree.ItemContainerGenerator.ContainerFromItem(group) is TreeViewItem containerItem)
                            {
                                containerItem.IsExpanded = true;
                                user.IsSelected = true;
                                if (containerItem.ItemContainerGenerator.ContainerFromItem(user) is TreeViewItem userItem)
                                {
                                    userItem.IsSelected = true;
                                }
                            }
                            break;
                        }
                    }

                    DeleteUserInternal(user);
                }
            }
        }

        private void DeleteUserGroupFromContextMenu(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem)
            {
                if (menuItem.DataContext is SQLUserGroup group)
                {
                    // The users are copied first because DeleteUserInternal can remove them from
                    // group.Users, and changing an ObservableCollection while enumerating it
                    // throws.
                    var users = group.Users.ToList();
                    foreach (var user in users) 
                    {
                        DeleteUserInternal(user);
                    }
                }
            }
        }

        /// <summary>
        /// Marks user for deletion. A user not yet created on the server is also taken out of every
        /// list GetQueries walks, so it yields no statements. An existing account stays in Users
        /// and its group with WillDelete set, and GetQueries still passes it to UpdateUserQuery.
        /// </summary>
        private void DeleteUserInternal(Models.SQLUser user)
        {
            user.WillDelete = true;
            if (user.WillCreate)
            {
                int removedIndex = NewUserGroup.Users.IndexOf(user);
                // A negative index means the user came from a group's context menu, so it is
                // removed from Users and from every group that holds it.
                if (removedIndex < 0)
                {
                    Users.Remove(user);
                    foreach (var group in UserGroups)
                    {
                        group.Users.Remove(user);
                    }
                    return;
                }

                NewUserGroup.Users.Remove(user);

                // Once the last new user is gone there is nothing to select. The empty group stays
                // in the tree until FilterUsers next runs, which leaves it out.
                if (NewUserGroup.Users.Count == 0) return;

                // Selects the neighbour now at the removed position, or the last user when the
                // removed one was last. With a, b, c, deleting c gives 2, clamped to 1, so b is
                // selected. Deleting a keeps 0, which is now b.
                if(removedIndex > NewUserGroup.Users.Count - 1)
                {
                    removedIndex = NewUserGroup.Users.Count - 1;
                }

                if (UserGroupListTree.ItemContainerGenerator.ContainerFromItem(NewUserGroup) is TreeViewItem containerItem)
                {
                    containerItem.IsExpanded = true;
                    NewUserGroup.Users[removedIndex].IsSelected = true;
                    if (containerItem.ItemContainerGenerator.ContainerFromIndex(removedIndex) is TreeViewItem userItem)
                    {
                        userItem.IsSelected = true;
                    }
                }
            }
            else
            {
                // The account stays in the tree, and Refresh rebuilds the tree's item views from
                // the current data.
                UserGroupListTree.Items.Refresh();
            }
        }

        /// <summary>
        /// Search box handler: the tree is rebuilt on every text change.
        /// </summary>
        private void FilterUsers(object sender, TextChangedEventArgs e) {
            FilterUsers();
        }

        /// <summary>
        /// Rebuilds UserGroups from Users for the search text. A user matches when the lower-cased
        /// keyword is empty or is contained in its lower-cased name or host, so local matches root
        /// at localhost. Matches are grouped by exact Name.Value in order of first appearance, so
        /// Bob and bob form separate groups. NewUserGroup is appended last, unfiltered.
        /// </summary>
        private void FilterUsers()
        {
            string keyword = UserSearchField.Text?.ToLower() ?? "";
            Dictionary<string, SQLUserGroup> groups = [];
            UserGroups.Clear();
            foreach (var item in Users) 
            {
                // The Value fields are matched, not EditedValue, so a name typed in the editor
                // does not change where the user is found or grouped.
                bool matchedKeyword = (keyword.Length == 0 ||
                    item.Name.Value.ToLower().Contains(keyword) ||
                    item.Host.Value.ToLower().Contains(keyword));

                if (matchedKeyword) 
                {
                    // The dictionary finds an existing group by name, while UserGroups keeps the
                    // display order.
                    if (groups.ContainsKey(item.Name.Value))
                    {
                        groups[item.Name.Value].Users.Add(item);
                    }
                    else
                    {
                        SQLUserGroup group = new(item.Name.Value);
                        group.Users.Add(item);
                        UserGroups.Add(group);
                        groups[item.Name.Value] = group;
                    }
                }
            }

            // NewUserGroup keeps its users across rebuilds and is shown only when it has any.
            if (NewUserGroup.Users.Count > 0)
            {
                UserGroups.Add(NewUserGroup);
            }
        }

    }
}
