using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Models.AI;
using MelsaVel.Source.Service;
using System;

namespace MelsaVel.Source.Windows.Workspace.Control.Assistant;

/// <summary>
/// Transient table/schema picker for the assistant context.
/// </summary>
public partial class AssistantContextPopover : Window, INotifyPropertyChanged
{
    public delegate void ContextPopoverDismissEventHandler(List<SQLItem> selectedItems);

    public event PropertyChangedEventHandler PropertyChanged;
    public void OnPropertyChanged(string name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    private readonly DatabaseService DatabaseSv;

    /// <summary>
    /// Set in OnClosed so that group events and queued table loads that arrive after closing are
    /// dropped.
    /// </summary>
    private bool isClosed;

    /// <summary>
    /// Snapshot of the selection handed back when this popover closes.
    /// </summary>
    public event ContextPopoverDismissEventHandler Dismiss;

    /// <summary>
    /// Fires whenever the selection changes while the picker is open.
    /// </summary>
    public event ContextPopoverDismissEventHandler SelectionChanged;

    public ObservableCollection<GroupModel> Groups { get; set; } = new ObservableCollection<GroupModel>();

    private Window _ParentWindow;

    /// <summary>
    /// Parent popover in the parent/child close chain.
    /// </summary>
    public Window ParentWindow
    {
        // Keeps the old and new parent's Children lists in step with this link. Setting null only
        // detaches it.
        set
        {
            var oldParent = _ParentWindow as AssistantContextPopover;
            if (oldParent != null && oldParent.Children.Contains(this))
            {
                oldParent.Children.Remove(this);
            }

            var newParent = value as AssistantContextPopover;
            if (newParent != null && !newParent.Children.Contains(this))
            {
                newParent.Children.Add(this);
            }
            _ParentWindow = value;
        }
        get => _ParentWindow;
    }

    /// <summary>
    /// While this holds any child popover, CloseIfNeeded leaves this window open.
    /// </summary>
    public readonly List<Window> Children = new List<Window>();
    private readonly List<SQLItem> InitialItems;

    /// <summary>
    /// Initial items are deduplicated with AIContextItemModel.SameItem and the first occurrence
    /// keeps its place. Later selection results start from this list.
    /// </summary>
    public AssistantContextPopover(DatabaseService databaseSv, List<SQLItem> initialItems)
    {
        DatabaseSv = databaseSv;

        // Seed the picker with the initial selection, dropping duplicates and keeping their order.
        InitialItems = new List<SQLItem>();
        foreach (var item in initialItems)
        {
            if (!InitialItems.Any(existing => AIContextItemModel.SameItem(existing, item)))
            {
                InitialItems.Add(item);
            }
        }

        InitializeComponent();
        // TreeViewItem.Expanded bubbles, so this one handler sees every expansion, including
        // nested item containers. GroupExpanded ignores those.
        ItemsTree.AddHandler(TreeViewItem.ExpandedEvent, new RoutedEventHandler(GroupExpanded));
        LoadTreeView();
    }

    /// <summary>
    /// Closes this popover unless it owns windows or has child popovers, then walks up the parent
    /// chain.
    /// </summary>
    public void CloseIfNeeded()
    {
        if (OwnedWindows.Count > 0)
        {
            return;
        }

        if (Children.Count == 0)
        {
            // Detach before asking the parent to close. Otherwise this window would still be in
            // the parent's Children and the parent would stay open.
            var parentPopover = ParentWindow;
            ParentWindow = null;
            if (IsVisible)
            {
                Close();
            }

            // Only an active parent is asked to close. An inactive parent is left open here.
            if (parentPopover is AssistantContextPopover parent && parent.IsActive)
            {
                parent.CloseIfNeeded();
            }
        }
    }

    protected override void OnDeactivated(EventArgs e)
    {
        base.OnDeactivated(e);
        CloseIfNeeded();
    }

    protected override void OnClosed(EventArgs e)
    {
        isClosed = true;

        // isClosed is already set, so this final snapshot is delivered only through Dismiss and
        // not through SelectionChanged.
        var selected = GetSelectedItems();
        Dismiss?.Invoke(selected);
        base.OnClosed(e);
    }

    private void AssistantContextPopoverKeyDown(object sender, KeyEventArgs e)
    {
        if (sender == this && e.Key == Key.Escape)
        {
            // Escape goes through CloseIfNeeded, so it respects open child popovers and owned
            // windows.
            CloseIfNeeded();
        }
    }

    /// <summary>
    /// Compute the current selection (by walking the tree) merged with whatever the caller passed in.
    /// Used both as the payload of <see cref="SelectionChanged"/> and <see cref="Dismiss"/>.
    /// </summary>
    private List<SQLItem> GetSelectedItems()
    {
        // Tree state overrides the initial list, and initial items not found in any group are
        // kept. Example: initial [A,B], tree A off, B on, C on gives [B,C].
        var items = InitialItems.ToList();
        foreach (var group in Groups)
        {
            foreach (var item in group.Items)
            {
                items.RemoveAll(existing => AIContextItemModel.SameItem(existing, item.Ref));
                if (item.IsSelected)
                {
                    items.Add(item.Ref);
                }
            }
        }
        return items;
    }

    /// <summary>
    /// Populate the tree with groups:
    /// <list type="bullet">
    ///   <item>For databases with schemas the top level is a list of schemas; the current schema is pre-expanded.</item>
    ///   <item>Otherwise the databases are listed; the current database is pre-expanded.</item>
    /// </list>
    /// Initial items whose group is missing get a group of their own.
    /// </summary>
    private void LoadTreeView()
    {
        Groups.Clear();
        // With no database there are no service groups, so only groups for the initial items are
        // created.
        var usesSchema = DatabaseSv.database?.HasSchema ?? false;
        if (usesSchema)
        {
            var selected = DatabaseSv.SchemaName;
            DatabaseSv.Schemas.ToList().Select(o => new GroupModel(o, "schema")).ToList().ForEach(o =>
            {
                o.IsExpanded = o.Name == selected;
                ObserveGroup(o);
                Groups.Add(o);
            });
        }
        else if (DatabaseSv.database != null)
        {
            // Database names are loaded synchronously on the UI thread.
            DatabaseSv.LoadDatabases();
            var selected = DatabaseSv.DatabaseName;
            DatabaseSv.Databases.ToList().Select(o => new GroupModel(o.Name, "database")).ToList().ForEach(o =>
            {
                o.IsExpanded = o.Name == selected;
                ObserveGroup(o);
                Groups.Add(o);
            });
        }

        // Groups added inside this loop are visible to later checks, so several initial items with
        // the same missing Schema share one group.
        var groups = Groups;
        foreach (var item in InitialItems)
        {
            // In both modes an item's Schema is matched against the group name.
            if (!groups.Any(group => group.Name == item.Schema))
            {
                var group = new GroupModel(item.Schema, usesSchema ? "schema" : "database");
                ObserveGroup(group);
                Groups.Add(group);
            }
        }

        // Every group is filled, expanded or not.
        LoadExpandedGroups();
    }

    private void ObserveGroup(GroupModel group)
    {
        group.PropertyChanged += (_, e) =>
        {
            // IsUpdatingSelection suppresses notifications while the group changes selection in
            // bulk.
            if (!isClosed && e.PropertyName == nameof(GroupModel.IsSelected) && !group.IsUpdatingSelection)
            {
                SelectionChanged?.Invoke(GetSelectedItems());
            }
        };
    }

    private void MergeGroupItems(GroupModel group, IEnumerable<SQLItem> items)
    {
        foreach (var reference in items)
        {
            var existingItem = group.Items.FirstOrDefault(item => AIContextItemModel.SameItem(item.Ref, reference));
            if (existingItem != null)
            {
                // An existing row keeps its selection and only takes the newer reference.
                existingItem.Ref = reference;
                continue;
            }

            var itemModel = new ItemModel(reference)
            {
                IsSelected = InitialItems.Any(initial => AIContextItemModel.SameItem(initial, reference))
            };
            // An item toggle is re-raised as the group's IsSelected, which ObserveGroup turns into
            // SelectionChanged.
            itemModel.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(GroupModel.IsSelected))
                {
                    group.OnPropertyChanged(nameof(GroupModel.IsSelected));
                }
            };
            group.Items.Add(itemModel);
        }

