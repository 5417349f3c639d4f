/*
 * Hosts a horizontal row of ContentController panes inside the SplitView grid and routes workspace
 * commands to them. Each pane owns two grid columns, a splitter column followed by a pane column,
 * and the child list is kept in the same order as the column list, so a child's index is also its
 * Grid.Column. Single-target commands go to the selected pane, fall back to the first pane and,
 * for commands that open something, to a newly created pane; broadcast commands visit every pane
 * from left to right. Pane events are re-raised through this control's own events, and creating,
 * closing, selecting and sizing panes keep the columns, the children and the IsSelected flags in
 * step. Teardown sets a one-way flag that stops size handling before the grid is emptied and all
 * subscribers are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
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
    /// Interaction logic for WorkspaceSplitViewController.xaml
    /// </summary>
    public partial class WorkspaceSplitViewController : UserControl
    {
        public delegate void ForeignKeyEventHandler(SQLForeignKey key, RowInterface row, Connection conn);

        /// <summary>
        /// Every pane's own OpenForeignKeyEvent is forwarded through this event with the key, the
        /// row it was followed from and the pane's connection.
        /// </summary>
        public event ForeignKeyEventHandler OpenForeignKeyEvent;
        public event EventHandler OverviewOpenItemEvent;
        public delegate void ContentTabOnSwitchTabEventHandler(object item);
        public event ContentTabOnSwitchTabEventHandler OnSwitchTab;
        public delegate void WorkspacSplitViewOnSplitViewEmptyEventHandler();
        /// <summary>
        /// Raised when CloseCurrentTab finds no pane at all, or when a pane's last tab closes while
        /// the empty-state setting is on and no ContentController is left.
        /// </summary>
        public event WorkspacSplitViewOnSplitViewEmptyEventHandler OnSplitViewEmpty;
        public delegate void WorkspaceSplitViewOnOpenItemOverviewEventHandler();
        public event WorkspaceSplitViewOnOpenItemOverviewEventHandler OnOpenItemOverview;
        /// <summary>
        /// Width of each splitter column; the width test in BuildSplittedViewSizes takes out one
        /// unit per visible splitter, matching this value.
        /// </summary>
        private const double SplitterWidth = 1;
        /// <summary>
        /// Narrowest a pane column may become; when the even share drops to this or below, every
        /// pane is pinned to this width and the container scrolls horizontally.
        /// </summary>
        private const double MinSplittedWidth = 390;

        /// <summary>
        /// Handed to every new ContentController; when it is null CreateContentController makes no
        /// pane, so every chain ending in CreateContentController can still yield null.
        /// </summary>
        public readonly DatabaseService DatabaseSv;

        /// <summary>
        /// Counts only panes; splitters are children too, so with a consistent grid Count is twice
        /// this value, e.g. two panes give Count 4 and ContentCount 2.
        /// </summary>
        public int ContentCount
        {
            get
            {
                int count = 0;
                foreach (var v in Children)
                {
                    if (v is ContentController)
                    {
                        count++;
                    }
                }

                return count;
            }
        }
        public int Count
        { 
            get
            {
                return Children.Count;
            } 
        }

        /// <summary>
        /// Returns a fresh List copy of the grid's children, so loops over it keep working when a
        /// visited pane adds or removes grid children; each access copies again, so code that
        /// indexes into it should hold one copy.
        /// </summary>
        public List<UIElement> Children { 
            get
            {
                return SplitView.Children.Cast<UIElement>().ToList();
            } 
        }

        public WorkspaceSplitViewController(DatabaseService databaseSv)
        {
            this.DatabaseSv = databaseSv;
            InitializeComponent();
            // Container is a named XAML element, so the handler can only be attached after
            // InitializeComponent has created it; CleanUpForRemoval detaches it again.
            Container.SizeChanged += ContainerSizeChanged;

        }

        /// <summary>
        /// Creates an initial pane only when the empty-state setting is on; the pane becomes
        /// selected because CreateContentController selects a new pane whenever none is selected.
        /// </summary>
        public void CreateItemOnLoaded()
        {
            if (!AppDelegate.AppSetting.EmptyStateEnabled)
            {
                return;
            }

            CreateContentController(null);
        }

        /// <summary>
        /// Unlike CreateItemOnLoaded this ignores the empty-state setting and always makes the new
        /// pane the only selected one, provided a database service exists.
        /// </summary>
        public void CreateAndSelectContent()
        {
            var controller = CreateContentController(null);
            if (controller != null)
            {
                SetSelectedContentController(controller.UUID);
            }
        }

        /// <summary>
        /// Targets the selected pane, else the first pane, else a new one; an item that is not an
        /// SQLItem is ignored after that, so a pane may be created without anything being loaded.
        /// The cache is passed to LoadItem unchanged and may be null.
        /// </summary>
        public void OpenItem(object item, bool inNewTab, ItemTabCache? cache)
        {
            var controller = GetAvailableContentController() ?? CreateContentController(null);
            if (controller == null)
            {
                return;
            }

            var sqlItem = item as SQLItem;
            if (sqlItem != null)
            {
                controller.LoadItem(sqlItem, inNewTab, cache);
            }
        }

        /// <summary>
        /// Null when no pane is selected; unlike most commands here this does not fall back to the
        /// first pane.
        /// </summary>
        public object GetSelectedTab()
        {
            return GetSelectedContentController()?.SelectedItem;
        }

        /// <summary>
        /// GetAvailableContentController already prefers the selected pane, so the result is the
        /// selected pane, else the leftmost pane, else null.
        /// </summary>
        internal FrameworkElement SelectedContentView()
        {
            return GetSelectedContentController() ?? GetAvailableContentController();
        }

        /// <summary>
        /// Gives an empty string when there is no pane at all.
        /// </summary>
        public string BuildPostfixTitle()
        {
            var controller = GetSelectedContentController() ?? GetAvailableContentController();
            return controller?.BuildPostfixTitle() ?? "";
        }

        /// <summary>
        /// Only the selected pane is restyled; nothing happens when none is selected.
        /// </summary>
        public void UpdateTabStyle()
        {
            GetSelectedContentController()?.UpdateTabStyle();
        }

        /// <summary>
        /// Returns null only when no pane exists and none can be made because DatabaseSv is null.
        /// </summary>
        public CustomQueryTab AddCustomQueryTab(object data, bool execute)
        {
            var controller = GetSelectedContentController() ?? GetAvailableContentController() ?? CreateContentController(null);
            if (controller == null)
            {
                return null;
            }

            return controller.AddCustomQueryTab(data, execute);
        }

        /// <summary>
        /// Commands like this one that act on existing content never create a pane, while opening
        /// commands such as AddCustomQueryTab do; both kinds quietly do nothing when there is still
        /// no pane.
        /// </summary>
        public void ShowTableFilter()
        {
            var controller = GetSelectedContentController() ?? GetAvailableContentController();
            if (controller == null)
            {
                return;
            }

            controller.ShowTableFilter();
        }

        public void OpenSearchInDatabaseResult(SQLItem item, AdvancedFilter filter)
        {
            var controller = GetSelectedContentController() ?? GetAvailableContentController() ?? CreateContentController(null);
            if (controller == null)
            {
                return;
            }

            controller.OpenSearchInDatabaseResult(item, filter);
        }

        public void InsertRow()
        {
            var controller = GetSelectedContentController() ?? GetAvailableContentController();
            if (controller == null)
            {
                return;
            }

            controller.InsertRow();
        }

        public void DuplicateRows()
        {
            var controller = GetSelectedContentController() ?? GetAvailableContentController();
            if (controller == null)
            {
                return;
            }

            controller.DuplicateRows();
        }

        public void OpenItemStructure(SQLItem item)
        {
            var controller = GetSelectedContentController() ?? GetAvailableContentController() ?? CreateContentController(null);
            if (controller == null)
            {
                return;
            }

            controller.OpenItemStructure(item);
        }

        public void OpenItemDocumentMode(SQLItem item, int mode)
        {
            var controller = GetSelectedContentController() ?? GetAvailableContentController() ?? CreateContentController(null);
            if (controller == null)
            {
                return;
            }

            controller.OpenItemDocumentMode(item, mode);
        }

        /// <summary>
        /// Schema, force flag and cache are passed through unchanged; OnAddSplitView calls this
        /// with force false and no cache right after selecting a freshly split pane.
        /// </summary>
        public void OpenItemOverview(String schema, bool force, OverviewTabCache? cache)
        {
            var controller = GetSelectedContentController() ?? GetAvailableContentController() ?? CreateContentController(null);
            if (controller == null)
            {
                return;
            }

            controller.OpenItemOverview(schema, force, cache);
        }

        public void InsertQuery(object sender, bool execute)
        {
            var controller = GetSelectedContentController() ?? GetAvailableContentController() ?? CreateContentController(null);
            if (controller == null)
            {
                return;
            }

            controller.InsertQuery(sender, execute);
        }

        /// <summary>
        /// Line, column and length locate a match inside the query and reach the pane unchanged.
        /// </summary>
        public void OpenQuerySearchResult(Query query, int line, int column, int length)
        {
            var controller = GetSelectedContentController() ?? GetAvailableContentController() ?? CreateContentController(null);
            if (controller == null)
            {
                return;
            }

            controller.OpenQuerySearchResult(query, line, column, length);
        }

        public void IncreaseFontSize()
        {
            var controller = GetSelectedContentController() ?? GetAvailableContentController();
            if (controller == null)
            {
                return;
            }

            controller.IncreaseFontSize();
        }

        public void DecreaseFontSize()
        {
            var controller = GetSelectedContentController() ?? GetAvailableContentController();
            if (controller == null)
            {
                return;
            }

            controller.DecreaseFontSize();
        }

        public void ReloadCurrentTab()
        {
            var controller = GetSelectedContentController() ?? GetAvailableContentController();
            if (controller == null)
            {
                return;
            }

            controller.ReloadCurrentTab();
        }

        public void HandleEsc()
        {
            var controller = GetSelectedContentController() ?? GetAvailableContentController();
            if (controller == null)
            {
                return;
            }

            controller.HandleEsc();
        }

        public void AddPaneRight()
        {
            var controller = GetSelectedContentController() ?? GetAvailableContentController();
            if (controller == null)
            {
                return;
            }

            controller.AddPaneRight();
        }


        /// <summary>
        /// Foreign-key navigation may create a pane so the target has somewhere to open.
        /// </summary>
        public void OpenForeignKeyEventHandler(SQLForeignKey key, RowInterface row)
        {
            var controller = GetSelectedContentController() ?? GetAvailableContentController() ?? CreateContentController(null);
            if (controller == null)
            {
                return;
            }

            controller.OpenForeignKeyEventHandler(key, row);
        }

        public void UndoTab()
        {
            var controller = GetSelectedContentController() ?? GetAvailableContentController();
            if (controller == null)
            {
                return;
            }

            controller.UndoTab();
        }

        public void RedoTab()
        {
            var controller = GetSelectedContentController() ?? GetAvailableContentController();
            if (controller == null)
            {
                return;
            }

            controller.RedoTab();
        }

        /// <summary>
        /// Both directions go through SelectRelativePane, returning false when there are fewer than
        /// two panes and true after moving the selection.
        /// </summary>
        public bool SelectNextPane()
        {
            return SelectRelativePane(1);
        }

        public bool SelectPreviousPane()
        {
            return SelectRelativePane(-1);
        }

        /// <summary>
        /// False when there is no pane; otherwise whatever the pane's own tab navigation reports.
        /// </summary>
        public bool SelectNextContentTab()
        {
            var controller = GetSelectedContentController() ?? GetAvailableContentController();
            if (controller == null)
            {
                return false;
            }

            return controller.SelectNextTab();
        }

        public bool SelectPreviousContentTab()
        {
            var controller = GetSelectedContentController() ?? GetAvailableContentController();
            if (controller == null)
            {
                return false;
            }

            return controller.SelectPreviousTab();
        }

        public bool ShowTableData()
        {
            var controller = GetSelectedContentController() ?? GetAvailableContentController();
            if (controller == null)
            {
                return false;
            }

            return controller.ShowTableData();
        }

        public bool ShowTableStructure()
        {
            var controller = GetSelectedContentController() ?? GetAvailableContentController();
            if (controller == null)
            {
                return false;
            }

            return controller.ShowTableStructure();
        }

        /// <summary>
        /// Broadcast pattern shared by the methods below: every ContentController gets the call in
        /// left-to-right order, and splitters drop out at the type test.
        /// </summary>
        public void ReloadData()
        {
            foreach (var v in Children)
            {
                var controller = v as ContentController;
                if (controller != null)
                {
                    controller.ReloadData();
                }
            }
        }

        /// <summary>
        /// Reaches every pane, including unselected ones.
        /// </summary>
        internal void ForceSupersedeActiveItemLoads()
        {
            foreach (var v in Children)
            {
                var controller = v as ContentController;
                if (controller != null)
                {
                    controller.ForceSupersedeActiveItemLoads();
                }
            }
        }

        public void RefreshStructureGridForItem(SQLItem item, RowInterface row, bool fullReload)
        {
            foreach (var v in Children)
            {
                var controller = v as ContentController;
                if (controller != null)
                {
                    controller.RefreshStructureGridForItem(item, row, fullReload);
                }
            }
        }

        public void RowDetailReloadCurrentTab(RowType rowType, SQLItem rowItem, ColumnInterface column, List<RowInterface> rows)
        {
            foreach (var v in Children)
            {
                var controller = v as ContentController;
                if (controller != null)
                {
                    controller.RowDetailReloadCurrentTab(rowType, rowItem, column, rows);
                }
            }
        }

        /// <summary>
        /// With no pane there is no tab to close, so the empty-workspace event is raised instead.
        /// </summary>
        public void CloseCurrentTab()
        {
            var controller = GetSelectedContentController() ?? GetAvailableContentController();
            if (controller == null)
            {
                 OnSplitViewEmpty?.Invoke();
                return;
            }

            controller.CloseCurrentTab();
        }

        public void ApplyFontSetting()
        {
            foreach (var v in Children)
            {
                var controller = v as ContentController;
                if (controller != null)
                {
                    controller.ApplyFontSetting();
                }
            }
        }

        public void UpdateConfigs()
        {
            foreach (var v in Children)
            {
                var controller = v as ContentController;
                if (controller != null)
                {
                    controller.UpdateConfigs();
                }
            }
        }

        public void UndoRedoUI(IChangeObject changeObject)
        {
            foreach (var v in Children)
            {
                var controller = v as ContentController;
                if (controller != null)
                {
                    controller.UndoRedoUI(changeObject);
                }
            }
        }

        public void CleanupTabs()
        {
            foreach (var v in Children)
            {
                var controller = v as ContentController;
                if (controller != null)
                {
                    controller.CleanupTabs();
                }
            }
        }

        public void CommitData()
        {
            foreach (var v in Children)
            {
                var controller = v as ContentController;
                if (controller != null)
                {
                    controller.CommitData();
                }
            }
        }

        public void CommitQueryResultEdits()
        {
            foreach (var v in Children)
            {
                var controller = v as ContentController;
                if (controller != null)
                {
                    controller.CommitQueryResultEdits();
                }
            }
        }

        /// <summary>
        /// Every pane receives the same list instance.
        /// </summary>
        public void DiscardChanges(List<SQLItem> needReloadItems)
        {
            foreach (var v in Children)
            {
                var controller = v as ContentController;
                if (controller != null)
                {
                    controller.DiscardChanges(needReloadItems);
                }
            }
        }

        public void ReloadOverviewTabsAfterDiscard()
        {
            foreach (var v in Children)
            {
                var controller = v as ContentController;
                if (controller != null)
                {
                    controller.ReloadOverviewTabsAfterDiscard();
                }
            }
        }

        /// <summary>
        /// A null include reaches every pane as null; any filtering is left to the panes.
        /// </summary>
        public void ApplyChanges(Func<RowInterface, bool>? include = null)
        {
            foreach (var v in Children)
            {
                var controller = v as ContentController;
                if (controller != null)
                {
                    controller.ApplyChanges(include);
                }
            }
        }

        /// <summary>
        /// Teardown starts first so ContainerSizeChanged ignores resizes while the panes close; the
        /// flag is never cleared in this code, so this control stops resizing panes after
        /// CloseContent.
        /// </summary>
        public void CloseContent()
        {
            BeginTeardownForRemoval();

            foreach (var v in Children)
            {
                var controller = v as ContentController;
                if (controller != null)
                {
                    controller.CloseContent();
                }
            }
        }

        /// <summary>
        /// Idempotent through isTearingDown: the first call marks this control and tells every pane
        /// to begin teardown, later calls return at once, so CloseContent and CleanUpForRemoval in
        /// either order reach each pane only once here.
        /// </summary>
        internal void BeginTeardownForRemoval()
        {
            if (isTearingDown)
            {
                return;
            }

            isTearingDown = true;
            foreach (var v in Children)
            {
                var controller = v as ContentController;
                if (controller != null)
                {
                    controller.BeginTeardownForRemoval();
                }
            }
        }

        /// <summary>
        /// Full removal order: teardown, then per-pane cleanup while the panes are still children,
        /// then the size handler is removed and the grid emptied.
        /// </summary>
        internal void CleanUpForRemoval()
        {
            BeginTeardownForRemoval();

            foreach (var v in Children)
            {
                var controller = v as ContentController;
                if (controller != null)
                {
                    controller.CleanUpForRemoval();
                }
            }

            // Some close paths remove the controller's own visual before final cleanup runs.
            // Drop the workspace-level handler here so a late sizing pass cannot reach this instance.
            Container.SizeChanged -= ContainerSizeChanged;
            // Children and columns are cleared together so they stay in step; afterwards Count and
            // ContentCount are both 0.
            SplitView.Children.Clear();
            SplitView.ColumnDefinitions.Clear();
            // Nulling the forwarded events ends forwarding from any pane that still fires, because
            // each forwarding lambda reads these events at the moment it runs.
            OpenForeignKeyEvent = null;
            OverviewOpenItemEvent = null;
            OnSwitchTab = null;
            OnSplitViewEmpty = null;
            OnOpenItemOverview = null;
            ContentRowsChanged = null;
            SelectedItemClosed = null;
            ValidateActionControls = null;
            BuildTitle = null;
            CustomQuerySave = null;
            OpenRowDetailHandler = null;
        }

        /// <summary>
        /// Set once by BeginTeardownForRemoval and read by ContainerSizeChanged and
        /// BeginTeardownForRemoval; no code here sets it back to false.
        /// </summary>
        bool isTearingDown;

        public void UpdateLimitQueryReturn()
        {
            foreach (var v in Children)
            {
                var controller = v as ContentController;
                if (controller != null)
                {
                    controller.UpdateLimitQueryReturn();
                }
            }
        }

        public void ApplyExecuteButtonMode()
        {
            foreach (var v in Children)
            {
                var controller = v as ContentController;
                if (controller != null)
                {
                    controller.ApplyExecuteButtonMode();
                }
            }
        }

        /// <summary>
        /// Null when there is no pane, when the pane's current tab is not a CustomQueryTab, or when
        /// that tab reports no current editor.
        /// </summary>
        public object? CurrentQueryEditor()
        {
            var controller = GetSelectedContentController() ?? GetAvailableContentController();
            if (controller != null)
            {
                var tab = controller.SelectedItem as CustomQueryTab;
                if (tab != null)
                {
                    var editor = tab.Controller.CurrentQueryEditor();
                    if (editor != null)
                    {
                        return editor;
                    }
                }
            }


            return null;
        }

        /// <summary>
        /// Nothing happens unless the current tab is a query tab. Two passes over its split parts:
        /// first the CustomQuery whose editor text area holds keyboard focus, otherwise the first
        /// CustomQuery found; at most one part is toggled.
        /// </summary>
        public void ToggleResultsPane()
        {
            var controller = GetSelectedContentController() ?? GetAvailableContentController();
            if (controller == null)
            {
                return;
            }

            var tab = controller.SelectedItem as CustomQueryTab;
            if (tab != null)
            {
                foreach (var v in tab.Controller.SplitView.Children)
                {
                    var cQuery = v as CustomQuery;
                    if (cQuery != null && cQuery.EditorController.QueryEditor.TextArea == Keyboard.FocusedElement)
                    {
                        cQuery.ToggleResultsPane();
                        return;
                    }
                }

                foreach(var v in tab.Controller.SplitView.Children)
                {
                    var cQuery = v as CustomQuery;
                    if (cQuery != null)
                    {
                        cQuery.ToggleResultsPane();
                        return;
                    }
                }
            }
        }


        /// <summary>
        /// Out-of-range indexes, negative ones included, are ignored; with 3 tabs, index 3 does
        /// nothing and index 2 selects the last tab.
        /// </summary>
        public void ContentSwitchTo(int index)
        {
            var controller = GetSelectedContentController() ?? GetAvailableContentController();
            if (controller == null)
            {
                return;
            }

            if (index < 0 || index >= controller.ContentTab.Items.Count)
            {
                return;
            }

            controller.ContentTab.SelectedIndex = index;
        }

        /// <summary>
        /// Each tab type reaches its theme reload through a different member path; continue stops
        /// at the first matching type, and tabs of other types are left as they are.
        /// </summary>
        public void ReloadTheme()
        {
            foreach (var v in Children)
            {
                var controller = v as ContentController;
                if (controller != null)
                {
                    foreach (var v1 in controller.ContentTab.Items)
                    {
                        var tab = v1 as CustomQueryTab;
                        if (tab != null)
                        {
                            tab.Controller.ReloadTheme();
                            continue;
                        }

                        var tableTab = v1 as TableTab;
                        if (tableTab != null)
                        {
                            tableTab.TableData.ReloadTheme();
                            continue;
                        }

                        var viewTab = v1 as ViewTab;
                        if (viewTab != null)
                        {
                            viewTab.ReloadTheme();
                            continue;
                        }

                        var functionTab = v1 as FunctionTab;
                        if (functionTab != null)
                        {
                            functionTab.FunctionController.EditorController.ReloadTheme();
                            continue;
                        }

                        var sequenceTab = v1 as SequenceTab;
                        if (sequenceTab != null)
                        {
                            sequenceTab.SqlController.EditorController.ReloadTheme();
                            continue;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clears IsUnusedTab on every tab of the listed types in every pane; the checks are
        /// independent, so a tab matching several types is cleared through each.
        /// </summary>
        public void NotifyTabModeChanged()
        {
            foreach (var v in Children)
            {
                var controller = v as ContentController;
                if (controller != null)
                {
                    foreach (var v1 in controller.ContentTab.Items)
                    {
                        if (v1 is ItemTab)
                        {
                            ((ItemTab)v1).IsUnusedTab = false;
                        }

                        if (v1 is FunctionTab)
                        {
                            ((FunctionTab)v1).IsUnusedTab = false;
                        }

                        if (v1 is SequenceTab)
                        {
                            ((SequenceTab)v1).IsUnusedTab = false;
                        }

                        if (v1 is ItemOverviewTab)
                        {
                            ((ItemOverviewTab)v1).IsUnusedTab = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Refreshing the advanced filter controls' item views makes their items render again; only
        /// table and view tabs are touched.
        /// </summary>
        public void NotifyLanguageChanged()
        {
            foreach (var v in Children)
            {
                var controller = v as ContentController;
                if (controller != null)
                {
                    foreach (var v1 in controller.ContentTab.Items)
                    {
                        var tableTab = v1 as TableTab;
                        if (tableTab != null)
                        {
                            tableTab.DataController.AdvancedFilterControl.Items.Refresh();
                        }

                        var viewTab = v1 as ViewTab;
                        if (viewTab != null)
                        {
                            viewTab.DataController.AdvancedFilterControl.Items.Refresh();
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Two phases: every pane is asked first and collects the query controllers whose changes
        /// must be discarded; if any pane refuses, nothing is discarded or closed and false is
        /// returned. Only when all agree are the collected controllers discarded and the prepared
        /// tabs closed.
        /// </summary>
        public bool CheckAndCloseQueryTabs()
        {
            var pendingDiscards = new List<CustomQueryController>();
            if (!PrepareQueryTabsForClose(pendingDiscards))
            {
                return false;
            }

            foreach (var controller in pendingDiscards)
            {
                controller.DiscardQueryChangesForClose();
            }

            ClosePreparedQueryTabs();
            return true;
        }

        /// <summary>
        /// Every pane is asked even after one has returned false, because the type test and the
        /// call are evaluated for each child; the result is true only when all panes agree.
        /// </summary>
        public bool PrepareQueryTabsForClose(ICollection<CustomQueryController> pendingDiscards)
        {
            bool ok = true;
            foreach (var v in Children)
            {
                var controller = v as ContentController;
                if (controller != null && !controller.PrepareQueryTabsForClose(pendingDiscards))
                {
                    ok = false;
                }
            }

            return ok;
        }

        /// <summary>
        /// Meant to follow a successful PrepareQueryTabsForClose, as in CheckAndCloseQueryTabs.
        /// </summary>
        public void ClosePreparedQueryTabs()
        {
            foreach (var v in Children)
            {
                var controller = v as ContentController;
                if (controller != null)
                {
                    controller.ClosePreparedQueryTabs();
                }
            }
        }

        /// <summary>
        /// Tab items are copied to a list before the walk, so changes to the tab collection cannot
        /// break the enumeration. Query tabs are followed down to each result grid, including those
        /// held by result-list items. The return value is always true.
        /// </summary>
        public bool UpdateAdvancedFilterSetting()
        {
            foreach (var v in Children)
            {
                var controller = v as ContentController;
                if (controller != null)
                {
                    var contents = controller.ContentTab.Items.Cast<object>().ToList();

                    foreach (var v1 in contents)
                    {
                        var tableTab = v1 as TableTab;
                        if (tableTab != null)
                        {
                            tableTab.DataController.UpdateAdvancedFilterSetting();
                        }

                        var viewTab = v1 as ViewTab;
                        if (viewTab != null)
                        {
                            viewTab.DataController.UpdateAdvancedFilterSetting();
                        }

                        var queryTab = v1 as CustomQueryTab;
                        if (queryTab != null)
                        {
                            foreach (var v2 in queryTab.Controller.SplitView.Children)
                            {
                                var customQuery = v2 as CustomQuery;
                                if (customQuery != null)
                                {
                                    foreach (var v3 in customQuery.tabControl.Items)
                                    {
                                        var queryResultTab = v3 as QueryResultTab;
                                        if (queryResultTab != null)
                                        {
                                            queryResultTab.ResultController.UpdateColumnSource();
                                        }

                                        var queryResultListTab = v3 as QueryResultListTab;
                                        if (queryResultListTab != null)
                                        {
                                            foreach (var v4 in queryResultListTab.ResultList.ResultSource)
                                            {
                                                var treeItem = v4 as QueryResultTreeItem;
                                                if (treeItem != null)
                                                {
                                                    treeItem.ResultController.UpdateColumnSource();
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Dropped files go to the selected, first or a new pane; the event is marked handled only
        /// when some pane received it.
        /// </summary>
        private void FileDrop(object sender, DragEventArgs e)
        {
            var controller = GetSelectedContentController() ?? GetAvailableContentController() ?? CreateContentController(null);
            if (controller != null)
            {
                controller.FileDrop(sender, e);
                e.Handled = true;
            }
        }

        #region ContentController
        public void CleanUpTab(SQLItem item)
        {
            foreach (var v in Children)
            {
                var controller = v as ContentController;
                if (controller != null)
                {
                    controller.CleanUpTab(item);
                }
            }
        }

        /// <summary>
        /// Builds a name from "Pane", the value DateTimeUtils.ConvertToUnixTimestamp gives for the
        /// current local time, and a random non-negative int; both column names are derived from
        /// it, and CloseContentController finds those columns by it.
        /// </summary>
        private string GetUUID()
        {
            return string.Format(
                "Pane{0}{1}",
                DateTimeUtils.ConvertToUnixTimestamp(DateTime.Now),
                new Random().Next());
        }

        /// <summary>
        /// Returns null without touching the grid when DatabaseSv is null. Otherwise builds a
        /// splitter and a pane, wires the pane's events to this control, inserts the pair after
        /// prev or at the end, and refreshes column positions, widths and close buttons.
        /// </summary>
        private ContentController? CreateContentController(ContentController? prev)
        {
            // if the database is null then we should not show editor
            if (DatabaseSv == null)
            {
                return null;
            }

            var uuid = GetUUID();

            // The 10-unit border on each side, offset by a -10 margin, lets the splitter reach
            // past its 1-unit column on both sides without widening the column.
            var splitter = new GridSplitter()
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                BorderThickness = new Thickness(10, 0, 10, 0),
                Margin = new Thickness(-10, 0, -10, 0),
                FocusVisualStyle = null
            };

            var controller = new ContentController(uuid, DatabaseSv);
            // Both columns are named from the pane's UUID; CloseContentController relies on these
            // names to find and remove them.
            var splitterColumn = new ColumnDefinition()
            {
                Name = uuid + "Splitter",
                Width = new GridLength(SplitterWidth)
            };

            // Pane columns start star-sized with a minimum width; BuildSplittedViewSizes may
            // switch them to a fixed width.
            var paneColumn = new ColumnDefinition()
            {
                Name = uuid + "Pane",
                Width = new GridLength(1, GridUnitType.Star),
                MinWidth = MinSplittedWidth
            };

            // A resource reference rather than a fixed brush, so the splitter follows later
            // changes to AppSeparatorBrush.
            splitter.SetResourceReference(BackgroundProperty, "AppSeparatorBrush");

            // Focus inside a pane makes it the only selected pane.
            controller.OnContentGotFocus += SetSelectedContentController;

            // The forwarders are lambdas that read this control's events when the pane fires, so
            // subscribers added after creation also receive them, and nulling the events in
            // CleanUpForRemoval cuts them off.
            controller.SelectedItemClosed += (object o, EventArgs e) => SelectedItemClosed?.Invoke(o, e);
            controller.ContentRowsChanged += (List<RowInterface> o1, List<ColumnInterface> o2, RowType o3, SQLItem o4) => ContentRowsChanged?.Invoke(o1, o2, o3, o4);
            controller.ValidateActionControls += (object o1, EventArgs o2) => ValidateActionControls?.Invoke(o1, o2);
            controller.BuildTitle += (object o1, EventArgs o2) => BuildTitle?.Invoke(o1, o2);
            controller.CustomQuerySave += (object o1, EventArgs o2) => CustomQuerySave?.Invoke(o1, o2);
            controller.OpenRowDetailHandler += (object o1, EventArgs o2) => OpenRowDetailHandler?.Invoke(o1, o2);
            controller.OverviewOpenItemEvent += (object o1, EventArgs o2) => OverviewOpenItemEvent?.Invoke(o1, o2);
            controller.OnSwitchTab += (object o1) => OnSwitchTab?.Invoke(o1);
            // Split, close and empty-tab requests are handled here because they change the grid
            // this control owns.
            controller.OnAddSplitView += OnAddSplitView;
            controller.OnCloseSplitView += OnCloseSplitView;
            controller.OnTabsEmpty += OnTabsEmpty;
            controller.OpenForeignKeyEvent += (SQLForeignKey o1, RowInterface o2, Connection o3) => OpenForeignKeyEvent?.Invoke(o1, o2, o3);
            controller.OnOpenItemOverview += () => OnOpenItemOverview?.Invoke();

            // IndexOf gives -1 for a prev that is not a child, such as null, and the pair is
            // appended. Otherwise it goes right after prev: inserting the pane column and then the
            // splitter column at one index leaves the splitter first, e.g. [S0, C0, S1, C1] with
            // prev C0 at 1 becomes [S0, C0, Sn, Cn, S1, C1], with the columns shifting the same
            // way.
            int index = SplitView.Children.IndexOf(prev);
            // When prev is the last child, appending and inserting after it give the same order.
            if (index < 0 || index == SplitView.Children.Count - 1)
            {
                SplitView.ColumnDefinitions.Add(splitterColumn);
                SplitView.ColumnDefinitions.Add(paneColumn);
                SplitView.Children.Add(splitter);
                SplitView.Children.Add(controller);
            }
            else
            {
                SplitView.ColumnDefinitions.Insert(index + 1, paneColumn);
                SplitView.ColumnDefinitions.Insert(index + 1, splitterColumn);
                SplitView.Children.Insert(index + 1, controller);
                SplitView.Children.Insert(index + 1, splitter);
            }

            // Hide leftmost splitter
            SplitView.ColumnDefinitions[0].Width = new GridLength(0);
            // Grid.Column of every child is reset to its index, since an insertion in the middle
            // shifts every child after it.
            UpdateSplitItemPositions();
            BuildSplittedViewSizes();
            UpdateCloseButtons();

            // If this is the first ContentController or nothing else is selected, select it so that 
            // actions can work correctly
            if (GetSelectedContentController() == null)
            {
                controller.IsSelected = true;
            }

            return controller;
        }

        /// <summary>
        /// Recomputes pane widths on each container resize until teardown begins.
        /// </summary>
        private void ContainerSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (isTearingDown)
            {
                return;
            }

            BuildSplittedViewSizes();
        }

        /// <summary>
        /// The new pane is inserted right after the requesting one and selected, so the following
        /// OpenItem, OpenItemOverview or AddCustomQueryTab call targets it; any other parameter
        /// type leaves the new pane empty.
        /// </summary>
        private void OnAddSplitView(ContentController controller, SplitViewOpenParam param)
        {
            var newController = CreateContentController(controller);
            if (newController == null)
            {
                return;
            }

            SetSelectedContentController(newController.UUID);
            if (param is SplitViewOpenItem)
            {
                var item = (SplitViewOpenItem)param;
                OpenItem(item.Item, false, null);
            } else if (param is SplitViewOpenOverview)
            {
                var overviewItem = (SplitViewOpenOverview)param;
                OpenItemOverview(overviewItem.Schema, false, null);
            } else if (param is SplitViewOpenEditor)
            {
                AddCustomQueryTab(null, false);
            }
        }
        private void OnCloseSplitView(ContentController controller)
        {
            // The scope is given a callback that runs this method again for the same pane; while
            // it reports waiting, or once the pane is no longer a child, nothing is closed. The
            // scope is disposed when the method returns.
            using var closeScope = EditorCloseScope.Enter(controller, () => OnCloseSplitView(controller));
            if (closeScope.IsWaiting || !Children.Contains(controller))
            {
                return;
            }

            // A pane whose query tabs refuse to close stays open.
            if (!controller.CheckAndCloseQueryTabs())
            {
                return;
            }

            controller.CloseContent();
            CloseContentController(controller);
        }
        /// <summary>
        /// The pane whose last tab closed is always removed, even when it was the only one; the
        /// empty event is raised only when the empty-state setting is on and no pane is left.
        /// </summary>
        private void OnTabsEmpty(ContentController controller)
        {
            CloseContentController(controller);

            if (!AppDelegate.AppSetting.EmptyStateEnabled)
            {
                return;
            }

            if (ContentCount == 0)
            {
                OnSplitViewEmpty?.Invoke();
            }
        }

        /// <summary>
        /// Removal relies on child index i matching column index i. Indexes are gathered from the
        /// end, so a pane at columns 2 and 3 gives [3, 2], and removing 3 first leaves index 2
        /// pointing at the splitter.
        /// </summary>
        public void CloseContentController(ContentController controller)
        {
            // The pane is cleaned up before it leaves the grid.
            controller.CleanUpForRemoval();

            List<int> indexsToRemove = new List<int>();
            for (int i = SplitView.ColumnDefinitions.Count - 1; i >= 0; i--)
            {
                if (SplitView.ColumnDefinitions[i].Name == controller.UUID + "Splitter" ||
                   SplitView.ColumnDefinitions[i].Name == controller.UUID + "Pane")
                {
                    indexsToRemove.Add(i);
                }
            }

            foreach (var i in indexsToRemove)
            {
                // Bounds checks skip an index that no longer exists in either collection.
                if (i >= 0 && i < SplitView.ColumnDefinitions.Count)
                {
                    SplitView.ColumnDefinitions.RemoveAt(i);
                }

                if (i >= 0 && i < SplitView.Children.Count)
                {
                    SplitView.Children.RemoveAt(i);
                }
            }


            // Remaining children get consecutive column numbers again.
            for (var index = 0; index < SplitView.Children.Count; index++)
            {
                var child = SplitView.Children[index];
                child.SetValue(Grid.ColumnProperty, index);
            }

            BuildSplittedViewSizes();
            UpdateCloseButtons();

            // Selection only needs to move when the closed pane was the selected one.
            if (!controller.IsSelected)
            {
                return;
            }

            // Select any other controller
            var children = Children;
            // First choice is the pane that has moved into a removed position, the former right
            // neighbour: with [S0, C0, S1, C1, S2, C2] and C1 closed, indexes [3, 2] now hold C2
            // at 3. The list is taken after removal, so only a shifted pane can match.
            for (int i = 0; i < children.Count; i++)
            {
                var v = children[i];
                if (v == null)
                {
                    continue;
                }

                var cController = v as ContentController;
                if (cController != null && indexsToRemove.Contains(i))
                {
                    SetSelectedContentController(cController.UUID);
                    return;
                }
            }

            // With no right neighbour the rightmost remaining pane is selected; if no pane
            // remains, nothing is selected.
            var reversed = children.ToList();
            reversed.Reverse();

            foreach (var v in reversed)
            { 

                var cController = v as ContentController;
                if (cController != null)
                {
                    SetSelectedContentController(cController.UUID);
                    return;
                }
            }
        }
        /// <summary>
        /// Prefers the selected pane, then the leftmost pane, and returns null when the grid holds
        /// no pane.
        /// </summary>
        private ContentController? GetAvailableContentController()
        {
            foreach (var v in Children)
            {
                var controller = v as ContentController;
                if (controller != null && controller.IsSelected)
                {
                    return controller;
                }
            }

            foreach (var v in Children)
            {
                var controller = v as ContentController;
                if (controller != null)
                {
                    return controller;
                }
            }

            return null;
        }

        /// <summary>
        /// Cycles through the panes with wrap-around, starting from the first pane when none is
        /// selected. Adding Count before % keeps the index non-negative: with 3 panes and the first
        /// selected, offset -1 gives (0 - 1 + 3) % 3 = 2, the last pane.
        /// </summary>
        private bool SelectRelativePane(int offset)
        {
            var controllers = Children.OfType<ContentController>().ToList();
            if (controllers.Count <= 1)
            {
                return false;
            }

            var selectedController = GetSelectedContentController() ?? controllers[0];
            var index = controllers.IndexOf(selectedController);
            if (index < 0)
            {
                index = 0;
            }

            var next = controllers[(index + offset + controllers.Count) % controllers.Count];
            SetSelectedContentController(next.UUID);
            // Keyboard focus moves along with the selection flag.
            next.Focus();
            return true;
        }

        /// <summary>
        /// Returns the leftmost pane with IsSelected set, or null.
        /// </summary>
        private ContentController? GetSelectedContentController()
        {
            foreach (var v in Children)
            {
                var controller = v as ContentController;
                if (controller != null && controller.IsSelected)
                {
                    return controller;
                }
            }

            return null;
        }

        /// <summary>
        /// Sets IsSelected on the pane with this UUID and clears it on all others; an unknown UUID
        /// leaves no pane selected.
        /// </summary>
        private void SetSelectedContentController(string uuid)
        {
            foreach (var v in Children)
            {
                var controller = v as ContentController;
                if (controller != null)
                {
                    controller.IsSelected = controller.UUID == uuid;
                }
            }
        }

        /// <summary>
        /// Aligns each child's Grid.Column with its index, which is also the index of its paired
        /// column definition.
        /// </summary>
        private void UpdateSplitItemPositions()
        {
            var children = Children;
            for (var index = 0; index < children.Count; index++)
            {
                var child = children[index];
                if (child != null)
                {
                    child.SetValue(Grid.ColumnProperty, index);
                }
            }
        }

        private void BuildSplittedViewSizes()
        {
            if (SplitView.ColumnDefinitions.Count == 0)
            {
                return;
            }

            // Each pane owns two columns, so this is the pane count.
            var splitCount = SplitView.ColumnDefinitions.Count / 2;
            // (W + 1) / n - 1 equals (W - (n - 1)) / n, a pane's share once the n - 1 visible
            // one-unit splitters are taken out, the first being hidden. With W = 1000, two panes
            // give 499.5 and share the space as equal stars; three give about 332.7, so each pane
            // is fixed at 390 and horizontal scrolling turns on.
            if ((Container.ActualWidth + 1) / splitCount - 1 > MinSplittedWidth)
            {
                foreach (ColumnDefinition column in SplitView.ColumnDefinitions)
                {
                    if (column.Name.EndsWith("Pane"))
                    {
                        column.Width = new GridLength(1, GridUnitType.Star);
                    }
                }

                HScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            }
            else
            {
                foreach (ColumnDefinition column in SplitView.ColumnDefinitions)
                {
                    if (column.Name.EndsWith("Pane"))
                    {
                        column.Width = new GridLength(MinSplittedWidth);
                    }
                }

                HScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            }
        }

        /// <summary>
        /// Close buttons are enabled only while more than one pane exists; every pane is updated so
        /// the flags change together when the count crosses two.
        /// </summary>
        private void UpdateCloseButtons()
        {
            var canClose = ContentCount > 1;
            foreach (var child in Children)
            {
                if (child is ContentController controller)
                {
                    controller.SetCloseButtonEnabled(canClose);
                }
            }
        }
        #endregion

        #region ContentTab
        /// <summary>
        /// Re-raised for every pane through the forwarding lambdas in CreateContentController, and
        /// cleared in CleanUpForRemoval.
        /// </summary>
        public event SelectedRowsEventHandler ContentRowsChanged;
        public event EventHandler SelectedItemClosed;
        public event EventHandler ValidateActionControls;
        public event EventHandler BuildTitle;
        public event EventHandler CustomQuerySave;
        public event EventHandler OpenRowDetailHandler;

        private void ContentTabBuildTitle(object sender, EventArgs e)
        {
            BuildTitle?.Invoke(sender, e);
        }

        private void ContentTabSelectedRowsChanged(List<RowInterface> rows, List<ColumnInterface> columns, RowType type, SQLItem item)
        {
            ContentRowsChanged?.Invoke(rows, columns, type, item);
        }

        private void ContentTabSelectedItemClosed(object sender, EventArgs e)
        {
            SelectedItemClosed?.Invoke(sender, e);
        }

        private void CustomQuerySaveQuery(object sender, EventArgs e)
        {
            CustomQuerySave?.Invoke(sender, e);
        }

        private void OpenRowDetail(object sender, EventArgs e)
        {
            OpenRowDetailHandler?.Invoke(sender, e);
        }

        /// <summary>
        /// Unlike the public commands, this uses only the selected pane and does nothing when none
        /// is selected; the query is inserted without executing.
        /// </summary>
        private void OpenQueryInNewTab(object sender, EventArgs e)
        {
            var controller = GetSelectedContentController();
            controller?.InsertQuery(sender, false);
        }

        private void ValidateActions(object sender, EventArgs e)
        {
            ValidateActionControls?.Invoke(sender, e);
        }

        #endregion

        #region Cache
        /// <summary>
        /// One SplitPaneCache per pane in left-to-right order; splitters add no entry and an empty
        /// grid gives an empty list.
        /// </summary>
        public List<SplitPaneCache> BuildCache()
        {
            var result = new List<SplitPaneCache>();

            foreach (var v in Children)
            {
                var controller = v as ContentController;
                if (controller != null)
                {
                    result.Add(controller.BuildCache());
                }
            }
            return result;
        }
        #endregion
    }
}
