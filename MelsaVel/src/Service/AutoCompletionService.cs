/*
 * Provides query-editor help for an AvalonEdit TextEditor: it highlights the statement under the
 * caret and its matching bracket, and offers completion popups for SQL keywords, tables, columns
 * and foreign-key joins, plus Mongo shell code. Editor events drive all of it. SQL completion
 * turns the editor state into a request and passes it to a single background worker, which may
 * fetch table structures through the database service queue and then publishes results on the
 * dispatcher. A generation counter is raised by every new request and every close, so any stage
 * can drop outdated work. SetTextEditor wires the events, and CleanUp detaches them and turns
 * suggestions off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelsaVel.Source.Models;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.CodeCompletion;
using System.Windows.Controls;
using System.Windows.Threading;
using MelsaVel.Source.Drivers.Mongo;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Windows.Workspace.Control;
using System.Windows;

namespace MelsaVel.Source.Service {
    /// <summary>
    /// Tracks at most one editor at a time through WeakQueryEditor; attaching a new editor detaches
    /// the previous one first.
    /// </summary>
    public class AutoCompletionService {
        /// <summary>
        /// Checked before a request is queued and again before results are published, so clearing
        /// it in CleanUp also drops results that are still in flight.
        /// </summary>
        public bool IsEnabled = true;
        /// <summary>
        /// Guards PendingCompletion, CompletionWorkerRunning and the generation increments made
        /// together with them, so the worker never misses a request and is never started twice.
        /// </summary>
        private readonly object CompletionGate = new object();
        public DatabaseService DatabaseSv;
        /// <summary>
        /// Set by HighlightCurrentStatementAtPosition on every caret, selection and text event;
        /// ShowAutoCompletion recomputes it when it reaches past the document end after a deletion.
        /// </summary>
        public TPEditorRange? CurrentQueryRange;
        /// <summary>
        /// The popup on screen, or null; CloseCompletionIfNeeded clears it before closing so the
        /// popup's Closed handler sees it is no longer current.
        /// </summary>
        private ICSharpCode.AvalonEdit.CodeCompletion.CompletionWindow? CompletionPopup;
        /// <summary>
        /// Held weakly so this service does not keep a discarded editor alive; every use goes
        /// through TryGetTarget and quietly does nothing once the editor is collected.
        /// </summary>
        public WeakReference<TextEditor>? WeakQueryEditor;
        public bool IsMongoShellMode { get; private set; }
        /// <summary>
        /// Read only when GetCompletionPopup builds a new popup, so a change affects the next popup
        /// and not one already open.
        /// </summary>
        public bool IsCompletionTopMost;
        /// <summary>
        /// Qualifier word before the dot from the latest SQL request; empty means plain word
        /// completion. ShowCompletionPopup uses it to choose between word-range and dot-based
        /// offsets.
        /// </summary>
        private string Table = "";
        /// <summary>
        /// Newest request waiting for the worker; a request queued before the worker reaches this
        /// one replaces it, so only the latest keystroke is processed.
        /// </summary>
        private CompletionRequest? PendingCompletion;
        /// <summary>
        /// True while a worker task is looping; it is set and cleared only under CompletionGate,
        /// which keeps the worker count at one or zero.
        /// </summary>
        private bool CompletionWorkerRunning;
        /// <summary>
        /// Raised on every queued request and every invalidation; a request counts as current only
        /// while its stamped Generation still equals this value.
        /// </summary>
        private int CompletionGeneration;

        /// <summary>
        /// Attaching the same editor again returns early so its handlers are not subscribed twice;
        /// a different editor first has the old one fully detached.
        /// </summary>
        public void SetTextEditor(TextEditor editor) {
            if (WeakQueryEditor != null
                && WeakQueryEditor.TryGetTarget(out var existing)
                && ReferenceEquals(existing, editor))
                return;

            // Detaching also closes the popup and invalidates queued work that belongs to the
            // previous editor.
            DetachTextEditor();
            WeakQueryEditor = new WeakReference<TextEditor>(editor);
            editor.TextArea.TACaretPositionChanged += OnCaretOrSelectionChanged;
            editor.TextArea.CurrentQueryRefreshRequested += HighlightCurrentStatementAtPosition;
            editor.TextArea.SelectionChanged += OnSelectionChanged;
            editor.TextArea.TextEntered += OnTextEntered;
            editor.KeyDown += KeydownHandler;
        }

        /// <summary>
        /// Repeating the current mode is a no-op; a real switch clears the SQL qualifier and closes
        /// the popup, because SQL and shell results do not carry over between modes.
        /// </summary>
        public void SetMongoShellMode(bool enabled) {
            if (IsMongoShellMode == enabled)
                return;
            IsMongoShellMode = enabled;
            Table = "";
            CloseCompletionIfNeeded();
        }

        /// <summary>
        /// IsEnabled goes false first so ShowAutoCompletion and PublishCompletion stop at once;
        /// nulling DatabaseSv then makes IsCompletionCurrent fail for every in-flight request,
        /// whose DatabaseService was non-null when it was queued.
        /// </summary>
        public void CleanUp() {
            IsEnabled = false;
            DetachTextEditor();
            DatabaseSv = null;
        }

        /// <summary>
        /// Closing first also invalidates pending requests. Handlers can be removed only while the
        /// editor is still alive, but the stored references and qualifier are reset either way.
        /// </summary>
        public void DetachTextEditor() {
            CloseCompletionIfNeeded();
            if (WeakQueryEditor != null && WeakQueryEditor.TryGetTarget(out var editor)) {
                editor.TextArea.TACaretPositionChanged -= OnCaretOrSelectionChanged;
                editor.TextArea.CurrentQueryRefreshRequested -= HighlightCurrentStatementAtPosition;
                editor.TextArea.SelectionChanged -= OnSelectionChanged;
                editor.TextArea.TextEntered -= OnTextEntered;
                editor.KeyDown -= KeydownHandler;
                // Clears both highlights so an editor that is no longer tracked keeps no stale
                // markers.
                editor.HighlightRange(null);
                editor.HighlightBracket(null);
            }
            WeakQueryEditor = null;
            CurrentQueryRange = null;
            Table = "";
        }

        private void OnCaretOrSelectionChanged() {
            HighlightCurrentStatementAtPosition();
        }

        /// <summary>
        /// A selection change closes the popup; ShowAutoCompletion and PublishCompletion also
        /// refuse to show one while the selection is non-empty.
        /// </summary>
        private void OnSelectionChanged(object? sender, EventArgs e) {
            HighlightCurrentStatementAtPosition();
            CloseCompletionIfNeeded();
        }

        /// <summary>
        /// The highlight is refreshed before completion runs, so CurrentQueryRange already reflects
        /// the typed text when ShowAutoCompletion reads it.
        /// </summary>
        private void OnTextEntered(object? sender, System.Windows.Input.TextCompositionEventArgs e) {
            HighlightCurrentStatementAtPosition();
            // In shell mode a typed line break closes the popup instead of asking for candidates,
            // so pressing Enter never opens a shell popup.
            if (IsMongoShellMode && (e.Text.Contains("\r") || e.Text.Contains("\n"))) {
                CloseCompletionIfNeeded();
                return;
            }
            ShowAutoCompletion();
        }

        /// <summary>
        /// While a popup is open the handler returns at once and leaves these keys to the popup.
        /// Otherwise the listed keys call CloseCompletionIfNeeded, which with no popup still raises
        /// the generation, so a background request started before the caret moved is never
        /// published.
        /// </summary>
        private void KeydownHandler(object sender, System.Windows.Input.KeyEventArgs keyEvent) {
            if (CompletionPopup != null) {
                return;
            }
            switch (keyEvent.Key) {
                case System.Windows.Input.Key.A:
                    // Only Ctrl+A invalidates; a plain A falls through, and typing still reaches
                    // completion through OnTextEntered.
                    if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control) {
                        CloseCompletionIfNeeded();
                    }
                    break;
                case System.Windows.Input.Key.Back:
                case System.Windows.Input.Key.Escape:
                case System.Windows.Input.Key.End:
                case System.Windows.Input.Key.Home:
                case System.Windows.Input.Key.Left:
                case System.Windows.Input.Key.Up:
                case System.Windows.Input.Key.Right:
                case System.Windows.Input.Key.Down:
                case System.Windows.Input.Key.Delete:
                    CloseCompletionIfNeeded();
                    break;
            }
        }

        /// <summary>
        /// With no selection it recomputes the statement range, highlights it, then looks for a
        /// bracket pair at the character before the caret and, failing that, at the caret itself.
        /// With a selection both highlights are cleared.
        /// </summary>
        public void HighlightCurrentStatementAtPosition() {
            if (WeakQueryEditor != null && WeakQueryEditor.TryGetTarget(out var queryEditor) == true) {
                if (queryEditor.SelectionLength == 0) {
                    CurrentQueryRange = queryEditor.GetCurrentQueryRange();
                    queryEditor.HighlightRange(CurrentQueryRange);
                    List<TPEditorRange> nextBracket = new List<TPEditorRange>();
                    if (CurrentQueryRange != null) {
                        int current = queryEditor.SelectionStart;
                        // Offset 1 is excluded, so with the caret just after the first character
                        // only the character at the caret is checked.
                        if (current > 1) {
                            List<TPEditorRange> ranges = GetBracketAt(current - 1, CurrentQueryRange.Start, CurrentQueryRange.Length, queryEditor);
                            nextBracket.AddRange(ranges);
                        }
                        // The character at the caret is used only when the one before it gave no
                        // pair, so a bracket just typed takes precedence over one just after the
                        // caret.
                        if (nextBracket.Count == 0) {
                            List<TPEditorRange> ranges = GetBracketAt(current, CurrentQueryRange.Start, CurrentQueryRange.Length, queryEditor);
                            nextBracket.AddRange(ranges);
                        }
                    }
                    queryEditor.HighlightBracket(nextBracket);
                }
                else {
                    queryEditor.HighlightRange(null);
                    queryEditor.HighlightBracket(null);
                }
            }
        }

        /// <summary>
        /// Returns the bracket at current and its partner as two one-character ranges. The list is
        /// empty when current lies outside [start, start + length), the character is not a bracket,
        /// or no partner closes the count inside the statement. Only brackets of the same kind are
        /// counted, so other kinds are skipped.
        /// </summary>
        private List<TPEditorRange> GetBracketAt(int current, int start, int length, TextEditor QueryEditor) {
            List<TPEditorRange> ranges = new List<TPEditorRange>();
            if (current < start || current >= (start + length)) {
                return ranges;
            }
            List<char> startBrackets = new List<char> {'(', '{', '['};
            List<char> endBrackets = new List<char> { ')', '}', ']'};
            char currentChar = QueryEditor.Document.GetCharAt(current);
            if (startBrackets.Contains(currentChar)) {
                char reverse = GetReverseBracket(currentChar);
                int counter = 0;
                // Forward scan from the opening bracket. For "(a(b))" at offset 0 the counter goes
                // 1 at 0, 2 at 2, 1 at 4 and 0 at 5, giving ranges at 0 and 5.
                for (var i = current; i < start + length; i++) {
                    char chr = QueryEditor.Document.GetCharAt(i);
                    if (currentChar == chr) {
                        counter++;
                    }
                    else if (reverse == chr) {
                        counter--;
                        if (counter == 0) {
                            ranges.Add(new TPEditorRange(current, 1));
                            ranges.Add(new TPEditorRange(i, 1));
                            break;
                        }
                    }
                }
            }
            else if (endBrackets.Contains(currentChar)) {
                char reverse = GetReverseBracket(currentChar);
                int counter = 0;
                // Backward scan stops at the statement start, so a closing bracket whose opener
                // lies in an earlier statement yields no pair.
                for (var i = current; i >= start; i--) {
                    char chr = QueryEditor.Document.GetCharAt(i);
                    if (currentChar == chr) {
                        counter++;
                    }
                    else if (reverse == chr) {
                        counter--;
                        if (counter == 0) {
                            ranges.Add(new TPEditorRange(current, 1));
                            ranges.Add(new TPEditorRange(i, 1));
                            break;
                        }
                    }
                }
            }
            return ranges;
        }

        /// <summary>
        /// The '_' result is only a fallback; GetBracketAt calls this only after confirming the
        /// character is one of the six brackets.
        /// </summary>
        private char GetReverseBracket(char input) {
            switch (input) {
                case '(':
                    return ')';
                case '{':
                    return '}';
                case '[':
                    return ']';
                case ')':
                    return '(';
                case '}':
                    return '{';
                case ']':
                    return '[';
                default:
                    return '_';
            }
        }

        /// <summary>
        /// The generation is invalidated first so a result that arrives later fails
        /// IsCompletionCurrent. The field is cleared before Close so the Closed handler's
        /// current-popup check fails and does not invalidate a second time.
        /// </summary>
        public void CloseCompletionIfNeeded() {
            InvalidateCompletionRequests();
            ICSharpCode.AvalonEdit.CodeCompletion.CompletionWindow? popup = CompletionPopup;
            CompletionPopup = null;
            popup?.Close();
        }

        /// <summary>
        /// SQL and Mongo shell paths split here: shell candidates are built synchronously, while
        /// SQL work is queued to the background worker.
        /// </summary>
        private void ShowAutoCompletion() {
            if (Windows.AppDelegate.AppSetting.DisableAutoSuggestion || !IsEnabled || DatabaseSv == null) {
                return;
            }

            if (WeakQueryEditor == null || !WeakQueryEditor.TryGetTarget(out var queryEditor)) return;
            // A read-only editor or an active selection closes any popup rather than completing
            // over the selected text.
            if (queryEditor.IsReadOnly || queryEditor.SelectionLength > 0) {
                CloseCompletionIfNeeded();
                return;
            }

            // dotStart defaults to the caret and is moved to the start of the word under the caret
            // when BuildIdentiiers finds one.
            int dotStart = queryEditor.SelectionStart;
            string table = "";
            string schema = "";
            string word = "";
            int textLength = queryEditor.TextArea.Document.TextLength;
            int selectionStart = queryEditor.SelectionStart;

            // The shell path needs both shell mode and a MongoDB driver; in shell mode with any
            // other driver SQL completion still runs.
            if (IsMongoShellMode && DatabaseSv.connection.Driver() == SQLDriver.MongoDB) {
                ShowMongoShellAutoCompletion(queryEditor, selectionStart);
                return;
            }

            // The request carries a copy of the table list, taken on the UI thread before the
            // worker runs.
            List<SQLItem> tables = DatabaseSv.Tables.ToList();
            TPEditorRange wordRange, tableRange;
            BuildIdentiiers(queryEditor, ref schema, ref table, ref word, ref dotStart, out wordRange, out tableRange);
            // Stored now because ShowCompletionPopup reads the field when results are published; a
            // newer request overwrites both this and the generation, so a published result always
            // matches it.
            Table = table;
            // A range that runs past the current text length is out of date, for example after
            // text was deleted, and is recomputed.
            if (CurrentQueryRange == null || CurrentQueryRange.Start + CurrentQueryRange.Length > textLength) {
                CurrentQueryRange = queryEditor.GetCurrentQueryRange();
            }
            string currentQuery = "";
            // The statement text is taken only when the range fits inside the document; otherwise
            // the tokenizer receives an empty query.
            if (CurrentQueryRange != null && CurrentQueryRange.Length >= 0 && CurrentQueryRange.Start + CurrentQueryRange.Length <= textLength) {
                currentQuery = queryEditor.TextArea.Document.GetText(CurrentQueryRange.Start, CurrentQueryRange.Length);
            }

            // With no word, no qualifier and no schema there is nothing to filter on, so the popup
            // closes instead of listing everything.
            if (string.IsNullOrEmpty(table) && string.IsNullOrEmpty(word) && string.IsNullOrEmpty(schema)) {
                CloseCompletionIfNeeded();
                return;
            }

            // Editor, document and version are held weakly for the later identity checks. The
            // database identity values let IsCompletionCurrent notice a database switch, and
            // QueryRange is copied so later changes to CurrentQueryRange do not reach the worker.
            QueueCompletion(new CompletionRequest {
                Editor = new WeakReference<ICSharpCode.AvalonEdit.TextEditor>(queryEditor),
                Document = new WeakReference<ICSharpCode.AvalonEdit.Document.TextDocument>(queryEditor.Document),
                Version = new WeakReference<ICSharpCode.AvalonEdit.Document.ITextSourceVersion>(queryEditor.Document.Version),
                DatabaseService = DatabaseSv,
                Database = DatabaseSv.database,
                DatabaseName = DatabaseSv.DatabaseName,
                SchemaName = DatabaseSv.SchemaName,
                QueryRange = CurrentQueryRange == null
                    ? null
                    : new TPEditorRange(CurrentQueryRange.Start, CurrentQueryRange.Length),
                Query = currentQuery,
                SelectionStart = selectionStart,
                Word = word,
                Table = table,
                Schema = schema,
                WordRange = wordRange,
                DotStart = dotStart,
                Tables = tables
            });
        }

        /// <summary>
        /// Runs on the calling thread and skips the worker and the generation counter; candidates
        /// come directly from MongoShellCompletion.
        /// </summary>
        private void ShowMongoShellAutoCompletion(TextEditor queryEditor, int selectionStart) {
            string code = queryEditor.Text;
            // Outside a code context, as IsCodeContext decides, any popup is closed.
            if (!MongoShellCompletion.IsCodeContext(code, selectionStart)) {
                CloseCompletionIfNeeded();
                return;
            }

            // Expands from the caret in both directions over identifier characters. For
            // "db.use|rs" with the caret after "use", wordStart lands on 'u' and wordEnd after
            // "rs".
            int wordStart = selectionStart;
            while (wordStart > 0 && MongoShellCompletion.IsIdentifierCharacter(code[wordStart - 1])) {
                wordStart--;
            }
            int wordEnd = selectionStart;
            while (wordEnd < code.Length && MongoShellCompletion.IsIdentifierCharacter(code[wordEnd])) {
                wordEnd++;
            }

            // Only the part before the caret filters candidates, but wordRange spans the whole
            // identifier, so accepting an item also replaces the characters after the caret.
            string word = code.Substring(wordStart, selectionStart - wordStart);
            MongoShellCompletion.Scope? scope = MongoShellCompletion.ResolveScope(code, wordStart);
            if (!scope.HasValue) {
                CloseCompletionIfNeeded();
                return;
            }

            // At root scope the popup opens only after at least one identifier character is typed.
            if (scope == MongoShellCompletion.Scope.Root && word.Length == 0) {
                CloseCompletionIfNeeded();
                return;
            }

            // Clearing the qualifier makes ShowCompletionPopup use wordRange for the replacement
            // offsets.
            Table = "";
            List<CompletionItem> items = MongoShellCompletion.Candidates(scope.Value, DatabaseSv, word);
            if (items.Count == 0) {
                CloseCompletionIfNeeded();
                return;
            }

            TPEditorRange wordRange = new TPEditorRange(wordStart, wordEnd - wordStart);
            ShowCompletionPopup(queryEditor, items, wordRange, word, wordStart);
        }

        /// <summary>
        /// Builds a fixed-size borderless popup whose list colours come from resource references,
        /// so they follow the application's brush resources.
        /// </summary>
        private ICSharpCode.AvalonEdit.CodeCompletion.CompletionWindow GetCompletionPopup(TextEditor QueryEditor) {
            ICSharpCode.AvalonEdit.CodeCompletion.CompletionWindow popup = new ICSharpCode.AvalonEdit.CodeCompletion.CompletionWindow(QueryEditor.TextArea) {
                Width = 460,
                MaxWidth = 460,
                MaxHeight = 180,
                AllowsTransparency = true,
                WindowStyle = System.Windows.WindowStyle.None,
                Topmost = IsCompletionTopMost
            };
            popup.CompletionList.ListBox.SetResourceReference(Control.ForegroundProperty, "CommonTextBrush");
            popup.CompletionList.ListBox.SetResourceReference(Control.BackgroundProperty, "PopupBackgroundColorBrush");
            popup.CompletionList.ListBox.SetResourceReference(Control.BorderBrushProperty, "PopupBorderColorBrush");
            popup.DoCompleteHandler += CompletionHandler;
            // The handler unsubscribes from the popup and invalidates only if this popup is still
            // current; a popup already cleared by CloseCompletionIfNeeded, or replaced by a newer
            // one, leaves the current state alone.
            popup.Closed += (sender, a) => {
                popup.DoCompleteHandler -= CompletionHandler;
                if (ReferenceEquals(CompletionPopup, popup)) {
                    CompletionPopup = null;
                    InvalidateCompletionRequests();
                }
            };
            return popup;
        }

        /// <summary>
        /// An open popup is reused and its items replaced, so successive keystrokes update one
        /// window. A popup that is both not activated on show and maximized is closed first and
        /// rebuilt.
        /// </summary>
        private void ShowCompletionPopup(TextEditor QueryEditor, List<CompletionItem> items, TPEditorRange wordRange, string word, int dotStart) {
            if (CompletionPopup is { ShowActivated: false, WindowState: WindowState.Maximized }) {
                CloseCompletionIfNeeded();
            }
            if (CompletionPopup == null) {
                CompletionPopup = GetCompletionPopup(QueryEditor);
            }
            CompletionPopup.Show();
            CompletionPopup.CompletionList.ListBox.ItemsSource = items;

            // Without a qualifier the whole word range is replaced; with one, replacement runs
            // from dotStart for the typed length. For "users.na" with "na" starting at 6, the
            // offsets become 6 to 8.
            if (string.IsNullOrEmpty(Table)) {
                CompletionPopup.StartOffset = wordRange.Start;
                CompletionPopup.EndOffset = wordRange.Start + wordRange.Length;
            }
            else {
                CompletionPopup.StartOffset = dotStart;
                CompletionPopup.EndOffset = dotStart + word.Length;
            }
            // Selecting the first item lets Tab or Return accept the top-ranked suggestion at
            // once.
            CompletionPopup.CompletionList.ListBox.SelectIndex(0);
        }

        /// <summary>
        /// Fills the word at the caret, the word before it as table, and the word before that as
        /// schema, using GetWordRange and GetWordBeforeDotRange. Any part not found keeps the
        /// caller's value, an empty string or the caret offset for dotStart. A schema is looked up
        /// only when a non-empty table was found.
        /// </summary>
        private void BuildIdentiiers(TextEditor QueryEditor, ref string schema, ref string table, ref string word, ref int dotStart, out TPEditorRange? wordRange, out TPEditorRange? tableRange) {
            wordRange = QueryEditor.GetWordRange(QueryEditor.SelectionStart);
            if (wordRange != null) {
                word = QueryEditor.Document.GetText(wordRange.Start, wordRange.Length);
                dotStart = wordRange.Start;
            }
            tableRange = QueryEditor.GetWordBeforeDotRange(dotStart);
            if (tableRange != null) {
                table = QueryEditor.Document.GetText(tableRange.Start, tableRange.Length);
                if (!string.IsNullOrEmpty(table)) {
                    int schemaStart = tableRange.Start;
                    var nextRange = QueryEditor.GetWordBeforeDotRange(schemaStart);
                    if (nextRange != null) {
                        schema = QueryEditor.Document.GetText(nextRange.Start, nextRange.Length);
                    }
                }
            }
        }

        /// <summary>
        /// Unqualified completion: tokenizes the statement up to the cursor, loads columns for
        /// tables the statement names, merges scored keywords and columns, reorders by score and
        /// recent use, and, when "join" ranks first, adds foreign-key JOIN clauses at the front.
        /// Without a statement range or a database it returns an empty list.
        /// </summary>
        private async Task<List<CompletionItem>> GetCompletionItemsAsync(string word, string currentQuery, int selectionStart, List<SQLItem> allTables, CompletionRequest request) {
            DatabaseService databaseSv = request.DatabaseService;
            TPEditorRange? queryRange = request.QueryRange;
            var items = new List<CompletionItem>();
            if (!IsCompletionCurrent(request)) {
                return items;
            }
            var database = request.Database;
            if (database != null) {
                SQLDriver driver = database.Driver();
                if (queryRange != null) {
                    var tokenzier = new MelsaVel.Source.Tokenizers.Tokenizer(currentQuery, driver);
                    // The tokenizer sees only the statement text, so the caret becomes
                    // statement-relative: a statement starting at 100 with the caret at 130 gives
                    // 30.
                    var cursorPosition = selectionStart - queryRange.Start;
                    List<string> words = tokenzier.GetAllWords(cursorPosition);
                    // Inside a quoted string nothing is suggested and the empty list is returned.
                    if (!tokenzier.IsInQuote) {
                        // Any table whose name appears among the tokenized words becomes a source
                        // of column suggestions.
                        var tables = allTables.FindAll(o => o != null && words.Contains(o.Name));
                        if (tables.Count > 0) {
                            // A table needs fetching when it has no cached rows, an empty cache,
                            // or IsColumnLoaded still false.
                            var tablesNeedingFetch = tables.FindAll(o => o.CachedStructure == null || o.CachedStructure.Count == 0 || !o.IsColumnLoaded);
                            if (tablesNeedingFetch.Count > 0) {
                                foreach (var item in tablesNeedingFetch) {
                                    if (!IsCompletionCurrent(request)) {
                                        return items;
                                    }
                                    // Another request is already fetching this table, so it is
                                    // skipped and its columns may be missing from this result.
                                    if (item.IsFetchingColumnCompletion) {
                                        continue;
                                    }
                                    // The flag is set before the await and cleared in finally, so
                                    // it is reset even when the fetch throws or the request goes
                                    // stale.
                                    item.IsFetchingColumnCompletion = true;
                                    try {
                                        // The queued action checks currency again because it may
                                        // run after newer keystrokes; the cache is written only
                                        // when Rows is non-null, so a table whose fetch gives no
                                        // rows is fetched again next time.
                                        await databaseSv.Queue.Enqueue(() => {
                                            if (!IsCompletionCurrent(request)) {
                                                return;
                                            }
                                            QueryResultInterface results = databaseSv.FetchStructure(item);
                                            if (results.Rows != null) {
                                                item.CachedStructureResult = results;
                                                item.CachedStructure = results.Rows;
                                                item.IsColumnLoaded = true;
                                            }
                                        });
                                        if (!IsCompletionCurrent(request)) {
                                            return items;
                                        }
                                        // Runs only for a request that is still current after the
                                        // fetch.
                                        RefreshSidebarColumnsAfterStructureFetch(item);
                                    } finally {
                                        item.IsFetchingColumnCompletion = false;
                                    }
                                }
                            }
                        }
                        // Columns join the keyword candidates only with a positive ScoreSharp
                        // score against the typed word, so unrelated columns are left out.
                        items.AddRange(databaseSv.CompletionSource.Score(word));
                        foreach (var item in tables) {
                            if (item.CachedStructure != null) {
                                foreach (RowInterface structItem in item.CachedStructure) {
                                    string name = structItem.Raw("column_name") ?? "";
                                    double score = StringScore.ScoreSharp.score(name, word);
                                    if (score > 0) {
                                        CompletionItem i = new CompletionItem(name, "column", driver, structItem.Raw("data_type") ?? "", "") {
                                            Score = score
                                        };
                                        items.Add(i);
                                    }
                                }
                            }
                        }
                        // Orders candidates by descending score.
                        items.Sort((CompletionItem x, CompletionItem y) => {
                            return y.Score.CompareTo(x.Score);
                        });
                        List<string>? recently = Windows.AppDelegate.AppSetting.RecentMatchedKeywords;
                        if (recently != null) {
                            // Candidates found later in RecentMatchedKeywords come first, and
                            // those absent (index -1) fall after all listed ones. With ["from",
                            // "join"], "join" precedes "from", which precedes everything else.
                            items.Sort((CompletionItem l, CompletionItem r) => {
                                int li = recently.IndexOf(l.Text);
                                return recently.IndexOf(r.Text).CompareTo(li);
                            });
                        }
                        CompletionItem? first = items.FirstOrDefault();
                        // The foreign-key search starts only when the top candidate is "join",
                        // compared case-insensitively.
                        if (first != null && first.Text.ToLower() == "join") {
                            string wholeQuery = currentQuery.TrimEnd();
                            // Cuts word.Length characters off the end of the trimmed statement.
                            // "SELECT * FROM orders o jo" with word "jo" has length 25 and becomes
                            // "SELECT * FROM orders o ".
                            if (wholeQuery.Length - word.Length > 0) {
                                string query = wholeQuery.Substring(0, wholeQuery.Length - word.Length);
                                // VariableParser receives the first character of the driver's
                                // escape string.
                                var escapeChar = database.EscapeChar()[0];
                                var parser = new VariableParser(query, escapeChar);
                                parser.Parse();
                                // Each parsed result names a table reference; DisplayName is the
                                // name used to qualify its columns in the generated ON clause.
                                if (parser.Results.Count > 0) {
                                    foreach (VariableParser.VariableToken res in parser.Results) {
                                        string name = DatabaseUtils.RemoveQuoteIfNeeded(res.Variable);
                                        List<SQLItem> tables1 = allTables.FindAll(o => o.Name == name);
                                        if (!tables1.Any()) {
                                            continue;
                                        }
                                        foreach (SQLItem table1 in tables1) {
                                            if (!IsCompletionCurrent(request)) {
                                                return items;
                                            }
                                            // Foreign keys are read only after the table's
                                            // metadata is loaded, which is done through the
                                            // database queue on first need.
                                            if (!table1.MetaLoaded) {
                                                await databaseSv.Queue.Enqueue(() => {
                                                    if (IsCompletionCurrent(request)) {
                                                        databaseSv.LoadTableMetaData(table1);
                                                    }
                                                });
                                                if (!IsCompletionCurrent(request)) {
                                                    return items;
                                                }
                                            }
                                            if (!table1.ForeignKeys.Any()) {
                                                continue;
                                            }
                                            foreach (SQLForeignKey foreignKey in table1.ForeignKeys) {
                                                // Only keys whose parent and child column lists have
                                                // equal length are used, because columns are paired
                                                // by index.
                                                if (foreignKey.ParentColumns.Count == foreignKey.ChildColumns.Count) {
                                                    (string schema, string table) = foreignKey.ParentInfo();
                                                    // The referenced table is the parent, so the child
                                                    // table is joined. With parent columns (id) and
                                                    // child column (order_id), the result is "JOIN items
                                                    // ON o.id = items.order_id".
                                                    if (table1.Schema == schema && table1.Name == table) {
                                                        var query1 = $"JOIN {foreignKey.ChildName} ON";
                                                        string att = "";
                                                        // Each pair adds one equality, and later pairs are
                                                        // prefixed with "AND ", so two pairs give "a = b AND
                                                        // c = d".
                                                        for (var i = 0; i < foreignKey.ParentColumns.Count; i++) {
                                                            string parentColumn = foreignKey.ParentColumns[i];
                                                            string childColumn = foreignKey.ChildColumns[i];
                                                            if (SQLDriverUtils.ShouldAddQuote(driver, parentColumn)) {
                                                                parentColumn = SQLDriverUtils.AddQuote(driver, parentColumn);
                                                            }
                                                            if (SQLDriverUtils.ShouldAddQuote(driver, childColumn)) {
                                                                childColumn = SQLDriverUtils.AddQuote(driver, childColumn);
                                                            }
                                                            query1 += $" {att}{res.DisplayName}.{parentColumn} = {foreignKey.ChildName}.{childColumn}";
                                                            att = "AND ";
                                                        }
                                                        // Inserted at index 0, so join clauses lead the list
                                                        // and the last one built ends up first.
                                                        items.Insert(0, new CompletionItem(query1, "foreign key", driver, "foreign key", ""));
                                                    }
                                                    else if (table1.Schema == foreignKey.ChildSchema && table1.Name == foreignKey.ChildName) {
                                                        var query1 = $"JOIN {table} ON";
                                                        string att = "";
                                                        for (var i = 0; i < foreignKey.ParentColumns.Count; i++) {
                                                            string parentColumn = foreignKey.ParentColumns[i];
                                                            string childColumn = foreignKey.ChildColumns[i];
                                                            if (SQLDriverUtils.ShouldAddQuote(driver, parentColumn)) {
                                                                parentColumn = SQLDriverUtils.AddQuote(driver, parentColumn);
                                                            }
                                                            if (SQLDriverUtils.ShouldAddQuote(driver, childColumn)) {
                                                                childColumn = SQLDriverUtils.AddQuote(driver, childColumn);
                                                            }
                                                            query1 += $" {att}{res.DisplayName}.{childColumn} = {table}.{parentColumn}";
                                                            att = "AND ";
                                                        }
                                                        items.Insert(0, new CompletionItem(query1, "foreign key", driver, "foreign key", ""));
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
            }
            return items;
        }

        /// <summary>
        /// Qualified completion after "qualifier.": finds the table by name, optionally narrowed by
        /// schema, or resolves the qualifier as an alias. It loads missing columns, lists matching
        /// columns, and lists the objects of a schema when the qualifier names one.
        /// </summary>
        private async Task<List<CompletionItem>> GetCompletionTablesAndColumnsAsync(string schema, string table, string word, int selectionStart, string currentQuery, List<SQLItem> allTables, CompletionRequest request) {
            DatabaseService databaseSv = request.DatabaseService;
            TPEditorRange? queryRange = request.QueryRange;
            var items = new List<CompletionItem>();
            if (!IsCompletionCurrent(request)) {
                return items;
            }
            var database = request.Database;
            if (database != null) {
                SQLDriver driver = database.Driver();
                MelsaVel.Source.Tokenizers.Tokenizer? tokenzier = new MelsaVel.Source.Tokenizers.Tokenizer(currentQuery, driver);
                // Without a statement range the absolute caret offset is used, unlike
                // GetCompletionItemsAsync, which then skips tokenizing entirely.
                var cursorPosition = selectionStart;
                if (queryRange != null) {
                    cursorPosition = selectionStart - queryRange.Start;
                }
                List<string> words = tokenzier.GetAllWords(cursorPosition);
                if (!tokenzier.IsInQuote) {
                    List<Tuple<string, SQLItem>> tables;
                    if (string.IsNullOrEmpty(schema)) {
                        tables = allTables.FindAll(o => o != null && o.Name == table).ToList().Select(o => new Tuple<string, SQLItem>(o.Name, o)).ToList();
                    }
                    else {
                        tables = allTables.FindAll(o => o != null && o.Name == table && o.Schema == schema).ToList().Select(o => new Tuple<string, SQLItem>(o.Name, o)).ToList();
                    }
                    // No table of that name exists, so the qualifier is treated as an alias and
                    // looked up in the reversed word list.
                    if (tables.Count == 0 && words.Count > 1) {
                        words.Reverse();
                        // In reversed order "FROM users AS u" reads "u AS users FROM": matching
                        // "u" at i, "AS" at i+1 leads to "users" at i+2, and the tuple keeps "u"
                        // as the name to substitute.
                        for (int i = 0; i < words.Count - 1; i++) {
                            if (words[i] == table) {
                                // The i < words.Count - 2 check keeps words[i + 2] inside the
                                // list; a trailing "AS" with nothing after it falls to the else
                                // branch.
                                if (words[i + 1].ToUpper() == "AS" && i < words.Count - 2) {
                                    tables = allTables.FindAll(o => o != null && o.Name == words[i + 2]).ToList().Select(o => new Tuple<string, SQLItem>(words[i], o)).ToList();
                                }
                                else {
                                    tables = allTables.FindAll(o => o != null && o.Name == words[i + 1]).ToList().Select(o => new Tuple<string, SQLItem>(words[i], o)).ToList();
                                }
                                // Stops at the first alias that resolves to a table; a matching
                                // word whose follower names no table keeps the search going.
                                if (tables.Count > 0) {
                                    break;
                                }
                            }
                        }
                    }
                    if (tables.Count > 0) {
                        // Same fetch-once rules as in GetCompletionItemsAsync, applied to the
                        // resolved SQLItem of each tuple.
                        var tablesNeedingFetch = tables.FindAll(o => o.Item2.CachedStructure == null || o.Item2.CachedStructure.Count == 0 || !o.Item2.IsColumnLoaded);
                        if (tablesNeedingFetch.Count > 0) {
                            foreach (var item in tablesNeedingFetch) {
                                if (!IsCompletionCurrent(request)) {
                                    return items;
                                }
                                if (item.Item2.IsFetchingColumnCompletion) {
                                    continue;
                                }
                                item.Item2.IsFetchingColumnCompletion = true;
                                try {
                                    await databaseSv.Queue.Enqueue(() => {
                                        if (!IsCompletionCurrent(request)) {
                                            return;
                                        }
                                        QueryResultInterface results = databaseSv.FetchStructure(item.Item2);
                                        if (results.Rows != null) {
                                            item.Item2.CachedStructureResult = results;
                                            item.Item2.CachedStructure = results.Rows;
                                            item.Item2.IsColumnLoaded = true;
                                        }
                                    });
                                    if (!IsCompletionCurrent(request)) {
                                        return items;
                                    }
                                    RefreshSidebarColumnsAfterStructureFetch(item.Item2);
                                } finally {
                                    item.Item2.IsFetchingColumnCompletion = false;
                                }
                            }
                        }
                    }
                    // Columns without a column_name value are skipped; with no typed word every
                    // column is listed, otherwise only those with a positive score.
                    foreach (var item in tables) {
                        if (item.Item2.CachedStructure != null) {
                            foreach (RowInterface t in item.Item2.CachedStructure) {
                                string? v = t.Raw("column_name");
                                if (v == null)
                                    continue;
                                var item1 = new CompletionItem(v, "column", driver, t.Raw("data_type") ?? "", "");
                                if (string.IsNullOrEmpty(word)) {
                                    items.Add(item1);
                                }
                                else {
                                    item1.Score = StringScore.ScoreSharp.score(item1.Text, word);
                                    if (item1.Score > 0) {
                                        items.Add(item1);
                                    }
                                }
                            }
                            // A "*" item is offered only when nothing is typed and the table has
                            // columns; ReplacedString carries the table name or alias, and its
                            // score does not matter because an empty word sorts alphabetically.
                            if (item.Item2.CachedStructure.Count > 0 && string.IsNullOrEmpty(word)) {
                                var item1 = new CompletionItem("*", "column", driver, item.Item2.Name, "") {
                                    item = item.Item2,
                                    ReplacedString = item.Item1
                                };
                                items.Add(item1);
                                item1.Score = StringScore.ScoreSharp.score(item1.Text, word);
                            }
                        }
                    }
                    // When the qualifier is a schema name on a driver with schemas, that schema's
                    // objects are offered, with the lowercased object type as the kind.
                    if (database.HasSchema && !string.IsNullOrEmpty(table) && databaseSv.Schemas.Contains(table)) {
                        var t = allTables.FindAll(o => o != null && o.Schema == table).ToList();
                        if (t.Count > 0) {
                            foreach (var item in t) {
                                var item1 = new CompletionItem(item.Name, item.Type.ToLower(), driver, "", "");
                                if (string.IsNullOrEmpty(word)) {
                                    items.Add(item1);
                                }
                                else {
                                    item1.Score = StringScore.ScoreSharp.score(item1.Text, word);
                                    if (item1.Score > 0) {
                                        items.Add(item1);
                                    }
                                    else {
                                        item1.Score = StringScore.ScoreSharp.score(item1.Text, word);
                                        if (item1.Score > 0) {
                                            items.Add(item1);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Drops items without text before sorting, since the alphabetical comparison calls
                // CompareTo on x.Text.
                items = items.FindAll(x => x.Text != null);

                // Alphabetical order when no word is typed, because scores are not computed then;
                // otherwise descending score.
                if (string.IsNullOrEmpty(word)) {
                    items.Sort((CompletionItem x, CompletionItem y) => {
	                    return x.Text.CompareTo(y.Text ?? "");
                    });
                }
                else {
                    items.Sort((CompletionItem x, CompletionItem y) => {
                        return y.Score.CompareTo(x.Score);
                    });
                }

            }
            return items;
        }

        /// <summary>
        /// May run on a worker thread after an await, so the column rebuild is sent to the
        /// dispatcher when called off the UI thread.
        /// </summary>
        private static void RefreshSidebarColumnsAfterStructureFetch(SQLItem item) {
            // Skipped when the driver has no table columns or the sidebar hides them.
            if (item.Database?.HasTableColumn != true || Windows.AppDelegate.AppSetting.HideTableColumnOnSidebar) {
                return;
            }
            // Only a table whose sidebar columns were already loaded or expanded is rebuilt.
            if (!item.ColumnsLoaded && !item.IsColumnExpanded) {
                return;
            }
            Application? application = System.Windows.Application.Current;
            if (application == null) {
                return;
            }
            if (application.Dispatcher.CheckAccess()) {
                item.RebuildColumns();
                return;
            }
            // Background priority queues the rebuild behind input and rendering work.
            application.Dispatcher.BeginInvoke(new Action(() => item.RebuildColumns()), DispatcherPriority.Background);
        }

        /// <summary>
        /// A Tab or Return key event leaves the popup alone; any other completion event, including
        /// non-key ones, closes it and invalidates pending requests.
        /// </summary>
        private void CompletionHandler(object? sender, EventArgs? e) {
            if (e is System.Windows.Input.KeyEventArgs { Key: System.Windows.Input.Key.Tab or System.Windows.Input.Key.Return })
                return;
            CloseCompletionIfNeeded();
        }

        /// <summary>
        /// Raising the generation makes every queued or running request stale, and clearing
        /// PendingCompletion stops the worker from picking up the waiting one.
        /// </summary>
        private void InvalidateCompletionRequests() {
            lock (CompletionGate) {
                Interlocked.Increment(ref CompletionGeneration);
                PendingCompletion = null;
            }
        }

        /// <summary>
        /// The newest request replaces any unprocessed one; a worker is started only when none is
        /// running, and Task.Run is called outside the lock.
        /// </summary>
        private void QueueCompletion(CompletionRequest request) {
            lock (CompletionGate) {
                request.Generation = Interlocked.Increment(ref CompletionGeneration);
                PendingCompletion = request;
                if (CompletionWorkerRunning) {
                    return;
                }
                CompletionWorkerRunning = true;
            }
            _ = Task.Run(ProcessCompletionRequestsAsync);
        }

        /// <summary>
        /// A request is current only if no newer request or close happened and the service still
        /// points at the same database object, database name and schema name as when it was queued.
        /// </summary>
        private bool IsCompletionCurrent(CompletionRequest request) {
            return request.Generation == Volatile.Read(ref CompletionGeneration)
                && ReferenceEquals(DatabaseSv, request.DatabaseService)
                && ReferenceEquals(request.DatabaseService.database, request.Database)
                && request.DatabaseService.DatabaseName == request.DatabaseName
                && request.DatabaseService.SchemaName == request.SchemaName;
        }

        /// <summary>
        /// Processes one request at a time until none is pending, skipping stale ones before and
        /// after the item lookup.
        /// </summary>
        private async Task ProcessCompletionRequestsAsync() {
            while (true) {
                CompletionRequest? request;
                lock (CompletionGate) {
                    request = PendingCompletion;
                    PendingCompletion = null;
                    // The worker exits while still holding the lock, so a concurrent
                    // QueueCompletion either placed its request before this read or sees the flag
                    // false and starts a new worker; no request is lost.
                    if (request == null) {
                        CompletionWorkerRunning = false;
                        break;
                    }
                }
                try {
                    if (!IsCompletionCurrent(request)) {
                        continue;
                    }
                    // An empty qualifier means unqualified completion; otherwise the qualified
                    // lookup runs.
                    List<CompletionItem> items = string.IsNullOrEmpty(request.Table)
                        ? await GetCompletionItemsAsync(request.Word, request.Query, request.SelectionStart, request.Tables, request)
                        : await GetCompletionTablesAndColumnsAsync(request.Schema, request.Table, request.Word, request.SelectionStart, request.Query, request.Tables, request);
                    if (!IsCompletionCurrent(request)) {
                        continue;
                    }
                    // Without a running dispatcher there is nowhere to show results, so the
                    // request is dropped.
                    Dispatcher? dispatcher = Application.Current?.Dispatcher;
                    if (dispatcher == null || dispatcher.HasShutdownStarted) {
                        continue;
                    }
                    // Awaiting the dispatcher call means the next request is not processed until
                    // this one has been published or rejected.
                    await dispatcher.InvokeAsync(() => PublishCompletion(request, items));
                }
                catch (Exception) {
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread and shows results only if the request is still current,
        /// suggestions are enabled, and the same editor, document and document version are still in
        /// place. The caret must also sit at the same offset with no selection; otherwise nothing
        /// happens.
        /// </summary>
        private void PublishCompletion(CompletionRequest request, List<CompletionItem> items) {
            if (!IsCompletionCurrent(request) || !IsEnabled || Windows.AppDelegate.AppSetting.DisableAutoSuggestion
                || !request.Editor.TryGetTarget(out TextEditor? queryEditor)
                || !request.Document.TryGetTarget(out ICSharpCode.AvalonEdit.Document.TextDocument? document)
                || !request.Version.TryGetTarget(out ICSharpCode.AvalonEdit.Document.ITextSourceVersion? version)
                || WeakQueryEditor == null || !WeakQueryEditor.TryGetTarget(out TextEditor? currentEditor)
                || !ReferenceEquals(queryEditor, currentEditor)
                || !ReferenceEquals(queryEditor.Document, document)
                || !ReferenceEquals(document.Version, version)
                || queryEditor.IsReadOnly || queryEditor.SelectionLength > 0
                || queryEditor.SelectionStart != request.SelectionStart) {
                return;
            }
            // An empty result closes any open popup rather than leaving earlier items on screen.
            if (items.Count > 0) {
                ShowCompletionPopup(queryEditor, items, request.WordRange, request.Word, request.DotStart);
            }
            else {
                CloseCompletionIfNeeded();
            }
        }

        /// <summary>
        /// Records the editor and database state as it was when the request was queued, so the
        /// worker and PublishCompletion can compare it with the live state.
        /// </summary>
        private sealed class CompletionRequest {
            /// <summary>
            /// Stamped by QueueCompletion from the incremented CompletionGeneration.
            /// </summary>
            internal int Generation;
            internal WeakReference<TextEditor>? Editor;
            internal WeakReference<ICSharpCode.AvalonEdit.Document.TextDocument>? Document;
            /// <summary>
            /// The version object is compared by reference in PublishCompletion; any edit since
            /// queueing gives the document a new version and rejects the result.
            /// </summary>
            internal WeakReference<ICSharpCode.AvalonEdit.Document.ITextSourceVersion>? Version;
            /// <summary>
            /// Always assigned by ShowAutoCompletion from a non-null DatabaseSv.
            /// </summary>
            internal DatabaseService DatabaseService = null!;
            internal DatabaseInterface? Database;
            internal string DatabaseName = "";
            internal string SchemaName = "";
            internal TPEditorRange? QueryRange;
            internal string Query = "";
            internal int SelectionStart;
            internal string Word = "";
            internal string Table = "";
            internal string Schema = "";
            /// <summary>
            /// Null only when no word was found; such a request has an empty Word, so it reaches
            /// the worker only with a non-empty Table, where ShowCompletionPopup uses DotStart
            /// instead of this range.
            /// </summary>
            internal TPEditorRange? WordRange;
            internal int DotStart;
            /// <summary>
            /// The copy of the service's table list taken when the request was queued.
            /// </summary>
            internal List<SQLItem>? Tables;
        }
    }
}
