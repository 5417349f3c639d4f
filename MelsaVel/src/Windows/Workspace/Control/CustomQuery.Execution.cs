/*
 * Runs the editor's queries and manages their result tabs. ExecuteAll, ExecuteQuery and
 * ExecuteStatement each pick the text to run and its offset in the editor.
 * CheckAndReplaceVariables fills in query parameters through a dialog. CheckAndExecuteQuery checks
 * the connection and the safety prompts, and ExecuteQueryString splits the text and rebuilds the
 * result tabs. SetupResultController wires each ResultController to the shared Executor and to
 * this control's handlers. A run resets the shared Executor, MySqlCallRun and the
 * executed/executing counters, and QueriedHandler advances the count as results arrive. Other
 * members walk both shapes of result tab (single QueryResultTab, or a QueryResultListTab of tree
 * items) to spread commits, theme, undo/redo and refreshes, and handle save-on-close and
 * favorites.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml.Linq;
using System.Xml.Serialization;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using MelsaVel.Source.Chart;
using MelsaVel.Source.Drivers.Mongo;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Components;
using MelsaVel.Source.Windows.Layout;
using MelsaVel.Source.Tokenizers;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using TabPanel = System.Windows.Controls.Primitives.TabPanel;

namespace MelsaVel.Source.Windows.Workspace.Control {
    public partial class CustomQuery : UserControl, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector {
        /// <summary>
        /// After a commit, each result table drops its pending inserted rows and then applies its
        /// own changes, both with the same filter. A null include means every row counts as
        /// confirmed. Tab items that are neither a QueryResultTab nor a QueryResultListTab are
        /// skipped.
        /// </summary>
        public void ApplyChanges(Func<RowInterface, bool> include = null) {
            foreach (object item in tabControl.Items) {
                QueryResultTab result = item as QueryResultTab;
                if (result != null) {
                    // GetQueryTable(null).Table can be null, so the pending-insert cleanup is
                    // guarded with ?. while ApplyChanges still runs.
                    SQLItem sqlItem = result.ResultController.TableData.GetQueryTable(null).Table;
                    // The commit has saved the pending inserted rows, so they leave the pending list;
                    // with include, only the confirmed ones do and the rest stay pending.
                    if (sqlItem?.WillInsertRows != null) {
                        sqlItem.WillInsertRows.RemoveAll(row => include == null || include(row));
                    }
                    result.ResultController.TableData.ApplyChanges(include);
                    continue;
                }
                // A list tab holds one tree item per query, and each item's controller gets the
                // same pending-insert cleanup and ApplyChanges as a single result tab.
                QueryResultListTab list = item as QueryResultListTab;
                if (list != null) {
                    foreach (object item2 in list.ResultList.ResultSource) {
                        QueryResultTreeItem treeItem = item2 as QueryResultTreeItem;
                        if (treeItem != null) {
                            SQLItem sqlItem = treeItem.ResultController.TableData.GetQueryTable(null).Table;
                            if (sqlItem?.WillInsertRows != null) {
                                sqlItem.WillInsertRows.RemoveAll(row => include == null || include(row));
                            }
                            treeItem.ResultController.TableData.ApplyChanges(include);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the statement around the cursor, the whole editor text when no current range is
        /// found, and an empty string in large-document mode. UglifyQuery uses it as its input.
        /// </summary>
        public string JSGetQuery() {
            if (this.EditorController.IsLargeDocumentModeActive) {
                return string.Empty;
            }
            var result = this.EditorController.QueryEditor.GetCurrentQueryRange();
            if (result == null) {
                return this.EditorController.QueryEditor.Text;
            }
            var query = this.EditorController.QueryEditor.Text;
            return query.Substring(result.Start, result.Length);
        }

        public string JSGetIndent() {
            return "    ";
        }

        public string JSGetLanguage() {
            return "sql";
        }

        /// <summary>
        /// While content is loading or unusable, nothing runs; the file path, or the unbound load
        /// path, is stored in ExecuteAllWhenContentReadyPath. A blank path is not stored, so the
        /// request is simply dropped.
        /// </summary>
        public void ExecuteAllQueries() {
            if (IsContentLoading || !IsEditorContentUsable) {
                string path = EditedQuery?.FilePath ?? UnboundLoadSourcePath;
                if (!string.IsNullOrWhiteSpace(path)) {
                    ExecuteAllWhenContentReadyPath = path;
                }
                return;
            }
            ExecuteAll();
        }

        /// <summary>
        /// Runs a statement handed in from outside the editor. It first finds where that text sits
        /// in the editor so errors can be mapped back to it. The connection check comes before the
        /// large-document branch here.
        /// </summary>
        public void ExecuteStatement(string statement) {
            if (IsEditorInteractionBlocked) {
                return;
            }
            if (this.DatabaseSv.IsDisconnected)
            {
                AppDelegate.ShouldShowDisconnectedWarning = true;
                if (Window.GetWindow(this) is WorkspaceWindow window)
                {
                    window.ShowReconnectDialog();
                }
                return;
            }
            if (this.EditorController.IsLargeDocumentModeActive)
            {
                string replacedLarge = CheckAndReplaceVariables(statement);
                if (replacedLarge != null)
                {
                    // In large-document mode the statement is run with offset -1 and no exact
                    // source map, so results are not tied to an editor position.
                    CheckAndExecuteQuery(replacedLarge, -1, false);
                }
                this.EditorController.QueryEditor.Focus();
                return;
            }
            // Give priority to the query containing the cursor (handles repeated statements
            // e.g. SELECT 1... SELECT 9 ... SELECT 1 ...)
            var fullText = this.EditorController.QueryEditor.Text;
            int currentPosToCompare = -1;
            var currentRange = this.EditorController.QueryEditor.GetCurrentQueryContentRange();
            // The bounds check keeps the ranged IndexOf from throwing when the current range no
            // longer fits the text.
            if (currentRange != null && currentRange.Start >= 0 && (currentRange.Start + currentRange.Length) <= fullText.Length)
            {
                // Searching inside the cursor's range first picks the right copy of a repeated
                // statement. Example: in "SELECT 1;\nSELECT 9;\nSELECT 1;" with the cursor in the
                // last statement, the range starts at 20, so 20 is found instead of 0.
                int idx = fullText.IndexOf(statement, currentRange.Start, currentRange.Length, StringComparison.Ordinal);
                if (idx >= 0)
                {
                    currentPosToCompare = idx;
                }
            }
            if (currentPosToCompare < 0)
            {
                // Falls back to the first match anywhere in the text. The offset stays -1 when the
                // statement is not in the editor at all.
                currentPosToCompare = fullText.IndexOf(statement, StringComparison.Ordinal);
            }
            string replaced2 = CheckAndReplaceVariables(statement);
            if (replaced2 != null)
            {
                // The source map counts as exact only when a position was found and variable
                // substitution left the text unchanged; otherwise offsets in the run text no
                // longer line up with the editor.
                CheckAndExecuteQuery(replaced2, currentPosToCompare, currentPosToCompare >= 0 && string.Equals(statement, replaced2, StringComparison.Ordinal));
            }
            this.EditorController.QueryEditor.Focus();
        }

        public string BuildExecutingTitle() {
            return $"Executed Statements Count: {this.NumberOfExecutedQueries}/{this.NumberOfExecutingQueries}";
        }

        /// <summary>
        /// Inside an EditorCloseScope, the decision is handed to the scope together with callbacks
        /// for the pending save task, the unedited check, cancellation, the recent SQL save and
        /// failure recovery. Without a scope, the core check runs directly.
        /// </summary>
        public bool SaveQueryIfNeeded() {
            var scope = EditorCloseScope.Current;
            if (scope != null) {
                return scope.Prepare(
                    this,
                    SaveQueryIfNeededCore,
                    () => IsContentSaving ? ContentSaveTask : null,
                    () => !IsQueryEdited(),
                    CancelPendingContentSave,
                    RecentSqlSaveTask,
                    CancelRecentSqlSave,
                    () => ContentSaveFailed,
                    RecoverFailedSaveForClose,
                    300);
            }

            return SaveQueryIfNeededCore();
        }

        internal bool HasPendingFileSave => IsContentSaving;

        /// <summary>
        /// Returns true when the editor may close. It returns false while a save is running. While
        /// content is loading or unusable, it returns true only if nothing was edited. Otherwise
        /// the user must confirm, and an edited query must then save successfully.
        /// </summary>
        private bool SaveQueryIfNeededCore() {
            if (IsContentSaving) {
                return false;
            }

            if (IsContentLoading || !IsEditorContentUsable) {
                return !IsQueryEdited();
            }

            if (!ConfirmSavedQueryCloseSave()) {
                return false;
            }

            return !IsQueryEdited() || SaveEditedQueryForClose();
        }

        /// <summary>
        /// Reloads the editor theme and then every result view. List tabs are walked through
        /// ResultTreeView.Items here, while the other walkers in this control use ResultSource.
        /// </summary>
        public void ReloadTheme() {
            this.EditorController.ReloadTheme();
            foreach (object item in tabControl.Items) {
                QueryResultListTab list = item as QueryResultListTab;
                if (list != null) {
                    foreach (object child in list.ResultList.ResultTreeView.Items) {
                        QueryResultTreeItem treeItem = child as QueryResultTreeItem;
                        if (treeItem != null) {
                            treeItem.ReloadTheme();
                        }
                    }
                } else {
                    QueryResultTab result = item as QueryResultTab;
                    if (result != null) {
                        result.ResultController.ReloadTheme();
                    }
                }
            }
        }

        /// <summary>
        /// Formats the current query for the active driver. Any exception is logged and shown in an
        /// alert rather than thrown to the caller.
        /// </summary>
        private void BeautifyQuery() {
            if (IsEditorInteractionBlocked || this.EditorController.IsLargeDocumentModeActive) {
                return;
            }
            try
            {
                this.EditorController.QueryEditor.BeautifySQL(driver());
            }
            catch (Exception ex)
            {
                AppDelegate.Logger("Beautify error: " + ex.Message);
                Alert.ShowInMain(ex.Message, Localizer.Localized("Error"));
            }
        }

        private void BeautifyQuery(object sender, EventArgs e) {
            BeautifyQuery();
        }

        /// <summary>
        /// Collapses the current statement with the driver's tokenizer and writes it back over the
        /// same range. Nothing changes when no current range is found.
        /// </summary>
        private void UglifyQuery() {
            if (IsEditorInteractionBlocked || this.EditorController.IsLargeDocumentModeActive) {
                return;
            }
            var query = JSGetQuery();
            Tokenizer tokenizer = new Tokenizer(query, DatabaseSv?.database?.Driver());
            var uglifiedQuery = tokenizer.UglifyQuery();
            var range = this.EditorController.QueryEditor.GetCurrentQueryRange();
            if (range != null) {
                // Update newline in supporting cases
                if (range.Start == 0 || this.EditorController.QueryEditor.SelectionLength > 0) {
                    this.EditorController.QueryEditor.Document.Replace(range.Start, range.Length, uglifiedQuery);
                } else {
                    // When the statement does not start the document and nothing is selected, a
                    // leading newline keeps the collapsed statement on its own line after the text
                    // before it.
                    this.EditorController.QueryEditor.Document.Replace(range.Start, range.Length, $"\n{uglifiedQuery}");
                }
            }
        }

        private void UglifyQuery(object sender, EventArgs e) {
            UglifyQuery();
        }

        /// <summary>
        /// Returns the query with parameters filled in, or null when the user cancels the variables
        /// dialog; every caller treats null as "do not run". The text comes back unchanged when
        /// query params are disabled or no variables are found.
        /// </summary>
        private string CheckAndReplaceVariables(string query) {
            if (AppDelegate.AppSetting.EnableQueryParams) {
                QueryParamsTokenizer tokenizer = new QueryParamsTokenizer(query, AppDelegate.AppSetting.EnableSearchVariableInString);
                List<SQLVariable> fullVariables = tokenizer.GetVariables();
                if (fullVariables.Count > 0) {
                    VariablesWindow wd = new VariablesWindow(fullVariables) {
                        Owner = Window.GetWindow(this),
                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                    };
                    if (!wd.GetVariableValues()) {
                        return null;
                    }
                    // Replacing from the last variable to the first keeps earlier Start offsets
                    // valid. Example: with variables at 7 (length 3) and at 20, replacing at 20
                    // first leaves offset 7 untouched.
                    for (int i = fullVariables.Count - 1; i >= 0; i--) {
                        SQLVariable variable = fullVariables[i];
                        query = StringUtils.Replace(query, variable.Start, variable.Length, variable.Value);
                    }
                }
            }

            return query;
        }

        private void ExecuteAll(object sender, EventArgs e) {
            ExecuteAll();
        }

        /// <summary>
        /// Runs the whole editor text with offset 0. Large-document mode is handed to
        /// ExecuteLargeAll before the connection check is made.
        /// </summary>
        private void ExecuteAll() {
            if (IsEditorInteractionBlocked) {
                return;
            }
            if (this.EditorController.IsLargeDocumentModeActive)
            {
                ExecuteLargeAll();
                return;
            }
            if (this.DatabaseSv.IsDisconnected)
            {
                AppDelegate.ShouldShowDisconnectedWarning = true;
                if (Window.GetWindow(this) is WorkspaceWindow window)
                {
                    window.ShowReconnectDialog();
                }
                return;
            }
            var queryEditorString = GetQueryEditorString();
            var replacedQuery = CheckAndReplaceVariables(queryEditorString);
            if (replacedQuery != null) {
                CheckAndExecuteQuery(replacedQuery, 0, string.Equals(queryEditorString, replacedQuery, StringComparison.Ordinal));
            }
            this.EditorController.QueryEditor.Focus();
        }

        private void ExecuteQuery(object sender, EventArgs e) {
            ExecuteQuery();
        }

        /// <summary>
        /// Runs the selection or the statement at the cursor. In large-document mode a selection
        /// runs directly. Without a selection, drivers other than Mongo shell and ElasticSearch use
        /// the async range lookup, and those two fall through to the normal path below.
        /// </summary>
        private void ExecuteQuery() {
            if (IsEditorInteractionBlocked) {
                return;
            }
            string fullQueryEditorString = "";
            int currentPosToCompare = 0;
            if (this.EditorController.IsLargeDocumentModeActive)
            {
                var largeEditor = this.EditorController.QueryEditor;
                if (largeEditor.SelectionLength > 0)
                {
                    var selected = largeEditor.Document.GetText(largeEditor.SelectionStart, largeEditor.SelectionLength);
                    var replacedLarge = CheckAndReplaceVariables(selected);
                    if (replacedLarge != null)
                    {
                        CheckAndExecuteQuery(replacedLarge, largeEditor.SelectionStart, string.Equals(selected, replacedLarge, StringComparison.Ordinal));
                    }
                    largeEditor.Focus();
                    return;
                }
                var largeDriver = this.DatabaseSv.database?.Driver();
                if (!largeEditor.IsMongoShellMode && largeDriver != SQLDriver.ElasticSearch)
                {
                    ExecuteLargeCurrentQuery(largeEditor, largeDriver);
                    return;
                }
            }
            if (this.DatabaseSv.IsDisconnected)
            {
                AppDelegate.ShouldShowDisconnectedWarning = true;
                if (Window.GetWindow(this) is WorkspaceWindow window)
                {
                    window.ShowReconnectDialog();
                }
                return;
            }

            // The returned text and its editor offset feed the source map, so error positions can
            // be traced back to the editor.
            fullQueryEditorString = GetExecutionSource(out currentPosToCompare);

            var replacedQuery = CheckAndReplaceVariables(fullQueryEditorString);
            if (replacedQuery != null) {
                CheckAndExecuteQuery(replacedQuery, currentPosToCompare, string.Equals(fullQueryEditorString, replacedQuery, StringComparison.Ordinal));
            }
            this.EditorController.QueryEditor.Focus();
        }

        /// <summary>
        /// The range lookup is awaited, so afterwards the method checks again that interaction is
        /// not blocked and the editor still holds the same document. Without that check, the range
        /// offsets could index into a different document.
        /// </summary>
        private async void ExecuteLargeCurrentQuery(TextEditor largeEditor, SQLDriver? driver)
        {
            if (this.DatabaseSv.IsDisconnected)
            {
                AppDelegate.ShouldShowDisconnectedWarning = true;
                if (Window.GetWindow(this) is WorkspaceWindow window)
                {
                    window.ShowReconnectDialog();
                }
                return;
            }

            var expectedDocument = largeEditor.Document;
            var range = await this.EditorController.GetCurrentQueryRangeAsync(driver);
            if (range == null || IsEditorInteractionBlocked || !ReferenceEquals(largeEditor.Document, expectedDocument))
            {
                largeEditor.Focus();
                return;
            }
            var selected = expectedDocument.GetText(range.Start, range.Length);
            var replacedLarge = CheckAndReplaceVariables(selected);
            if (replacedLarge != null)
            {
                CheckAndExecuteQuery(replacedLarge, range.Start, string.Equals(selected, replacedLarge, StringComparison.Ordinal));
            }
            largeEditor.Focus();
        }

        /// <summary>
        /// Picks the text to run, in this priority: the selection, then the whole text when
        /// ElasticSearch has a JSON body starting with "{", then the statement at the cursor. When
        /// no range exists it returns an empty string, which CheckAndExecuteQuery ignores.
        /// </summary>
        private string GetExecutionSource(out int sourceOffset) {
            var editor = this.EditorController.QueryEditor;
            if (editor.SelectionLength > 0) {
                sourceOffset = editor.SelectionStart;
                return editor.SelectedText;
            }
            if (DatabaseSv.database?.Driver() == SQLDriver.ElasticSearch && editor.Text.TrimStart().StartsWith("{")) {
                sourceOffset = 0;
                return editor.Text;
            }
            var range = editor.GetCurrentQueryRange();
            if (range == null) {
                sourceOffset = 0;
                return string.Empty;
            }
            sourceOffset = range.Start;
            return editor.Document.GetText(range.Start, range.Length);
        }

        /// <summary>
        /// Whitespace-only queries are dropped and the connection is checked again. NoWhereWarning
        /// gets a lazy splitter that splits only when UnconditionalWriteDetector says the query may
        /// write; otherwise it gets an empty list. The query runs only if SafeMode.Validate
        /// approves it.
        /// </summary>
        private void CheckAndExecuteQuery(string query, int currentPosToCompare, bool hasExactSourceMap) {
            if (string.IsNullOrWhiteSpace(query)) {
                return;
            }
            if (this.DatabaseSv.IsDisconnected)
            {
                AppDelegate.ShouldShowDisconnectedWarning = true;
                if (Window.GetWindow(this) is WorkspaceWindow window)
                {
                    window.ShowReconnectDialog();
                }
                return;
            }

            var flagged = NoWhereWarning.Check(this.DatabaseSv, () => UnconditionalWriteDetector.MayWrite(query) ? SplitQueriesForExecuting(query) : new List<string>());
            if (SafeMode.Validate(query, this.DatabaseSv, Window.GetWindow(this), true, flagged, "Run")) {
                ExecuteQueryString(query, currentPosToCompare, hasExactSourceMap);
            }
        }

        /// <summary>
        /// Mongo shell text is split by its own tokenizer. An ElasticSearch JSON body, and any SQL
        /// Server or Redis text, stay as one piece. All other drivers use
        /// DatabaseHelper.SplitQueries and take its first item.
        /// </summary>
        private List<string> SplitQueriesForExecuting(string query) {
            List<string> queries;
            if (IsMongoShell) {
                var tokenizer = new MongoShellTokenizer(query);
                queries = tokenizer.SplitStringIntoQueries();
            } else {
                var driver = DatabaseSv.database?.Driver();
                // Single Query. There is some query split in Drivers (MSSQL, Redis, ElasticSearch)
                if (driver == SQLDriver.ElasticSearch && query.TrimStart().StartsWith("{")) {
                    queries = new List<string> { query };
                } else if (driver.HasValue && new List<SQLDriver>{ SQLDriver.MicrosoftSQLServer, SQLDriver.Redis }.Contains(driver.Value)) {
                    queries = new List<string> { query };
                } else {
                    queries = DatabaseHelper.SplitQueries(DatabaseSv, query).Item1;
                }
            }

            return queries;
        }

        private void ExecuteQueryString(string fullQuery, int currentPosToCompare, bool hasExactSourceMap) {
            // Split Queries
            var queries = SplitQueriesForExecuting(fullQuery);

            // UpdateQueries turns the pieces into AutoLimitQuery items, using the offset and
            // source-map flag. An empty result stops the run before any existing result tab is
            // removed.
            var newQueries = UpdateQueries(queries, fullQuery, currentPosToCompare, hasExactSourceMap);
            if (newQueries.Count == 0) {
                return;
            }

            // Clean Up
            Executor = new QueryExecutor();
            this.EditorController.SqlFolding?.ClearErrorHighlight();
            // MySqlCallRun must be set before SetupResultController runs, because that method
            // reads it to choose the single-result execution path.
            MySqlCallRun = PrepareSingleMySqlCall(newQueries, DatabaseSv.database?.Driver());

            // Cached Data
            var selectedItem = tabControl.SelectedItem;
            var options = new Dictionary<string, object>();
            if (selectedItem != null) {
                QueryResultTab selectedResult = selectedItem as QueryResultTab;
                // show grid or message
                if (selectedResult != null && selectedResult.ResultController.TableData.ColumnCount > 0) {
                    options = selectedResult.ResultController.BuildOptions();
                }
            }

            // Remove Old
            RemoveResultTabs();

            // Add New Tab
            NumberOfExecutingQueries = newQueries.Count;
            TrackQueryRun(newQueries.Count);
            NumberOfExecutedQueries = 0;
            ApplyExecuteButtonMode();

            int index = 0;

            // More than 100 queries go into one tab with a single controller, instead of one tab
            // per query. In SetupResultController, over 200 queries set QueryIndex to the count.
            // Example: 150 queries keep index 1, while 250 queries give 250.
            if (newQueries.Count > 100) {
                index++;
                QueryResultTab tab = new QueryResultTab(DatabaseSv, Executor);
                tabControl.Items.Add(tab);
                tab.Visibility = Visibility.Collapsed;
                tab.IsSelected = true;
                SetupResultController(tab.ResultController, index, options, newQueries);
            } else if (newQueries.Count > 1 && AppDelegate.AppSetting.DisableSplitQueryResult) {
                QueryResultListTab resultTree = new QueryResultListTab();
                foreach (var newQuery in newQueries) {
                    index++;
                    QueryResultTreeItem item = new QueryResultTreeItem(this.DatabaseSv);
                    resultTree.ResultList.ResultSource.Add(item);
                    item.EditorController.SetText(StringExtension.ReplaceLineBreak(DatabaseHelper.RemoveComment(newQuery.FinalQuery), " ").Trim());
                    item.ResultController.QueryIndex = index;
                    item.ResultController.PinButton.Visibility = Visibility.Collapsed;
                    SetupResultController(item.ResultController, index, options, new List<AutoLimitQuery> { newQuery });
                }
                resultTree.ResultList.ResultCount.Content = $"{newQueries.Count} Results";
                resultTree.IsSelected = true;
                resultTree.ItemHeader.Title.Text = $"Query 1";
                resultTree.ResultList.ResultTreeView.Items.Refresh();
                resultTree.ResultList.ExportAllButton.Click += ExportAllResults;
                tabControl.Items.Add(resultTree);

            } else {
                foreach (var newQuery in newQueries) {
                    index++;
                    QueryResultTab tab = new QueryResultTab(DatabaseSv, Executor);
                    tabControl.Items.Add(tab);
                    tab.IsSelected = true;
                    tab.ItemHeader.Title.Text = $"Query {index}";
                    SetupResultController(tab.ResultController, index, options, new List<AutoLimitQuery> { newQuery });
                }
            }

            // Tab headers are shown only when more than one tab is present; a single result tab
            // shows no header.
            var newTabVisible = tabControl.Items.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            foreach (var item in tabControl.Items) {
                if (item is TabItem tabItem) {
                    tabItem.Visibility = newTabVisible;
                }
            }

            SaveQueryToHistory();
            // Listeners receive the final queries, each trimmed and joined with newlines.
            CustomQueryEvent?.Invoke(string.Join("\n", newQueries.Select(o => o.FinalQuery.Trim())), null);
            UpdateTabStyle();
        }
        // Set UpProperties for the query
        private QueryResultTreeItem CreateResultTreeItem(int index, AutoLimitQuery query, Dictionary<string, object> options, ResultController existing = null, bool startStreaming = true) {
            QueryResultTreeItem treeItem = existing == null ? new QueryResultTreeItem(DatabaseSv) : new QueryResultTreeItem(existing);
            // Move Title to Query
            treeItem.EditorController.SetText(StringExtension.ReplaceLineBreak(DatabaseHelper.RemoveComment(query.FinalQuery), " ").Trim());
            treeItem.ResultController.QueryIndex = index;
            treeItem.ResultController.PinButton.Visibility = Visibility.Collapsed;
            if (existing == null) {
                SetupResultController(treeItem.ResultController, index, options, new List<AutoLimitQuery> { query }, startStreaming);
            }
            return treeItem;
        }

        /// <summary>
        /// Wires a controller to this control and starts it. Column caches are used only when the
        /// options hold the right dictionary types. Chart comments at the start of the query can
        /// change options before they are applied.
        /// </summary>
        private void SetupResultController(ResultController controller, int index, Dictionary<string, object> options, List<AutoLimitQuery> queries, bool startStreaming = true) {
            // Column Size
            var cachedColumnSize = new Dictionary<string, DataGridLength>();
            var cachedColumnPosition = new Dictionary<string, int>();
            if (options.ContainsKey("columnSize")) {
                var value = options["columnSize"] as Dictionary<string, DataGridLength>;
                if (value != null) {
                    cachedColumnSize = value;
                }
            }
            if (options.ContainsKey("columnPosition")) {
                var value = options["columnPosition"] as Dictionary<string, int>;
                if (value != null) {
                    cachedColumnPosition = value;
                }
            }
            // A run of over 200 queries in one controller takes the query count as its index;
            // otherwise the given index is used.
            if (queries.Count > 200) {
                controller.QueryIndex = queries.Count;
            } else {
                controller.QueryIndex = index;
            }
            // The queries are joined with no separator. The joined text is only used here to
            // detect a leading chart comment.
            string query = string.Join("", queries.Select(o => o.FinalQuery));
            var chartInfo = new Dictionary<string, object>();
            var commentToken = IsMongoShell ? "//" : "--";
            var commentChartInfos = new List<string>();
            commentChartInfos.Add($"{commentToken} melsavel barchart");
            commentChartInfos.Add($"{commentToken} melsavel linechart");
            commentChartInfos.Add($"{commentToken} melsavel piechart");
            commentChartInfos.Add($"{commentToken} melsavel chart");
            commentChartInfos.Add($"{commentToken} barchart");
            commentChartInfos.Add($"{commentToken} linechart");
            commentChartInfos.Add($"{commentToken} piechart");
            commentChartInfos.Add($"{commentToken} chart");
            // Prefixes are compared against the trimmed, lowercased text, and the more specific
            // "melsavel ..." forms are listed first. The first prefix that yields chart info wins,
            // and an empty result moves on to the next prefix.
            foreach (var commentChartInfo in commentChartInfos) {
                if (query.Trim().ToLower().StartsWith(commentChartInfo)) {
                    chartInfo = DatabaseHelper.GetChartInfo(query, commentChartInfo);
                    if (chartInfo.Count > 0) {
                        // Chart Style
                        if (chartInfo.ContainsKey("ChartStyle")) {
                            var chartStyle = chartInfo["ChartStyle"];
                            if (chartStyle is TPChartStyle cs) {
                                if (options.ContainsKey("ChartStyle")) {
                                    options["ChartStyle"] = cs;
                                } else {
                                    options.Add("ChartStyle", cs);
                                }
                            }
                        }

                        // Y Columns
                        if (chartInfo.ContainsKey("ChartYColumns")) {
                            if (chartInfo["ChartYColumns"] is List<string> chartYColumns) {
                                if (options.ContainsKey("ChartYColumns")) {
                                    options["ChartYColumns"] = chartYColumns;
                                } else {
                                    options.Add("ChartYColumns", chartYColumns);
                                }
                            }
                        }

                        // X Column
                        if (chartInfo.ContainsKey("ChartXColumn")) {
                            if (chartInfo["ChartXColumn"] is string chartXColumn) {
                                if (options.ContainsKey("ChartXColumn")) {
                                    options["ChartXColumn"] = chartXColumn;
                                } else {
                                    options.Add("ChartXColumn", chartXColumn);
                                }
                            }
                        }

                        // Default Tab
                        if (options.ContainsKey("ResultTab")) {
                            options["ResultTab"] = 2; // Chart Tab
                        } else {
                            options.Add("ResultTab", 2); // Chart Tab
                        }

                        break;
                    }
                }
            }
            // Handle Error
            var loadFlagSingleSqlServer = queries.Count == 1 &&
                                            (DatabaseSv.database?.Driver() == SQLDriver.MicrosoftSQLServer ||
                                             MySqlCallRun);
            if (loadFlagSingleSqlServer)
            {
                AttachSqlServerResultErrors(controller);
            }
            else
            {
                controller.OnResultError += OnQueryResultError;
            }
            controller.Executor = Executor;
            controller.IsExecutorLoaded = true;
            controller.TableData.CachedColumnSize = cachedColumnSize;
            controller.TableData.CachedColumnPosition = cachedColumnPosition;
            if (!loadFlagSingleSqlServer) {
                controller.Queried += QueriedHandler;
            }
            TableContentV4 resultTable = controller.TableData;
            // The lambda captures resultTable, so ResultRowsChanged learns which table raised the
            // change.
            resultTable.RowChanged += (rows, columns, type, item) => { this.ResultRowsChanged(resultTable, rows, columns, type, item); };
            controller.TableData.RowDataChanged += this.RowDataChanged;
            controller.TableData.OpenForeignKeyEvent += OpenForeignKeyEvent;
            controller.TableData.SelectedItemClosed += this.SelectedItemClosed;
            controller.TableData.ContentRowsChanged += this.ContentRowsChanged;
            controller.TableData.ValidateActionControls += this.ValidateActionControls;
            controller.TableData.BuildTitle += this.BuildTitle;
            controller.TableData.CustomQuerySave += this.CustomQuerySave;
            controller.TableData.OpenRowDetailHandler += this.OpenRowDetailHandler;
            // Options and queries are set on the controller before any execution starts below.
            controller.ApplyOptions(options);
            controller.SetQueries(queries);

            if (startStreaming)
            {
                if (loadFlagSingleSqlServer)
                {
                    StartSqlServerResultExecution(controller, queries[0]);
                }
                else
                {
                    controller.StartStreamingData();
                }
            }

            // The result-count callback and the export handler are attached after execution
            // starts.
            controller.GetQueryResultCount = GetQueryResultCount;
            controller.ExportAllResultsRequested += this.ExportAllResults;
        }

        /// <summary>
        /// Any result error marks the shared Executor as failed. The error popup is moved in the
        /// editor only when the source can be revealed, and the move runs on the UI thread, through
        /// the Dispatcher when the error arrives from another thread.
        /// </summary>
        private void OnQueryResultError(object sender, QueryResultErrorEventArgs e) {
            Executor.IsError = true;
            if (!e.CanRevealSource) {
                return;
            }

            void movePopup() {
                e.Descriptor?.MoveErrorPopup(this.EditorController.QueryEditor, e);
            }

            if (this.Dispatcher.CheckAccess()) {
                movePopup();
            } else {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(movePopup));
            }
        }

        /// <summary>
        /// Saves the editor text as a favorite .sql file with an empty .tag file beside it. The tag
        /// is written only if the .sql write succeeds, and the query opens in a new tab only when
        /// both writes succeed. A null name shows the Invalid_url message.
        /// </summary>
        private void AddToFavorite(object sender, EventArgs e) {
            if (IsEditorInteractionBlocked || this.EditorController.IsLargeDocumentModeActive) {
                return;
            }
            var query = GetQueryEditorString();
            if (string.IsNullOrEmpty(query)) {
                return;
            }

            string folderPath = HistoryService.GetFavoriteRootPath();
            // Show our Input modal window
            var inputModal = new SimpleInputWindow("Query name", "Please enter your query name", "Query name...", null, "Ok") {
                Owner = Window.GetWindow(this)
            };
            if (inputModal.ShowInputDialog()) {
                var queryName = inputModal.ValueTextBox.Text;
                if (queryName != null) {
                    // Empty
                    if (string.IsNullOrEmpty(queryName)) {
                        Alert.ShowInMain(Localizer.Localized("Name_cant_be_empty"), Localizer.Localized("Error"));
                        return;
                    }

                    // The name is made unique in the favorites folder so an existing file is not
                    // overwritten.
                    queryName = HistoryService.UniqueFavoriteName(folderPath, queryName);

                    var writeSuccess = false;
                    var filePath = Path.Combine(folderPath, $"{queryName}.sql");
                    var tagPath = $"{filePath}.tag";
                    var tagContent = "";
                    
                    if (SystemService.WriteFile(query, filePath)) {
                        writeSuccess = SystemService.WriteFile(tagContent, tagPath);
                    }

                    if (writeSuccess) {
                        var openQueryInNewTabEventArgs = new Query(queryName, filePath, tagContent) {
                            DisplayName = Path.GetFileName(filePath),
                            CreatedDate = File.GetCreationTime(filePath),
                            ModifiedDate = File.GetLastWriteTime(filePath),
                            FolderName = HistoryService.GetFavoriteFolderDisplayName(folderPath)
                        };

                        OpenQueryInNewTabEvent?.Invoke(openQueryInNewTabEventArgs, null);
                    }
                } else {
                    Alert.ShowInMain(Localizer.Localized("Invalid_url"), Localizer.Localized("Error"));
                }
            }
        }

        /// <summary>
        /// Each finished controller advances the executed count, refreshes the execute button and
        /// notifies listeners.
        /// </summary>
        private void QueriedHandler(object sender, EventArgs e) {
            NumberOfExecutedQueries++;
            ApplyExecuteButtonMode();
            AnQueryCompleted?.Invoke(this, null);
        }

        /// <summary>
        /// Focus goes back to the editor text area before find/replace is closed and Closed is
        /// raised.
        /// </summary>
        private void CloseTab(object sender, EventArgs e) {
            if (Keyboard.FocusedElement != this.EditorController.QueryEditor.TextArea) {
                Keyboard.Focus(this.EditorController.QueryEditor.TextArea);
            }
            CloseFindAndReplaceIfNeeded();
            Closed?.Invoke(this, e);
        }

        private void RowDataChangedHandler(object sender, EventArgs e) {
            RowDataChanged?.Invoke(sender, e);
        }

        /// <summary>
        /// Only the first selected tab is cleared. For a list tab, every tree item's grid is
        /// unselected.
        /// </summary>
        public void ClearCurrentVisibleSelection() {
            foreach (TabItem item in tabControl.Items) {
                if (item.IsSelected) {
                    if (item is QueryResultTab result) {
                        result.ClearCurrentVisibleSelection();
                    } else if (item is QueryResultListTab list) {
                        foreach (object child in list.ResultList.ResultSource) {
                            if (child is QueryResultTreeItem treeItem) {
                                treeItem.ResultController.TableData.UnselectAll();
                            }
                        }
                    }
                    break;
                }
            }
        }

        // Update Queries content
        public void UpdateItems() {
            // Refreshes the items of every result controller, in single tabs and in list tabs
            // alike.
            foreach (TabItem item in tabControl.Items) {
                QueryResultTab result = item as QueryResultTab;
                if (result != null) {
                    result.ResultController.UpdateItems();
                } else {
                    QueryResultListTab list = item as QueryResultListTab;
                    if (list != null) {
                        foreach (object child in list.ResultList.ResultSource) {
                            QueryResultTreeItem treeItem = child as QueryResultTreeItem;
                            if (treeItem != null) {
                                treeItem.ResultController.UpdateItems();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replays an undo/redo change on every result controller, then calls RowDidChange once,
        /// unless notifySelection is false.
        /// </summary>
        public void UndoRedoUI(IChangeObject changeObject, bool notifySelection = true) {
            foreach (TabItem item in tabControl.Items) {
                QueryResultTab result = item as QueryResultTab;
                if (result != null) {
                    result.ResultController.UndoRedoUI(changeObject);
                } else {
                    QueryResultListTab list = item as QueryResultListTab;
                    if (list != null) {
                        foreach (object child in list.ResultList.ResultSource) {
                            QueryResultTreeItem treeItem = child as QueryResultTreeItem;
                            if (treeItem != null) {
                                treeItem.ResultController.UndoRedoUI(changeObject);
                            }
                        }
                    }
                }
            }
            if (notifySelection) {
                RowDidChange();
            }
        }
    }
}
