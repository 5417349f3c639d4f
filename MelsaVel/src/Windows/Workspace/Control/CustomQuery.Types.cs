/*
 * Supporting types for the query editor: tracking of editors whose save is still running when they
 * close, file-version stamps and load results for reading query files, and the driver that streams
 * a SQL Server batch into one result view per result set. A closing editor whose save continues
 * registers itself, so another editor can find saves still writing the same file path. A file is
 * identified by its length, last-write time and creation time, and a load that sees these change
 * can fail with a dedicated IOException. A batch execution forwards each driver callback to the
 * current result stream and opens a new view on the UI thread whenever a later result set starts.
 * It reports completions, errors and the final tab arrangement back to the owning editor once
 * every stream has rendered or closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// Interaction logic for CustomQuery.xaml
    /// </summary>
    public partial class CustomQuery : UserControl
    {
        /// <summary>
        /// Saves the edited query and, if the save is still running afterwards, records this editor
        /// in the shared in-flight list so OtherEditorsSavingFile can see it. The returned value is
        /// the result of SaveEditedQuery, whether or not the save has finished.
        /// </summary>
        private bool SaveEditedQueryForClose()
        {
            var closeSaved = this.SaveEditedQuery();

            if (this.IsContentSaving)
            {
                var saves = closeSavesInFlight ??= new List<WeakReference<CustomQuery>>();
                // Prunes collected editors and editors no longer saving, and also drops this
                // editor, so re-registering never leaves a duplicate entry.
                saves.RemoveAll(save => !save.TryGetTarget(out var editor) || !editor.IsContentSaving || editor == this);
                saves.Add(new WeakReference<CustomQuery>(this));
            }

            return closeSaved;
        }

        /// <summary>
        /// Returns the other editors whose save is still running and whose edited query points at
        /// the same file as path, matched through HistoryService.IsSamePath. It returns an empty
        /// list when no in-flight list exists yet.
        /// </summary>
        private List<CustomQuery> OtherEditorsSavingFile(string path)
        {
            var editors = new List<CustomQuery>();
            var saves = closeSavesInFlight;

            if (saves == null)
                return editors;

            // Stale entries are removed before the scan, so the list only grows with saves that
            // are actually still running.
            saves.RemoveAll(save => !save.TryGetTarget(out var editor) || !editor.IsContentSaving);

            foreach (var reference in saves)
            {
                if (reference.TryGetTarget(out var editor) && editor != this &&
                    editor.EditedQuery is { } query &&
                    HistoryService.IsSamePath(query.FilePath, path))
                {
                    editors.Add(editor);
                }
            }

            return editors;
        }

        /// <summary>
        /// A missing file is also reported as null, because the FileNotFoundException thrown by
        /// Capture derives from IOException.
        /// </summary>
        private static FileVersionStamp? TryCaptureDiskVersion(string path) // Null means the file cannot be inspected.
        {
            try { return FileVersionStamp.Capture(path); }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        /// <summary>
        /// Allows at most two holders at a time; the count is shared by every editor instance
        /// because the field is static.
        /// </summary>
        private static readonly SemaphoreSlim BackgroundFileLoadGate = new SemaphoreSlim(2, 2);

        /// <summary>
        /// Identifies one on-disk version of a file. Two stamps are equal only when the length,
        /// last-write ticks and creation ticks all match, so a rewrite of the same size still
        /// differs if either timestamp moves.
        /// </summary>
        private readonly struct FileVersionStamp : IEquatable<FileVersionStamp>
        {
            private FileVersionStamp(long length, long lastWriteTicks, long creationTicks)
            {
                this.Length = length;
                this.LastWriteTicks = lastWriteTicks;
                this.CreationTicks = creationTicks;
            }

            public long Length { get; }
            private long LastWriteTicks { get; }
            private long CreationTicks { get; }

            public static FileVersionStamp Capture(string path)
            {
                var file = new FileInfo(path);
                // Refresh makes sure the size and timestamps are read now rather than from earlier
                // cached metadata.
                file.Refresh();

                if (!file.Exists)
                    throw new FileNotFoundException("The query file no longer exists.", path);

                return new FileVersionStamp(
                    file.Length,
                    file.LastWriteTimeUtc.Ticks,
                    file.CreationTimeUtc.Ticks);
            }

            public bool Equals(FileVersionStamp other)
                => this.Length == other.Length &&
                   this.LastWriteTicks == other.LastWriteTicks &&
                   this.CreationTicks == other.CreationTicks;

            public override bool Equals(object obj)
                => obj is FileVersionStamp other && this.Equals(other);

            public override int GetHashCode()
            {
                // Unchecked lets the 17/31 multiply-and-add wrap on overflow instead of throwing.
                unchecked
                {
                    int hash = 17;
                    hash = hash * 31 + this.Length.GetHashCode();
                    hash = hash * 31 + this.LastWriteTicks.GetHashCode();
                    hash = hash * 31 + this.CreationTicks.GetHashCode();
                    return hash;
                }
            }
        }

        /// <summary>
        /// Derives from IOException, so any handler that catches IOException also catches a load
        /// that saw the file change.
        /// </summary>
        private sealed class FileChangedDuringLoadException : IOException
        {
            public FileChangedDuringLoadException(string path)
                : base($"The file changed while MelsaVel was reading it: {path}")
            {
            }
        }

        /// <summary>
        /// Carries the file size in bytes.
        /// </summary>
        private sealed class FileRequiresBackgroundLoadException : IOException
        {
            public FileRequiresBackgroundLoadException(long fileBytes)
            {
                this.FileBytes = fileBytes;
            }

            public long FileBytes { get; }
        }

        private sealed class LoadedFileText
        {
            public LoadedFileText(string text, Encoding encoding, FileVersionStamp version)
            {
                this.Text = text;
                this.Encoding = encoding;
                this.Version = version;
            }

            public string Text { get; }
            public Encoding Encoding { get; }
            public FileVersionStamp Version { get; }
        }

        /// <summary>
        /// Holds the result of loading a file into an editor document, with the text length and
        /// line count measured during the load.
        /// </summary>
        private sealed class LoadedFileDocument
        {
            public LoadedFileDocument(
                TextDocument document,
                Encoding encoding,
                FileVersionStamp version,
                int textLength,
                int lineCount)
            {
                this.Document = document;
                this.Encoding = encoding;
                this.Version = version;
                this.TextLength = textLength;
                this.LineCount = lineCount;
            }

            public TextDocument Document { get; }
            public Encoding Encoding { get; }
            public FileVersionStamp Version { get; }
            public int TextLength { get; }
            public int LineCount { get; }
        }

        /// <summary>
        /// Runs one SQL Server batch and splits its result sets across result views. The first view
        /// and its stream are set up in the constructor. Later result sets get new views as they
        /// arrive, and each finished stream adds a completion that is awaited before the views are
        /// arranged.
        /// </summary>
        private sealed class SqlServerResultExecution
        {
            private readonly CustomQuery owner;
            private readonly AutoLimitQuery query;
            private readonly long generation;
            private readonly int firstQueryIndex;
            private readonly int startLine;
            private readonly QueryExecutor run;
            private WeakReference<ResultController> currentView;
            private readonly List<ResultController> views = new List<ResultController>();
            private readonly List<System.Threading.Tasks.Task> completions = new List<System.Threading.Tasks.Task>();
            private ResultController.SqlServerResultStream stream;
            private QueryResultInterface lastResult;
            private int resultSetIndex;
            private int stopped;
            private bool driverFinished;
            private int settledCompletions;

            internal SqlServerResultExecution(CustomQuery owner, ResultController first, AutoLimitQuery query, int startLine)
            {
                this.owner = owner;
                this.query = query;
                this.startLine = startLine;
                // Captures the owner's generation; once the owner changes that counter, this run
                // stops forwarding anything.
                this.generation = owner.SqlServerResultExecutionGeneration;
                this.firstQueryIndex = first.QueryIndex;
                this.run = first.Executor;
                this.views.Add(first);
                this.currentView = new WeakReference<ResultController>(first);
                this.stream = first.StartSqlServerResultStream(startLine, 0);
            }

            /// <summary>
            /// The run counts as active only while Stop has not been called, the owner's generation
            /// is unchanged and the owner has no removal cleanup state set.
            /// </summary>
            private bool IsActive =>
                Volatile.Read(ref this.stopped) == 0 &&
                this.generation == Volatile.Read(ref this.owner.SqlServerResultExecutionGeneration) &&
                Volatile.Read(ref this.owner.RemovalCleanupState) == 0;

            internal void Stop() => Interlocked.Exchange(ref this.stopped, 1);

            internal void Run()
            {
                if (!this.IsActive)
                    return;

                try
                {
                    // The watcher receives IsActive as its predicate and is disposed when
                    // ExecuteQuery returns or throws.
                    using (this.owner.DatabaseSv.WatchQueryResponse(this.run, () => this.IsActive))
                    {
                        this.owner.DatabaseSv.ExecuteQuery(new QueryParams(
                            this.query.FinalQuery.TrimStart(),
                            QueryType.Data,
                            "",
                            null,
                            this.query.Syntax)
                        {
                            UseCompactRows = true,
                            CaptureServerMessages = true
                        }, this.Receive);
                    }
                }
                catch (Exception exception)
                {
                    // A thrown exception is turned into a finished error result with Status 1, so
                    // the current stream still ends and the completion and retirement steps still
                    // run.
                    this.Receive(true, new EmptyQueryResult { Message = exception.Message, Status = 1 });
                }
            }

            /// <summary>
            /// Driver callback for every partial or final result. Results that arrive after the
            /// finished call or after the run stops are ignored.
            /// </summary>
            private void Receive(bool finished, QueryResultInterface result)
            {
                if (!this.IsActive || this.driverFinished)
                    return;

                // A higher ResultSetIndex means a new result set has started. For example, with
                // three sets the stream for index 0 is created in the constructor, and the first
                // results for indexes 1 and 2 each create a new view here.
                if (result is MultiResultSetQueryResultInterface multi && multi.ResultSetIndex > this.resultSetIndex)
                {
                    ResultController.SqlServerResultStream nextStream = null;
                    // The view is created synchronously on the UI thread; the driver thread waits
                    // here before it writes to the new stream.
                    this.owner.Dispatcher.Invoke(() => {
                        if (!this.IsActive)
                            return;

                        ResultController currentView;
                        this.currentView.TryGetTarget(out currentView);
                        // The index plus one is passed, so the second result set (index 1) passes
                        // 2.
                        var next = this.owner.CreateSqlServerResultView(
                            currentView,
                            this.query,
                            this.firstQueryIndex,
                            multi.ResultSetIndex + 1);
                        if (next == null)
                            return;

                        this.views.Add(next);
                        this.currentView = new WeakReference<ResultController>(next);
                        nextStream = next.StartSqlServerResultStream(this.startLine, multi.ResultSetIndex);
                    });

                    // If no view could be created, this result is dropped and the previous stream
                    // stays current.
                    if (nextStream == null)
                        return;

                    // Closes the previous stream with the last result it received, and queues its
                    // completion before switching streams.
                    this.stream.Receive(true, this.lastResult);
                    completions.Add(this.CompleteResultAsync(this.stream.Completion, this.lastResult));
                    this.stream = nextStream;
                    this.resultSetIndex = multi.ResultSetIndex;
                }

                if (result != null)
                    this.lastResult = result;

                this.stream.Receive(finished, result);

                if (!finished)
                    return;

                this.driverFinished = true;
                // The final stream adds the last completion, so the completion count equals the
                // number of result sets seen: three sets give three completions.
                completions.Add(this.CompleteResultAsync(this.stream.Completion, this.lastResult));
                // Retirement runs in the background; the driver callback does not wait for
                // rendering.
                _ = this.RetireAsync();
            }

            /// <summary>
            /// Waits until the stream has rendered or been closed. On the UI thread at Background
            /// priority, it then counts the completion, raises an error for a non-zero Status and
            /// signals QueriedHandler once.
            /// </summary>
            private async System.Threading.Tasks.Task CompleteResultAsync(System.Threading.Tasks.Task renderedOrClosed, QueryResultInterface result)
            {
                await renderedOrClosed.ConfigureAwait(false);
                await this.owner.Dispatcher.InvokeAsync(() => {
                    if (!this.IsActive)
                        return;
                    ++this.settledCompletions;

                    if (result != null && result.Status != 0)
                    {
                        this.owner.OnQueryResultError(this, new QueryResultErrorEventArgs(result, this.query, true));
                    }

                    this.owner.QueriedHandler(this, EventArgs.Empty);
                }, DispatcherPriority.Background);
            }

            /// <summary>
            /// Waits for every completion and then, on the UI thread, removes this run from the
            /// owner's list, whether or not it is still active. An active run then hands its views
            /// to ArrangeSqlServerResultTabs.
            /// </summary>
            private async System.Threading.Tasks.Task RetireAsync()
            {
                Exception failure = null;
                try
                {
                    await System.Threading.Tasks.Task.WhenAll(this.completions).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    failure = exception;
                }

                try
                {
                    await this.owner.Dispatcher.InvokeAsync(() =>
                    {
                        this.owner.SqlServerResultExecutions.Remove(this);
                        try
                        {
                            if (!this.IsActive)
                                return;
                            if (failure != null)
                            {
                                AppDelegate.LogFile("SQL Server batch completion failed: " + failure.GetType().Name + ": " + failure.Message);
                                this.owner.OnQueryResultError(this, new QueryResultErrorEventArgs(
                                    new EmptyQueryResult { Message = failure.Message, Status = 1 },
                                    this.query,
                                    true));
                                // After a failure some completions may never have signalled, so
                                // QueriedHandler is raised for each missing one. The owner
                                // therefore sees one signal per completion.
                                while (this.settledCompletions < this.completions.Count)
                                {
                                    ++this.settledCompletions;
                                    this.owner.QueriedHandler(this, EventArgs.Empty);
                                }
                            }
                            this.owner.ArrangeSqlServerResultTabs(this.views);
                        }
                        finally
                        {
                            // Views are released even when the arrangement throws.
                            this.views.Clear();
                        }
                    });
                }
                catch (Exception exception)
                {
                    AppDelegate.LogFile("SQL Server batch retirement failed: " + exception.GetType().Name + ": " + exception.Message);
                }
                finally
                {
                    this.lastResult = null;
                }
            }
        }
    }
}
