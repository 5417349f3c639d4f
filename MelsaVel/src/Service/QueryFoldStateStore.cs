/*
 * Keeps a process-wide, in-memory map from canonical file paths to folded ranges and last-access
 * stamps, and saves it to a JSON file that other processes share. Update and TryUpdate change the
 * map under stateLock, bump a revision and arm a debounce timer. When the timer fires, QueueWriter
 * starts at most one WriteLoop task. That task snapshots the dirty paths, takes a named mutex,
 * rereads the file, merges, and writes the result through a temporary file. TryUpdate changes are
 * compare-and-set, and on disk they apply only if the stored entry still equals the state the
 * caller saw. FlushAsync and FlushOnShutdown drive the same writer until the current revision is
 * saved or time runs out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MelsaVel.Libraries;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Service
{
    public sealed class QueryFoldStateStore
    {
        /// <summary>
        /// Updates less than 750 ms apart collapse into one write, and a failed write is retried
        /// after 2000 ms instead.
        /// </summary>
        private const int SaveDebounceMilliseconds = 750;
        private const int SaveRetryMilliseconds = 2000;
        /// <summary>
        /// Caps: only the 4096 most recently accessed paths are written, and at most the first 8192
        /// ranges given for one query are examined.
        /// </summary>
        private const int MaximumStoredQueryCount = 4096;
        private const int MaximumFoldCountPerQuery = 8192;
        /// <summary>
        /// Every process that opens this name shares one mutex, which serializes the
        /// read-merge-write cycle on the file.
        /// </summary>
        private const string FileMutexName = "MelsaVelQueryFoldStateFileMutex";
        /// <summary>
        /// ExecutionAndPublication builds a single instance, so all callers share one map, timer
        /// and writer.
        /// </summary>
        private static readonly Lazy<QueryFoldStateStore> LazyShared = new Lazy<QueryFoldStateStore>(() => new QueryFoldStateStore(), LazyThreadSafetyMode.ExecutionAndPublication);
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = true
        };

        /// <summary>
        /// Keyed by full path, case-insensitively, through the comparer that LoadStates creates;
        /// read and written only under stateLock.
        /// </summary>
        private readonly Dictionary<string, QueryFoldState> states;
        /// <summary>
        /// For each path with an unsaved change, the revision of its newest change; an entry is
        /// removed only when a write covers exactly that revision.
        /// </summary>
        private readonly Dictionary<string, long> dirtyPathRevisions = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// For a pending TryUpdate change, the state the file must still hold for the change to be
        /// written; with no entry, the merge falls back to newest LastAccess wins.
        /// </summary>
        private readonly Dictionary<string, QueryFoldState> conditionalExpectedStates = new Dictionary<string, QueryFoldState>(StringComparer.OrdinalIgnoreCase);
        private readonly object stateLock = new object();
        private readonly Mutex fileMutex = new Mutex(false, FileMutexName);
        private readonly Timer saveTimer;
        private readonly string storagePath;
        /// <summary>
        /// revision counts every change, and persistedRevision is the highest revision whose
        /// snapshot reached the file, so unsaved work exists whenever persistedRevision &lt;
        /// revision.
        /// </summary>
        private long revision;
        private long persistedRevision;
        /// <summary>
        /// True while a WriteLoop task runs, which keeps QueueWriter from starting a second one.
        /// </summary>
        private bool writerRunning;
        private Task writerTask = Task.CompletedTask;
        /// <summary>
        /// Newest LastAccess handed out or loaded, so new stamps are strictly greater than every
        /// stored one.
        /// </summary>
        private double lastIssuedAccess;

        private QueryFoldStateStore()
        {
            // The Cache directory under Constants.HomePath is created on the first write if it is
            // missing.
            this.storagePath = Path.Combine(Constants.HomePath, "Cache", "query_fold_states.json");
            states = LoadStates(storagePath);
            // An empty or missing file seeds the stamp counter at 0.
            lastIssuedAccess = states.Count == 0 ? 0 : states.Values.Max(state => state.LastAccess);
            // Created disarmed; only MarkDirtyLocked or a writer with leftover work arms it.
            saveTimer = new Timer(SaveTimerElapsed, null, Timeout.Infinite, Timeout.Infinite);
        }

        public static QueryFoldStateStore Shared
        {
            get
            {
                return LazyShared.Value;
            }
        }

        public bool TryGet(string filePath, out QueryFoldState state)
        {
            // Paths go through Path.GetFullPath, so relative and absolute spellings of one file
            // share an entry, and null, blank or invalid paths report no state.
            if (!TryCanonicalizePath(filePath, out string normalizedPath))
            {
                state = null;
                return false;
            }

            lock (stateLock)
            {
                if (!states.TryGetValue(normalizedPath, out QueryFoldState storedState))
                {
                    state = null;
                    return false;
                }

                // The caller gets Clone's result rather than the stored object; TryUpdate later
                // compares it by value (LastAccess and fold keys) against the stored entry.
                state = storedState.Clone();
                return true;
            }
        }

        public bool Update(string filePath, IEnumerable<string> foldedRanges)
        {
            if (!TryCanonicalizePath(filePath, out string normalizedPath))
            {
                return false;
            }

            // Ranges are normalized outside the lock, with invalid ones dropped and duplicates
            // collapsed, e.g. {"07:3", "7:3", "x"} becomes {"7:3"}.
            var normalizedRanges = NormalizeFoldRanges(foldedRanges);

            lock (stateLock)
            {
                // Unconditional: replaces the entry and takes a fresh stamp even if the folds are
                // unchanged; on disk it beats another process's entry only if its LastAccess is
                // not older.
                states[normalizedPath] = new QueryFoldState
                {
                    Folds = normalizedRanges,
                    LastAccess = NextLastAccessLocked()
                };
                MarkDirtyLocked(normalizedPath);
            }

            return true;
        }

        public bool TryUpdate(string filePath, QueryFoldState expectedState, IEnumerable<string> foldedRanges)
        {
            // A null expected state or an invalid path fails without touching the map.
            if (expectedState == null || !TryCanonicalizePath(filePath, out string normalizedPath))
            {
                return false;
            }

            // The expected state is normalized the same way as loaded states, so HaveSameState
            // compares like with like.
            var expected = NormalizeState(expectedState);
            var normalizedRanges = NormalizeFoldRanges(foldedRanges);

            lock (stateLock)
            {
                // Compare-and-set in memory: fails if the entry is missing or its stamp or fold
                // keys differ from what the caller saw, e.g. after an Update gave it a newer
                // stamp.
                if (!states.TryGetValue(normalizedPath, out QueryFoldState storedState) || !HaveSameState(storedState, expected))
                {
                    return false;
                }

                // Unchanged folds count as success with no new stamp and no write, so the caller's
                // expected state stays current.
                if (HaveSameFolds(storedState.Folds, normalizedRanges))
                {
                    return true;
                }

                states[normalizedPath] = new QueryFoldState
                {
                    Folds = normalizedRanges,
                    LastAccess = NextLastAccessLocked()
                };
                // The expected state becomes the base that the file must still match when this
                // change is written.
                MarkDirtyLocked(normalizedPath, expected);
                return true;
            }
        }

        private void MarkDirtyLocked(string canonicalPath, QueryFoldState expectedState = null)
        {
            // Must run under stateLock; alreadyKnownInThisProcess means an earlier change to this
            // path is still unsaved.
            bool alreadyKnownInThisProcess = dirtyPathRevisions.ContainsKey(canonicalPath);
            bool hadPreviousConditionalExpectation = conditionalExpectedStates.ContainsKey(canonicalPath);
            revision++;
            dirtyPathRevisions[canonicalPath] = revision;
            // An Update drops any condition. A TryUpdate on a path with no unsaved change records
            // its expected state as the base. A TryUpdate on top of a pending conditional change
            // keeps the older base, because the file still holds that state and not the pending
            // one.
            if (expectedState == null)
            {
                conditionalExpectedStates.Remove(canonicalPath);
            }
            else if (!alreadyKnownInThisProcess)
            {
                conditionalExpectedStates[canonicalPath] = expectedState.Clone();
            }
            else if (!hadPreviousConditionalExpectation)
            {
                // This process does not have a useful base for the older pending change.
                conditionalExpectedStates.Remove(canonicalPath);
            }

            // Every change restarts the 750 ms wait, so a burst of edits produces one write after
            // the last edit.
            saveTimer.Change(SaveDebounceMilliseconds, Timeout.Infinite);
        }

        private void SaveTimerElapsed(object state)
        {
            // Runs on a timer thread and only starts or joins the writer.
            QueueWriter();
        }

        public async Task<bool> FlushAsync(TimeSpan timeout)
        {
            // A zero timeout still returns true when nothing is pending; otherwise it returns
            // false without starting a write.
            if (timeout < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(timeout));
            }

            long targetRevision;
            lock (stateLock)
            {
                // Disarms the timer so the flush starts the writer itself; targetRevision fixes
                // the goal, so changes made during the flush need not be saved for success.
                saveTimer.Change(Timeout.Infinite, Timeout.Infinite);
                targetRevision = revision;
                if (persistedRevision >= targetRevision)
                {
                    return true;
                }
            }

            var stopwatch = Stopwatch.StartNew();
            while (stopwatch.Elapsed < timeout)
            {
                // Starts a writer or joins the running one, which keeps looping until it catches
                // up.
                var currentWriter = QueueWriter();
                TimeSpan remainingBeforeCurrentWriter = timeout - stopwatch.Elapsed;
                if (remainingBeforeCurrentWriter <= TimeSpan.Zero)
                {
                    return false;
                }

                // Races the writer against the remaining time; on timeout the writer is not
                // cancelled and keeps running in the background.
                var writerCompletedOrTimedOut = Task.Delay(remainingBeforeCurrentWriter);
                if (await Task.WhenAny(currentWriter, writerCompletedOrTimedOut).ConfigureAwait(false) != currentWriter)
                {
                    return false;
                }

                await currentWriter.ConfigureAwait(false);

                lock (stateLock)
                {
                    // The writer can finish without reaching the target after a failed write, such
                    // as when the file mutex is busy.
                    if (persistedRevision >= targetRevision)
                    {
                        return true;
                    }
                }

                // Pauses at most 50 ms before trying again, e.g. with 30 ms left it waits 30 ms
                // and the loop then ends with false.
                TimeSpan remainingBeforeRetry = timeout - stopwatch.Elapsed;
                if (remainingBeforeRetry > TimeSpan.Zero)
                {
                    await Task.Delay(remainingBeforeRetry < TimeSpan.FromMilliseconds(50)
                        ? remainingBeforeRetry
                        : TimeSpan.FromMilliseconds(50)).ConfigureAwait(false);
                }
            }

            return false;
        }

        public bool FlushOnShutdown(TimeSpan timeout)
        {
            try
            {
                // Blocks the calling thread; the awaits inside use ConfigureAwait(false), so their
                // continuations do not need that thread. Any exception, including one for a
                // negative timeout, is logged and reported as false.
                return FlushAsync(timeout).GetAwaiter().GetResult();
            }
            catch (Exception exception)
            {
                AppDelegate.LogFile("Flush query fold states error: " + exception.Message);
                return false;
            }
        }

        private Task QueueWriter()
        {
            lock (stateLock)
            {
                // Disarms the timer, because this call now does its work.
                saveTimer.Change(Timeout.Infinite, Timeout.Infinite);
                if (persistedRevision >= revision)
                {
                    return Task.CompletedTask;
                }

                // A running loop rechecks revision before it exits, so newer changes are picked up
                // without a second writer.
                if (writerRunning)
                {
                    return writerTask;
                }

                writerRunning = true;
                writerTask = Task.Run(WriteLoop);
                return writerTask;
            }
        }

        private void WriteLoop()
        {
            bool failed = false;
            try
            {
                // Each pass writes one snapshot, repeats while changes arrive during a write, and
                // stops once persistedRevision reaches revision.
                while (true)
                {
                    long snapshotRevision;
                    Dictionary<string, QueryFoldState> snapshot;
                    Dictionary<string, long> changeRevisions;
                    Dictionary<string, QueryFoldState> expectations;

                    lock (stateLock)
                    {
                        if (persistedRevision >= revision)
                        {
                            return;
                        }

                        snapshotRevision = revision;
                        // The snapshot is cloned under the lock, so the slow file work below runs
                        // without holding it.
                        snapshot = CloneDirtyStatesLocked(out changeRevisions, out expectations);
                    }

                    // After a failure, every path stays dirty and persistedRevision is unchanged;
                    // finally then schedules a retry after 2000 ms.
                    if (!TryWriteChanges(snapshot, expectations, out HashSet<string> appliedConditionalPaths))
                    {
                        failed = true;
                        return;
                    }

                    lock (stateLock)
                    {
                        // Keeps persistedRevision from moving backwards.
                        if (snapshotRevision > persistedRevision)
                        {
                            persistedRevision = snapshotRevision;
                        }

                        foreach (var change in changeRevisions)
                        {
                            // Paths that were not changed during the write stop being tracked,
                            // whether or not the merge applied them.
                            if (dirtyPathRevisions.TryGetValue(change.Key, out long newestRevision)
                                && newestRevision == change.Value)
                            {
                                dirtyPathRevisions.Remove(change.Key);
                                conditionalExpectedStates.Remove(change.Key);
                                continue;
                            }

                            // For a path changed again during the write: if its conditional change
                            // was applied and its base is still the one used, the written state
                            // becomes the base for the newer pending change, because the file now
                            // holds exactly that state.
                            if (appliedConditionalPaths.Contains(change.Key)
                                && conditionalExpectedStates.TryGetValue(change.Key, out var oldExpectation)
                                && expectations.TryGetValue(change.Key, out var appliedExpectation)
                                && snapshot.TryGetValue(change.Key, out var appliedChange)
                                && HaveSameState(oldExpectation, appliedExpectation))
                            {
                                conditionalExpectedStates[change.Key] = appliedChange.Clone();
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                failed = true;
                AppDelegate.LogFile("Write query fold states error: " + exception.Message);
            }
            finally
            {
                bool restartNeeded;
                // Clears writerRunning and checks for leftover work in one locked step, so a
                // change that arrives as the loop exits still gets a timer.
                lock (stateLock)
                {
                    writerRunning = false;
                    restartNeeded = persistedRevision < revision;
                }

                if (restartNeeded)
                {
                    // A failed write waits 2000 ms before the retry; leftover work after a success
                    // waits the normal 750 ms.
                    saveTimer.Change(failed ? SaveRetryMilliseconds : SaveDebounceMilliseconds, Timeout.Infinite);
                }
            }
        }

        private Dictionary<string, QueryFoldState> CloneDirtyStatesLocked(out Dictionary<string, long> changeRevisions, out Dictionary<string, QueryFoldState> expectations)
        {
            var result = new Dictionary<string, QueryFoldState>(StringComparer.OrdinalIgnoreCase);
            // Copies the per-path revisions as they are now; WriteLoop compares them afterwards to
            // tell which paths changed during the write.
            changeRevisions = new Dictionary<string, long>(dirtyPathRevisions, StringComparer.OrdinalIgnoreCase);
            expectations = new Dictionary<string, QueryFoldState>(StringComparer.OrdinalIgnoreCase);
            foreach (var filePath in changeRevisions)
            {
                if (states.TryGetValue(filePath.Key, out var state))
                {
                    result[filePath.Key] = state.Clone();
                }

                if (conditionalExpectedStates.TryGetValue(filePath.Key, out var expectedState))
                {
                    expectations[filePath.Key] = expectedState.Clone();
                }
            }
            return result;
        }

        private bool TryWriteChanges(
            Dictionary<string, QueryFoldState> changes,
            Dictionary<string, QueryFoldState> expectations,
            out HashSet<string> appliedConditionalPaths)
        {
            appliedConditionalPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool acquiredFileMutex = false;
            try
            {
                try
                {
                    // WriteLoop calls this synchronously on one thread, which ReleaseMutex below
                    // requires because Mutex ownership belongs to a thread. The wait lasts at most
                    // 2 seconds.
                    acquiredFileMutex = fileMutex.WaitOne(TimeSpan.FromSeconds(2));
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex still passes ownership to this thread, so the write goes
                    // ahead.
                    acquiredFileMutex = true;
                }

                if (!acquiredFileMutex)
                {
                    // Keep the in-memory changes and retry later. Do not overwrite another
                    // process or replace the global structure with only this process's changes.
                    return false;
                }

                // Rereads the file under the mutex, so entries that other processes wrote since
                // the last load are kept.
                var merged = LoadStates(storagePath);
                foreach (var change in changes)
                {
                    bool hasExpectation = expectations.TryGetValue(change.Key, out QueryFoldState expected);
                    bool hasStored = merged.TryGetValue(change.Key, out QueryFoldState stored);
                    // A conditional change is skipped when the stored entry is missing or differs
                    // from its base, since HaveSameState is false for null.
                    if (hasExpectation && !HaveSameState(hasStored ? stored : null, expected))
                    {
                        // Another process changed this file after this process loaded or
                        // last confirmed the state. Its newer state must win.
                        continue;
                    }

                    // Otherwise the newer LastAccess wins, and ties go to this process; e.g.
                    // stored 100.5 against change 100.2 keeps the stored entry.
                    if (hasExpectation || !hasStored || change.Value.LastAccess >= stored.LastAccess)
                    {
                        merged[change.Key] = change.Value;
                        if (hasExpectation)
                        {
                            appliedConditionalPaths.Add(change.Key);
                        }
                    }
                }

                // Above 4096 entries, the least recently accessed are dropped, which can include
                // entries just merged.
                if (merged.Count > MaximumStoredQueryCount)
                {
                    merged = merged
                        .OrderByDescending(item => item.Value.LastAccess)
                        .Take(MaximumStoredQueryCount)
                        .ToDictionary(item => item.Key, item => item.Value, StringComparer.OrdinalIgnoreCase);
                }

                return TryWriteSnapshot(merged);
            }
            catch (Exception exception)
            {
                AppDelegate.LogFile("Save query fold states error: " + exception.Message);
                return false;
            }
            finally
            {
                if (acquiredFileMutex)
                {
                    try
                    {
                        // ReleaseMutex throws ApplicationException when this thread does not own
                        // the mutex, and that exception is ignored here.
                        fileMutex.ReleaseMutex();
                    }
                    catch (ApplicationException)
                    {
                    }
                }
            }
        }

        private bool TryWriteSnapshot(Dictionary<string, QueryFoldState> snapshot)
        {
            // The unique temporary name sits beside the target, so concurrent writers never share
            // a temporary file and the swap stays in one directory.
            string temporaryPath = storagePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                var directory = Path.GetDirectoryName(storagePath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var json = JsonSerializer.Serialize(snapshot, JsonOptions);
                // CreateNew refuses to overwrite an existing file; WriteThrough and Flush(true)
                // push the bytes to disk before the target is replaced.
                using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, MaximumStoredQueryCount, FileOptions.WriteThrough))
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                {
                    writer.Write(json);
                    writer.Flush();
                    stream.Flush(true);
                }

                if (File.Exists(storagePath))
                {
                    // Swaps the temporary file in without a backup copy, ignoring metadata merge
                    // errors.
                    File.Replace(temporaryPath, storagePath, null, true);
                }
                else
                {
                    try
                    {
                        // Handles the first write; if the target appeared in the meantime, the
                        // catch falls back to Replace.
                        File.Move(temporaryPath, storagePath);
                    }
                    catch (IOException) when (File.Exists(storagePath))
                    {
                        File.Replace(temporaryPath, storagePath, null, true);
                    }
                }

                return true;
            }
            catch (Exception exception)
            {
                AppDelegate.LogFile("Save query fold states error: " + exception.Message);
                return false;
            }
            finally
            {
                try
                {
                    // A successful Replace or Move has already consumed the temporary file, so
                    // this only removes leftovers after a failure; errors here are ignored.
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

        private static Dictionary<string, QueryFoldState> LoadStates(string filePath)
        {
            var result = new Dictionary<string, QueryFoldState>(StringComparer.OrdinalIgnoreCase);
            // A missing file yields an empty map, and an unreadable file or malformed JSON is
            // logged and also yields an empty map.
            if (!File.Exists(filePath))
            {
                return result;
            }

            try
            {
                var json = File.ReadAllText(filePath);
                var decoded = JsonSerializer.Deserialize<Dictionary<string, QueryFoldState>>(json, JsonOptions);
                if (decoded == null)
                {
                    return result;
                }

                foreach (var item in decoded)
                {
                    // Entries with invalid paths or null values are skipped.
                    if (!TryCanonicalizePath(item.Key, out string canonicalPath) || item.Value == null)
                    {
                        continue;
                    }

                    var normalizedState = NormalizeState(item.Value);
                    // Keys that resolve to one path, such as ones differing only in letter case,
                    // collapse to the entry with the latest LastAccess; on a tie, the one read
                    // later wins.
                    if (!result.TryGetValue(canonicalPath, out var existing) || normalizedState.LastAccess >= existing.LastAccess)
                    {
                        result[canonicalPath] = normalizedState;
                    }
                }
            }
            catch (Exception exception)
            {
                AppDelegate.LogFile("Load query fold states error: " + exception.Message);
            }

            return result;
        }

        private static QueryFoldState NormalizeState(QueryFoldState state)
        {
            // NaN, infinite or negative stamps become 0, so such entries lose every last-access
            // comparison and are trimmed first.
            var normalized = new QueryFoldState
            {
                LastAccess = double.IsNaN(state.LastAccess) || double.IsInfinity(state.LastAccess) || state.LastAccess < 0
                    ? 0
                    : state.LastAccess
            };

            // Only the first 8192 entries are examined, before invalid ranges and false values are
            // dropped, so fewer may remain.
            foreach (var fold in (state.Folds ?? new Dictionary<string, bool>()).Take(MaximumFoldCountPerQuery))
            {
                if (fold.Value && TryNormalizeFoldRange(fold.Key, out string normalizedRange))
                {
                    normalized.Folds[normalizedRange] = true;
                }
            }

            return normalized;
        }

        private static Dictionary<string, bool> NormalizeFoldRanges(IEnumerable<string> foldedRanges)
        {
            var normalized = new Dictionary<string, bool>(StringComparer.Ordinal);
            // Null input means no folds; the same take-then-filter limit as in NormalizeState
            // applies, and keys compare ordinally.
            if (foldedRanges == null)
            {
                return normalized;
            }

            foreach (var foldedRange in foldedRanges.Take(MaximumFoldCountPerQuery))
            {
                if (TryNormalizeFoldRange(foldedRange, out string normalizedRange))
                {
                    normalized[normalizedRange] = true;
                }
            }

            return normalized;
        }

        private static bool HaveSameFolds(Dictionary<string, bool> left, Dictionary<string, bool> right)
        {
            // Compares key sets only and ignores the bool values; null on either side counts as
            // different, even when both are null.
            return left != null
                && right != null
                && left.Count == right.Count
                && left.Keys.All(right.ContainsKey);
        }

        private static bool HaveSameState(QueryFoldState left, QueryFoldState right)
        {
            // LastAccess must match exactly, so a newer stamp makes two states differ even when
            // their folds are equal.
            return left != null
                && right != null
                && left.LastAccess.Equals(right.LastAccess)
                && HaveSameFolds(left.Folds, right.Folds);
        }

        private static bool TryCanonicalizePath(string filePath, out string canonicalPath)
        {
            canonicalPath = null;
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return false;
            }

            try
            {
                // Resolves relative paths against the current directory; only the listed exception
                // types mean an invalid path, and any other exception propagates.
                canonicalPath = Path.GetFullPath(filePath);
                return true;
            }
            catch (Exception exception) when (exception is ArgumentException || exception is NotSupportedException || exception is PathTooLongException)
            {
                return false;
            }
        }

        private static bool TryNormalizeFoldRange(string value, out string normalizedRange)
        {
            normalizedRange = null;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            // Requires exactly one colon with text on both sides: "12:5" passes, while ":5", "5:"
            // and "1:2:3" fail.
            int separatorIndex = value.IndexOf(':');
            if (separatorIndex <= 0
                || separatorIndex != value.LastIndexOf(':')
                || separatorIndex == value.Length - 1)
            {
                return false;
            }

            // NumberStyles.None rejects signs and spaces, out-of-range values fail to parse, and
            // length must be above 0. Leading zeros vanish on rewrite, e.g. "007:04" becomes
            // "7:4".
            if (!int.TryParse(value.Substring(0, separatorIndex), NumberStyles.None, CultureInfo.InvariantCulture, out int start)
                || !int.TryParse(value.Substring(separatorIndex + 1), NumberStyles.None, CultureInfo.InvariantCulture, out int length)
                || start < 0
                || length <= 0)
            {
                return false;
            }

            normalizedRange = start.ToString(CultureInfo.InvariantCulture) + ":" + length.ToString(CultureInfo.InvariantCulture);
            return true;
        }

        private static double CurrentUnixTime()
        {
            // Fractional seconds since the Unix epoch, in UTC.
            return (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        private double NextLastAccessLocked()
        {
            // Stamps strictly increase even when the clock stalls or goes back: with the clock at
            // 100.0 and the last stamp 100.0, the next stamp is 100.000001.
            lastIssuedAccess = Math.Max(CurrentUnixTime(), lastIssuedAccess + 0.000001);
            return lastIssuedAccess;
        }
    }
}
