/*
 * Routes the window's menu bar and keyboard shortcuts to the workspace behind the selected tab,
 * and keeps the menu's enabled and checked states in step with that workspace. A key is first
 * looked up in the keymap (WorkspaceKeymap.ActionFor, then RunKeymapAction). Only when no action
 * matches does it fall back to content-tab switching and undo/redo. Window-level actions run
 * without a workspace. When a diagram or metrics tab is selected instead of a workspace,
 * RunBoardAction sends commit, preview and discard to StagingWorkspace, the workspace whose
 * service owns that board. JoinMenu wires each workspace's events to the menu, and
 * WorkspaceMenuOpened asks the selected workspace for its state again whenever a top-level menu
 * opens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Workspace.Control;

namespace MelsaVel.Source.Windows.Workspace
{
    /// <summary>
    /// The window's menu bar, its keymap and the free plan's workspace limit: each menu item and
    /// each shortcut calls the selected workspace's handler of that job.
    /// </summary>
    public partial class WorkspaceWindow
    {
        /// <summary>
        /// The free plan opens no further workspace window while more than one is open, as
        /// OpenWorkspaceWindow and the MCP bridge check it; the user is offered the pricing page.
        /// </summary>
        public static bool CanOpenAnotherWorkspace()
        {
            // A licensed copy, or a count of at most one, passes straight through. For example,
            // unlicensed with WorkspaceCount 2, the alert is shown and the method returns false
            // whatever the answer.
            if (AppDelegate.License.IsLicensed() || AppDelegate.WorkspaceCount <= 1)
                return true;
            if (Alert.Show(Localizer.Localized("Free_trial_warning"), Localizer.Localized("Error"),
                    new AlertOption(null, null, MessageBoxButton.YesNo)) == MessageBoxResult.Yes)
            {
                // Only a Yes answer opens the pricing page and logs the event; either way the
                // caller is told not to open another workspace.
                AppDelegate.OpenURL("https://shop.example/pricing");
                AppDelegate.LogEvent("Open Purchase", "interaction", "info");
            }
            return false;
        }

        /// <summary>
        /// The workspace whose staged changes the selected tab shows: the selected workspace, or the
        /// one whose service the selected diagram or metrics tab works on.
        /// </summary>
        private WorkspaceController StagingWorkspace => CurrentWorkspace ?? WorkspaceTabs.FirstOrDefault(item => item.Workspace.DatabaseSv == (WorkspaceTab.SelectedItem switch
        {
            DiagramTabItem tab => tab.Diagram.DatabaseSv,
            MetricsTabItem tab => tab.Metrics.DatabaseSv,
            _ => null
        }))?.Workspace;

        #region Keys
        /// <summary>
        /// Keys the controls inside left unhandled: the keymap's actions, Ctrl+1…9 for the content
        /// tabs, and undo/redo of the staged changes (Ctrl+Z; Ctrl+Y or Ctrl+Shift+Z).
        /// </summary>
        private void HandleWorkspaceKey(KeyEventArgs e)
        {
            // The pressed keys become a gesture that is looked up among the workspace's keymap
            // actions; a match is handled here and nothing below runs.
            var action = WorkspaceKeymap.ActionFor(KeymapService.FromEvent(e, allowNoModifier: true));
            if (action != null)
            {
                // Handled takes RunKeymapAction's result, so an action that could not run (one
                // workspace only, no pane to move to) leaves the key to other handlers.
                e.Handled = RunKeymapAction(action);
                return;
            }
            var workspace = CurrentWorkspace;
            // A selected diagram undoes and redoes through its board.
            var diagram = (WorkspaceTab.SelectedItem as DiagramTabItem)?.Diagram;
            // Tab switching and undo/redo need either a workspace or a diagram; with neither, the
            // key is left unhandled.
            if (workspace == null && diagram == null)
                return;
            // Tab switching is tried before the undo and redo tests, so the workspace gets first
            // claim on the key.
            if (workspace?.HandleContentTabSwitching(e) == true)
            {
                e.Handled = true;
            }
            else if (KeyboardExtension.IsShiftControlOn(e, Key.Z) || KeyboardExtension.IsControlOn(e, Key.Y))
            {
                // A selected diagram takes precedence over the workspace. When diagram is null,
                // workspace cannot be null here because of the return above, so the service steps
                // back or forward by one staged change.
                if (diagram != null) diagram.Redo(); else workspace.DatabaseSv.Redo(1);
                e.Handled = true;
            }
            else if (KeyboardExtension.IsControlOn(e, Key.Z))
            {
                if (diagram != null) diagram.Undo(); else workspace.DatabaseSv.Undo(1);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Returns whether the action was carried out, which becomes the key's Handled flag. The
        /// first switch holds actions that need no workspace, the second those of the selected
        /// workspace; without a workspace the action goes to RunBoardAction.
        /// </summary>
        private bool RunKeymapAction(string action)
        {
            switch (action)
            {
                case "workspace.openPreferences":
                    WorkspaceController.OpenPreferences(this, null);
                    return true;
                case "workspace.newWorkspace":
                    WorkspaceController.OpenNewWorkspace(this, null);
                    return true;
                case "workspace.openConnection":
                    OpenConnectionDialog();
                    return true;
                case "navigate.selectNextWorkspace":
                case "navigate.selectPreviousWorkspace":
                    // Cycling needs at least two workspace tabs; with one, false leaves the key
                    // unhandled.
                    if (WorkspaceTab.Items.Count < 2)
                        return false;
                    int step = action == "navigate.selectNextWorkspace" ? 1 : -1;
                    // Adding Count before the modulo keeps the index non-negative and wraps both
                    // ways. With 3 tabs, index 0 and step -1 gives (0 - 1 + 3) % 3 = 2, the last
                    // tab; index 2 and step 1 gives 6 % 3 = 0, the first.
                    WorkspaceTab.SelectedIndex = (WorkspaceTab.SelectedIndex + step + WorkspaceTab.Items.Count) % WorkspaceTab.Items.Count;
                    return true;
            }
            var workspace = CurrentWorkspace;
            // With no workspace selected, only the board actions can still apply.
            if (workspace == null)
                return RunBoardAction(action);
            switch (action)
            {
                case "workspace.openAnything": workspace.OpenAnythingSearch(this, null); break;
                case "workspace.openSqlEditorT":
                // Both keymap ids open a new SQL query tab through the same handler.
                case "workspace.openSqlEditorE": workspace.AddSQLQueryTab(this, null); break;
                case "workspace.insert": workspace.InsertRow(this, null); break;
                case "workspace.duplicate": workspace.DuplicateRows(this, null); break;
                case "workspace.openFile": workspace.OpenSQLFile(this, null); break;
                case "workspace.commit": workspace.CommitData(); break;
                case "workspace.reload": workspace.RefreshWorkspace(this, null); break;
                case "workspace.reconnect": workspace.ReconnectConnection(this, null); break;
                case "workspace.openDatabase": workspace.OpenDatabaseList(this, null); break;
                case "workspace.previewChanges": workspace.PreviewSQLChanges(this, null); break;
                case "workspace.toggleDetail": workspace.ToggleDetailPane(this, null); break;
                case "workspace.closeTab": workspace.CloseCurrentTab(this, null); break;
                case "workspace.showTableFilter": workspace.ShowTableFilter(this, null); break;
                case "workspace.discardDelete":
                case "workspace.discardBackspace": workspace.DiscardChanges(this, null); break;
                case "workspace.disconnect": workspace.DisconnectConnection(this, null); break;
                case "workspace.processingList": workspace.OpenProcessingList(this, null); break;
                case "workspace.toggleConsole": workspace.ToggleConsolePane(this, null); break;
                case "workspace.openEditor": workspace.EditConnection(this, null); break;
                case "workspace.refreshItemTab": workspace.ReloadCurrentTab(this, null); break;
                case "workspace.splitSqlEditor": workspace.WPSplitView.AddPaneRight(); break;
                case "workspace.searchForItem": workspace.SearchForItem(this, null); break;
                case "workspace.toggleResultsBacktick":
                case "workspace.toggleResultsBackslash": workspace.ToggleResultsPane(); break;
                case "workspace.toggleLeftSidebar": workspace.ToggleItemsPane(this, null); break;
                case "sqlEditor.increaseFontSize": workspace.IncreaseFontSize(this, null); break;
                case "sqlEditor.decreaseFontSize": workspace.DecreaseFontSize(this, null); break;
                // The pane, tab and table-page cases return the split view's own result, so the
                // key stays unhandled when there is nothing to move to.
                case "navigate.selectNextPane": return workspace.WPSplitView.SelectNextPane();
                case "navigate.selectPreviousPane": return workspace.WPSplitView.SelectPreviousPane();
                case "navigate.selectNextTab": return workspace.WPSplitView.SelectNextContentTab();
                case "navigate.selectPreviousTab": return workspace.WPSplitView.SelectPreviousContentTab();
                case "tableGrid.showTableData": return workspace.WPSplitView.ShowTableData();
                case "tableGrid.showTableStructure": return workspace.WPSplitView.ShowTableStructure();
                // Any other action of the keymap's scopes that has no case here is reported
                // unhandled.
                default: return false;
            }
            // Every case that breaks out of the switch counts as handled, whether or not its
            // handler changed anything.
            return true;
        }

        /// <summary>
        /// A diagram or metrics tab: insert and duplicate go to the diagram's editor; commit,
        /// preview and discard to the workspace whose service holds the board's staged changes.
        /// </summary>
        private bool RunBoardAction(string action)
        {
            // The diagram is null on a metrics tab, so insert and duplicate return false there.
            var diagram = (WorkspaceTab.SelectedItem as DiagramTabItem)?.Diagram;
            var staging = StagingWorkspace;
            switch (action)
            {
                case "workspace.insert": return diagram?.HandleInsertRowShortcut() == true;
                case "workspace.duplicate": return diagram?.HandleDuplicateRowShortcut() == true;
                case "workspace.commit": staging?.CommitData(); break;
                case "workspace.previewChanges": staging?.PreviewSQLChanges(this, null); break;
                case "workspace.discardDelete":
                case "workspace.discardBackspace": staging?.DiscardChanges(this, null); break;
                default: return false;
            }
            // Commit, preview and discard count as handled only when a staging workspace was
            // found; with none, the null-conditional calls do nothing and the key stays unhandled.
            return staging != null;
        }
        #endregion

        /// <summary>
        /// Offers the saved connections (OpenWorkspaceWindow, which keeps the free plan's limit)
        /// and opens the chosen one in a new tab or a new window.
        /// </summary>
        private void OpenConnectionDialog()
        {
            // ShowDialog blocks until the dialog closes; a null SelectedConnection means it was
            // dismissed without a choice.
            var dialog = new OpenWorkspaceWindow { Owner = this };
            dialog.ShowDialog();
            if (dialog.SelectedConnection == null)
                return;
            if (!dialog.OpenInNewWindow)
            {
                AddConnection(dialog.SelectedConnection);
                return;
            }
            // For a new window, the window is created and shown, and the chosen connection is
            // added to it rather than to this window.
            var window = new WorkspaceWindow();
            window.Show();
            window.AddConnection(dialog.SelectedConnection);
        }

        #region The workspace's events for its window
        /// <summary>
        /// The menu follows the selected workspace: its pending changes enable commit, preview and
        /// discard; its panes check their items; its safe mode checks its item; its encodings fill
        /// the Encoding menu.
        /// </summary>
        private void JoinMenu(WorkspaceController workspace)
        {
            // StagingWorkspace is read when the event fires, so only the workspace behind the
            // selected tab changes the commit, preview and discard items. A flag that is not a
            // true bool disables them.
            workspace.ActionControlsValidated += (modified, e) =>
            {
                if (workspace == StagingWorkspace)
                    ShowPendingChanges(modified is true);
            };
            workspace.PaneStateUpdated += WorkspacePaneStateUpdated;
            workspace.SafeModeChanged += WorkspaceSafeModeChanged;
            workspace.ViewUsingEncodingsChanged += WorkspaceViewUsingEncodingsChanged;
        }

        private void ShowPendingChanges(bool modified)
        {
            CommitGridMenuItem.IsEnabled = modified;
            PreviewSQLMenuItem.IsEnabled = modified;
            DiscardMenuItem.IsEnabled = modified;
        }

        /// <summary>
        /// Events from a workspace whose tab is not selected are dropped. The data must be a triple
        /// giving the item, detail and console pane states in that order; any other shape is
        /// ignored.
        /// </summary>
        private void WorkspacePaneStateUpdated(object sender, object data)
        {
            if (sender != WorkspaceTab.SelectedItem || data is not Tuple<bool, bool, bool> panes)
                return;
            ItemPaneMenuItem.IsChecked = panes.Item1;
            DetailPaneMenuItem.IsChecked = panes.Item2;
            ConsolePaneMenuItem.IsChecked = panes.Item3;
        }

        private void WorkspaceSafeModeChanged(object sender, object data)
        {
            if (sender != WorkspaceTab.SelectedItem)
                return;
            // The item whose DataContext equals the reported value is checked, and every other
            // item is cleared.
            foreach (var item in SafeModeMenuItem.Items.OfType<MenuItem>())
                item.IsChecked = Equals(item.DataContext, data);
        }

        private void WorkspaceViewUsingEncodingsChanged(object sender, object data)
        {
            if (sender != WorkspaceTab.SelectedItem)
                return;
            // The Encoding menu is rebuilt from scratch each time; data that is not a sequence of
            // objects leaves it empty.
            EncodingMenuItem.Items.Clear();
            foreach (var item in data as IEnumerable<object> ?? Enumerable.Empty<object>())
                EncodingMenuItem.Items.Add(item);
        }

        /// <summary>
        /// A menu of the bar opening asks the selected workspace for its state again, so the items
        /// show the tab selected now.
        /// </summary>
        private void WorkspaceMenuOpened(object sender, RoutedEventArgs e)
        {
            // Only menus sitting directly on the bar refresh the state; nested items reaching this
            // handler are skipped.
            if (e.OriginalSource is not MenuItem { Parent: Menu })
                return;
            var workspace = CurrentWorkspace;
            if (workspace == null)
            {
                // A diagram or metrics tab shows the pending changes of its workspace's service.
                if (StagingWorkspace is { } staging) staging.ValidateActionControls(); else ShowPendingChanges(false);
                EncodingMenuItem.Items.Clear();
                return;
            }
            workspace.ValidateActionControls();
            workspace.LoadPaneStates();
            workspace.LoadSafeMode();
            workspace.LoadViewUsingEncodings();
        }
        #endregion

        #region Menu items
        /// <summary>
        /// Handlers of a workspace's own jobs go through CurrentWorkspace and do nothing on a board
        /// tab; those calling WorkspaceController directly run without a workspace.
        /// </summary>
        private void OpenSQLMenuItemClick(object sender, RoutedEventArgs e) => CurrentWorkspace?.OpenSQLFile(sender, e);
        private void WorkspaceMenuItemClick(object sender, RoutedEventArgs e) => WorkspaceController.OpenNewWorkspace(sender, e);
        private void OpenDatabaseMenuItemClick(object sender, RoutedEventArgs e) => CurrentWorkspace?.OpenDatabaseList(sender, e);
        private void ImportJsonMenuItemClick(object sender, RoutedEventArgs e) => CurrentWorkspace?.ImportJSON(sender, e);
        /// <summary>
        /// Commit, preview and discard go through StagingWorkspace, so they also act on a diagram
        /// or metrics tab, as RunBoardAction does for the shortcuts.
        /// </summary>
        private void CommitGridMenuItemClick(object sender, RoutedEventArgs e) => StagingWorkspace?.CommitData();
        private void PreviewSQLMenuItemClick(object sender, RoutedEventArgs e) => StagingWorkspace?.PreviewSQLChanges(sender, e);
        private void DiscardMenuItemClick(object sender, RoutedEventArgs e) => StagingWorkspace?.DiscardChanges(sender, e);
        private void ReloadMenuItemClick(object sender, RoutedEventArgs e) => CurrentWorkspace?.ReloadData(sender, e);
        private void ItemPaneMenuItemClick(object sender, RoutedEventArgs e) => CurrentWorkspace?.ToggleItemsPane(sender, e);
        private void ResultsPaneMenuItemClick(object sender, RoutedEventArgs e) => CurrentWorkspace?.ToggleResultsPane();
        private void DetailPaneMenuItemClick(object sender, RoutedEventArgs e) => CurrentWorkspace?.ToggleDetailPane(sender, e);
        private void ConsolePaneMenuItemClick(object sender, RoutedEventArgs e) => CurrentWorkspace?.ToggleConsolePane(sender, e);
        private void UserManagementMenuItemClick(object sender, RoutedEventArgs e) => CurrentWorkspace?.OpenUserManagement(sender, e);
        private void DisconnectedMenuItemClick(object sender, RoutedEventArgs e) => CurrentWorkspace?.DisconnectConnection(sender, e);
        private void SafeModeItemClick(object sender, RoutedEventArgs e) => CurrentWorkspace?.SafeModeMenuItemClicked(sender, e);
        private void PreferenceMenuItemClick(object sender, RoutedEventArgs e) => WorkspaceController.OpenPreferences(sender, e);
        private void RegisterMenuItemClick(object sender, RoutedEventArgs e) => WorkspaceController.RegisterLicense(sender, e);
        private void UpdateCheckMenuItemClick(object sender, RoutedEventArgs e) => WorkspaceController.CheckForUpdates(sender, e);
        private void SupportMenuItemClick(object sender, RoutedEventArgs e) => WorkspaceController.GotoSupportPage(sender, e);
        private void ChangelogMenuItemClick(object sender, RoutedEventArgs e) => WorkspaceController.GotoChangelog(sender, e);
        private void AboutMenuItemClick(object sender, RoutedEventArgs e) => WorkspaceController.OpenAboutWindow(sender, e);
        #endregion
    }
}
