/*
 * Hosts a query editor above a tab control of query results, for SQL drivers and for MongoDB,
 * whose queries can be written as shell JavaScript or as commands. The constructor wires editor
 * events, syntax selection, dirty tracking, the rows-limit picker and pane layout. Key presses go
 * first to configurable keymap shortcuts and then to fixed Ctrl shortcuts, and most editing or
 * running actions do nothing while IsEditorInteractionBlocked is true. The editor/result split
 * ratio is restored once, when the content view first gets a real height, and is then written back
 * to the app settings on every editor resize. Query runs report back through callbacks on the
 * shared Executor, which hold only a weak reference to the control.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Google.Apis.Util;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using Microsoft.Win32;
using Newtonsoft.Json;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Drivers.SQL.Base;
using static MelsaVel.Source.Drivers.SQL.Base.Query;
using System.ComponentModel;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Workspace.Control;
using SQLProtocol = MelsaVel.Source.Drivers.SQL;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    public partial class CustomQuery : UserControl
    {
        public string PaneName {get;}
        public readonly DatabaseService DatabaseSv;
        QueryExecutor Executor = new QueryExecutor();
        private bool NeedRestorePanePosition = false;
        private double? EditorRestoreRatio;
        /// <summary>
        /// Read with Volatile.Read; any nonzero value makes executor callbacks and large-document
        /// notifications return without touching the control.
        /// </summary>
        int RemovalCleanupState;

        TableContentV4 ActiveResultTable;

        private CancellationTokenSource ContentLoadCancellation;
        private CancellationTokenSource ContentSaveCancellation;
        private Task ContentSaveTask;
        private bool ContentSaveFailed;
        private string LastSaveError;
        private bool DiskChangePending;
        private bool DiskChangePromptShowing;
        private long ContentLoadGeneration;
        private int? ContentLoadPercent;
        private bool ContentLoadStatusVisible;
        private long ContentSaveGeneration;
        private bool EditedQueryContentReady = true;
        private bool WorkspaceCacheContentReady = true;
        private string ExecuteAllWhenContentReadyPath;
        /// <summary>
        /// Holds a document range plus a result signature that waits until the content is ready;
        /// null means nothing is pending.
        /// </summary>
        private (string Path, int StartOffset, int EndOffset, int ResultSignature)? RevealWhenContentReady;
        private FileVersionStamp? LastKnownDiskVersion;
        private string UnboundLoadSourcePath;
        private int WatcherChangedDuringFileOperation;

        /// <summary>
        /// 1024 * 1024 = 1,048,576 bytes.
        /// </summary>
        private const long BackgroundFileLoadThresholdBytes = 1024 * 1024;
        /// <summary>
        /// 1000 milliseconds, so the loading status is held back for one second.
        /// </summary>
        private const int ContentLoadStatusDelayMilliseconds = 1000;
        /// <summary>
        /// 1024 * 1024 = 1,048,576 characters.
        /// </summary>
        private const int WorkspaceCacheInlineTextThresholdCharacters = 1024 * 1024;
        /// <summary>
        /// 64 * 1024 = 65,536 characters.
        /// </summary>
        private const int BackgroundSnapshotFallbackBufferCharacters = 64 * 1024;
        private const int StableFileReadAttempts = 2;

        public int EditorIndex = 0;
        const double SavedQueryCloseOkWidth = 130;
        const double SavedQueryCloseNoWidth = 190;
        /// <summary>
        /// ThreadStatic gives every thread its own copy, and since there is no initializer each
        /// copy starts at 0 on its thread; the two lists below likewise start as null on each
        /// thread.
        /// </summary>
        [ThreadStatic]
        static int savedQueryCloseQuestionsOpen;
        [ThreadStatic]
        static List<CustomQuery> diskChangePromptsWaiting;
        [ThreadStatic]
        static List<WeakReference<CustomQuery>> closeSavesInFlight;

        public ForeignKeyEventHandler OpenForeignKeyEvent;

        public event RoutedEventHandler AddSplittedViewEvent;
        public event EventHandler CancelQueriesHandler;
        public event EventHandler TitleUpdatedEvent;
        public event EventHandler CustomQueryIsFocusedEvent;
        public event EventHandler OpenQueryInNewTabEvent;
        public event EventHandler OnOpenSplitRight;
        public Query EditedQuery;
        int NumberOfExecutingQueries;
        int NumberOfExecutedQueries;
        public bool IsEdited;
        UndoStack TrackedQueryUndoStack;
        DirectoryWatcher Watcher;
        CancellationTokenSource RecentSqlSaveCancellation;
        internal Task RecentSqlSaveTask { get; private set; } = Task.CompletedTask;

        long SqlServerResultExecutionGeneration;
        readonly List<SqlServerResultExecution> SqlServerResultExecutions = new List<SqlServerResultExecution>();

        bool MySqlCallRun = false;
        const int LargeExecuteChartProbeCharacters = 4096;
        long LargeExecuteAllGeneration;
        CancellationTokenSource LargeExecuteAllCancellation;

        /// <summary>
        /// Arms the current Executor for a run of count queries. The callbacks capture this exact
        /// executor and a weak reference, so they never keep the control alive, and they ignore a
        /// run once the control has been collected, removal cleanup has started, or Executor has
        /// been replaced by a newer one.
        /// </summary>
        private void TrackQueryRun(int count)
        {
            var run = Executor;
            var source = new WeakReference<CustomQuery>(this);
            var dispatcher = Dispatcher;
            run.Remaining = count;
            // Completion is posted to the dispatcher at ContextIdle, so it can be raised from any
            // thread and is handled on the UI thread after pending input and rendering.
            run.Completed = () => dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, (Action)(() =>
            {
                // Drops stale notifications from an executor that no longer belongs to this
                // control.
                if (!source.TryGetTarget(out var owner) || owner.RemovalCleanupState != 0 || !ReferenceEquals(owner.Executor, run))
                    return;
                // Making the executed count equal to the executing count marks the whole batch as
                // finished before the button mode is reapplied.
                owner.NumberOfExecutedQueries = owner.NumberOfExecutingQueries;
                owner.ApplyExecuteButtonMode();
            }));
            // Unlike Completed, Abandon runs directly on the calling thread, then clears the
            // result tabs, closes the batch and raises AnQueryCompleted with null arguments.
            run.Abandon = () =>
            {
                var abandoned = source.TryGetTarget(out var owner);
                if (!abandoned || owner.RemovalCleanupState != 0 || !ReferenceEquals(owner.Executor, run))
                    return;
                owner.RemoveResultTabs(false);
                owner.NumberOfExecutedQueries = owner.NumberOfExecutingQueries;
                owner.ApplyExecuteButtonMode();
                owner.AnQueryCompleted?.Invoke(owner, null);
            };
        }
        /// <summary>
        /// InitializeComponent must run first, because every later step uses the named XAML
        /// elements such as EditorController, RowsLimitComboBox and tabControl.
        /// </summary>
        public CustomQuery(DatabaseService databasesv, string name)
        {
            DatabaseSv = databasesv;
            PaneName = name;
            InitializeComponent();
            EditorController.EnableLargeDocumentHeightMap = true;
            EditorController.EnableLongLineSections();

            #region Editor setup

            EditorController.AutoCompletionSv.DatabaseSv = databasesv;
            EditorController.QueryEditor.DatabaseSv = databasesv;
            EditorController.LargeDocumentModeChanged += EditorLargeDocumentModeChanged;
            // Sets up the syntax combo box before the handlers below are attached.
            SetupQuerySyntax();
            EditorController.QueryEditor.TextArea.IsKeyboardFocusedChanged += EditorKeyboardFocusedChanged;
            EditorController.QueryEditor.PreviewKeyDown += PreviewKeyDownHandler;
            EditorController.QueryEditor.TextArea.TACaretPositionChanged += EditorCaretPositionChanged;
            EditorController.QueryEditor.TextArea.PreviewDragEnter += PreviewSqlFileDrag;
            EditorController.QueryEditor.TextArea.PreviewDragOver += PreviewSqlFileDrag;
            EditorController.QueryEditor.TextArea.PreviewDrop += PreviewSqlFileDrop;

            AttachQueryDirtyTracking();
            EditorController.QueryEditor.EnableHighlightCurrentQuery = !AppDelegate.AppSetting.DisableHighlightCurrentQuery;
            // Called once by hand so caret-dependent state is correct before the user moves the
            // caret.
            EditorCaretPositionChanged();
            ApplyExecuteButtonMode();

            // The split ratio cannot be applied until the content view has a height, so it is
            // deferred to the first SizeChanged with a usable size.
            NeedRestorePanePosition = true;
            ContentView.SizeChanged += UpdatePanePositionIfNeeded;
            EditorController.QueryEditor.TextArea.ContextMenuGenerator += CreateEditorContextMenuIfNeeded;

            // Each item's DataContext holds the row limit as an int, and 0 is the no-limit choice.
            // The Separator has no DataContext, so UpdateQueryLimitRowsReturn can never match it.
            var rowslimitData = new List<object>()
            {
                Localizer.SetLocalizedContent(new ComboBoxItem { DataContext = 0}, "No_limit"),
                new Separator(),
                Localizer.SetLocalizedContent(new ComboBoxItem { DataContext = 100 }, "100_rows"),
                Localizer.SetLocalizedContent(new ComboBoxItem { DataContext = 500 }, "500_rows"),
                Localizer.SetLocalizedContent(new ComboBoxItem { DataContext = 1000 }, "1000_rows"),
                Localizer.SetLocalizedContent(new ComboBoxItem { DataContext = 5000 }, "5000_rows"),
                Localizer.SetLocalizedContent(new ComboBoxItem { DataContext = 10000 }, "10000_rows"),
                Localizer.SetLocalizedContent(new ComboBoxItem { DataContext = 50000 }, "50000_rows"),
                Localizer.SetLocalizedContent(new ComboBoxItem { DataContext = 100000 }, "100000_rows"),
                Localizer.SetLocalizedContent(new ComboBoxItem { DataContext = 500000 }, "500000_rows")

                };

            RowsLimitComboBox.ItemsSource = rowslimitData;

            #endregion

            tabControl.SelectionChanged += SelectedTabChanged;
            // The Loaded handler unsubscribes itself, so it runs only on the first load.
            Loaded += CustomQueryLoaded;
            IsVisibleChanged += CustomQueryVisibleChanged;
        }

        // SelectionChanged is suppressed while the tab is moved because the
        // reorder is a pure visual change.
        internal void ReorderResultTab(TabItem tab, int targetIndex)
        {
            var oldIndex = tabControl.Items.IndexOf(tab);
            if (oldIndex < 0)
                return;
            targetIndex = Math.Max(0, Math.Min(targetIndex, tabControl.Items.Count - 1));
            if (oldIndex == targetIndex)
                return;
            var selected = tabControl.SelectedItem;
            tabControl.SelectionChanged -= SelectedTabChanged;
            try
            {
                // Removing the selected tab from Items can change the selection, which is why the
                // selection is saved beforehand and reapplied after the insert.
                tabControl.Items.RemoveAt(oldIndex);
                tabControl.Items.Insert(targetIndex, tab);
                if (selected != null && tabControl.Items.Contains(selected))
                {
                    tabControl.SelectedItem = selected;
                }
            }
            finally
            {
                // Reattached in finally so the handler comes back even if the move throws.
                tabControl.SelectionChanged += SelectedTabChanged;
            }
        }

        void CustomQueryLoaded(object sender, RoutedEventArgs e)
        {
            Loaded -= CustomQueryLoaded;
            UpdateQueryLimitRowsReturn();
            UpdateEditorResultSeparatorVisibility();
        }

        /// <summary>
        /// Selects the combo box item whose int DataContext equals the connection's row limit. A
        /// limit with no matching item (for example 250), or a null DatabaseSv, falls back to index
        /// 0, the no-limit entry.
        /// </summary>
        public void UpdateQueryLimitRowsReturn()
        {
            var currentIndex = 0;
            var currentLimit = DatabaseSv?.connection.LimitQueryRowsReturned ?? 0;
            if (RowsLimitComboBox.ItemsSource is List<object> rowsLimitItems)
            {
                for (var index = 0; index < rowsLimitItems.Count; index++)
                {
                    if (rowsLimitItems[index] is ComboBoxItem item &&
                        item.DataContext is int limit &&
                        limit == currentLimit)
                    {
                        currentIndex = index;
                        break;
                    }
                }
            }
            // The handler is detached while SelectedIndex is set, so syncing the UI to the stored
            // value does not run RowsLimitChanged.
            RowsLimitComboBox.SelectionChanged -= RowsLimitChanged;
            RowsLimitComboBox.SelectedIndex = currentIndex;
            RowsLimitComboBox.SelectionChanged += RowsLimitChanged;

            // The picker is collapsed when there is no database or the database does not support a
            // row limit; this method never makes it visible again.
            var hideLimitControl = false;
            var database = DatabaseSv?.database;
            if (database != null)
            {
                if (!database.SupportLimitQueryRowsReturned)
                {
                    hideLimitControl = true;
                }
            }
            else
            {
                hideLimitControl = true;
            }
            if (hideLimitControl)
            {
                RowsLimitComboBox.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Non-MongoDB connections always report Command. For MongoDB the value comes from the
        /// selected item's int DataContext; with no selection, or with a value outside the enum, it
        /// falls back to MongoShell.
        /// </summary>
        QuerySyntax CurrentQuerySyntax
        {
            get
            {
                if (DatabaseSv.connection.Driver() != SQLDriver.MongoDB)
                    return QuerySyntax.Command;

                if (QuerySyntaxComboBox.SelectedItem is ComboBoxItem item &&
                    item.DataContext is int value &&
                    Enum.IsDefined(typeof(QuerySyntax), value))
                {
                    return (QuerySyntax)value;
                }
                return QuerySyntax.MongoShell;
            }
        }

        bool IsMongoShell => DatabaseSv.connection.Driver() == SQLDriver.MongoDB && CurrentQuerySyntax == QuerySyntax.MongoShell;

        /// <summary>
        /// Non-MongoDB connections hide the picker and turn shell mode off. For MongoDB the stored
        /// connection setting chooses index 1 (Command) or 0 (Mongo Shell).
        /// </summary>
        void SetupQuerySyntax()
        {
            if (DatabaseSv.connection.Driver() != SQLDriver.MongoDB)
            {
                QuerySyntaxComboBox.Visibility = Visibility.Collapsed;
                EditorController.SetMongoShellMode(false);
                return;
            }

            QuerySyntaxComboBox.ItemsSource = new List<object>
            {
                new ComboBoxItem { Content = "Mongo Shell (Javascript)", DataContext = (int)QuerySyntax.MongoShell },
                new ComboBoxItem { Content = "Mongo Command", DataContext = (int)QuerySyntax.Command }
            };
            QuerySyntaxComboBox.Visibility = Visibility.Visible;
            QuerySyntaxComboBox.SelectedIndex = DatabaseSv.connection.QuerySyntax == (int)QuerySyntax.Command ? 1 : 0;
            // Subscribed only after SelectedIndex is set, so the first selection neither saves the
            // connection nor reapplies the syntax a second time.
            QuerySyntaxComboBox.SelectionChanged += QuerySyntaxChanged;
            ApplyQuerySyntax();
        }

        /// <summary>
        /// Writes the chosen syntax to the connection and saves it, so the choice persists, then
        /// switches the editor's shell mode.
        /// </summary>
        void QuerySyntaxChanged(object sender, SelectionChangedEventArgs e)
        {
            var syntax = CurrentQuerySyntax;
            DatabaseSv.connection.QuerySyntax = (int)syntax;
            DatabaseSv.connection.Save();
            ApplyQuerySyntax();
        }

        void ApplyQuerySyntax()
        {
            EditorController.SetMongoShellMode(IsMongoShell);
        }

        void EditorKeyboardFocusedChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Fires only when keyboard focus is on the editor's text area itself, not on some
            // other element inside the control.
            if (System.Windows.Input.Keyboard.FocusedElement == EditorController.QueryEditor.TextArea)
            {
                CustomQueryIsFocusedEvent?.Invoke(this, null);
            }
        }

        /// <summary>
        /// Refreshes the loading state when large-document mode changes, unless removal cleanup has
        /// started.
        /// </summary>
        void EditorLargeDocumentModeChanged(object sender, EventArgs e)
        {
            if (Volatile.Read(ref RemovalCleanupState) != 0)
                return;
            SetContentLoadingState(IsContentLoading);
        }

        void UpdatePanePositionIfNeeded(object sender, SizeChangedEventArgs e)
        {
            // The 10-pixel check skips early layout passes in which the view has no real height
            // yet. The handler then detaches itself, so the restore happens only once.
            if (ContentView.ActualHeight > 10 && NeedRestorePanePosition)
            {
                NeedRestorePanePosition = false;
                ContentView.SizeChanged -= UpdatePanePositionIfNeeded;
                RestoreQueryPanePosition();
            }
        }

        /// <summary>
        /// Detaches the resize saver first, so changing the row heights here cannot write a
        /// half-applied ratio back to the settings.
        /// </summary>
        void RestoreQueryPanePosition()
        {
            EditorView.SizeChanged -= UpdateQueryEditorPanePosition;

            var contentHeight = ContentView.ActualHeight;
            // A pending EditorRestoreRatio takes priority over the saved app setting. A ratio of
            // zero or less falls back to a 390-pixel editor: with 780 pixels of content that gives
            // 0.5.
            var restoreRatio = EditorRestoreRatio ?? AppDelegate.AppSetting.QueryEditorPanePosition;
            if (restoreRatio <= 0 && contentHeight > 0)
                restoreRatio = 390 / contentHeight;

            // Keeps at least 50 pixels for each pane. With 600 pixels of content, a ratio of 0.05
            // (30 pixels) becomes 50/600 ≈ 0.083, and a ratio of 0.95 leaves 30 pixels for
            // results, so it becomes 550/600 ≈ 0.917.
            var editorHeight = restoreRatio * contentHeight;
            if (editorHeight < 50)
            {
                restoreRatio = 50 / contentHeight;
            }
            else if (contentHeight - editorHeight < 50)
            {
                restoreRatio = (contentHeight - 50) / contentHeight;
            }
            // With very small content these clamps can leave the 0–1 range: at 40 pixels, 50/40 =
            // 1.25, so the split falls back to 0.5.
            if (restoreRatio < 0 || restoreRatio > 1)
                restoreRatio = 0.5;

            // The two star heights always add up to 1, so the rows split the space by the ratio.
            EditorRow.Height = new GridLength(restoreRatio, GridUnitType.Star);
            ResultRow.Height = new GridLength(1 - restoreRatio, GridUnitType.Star);
            // The explicit ratio is cleared after one use, so later restores read the app setting
            // again.
            EditorRestoreRatio = null;

            EditorView.SizeChanged += UpdateQueryEditorPanePosition;
        }

        void UpdateQueryEditorPanePosition(object sender, SizeChangedEventArgs e)
        {
            var contentHeight = ContentView.ActualHeight;
            var editorHeight = EditorView.ActualHeight;

            // Stores the editor's share of the content height, for example 300/600 = 0.5. A zero
            // content height is skipped to avoid dividing by zero.
            if (contentHeight > 0)
            {
                AppDelegate.AppSetting.QueryEditorPanePosition = editorHeight / contentHeight;
            }
        }

        /// <summary>
        /// Updates the editor font and every result grid, both in single result tabs and in each
        /// tree item of list result tabs.
        /// </summary>
        public void UpdateFont()
        {
            EditorController.QueryEditor.UpdateFont();

            foreach (var item in tabControl.Items)
            {
                if (item is QueryResultTab resultTab)
                {
                    resultTab.ResultController.UpdateFont();
                }
                if (item is QueryResultListTab listResultTab)
                {
                    foreach (var i in listResultTab.ResultList.ResultSource)
                    {
                        if (i is QueryResultTreeItem tab)
                        {
                            tab.ResultController.UpdateFont();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// In large-document mode only an explicit selection is returned; with no selection the
        /// result is an empty range at 0, and no current query is looked up. Otherwise it returns
        /// the current query's range, or the whole document when there is none.
        /// </summary>
        public TPEditorRange currentSelectedRange()
        {
            if (EditorController.IsLargeDocumentModeActive)
            {
                var editor = EditorController.QueryEditor;
                return editor.SelectionLength > 0
                    ? new TPEditorRange(editor.SelectionStart, editor.SelectionLength)
                    : new TPEditorRange(0, 0);
            }

            var queryRange = EditorController.QueryEditor.GetCurrentQueryContentRange()
                ?? new TPEditorRange(0, EditorController.QueryEditor.Document.TextLength);
            return queryRange;
        }

        public string currentSelectedString()
        {
            var range = currentSelectedRange();
            return EditorController.QueryEditor.Document.GetText(range.Start, range.Length);
        }

        public void replaceStringInRange(string text, TPEditorRange range)
        {
            // Dispatcher.Invoke runs the replacement on the UI thread and waits for it, so callers
            // on other threads can use this. The block check is made inside, at the moment the
            // replacement runs.
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (IsEditorInteractionBlocked)
                    return;
                EditorController.QueryEditor.Document.Replace(range.Start, range.Length, text);
            }));
        }

        public object currentQueryEditor()
        {
            return this;
        }

        public void alert(object title, object content)
        {
            Alert.ShowInMain($"{content}", $"{title}");
        }

        public string driver()
        {
            // Returns the driver enum's name, or Unknown's name when no database is attached.
            return (DatabaseSv.database?.Driver() ?? SQLDriver.Unknown).ToString();
        }

        public object getEditorConfigs()
        {
            return EditorController.QueryEditor.BuildConfigs();
        }

        public void CloseFindAndReplaceIfNeeded()
        {
            EditorController.HideFindAndReplace();
        }

        /// <summary>
        /// A single result tab opens its own find pane. In a list tab, it opens the find pane of
        /// whichever tree item's grid has keyboard focus, and also of a focused TextBox whose
        /// DataContext is a ResultController, so both can open.
        /// </summary>
        public void ShowFindDialog()
        {
            if (tabControl.SelectedItem is QueryResultTab resultTab)
            {
                resultTab.ResultController.ShowFindAndReplacePane(true);
                return;
            }

            if (tabControl.SelectedItem is QueryResultListTab listResultTab)
            {
                foreach (var item in listResultTab.ResultList.ResultTreeView.Items)
                {
                    if (item is QueryResultTreeItem i && i.ResultController.TableData.IsKeyboardFocusWithin)
                    {
                        i.ResultController.ShowFindAndReplacePane(true);
                        break;
                    }
                }
                
                if (System.Windows.Input.Keyboard.FocusedElement is TextBox tb)
                {
                    var resultController = tb.DataContext as ResultController;
                    resultController?.ShowFindAndReplacePane(true);
                }
            }
        }

        /// <summary>
        /// Uses the single result tab when one is selected; otherwise it uses the focused result
        /// table, and does nothing if that is null.
        /// </summary>
        public void InsertRow()
        {
            if (tabControl.SelectedItem is QueryResultTab resultTab)
            {
                resultTab.ResultController.TableData.AddEmptyRow();
                return;
            }

            var table = FocusedQueryResultTable();
            table?.AddEmptyRow();
        }

        public void DuplicateRows()
        {
            if (tabControl.SelectedItem is QueryResultTab resultTab)
            {
                resultTab.ResultController.TableData.DuplicateRows();
                return;
            }

            var table = FocusedQueryResultTable();
            table?.DuplicateRows();
        }

        void PreviewKeyDownHandler(object sender, KeyEventArgs e)
        {
            // isCommand is true whenever Ctrl is held, even with Shift, so each key checks
            // Ctrl+Shift first; otherwise the Shift form would never be reached.
            bool isCommand = (Keyboard.Modifiers & ModifierKeys.Control) == (ModifierKeys.Control);
            bool isCommandIsShift = (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) == (ModifierKeys.Control | ModifierKeys.Shift);

            // While interaction is blocked, Ctrl+I, Ctrl+Z and Ctrl+Y are swallowed, so no
            // formatting, undo or redo reaches the editor.
            if (IsEditorInteractionBlocked && isCommand)
            {
                if (e.Key == Key.I || e.Key == Key.Z || e.Key == Key.Y)
                {
                    e.Handled = true;
                    return;
                }
            }

            if (HandleKeymapEditorShortcut(e))
                return;

            // Requires exactly Ctrl, with no other modifiers, and focus in the editor's text area,
            // and checks the backtick through MatchesUnmodifiedCharacter rather than a fixed Key.
            if (Keyboard.Modifiers == ModifierKeys.Control && EditorController.QueryEditor.TextArea.IsKeyboardFocused &&
                KeyboardExtension.MatchesUnmodifiedCharacter(e.Key, '`'))
            {
                ToggleResultsPane();
                e.Handled = true;
                return;
            }

            switch (e.Key)
            {
                // Ctrl+A and Ctrl+F only close the completion popup and leave the key unhandled,
                // so the editor's own select-all or find still runs.
                case Key.A: {
                    if (isCommand) EditorController.AutoCompletionSv.CloseCompletionIfNeeded();
                    break;
                }
                case Key.F: {
                    if (isCommand) {
                        EditorController.AutoCompletionSv.CloseCompletionIfNeeded();
                    }
                    break;
                }
                case Key.I: { 
                    if (isCommandIsShift) {
                        e.Handled = true;
                        UglifyQuery();
                        EditorController.AutoCompletionSv.CloseCompletionIfNeeded();
                    } else if (isCommand) {
                        e.Handled = true;
                        BeautifyQuery();
                        EditorController.AutoCompletionSv.CloseCompletionIfNeeded();
                    }
                    break;
                }
                case Key.S: {
                    if (isCommandIsShift) {
                        e.Handled = true;
                        ShowSaveAsDialog();
                    } else if (isCommand) {
                        e.Handled = true;
                        EditorController.AutoCompletionSv.CloseCompletionIfNeeded();
                        SaveEditedQuery();
                    }
                    break;
                }
                case Key.Z: {
                    if (isCommandIsShift) {
                        // custom shortcut fixed redo
                        e.Handled = true;
                        EditorController.QueryEditor.Redo();
                        EditorController.AutoCompletionSv.CloseCompletionIfNeeded();
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Returns true when a keymap binding consumed the key, which ends PreviewKeyDownHandler
        /// early. When interaction is blocked, the five run and edit bindings are swallowed without
        /// acting, but columnSelectDown is not in that list and still works.
        /// </summary>
        bool HandleKeymapEditorShortcut(KeyEventArgs e)
        {
            if (IsEditorInteractionBlocked &&
                (KeymapService.Matches("sqlEditor.runAllQueries", e) ||
                 KeymapService.Matches("sqlEditor.runCurrentQuery", e) ||
                 KeymapService.Matches("sqlEditor.toggleBlockComment", e) ||
                 KeymapService.Matches("sqlEditor.toggleLineComment", e) ||
                 KeymapService.Matches("sqlEditor.copyLineDown", e)))
            {
                e.Handled = true;
                return true;
            }

            if (KeymapService.Matches("sqlEditor.runAllQueries", e))
            {
                e.Handled = true;
                ExecuteAll();
                EditorController.AutoCompletionSv.CloseCompletionIfNeeded();
                // Gives focus back to the editor after a run is started.
                EditorController.QueryEditor.Focus();
                return true;
            }

            if (KeymapService.Matches("sqlEditor.runCurrentQuery", e))
            {
                e.Handled = true;
                ExecuteQuery();
                EditorController.AutoCompletionSv.CloseCompletionIfNeeded();
                EditorController.QueryEditor.Focus();
                return true;
            }

            if (KeymapService.Matches("sqlEditor.toggleBlockComment", e))
            {
                e.Handled = true;
                ToggleBlockComment();
                return true;
            }

            if (KeymapService.Matches("sqlEditor.toggleLineComment", e))
            {
                e.Handled = true;
                ToggleComment();
                return true;
            }

            if (KeymapService.Matches("sqlEditor.copyLineDown", e))
            {
                e.Handled = true;
                CopyLineDown();
                return true;
            }

            if (KeymapService.Matches("sqlEditor.columnSelectDown", e))
            {
                e.Handled = true;
                RectangleSelection.BoxSelectDownByLine.Execute(null, EditorController.QueryEditor.TextArea);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Refuses while interaction is blocked or a save is in progress. A cancelled dialog or a
        /// blank file name returns false, and the chosen path is made absolute before it is passed
        /// to SaveFile.
        /// </summary>
        bool ShowSaveAsDialog()
        {
            if (IsEditorInteractionBlocked || IsContentSaving)
                return false;

            var fileDialog = new SaveFileDialog();
            fileDialog.FileName = Localizer.Localized("Untitled");
            fileDialog.Filter = "SQL files (*.sql)|*.sql|Txt files (*.txt)|*.txt";

            if (fileDialog.ShowDialog() != true || string.IsNullOrWhiteSpace(fileDialog.FileName))
                return false;

            return SaveFile(Path.GetFullPath(fileDialog.FileName), true);
        }

        /// <summary>
        /// With selected set to true it returns the selection, or else the current query, or an
        /// empty string when there is no current query; otherwise it returns the whole editor text.
        /// </summary>
        public string GetQueryEditorString(bool selected = false)
        {
            if (selected)
            {
                if (EditorController.QueryEditor.SelectionLength > 0)
                {
                    return EditorController.QueryEditor.Document.GetText(EditorController.QueryEditor.SelectionStart, EditorController.QueryEditor.SelectionLength);
                }
                else
                {
                    var range = EditorController.QueryEditor.GetCurrentQueryRange();
                    if (range == null)
                        return "";
                    return EditorController.QueryEditor.Document.GetText(range.Start, range.Length);
                }
            }
            else
            {
                return EditorController.QueryEditor.Text;
            }
        }

        void ToggleComment()
        {
            if (IsEditorInteractionBlocked)
                return;
            // Mongo shell queries are JavaScript and use "//" line comments; every other mode uses
            // SQL "--".
            EditorController.QueryEditor.CommentSelected(IsMongoShell ? "//" : "--");
        }

        void CopyLineDown()
        {
            if (IsEditorInteractionBlocked)
                return;
            if (EditorController.QueryEditor.CopyLinesDown())
                EditorController.AutoCompletionSv.CloseCompletionIfNeeded();
        }

        void ToggleBlockComment()
        {
            if (IsEditorInteractionBlocked)
                return;

            var editor = EditorController.QueryEditor;
            var start = editor.SelectionStart;
            var length = editor.SelectionLength;

            if (length == 0)
            {
                var range = editor.GetCurrentQueryRange();
                if (range == null || range.Length == 0) return;
                start = range.Start;
                length = range.Length;
            }

            var text = editor.Document.GetText(start, length);
            var openIdx = text.IndexOf("/*", StringComparison.Ordinal);
            var closeIdx = text.LastIndexOf("*/", StringComparison.Ordinal);

            string newText;
            if (openIdx >= 0 && closeIdx > openIdx)
            {
                newText = text.Remove(closeIdx, 2).Remove(openIdx, 2);
            }
            else
            {
                newText = $"/* {text} */";
            }

            editor.Document.Replace(start, length, newText);
            // Reselects the replaced text by its new length, so a repeated toggle acts on the same
            // span.
            editor.Select(start, newText.Length);
        }

        void ToggleComment(object sender, RoutedEventArgs e) => ToggleComment();

        void ToggleBlockComment(object sender, RoutedEventArgs e) => ToggleBlockComment();

        void UndoText(object sender, RoutedEventArgs e)
        {
            if (IsEditorInteractionBlocked)
                return;
            if (EditorController.QueryEditor.CanUndo)
                EditorController.QueryEditor.Undo();
        }

        void RedoText(object sender, RoutedEventArgs e)
        {
            if (IsEditorInteractionBlocked)
                return;
            if (EditorController.QueryEditor.CanRedo)
                EditorController.QueryEditor.Redo();
        }

        void EditorChangeFontSize(object sender, RoutedEventArgs e)
        {
            // The menu header is parsed as the font size, and a non-numeric header falls back to
            // 12. Settings are saved and listeners notified even when the header is null.
            if (sender is MenuItem menuItem)
            {
                var text = menuItem.Header;
                if (text != null)
                {
                    try
                    {
                        AppDelegate.AppSetting.EditorFontSize = Int32.Parse(text.ToString());
                    }
                    catch
                    {
                        AppDelegate.AppSetting.EditorFontSize = 12;
                    }
                }
                

                AppDelegate.AppSetting.Save();
                PreferencesWindow.NotifySettingChanged();
            }
        }
    }
}
