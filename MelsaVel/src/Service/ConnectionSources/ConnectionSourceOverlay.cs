/*
 * Keeps per-connection state in one plist file that several processes share, keyed by source ID
 * and item ID through OverlayKey. Reads use a cached copy of the file, reloaded when its stamp
 * changes, with changes that are not yet written laid over it. Record puts changes in
 * pendingChanges and queues a background write. Write takes a process-local lock and then a named
 * mutex, re-reads the file, merges the pending changes into it, drops entries whose source is no
 * longer known, and writes only if the result differs. Gate guards all cached state, and every
 * "Locked" method expects the caller to hold it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PlistCS;
using MelsaVel.Libraries;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Service.ConnectionSources
{
    /// <summary>
    /// Connection-specific state kept in one plist file shared by every connection source.
    /// </summary>
    internal static class ConnectionSourceOverlay
    {
        /// <summary>
        /// Under the Local\ prefix the mutex is shared by the processes of one session.
        /// </summary>
        private const string MutexName = @"Local\MelsaVel.ConnectionSourceOverlay";
        /// <summary>
        /// If the mutex is still held after this long, the write is skipped and the pending changes
        /// wait for the next write.
        /// </summary>
        private static readonly TimeSpan MutexTimeout = TimeSpan.FromSeconds(5);
        public static readonly string[] ConnectionKeys =
        {
            "RecentlySchema", "RecentlyOpened", "ItemGroups", "SectionStates", "Favorites",
            "ShowRecentlySection", "ShowSequenceSection", "ShowUserDefineSection",
            "HideFunctionSection", "RecentUsedBackupGzip", "RecentUsedBackupDriverName",
            "RecentUsedBackupOptions", "RecentUsedRestoreOptions", "RecentAIChatHistory"
        };
        public static readonly string[] GroupKeys = { "IsExpanded", "IsExpaned" };

        /// <summary>The file that carries connection-specific state for every connection.</summary>
        public static string FilePath => Constants.HomePath + @"\ConnectionSourceOverlay.plist";

        /// <summary>
        /// Guards fileEntries, fileStamp, fileRead, pendingChanges and writeQueued.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// The last contents read from or written to the file, without pending changes.
        /// </summary>
        private static Dictionary<string, Dictionary<string, object>> fileEntries = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
        private static FileStamp? fileStamp;
        private static bool fileRead;
        /// <summary>
        /// Changes not yet written, keyed by overlay key; a null value means the key is removed on
        /// the next write.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, object>> pendingChanges = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
        /// <summary>
        /// Each scheduled write is chained after the previous one, so background writes run one at
        /// a time.
        /// </summary>
        private static Task writeTask = Task.CompletedTask;
        private static readonly object WriteGate = new object();
        /// <summary>
        /// Stays true until the queued write starts, so Records made before then add to
        /// pendingChanges without queuing another write.
        /// </summary>
        private static bool writeQueued;

        /// <summary>
        /// Returns the file's entry with pending changes applied, or null if nothing remains for
        /// that key.
        /// </summary>
        public static Dictionary<string, object> Entry(string sourceID, string itemID)
        {
            lock (Gate)
            {
                RefreshLocked();
                return EntryLocked(ConnectionRecords.OverlayKey(sourceID, itemID));
            }
        }

        /// <summary>The entries recorded for one source, keyed by item ID.</summary>
        internal static Dictionary<string, Dictionary<string, object>> Entries(string sourceID)
        {
            lock (Gate)
            {
                RefreshLocked();
                // The key built with an empty item ID is the prefix shared by every key of this
                // source.
                var prefix = ConnectionRecords.OverlayKey(sourceID, "");
                var dict = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
                // Pending keys are included so unwritten items show up; a key found in both sets
                // is handled only once.
                foreach (var key in fileEntries.Keys.Concat(pendingChanges.Keys))
                {
                    if (!key.StartsWith(prefix, StringComparison.Ordinal)) continue;
                    var itemID = key.Substring(prefix.Length);
                    if (itemID.Length == 0 || dict.ContainsKey(itemID)) continue;
                    var values = EntryLocked(key);
                    // EntryLocked returns null when pending nulls have removed every value.
                    if (values != null) dict[itemID] = values;
                }
                return dict;
            }
        }

        // MARK: - Writing

        /// <summary>Remember a connection-specific value; merged into the file on the next write.</summary>
        internal static void Record(string sourceID, string itemID, IReadOnlyDictionary<string, object> values)
        {
            // An empty item ID or an empty change set records nothing and queues no write.
            if (values.Count == 0 || string.IsNullOrEmpty(itemID)) return;
            lock (Gate)
            {
                var key = ConnectionRecords.OverlayKey(sourceID, itemID);
                Dictionary<string, object> entry;
                if (!pendingChanges.TryGetValue(key, out entry))
                {
                    entry = new Dictionary<string, object>(StringComparer.Ordinal);
                    pendingChanges[key] = entry;
                }
                // Later Records for the same key overwrite earlier values one key at a time, so a
                // pending null can be replaced before it is written.
                foreach (var kv in values) entry[kv.Key] = ConnectionSourceStore.CopyValue(kv.Value);
                ScheduleWriteLocked();
            }
        }

        /// <summary>Write the pending changes on the background queue.</summary>
        internal static void ScheduleWrite()
        {
            lock (Gate) ScheduleWriteLocked();
        }

        /// <summary>Write the pending changes now.</summary>
        internal static void Flush() => Write();

        private static void ScheduleWriteLocked()
        {
            if (writeQueued) return;
            writeQueued = true;
            // The continuation runs on the thread pool whether or not the previous write failed.
            writeTask = writeTask.ContinueWith(_ =>
            {
                // The flag is cleared before writing, so changes recorded during this write queue
                // one more write.
                lock (Gate) writeQueued = false;
                Write();
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }

        private static void Write()
        {
            HashSet<string> knownSourceIDs;
            try
            {
                // Collected before any lock is taken. If listing the sources throws, nothing is
                // written and pendingChanges is kept.
                knownSourceIDs = new HashSet<string>(
                    ConnectionService.Sources.Select(s => s.Id).Concat(ConnectionSourceList.ReadSources().Select(s => s.Id)),
                    StringComparer.Ordinal);
            }
            catch (Exception e)
            {
                AppDelegate.LogFile("Failed to write " + FilePath + ": " + e.Message);
                return;
            }
            // Other processes can be in this code at the same time. Without the
            // mutex, the later write would silently overwrite whatever the
            // others recorded.
            lock (WriteGate)
            {
                Mutex mutex = null;
                var entered = false;
                try
                {
                    mutex = new Mutex(false, MutexName);
                    entered = EnterMutex(mutex);
                    if (!entered) return;
                    // Gate is taken only after the mutex, so readers in this process are not
                    // blocked while it waits for another process.
                    lock (Gate) WriteLocked(knownSourceIDs);
                }
                catch (Exception e)
                {
                    AppDelegate.LogFile("Failed to write " + FilePath + ": " + e.Message);
                }
                finally
                {
                    // Released only when it was entered, which includes the abandoned case.
                    if (entered) mutex.ReleaseMutex();
                    mutex?.Dispose();
                }
            }
        }

        private static void WriteLocked(HashSet<string> knownSourceIDs)
        {
            // Re-read under the mutex so changes written by other processes are merged in rather
            // than overwritten.
            var current = Read(FilePath);
            if (current == null) return; // unreadable: leave the file as it is

            // Entries for connections that no longer exist are thrown away.
            var merged = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
            foreach (var kv in current)
                if (knownSourceIDs.Contains(SourceIDOf(kv.Key))) merged[kv.Key] = kv.Value;
            foreach (var kv in pendingChanges)
            {
                if (!knownSourceIDs.Contains(SourceIDOf(kv.Key))) continue;
                Dictionary<string, object> entry;
                // The existing entry is copied before it is changed, so current stays as read for
                // the comparison below.
                entry = merged.TryGetValue(kv.Key, out entry) ? new Dictionary<string, object>(entry, StringComparer.Ordinal) : new Dictionary<string, object>(StringComparer.Ordinal);
                foreach (var pair in kv.Value)
                {
                    if (pair.Value == null) entry.Remove(pair.Key);
                    else entry[pair.Key] = pair.Value;
                }
                // An entry emptied by pending nulls is dropped from the file.
                if (entry.Count == 0) merged.Remove(kv.Key);
                else merged[kv.Key] = entry;
            }

            // An unchanged result is not written. If writing fails, the cache stays as it was and
            // pendingChanges is kept for the next try.
            if (ConnectionRecords.ValuesEqual(merged, current) || SourceFolder.WriteFile(FilePath, Encode(merged)))
            {
                fileEntries = merged;
                // Stamped after the write so RefreshLocked does not read this process's own write
                // back.
                fileStamp = SourceFolder.StampNow(FilePath);
                fileRead = true;
                pendingChanges.Clear();
            }
        }

        private static string SourceIDOf(string key)
        {
            var separator = key.IndexOf('/');
            // For example, "abc/item1" gives "abc", and a key with no '/' is returned whole.
            return separator < 0 ? key : key.Substring(0, separator);
        }

        private static bool EnterMutex(Mutex mutex)
        {
            try
            {
                if (mutex.WaitOne(MutexTimeout)) return true;
                AppDelegate.LogFile(FilePath + " is busy: it is written next time");
                return false;
            }
            catch (AbandonedMutexException)
            {
                // The previous writer stopped without releasing it; the mutex is now held.
                return true;
            }
        }

        // MARK: - File

        private static void RefreshLocked()
        {
            var stamp = SourceFolder.StampNow(FilePath);
            // fileRead is needed because a missing file and a never-read cache can both have a
            // null stamp, and Nullable.Equals treats those as equal.
            if (fileRead && Nullable.Equals(stamp, fileStamp)) return;
            // Unreadable files keep their last good values until they change.
            var entries = Read(FilePath);
            // Unreadable files keep their last good values until they change.
            if (entries == null) return;
            fileEntries = entries;
            fileStamp = stamp;
            fileRead = true;
        }

        private static Dictionary<string, object> EntryLocked(string key)
        {
            Dictionary<string, object> entry;
            // The cached entry goes through CopyValue before pending values are applied, so
            // fileEntries itself is not changed here.
            entry = fileEntries.TryGetValue(key, out entry) ? (Dictionary<string, object>)ConnectionSourceStore.CopyValue(entry) : new Dictionary<string, object>();
            Dictionary<string, object> pending;
            if (pendingChanges.TryGetValue(key, out pending))
            {
                foreach (var kv in pending)
                {
                    if (kv.Value == null) entry.Remove(kv.Key);
                    else entry[kv.Key] = ConnectionSourceStore.CopyValue(kv.Value);
                }
            }
            return entry.Count == 0 ? null : entry;
        }

        /// <summary>Read a connection-state file, or null if it is not readable.</summary>
        internal static Dictionary<string, Dictionary<string, object>> Read(string path)
        {
            byte[] data;
            try
            {
                // A missing file counts as empty rather than unreadable, so a write can still
                // create it.
                if (!File.Exists(path)) return new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
                data = File.ReadAllBytes(path);
            }
            catch (Exception e)
            {
                AppDelegate.LogFile("Failed to read " + path + ": " + e.Message);
                return null;
            }
            var dict = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
            if (data.Length == 0) return dict; // an empty file counts as no overlay yet
            // A root that is not a dictionary gives an empty result, and any item whose value is
            // not a dictionary is left out.
            var raw = SourceFolder.ParsePlist(data, path) as Dictionary<string, object>;
            if (raw != null)
            {
                foreach (var kv in raw)
                {
                    var entry = kv.Value as Dictionary<string, object>;
                    if (entry != null) dict[kv.Key] = entry;
                }
            }
            return dict;
        }

        /// <summary>Encode a connection-state file as XML, ordered by key.</summary>
        internal static byte[] Encode(IReadOnlyDictionary<string, Dictionary<string, object>> entries)
        {
            var plist = new Dictionary<string, object>();
            // Keys are inserted in ordinal order before writeXml serializes the dictionary, so the
            // same contents are written in the same order.
            foreach (var kv in entries.OrderBy(pair => pair.Key, StringComparer.Ordinal)) plist[kv.Key] = kv.Value;
            return System.Text.Encoding.UTF8.GetBytes(Plist.writeXml(plist));
        }
    }
}
