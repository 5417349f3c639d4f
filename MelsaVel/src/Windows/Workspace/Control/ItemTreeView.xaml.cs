/*
 * Shows a database's tables, functions and sequences as a multi-select tree with sections and
 * groups, and turns mouse, keyboard, drag and context-menu input into events for the hosting
 * workspace or into pending changes on items. PreviewMouseDown records the header under the
 * pointer in ClickedItem, and the later bubbling handlers and menu clicks use it as their target.
 * A separate set of fields tracks whether the current left press may start a drag, and whether it
 * already has. Delete, truncate, clone and column delete mostly set pending flags on items or
 * rows, refresh the view, raise ValidateControlsHandler and push an undo entry through
 * DatabaseService rather than running statements here. Metadata and script fetches go through
 * DatabaseSv.Queue and come back to this control's dispatcher with Dispatcher.Invoke.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using MelsaVel.Source.Drivers.PostgreSQL;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Models;
using WorkspaceCache = MelsaVel.Source.Models.WorkspaceCache;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Workspace.Control.MongoDocument;

namespace MelsaVel.Source.Windows.Workspace.Control;

/// <summary>
/// Selection is kept in two places that the methods here update together: the base class's selected
/// list, which is bound to ItemTreeSelectedItems, and the IsSelected flag on each SQLItem in the
/// three sections.
/// </summary>
public class ItemTreeView : MultiSelectTreeView
{
    public event LoadStructureHandler? LoadStructure;
    /// <summary>
    /// Raised with the item whose structure should open, either from the item menu or, for a
    /// column, with the column's parent item.
    /// </summary>
    public delegate void LoadStructureHandler(SQLItem item);

    public event LoadDocumentModeHandler? LoadDocumentMode;
    /// <summary>
    /// The mode is the CommandParameter set in AddDocumentModeItems: 1 for the "Open_json" entry
    /// and 2 for the "Open_tree" entry.
    /// </summary>
    public delegate void LoadDocumentModeHandler(SQLItem item, int mode);

    public event LoadItemHandler? LoadItem;
    /// <summary>
    /// newTab is true for middle-click and for "Open in new tab" and false for left-click and
    /// Enter; every call in this class passes null for cache.
    /// </summary>
    public delegate void LoadItemHandler(SQLItem item, bool newTab, WorkspaceCache.ItemTabCache? cache);

    public event SelectedSchemaHandler? SelectedSchema;
    /// <summary>
    /// Returns the current schema name; when no handler is attached the call yields null, and the
    /// overview and CSV/JSON import actions then do nothing.
    /// </summary>
    public delegate string SelectedSchemaHandler();

    /// <summary>
    /// Raised after pins or groups change so the host can rebuild the filtered lists.
    /// </summary>
    public event EventHandler? FilterItemsHandler;
    /// <summary>
    /// Raised after any pending change (delete, truncate, clone, column delete) so the host can
    /// update controls that depend on unsaved changes.
    /// </summary>
    public event EventHandler? ValidateControlsHandler;
    /// <summary>
    /// The bool is true when the deleted column row was an unsaved insert that was dropped
    /// outright, and false when it was only marked for deletion.
    /// </summary>
    public event Action<SQLItem, RowInterface, bool>? AfterTreeColumnStructureChanged;
    /// <summary>
    /// Invoked with the removed SQLItem as sender and null event args, so handlers must not read
    /// the args.
    /// </summary>
    public event EventHandler? CleanUpTabHandler;

    public event RoutedEventHandler? AddNewTable;
    public event RoutedEventHandler? AddNewView;
    public event RoutedEventHandler? AddNewFunction;
    public event RoutedEventHandler? AddNewMaterializedView;
    /// <summary>
    /// The sender passed with this event is the schema name string from SelectedSchema, not the
    /// tree.
    /// </summary>
    public event RoutedEventHandler? OpenItemOverviewEvent;
    public event RoutedEventHandler? ShowDiagramEvent;

    /// <summary>
    /// Nearly every action checks this for null first and returns without doing anything when it is
    /// missing.
    /// </summary>
    public DatabaseService? DatabaseSv { set; get; }

    /// <summary>
    /// Used as the ItemsSource; a List raises no change notifications, so code that changes the
    /// groups or their items calls Items.Refresh afterwards.
    /// </summary>
    public readonly List<object> ItemGroups = new List<object>();
    /// <summary>
    /// The selection helpers scan the Members of these three sections, skipping any member that is
    /// not an SQLItem.
    /// </summary>
    public readonly ItemSection Tables = new(name: "Tables");
    public readonly ItemSection Functions = new(name: "Functions");
    public readonly ItemSection Sequences = new(name: "Sequences");

    private static string Localized(string key) => Localizer.Localized(key);

    /// <summary>
    /// Handed to the base class in the constructor through SetSelectedItems, so the base selection
    /// logic and this class work on the same collection.
    /// </summary>
    public ObservableCollection<SQLItem> ItemTreeSelectedItems { set; get; } = new();
    /// <summary>
    /// Header of the TreeViewItem under the pointer at the most recent mouse press, or null when
    /// the press landed outside every item; it is reset on each press.
    /// </summary>
    public object? ClickedItem { private set; get; }

    /// <summary>
    /// Clears the base selection, the bound collection and then the IsSelected flag of every
    /// SQLItem in the three sections, so nothing keeps a selection mark the base class did not know
    /// about.
    /// </summary>
    public override void DeselectAllItems()
    {
        base.DeselectAllItems();
        ItemTreeSelectedItems.Clear();
        foreach (var item in Tables.Members)
        {
            if (item is SQLItem sql) sql.IsSelected = false;
        }
        foreach (var item in Functions.Members)
        {
            if (item is SQLItem sql) sql.IsSelected = false;
        }
        foreach (var item in Sequences.Members)
        {
            if (item is SQLItem sql) sql.IsSelected = false;
        }
    }

    /// <summary>
    /// Range selection over a flat list built in the order Functions, Sequences, Tables. A flag
    /// flips each time the start or the end item is met, and the items between are selected.
    /// Example: list [A,B,C,D] with start B and end D: A is cleared, B turns the flag on and is
    /// selected, C is selected, D is selected and turns the flag off.
    /// </summary>
    public override void SelectMultipleItemsContinuously(TreeViewItem startItem, TreeViewItem endItem, bool shiftControl = false)
    {
        if (startItem == null || endItem == null)
        {
            return;
        }
        // Only item rows take part; when either end is a column, group or section header, the
        // selection is left as it was.
        if (startItem.Header is SQLItem clickedSearchResultStart
            && endItem.Header is SQLItem clickedSearchResultEnd)
        {
            var shouldStartSelecting = false;
            List<SQLItem> allItems = new List<SQLItem>();
            foreach (var o in Functions.Members)
            {
                if (o is SQLItem item) allItems.Add(item);
            }
            foreach (var o in Sequences.Members)
            {
                if (o is SQLItem item) allItems.Add(item);
            }
            foreach (var o in Tables.Members)
            {
                if (o is SQLItem item) allItems.Add(item);
            }

            foreach (var item in allItems)
            {
                if (item == clickedSearchResultStart || item == clickedSearchResultEnd)
                {
                    // The boundary items are always selected, whether the flag is turning on or
                    // off.
                    shouldStartSelecting = !shouldStartSelecting;
                    item.IsSelected = true;
                    continue;
                }

                if (shouldStartSelecting)
                {
                    item.IsSelected = true;
                    continue;
                }

                // With shiftControl true, items outside the range keep whatever selection they
                // had, so Ctrl+Shift adds the range to the existing selection instead of replacing
                // it.
                if (shiftControl == false)
                {
                    item.IsSelected = false;
                }
            }
        }
    }

    /// <summary>
    /// The preview handlers run before the bubbling ones, so ClickedItem is already set when the
    /// left-up, right-down and middle-down handlers read it. MouseDown is raised for every button,
    /// so the middle-click handler filters by button itself.
    /// </summary>
    public ItemTreeView()
    {
        SetSelectedItems(this, ItemTreeSelectedItems);
        ItemsSource = ItemGroups;
        AllowDrop = true;
        this.PreviewMouseDown += ItemTreePreviewMouseDown;
        this.PreviewMouseLeftButtonDown += ItemTreeDragPreviewMouseLeftButtonDown;
        this.PreviewMouseMove += ItemTreeDragPreviewMouseMove;
        this.MouseLeftButtonUp += ItemTreeMouseLeftUp;
        this.MouseRightButtonDown += ItemTreeMouseRightDown;
        this.MouseDown += ItemTreeMouseMiddleDown;
        this.PreviewKeyDown += ItemListPreviewKeyDown;
    }

    /// <summary>
    /// Context menus are built for each right-click and opened directly; the Opened and Closed
    /// hooks keep _itemTreeContextMenuOpen current so a drag cannot start while a menu is showing.
    /// </summary>
    private void OpenItemTreeContextMenu(ContextMenu ctxMenu)
    {
        ctxMenu.Opened += ItemTreeContextMenu_Opened;
        ctxMenu.Closed += ItemTreeContextMenu_Closed;
        ctxMenu.IsOpen = true;
    }

    private void ItemTreeContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        _itemTreeContextMenuOpen = true;
    }

    /// <summary>
    /// Clearing the flag at Background priority lets input already queued when the menu closes,
    /// such as the mouse move from dismissing it, run first with the flag still set, so that move
    /// cannot start a drag.
    /// </summary>
    private void ItemTreeContextMenu_Closed(object sender, RoutedEventArgs e)
    {
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () => { _itemTreeContextMenuOpen = false; });
    }

    #region Drag-Drop

    /// <summary>
    /// Press position in this control's coordinates; it is compared against later moves to detect a
    /// drag.
    /// </summary>
    private Point _itemTreeDragStart;
    /// <summary>
    /// Set once a drag has started, so one press starts at most one DoDragDrop; cleared on the next
    /// left press and on left release.
    /// </summary>
    private bool _itemTreeHadDragThisPress;
    /// <summary>
    /// Set when the press began on a scroll bar, so dragging the thumb never drags items; cleared
    /// on the next press off the scroll bar and on release.
    /// </summary>
    private bool _itemTreeSuppressItemDragThisPress;
    private bool _itemTreeContextMenuOpen;

    /// <summary>
    /// Walks up the visual tree from the event source and reports whether any ancestor is a
    /// ScrollBar.
    /// </summary>
    private static bool IsScrollBarInteraction(DependencyObject? source)
    {
        return source != null && source.VisualUpwardSearch<System.Windows.Controls.Primitives.ScrollBar>() != null;
    }

    /// <summary>
    /// A press on a scroll bar returns before the start point is updated, and the suppress flag
    /// then blocks drags for the rest of that press.
    /// </summary>
    private void ItemTreeDragPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (IsScrollBarInteraction(e.OriginalSource as DependencyObject))
        {
            _itemTreeSuppressItemDragThisPress = true;
            return;
        }
        _itemTreeSuppressItemDragThisPress = false;
        _itemTreeDragStart = e.GetPosition(this);
        _itemTreeHadDragThisPress = false;
    }

    /// <summary>
    /// The checks run from cheapest to most costly, and the payload is built only once the pointer
    /// has moved far enough with the left button held.
    /// </summary>
    private void ItemTreeDragPreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (_itemTreeSuppressItemDragThisPress)
        {
            return;
        }

        if (IsScrollBarInteraction(e.OriginalSource as DependencyObject))
        {
            return;
        }

        if (_itemTreeContextMenuOpen || _itemTreeHadDragThisPress)
        {
            return;
        }

        if (e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        var position = e.GetPosition(this);
        // A drag starts only when the pointer moves more than 20 units from the press point on
        // either axis. Example: press at (100,100); a move to (115,118) is ignored, while a move
        // to (121,100) starts the drag.
        if (Math.Abs(position.X - _itemTreeDragStart.X) <= 20 &&
            Math.Abs(position.Y - _itemTreeDragStart.Y) <= 20)
        {
            return;
        }

        // The payload is built from the selection as it is at the moment of the move, so selection
        // changes made earlier in the same press are included.
        var dragPayload = BuildDragPayloadQuotedIdentifiers();
        // With nothing selected, or only nameless entries, no drag starts and the had-drag flag
        // stays false, so later moves in the same press try again.
        if (string.IsNullOrEmpty(dragPayload))
        {
            return;
        }

        // Set before DoDragDrop, which blocks until the drop ends, so moves that arrive afterwards
        // in the same press do not start a second drag.
        _itemTreeHadDragThisPress = true;
        try
        {
            var data = new DataObject();
            // Only Unicode text is offered, with the Copy effect, so any text drop target receives
            // the comma-separated quoted names.
            data.SetData(DataFormats.UnicodeText, dragPayload);
            DragDrop.DoDragDrop(this, data, DragDropEffects.Copy);
        }
        catch (Exception ex)
        {
            AppDelegate.Logger($"Item tree drag-drop error: {ex.Message}");
        }
    }

    /// <summary>
    /// Maps a tree header to the name used for dragging and copying: an item gives its LastName
    /// rather than Name, and a column, group or section gives its Name. Any other header gives null
    /// and is skipped by the callers.
    /// </summary>
    private static string? RawDisplayNameFromTreeHeader(object? header)
    {
        return header switch
        {
            SQLItem sql => sql.LastName,
            SQLItemColumn col => col.Name,
            SQLItemGroup grp => grp.Name,
            ItemSection sec => sec.Name,
            _ => null,
        };
    }

    /// <summary>
    /// Walks the tree containers depth-first so the names come out in tree order, keeps only the
    /// selected ones, and quotes each through the database's AddQuote. With no database the bare
    /// name is used, and if AddQuote throws the error is logged and the unquoted name is used.
    /// Example: a selected table and a selected column give "&lt;quoted table&gt;, &lt;quoted
    /// column&gt;".
    /// </summary>
    private string BuildDragPayloadQuotedIdentifiers()
    {
        var ordered = EnumerateItemsDepthFirst(this);
        var db = DatabaseSv?.database;
        var parts = new List<string>();
        foreach (var tv in ordered)
        {
            if (!GetIsItemSelected(tv))
            {
                continue;
            }

            var header = tv.Header;
            var name = RawDisplayNameFromTreeHeader(header);
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            try
            {
                parts.Add(db?.AddQuote(name) ?? name);
            }
            catch (Exception ex)
            {
                AppDelegate.Logger($"Tree drag AddQuote error: {ex.Message}");
                parts.Add(name);
            }
        }

        return string.Join(", ", parts);
    }

    /// <summary>
    /// Same depth-first walk, but it returns the selected containers themselves so callers can
    /// inspect each header type.
    /// </summary>
    private List<TreeViewItem> GetSelectedTreeItemsInOrder()
    {
        var ordered = EnumerateItemsDepthFirst(this);
        var list = new List<TreeViewItem>();
        foreach (var tv in ordered)
        {
            if (GetIsItemSelected(tv))
            {
                list.Add(tv);
            }
        }

        return list;
    }

    /// <summary>
    /// Returns true when at least one selected entry is not a column, so a selection mixing columns
    /// with tables, groups or sections counts as mixed; an empty list returns false.
    /// </summary>
    private static bool IsMixedColumnSelection(IReadOnlyList<TreeViewItem> selected)
    {
        return selected.Any(tv => tv.Header is not SQLItemColumn);
    }

    /// <summary>
    /// Confirms that the right-clicked column is itself part of the selection, so a right-click
    /// outside the selection acts on that column alone.
    /// </summary>
    private bool IsColumnHeaderSelected(SQLItemColumn column)
    {
        foreach (var tv in EnumerateItemsDepthFirst(this))
        {
            if (tv.Header == column && GetIsItemSelected(tv))
            {
                return true;
            }
        }

        return false;
    }

    #endregion

    #region Event

    /// <summary>
    /// ClickedItem is cleared first, so a press on empty space leaves null, which the right-click
    /// handler turns into the Tables section menu.
    /// </summary>
    void ItemTreePreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        ClickedItem = null;
        if (e.OriginalSource is DependencyObject dObj)
        {
            var treeViewItem = VisualUpwardSearch(dObj);
            if (treeViewItem != null)
            {
                ClickedItem = treeViewItem.Header;
            }
        }
    }

    /// <summary>
    /// The drag flags are cleared on every release, even when a drag was started, so the next press
    /// starts fresh.
    /// </summary>
    void ItemTreeMouseLeftUp(object sender, MouseButtonEventArgs e)
    {
        _itemTreeHadDragThisPress = false;
        _itemTreeSuppressItemDragThisPress = false;

        if (ItemTreeSelectedItems.Count > 1)
        {
            // multi selection should not load any item
            return;
        }

        object? hoveringObject = null;
        if (e.OriginalSource is DependencyObject dObj)
        {
            var treeViewItem = VisualUpwardSearch(dObj);
            if (treeViewItem != null)
            {
                hoveringObject = treeViewItem.Header;
            }
        }

        // Acting only when the release lands on the same header as the press means a press that
        // slides onto another row, or a drag, opens nothing.
        if (ClickedItem == hoveringObject)
        {
            // A "show all" placeholder row expands the parent item's full column list and returns
            // before any load is attempted.
            if (ClickedItem is SQLItemColumnShowAll showAll)
            {
                // expand
                showAll.ParentItem.IsShowingAllColumns = true;
                showAll.ParentItem.RebuildColumns();
                return;
            }
        }

        if (ClickedItem == hoveringObject)
        {
            if (ClickedItem is SQLItem item)
            {
                // When disconnected, the item is not loaded; a warning flag is set and, when the
                // host window is a WorkspaceWindow, its reconnect dialog opens. A missing service
                // counts as connected through `?? false`.
                if (DatabaseSv?.IsDisconnected ?? false)
                { 
                    AppDelegate.ShouldShowDisconnectedWarning = true;
                    if (Window.GetWindow(this) is WorkspaceWindow window)
                    { 
                        window.ShowReconnectDialog();
                    }
                    return;
                }
                LoadItem?.Invoke(item, false, null);
            }
        }
    }

    /// <summary>
    /// Uses the header recorded at the press, so a middle-click on an item always opens it in a new
    /// tab, even if it is not selected.
    /// </summary>
    void ItemTreeMouseMiddleDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Middle)
        {
            return;
        }

        if (ClickedItem is SQLItem item)
        {
            LoadItem?.Invoke(item, true, null);
        }
    }

    /// <summary>
    /// The first matching case wins, so the checks run from the most specific to the most general
    /// header; "show all" rows and empty space both get the Tables section menu.
    /// </summary>
    void ItemTreeMouseRightDown(object sender, MouseButtonEventArgs e)
    {
        if (ClickedItem is ItemSection section)
        {
            ShowSectionMenu(section.Name);
        }
        else if (ClickedItem is SQLItemGroup group)
        {
            ShowGroupMenu(group);
        }
        else if (ClickedItem is SQLItemColumnShowAll)
        {
            ShowSectionMenu(nameof(Tables));
        }
        else if (ClickedItem is SQLItemColumn sqlItemColumn)
        {
            ShowColumnContextMenu(sqlItemColumn);
        }
        else if (ClickedItem is SQLItem item)
        {
            ShowContextMenu(item);
        }
        else
        {
            ShowSectionMenu(nameof(Tables));
        }
    }

    /// <summary>
    /// Returns true when at least one item's Type is exactly "table", "view" or "materializedview";
    /// the match here is case-sensitive, while the other type checks in this class lowercase first.
    /// </summary>
    public bool IsContainingTableOrView(List<SQLItem> items)
    {
        if (items.Count == 0)
        {
            return false;
        }

        return items.FindAll(o => o.Type == "table" || o.Type == "view" || o.Type == "materializedview").Count > 0;
    }

    /// <summary>
    /// Collects the selected items in the order Functions, Sequences, Tables. When containClicked
    /// is true and the right-clicked item is not among them, only that item is returned, so a
    /// right-click outside the selection acts on it alone. Example: A and B selected; right-click C
    /// gives [C], right-click B gives [A, B].
    /// </summary>
    public List<SQLItem> ItemsForActions(bool containClicked = true)
    {
        List<SQLItem> res = new();
        foreach (var o in Functions.Members)
        {
            if (o is SQLItem item && item.IsSelected)
            {
                res.Add(item);
            }
        }
        foreach (var o in Sequences.Members)
        {
            if (o is SQLItem item && item.IsSelected)
            {
                res.Add(item);
            }
        }
        foreach (var o in Tables.Members)
        {
            if (o is SQLItem item && item.IsSelected)
            {
                res.Add(item);
            }
        }
        if (containClicked)
        {
            if (ClickedItem is SQLItem clickedItem && !res.Contains(clickedItem))
            {
                return new(1) { clickedItem };
            }
        }
        return res;
    }

    /// <summary>
    /// Starts from the tree's SelectedItem but switches to ClickedItem whenever the latter is set
    /// and differs, so in practice ClickedItem wins if present. Example: A selected and B clicked
    /// gives B; nothing clicked gives A; a non-item target gives null.
    /// </summary>
    public SQLItem? ItemForAction()
    {
        object? target = this.SelectedItem;
        if (target == null || (ClickedItem != null && ClickedItem != target))
        {
            target = ClickedItem;
        }
        if (target is SQLItem item)
        {
            return item;
        }
        return null;
    }

    void OpenItemInNewTab(object sender, RoutedEventArgs e)
    {
        if (ClickedItem is SQLItem item)
        {
            LoadItem?.Invoke(item, true, null);
        }
    }

    void OpenItemStructure(object sender, RoutedEventArgs e)
    {
        if (ClickedItem is SQLItem item)
        {
            LoadStructure?.Invoke(item);
        }
    }

    /// <summary>
    /// The item and mode both come from the menu entry itself, because ClickedItem may be a column
    /// when the menu was built for one.
    /// </summary>
    void OpenItemDocumentMode(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: SQLItem item, CommandParameter: int mode })
        {
            LoadDocumentMode?.Invoke(item, mode);
        }
    }

    /// <summary>
    /// Adds the two document-view entries, both disabled when there is no item; each one carries
    /// its item in Tag and its mode number in CommandParameter.
    /// </summary>
    private void AddDocumentModeItems(ContextMenu menu, SQLItem? item)
    {
        foreach (var (key, mode) in new[]
        {
            ("Open_json", 1),
            ("Open_tree", 2),
        })
        {
            var menuItem = new MenuItem { IsEnabled = item != null, Tag = item, CommandParameter = mode }.SetLocalizedHeader(key);
            menuItem.Click += OpenItemDocumentMode;
            menu.Items.Add(menuItem);
        }
    }

    /// <summary>
    /// The column menu puts the parent item in CommandParameter, because ClickedItem there is the
    /// column and not the item to open.
    /// </summary>
    void OpenParentItemStructureFromMenu(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { CommandParameter: SQLItem item })
        {
            LoadStructure?.Invoke(item);
        }
    }

    /// <summary>
    /// Without a schema from the host, the overview is not opened.
    /// </summary>
    void OpenItemOverview(object sender, RoutedEventArgs e)
    {
        var schema = SelectedSchema?.Invoke();
        if (schema != null)
        {
            OpenItemOverviewEvent?.Invoke(schema, e);
        }
    }

    void ShowDiagram(object sender, RoutedEventArgs e)
    {
        ShowDiagramEvent?.Invoke(this, e);
    }

    private MenuItem CreateShowDiagramMenuItem()
    {
        var item = new MenuItem();
        item.SetLocalizedHeader("Diagram_Show_diagram");
        item.Click += ShowDiagram;
        return item;
    }

    /// <summary>
    /// Keyboard actions work only on the selection and ignore ClickedItem: Enter loads each
    /// selected item in the current tab, one LoadItem call per item.
    /// </summary>
    void ItemListPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return)
        {
            var items = ItemsForActions(containClicked: false);
            if (items.Count == 0)
            {
                return;
            }

            foreach (var item in items)
            {
                LoadItem?.Invoke(item, false, null);
            }
            return;
        }

        // Delete goes straight to DeleteItems with both foreign-key options off and without the
        // confirmation window the menu path shows; Focus then puts keyboard focus back on the
        // tree.
        if (e.Key == Key.Delete)
        {
            var items = ItemsForActions(containClicked: false);
            DeleteItems(items, false, false);

            Focus();
            return;
        }

        if (e.Key == Key.Escape)
        {
            DeselectAllItems();
            return;
        }

        // Ctrl+A fills the bound collection with every item from Tables, Functions and Sequences
        // in that order, then lets the base class select its containers.
        if (e.Key == Key.A)
        {
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                ItemTreeSelectedItems.Clear();
                foreach (var item in Tables.Members)
                {
                    if (item is SQLItem sql)
                    {
                        sql.IsSelected = true;
                        ItemTreeSelectedItems.Add(sql);
                    }
                }
                foreach (var item in Functions.Members)
                {
                    if (item is SQLItem sql)
                    {
                        sql.IsSelected = true;
                        ItemTreeSelectedItems.Add(sql);
                    }
                }
                foreach (var item in Sequences.Members)
                {
                    if (item is SQLItem sql)
                    {
                        sql.IsSelected = true;
                        ItemTreeSelectedItems.Add(sql);
                    }
                }
                this.SelectAllItems();
            }
        }
    }

    /// <summary>
    /// VisualTreeHelper.GetParent throws when given an element that is not a Visual or Visual3D,
    /// such as a text run inside a header; the catch logs that case and treats the press as landing
    /// on no item.
    /// </summary>
    private TreeViewItem? VisualUpwardSearch(DependencyObject? source)
    {
        try
        {
            while (source != null && source is not TreeViewItem)
            {
                source = VisualTreeHelper.GetParent(source);
            }
            return source as TreeViewItem;
        }
        catch (Exception ex)
        {
            AppDelegate.Logger($"Upward search error: {ex.Message}");
            return null;
        }
    }

    #endregion


    #region Menu

    /// <summary>
    /// The section name is passed as New group's CommandParameter so AddNewItemGroup creates the
    /// group in the section that was right-clicked.
    /// </summary>
    private void ShowSectionMenu(string section)
    {
        ContextMenu menu = new();

        var openItemOverview = new MenuItem() { Header = Localized("Item_overview") };
        openItemOverview.Click += OpenItemOverview;

        MenuItem import = new MenuItem() { Header = Localized("Import") };
        MenuItem importCSV = new MenuItem() { Header = Localized("From_CSV_dots") };
        importCSV.Click += ImportCSV;
        MenuItem importJSON = new MenuItem() { Header = Localized("From_JSON_dots") };
        importJSON.Click += ImportJSON;
        MenuItem importSQL = new MenuItem() { Header = Localized("From_SQL_dump_dots") };
        importSQL.Click += ImportSQL;

        MenuItem createNew = new MenuItem().SetLocalizedHeader("New");
        MenuItem newTableItem = new MenuItem().SetLocalizedHeader("Table");
        newTableItem.Click += NewTableItemClick;
        MenuItem newViewItem = new MenuItem().SetLocalizedHeader("View");
        newViewItem.Click += NewViewItemClick;
        MenuItem newFunctionItem = new MenuItem().SetLocalizedHeader("Function_procedure");
        newFunctionItem.Click += NewFunctionItemClick;
        MenuItem newMaterializedViewItem = new MenuItem().SetLocalizedHeader("Materialized_view");
        newMaterializedViewItem.Click += NewMaterializedViewItemClick;
        MenuItem newGroup = new MenuItem() { Header = Localized("Menu_New_group"), CommandParameter = section };
        newGroup.Click += AddNewItemGroup;


        import.Items.Add(importCSV);
        import.Items.Add(importJSON);
        import.Items.Add(new Separator());
        import.Items.Add(importSQL);

        createNew.Items.Add(newTableItem);
        createNew.Items.Add(newViewItem);
        createNew.Items.Add(newFunctionItem);
        createNew.Items.Add(newMaterializedViewItem);
        createNew.Items.Add(new Separator());
        createNew.Items.Add(newGroup);

        menu.Items.Add(openItemOverview);
        menu.Items.Add(CreateShowDiagramMenuItem());
        menu.Items.Add(import);
        menu.Items.Add(createNew);

        OpenItemTreeContextMenu(menu);
    }

    /// <summary>
    /// New group goes into the group's own section, while edit and delete carry the group object
    /// through CommandParameter.
    /// </summary>
    private void ShowGroupMenu(SQLItemGroup group)
    {
        ContextMenu menu = new();

        var openItemOverview = new MenuItem() { Header = Localized("Item_overview") };
        openItemOverview.Click += OpenItemOverview;

        MenuItem import = new MenuItem() { Header = Localized("Import") };
        MenuItem importCSV = new MenuItem() { Header = Localized("From_CSV_dots") };
        importCSV.Click += ImportCSV;
        MenuItem importJSON = new MenuItem() { Header = Localized("From_JSON_dots") };
        importJSON.Click += ImportJSON;
        MenuItem importSQL = new MenuItem() { Header = Localized("From_SQL_dump_dots") };
        importSQL.Click += ImportSQL;

        MenuItem createNew = new MenuItem().SetLocalizedHeader("New");
        MenuItem newTableItem = new MenuItem().SetLocalizedHeader("Table");
        newTableItem.Click += NewTableItemClick;
        MenuItem newViewItem = new MenuItem().SetLocalizedHeader("View");
        newViewItem.Click += NewViewItemClick;
        MenuItem newFunctionItem = new MenuItem().SetLocalizedHeader("Function_procedure");
        newFunctionItem.Click += NewFunctionItemClick;
        MenuItem newMaterializedViewItem = new MenuItem().SetLocalizedHeader("Materialized_view");
        newMaterializedViewItem.Click += NewMaterializedViewItemClick;
        MenuItem newGroup = new MenuItem() { Header = Localized("Menu_New_group"), CommandParameter = group.Section };
        newGroup.Click += AddNewItemGroup;

        MenuItem editGroup = new MenuItem() { Header = Localized("Menu_Edit_group_dots"), CommandParameter = group };
        editGroup.Click += EditItemGroup;
        MenuItem deleteGroup = new MenuItem() { Header = Localized("Menu_Delete_group"), CommandParameter = group };
        deleteGroup.Click += DeleteItemGroup;

        import.Items.Add(importCSV);
        import.Items.Add(importJSON);
        import.Items.Add(new Separator());
        import.Items.Add(importSQL);

        createNew.Items.Add(newTableItem);
        createNew.Items.Add(newViewItem);
        createNew.Items.Add(newFunctionItem);
        createNew.Items.Add(newMaterializedViewItem);
        createNew.Items.Add(new Separator());
        createNew.Items.Add(newGroup);

        menu.Items.Add(openItemOverview);
        menu.Items.Add(CreateShowDiagramMenuItem());
        menu.Items.Add(import);
        menu.Items.Add(createNew);
        menu.Items.Add(editGroup);
        menu.Items.Add(deleteGroup);

        OpenItemTreeContextMenu(menu);
    }

    /// <summary>
    /// Enables single-table export only when the clicked header is an item whose lowercased type is
    /// table, view or materializedview.
    /// </summary>
    private bool CanExportThisTalble()
    {
        var table = this.ClickedItem as SQLItem;
        if (table != null)
        {
            var target = new List<string>() { "table", "view", "materializedview" };
            return target.Contains(table.Type.ToLower());
        }
        return false;
    }

    /// <summary>
    /// schemaType picks the section for New group by exact lowercase type: "function" maps to
    /// Functions, "sequences" to Sequences, and any other type, "procedure" included, maps to
    /// Tables.
    /// </summary>
    private void ShowContextMenu(SQLItem item)
    {
        var schemaType = item?.Type.ToLower() switch
        {
            "function" => nameof(Functions),
            "sequences" => nameof(Sequences),
            _ => nameof(Tables),
        };

        ContextMenu menu = new();

        MenuItem openNewTab = new MenuItem { IsEnabled = item != null }
            .SetLocalizedHeader("Open_in_new_tab");
        openNewTab.Click += OpenItemInNewTab;

        MenuItem openStructure = new MenuItem { IsEnabled = item != null }
            .SetLocalizedHeader("Open_structure");
        openStructure.Click += OpenItemStructure;

        var openItemOverview = new MenuItem()
            .SetLocalizedHeader("Item_overview");
        openItemOverview.Click += OpenItemOverview;

        var copyName = new MenuItem { IsEnabled = item != null }
            .SetLocalizedHeader("Copy_name");
        copyName.Click += CopyItemName;

        // The label toggles with the item's current pin state, and PinItem toggles each target
        // item in the same way.
        var pinItem = new MenuItem { Header = item?.IsFavorite ?? false ? Localized("Unpin_from_top") : Localized("Pin_to_top"), IsEnabled = item != null };
        pinItem.Click += PinItem;

        MenuItem export = new MenuItem()
            .SetLocalizedHeader("Export");
        // InputGestureText only displays the shortcut next to the entry; it binds no key.
        MenuItem exportTables = new MenuItem() { Header = Localized("Export_Tables_dots"), InputGestureText = "Ctrl Shift E" };
        exportTables.Click += ExportTables;
        MenuItem exportTable = new MenuItem { IsEnabled = CanExportThisTalble(), Header = Localized("Export_this_Table_with_Column_Selection_dots") };
        exportTable.Click += ExportSingleTable;

        MenuItem import = new MenuItem()
            .SetLocalizedHeader("Import");
        MenuItem importCSV = new MenuItem()
            .SetLocalizedHeader("From_CSV_dots");
        importCSV.Click += ImportCSV;
        MenuItem importJSON = new MenuItem()
            .SetLocalizedHeader("From_JSON_dots");
        importJSON.Click += ImportJSON;
        MenuItem importSQL = new MenuItem()
            .SetLocalizedHeader("From_SQL_dump_dots");
        importSQL.Click += ImportSQL;

        MenuItem createNew = new MenuItem()
            .SetLocalizedHeader("New");
        MenuItem newTableItem = new MenuItem()
            .SetLocalizedHeader("Table");
        newTableItem.Click += NewTableItemClick;
        MenuItem newViewItem = new MenuItem()
            .SetLocalizedHeader("View");
        newViewItem.Click += NewViewItemClick;
        MenuItem newFunctionItem = new MenuItem()
            .SetLocalizedHeader("Function_procedure");
        newFunctionItem.Click += NewFunctionItemClick;
        MenuItem newMaterializedViewItem = new MenuItem()
            .SetLocalizedHeader("Materialized_view");
        newMaterializedViewItem.Click += NewMaterializedViewItemClick;
        MenuItem newGroup = new MenuItem()
        {
            Header = Localized("Menu_New_group"),
            CommandParameter = schemaType
        };
        newGroup.Click += AddNewItemGroup;

        MenuItem copyScriptAs = new MenuItem()
        {
            Header = Localized("Menu_Copy_Script_As")
        };
        MenuItem copyScriptAsCreation = new MenuItem()
        {
            Header = Localized("Menu_Creation")
        };
        copyScriptAsCreation.Click += CopyScriptAsCreation;
        MenuItem copyScriptAsDrop = new MenuItem()
        {
            Header = Localized("Menu_Drop")
        };
        copyScriptAsDrop.Click += CopyScriptAsDrop;
        MenuItem copyScriptAsTruncate = new MenuItem()
        {
            Header = Localized("Menu_Truncate")
        };
        copyScriptAsTruncate.Click += CopyScriptAsTruncate;
        MenuItem copyScriptAsTop100 = new MenuItem()
        {
            Header = Localized("Menu_Select_top_100")
        };
        copyScriptAsTop100.Click += CopyScriptAsTop100;

        // Cloning is offered only for lowercase type "table"; views and functions show the entry
        // disabled.
        MenuItem clone = new MenuItem { IsEnabled = item != null && item.Type.ToLower() == "table" }
            .SetLocalizedHeader("Clone_dots");
        clone.Click += CloneTable;

        MenuItem truncate = new MenuItem { IsEnabled = item != null }
            .SetLocalizedHeader("Truncate_dots");
        // For a view on a MySQL connection the truncate entry is hidden, not just disabled.
        if (item?.Type.ToLower() == "view")
        {
            if (DatabaseSv?.database?.Driver() == SQLDriver.MySQL)
            {
                truncate.Visibility = Visibility.Collapsed;
            }
        }
        truncate.Click += TruncateItemsClick;

        MenuItem delete = new MenuItem { IsEnabled = item != null }
            .SetLocalizedHeader("Delete_dots");
        delete.Click += DeleteItemsClick;


        export.Items.Add(exportTables);
        export.Items.Add(exportTable);


        import.Items.Add(importCSV);
        import.Items.Add(importJSON);
        import.Items.Add(new Separator());
        import.Items.Add(importSQL);


        createNew.Items.Add(newTableItem);
        createNew.Items.Add(newViewItem);
        createNew.Items.Add(newFunctionItem);
        createNew.Items.Add(newMaterializedViewItem);
        createNew.Items.Add(new Separator());
        createNew.Items.Add(newGroup);


        copyScriptAs.Items.Add(copyScriptAsCreation);
        copyScriptAs.Items.Add(copyScriptAsDrop);
        copyScriptAs.Items.Add(copyScriptAsTruncate);
        copyScriptAs.Items.Add(new Separator());
        copyScriptAs.Items.Add(copyScriptAsTop100);


        menu.Items.Clear();
        menu.Items.Add(openNewTab);
        // When DocumentViewPolicy returns a policy for this database, the JSON and tree entries
        // take the place of "Open structure".
        if (DocumentViewPolicy.For(DatabaseSv?.database) != null)
        {
            AddDocumentModeItems(menu, item);
        }
        else
        {
            menu.Items.Add(openStructure);
        }
        menu.Items.Add(new Separator());
        menu.Items.Add(openItemOverview);
        menu.Items.Add(CreateShowDiagramMenuItem());
        menu.Items.Add(new Separator());
        menu.Items.Add(copyName);
        menu.Items.Add(new Separator());
        menu.Items.Add(pinItem);
        menu.Items.Add(new Separator());
        menu.Items.Add(export);

        menu.Items.Add(import);
        menu.Items.Add(new Separator());
        menu.Items.Add(createNew);
        menu.Items.Add(copyScriptAs);

        menu.Items.Add(new Separator());
        menu.Items.Add(clone);
        menu.Items.Add(truncate);
        menu.Items.Add(delete);

        // Plugin entries for the "item" scope are added last, after the built-in actions.
        if (DatabaseSv != null)
        {
            var customPlugins = PluginService.GetPluginMenuItems("item", DatabaseSv);
            foreach (var plugin in customPlugins)
            {
                menu.Items.Add(plugin);
            }
        }

        OpenItemTreeContextMenu(menu);
    }

    /// <summary>
    /// Every action in this menu that needs an item takes the column's parent through
    /// CommandParameter, because ClickedItem is the column; CSV and JSON import then target that
    /// parent table.
    /// </summary>
    private void ShowColumnContextMenu(SQLItemColumn column)
    {
        SQLItem? parentItem = column.ParentItem;

        ContextMenu menu = new();

        MenuItem openStructure = new MenuItem { IsEnabled = parentItem != null }
            .SetLocalizedHeader("Open_structure");
        openStructure.CommandParameter = parentItem;
        openStructure.Click += OpenParentItemStructureFromMenu;

        MenuItem openItemOverview = new MenuItem()
        {
            Header = Localized("Item_overview")
        };
        openItemOverview.Click += OpenItemOverview;


        MenuItem import = new MenuItem()
        {
            Header = Localized("Import")
        };

        MenuItem importCSVMenuItem = new MenuItem()
        {
            Header = Localized("From_CSV_dots"),
            CommandParameter = parentItem
        };
        importCSVMenuItem.Click += ImportCSV;

        MenuItem importJSONMenuItem = new MenuItem()
        {
            Header = Localized("From_JSON_dots"),
            CommandParameter = parentItem
        };
        importJSONMenuItem.Click += ImportJSON;

        MenuItem importSQLMenuItem = new MenuItem()
        {
            Header = Localized("From_SQL_dump_dots")
        };
        importSQLMenuItem.Click += ImportSQL;


        MenuItem createNew = new MenuItem()
            .SetLocalizedHeader("New");
        MenuItem newTableItem = new MenuItem()
            .SetLocalizedHeader("Table");
        newTableItem.Click += NewTableItemClick;
        MenuItem newViewItem = new MenuItem()
            .SetLocalizedHeader("View");
        newViewItem.Click += NewViewItemClick;
        MenuItem newFunctionProcedureItem = new MenuItem()
            .SetLocalizedHeader("Function_procedure");
        newFunctionProcedureItem.Click += NewFunctionItemClick;
        MenuItem newMaterializedViewItem = new MenuItem()
            .SetLocalizedHeader("Materialized_view");
        newMaterializedViewItem.Click += NewMaterializedViewItemClick;
        MenuItem newGroup = new MenuItem()
        {
            Header = Localized("Menu_New_group"),
            CommandParameter = nameof(Tables)
        };
        newGroup.Click += AddNewItemGroup;


        import.Items.Add(importCSVMenuItem);
        import.Items.Add(importJSONMenuItem);
        import.Items.Add(new Separator());
        import.Items.Add(importSQLMenuItem);


        createNew.Items.Add(newTableItem);
        createNew.Items.Add(newViewItem);
        createNew.Items.Add(newFunctionProcedureItem);
        createNew.Items.Add(newMaterializedViewItem);
        createNew.Items.Add(new Separator());
        createNew.Items.Add(newGroup);


        MenuItem copyName = new MenuItem().SetLocalizedHeader("Copy_name");
        copyName.CommandParameter = column;
        copyName.Click += CopyColumnName;

        MenuItem copyType = new MenuItem().SetLocalizedHeader("Copy_type");
        copyType.CommandParameter = column;
        copyType.Click += CopyColumnType;

        MenuItem deleteColumn = new MenuItem()
        {
            Header = Localized("Delete")
        };
        deleteColumn.CommandParameter = column;
        deleteColumn.Click += DeleteColumnClick;

        MenuItem collapseColumns = new MenuItem().SetLocalizedHeader("Collapse_columns");
        collapseColumns.CommandParameter = column;
        collapseColumns.Click += CollapseColumnsClick;


        if (DocumentViewPolicy.For(DatabaseSv?.database) != null)
        {
            AddDocumentModeItems(menu, parentItem);
        }
        else
        {
            menu.Items.Add(openStructure);
        }
        menu.Items.Add(new Separator());
        menu.Items.Add(openItemOverview);
        menu.Items.Add(CreateShowDiagramMenuItem());
        menu.Items.Add(import);
        menu.Items.Add(createNew);
        menu.Items.Add(new Separator());
        menu.Items.Add(collapseColumns);
        menu.Items.Add(new Separator());
        menu.Items.Add(copyName);
        menu.Items.Add(copyType);
        menu.Items.Add(new Separator());
        menu.Items.Add(deleteColumn);

        OpenItemTreeContextMenu(menu);
    }

    /// <summary>
    /// Collapses the parent item's column list; the column entries stay in the model and only the
    /// expanded state changes.
    /// </summary>
    private void CollapseColumnsClick(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem menuItem && menuItem.CommandParameter is SQLItemColumn column)
        {
            column.ParentItem.IsColumnExpanded = false;
        }
    }

    /// <summary>
    /// Multi-copy applies only when more than one entry is selected and the right-clicked column is
    /// one of them; otherwise only this column's name is copied.
    /// </summary>
    private void CopyColumnName(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { CommandParameter: SQLItemColumn column })
        {
            return;
        }

        var selected = GetSelectedTreeItemsInOrder();
        if (selected.Count > 1 && IsColumnHeaderSelected(column))
        {
            // In a mixed selection every selected entry contributes its display name, one per
            // line, so tables, groups and sections are copied along with the columns.
            if (IsMixedColumnSelection(selected))
            {
                var lines = selected
                    .Select(tv => RawDisplayNameFromTreeHeader(tv.Header))
                    .Where(s => !string.IsNullOrEmpty(s))
                    .ToList();
                SystemService.TrySaveToClipboard(string.Join(Environment.NewLine, lines!));
                return;
            }

            var parent = column.ParentItem;
            if (parent == null)
            {
                SystemService.TrySaveToClipboard(column.Name);
                return;
            }

            // In a selection of columns only, just the columns sharing the clicked column's parent
            // are copied, one per line. Example: users.id, users.name and orders.total selected,
            // right-click on id gives "id" and "name" on two lines.
            var sameParent = selected
                .Where(tv => tv.Header is SQLItemColumn c && c.ParentItem == parent)
                .Select(tv => ((SQLItemColumn)tv.Header!).Name)
                .Where(s => !string.IsNullOrEmpty(s))
                .ToList();
            SystemService.TrySaveToClipboard(sameParent.Count > 0
                ? string.Join(Environment.NewLine, sameParent)
                : column.Name);
            return;
        }

        SystemService.TrySaveToClipboard(column.Name);
    }

    /// <summary>
    /// Follows the same rules as CopyColumnName, but copies ColumnTypeDisplay, and a mixed
    /// selection skips non-column entries and falls back to this column's type when none remain.
    /// </summary>
    private void CopyColumnType(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { CommandParameter: SQLItemColumn column })
        {
            return;
        }

        var selected = GetSelectedTreeItemsInOrder();
        if (selected.Count > 1 && IsColumnHeaderSelected(column))
        {
            if (IsMixedColumnSelection(selected))
            {
                var lines = selected
                    .Where(tv => tv.Header is SQLItemColumn)
                    .Select(tv => ((SQLItemColumn)tv.Header!).ColumnTypeDisplay)
                    .Where(s => !string.IsNullOrEmpty(s))
                    .ToList();
                SystemService.TrySaveToClipboard(lines.Count > 0 ? string.Join(Environment.NewLine, lines) : column.ColumnTypeDisplay);
                return;
            }

            var parent = column.ParentItem;
            if (parent == null)
            {
                SystemService.TrySaveToClipboard(column.ColumnTypeDisplay);
                return;
            }

            var sameParent = selected
                .Where(tv => tv.Header is SQLItemColumn c && c.ParentItem == parent)
                .Select(tv => ((SQLItemColumn)tv.Header!).ColumnTypeDisplay)
                .Where(s => !string.IsNullOrEmpty(s))
                .ToList();
            SystemService.TrySaveToClipboard(sameParent.Count > 0
                ? string.Join(Environment.NewLine, sameParent)
                : column.ColumnTypeDisplay);
            return;
        }

        SystemService.TrySaveToClipboard(column.ColumnTypeDisplay);
    }

    /// <summary>
    /// A column that is only a pending insert is dropped from the pending inserts and from Columns,
    /// leaving nothing to run; an existing column is marked WillDelete and recorded as a pending
    /// structure update, so it stays in the tree marked for deletion. Both cases then refresh the
    /// view, record an undo entry and notify listeners.
    /// </summary>
    private void DeleteColumnClick(object sender, RoutedEventArgs e)
    {
        if (DatabaseSv == null)
        {
            return;
        }

        if (sender is MenuItem menuItem
            && menuItem.CommandParameter is SQLItemColumn column)
        {
            SQLItem? parentItem = column.ParentItem;
            RowInterface? row = column.Row;
            if (parentItem == null || row == null)
            {
                return;
            }

            bool isRemoveInsert = false;
            if (row.WillInsert)
            {
                parentItem.RemoveInsertRow(RowType.Structure, row);
                parentItem.Columns.Remove(column);
                isRemoveInsert = true;
            }
            else
            {
                row.WillDelete = true;
                parentItem.AddUpdateRow(RowType.Structure, row);
            }
            parentItem.NotifyColumnsChanged();
            Items.Refresh();
            ValidateControlsHandler?.Invoke(this, null);
            // The undo entry records the single structure row under ActionType.Delete, whichever
            // of the two branches ran.
            DatabaseSv.AddUndoStack(parentItem, RowType.Structure, new List<RowInterface>() { row }, null, new List<int>(), ActionType.Delete);
            AfterTreeColumnStructureChanged?.Invoke(parentItem, row, isRemoveInsert);
        }
    }

    /// <summary>
    /// Builds the select statement through the driver's SelectQuery, passing 0 and 100 and the
    /// app's default table ordering. Items whose metadata is not loaded yet get it first on
    /// DatabaseSv.Queue, and copyScript is then run through Dispatcher.Invoke on this control's
    /// dispatcher thread, where the clipboard and toast calls belong.
    /// </summary>
    private void CopyScriptAsTop100(object sender, RoutedEventArgs e)
    {
        if (DatabaseSv?.database is DatabaseInterface database)
        {
            if (ItemForAction() is SQLItem item)
            {
                Action copyScript = () =>
                {
                    var queryParams = DatabaseSv.database?.SelectQuery(item, new(), 0, 100, "", "", false, AppDelegate.AppSetting.DefaultTableOrderBy);
                    // A driver that returns no query or a blank statement gets a "Not support!"
                    // warning instead of an empty clipboard.
                    if (queryParams is null || string.IsNullOrWhiteSpace(queryParams.Raw))
                    {
                        Alert.ShowInMain("Not support!", "Warning");
                        return;
                    }
                    SystemService.TrySaveToClipboard(queryParams.Raw);
                    ToastInAppService.Shared.ShowToast("Copy select", $"{item.Name} select statement is copied!", NotificationState.Ok, DatabaseSv.DatabaseConnection());
                    return;
                };
                if (item.MetaLoaded)
                {
                    copyScript();
                }
                else
                {
                    DatabaseSv.Queue.Enqueue(() =>
                    {
                        DatabaseSv.LoadTableMetaData(item);
                        Dispatcher.Invoke(copyScript);
                    });
                }
            }
        }
    }

    /// <summary>
    /// When the driver returns several statements only the first is copied; an empty list shows the
    /// warning.
    /// </summary>
    private void CopyScriptAsTruncate(object sender, RoutedEventArgs e)
    {
        if (DatabaseSv?.database is DatabaseInterface database)
        {
            if (ItemForAction() is SQLItem item)
            {
                List<string> querySelect = database.TruncateItemQuery(item);
                if (querySelect.Count > 0)
                {
                    SystemService.TrySaveToClipboard(querySelect[0]);
                    ToastInAppService.Shared.ShowToast("Copy truncate", $"{item.Name} truncate statement is copied!", NotificationState.Ok, DatabaseSv.DatabaseConnection());
                    return;
                }

                Alert.ShowInMain("Not support!", "Warning");
            }
        }
    }

    /// <summary>
    /// Uses the driver's delete statement with false as its flag and copies only the first
    /// statement.
    /// </summary>
    private void CopyScriptAsDrop(object sender, RoutedEventArgs e)
    {
        if (this.DatabaseSv?.database is DatabaseInterface database)
        {
            if (ItemForAction() is SQLItem item)
            {
                List<string> querySelect = database.DeleteItemQuery(item, false);
                if (querySelect.Count > 0)
                {
                    SystemService.TrySaveToClipboard(querySelect[0]);
                    ToastInAppService.Shared.ShowToast("Copy drop", $"{item.Name} drop statement is copied!", NotificationState.Ok, DatabaseSv.DatabaseConnection());
                    return;
                }

                Alert.ShowInMain("Not support!", "Warning");
            }
        }
    }

    /// <summary>
    /// The definition is always fetched on the queue; the first result row is converted by
    /// DatabaseHelper, and both the clipboard write and the warning go back through
    /// Dispatcher.Invoke.
    /// </summary>
    private void CopyScriptAsCreation(object sender, RoutedEventArgs e)
    {
        if (this.DatabaseSv?.database is DatabaseInterface database)
        {
            if (ItemForAction() is SQLItem item)
            {
                DatabaseSv.Queue.Enqueue(() =>
                {
                    QueryResultInterface result = DatabaseSv.FetchItemDefinition(item);
                    if (result.Rows.Count > 0)
                    {
                        var creation = DatabaseHelper.GetItemDefinition(result.Rows[0]);
                        Dispatcher.Invoke(() =>
                        {
                            SystemService.TrySaveToClipboard(creation);
                            ToastInAppService.Shared.ShowToast("Copy creation", $"{item.Name} creation statement is copied!", NotificationState.Ok, DatabaseSv.DatabaseConnection());
                        });
                    }
                    else
                    {
                        Dispatcher.Invoke(() => { Alert.ShowInMain("Not support!", "Warning"); });
                    }
                });
            }
        }
    }

    /// <summary>
    /// Each name gets a leading comma and the outer commas are trimmed at the end. Example: [users,
    /// orders] builds ",users,orders" and copies "users,orders". Unlike dragging, this uses Name
    /// and adds no quoting.
    /// </summary>
    private void CopyItemName(object sender, RoutedEventArgs e)
    {
        var items = ItemsForActions();
        if (items.Count == 0)
        {
            return;
        }

        var names = "";
        foreach (var item in items)
        {
            names += "," + item.Name;
        }
        SystemService.TrySaveToClipboard(names.Trim(','));
    }

    /// <summary>
    /// Favorites are keyed as "database.schema.name"; for example database app, schema public and
    /// table users give "app.public.users". An item is unpinned only when it is marked favorite and
    /// its key is present; otherwise it is added as "pinned". The host then refilters, the view
    /// refreshes and the connection is saved.
    /// </summary>
    private void PinItem(object sender, RoutedEventArgs e)
    {
        if (DatabaseSv == null)
        {
            return;
        }

        if (DatabaseSv.connection.Favorites == null)
        {
            DatabaseSv.connection.Favorites = new();
        }

        var items = ItemsForActions();
        foreach (var item in items)
        {
            var fullName = DatabaseSv.DatabaseName + "." + item.Schema + "." + item.Name;
            if (item.IsFavorite == true && DatabaseSv.connection.Favorites.ContainsKey(fullName))
            {
                DatabaseSv.connection.Favorites.Remove(fullName);
                item.IsFavorite = false;
            }
            else
            {
                DatabaseSv.connection.Favorites.Add(fullName, "pinned");
                item.IsFavorite = true;
            }
        }

        FilterItemsHandler?.Invoke(sender, e);
        this.Items.Refresh();
        DatabaseSv.connection.Save();
    }

    /// <summary>
    /// Works on ClickedItem only; MongoDB connections get a "Coming soon" message. The export
    /// window and its progress window both get this control's window as owner, and the export
    /// window opens modally.
    /// </summary>
    private void ExportSingleTable(object sender, RoutedEventArgs e)
    {
        if (DatabaseSv?.database != null)
        {
            if (DatabaseSv.database.Driver() == SQLDriver.MongoDB)
            {
                Alert.ShowInMain("Coming soon!!!", "Warning");
                return;
            }
            if (ClickedItem is SQLItem item)
            {
                new ExportTableWindow(item, DatabaseSv)
                {
                    Owner = Window.GetWindow(this),
                    ProgressBar =
                    {
                        Owner = Window.GetWindow(this),
                    }
                }.ShowDialog();
            }
        }
    }

    /// <summary>
    /// Exports the right-click targets from ItemsForActions, which is either the selection or only
    /// the clicked item.
    /// </summary>
    public void ExportTables()
    {
        if (DatabaseSv?.database != null)
        {
            if (DatabaseSv.database.Driver() == SQLDriver.MongoDB)
            {
                Alert.ShowInMain("Coming soon!!!", "Warning");
                return;
            }
            var items = ItemsForActions();
            new ExportWindow(DatabaseSv, items)
            {
                Owner = Window.GetWindow(this),
                ProgressBar =
                {
                    Owner = Window.GetWindow(this),
                }
            }.ShowDialog();
        }
    }

    void ExportTables(object sender, RoutedEventArgs e)
    {
        this.ExportTables();
    }

    /// <summary>
    /// The target table is chosen in this order: an SQLItem in the menu entry's CommandParameter
    /// (column menus), then sender itself when it is an SQLItem, then ClickedItem, which may be
    /// null. A schema must be available, and MongoDB and ElasticSearch get a "Coming soon" message
    /// instead.
    /// </summary>
    public void ImportCSV(object sender)
    {
        if (DatabaseSv?.database != null)
        {
            if (DatabaseSv.database.Driver() == SQLDriver.MongoDB
                || DatabaseSv.database.Driver() == SQLDriver.ElasticSearch)
            {
                Alert.ShowInMain("Coming soon!!!", "Warning");
                return;
            }

            if (SelectedSchema?.Invoke() is string schema)
            {
                var item = ClickedItem as SQLItem;
                if (sender is MenuItem menuItem
                    && menuItem.CommandParameter is SQLItem selected)
                {
                    item = selected;
                }
                else if (sender is SQLItem sqlItem)
                {
                    item = sqlItem;
                }
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*";
                // A cancelled dialog or a blank file name ends the import silently; a path that no
                // longer exists shows a localized error.
                if (openFileDialog.ShowDialog() == true && string.IsNullOrWhiteSpace(openFileDialog.FileName) == false)
                {
                    var filePath = Path.GetFullPath(openFileDialog.FileName);
                    if (File.Exists(filePath))
                    {
                        new ImportCsvWindow(DatabaseSv, filePath, item, schema)
                        {
                            Owner = Window.GetWindow(this),
                            ProgressBar = {
                                Owner = Window.GetWindow(this),
                            }
                        }.ShowDialog();
                    }
                    else
                    {
                        Alert.ShowInMain(Localized("File_path_not_exist"), Localized("Error"));
                    }
                }
            }
        }
    }

    public void ImportCSV(object sender, RoutedEventArgs e)
    {
        ImportCSV(sender);
    }

    /// <summary>
    /// Same target rules, schema check and driver limits as ImportCSV, but it filters for JSON
    /// files and opens the JSON import window.
    /// </summary>
    public void ImportJSON(object sender)
    {
        if (DatabaseSv?.database != null)
        {
            if (DatabaseSv.database.Driver() == SQLDriver.MongoDB
                || DatabaseSv.database.Driver() == SQLDriver.ElasticSearch)
            {
                Alert.ShowInMain("Coming soon!!!", "Warning");
                return;
            }

            if (SelectedSchema?.Invoke() is string schema)
            {
                var item = ClickedItem as SQLItem;
                if (sender is MenuItem menuItem
                    && menuItem.CommandParameter is SQLItem selected)
                {
                    item = selected;
                }
                else if (sender is SQLItem sqlItem)
                {
                    item = sqlItem;
                }
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*";
                if (openFileDialog.ShowDialog() == true && string.IsNullOrWhiteSpace(openFileDialog.FileName) == false)
                {
                    var filePath = Path.GetFullPath(openFileDialog.FileName);
                    if (File.Exists(filePath))
                    {
                        new ImportJSONWindow(DatabaseSv, filePath, item, schema)
                        {
                            Owner = Window.GetWindow(this),
                            ProgressBar = {
                                Owner = Window.GetWindow(this),
                            }
                        }.ShowDialog();
                    }
                    else
                    {
                        Alert.ShowInMain(Localized("File_path_not_exist"), Localized("Error"));
                    }
                }
            }
        }
    }

    public void ImportJSON(object sender, RoutedEventArgs e)
    {
        ImportJSON(sender);
    }

    /// <summary>
    /// A SQL dump import needs no target item or schema, only the service; the file filter also
    /// accepts .gz files.
    /// </summary>
    public void ImportSQL()
    {
        if (DatabaseSv == null)
        {
            return;
        }

        // The null-conditional calls let a service without a database skip this check and go on to
        // the file dialog.
        if (DatabaseSv.database?.Driver() == SQLDriver.MongoDB
            || DatabaseSv.database?.Driver() == SQLDriver.ElasticSearch)
        {
            Alert.ShowInMain("Coming soon!!!", "Warning");
            return;
        }

        OpenFileDialog openFileDialog = new OpenFileDialog();
        openFileDialog.Filter = "SQL files (*.sql;*.gz)|*.sql;*.gz|Txt files (*.txt)|*.txt|All files (*.*)|*.*";
        if (openFileDialog.ShowDialog() == true && string.IsNullOrWhiteSpace(openFileDialog.FileName) == false)
        {
            var filePath = Path.GetFullPath(openFileDialog.FileName);
            if (File.Exists(filePath))
            {
                new ImportSQLWindow(DatabaseSv, filePath)
                {
                    Owner = Window.GetWindow(this),
                    ProgressBar = {
                        Owner = Window.GetWindow(this),
                    }
                }.ShowDialog();
            }
            else
            {
                Alert.ShowInMain(Localized("File_path_not_exist"), Localized("Error"));
            }
        }
    }

    public void ImportSQL(object sender, RoutedEventArgs e)
    {
        ImportSQL();
    }

    /// <summary>
    /// These four handlers pass the clicked menu entry and event args through unchanged to the
    /// host's add-new events.
    /// </summary>
    void NewTableItemClick(object sender, RoutedEventArgs e)
    {
        AddNewTable?.Invoke(sender, e);
    }

    void NewViewItemClick(object sender, RoutedEventArgs e)
    {
        AddNewView?.Invoke(sender, e);
    }

    void NewFunctionItemClick(object sender, RoutedEventArgs e)
    {
        AddNewFunction?.Invoke(sender, e);
    }

    void NewMaterializedViewItemClick(object sender, RoutedEventArgs e)
    {
        AddNewMaterializedView?.Invoke(sender, e);
    }

    /// <summary>
    /// The section name comes from CommandParameter; a new group bound to this connection and
    /// database is handed to the modal editor. Refiltering and refreshing run after the dialog
    /// closes, whether or not the group was saved.
    /// </summary>
    public void AddNewItemGroup(object sender, RoutedEventArgs e)
    {
        if (DatabaseSv == null)
        {
            return;
        }

        if (sender is MenuItem menuItem && menuItem.CommandParameter is string section)
        {
            var window = new ItemGroupWindow()
            {
                Owner = Window.GetWindow(this),
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            window.SetData(new SQLItemGroup(DatabaseSv.connection, DatabaseSv.DatabaseName, section));
            window.ShowDialog();
            FilterItemsHandler?.Invoke(sender, e);
            this.Items.Refresh();
        }
    }

    /// <summary>
    /// Edits the group object carried by the menu entry in place, then refilters and refreshes like
    /// AddNewItemGroup.
    /// </summary>
    void EditItemGroup(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem menuItem && menuItem.CommandParameter is SQLItemGroup group)
        {
            var window = new ItemGroupWindow()
            {
                Owner = Window.GetWindow(this),
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            window.SetData(group);
            window.ShowDialog();
            FilterItemsHandler?.Invoke(sender, e);
            this.Items.Refresh();
        }
    }

    /// <summary>
    /// Deletes the group by its ID through the connection without asking for confirmation, then
    /// refilters so the tree loses the group.
    /// </summary>
    void DeleteItemGroup(object sender, RoutedEventArgs e)
    {
        if (DatabaseSv == null)
        {
            return;
        }

        if (sender is MenuItem menuItem && menuItem.CommandParameter is SQLItemGroup group)
        {
            DatabaseSv.connection.DeleteItemGroupByID(group.ID);
            FilterItemsHandler?.Invoke(sender, e);
            this.Items.Refresh();
        }
    }

    /// <summary>
    /// The service is captured before the modal dialog. After it closes, the clone goes ahead only
    /// if that same service is still current and running, the item still belongs to its database
    /// and table list, and the item is not marked for deletion, because the connection or the lists
    /// may change while the dialog is open.
    /// </summary>
    public void CloneTable(object sender, RoutedEventArgs e)
    {
        if (DatabaseSv == null)
        {
            return;
        }

        var clickedItem = this.ClickedItem;
        if (clickedItem is SQLItem item)
        {
            if (item.Database is CloneUnsupportedInterface)
            {
                Alert.ShowInMain(Localized("This_feature_is_not_available_for_this_driver"), Localized("Warning"));
                return;
            }

            var capturedSv = DatabaseSv;

            var cloneWindow = new TableCloneWindow(() => LoadCloneMetadataAsync(item))
            {
                Owner = Window.GetWindow(this),
                Title = string.Format(Localized("Clone_table_name"), item.Name)
            };
            // The proposed clone name adds "_clone" to the source name, so users becomes
            // users_clone.
            cloneWindow.CloneNameTb.Text = item.Name + "_clone";
            cloneWindow.ShowDialog();

            if (cloneWindow.IsOk)
            {
                if (capturedSv.IsShutdown || capturedSv != DatabaseSv || item.Database != capturedSv.database
                    || capturedSv.Tables.Contains(item) == false || item.WillDelete)
                {
                    return;
                }

                item.MakeClone(true, cloneWindow.DuplicateDataCheckbox.IsChecked ?? false, cloneWindow.CloneNameTb.Text);
                ValidateControlsHandler?.Invoke(this, null);
                // The clone is recorded with ActionType.Clone on the captured service, the same
                // one that the checks above confirmed.
                capturedSv.AddUndoStack(item, ActionType.Clone);
            }
        }
    }

    /// <summary>
    /// Loader passed to the clone window; it does work only for PostgreSQL items. The structure is
    /// fetched only when nothing is cached yet, and item info is fetched every time. Any exception
    /// is swallowed so the clone window can go on without the extra metadata.
    /// </summary>
    private async Task LoadCloneMetadataAsync(SQLItem item)
    {
        var capturedSv = DatabaseSv;
        if (capturedSv is null || item.Database is not PGDatabase)
        {
            return;
        }

        try
        {
            await capturedSv.Queue.Enqueue(() =>
            {
                // These conditions are checked again inside the queued work, because it may run
                // after the connection has closed or the database has changed.
                if (capturedSv.IsShutdown || capturedSv.IsDisconnected || item.Database != capturedSv.database)
                {
                    return;
                }

                if (item.CachedStructureResult == null && item.CachedStructure.Count == 0)
                {
                    var structureResult = capturedSv.FetchStructure(item);
                    if (structureResult.Status == QueryStatus.Ok)
                    {
                        item.CachedStructureResult = structureResult;
                        item.CachedStructure = structureResult.Rows;
                        item.IsColumnLoaded = true;
                    }
                }

                capturedSv.FetchItemInfo(item);
            });
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The confirmation callback calls ItemsForActions when it runs, marks each target with the
    /// truncate flags chosen in the window, and records one undo entry for all of them.
    /// </summary>
    private void TruncateItemsClick(object sender, RoutedEventArgs e)
    {
        if (DatabaseSv?.database == null)
        {
            return;
        }

        if (DatabaseSv.database is TruncateUnsupportedInterface)
        {
            Alert.ShowInMain(Localized("This_feature_is_not_available_for_this_driver"), Localized("Warning"));
            return;
        }

        TruncateValidationWindow validationWindow = new TruncateValidationWindow((isRestartIdentity, isCascade) =>
        {
            var items = ItemsForActions();
            foreach (var item in items)
            {
                item.WillTruncate = true;
                item.WillRestartIdentity = isRestartIdentity;
                item.WillCascade = isCascade;
            }
            this.Items.Refresh();
            ValidateControlsHandler?.Invoke(this, null);
            DatabaseSv.AddUndoStack(items, ActionType.Truncate);
        })
        {
            Owner = Window.GetWindow(this)
        };

        // Each option is enabled only when the driver supports it. Drivers that disable
        // foreign-key checks reuse the cascade checkbox under a "Disable foreign key check" label
        // with a risk note.
        validationWindow.RestartIdentity.IsEnabled = DatabaseSv.database.CanRestartIdentityOnTruncate;
        validationWindow.Cascade.IsEnabled = DatabaseSv.database.CanCascadeOnTruncate;
        if (DatabaseSv.database.ShouldDisableForeignKeyCheck)
        {
            validationWindow.Cascade.SetResourceReference(ContentControl.ContentProperty, "Disable_foreign_key_check");
            validationWindow.CascadeDescription.SetLocalizedText("May_present_risks_of_damaging");
        }
        validationWindow.ShowDialog();
    }

    /// <summary>
    /// Only a target list containing a table, view or materialized view opens the confirmation
    /// window with the driver's foreign-key and cascade options; functions and sequences alone are
    /// marked for deletion at once.
    /// </summary>
    private void DeleteItemsClick(object sender, RoutedEventArgs e)
    {
        if (DatabaseSv?.database == null)
        {
            return;
        }

        var items = ItemsForActions();
        if (IsContainingTableOrView(items))
        {
            DeleteItemValidationWindow deleteConfirmationWindow = new DeleteItemValidationWindow(DatabaseSv.database.CanIgnoreForeignKeyOnDelete, DatabaseSv.database.CanCascadeOnDelete, (ignoreForeignKeyCheck, cascade) =>
            {
                DeleteItems(items, ignoreForeignKeyCheck, cascade);
            })
            {
                Owner = Window.GetWindow(this)
            };
            deleteConfirmationWindow.ShowDialog();
        }
        else
        {
            DeleteItems(items, false, false);
        }
    }

    /// <summary>
    /// Items that exist only as pending inserts are removed from the service's lists by lowercase
    /// type: "table" or "view", "function" or "procedure", or "sequence". Their tabs are cleaned up
    /// either way, even when the type is in none of these lists. Every other item is marked
    /// WillDelete along with the chosen foreign-key and cascade flags.
    /// </summary>
    private void DeleteItems(List<SQLItem> items, bool ignoreForeignKey, bool cascade)
    {
        if (DatabaseSv?.database == null)
        {
            return;
        }

        if (items.Count == 0)
        {
            return;
        }

        foreach (var item in items)
        {
            if (item.WillInsert)
            {
                if (new List<string>() { "table", "view" }.Contains(item.Type.ToLower()))
                {
                    DatabaseSv.RemoveTable(item);
                }
                if (new List<string>() { "function", "procedure" }.Contains(item.Type.ToLower()))
                {
                    DatabaseSv.RemoveFunction(item);
                }
                if (item.Type.ToLower() == "sequence")
                {
                    DatabaseSv.RemoveSequence(item);
                }
                CleanUpTabHandler?.Invoke(item, null!);
                continue;
            }
            item.WillDelete = true;
            item.WillIgnoreForeignKey = ignoreForeignKey;
            item.WillCascade = cascade;
        }
        this.Items.Refresh();

        ValidateControlsHandler?.Invoke(this, null);
        // The undo entry lists every item passed in, including pending inserts that were removed
        // outright above.
        DatabaseSv.AddUndoStack(items, ActionType.Delete);
    }

    #endregion

    /// <summary>
    /// Replaces the selection with the given items, first clearing the bound collection, the base
    /// selection and every section flag. The base class then selects containers whose header is an
    /// SQLItem with a matching Name, so items from different sections that share a name are both
    /// selected.
    /// </summary>
    public void SelectItems(List<SQLItem> items)
    {
        ItemTreeSelectedItems.Clear();
        DeselectAllItems();

        foreach (var item in Tables.Members.Concat(Functions.Members).Concat(Sequences.Members))
        {
            if (item is SQLItem sql)
            {
                sql.IsSelected = false;
            }
        }
        foreach (var item in items)
        {
            // Null entries in the list are skipped and do not count toward the selection.
            if (item != null)
            {
                SQLItem item1 = item;
                item1.IsSelected = true;

                ItemTreeSelectedItems.Add(item1);
            }
        }

        var obs = ItemTreeSelectedItems.Cast<object>().ToList();

        // Names rather than references are compared, so the predicate also matches header objects
        // that are different instances of the same named item.
        List<string> ids = this.ItemTreeSelectedItems.Select(o => o.Name).ToList();
        base.SelectItems(obs, obj =>
        {
            if (obj is SQLItem item1 && ids.Contains(item1.Name))
            {
                return true;
            }
            return false;
        });
    }
}
