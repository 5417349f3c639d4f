/*
 * Keeps the SQL editor's text and its result tabs in step with the rest of the workspace. On the
 * text side it saves the buffer in the background to a recent-query file, builds a small
 * workspace-cache entry, loads dropped or unbound files, and sets or appends text. On the results
 * side it commits, discards and reloads edits across the two kinds of result tab: a QueryResultTab
 * holds one table, and a QueryResultListTab holds several QueryResultTreeItem tables, so most
 * methods branch on both. It also tracks which table is active, closes tabs with per-type cleanup,
 * and builds the tab-header, beautify and execute context menus. CleanUpForRemoval tears
 * everything down exactly once; the RemovalCleanupState flag it sets also stops later history
 * saves.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Data;
using System.Threading;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using MelsaVel.Source.Drivers.SQL.Base;
using System.Text.Json.Nodes;
using System.Text.Json;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;
using MelsaVel.Source.Models.Setting;
using MelsaVel.Source.Models.WorkspaceCache;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Layout;
using ICSharpCode.AvalonEdit.Editing;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    public partial class CustomQuery : UserControl
    {
        #region events
        public event SelectedRowsEventHandler RowChanged;
        public event EventHandler Closed;
        public event EventHandler RowDataChanged;
        public event EventHandler CustomQueryEvent;
        //event aquery finish
        public event EventHandler AnQueryCompleted;
        #endregion
        #region props
        /// <summary>
        /// True only while at least one query has started and fewer have finished than started. For
        /// example, 3 started and 2 finished gives true, 3 and 3 gives false, and 0 started always
        /// gives false.
        /// </summary>
        public bool IsExecuting => NumberOfExecutingQueries > 0 && NumberOfExecutedQueries < NumberOfExecutingQueries;
        #endregion
        #region save/load from cache
        /// <summary>
        /// Writes the editor text in the background to the recent-SQL file for this connection,
        /// database and editor index. It returns silently whenever a precondition fails, so a
        /// missing save is never reported.
        /// </summary>
        public void SaveQueryToHistory()
        {
            EditorCloseScope closeScope = EditorCloseScope.Current;
            // Inside an active EditorCloseScope, the method returns early when the scope's
            // OnlyOnce check fails for this control.
            if (closeScope != null && !closeScope.OnlyOnce(this)) return;
            // Runs before every early return, so even a skipped save still cancels an earlier
            // pending one.
            CancelRecentSqlSave();
            // Tabs bound to a saved query, content that is still loading or unusable, and controls
            // whose removal cleanup has begun are never written here. The Volatile.Read observes
            // the Interlocked.Exchange in CleanUpForRemoval.
            if (EditedQuery != null || IsContentLoading || !IsEditorContentUsable ||
                Volatile.Read(ref RemovalCleanupState) != 0) return;
            // Because && binds tighter than ||, this reads as (mode 0 and first editor) or mode 1.
            // Mode 0 saves only editor index 0, mode 1 saves every editor, and any other value
            // saves none.
            var shouldLoad = AppDelegate.AppSetting.RestoreRecentQueries == 0 && EditorIndex == 0 ||
                            AppDelegate.AppSetting.RestoreRecentQueries == 1;
            var document = this.EditorController.QueryEditor.Document;
            // CanPersist gates the save on the document's character and line counts before any
            // path is resolved.
            if (!shouldLoad || !RecentSqlPersistence.CanPersist(document.TextLength, document.LineCount)) return;
            var filePath = HistoryService.GetLastSQLPath(DatabaseSv.connection, DatabaseSv.DatabaseName, EditorIndex);
            if (string.IsNullOrWhiteSpace(filePath)) return;

            // Fold state is rebound to the target path before the save starts, so it is tied to
            // the same file as the text.
            this.EditorController.RebindSqlFoldState(filePath);
            // The token source cancels itself after 500 ms, which bounds how long a single save
            // can run.
            var cancellation = new CancellationTokenSource(500);
            RecentSqlSaveCancellation = cancellation;
            // The snapshot is taken on the UI thread, so the background save writes a frozen copy
            // while the user keeps typing.
            RecentSqlSaveTask = RecentSqlPersistence.SaveAsync(
                filePath, document.CreateSnapshot(), cancellation.Token);
            // Disposes the token source once the save task ends, whatever its outcome. The static
            // lambda gets the source through the state argument instead of a capture.
            RecentSqlSaveTask.ContinueWith(
                static (_, state) =>
                {
                    var source = (CancellationTokenSource)state;
                    // Disposal holds a lock on the source itself, so any code that cancels it must
                    // take the same lock to avoid touching a disposed source.
                    lock (source)
                        source.Dispose();
                },
                cancellation,
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

        /// <summary>
        /// Ignored while editor interaction is blocked. It cancels any pending load and clears the
        /// unbound source path, so the new text is no longer tied to a file.
        /// </summary>
        public void SetText(string text)
        {
            if (IsEditorInteractionBlocked) return;
            CancelPendingContentLoad(false);
            UnboundLoadSourcePath = null;
            // For a tab with no saved query, text set directly counts as ready content.
            if (EditedQuery == null) EditedQueryContentReady = true;
            this.EditorController.SetText(text);
        }
        /// <summary>
        /// A dropped file replaces only the buffer and keeps the current binding, unlike
        /// LoadUnboundFile, which first detaches from any saved query.
        /// </summary>
        void LoadDroppedFile(string path) => LoadContentFromPath(path, replaceBufferOnly: true);

        void CompleteDroppedContent()
        {
            // A renderer-independent dirty marker replaces the exact unmarked
            // source text; leaving UndoStack.IsOriginalFile true would make
            // AvalonEdit clear IsModified after changes performed immediately
            // after this asynchronous load completion.
            UnboundLoadSourcePath = null;
            WorkspaceCacheContentReady = true;
            EditedQueryContentReady = true;
            this.EditorController.QueryEditor.Document.UndoStack.DiscardOriginalFileMarker();
            this.EditorController.QueryEditor.IsModified = true;
            // Only a tab bound to a saved query is flagged as edited. The title event then lets
            // the header pick up the new dirty state.
            IsEdited = EditedQuery != null;
            TitleUpdatedEvent?.Invoke(this, null);
        }

        /// <summary>
        /// The file watcher is stopped before the saved query is dropped. Until the load completes,
        /// WorkspaceCacheContentReady stays false, so BuildWorkspaceEditorCache returns null for
        /// this tab.
        /// </summary>
        public void LoadUnboundFile(string path)
        {
            StopWatcher();
            EditedQuery = null;
            LastKnownDiskVersion = null;
            UnboundLoadSourcePath = path;
            WorkspaceCacheContentReady = false;
            LoadContentFromPath(path, replaceBufferOnly: false);
        }

        /// <summary>
        /// A bound tab caches only its file path. An unbound tab caches its full text, but only
        /// when no load or save is in progress, the content is ready and the length is within the
        /// inline threshold. For example, a text exactly at the threshold is stored, while one
        /// character more returns null and nothing is cached.
        /// </summary>
        public EditorTabCache BuildWorkspaceEditorCache()
        {
            if (EditedQuery != null) return new EditorTabCache { Data = EditedQuery.FilePath };
            if (IsContentLoading || IsContentSaving || !WorkspaceCacheContentReady) return null;
            var document = this.EditorController.QueryEditor.Document;
            if (document.TextLength <= WorkspaceCacheInlineTextThresholdCharacters)
                return new EditorTabCache { Data = document.GetText(0, document.TextLength) };
            return null;
        }
        #endregion
        #region function

        /// <summary>
        /// Appends text and moves the caret to the end. A newline separator is added only when the
        /// current document already has content.
        /// </summary>
        public void AppendText(string text)
        {
            if (IsEditorInteractionBlocked) return;
            CancelPendingContentLoad(false);
            var textToAppend = text;
            var document = this.EditorController.QueryEditor.Document;
            var shouldAddTrailingLines = document.TextLength > 0;
            // The whitespace scan reads the whole text, so it runs only up to
            // LargeExecuteChartProbeCharacters; any larger non-empty document always gets the
            // separator. For example, an existing "  \n" gets no separator, while "SELECT 1"
            // becomes "SELECT 1\nSELECT 2".
            if (shouldAddTrailingLines && document.TextLength <= LargeExecuteChartProbeCharacters)
            {
                shouldAddTrailingLines = !string.IsNullOrWhiteSpace(document.GetText(0, document.TextLength));
            }
            if (shouldAddTrailingLines)
            {
                textToAppend = "\n" + text;
            }
            this.EditorController.QueryEditor.AppendText(textToAppend);
            this.EditorController.QueryEditor.MoveCursorToEndOfDocument();

        }

        /// <summary>
        /// Discards pending edits in every result table, including each tree item inside list tabs.
        /// Each table is called with false, and selection listeners are then notified once through
        /// RowDidChange.
        /// </summary>
        public void DiscardChanges(bool notifySelection = true)
        {
            foreach (var item in this.tabControl.Items)
            {
                var resultTab = item as QueryResultTab;
                if (resultTab != null)
                {
                    resultTab.ResultController.TableData.DiscardChanges(false);
                    continue;
                }

                if (item is QueryResultListTab resultListTab)
                {
                    foreach (var result in resultListTab.ResultList.ResultSource)
                    {
                        if (result is QueryResultTreeItem treeItem)
                        {
                            treeItem.ResultController.TableData.DiscardChanges(false);
                        }
                    }
                }
            }

            if (notifySelection)
            {
                RowDidChange();
            }
        }

        /// <summary>
        /// Commits pending cell edits in every result table across all tabs.
        /// </summary>
        public void CommitQueryResultEdits()
        {
            foreach (var item in this.tabControl.Items)
            {
                CommitQueryResultEdit(item);
            }
        }

        /// <summary>
        /// Shared by the commit-all loop, tab deselection and tab closing, so edits are committed
        /// before a table loses focus or is cleaned up. Items that are not result tabs are ignored.
        /// </summary>
        static void CommitQueryResultEdit(object item)
        {
            var resultTab = item as QueryResultTab;
            if (resultTab != null)
            {
                resultTab.ResultController.TableData.CommitEdit();
                return;
            }

            if (item is QueryResultListTab resultListTab)
            {
                foreach (var result in resultListTab.ResultList.ResultSource)
                {
                    if (result is QueryResultTreeItem treeItem)
                    {
                        treeItem.ResultController.TableData.CommitEdit();
                    }
                }
            }
        }


        /// <summary>
        /// For MySQL and SQL Server, running result executions are stopped before any tab is
        /// closed.
        /// </summary>
        public void RemoveResultTabs(bool includePinned = false)
        {
            var driver = DatabaseSv.database?.Driver();
            if (driver is SQLDriver.MySQL or SQLDriver.MicrosoftSQLServer)
            {
                StopSqlServerResultExecutions();
            }
            var itemsToRemove = new List<object>();
            // Tabs are collected first and removed afterwards, because removing from Items during
            // this foreach would break the enumeration. Pinned tabs stay unless includePinned is
            // set, and non-result tabs are never touched.
            foreach (var item in tabControl.Items)
            {
                if (item is not ResultTabItem resultTabItem)
                    continue;
                if (!includePinned && resultTabItem.IsPinned)
                    continue;
                CloseItemTab(resultTabItem);
                itemsToRemove.Add(resultTabItem);
            }
            itemsToRemove.ForEach(item => tabControl.Items.Remove(item));
            ActiveResultTable = null;
        }

        /// <summary>
        /// The Interlocked.Exchange lets only the first call proceed; every later call returns at
        /// once.
        /// </summary>
        internal void CleanUpForRemoval()
        {
            if (Interlocked.Exchange(ref RemovalCleanupState, 1) != 0) return;
            // Pending preparation, save and load work is cancelled before handlers are detached,
            // so none of it completes into a half-torn-down control.
            CancelLargePreparation();
            CancelRecentSqlSave();
            CancelPendingContentSave();
            CancelPendingContentLoad(false);
            ExecuteAllWhenContentReadyPath = null;
            UnboundLoadSourcePath = null;
            StopWatcher();
            DetachQueryDirtyTracking();
            // Passes true so pinned result tabs are closed as well.
            RemoveResultTabs(true);
            Loaded -= CustomQueryLoaded;
            IsVisibleChanged -= CustomQueryVisibleChanged;
            DiskChangePending = false;
            ContentView.SizeChanged -= UpdatePanePositionIfNeeded;
            EditorView.SizeChanged -= UpdateQueryEditorPanePosition;
            RowsLimitComboBox.SelectionChanged -= RowsLimitChanged;
            QuerySyntaxComboBox.SelectionChanged -= QuerySyntaxChanged;
            tabControl.SelectionChanged -= SelectedTabChanged;
            EditorController.QueryEditor.TextArea.IsKeyboardFocusedChanged -= EditorKeyboardFocusedChanged;
            EditorController.QueryEditor.PreviewKeyDown -= PreviewKeyDownHandler;
            EditorController.QueryEditor.TextArea.TACaretPositionChanged -= EditorCaretPositionChanged;
            EditorController.QueryEditor.TextArea.ContextMenuGenerator -= CreateEditorContextMenuIfNeeded;
            EditorController.LargeDocumentModeChanged -= EditorLargeDocumentModeChanged;
            EditorController.CleanUpForRemoval();
            // Every event and callback field is cleared, so the removed control keeps no
            // references to its subscribers.
            AddSplittedViewEvent = null;
            CancelQueriesHandler = null;
            TitleUpdatedEvent = null;
            CustomQueryIsFocusedEvent = null;
            OpenQueryInNewTabEvent = null;
            OnOpenSplitRight = null;
            RowChanged = null;
            Closed = null;
            RowDataChanged = null;
            CustomQueryEvent = null;
            AnQueryCompleted = null;
            ContentRowsChanged = null;
            SelectedItemClosed = null;
            ValidateActionControls = null;
            BuildTitle = null;
            CustomQuerySave = null;
            OpenRowDetailHandler = null;
            EditedQuery = null;
            IsEdited = false;
            DataContext = null;
        }

        /// <summary>
        /// Edits on the deselected tab are committed before anything else reacts to the new
        /// selection.
        /// </summary>
        private void SelectedTabChanged(object sender, SelectionChangedEventArgs e)
        {
            foreach (var removedItem in e.RemovedItems)
            {
                CommitQueryResultEdit(removedItem);
            }

            // Selection changes that bubble up from a result table are ignored here; the tab
            // control itself and other sources refresh the row state, and only other sources
            // the focus state.
            if (e.OriginalSource is not TableContentV4)
            {
                RowDidChange();
                if (e.OriginalSource != tabControl)
                {
                    CustomQueryIsFocusedEvent?.Invoke(this, null);
                }
            }
        }


        /// <summary>
        /// Picks the active result table for the selected tab and tells it to publish its row
        /// state. Returns false when the selected tab is not a result tab or a list tab holds no
        /// tables.
        /// </summary>
        public bool RowDidChange()
        {
            if (tabControl.SelectedItem is QueryResultTab resultTab)
            {
                ActiveResultTable = resultTab.ResultController.TableData;
                resultTab.ResultController.TableData.RowDidChange();
                return true;
            }
            if (tabControl.SelectedItem is QueryResultListTab resultListTab)
            {
                var tables = resultListTab.ResultList.ResultSource
                    .OfType<QueryResultTreeItem>()
                    .Select(item => item.ResultController.TableData)
                    .ToList();
                // For a list tab the order of choice is the current active table if it belongs to
                // this list, then the one with keyboard focus, then the first with selected rows,
                // then the first table. For example, with tables A and B, an active table from
                // another tab, and B focused, B is chosen.
                var table = ActiveResultTable != null && tables.Contains(ActiveResultTable)
                    ? ActiveResultTable
                    : null;
                table ??= tables.FirstOrDefault(item => item.IsKeyboardFocusWithin);
                table ??= tables.FirstOrDefault(item => item.EffectiveSelectedRowCount > 0);
                table ??= tables.FirstOrDefault();
                if (table != null)
                {
                    ActiveResultTable = table;
                    table.RowDidChange();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The table that raised the change becomes active before the change is forwarded, so later
        /// RowDidChange calls prefer it.
        /// </summary>
        void ResultRowsChanged(TableContentV4 table, List<RowInterface> rows, List<ColumnInterface> columns, RowType type, Drivers.SQL.Base.SQLItem item)
        {
            ActiveResultTable = table;
            RowChanged?.Invoke(rows, columns, type, item);
        }


        #endregion reload file name
        /// <summary>
        /// Does nothing without a database. When rows are given, only those rows are reloaded;
        /// otherwise selection chooses between reloading the selected rows and a full reload. The
        /// choice applies to the selected tab's table, or to every table in a list tab.
        /// </summary>
        public void ReloadData(bool selection, RowType type, List<RowInterface> rows)
        {
            if (DatabaseSv.database == null)
            {
                return;
            }
            if (tabControl.SelectedItem is QueryResultTab resultTab)
            {
                if (rows.Count > 0)
                {
                    resultTab.ResultController.TableData.ReloadRowInterfaces(rows);
                }
                else if (selection)
                {
                    resultTab.ResultController.TableData.ReloadSelectedRows();
                }
                else
                    resultTab.ResultController.TableData.ReloadData();
                return;
            }
            if (tabControl.SelectedItem is QueryResultListTab resultListTab)
            {
                foreach (var result in resultListTab.ResultList.ResultSource)
                {
                    if (result is QueryResultTreeItem treeItem)
                    {
                        if (rows.Count > 0)
                        {
                            treeItem.ResultController.TableData.ReloadRowInterfaces(rows);
                        }
                        else if (selection)
                        {
                            treeItem.ResultController.TableData.ReloadSelectedRows();
                        }
                        else
                            treeItem.ResultController.TableData.ReloadData();
                    }
                }
            }
        }

        /// <summary>
        /// Refreshes selected rows only in tables whose query table is the given item. A list tab
        /// may therefore refresh several tables or none.
        /// </summary>
        public void ReloadSelectedRows(MelsaVel.Source.Drivers.SQL.Base.SQLItem item, MelsaVel.Source.Drivers.SQL.Interfaces.ColumnInterface column)
        {
            if (item == null)
            {
                return;
            }
            if (tabControl.SelectedItem is QueryResultTab resultTab)
            {
                if (resultTab.ResultController.TableData.GetQueryTable(null).Table == item)
                {
                    resultTab.ResultController.TableData.ReloadSelectedRows(column);
                }
                return;
            }
            if (tabControl.SelectedItem is QueryResultListTab resultListTab)
            {
                foreach (var result in resultListTab.ResultList.ResultSource)
                {
                    if (result is QueryResultTreeItem treeItem &&
                        treeItem.ResultController.TableData.GetQueryTable(null).Table == item)
                    {
                        treeItem.ResultController.TableData.ReloadSelectedRows(column);
                    }
                }
            }
        }

        /// <summary>
        /// Cleans the tab up before removing it, then refreshes the tab styling. Focus moves to the
        /// tab control once no tabs remain.
        /// </summary>
        void TabClosedHandler(object sender)
        { 
            var item = sender as TabItem; 
            if(item != null)
            {
                CloseItemTab(item);
            tabControl.Items.Remove(item);
                UpdateTabStyle();
            }
            if (tabControl.Items.Count == 0)
            {
                tabControl.Focus();
            }
        }
        /// <summary>
        /// Adapts the EventHandler signature to the single-argument overload.
        /// </summary>
        void TabClosedHandler(object sender, EventArgs e)
        {
            TabClosedHandler(sender);
        }

        /// <summary>
        /// Table and view tabs save their options. Result tabs commit their edits, detach from
        /// execution tracking for MySQL and SQL Server, and clean up. The item is not removed from
        /// Items here, so every caller removes it afterwards.
        /// </summary>
        void CloseItemTab(object item)
        {
            {
                if (item is TableTab tableTab)
                {
                    tableTab.SaveTableOptions();
                }
                else if (item is ViewTab viewTab)
                {
                    viewTab.SaveTableOptions();
                }
                else if (item is ResultTabItem resultTab)
                {
                    CommitQueryResultEdit(resultTab);
                    var driver = DatabaseSv.database?.Driver();
                    if (driver is SQLDriver.MySQL or SQLDriver.MicrosoftSQLServer)
                    {
                        DetachSqlServerResultTab(resultTab);
                    }
                    resultTab.CleanUp();
                }
            }
            // Clears the selection if the closing tab is the selected one.
            if (tabControl.SelectedItem == item)
            {
                tabControl.SelectedItem = null;
            }
        }
        /// <summary>
        /// Each menu item carries the clicked tab as its CommandParameter, and every handler reads
        /// the target tab back from it.
        /// </summary>
        void ShowHeaderContextMenu(TabItem item)
        {
            var contextMenu = new System.Windows.Controls.ContextMenu();
            var closeTab = Localizer.SetLocalizedHeader(new MenuItem(), "Close_tab");
            var closeOthers = Localizer.SetLocalizedHeader(new MenuItem(), "Close_other_tabs");
            var closeRight = Localizer.SetLocalizedHeader(new MenuItem(), "Close_tabs_to_the_right");
            var closeAll = Localizer.SetLocalizedHeader(new MenuItem(), "Close_all_Tabs");
            var rename = Localizer.SetLocalizedHeader(new MenuItem(), "Rename_tab");
            var pinTab = Localizer.SetLocalizedHeader(new MenuItem(), "Pin_tab");

            closeTab.Click += HeaderContextMenuCloseTab;
            closeOthers.Click += HeaderContextMenuCloseOthers;
            closeRight.Click += HeaderContextMenuCloseToRight;
            rename.Click += HeaderContextMenuRenameTab;
            pinTab.Click += HeaderContextMenuPinTab;
            closeAll.Click += HeaderContextMenuCloseAllTabs;

            closeTab.CommandParameter = item;
            closeOthers.CommandParameter = item;
            closeRight.CommandParameter = item;
            rename.CommandParameter = item;
            pinTab.CommandParameter = item;
            closeAll.CommandParameter = item;

            // Only the label changes for an already pinned result tab; the same pin handler runs
            // either way.
            if (item is ResultTabItem resultTabItem && resultTabItem.IsPinned)
                pinTab.Header = "Unpin Tab";

            contextMenu.Items.Add(closeTab);
            contextMenu.Items.Add(closeOthers);
            contextMenu.Items.Add(closeRight);
            contextMenu.Items.Add(new System.Windows.Controls.Separator());
            contextMenu.Items.Add(closeAll);
            contextMenu.Items.Add(new System.Windows.Controls.Separator());
            contextMenu.Items.Add(pinTab);
            contextMenu.Items.Add(new System.Windows.Controls.Separator());
            contextMenu.Items.Add(rename);
            contextMenu.IsOpen = true;
        }

        private void HeaderContextMenuCloseTab(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem)
            {
                if (menuItem.CommandParameter is TabItem tabItem)
                {
                    TabClosedHandler(tabItem);
                }
            }
        }

        /// <summary>
        /// Closes every tab except the clicked one, pinned tabs included. Tabs are collected before
        /// removal so Items is not changed while it is being enumerated.
        /// </summary>
        private void HeaderContextMenuCloseOthers(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem)
            {
                if (menuItem.CommandParameter is TabItem selectedTabItem)
                {
                    List<TabItem> tabToRemove = new List<TabItem>();
                    foreach (var tabItem in tabControl.Items)
                    {
                        if (tabItem is not TabItem tabToCheck)
                            continue;
                        if (selectedTabItem == tabToCheck)
                            continue;
                        tabToRemove.Add(tabToCheck);
                    }
                    foreach (var itemToRemove in tabToRemove)
                    {
                        CloseItemTab(itemToRemove);
                        tabControl.Items.Remove(itemToRemove);
                    }
                    UpdateTabStyle();
                    if (tabControl.Items.Count == 0)
                    {
                        tabControl.Focus();
                    }
                }
            }
        }

        private void HeaderContextMenuCloseToRight(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem)
            {
                if (menuItem.CommandParameter is TabItem selectedTabItem)
                {
                    var itemStartToRemove = false;
                    List<TabItem> tabToRemove = new List<TabItem>();
                    foreach (var tabItem in tabControl.Items)
                    {
                        if (tabItem is not TabItem tabToCheck)
                            continue;
                        // Adding happens before the flag is set, so the clicked tab itself is
                        // never included. For example, with tabs A, B, C, D and B clicked, C and D
                        // are closed. If the clicked tab is not found, nothing is closed.
                        if (itemStartToRemove)
                        {
                            tabToRemove.Add(tabToCheck);
                        }
                        if (itemStartToRemove == false)
                        {
                            if (selectedTabItem == tabToCheck)
                            {
                                itemStartToRemove = true;
                            }
                        }
                    }
                    foreach (var itemToRemove in tabToRemove)
                    {
                        CloseItemTab(itemToRemove);
                        tabControl.Items.Remove(itemToRemove);
                    }
                    UpdateTabStyle();
                    if (tabControl.Items.Count == 0)
                    {
                        tabControl.Focus();
                    }
                }
            }
        }

        /// <summary>
        /// The clicked tab is not consulted; every TabItem is closed, pinned ones included.
        /// </summary>
        private void HeaderContextMenuCloseAllTabs(object sender, RoutedEventArgs e)
        {
            List<TabItem> tabToRemove = new List<TabItem>();
            foreach (var tabItem in tabControl.Items)
            {
                if (tabItem is TabItem tabToCheck)
                    tabToRemove.Add(tabToCheck);
            }
            foreach (var itemToRemove in tabToRemove)
            {
                CloseItemTab(itemToRemove);
                tabControl.Items.Remove(itemToRemove);
            }
            UpdateTabStyle();
            if (tabControl.Items.Count == 0)
            {
                tabControl.Focus();
            }
        }
        /// <summary>
        /// Only result tabs can be renamed. The typed text becomes the header title when the dialog
        /// is confirmed.
        /// </summary>
        void HeaderContextMenuRenameTab(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem)
            {
                if (menuItem.CommandParameter is ResultTabItem tabItem)
                {
                    SimpleInputWindow popup = new SimpleInputWindow(Localizer.Localized("Rename"), "")
                    {
                        Owner = Window.GetWindow(this)
                    };
                    if (popup.ShowInputDialog())
                    {
                        var result = popup.ValueTextBox.Text;
                        if(result != null)
                            tabItem.ItemHeader.Title.Text = result;
                    }
                }
            }
        }

        /// <summary>
        /// Only result tabs respond to pinning; the menu item's routed args are passed on to
        /// MakePinned.
        /// </summary>
        void HeaderContextMenuPinTab(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem)
            {
                if (menuItem.CommandParameter is ResultTabItem tabItem)
                    tabItem.MakePinned(tabItem, e);
            }
        }

        /// <summary>
        /// The setting is saved as soon as the checkable menu item is toggled.
        /// </summary>
        void EnableQueryParamsChanged(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem item)
                return;
            AppDelegate.AppSetting.EnableQueryParams = item.IsChecked;
            AppDelegate.AppSetting.Save();
        }

        /// <summary>
        /// The window is shown modelessly, so the editor stays usable while it is open.
        /// </summary>
        void ChangeQueryParams(object sender, RoutedEventArgs e)
        {
            var window = new QueryParamsWindow()
            {
                Owner = Window.GetWindow(this),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            window.Show();
        }

        /// <summary>
        /// Builds the beautify menu with three groups of single-choice options, each created by
        /// AddIndentChoice from the current settings.
        /// </summary>
        private void BeautifyMenuButtonClicked(object sender, RoutedEventArgs e)
        {
            var contextMenu = new System.Windows.Controls.ContextMenu();

            var uglify = Localizer.SetLocalizedHeader(new MenuItem { InputGestureText = "Ctrl Shift I" }, "Uglify");
            contextMenu.Items.Add(uglify);
            uglify.Click += UglifyQuery;

            contextMenu.Items.Add(new System.Windows.Controls.Separator());

            var indentMenu = Localizer.SetLocalizedHeader(new MenuItem(), "Indent_with");
            var indentWidthMenu = Localizer.SetLocalizedHeader(new MenuItem(), "Indent_width");
            var indentStyleMenu = Localizer.SetLocalizedHeader(new MenuItem(), "Indent_type");
            var settings = AppDelegate.AppSetting;

            // Any IndentType other than 1 shows the tab option as checked.
            AddIndentChoice(indentMenu, Localizer.Localized("Indent_tab"),
                settings.IndentType != 1,
                () => settings.IndentType = 0);
            AddIndentChoice(indentMenu, Localizer.Localized("Indent_spaces"),
                settings.IndentType == 1,
                () => settings.IndentType = 1);

            // The foreach variable is fresh on each iteration, so every lambda stores its own
            // width value.
            foreach (var width in SettingConstants.IndentSizes)
            {
                AddIndentChoice(indentWidthMenu, width.ToString(),
                    settings.GetEditorIndentSize() == width,
                    () => settings.TabWidthSpaces = width);
            }

            AddIndentChoice(indentStyleMenu, Localizer.Localized("Indent_standard"),
                settings.GetEditorIndentStyle() == "standard",
                () => settings.IndentStyle = "standard");
            AddIndentChoice(indentStyleMenu, Localizer.Localized("Indent_tabular_left"),
                settings.GetEditorIndentStyle() == "tabularLeft",
                () => settings.IndentStyle = "tabularLeft");
            AddIndentChoice(indentStyleMenu, Localizer.Localized("Indent_tabular_right"),
                settings.GetEditorIndentStyle() == "tabularRight",
                () => settings.IndentStyle = "tabularRight");

            contextMenu.Items.Add(indentMenu);
            contextMenu.Items.Add(indentWidthMenu);
            contextMenu.Items.Add(indentStyleMenu);
            contextMenu.PlacementTarget = BeautifyMenuButton;
            contextMenu.Placement = PlacementMode.Bottom;
            contextMenu.IsOpen = true;
        }

        /// <summary>
        /// A checkable item that applies its choice on click and then unchecks its siblings, so
        /// each submenu acts as a single-choice group. The sibling loop casts every child to
        /// MenuItem, so a parent should hold only items added here.
        /// </summary>
        static void AddIndentChoice(MenuItem parent, string header, bool selected, Action apply)
        {
            var item = new MenuItem
            {
                Header = header,
                IsCheckable = true,
                IsChecked = selected
            };
            item.Click += (_, e) =>
            {
                apply();
                foreach (MenuItem sibling in parent.Items)
                {
                    sibling.IsChecked = sibling == item;
                }
                // Indent belongs to the editor options surface, not generic
                // appearance. The notification keeps an already-open editor
                // preferences window from retaining an independent stale copy.
                AppDelegate.AppSetting.Save();
                PreferencesWindow.NotifyEditConfigsChanged();
                // Marking the click handled stops it from bubbling to the parent menu items.
                e.Handled = true;
            };
            parent.Items.Add(item);
        }

        /// <summary>
        /// Builds the execute menu. Both default-mode items share ChangeExecuteMode and carry their
        /// mode in CommandParameter, 1 for run all and 0 for run current. Their checks reflect
        /// DefaultExecuteMode at the moment the menu opens.
        /// </summary>
        private void ExecuteMenuButtonClicked(object sender, RoutedEventArgs e)
        {
            var runAll = Localizer.SetLocalizedHeader(
                new MenuItem
                {
                    InputGestureText = KeymapService.InputGestureText("sqlEditor.runAllQueries")
                },
                "Run_all");

            var runCurrent = Localizer.SetLocalizedHeader(
                new MenuItem
                {
                    InputGestureText = KeymapService.InputGestureText("sqlEditor.runCurrentQuery")
                },
                "Run_current");

            var addFav = Localizer.SetLocalizedHeader(new MenuItem(), "Add_to_queries");
            var saveSql = Localizer.SetLocalizedHeader(
                new MenuItem { InputGestureText = "Ctrl Shift S" }, "Save_sql_as_dots");
            var defaultExe = Localizer.SetLocalizedHeader(new MenuItem(), "Default");
            var allExecute = Localizer.SetLocalizedHeader(
                new MenuItem { CommandParameter = 1, IsChecked = AppDelegate.AppSetting.DefaultExecuteMode == 1 },
                "Run_all");
            var currentExecute = Localizer.SetLocalizedHeader(
                new MenuItem { CommandParameter = 0, IsChecked = AppDelegate.AppSetting.DefaultExecuteMode == 0 },
                "Run_current");

            defaultExe.Items.Add(allExecute);
            defaultExe.Items.Add(currentExecute);
            var contextMenu = new System.Windows.Controls.ContextMenu();
            contextMenu.Items.Add(runAll);
            contextMenu.Items.Add(runCurrent);
            contextMenu.Items.Add(new System.Windows.Controls.Separator());
            contextMenu.Items.Add(addFav);
            contextMenu.Items.Add(new System.Windows.Controls.Separator());
            contextMenu.Items.Add(saveSql);
            contextMenu.Items.Add(new System.Windows.Controls.Separator());
            contextMenu.Items.Add(defaultExe);

            runAll.Click += ExecuteAll;
            runCurrent.Click += ExecuteQuery;
            addFav.Click += AddToFavorite;
            saveSql.Click += SaveSQLAs;
            allExecute.Click += ChangeExecuteMode;
            currentExecute.Click += ChangeExecuteMode;
            contextMenu.IsOpen = true;

        }
    }
}
