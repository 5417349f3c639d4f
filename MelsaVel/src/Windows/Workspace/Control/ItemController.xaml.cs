/*
 * Drives a database workspace sidebar: a schema dropdown above a tree of Tables, Functions and
 * Sequences sections, rebuilt from the service's item lists for the selected schema and the
 * current search text. FilterItems builds each section in this order: it filters by name, puts
 * favorites first, passes items through user-defined groups, then calls RebuildItemSection to
 * choose the top-level layout. Expand and collapse handlers save section and group states in
 * connection.SectionStates under "database.name" keys, which RebuildItemSection reads back. A
 * shared counter, raised during programmatic rebuilds and lowered later at ContextIdle, stops the
 * expand events those rebuilds cause from starting column fetches. Item creation, schema changes
 * and searches are passed to the host through events, and database work goes through
 * DatabaseSv.Queue.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Layout;
using Application = System.Windows.Application;
using Cursors = System.Windows.Input.Cursors;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using Style = System.Windows.Style;
using TextBox = System.Windows.Controls.TextBox;

namespace MelsaVel.Source.Windows.Workspace.Control;

public partial class ItemController : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Supplies the schema list, the table, function and sequence lists, the persisted connection
    /// settings and the queue that every database call in this control goes through.
    /// </summary>
    public readonly Service.DatabaseService DatabaseSv;

    /// <summary>
    /// Stays above zero while a programmatic tree rebuild, or the container regeneration that
    /// follows it, is pending; TreeViewItemExpaned skips column loads while it is nonzero. Each
    /// increment is paired with one decrement deferred to ContextIdle, so overlapping rebuilds add
    /// up and suppression ends only after the last one settles.
    /// </summary>
    private int _suppressColumnLoadOnProgrammaticTreeRebuild;

    /// <summary>
    /// Raised with the schema name string as the sender and null event args.
    /// </summary>
    public event EventHandler SchemaChanged;
    public event EventHandler OpenStructure;
    /// <summary>
    /// Raised with the item as the sender and the requested mode as the argument.
    /// </summary>
    public event EventHandler<int> OpenDocumentMode;
    public event EventHandler ValidateControlsHandler;
    public event EventHandler OpenSearchInDatabaseHandler;
    public event EventHandler OnReloadData;

    /// <summary>
    /// InitializeComponent must run before the subscriptions, because ItemListTree is created
    /// there; the tree's clean-up request rebuilds the whole item tree.
    /// </summary>
    public ItemController(Service.DatabaseService databaseSv)
    {
        DatabaseSv = databaseSv;
        InitializeComponent();
        ItemListTree.LoadStructure += OpenItemStructure;
        ItemListTree.LoadDocumentMode += OpenItemDocumentMode;
        ItemListTree.AddNewTable += AddNewTable;
        ItemListTree.AddNewView += AddNewView;
        ItemListTree.AddNewFunction += AddNewFunction;
        ItemListTree.AddNewMaterializedView += AddNewMaterializedView;
        ItemListTree.SelectedSchema += (SelectedSchema);
        ItemListTree.CleanUpTabHandler += (o, e) => { ReloadItemTree(); };
    }

    /// <summary>
    /// Chooses the top-level layout from Members that FilterItems has already filled. Expansion
    /// comes from the saved state when one exists; otherwise a section opens only when it has fewer
    /// than 6 members, so 4 functions start expanded and 6 start collapsed. When both Functions and
    /// Sequences are hidden, the Tables header is dropped and its members become the top-level
    /// nodes.
    /// </summary>
    public void RebuildItemSection()
    {
        // Cleared first so that repeated calls rebuild the top level instead of appending to it.
        ItemListTree.ItemGroups.Clear();
        ItemListTree.Functions.GroupVisibility
            = DatabaseSv.HasFunctionSection() ? Visibility.Visible : Visibility.Collapsed;
        ItemListTree.Sequences.GroupVisibility = DatabaseSv.HasSequenceSection()
            ? Visibility.Visible
            : Visibility.Collapsed;

        var connection = DatabaseSv.connection;

        // The key uses the section's Name, which FilterItems sets to a localized label, so saved
        // states depend on the current UI language and must match the keys written by the expand
        // and collapse handlers.
        var sectionKey = $"{DatabaseSv.DatabaseName}.{ItemListTree.Functions.Name}";
        if (connection.SectionStates.ContainsKey(sectionKey))
        {
            ItemListTree.Functions.IsExpanded = connection.SectionStates[sectionKey] == "expanded";
        }
        else
        {
            ItemListTree.Functions.IsExpanded = ItemListTree.Functions.Members.Count < 6;
        }

        sectionKey = $"{DatabaseSv.DatabaseName}.{ItemListTree.Sequences.Name}";
        if (connection.SectionStates.ContainsKey(sectionKey))
        {
            ItemListTree.Sequences.IsExpanded = connection.SectionStates[sectionKey] == "expanded";
        }
        else
        {
            ItemListTree.Sequences.IsExpanded = ItemListTree.Sequences.Members.Count < 6;
        }

        ItemListTree.Tables.GroupVisibility = Visibility.Visible;

        // In this flat layout the members are copied, so anything added to Tables.Members later is
        // not shown until this method runs again.
        if (ItemListTree.Functions.GroupVisibility == Visibility.Collapsed &&
            ItemListTree.Sequences.GroupVisibility == Visibility.Collapsed)
        {
            ItemListTree.ItemGroups.AddRange(ItemListTree.Tables.Members);
        }
        else
        {
            if (ItemListTree.Functions.GroupVisibility == Visibility.Visible)
            {
                ItemListTree.ItemGroups.Add(ItemListTree.Functions);
            }

            if (ItemListTree.Sequences.GroupVisibility == Visibility.Visible)
            {
                ItemListTree.ItemGroups.Add(ItemListTree.Sequences);
            }

            ItemListTree.ItemGroups.Add(ItemListTree.Tables);
        }

        ItemListTree.Items.Refresh();
    }

    /// <summary>
    /// Returns the schema part of the first RecentlySchema entry that starts with "database." and
    /// has a non-blank remainder. For example, with database "shop" and entries "hr.main", "shop.",
    /// "shop.sales", the result is "sales". It returns an empty string when there is no database
    /// name, no list or no match.
    /// </summary>
    private string GetRecentSchema()
    {
        if (string.IsNullOrWhiteSpace(DatabaseSv.DatabaseName) ||
            DatabaseSv.connection.RecentlySchema == null)
        {
            return "";
        }

        var prefix = DatabaseSv.DatabaseName + ".";
        foreach (var o in DatabaseSv.connection.RecentlySchema)
        {
            var s = o?.ToString() ?? "";
            if (s.StartsWith(prefix))
            {
                var name = s.Substring(prefix.Length);
                if (!string.IsNullOrWhiteSpace(name))
                {
                    return name;
                }
            }
        }

        return "";
    }

    /// <summary>
    /// The handler is detached first and reattached on both exit paths, so programmatic selection
    /// changes here never raise SchemaChanged, and repeated calls leave exactly one subscription.
    /// Selection priority is as follows: connection.Schema if it is listed; otherwise the current
    /// dropdown value if it is still listed, then the recent schema, then a driver default; finally
    /// the first entry.
    /// </summary>
    public void ReloadSchemaList()
    {
        SchemaList.SelectionChanged -= (ChangeSchemaDropdown);

        // This only hides the dropdown; nothing in this method makes it visible again.
        if (DatabaseSv.database?.HasSchema != true)
        {
            SchemaList.Visibility = Visibility.Hidden;
        }

        if (DatabaseSv.connection.Driver() == SQLDriver.Redis)
        {
            NewItemButton.Visibility = Visibility.Hidden;
            NewButton.Visibility = Visibility.Hidden;
        }

        // With no loaded schemas, a one-entry list holding the recent schema still gives
        // SelectedSchema a value, so FilterItems has a schema to filter items on.
        if (DatabaseSv.Schemas.Count == 0)
        {
            string recent = GetRecentSchema();
            if (recent != null && !string.IsNullOrWhiteSpace(recent))
            {
                var denormalizedList = new List<string> { recent };
                SchemaList.ItemsSource = denormalizedList;
                SchemaList.Items.Refresh();
                SchemaList.SelectedIndex = 0;
                SchemaList.SelectionChanged += (ChangeSchemaDropdown);
                return;
            }
        }

        // Captured before the source is swapped, so the user's previous choice can be restored
        // further down.
        var currentSelectedValue = SchemaList.SelectedValue?.ToString() ?? "";
        SchemaList.ItemsSource = DatabaseSv.Schemas;
        SchemaList.Items.Refresh();
        int matchingIndex = -1;

        object recentlySchema = null;
        var connectionSchema = DatabaseSv.connection.Schema;
        if (connectionSchema != null && !string.IsNullOrWhiteSpace(connectionSchema) &&
            DatabaseSv.Schemas.Contains(connectionSchema))
        {
            recentlySchema = DatabaseSv.connection.Schema;
            matchingIndex = DatabaseSv.Schemas.IndexOf(DatabaseSv.connection.Schema);
        }
        else
        {
            if (DatabaseSv.connection.RecentlySchema != null)
            {
                // Unlike GetRecentSchema, this takes the first entry with the "database." prefix
                // even when its remainder is empty.
                recentlySchema = DatabaseSv.connection.RecentlySchema.FirstOrDefault(o =>
                    o.ToString().StartsWith(DatabaseSv.DatabaseName + "."));
            }

            if (recentlySchema == null)
            {
                // These are per-driver defaults; other drivers leave the index at -1. For
                // Cockroach, a list such as crdb_internal, information_schema, pg_catalog, public
                // yields index 3, the first schema not excluded by the filter.
                switch (DatabaseSv.connection.Driver())
                {
                    case SQLDriver.PostgreSQL:
                    case SQLDriver.Greenplum:
                        matchingIndex = DatabaseSv.Schemas.IndexOf("public");
                        break;
                    case SQLDriver.MicrosoftSQLServer:
                        matchingIndex = DatabaseSv.Schemas.IndexOf("dbo");
                        break;
                    case SQLDriver.DuckDB:
                        matchingIndex = DatabaseSv.Schemas.IndexOf("main");
                        break;
                    case SQLDriver.DynamoDB:
                        matchingIndex = DatabaseSv.Schemas.IndexOf("tables");
                        break;
                    case SQLDriver.Oracle:
                        var user = DatabaseSv.connection.GetTrimmedDatabaseUser();
                        matchingIndex = DatabaseSv.Schemas.FindIndex(o =>
                            string.Equals(o, user, StringComparison.OrdinalIgnoreCase));
                        break;
                    case SQLDriver.Cockroach:
                        matchingIndex = DatabaseSv.Schemas.FindIndex(o =>
                            o != "information_schema"
                            && !o.StartsWith("pg_")
                            && !o.StartsWith("crdb_"));
                        break;
                }
            }
            else
            {
                // Strips the "database." prefix, so "shop.sales" looks up "sales"; IndexOf gives
                // -1 if that schema is no longer listed.
                matchingIndex =
                    DatabaseSv.Schemas.IndexOf(recentlySchema.ToString()
                        .Substring((DatabaseSv.DatabaseName + ".").Length));
            }

            // Applies only in this branch: a refresh keeps whatever the user last picked, unless
            // the connection names its own schema.
            if (!string.IsNullOrEmpty(currentSelectedValue) &&
                DatabaseSv.Schemas.Contains(currentSelectedValue))
            {
                matchingIndex = DatabaseSv.Schemas.IndexOf(currentSelectedValue);
            }
        }

        // When no rule matched, the first schema is selected so the tree still shows something.
        if (matchingIndex > -1)
        {
            SchemaList.SelectedIndex = matchingIndex;
        }
        else if (DatabaseSv.Schemas.Count > 0 && SchemaList.Items.Count > 0)
        {
            SchemaList.SelectedIndex = 0;
        }

        SchemaList.SelectionChanged += (ChangeSchemaDropdown);
    }

    /// <summary>
    /// Selection is cleared before the rebuild so stale selected items don't survive into the new
    /// tree.
    /// </summary>
    public void ReloadItemTree()
    {
        ClearSelection();
        FilterItems(SearchTermTextBox.Text);
    }

    /// <summary>
    /// Re-fetches columns for the table-like items of this schema that the user left expanded, one
    /// after another, because each call waits on the queue. Items marked WillInsert are skipped. It
    /// does nothing when sidebar columns are hidden or the driver has no table columns.
    /// </summary>
    public async System.Threading.Tasks.Task RefreshExpandedSidebarColumnsAfterItemsReloadAsync(string schema)
    {
        if (AppDelegate.AppSetting.HideTableColumnOnSidebar || DatabaseSv.database?.HasTableColumn != true)
        {
            return;
        }

        // Waiting at ContextIdle lets any counter decrement already queued at that priority run
        // first.
        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle).Task;

        List<SQLItem> tables = DatabaseSv.Tables.FindAll(o =>
            o.Schema == schema && o.IsColumnExpanded && !o.WillInsert
                               && (o.Type == "table" || o.Type == "view" || o.Type == "materializedview"));
        foreach (SQLItem item in tables)
        {
            await LoadColumnsForItem(item);
        }
    }

    public void ClearSelection()
    {
        ItemListTree.ItemTreeSelectedItems.Clear();
        ItemListTree.DeselectAllItems();
    }

    /// <summary>
    /// Returns an empty string when nothing is selected; FilterItems then keeps only items whose
    /// Schema is empty.
    /// </summary>
    public string SelectedSchema()
    {
        if (SchemaList.SelectedValue != null)
        {
            return SchemaList.SelectedValue.ToString();
        }

        return "";
    }

    /// <summary>
    /// Rebuilds all three sections from scratch for the selected schema. The counter is raised at
    /// the start and lowered only at ContextIdle after this returns, because WPF regenerates tree
    /// containers, and raises their Expanded events, after ItemsSource is reset. Without this,
    /// every expanded table would start a column fetch on each keystroke.
    /// </summary>
    public void FilterItems(string keyword)
    {
        _suppressColumnLoadOnProgrammaticTreeRebuild++;
        try
        {
        ItemListTree.DeselectAllItems();
        // Names are reset on every rebuild; they are also the section-state keys read in
        // RebuildItemSection.
        ItemListTree.Tables.Name = Localizer.Localized("Tables");
        ItemListTree.Functions.Name = Localizer.Localized("Functions");
        ItemListTree.Sequences.Name = Localizer.Localized("Sequences");
        // The tree is detached while members are cleared and refilled, so the visible tree does
        // not react to each change.
        ItemListTree.ItemsSource = null;
        ItemListTree.Tables.Members.Clear();
        ItemListTree.Functions.Members.Clear();
        ItemListTree.Sequences.Members.Clear();

        var schema = SelectedSchema();
        var favorites = DatabaseSv.connection.Favorites;
        var tables = DatabaseSv.Tables.FindAll(o => o.Schema == schema);
        var functions = DatabaseSv.Functions.FindAll(o => o.Schema == schema);
        var sequences = DatabaseSv.Sequences.FindAll(o => o.Schema == schema);

        var matchingStategy = AppDelegate.AppSetting.SearchMatchingStategy;
        // A null query clears search highlighting when the search box is empty.
        SearchHighlightTextBlock.SetQuery(
            ItemListTree,
            string.IsNullOrEmpty(keyword)
                ? null
                : new SearchHighlightQuery(keyword, matchingStategy));

        List<SQLItem> filteredTables = RegexFilter.Filter(keyword, tables, matchingStategy, item => item.Name);
        List<SQLItem> filterdFunctions = RegexFilter.Filter(keyword, functions, matchingStategy, item => item.Name);
        List<SQLItem> filterdSequences = RegexFilter.Filter(keyword, sequences, matchingStategy, item => item.Name);

        // Favorite flags are recomputed from the connection's favorites on each rebuild, so
        // unpinning takes effect on the next filter.
        foreach (var o in filteredTables)
        {
            o.IsFavorite = o.IsPinned(DatabaseSv.DatabaseName, favorites);
        }

        foreach (var o in filterdFunctions)
        {
            o.IsFavorite = o.IsPinned(DatabaseSv.DatabaseName, favorites);
        }

        foreach (var o in filterdSequences)
        {
            o.IsFavorite = o.IsPinned(DatabaseSv.DatabaseName, favorites);
        }

        // Favorites sort before non-favorites, and names compare within each group. For example,
        // favorite "zeta" comes before non-favorite "alpha", and "b", "a" become "a", "b".
        filteredTables.Sort((l, r) =>
        {
            if (l.IsFavorite == r.IsFavorite)
            {
                return l.Name.CompareTo(r.Name);
            }

            return r.IsFavorite == true ? 1 : -1;
        });
        filterdFunctions.Sort((l, r) =>
        {
            if (l.IsFavorite == r.IsFavorite)
            {
                return l.Name.CompareTo(r.Name);
            }

            return r.IsFavorite == true ? 1 : -1;
        });
        filterdSequences.Sort((l, r) =>
        {
            if (l.IsFavorite == r.IsFavorite)
            {
                return l.Name.CompareTo(r.Name);
            }

            return r.IsFavorite == true ? 1 : -1;
        });

        var databaseName = DatabaseSv.DatabaseName;

        // Each group of a section receives the list returned by the previous group of that
        // section, and the list left after the last group becomes the section's loose items.
        // Groups whose Section matches none of the three names are ignored.
        var groups = SQLItemGroup.BuildGroups(DatabaseSv.connection, databaseName);

        List<SQLItem> groupedTables = filteredTables;
        List<SQLItem> groupedFunctions = filterdFunctions;
        List<SQLItem> groupedSequences = filterdSequences;

        var tablesSectionMembers = new List<object>();
        var functionsSectionMembers = new List<object>();
        var sequencesSectionMembers = new List<object>();

        foreach (var group in groups)
        {
            if (group.Section == "Tables")
            {
                groupedTables = group.FilterItems(groupedTables);
                tablesSectionMembers.Add(group);
            }
            else if (group.Section == "Functions")
            {
                groupedFunctions = group.FilterItems(groupedFunctions);
                functionsSectionMembers.Add(group);
            }
            else if (group.Section == "Sequences")
            {
                groupedSequences = group.FilterItems(groupedSequences);
                sequencesSectionMembers.Add(group);
            }
        }

        // The final order in each section is favorites, then groups, then the other items. For
        // example, favorite A, group G and plain item B give [A, G, B].
        tablesSectionMembers.InsertRange(0, groupedTables.FindAll(o => o.IsFavorite));
        tablesSectionMembers.AddRange(groupedTables.FindAll(o => !o.IsFavorite));

        functionsSectionMembers.InsertRange(0, groupedFunctions.FindAll(o => o.IsFavorite));
        functionsSectionMembers.AddRange(groupedFunctions.FindAll(o => !o.IsFavorite));

        sequencesSectionMembers.InsertRange(0, groupedSequences.FindAll(o => o.IsFavorite));
        sequencesSectionMembers.AddRange(groupedSequences.FindAll(o => !o.IsFavorite));

        foreach (var o in tablesSectionMembers)
        {
            ItemListTree.Tables.Members.Add(o);
        }

        foreach (var o in functionsSectionMembers)
        {
            ItemListTree.Functions.Members.Add(o);
        }

        foreach (var o in sequencesSectionMembers)
        {
            ItemListTree.Sequences.Members.Add(o);
        }

        // Must follow the member fill, since the layout and the fewer-than-6 expansion default
        // read these Members.
        RebuildItemSection();
        ItemListTree.ItemsSource = ItemListTree.ItemGroups;
        }
        finally
        {
            // The decrement is queued even if the rebuild throws, and the greater-than-zero check
            // keeps the counter from going negative.
            Dispatcher.BeginInvoke(
                (Action)(() =>
                {
                    if (_suppressColumnLoadOnProgrammaticTreeRebuild > 0)
                    {
                        _suppressColumnLoadOnProgrammaticTreeRebuild--;
                    }
                }),
                System.Windows.Threading.DispatcherPriority.ContextIdle);
        }
    }

    public void ImportSQL()
    {
        ItemListTree.ImportSQL();
    }

    public void ImportCSV(object sender)
    {
        ItemListTree.ImportCSV(sender);
    }

    public void ImportJSON(object sender)
    {
        ItemListTree.ImportJSON(sender);
    }

    /// <summary>
    /// Removes the item from the visible Tables section only; the service's lists are left
    /// unchanged.
    /// </summary>
    public void CleanUpTab(SQLItem item)
    {
        ItemListTree.Tables.Members.Remove(item);
    }

    /// <summary>
    /// With disableEvents, a change made by the host does not come back to it as SchemaChanged. A
    /// schema that is not listed gives index -1, which clears the selection, and null Schemas is
    /// treated as empty.
    /// </summary>
    public void ChangeSchema(string schema, bool disableEvents = false)
    {
        if (disableEvents)
        {
            SchemaList.SelectionChanged -= (ChangeSchemaDropdown);
        }

        var currentSelectedValue = SchemaList.SelectedValue as string;
        // The index is set only when the name differs, so reselecting the current schema raises no
        // SelectionChanged.
        if (currentSelectedValue == null || schema != currentSelectedValue)
        {
            var index = (DatabaseSv.Schemas ?? new List<string>()).IndexOf(schema);
            SchemaList.SelectedIndex = index;
        }

        if (disableEvents)
        {
            SchemaList.SelectionChanged += (ChangeSchemaDropdown);
        }
    }

    /// <summary>
    /// A cleared selection, such as index -1, is ignored instead of reporting an empty schema.
    /// </summary>
    private void ChangeSchemaDropdown(object sender, SelectionChangedEventArgs e)
    {
        object item = SchemaList.SelectedValue;
        if (item == null)
        {
            return;
        }

        SchemaChanged?.Invoke((item.ToString()), null);
    }

    private void AddNewSchema(object sender, RoutedEventArgs e)
    {
        AddNewSchemaAsync();
    }

    private void AddNewItemGroup(object sender, RoutedEventArgs e)
    {
        ItemListTree.AddNewItemGroup(sender, e);
    }

    /// <summary>
    /// Connectivity is checked both before the dialog and after it, since the connection can drop
    /// while the dialog is open. The schema is created on the queue, and res is assigned inside the
    /// action and read after the await. On success the name is appended and the dropdown refreshed
    /// but not selected; on failure the service message, or an empty string, is shown.
    /// </summary>
    private async void AddNewSchemaAsync()
    {
        if (PromptReconnectIfDisconnected())
        {
            return;
        }

        string content;
        SimpleInputWindow inputWindow = new SimpleInputWindow(Localizer.Localized("New_schema"), "", "")
            { Owner = Window.GetWindow(this) };
        if (inputWindow.ShowInputDialog())
        {
            content = inputWindow.ValueTextBox.Text;
            if (content != null && !string.IsNullOrEmpty(content))
            {
                if (PromptReconnectIfDisconnected())
                {
                    return;
                }

                SQLResponse res = null;
                await this.DatabaseSv.Queue.Enqueue((Action)(() =>
                {
                    res = this.DatabaseSv.CreateSchema(content);
                }));

                if (res != null && res.IsOk)
                {
                    this.DatabaseSv.Schemas.Add(content);
                    SchemaList.ItemsSource = this.DatabaseSv.Schemas;
                    SchemaList.Items.Refresh();
                }
                else
                {
                    Alert.ShowInMain(res?.Message ?? "", Localizer.Localized("Error"));
                }
            }
            else
            {
                Alert.ShowInMain(Localizer.Localized("Please_enter_another_name"), Localizer.Localized("Invalid_name"));
            }
        }
    }

    /// <summary>
    /// Returns true when the caller must abort. It sets the warning flag and shows the reconnect
    /// dialog only if the host window is a WorkspaceWindow.
    /// </summary>
    private bool PromptReconnectIfDisconnected()
    {
        if (!DatabaseSv.IsDisconnected)
        {
            return false;
        }
        AppDelegate.ShouldShowDisconnectedWarning = true;
        if (Window.GetWindow(this) is WorkspaceWindow workspaceWindow)
        {
            workspaceWindow.ShowReconnectDialog();
        }
        return true;
    }

    /// <summary>
    /// Flips the 0/1 flag and saves it. When the section becomes visible, the user is told to
    /// reload; when it is hidden, RebuildItemSection removes it immediately.
    /// </summary>
    private void ToggleFunctionMenuItemClick(object sender, RoutedEventArgs e)
    {
        DatabaseSv.connection.HideFunctionSection = DatabaseSv.connection.HideFunctionSection == 1 ? 0 : 1;
        DatabaseSv.connection.Save();
        if (DatabaseSv.HasFunctionSection())
        {
            Alert.ShowInMain(Localizer.Localized("Press_control_r_to_reload"),
                Localizer.Localized("Info"));
        }
        else
        {
            RebuildItemSection();
        }
    }

    /// <summary>
    /// This setting is global, not per connection; it is saved and then applied to the items
    /// already in memory.
    /// </summary>
    private void ToggleTableColumnsMenuItemClick(object sender, RoutedEventArgs e)
    {
        AppDelegate.AppSetting.HideTableColumnOnSidebar = !AppDelegate.AppSetting.HideTableColumnOnSidebar;
        AppDelegate.AppSetting.Save();
        ApplyTableColumnsSettingToAllItems();
    }

    /// <summary>
    /// Applies current <see cref="AppearanceSetting.HideTableColumnOnSidebar"/> to every table/view/materialized view in memory
    /// (reload is deferred until the next tree expand). Does not kick off async column loads.
    /// </summary>
    public void ApplyTableColumnsSettingToAllItems()
    {
        if (DatabaseSv?.Tables == null)
        {
            return;
        }

        // Columns can be shown only when the setting allows it and the driver supports table
        // columns.
        bool columnLoadAllowed = !AppDelegate.AppSetting.HideTableColumnOnSidebar
                                 && (DatabaseSv.database?.HasTableColumn ?? false);

        _suppressColumnLoadOnProgrammaticTreeRebuild++;
        try
        {
        // Clear ItemsSource to prevent TreeViewItem events during collection modification
        ItemListTree.ItemsSource = null;

        foreach (SQLItem item in DatabaseSv.Tables)
        {
            if (item.Type != "table" && item.Type != "view" && item.Type != "materializedview")
            {
                continue;
            }

            // When columns are allowed, items are left untouched, so the loop only clears columns
            // when they are being hidden.
            if (columnLoadAllowed)
            {
                continue;
            }

            if (item.IsColumnExpanded)
            {
                item.IsColumnExpanded = false;
            }

            // Resetting ColumnsLoaded makes the next expand fetch the columns again instead of
            // trusting an empty list.
            item.Columns.Clear();
            item.ColumnsLoaded = false;
        }

        ItemListTree.ItemsSource = ItemListTree.ItemGroups;
        ItemListTree.Items.Refresh();
        }
        finally
        {
            Dispatcher.BeginInvoke(
                (Action)(() =>
                {
                    if (_suppressColumnLoadOnProgrammaticTreeRebuild > 0)
                    {
                        _suppressColumnLoadOnProgrammaticTreeRebuild--;
                    }
                }),
                System.Windows.Threading.DispatcherPriority.ContextIdle);
        }
    }

    /// <summary>
    /// Mirrors the function toggle, but with an opposite-sense flag: 1 here means shown.
    /// </summary>
    private void ToggleSequenceMenuItemClick(object sender, RoutedEventArgs e)
    {
        DatabaseSv.connection.ShowSequenceSection = DatabaseSv.connection.ShowSequenceSection == 1 ? 0 : 1;
        DatabaseSv.connection.Save();

        if (DatabaseSv.HasSequenceSection())
        {
            Alert.ShowInMain(Localizer.Localized("Press_Ctrl_R_to_reload_workspace"),
                Localizer.Localized("Info"));
        }
        else
        {
            RebuildItemSection();
        }
    }

    /// <summary>
    /// The item is checkable, so WPF has already flipped IsChecked when Click fires, and that new
    /// value is saved directly; the alert closes after a 500 delay.
    /// </summary>
    private void ToggleShowSystemSchemas(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem menuItem)
        {
            DatabaseSv.connection.ShowSystemSchemas = menuItem.IsChecked == true ? 1 : 0;
            DatabaseSv.connection.Save();
            Alert.Show(Localizer.Localized("Press_Ctrl_R_to_refresh_the_schema_list"),
                Localizer.Localized("Info"), new AlertOption(Window.GetWindow(this), closeDelayAfter: 500));
        }
    }

    /// <summary>
    /// Refilters on every search event and keeps keyboard focus in the search box.
    /// </summary>
    private void SearchForItem(object sender, EventArgs e)
    {
        FilterItems(SearchTermTextBox.Text);
        SearchTermTextBox.Focus();
    }

    /// <summary>
    /// Builds a new menu on every click. Materialized views are offered only for PostgreSQL, and
    /// new schemas only when the driver has schemas and is not DuckDB. The group item's
    /// CommandParameter "Tables" matches the Section name that FilterItems uses to place groups.
    /// </summary>
    private void NewMenuButtonClicked(object sender, RoutedEventArgs e)
    {
        ContextMenu contextMenu = new ContextMenu();
        MenuItem menuNewTable = Localizer.SetLocalizedHeader(new MenuItem(), "New_table");
        MenuItem menuNewView = Localizer.SetLocalizedHeader(new MenuItem(), "New_view");
        MenuItem menuNewMaterializedView = Localizer.SetLocalizedHeader(new MenuItem()
        {
            Visibility = DatabaseSv.database?.Driver() == SQLDriver.PostgreSQL
                ? Visibility.Visible
                : Visibility.Collapsed
        }, "New_materialized_view");
        MenuItem menuNewFunction = Localizer.SetLocalizedHeader(new MenuItem(), "New_funtion_procedure");
        MenuItem menuNewSchema = Localizer.SetLocalizedHeader(new MenuItem(), "New_schema_dots");
        MenuItem menuNewItemGroup = new MenuItem()
        {
            Header = Localizer.Localized("Menu_New_group"),
            CommandParameter = "Tables"
        };
        contextMenu.Items.Add(menuNewTable);
        contextMenu.Items.Add(menuNewView);
        contextMenu.Items.Add(menuNewMaterializedView);
        contextMenu.Items.Add(menuNewFunction);

        if (DatabaseSv.database is { HasSchema: true } &&
            DatabaseSv.database.Driver() != SQLDriver.DuckDB)
        {
            contextMenu.Items.Add(menuNewSchema);
        }

        contextMenu.Items.Add(new Separator());
        contextMenu.Items.Add(menuNewItemGroup);

        menuNewTable.Click += AddNewTable;
        menuNewView.Click += AddNewView;
        menuNewMaterializedView.Click += AddNewMaterializedView;
        menuNewFunction.Click += AddNewFunction;
        menuNewSchema.Click += AddNewSchema;
        menuNewItemGroup.Click += AddNewItemGroup;

        contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        contextMenu.PlacementTarget = NewButtons;
        contextMenu.IsOpen = true;
    }

    private void OpenItemStructure(SQLItem item)
    {
        OpenStructure?.Invoke(item, null);
    }

    private void OpenItemDocumentMode(SQLItem item, int mode)
    {
        OpenDocumentMode?.Invoke(item, mode);
    }

    /// <summary>
    /// Refuses drivers that cannot create tables. Otherwise it creates a placeholder marked
    /// WillInsert, numbered from the table count before insertion, so 12 tables give
    /// "untitled_table_13". It then runs a full ReloadItemTree, so the new table is filtered and
    /// sorted like the rest, opens its structure and records an undo step.
    /// </summary>
    private void AddNewTable(object sender, RoutedEventArgs e)
    {
        if (DatabaseSv.database?.CanCreateTable != true)
        {
            Alert.ShowInMain(Localizer.Localized("This_feature_is_not_available_for_this_driver"),
                Localizer.Localized("Warning"));
            return;
        }

        string schema = SchemaList.SelectedValue?.ToString() ?? "";
        SQLItem item = new SQLItem("", schema, $"untitled_table_{DatabaseSv.Tables.Count + 1}", "table",
            DatabaseSv.database) { WillInsert = true };
        item.CreateTableStructure();
        DatabaseSv.AddTable(item);
        ReloadItemTree();
        RebuildItemListTreeIfNeeded();
        OpenStructure?.Invoke(item, null);
        ValidateControlsHandler?.Invoke(sender, e);
        DatabaseSv.AddUndoStack(item, ActionType.Add);
    }

    /// <summary>
    /// Views share the Tables list, so the number counts tables and views together. The item is
    /// appended to the section directly, without refiltering, so it shows at the end of the section
    /// whatever the sort or search.
    /// </summary>
    private void AddNewView(object sender, RoutedEventArgs e)
    {
        if (DatabaseSv.database?.CanCreateView != true)
        {
            Alert.ShowInMain(Localizer.Localized("This_feature_is_not_available_for_this_driver"),
                Localizer.Localized("Warning"));
            return;
        }

        string schema = SchemaList.SelectedValue?.ToString() ?? "";
        SQLItem item = new SQLItem("", schema, $"untitled_view_{DatabaseSv.Tables.Count + 1}", "view",
            DatabaseSv.database) { WillInsert = true };
        ItemListTree.Tables.Members.Add(item);
        DatabaseSv.AddTable(item);
        RebuildItemListTreeIfNeeded();
        OpenStructure?.Invoke(item, null);
        ValidateControlsHandler?.Invoke(sender, e);
    }

    /// <summary>
    /// Numbered from the function count, and added straight to the Functions section.
    /// </summary>
    private void AddNewFunction(object sender, RoutedEventArgs e)
    {
        if (DatabaseSv.database?.CanCreateFunction != true)
        {
            Alert.ShowInMain(Localizer.Localized("This_feature_is_not_available_for_this_driver"),
                Localizer.Localized("Warning"));
            return;
        }

        string schema = SchemaList.SelectedValue?.ToString() ?? "";
        SQLItem item = new SQLItem("", schema, $"untitled_function_{DatabaseSv.Functions.Count + 1}", "function",
            DatabaseSv.database) { WillInsert = true };
        ItemListTree.Functions.Members.Add(item);
        DatabaseSv.AddFunction(item);
        RebuildItemListTreeIfNeeded();
        OpenStructure?.Invoke(item, null);
        ValidateControlsHandler?.Invoke(sender, e);
    }

    /// <summary>
    /// Uses the same "untitled_view_" prefix and Tables-based numbering as plain views, but with
    /// type "materializedview".
    /// </summary>
    private void AddNewMaterializedView(object sender, RoutedEventArgs e)
    {
        if (DatabaseSv.database?.CanCreateMaterializedView != true)
        {
            Alert.ShowInMain(Localizer.Localized("This_feature_is_not_available_for_this_driver"),
                Localizer.Localized("Warning"));
            return;
        }

        string schema = SchemaList.SelectedValue?.ToString() ?? "";
        SQLItem item = new SQLItem("", schema, $"untitled_view_{DatabaseSv.Tables.Count + 1}", "materializedview",
            DatabaseSv.database) { WillInsert = true };
        ItemListTree.Tables.Members.Add(item);
        DatabaseSv.AddTable(item);
        RebuildItemListTreeIfNeeded();
        OpenStructure?.Invoke(item, null);
        ValidateControlsHandler?.Invoke(sender, e);
    }

    /// <summary>
    /// Rebuilds the top level when the function section is hidden, the case in which
    /// RebuildItemSection may have copied Tables members into ItemGroups, so a member just added to
    /// Tables.Members reaches the visible tree.
    /// </summary>
    private void RebuildItemListTreeIfNeeded()
    {
        if (DatabaseSv.HasFunctionSection() == false)
        {
            RebuildItemSection();
        }
    }

    /// <summary>
    /// Only item-level changes (single or multiple items) refresh the tree; any other change object
    /// leaves it as it is.
    /// </summary>
    public void UndoRedoUI(IChangeObject changeObject)
    {
        if (CanUndoRedoWith(changeObject))
        {
            ReloadItemTree();
        }
    }

    private bool CanUndoRedoWith(IChangeObject changeObject)
    {
        if (changeObject is ItemChangeObject)
        {
            return true;
        }

        if (changeObject is MultiItemsChangeObject)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Double-click on sidebar label: nested folders already expand on first click; clear the second click so
    /// <see cref="TreeViewItem.ExpandedEvent"/> doesn't collapse them again.
    /// </summary>
    private void TreeViewItem_SuppressDoubleClickExpand(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount < 2 || sender is not System.Windows.Controls.TreeViewItem treeViewItem)
        {
            return;
        }

        // Only group nodes swallow the second click; other nodes get the double-click unchanged.
        if (treeViewItem.DataContext is SQLItem { IsGroup: true })
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Handles three kinds of node. Sections and groups store "expanded" under "database.name" and
    /// save only when the state changes. A table, view or materialized view loads its sidebar
    /// columns unless a programmatic rebuild is suppressing loads. When columns are enabled, any
    /// SQLItem returns before reaching the state-saving code.
    /// </summary>
    private async void TreeViewItemExpaned(object sender, RoutedEventArgs e)
    {
        var connection = DatabaseSv.connection;
        string sectionKey = null;
        if (sender is System.Windows.Controls.TreeViewItem treeViewItem)
        {
            if (treeViewItem.DataContext is ItemSection section)
            {
                sectionKey = $"{DatabaseSv.DatabaseName}.{section.Name}";
            }

            if (treeViewItem.DataContext is SQLItemGroup group)
            {
                sectionKey = $"{DatabaseSv.DatabaseName}.{group.Name}";
            }

            // When columns are hidden or unsupported, this branch is skipped, and the null key
            // ends the handler below.
            if (treeViewItem.DataContext is SQLItem sqlItem
                && !AppDelegate.AppSetting.HideTableColumnOnSidebar
                && (DatabaseSv.database?.HasTableColumn ?? false))
            {
                // A zero counter means the user expanded the node, not a rebuild.
                if (_suppressColumnLoadOnProgrammaticTreeRebuild == 0
                    && (sqlItem.Type == "table" || sqlItem.Type == "view" || sqlItem.Type == "materializedview"))
                {
                    await LoadColumnsForItem(sqlItem);
                }

                return;
            }
        }

        if (sectionKey == null || string.IsNullOrEmpty(sectionKey))
        {
            return;
        }

        if (connection.SectionStates.ContainsKey(sectionKey))
        {
            if (connection.SectionStates[sectionKey] != "expanded")
            {
                connection.SectionStates[sectionKey] = "expanded";
                connection.Save();
            }
        }
        else
        {
            connection.SectionStates.Add(sectionKey, "expanded");
            connection.Save();
        }
    }

    /// <summary>
    /// IsFetchingColumnSidebar prevents a second fetch while one is running. ColumnsLoaded is set
    /// before the fetch and reset when no rows are cached, so the next expand tries again.
    /// MetaLoaded is set before the metadata call, so that call is made once per item. The flag is
    /// cleared in finally, even if the fetch throws.
    /// </summary>
    private async System.Threading.Tasks.Task LoadColumnsForItem(SQLItem item)
    {
        if (item.IsFetchingColumnSidebar)
        {
            return;
        }

        item.IsFetchingColumnSidebar = true;
        try
        {
            item.ColumnsLoaded = true;
            await DatabaseSv.Queue.Enqueue((Action)(() =>
            {
                if (!item.MetaLoaded)
                {
                    item.MetaLoaded = true;
                    DatabaseSv.LoadTableMetaData(item);
                }

                // The cached rows are replaced only when a result with rows arrives, so a null
                // result keeps any earlier cache.
                QueryResultInterface result = DatabaseSv.FetchStructure(item);
                if (result?.Rows != null)
                {
                    item.CachedStructureResult = result;
                    item.CachedStructure = result.Rows;
                }
            }));
            // An empty cache, including one left empty by a null result, counts as nothing loaded.
            if (item.CachedStructure.Count > 0)
            {
                item.RebuildColumns();
                item.IsColumnLoaded = true;
            }
            else
            {
                item.ColumnsLoaded = false;
            }
        }
        finally
        {
            item.IsFetchingColumnSidebar = false;
        }
    }

    /// <summary>
    /// Collapsing an item resets it to its shortened column list and saves nothing. Sections and
    /// groups store "collapsed" in the same way the expand handler stores "expanded".
    /// </summary>
    private void TreeViewItemCollapsed(object sender, RoutedEventArgs e)
    {
        var connection = DatabaseSv.connection;
        string sectionKey = null;
        if (sender is System.Windows.Controls.TreeViewItem
            {
                DataContext: SQLItem sqlItem
            })
        {
            sqlItem.IsShowingAllColumns = false;
            return;
        }

        if (sender is System.Windows.Controls.TreeViewItem { DataContext: ItemSection section })
        {
            sectionKey = $"{DatabaseSv.DatabaseName}.{section.Name}";
        }

        if (sender is System.Windows.Controls.TreeViewItem { DataContext: SQLItemGroup group })
        {
            sectionKey = $"{DatabaseSv.DatabaseName}.{group.Name}";
        }

        if (sectionKey == null || string.IsNullOrEmpty(sectionKey))
        {
            return;
        }

        if (connection.SectionStates.ContainsKey(sectionKey))
        {
            if (connection.SectionStates[sectionKey] != "collapsed")
            {
                connection.SectionStates[sectionKey] = "collapsed";
                connection.Save();
            }
        }
        else
        {
            connection.SectionStates.Add(sectionKey, "collapsed");
            connection.Save();
        }
    }

    /// <summary>
    /// Builds the search options menu on every click. Fuzzy is checked whenever the strategy is not
    /// recognized as contains. Any sort value other than 1 shows A-Z as checked. The column options
    /// and their handlers are added only when the driver supports table columns.
    /// </summary>
    private void SearchMenuClick(object sender, RoutedEventArgs e)
    {
        ContextMenu menu = new ContextMenu();
        MenuItem menuMatchingStrategy = new MenuItem() { Header = Localizer.Localized("Menu_Matching_strategy") };
        var isContainsStrategy =
            RegexFilter.IsContainsSearchStrategy(AppDelegate.AppSetting.SearchMatchingStategy);
        MenuItem menuFuzzyDefault = new MenuItem()
        {
            Header = Localizer.Localized("Menu_Fuzzy_default"),
            IsChecked = !isContainsStrategy
        };
        MenuItem menuContains = new MenuItem()
        {
            Header = Localizer.Localized("Menu_Contains"),
            IsChecked = isContainsStrategy
        };
        MenuItem menuSearchInDatabase = new MenuItem() { Header = Localizer.Localized("Menu_Search_in_database_dots") };
        MenuItem menuSetting = Localizer.SetLocalizedHeader(new MenuItem(), "Settings");
        MenuItem menuToggleFunction = Localizer.SetLocalizedHeader(new MenuItem()
        {
            IsChecked = DatabaseSv.connection.HideFunctionSection == 0
        }, "Show_function_section");
        MenuItem menuHideTableColumn = Localizer.SetLocalizedHeader(new MenuItem
        {
            IsChecked = !AppDelegate.AppSetting.HideTableColumnOnSidebar,
        }, "Show_table_columns");
        MenuItem menuSortColumn = Localizer.SetLocalizedHeader(new MenuItem(), "Sort_table_columns");
        MenuItem menuSortColumnByAlphabet = Localizer.SetLocalizedHeader(new MenuItem
        {
            CommandParameter = 0,
            IsChecked = AppDelegate.AppSetting.SortTableColumnOnSidebar != 1
        }, "Sort_A_Z");
        MenuItem menuSortColumnByPosition = Localizer.SetLocalizedHeader(new MenuItem
        {
            CommandParameter = 1,
            IsChecked = AppDelegate.AppSetting.SortTableColumnOnSidebar == 1
        }, "Sort_by_Ordinal_Position");
        MenuItem menuToggleSequence = new MenuItem()
        {
            Header = Localizer.Localized("Menu_Show_sequence_section"),
            IsChecked = DatabaseSv.connection.ShowSequenceSection == 1,
            Visibility = DatabaseSv.database?.HasSequences ?? false ? Visibility.Visible : Visibility.Collapsed
        };
        MenuItem menuDatabaseSchemaSettings = new MenuItem()
        {
            Header = Localizer.Localized("Show_system_schemas"),
            IsChecked = DatabaseSv.connection.ShowSystemSchemas == 1,
            IsCheckable = true
        };

        MenuItem menuLazyLoadingItems = new MenuItem
        {
            Header = Localizer.Localized("Lazy_load_item_in_schema"),
            IsChecked = DatabaseSv.connection.IsLazyLoadData(),
            IsCheckable = true
        };

        menuSetting.Items.Add(menuToggleFunction);
        menuSetting.Items.Add(menuToggleSequence);
        if (DatabaseSv.database?.HasTableColumn ?? false)
        {
            menuSetting.Items.Add(new Separator());
            menuSetting.Items.Add(menuHideTableColumn);
            menuSetting.Items.Add(menuSortColumn);
        }

        menuSetting.Items.Add(new Separator());
        menuSetting.Items.Add(menuDatabaseSchemaSettings);
        menuSetting.Items.Add(menuLazyLoadingItems);
        menuSortColumn.Items.Add(menuSortColumnByAlphabet);
        menuSortColumn.Items.Add(menuSortColumnByPosition);

        menuMatchingStrategy.Items.Add(menuFuzzyDefault);
        menuMatchingStrategy.Items.Add(menuContains);

        menu.Items.Add(menuSearchInDatabase);
        menu.Items.Add(new Separator());
        menu.Items.Add(menuMatchingStrategy);
        menu.Items.Add(menuSetting);

        menuSearchInDatabase.Click += OpenSearchInDatabase;
        // Picking the strategy that is already active does nothing; otherwise the setting is saved
        // and the tree refiltered at once.
        menuFuzzyDefault.Click += ((o, s) =>
        {
            if (AppDelegate.AppSetting.SearchMatchingStategy == "fuzzy")
            {
                return;
            }

            AppDelegate.AppSetting.SearchMatchingStategy = "fuzzy";
            AppDelegate.AppSetting.Save();
            FilterItems(SearchTermTextBox.Text);
        });
        menuContains.Click += ((o, t) =>
        {
            if (AppDelegate.AppSetting.SearchMatchingStategy == "contains")
            {
                return;
            }

            AppDelegate.AppSetting.SearchMatchingStategy = "contains";
            AppDelegate.AppSetting.Save();
            FilterItems(SearchTermTextBox.Text);
        });
        menuToggleFunction.Click += ToggleFunctionMenuItemClick;
        if (DatabaseSv.database?.HasTableColumn ?? false)
        {
            menuHideTableColumn.Click += ToggleTableColumnsMenuItemClick;
            menuSortColumnByAlphabet.Click += UpdateTableColumnSortSetting;
            menuSortColumnByPosition.Click += UpdateTableColumnSortSetting;
        }

        menuToggleSequence.Click += ToggleSequenceMenuItemClick;
        menuDatabaseSchemaSettings.Click += ToggleShowSystemSchemas;
        // Flips the 0/1 flag and saves it. Nothing more happens for drivers without schemas.
        // Turning lazy loading off asks the host to reload all data and shows a notice; turning it
        // on has no further effect here.
        menuLazyLoadingItems.Click += ((o, u) =>
        {
            DatabaseSv.connection.LazyLoadSchemaItems = DatabaseSv.connection.LazyLoadSchemaItems == 1 ? 0 : 1;
            DatabaseSv.connection.Save();
            if (DatabaseSv.database is not { HasSchema: true })
            {
                return;
            }

            if (!DatabaseSv.connection.IsLazyLoadData())
            {
                OnReloadData?.Invoke(o, u);
                Alert.Show(
                    "MelsaVel will load the item list from all schemas (Open Anything can search for items in all schemas), which may be slow when you have many schemas.",
                    "Info");
            }
        });
        menu.IsOpen = true;
    }

    /// <summary>
    /// Accepts only an int CommandParameter of 0 or 1 that differs from the current value; it then
    /// saves it and reorders the columns already loaded, without fetching.
    /// </summary>
    private void UpdateTableColumnSortSetting(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { CommandParameter: int sortMode })
        {
            return;
        }

        if (sortMode != 0 &&
            sortMode != 1)
        {
            return;
        }

        if (AppDelegate.AppSetting.SortTableColumnOnSidebar == sortMode)
        {
            return;
        }

        AppDelegate.AppSetting.SortTableColumnOnSidebar = sortMode;
        AppDelegate.AppSetting.Save();
        RebuildLoadedSidebarColumns();
    }

    /// <summary>
    /// Reorders columns that are already in memory and never queries the database. Items never
    /// expanded (ColumnsLoaded false, no columns) are skipped, and so are items with neither cached
    /// structure nor pending new columns, since RebuildColumns would have nothing to build from.
    /// </summary>
    public void RebuildLoadedSidebarColumns()
    {
        if (DatabaseSv?.Tables == null)
        {
            return;
        }

        if (AppDelegate.AppSetting.HideTableColumnOnSidebar
            || DatabaseSv.database?.HasTableColumn != true)
        {
            return;
        }

        foreach (SQLItem item in DatabaseSv.Tables)
        {
            // Do NOT render columns for functions/sequences (only tables & views should have sidebar columns)
            if (item.Type != "table" && item.Type != "view" && item.Type != "materializedview")
            {
                continue;
            }

            if (!item.ColumnsLoaded && item.Columns.Count == 0)
            {
                continue;
            }

            if (item.CachedStructure.Count == 0 && item.WillInsertColumns.Count == 0)
            {
                continue;
            }

            item.RebuildColumns();
        }
    }

    /// <summary>
    /// Forwards to the host, which opens the database-wide search.
    /// </summary>
    private void OpenSearchInDatabase(object sender, RoutedEventArgs e)
    {
        OpenSearchInDatabaseHandler?.Invoke(sender, e);
    }
}