        // Raised once per merge. During construction no handler outside this class can be attached
        // yet.
        group.OnPropertyChanged(nameof(GroupModel.IsSelected));
    }

    /// <summary>
    /// Fill every group with its initial items and the tables already known to the database service.
    /// </summary>
    private void LoadExpandedGroups()
    {
        if (DatabaseSv == null)
        {
            return;
        }

        foreach (var group in Groups)
        {
            // Initial items go in first so they keep their order. Matching service tables then
            // only refresh their Ref.
            MergeGroupItems(group, InitialItems.Where(item => item.Schema == group.Name));
            MergeGroupItems(group, DatabaseSv.Tables.Where(item => item.Schema == group.Name));
            // IsLoaded stays false, so the first expansion still loads the full table list.
            group.IsLoading = false;
        }
    }

    /// <summary>
    /// Lazy-load tables for a group the first time it's expanded. The load is
    /// queued through <see cref="DatabaseService.Queue"/> and the result is merged
    /// into the group on the UI thread.
    /// </summary>
    private void GroupExpanded(object sender, RoutedEventArgs e)
    {
        if ((e.OriginalSource as TreeViewItem)?.DataContext is not GroupModel group)
        {
            return;
        }

        // Stops a second expansion from queuing another load while one is pending or done.
        if (group.IsLoaded || group.IsLoading)
        {
            return;
        }

        group.IsLoading = true;

        DatabaseSv.Queue.Enqueue(() =>
        {
            // Only the dimension that matches the group type is passed; the other is empty.
            var database = group.Type == "database" ? group.Name : "";
            var schema = group.Type == "schema" ? group.Name : "";
            var tables = DatabaseSv.LoadTables(database, schema);

            // Invoke blocks the queued work until the merge has finished on the UI thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // A result for a closed popover is discarded; its group stays marked as loading.
                if (isClosed)
                {
                    return;
                }

                MergeGroupItems(group, tables);
                group.IsLoaded = true;
                group.IsLoading = false;
            });
        });
    }

    private void OnTreeViewItemMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Grid grid || grid.DataContext is not ItemModel item)
        {
            return;
        }

        // The CheckBox is OneWay and not hit-testable, so any mouse button anywhere on the row
        // toggles selection here.
        item.IsSelected = !item.IsSelected;
    }
}
