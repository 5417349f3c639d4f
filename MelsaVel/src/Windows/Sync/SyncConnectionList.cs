/*
 * Keeps the Sync window's connection tree in step with connection-list snapshots, a search box and
 * the user's selection. Apply caches the snapshot's roots, and Reload rebuilds the shown items
 * from that cache through Filter, which copies sections and groups so the cached models keep all
 * their members. The chosen connection is remembered by key, not by object, and is selected again
 * after each rebuild once the tree has made its item containers. The isReloading flag is raised
 * around every selection change the code makes itself, so OnSelectedItemChanged reports only
 * selections made by the user.
 */
namespace MelsaVel.Source.Windows.Sync;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using ServiceConnections = Service.ConnectionService;
using ServiceConnectionSources = Service.ConnectionSources;

/// <summary>
/// Connection picker used inside Sync: the Connections tree with its search and selection
/// following connection-list changes.
/// </summary>
internal sealed class SyncConnectionList
{
    private readonly TreeView tree;
    private readonly TextBox search;
    /// <summary>
    /// Highest snapshot revision applied so far; Apply ignores anything older.
    /// </summary>
    private long revision;
    /// <summary>
    /// True while the code itself changes the tree or its selection; OnSelectedItemChanged then
    /// ignores the change.
    /// </summary>
    private bool isReloading;
    /// <summary>
    /// Key of the connection the user last picked; Reload uses it to select that connection again
    /// after a rebuild.
    /// </summary>
    private ServiceConnectionSources.ConnectionItemKey? selectedKey;
    private readonly List<object> roots = [];
    /// <summary>
    /// Set when a selection change reaches OnSelectedItemChanged between mouse down and mouse up,
    /// so OnPreviewMouseUp can tell a click on the already-selected item from one that changed the
    /// selection.
    /// </summary>
    private bool selectionChanged;

    public SyncConnectionList(TreeView tree, TextBox search)
    {
        this.tree = tree;
        this.search = search;
        tree.SelectedItemChanged += OnSelectedItemChanged;
        // PreviewMouseDown is added before the handler that clears selectionChanged, so on each
        // left press the section toggle runs first and then the flag is cleared.
        tree.PreviewMouseLeftButtonDown += PreviewMouseDown;
        tree.PreviewMouseLeftButtonDown += (_, _) => selectionChanged = false;
        tree.PreviewMouseLeftButtonUp += OnPreviewMouseUp;
        // Any other key sets the flag back to false, so only Up or Down counts as selecting by
        // key.
        tree.PreviewKeyDown += (_, args) => SelectedByKey = args.Key is Key.Up or Key.Down;
        tree.PreviewMouseDown += (_, _) => SelectedByKey = false;
    }

    /// <summary>Whether the current tree selection came from the keyboard (arrow keys) rather
    /// than a mouse click.</summary>
    public bool SelectedByKey { get; private set; }

    public Action<Models.Connection>? Selected { get; set; }

    /// <summary>Applies a new snapshot; stale ones (an older revision) are ignored.</summary>
    public void Apply(Service.ConnectionListSnapshot snapshot)
    {
        // Uses "<" rather than "<=": with revision 5 held, a snapshot at 4 is dropped, while a
        // second snapshot at 5 is still applied and rebuilds the tree.
        if (snapshot.Revision < revision) return;
        revision = snapshot.Revision;
        roots.Clear();
        roots.AddRange(snapshot.Roots);
        Reload();
    }

