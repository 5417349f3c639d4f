/*
 * Saves a query tab's editor text to its file, reloads it from disk, and watches the file for
 * outside changes, with helpers for tab titles, auto-limited statements and result export. Saving
 * goes through SaveFile: small texts are written at once, while large texts and close-driven saves
 * run in a background task guarded by ContentSaveGeneration and ContentSaveCancellation.
 * CompleteFileSave then records the file's version stamp, updates the undo marker and restarts the
 * watcher. Loading reads small files on the UI thread with a before/after stamp check and hands
 * large or online-only files to a background load. Watcher events whose stamp matches
 * LastKnownDiskVersion are ignored; otherwise a clean tab reloads and an edited tab gets a
 * deferred prompt. A nonzero RemovalCleanupState makes most of these paths stop early.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using ICSharpCode.AvalonEdit.Document;
using System.Windows.Threading;
using System.Text;
using ICSharpCode.AvalonEdit.Utils;
using MelsaVel.Source.Drivers;
using MelsaVel.Source;
using System.Diagnostics;
using System.Collections.Generic;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// Interaction logic for CustomQuery.xaml
    /// </summary>
    public partial class CustomQuery : System.Windows.Controls.UserControl
    {
        public event SelectedRowsEventHandler ContentRowsChanged;
        public event EventHandler SelectedItemClosed;
        public event EventHandler ValidateActionControls;
        public event EventHandler BuildTitle;
        public event EventHandler CustomQuerySave;
        public event EventHandler OpenRowDetailHandler;

        /// <summary>
        /// Forwards the request to CancelQueriesHandler subscribers, with this control as sender
        /// and null event args.
        /// </summary>
        void CancelExecutingQueries(object sender, EventArgs e)
        {
            CancelQueriesHandler?.Invoke(this, null);
        }

        /// <summary>
        /// Wraps each split statement in an AutoLimitQuery and maps it back to its position in
        /// fullQuery. SQL statements get the connection's row limit through DatabaseHelper, while
        /// Mongo shell text is kept as is. Returns an empty list when DatabaseSv is null.
        /// </summary>
        List<AutoLimitQuery> UpdateQueries(List<string> queries, string fullQuery, int sourceOffset, bool hasExactSourceMap)
        {
            List<AutoLimitQuery> newQueries = new List<AutoLimitQuery>();
            if (DatabaseSv != null)
            {
                int limitQueryRowsReturned = DatabaseSv.connection.LimitQueryRowsReturned;
                int searchOffset = 0;

                foreach (string item in queries)
                {
                    AutoLimitQuery autoLimitQuery = IsMongoShell
                        ? new AutoLimitQuery(item)
                        : DatabaseHelper.GetQueryWithLimit(item, limitQueryRowsReturned, DatabaseSv);
                    // The search starts just after the previous match, so repeated identical
                    // statements map to successive occurrences. For "SELECT 1;SELECT 1;" split
                    // into two "SELECT 1" items, the first is found at 0 (searchOffset becomes 8)
                    // and the second at 9.
                    int fragmentOffset = fullQuery.IndexOf(item, searchOffset, StringComparison.Ordinal);
                    if (fragmentOffset >= 0)
                    {
                        searchOffset = fragmentOffset + item.Length;
                    }
                    // -1 marks an unknown position: the fragment was not found, or the caller
                    // passed a negative sourceOffset. With sourceOffset 10 and the example above,
                    // the offsets are 10 and 19.
                    autoLimitQuery.SourceOffset = fragmentOffset >= 0 && sourceOffset >= 0 ? sourceOffset + fragmentOffset : -1;
                    // The fragment text is kept only when the caller vouches for an exact map and
                    // a position was found; otherwise it is null.
                    autoLimitQuery.SourceSnapshot = hasExactSourceMap && autoLimitQuery.SourceOffset >= 0 ? item : null;
                    autoLimitQuery.Syntax = CurrentQuerySyntax;
                    newQueries.Add(autoLimitQuery);
                }
            }
            return newQueries;
        }

        /// <summary>
        /// Falls back to the fixed "SQL Query" label when the tab is not bound to a file.
        /// </summary>
        public string BuildSQLTabHeader()
        {
            return EditedQuery != null
                ? EditedQuery.DisplayName
                : "SQL Query";
        }

        public string BuildSQLTabTitle()
        {
            return EditedQuery != null
                ? EditedQuery.FolderName + " / " + EditedQuery.DisplayName
                : "SQL Query";
        }

        /// <summary>
        /// Reloads from the bound file. LoadContentFromPath first cancels any pending save or load,
        /// and it returns without change if the file no longer exists.
        /// </summary>
        public void DiscardQueryChanges()
        {
            if (EditedQuery != null)
            {
                LoadContentFromPath(EditedQuery.FilePath);
            }
        }

        public void DiscardQueryChangesForClose()
        {
            // Closing a modified query is an implicit don't-save. Cancel any save, suppress any
            // reload from that save, and make the retained tab agree with its disk copy.
            CancelPendingContentSave();
            CancelPendingContentLoad(false);
            // Marking the current undo position as original and clearing both modified flags keeps
            // IsQueryEdited false, so later close checks do not ask again. The edited text itself
            // stays in the buffer.
            EditorController.QueryEditor.Document.UndoStack.MarkAsOriginalFile();
            EditorController.QueryEditor.IsModified = false;
            IsEdited = false;
            TitleUpdatedEvent?.Invoke(this, null);
        }

        /// <summary>
        /// Rebinds the tab to another file. The watcher stops first so events for the old path
        /// cannot trigger a reload. The disk stamp and pending prompt are cleared so the new file's
        /// first event is not compared with the old file's stamp.
        /// </summary>
        public void SetQuery(Query query)
        {
            StopWatcher();
            EditedQueryContentReady = false;
            LastKnownDiskVersion = null;
            DiskChangePending = false;
            UnboundLoadSourcePath = null;
            WorkspaceCacheContentReady = true;
            // Fold state is read before EditedQuery and the text are replaced. It is null when the
            // editor is empty and has no fold-state path.
            IReadOnlyCollection<string> retainedFileState = EditorController.HasSqlFoldStatePath || EditorController.QueryEditor.Document.TextLength > 0
                ? EditorController.GetSqlFoldState()
                : null;
            EditedQuery = query;
            LoadContentFromPath(query.FilePath);
            EditorController.BindSqlFoldState(query.FilePath, retainedFileState);

            TitleUpdatedEvent?.Invoke(this, null);
        }

        /// <summary>
        /// Ignored once removal cleanup has begun, or when the rename concerns a different file
        /// (neither the same Query object nor the same old path). Clearing LastKnownDiskVersion
        /// means the next watcher event on the new path is not mistaken for one of this tab's own
        /// writes.
        /// </summary>
        internal void RenameEditedQuery(string oldPath, Query renamed)
        {
            if (EditedQuery == null || Volatile.Read(ref RemovalCleanupState) != 0)
            {
                return;
            }
            if (!ReferenceEquals(EditedQuery, renamed) && !HistoryService.IsSamePath(EditedQuery.FilePath, oldPath))
            {
                return;
            }
            StopWatcher();
            EditedQuery = renamed;
            LastKnownDiskVersion = null;
            EditorController.RebindSqlFoldState(renamed.FilePath);
            TitleUpdatedEvent?.Invoke(this, null);
            // Unsaved edits are kept: the watcher restarts on the new path and the user is
            // prompted to choose between disk and editor. A clean tab simply reloads from the new
            // path.
            if (IsEdited)
            {
                StartWatcher();
                RequestDiskChangePrompt();
            }
            else
            {
                LoadContentFromPath(renamed.FilePath);
            }
        }

        /// <returns>False when the tab remains dirty.</returns>
        public bool SaveEditedQuery()
        {
            // History entries and tabs without a file are never written; the result only reports
            // whether the tab is clean.
            if (EditedQuery == null || EditedQuery.IsHistory)
            {
                return !IsQueryEdited();
            }
            // Returns false (still dirty) without starting a second write while editing is blocked
            // or a save is already running.
            if (IsEditorInteractionBlocked || IsContentSaving)
            {
                return false;
            }
            return SaveFile(EditedQuery.FilePath, saveAs: false);
        }

        /// <summary>
        /// Returns true only after a synchronous write has completed. A background save returns
        /// false at once because its outcome is not yet known, and the tab stays dirty until
        /// CompleteFileSave runs. The failure fields are reset first, so a later close sees only
        /// this attempt's result.
        /// </summary>
        private bool SaveFile(string path, bool saveAs)
        {
            ContentSaveFailed = false;
            LastSaveError = null;
            // Captured now because the background task may finish after the close scope is gone;
            // the flag still suppresses the error alert for close-driven saves.
            bool requestedByClose = EditorCloseScope.Current != null;
            try
            {
                TextDocument document = EditorController.QueryEditor.Document;
                // The snapshot fixes what is written even if the user keeps typing. Its Version is
                // later compared with the document's to decide whether the tab is clean.
                ITextSource snapshot = document.CreateSnapshot();
                UTF8Encoding encoding = new UTF8Encoding(false);
                // The direct write happens only outside a close scope and below the size
                // threshold. Saves made during a close always take the background path, whatever
                // their size.
                if (EditorCloseScope.Current == null && !ShouldSaveInBackground(document.TextLength, encoding))
                {
                    EditorTextFileWriter.WriteAtomic(path, writer => snapshot.WriteTextTo(writer), encoding);
                    return CompleteFileSave(path, saveAs, document, snapshot.Version);
                }

                CancellationTokenSource cancellation = new CancellationTokenSource();
                // The new generation makes any older background save fail IsCurrentContentSave.
                // Clearing the watcher flag means only changes seen during this save are replayed
                // afterward.
                long generation = Interlocked.Increment(ref ContentSaveGeneration);
                ContentSaveCancellation = cancellation;
                Interlocked.Exchange(ref WatcherChangedDuringFileOperation, 0);
                // Called after ContentSaveCancellation is set, so IsContentSaving already reads
                // true.
                SetContentSavingState();
                ContentSaveTask = SaveFileInBackgroundAsync(path, saveAs, document, snapshot, encoding, generation, cancellation, requestedByClose);
                return false;
            }
            catch (Exception ex)
            {
                // Synchronous failures, including those raised while starting the background task,
                // are reported here.
                ReportSaveFailure(ex, requestedByClose);
                return false;
            }
        }

        /// <summary>
        /// Records the failure for RecoverFailedSaveForClose, which shows LastSaveError in its own
        /// dialog. That is why the alert is skipped for close-driven saves.
        /// </summary>
        private void ReportSaveFailure(Exception ex, bool requestedByClose)
        {
            ContentSaveFailed = true;
            LastSaveError = ex.Message;
            AppDelegate.Logger("Save SQL file error: " + ex.Message);
            if (!requestedByClose)
            {
                Alert.ShowInMain(ex.Message, Localizer.Localized("Error"));
            }
        }

        /// <summary>
        /// Returns true when the close may proceed. A tab with no file or no unsaved edits passes
        /// at once.
        /// </summary>
        internal bool RecoverFailedSaveForClose()
        {
            if (EditedQuery == null || !IsQueryEdited())
            {
                return true;
            }

            // Ask only when a close actually needs recovery, after preceding tabs have saved or
            // been discarded truthfully. The command may return while this task still owns its
            // snapshot, so the dialog's Esc/X result still gives this tab a veto until that exact
            // task resolves; otherwise a doomed Save As can complete after the app already closed.
            MessageBoxResult result = Alert.Show(
                LastSaveError ?? "",
                Localizer.Localized("Error"),
                new AlertOption(
                    owner: Window.GetWindow(this),
                    buttonType: MessageBoxButton.YesNoCancel,
                    okTitle: Localizer.Localized("Ok"),
                    noTitle: Localizer.Localized("Close_file"),
                    cancelTitle: Localizer.Localized("Save_as_dots"),
                    alertWidth: 500));
            // The Cancel button is labelled Save As, and the tab may close if that dialog saved or
            // a background save is now running. No is labelled Close file and discards the edits.
            // OK, Esc or X returns false, which vetoes the close.
            switch (result)
            {
                case MessageBoxResult.Cancel:
                    return ShowSaveAsDialog() || IsContentSaving;
                case MessageBoxResult.No:
                    DiscardQueryChangesForClose();
                    ContentSaveFailed = false;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Runs the atomic write on the thread pool and applies the result only if this save is
        /// still current. Cancellation ends silently. Other errors are reported only while still
        /// current, so a superseded save cannot overwrite the newer save's status.
        /// </summary>
        private async Task SaveFileInBackgroundAsync(
            string path,
            bool saveAs,
            TextDocument document,
            ITextSource snapshot,
            Encoding encoding,
            long generation,
            CancellationTokenSource cancellation,
            bool requestedByClose)
        {
            // A new lease object is registered with the memory reclaimer for the duration of the
            // write and released in finally.
            object memoryLease = AcquireBackgroundSnapshotLease();
            try
            {
                // The condition handed to the writer is true only while this save is uncancelled,
                // still the newest generation, and the tab is not being removed.
                bool saved = await Task.Run(() => EditorTextFileWriter.WriteAtomic(
                    path,
                    writer => WriteSnapshotTo(writer, snapshot, cancellation.Token),
                    encoding,
                    () => !cancellation.IsCancellationRequested
                        && generation == Volatile.Read(ref ContentSaveGeneration)
                        && Volatile.Read(ref RemovalCleanupState) == 0,
                    cancellation.Token), cancellation.Token);
                // A write that returned false, or that was superseded while it ran, leaves the
                // editor state untouched.
                if (!saved || !IsCurrentContentSave(generation, cancellation))
                {
                    return;
                }
                CompleteFileSave(path, saveAs, document, snapshot.Version);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                if (IsCurrentContentSave(generation, cancellation))
                {
                    ReportSaveFailure(ex, requestedByClose);
                }
            }
            finally
            {
                // Only the current task owns the superseding signal and its cancellation source.
                // Clearing after an early close releases every later retry kept alive by a
                // linked token and makes the app's final pending-save wait truthful.
                bool ownsSignal = Interlocked.CompareExchange(ref ContentSaveCancellation, null, cancellation) == cancellation;
                // Only the owner clears ContentSaveTask, so a newer save's task reference is kept.
                if (ownsSignal)
                {
                    ContentSaveTask = null;
                }
                // This lock pairs with the one in CancelPendingContentSave so Cancel and Dispose
                // never interleave. A Dispose that wins is absorbed there by the
                // ObjectDisposedException catch.
                lock (cancellation)
                {
                    cancellation.Dispose();
                }
                ReleaseBackgroundSnapshotLease(memoryLease);
                if (ownsSignal && Volatile.Read(ref RemovalCleanupState) == 0)
                {
                    // The owner cleared ContentSaveCancellation above, so IsContentSaving now
                    // reads false.
                    SetContentSavingState();
                    // Drain only the one-slot signal depth that collapsed while this owned save
                    // ran. Do not start a forced reload from stopped/disposed tab resources.
                    if (Interlocked.Exchange(ref WatcherChangedDuringFileOperation, 0) != 0)
                    {
                        // Passing the current Watcher as sender satisfies WatcherReceiveChanges'
                        // check that events come from the active watcher.
                        DirectoryWatcher changedDuringSave = Watcher;
                        if (changedDuringSave != null)
                        {
                            WatcherReceiveChanges(changedDuringSave, EventArgs.Empty);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns false without changes if removal has begun or the editor's document was replaced
        /// while the save ran. The stamp is captured right after the write, so the watcher event
        /// from this write matches LastKnownDiskVersion and is ignored.
        /// </summary>
        private bool CompleteFileSave(
            string path,
            bool saveAs,
            TextDocument document,
            ITextSourceVersion savedVersion)
        {
            if (Volatile.Read(ref RemovalCleanupState) != 0 || !ReferenceEquals(EditorController.QueryEditor.Document, document))
            {
                return false;
            }
            FileVersionStamp diskVersion = FileVersionStamp.Capture(path);
            // Save As rebinds the tab to a new Query built from the written file's metadata and
            // starts fold state fresh for that path.
            if (saveAs)
            {
                StopWatcher();
                EditedQuery = new Query(System.IO.Path.GetFileNameWithoutExtension(path), path, "")
                {
                    DisplayName = System.IO.Path.GetFileName(path),
                    CreatedDate = System.IO.File.GetCreationTime(path),
                    ModifiedDate = System.IO.File.GetLastWriteTime(path),
                    FolderName = System.IO.Path.GetDirectoryName(path)
                };
                UnboundLoadSourcePath = null;
                EditorController.BindSqlFoldState(path, null);
            }
            LastKnownDiskVersion = diskVersion;
            DiskChangePending = false;
            EditedQueryContentReady = true;
            // If the user typed during a background write, the document's Version differs from the
            // snapshot's. For example, a save taken at version V1 followed by one keystroke leaves
            // V2, so the marker is discarded and the tab stays dirty.
            bool retainsSavedVersion = ReferenceEquals(document.Version, savedVersion);
            if (retainsSavedVersion)
            {
                document.UndoStack.MarkAsOriginalFile();
            }
            else
            {
                document.UndoStack.DiscardOriginalFileMarker();
            }
            EditorController.QueryEditor.IsModified = !retainsSavedVersion;
            IsEdited = !retainsSavedVersion;
            TitleUpdatedEvent?.Invoke(this, null);
            // StartWatcher needs EditedQueryContentReady, which is set just above.
            StartWatcher();
            return true;
        }

        /// <summary>
        /// Any newer save, a cancellation, a cleared signal, or the start of removal makes an
        /// in-flight save stale.
        /// </summary>
        private bool IsCurrentContentSave(long generation, CancellationTokenSource cancellation)
        {
            return Volatile.Read(ref RemovalCleanupState) == 0
                && generation == Volatile.Read(ref ContentSaveGeneration)
                && ReferenceEquals(Volatile.Read(ref ContentSaveCancellation), cancellation)
                && !cancellation.IsCancellationRequested;
        }

        /// <summary>
        /// Checks the character count first, then the encoder's worst-case byte count. For UTF-8
        /// that worst case is (n+1)*3, so 1,000,000 characters count as 3,000,003 bytes. An
        /// overflowing count throws ArgumentOutOfRangeException and is treated as large.
        /// </summary>
        private static bool ShouldSaveInBackground(int textLength, Encoding encoding)
        {
            if (textLength >= BackgroundFileLoadThresholdBytes)
            {
                return true;
            }
            try
            {
                return encoding.GetMaxByteCount(textLength) >= BackgroundFileLoadThresholdBytes;
            }
            catch (ArgumentOutOfRangeException)
            {
                return true;
            }
        }

        /// <summary>
        /// The bumped generation fails the running save's checks, and swapping the cancellation
        /// source to null makes IsContentSaving false at once. The superseded task then loses its
        /// CompareExchange, so it will not replay watcher changes or clear a newer save's task.
        /// </summary>
        private void CancelPendingContentSave()
        {
            Interlocked.Increment(ref ContentSaveGeneration);
            ContentSaveTask = null;
            // Selection/close/rename are newer intents than a pending save. Keep the
            // OS lease only until the blocked write exits; UNC/OneDrive disk latency
            // must not pin the originally-open tab forever.
            CancellationTokenSource previous = Interlocked.Exchange(ref ContentSaveCancellation, null);
            if (previous != null)
            {
                lock (previous)
                {
                    try
                    {
                        previous.Cancel();
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                }
            }
            SetContentSavingState();
        }

        /// <summary>
        /// Rope snapshots write directly with the token. Other sources are copied through a reader
        /// in fixed-size chunks, with a cancellation check before each chunk and once at the end,
        /// so a cancel during the last chunk still throws.
        /// </summary>
        private static void WriteSnapshotTo(TextWriter writer, ITextSource snapshot, CancellationToken cancellationToken)
        {
            if (snapshot is RopeTextSource rope)
            {
                rope.WriteTextTo(writer, cancellationToken);
                return;
            }
            char[] buffer = new char[BackgroundSnapshotFallbackBufferCharacters];
            using (TextReader reader = snapshot.CreateReader())
            {
                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    int count = reader.Read(buffer, 0, buffer.Length);
                    if (count <= 0)
                    {
                        break;
                    }
                    writer.Write(buffer, 0, count);
                }
            }
            cancellationToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// A fresh object serves as the key, so each background save registers and later releases
        /// its own entry.
        /// </summary>
        private static object AcquireBackgroundSnapshotLease()
        {
            object lease = new object();
            LargeDocumentMemoryReclaimer.SetLargeDocumentActive(lease, true, allowsLowMemoryDecommit: false, estimatedBytes: 0L);
            return lease;
        }

        private static void ReleaseBackgroundSnapshotLease(object memoryLease)
        {
            LargeDocumentMemoryReclaimer.TransitionLargeDocument(memoryLease, false, 0, 1, null, false, 0L);
        }

        /// <summary>
        /// Derived from the cancellation field rather than the task, so it turns false as soon as a
        /// cancel or the owning task clears the field.
        /// </summary>
        private bool IsContentSaving
        {
            get { return Volatile.Read(ref ContentSaveCancellation) != null; }
        }

        /// <summary>
        /// An I/O or access error counts as "not current", which makes the callers reload or prompt
        /// instead of ignoring the event.
        /// </summary>
        private static bool IsCurrentDiskVersion(string path, FileVersionStamp expectedVersion)
        {
            try
            {
                return expectedVersion.Equals(FileVersionStamp.Capture(path));
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }



        /// <summary>
        /// Event-handler form; the clean/dirty result is dropped.
        /// </summary>
        public void SaveEditedQuery(object sender, EventArgs e)
        {
            SaveEditedQuery();
        }

        /// <summary>
        /// Detaching first prevents a double subscription. The immediate handler call hooks the
        /// current document's undo stack and syncs IsEdited with it.
        /// </summary>
        private void AttachQueryDirtyTracking()
        {
            DetachQueryDirtyTracking();
            if (Volatile.Read(ref RemovalCleanupState) != 0)
            {
                return;
            }
            EditorController.QueryEditor.DocumentChanged += QueryEditorDocumentChanged;
            QueryEditorDocumentChanged(this, EventArgs.Empty);
        }

        private void DetachQueryDirtyTracking()
        {
            EditorController.QueryEditor.DocumentChanged -= QueryEditorDocumentChanged;
            if (TrackedQueryUndoStack != null)
            {
                TrackedQueryUndoStack.PropertyChanged -= QueryUndoStackPropertyChanged;
                TrackedQueryUndoStack = null;
            }
        }

        /// <summary>
        /// Runs when the editor gets a new document. It moves the property subscription from the
        /// old undo stack to the new one so the old stack can no longer change IsEdited.
        /// </summary>
        private void QueryEditorDocumentChanged(object sender, EventArgs e)
        {
            if (TrackedQueryUndoStack != null)
            {
                TrackedQueryUndoStack.PropertyChanged -= QueryUndoStackPropertyChanged;
            }
            TrackedQueryUndoStack = EditorController.QueryEditor.Document?.UndoStack;
            if (TrackedQueryUndoStack != null)
            {
                TrackedQueryUndoStack.PropertyChanged += QueryUndoStackPropertyChanged;
            }
            UpdateQueryDirtyState();
        }

        private void QueryUndoStackPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only IsOriginalFile changes from the currently tracked stack affect the dirty state.
            if (e.PropertyName == nameof(UndoStack.IsOriginalFile) && ReferenceEquals(sender, TrackedQueryUndoStack))
            {
                UpdateQueryDirtyState();
            }
        }

        /// <summary>
        /// IsEdited mirrors the negation of IsOriginalFile, and the title event fires only when
        /// that value actually flips.
        /// </summary>
        private void UpdateQueryDirtyState()
        {
            if (EditedQuery == null || TrackedQueryUndoStack == null || Volatile.Read(ref RemovalCleanupState) != 0)
            {
                return;
            }
            bool edited = !TrackedQueryUndoStack.IsOriginalFile;
            if (IsEdited != edited)
            {
                IsEdited = edited;
                TitleUpdatedEvent?.Invoke(this, null);
            }
        }

        public bool IsQueryEdited()
        {
            // A tab with no bound file never counts as edited, even when it holds text.
            if (EditedQuery == null) return false;
            return IsEdited;
        }

        /// <summary>
        /// A list tab adds every entry in its ResultSource, a single result tab adds one, and other
        /// items add nothing. A list tab with 3 entries plus two single tabs gives 5.
        /// </summary>
        private int GetQueryResultCount()
        {
            int count = 0;
            foreach (var item in tabControl.Items)
            {
                if (item is QueryResultListTab listTab)
                {
                    count += listTab.ResultList.ResultSource.Count;
                }
                else if (item is QueryResultTab)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// When the controller has no item, a placeholder named untitled_name_{index} stands in for
        /// it.
        /// </summary>
        private static ResultData CreateResultData(int index, ResultController controller, DatabaseInterface database)
        {
            return new ResultData(
                index,
                controller.Item ?? new SQLItem("", "", string.Format("untitled_name_{0}", index), "table", database),
                controller.TableData.ResRows,
                controller.TableData.ResColumns);
        }

        /// <summary>
        /// Numbers results from 1 across the tabs in order, expanding list tabs in place; list
        /// children that are not QueryResultTreeItem use no number. A single tab followed by a list
        /// with two tree items yields 1, 2, 3. Returns an empty list when no database is set.
        /// </summary>
        private List<ResultData> GetResultData()
        {
            List<ResultData> results = new List<ResultData>();
            DatabaseInterface database = DatabaseSv.database;
            if (database == null) return results;

            int index = 0;

            foreach (var item in tabControl.Items)
            {
                if (item is QueryResultListTab listTab)
                {
                    foreach (var child in listTab.ResultList.ResultSource)
                    {
                        if (child is QueryResultTreeItem treeItem)
                        {
                            index++;
                            results.Add(CreateResultData(index, treeItem.ResultController, database));
                        }
                    }
                    continue;
                }

                if (item is QueryResultTab singleTab)
                {
                    index++;
                    results.Add(CreateResultData(index, singleTab.ResultController, database));
                }
            }

            return results;
        }

        private void ExportAllResults(object sender, EventArgs e)
        {
            List<ResultData> results = GetResultData();
            var window = new ExportMultipleResultsWindow(DatabaseSv, results)
            {
                Owner = Window.GetWindow(this)
            };
            // Both the export window and its progress bar are owned by this control's window
            // before the modal dialog opens.
            window.ProgressBar.Owner = Window.GetWindow(this);
            window.ShowDialog();
        }

        /// <summary>
        /// Stopping first keeps at most one watcher per tab. Nothing is watched until content is
        /// ready and the file exists. Errors are only logged, and the tab then runs without a
        /// watcher.
        /// </summary>
        private void StartWatcher()
        {
            StopWatcher();
            if (Volatile.Read(ref RemovalCleanupState) != 0 || EditedQuery == null || !EditedQueryContentReady) return;
            try
            {
                string directory = System.IO.Path.GetDirectoryName(EditedQuery.FilePath);
                string filename = System.IO.Path.GetFileName(EditedQuery.FilePath);
                if (!System.IO.File.Exists(EditedQuery.FilePath) || string.IsNullOrEmpty(directory) || string.IsNullOrEmpty(filename))
                {
                    return;
                }
                DirectoryWatcher created = new DirectoryWatcher(directory, filename, NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime);
                created.OnChanged += WatcherReceiveChanges;
                // If removal began while the watcher was being built, it is closed at once instead
                // of stored, so it cannot outlive the tab.
                if (Volatile.Read(ref RemovalCleanupState) != 0)
                {
                    created.OnChanged -= WatcherReceiveChanges;
                    created.Close();
                }
                else
                {
                    Watcher = created;
                }
            }
            catch (Exception ex)
            {
                AppDelegate.Logger("Query file watcher error: " + ex.Message);
            }
        }

        private void StopWatcher()
        {
            if (Watcher != null)
            {
                // Ensure any deferred watcher notification cannot fire after the tab
                // has been replaced or closed.
                DirectoryWatcher stoppingWatcher = Interlocked.Exchange(ref Watcher, null);
                if (stoppingWatcher != null)
                {
                    stoppingWatcher.OnChanged -= WatcherReceiveChanges;
                    stoppingWatcher.Close();
                }
            }
        }

        private void WatcherReceiveChanges(object sender, EventArgs e)
        {
            // Events from a watcher that has since been replaced or stopped fail the sender check
            // and are dropped.
            if (Volatile.Read(ref RemovalCleanupState) != 0 || !ReferenceEquals(sender, Watcher))
            {
                return;
            }
            if (IsContentSaving || IsContentLoading)
            {
                // One flag slot records changes seen during a save or load; several events
                // collapse into a single replay from the save's finally block.
                Interlocked.Exchange(ref WatcherChangedDuringFileOperation, 1);
                return;
            }
            Query current = EditedQuery;
            if (current != null)
            {
                // CustomTabs' timer-driven save, UTF-8-BOM rewrite, and rename all write
                // this same path. Do not prompt to reload content we just saved.
                if (LastKnownDiskVersion is FileVersionStamp expected
                    && IsCurrentDiskVersion(current.FilePath, expected))
                {
                    return;
                }
                // Unsaved edits get a prompt, while a clean tab reloads silently.
                if (IsEdited)
                {
                    RequestDiskChangePrompt();
                }
                else
                {
                    LoadContentFromPath(current.FilePath);
                }
            }
        }

        private void RequestDiskChangePrompt()
        {
            // The pending flag keeps the request alive while the tab is hidden;
            // CustomQueryVisibleChanged reschedules it when the tab becomes visible.
            DiskChangePending = true;
            ScheduleDiskChangePrompt();
        }

        private void ScheduleDiskChangePrompt()
        {
            if (!DiskChangePending || !IsVisible)
            {
                return;
            }
            // The watcher's own delay runs on a background task; wait for the
            // document load, GPU/Data tab setup, and window activation to settle.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(ShowDiskChangePromptIfPending));
        }

        private void CustomQueryVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ScheduleDiskChangePrompt();
        }

        private void ShowDiskChangePromptIfPending()
        {
            // DiskChangePromptShowing stops a second prompt from opening through re-entrant
            // dispatcher work while the modal dialog is up.
            if (!DiskChangePending || DiskChangePromptShowing || !IsVisible || Volatile.Read(ref RemovalCleanupState) != 0
                || !(EditedQuery is Query current))
            {
                return;
            }
            // A query can race the save dialog's close. Leave the prompt pending;
            // the scoped save will request it again on completion or failure.
            if (IsContentSaving || IsContentLoading) return;
            if (WaitForSavedQueryCloseQuestion()) return;
            DiskChangePending = false;
            // If the edits were saved or undone in the meantime, the tab reloads without asking.
            if (!IsEdited)
            {
                LoadContentFromPath(current.FilePath);
                return;
            }
            // A stamp that matches again, such as after a save completed during the delay, needs
            // no prompt.
            if (LastKnownDiskVersion is FileVersionStamp changedAgainDuringPromptDelay
                && IsCurrentDiskVersion(current.FilePath, changedAgainDuringPromptDelay))
            {
                return;
            }
            DiskChangePromptShowing = true;
            MessageBoxResult result;
            try
            {
                result = Alert.Show(
                string.Format(Localizer.Localized("File_changed_on_disk_options"), System.IO.Path.GetFileName(current.FilePath)),
                Localizer.Localized("Warning"),
                new AlertOption(
                Window.GetWindow(this),
                null,
                MessageBoxButton.YesNoCancel,
                Localizer.Localized("Load_from_disk"),
                150,
                okTitle: Localizer.Localized("Ignore"),
                noTitle: Localizer.Localized("Override"),
                alertWidth: 580));
            }
            finally
            {
                DiskChangePromptShowing = false;
            }
            // Cancel is labelled Load from disk and reloads. No is labelled Override and writes
            // the editor text over the file.
            switch (result)
            {
                case MessageBoxResult.Cancel:
                    LoadContentFromPath(current.FilePath);
                    break;
                case MessageBoxResult.No:
                    SaveEditedQuery();
                    break;
                default:
                    // Ignore suppresses this disk event. When another app changes the file
                    // again, FileSystemWatcher delivers a new version and prompts again.
                    try
                    {
                        LastKnownDiskVersion = FileVersionStamp.Capture(current.FilePath);
                    }
                    catch (IOException)
                    {
                        LastKnownDiskVersion = null;
                    }
                    break;
            }

            // Rescheduling shows any prompt that a new disk event requested while this dialog was
            // open.
            ScheduleDiskChangePrompt();
        }

        /// <summary>
        /// Makes up to two attempts, each capturing the stamp before and after reading; equal
        /// stamps mean the file did not change mid-read. Two mismatches throw
        /// FileChangedDuringLoadException. A file at or above the threshold throws
        /// FileRequiresBackgroundLoadException, which LoadContentFromPath turns into a background
        /// load.
        /// </summary>
        private static LoadedFileText ReadStableTextFile(string path)
        {
            for (int attempt = 0; attempt < 2; attempt++)
            {
                FileVersionStamp before = FileVersionStamp.Capture(path);
                string text;
                Encoding encoding;
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (StreamReader reader = FileReader.OpenStream(stream, Encoding.UTF8))
                {
                    long openedLength = stream.Length;
                    if (openedLength >= BackgroundFileLoadThresholdBytes)
                    {
                        throw new FileRequiresBackgroundLoadException(openedLength);
                    }
                    text = ReadBoundedSmallText(reader, openedLength);
                    encoding = reader.CurrentEncoding;
                }

                FileVersionStamp after = FileVersionStamp.Capture(path);
                if (before.Equals(after))
                {
                    return new LoadedFileText(text, encoding, after);
                }
            }
            throw new FileChangedDuringLoadException(path);
        }

        private static string ReadBoundedSmallText(StreamReader reader, long openedLength)
        {
            // A same-size rewrite can occur after the initial Length gate but before our
            // ReadToEnd. Chunking lets an implausible expansion fall back to the large-file
            // editor after a bounded number of characters rather than materializing first.
            StringBuilder result = new StringBuilder((int)Math.Min(openedLength, 64 * 1024));
            // The builder starts at no more than 64K characters, and text is read 8192 characters
            // at a time.
            char[] chunk = new char[8192];
            while (true)
            {
                int read = reader.Read(chunk, 0, chunk.Length);
                if (read <= 0)
                {
                    return result.ToString();
                }
                // Both the current stream length and the collected characters are checked. If the
                // buffer holds threshold minus 100 characters and a read returns 8192, the
                // exception fires before appending.
                long currentLength = reader.BaseStream.Length;
                if (currentLength >= BackgroundFileLoadThresholdBytes
                    || result.Length + (long)read >= BackgroundFileLoadThresholdBytes)
                {
                    throw new FileRequiresBackgroundLoadException(Math.Max(openedLength, currentLength));
                }
                result.Append(chunk, 0, read);
            }
        }

        /// <summary>
        /// Builds a TextDocument off the UI thread with progress callbacks and checks the stamp
        /// once, without retrying. The final counts are read before SetOwnerThread(null) releases
        /// the document's thread ownership.
        /// </summary>
        private static LoadedFileDocument ReadStableDocumentFile(
            string path,
            CancellationToken cancellationToken,
            Action<int, int> materializedContentChanged,
            object lifetimeSentinel,
            Action<int> reportProgress)
        {
            FileVersionStamp before = FileVersionStamp.Capture(path);
            TextDocument document;
            Encoding encoding;
            long fileLength;
            int lastPercent;
            Stopwatch progressClock;
            using (StreamReader reader = FileReader.OpenFile(path, Encoding.UTF8, cancellationToken))
            {
                fileLength = reader.BaseStream.Length;
                lastPercent = 0;
                progressClock = Stopwatch.StartNew();
                document = new TextDocument(
                    reader,
                    cancellationToken,
                    (characters, lines) =>
                    {
                        materializedContentChanged(characters, lines);
                        // Progress comes from the stream position and is capped at 99; an empty
                        // file stays at 0. At 50 MB read of 200 MB the value is 25.
                        int percent = fileLength == 0 ? 0 : (int)Math.Min(99d, 100d * reader.BaseStream.Position / fileLength);
                        // Reports only rising values, and only when 99 is reached or at least 100
                        // ms have passed since the last report.
                        if (percent > lastPercent && (percent == 99 || progressClock.ElapsedMilliseconds >= 100))
                        {
                            lastPercent = percent;
                            progressClock.Restart();
                            reportProgress(percent);
                        }
                    },
                    lifetimeSentinel,
                    leaveLoadingDispatcherState: true);
                cancellationToken.ThrowIfCancellationRequested();
                // StreamReader may defer decoder detection until the first Read; its result
                // still reports the definitive BOM or app-wide fallback encoding.
                encoding = reader.CurrentEncoding;
            }
            FileVersionStamp after = FileVersionStamp.Capture(path);
            if (!before.Equals(after))
            {
                throw new FileChangedDuringLoadException(path);
            }
            int finalCharacters = document.TextLength;
            int finalLines = document.LineCount;
            document.SetOwnerThread(null);
            return new LoadedFileDocument(document, encoding, after, finalCharacters, finalLines);
        }

        /// <summary>
        /// Characters go in the high 32 bits and lines in the low 32, with characters floored at 0
        /// and lines at 1. 10 characters and 3 lines pack to 42949672963, and the unpack methods
        /// return 10 and 3.
        /// </summary>
        private static long PackDocumentFootprint(int characters, int lines)
        {
            return ((long)(uint)Math.Max(0, characters) << 32) | (uint)Math.Max(1, lines);
        }

        private static int UnpackDocumentCharacters(long footprint)
        {
            return (int)(uint)(footprint >> 32);
        }

        private static int UnpackDocumentLines(long footprint)
        {
            return (int)(uint)footprint;
        }

        /// <summary>
        /// Cancels pending preparation, saves and loads first so in-flight work cannot overwrite
        /// the new content. A missing file returns silently and keeps the current text. Large or
        /// online-only files load in the background. Read errors are shown through
        /// CloudFiles.DescribeReadError.
        /// </summary>
        void LoadContentFromPath(string path, bool replaceBufferOnly = false)
        {
            CancelLargePreparation();
            CancelPendingContentSave();
            CancelPendingContentLoad(false);
            if (!System.IO.File.Exists(path))
            {
                return;
            }
            // A buffer-only replace puts the cursor at 0; otherwise the current selection start is
            // restored.
            int cursorPosition = replaceBufferOnly ? 0 : EditorController.QueryEditor.SelectionStart;
            try
            {
                FileInfo stableInfo = new FileInfo(path);
                if (stableInfo.Length >= BackgroundFileLoadThresholdBytes
                    || MelsaVel.Source.Service.CloudFiles.IsOnlineOnly(stableInfo.Attributes))
                {
                    BeginBackgroundFileLoad(path, cursorPosition, replaceBufferOnly);
                    return;
                }

                LoadedFileText loaded = ReadStableTextFile(path);
                // Dirty tracking is detached during SetText so the text swap cannot flip IsEdited.
                // Reattaching in finally resubscribes and resyncs IsEdited even if completion
                // throws.
                DetachQueryDirtyTracking();
                try
                {
                    EditorController.SetText(loaded.Text);
                    EditorController.QueryEditor.Encoding = loaded.Encoding;
                    CompleteLoadedContent(cursorPosition, loaded.Text.Length, path, loaded.Version, replaceBufferOnly);
                }
                finally
                {
                    AttachQueryDirtyTracking();
                }
                SetContentLoadingState(false);
            }
            catch (FileRequiresBackgroundLoadException)
            {
                // The file grew after the stat or double-read. Do not construct a second
                // owned document on the UI thread for that same large path.
                BeginBackgroundFileLoad(path, cursorPosition, replaceBufferOnly);
            }
            catch (Exception ex)
            {
                Alert.ShowInMain(
                    MelsaVel.Source.Service.CloudFiles.DescribeReadError(path, ex),
                    Localizer.Localized("Error"));
            }
        }

        /// <summary>
        /// Creates a fresh generation and cancellation source, resets progress, and keeps the
        /// status hidden until RevealContentLoadStatusAfterDelayAsync shows it. Both tasks are
        /// started without being awaited, and each receives that generation and cancellation
        /// source.
        /// </summary>
        private void BeginBackgroundFileLoad(string path, int cursorPosition, bool replaceBufferOnly)
        {
            CancellationTokenSource cancellation = new CancellationTokenSource();
            long generation = Interlocked.Increment(ref ContentLoadGeneration);
            ContentLoadCancellation = cancellation;
            ContentLoadPercent = 0;
            ContentLoadStatusVisible = false;
            SetContentLoadingState(true);
            RevealContentLoadStatusAfterDelayAsync(generation, cancellation);
            LoadDocumentInBackgroundAsync(path, cursorPosition, replaceBufferOnly, generation, cancellation);
        }
    }
}
