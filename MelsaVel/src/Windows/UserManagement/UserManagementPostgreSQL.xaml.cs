/*
 * Lets the user view and edit PostgreSQL roles and their schema, table and column privileges,
 * keeping every change in memory until Apply. On construction the window loads a
 * schema/table/column tree and the role list through the service's query queue. Selecting a role
 * and a tree node fills the granted and available privilege lists, and the role's current grants
 * for that node are loaded on demand. Per-user dictionaries hold the grants read from the server
 * (Db) and the pending grants (DbEdited) under each node's key. Apply diffs the two into GRANT and
 * REVOKE statements, adds them after the driver's own user statements, previews the SQL and runs
 * it as one batch.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Workspace;
using MelsaVel.Source.Windows.Workspace.Control;

namespace MelsaVel.Source.Windows.UserManagement;

/// <summary>
/// Interaction logic for UserManagementPostgreSQL.xaml
/// </summary>
public partial class UserManagementPostgreSQL : Window
{
    private readonly DatabaseService DatabaseSv;
    /// <summary>
    /// When false, ToggleOption does not copy checkbox states into the current user.
    /// LoadButtonStates clears it while it fills the checkboxes.
    /// </summary>
    private bool ShouldSyncStates;
    public ObservableCollection<SQLUser> Users { get; set; } = [];
    /// <summary>
    /// The user shown in the detail panel. Its name and password live in the text boxes and are
    /// copied back only in SelectItem and GetQueries.
    /// </summary>
    private SQLUser? CurrentUser { get; set; }
    public ObservableCollection<PGPrivilegeTreeNode> PrivilegeTree { get; set; } = [];
    /// <summary>
    /// The schema, table or column selected in the privilege tree. When it is null, DbChanged shows
    /// empty privilege lists.
    /// </summary>
    private PGPrivilegeTreeNode? CurrentPrivilegeNode { get; set; }

    public ObservableCollection<Previlege> GrantedPrivileges { get; set; } = [];
    public ObservableCollection<Previlege> SelectedGrantedPrivileges { get; set; } = [];
    public ObservableCollection<Previlege> AvailablePrivileges { get; set; } = [];
    public ObservableCollection<Previlege> SelectedAvailablePrivileges { get; set; } = [];
    /// <summary>
    /// Maps each tree node's Key to its node. It is filled by LoadPrivilegeTree, and
    /// PrivilegeQueries uses it to turn DbEdited keys back into nodes.
    /// </summary>
    private readonly Dictionary<string, PGPrivilegeTreeNode> PrivilegeNodeByKey = new();
    /// <summary>
    /// Holds "user name + U+001F + node key" entries for privilege loads still running, so
    /// selecting the same node again does not start a second query.
    /// </summary>
    private readonly HashSet<string> LoadingPrivilegeKeys = [];
    /// <summary>
    /// Privileges offered for schema and table nodes. AvailablePrivilegesFor may add MAINTAIN to a
    /// copy of this list.
    /// </summary>
    private readonly List<string> TablePrivileges = ["SELECT", "INSERT", "UPDATE", "DELETE", "TRUNCATE", "REFERENCES", "TRIGGER"];
    /// <summary>
    /// Privileges offered for column nodes. Column grants are emitted as a column list on the
    /// table.
    /// </summary>
    private readonly List<string> ColumnPrivileges = ["SELECT", "INSERT", "UPDATE", "REFERENCES"];

    public UserManagementPostgreSQL(DatabaseService databaseSv)
    {
        DatabaseSv = databaseSv;
        InitializeComponent();
        ContentContainer.Visibility = Visibility.Hidden;
        ButtonContainer.Visibility = Visibility.Hidden;
        // LoadData is async void, so the constructor returns before the tree and the users are
        // loaded.
        LoadData();
    }

    private async void LoadData()
    {
        // Resets all tree state before reloading, so stale keys from an earlier load cannot match
        // new nodes.
        Users.Clear();
        PrivilegeTree.Clear();
        PrivilegeNodeByKey.Clear();
        CurrentPrivilegeNode = null;
        // The tree is loaded before the users. If the tree query fails, the users are still
        // loaded, but the tree is empty.
        await LoadPrivilegeTree();

        string userQuery = "SELECT * FROM pg_catalog.pg_user ORDER BY 1;";
        QueryResultInterface? userResponse = null;

        // Queries go through DatabaseSv.Queue, and the result is captured in a local that is read
        // after the await. A null result means the queued work did not set it, and the user list
        // stays empty.
        await DatabaseSv.Queue.Enqueue(() =>
        {
            userResponse = DatabaseSv.ExecuteQuery(new QueryParams(userQuery));
        });

        if (userResponse == null) return;

        foreach (RowInterface dataRow in userResponse.Rows)
        {
            SQLUser user = new();
            user.ParsePGData(dataRow);
            Users.Add(user);
        }
    }

    /// <summary>
    /// Select an item and show the information on the detail panel
    /// </summary>
    /// <param name="user"></param>
    private void SelectItem(SQLUser user)
    {
        ContentContainer.Visibility = Visibility.Visible;
        ButtonContainer.Visibility = Visibility.Visible;

        // Saves the text boxes into the previous user before switching. Those fields are not
        // synced on each keystroke, so without this the edits would be lost.
        if (CurrentUser != null)
        {
            CurrentUser.Name.EditedValue = UserUsername.Text;
            CurrentUser.Password.EditedValue = UserPassword.Password;
        }
        CurrentUser = user;
        LoadButtonStates();
        DbChanged();
    }

    private void UserManagementTabChanged(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string tag)
        {
            // The button's Tag must hold the numeric tab index as text.
            ManagementTab.SelectedIndex = int.Parse(tag);
        }
    }

    private void LoadButtonStates()
    {
        if (CurrentUser == null)
        {
            return;
        }
        // Setting IsChecked below can raise the toggle handler while the other boxes still show
        // the previous user's values. Clearing the flag keeps such partial states from being
        // written into the new user.
        ShouldSyncStates = false;
        UserUsername.Text = CurrentUser.Name.EditedValue;
        UserPassword.Password = CurrentUser.Password.EditedValue;
        GPAdminCreateDatabases.IsChecked = CurrentUser.GlobalPrivilegesAdminCreateDatabase.EditedValue;
        GPAdminSuperuser.IsChecked = CurrentUser.GlobalPrivilegesAdminSuperuser.EditedValue;
        GPAdminReplicate.IsChecked = CurrentUser.GlobalPrivilegesAdminReplicate.EditedValue;
        GPAdminByPass.IsChecked = CurrentUser.GlobalPrivilegesAdminByPass.EditedValue;
        ShouldSyncStates = true;
    }

    private void SyncStates()
    {
        if (CurrentUser == null)
        {
            return;
        }
        // GetValueOrDefault maps an indeterminate (null) checkbox to false.
        CurrentUser.GlobalPrivilegesAdminCreateDatabase.EditedValue = GPAdminCreateDatabases.IsChecked.GetValueOrDefault();
        CurrentUser.GlobalPrivilegesAdminSuperuser.EditedValue = GPAdminSuperuser.IsChecked.GetValueOrDefault();
        CurrentUser.GlobalPrivilegesAdminReplicate.EditedValue = GPAdminReplicate.IsChecked.GetValueOrDefault();
        CurrentUser.GlobalPrivilegesAdminByPass.EditedValue = GPAdminByPass.IsChecked.GetValueOrDefault();
    }

    private void DbChanged()
    {
        // Clears both lists and their tree selections first. Every early return then leaves the
        // panel empty rather than showing another user's or node's privileges.
        GrantedPrivileges.Clear();
        SelectedGrantedPrivileges.Clear();
        GrantedPrevilegeListTree?.DeselectAllItems();
        AvailablePrivileges.Clear();
        SelectedAvailablePrivileges.Clear();
        AvailablePrevilegeListTree?.DeselectAllItems();
        
        if (CurrentUser == null || CurrentPrivilegeNode == null)
        {
            return;
        }

        PGPrivilegeTreeNode node = CurrentPrivilegeNode;
        List<string> availablePrivileges = AvailablePrivilegesFor(node);
        // This must be read before LoadPrivilegesIfNeeded, because that call fills Db
        // synchronously for new users.
        bool hadLoadedPrivileges = CurrentUser.Db.ContainsKey(node.Key);
        LoadPrivilegesIfNeeded(node, CurrentUser);

        // For an existing user whose grants were not loaded yet, an asynchronous load is now
        // running. LoadPrivileges calls DbChanged again when it finishes and this user and node
        // are still selected.
        if (!CurrentUser.WillCreate && !hadLoadedPrivileges)
        {
            return;
        }

        if (CurrentUser.DbEdited.ContainsKey(node.Key))
        {
            // Copies DbEdited before sorting, so the stored pending list keeps its order.
            List<string> sortedPrivileges = [.. CurrentUser.DbEdited[node.Key]];
            sortedPrivileges.Sort(StringComparer.Ordinal);
            sortedPrivileges.ForEach(o =>
            {
                GrantedPrivileges.Add(new Previlege(o, false, false));
            });
        }

        // Available = every privilege that applies to the node kind minus those already granted,
        // compared case-insensitively. Example: for a table with SELECT granted, INSERT, UPDATE,
        // DELETE, TRUNCATE, REFERENCES and TRIGGER are offered.
        HashSet<string> granted = GrantedPrivileges.Select(o => o.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        availablePrivileges
            .Where(o => !granted.Contains(o))
            .Select(o => new Previlege(o, false, false))
            .ToList()
            .ForEach(o =>
            {
                AvailablePrivileges.Add(o);
            });
    }

    private async Task LoadPrivilegeTree()
    {
        QueryResultInterface? result = null;

        await DatabaseSv.Queue.Enqueue(() =>
        {
            // The LEFT JOIN keeps relations without columns as rows with a null column_name.
            // Ordering by attnum keeps columns in their table order. The relkind filter limits
            // rows to ordinary and partitioned tables, views, materialized views and foreign
            // tables.
            result = DatabaseSv.ExecuteQuery(new QueryParams("""
            SELECT
                n.nspname AS schema_name,
                c.relname AS table_name,
                c.relkind::text AS table_type,
                a.attname AS column_name
            FROM pg_catalog.pg_namespace n
            JOIN pg_catalog.pg_class c ON c.relnamespace = n.oid
            LEFT JOIN pg_catalog.pg_attribute a ON a.attrelid = c.oid
                AND a.attnum > 0
                AND NOT a.attisdropped
            WHERE n.nspname NOT IN ('pg_catalog', 'information_schema')
                AND n.nspname NOT LIKE 'pg_toast%'
                AND n.nspname NOT LIKE 'pg_temp_%'
                AND c.relkind IN ('r', 'p', 'v', 'm', 'f')
            ORDER BY n.nspname, c.relname, a.attnum;
            """));
        });

        if (result == null)
        {
            return;
        }

        // On error, an alert is shown and the tree stays empty. The user list is still loaded by
        // LoadData.
        if (result.Status != ErrorHandle.StatusCode.OK)
        {
            Alert.ShowInMain(result.Message, "Error".Localized(), new AlertOption
            {
                DatabaseSv = DatabaseSv,
            });
            return;
        }

        Dictionary<string, PGPrivilegeTreeNode> schemas = [];
        Dictionary<string, PGPrivilegeTreeNode> tables = [];

        foreach (RowInterface row in result.Rows)
        {
            string schemaName = row.Raw("schema_name") ?? "";
            string tableName = row.Raw("table_name") ?? "";
            // Rows missing a schema or table name are skipped, so every node has both.
            if (schemaName.Length == 0 || tableName.Length == 0)
            {
                continue;
            }

            if (!schemas.TryGetValue(schemaName, out PGPrivilegeTreeNode? schemaNode))
            {
                // Schema nodes start expanded. Their Key comes from the node type and is given
                // only the schema name.
                schemaNode = new PGPrivilegeTreeNode(
                    PGPrivilegeTreeNode.NodeKind.Schema,
                    schemaName,
                    schemaName)
                {
                    IsExpanded = true,
                };
                schemas[schemaName] = schemaNode;
            }

            // Schema and table are joined with U+001F, so that ("a", "bc") and ("ab", "c") get
            // different dictionary keys.
            string tableKey = schemaName + "\u001F" + tableName;
            if (!tables.TryGetValue(tableKey, out PGPrivilegeTreeNode? tableNode))
            {
                tableNode = new PGPrivilegeTreeNode(
                    PGPrivilegeTreeNode.NodeKind.Table,
                    tableName,
                    schemaName,
                    tableName);
                tables[tableKey] = tableNode;
                schemaNode.Children.Add(tableNode);
            }

            string? columnName = row.Raw("column_name");
            string column = columnName ?? "";
            // Skips rows without a column (relations with no columns) and guards against adding
            // the same column twice.
            if (column.Length > 0 && !tableNode.Children.Any(o => o.Name == column))
            {
                tableNode.Children.Add(new PGPrivilegeTreeNode(
                    PGPrivilegeTreeNode.NodeKind.Column,
                    column,
                    schemaName,
                    tableName,
                    column));
            }
        }

        // Schemas and tables are sorted case-insensitively by name. Columns are not re-sorted and
        // keep the attnum order from the query.
        List<PGPrivilegeTreeNode> orderedSchemaNodes = [.. schemas
            .Values
            .OrderBy(o => o.Name, StringComparer.OrdinalIgnoreCase)];

        foreach (PGPrivilegeTreeNode schemaNode in orderedSchemaNodes)
        {
            List<PGPrivilegeTreeNode> orderedTableNodes = [.. schemaNode
                .Children
                .OrderBy(o => o.Name, StringComparer.OrdinalIgnoreCase)];

            schemaNode.Children.Clear();
            orderedTableNodes.ForEach(schemaNode.Children.Add);
        }

        // Every node, down to the columns, is indexed before the schemas are added to the bound
        // collection.
        orderedSchemaNodes.ForEach(AddNode);
        orderedSchemaNodes.ForEach(PrivilegeTree.Add);

        void AddNode(PGPrivilegeTreeNode node)
        {
            PrivilegeNodeByKey[node.Key] = node;
            foreach (PGPrivilegeTreeNode child in node.Children)
            {
                AddNode(child);
            }
        }
    }

    /// <summary>
    /// Collect all rule-generated SQL queries for the pending changes
    /// </summary>
    private List<string> GetQueries()
    {
        // Without a database driver, nothing can be generated, so Apply sees an empty SQL string
        // and does nothing.
        if (DatabaseSv.database == null)
        {
            return [];
        }
        if (CurrentUser != null)
        {
            // The name and password text boxes are copied here because they are otherwise saved
            // only when the selection changes.
            CurrentUser.Name.EditedValue = UserUsername.Text;
            CurrentUser.Password.EditedValue = UserPassword.Password;
        }

        List<string> queries = [];
        foreach (SQLUser user in Users)
        {
            // Only users with IsLoaded set produce statements. New users are created with it set.
            if (!user.IsLoaded)
            {
                continue;
            }

            // For each user, the driver's user statements come before the privilege statements.
            // Privilege statements address the role by its edited name.
            List<string> userQueries = DatabaseSv.database.UpdateUserQuery(user);
            queries.AddRange(userQueries);
            queries.AddRange(PrivilegeQueries(user));
        }
        return queries;
    }

    private void Cancel(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Apply(object sender, RoutedEventArgs e)
    {
        List<string> queries = GetQueries();
        // The statements are joined with blank lines for the preview. Whitespace-only SQL or a
        // rejected preview runs nothing.
        string sql = string.Join("\n\n", queries);
        if (!string.IsNullOrWhiteSpace(sql) && SafeMode.PreviewSQL(sql, DatabaseSv.connection!, this))
        {
            ApplyChanges(queries);
        }
    }

    private async void ApplyChanges(List<string> queries)
    {
        QueryResultInterface? res = null;
        await DatabaseSv.Queue.Enqueue(() =>
        {
            // All statements run in one ExecuteQuery call. On success the window closes. On error
            // an alert is shown and the window stays open with the pending edits kept.
            res = DatabaseSv.ExecuteQuery(new QueryParams(string.Join("\n", queries)));
        });

        if (res == null)
        {
            return;
        }

        if (res.Status != ErrorHandle.StatusCode.OK)
        {
            Alert.ShowInMain(res.Message, "Error".Localized(), new AlertOption
            {
                DatabaseSv = DatabaseSv,
            });
            return;
        }

        Close();
    }

    private void SelectedUserChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (UserGroupListTree.SelectedItem is SQLUser user)
        {
            SelectItem(user);
        }
        else
        {
            // When the selection is not a user (for example, when it is cleared), the detail panel
            // and the buttons are hidden.
            ContentContainer.Visibility = Visibility.Hidden;
            ButtonContainer.Visibility = Visibility.Hidden;
        }
    }

    private void ToggleOption(object sender, RoutedEventArgs e)
    {
        if (ShouldSyncStates)
        {
            SyncStates();
        }
    }

    /// <summary>
    /// Create an empty new user, indicate it will be created
    /// </summary>
    private void CreateNewUser(object sender, RoutedEventArgs e)
    {
        SQLUser newUser = new()
        {
            WillCreate = true,
            IsLoaded = true,
        };
        // Sets Name.Value, not EditedValue. LoadPrivilegesIfNeeded never queries the server for
        // WillCreate users, so the name is not used to look up grants.
        newUser.Name.Value = "new_user";
        Users.Add(newUser);

        // A container exists only if the tree has already generated one for the new item. If it
        // has not, the user is added but not selected.
        if (UserGroupListTree.ItemContainerGenerator.ContainerFromItem(newUser) is TreeViewItem item)
        {
            item.IsSelected = true;
        }
    }

    private void DeleteUser(object sender, RoutedEventArgs e)
    {
        if (UserGroupListTree.SelectedItem is SQLUser user)
        {
            DeleteUserInternal(user);
        }
    }

    private void DeleteUserFromContextMenu(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { DataContext: SQLUser user })
        {
            // Selects the clicked user in both the model and the tree first, so the deletion acts
            // on the user the panel shows.
            user.IsSelected = true;
            if (UserGroupListTree.ItemContainerGenerator.ContainerFromItem(user) is TreeViewItem item)
            {
                item.IsSelected = true;
            }
            DeleteUserInternal(user);
        }
    }

    private void DeleteUserInternal(SQLUser user)
    {
        user.WillDelete = true;

        // A user that was never created is removed from the list. Because it is no longer in
        // Users, it produces no SQL. Other users stay in the list with WillDelete set, so that the
        // driver's query and the refreshed list can reflect the deletion.
        if (user.WillCreate)
        {
            int index = Users.IndexOf(user);
            Users.Remove(user);
            if (Users.Count == 0)
            {
                return;
            }

            // Moves the selection to the item that took the removed slot, or to the new last item.
            // Example: with 3 users, deleting index 2 leaves 2 users, and index 1 is selected.
            if (index > Users.Count - 1)
            {
                index = Users.Count - 1;
            }
            if (UserGroupListTree.ItemContainerGenerator.ContainerFromIndex(index) is TreeViewItem item)
            {
                item.IsSelected = true;
            }
        }
        else
        {
            UserGroupListTree.Items.Refresh();
        }
    }

    private void RevokePrivileges(object sender, RoutedEventArgs e)
    {
        if (CurrentUser == null || CurrentPrivilegeNode == null)
        {
            Alert.ShowInMain("Please select an item", "Warning".Localized(), new AlertOption
            {
                DatabaseSv = DatabaseSv,
            });
            return;
        }
        if (SelectedGrantedPrivileges.Count == 0)
        {
            return;
        }
        // The position is taken before DbChanged clears the selection, so a neighbouring item can
        // be reselected afterwards.
        int selectedIndex = GrantedPrivileges.IndexOf(SelectedGrantedPrivileges.First());
        HashSet<string> selected = SelectedGrantedPrivileges.Select(o => o.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Edits a copy of the pending list and stores it back, so the list object held in DbEdited
        // is never changed in place.
        List<string> privileges = CurrentUser.DbEdited.TryGetValue(CurrentPrivilegeNode.Key, out List<string>? current)
            ? [.. current]
            : [];
        // Names are matched case-insensitively. Example: pending {INSERT, SELECT} with SELECT
        // selected becomes {INSERT}.
        privileges.RemoveAll(o => selected.Contains(o));

        CurrentUser.DbEdited[CurrentPrivilegeNode.Key] = privileges;
        DbChanged();
        SelectPrivilegeAtIndex(GrantedPrevilegeListTree, GrantedPrivileges, selectedIndex);
    }

    private void GrantPrivileges(object sender, RoutedEventArgs e)
    {
        if (CurrentUser == null || CurrentPrivilegeNode == null)
        {
            Alert.ShowInMain("Please select an item", "Warning".Localized(), new AlertOption
            {
                DatabaseSv = DatabaseSv,
            });
            return;
        }
        if (SelectedAvailablePrivileges.Count == 0)
        {
            return;
        }
        int selectedIndex = AvailablePrivileges.IndexOf(SelectedAvailablePrivileges.First());
        List<string> privileges = CurrentUser.DbEdited.TryGetValue(CurrentPrivilegeNode.Key, out List<string>? current)
            ? [.. current]
            : [];
        // Adds each selected privilege unless it is already pending, ignoring case, so a privilege
        // is never listed twice.
        foreach (string name in SelectedAvailablePrivileges.Select(o => o.Name))
        {
            if (!privileges.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                privileges.Add(name);
            }
        }

        CurrentUser.DbEdited[CurrentPrivilegeNode.Key] = privileges;
        DbChanged();
        SelectPrivilegeAtIndex(AvailablePrevilegeListTree, AvailablePrivileges, selectedIndex);
    }

    private void SelectPrivilegeAtIndex(MultiSelectTreeView treeView, ObservableCollection<Previlege> privileges, int index)
    {
        if (privileges.Count == 0 || index < 0)
        {
            return;
        }

        // Clamps the index to the shortened list. Example: revoking the last of 3 granted items
        // leaves 2, and index 1 is selected.
        int selectedIndex = index < privileges.Count ? index : privileges.Count - 1;
        // The lists were just rebuilt. Without a layout pass, ContainerFromIndex can return null
        // and nothing would be selected.
        treeView.UpdateLayout();
        if (treeView.ItemContainerGenerator.ContainerFromIndex(selectedIndex) is TreeViewItem item)
        {
            MultiSelectTreeView.SetIsItemSelected(item, true);
        }
    }

    private void DatabaseSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Anything other than a privilege node becomes null, and DbChanged then shows empty lists.
        CurrentPrivilegeNode = DatabaseListTree.SelectedItem as PGPrivilegeTreeNode;
        DbChanged();
    }

    private void LoadPrivilegesIfNeeded(PGPrivilegeTreeNode node, SQLUser user)
    {
        if (user.Db.ContainsKey(node.Key))
        {
            return;
        }

        // A role that does not exist yet has no grants on the server. Its loaded state is set to
        // empty, and any pending edits already made are kept.
        if (user.WillCreate)
        {
            user.Db[node.Key] = [];
            if (!user.DbEdited.ContainsKey(node.Key))
            {
                user.DbEdited[node.Key] = [];
            }
            return;
        }

        // Uses Name.Value, not the edited name, because the lookup targets the role as it exists
        // on the server. HashSet.Add returns false while the same load is running.
        string loadingKey = user.Name.Value + "\u001F" + node.Key;
        if (!LoadingPrivilegeKeys.Add(loadingKey))
        {
            return;
        }

        LoadPrivileges(node, user, loadingKey);
    }

    private async void LoadPrivileges(PGPrivilegeTreeNode node, SQLUser user, string loadingKey)
    {
        try
        {
            string query = CurrentPrivilegesQuery(node, user.Name.Value);
            QueryResultInterface? result = null;
            await DatabaseSv.Queue.Enqueue(() =>
            {
                result = DatabaseSv.ExecuteQuery(new QueryParams(query));
            });

            if (result == null)
            {
                return;
            }

            if (result.Status != ErrorHandle.StatusCode.OK)
            {
                Alert.ShowInMain(result.Message, "Error".Localized(), new AlertOption
                {
                    DatabaseSv = DatabaseSv,
                });
                return;
            }

            // Drops empty values and removes duplicates case-insensitively, then sorts ordinally
            // to match the order used in DbChanged.
            List<string> loaded = [.. result.Rows
                .Select(o => o.Raw("privilege_type") ?? "")
                .Where(o => !string.IsNullOrEmpty(o))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(o => o, StringComparer.Ordinal)];

            user.Db[node.Key] = loaded;
            // Pending edits made earlier for this node are not overwritten by the server state.
            if (!user.DbEdited.ContainsKey(node.Key))
            {
                user.DbEdited[node.Key] = [.. loaded];
            }

            // The selection may have changed during the await, so the lists are rebuilt only if
            // this user and node are still shown.
            if (CurrentUser == user && CurrentPrivilegeNode?.Key == node.Key)
            {
                DbChanged();
            }
        }
        finally
        {
            // Runs on every exit, including errors and null results, so a later selection can try
            // the load again.
            LoadingPrivilegeKeys.Remove(loadingKey);
        }
    }

    private List<string> AvailablePrivilegesFor(PGPrivilegeTreeNode node)
    {
        // Copies are returned, so callers can change the list without touching the shared fields.
        // Schema nodes get the same list as tables.
        if (node.Kind == PGPrivilegeTreeNode.NodeKind.Column)
        {
            return [.. ColumnPrivileges];
        }

        List<string> privileges = [.. TablePrivileges];
        // MAINTAIN is offered only when the server reports major version 17 or later.
        if (SupportsMaintainPrivilege())
        {
            privileges.Add("MAINTAIN");
        }

        return privileges;
    }

    private string CurrentPrivilegesQuery(PGPrivilegeTreeNode node, string userName)
    {
        // All values go into the SQL as quoted literals. The IN list limits the results to
        // privileges this window can show for the node kind.
        string user = QuoteLiteral(userName);
        string schema = QuoteLiteral(node.Schema);
        string privileges = PrivilegeLiteralList(AvailablePrivilegesFor(node));

        return node.Kind switch
        {
            PGPrivilegeTreeNode.NodeKind.Schema => $"""
            WITH target_role AS (
                SELECT oid FROM pg_catalog.pg_roles WHERE rolname = {user}
            ),
            target_tables AS (
                SELECT c.oid
                FROM pg_catalog.pg_class c
                JOIN pg_catalog.pg_namespace n ON n.oid = c.relnamespace
                WHERE n.nspname = {schema}
                    AND c.relkind IN ('r', 'p', 'v', 'm', 'f')
            ),
            table_count AS (
                SELECT COUNT(*) AS total FROM target_tables
            ),
            grants AS (
                SELECT t.oid, acl.privilege_type
                FROM target_tables t
                JOIN pg_catalog.pg_class c ON c.oid = t.oid
                CROSS JOIN LATERAL aclexplode(c.relacl) acl
                JOIN target_role r ON r.oid = acl.grantee
            )
            SELECT privilege_type
            FROM grants, table_count
            WHERE table_count.total > 0
                AND privilege_type IN ({privileges})
            GROUP BY privilege_type, table_count.total
            HAVING COUNT(DISTINCT oid) = table_count.total
            ORDER BY privilege_type;
            """,
            PGPrivilegeTreeNode.NodeKind.Table => $"""
            WITH target_role AS (
                SELECT oid FROM pg_catalog.pg_roles WHERE rolname = {user}
            )
            SELECT DISTINCT acl.privilege_type
            FROM pg_catalog.pg_class c
            JOIN pg_catalog.pg_namespace n ON n.oid = c.relnamespace
            CROSS JOIN LATERAL aclexplode(c.relacl) acl
            JOIN target_role r ON r.oid = acl.grantee
            WHERE n.nspname = {schema}
                AND c.relname = {QuoteLiteral(node.Table ?? "")}
                AND acl.privilege_type IN ({privileges})
            ORDER BY acl.privilege_type;
            """,
            PGPrivilegeTreeNode.NodeKind.Column => $"""
            WITH target_role AS (
                SELECT oid FROM pg_catalog.pg_roles WHERE rolname = {user}
            )
            SELECT DISTINCT acl.privilege_type
            FROM pg_catalog.pg_attribute a
            JOIN pg_catalog.pg_class c ON c.oid = a.attrelid
            JOIN pg_catalog.pg_namespace n ON n.oid = c.relnamespace
            CROSS JOIN LATERAL aclexplode(a.attacl) acl
            JOIN target_role r ON r.oid = acl.grantee
            WHERE n.nspname = {schema}
                AND c.relname = {QuoteLiteral(node.Table ?? "")}
                AND a.attname = {QuoteLiteral(node.Column ?? "")}
                AND acl.privilege_type IN ({privileges})
            ORDER BY acl.privilege_type;
            """,
            _ => "",
        };
    }

    private List<string> PrivilegeQueries(SQLUser user)
    {
        // A user marked for deletion gets no privilege statements.
        if (user.WillDelete)
        {
            return [];
        }

        List<string> queries = [];
        // Keys are processed in ordinal order, so the generated SQL is in a stable order.
        foreach (string nodeKey in user.DbEdited.Keys.OrderBy(o => o, StringComparer.Ordinal))
        {
            // A key that has no node in the current tree is skipped.
            if (!PrivilegeNodeByKey.TryGetValue(nodeKey, out PGPrivilegeTreeNode? node))
            {
                continue;
            }

            HashSet<string> loaded = (user.Db.TryGetValue(nodeKey, out List<string>? value) ? value : []).ToHashSet(StringComparer.OrdinalIgnoreCase);
            HashSet<string> edited = user.DbEdited[nodeKey].ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Grants = pending minus loaded, and revokes = loaded minus pending. Example: loaded
            // {INSERT, SELECT} and pending {SELECT, UPDATE} give GRANT UPDATE and REVOKE INSERT.
            List<string> grants = [.. edited
                .Except(loaded, StringComparer.OrdinalIgnoreCase)
                .OrderBy(o => o, StringComparer.Ordinal)];
            List<string> revokes = [.. loaded
                .Except(edited, StringComparer.OrdinalIgnoreCase)
                .OrderBy(o => o, StringComparer.Ordinal)];

            if (grants.Count > 0)
            {
                queries.Add(PrivilegeQuery("GRANT", grants, node, user.Name.EditedValue));
            }
            if (revokes.Count > 0)
            {
                queries.Add(PrivilegeQuery("REVOKE", revokes, node, user.Name.EditedValue));
            }
        }

        return queries;
    }

    private string PrivilegeQuery(string action, List<string> privileges, PGPrivilegeTreeNode node, string userName)
    {
        // For column nodes, each privilege gets the column list. Example: GRANT SELECT ("id"),
        // UPDATE ("id") ON TABLE "public"."t" TO "bob";
        string privilegeList = node.Kind == PGPrivilegeTreeNode.NodeKind.Column && !string.IsNullOrEmpty(node.Column)
            ? string.Join(", ", privileges.Select(o => o + " (" + QuoteIdentifier(node.Column!) + ")"))
            : string.Join(", ", privileges);
        string user = QuoteIdentifier(userName);

        if (node.Kind == PGPrivilegeTreeNode.NodeKind.Schema)
        {
            // Schema nodes use ON ALL TABLES IN SCHEMA, which covers the relations that exist when
            // the statement runs.
            string targetSchema = QuoteIdentifier(node.Schema);
            return action == "GRANT"
                ? $"GRANT {privilegeList} ON ALL TABLES IN SCHEMA {targetSchema} TO {user};"
                : $"REVOKE {privilegeList} ON ALL TABLES IN SCHEMA {targetSchema} FROM {user};";
        }

        // Both table and column nodes target the table by its quoted schema and table name.
        string target = QuoteIdentifier(node.Schema) + "." + QuoteIdentifier(node.Table ?? "");
        return action == "GRANT"
            ? $"GRANT {privilegeList} ON TABLE {target} TO {user};"
            : $"REVOKE {privilegeList} ON TABLE {target} FROM {user};";
    }

    private string PrivilegeLiteralList(List<string> privileges)
    {
        return string.Join(", ", privileges.Select(QuoteLiteral));
    }

    private string QuoteLiteral(string value)
    {
        // Wraps the value in single quotes and doubles any single quote inside it, so O'Brien
        // becomes 'O''Brien'. Null is treated as an empty string.
        return "'" + (value ?? "").Replace("'", "''") + "'";
    }

    private string QuoteIdentifier(string value)
    {
        // Wraps the value in double quotes and doubles any double quote inside it, so my"t becomes
        // "my""t". This keeps case and special characters as they are.
        return "\"" + (value ?? "").Replace("\"", "\"\"") + "\"";
    }

    private bool SupportsMaintainPrivilege()
    {
        string version = DatabaseSv.database?.Version ?? "";
        if (string.IsNullOrWhiteSpace(version))
        {
            return false;
        }

        // The first space-separated token whose text before its first dot parses as an integer is
        // taken as the major version. Example: "PostgreSQL 17.2 on x86_64" skips "PostgreSQL",
        // reads 17 and returns true. "16.4" returns false.
        foreach (string part in version.Split(' '))
        {
            string major = part.Split('.').FirstOrDefault() ?? "";
            if (int.TryParse(major, out int value))
            {
                return value >= 17;
            }
        }

        // If no token parses, MAINTAIN is not offered.
        return false;
    }
}
