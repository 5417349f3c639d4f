/*
 * Edits one foreign key of a table in a dialog, working on a separate SQLForeignKey object
 * (EditedForeignKey) built from a blank key, from the key's pending edit, or from the key itself.
 * The constructor fills the scope and table combo boxes, the referential action combo boxes and
 * two token fields for child and parent columns, then snapshots what is shown. While the dialog is
 * open, typing in a token field starts an async column lookup through DatabaseSv.Queue, and a
 * shared version counter drops answers that arrive too late. Closing by any route runs OnClosing,
 * which either marks or removes the old key, stores the edit as a pending edit on the original
 * key, or adds the new object to the chosen table's ForeignKeys list. On SQLite connections no
 * change is recorded, and an error alert is shown after the window has closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Threading.Tasks;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Workspace.Control;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Windows.Workspace;

public partial class ForeignKeyWindow : Window
{
    private readonly DatabaseService DatabaseSv;
    /// <summary>
    /// The key being edited, or null when a new key is being created; OnClosing only touches its
    /// EditedForeignKey and WillDelete and its membership in Table.ForeignKeys.
    /// </summary>
    private readonly SQLForeignKey ForeignKey;
    private readonly SQLItem Table;
    /// <summary>
    /// Control values are copied into this object only at commit time, by UpdateEditedForeignKey;
    /// until then it holds the values the dialog was opened with.
    /// </summary>
    private SQLForeignKey EditedForeignKey;
    /// <summary>
    /// Set only by the Delete button handler, just before Close, so OnClosing takes the deletion
    /// branch instead of the commit branch.
    /// </summary>
    private bool IsDelete;
    /// <summary>
    /// True while LoadScopesAndTables sets combo boxes in code, so the selection handlers do not
    /// clear the column token fields during that setup.
    /// </summary>
    private bool IsLoading;
    /// <summary>
    /// True while a chosen suggestion replaces the in-progress text, so the TextChanged raised by
    /// that replacement does not start a fresh lookup.
    /// </summary>
    private bool IsCommittingColumnCompletion;
    /// <summary>
    /// Bumped by every lookup request and by every close; a lookup whose captured number no longer
    /// matches after its await is discarded.
    /// </summary>
    private int ColumnCompletionVersion;
    /// <summary>
    /// Snapshot of the controls taken at the end of the constructor; compared against the current
    /// controls to detect whether the user changed anything.
    /// </summary>
    private ShownState OpenedState;
    /// <summary>
    /// Combo SelectedIndex values index into this list, so its order matters; index 0, NO ACTION,
    /// is the fallback for empty or unknown actions.
    /// </summary>
    private static readonly List<string> ReferentialActions = new List<string> { "NO ACTION", "RESTRICT", "CASCADE", "SET NULL", "SET DEFAULT" };
    /// <summary>
    /// Per-window cache of table lists keyed by scope value, ignoring case; entries are never
    /// invalidated while the window is open, and empty lists are cached too.
    /// </summary>
    private readonly Dictionary<string, List<SQLItem>> TablesByScope = new Dictionary<string, List<SQLItem>>(StringComparer.OrdinalIgnoreCase);

    public ForeignKeyWindow(DatabaseService databaseSv, SQLItem table, SQLForeignKey fkey, string columnName = null)
    {
        DatabaseSv = databaseSv;
        ForeignKey = fkey;
        Table = table;
        InitializeComponent();

        // Three starting points: no key gives a blank key marked WillInsert; a key with a pending
        // edit resumes that edit; otherwise the saved key's own values are used.
        if (ForeignKey == null)
        {
            EditedForeignKey = new SQLForeignKey("", "", "", new List<string> { }, "", "", new List<string> { }, "", "")
            {
                WillInsert = true,
            };
            // When opened from a column, that column is preselected as the first child column
            // token.
            if (columnName != null && !string.IsNullOrEmpty(columnName))
            {
                EditedForeignKey.ChildColumns.Add(columnName);
            }
        }
        else if (ForeignKey.EditedForeignKey != null)
        {
            // A new object is built from the pending edit so the window never works on the
            // instance stored in ForeignKey.EditedForeignKey.
            EditedForeignKey = new SQLForeignKey(ForeignKey.EditedForeignKey);
        }
        else
        {
            EditedForeignKey = new SQLForeignKey(ForeignKey);
        }
        // These handlers are attached in code and detached first thing in OnClosing.
        ColumnTokenField.TextChanged += ColumnTokenFieldTextChanged;
        RefColumnTokenField.TextChanged += ColumnTokenFieldTextChanged;
        ColumnTokenField.LostKeyboardFocus += ColumnTokenFieldLostKeyboardFocus;
        RefColumnTokenField.LostKeyboardFocus += ColumnTokenFieldLostKeyboardFocus;
        // Scopes and tables are loaded first, under IsLoading, then actions and column tokens; the
        // snapshot below must come last so it reflects every filled control.
        LoadScopesAndTables(table);
        LoadUpdateSource(EditedForeignKey);
        LoadDeleteSource(EditedForeignKey);
        AddColumnName(EditedForeignKey);
        AddRefColumnName(EditedForeignKey);
        UpdateColumnPlaceholders();
        OpenedState = CurrentShownState();
    }

    /// <summary>
    /// A record compares by value, so two snapshots are equal when every field matches; column
    /// lists are joined with newlines so their order and contents compare as one string, and tables
    /// compare by SQLItem's own equality.
    /// </summary>
    private sealed record ShownState(
        string? ChildScope,
        string? RefScope,
        SQLItem? ChildTable,
        SQLItem? RefTable,
        string ChildColumns,
        string RefColumns,
        int OnUpdate,
        int OnDelete
    );

    private ShownState CurrentShownState()
    {
        return new ShownState(
            SelectedScope(ChildScopeComboBox)?.Value,
            SelectedScope(RefScopeComboBox)?.Value,
            SelectedTable(ItemComboBox),
            SelectedTable(RefItemComboBox),
            string.Join("\n", ColumnTokenField.GetTokens()),
            string.Join("\n", RefColumnTokenField.GetTokens()),
            UpdateComboBox.SelectedIndex,
            DeleteComboBox.SelectedIndex
        );
    }

    /// <summary>
    /// In-progress token text is committed before comparing, so a column typed but not yet turned
    /// into a token counts as a change; this call alters the token fields.
    /// </summary>
    private bool IsUnchangedSinceOpened()
    {
        ColumnTokenField.CommitInProgressToken();
        RefColumnTokenField.CommitInProgressToken();
        return OpenedState is { } opened && opened == CurrentShownState();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Detaching first means token commits made later in closing raise no completion lookups.
        ColumnTokenField.TextChanged -= ColumnTokenFieldTextChanged;
        RefColumnTokenField.TextChanged -= ColumnTokenFieldTextChanged;
        ColumnTokenField.LostKeyboardFocus -= ColumnTokenFieldLostKeyboardFocus;
        RefColumnTokenField.LostKeyboardFocus -= ColumnTokenFieldLostKeyboardFocus;
        CloseColumnCompletion();

        // A saved key (not WillInsert) on a refusing driver is left untouched and an error is
        // shown; any other existing key is marked or removed by DeleteOldForeignKey.
        if (IsDelete)
        {
            if (ForeignKey is not null && !ForeignKey.WillInsert && RefusesForeignKeyChange(DatabaseSv, Table))
            {
                ShowForeignKeyChangeRefusedAfterClose();
            }
            else
            {
                DeleteOldForeignKey();
            }
        }
        else
        {
            // An existing key left unchanged records nothing, so a pending edit it already had
            // stays as it was.
            if (ForeignKey is not null && IsUnchangedSinceOpened())
            {
                base.OnClosing(e);
                return;
            }

            // Parsed as A || (table selected && B); on SQLite nothing is committed, and a
            // brand-new key that was left untouched closes without the error alert.
            if (RefusesForeignKeyChange(DatabaseSv, Table) || SelectedTable(ItemComboBox) is { } refusedPreviewTable && RefusesForeignKeyChange(DatabaseSv, refusedPreviewTable))
            {
                if (ForeignKey is null && IsUnchangedSinceOpened())
                {
                    base.OnClosing(e);
                    return;
                }
                ShowForeignKeyChangeRefusedAfterClose();
                base.OnClosing(e);
                return;
            }
            // Moving a key to another child table retires the old one here and, through
            // CommitEditedForeignKey, adds the edited object to the newly chosen table.
            var selectedTable = SelectedTable(ItemComboBox);
            if (selectedTable != null && selectedTable != Table)
            {
                DeleteOldForeignKey();
            }
            // With the placeholder entry selected there is no table, so the edit is dropped and
            // nothing is recorded.
            if (selectedTable != null)
            {
                CommitEditedForeignKey(selectedTable);
            }
        }
        base.OnClosing(e);
    }

    /// <summary>
    /// Depends only on the connection's driver: true for SQLite, false when there is no connection.
    /// </summary>
    internal static bool RefusesForeignKeyChange(DatabaseService databaseSv, SQLItem table)
    {
        return databaseSv.connection?.Driver() == SQLDriver.SQLite;
    }

    internal static void ShowForeignKeyChangeRefused(Window owner)
    {
        Alert.Show(
            Localizer.Localized("SQLite_cannot_change_foreign_key_of_existing_table"),
            Localizer.Localized("Error"),
            new AlertOption(owner: owner)
        );
    }

    /// <summary>
    /// Owner is read now, while the window is still open, and BeginInvoke defers the alert until
    /// the closing has finished, so the alert is parented to the owner window.
    /// </summary>
    private void ShowForeignKeyChangeRefusedAfterClose()
    {
        Window owner = Owner;
        Dispatcher.BeginInvoke((Action)(() => ShowForeignKeyChangeRefused(owner)));
    }

    /// <summary>
    /// A saved key is only flagged WillDelete; a key that is itself still pending insert is removed
    /// from the table's list outright, and does nothing if it isn't there.
    /// </summary>
    private void DeleteOldForeignKey()
    {
        if (ForeignKey is null)
        {
            return;
        }
        if (!ForeignKey.WillInsert)
        {
            ForeignKey.WillDelete = true;
        }
        else if (Table.ForeignKeys.Contains(ForeignKey))
        {
            Table.ForeignKeys.Remove(ForeignKey);
        }
    }

    private void UpdateEditedForeignKey(SQLItem item)
    {
        EditedForeignKey.ChildName = item.Name;
        EditedForeignKey.ChildSchema = item.Schema;

        // Parent name and schema are replaced only when a parent table is chosen; clearing
        // ParentNames makes ParentScopeValue and ParentTableName fall back to ParentSchema and
        // ParentName.
        var refItem = SelectedTable(RefItemComboBox);
        if (refItem != null)
        {
            EditedForeignKey.ParentName = TableName(refItem);
            EditedForeignKey.ParentSchema = refItem.Schema;
            EditedForeignKey.ParentNames = new List<string>();
        }
        // Both column lists are always overwritten, even when no parent table is chosen.
        EditedForeignKey.ParentColumns = RefColumnTokenField.GetTokens();

        EditedForeignKey.ChildColumns = ColumnTokenField.GetTokens();

        // A combo with no string selected falls back to NO ACTION, the same default used when
        // loading.
        if (UpdateComboBox.SelectedItem is string onUpdateText)
        {
            EditedForeignKey.OnUpdate = onUpdateText;
        }
        else
        {
            EditedForeignKey.OnUpdate = "NO ACTION";
        }

        if (DeleteComboBox.SelectedItem is string onDeleteText)
        {
            EditedForeignKey.OnDelete = onDeleteText;
        }
        else
        {
            EditedForeignKey.OnDelete = "NO ACTION";
        }
    }

    private void CommitEditedForeignKey(SQLItem item)
    {
        // Committing in-progress text first keeps the last typed column from being lost when the
        // user closes without pressing Enter.
        ColumnTokenField.CommitInProgressToken();
        RefColumnTokenField.CommitInProgressToken();
        UpdateEditedForeignKey(item);
        // An existing key that stays on its own table gets the edit as a pending edit; if the edit
        // equals the key by SQLForeignKey.Equals, any earlier pending edit is cleared instead.
        if (ForeignKey is not null && item == Table)
        {
            if (ForeignKey.Equals(EditedForeignKey))
            {
                ForeignKey.EditedForeignKey = null;
            }
            else
            {
                ForeignKey.EditedForeignKey = EditedForeignKey;
            }
        }
        else
        {
            // Brand-new keys and keys moved to another child table are added to the chosen table's
            // list; existing keys that stay on their table keep their pending edit on themselves.
            EditedForeignKey.WillInsert = true;
            item.ForeignKeys.Add(EditedForeignKey);
        }
    }

    private void LoadScopesAndTables(SQLItem item)
    {
        IsLoading = true;
        var scopes = BuildScopeOptions();
        ChildScopeComboBox.ItemsSource = scopes;
        RefScopeComboBox.ItemsSource = scopes;
        ChildScopeComboBox.IsEnabled = scopes.Count > 1;
        RefScopeComboBox.IsEnabled = scopes.Count > 1;

        // Child scope comes from the key's schema when set, else from the table's schema; the
        // parent scope defaults to the child scope, so a new key on a table in "public" shows
        // "public" in both combos.
        var childScopeValue = string.IsNullOrWhiteSpace(EditedForeignKey.ChildSchema)
            ? item.Schema
            : CleanIdentifier(EditedForeignKey.ChildSchema);
        var refScopeValue = ParentScopeValue(EditedForeignKey);
        if (string.IsNullOrWhiteSpace(refScopeValue))
        {
            refScopeValue = childScopeValue;
        }

        SelectScope(ChildScopeComboBox, childScopeValue);
        SelectScope(RefScopeComboBox, refScopeValue);
        // The child table combo preselects the edited table itself by its display name; the parent
        // combo preselects the key's parent table.
        ReloadTableCombo(ItemComboBox, SelectedScope(ChildScopeComboBox), TableName(item));
        ReloadTableCombo(RefItemComboBox, SelectedScope(RefScopeComboBox), ParentTableName(EditedForeignKey));
        IsLoading = false;
    }

    /// <summary>
    /// Builds scope options in one of three modes: databases when cross-database keys are
    /// supported, schemas when the database has them, otherwise only the table's own schema.
    /// </summary>
    private List<ForeignKeyScopeOption> BuildScopeOptions()
    {
        var values = new List<string>();
        if (UseDatabaseScopes())
        {
            // The database list is loaded on demand when empty; on failure the names added below
            // still give at least the current database.
            if (DatabaseSv.Databases.Count == 0)
            {
                try
                {
                    DatabaseSv.LoadDatabases();
                }
                catch
                {
                    // Keep the current database as the safe fallback.
                }
            }
            foreach (var db in DatabaseSv.Databases)
            {
                AddScope(values, db.Name);
            }
            // The current, child and parent scopes are added even if missing from the loaded list,
            // so SelectScope can always find them.
            AddScope(values, CurrentDatabaseName());
            AddScope(values, Table.Schema);
            AddScope(values, EditedForeignKey.ChildSchema);
            AddScope(values, ParentScopeValue(EditedForeignKey));
        }
        else if (UseSchemaScopes())
        {
            foreach (var schema in DatabaseSv.Schemas)
            {
                AddScope(values, schema);
            }
            foreach (var itemFromTable in DatabaseSv.Tables.Select(table => table.Schema))
            {
                AddScope(values, itemFromTable);
            }
            AddScope(values, Table.Schema);
            AddScope(values, EditedForeignKey.ChildSchema);
            AddScope(values, ParentScopeValue(EditedForeignKey));
        }
        else
        {
            AddScope(values, Table.Schema);
        }

        // There is always at least one option; an empty value is shown through ScopeDisplayName.
        if (values.Count == 0)
        {
            values.Add("");
        }

        return values
            .OrderBy(ScopeDisplayName, StringComparer.CurrentCultureIgnoreCase)
            .Select(value => new ForeignKeyScopeOption(ScopeDisplayName(value), value))
            .ToList();
    }

    /// <summary>
    /// Values are trimmed and unquoted before a case-insensitive duplicate check, so a null becomes
    /// an empty scope and "Sales" and "sales" count as one.
    /// </summary>
    private static void AddScope(List<string> values, string value)
    {
        var scope = CleanIdentifier(value ?? "");
        if (values.Any(existing => string.Equals(existing, scope, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }
        values.Add(scope);
    }

    private bool UseSchemaScopes()
    {
        return DatabaseSv.database?.HasSchema ?? false;
    }

    /// <summary>
    /// Schema scopes take precedence: database scopes apply only when the database has no schemas
    /// and supports cross-database foreign keys.
    /// </summary>
    private bool UseDatabaseScopes()
    {
        if (DatabaseSv.database?.HasSchema == true)
        {
            return false;
        }
        return DatabaseSv.database?.HasCrossDatabaseForeignKey ?? false;
    }

    /// <summary>
    /// Falls back from the service's database name to the connection's database name and then to
    /// the table's schema.
    /// </summary>
    private string CurrentDatabaseName()
    {
        if (!string.IsNullOrWhiteSpace(DatabaseSv.DatabaseName))
        {
            return DatabaseSv.DatabaseName;
        }
        if (!string.IsNullOrWhiteSpace(DatabaseSv.connection.Database))
        {
            return DatabaseSv.connection.Database;
        }
        return Table.Schema;
    }

    /// <summary>
    /// An empty scope shows the file name of the current database name, e.g. "/data/app.db" becomes
    /// "app.db", or the localized Default text when there is no name.
    /// </summary>
    private string ScopeDisplayName(string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            return value;
        }
        var databaseName = CurrentDatabaseName();
        if (!string.IsNullOrWhiteSpace(databaseName))
        {
            var fileName = System.IO.Path.GetFileName(databaseName);
            return string.IsNullOrWhiteSpace(fileName) ? databaseName : fileName;
        }
        return Localizer.Localized("Default");
    }

    /// <summary>
    /// Matches the cleaned value ignoring case; with no match the first option is selected, so a
    /// combo with items never ends up with nothing selected.
    /// </summary>
    private void SelectScope(ComboBox comboBox, string value)
    {
        var cleanValue = CleanIdentifier(value);
        var selected = (comboBox.ItemsSource as IEnumerable<ForeignKeyScopeOption>)?
            .FirstOrDefault(option => string.Equals(option.Value, cleanValue, StringComparison.OrdinalIgnoreCase));
        comboBox.SelectedItem = selected ?? comboBox.Items.OfType<ForeignKeyScopeOption>().FirstOrDefault();
    }

    private ForeignKeyScopeOption SelectedScope(ComboBox comboBox)
    {
        return comboBox.SelectedItem as ForeignKeyScopeOption;
    }

    /// <summary>
    /// Index 0 is always a placeholder entry with a null table; when no table matches the preferred
    /// name, the placeholder stays selected.
    /// </summary>
    private void ReloadTableCombo(ComboBox comboBox, ForeignKeyScopeOption scope, string preferredName)
    {
        var options = new List<ForeignKeyTableOption>
        {
            new ForeignKeyTableOption(Localizer.Localized("Select_a_table_dots"), null),
        };
        var tables = LoadTablesForScope(scope);
        options.AddRange(tables.Select(table => new ForeignKeyTableOption(TableName(table), table)));

        comboBox.ItemsSource = options;
        var selected = options.FirstOrDefault(option =>
            option.Item != null && !string.IsNullOrWhiteSpace(preferredName) &&
            string.Equals(TableName(option.Item), CleanIdentifier(preferredName), StringComparison.OrdinalIgnoreCase));
        comboBox.SelectedItem = selected ?? options.FirstOrDefault();
    }

    private List<SQLItem> LoadTablesForScope(ForeignKeyScopeOption scope)
    {
        if (scope == null)
        {
            return new List<SQLItem>();
        }

        var scopeValue = scope.Value;
        // In single-scope mode every table belongs to every scope, so one shared cache key serves
        // whatever scope value is passed.
        var cacheKey = UseSingleScope() ? "__single__" : scopeValue;
        if (TablesByScope.TryGetValue(cacheKey, out var cached))
        {
            return cached;
        }

        // Tables already known to the service are used first; the driver is asked only when none
        // match, and that result is sorted by Name rather than TableName.
        var tables = DatabaseSv.Tables
            .Where(table => IsTableInScope(table, scopeValue))
            .OrderBy(TableName)
            .ToList();

        if (tables.Count == 0)
        {
            try
            {
                var databaseName = UseDatabaseScopes() ? scopeValue : CurrentDatabaseName();
                var schemaName = UseSchemaScopes() ? scopeValue : scopeValue;
                tables = DatabaseSv.LoadTables(databaseName, schemaName)
                    .Where(table => IsTableInScope(table, scopeValue))
                    .OrderBy(table => table.Name)
                    .ToList();
            }
            catch
            {
                tables = new List<SQLItem>();
            }
        }

        TablesByScope[cacheKey] = tables;
        return tables;
    }

    /// <summary>
    /// Tables that are still pending insert are shown and matched by LastName, saved ones by Name.
    /// </summary>
    private static string TableName(SQLItem table)
    {
        return table.WillInsert ? table.LastName : table.Name;
    }

    private bool UseSingleScope()
    {
        return !UseSchemaScopes() && !UseDatabaseScopes();
    }

    private bool IsTableInScope(SQLItem table, string scopeValue)
    {
        if (UseSingleScope())
        {
            return true;
        }
        return string.Equals(CleanIdentifier(table.Schema), CleanIdentifier(scopeValue), StringComparison.OrdinalIgnoreCase);
    }

    private SQLItem SelectedTable(ComboBox comboBox)
    {
        return (comboBox.SelectedItem as ForeignKeyTableOption)?.Item;
    }

    /// <summary>
    /// ParentNames, when filled, holds the scope at index 0 and the table at index 1; otherwise
    /// ParentSchema and ParentName are used.
    /// </summary>
    private static string ParentScopeValue(SQLForeignKey foreignKey)
    {
        return foreignKey.ParentNames.Count > 0 ? CleanIdentifier(foreignKey.ParentNames[0]) : CleanIdentifier(foreignKey.ParentSchema);
    }

    private static string ParentTableName(SQLForeignKey foreignKey)
    {
        if (foreignKey.ParentNames.Count > 1)
        {
            return CleanIdentifier(foreignKey.ParentNames[1]);
        }
        // A dotted name keeps its last part after unquoting, e.g. "shop.orders" becomes "orders".
        var value = CleanIdentifier(foreignKey.ParentName);
        if (value.Contains("."))
        {
            return CleanIdentifier(value.Split('.').LastOrDefault() ?? value);
        }
        return value;
    }

    /// <summary>
    /// Blank or null input gives an empty string; other input is trimmed, then unquoted and
    /// unescaped.
    /// </summary>
    private static string CleanIdentifier(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }
        return DatabaseUtils.RemoveQuoteAndEscape(value.Trim());
    }

    private void LoadUpdateSource(SQLForeignKey fkey)
    {
        UpdateComboBox.ItemsSource = ReferentialActions;

        if (!string.IsNullOrWhiteSpace(fkey.OnUpdate))
        {
            // IndexOf uses exact, case-sensitive string equality, so "cascade" gives -1 and falls
            // back to index 0, NO ACTION.
            var index = ReferentialActions.IndexOf(fkey.OnUpdate);
            UpdateComboBox.SelectedIndex = index >= 0 ? index : 0;
        }
        else
        {
            UpdateComboBox.SelectedIndex = 0;
        }
    }

    private void LoadDeleteSource(SQLForeignKey fkey)
    {
        DeleteComboBox.ItemsSource = ReferentialActions;

        if (!string.IsNullOrWhiteSpace(fkey.OnDelete))
        {
            var index = ReferentialActions.IndexOf(fkey.OnDelete);
            DeleteComboBox.SelectedIndex = index >= 0 ? index : 0;
        }
        else
        {
            DeleteComboBox.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// One token is added per stored column, keeping the key's column order.
    /// </summary>
    private void AddColumnName(SQLForeignKey foreignKey)
    {
        if (foreignKey is null)
        {
            return;
        }
        foreach (var childColumn in foreignKey.ChildColumns)
        {
            ColumnTokenField.AddToken(childColumn);
        }
    }

    private void AddRefColumnName(SQLForeignKey foreignKey)
    {
        if (foreignKey is null)
        {
            return;
        }
        foreach (var parentColumn in foreignKey.ParentColumns)
        {
            RefColumnTokenField.AddToken(parentColumn);
        }
    }

    /// <summary>
    /// A scope change by the user resets the matching table combo to the placeholder and clears its
    /// columns, since they named columns of the previous table.
    /// </summary>
    private void ScopeSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (IsLoading)
        {
            return;
        }
        CloseColumnCompletion();
        if (sender == ChildScopeComboBox)
        {
            ReloadTableCombo(ItemComboBox, SelectedScope(ChildScopeComboBox), null);
            ClearTokenField(ColumnTokenField);
        }
        else if (sender == RefScopeComboBox)
        {
            ReloadTableCombo(RefItemComboBox, SelectedScope(RefScopeComboBox), null);
            ClearTokenField(RefColumnTokenField);
        }
        UpdateColumnPlaceholders();
    }

    /// <summary>
    /// Choosing another table clears only the columns that belong to that side of the key.
    /// </summary>
    private void TableSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (IsLoading)
        {
            return;
        }
        CloseColumnCompletion();
        if (sender == ItemComboBox)
        {
            ClearTokenField(ColumnTokenField);
        }
        else if (sender == RefItemComboBox)
        {
            ClearTokenField(RefColumnTokenField);
        }
        UpdateColumnPlaceholders();
    }

    private void ClearTokenField(TokenField tokenField)
    {
        tokenField.ClearTokens();
    }

    private async void ColumnTokenFieldTextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateColumnPlaceholders();
        if (sender is TokenField tokenField)
        {
            await UpdateColumnCompletion(tokenField);
        }
    }

    /// <summary>
    /// The check is deferred because focus may be moving into the suggestion list; closing at once
    /// would drop the popup before a mouse click on a suggestion lands.
    /// </summary>
    private void ColumnTokenFieldLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is TokenField tokenField)
        {
            Dispatcher.BeginInvoke((Action)(() =>
            {
                var list = CompletionListForTokenField(tokenField);
                if (!tokenField.IsKeyboardFocusWithin && list?.IsKeyboardFocusWithin != true)
                {
                    CloseColumnCompletion(tokenField);
                }
            }));
        }
    }

    private void UpdateColumnPlaceholders()
    {
        ColumnPlaceholder.Visibility = string.IsNullOrEmpty(ColumnTokenField.Text) ? Visibility.Visible : Visibility.Collapsed;
        RefColumnPlaceholder.Visibility = string.IsNullOrEmpty(RefColumnTokenField.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Lookups stop early while loading, during a commit, when suggestions are disabled in
    /// settings, when the field has lost focus, when there is no in-progress text, or when no table
    /// is chosen.
    /// </summary>
    private async Task UpdateColumnCompletion(TokenField tokenField)
    {
        if (IsLoading || IsCommittingColumnCompletion || AppDelegate.AppSetting.DisableAutoSuggestion)
        {
            CloseColumnCompletion(tokenField);
            return;
        }
        if (!tokenField.IsKeyboardFocusWithin)
        {
            CloseColumnCompletion(tokenField);
            return;
        }

        var input = tokenField.GetInProgressText().Trim();
        if (string.IsNullOrWhiteSpace(input))
        {
            CloseColumnCompletion(tokenField);
            return;
        }

        var table = SelectedTableForTokenField(tokenField);
        if (table is null)
        {
            CloseColumnCompletion(tokenField);
            return;
        }

        // The version is taken before the await; typing "cu" then "cus" quickly gives versions 5
        // and 6, so the answer for version 5 is dropped after it returns.
        var requestVersion = ++ColumnCompletionVersion;
        var suggestions = await LoadColumnSuggestions(table, tokenField, input);
        // Results are also dropped if focus left, the table changed, or the in-progress text
        // changed while waiting.
        if (requestVersion != ColumnCompletionVersion ||
            !tokenField.IsKeyboardFocusWithin ||
            table != SelectedTableForTokenField(tokenField) ||
            !string.Equals(input, tokenField.GetInProgressText().Trim(), StringComparison.Ordinal))
        {
            return;
        }

        if (suggestions.Count == 0)
        {
            CloseColumnCompletion(tokenField);
            return;
        }

        ShowColumnCompletion(tokenField, suggestions);
    }

    private SQLItem SelectedTableForTokenField(TokenField tokenField)
    {
        if (tokenField == ColumnTokenField)
        {
            return SelectedTable(ItemComboBox);
        }
        if (tokenField == RefColumnTokenField)
        {
            return SelectedTable(RefItemComboBox);
        }
        return null;
    }

    /// <summary>
    /// Skips blank names, columns already present as tokens and duplicate rows, keeps names
    /// containing the input, then puts prefix matches first, then earlier matches, then by name,
    /// keeping at most 16.
    /// </summary>
    private async Task<List<ForeignKeyColumnSuggestion>> LoadColumnSuggestions(SQLItem table, TokenField tokenField, string input)
    {
        await EnsureColumnsLoaded(table);

        var alreadyAdded = new HashSet<string>(tokenField.GetTokens(), StringComparer.OrdinalIgnoreCase);
        var suggestions = new List<ForeignKeyColumnSuggestion>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in table.CachedStructure)
        {
            var name = row.Raw("column_name") ?? row.Raw("name") ?? "";
            if (string.IsNullOrWhiteSpace(name) || alreadyAdded.Contains(name) || !seen.Add(name))
            {
                continue;
            }
            if (name.IndexOf(input, StringComparison.OrdinalIgnoreCase) < 0)
            {
                continue;
            }
            var dataType = row.Raw("data_type") ?? row.Raw("type") ?? "";
            suggestions.Add(new ForeignKeyColumnSuggestion(name, dataType));
        }

        // For input "id", "id" and "idx" sort before "user_id", whose match is at position 5.
        return suggestions
            .OrderBy(suggestion => suggestion.Name.StartsWith(input, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(suggestion => suggestion.Name.IndexOf(input, StringComparison.OrdinalIgnoreCase))
            .ThenBy(suggestion => suggestion.Name, StringComparer.CurrentCultureIgnoreCase)
            .Take(16)
            .ToList();
    }

    /// <summary>
    /// Does nothing for drivers without table column support, in which case suggestions come from
    /// whatever CachedStructure already holds.
    /// </summary>
    private async Task EnsureColumnsLoaded(SQLItem table)
    {
        if (DatabaseSv.database?.HasTableColumn != true)
        {
            return;
        }

        if (table.CachedStructure.Count > 0 && table.IsColumnLoaded)
        {
            return;
        }

        // When another lookup is already fetching this table, it polls up to 40 times at 50 ms,
        // about two seconds, and gives up if that fetch is still running.
        if (table.IsFetchingColumnCompletion)
        {
            for (var index = 0; table.IsFetchingColumnCompletion && index < 40; index++)
            {
                await Task.Delay(50);
            }
            if (table.CachedStructure.Count > 0 && table.IsColumnLoaded)
            {
                return;
            }
            if (table.IsFetchingColumnCompletion)
            {
                return;
            }
        }

        table.IsFetchingColumnCompletion = true;
        try
        {
            // Runs on the service queue: table metadata is loaded once, marked before loading so
            // it is not requested again, and the structure is cached only when rows came back.
            await DatabaseSv.Queue.Enqueue(() =>
            {
                if (!table.MetaLoaded)
                {
                    table.MetaLoaded = true;
                    DatabaseSv.LoadTableMetaData(table);
                }
                var result = DatabaseSv.FetchStructure(table);
                if (result.Rows != null)
                {
                    table.CachedStructureResult = result;
                    table.CachedStructure = result.Rows;
                    table.IsColumnLoaded = true;
                }
            });
        }
        catch
        {
        }
        finally
        {
            // The fetching flag is cleared even if the queued work fails, so later lookups are not
            // left waiting.
            table.IsFetchingColumnCompletion = false;
        }

        if (table.ColumnsLoaded && table.CachedStructure.Count > 0)
        {
            table.RebuildColumns();
        }
    }

    /// <summary>
    /// The first suggestion is preselected so Enter or Tab commits it straight away, and only the
    /// popup of the typing field is left open.
    /// </summary>
    private void ShowColumnCompletion(TokenField tokenField, List<ForeignKeyColumnSuggestion> suggestions)
    {
        var list = CompletionListForTokenField(tokenField);
        if (list is null)
        {
            return;
        }
        list.ItemsSource = suggestions;
        list.SelectedIndex = 0;
        PositionColumnCompletion(tokenField);
        if (tokenField == ColumnTokenField)
        {
            ColumnCompletionPopup.IsOpen = true;
            RefColumnCompletionPopup.IsOpen = false;
        }
        else if (tokenField == RefColumnTokenField)
        {
            RefColumnCompletionPopup.IsOpen = true;
            ColumnCompletionPopup.IsOpen = false;
        }
    }

    private void PositionColumnCompletion(TokenField tokenField)
    {
        var offset = tokenField.GetCaretPopupPoint();
        if (tokenField == ColumnTokenField)
        {
            ColumnCompletionPopup.HorizontalOffset = offset.X;
            ColumnCompletionPopup.VerticalOffset = offset.Y;
        }
        else if (tokenField == RefColumnTokenField)
        {
            RefColumnCompletionPopup.HorizontalOffset = offset.X;
            RefColumnCompletionPopup.VerticalOffset = offset.Y;
        }
    }

    private ListBox CompletionListForTokenField(TokenField tokenField)
    {
        if (tokenField == ColumnTokenField)
        {
            return ColumnCompletionList;
        }
        if (tokenField == RefColumnTokenField)
        {
            return RefColumnCompletionList;
        }
        return null;
    }

    private TokenField TokenFieldForCompletionList(ListBox listBox)
    {
        if (listBox == ColumnCompletionList)
        {
            return ColumnTokenField;
        }
        if (listBox == RefColumnCompletionList)
        {
            return RefColumnTokenField;
        }
        return null;
    }

    private bool IsColumnCompletionOpen(TokenField tokenField)
    {
        if (tokenField == ColumnTokenField)
        {
            return ColumnCompletionPopup.IsOpen;
        }
        return tokenField == RefColumnTokenField && RefColumnCompletionPopup.IsOpen;
    }

    /// <summary>
    /// Any close bumps the shared version, so an in-flight lookup for either field is discarded,
    /// not only one for the field passed in.
    /// </summary>
    private void CloseColumnCompletion(TokenField tokenField = null)
    {
        ColumnCompletionVersion++;
        if (tokenField == null || tokenField == ColumnTokenField)
        {
            ColumnCompletionPopup.IsOpen = false;
        }
        if (tokenField == null || tokenField == RefColumnTokenField)
        {
            RefColumnCompletionPopup.IsOpen = false;
        }
    }

    /// <summary>
    /// Keys are intercepted only while this field's popup is open; otherwise they reach the token
    /// field unchanged.
    /// </summary>
    private void ColumnTokenFieldPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TokenField tokenField || !IsColumnCompletionOpen(tokenField))
        {
            return;
        }

        if (e.Key == Key.Down)
        {
            MoveColumnCompletionSelection(tokenField, 1);
            e.Handled = true;
        }
        else if (e.Key == Key.Up)
        {
            MoveColumnCompletionSelection(tokenField, -1);
            e.Handled = true;
        }
        else if (e.Key == Key.Return || e.Key == Key.Tab)
        {
            CommitColumnCompletion(tokenField);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            CloseColumnCompletion(tokenField);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Selection wraps around: with 5 items, Down at index 4 gives (4+1+5)%5 = 0 and Up at index 0
    /// gives (0-1+5)%5 = 4; adding Count keeps the sum non-negative.
    /// </summary>
    private void MoveColumnCompletionSelection(TokenField tokenField, int delta)
    {
        var list = CompletionListForTokenField(tokenField);
        if (list is null || list.Items.Count == 0)
        {
            return;
        }
        var currentIndex = list.SelectedIndex < 0 ? 0 : list.SelectedIndex;
        list.SelectedIndex = (currentIndex + delta + list.Items.Count) % list.Items.Count;
        list.ScrollIntoView(list.SelectedItem);
    }

    private void ColumnCompletionListMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is ListBox listBox && TokenFieldForCompletionList(listBox) is { } tokenField)
        {
            CommitColumnCompletion(tokenField);
        }
    }

    /// <summary>
    /// The flag is set around the replacement and cleared in finally, so the TextChanged it raises
    /// is ignored even if the replacement throws.
    /// </summary>
    private void CommitColumnCompletion(TokenField tokenField)
    {
        if (CompletionListForTokenField(tokenField)?.SelectedItem is not ForeignKeyColumnSuggestion suggestion)
        {
            return;
        }
        IsCommittingColumnCompletion = true;
        try
        {
            tokenField.ReplaceInProgressTextWithToken(suggestion.Name);
        }
        finally
        {
            IsCommittingColumnCompletion = false;
        }
        CloseColumnCompletion(tokenField);
        UpdateColumnPlaceholders();
    }

    /// <summary>
    /// Save only closes; the commit happens in OnClosing, which a title-bar close runs through as
    /// well.
    /// </summary>
    private void Save(object sender, RoutedEventArgs e)
    {
        CloseColumnCompletion();
        Close();
    }

    private void Delete(object sender, RoutedEventArgs e)
    {
        CloseColumnCompletion();
        IsDelete = true;
        Close();
    }
}