    /// <summary>Rebuilds the tree from the cached roots, with the search applied, and restores
    /// the selection.</summary>
    public void Reload()
    {
        // Changing ItemsSource can raise SelectedItemChanged, and the flag stops that from being
        // reported as a user selection.
        isReloading = true;
        List<object> filtered;
        try
        {
            // The keyword is lower-cased here, and the filters lower-case names, so matching
            // ignores case.
            var keyword = search.Text?.ToLowerInvariant() ?? "";
            filtered = Filter(keyword);
            tree.ItemsSource = filtered;
            tree.Items.Refresh();
        }
        finally
        {
            isReloading = false;
        }

        if (selectedKey is { } key)
        {
            // Loaded priority waits until layout has made the TreeViewItems; ContainerFor only
            // finds containers that exist in the visual tree.
            tree.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                // Drops this callback if the user picked another connection or cleared the
                // selection before it ran.
                if (!Equals(selectedKey, key)) return;
                // Resolved by key on every reload: the cached roots may have been replaced.
                var model = AllConnections(tree.ItemsSource as IEnumerable<object> ?? []).FirstOrDefault(item => item.Key.Equals(key));
                if (model == null) return;
                // The connection may sit in a collapsed section or group with no container, and
                // then nothing is selected.
                if (ContainerFor(tree, model) is not { } container) return;
                isReloading = true;
                try
                {
                    container.IsSelected = true;
                }
                finally
                {
                    isReloading = false;
                }
            }));
        }
    }

    /// <summary>Clears both the tree highlight and the remembered key.</summary>
    public void DeselectAll()
    {
        selectedKey = null;
        if (tree.SelectedItem is not { } container) return;
        // SelectedItem is the data object, so its container is looked up in the visual tree before
        // clearing IsSelected.
        if (ContainerFor(tree, container) is not { } treeItem) return;
        isReloading = true;
        try
        {
            treeItem.IsSelected = false;
        }
        finally
        {
            isReloading = false;
        }
    }

    /// <summary>Focuses the search box with its text selected, and scrolls the selected
    /// connection into view once the tree has laid out.</summary>
    public void Focus()
    {
        search.Focus();
        search.SelectAll();
        // Deferred to Loaded priority so the container exists and has a position before it is
        // scrolled to.
        tree.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            if (tree.SelectedItem is { } current && ContainerFor(tree, current) is { } selectedItem)
                selectedItem.BringIntoView();
        }));
    }

    /// <summary>
    /// Walks sections and groups recursively; placeholders are not descended into here.
    /// </summary>
    private static IEnumerable<Models.Connection> AllConnections(IEnumerable<object> items)
    {
        foreach (var item in items)
        {
            if (item is Models.Connection connection)
            {
                yield return connection;
            }
            else if (item is Models.ConnectionGroup group)
            {
                foreach (var member in AllConnections(group.Members)) yield return member;
            }
            else if (item is Models.ConnectionSourceSection section)
            {
                foreach (var member in AllConnections(section.Members)) yield return member;
            }
        }
    }

    private List<object> Filter(string keyword)
    {
        var result = new List<object>();
        foreach (var root in roots)
        {
            if (root is Models.ConnectionSourceSection section)
            {
                var filteredMembers = FilterItems(section.Members, keyword);
                // While searching, a section with no matching members is left out; with an empty
                // keyword every section is kept, even an empty one.
                if (keyword.Length > 0 && filteredMembers.Count == 0) continue;
                // The copy is filled with filtered members, so the section in roots keeps its full
                // list for the next search.
                var clone = section.CloneWithoutMembers();
                // Opens every section during a search so the matches can be seen.
                if (keyword.Length > 0) clone.Expanded = true;
                foreach (var member in filteredMembers)
                    clone.Members.Add(member);
                result.Add(clone);
            }
            else
            {
                result.AddRange(FilterItems(new[] { root }, keyword));
            }
        }

        return result;
    }

    /// <summary>
    /// Builds a new group from the source data, keeping every subgroup (filtered the same way,
    /// whatever is left in it) and the connections whose lower-cased name contains the keyword.
    /// Members that are neither groups nor connections are not copied. For example, keyword "prod"
    /// keeps "Prod-DB", because "prod-db" contains "prod".
    /// </summary>
    private static Models.ConnectionGroup FilterGroup(Models.ConnectionGroup source, string keyword)
    {
        var group = new Models.ConnectionGroup();
        group.InitData(source.Raw, source.SourceID);
        foreach (var member in source.Members)
        {
            if (member is Models.ConnectionGroup subgroup)
                group.Members.Add(FilterGroup(subgroup, keyword));
            else if (member is Models.Connection item && (keyword.Length == 0 || item.Name.ToLowerInvariant().Contains(keyword)))
                group.Members.Add(item);
        }

        return group;
    }

    private static List<object> FilterItems(IEnumerable<object> items, string keyword)
    {
        var result = new List<object>();
        foreach (var item in items)
        {
            if (item is Models.ConnectionGroup group)
            {
                var filtered = FilterGroup(group, keyword);
                // A group is dropped only when searching and none of its members are left; an
                // empty keyword keeps every group.
                if (keyword.Length == 0 || filtered.Members.Count > 0) result.Add(filtered);
            }
            else if (item is Models.Connection connection)
            {
                if (keyword.Length == 0 || connection.Name.ToLowerInvariant().Contains(keyword)) result.Add(connection);
            }
            else if (item is Models.ConnectionSourcePlaceholder && keyword.Length == 0)
            {
                result.Add(item);
            }
        }

        return result;
    }

    private void OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object?> args)
    {
        // Ignores selection changes caused by Reload, DeselectAll or the restore step.
        if (isReloading) return;
        // Selecting a group or section sends nothing and leaves the remembered key as it was.
        if (tree.SelectedItem is Models.Connection model)
        {
            selectedKey = model.Key;
            selectionChanged = true;
            Selected?.Invoke(model);
        }
    }

    // A click on the connection that is already selected picks it again.
    private void OnPreviewMouseUp(object sender, MouseButtonEventArgs args)
    {
        // Runs only when this press did not change the selection and the released item is already
        // selected.
        if (selectionChanged || ContainerAt(args.OriginalSource as DependencyObject) is not { IsSelected: true } container) return;
        if (container.DataContext is not Models.Connection model) return;
        SelectedByKey = false;
        Selected?.Invoke(model);
    }

    // A single click on a section header collapses or expands it; placeholders take no clicks.
    private void PreviewMouseDown(object sender, MouseButtonEventArgs args)
    {
        var container = ContainerAt(args.OriginalSource as DependencyObject);
        var item = container?.Header;
        if (item is Models.ConnectionSourceSection section)
        {
            // Marking the event handled stops the TreeView from selecting the section header.
            args.Handled = true;
            // In a double click the second press has ClickCount 2 and is swallowed, so a double
            // click toggles the section once.
            if (args.ClickCount != 1) return;

            // The shown section is a copy made by Filter, so the cached root with the same
            // SourceID gets the same state, and the next rebuild keeps it.
            section.Expanded = !section.Expanded;
            // The tree shows a copy of the cached section.
            foreach (var root in roots.OfType<Models.ConnectionSourceSection>().Where(root => root.SourceID == section.SourceID))
                root.Expanded = section.Expanded;
            // The collapsed state is also stored in the connection service under the section's
            // SourceID.
            ServiceConnections.SetCollapsed(section.SourceID, !section.Expanded);
            return;
        }

        if (container?.Header is Models.ConnectionSourcePlaceholder)
            args.Handled = true;
    }

    /// <summary>
    /// Searches the visual tree depth first for the TreeViewItem whose DataContext is the same
    /// object as the item; it returns null when that item has no container.
    /// </summary>
    private static TreeViewItem? ContainerFor(DependencyObject parent, object item)
    {
        var count = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is TreeViewItem container && container.DataContext == item) return container;
            if (ContainerFor(child, item) is { } deeper) return deeper;
        }

        return null;
    }

    private static TreeViewItem? ContainerAt(DependencyObject? source)
    {
        while (source != null && source is not TreeViewItem)
        {
            // Text elements such as a Run are not visuals, and VisualTreeHelper only accepts
            // visuals, so those steps go through the logical parent.
            source = source is Visual or Visual3D ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source);
        }

        return source as TreeViewItem;
    }
}
