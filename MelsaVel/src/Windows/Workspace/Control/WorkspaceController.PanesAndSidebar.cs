/*
 * Handles teardown, pane layout, console output, file watching, keyboard tab switching and the
 * sidebar search menu for the workspace control. Pane visibility lives in two places that must
 * agree: the persisted AppSetting sizes and hidden flags, and the local IsHide*Pane flags. A size
 * of 20 or less always means hidden. Layout methods read both to size the grid rows and columns
 * and then call LoadPaneStates. CloseContent is the single exit path; once IsWorkspaceClosed is
 * set it does nothing more. It detaches every handler wired to services, trees, search results and
 * the split view, then stops the watchers that StartWatcher created.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using GenerativeAI;
using Newtonsoft.Json;
using static MelsaVel.Source.Windows.AppDelegate;
using MelsaVel.Source.Drivers.SQL;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Form;
using Task = System.Threading.Tasks.Task;

namespace MelsaVel.Source.Windows.Workspace.Control;

public partial class WorkspaceController : UserControl, INotifyPropertyChanged
{
    /// <summary>
    /// Runs at most once per controller, because the IsWorkspaceClosed flag set below makes later
    /// calls return at once. The order matters: Mongo work is cancelled before notifications are
    /// disconnected. Pending row edits are discarded as Canceled before RowDetail.ClearData wipes
    /// the values.
    /// </summary>
    public void CloseContent()
    {
        if (this.IsWorkspaceClosed)
        {
            return;
        }
        // Set before any teardown work, so a re-entrant call made by a handler during teardown
        // returns instead of unsubscribing twice.
        this.IsWorkspaceClosed = true;
        // Each Mongo-backed tab cancels its own work first, so nothing is still running when the
        // notification link below is removed.
        foreach (TableTab item in this.AllMongoTables())
        {
            item.CancelMongoForTeardown();
        }
        this.DisconnectMongoNotifications();
        this.RowDetail.PrepareForDatabaseDiscard(RowDetailEditOutcome.Canceled);
        this.ResetReconnectState();
        // A new delegate instance removes the earlier subscription because delegate equality
        // compares target and method. Each removal here must match the exact handler that was
        // added, or the service keeps a reference to this controller.
        this.GotFocus -= new RoutedEventHandler(this.WorkspaceControllerGotFocus);
        this.LastFocusedElement = null;
        this.RowDetail.ClearData();
        this.DatabaseSv.StatusCb -= new DatabaseService.StatusCallBack(this.UpdateConnectionProgress);
        this.DatabaseSv.TrafficCb -= new EventHandler(this.ReportTraffic);
        this.DatabaseSv.TaskCb -= new EventHandler(this.ReportTask);
        this.DatabaseSv.ExecuteCb -= new EventHandler(this.LogQuery);
        this.DatabaseSv.RunPlugin -= new EventHandler(this.RunPlugin);
        this.DatabaseSv.Refresh -= new DatabaseService.UndoRedoUIEventHandler(this.UndoRedoUI);
        this.DatabaseSv.DatabaseDisconnected -= new EventHandler(this.DatabaseDisconnected);
        this.ItemListControl.ItemListTree.LoadItem -= new ItemTreeView.LoadItemHandler(this.LoadItem);
        this.ItemListControl.ItemListTree.OpenItemOverviewEvent -= new RoutedEventHandler(this.OpenItemOverview);
        this.ItemListControl.ItemListTree.ShowDiagramEvent -= new RoutedEventHandler(this.ShowDiagram);
        this.ItemListControl.ItemListTree.ValidateControlsHandler -= new EventHandler(this.ValidateActionControls);
        this.ItemListControl.ItemListTree.AfterTreeColumnStructureChanged -= new Action<SQLItem, RowInterface, bool>(this.OnAfterTreeColumnStructureChanged);
        this.ItemListControl.ItemListTree.FilterItemsHandler -= new EventHandler(this.FilterItemsHandler);
        this.ItemListControl.ItemListTree.CleanUpTabHandler -= new EventHandler(this.CleanUpTab);
        this.ItemListControl.ValidateControlsHandler -= new EventHandler(this.ValidateActionControls);
        this.ItemListControl.SchemaChanged -= new EventHandler(this.ChangeSchema);
        this.ItemListControl.OpenStructure -= new EventHandler(this.OpenStructure);
        this.ItemListControl.OpenDocumentMode -= new EventHandler<int>(this.OpenDocumentMode);
        this.ItemListControl.OpenSearchInDatabaseHandler -= new EventHandler(this.OpenSearchInDatabase);
        this.ItemListControl.OnReloadData -= new EventHandler(this.ReloadDataFromItemList);
        this.DatabaseSearchControl.SearchInDatabaseClosed -= new EventHandler(this.CloseSearchInDatabase);
        this.DatabaseSearchControl.OpenSearchInDatabaseResult -= new DatabaseSearchController.OpenSearchInDatabaseResultHandler(this.OpenSearchInDatabaseResult);
        this.WPSplitView.SelectedItemClosed -= new EventHandler(this.ContentTabSelectedItemClosed);
        this.WPSplitView.ContentRowsChanged -= new SelectedRowsEventHandler(this.ContentTabSelectedRowsChanged);
        this.WPSplitView.ValidateActionControls -= new EventHandler(this.ValidateActionControls);
        this.WPSplitView.BuildTitle -= new EventHandler(this.ContentTabBuildTitle);
        this.WPSplitView.CustomQuerySave -= new EventHandler(this.CustomQuerySaveQuery);
        this.WPSplitView.OpenRowDetailHandler -= new EventHandler(this.OpenRowDetail);
        this.WPSplitView.OverviewOpenItemEvent -= new EventHandler(this.OverviewOpenItem);
        this.WPSplitView.OnSwitchTab -= new WorkspaceSplitViewController.ContentTabOnSwitchTabEventHandler(this.ContentTabOnSwitchTab);
        this.WPSplitView.OnSplitViewEmpty -= new WorkspaceSplitViewController.WorkspacSplitViewOnSplitViewEmptyEventHandler(this.OnSplitViewEmpty);
        this.WPSplitView.OnOpenItemOverview -= new WorkspaceSplitViewController.WorkspaceSplitViewOnOpenItemOverviewEventHandler(this.OnOpenItemOverview);
        this.HistoryListTree.HistoryQueryOpened -= new HistoryTreeView.HistoryQueryOpenedEventHandler(this.InsertHistoryQuery);
        this.HistoryListTree.HistorySavedHandler -= new EventHandler(this.HistorySaved);
        this.HistoryListTree.HistoryReloadHandler -= new EventHandler(this.UpdateLeftSideBarTutorial);
        this.FavoriteListTree.InsertQueryHandler -= new EventHandler(this.InsertQuery);
        this.FavoriteListTree.OpenQueryInNewTabHandler -= new EventHandler(this.OpenFavoriteInNewTab);
        this.FavoriteListTree.RunQueryHandler -= new EventHandler(this.RunQuery);
        this.FavoriteListTree.FavoriteReloadedHandler -= new EventHandler(this.UpdateLeftSideBarTutorial);
        this.FavoriteListTree.FavoriteReloadedHandler -= new EventHandler(this.RefreshQuerySearch);
        // Called after the favorite handlers are detached, so the tree's own cleanup cannot raise
        // events back into this controller.
        this.FavoriteListTree.CleanUpForRemoval();
        this.QuerySearchResults.OpenRequested -= new Action<QuerySearchItem, QuerySearchMatch>(this.OpenQuerySearchResult);
        this.QuerySearchResults.RunRequested -= new Action<QuerySearchItem>(this.RunQuerySearchResult);
        this.QuerySearchResults.EscapeRequested -= new Action(this.FocusQuerySearchField);
        // Emptying the search text resets the results list, so no matches from this connection
        // stay on display.
        this.QuerySearchResults.SetText("");
        this.HistorySearchResults.OpenRequested -= new Action<QuerySearchItem, QuerySearchMatch>(this.OpenQuerySearchResult);
        this.HistorySearchResults.RunRequested -= new Action<QuerySearchItem>(this.RunQuerySearchResult);
        this.HistorySearchResults.EscapeRequested -= new Action(this.FocusHistorySearchField);
        this.HistorySearchResults.SetText("");
        // A static event keeps its subscribers reachable for the life of the process, so this
        // removal is what lets a closed workspace be collected.
        LicensePolicy.Changed -= LicensePolicyChanged;
        this.RowDetail.RowDetailValueChanged -= new RowDetailController.RowDetailValueChangedEventHandler(this.RowDetailReloadCurrentTab);
        this.RowDetail.VisibilityInParent -= new RowDetailController.RowDetailVisibilityInParentHandler(this.RowDetailVisibilityInParentHandler);
        // Cancels any console render still waiting in LoadConsoleDataIfNeeded before the source is
        // disposed. That way the delayed continuation sees a canceled task and does not touch the
        // editor.
        this.LogSoure?.Cancel();
        this.LogSoure?.Dispose();
        this.LogSoure = null;
        this.StopWatcher();
        this.ViewUsingEncodings.Clear();
        // The split view is torn down in three calls, in this order: begin teardown, close its
        // content, then release its resources.
        this.WPSplitView.BeginTeardownForRemoval();
        this.WPSplitView.CloseContent();
        this.WPSplitView.CleanUpForRemoval();
    }

    private void ReloadDataFromItemList(object sender, EventArgs e)
    {
        this.ReloadData();
    }

    public void RefreshWorkspace(object sender, RoutedEventArgs e)
    {
        this.ReloadData(sender, e);
    }

    public void ReloadCurrentTab(object sender, RoutedEventArgs e)
    {
        this.WPSplitView.ReloadCurrentTab();
    }

    private WeakReference<UIElement> LastFocusedElement { get; set; }

    /// <summary>
    /// GotFocus is a routed event, so OriginalSource is the actual inner element. A TreeViewItem is
    /// replaced by the controller itself, so Refocus targets the workspace rather than that tree
    /// item. A weak reference keeps an element removed from the tree from being held alive by this
    /// record.
    /// </summary>
    private void WorkspaceControllerGotFocus(object sender, RoutedEventArgs e)
    {
        UIElement element = (e.OriginalSource is TreeViewItem) ? this : (e.OriginalSource as UIElement);
        this.LastFocusedElement = ((element == null) ? null : new WeakReference<UIElement>(element));
    }

    /// <summary>
    /// Focus() returns false on an element that is not focusable, so Focusable is forced on first.
    /// If the element was collected or still refuses focus, the controller itself takes focus
    /// instead.
    /// </summary>
    public void Refocus()
    {
        WeakReference<UIElement> lastFocusedElement = this.LastFocusedElement;
        if (lastFocusedElement != null && lastFocusedElement.TryGetTarget(out var target))
        {
            target.Focusable = true;
            if (!target.Focus())
            {
                this.Focus();
            }
        }
        else
        {
            this.Focus();
        }
    }

    /// <summary>
    /// Settles the hidden flags from the stored sizes when the workspace is laid out. For example,
    /// a stored RightSidebarWidth of 15 sets IsHideRightSideBar, and the stored width stays
    /// untouched. Nothing is saved here; the change persists only when a later call saves
    /// AppSetting.
    /// </summary>
    private void SetupPaneLocal()
    {
        if (AppSetting.RightSidebarWidth <= 20)
        {
            AppSetting.IsHideRightSideBar = true;
        }
        this.IsHideRightPane = AppSetting.IsHideRightSideBar;
        this.UpdateLayoutRightPane();
        if (AppSetting.LeftSidebarWidth <= 20)
        {
            AppSetting.IsHideLeftSideBar = true;
        }
        this.IsHideLeftPane = AppSetting.IsHideLeftSideBar;
        this.UpdateLayoutLeftPane();
        if (AppSetting.ConsoleBottomBarHeight <= 20)
        {
            AppSetting.IsHideBottomBar = true;
        }
        this.IsHideBottomPane = AppSetting.IsHideBottomBar;
        this.UpdateLayoutBottomPane();
    }

    /// <summary>
    /// Applies a new width and saves it. Given 300, the width is stored and the pane is shown.
    /// Given 10, only the hidden flag changes and the old width is kept, so showing the pane again
    /// brings back its last real width.
    /// </summary>
    private void SetRightPaneWidth(int value)
    {
        if (value > 20)
        {
            AppSetting.RightSidebarWidth = value;
            AppSetting.IsHideRightSideBar = false;
            this.IsHideRightPane = false;
        }
        else
        {
            AppSetting.IsHideRightSideBar = true;
            this.IsHideRightPane = true;
        }
        AppSetting.Save();
        this.UpdateLayoutRightPane();
    }

    /// <summary>
    /// A hidden pane gets a zero-width column and no separator. A visible pane gets its stored
    /// width, and the separator appears only when that width is over 20. LoadPaneStates runs after
    /// the sizes change so it sees the new layout.
    /// </summary>
    private void UpdateLayoutRightPane()
    {
        if (this.IsHideRightPane)
        {
            this.RightPaneSize.Width = new GridLength(0.0);
            this.RightSeparator.Visibility = Visibility.Collapsed;
        }
        else
        {
            this.RightPaneSize.Width = new GridLength(AppSetting.RightSidebarWidth);
            this.RightSeparator.Visibility = ((AppSetting.RightSidebarWidth > 20) ? Visibility.Visible : Visibility.Collapsed);
        }
        this.LoadPaneStates();
    }

    /// <summary>
    /// Same rule as the right pane: widths of 20 or less only hide the pane and keep the previous
    /// stored width.
    /// </summary>
    private void SetLeftPaneWidth(int value)
    {
        if (value > 20)
        {
            AppSetting.LeftSidebarWidth = value;
            AppSetting.IsHideLeftSideBar = false;
            this.IsHideLeftPane = false;
        }
        else
        {
            AppSetting.IsHideLeftSideBar = true;
            this.IsHideLeftPane = true;
        }
        AppSetting.Save();
        this.UpdateLayoutLeftPane();
    }

    /// <summary>
    /// Mirrors UpdateLayoutRightPane for the left column, using LeftSidebarWidth.
    /// </summary>
    private void UpdateLayoutLeftPane()
    {
        if (this.IsHideLeftPane)
        {
            this.LeftPaneSize.Width = new GridLength(0.0);
            this.LeftSeparator.Visibility = Visibility.Collapsed;
        }
        else
        {
            this.LeftPaneSize.Width = new GridLength(AppSetting.LeftSidebarWidth);
            this.LeftSeparator.Visibility = ((AppSetting.LeftSidebarWidth > 20) ? Visibility.Visible : Visibility.Collapsed);
        }
        this.LoadPaneStates();
    }

    /// <summary>
    /// Like the side panes, but it also fills the console. IsHideBottomPane is cleared before
    /// LoadConsoleDataIfNeeded runs, because that method returns early while the pane counts as
    /// hidden.
    /// </summary>
    private void SetBottomPaneHeight(int value)
    {
        if (value > 20)
        {
            AppSetting.ConsoleBottomBarHeight = value;
            AppSetting.IsHideBottomBar = false;
            this.IsHideBottomPane = false;
            this.LoadConsoleDataIfNeeded();
        }
        else
        {
            AppSetting.IsHideBottomBar = true;
            this.IsHideBottomPane = true;
        }
        AppSetting.Save();
        this.UpdateLayoutBottomPane();
    }

    private void UpdateLayoutBottomPane()
    {
        if (this.IsHideBottomPane)
        {
            this.BottomPaneSize.Height = new GridLength(0.0);
            this.BottomSeparator.Visibility = Visibility.Collapsed;
        }
        else
        {
            this.BottomPaneSize.Height = new GridLength(AppSetting.ConsoleBottomBarHeight);
            this.BottomSeparator.Visibility = ((AppSetting.ConsoleBottomBarHeight > 20) ? Visibility.Visible : Visibility.Collapsed);
        }
        this.LoadPaneStates();
    }

    /// <summary>
    /// Only the most recent request renders. Each call cancels the earlier token source before
    /// scheduling a new 10 ms delay, so rapid calls produce one editor update.
    /// </summary>
    private void LoadConsoleDataIfNeeded()
    {
        if (this.IsHideBottomPane)
        {
            return;
        }
        if (this.Logs.Count > 0)
        {
            this.LogSoure?.Cancel();
            this.LogSoure = new CancellationTokenSource();
            // A cancelled token ends Task.Delay in the Canceled state, which the check below uses
            // to skip the update. The continuation runs off the UI thread, so the editor is
            // reached through Dispatcher.Invoke.
            Task.Delay(10, this.LogSoure.Token).ContinueWith(delegate(Task action)
            {
                if (!action.IsCanceled)
                {
                    base.Dispatcher.Invoke(delegate
                    {
                        // Entries are separated by a blank line. For example, logs "A" and "B"
                        // become "A\n\nB", and the view then scrolls to the last line.
                        this.EditorController.SetText(string.Join("\n\n", this.Logs));
                        this.EditorController.QueryEditor.ScrollToLine(this.EditorController.QueryEditor.LineCount - 1);
                        this.ConsolePlaceholder.Visibility = Visibility.Collapsed;
                    });
                }
            });
        }
        else
        {
            // With no logs, any pending render is cancelled so it cannot overwrite the cleared
            // editor, and the placeholder is shown.
            this.LogSoure?.Cancel();
            this.EditorController.SetText("");
            this.ConsolePlaceholder.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// History is watched in a per-connection subfolder named by Conn.ID, while favorites are
    /// watched in one shared folder. Writes, renames and folder changes all raise OnChanged.
    /// </summary>
    public void StartWatcher()
    {
        this.HistoryWatcher = new DirectoryWatcher(HistoryService.HistoryPath() + "\\" + this.Conn.ID, "*.*", NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.DirectoryName);
        this.HistoryWatcher.OnChanged += new EventHandler(this.HistoryWatcherReceiveChanges);
        this.FavoriteWatcher = new DirectoryWatcher(HistoryService.FavoritePath(), "*.*", NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.DirectoryName);
        this.FavoriteWatcher.OnChanged += new EventHandler(this.FavoriteWatcherReceiveChanges);
    }

    /// <summary>
    /// Each watcher is closed before its handler is removed. Both fields are then nulled, so
    /// calling this again, or calling it before StartWatcher, does nothing.
    /// </summary>
    private void StopWatcher()
    {
        if (this.HistoryWatcher != null)
        {
            this.HistoryWatcher.Close();
            this.HistoryWatcher.OnChanged -= new EventHandler(this.HistoryWatcherReceiveChanges);
        }
        if (this.FavoriteWatcher != null)
        {
            this.FavoriteWatcher.Close();
            this.FavoriteWatcher.OnChanged -= new EventHandler(this.FavoriteWatcherReceiveChanges);
        }
        this.HistoryWatcher = null;
        this.FavoriteWatcher = null;
    }

    /// <summary>
    /// History reloads right away only when its sidebar tab (index 2) is showing and history is not
    /// locked. Otherwise the tree is marked to reload later. The search is flagged stale only if
    /// its results view is currently active.
    /// </summary>
    private void HistoryWatcherReceiveChanges(object sender, EventArgs e)
    {
        if (this.LeftSidebarTab.SelectedIndex == 2 && !this.IsHistoryLocked)
        {
            this.HistoryListTree.ReloadHistory();
            this.HistorySearchResults.Refresh();
        }
        else
        {
            this.HistoryListTree.SetNeedReload();
            this.HistorySearchStale = this.HistorySearchResults.IsActive;
        }
    }

    /// <summary>
    /// Favorites reload on every change, whichever sidebar tab is showing.
    /// </summary>
    private void FavoriteWatcherReceiveChanges(object sender, EventArgs e)
    {
        this.FavoriteListTree.ReloadFavorites();
    }

    /// <summary>
    /// The method passes itself to EditorCloseScope. While the scope reports IsWaiting, or the
    /// control has no WorkspaceWindow, nothing else happens in this call.
    /// </summary>
    private void CloseWorkspaceAndEditConnection()
    {
        using EditorCloseScope editorCloseScope = EditorCloseScope.Enter(this, CloseWorkspaceAndEditConnection);
        if (editorCloseScope.IsWaiting || !(Window.GetWindow(this) is WorkspaceWindow workspaceWindow))
        {
            return;
        }
        // If this is the window's last workspace tab, the connection is handed to the window
        // through WillEditConnection before closing. The handoff is cleared if the close is
        // refused.
        if (workspaceWindow.WorkspaceTab.Items.Count == 1)
        {
            workspaceWindow.WillEditConnection = Conn;
            if (!workspaceWindow.CloseWorkspaceOf(this))
            {
                workspaceWindow.WillEditConnection = null;
            }
        }
        else if (workspaceWindow.CloseWorkspaceOf(this))
        {
            this.EditConnection(Conn);
        }
    }

    /// <summary>
    /// Form() may return null, in which case no window is shown.
    /// </summary>
    private void EditConnection(Connection connection)
    {
        FormConnection formConnection = connection.Form();
        if (formConnection != null)
        {
            formConnection.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            formConnection.Show();
        }
    }

    /// <summary>
    /// Handles Ctrl plus a digit only, with Alt and Shift both up. The top-row and numpad keys map
    /// the same way: Ctrl+1 selects index 0 and Ctrl+9 selects index 8. Any key in NumberKeys is
    /// reported as handled, even one with no case in the switch.
    /// </summary>
    public bool HandleContentTabSwitching(KeyEventArgs e)
    {
        bool isAlt = e.KeyboardDevice.Modifiers.HasFlag(ModifierKeys.Alt);
        bool isControl = e.KeyboardDevice.Modifiers.HasFlag(ModifierKeys.Control);
        bool isAltControl = isAlt && isControl;
        bool isShift = e.KeyboardDevice.Modifiers.HasFlag(ModifierKeys.Shift);
        if (this.NumberKeys.Contains(e.Key) && isControl && !isAltControl && !isShift && !isAlt)
        {
            switch (e.Key)
            {
            case Key.D1:
            case Key.NumPad1:
                this.ContentSwitchTo(0);
                break;
            case Key.D2:
            case Key.NumPad2:
                this.ContentSwitchTo(1);
                break;
            case Key.D3:
            case Key.NumPad3:
                this.ContentSwitchTo(2);
                break;
            case Key.D4:
            case Key.NumPad4:
                this.ContentSwitchTo(3);
                break;
            case Key.D5:
            case Key.NumPad5:
                this.ContentSwitchTo(4);
                break;
            case Key.D6:
            case Key.NumPad6:
                this.ContentSwitchTo(5);
                break;
            case Key.D7:
            case Key.NumPad7:
                this.ContentSwitchTo(6);
                break;
            case Key.D8:
            case Key.NumPad8:
                this.ContentSwitchTo(7);
                break;
            case Key.D9:
            case Key.NumPad9:
                this.ContentSwitchTo(8);
                break;
            }
            return true;
        }
        return false;
    }

    private void ContentSwitchTo(int index)
    {
        this.WPSplitView.ContentSwitchTo(index);
    }

    /// <summary>
    /// Remembers which sidebar tab was open so CloseSearchInDatabase can return to it.
    /// </summary>
    public void OpenSearchInDatabase(object sender, EventArgs e)
    {
        this.LastTabIndex = this.LeftSidebarTab.SelectedIndex;
        this.ShowDataSearchTab();
    }

    /// <summary>
    /// Restores the remembered tab only if its index is still in range. For example, -1 or an index
    /// beyond the current tab count falls back to tab 0.
    /// </summary>
    private void CloseSearchInDatabase(object sender, EventArgs e)
    {
        if (this.LastTabIndex >= 0 && this.LastTabIndex < this.LeftSidebarTab.Items.Count)
        {
            this.LeftSidebarTab.SelectedIndex = this.LastTabIndex;
        }
        else
        {
            this.LeftSidebarTab.SelectedIndex = 0;
        }
        this.UpdateLeftSideBarTutorial();
        this.OnPropertyChanged("SelectedIndex");
    }

    private void OpenSearchInDatabaseResult(SQLItem item, AdvancedFilter filter)
    {
        this.WPSplitView.OpenSearchInDatabaseResult(item, filter);
    }

    /// <summary>
    /// A new menu is built on every click, so each check mark reflects the settings at that moment.
    /// The table-column items are added and wired only when the database reports HasTableColumn.
    /// The sequence item is always added but stays collapsed unless HasSequences is true.
    /// </summary>
    private void SearchMenuClick(object sender, RoutedEventArgs e)
    {
        ContextMenu contextMenu = new ContextMenu();
        MenuItem matchingStrategyItem = new MenuItem
        {
            Header = "Menu_Matching_strategy".Localized()
        };
        bool isContains = RegexFilter.IsContainsSearchStrategy(AppSetting.SearchMatchingStategy);
        MenuItem fuzzyItem = new MenuItem
        {
            Header = "Menu_Fuzzy_default".Localized(),
            IsChecked = !isContains
        };
        MenuItem containsItem = new MenuItem
        {
            Header = "Menu_Contains".Localized(),
            IsChecked = isContains
        };
        MenuItem searchInDatabaseItem = new MenuItem
        {
            Header = "Menu_Search_in_database_dots".Localized()
        };
        MenuItem settingsItem = new MenuItem().SetLocalizedHeader("Settings");
        MenuItem functionSectionItem = new MenuItem
        {
            IsChecked = (this.DatabaseSv.connection.HideFunctionSection == 0)
        }.SetLocalizedHeader("Show_function_section");
        MenuItem tableColumnsItem = new MenuItem
        {
            IsChecked = !AppSetting.HideTableColumnOnSidebar
        }.SetLocalizedHeader("Show_table_columns");
        MenuItem sortColumnsItem = new MenuItem().SetLocalizedHeader("Sort_table_columns");
        // Any stored sort value other than 1 counts as A–Z, so exactly one of the two sort items
        // is checked.
        MenuItem sortAlphabeticalItem = new MenuItem
        {
            CommandParameter = 0,
            IsChecked = (AppSetting.SortTableColumnOnSidebar != 1)
        }.SetLocalizedHeader("Sort_A_Z");
        MenuItem sortOrdinalItem = new MenuItem
        {
            CommandParameter = 1,
            IsChecked = (AppSetting.SortTableColumnOnSidebar == 1)
        }.SetLocalizedHeader("Sort_by_Ordinal_Position");
        MenuItem sequenceItem = new MenuItem
        {
            Header = "Menu_Show_sequence_section".Localized(),
            IsChecked = (this.DatabaseSv.connection.ShowSequenceSection == 1),
            Visibility = (((this.DatabaseSv.database?.HasSequences) == true) ? Visibility.Visible : Visibility.Collapsed)
        };
        MenuItem systemSchemasItem = new MenuItem
        {
            Header = "Show_system_schemas".Localized(),
            IsChecked = (this.DatabaseSv.connection.ShowSystemSchemas == 1),
            IsCheckable = true
        };
        settingsItem.Items.Add(functionSectionItem);
        settingsItem.Items.Add(sequenceItem);
        if ((this.DatabaseSv.database?.HasTableColumn) == true)
        {
            settingsItem.Items.Add(new Separator());
            settingsItem.Items.Add(tableColumnsItem);
            settingsItem.Items.Add(sortColumnsItem);
        }
        settingsItem.Items.Add(new Separator());
        settingsItem.Items.Add(systemSchemasItem);
        sortColumnsItem.Items.Add(sortAlphabeticalItem);
        sortColumnsItem.Items.Add(sortOrdinalItem);
        matchingStrategyItem.Items.Add(fuzzyItem);
        matchingStrategyItem.Items.Add(containsItem);
        contextMenu.Items.Add(searchInDatabaseItem);
        contextMenu.Items.Add(new Separator());
        contextMenu.Items.Add(matchingStrategyItem);
        contextMenu.Items.Add(settingsItem);
        searchInDatabaseItem.Click += OpenSearchInDatabase;
        // The setting is saved and the tree refiltered with the current search text only when the
        // strategy actually changes. Clicking the already chosen strategy does nothing.
        fuzzyItem.Click += delegate
        {
            if (!(AppSetting.SearchMatchingStategy == "fuzzy"))
            {
                AppSetting.SearchMatchingStategy = "fuzzy";
                AppSetting.Save();
                this.ItemListControl.FilterItems(this.ItemListControl.SearchTermTextBox.Text);
            }
        };
        containsItem.Click += delegate
        {
            if (!(AppSetting.SearchMatchingStategy == "contains"))
            {
                AppSetting.SearchMatchingStategy = "contains";
                AppSetting.Save();
                this.ItemListControl.FilterItems(this.ItemListControl.SearchTermTextBox.Text);
            }
        };
        functionSectionItem.Click += ToggleFunctionMenuItemClick;
        if (this.DatabaseSv.database?.HasTableColumn == true)
        {
            tableColumnsItem.Click += ToggleTableColumnsMenuItemClick;
            sortAlphabeticalItem.Click += UpdateTableColumnSortSetting;
            sortOrdinalItem.Click += UpdateTableColumnSortSetting;
        }
        sequenceItem.Click += ToggleSequenceMenuItemClick;
        systemSchemasItem.Click += ToggleShowSystemSchemas;
        contextMenu.IsOpen = true;
    }

    /// <summary>
    /// Accepts only an int CommandParameter of 0 or 1 that differs from the current setting. Any
    /// other value, or a repeat click on the active order, leaves everything unchanged.
    /// </summary>
    private void UpdateTableColumnSortSetting(object sender, RoutedEventArgs e)
    {
        if (!(sender is MenuItem { CommandParameter: int sortOrder }) || (sortOrder != 0 && sortOrder != 1) || AppSetting.SortTableColumnOnSidebar == sortOrder)
        {
            return;
        }
        AppSetting.SortTableColumnOnSidebar = sortOrder;
        AppSetting.Save();
        this.ItemListControl.RebuildLoadedSidebarColumns();
    }

    /// <summary>
    /// Flips the global setting, saves it, and reapplies it to every item already in the tree.
    /// </summary>
    private void ToggleTableColumnsMenuItemClick(object sender, RoutedEventArgs e)
    {
        AppSetting.HideTableColumnOnSidebar = !AppSetting.HideTableColumnOnSidebar;
        AppSetting.Save();
        this.ItemListControl.ApplyTableColumnsSettingToAllItems();
    }

    /// <summary>
    /// Any value other than 1 becomes 1, and 1 becomes 0: 0→1, 1→0, 2→1. When the connection
    /// reports a function section, the user is told to reload. Otherwise the item section is
    /// rebuilt in place.
    /// </summary>
    private void ToggleFunctionMenuItemClick(object sender, RoutedEventArgs e)
    {
        this.DatabaseSv.connection.HideFunctionSection = ((this.DatabaseSv.connection.HideFunctionSection == 1) ? 0 : 1);
        this.DatabaseSv.connection.Save();
        if (this.DatabaseSv.HasFunctionSection())
        {
            Alert.ShowInMain("Press_control_r_to_reload".Localized(), "Info".Localized());
            return;
        }
        this.ItemListControl.RebuildItemSection();
    }

    /// <summary>
    /// Uses the same 0/1 toggle and reload-or-rebuild choice as the function section, but for
    /// ShowSequenceSection.
    /// </summary>
    private void ToggleSequenceMenuItemClick(object sender, RoutedEventArgs e)
    {
        this.DatabaseSv.connection.ShowSequenceSection = ((this.DatabaseSv.connection.ShowSequenceSection == 1) ? 0 : 1);
        this.DatabaseSv.connection.Save();
        if (this.DatabaseSv.HasSequenceSection())
        {
            Alert.ShowInMain("Press_Ctrl_R_to_reload_workspace".Localized(), "Info".Localized());
            return;
        }
        this.ItemListControl.RebuildItemSection();
    }

    /// <summary>
    /// This is the only menu item with IsCheckable set, so WPF has already flipped IsChecked before
    /// Click runs. The new value is read from the item rather than toggled again here.
    /// </summary>
    private void ToggleShowSystemSchemas(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { } menuItem)
        {
            this.DatabaseSv.connection.ShowSystemSchemas = ((menuItem.IsChecked == true) ? 1 : 0);
            this.DatabaseSv.connection.Save();
            Alert.Show("Press_Ctrl_R_to_refresh_the_schema_list".Localized(), "Info".Localized(), new AlertOption(Window.GetWindow(this)));
        }
    }

    /// <summary>
    /// Sets both panels' visibility directly, then notifies bindings of the new tab index.
    /// </summary>
    private void ShowDetailsTab()
    {
        this.RightSideBarTabIndex = 0;
        this.RowDetail.Visibility = Visibility.Visible;
        this.AssistantTabContainer.Visibility = Visibility.Collapsed;
        this.OnPropertyChanged("RightSideBarTabIndex");
    }

    private void ShowDetailsTab(object sender, RoutedEventArgs e)
    {
        this.ShowDetailsTab();
    }

    /// <summary>
    /// Moves keyboard focus to the assistant input so the user can type right away.
    /// </summary>
    private void ShowAssistantTab(object sender, RoutedEventArgs e)
    {
        this.RightSideBarTabIndex = 1;
        this.RowDetail.Visibility = Visibility.Collapsed;
        this.AssistantTabContainer.Visibility = Visibility.Visible;
        this.AssistantTab.InputTb.Focus();
        this.OnPropertyChanged("RightSideBarTabIndex");
    }

    /// <summary>
    /// Syncs the sidebar to the active tab. Item tabs select their item. Query tabs select their
    /// edited query when there is one. Anything else clears the selection.
    /// </summary>
    private void RestoreSidebarSelection()
    {
        object selectedTab = this.WPSplitView.GetSelectedTab();
        if (selectedTab is ItemTabBase itemTabBase)
        {
            this.ContentTabOnSwitchTab(itemTabBase.Item);
        }
        else if (selectedTab is CustomQueryTab customQueryTab)
        {
            Query query = customQueryTab.Controller.EditedQuery();
            if (query != null)
            {
                this.ContentTabOnSwitchTab(query);
            }
            else
            {
                this.ContentTabOnSwitchTab(null);
            }
        }
        else
        {
            this.ContentTabOnSwitchTab(null);
        }
    }

    /// <summary>
    /// Both trees are always updated. A SQLItem selects in the item tree, a Query selects in
    /// favorites, and any other value, null included, clears both selections.
    /// </summary>
    private void ContentTabOnSwitchTab(object item)
    {
        SQLItem sqlItem = item as SQLItem;
        if (sqlItem != null)
        {
            this.ItemListControl.ItemListTree.SelectItems(new List<SQLItem> { sqlItem });
        }
        else
        {
            this.ItemListControl.ItemListTree.SelectItems(new List<SQLItem>());
        }
        if (item is Query query)
        {
            this.FavoriteListTree.SelectItems(new List<Query> { query });
        }
        else
        {
            this.FavoriteListTree.SelectItems(new List<Query>());
        }
    }

    /// <summary>
    /// When the assistant is disabled, its header is hidden, the top margin is dropped and the
    /// details panel is forced into view. The 25-unit top margin is applied only while the header
    /// is visible.
    /// </summary>
    public void UpdateAssistantTab()
    {
        this.InspectorTabHeader.Visibility = (AppSetting.IsDisableAssistantTab ? Visibility.Collapsed : Visibility.Visible);
        if (AppSetting.IsDisableAssistantTab)
        {
            this.RowDetail.Margin = new Thickness(0.0);
            this.ShowDetailsTab();
        }
        else
        {
            this.RowDetail.Margin = new Thickness(0.0, 25.0, 0.0, 0.0);
        }
    }

    /// <summary>
    /// Closing the last split pane closes the whole workspace.
    /// </summary>
    private void OnSplitViewEmpty()
    {
        this.CloseWorkspace();
    }

    /// <summary>
    /// Does nothing when no schema is selected, since the overview is opened per schema.
    /// </summary>
    private void OnOpenItemOverview()
    {
        string text = this.ItemListControl.SelectedSchema();
        if (!string.IsNullOrWhiteSpace(text))
        {
            this.WPSplitView.OpenItemOverview(text, false, null);
        }
    }

    /// <summary>
    /// Restores the cached schema only when the cache exists and names a non-blank schema.
    /// </summary>
    private void LoadSchemaFromWorkspaceCacheIfAvailable()
    {
        if (this.Cache != null && !string.IsNullOrWhiteSpace(this.Cache.Schema))
        {
            this.ItemListControl.ChangeSchema(this.Cache.Schema, true);
        }
    }
}
