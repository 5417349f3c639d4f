/*
 * Keeps a JSON list of finished notifications on disk, tracks database transfers, and supplies a
 * few small helpers for export and WPF. NotificationStore queues Put and Remove calls under one
 * lock and arms a one-shot timer. When the timer fires, one background loop merges each queued
 * batch into the file while holding a machine-wide named mutex. TransferOperation registers each
 * transfer in a static active list and opens a notification card for it. Moving a transfer to the
 * background can hand its running work to a separate connection; a static event wakes code waiting
 * for a connection to become free.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using MelsaVel.Libraries;
using MelsaVel.Source.Drivers.SQL;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Windows;
using MelsaVel.Source.Windows.Workspace;
using MelsaVel.Source.Windows.Workspace.Control;

namespace MelsaVel.Source.Service
{
    internal sealed class NotificationStore
    {
        /// <summary>
        /// Guards puts, removals, writerRunning, writerTask and every timer change, so the queue
        /// and writer state always change together.
        /// </summary>
        private readonly object sync = new();
        private readonly string path = Path.Combine(Constants.HomePath, "Data", "Notifications.json");
        /// <summary>
        /// One-shot debounce timer: each Change call restarts the countdown, and its period stays
        /// infinite.
        /// </summary>
        private readonly System.Threading.Timer saveTimer;
        private bool writerRunning;
        /// <summary>
        /// Pending changes keyed by notification id; the last Put for an id wins. Put and Remove
        /// each clear the id from the other collection, so an id is never in both.
        /// </summary>
        private readonly Dictionary<string, NotificationRecord> puts = [];
        private readonly HashSet<string> removals = [];
        /// <summary>
        /// Named mutex shared by every process on the machine, so two running instances cannot
        /// interleave their read-merge-write of the same JSON file.
        /// </summary>
        private readonly Mutex fileMutex = new(false, "MelsaVelNotificationsFileMutex");
        private const string FileMutexName = "MelsaVelNotificationsFileMutex";
        private Task writerTask = Task.CompletedTask;
        private const int SaveDebounceMilliseconds = 750;
        private const int SaveRetryMilliseconds = 2000;
        /// <summary>
        /// Enums are stored as names, and property names match regardless of case when read back.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions =
            new()
            {
                Converters = { new JsonStringEnumConverter() },
                PropertyNameCaseInsensitive = true,
                WriteIndented = true,
            };

        internal NotificationStore()
        {
            // The timer starts disarmed; only Put, Remove and the writer's cleanup arm it.
            saveTimer = new((_) =>
            {
                QueueWriter();
            }, null, Timeout.Infinite, Timeout.Infinite);
        }

        internal IEnumerable<NotificationRecord> Load()
        {
            // An unreadable file (null) loads as an empty list. Queued changes not yet written are
            // not included.
            var values = Read(out _) ?? [];
            // Newest completions come first.
            return values.Values.OrderByDescending(record => record.CompletedAt);
        }

        /// <summary>
        /// Cancels any queued removal of the same id, then restarts the 750 ms debounce. A burst of
        /// Put calls therefore produces a single write 750 ms after the last one.
        /// </summary>
        internal void Put(NotificationRecord record)
        {
            lock (sync)
            {
                removals.Remove(record.Id);
                puts[record.Id] = record;
                saveTimer.Change(SaveDebounceMilliseconds, Timeout.Infinite);
            }
        }

        internal void Remove(IEnumerable<string> ids)
        {
            lock (sync)
            {
                // An id queued for Put is dropped and replaced by a removal, so a later flush
                // deletes it from the file even if an earlier write had saved it.
                foreach (var id in ids)
                {
                    puts.Remove(id);
                    removals.Add(id);
                }
                saveTimer.Change(SaveDebounceMilliseconds, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Starts the writer at once instead of waiting for the timer. If the timeout passes, Wait
        /// returns false and shutdown continues anyway; errors are only logged.
        /// </summary>
        internal void FlushOnShutdown(TimeSpan timeout)
        {
            try
            {
                QueueWriter().Wait(timeout);
            }
            catch (Exception ex)
            {
                AppDelegate.LogFile("Flush notifications error: " + ex.Message);
            }
        }

        private Task QueueWriter()
        {
            lock (sync)
            {
                // Disarms the timer so it cannot start a second writer for changes this call
                // already covers.
                saveTimer.Change(Timeout.Infinite, Timeout.Infinite);
                // The running loop keeps draining the queue until it is empty, so changes queued
                // now are picked up without a new task.
                if (writerRunning)
                {
                    return writerTask;
                }
                if (puts.Count == 0 && removals.Count == 0)
                {
                    return Task.CompletedTask;
                }
                writerRunning = true;
                writerTask = Task.Run(WriteLoop);
                return writerTask;
            }
        }

        /// <summary>
        /// Each pass takes the whole queue as a batch and clears it under the lock, then writes
        /// outside the lock, so Put and Remove never wait on disk I/O.
        /// </summary>
        private void WriteLoop()
        {
            var succeeded = false;
            try
            {
                while (true)
                {
                    Dictionary<string, NotificationRecord> changed;
                    HashSet<string> removed;
                    lock (sync)
                    {
                        if (puts.Count == 0 && removals.Count == 0)
                        {
                            return;
                        }
                        changed = new(puts);
                        removed = new(removals);
                        puts.Clear();
                        removals.Clear();
                    }

                    if (TryWrite(changed, removed))
                    {
                        // After a successful write, loops again for changes that arrived during
                        // the write; it exits through the empty check above.
                        continue;
                    }

                    // Puts a failed batch back without overwriting newer intent. Example: the
                    // batch held Put(A), and Remove(A) was called mid-write. A is now in removals,
                    // so the old record is not requeued.
                    lock (sync)
                    {
                        foreach (var pair in changed)
                        {
                            if (!puts.ContainsKey(pair.Key) && !removals.Contains(pair.Key))
                            {
                                puts[pair.Key] = pair.Value;
                            }
                        }
                        foreach (var id in removed)
                        {
                            if (!puts.ContainsKey(id))
                            {
                                removals.Add(id);
                            }
                        }
                    }
                    // This flag makes the cleanup below reschedule the requeued batch after the
                    // 2000 ms retry delay rather than the 750 ms debounce.
                    succeeded = true;
                    return;
                }
            }
            finally
            {
                lock (sync)
                {
                    writerRunning = false;
                    // Anything still queued, whether requeued or arriving after the last empty
                    // check, gets the timer rearmed so it is written later.
                    if (puts.Count > 0 || removals.Count > 0)
                    {
                        saveTimer.Change(
                            succeeded ? SaveRetryMilliseconds : SaveDebounceMilliseconds,
                            Timeout.Infinite);
                    }
                }
            }
        }

        private bool TryWrite(
            Dictionary<string, NotificationRecord> changed, HashSet<string> removed)
        {
            var acquiredFileLock = false;
            try
            {
                try
                {
                    // Waits up to 2 s for the cross-process lock. Mutex ownership belongs to a
                    // thread, so this method must stay synchronous between WaitOne and
                    // ReleaseMutex.
                    acquiredFileLock = fileMutex.WaitOne(TimeSpan.FromSeconds(2), false);
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex still grants ownership to this thread; the previous owner
                    // exited without releasing it.
                    acquiredFileLock = true;
                }
                if (!acquiredFileLock)
                {
                    // Returning false makes WriteLoop requeue the batch and retry.
                    return false;
                }

                // Rereads the file under the lock so records written by another process are
                // merged, not overwritten.
                var merged = Read(out var exists);
                if (merged == null)
                {
                    AppDelegate.LogFile("Save notifications skipped: storage cannot be read.");
                    // Reports success so the batch is dropped instead of retried, and the
                    // unreadable file is left untouched.
                    return true;
                }
                // Removals apply regardless of timestamps.
                foreach (var id in removed)
                {
                    merged.Remove(id);
                }
                foreach (var pair in changed)
                {
                    // A queued record replaces the stored one only if it is at least as new.
                    // Example: the file holds UpdatedAt 10:05 and the batch holds 10:03, so the
                    // file's copy stays.
                    if (!merged.TryGetValue(pair.Key, out var current) ||
                        pair.Value.UpdatedAt >= current.UpdatedAt)
                    {
                        merged[pair.Key] = pair.Value;
                    }
                }
                // With no file and nothing to store, nothing is written, so no empty file is
                // created.
                if (!exists && merged.Count == 0)
                {
                    return true;
                }
                var snapshot = merged.Values
                    .OrderByDescending(record => record.CompletedAt)
                    .ToList();
                return TryWriteSnapshot(snapshot);
            }
            catch (Exception ex)
            {
                AppDelegate.LogFile("Save notifications error: " + ex.Message);
                return false;
            }
            finally
            {
                if (acquiredFileLock)
                {
                    try
                    {
                        // ReleaseMutex throws ApplicationException if this thread does not own the
                        // mutex; that case is ignored.
                        fileMutex.ReleaseMutex();
                    }
                    catch (ApplicationException)
                    {
                    }
                }
            }
        }

        private bool TryWriteSnapshot(List<NotificationRecord> snapshot)
        {
            // A unique temporary name per write, opened with CreateNew, means concurrent writers
            // never share a temp file.
            var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var json = JsonSerializer.Serialize(snapshot, JsonOptions);
                // WriteThrough together with Flush(true) pushes the bytes to disk before the swap
                // below.
                using (var stream = new FileStream(
                    temporaryPath, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 4096, FileOptions.WriteThrough))
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                {
                    writer.Write(json);
                    writer.Flush();
                    stream.Flush(true);
                }
                // Replacing or moving the temp file means readers see either the old JSON or the
                // complete new JSON, never a partial file.
                if (File.Exists(path))
                {
                    File.Replace(temporaryPath, path, null, true);
                }
                else
                {
                    File.Move(temporaryPath, path);
                }
                return true;
            }
            catch (Exception ex)
            {
                AppDelegate.LogFile("Save notifications error: " + ex.Message);
                return false;
            }
            finally
            {
                try
                {
                    // After a successful swap the temp file no longer exists; this only removes
                    // one left behind by a failure.
                    if (File.Exists(temporaryPath))
                    {
                        File.Delete(temporaryPath);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns an empty dictionary with exists = false when there is no file, and null when the
        /// file exists but cannot be read or parsed. TryWrite relies on that difference.
        /// </summary>
        private Dictionary<string, NotificationRecord> Read(out bool exists)
        {
            var result = new Dictionary<string, NotificationRecord>();
            exists = File.Exists(path);
            if (!exists)
            {
                return result;
            }
            try
            {
                var values = JsonSerializer.Deserialize<List<NotificationRecord>>(File.ReadAllText(path), JsonOptions) ?? [];
                foreach (var value in values)
                {
                    // Skips null entries, entries without an id, and any record still in the
                    // Running state.
                    if (value != null && !string.IsNullOrEmpty(value.Id) && value.State != AppNotificationState.Running)
                    {
                        // For duplicate ids the newest UpdatedAt wins; on a tie, the later entry
                        // in the list wins.
                        if (!result.TryGetValue(value.Id, out var current) || value.UpdatedAt >= current.UpdatedAt)
                        {
                            result[value.Id] = value;
                        }
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                AppDelegate.LogFile("Load notifications error: " + ex.Message);
                return null;
            }
        }
    }

    // Tracks a migrate/export transfer across the foreground dialog and the
    // notification center.
    internal sealed class TransferOperation
    {
        internal AppNotification Notification { get; }
        internal bool IsBackground { get; private set; }

        private readonly DatabaseService source;
        private readonly bool export;
        /// <summary>
        /// Weak reference to the source's connection object at start or after a hand-off. A
        /// background import's reload is offered only while the source still uses this same object.
        /// </summary>
        private WeakReference<object> sourceConnection;
        private readonly Action<bool> stop;
        private readonly Action<AppNotificationState, string> foregroundCompletion;
        private readonly Action<DatabaseService> handOff;
        /// <summary>
        /// When true, moving to the background opens a separate transfer connection, and HasActive
        /// treats the job as using a connection even while in the background.
        /// </summary>
        private readonly bool needsConnection;
        private readonly WeakReference<Window> owner;
        private DatabaseService worker;
        /// <summary>
        /// An int so Interlocked.Exchange can let only the first Stop call proceed.
        /// </summary>
        private int stopped;
        private volatile bool finished;
        private string outputPath = "";
        private ProgressBarWindow progress;
        private DispatcherTimer progressTimer;

        internal TransferOperation(
            DatabaseService source,
            string title,
            string detail,
            Action<bool> stop,
            string outputPath,
            bool export,
            bool folderOutput,
            bool needsConnection,
            Window owner,
            Action<DatabaseService> handOff,
            Action<AppNotificationState, string> foregroundCompletion)
        {
            this.source = source;
            this.export = export;
            this.needsConnection = needsConnection;
            this.handOff = handOff;
            this.foregroundCompletion = foregroundCompletion;
            if (owner != null)
            {
                this.owner = new WeakReference<Window>(owner);
            }
            var connection = source.DatabaseConnection();
            if (connection != null)
            {
                sourceConnection = new WeakReference<object>(connection);
            }
            this.stop = stop;
            this.outputPath = outputPath;
            // The job is listed as active before its card exists, so HasActive sees it
            // immediately. The card's stop action calls Stop(true).
            active.Add(this);
            Notification = NotificationCenter.Shared.Start(title, () => Stop(true),
                detail, !export, folderOutput, false);
        }

        internal void TrackProgress(ProgressBarWindow progress)
        {
            this.progress = progress;
            SyncProgress();
        }

        /// <summary>
        /// Polls the progress window only while the job is in the background and has a window; in
        /// any other case the timer is stopped.
        /// </summary>
        private void SyncProgress()
        {
            if (progress == null || !IsBackground)
            {
                progressTimer?.Stop();
                return;
            }
            progressTimer ??= new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(200),
            };
            // Unsubscribing first keeps repeated calls from attaching the handler twice.
            progressTimer.Tick -= ReportProgress;
            progressTimer.Tick += ReportProgress;
            ReportProgress();
            progressTimer.Start();
        }

        private void ReportProgress()
        {
            if (progress == null)
            {
                return;
            }
            // Copies the dialog's label, bar value and total into the card; a blank label is shown
            // as "Working...".
            var status = progress.ProgressTitle.Content?.ToString();
            Notification.Report(
                string.IsNullOrWhiteSpace(status) ? "Working..." : status,
                progress.ProgressBar.Value,
                progress.Total);
        }

        private void ReportProgress(object sender, EventArgs e) => ReportProgress();

        private void StopTrackingProgress()
        {
            progressTimer?.Stop();
            progress = null;
            if (worker != null)
            {
                worker.TrafficCb -= ReportTransferTraffic;
            }
        }

        private void ReportTransferTraffic(object sender, EventArgs e)
        {
            // The sender carries a boxed long of bytes per second; any other sender is ignored.
            if (sender is long bytesPerSecond)
            {
                Notification.ReportTransferSpeed(bytesPerSecond);
            }
        }

        /// <summary>
        /// async void, so every failure must be caught here. The card is shown before the optional
        /// connection hand-off, so progress appears even if the hand-off fails.
        /// </summary>
        internal async void MoveToBackground()
        {
            if (finished || IsStopped || IsBackground)
            {
                return;
            }
            IsBackground = true;
            NotificationCenter.Shared.ShowTransfer(Notification);
            SyncProgress();
            if (!needsConnection)
            {
                return;
            }
            try
            {
                // The predicate lets connection setup give up once the job stops or finishes, or
                // the source shuts down.
                var transfer = await source.CreateTransferConnectionAsync(
                    () => IsStopped || finished || source.IsShutdown);
                // Stop or Finish may have run during the await; the new connection is then
                // discarded.
                if (IsStopped || finished || source.IsShutdown)
                {
                    transfer.Shutdown();
                    return;
                }

                try
                {
                    // After the hand-off, Stop and Finish act on worker, and HasActive compares
                    // against worker instead of source.
                    source.HandOffRunningWork(transfer);
                    worker = transfer;
                    worker.TrafficCb += ReportTransferTraffic;
                    var connection = source.DatabaseConnection();
                    // Refreshes the captured connection to whatever the source now holds, so the
                    // reload check compares against the post-hand-off connection.
                    sourceConnection = connection == null ? null : new WeakReference<object>(connection);
                    handOff(transfer);
                    // Wakes WaitForConnectionAsync callers, since the source may no longer count
                    // as busy.
                    ConnectionOwnershipChanged?.Invoke();
                }
                catch
                {
                    // A hand-off that fails partway shuts down the new connection; the rethrow
                    // reaches the alert below.
                    transfer.Shutdown();
                    throw;
                }
            }
            catch (Exception ex)
            {
                // Errors caused by the job ending or the source shutting down during setup are not
                // shown.
                if (finished || IsStopped || source.IsShutdown)
                {
                    return;
                }
                Window current = null;
                owner?.TryGetTarget(out current);
                Alert.ShowInMain(
                    ex.Message + "\n\n" + Localizer.Localized(export
                        ? "Wait_for_export_before_using_workspace"
                        : "Wait_for_import_before_using_workspace"),
                    Localizer.Localized(export
                        ? "Could_not_export_in_background"
                        : "Could_not_import_in_background"),
                    new AlertOption(current, null, MessageBoxButton.OK));
            }
        }

        internal bool IsStopped => Volatile.Read(ref stopped) != 0;

        internal void Stop(bool byUser)
        {
            // Does nothing once the job has finished; otherwise only the first caller passes the
            // exchange.
            if (finished || Interlocked.Exchange(ref stopped, 1) != 0)
            {
                return;
            }
            // Leaving the active list and raising the event first means HasActive is already false
            // when waiters resume.
            active.Remove(this);
            ConnectionOwnershipChanged?.Invoke();
            worker?.StopTransfer();
            worker?.Shutdown();
            // Without a worker, the transfer ran on the source connection, so the source's
            // foreground transfer is ended instead.
            if (worker == null)
            {
                source.EndForegroundTransfer();
            }
            StopTrackingProgress();
            stop(byUser);
            Notification.Finish(AppNotificationState.Stopped, "Stopped");
            // Only a user stop in the foreground closes the dialog here; StopOwned and StopAll
            // pass false.
            if (!IsBackground && byUser)
            {
                foregroundCompletion(AppNotificationState.Stopped, "");
            }
        }

        // Called from the worker thread when the task ends on its own.
        internal void Finish(string error = null, string path = null, string status = null)
        {
            // Marshals to the UI thread; the finished flag ignores repeated calls.
            NotificationCenter.OnUI(() =>
            {
                if (finished)
                {
                    return;
                }
                finished = true;
                active.Remove(this);
                ConnectionOwnershipChanged?.Invoke();
                StopTrackingProgress();
                if (path != null)
                {
                    outputPath = path;
                }
                // A worker is shut down once idle, while Stop shuts it down at once.
                worker?.ShutDownWhenIdle();
                if (worker == null)
                {
                    source.EndForegroundTransfer();
                }
                // A user stop already settled the card and closed the
                // foreground dialog; a failure racing it must not overwrite
                // that result nor show a second alert.
                if (IsStopped)
                {
                    return;
                }
                // In the foreground, the card and the dialog get the same state and message.
                if (!IsBackground)
                {
                    Notification.Finish(
                        error == null ? AppNotificationState.Completed : AppNotificationState.Failed,
                        error ?? "");
                    foregroundCompletion(
                        error == null ? AppNotificationState.Completed : AppNotificationState.Failed,
                        error ?? "");
                    return;
                }
                var savedPath = outputPath;
                if (export)
                {
                    Notification.OutputPath = savedPath;
                }
                // Weak references keep the card's actions from holding the service or connection
                // alive.
                var ownedSource = new WeakReference<DatabaseService>(source);
                var connection = sourceConnection;
                // Export success with a path such as C:\out\a.csv shows "Completed" with an "Open
                // Folder" action. Import success shows status, or the reload hint when status is
                // null. Failure shows the error with no action.
                Notification.Finish(
                    error == null ? AppNotificationState.Completed : AppNotificationState.Failed,
                    error ?? (export ? "Completed" : status ?? "Press Ctrl + R to reload data"),
                    error != null ? "" : (export ? (outputPath.Length > 0 ? "Open Folder" : "") : "Press Ctrl + R to reload data"),
                    error != null ? null : (export
                        ? (savedPath.Length > 0 ? () => OpenFolder(savedPath) : null)
                        : () => ReloadWorkspace(ownedSource, connection)),
                    export ? null : (() => CanReloadWorkspace(ownedSource, connection)));
            });
        }

        private static bool CanReloadWorkspace(
            WeakReference<DatabaseService> sourceReference, WeakReference<object> connectionReference)
        {
            // False after a reconnect, because the source's current connection is then a different
            // object from the captured one.
            return sourceReference.TryGetTarget(out var source) && !source.IsShutdown &&
                !source.IsDisconnected && connectionReference != null &&
                connectionReference.TryGetTarget(out var connection) &&
                connection == source.DatabaseConnection();
        }

        private static void ReloadWorkspace(
            WeakReference<DatabaseService> sourceReference, WeakReference<object> connectionReference)
        {
            if (!CanReloadWorkspace(sourceReference, connectionReference) ||
                !sourceReference.TryGetTarget(out var source))
            {
                return;
            }
            // Reloads only the first workspace tab found on this service, after bringing its
            // window forward.
            foreach (var window in System.Windows.Application.Current.Windows.OfType<WorkspaceWindow>())
            {
                foreach (var tab in window.WorkspaceTab.Items.OfType<WorkspaceTabItem>())
                {
                    if (tab.Workspace.DatabaseSv == source)
                    {
                        window.WorkspaceTab.SelectedItem = tab;
                        if (window.WindowState == WindowState.Minimized)
                        {
                            window.WindowState = WindowState.Normal;
                        }
                        window.Activate();
                        tab.Workspace.ReloadData(window, new RoutedEventArgs());
                        return;
                    }
                }
            }
        }

        internal static void OpenFolder(string outputPath)
        {
            // A folder export passes a directory; a file export opens the file's parent directory.
            var folder = Directory.Exists(outputPath) ? outputPath : Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
            {
                Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
            }
        }

        // True while a transfer is using the database connection.
        internal static bool HasActive(DatabaseService source)
        {
            // A background job that needs no connection does not count. A handed-off job is
            // matched by its worker, so the source itself is free.
            return active.Any(job => !job.finished && !job.IsStopped && (job.needsConnection || !job.IsBackground)
                && (job.worker ?? job.source) == source);
        }

        internal static async Task WaitForConnectionAsync(DatabaseService source)
        {
            // The event fires for any job, so the check is repeated after each wake-up, and a
            // fresh TaskCompletionSource is used each time.
            while (HasActive(source))
            {
                // Continuations run asynchronously so waiting code never runs inline inside Stop,
                // Finish or MoveToBackground while they raise the event.
                var ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                void OwnershipChanged() => ready.TrySetResult(true);
                ConnectionOwnershipChanged += OwnershipChanged;
                try
                {
                    await ready.Task;
                }
                finally
                {
                    ConnectionOwnershipChanged -= OwnershipChanged;
                }
            }
        }

        // Returns true when no transfer uses the connection, or when the user
        // agrees to stop the running transfer.
        internal static bool ConfirmClose(DatabaseService source, Window owner)
        {
            if (!HasActive(source))
            {
                return true;
            }
            return Alert.Show(Localizer.Localized("Running_transfer_uses_connection"), Localizer.Localized("Transfer_is_running"),
                new AlertOption(owner, null, MessageBoxButton.OKCancel, Localizer.Localized("Cancel"), 0, Localizer.Localized("Stop_and_close"))) == MessageBoxResult.OK;
        }

        internal static void StopOwned(DatabaseService source)
        {
            // Copies to an array first because Stop removes jobs from active during the loop.
            foreach (var job in active
                .Where(job => (job.worker ?? job.source) == source)
                .ToArray())
            {
                job.Stop(false);
            }
        }

        internal static void StopAll()
        {
            foreach (var job in active.ToArray())
            {
                job.Stop(false);
            }
        }

        internal static bool ConfirmQuit(Window owner)
        {
            // Any listed job counts here, including background jobs that need no connection.
            if (active.Count == 0)
            {
                return true;
            }
            return Alert.Show(Localizer.Localized("Running_transfers_will_stop_on_quit"), Localizer.Localized("Transfer_is_running"),
                new AlertOption(owner, null, MessageBoxButton.OKCancel, Localizer.Localized("Cancel"), 0, Localizer.Localized("Stop_and_quit"))) == MessageBoxResult.OK;
        }

        private static readonly List<TransferOperation> active = [];
        /// <summary>
        /// Raised when a job leaves the active list or hands its work to a new connection.
        /// </summary>
        private static event Action ConnectionOwnershipChanged;
    }

    /// <summary>
    /// Once the stop predicate is true, the overridden writes and Flush become no-ops.
    /// </summary>
    internal sealed class TransferTextWriter : StreamWriter
    {
        private readonly Func<bool> stopped;

        internal TransferTextWriter(
            string path, bool append, Encoding encoding, int bufferSize,
            Func<bool> stopped)
            : base(path, append, encoding, bufferSize)
        {
            this.stopped = stopped;
        }

        public override void Write(string value)
        {
            if (!stopped())
            {
                base.Write(value);
            }
        }

        public override void Write(char value)
        {
            if (!stopped())
            {
                base.Write(value);
            }
        }

        public override void Write(char[] buffer, int index, int count)
        {
            if (!stopped())
            {
                base.Write(buffer, index, count);
            }
        }

        public override void WriteLine(string value)
        {
            if (!stopped())
            {
                base.WriteLine(value);
            }
        }

        public override void WriteLine()
        {
            if (!stopped())
            {
                base.WriteLine();
            }
        }

        public override void Flush()
        {
            if (!stopped())
            {
                base.Flush();
            }
        }

        protected override void Dispose(bool disposing)
        {
            // After a stop, the underlying stream is closed directly, so buffered text is not
            // flushed by base disposal.
            if (disposing && stopped())
            {
                BaseStream.Dispose();
                return;
            }
            base.Dispose(disposing);
        }
    }

    internal static class ResultExportSnapshot
    {
        internal static List<RowInterface> Capture(
            List<RowInterface> rows, List<ColumnInterface> columns)
        {
            // Shared by every snapshot row; ToDictionary throws if two columns have the same
            // Index.
            var byIndex = columns.ToDictionary(column => column.Index);
            var snapshot = new List<RowInterface>(rows.Count);
            foreach (var row in rows)
            {
                var data = new Dictionary<int, FieldDataInterface>();
                foreach (var column in columns)
                {
                    var binary = row.Binary(column);
                    data[column.Index] = new FieldData
                    {
                        Data = row.Raw(column.Index),
                        EditedData = row.EditedRaw(column.Index),
                        IsModified = row.IsModified(column.Index),
                        Constant = row.Constant(column.Index),
                        IsHex = row.IsHex(column.Index),
                        EditedIsHex = row.EditedIsHex(column.Index),
                        Binary = binary == null ? null : (byte[])binary.Clone(),
                    };
                }
                snapshot.Add(new RowData(data, byIndex));
            }
            return snapshot;
        }
    }

    public class TreeViewItemCornerHook
    {
        /// <summary>
        /// Attached property with a default radius of 4 on every corner.
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.RegisterAttached("CornerRadius", typeof(CornerRadius), typeof(TreeViewItemCornerHook), new UIPropertyMetadata(new CornerRadius(4), new PropertyChangedCallback(OnCornerRadiusChanged)));

        public static CornerRadius GetCornerRadius(DependencyObject obj)
        {
            return (CornerRadius)obj.GetValue(CornerRadiusProperty);
        }

        public static void SetCornerRadius(DependencyObject obj, CornerRadius value)
        {
            obj.SetValue(CornerRadiusProperty, value);
        }

        private static void OnCornerRadiusChanged(DependencyObject d, DependencyPropertyChangedEventArgs args)
        {
        }
    }

    public static class VariableStringExtension
    {
        // Check if value is not quoted or quoted with the given escape character
        public static bool IsNotQuotedOrQuotedWithEscape(this string val, char escape)
        {
            // Strings of two characters or fewer, such as "\"\"", are treated as unquoted and
            // return true.
            if (val.Length > 2)
            {
                // Example: "\"ab\"" returns true for escape '"' and false for '`'. A string that
                // is not wrapped in one of these pairs, such as "ab", returns true.
                if (val.FirstOrDefault() == '"' && val.LastOrDefault() == '"')
                {
                    return escape == '"';
                }
                else if (val.FirstOrDefault() == '`' && val.LastOrDefault() == '`')
                {
                    return escape == '`';
                }
                else if (val.FirstOrDefault() == '\'' && val.LastOrDefault() == '\'')
                {
                    return escape == '\'';
                }
                else if (val.FirstOrDefault() == '[' && val.LastOrDefault() == ']')
                {
                    return escape == '[';
                }
            }
            return true;
        }
    }
}
