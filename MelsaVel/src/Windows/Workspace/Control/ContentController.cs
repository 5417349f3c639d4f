/*
 * Hosts one pane's tabs and acts as their switchboard. It builds table, view, function, sequence,
 * overview and query tabs, wires each tab's events onto the pane's own events so the workspace
 * subscribes once per pane, and sends workspace commands either to the selected tab or to every
 * tab. ContentTabSelectionChanged is the hub for selection: it records back/forward history, loads
 * item tabs lazily and raises the title, switch and validation events. Closing comes in two kinds.
 * CloseTabItem lets a query tab ask to save and reports an emptied pane, while RemoveTab,
 * CloseContent and CleanUpForRemoval drop tabs without asking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;
using MelsaVel.Source.Models.WorkspaceCache;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// One pane of the workspace's split view: a tab strip (ContentWrapPanel) of table, view,
    /// function, sequence, overview and query tabs, with the pane's close button, back/forward
    /// buttons over the tab history and its "split right" button. The split view forwards its
    /// commands to the selected pane.
    /// </summary>
    public class ContentController : UserControl
    {
        /// <summary>
        /// Width of every button made by ChromeButton.
        /// </summary>
        private const double ChromeButtonWidth = 30;

        /// <summary>
        /// OnContentGotFocus passes UUID and is raised when the pane is clicked or takes keyboard
        /// focus.
        /// </summary>
        public delegate void ContentGotFocusEventHandler(string uuid);
        public delegate void ContentSplitViewEventHandler(ContentController controller, SplitViewOpenParam param);
        public delegate void ContentControllerEventHandler(ContentController controller);

        /// <summary>
        /// Most of these events re-raise events of the tabs and their grids (see CreateItemTab,
        /// OpenItemOverview and WireQuery). CleanUpForRemoval sets every one of them to null.
        /// </summary>
        public event ContentGotFocusEventHandler OnContentGotFocus;
        public event EventHandler SelectedItemClosed;
        public event SelectedRowsEventHandler ContentRowsChanged;
        public event EventHandler ValidateActionControls;
        public event EventHandler BuildTitle;
        public event EventHandler CustomQuerySave;
        public event EventHandler OpenRowDetailHandler;
        public event EventHandler OverviewOpenItemEvent;
        public event WorkspaceSplitViewController.ContentTabOnSwitchTabEventHandler OnSwitchTab;
        public event ContentSplitViewEventHandler OnAddSplitView;
        public event ContentControllerEventHandler OnCloseSplitView;
        public event ContentControllerEventHandler OnTabsEmpty;
        public event WorkspaceSplitViewController.ForeignKeyEventHandler OpenForeignKeyEvent;
        public event Action OnOpenItemOverview;

        /// <summary>
        /// Identifies this pane in OnContentGotFocus.
        /// </summary>
        public readonly string UUID;
        public readonly DatabaseService DatabaseSv;
        public readonly TabControl ContentTab;

        /// <summary>
        /// Made by ChromeButton, so none of them can take keyboard focus.
        /// </summary>
        private readonly Button CloseBtn;
        private readonly Button BackBtn;
        private readonly Button ForwardBtn;
        private readonly Button SplitViewBtn;
        private readonly Border SelectionBorder;

        /// <summary>The tabs selected before and after the current one, for back and forward.</summary>
        private readonly List<TabItem> BackHistory = new List<TabItem>();
        /// <summary>
        /// Filled only by UndoTab. It is cleared whenever a tab is selected other than by back or
        /// forward, and a closed tab is purged from both lists by RemoveTab.
        /// </summary>
        private readonly List<TabItem> ForwardHistory = new List<TabItem>();
        /// <summary>
        /// True only while SelectFromHistory changes the selection, so that
        /// ContentTabSelectionChanged neither pushes the previous tab onto BackHistory nor clears
        /// ForwardHistory.
        /// </summary>
        private bool NavigatingHistory;
        /// <summary>
        /// Set once by BeginTeardownForRemoval and never reset. It keeps CloseTabItem from raising
        /// OnTabsEmpty and makes a second teardown call do nothing.
        /// </summary>
        private bool isTearingDown;
        private bool isSelected;

        /// <summary>
        /// Builds the pane's visual tree in code. ContentTab and both chrome groups share one Grid
        /// cell, so the buttons lie over the tab strip.
        /// </summary>
        public ContentController(string uuid, DatabaseService databaseSv)
        {
            UUID = uuid;
            DatabaseSv = databaseSv;

            // BuildTabTemplate swaps the standard tab header row for a ContentWrapPanel.
            ContentTab = new TabControl
            {
                Padding = new Thickness(0),
                BorderThickness = new Thickness(0),
                Template = BuildTabTemplate()
            };
            // Every selection change goes through here: history, lazy loading and the title and
            // validation events all depend on this subscription.
            ContentTab.SelectionChanged += ContentTabSelectionChanged;

            CloseBtn = ChromeButton("×", Localizer.Localized("Close"));
            // The pane does not remove itself; whoever handles OnCloseSplitView decides.
            CloseBtn.Click += (o, e) => OnCloseSplitView?.Invoke(this);
            BackBtn = ChromeButton("‹", Localizer.Localized("Tab_back"));
            BackBtn.Click += (o, e) => UndoTab();
            ForwardBtn = ChromeButton("›", Localizer.Localized("Tab_forward"));
            ForwardBtn.Click += (o, e) => RedoTab();
            SplitViewBtn = ChromeButton("◫", Localizer.Localized("Split_right"));
            SplitViewBtn.Click += (o, e) => AddPaneRight();

            // Top-left group holding close, back and forward; SplitViewBtn is aligned top-right in
            // the same cell.
            var leftChrome = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top
            };
            leftChrome.Children.Add(CloseBtn);
            leftChrome.Children.Add(BackBtn);
            leftChrome.Children.Add(ForwardBtn);
            SplitViewBtn.HorizontalAlignment = HorizontalAlignment.Right;
            SplitViewBtn.VerticalAlignment = VerticalAlignment.Top;

            // The chrome sits over the tab strip; ContentWrapPanel keeps its first row clear of it
            // (HeaderChromeWidths).
            var root = new Grid();
            root.Children.Add(ContentTab);
            root.Children.Add(leftChrome);
            root.Children.Add(SplitViewBtn);

            SelectionBorder = new Border { BorderThickness = new Thickness(0, 1, 0, 0), Child = root };
            Content = SelectionBorder;

            // PreviewMouseDown tunnels from the root, so the pane reports focus even when a child
            // control handles the click itself.
            PreviewMouseDown += (o, e) => OnContentGotFocus?.Invoke(UUID);
            GotKeyboardFocus += (o, e) => OnContentGotFocus?.Invoke(UUID);
            AllowDrop = true;
            // Both history lists are empty here, so back and forward start disabled.
            UpdateNavigationButtons();
        }

        /// <summary>
        /// A DockPanel with the ContentWrapPanel docked on top as items host, so it receives the
        /// TabItems as its children. The ContentPresenter is the last child and fills the rest,
        /// because LastChildFill is on by default.
        /// </summary>
        private static ControlTemplate BuildTabTemplate()
        {
            var template = new ControlTemplate(typeof(TabControl));
            var dock = new FrameworkElementFactory(typeof(DockPanel));
            var panel = new FrameworkElementFactory(typeof(ContentWrapPanel));
            panel.SetValue(Panel.IsItemsHostProperty, true);
            panel.SetValue(DockPanel.DockProperty, Dock.Top);
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            // Binds the presenter to TabControl.SelectedContent, the content of the selected
            // TabItem.
            presenter.SetValue(ContentPresenter.ContentSourceProperty, "SelectedContent");
            dock.AppendChild(panel);
            dock.AppendChild(presenter);
            template.VisualTree = dock;
            return template;
        }

        /// <summary>
        /// Focusable false keeps keyboard focus in the tab content when a chrome button is clicked.
        /// The style is set as a resource reference, so it follows theme resource changes.
        /// </summary>
        private static Button ChromeButton(string text, string tooltip)
        {
            var button = new Button
            {
                Content = text,
                ToolTip = tooltip,
                Width = ChromeButtonWidth,
                Height = 26,
                Focusable = false
            };
            button.SetResourceReference(StyleProperty, "IconButtonStyle");
            return button;
        }

        #region Properties

        /// <summary>
        /// Any kind of tab, or null when the pane has none.
        /// </summary>
        public object SelectedItem => ContentTab.SelectedItem;

        /// <summary>The selected pane is the one the split view's commands go to.</summary>
        public bool IsSelected
        {
            get => isSelected;
            set
            {
                // A selected pane shows a one-pixel top border in the theme's selected-tab brush;
                // an unselected one keeps the border width but paints it transparent.
                isSelected = value;
                if (value)
                    SelectionBorder.SetResourceReference(Border.BorderBrushProperty, "AppTabSelectedBackgroundBrush");
                else
                    SelectionBorder.BorderBrush = Brushes.Transparent;
            }
        }

        /// <summary>False keeps every tab open (a foreign-key quick look shows exactly its tabs).</summary>
        public bool AllowTabClose { get; set; } = true;

        public Visibility CloseBtnVisibility => CloseBtn.Visibility;
        /// <summary>
        /// Reports BackBtn only; ApplyQuickLookForeignKeyChrome collapses back and forward
        /// together.
        /// </summary>
        public Visibility NavigationButtonsVisibility => BackBtn.Visibility;
        public Visibility SplitViewButtonVisibility => SplitViewBtn.Visibility;

        /// <summary>
        /// Evaluated lazily over Items. Loops that remove tabs take a ToList copy first, because
        /// removing from Items during enumeration would invalidate it.
        /// </summary>
        private IEnumerable<TabItem> Tabs => ContentTab.Items.OfType<TabItem>();

        #endregion

        #region Tabs

        /// <summary>
        /// Appends at the end and selects the new tab. The selection change pushes the tab that was
        /// selected before onto BackHistory and loads the new tab if it is an item tab.
        /// </summary>
        private void AddTab(TabItem tab)
        {
            ContentTab.Items.Add(tab);
            ContentTab.SelectedItem = tab;
        }

        private void ReplaceTab(TabItem old, TabItem tab)
        {
            // The index is read before removal. After RemoveTab the count is one less, and
            // Math.Min keeps the insert in range: old tab at index 2 of 3, count becomes 2, insert
            // at Min(2, 2) = 2, the end.
            int index = ContentTab.Items.IndexOf(old);
            RemoveTab(old);
            ContentTab.Items.Insert(Math.Min(index, ContentTab.Items.Count), tab);
            ContentTab.SelectedItem = tab;
        }

        private void RemoveTab(TabItem tab)
        {
            // Read before Items.Remove, since removing the selected tab moves the selection to
            // another one.
            bool wasSelected = ReferenceEquals(ContentTab.SelectedItem, tab);
            // Purging both lists means back and forward never return a closed tab.
            BackHistory.RemoveAll(t => ReferenceEquals(t, tab));
            ForwardHistory.RemoveAll(t => ReferenceEquals(t, tab));
            CleanUpTabItem(tab);
            ContentTab.Items.Remove(tab);
            if (wasSelected)
            {
                // Raised with the removed tab as sender, and only when that tab was the selected
                // one.
                SelectedItemClosed?.Invoke(tab, EventArgs.Empty);
            }
            // The history lists may have shrunk above.
            UpdateNavigationButtons();
        }

        /// <summary>
        /// Lets each tab release its own resources before it leaves Items; tab kinds not matched
        /// here get no clean-up.
        /// </summary>
        private static void CleanUpTabItem(TabItem tab)
        {
            switch (tab)
            {
                case ItemTabBase itemTab: itemTab.CleanUpForRemoval(); break;
                case ItemOverviewTab overviewTab: overviewTab.CleanUpForRemoval(); break;
                case CustomQueryTab queryTab: queryTab.CleanUpForRemoval(); break;
            }
        }

        /// <summary>
        /// A query tab asks to save its edits first; other tabs close at once. Closing the last
        /// tab closes the pane.
        /// </summary>
        private void CloseTabItem(TabItem tab)
        {
            // CloseCurrentTab passes null when nothing is selected, and a quick-look pane sets
            // AllowTabClose to false.
            if (!AllowTabClose || tab == null)
            {
                return;
            }
            if (tab is CustomQueryTab queryTab)
            {
                // False keeps the tab open. When it returns true, whatever edits remain are
                // discarded before the tab goes, so nothing later prompts about them.
                if (!queryTab.Controller.PrepareForClose())
                {
                    return;
                }
                queryTab.Controller.DiscardQueryChangesForClose();
            }
            RemoveTab(tab);
            // Closing the last tab by hand closes the pane; tabs removed otherwise leave it.
            if (ContentTab.Items.Count == 0 && !isTearingDown)
            {
                OnTabsEmpty?.Invoke(this);
            }
        }

        /// <summary>
        /// Matches by Type, Schema and Name, ignoring Oid, so a tab still finds its item after the
        /// list reloads as new objects. A null on either side never matches, not even null with
        /// null.
        /// </summary>
        private static bool SameItem(SQLItem a, SQLItem b)
        {
            if (a == null || b == null) return false;
            if (ReferenceEquals(a, b)) return true;
            return a.Type == b.Type && a.Schema == b.Schema && a.Name == b.Name;
        }

        /// <summary>
        /// Only ItemTabBase tabs are searched, so overview and query tabs never match.
        /// </summary>
        private TabItem FindItemTab(SQLItem item)
        {
            return Tabs.FirstOrDefault(tab => tab is ItemTabBase itemTab && SameItem(itemTab.Item, item));
        }

        private static bool IsTableLike(SQLItem item) =>
            item.Type == "table" || item.Type == "view" || item.Type == "materializedview";

        /// <summary>
        /// The kinds here must stay in step with CreateTabType, or LoadItem's reuse check compares
        /// against the wrong type. The default case takes "table" and any type not listed, so
        /// unknown types open as TableTab.
        /// </summary>
        private ItemTabBase CreateItemTab(SQLItem item, bool isRestoredFromCache)
        {
            ItemTabBase tab;
            switch (item.Type)
            {
                case "view":
                case "materializedview":
                    var viewTab = new ViewTab(item, DatabaseSv, isRestoredFromCache);
                    viewTab.TableData.OpenForeignKeyEvent += OpenForeignKeyEventHandler;
                    WireRowDetail(viewTab.TableData, viewTab.ViewStructure);
                    viewTab.CreationStatementChanged += (o, e) => ValidateActionControls?.Invoke(o, e);
                    tab = viewTab;
                    break;
                case "function":
                case "procedure":
                    var functionTab = new FunctionTab(item, DatabaseSv);
                    functionTab.Closed += sender => CloseTabItem(functionTab);
                    functionTab.CreationStatementChanged += (o, e) => ValidateActionControls?.Invoke(o, e);
                    tab = functionTab;
                    break;
                case "sequence":
                    var sequenceTab = new SequenceTab(item, DatabaseSv);
                    sequenceTab.DataChanged += (o, e) => ValidateActionControls?.Invoke(o, e);
                    tab = sequenceTab;
                    break;
                default:
                    var tableTab = new TableTab(item, DatabaseSv, isRestoredFromCache);
                    tableTab.TableData.OpenForeignKeyEvent += OpenForeignKeyEventHandler;
                    // A table tab passes its data, structure, index and check grids to
                    // WireRowDetail; a view tab passes only its data and structure grids.
                    WireRowDetail(tableTab.TableData, tableTab.TableStructure, tableTab.TableIndex, tableTab.TableCheck);
                    tableTab.PrimaryChanged += (o, e) => ValidateActionControls?.Invoke(o, e);
                    tableTab.TriggerChanged += (o, e) => ValidateActionControls?.Invoke(o, e);
                    tableTab.ChecksChanged += (o, e) => ValidateActionControls?.Invoke(o, e);
                    tab = tableTab;
                    break;
            }

            // Only tabs that are ItemTab get close, rename and row-change wiring here; the cases
            // above add each kind's own events.
            if (tab is ItemTab itemTab)
            {
                itemTab.Closed += sender => CloseTabItem(itemTab);
                itemTab.ItemNameChanged += (o, e) => BuildTitle?.Invoke(o, e);
                itemTab.RowChanged += (rows, columns, type, rowItem) => ContentRowsChanged?.Invoke(rows, columns, type, rowItem);
            }
            return tab;
        }

        /// <summary>A grid's "Manual input…" opens the workspace's row detail.</summary>
        private void WireRowDetail(params TableContentV4[] grids)
        {
            foreach (var grid in grids)
            {
                grid.OpenRowDetailHandler += (o, e) => OpenRowDetailHandler?.Invoke(o, e);
            }
        }

        /// <summary>
        /// Points an open tab at another item. SequenceTab is included here but not in
        /// LoadTabIfNeeded.
        /// </summary>
        private static void SetTabItem(TabItem tab, SQLItem item)
        {
            switch (tab)
            {
                case TableTab tableTab: tableTab.SetItem(item); break;
                case ViewTab viewTab: viewTab.SetItem(item); break;
                case FunctionTab functionTab: functionTab.SetItem(item); break;
                case SequenceTab sequenceTab: sequenceTab.SetItem(item); break;
            }
        }

        /// <summary>
        /// Called on every selection of an item tab and after page changes. Only table, view and
        /// function tabs are handled, and each one's LoadItemIfNeeded decides whether to fetch.
        /// </summary>
        private static void LoadTabIfNeeded(TabItem tab)
        {
            switch (tab)
            {
                case TableTab tableTab: tableTab.LoadItemIfNeeded(); break;
                case ViewTab viewTab: viewTab.LoadItemIfNeeded(); break;
                case FunctionTab functionTab: functionTab.LoadItemIfNeeded(); break;
            }
        }

        /// <summary>
        /// Shows the item: its open tab when there is one; else, unless a new tab is asked for,
        /// the selected tab of the same kind switches to it; else a new tab opens.
        /// </summary>
        public void LoadItem(SQLItem item, bool inNewTab, ItemTabCache? cache)
        {
            // An open tab of the item wins even when inNewTab is true; the item is never shown in
            // two tabs of one pane.
            var existing = FindItemTab(item);
            if (existing != null)
            {
                ContentTab.SelectedItem = existing;
                return;
            }

            var selected = ContentTab.SelectedItem as ItemTabBase;
            // The selected tab is reused only when no new tab is asked for, no cache is being
            // restored (a restored tab always gets its own tab) and its exact type is the one
            // CreateItemTab would build for the item.
            if (!inNewTab && cache == null && selected != null && selected.GetType() == CreateTabType(item))
            {
                // Supersedes any load still running for the previous item before the tab takes the
                // new one.
                selected.ForceSupersedeActiveLoad();
                SetTabItem(selected, item);
                LoadTabIfNeeded(selected);
                // The selection does not change here, so ContentTabSelectionChanged does not run;
                // the title and switch events are raised by hand instead.
                BuildTitle?.Invoke(selected, EventArgs.Empty);
                OnSwitchTab?.Invoke(selected);
                return;
            }

            // A cache means the tab is being restored from the workspace cache.
            var tab = CreateItemTab(item, cache != null);
            AddTab(tab);
            LoadTabIfNeeded(tab);
        }

        /// <summary>
        /// Mirrors the kind switch in CreateItemTab without building a tab.
        /// </summary>
        private static Type CreateTabType(SQLItem item)
        {
            switch (item.Type)
            {
                case "view":
                case "materializedview":
                    return typeof(ViewTab);
                case "function":
                case "procedure":
                    return typeof(FunctionTab);
                case "sequence":
                    return typeof(SequenceTab);
                default:
                    return typeof(TableTab);
            }
        }

        public void OpenItemStructure(SQLItem item)
        {
            // LoadItem may reuse the selected tab or open a new one, so the tab is looked up again
            // afterwards.
            LoadItem(item, false, null);
            if (FindItemTab(item) is ItemTab tab)
            {
                // Page 1, the same page ShowTableStructure selects; the page is then loaded if it
                // needs to be.
                tab.ChangeTab(1);
                LoadTabIfNeeded(tab);
            }
        }

        public void OpenItemDocumentMode(SQLItem item, int mode)
        {
            LoadItem(item, false, null);
            // Only a table tab takes a mode; for any other kind the item is just shown.
            if (FindItemTab(item) is TableTab tab)
            {
                tab.TrySelectMongoMode(mode);
            }
        }

        /// <summary>Opens the item in a new tab with the search's filter applied.</summary>
        public void OpenSearchInDatabaseResult(SQLItem item, AdvancedFilter filter)
        {
            // Unlike LoadItem, this never switches the selected tab to another item. An open tab
            // of the item is reused and is given the filter as well.
            var tab = FindItemTab(item);
            if (tab == null)
            {
                tab = CreateItemTab(item, false);
                AddTab(tab);
                LoadTabIfNeeded(tab);
            }
            else
            {
                ContentTab.SelectedItem = tab;
            }

            // Only table and view tabs take a filter.
            switch (tab)
            {
                case TableTab tableTab: tableTab.AddFilterIfNeeded(filter); break;
                case ViewTab viewTab: viewTab.AddFilterIfNeeded(filter); break;
            }
        }

        public void OpenItemOverview(string schema, bool force, OverviewTabCache? cache)
        {
            // One overview tab per schema; force reloads the one already open instead of opening a
            // second.
            var existing = Tabs.OfType<ItemOverviewTab>().FirstOrDefault(tab => tab.Schema == schema);
            if (existing != null)
            {
                ContentTab.SelectedItem = existing;
                if (force)
                {
                    existing.ReloadData();
                }
                return;
            }

            var overview = new ItemOverviewTab(DatabaseSv, schema);
            // The overview gets close and row-change wiring like an item tab, plus its item grid's
            // open-item and row-detail events.
            overview.Closed += sender => CloseTabItem(overview);
            overview.RowChanged += (rows, columns, type, rowItem) => ContentRowsChanged?.Invoke(rows, columns, type, rowItem);
            overview.Controller.ItemTable.OverviewOpenItemEvent += (o, e) => OverviewOpenItemEvent?.Invoke(o, e);
            WireRowDetail(overview.Controller.ItemTable);
            AddTab(overview);
            overview.LoadItemAsync(true);
            // Raised only when a new overview tab was made, not when an open one is reselected.
            OnOpenItemOverview?.Invoke();
        }

        /// <summary>
        /// A query tab for <paramref name="data"/>: a saved query (Query), a restored editor tab
        /// (EditorTabCache), some SQL text (string), or nothing for an empty editor.
        /// </summary>
        public CustomQueryTab AddCustomQueryTab(object data, bool execute)
        {
            // Numbers the new tab by counting the query tabs already open: with two open, the new
            // tab gets 3.
            int index = Tabs.OfType<CustomQueryTab>().Count() + 1;
            var tab = new CustomQueryTab(DatabaseSv, index);
            // Splitting right from an editor always opens an empty editor, not a copy of this
            // query.
            tab.OnOpenSplitRight += (o, e) => OnAddSplitView?.Invoke(this, new SplitViewOpenEditor());
            tab.MouseDown += (o, e) =>
            {
                // A middle click goes through CloseTabItem, so unsaved edits are still asked
                // about.
                if (e.ChangedButton == MouseButton.Middle) CloseTabItem(tab);
            };
            // Wired before LoadData and any run, so result grids created while loading or running
            // already get the pane's handlers.
            WireQueries(tab.Controller);
            AddTab(tab);

            tab.Controller.LoadData(data);
            if (execute)
            {
                tab.Controller.CurrentQueryEditor().ExecuteAllQueries();
            }
            return tab;
        }

        private void WireQueries(CustomQueryController controller)
        {
            foreach (var query in controller.SplitView.Children.OfType<CustomQuery>())
            {
                WireQuery(controller, query);
            }
        }

        /// <summary>
        /// A query pane's events go where a table tab's go. Its result grids take the pane's
        /// handlers when they are made, so a pane is wired before it runs; a pane split off below
        /// it (added last) is wired at once.
        /// </summary>
        private void WireQuery(CustomQueryController controller, CustomQuery query)
        {
            // Assigned rather than added, so this pane's handler replaces any handler set before.
            query.OpenForeignKeyEvent = OpenForeignKeyEventHandler;
            query.SelectedItemClosed += (o, e) => SelectedItemClosed?.Invoke(o, e);
            query.RowChanged += (rows, columns, type, rowItem) => ContentRowsChanged?.Invoke(rows, columns, type, rowItem);
            query.ContentRowsChanged += (rows, columns, type, rowItem) => ContentRowsChanged?.Invoke(rows, columns, type, rowItem);
            query.OpenRowDetailHandler += (o, e) => OpenRowDetailHandler?.Invoke(o, e);
            query.ValidateActionControls += (o, e) => ValidateActionControls?.Invoke(o, e);
            query.BuildTitle += (o, e) => BuildTitle?.Invoke(o, e);
            query.TitleUpdatedEvent += (o, e) => BuildTitle?.Invoke(o, e);
            query.CustomQuerySave += (o, e) => CustomQuerySave?.Invoke(o, e);
            // A run hands on its statements' text: the workspace writes it to the history.
            query.CustomQueryEvent += (o, e) => CustomQuerySave?.Invoke(o, e);
            // Cancel of a running query: the workspace's process list, where it is stopped.
            query.CancelQueriesHandler += (o, e) => this.VisualUpwardSearch<WorkspaceController>()?.OpenProcessingList(o, e);
            // The query pane's sender goes through InsertQuery: a Query selects or opens its own
            // tab, and text goes into the selected query tab.
            query.OpenQueryInNewTabEvent += (o, e) => InsertQuery(o, false);
            // The new pane is taken to be the last CustomQuery child. It gets the same wiring,
            // including this event, so panes split off a split pane are wired too.
            query.AddSplittedViewEvent += (o, e) => WireQuery(controller, controller.SplitView.Children.OfType<CustomQuery>().Last());
        }

        /// <summary>
        /// Puts the query into the selected query tab (a Query opens its own tab), or a new one,
        /// and runs it when asked.
        /// </summary>
        public void InsertQuery(object sender, bool execute)
        {
            if (sender is Query query)
            {
                // Tabs are matched on the file path of the query they edit, so opening the same
                // saved query selects its tab instead of duplicating it.
                var open = Tabs.OfType<CustomQueryTab>()
                    .FirstOrDefault(tab => tab.Controller.EditedQuery()?.FilePath == query.FilePath);
                if (open != null)
                {
                    ContentTab.SelectedItem = open;
                    if (execute) open.Controller.CurrentQueryEditor().ExecuteAllQueries();
                    return;
                }
                AddCustomQueryTab(query, execute);
                return;
            }

            // A string is used as is, and anything else through ToString. Null stays null, and a
            // new tab then gets an empty editor.
            var text = sender as string ?? sender?.ToString();
            if (ContentTab.SelectedItem is CustomQueryTab selected)
            {
                selected.Controller.InsertQuery(text, execute);
                return;
            }
            AddCustomQueryTab(text, execute);
        }

        public void OpenQuerySearchResult(Query query, int line, int column, int length)
        {
            // Afterwards the query's tab is selected, whether it was already open or newly added,
            // so the cast below finds it.
            InsertQuery(query, false);
            if (ContentTab.SelectedItem is CustomQueryTab tab)
            {
                tab.Controller.CurrentQueryEditor().RevealSearchMatch(query.FilePath, line, column, length);
            }
        }

        /// <summary>
        /// Opens the referenced table filtered to the row's key; a table outside this database
        /// goes to the workspace through OpenForeignKeyEvent.
        /// </summary>
        public void OpenForeignKeyEventHandler(SQLForeignKey key, RowInterface row)
        {
            // Without a key or a row there is nothing to follow.
            if (key == null || row == null)
            {
                return;
            }
            // The parent table must have the key's parent name. Schemas must agree unless either
            // side has none; the first table that matches is used.
            var parent = DatabaseSv.Tables.FirstOrDefault(t => t.Name == key.ParentName &&
                (string.IsNullOrEmpty(key.ParentSchema) || string.IsNullOrEmpty(t.Schema) || t.Schema == key.ParentSchema));
            // A parent outside this database, or a key without column lists, goes to the workspace
            // with this pane's connection.
            if (parent == null || key.ParentColumns == null || key.ParentColumns.Count == 0 ||
                key.ChildColumns == null || key.ChildColumns.Count == 0)
            {
                OpenForeignKeyEvent?.Invoke(key, row, DatabaseSv.connection);
                return;
            }

            // Only the first column pair filters: for a key from (a, b) to (x, y), the parent
            // opens with x = the row's raw value of a.
            var filter = new AdvancedFilter
            {
                IsEnabled = true,
                Column = key.ParentColumns[0],
                Formula = "=",
                Value = row.Raw(key.ChildColumns[0])
            };
            // Goes through OpenSearchInDatabaseResult, so an open tab of the parent table is
            // reused and filtered.
            OpenSearchInDatabaseResult(parent, filter);
        }

        public void FileDrop(object sender, DragEventArgs e)
        {
            // Only file drops count; other drag data is ignored.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                return;
            }
            foreach (var path in (string[])e.Data.GetData(DataFormats.FileDrop))
            {
                // A null result means the path did not give a query and is skipped. Each query
                // found selects or opens its tab, so the last one stays selected.
                var query = Query.FromPath(path);
                if (query != null)
                {
                    InsertQuery(query, false);
                }
            }
        }

        public void CloseCurrentTab()
        {
            // Goes through CloseTabItem, so AllowTabClose, the save prompt and OnTabsEmpty all
            // apply.
            CloseTabItem(ContentTab.SelectedItem as TabItem);
        }

        /// <summary>Closes the tabs of an item that was removed.</summary>
        public void CleanUpTab(SQLItem item)
        {
            // Copied with ToList because RemoveTab changes Items. There is no save prompt, and the
            // pane stays open even when this empties it.
            foreach (var tab in Tabs.Where(tab => tab is ItemTabBase itemTab && SameItem(itemTab.Item, item)).ToList())
            {
                RemoveTab(tab);
            }
        }

        /// <summary>
        /// After the item list reloads, item tabs follow the new items of the same name; tabs
        /// whose item is gone close.
        /// </summary>
        public void CleanupTabs()
        {
            // Tables, functions and sequences, the lists an item tab can show.
            var items = DatabaseSv.Tables.Concat(DatabaseSv.Functions).Concat(DatabaseSv.Sequences).ToList();
            foreach (var tab in Tabs.OfType<ItemTabBase>().ToList())
            {
                var current = items.FirstOrDefault(item => SameItem(item, tab.Item));
                if (current == null)
                {
                    RemoveTab(tab);
                }
                else if (!ReferenceEquals(current, tab.Item))
                {
                    // Same type, schema and name but a new object: the tab is repointed so later
                    // reference checks see the current item.
                    SetTabItem(tab, current);
                }
            }
        }

        public void ReorderContentTab(TabItem tab, int index)
        {
            int from = ContentTab.Items.IndexOf(tab);
            // index is a position in the current list; a move that changes nothing, or a position
            // out of range, does nothing.
            if (from < 0 || index < 0 || index >= ContentTab.Items.Count || from == index)
            {
                return;
            }
            bool selected = ReferenceEquals(ContentTab.SelectedItem, tab);
            // Index was checked against the count before removal. After RemoveAt the count is one
            // less, and Insert still accepts it: 3 tabs, from 0 to 2, remove, then insert at 2,
            // the end.
            ContentTab.Items.RemoveAt(from);
            ContentTab.Items.Insert(index, tab);
            // Removing the selected tab moves the selection away, so it is restored.
            if (selected)
            {
                ContentTab.SelectedItem = tab;
            }
        }

        public bool SelectNextTab()
        {
            return SelectRelativeTab(1);
        }

        public bool SelectPreviousTab()
        {
            return SelectRelativeTab(-1);
        }

        /// <summary>
        /// Wraps around at both ends. Fewer than two tabs returns false, since there is nowhere to
        /// move.
        /// </summary>
        private bool SelectRelativeTab(int step)
        {
            int count = ContentTab.Items.Count;
            if (count < 2)
            {
                return false;
            }
            // Adding count keeps the sum non-negative before the modulo: 3 tabs at index 0 with
            // step -1 gives (0 - 1 + 3) % 3 = 2.
            ContentTab.SelectedIndex = (ContentTab.SelectedIndex + step + count) % count;
            return true;
        }

        /// <summary>Back: the tab selected before the current one.</summary>
        public void UndoTab()
        {
            // Select A, then B, then C: BackHistory is [A, B]. Back moves C to ForwardHistory and
            // selects B, leaving BackHistory [A].
            if (BackHistory.Count == 0)
            {
                return;
            }
            // Index from end: the most recently left tab.
            var tab = BackHistory[^1];
            BackHistory.RemoveAt(BackHistory.Count - 1);
            if (ContentTab.SelectedItem is TabItem current)
            {
                ForwardHistory.Add(current);
            }
            SelectFromHistory(tab);
        }

        /// <summary>Forward: the tab left by the last back.</summary>
        public void RedoTab()
        {
            if (ForwardHistory.Count == 0)
            {
                return;
            }
            // The mirror of UndoTab: the current tab goes back onto BackHistory.
            var tab = ForwardHistory[^1];
            ForwardHistory.RemoveAt(ForwardHistory.Count - 1);
            if (ContentTab.SelectedItem is TabItem current)
            {
                BackHistory.Add(current);
            }
            SelectFromHistory(tab);
        }

        private void SelectFromHistory(TabItem tab)
        {
            // The finally clears the flag even if a selection handler throws; otherwise every
            // later selection would go unrecorded.
            NavigatingHistory = true;
            try
            {
                ContentTab.SelectedItem = tab;
            }
            finally
            {
                NavigatingHistory = false;
            }
            UpdateNavigationButtons();
        }

        private void UpdateNavigationButtons()
        {
            BackBtn.IsEnabled = BackHistory.Count > 0;
            ForwardBtn.IsEnabled = ForwardHistory.Count > 0;
        }

        private void ContentTabSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a routed event, so it bubbles up from lists and grids inside the
            // tabs. Only the TabControl's own change is handled.
            if (!ReferenceEquals(e.OriginalSource, ContentTab))
            {
                return;
            }
            // The previous tab is pushed only while it is still in Items. After RemoveTab removes
            // the selected tab, the selection moves and the closed tab stays out of history.
            if (!NavigatingHistory && e.RemovedItems.Count > 0 && e.RemovedItems[0] is TabItem previous &&
                ContentTab.Items.Contains(previous))
            {
                BackHistory.Add(previous);
                ForwardHistory.Clear();
            }
            UpdateNavigationButtons();

            var selected = ContentTab.SelectedItem;
            // Item tabs load lazily on selection, and RowDidChange refreshes the row information
            // for the workspace.
            if (selected is ItemTabBase itemTab)
            {
                LoadTabIfNeeded(itemTab);
                itemTab.RowDidChange();
            }
            // Raised on every selection, with null as the selected item when the last tab is gone.
            OnSwitchTab?.Invoke(selected);
            BuildTitle?.Invoke(selected, EventArgs.Empty);
            ValidateActionControls?.Invoke(selected, EventArgs.Empty);
        }

        #endregion

        #region Commands on the selected tab

        public void ShowTableFilter()
        {
            // Table and view tabs show their filter through different methods; other tabs ignore
            // this command.
            switch (ContentTab.SelectedItem)
            {
                case TableTab tableTab: tableTab.ShowFilter(); break;
                case ViewTab viewTab: viewTab.ShowAdvancedFilter(); break;
            }
        }

        public void InsertRow()
        {
            switch (ContentTab.SelectedItem)
            {
                case TableTab tableTab: tableTab.InsertRow(); break;
                // For a query tab, the row goes into the result of the current query editor.
                case CustomQueryTab queryTab: queryTab.Controller.CurrentQueryEditor().InsertRow(); break;
            }
        }

        public void DuplicateRows()
        {
            switch (ContentTab.SelectedItem)
            {
                case TableTab tableTab: tableTab.DuplicateRows(); break;
                case ViewTab viewTab: viewTab.DuplicateRows(); break;
            }
        }

        /// <summary>
        /// Returns false when the selected tab is not an ItemTab, so the caller can tell the
        /// command did nothing.
        /// </summary>
        public bool ShowTableData()
        {
            if (ContentTab.SelectedItem is ItemTab tab)
            {
                tab.ChangeTab(0);
                LoadTabIfNeeded(tab);
                return true;
            }
            return false;
        }

        public bool ShowTableStructure()
        {
            if (ContentTab.SelectedItem is ItemTab tab)
            {
                tab.ChangeTab(1);
                LoadTabIfNeeded(tab);
                return true;
            }
            return false;
        }

        public void ReloadCurrentTab()
        {
            // TableTab and ViewTab come before ItemTabBase, which they derive from, so they get
            // their async reload of the current page. Function and sequence tabs fall through to
            // ReloadTabData.
            switch (ContentTab.SelectedItem)
            {
                case TableTab tableTab: tableTab.ReloadCurrentTabAsync(); break;
                case ViewTab viewTab: viewTab.ReloadCurrentTabAsync(); break;
                case ItemTabBase itemTab: itemTab.ReloadTabData(); break;
                case ItemOverviewTab overviewTab: overviewTab.ReloadData(); break;
            }
        }

        public void HandleEsc()
        {
            switch (ContentTab.SelectedItem)
            {
                // Esc closes an editor's find and replace, or clears the visible selection of a
                // table or view grid.
                case CustomQueryTab queryTab: queryTab.Controller.CurrentQueryEditor().CloseFindAndReplaceIfNeeded(); break;
                case TableTab tableTab: tableTab.ClearCurrentVisibleSelection(); break;
                case ViewTab viewTab: viewTab.ClearCurrentVisibleSelection(); break;
            }
        }

        /// <summary>A new pane on the right showing what this pane shows.</summary>
        public void AddPaneRight()
        {
            // An item tab opens the same item, and an overview the same schema. A query tab or an
            // empty pane opens an empty editor.
            SplitViewOpenParam param;
            switch (ContentTab.SelectedItem)
            {
                case ItemTabBase itemTab: param = new SplitViewOpenItem(itemTab.Item); break;
                case ItemOverviewTab overviewTab: param = new SplitViewOpenOverview(overviewTab.Schema); break;
                default: param = new SplitViewOpenEditor(); break;
            }
            OnAddSplitView?.Invoke(this, param);
        }

        /// <summary>One point larger (editor text for a query tab, grid text otherwise), for every workspace.</summary>
        public void IncreaseFontSize()
        {
            ChangeFontSize(1);
        }

        public void DecreaseFontSize()
        {
            ChangeFontSize(-1);
        }

        /// <summary>
        /// Query tabs change the editor font and any other tab the grid font. The size never drops
        /// below 6: 6 minus 1 stays 6. The setting is saved, then every WorkspaceWindow reloads its
        /// fonts.
        /// </summary>
        private void ChangeFontSize(double step)
        {
            var setting = AppDelegate.AppSetting;
            if (ContentTab.SelectedItem is CustomQueryTab)
            {
                setting.EditorFontSize = Math.Max(6, setting.EditorFontSize + step);
            }
            else
            {
                // The grid size is read through GetDataFontSize, while the editor size is read
                // from its property.
                setting.DataFontSize = Math.Max(6, setting.GetDataFontSize() + step);
            }
            setting.Save();
            foreach (var window in Application.Current.Windows.OfType<WorkspaceWindow>())
            {
                window.ReloadFonts();
            }
        }

        #endregion

        #region Commands on every tab

        /// <summary>
        /// Every query pane of every query tab, split panes included, copied to a list.
        /// </summary>
        private IEnumerable<CustomQuery> AllQueries() =>
            Tabs.OfType<CustomQueryTab>().SelectMany(tab => tab.Controller.SplitView.Children.OfType<CustomQuery>()).ToList();

        public void ReloadData()
        {
            foreach (var tab in Tabs.ToList())
            {
                switch (tab)
                {
                    case ItemTabBase itemTab: itemTab.ReloadTabData(); break;
                    case ItemOverviewTab overviewTab: overviewTab.ReloadData(); break;
                }
            }
        }

        internal void ForceSupersedeActiveItemLoads()
        {
            foreach (var tab in Tabs.OfType<ItemTabBase>())
            {
                tab.ForceSupersedeActiveLoad();
            }
        }

        public void RefreshStructureGridForItem(SQLItem item, RowInterface row, bool fullReload)
        {
            foreach (var tab in Tabs.OfType<TableTab>().Where(tab => SameItem(tab.Item, item)))
            {
                // A full reload, or no row, passes an empty list to ReloadData instead of the
                // single changed row.
                tab.ReloadData(false, RowType.Structure, fullReload || row == null ? new List<RowInterface>() : new List<RowInterface> { row });
            }
        }

        /// <summary>The row detail changed rows: the selected tab showing them redraws them.</summary>
        public void RowDetailReloadCurrentTab(RowType rowType, SQLItem rowItem, ColumnInterface column, List<RowInterface> rows)
        {
            // Only the selected tab redraws. A null rowItem matches any table or view tab;
            // otherwise the tab must show that item.
            switch (ContentTab.SelectedItem)
            {
                case TableTab tableTab when rowItem == null || SameItem(tableTab.Item, rowItem):
                    tableTab.ReloadData(true, rowType, rows);
                    break;
                case ViewTab viewTab when rowItem == null || SameItem(viewTab.Item, rowItem):
                    viewTab.ReloadData(true, rowType, rows);
                    break;
                case CustomQueryTab queryTab:
                    foreach (var query in queryTab.Controller.SplitView.Children.OfType<CustomQuery>())
                    {
                        // With an item and a column, each query pane reloads its selected rows for
                        // them; otherwise it reloads its rows of that type.
                        if (rowItem != null && column != null)
                            query.ReloadSelectedRows(rowItem, column);
                        else
                            query.ReloadData(true, rowType, rows);
                    }
                    break;
            }
        }

        public void ApplyFontSetting()
        {
            foreach (var query in AllQueries())
            {
                query.UpdateFont();
            }
            // Table tabs update their data and structure grids; view tabs have only the data grid
            // updated.
            foreach (var tab in Tabs.OfType<TableTab>())
            {
                tab.TableData.UpdateFont();
                tab.TableStructure.UpdateFont();
            }
            foreach (var tab in Tabs.OfType<ViewTab>())
            {
                tab.TableData.UpdateFont();
            }
        }

        public void UpdateConfigs()
        {
            foreach (var query in AllQueries())
            {
                query.EditorController.QueryEditor.UpdateConfigs();
            }
        }

        public void UndoRedoUI(IChangeObject changeObject)
        {
            // Every table and view tab, and every query pane, is handed the change; each applies
            // what concerns it.
            foreach (var tab in Tabs)
            {
                switch (tab)
                {
                    case TableTab tableTab: tableTab.UndoRedoUI(changeObject); break;
                    case ViewTab viewTab: viewTab.UndoRedoUI(changeObject); break;
                }
            }
            foreach (var query in AllQueries())
            {
                query.UndoRedoUI(changeObject);
            }
        }

        /// <summary>Pending cell edits of the grids are ended so a commit sees them.</summary>
        public void CommitData()
        {
            foreach (var tab in Tabs)
            {
                switch (tab)
                {
                    case TableTab tableTab: tableTab.TryCommitPendingEdits(); break;
                    case ViewTab viewTab: viewTab.TryCommitPendingEdits(); break;
                }
            }
        }

        public void CommitQueryResultEdits()
        {
            foreach (var query in AllQueries())
            {
                query.CommitQueryResultEdits();
            }
        }

        public void DiscardChanges(List<SQLItem> needReloadItems)
        {
            // Every item kind drops its pending edits first. Item tabs whose item is in
            // needReloadItems, by SameItem, are then reloaded; a null list reloads none. Query
            // panes discard last.
            foreach (var tab in Tabs.ToList())
            {
                switch (tab)
                {
                    case TableTab tableTab: tableTab.DiscardChanges(); break;
                    case ViewTab viewTab: viewTab.DiscardChanges(); break;
                    case FunctionTab functionTab: functionTab.DiscardChanges(); break;
                    case SequenceTab sequenceTab: sequenceTab.DiscardChanges(); break;
                }
                // A tab can be discarded and reloaded in one pass, as these checks run for each
                // tab in turn.
                if (tab is ItemTabBase itemTab && needReloadItems != null && needReloadItems.Any(item => SameItem(item, itemTab.Item)))
                {
                    itemTab.ReloadTabData();
                }
            }
            foreach (var query in AllQueries())
            {
                query.DiscardChanges();
            }
        }

        public void ReloadOverviewTabsAfterDiscard()
        {
            foreach (var tab in Tabs.OfType<ItemOverviewTab>())
            {
                tab.ReloadData();
            }
        }

        /// <summary>Changes that were committed become the grids' own values.</summary>
        public void ApplyChanges(Func<RowInterface, bool>? include)
        {
            // include is passed on unchanged to every grid, null included. Tables apply to their
            // data and structure grids, views only to data.
            foreach (var tab in Tabs)
            {
                switch (tab)
                {
                    case TableTab tableTab:
                        tableTab.TableData.ApplyChanges(include);
                        tableTab.TableStructure.ApplyChanges(include);
                        break;
                    case ViewTab viewTab:
                        viewTab.TableData.ApplyChanges(include);
                        break;
                }
            }
            foreach (var query in AllQueries())
            {
                query.ApplyChanges(include);
            }
        }

        public void UpdateLimitQueryReturn()
        {
            foreach (var query in AllQueries())
            {
                query.UpdateQueryLimitRowsReturn();
            }
        }

        public void ApplyExecuteButtonMode()
        {
            foreach (var query in AllQueries())
            {
                query.ApplyExecuteButtonMode();
            }
        }

        public string BuildPostfixTitle()
        {
            switch (ContentTab.SelectedItem)
            {
                case CustomQueryTab queryTab:
                    // While a query runs, the title shows the executing text instead of the tab's
                    // own title.
                    return queryTab.Controller.IsExecuting() ? queryTab.Controller.BuildExecutingTitle() : queryTab.BuildTitle();
                case ItemTabBase itemTab:
                    return itemTab.Item?.Name ?? "";
                case ItemOverviewTab overviewTab:
                    return overviewTab.Schema ?? "";
                default:
                    return "";
            }
        }

        public void UpdateTabStyle()
        {
            foreach (var tab in Tabs)
            {
                // Re-binds each tab to the implicit TabItem style key, so tabs pick up a changed
                // theme style.
                tab.SetResourceReference(StyleProperty, typeof(TabItem));
            }
        }

        public void SetCloseButtonEnabled(bool enabled)
        {
            CloseBtn.IsEnabled = enabled;
        }

        /// <summary>
        /// The quick look's foreign-key pane shows only its tabs: no pane close, history or split
        /// buttons.
        /// </summary>
        public void ApplyQuickLookForeignKeyChrome()
        {
            CloseBtn.Visibility = Visibility.Collapsed;
            BackBtn.Visibility = Visibility.Collapsed;
            ForwardBtn.Visibility = Visibility.Collapsed;
            SplitViewBtn.Visibility = Visibility.Collapsed;
        }

        #endregion

        #region Close and cache

        /// <summary>
        /// Each query tab saves its edits or is left to discard them (added to pendingDiscards);
        /// false when one is cancelled. Every tab is asked even after a refusal.
        /// </summary>
        public bool PrepareQueryTabsForClose(ICollection<CustomQueryController> pendingDiscards)
        {
            bool ok = true;
            foreach (var tab in Tabs.OfType<CustomQueryTab>().ToList())
            {
                // Only edited tabs that agreed to close are collected. Nothing is discarded here,
                // so the caller can still abort if another tab refused.
                if (!tab.Controller.PrepareForClose())
                {
                    ok = false;
                }
                else if (tab.Controller.IsQueryEdited())
                {
                    pendingDiscards.Add(tab.Controller);
                }
            }
            return ok;
        }

        public void ClosePreparedQueryTabs()
        {
            foreach (var tab in Tabs.OfType<CustomQueryTab>().ToList())
            {
                RemoveTab(tab);
            }
        }

        public bool CheckAndCloseQueryTabs()
        {
            // Two phases: discarding and closing happen only after every query tab agreed, so a
            // cancel on a later tab leaves earlier edits intact.
            var pendingDiscards = new List<CustomQueryController>();
            if (!PrepareQueryTabsForClose(pendingDiscards))
            {
                return false;
            }
            foreach (var controller in pendingDiscards)
            {
                controller.DiscardQueryChangesForClose();
            }
            // Uses RemoveTab directly, so no tab is asked again and OnTabsEmpty is not raised.
            ClosePreparedQueryTabs();
            return true;
        }

        /// <summary>Closes every tab without asking; the pane is going away.</summary>
        public void CloseContent()
        {
            // Teardown goes first, so running loads are superseded and a CloseTabItem reached
            // during removal cannot raise OnTabsEmpty.
            BeginTeardownForRemoval();
            foreach (var tab in Tabs.ToList())
            {
                RemoveTab(tab);
            }
        }

        internal void BeginTeardownForRemoval()
        {
            // CloseContent followed by CleanUpForRemoval calls this twice; the second call does
            // nothing.
            if (isTearingDown)
            {
                return;
            }
            isTearingDown = true;
            ForceSupersedeActiveItemLoads();
        }

        internal void CleanUpForRemoval()
        {
            BeginTeardownForRemoval();
            // Tabs are cleaned up and Items cleared directly, not through RemoveTab, so
            // SelectedItemClosed is not raised for them.
            foreach (var tab in Tabs.ToList())
            {
                CleanUpTabItem(tab);
            }
            ContentTab.Items.Clear();
            BackHistory.Clear();
            ForwardHistory.Clear();
            // Nulling every event drops this pane's references to its subscribers' handlers.
            OnContentGotFocus = null;
            SelectedItemClosed = null;
            ContentRowsChanged = null;
            ValidateActionControls = null;
            BuildTitle = null;
            CustomQuerySave = null;
            OpenRowDetailHandler = null;
            OverviewOpenItemEvent = null;
            OnSwitchTab = null;
            OnAddSplitView = null;
            OnCloseSplitView = null;
            OnTabsEmpty = null;
            OpenForeignKeyEvent = null;
            OnOpenItemOverview = null;
        }

        /// <summary>The pane's tabs, in order, for the workspace cache.</summary>
        public SplitPaneCache BuildCache()
        {
            var cache = new SplitPaneCache();
            // The cache keeps tab order. An item tab without an item and a query tab whose
            // BuildCache returns null are left out.
            foreach (var tab in Tabs)
            {
                switch (tab)
                {
                    case ItemTabBase itemTab when itemTab.Item != null:
                        cache.Items.Add(new ItemTabCache
                        {
                            ItemType = itemTab.Item.Type ?? "",
                            Schema = itemTab.Item.Schema ?? "",
                            Name = itemTab.Item.Name ?? "",
                            Oid = itemTab.Item.Oid ?? ""
                        });
                        break;
                    case ItemOverviewTab:
                        // An overview tab is stored as an empty OverviewTabCache.
                        cache.Items.Add(new OverviewTabCache());
                        break;
                    case CustomQueryTab queryTab:
                        var editor = queryTab.Controller.BuildCache();
                        if (editor != null)
                        {
                            cache.Items.Add(editor);
                        }
                        break;
                }
            }
            return cache;
        }

        #endregion
    }
}
