/*
 * Loads a file's text into the query editor on a background task and, after the read, installs it
 * only if that load is still the current one. A shared generation counter, the
 * ContentLoadCancellation source and RemovalCleanupState decide which load is current. While a
 * load runs, the editor is read-only and an overlay is shown. Once content is ready, a deferred
 * search reveal or execute-all may run. The same scheme restores recent SQL into an empty, unbound
 * editor. The rest of the file handles SQL Server multi-result runs: it trims a MySQL batch down
 * to one CALL, creates result tabs or list items for each result, reorders them and queues each
 * execution.
 */
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Folding;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MelsaVel.Source.Drivers.SQL;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using Cursor = System.Windows.Input.Cursor;
using Key = System.Windows.Input.Key;
using DataColumn = System.Data.DataColumn;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    public partial class CustomQuery : UserControl
    {
        /// <summary>
        /// Reads the file off the UI thread. It installs the result only if this load is still
        /// current afterwards. The finally block always releases the gate and disposes the
        /// cancellation source, and it passes the document's size to the memory reclaimer. It
        /// resets the UI only when this call still owned ContentLoadCancellation.
        /// </summary>
        private async Task LoadDocumentInBackgroundAsync(
            string path,
            int cursorPosition,
            bool replaceBufferOnly,
            long generation,
            CancellationTokenSource cancellation)
        {
            // The lease, the sentinel and the footprint go to the memory reclaimer in the finally
            // block, whether or not the read succeeded.
            var memoryLease = AcquireBackgroundSnapshotLease();
            var sentinel = new object();
            // The footprint starts at 0 characters and 1 line. The read callback swaps the whole
            // packed long in one step, so the finally block always reads a matching character and
            // line pair, even after a failed read.
            long footprint = PackDocumentFootprint(0, 1);
            bool entered = false;
            LoadedFileDocument loaded = null;
            try
            {
                // entered is set only after the wait succeeds, so a load cancelled while queued
                // never releases a gate slot it never took.
                await BackgroundFileLoadGate.WaitAsync(cancellation.Token);
                entered = true;
                loaded = await Task.Run(() => ReadStableDocumentFile(
                    path,
                    cancellation.Token,
                    (characters, lines) => Interlocked.Exchange(
                        ref footprint,
                        PackDocumentFootprint(characters, lines)),
                    sentinel,
                    progress => ReportContentLoadProgress(
                        generation,
                        cancellation,
                        progress)),
                    cancellation.Token);
                // Another load, a cancel or tab removal may have come in during the read. If so,
                // the loaded document is dropped, and the finally block passes it to the reclaimer
                // as not installed.
                if (!IsCurrentContentLoad(generation, cancellation))
                    return;

                // Dirty tracking is off while the document is swapped, so installing a freshly
                // read file is not counted as a user edit.
                DetachQueryDirtyTracking();
                try
                {
                    EditorController.SetDocument(loaded.Document);
                    EditorController.QueryEditor.Encoding = loaded.Encoding;
                    CompleteLoadedContent(
                        cursorPosition,
                        loaded.TextLength,
                        path,
                        loaded.Version,
                        replaceBufferOnly);
                }
                finally
                {
                    AttachQueryDirtyTracking();
                }
            }
            catch (OperationCanceledException)
            {
                // Superseded by an external file change, Reload, or tab removal.
            }
            catch (Exception exception)
            {
                if (IsCurrentContentLoad(generation, cancellation))
                {
                    Alert.ShowInMain(
                        CloudFiles.DescribeReadError(path, exception),
                        Localizer.Localized("Error"));
                }
            }
            finally
            {
                if (entered)
                    BackgroundFileLoadGate.Release();
                // A newer load may already have put its own source in ContentLoadCancellation.
                // CompareExchange clears the field only if it still holds this call's source, and
                // only that owner goes on to reset the loading UI below.
                bool ownsLoad = Interlocked.CompareExchange(
                    ref ContentLoadCancellation,
                    null,
                    cancellation) == cancellation;
                // The lock matches the lock in CancelPendingContentLoad, so Cancel and Dispose
                // never run at the same time. A Cancel that comes after the Dispose hits the
                // ObjectDisposedException catch there.
                lock (cancellation)
                {
                    cancellation.Dispose();
                }
                // A document counts as installed only if it is still the editor's document now. A
                // load can finish and then be replaced before this point.
                bool installed = loaded != null
                    && loaded.Document == EditorController.QueryEditor.Document;
                // After a failed or cancelled read, loaded is null, so the last size reported
                // during the read is used instead.
                long settledFootprint = loaded == null
                    ? Volatile.Read(ref footprint)
                    : PackDocumentFootprint(loaded.TextLength, loaded.LineCount);
                // An installed document is reported as 0 characters and 1 line with no sentinel.
                // Otherwise the read size and the sentinel are passed.
                LargeDocumentMemoryReclaimer.TransitionLargeDocument(
                    memoryLease,
                    false,
                    installed ? 0 : UnpackDocumentCharacters(settledFootprint),
                    installed ? 1 : UnpackDocumentLines(settledFootprint),
                    installed ? null : sentinel,
                    false,
                    0L);

                // The UI is left alone if a newer load took over or the tab is being removed.
                if (ownsLoad && Volatile.Read(ref RemovalCleanupState) == 0)
                {
                    // A pending execute-all belongs only to content that actually reached the
                    // editor, so it is cleared here if the read never got installed.
                    if (!installed)
                        ExecuteAllWhenContentReadyPath = null;
                    SetContentLoadingState(false);
                    EditorController.ReconcileMemoryIntensiveDocumentRegistration();
                    // Replay a change observed while the file was being read.
                    if (Interlocked.Exchange(
                        ref WatcherChangedDuringFileOperation,
                        0) != 0)
                    {
                        // The watcher is read into a local once, so the null check and the call
                        // use the same instance.
                        var newWatcher = Watcher;
                        if (newWatcher != null)
                            WatcherReceiveChanges(newWatcher, EventArgs.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// Called from the read task with a percentage. It checks once before posting, to skip work
        /// that is already stale. It checks again on the dispatcher, because the load may be
        /// superseded between the post and the run.
        /// </summary>
        private void ReportContentLoadProgress(
            long generation,
            CancellationTokenSource cancellation,
            int percent)
        {
            if (!IsCurrentContentLoad(generation, cancellation)
                || Dispatcher.HasShutdownStarted)
            {
                return;
            }
            // Background priority keeps progress updates behind input and rendering work.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!IsCurrentContentLoad(generation, cancellation))
                    return;
                ContentLoadPercent = percent;
                // The status text is refreshed only once the delayed status is visible, so short
                // loads never show a percentage.
                if (ContentLoadStatusVisible)
                    UpdateEditorStatusText();
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Shows the load status only after ContentLoadStatusDelayMilliseconds. A load that
        /// finishes or is cancelled first never shows it, because cancelling the token ends the
        /// delay quietly.
        /// </summary>
        private async Task RevealContentLoadStatusAfterDelayAsync(
            long generation,
            CancellationTokenSource cancellation)
        {
            try
            {
                await Task.Delay(
                    ContentLoadStatusDelayMilliseconds,
                    cancellation.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            if (!IsCurrentContentLoad(generation, cancellation)
                || Dispatcher.HasShutdownStarted)
            {
                return;
            }
            ContentLoadStatusVisible = true;
            UpdateEditorStatusText();
        }

        /// <summary>
        /// A load is current only if all four conditions hold: the tab is not being removed, the
        /// generation still matches, ContentLoadCancellation is still this exact source, and that
        /// source has not been cancelled. The generation check fails as soon as
        /// CancelPendingContentLoad increments it, even before Cancel runs.
        /// </summary>
        private bool IsCurrentContentLoad(
            long generation,
            CancellationTokenSource cancellation)
        {
            return Volatile.Read(ref RemovalCleanupState) == 0
                && generation == Volatile.Read(ref ContentLoadGeneration)
                && ReferenceEquals(
                      Volatile.Read(ref ContentLoadCancellation),
                      cancellation)
                && !cancellation.IsCancellationRequested;
        }

        /// <summary>
        /// Stops an obsolete background read/install without changing the visible
        /// document. The caller owns transitioning to the replacement document.
        /// </summary>
        private void CancelPendingContentLoad(
            bool preserveDeferredExecution = false)
        {
            // The generation goes up first, so any progress or completion callback already running
            // fails IsCurrentContentLoad right away.
            Interlocked.Increment(ref ContentLoadGeneration);
            if (!preserveDeferredExecution)
            {
                ExecuteAllWhenContentReadyPath = null;
            }
            // Taking the source out with Exchange makes the load's finally block see it does not
            // own the load, so that block leaves the UI state to this method.
            var cancellation = Interlocked.Exchange(
                ref ContentLoadCancellation,
                null);
            if (cancellation != null)
            {
                lock (cancellation)
                {
                    try
                    {
                        cancellation.Cancel();
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                }
            }
            SetContentLoadingState(false);
        }

        private bool IsContentLoading
        {
            get
            {
                // A load counts as in progress exactly while a cancellation source is stored. Both
                // the background load and LoadRecentSqlAsync set it and clear it.
                return Volatile.Read(ref ContentLoadCancellation) != null;
            }
        }

        private bool IsEditorContentUsable
        {
            get
            {
                // For an edited query, readiness follows its file content. Otherwise it follows
                // the workspace cache.
                if (EditedQuery != null)
                    return EditedQueryContentReady;
                return WorkspaceCacheContentReady;
            }
        }

        private bool IsEditorInteractionBlocked
        {
            get { return IsContentLoading || !IsEditorContentUsable; }
        }

        /// <summary>
        /// Builds the overlay, the progress bar, the text and the editor's enabled state from the
        /// loading flag and IsContentSaving. For example, loading=false with saving=true shows a
        /// transparent overlay, an indeterminate progress bar and the saving text. loading=true
        /// shows an overlay at 0.92 opacity with the text hidden, and the editor becomes read-only.
        /// </summary>
        private void SetContentLoadingState(bool loading)
        {
            bool editorUsable = !loading && IsEditorContentUsable;
            // Beautify changes the text, so it is also off in large-document mode. Execute only
            // needs usable content.
            bool mutationUsable = editorUsable
                && !EditorController.IsLargeDocumentModeActive;
            bool saving = IsContentSaving;
            bool overlayVisible = loading || saving;
            // The progress bar and its text margin appear only for a save with no load running.
            bool saveOnly = saving && !loading;

            LargeFileOperationProgressBar.IsIndeterminate = saveOnly;
            LargeFileOperationProgressBar.Visibility = saveOnly
                ? Visibility.Visible
                : Visibility.Collapsed;
            LargeFileOperationText.Margin = saveOnly
                ? new Thickness(0, 0, 0, 8)
                : new Thickness(0);

            if (!loading)
            {
                // Clearing the percent and the visibility flag here means the next load starts
                // with its status hidden until its own delay runs out.
                ContentLoadPercent = null;
                ContentLoadStatusVisible = false;
                LargeFileOperationText.Visibility = Visibility.Visible;
            }
            else
            {
                LargeFileOperationText.Visibility = Visibility.Collapsed;
            }
            LargeFileLoadingOverlay.Visibility = overlayVisible
                ? Visibility.Visible
                : Visibility.Collapsed;
            if (loading)
            {
                // SetResourceReference keeps the overlay background in step with theme changes.
                // The save branch below replaces it with a fixed transparent brush.
                LargeFileLoadingOverlay.SetResourceReference(
                    Border.BackgroundProperty,
                    "WindowBackgroundBrush");
                LargeFileLoadingOverlay.Opacity = 0.92d;
                if (ContentLoadStatusVisible)
                    UpdateEditorStatusText();
            }
            else if (saving)
            {
                LargeFileLoadingOverlay.Background = Brushes.Transparent;
                LargeFileLoadingOverlay.Opacity = 1.0d;
                LargeFileOperationText.SetResourceReference(
                    TextBlock.TextProperty,
                    "Saving_dots");
            }
            if (!loading)
                UpdateEditorStatusText();
            EditorController.QueryEditor.IsReadOnly = !editorUsable;
            BeautifyButton.IsEnabled = mutationUsable;
            BeautifyMenuButton.IsEnabled = mutationUsable;
            ExecuteMenuButton.IsEnabled = editorUsable;
            ApplyExecuteButtonMode();
        }

        /// <summary>
        /// Recomputes the overlay with the current loading flag, so a change in saving state never
        /// ends a load that is still running.
        /// </summary>
        private void SetContentSavingState()
        {
            SetContentLoadingState(IsContentLoading);
        }

        private void CompleteLoadedContent(
            int cursorPosition,
            int textLength,
            string sourcePath,
            FileVersionStamp loadedVersion,
            bool replaceBufferOnly)
        {
            // An unbound tab reading the path it was opened from counts as a preview.
            bool preview = EditedQuery == null
                && string.Equals(
                    UnboundLoadSourcePath,
                    sourcePath,
                    StringComparison.OrdinalIgnoreCase);

            // Both preview and buffer-only reads skip the clean marks, ready flags and
            // disk-version update below.
            if (replaceBufferOnly || preview)
            {
                // A preview/protection read must not create an undeclared file edit.
                CompleteDroppedContent();
            }
            else
            {
                // Marking the undo stack as the original file makes undo back to this point count
                // as unmodified.
                EditorController.QueryEditor.Document.UndoStack.MarkAsOriginalFile();
                EditorController.QueryEditor.IsModified = false;
                IsEdited = false;
                EditedQueryContentReady = true;
                WorkspaceCacheContentReady = true;
                if (EditedQuery != null)
                {
                    // The disk version read with the content becomes the baseline for later change
                    // checks, and the watcher starts only after that.
                    LastKnownDiskVersion = loadedVersion;
                    DiskChangePending = false;
                    StartWatcher();
                }
            }
            // Keep the saved cursor but respect a document that changed while reading.
            EditorController.QueryEditor.Select(
                Math.Min(Math.Max(0, cursorPosition), textLength),
                0);
            // A reveal requested during the load runs only if it was meant for this same path.
            if (RevealWhenContentReady is (var path, int line, int column, int length)
                && string.Equals(path, sourcePath, StringComparison.OrdinalIgnoreCase))
            {
                RevealWhenContentReady = null;
                EditorController.RevealSearchMatch(line, column, length);
            }
            TitleUpdatedEvent?.Invoke(this, null);
            ScheduleDeferredExecuteAll(sourcePath);
        }

        /// <summary>
        /// A reveal that comes in during a load is stored and run by CompleteLoadedContent. Each
        /// new call replaces any stored request.
        /// </summary>
        public void RevealSearchMatch(string path, int line, int column, int length)
        {
            if (IsContentLoading)
            {
                RevealWhenContentReady = (path, line, column, length);
            }
            else
            {
                RevealWhenContentReady = null;
                EditorController.RevealSearchMatch(line, column, length);
            }
        }

        /// <summary>
        /// Runs execute-all once for the path that asked for it. The request is cleared before the
        /// dispatch, so a second completion cannot queue it again.
        /// </summary>
        private void ScheduleDeferredExecuteAll(string sourcePath)
        {
            if (!string.Equals(
                ExecuteAllWhenContentReadyPath,
                sourcePath,
                StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            ExecuteAllWhenContentReadyPath = null;
            // The document is captured now. If a different document has been installed by the time
            // the posted callback runs, the run is skipped.
            var expectedDocument = EditorController.QueryEditor.Document;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                if (Volatile.Read(ref RemovalCleanupState) != 0
                    || IsEditorInteractionBlocked
                    || !ReferenceEquals(EditorController.QueryEditor.Document, expectedDocument))
                {
                    return;
                }
                // This runs from the dispatcher queue, so an exception here would not reach any
                // caller. It is shown as an alert instead.
                try
                {
                    ExecuteAll();
                }
                catch (Exception exception)
                {
                    Alert.ShowInMain(
                        exception.Message,
                        Localizer.Localized("Error"));
                }
            }));
        }

        public void ToggleResultsPane()
        {
            // A results row with height above zero means the results pane is open. Closing it
            // stores the editor's share of the content height; for example, 300 of 600 pixels
            // stores 0.5. The editor then gets all of the height.
            if (ResultRow.ActualHeight > 0)
            {
                EditorRestoreRatio = EditorView.ActualHeight / ContentView.ActualHeight;
                EditorRow.Height = new GridLength(ContentView.ActualHeight, GridUnitType.Pixel);
                ResultRow.Height = new GridLength(0, GridUnitType.Pixel);
            }
            else
            {
                RestoreQueryPanePosition();
            }
        }

        /// <summary>
        /// Takes the pending save's source, cancels it under the same lock used around its
        /// disposal, and sets the task field to a completed task, so later awaits of
        /// RecentSqlSaveTask finish at once.
        /// </summary>
        internal void CancelRecentSqlSave()
        {
            var cancellation = Interlocked.Exchange(
                ref RecentSqlSaveCancellation,
                null);
            RecentSqlSaveTask = Task.CompletedTask;
            if (cancellation == null)
                return;
            lock (cancellation)
            {
                try
                {
                    cancellation.Cancel();
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        /// <summary>
        /// Restores recent SQL only into an empty, unbound tab that is not being removed. It
        /// returns false if the restore was skipped, went stale or failed. It returns true if there
        /// was nothing to restore or the document was installed.
        /// </summary>
        internal async Task<bool> LoadRecentSqlAsync(string path)
        {
            if (Volatile.Read(ref RemovalCleanupState) != 0
                || EditedQuery != null
                || EditorController.QueryEditor.Document.TextLength != 0)
            {
                return false;
            }
            // CancelPendingContentLoad sets IsReadOnly from content usability and can clear it. A
            // read-only state that existed before is put back, but only when it did not come from
            // a load in progress.
            bool wasReadOnly = !IsContentLoading
                && EditorController.QueryEditor.IsReadOnly;
            CancelPendingContentLoad();
            if (wasReadOnly)
                EditorController.QueryEditor.IsReadOnly = true;
            var originalDocument = EditorController.QueryEditor.Document;
            var originalVersion = originalDocument.Version;
            var cancellation = new CancellationTokenSource();
            ContentLoadCancellation = cancellation;
            long generation = Interlocked.Increment(
                ref ContentLoadGeneration);
            ContentLoadPercent = null;
            ContentLoadStatusVisible = false;
            TextDocument loadedDocument = null;
            try
            {
                var loading = RecentSqlPersistence.LoadAsync(
                    path,
                    cancellation.Token);
                // The overlay appears only if the read takes more than 300 ms. Cancelling the
                // token ends the delay, and the currency check then keeps the overlay hidden.
                if (await Task.WhenAny(loading, Task.Delay(300, cancellation.Token))
                    != loading
                    && IsCurrentContentLoad(generation, cancellation))
                {
                    ContentLoadStatusVisible = true;
                    SetContentLoadingState(true);
                }
                loadedDocument = await loading;
                // The restore is dropped if the editor became bound, got another document, or
                // changed version during the read. Any of these means the user started working in
                // it.
                if (!IsCurrentContentLoad(generation, cancellation)
                    || EditedQuery != null
                    || !ReferenceEquals(
                        originalDocument,
                        EditorController.QueryEditor.Document)
                    || originalVersion.CompareAge(
                        originalDocument.Version) != 0)
                {
                    return false;
                }
                if (loadedDocument == null)
                    return true;
                DetachQueryDirtyTracking();
                try
                {
                    EditorController.SetDocument(loadedDocument);
                    loadedDocument.UndoStack.MarkAsOriginalFile();
                    EditorController.QueryEditor.IsModified = false;
                    IsEdited = false;
                    WorkspaceCacheContentReady = true;
                    // Binds fold state to the path the text came from.
                    EditorController.BindSqlFoldState(path, null);
                }
                finally
                {
                    AttachQueryDirtyTracking();
                }
                return true;
            }
            catch
            {
                // If the document was already installed before the failure, the editor is put back
                // to the original empty document. The currency check stops this from overwriting a
                // newer load.
                if (IsCurrentContentLoad(generation, cancellation)
                    && loadedDocument != null
                    && ReferenceEquals(
                        loadedDocument,
                        EditorController.QueryEditor.Document))
                {
                    try
                    {
                        EditorController.SetDocument(originalDocument);
                    }
                    catch
                    {
                    }
                }
                return false;
            }
            finally
            {
                if (ReferenceEquals(
                        Interlocked.CompareExchange(ref ContentLoadCancellation, null, cancellation),
                        cancellation)
                    && Volatile.Read(ref RemovalCleanupState) == 0)
                {
                    SetContentLoadingState(false);
                    if (wasReadOnly)
                        EditorController.QueryEditor.IsReadOnly = true;
                }
                // A loaded document that never ended up in the editor is passed to the reclaimer,
                // after its owner thread is set to the current one.
                if (loadedDocument != null
                    && !ReferenceEquals(
                        loadedDocument,
                        EditorController.QueryEditor.Document))
                {
                    loadedDocument.SetOwnerThread(Thread.CurrentThread);
                    LargeDocumentMemoryReclaimer.TransitionLargeDocument(
                        null,
                        false,
                        loadedDocument.TextLength,
                        loadedDocument.LineCount,
                        loadedDocument);
                }
                lock (cancellation)
                {
                    cancellation.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns true only for MySQL when the batch holds exactly one statement that is a CALL,
        /// once comment-only entries are ignored. The list is then reduced to that one query. For
        /// example, ["-- note", "CALL p()"] becomes ["CALL p()"], while ["SELECT 1", "CALL p()"]
        /// returns false.
        /// </summary>
        private static bool PrepareSingleMySqlCall(
            List<AutoLimitQuery> queries,
            SQLDriver? driver)
        {
            if (driver != SQLDriver.MySQL || queries.Count == 0)
                return false;
            int callIndex = 0;
            if (queries.Count > 1)
            {
                callIndex = -1;
                for (int index = 0; index < queries.Count; index++)
                {
                    string query = queries[index].FinalQuery;
                    int commentLength = Regex.Match(
                        query,
                        @"\A(?:[\t-\r ]+|(?:#|--(?=[\x00-\x20\x7F]|\z))[^\n\0]*|/\*(?!M?!)[\s\S]*?\*/)*").Length;
                    if (commentLength == query.Length)
                        continue;
                    // A second non-empty statement rejects the batch, and so does one whose first
                    // four characters after the comments are not CALL.
                    if (callIndex >= 0
                        || string.Compare(
                            query,
                            commentLength,
                            "CALL",
                            0,
                            4,
                            StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        return false;
                    }
                    callIndex = index;
                }
                if (callIndex < 0)
                    return false;
            }
            var call = queries[callIndex];
            // The prefix check would also accept names like CALLS. Here CALL must not be followed
            // by a word character or $, after comments are removed.
            if (!Regex.IsMatch(
                    DatabaseHelper.RemoveComment(call.FinalQuery),
                    @"^CALL(?![\w$])",
                    RegexOptions.IgnoreCase))
            {
                return false;
            }
            if (queries.Count > 1)
            {
                queries.Clear();
                queries.Add(call);
            }
            return true;
        }

        /// <summary>
        /// Incrementing the generation makes error handlers attached to earlier runs ignore late
        /// errors. Each execution is stopped and forgotten, and every result view drops its stream.
        /// </summary>
        private void StopSqlServerResultExecutions()
        {
            Interlocked.Increment(ref SqlServerResultExecutionGeneration);
            foreach (var execution in SqlServerResultExecutions)
            {
                execution.Stop();
            }
            SqlServerResultExecutions.Clear();
            foreach (var tab in tabControl.Items.OfType<ResultTabItem>())
            {
                DetachSqlServerResultTab(tab);
            }
        }

        private void DetachSqlServerResultTab(ResultTabItem tab)
        {
            if (tab is QueryResultTab resultTab)
            {
                resultTab.ResultController.DetachSqlServerResultStream();
                return;
            }
            if (tab is QueryResultListTab listTab)
            {
                foreach (var resultItem in listTab.ResultList
                    .ResultSource
                    .OfType<QueryResultTreeItem>())
                {
                    resultItem.ResultController.DetachSqlServerResultStream();
                }
            }
        }

        /// <summary>
        /// Makes a view for another result set of the query shown by source and returns its
        /// controller. It returns null while the tab is being removed. Every view it creates also
        /// increments NumberOfExecutingQueries.
        /// </summary>
        private ResultController CreateSqlServerResultView(
            ResultController source,
            AutoLimitQuery query,
            int queryIndex,
            int resultNumber)
        {
            if (Volatile.Read(ref RemovalCleanupState) != 0)
                return null;

            var editorSetting = new Dictionary<string, object>();
            ResultController controller = null;

            QueryResultTab swapSource = null;
            QueryResultListTab appendTab = null;
            foreach (var item in tabControl.Items)
            {
                if (item is QueryResultTab tab
                    && ReferenceEquals(tab.ResultController, source))
                {
                    swapSource = tab;
                    break;
                }
                if (item is QueryResultListTab list
                    && list.ResultList.ResultSource.OfType<QueryResultTreeItem>()
                        .Any(candidate => ReferenceEquals(
                            candidate.ResultController,
                            source)))
                {
                    appendTab = list;
                    break;
                }
            }

            // When split results are turned off, an unpinned single-result tab becomes a list tab
            // at the same position. That tab's controller becomes the first item, and the new
            // result is then appended as a list item below.
            if (swapSource != null
                && AppDelegate.AppSetting.DisableSplitQueryResult
                && !swapSource.IsPinned)
            {
                int position = tabControl.Items.IndexOf(swapSource);
                var list = new QueryResultListTab();
                var first = CreateResultTreeItem(
                    swapSource.ResultController.QueryIndex,
                    query,
                    editorSetting,
                    swapSource.DetachResultController(),
                    true);
                list.ResultList.ResultSource.Add(first);
                list.ItemHeader.Title.Text = swapSource.ItemHeader.Title.Text;
                list.ResultList.ExportAllButton.Click += ExportAllResults;
                tabControl.Items.Remove(swapSource);
                // The source tab was already removed, so the position is clamped to the current
                // item count.
                tabControl.Items.Insert(
                    Math.Max(0, Math.Min(position, tabControl.Items.Count)),
                    list);
                list.IsSelected = true;
                swapSource = null;
                appendTab = list;
            }

            if (appendTab != null)
            {
                var item = CreateResultTreeItem(
                    queryIndex,
                    query,
                    editorSetting,
                    null,
                    false);
                item.HideQueryHeader();
                appendTab.ResultList.ResultSource.Add(item);
                appendTab.ResultList.ResultCount.Content =
                    $"{appendTab.ResultList.ResultSource.Count} Results";
                appendTab.ResultList.ResultTreeView.Items.Refresh();
                controller = item.ResultController;
            }
            else if (swapSource != null)
            {
                int position = tabControl.Items.IndexOf(swapSource);
                // When the second result arrives, the first tab is renamed to Result 1, so all
                // tabs are numbered the same way.
                if (resultNumber == 2)
                {
                    swapSource.ItemHeader.Title.Text = SqlServerResultTitle(
                        queryIndex,
                        1);
                }
                var tab = new QueryResultTab(DatabaseSv, Executor);
                // Each further result is inserted right after the source tab, not at the end.
                tabControl.Items.Insert(position + 1, tab);
                tab.ItemHeader.Title.Text = SqlServerResultTitle(
                    queryIndex,
                    resultNumber);
                SetupResultController(
                    tab.ResultController,
                    queryIndex,
                    editorSetting,
                    new List<AutoLimitQuery> { query },
                    false);
                controller = tab.ResultController;
            }
            else if (AppDelegate.AppSetting.DisableSplitQueryResult)
            {
                var list = new QueryResultListTab();
                var item = CreateResultTreeItem(
                    queryIndex,
                    query,
                    editorSetting,
                    null,
                    false);
                list.ResultList.ResultSource.Add(item);
                list.ResultList.ResultCount.Content = "1 Results";
                list.ItemHeader.Title.Text = $"Query {queryIndex}";
                list.ResultList.ExportAllButton.Click += ExportAllResults;
                tabControl.Items.Add(list);
                list.IsSelected = true;
                controller = item.ResultController;
            }
            else
            {
                var tab = new QueryResultTab(DatabaseSv, Executor);
                tabControl.Items.Add(tab);
                // A new tab is selected only if no tab is selected, so results arriving later
                // don't take focus.
                tab.IsSelected = tabControl.SelectedItem == null;
                tab.ItemHeader.Title.Text = SqlServerResultTitle(
                    queryIndex,
                    resultNumber);
                SetupResultController(
                    tab.ResultController,
                    queryIndex,
                    editorSetting,
                    new List<AutoLimitQuery> { query },
                    false);
                controller = tab.ResultController;
            }

            NumberOfExecutingQueries++;
            ApplyExecuteButtonMode();
            UpdateTabStyle();
            return controller;
        }

        private static string SqlServerResultTitle(int queryIndex, int resultNumber)
        {
            return $"Query {queryIndex} - Result {resultNumber}";
        }

        /// <summary>
        /// Finds the single-result tabs for the given views and moves the last one to the position
        /// of the first. For example, tabs A, B and C at indexes 2, 3 and 4 become C, A, B. Fewer
        /// than two tabs leaves the order unchanged.
        /// </summary>
        private void ArrangeSqlServerResultTabs(
            IReadOnlyList<ResultController> views)
        {
            var tabs = new List<QueryResultTab>();
            foreach (var view in views)
            {
                var tab = tabControl.Items.OfType<QueryResultTab>()
                    .FirstOrDefault(candidate =>
                        ReferenceEquals(candidate.ResultController, view));
                if (tab != null)
                    tabs.Add(tab);
            }
            if (tabs.Count < 2)
                return;

            object previousSelection = tabControl.SelectedItem;
            bool retarget = ReferenceEquals(previousSelection, tabs[0]);
            var right = tabs[tabs.Count - 1];
            int left = tabControl.Items.IndexOf(tabs[0]);
            tabControl.Items.Remove(right);
            tabControl.Items.Insert(left, right);
            // If the first tab was selected, selection moves to the second-to-last tab. Otherwise
            // the previous selection is applied again, since removing and inserting items can
            // change it.
            if (retarget)
            {
                tabs[tabs.Count - 2].IsSelected = true;
            }
            else if (previousSelection is TabItem selectedTab)
            {
                selectedTab.IsSelected = true;
            }
            UpdateTabStyle();
        }

        private void AttachSqlServerResultErrors(ResultController controller)
        {
            // The generation is captured when the handler is attached. Once
            // StopSqlServerResultExecutions increments it, this handler stops forwarding errors.
            long generation = SqlServerResultExecutionGeneration;
            controller.OnResultError += (sender, args) =>
            {
                // Only errors that cannot reveal a source location are passed on, and only while
                // this run is still current and the tab is not being removed.
                if (!args.CanRevealSource
                    && generation == SqlServerResultExecutionGeneration
                    && Volatile.Read(ref RemovalCleanupState) == 0)
                {
                    OnQueryResultError(sender, args);
                }
            };
        }

        /// <summary>
        /// The execution is recorded so StopSqlServerResultExecutions can stop it, and its Run is
        /// queued on the database service's queue, not started here.
        /// </summary>
        private void StartSqlServerResultExecution(ResultController controller, AutoLimitQuery query)
        {
            var execution = new SqlServerResultExecution(
                this,
                controller,
                query,
                SqlServerBatchStartLine(query));
            SqlServerResultExecutions.Add(execution);
            DatabaseSv.Queue.Enqueue(execution.Run);
        }

        private int SqlServerBatchStartLine(AutoLimitQuery query)
        {
            var document = EditorController.QueryEditor.Document;
            if (query.SourceOffset < 0 || query.SourceOffset > document.TextLength)
                return 1;
            int offset = query.SourceOffset;
            // The end is computed as a long and capped at the document length, so a large offset
            // plus the query length cannot overflow or read past the text.
            int end = (int)Math.Min(
                (long)document.TextLength,
                (long)offset + query.FinalQuery.Length);
            while (offset < end && char.IsWhiteSpace(document.GetCharAt(offset)))
                ++offset;
            return document.GetLineByOffset(offset).LineNumber;
        }
    }
}
