/*
 * Finishes or abandons the workspace's pending database edits and routes sidebar, history and
 * editor events to the split view, item list and row detail panes. DiscardChanges and
 * CommitQueries both end by raising DatabaseChangesFinalized with a scope captured while the
 * changes were still pending. CommitQueries runs every statement in one transaction on
 * DatabaseSv.Queue, and a per-statement callback collects the rows whose writes were confirmed. On
 * a failed commit those rows are settled as committed and everything else stays pending. The rest
 * switches the left sidebar tabs, manages the history retention prompt, and stores pane sizes,
 * safe mode and encoding settings.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using MelsaVel.Source;
using MelsaVel.Source.Drivers.ElasticSearch;
using MelsaVel.Source.Drivers.Mongo;
using MelsaVel.Source.Drivers.SQL;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Workspace.Control;
using MelsaVel.Source.Windows.Workspace.Control.MongoDocument;

namespace MelsaVel.Source.Windows.Workspace.Control {
    /// <summary>
    /// Interaction logic for WorkspaceController.xaml
    /// </summary>
    public partial class WorkspaceController : System.Windows.Controls.UserControl, INotifyPropertyChanged {

        /// <summary>
        /// Reverts every pending edit. Mongo drafts and the row detail are retired first, then the
        /// tables, the item tree, the row detail and the metrics tabs are reloaded from the
        /// reverted state. The finalize event is raised last so its handlers see the workspace
        /// after the reload.
        /// </summary>
        public void DiscardChanges() {
            DiscardMongoDrafts();
            RowDetail.PrepareForDatabaseDiscard(RowDetailEditOutcome.Superseded);
            // Captured before anything is reset so the finalize event at the end carries the scope
            // as it stood while changes were pending.
            var finalizeScope = DatabaseChangeFinalizeScope.Capture(DatabaseSv);
            // Collected ahead of DatabaseHelper.DiscardChanges so the split view is handed exactly
            // the tables that had pending edits.
            var modifiedItems = DatabaseSv.Tables.FindAll(o => o.IsModified());
            WPSplitView.DiscardChanges(modifiedItems);
            DatabaseHelper.DiscardChanges(DatabaseSv);
            WPSplitView.ReloadOverviewTabsAfterDiscard();
            ItemListControl.ReloadItemTree();
            RestoreSidebarSelection();
            RowDetail.ReloadData();
            var owner = Window.GetWindow(this) as WorkspaceWindow;
            // Metrics tabs live in the owning WorkspaceWindow's tab control, so they are only
            // reverted when this control is hosted in such a window.
            if(owner != null) foreach(var item in owner.WorkspaceTab.Items) if(item is MetricsTabItem tab) tab.Metrics.DiscardChanges();
            DiscardMongoChangeQueue();
            RefreshMongoDocuments();
            ValidateActionControls();
            RaiseDatabaseChangesFinalized(DatabaseFinalizeReason.Discard, finalizeScope);
        }

        /// <summary>
        /// Runs the generated statements as one transaction. Statements in singleRowQueries may
        /// touch at most one row. rowCommands maps a statement's index in queries to the pending
        /// rows it writes, which lets a failed batch still settle the rows whose writes were
        /// confirmed. The awaits return to this control's thread, so the locals filled inside the
        /// queued work are read here afterwards.
        /// </summary>
        private async void CommitQueries(
            List<string> queries,
            HashSet<string> singleRowQueries,
            DatabaseChangeFinalizeScope finalizeScope,
            Dictionary<int, DatabaseHelper.PendingRowCommand> rowCommands
        ) {
            UpdateTitle(Localizer.Localized("Commit_data_dots"));

            // Statistics for tables marked for deletion are removed before the transaction runs
            // and regardless of its outcome.
            foreach(var table in DatabaseSv.Tables) {
                if(table.WillDelete) {
                    HistoryService.RemoveTableStatistics(DatabaseSv.connection, DatabaseSv.DatabaseName, table);
                }
            }

            // The whole batch is stored as one history entry, joined by newlines, before
            // execution, so failed commits are recorded too.
            HistoryListTree.SaveHistory(string.Join("\n", queries));

            bool isSuccess = true;
            QueryResultInterface commitError = null;
            var confirmedRows = new HashSet<RowInterface>();
            RowCountExceededResult rowCountExceeded = null;
            await DatabaseSv.Queue.Enqueue(() => {
                (isSuccess, var commitResult) = DatabaseSv.ProcessWithTransaction(
                    queries.Select(query => new QueryParams(query, QueryType.Data) {
                        ExpectedMaxRows = singleRowQueries.Contains(query) ? 1 : null
                    }),
                    (index, result) => {
                        // Only statements with a PendingRowCommand matter. For example, with
                        // queries [A, B, C] and a command at index 1, only B's result is
                        // inspected.
                        if(!rowCommands.TryGetValue(index, out var command)) return;
                        // Mongo results report positions within command.Rows. For a command with 3
                        // rows and confirmed indexes [0, 2, 5], rows 0 and 2 are recorded and 5 is
                        // ignored as out of range.
                        if(result is MGQueryResult mongo) {
                            foreach(var rowIndex in mongo.ConfirmedWriteIndexes) {
                                if(rowIndex >= 0 && rowIndex < command.Rows.Count) confirmedRows.Add(command.Rows[rowIndex]);
                            }
                        } else if(result is ESQueryResult es && es.IsWriteConfirmed && command.Rows.Count == 1) {
                            // An Elasticsearch confirmation is attributed only when the command
                            // holds exactly one row, because it cannot be mapped to a specific row
                            // otherwise.
                            confirmedRows.Add(command.Rows[0]);
                        }
                    }
                );
                // A row-count overflow leaves commitError null, so the failure branch shows the
                // row-count dialog instead of the generic error alert.
                if(!isSuccess) {
                    if(commitResult is RowCountExceededResult exceeded) {
                        rowCountExceeded = exceeded;
                        return;
                    }
                }
                if(!isSuccess && commitResult is QueryResultInterface error) commitError = error;
            });

            // Full success path. Mongo shape promotions are captured from every table before the
            // split view applies its changes and are run afterwards.
            if(isSuccess) {
                var modifiedItems = DatabaseSv.Tables.FindAll(o => o.IsModified());
                var mongoShapePromotions = DatabaseSv.Tables.Select(item => MongoDocumentShape.CapturePromotion(item)).ToArray();
                WPSplitView.ApplyChanges();
                foreach(var promotion in mongoShapePromotions) promotion();
                var owner1 = Window.GetWindow(this) as WorkspaceWindow;
                if(owner1 != null) foreach(var item in owner1.WorkspaceTab.Items) if(item is MetricsTabItem tab) tab.Metrics.ApplyChanges();
                // Undo and redo history is dropped once the changes are committed.
                DatabaseSv.DiscardUndoRedoStacks();
                // A rename is accepted only for a table or sequence that is neither being created
                // nor dropped, and whose EditedName is set and differs from Name.
                foreach(var item in DatabaseSv.Tables.Concat(DatabaseSv.Sequences)) {
                    if(item.WillInsert || item.WillDelete) continue;
                    if(item.EditedName == null || item.EditedName == item.Name) continue;
                    item.AcceptCommittedRename();
                }
                // Pending state is cleared, then the database reload is awaited on the queue
                // before this control reloads its own views from the fresh data.
                DatabaseHelper.DiscardChanges(DatabaseSv);
                await DatabaseSv.Queue.Enqueue(() => DatabaseSv.ReloadData());
                ReloadData();
                RaiseDatabaseChangesFinalized(DatabaseFinalizeReason.Commit, finalizeScope);
            } else {
                // Partial success: rows with confirmed writes are settled as committed while every
                // other change stays pending. Items are de-duplicated because several commands can
                // target the same item.
                if(confirmedRows.Count > 0) {
                    var promotions = rowCommands.Values.Select(command => command.Item).Distinct().Select(
                        item => MongoDocumentShape.CapturePromotion(item, confirmedRows.Contains)
                    ).ToArray();
                    // The predicate limits the split view to the confirmed rows, matching the
                    // promotions captured just above.
                    WPSplitView.ApplyChanges(confirmedRows.Contains);
                    foreach(var promotion in promotions) promotion();
                    foreach(var row in confirmedRows) row.ApplyChanges();
                    foreach(var item in rowCommands.Values.Select(command => command.Item).Distinct()) {
                        // Confirmed rows leave their item's insert and update queues so the next
                        // commit does not write them again.
                        item.WillInsertRows.RemoveAll(confirmedRows.Contains);
                        item.WillUpdateRows.RemoveAll(confirmedRows.Contains);
                    }
                    DatabaseSv.RetireCommittedRows(confirmedRows);
                    WPSplitView.ReloadData();
                }
                RefreshMongoDocuments();
                ValidateActionControls();
                BuildTitle();
                // Success is false so listeners can tell a failed or partial commit from a
                // completed one.
                RaiseDatabaseChangesFinalized(DatabaseFinalizeReason.Commit, finalizeScope, false);

                if(rowCountExceeded != null) {
                    // The row-count dialog takes precedence over the error alert.
                    ShowRowCountExceeded(rowCountExceeded);
                } else if(commitError != null) {
                    // The alert title key depends on whether the failure was an Elasticsearch
                    // validation error. When 2 rows were confirmed, the message gains "2 document
                    // change(s) were saved. Remaining changes are still pending."
                    var message = commitError is ESValidationResult ? "Elasticsearch_validation_failed" : "Error";
                    var info = commitError.Message;
                    if(confirmedRows.Count > 0) {
                        info += "\n\n" + confirmedRows.Count + " document change(s) were saved. Remaining changes are still pending.";
                    }
                    Alert.Show(info, Localizer.Localized(message), new AlertOption { DatabaseSv = DatabaseSv, Owner = Window.GetWindow(this) });
                }
            }
        }

        /// <summary>
        /// Explains a statement that matched more rows than allowed. When the database can address
        /// the offending row by row identity, the OK button offers to retry, and the Cancel button,
        /// labelled Ok, only dismisses. A retry switches that item to row identity for the located
        /// row and starts CommitChanges again.
        /// </summary>
        private void ShowRowCountExceeded(RowCountExceededResult result) {
            if(DatabaseSv.IsShutdown) return;
            var located = DatabaseHelper.RowForStatement(result.Query.Raw, DatabaseSv);
            // located is null when the statement cannot be matched to an item and row, which
            // leaves canUseRowIdent false and shows a plain dialog.
            var canUseRowIdent = located?.item.Database is RowIdentInterface identDatabase && identDatabase.SupportsRowIdent(located.Value.item);
            var message = result.Reason + "\n\n" + result.Query.Raw;
            var option = new AlertOption {
                Owner = Window.GetWindow(this),
                DatabaseSv = DatabaseSv,
                AllowEscapeToDismiss = true,
                AlertWidth = 600
            };
            if(canUseRowIdent) {
                message += "\n\n" + Localizer.Localized("Row_count_exceeded_row_ident_help");
                option.ButtonType = MessageBoxButton.OKCancel;
                option.OkTitle = Localizer.Localized("Save_again_with_row_identity");
                option.OkWidth = 260;
                option.CancelTitle = Localizer.Localized("Ok");
                option.CancelWidth = 80;
            }
            var dialog = Alert.Show(message, result.Title, option);
            if(canUseRowIdent && dialog == MessageBoxResult.OK && located != null) {
                located.Value.item.SetUsesRowIdent(located.Value.row);
                CommitChanges();
            }
        }

        /// <summary>
        /// success defaults to true. Only the failed commit path passes false.
        /// </summary>
        private void RaiseDatabaseChangesFinalized(
            DatabaseFinalizeReason reason,
            DatabaseChangeFinalizeScope scope,
            bool success = true
        ) {
            DatabaseChangesFinalized?.Invoke(this, new DatabaseChangesFinalizedEventArgs(DatabaseSv, reason, scope, success));
        }

        private void RaiseUserCatalogReloadStarted() {
            // The flag is updated before each event fires so handlers read the current reload
            // state.
            IsUserCatalogReloading = true;
            UserCatalogReloadStarted?.Invoke(this, EventArgs.Empty);
        }

        private void RaiseUserCatalogReloadCompleted() {
            IsUserCatalogReloading = false;
            UserCatalogReloadCompleted?.Invoke(this, EventArgs.Empty);
        }

        private void RaiseUserCatalogReloadFailed() {
            IsUserCatalogReloading = false;
            UserCatalogReloadFailed?.Invoke(this, EventArgs.Empty);
        }

        public void InsertRow(object sender, RoutedEventArgs e) {
            WPSplitView.InsertRow();
        }

        public void DuplicateRows(object sender, RoutedEventArgs e) {
            WPSplitView.DuplicateRows();
        }

        /// <summary>
        /// Index 0 is the item list. SelectedIndex is announced after the tab changes so bindings
        /// to it refresh.
        /// </summary>
        private void ShowItemTab() {
            LeftSidebarTab.SelectedIndex = 0;
            UpdateLeftSideBarTutorial();
            OnPropertyChanged(nameof(SelectedIndex));
        }

        private void ShowItemTab(object sender, RoutedEventArgs e) {
            ShowItemTab();
        }

        private void ShowFavoritesTab(object sender, RoutedEventArgs e) {
            // Index 1 is the favorites list.
            LeftSidebarTab.SelectedIndex = 1;
            UpdateLeftSideBarTutorial();
            OnPropertyChanged(nameof(SelectedIndex));
        }

        /// <summary>
        /// Index 2 is history. While history is locked, the tab is shown without reloading,
        /// searching, truncating or prompting. Otherwise the history is reloaded if needed, a stale
        /// search is refreshed once, old entries are truncated by the retention setting, and the
        /// retention prompt may follow without blocking this method.
        /// </summary>
        private void ShowHistoryTab(object sender, RoutedEventArgs e) {
            LeftSidebarTab.SelectedIndex = 2;
            if(IsHistoryLocked) {
                UpdateLeftSideBarTutorial();
                OnPropertyChanged(nameof(SelectedIndex));
                return;
            }

            HistoryListTree.ReloadHistoryIfNeeded();
            if(HistorySearchStale) {
                HistorySearchStale = false;
                HistorySearchResults.Refresh();
            }
            HistoryRetention.Truncate();
            AskHistoryRetentionIfNeeded();
            UpdateLeftSideBarTutorial();
            OnPropertyChanged(nameof(SelectedIndex));
        }

        private void ShowDataSearchTab() {
            // Index 3 is data search, whose results are reloaded each time the tab opens.
            LeftSidebarTab.SelectedIndex = 3;
            DatabaseSearchControl.ReloadData();
            UpdateLeftSideBarTutorial();
        }

        private void ShowDataSearchTab(object sender, RoutedEventArgs e) {
            ShowDataSearchTab();
        }

        /// <summary>
        /// The menu item's DataContext holds the encoding name. Choosing the encoding already in
        /// use does nothing. Otherwise the checkmark moves to the chosen item, the encoding is
        /// saved on the connection, and the user is told a workspace refresh is needed. Without a
        /// live database object, only the saved setting changes.
        /// </summary>
        private void ChangeViewUsingEncoding(object sender, RoutedEventArgs e) {
            if(sender is MenuItem item && item.DataContext is string encoding) {
                if(DatabaseSv.database != null) {
                    if(encoding == DatabaseSv.database.CurrentEncoding()) return;
                    DatabaseSv.database.ChangeEncoding(encoding);
                }
                foreach(var obj in ViewUsingEncodings) if(obj is MenuItem menu) menu.IsChecked = false;
                item.IsChecked = true;
                DatabaseSv.connection.DatabaseEncoding = encoding;
                DatabaseSv.connection.Save();
                Alert.ShowInMain(Localizer.Localized("Refresh_workspace_to_apply_encoding"), Localizer.Localized("Warning"));
            }
        }

        private void BottomPaneSizeChanged(object sender, DragCompletedEventArgs e) {
            // The splitter size is truncated to whole pixels, so 180.6 is stored as 180.
            var value = (int)BottomPaneSize.Height.Value;
            SetBottomPaneHeight(value);
        }

        private void RightPaneSizeChanged(object sender, DragCompletedEventArgs e) {
            var value = (int)RightPaneSize.Width.Value;
            SetRightPaneWidth(value);
        }

        private void LeftPaneSizeChanged(object sender, DragCompletedEventArgs e) {
            var value = (int)LeftPaneSize.Width.Value;
            SetLeftPaneWidth(value);
        }

        private void ClearConsoleLogs(object sender, EventArgs e) {
            // Cancels the running log source and swaps in an empty queue, so no earlier log line
            // is shown after clearing.
            LogSoure?.Cancel();
            Logs = new ConcurrentQueue<string>();
            EditorController.QueryEditor.Clear();
            ConsolePlaceholder.Visibility = Visibility.Visible;
        }

        public void SafeModeMenuItemClicked(object sender, RoutedEventArgs e) {
            if(sender is MenuItem item) {
                // Tag carries the safe mode level. The content level is 1 when the header text
                // contains "2", otherwise 0.
                var tag = System.Convert.ToInt32(item.Tag);
                var selectedContentLevel = 0;
                if(item.Header.ToString().Contains("2")) selectedContentLevel = 1;
                // Settings are saved and reloaded only when SafeMode.Change returns true.
                if(SafeMode.Change(tag, selectedContentLevel, DatabaseSv.connection, Window.GetWindow(this)))
                    UpdateSafeMode(DatabaseSv.connection, tag, selectedContentLevel);
            }
        }

        private void UpdateSafeMode(Connection connection, int safeMode, int advancedSafeMode) {
            ConnectionService.SafeModeConnection(connection, safeMode, advancedSafeMode);
            LoadSafeMode();
        }

        /// <summary>
        /// Pending changes mean either edits tracked by DatabaseHelper or any draft in any view of
        /// a Mongo table.
        /// </summary>
        private bool IsDatabaseConnectionModified() {
            if(DatabaseHelper.IsModified(DatabaseSv)) return true;
            return MongoTables().Any(table => table.MongoViews.Any(view => view.HasDraft));
        }

        public void ValidateActionControls() {
            var isModified = IsDatabaseConnectionModified();
            // Listeners receive the boxed modified flag as sender and null event arguments.
            ActionControlsValidated?.Invoke(isModified, null);
        }

        public void ValidateActionControls(object sender, EventArgs e) {
            ValidateActionControls();
        }

        private void OnAfterTreeColumnStructureChanged(SQLItem item, RowInterface row, bool fullReload) {
            WPSplitView.RefreshStructureGridForItem(item, row, fullReload);
        }

        private void OpenItemStructure(SQLItem item) {
            WPSplitView.OpenItemStructure(item);
        }

        /// <summary>
        /// Dispatches on the runtime type. SQL items open in the split view, optionally restored
        /// from a tab cache. Databases open without being awaited, schemas switch the item list,
        /// and history queries are inserted into the editor. Any other type is ignored.
        /// </summary>
        private void LoadItem(object item, bool newTab, Models.WorkspaceCache.ItemTabCache cache = null) {
            if(item is SQLItem sql) {
                WPSplitView.OpenItem(sql, newTab, cache);
            }
            if(item is SQLDatabase db) OpenDatabaseAsync(db, false);
            if(item is SQLSchema schema) {
                ItemListControl.ChangeSchema(schema.Name, false);
            }
            if(item is Query history) {
                InsertQuery(history);
            }
        }

        public void NavigateFromQuickActionsDialog(object item) {
            // A disconnected workspace shows the reconnect dialog instead of navigating.
            if (DatabaseSv.IsDisconnected) {
                AppDelegate.ShouldShowDisconnectedWarning = true;
                if (Window.GetWindow(this) is WorkspaceWindow window)
                    window.ShowReconnectDialog();
                return;
            }

            LoadItem(item, false);
        }

        private void OpenItemOverview(object sender, RoutedEventArgs e) {
            if(sender is string value) WPSplitView.OpenItemOverview(value, false, null);
        }

        private void ShowDiagram(object sender, RoutedEventArgs e) {
            if(Window.GetWindow(this) is WorkspaceWindow window) {
                window.ShowDiagramBoardFor(DatabaseSv);
            }
        }

        private void FilterItemsHandler(object sender, EventArgs e) {
            ItemListControl.FilterItems(ItemListControl.SearchTermTextBox.Text);
        }

        private void OpenStructure(object sender, EventArgs e) {
            if(sender is SQLItem item) {
                OpenItemStructure(item);
            }
        }

        private void OpenDocumentMode(object sender, int mode) {
            if(sender is SQLItem item) {
                WPSplitView.OpenItemDocumentMode(item, mode);
            }
        }

        private async void ChangeSchema(object sender, EventArgs e) {
            if(sender is string schema) {
                // With lazily loaded items, the schema's items must be loaded before switching to
                // it, so the reload is awaited first.
                if(DatabaseSv.database?.HasLazyLoadItems == true) {
                    await ReloadItemsList(schema);
                }
                ChangeSchema(schema);
                await ItemListControl.RefreshExpandedSidebarColumnsAfterItemsReloadAsync(schema);
            }
        }

        private void CleanUpTab(object sender, EventArgs e) {
            if(sender is SQLItem item) {
                WPSplitView.CleanUpTab(item);
                ItemListControl.CleanUpTab(item);
            }
        }

        private void ContentTabBuildTitle(object sender, EventArgs e) {
            BuildTitle();
        }

        private void ContentTabSelectedRowsChanged(List<RowInterface> rows, List<ColumnInterface> columns, RowType type, SQLItem item) {
            RowDetail.SetData(rows, columns, type, item);
        }

        private void ContentTabSelectedItemClosed(object sender, EventArgs e) {
            RowDetail.ClearData();
            RowDetail.ReloadData();
        }

        private void CustomQuerySaveQuery(object sender, EventArgs e) {
            if(sender is string query) {
                HistoryListTree.SaveHistory(query);
            }
        }

        private void OpenRowDetail(object sender, EventArgs e) {
            // A stored width under 20 is treated as collapsed and replaced by 200. For example, 0
            // opens at 200 and 320 opens at 320.
            if(IsHideRightPane) {
                var rightPaneWidth = AppDelegate.AppSetting.RightSidebarWidth;
                if(rightPaneWidth < 20) rightPaneWidth = 200;
                SetRightPaneWidth(rightPaneWidth);
            }
        }

        private void OverviewOpenItem(object sender, EventArgs e) {
            if(sender is SQLItem item) LoadItem(item, false);
        }

        private void InsertHistoryQuery(Query query, bool execute) {
            WPSplitView.InsertQuery(query, execute);
        }

        private void RunQuery(object sender, EventArgs e) {
            WPSplitView.InsertQuery(sender, true);
        }

        private void HistorySaved(object sender, EventArgs e) {
            if(sender is Query query) {
                // Groups are only reloaded while the history tab is shown. ShowHistoryTab reloads
                // when the tab is opened.
                if(LeftSidebarTab.SelectedIndex == 2) HistoryListTree.ReloadHistoryGroupIfNeeded(query);
            }
        }

        private void SearchForHistory(object sender, EventArgs e) {
            HistorySearchResults.SetText(SearchHistoryTextBox.Text);
            ShowQuerySearch(SearchHistoryTextBox, HistoryListTree, HistorySearchResults);
        }

        private void SearchHistoryKeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
            if(HistorySearchResults.HandleSearchFieldKey(e)) e.Handled = true;
        }

        private void FocusHistorySearchField() {
            FocusSearchField(SearchHistoryTextBox);
        }

        /// <summary>
        /// The menu is rebuilt on each click. The "keep" submenu has one entry per retention
        /// choice, and only the entry matching the current setting is checked.
        /// </summary>
        private void HistoryMenuClick(object sender, RoutedEventArgs e) {
            var menu = new ContextMenu();
            var keepMenu = Localizer.SetLocalizedHeader(new MenuItem(), "History_keep");
            foreach(var years in HistoryRetention.Choices) {
                var item = new MenuItem { IsChecked = HistoryRetention.Years == years };
                Localizer.SetLocalizedHeader(item, HistoryRetention.MenuKey(years));
                item.Click += (_, _) => KeepHistory(years);
                keepMenu.Items.Add(item);
            }
            menu.Items.Add(keepMenu);
            menu.IsOpen = true;
        }

        /// <summary>
        /// Checks the history folder of this connection's ID. A failing check is logged and ends
        /// the prompt. The dialog is skipped when no prompt is needed, the workspace has closed,
        /// the question was already asked, or the window is missing or hidden. It is marked as
        /// asked before showing, so dismissing it does not bring it back, and a choice of 0 years
        /// leaves the setting unchanged.
        /// </summary>
        private async void AskHistoryRetentionIfNeeded() {
            bool shouldAsk;
            try {
                shouldAsk = await HistoryRetention.ShouldAskAsync(HistoryService.HistoryPath() + "\\" + Conn.ID);
            } catch(Exception e) {
                AppDelegate.Logger("History retention check error: " + e.Message);
                return;
            }
            if(!shouldAsk || IsWorkspaceClosed || AppDelegate.AppSetting.HistoryRetentionAsked) return;
            var owner = Window.GetWindow(this);
            if(owner == null || !owner.IsVisible) return;
            HistoryRetention.MarkAsked();
            var dialog = new HistoryRetentionWindow { Owner = owner };
            dialog.ShowDialog();
            if(dialog.Years > 0) KeepHistory(dialog.Years);
        }

        private static void KeepHistory(int years) {
            HistoryRetention.SetYears(years);
            // A positive retention period triggers a warning when history cannot be recycled.
            if(years > 0 && !HistoryRetention.CanRecycleHistory()) Alert.Show(Localizer.Localized("History_no_recycle_bin"), Localizer.Localized("History"));
        }

        // Toggle between list and search window, focus on field to search when open
        private void ShowQuerySearch(TextBox field, UIElement tree, QuerySearchView results) {
            // The search view's active state decides which pane is shown. The field is focused
            // only when returning to the list while it is visible and does not already hold
            // keyboard focus.
            var showResults = results.IsActive;
            tree.Visibility = showResults ? Visibility.Collapsed : Visibility.Visible;
            results.Visibility = showResults ? Visibility.Visible : Visibility.Collapsed;
            if (!showResults && field.IsVisible && !field.IsKeyboardFocusWithin)
                FocusSearchField(field);
            UpdateLeftSideBarTutorial();
        }

        private static void FocusSearchField(TextBox field) {
            field.Focus();
            Keyboard.Focus(field);
        }

        // Re-run the search so a new query shows up immediately.
        private void RefreshQuerySearch(object sender, EventArgs e) {
            QuerySearchResults.Refresh();
        }
    }
}
