/*
 * Keeps the connections and groups of each added folder source in memory beside the built-in local
 * source. It reads each folder's two plist files and its per-group icon files, and writes edits
 * back by merging them with the last-read base and the current disk contents. File work for one
 * source runs under its ReadGate, mostly on background tasks. Shared state and ConnectionService's
 * global lists change under ListLock, which is taken inside a ReadGate and never the other way
 * round. Results are installed only if the source's Generation and folder still match the
 * snapshot. Device-local values go to ConnectionSourceOverlay, and additions a folder can't take
 * are moved to Local.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using MelsaVel.Source.Models;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Service.ConnectionSources {
    internal static class ConnectionSourceStore {
        /// <summary>
        /// Edits the two record lists in place and returns false to abandon the write.
        /// WriteSourceGated calls it under ListLock on deep copies of the shown records, so nothing
        /// it does is shown until WriteSourceGated installs the result.
        /// </summary>
        internal delegate bool RecordsChange(List<Dictionary<string, object>> connections, List<Dictionary<string, object>> groups);

        /// <summary>
        /// Outcome of a write. Written means both files hold the merge. Unchanged means the edit
        /// differed from the base only in ignored keys, or not at all, so no file was touched.
        /// Refused means the source is Local, unknown, not loaded or not available, or the change
        /// returned false. Failed means the folder was slow, missing, read-only, busy or
        /// unreadable, was only partly written, or the state was replaced during the write.
        /// </summary>
        internal enum SourceWriteResult {
            Written,
			Unchanged,
			Refused,
			Failed
        }

        /// <summary>
        /// Per-source cache. BaseConnections and BaseGroups are the records as last read from or
        /// written to disk, and they are the base of every three-way merge. Connections and Groups
        /// are the shown records, which may hold unwritten edits and overlay values. Generation
        /// rises when the state is forgotten or detached, so work that snapshotted it can drop its
        /// result.
        /// </summary>
        internal sealed class SourceState {
            /// <summary>
            /// Serializes file work for this source: reads, writes, icon saves and path changes
            /// hold it around their disk access.
            /// </summary>
            public readonly object ReadGate = new object();
            public ConnectionSourceStatus Status = ConnectionSourceStatus.Available;
            public bool IsReadOnly;
            public bool IsLoaded;
            public List<Dictionary<string, object>> BaseConnections = new List<Dictionary<string, object>>();
            public List<Dictionary<string, object>> BaseGroups = new List<Dictionary<string, object>>();
            /// <summary>
            /// File stamps matching the base lists; FilesChanged compares them with the files'
            /// current stamps to decide whether a reload is due.
            /// </summary>
            public FileStamp? ConnectionsStamp;
            public FileStamp? GroupsStamp;
            public List<object> Connections = new List<object>();
            public List<object> Groups = new List<object>();
            /// <summary>
            /// Icon bytes keyed by group ID, which is also the icon's file name in the folder.
            /// </summary>
            public Dictionary<string, byte[]> Icons = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            /// <summary>
            /// Top level of the model tree that BuildRoots built from the last installed records;
            /// RootsLocked returns this list as it is.
            /// </summary>
            public List<object> Roots = new List<object>();
            /// <summary>
            /// Raised by SetItemsLocked each time different items are installed; RevisionsLocked
            /// hands these values out for later comparison.
            /// </summary>
            public long Revision;
            /// <summary>
            /// Fingerprint of the installed items; an equal fingerprint makes SetItemsLocked return
            /// without replacing anything.
            /// </summary>
            public string Fingerprint = "";
            /// <summary>
            /// Set once a read has started or a Sync has run, so SyncForLoad and WaitForFirstReads
            /// don't start another first read; DetachLocked clears it again.
            /// </summary>
            public bool ReadStarted;
            /// <summary>
            /// Task of the latest read started for this state; callers wait on it with a timeout
            /// rather than awaiting it.
            /// </summary>
            public Task FirstRead;
            public long Generation;
        }

        /// <summary>
        /// Result of one ReadFolder pass. When Exists is false the rest stays at its defaults; a
        /// null record list means that file could not be read.
        /// </summary>
        private sealed class FolderRead {
            public bool Exists, IsReadOnly;
            public FileStamp? ConnectionsStamp, GroupsStamp;
            public List<Dictionary<string, object>> Connections, Groups;
            public Dictionary<string, byte[]> Icons = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        }

		/// <summary>
		/// One file kind during a write. PreOp holds the shown records before the change, and Mine
		/// holds the same records after it. Written is what the file holds once the write is done,
		/// or null if it failed. Rewrote tells whether the file was actually written rather than
		/// found already equal, and Stamp matches Written.
		/// </summary>
		private sealed class KindWrite {
            public KindWrite(List<Dictionary<string, object>> preOp, List<Dictionary<string, object>> mine) {
                PreOp = preOp; Mine = mine;
            }
            public List<Dictionary<string, object>> PreOp { get; }
            public List<Dictionary<string, object>> Mine { get; }
            public List<Dictionary<string, object>> Written; public bool Rewrote; public FileStamp? Stamp;
        }

        /// <summary>
        /// Everything a cross-source move needs, built under ListLock before any file is touched.
        /// Connections and Groups are copies of the items picked directly; InnerConnections and
        /// InnerGroups are copies of those reached through moved groups. The Origin lists say what
        /// to remove from the origin. RotatedConnections pairs connection IDs renamed because the
        /// destination had them, GroupIDs pairs every moved group's old and final ID, and Renames
        /// holds the changed keys handed back to the caller.
        /// </summary>
        private sealed class MovePlan {
            public List<Dictionary<string, object>> Connections = new List<Dictionary<string, object>>(), InnerConnections = new List<Dictionary<string, object>>(), Groups = new List<Dictionary<string, object>>(), InnerGroups = new List<Dictionary<string, object>>();
            public List<string> OriginConnectionIDs = new List<string>(), OriginGroupIDs = new List<string>();
            public List<(string From, string To)> RotatedConnections = new List<(string From, string To)>(), GroupIDs = new List<(string From, string To)>();
            public Dictionary<ConnectionItemKey, ConnectionItemKey> Renames = new Dictionary<ConnectionItemKey, ConnectionItemKey>();
        }

        /// <summary>
        /// The same lock ConnectionService uses for its global lists, so source state and those
        /// lists change together.
        /// </summary>
        private static object ListLock { get { return ConnectionService.ConnectionListLock; } }
        /// <summary>
        /// SyncForLoad waits at most one second for first reads and then goes on with whatever is
        /// ready; the reads keep running.
        /// </summary>
        private static readonly TimeSpan FirstReadWait = TimeSpan.FromSeconds(1.0);
        /// <summary>
        /// WaitForFirstReads waits up to three times SourceFolder.Timeout in total for all pending
        /// first reads.
        /// </summary>
        private static readonly TimeSpan FirstReadsWait = TimeSpan.FromTicks(SourceFolder.Timeout.Ticks * 3);
        /// <summary>
        /// Added sources in list order, without Local. SetSourcesLocked replaces the list as a
        /// whole rather than changing it in place, so a copy taken under the lock stays stable.
        /// </summary>
        private static List<ConnectionSource> addedSources = new List<ConnectionSource>();
        /// <summary>
        /// State of each added source by ID; Local has no entry here, and its records come from
        /// ConnectionService.
        /// </summary>
        private static readonly Dictionary<string, SourceState> states = new Dictionary<string, SourceState>(StringComparer.Ordinal);
        /// <summary>
        /// Signature last reported by TakeSourcesChangedLocked.
        /// </summary>
        private static string publishedSignature = "";
        /// <summary>
        /// Keys whose differences alone don't make the connections file count as changed. Together
        /// with the connection overlay keys, they are also handed to ConnectionRecords.Merge as
        /// ignored keys.
        /// </summary>
        private static readonly string[] SecretKeys = {
            "DatabasePassword", "ServerPassword", "PrivateKeyPassword", "ServerPrivateKeyData",
            "DatabaseKeyPassword", "SafeModeLevel", "AdvancedSafeModeLevel", "PrivateKeyData",
            "PrivateKeyPass", "TlsKeyPassword", "SafeMode", "AdvancedSafeMode"
        };
        private static readonly HashSet<string> ConnectionFileIgnoredKeys = new HashSet<string>(ConnectionSourceOverlay.ConnectionKeys.Concat(SecretKeys), StringComparer.Ordinal);
        private static readonly HashSet<string> GroupFileIgnoredKeys = new HashSet<string>(ConnectionSourceOverlay.GroupKeys, StringComparer.Ordinal);
        /// <summary>
        /// Used for merges between in-memory lists, where every key counts.
        /// </summary>
        private static readonly HashSet<string> NoKeys = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Sources with a write task queued but not yet started. RunScheduledWrite removes the ID
        /// before it writes, so an edit made during that write queues one more.
        /// </summary>
        private static readonly HashSet<string> scheduledWrites = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Write tasks not yet finished, which FlushChangedSources waits on; each task removes
        /// itself when it ends.
        /// </summary>
        private static readonly List<Task> runningWrites = new List<Task>();
        /// <summary>
        /// Makes the shared-path migration run once even when several threads call it.
        /// </summary>
        private static readonly object MigrationGate = new object();
        /// <summary>
        /// The source list is read lazily the first time it's needed; after that only
        /// ApplySourceList and RefreshSourceList change it.
        /// </summary>
        private static bool sourceListRead;
        /// <summary>
        /// Stamp of the list file at the last read or write of it, so RefreshSourceList reloads
        /// only when the file changed from elsewhere.
        /// </summary>
        private static FileStamp? sourceListStamp;
        private static bool migrationChecked;
        /// <summary>
        /// Maps the old key of every connection moved between sources or rescued to Local to its
        /// new key, and MovedKey follows chains through it; movedGroupKeys below does the same for
        /// groups.
        /// </summary>
        private static readonly Dictionary<ConnectionItemKey, ConnectionItemKey> movedConnectionKeys = new Dictionary<ConnectionItemKey, ConnectionItemKey>();
        private static readonly Dictionary<ConnectionItemKey, ConnectionItemKey> movedGroupKeys = new Dictionary<ConnectionItemKey, ConnectionItemKey>();

        private static void OnRecordsChanged(string sourceID) {
            ScheduleWriteLocked(sourceID);
        }

        private static void OnSourceListChanged() {
            ConnectionSourceOverlay.ScheduleWrite();
        }

        /// <summary>
        /// Local always comes first, then the added sources in list order. A new list is returned
        /// each time, so callers may keep it.
        /// </summary>
        internal static List<ConnectionSource> SourcesLocked() {
            EnsureSourceListLocked();
            var sources = new List<ConnectionSource>(addedSources.Count + 1) { ConnectionSource.Local };
            sources.AddRange(addedSources);
            return sources;
        }

        internal static bool HasAddedSourcesLocked() {
            EnsureSourceListLocked();
            return addedSources.Count > 0;
        }

        /// <summary>
        /// Local is answered without touching the list; an unknown ID gives null.
        /// </summary>
        internal static ConnectionSource SourceLocked(string id) {
            if (id == "local") return ConnectionSource.Local;
            EnsureSourceListLocked();
            return addedSources.FirstOrDefault(source => source.Id == id);
        }

        /// <summary>
        /// Maps an item's source ID to a known source. Null, empty, "local" or an ID no longer in
        /// the list all count as Local, so items of a removed source rank with Local.
        /// </summary>
        internal static string SourceIdOfLocked(string itemSourceID) {
            if (string.IsNullOrEmpty(itemSourceID) || itemSourceID == "local") return "local";
            EnsureSourceListLocked();
            return addedSources.Any(source => source.Id == itemSourceID) ? itemSourceID : "local";
        }

        /// <summary>
        /// Finds another source, Local included, whose folder is the same as path. exceptID lets a
        /// source moving to a new folder ignore itself, and null checks every source.
        /// </summary>
        internal static ConnectionSource SourceUsingFolderLocked(string path, string exceptID) {
            return SourcesLocked().FirstOrDefault(source => source.Id != exceptID && SourceFolder.IsSameFolder(path, FolderOfLocked(source.Id)));
        }

        /// <summary>
        /// Reads the list file once. New states start with ReadStarted false, so their first read
        /// begins later in SyncForLoad, WaitForFirstReads or Sync.
        /// </summary>
        private static void EnsureSourceListLocked() {
            if (sourceListRead) return;
            sourceListRead = true;
            sourceListStamp = ConnectionSourceList.Stamp();
            SetSourcesLocked(ConnectionSourceList.ReadSources());
        }

        /// <summary>
        /// Adds a folder as a new source, with an uppercase GUID as its ID and the folder's name
        /// when name is blank. Returns null when the path can't be normalized, another source
        /// already uses the folder, or ConnectionSourceList.AddSource gives no list.
        /// </summary>
        internal static ConnectionSource AddSource(string path, string name) {
            var comparable = SourceFolder.ComparablePath(path);
            if (comparable == null) return null;
            lock (ListLock) if (SourceUsingFolderLocked(comparable, null) != null) return null;
            var chosenName = (name ?? "").Trim();
            var source = new ConnectionSource(
                Guid.NewGuid().ToString().ToUpperInvariant(),
                chosenName.Length == 0 ? ConnectionSourceList.FolderName(comparable) : chosenName,
                comparable);
            var added = ConnectionSourceList.AddSource(source);
            if (added == null) return null;
            ApplySourceList(added);
            return source;
        }

        /// <summary>
        /// Local and unknown IDs are ignored. The source's models leave the global lists when
        /// ApplySourceList forgets it.
        /// </summary>
        internal static void RemoveSource(string id) {
            lock (ListLock) if (id == "local" || SourceLocked(id) == null) return;
            ApplySourceList(ConnectionSourceList.RemoveSource(id));
        }

        /// <summary>
        /// A blank name falls back to the folder's name, and a name equal to the current one writes
        /// nothing.
        /// </summary>
        internal static void RenameSource(string id, string name) {
            ConnectionSource current;
            lock (ListLock) current = id == "local" ? null : SourceLocked(id);
            if (current == null) return;
            var chosenName = (name ?? "").Trim();
            var newName = chosenName.Length == 0 ? ConnectionSourceList.FolderName(current.Path) : chosenName;
            if (newName == current.Name) return;
            ApplySourceList(ConnectionSourceList.RenameSource(id, newName));
        }

        /// <summary>
        /// Points a source at another folder. Edits not yet written go to the old folder first,
        /// under the source's ReadGate, and if that write fails the additions are moved to Local,
        /// so the detach that follows loses none of them. Returns true at once for the same folder.
        /// Returns false when the source is Local or unknown, the path can't be normalized, another
        /// source uses the folder, or the list file couldn't be written.
        /// </summary>
        internal static bool SetSourcePath(string id, string path) {
            ConnectionSource current;
            SourceState saved;
            var comparable = SourceFolder.ComparablePath(path);
            IReadOnlyList<ConnectionSource> next;
            bool changed;
            lock (ListLock) {
                current = id == "local" ? null : SourceLocked(id);
                if (current == null || comparable == null) return false;
                if (SourceFolder.IsSameFolder(comparable, current.Path)) return true;
                if (SourceUsingFolderLocked(comparable, id) != null) return false;
                states.TryGetValue(id, out saved);
            }
            changed = false;
            if (saved != null) Monitor.Enter(saved.ReadGate);
            try {
                ConnectionSource known;
                lock (ListLock) {
                    // Only a state still current for the old folder and holding unwritten edits
                    // needs the flush; a missing old folder is not written to.
                    known = saved != null && IsCurrentLocked(id, saved, current.Path) && HasChangesLocked(saved) ? current : null;
                }
                if (known != null && SourceFolder.Exists(current.Path) &&
                    WriteSourceGated(id, saved, current.Path, null, out changed) == SourceWriteResult.Failed) {
                    changed |= RescueAdditions(id, saved, true, true);
                }
                next = ConnectionSourceList.SetSourcePath(id, comparable);
            } finally {
                if (saved != null) Monitor.Exit(saved.ReadGate);
            }
            if (changed) ConnectionService.PublishSourceChanges();
            if (next == null) return false;
            ApplySourceList(next);
            return true;
        }

        /// <summary>
        /// Installs a list just written by ConnectionSourceList. Taking a new stamp keeps
        /// RefreshSourceList from treating this process's own write as an outside change. Each new
        /// or repointed source gets its first read started here.
        /// </summary>
        private static void ApplySourceList(IReadOnlyList<ConnectionSource> sources) {
            lock (ListLock) {
                EnsureSourceListLocked();
                sourceListStamp = ConnectionSourceList.Stamp();
                foreach (var id in SetSourcesLocked(sources)) {
                    states[id].ReadStarted = true;
                    states[id].FirstRead = StartRead(id);
                }
                ConnectionService.PublishedChangeLocked();
            }
            ConnectionService.PublishSourceChanges();
            OnSourceListChanged();
        }

        /// <summary>
        /// Reloads the list file when its stamp changed since the last read or write. When the list
        /// hasn't been read yet, it is only loaded, and the method returns false with nothing to
        /// read. Otherwise it returns true only if some ID, name or path differs, while toRead
        /// names new or repointed sources for the caller to read.
        /// </summary>
        private static bool RefreshSourceList(out List<string> toRead) {
            toRead = new List<string>();
            var stamp = ConnectionSourceList.Stamp();
            lock (ListLock) {
                if (!sourceListRead) { EnsureSourceListLocked(); return false; }
                if (Nullable.Equals(stamp, sourceListStamp)) return false;
                sourceListStamp = stamp;
                var before = ListSignatureLocked();
                toRead = SetSourcesLocked(ConnectionSourceList.ReadSources());
                if (ListSignatureLocked() == before) return false;
                ConnectionService.PublishedChangeLocked();
                return true;
            }
        }

        /// <summary>
        /// Reconciles states with a new list. Sources no longer listed are forgotten, new ones (or
        /// listed ones without a state) get a fresh state, and ones whose folder changed are
        /// detached; the returned IDs need a read. Example: old list [A at /x, B] and new list [A
        /// at /y, C] forgets B, detaches A, creates C and returns [A, C].
        /// </summary>
        private static List<string> SetSourcesLocked(IReadOnlyList<ConnectionSource> sources) {
            var toRead = new List<string>();
            foreach (var source in addedSources) {
                if (!sources.Any(other => other.Id == source.Id)) ForgetLocked(source.Id);
            }
            foreach (var source in sources) {
                var current = addedSources.FirstOrDefault(other => other.Id == source.Id);
                if (current == null || !states.ContainsKey(source.Id)) {
                    states[source.Id] = new SourceState();
                    toRead.Add(source.Id);
                } else if (!SourceFolder.IsSameFolder(current.Path, source.Path)) {
                    DetachLocked(source.Id);
                    toRead.Add(source.Id);
                }
            }
            addedSources = sources.ToList();
            return toRead;
        }

        /// <summary>
        /// Generation is raised before the state is dropped, so a read or write still holding it
        /// sees the mismatch and discards its result. The source's models, and any null entries,
        /// leave the global lists.
        /// </summary>
        private static void ForgetLocked(string id) {
            SourceState state;
            if (states.TryGetValue(id, out state)) state.Generation++;
            states.Remove(id);
            ConnectionService.connections = ConnectionService.connections
                .Where(connection => connection != null && connection.SourceID != id).ToList();
            ConnectionService.groups = ConnectionService.groups
                .Where(group => group != null && group.SourceID != id).ToList();
        }

        /// <summary>
        /// Keeps the same SourceState object, whose ReadGate other threads may hold, but clears
        /// everything read from the old folder so none of it becomes the base for the new one.
        /// </summary>
        private static void DetachLocked(string id) {
            var state = states[id];
            state.Generation++;
            state.Status = ConnectionSourceStatus.Available;
            state.IsLoaded = false;
            state.ReadStarted = false;
            state.BaseConnections = new List<Dictionary<string, object>>();
            state.BaseGroups = new List<Dictionary<string, object>>();
            state.ConnectionsStamp = null;
            state.GroupsStamp = null;
            SetItemsLocked(id, state, new List<object>(), new List<object>(), new Dictionary<string, byte[]>(StringComparer.Ordinal));
        }

        /// <summary>
        /// Covers IDs, names and paths only; RefreshSourceList uses it to tell a real list change
        /// from a rewrite with the same content.
        /// </summary>
        private static string ListSignatureLocked() {
            return string.Join("\n", addedSources.Select(source => source.Id + "|" + source.Name + "|" + source.Path));
        }

        /// <summary>
        /// Turns the SharedConnectionPath app setting into an added source, once per process. A
        /// path that can't be normalized or is already used marks the migration done. If the list
        /// write fails the migration stays unmarked, so the next launch tries again. Errors are
        /// logged, not rethrown.
        /// </summary>
        internal static void MigrateCustomPathIfNeeded() {
            lock (MigrationGate) {
                if (migrationChecked) return;
                migrationChecked = true;
                try {
                    if (ConnectionSourceList.MigratedCustomPath()) return;
                    var path = AppDelegate.AppSetting?.SharedConnectionPath;
                    if (string.IsNullOrWhiteSpace(path)) return;
                    var comparable = SourceFolder.ComparablePath(path);
                    bool alreadyAdded;
                    lock (ListLock) alreadyAdded = comparable == null || SourceUsingFolderLocked(comparable, null) != null;
                    if (alreadyAdded) {
                        ConnectionSourceList.SetMigratedCustomPath();
                        return;
                    }
                    var source = new ConnectionSource(
                        Guid.NewGuid().ToString().ToUpperInvariant(),
                        ConnectionSourceList.FolderName(comparable),
                        comparable);
                    var added = ConnectionSourceList.AddMigratedSource(source);
                    if (added == null) {
                        AppDelegate.LogFile("Failed to add the connections folder " + comparable + ": it is tried again at the next launch");
                        return;
                    }
                    ApplySourceList(added);
                } catch (Exception error) {
                    AppDelegate.LogFile("Failed to migrate the connections folder: " + error.Message);
                }
            }
        }

        internal static IReadOnlyList<ConnectionSourceInfo> SourceInfosLocked() {
            return SourcesLocked().Select(source => new ConnectionSourceInfo(source, StatusLocked(source.Id), IsReadOnlyLocked(source.Id), IsLoadedLocked(source.Id))).ToList();
        }

        private static bool IsLoadedLocked(string sourceID) {
            if (sourceID == "local") return true;
            SourceState state;
            return states.TryGetValue(sourceID, out state) && state.IsLoaded;
        }

        /// <summary>
        /// Local is always available; an unknown source, or one without a state, is Unavailable.
        /// </summary>
        internal static ConnectionSourceStatus StatusLocked(string sourceID) {
            if (sourceID == "local") return ConnectionSourceStatus.Available;
            SourceState state;
            if (SourceLocked(sourceID) == null || !states.TryGetValue(sourceID, out state)) return ConnectionSourceStatus.Unavailable;
            return state.Status;
        }

        /// <summary>
        /// An added source takes edits only when it is loaded and available, and its folder was
        /// writable at the last read or write; unknown sources are read-only.
        /// </summary>
        internal static bool IsReadOnlyLocked(string sourceID) {
            if (sourceID == "local") return false;
            SourceState state;
            if (SourceLocked(sourceID) == null || !states.TryGetValue(sourceID, out state)) return true;
            return !state.IsLoaded || state.Status != ConnectionSourceStatus.Available || state.IsReadOnly;
        }

        internal static string FolderOfLocked(string sourceID) {
            if (sourceID == "local") return ConnectionService.LocalFolder();
            return SourceLocked(sourceID)?.Path;
        }

        /// <summary>
        /// Current Revision of every added source that has a state; a later revision shows its
        /// items were reinstalled since.
        /// </summary>
        internal static Dictionary<string, long> RevisionsLocked() {
            EnsureSourceListLocked();
            var revisions = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (var source in addedSources) {
                SourceState state;
                if (states.TryGetValue(source.Id, out state)) revisions[source.Id] = state.Revision;
            }
            return revisions;
        }

        /// <summary>
        /// Returns the state's own list, not a copy; an unknown source gives an empty list.
        /// </summary>
        internal static List<object> RootsLocked(string sourceID) {
            SourceState state;
            return states.TryGetValue(sourceID, out state) ? state.Roots : new List<object>();
        }

        internal static byte[] GroupIconLocked(string sourceID, string groupID) {
            SourceState state;
            byte[] bytes;
            return states.TryGetValue(sourceID, out state) && state.Icons.TryGetValue(groupID, out bytes) ? bytes : null;
        }

        /// <summary>
        /// True once per change of the signature: the first call after a change reports and stores
        /// it, and a second call returns false.
        /// </summary>
        internal static bool TakeSourcesChangedLocked() {
            var signature = SignatureLocked();
            if (signature == publishedSignature) return false;
            publishedSignature = signature;
            return true;
        }

        /// <summary>
        /// Covers the status, read-only and loaded flags besides identity, so a folder going
        /// missing counts as a change even when no item changed.
        /// </summary>
        private static string SignatureLocked() {
            return string.Join("\n", SourcesLocked().Select(source => source.Id + "|" + source.Name + "|" + source.Path + "|" +
                StatusLocked(source.Id) + "|" + IsReadOnlyLocked(source.Id) + "|" + IsLoadedLocked(source.Id)));
        }

        /// <summary>
        /// Probes the folder now, outside ListLock and without touching the cache. A missing folder
        /// is Unavailable, and a file that ReadRecords can't parse makes the source Unreadable.
        /// Otherwise the source is read-only if the cached state says so or the folder isn't
        /// writable now.
        /// </summary>
        internal static (ConnectionSourceStatus Status, bool ReadOnly) CurrentState(string sourceID) {
            if (sourceID == "local") return (ConnectionSourceStatus.Available, false);
            string path;
            lock (ListLock) {
                var source = SourceLocked(sourceID);
                if (source == null) return (ConnectionSourceStatus.Unavailable, true);
                path = source.Path;
            }
            if (!SourceFolder.Exists(path)) return (ConnectionSourceStatus.Unavailable, true);
            var connectionsPath = Path.Combine(path, "Connections.plist");
            var groupsPath = Path.Combine(path, "ConnectionGroups.plist");
            if (SourceFolder.ReadRecords(connectionsPath) == null || SourceFolder.ReadRecords(groupsPath) == null)
                return (ConnectionSourceStatus.Unreadable, true);
            bool readOnly;
            lock (ListLock) readOnly = IsReadOnlyLocked(sourceID);
            return (ConnectionSourceStatus.Available, readOnly || !SourceFolder.IsWritable(path));
        }

        /// <summary>
        /// Refresh run before a load. Sources never read, or new or repointed in the list, get a
        /// read started and are waited on up to FirstReadWait. Loaded, available sources whose file
        /// stamps moved are synced with waits false, so a source busy with other file work is
        /// skipped. Sources whose first read is still running are waited on too. Returns whether
        /// the list or any items changed.
        /// </summary>
        internal static bool SyncForLoad() {
            var changed = RefreshSourceList(out var newSources);
            var blocking = new List<Task>();
            var settled = new List<(string ID, string Folder, FileStamp? ConnectionsStamp, FileStamp? GroupsStamp)>();
            lock (ListLock) {
                foreach (var source in addedSources) {
                    SourceState state;
                    if (!states.TryGetValue(source.Id, out state)) continue;
                    if (!state.ReadStarted || newSources.Contains(source.Id)) {
                        state.ReadStarted = true;
                        state.FirstRead = StartRead(source.Id);
                        blocking.Add(state.FirstRead);
                    } else if (state.IsLoaded && state.Status == ConnectionSourceStatus.Available) {
                        settled.Add((source.Id, source.Path, state.ConnectionsStamp, state.GroupsStamp));
                    } else if (!state.IsLoaded && state.FirstRead != null && !state.FirstRead.IsCompleted) {
                        blocking.Add(state.FirstRead);
                    }
                }
            }
            // The folder is part of the key: a source opened at a new place must not count as
            // settled by the files of the folder it had left, which can carry the same name.
            foreach (var source in settled) {
                if (FilesChanged(source.Folder, source.ConnectionsStamp, source.GroupsStamp)) changed |= Sync(source.ID, false);
            }
            if (blocking.Count > 0) {
                // A timeout leaves the reads running; StartRead publishes their results when they
                // finish.
                try { Task.WaitAll(blocking.ToArray(), FirstReadWait); } catch (Exception) { }
            }
            return changed;
        }

        /// <summary>
        /// Waits, up to FirstReadsWait in total, for every added source that is available but not
        /// loaded yet. Where the first read has already finished, a task that only takes and
        /// releases ReadGate is waited on instead, so a Sync holding the gate at that moment
        /// finishes first.
        /// </summary>
        internal static void WaitForFirstReads() {
            var blocking = new List<Task>();
            lock (ListLock) {
                EnsureSourceListLocked();
                foreach (var source in addedSources) {
                    SourceState state;
                    if (!states.TryGetValue(source.Id, out state) || state.IsLoaded || state.Status != ConnectionSourceStatus.Available) continue;
                    if (!state.ReadStarted) {
                        state.ReadStarted = true;
                        state.FirstRead = StartRead(source.Id);
                    }
                    var read = state.FirstRead;
                    if (read != null && !read.IsCompleted) blocking.Add(read);
                    else {
                        var gate = state.ReadGate;
                        // LongRunning gives the probe its own thread rather than a pool thread.
                        blocking.Add(Task.Factory.StartNew(delegate { lock (gate) { } }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default));
                    }
                }
            }
            if (blocking.Count == 0) return;
            try { Task.WaitAll(blocking.ToArray(), FirstReadsWait); } catch (Exception) { }
        }

        /// <summary>
        /// Returns whether a reload pass ran, which happens when the list changed or any source was
        /// synced, and sets changed when visible data changed. Sources new in the list, or judged
        /// modified by IsModified, are synced with waits true; the others only get their icon files
        /// compared.
        /// </summary>
        internal static bool ReloadModifiedSources(out bool changed) {
            changed = RefreshSourceList(out var newSources);
            var reloadPassed = changed;
            List<ConnectionSource> sources;
            lock (ListLock) sources = addedSources.ToList();
            foreach (var source in sources) {
                if (newSources.Contains(source.Id) || IsModified(source)) {
                    reloadPassed = true;
                    changed |= Sync(source.Id, true);
                } else {
                    changed |= ReloadIcons(source);
                }
            }
            return reloadPassed;
        }

        /// <summary>
        /// Re-reads the icon of each current group ID without waiting for ReadGate, so a source
        /// busy elsewhere is skipped. A file that can't be read keeps its cached bytes, a file read
        /// as absent drops its icon, and cached icons of groups no longer listed are dropped.
        /// Example: with cached icons for G1 and G2, and only G1 listed now with the same bytes on
        /// disk, no file differs, but G2 left, so the set {G1} is installed.
        /// </summary>
        private static bool ReloadIcons(ConnectionSource source) {
            List<string> groupIDs;
            SourceState state; Dictionary<string, byte[]> saved; long generation;
            lock (ListLock) {
                if (!states.TryGetValue(source.Id, out state) || !state.IsLoaded || state.Status != ConnectionSourceStatus.Available) return false;
                groupIDs = IconIDs(Records(state.Groups)).ToList();
                saved = state.Icons; generation = state.Generation;
            }
            // No groups and no cached icons leave nothing to compare.
            if (groupIDs.Count == 0 && saved.Count == 0) return false;
            if (!Monitor.TryEnter(state.ReadGate)) return false;
            try {
                var read = new Dictionary<string, byte[]>(StringComparer.Ordinal);
                var changed = false;
                foreach (var groupID in groupIDs) {
                    saved.TryGetValue(groupID, out var current);
                    byte[] bytes;
                    if (!SourceFolder.TryReadBytes(Path.Combine(source.Path, groupID), out bytes)) {
                        if (current != null) read[groupID] = current;
                        continue;
                    }
                    if (bytes != null) read[groupID] = bytes;
                    changed |= current == null ? bytes != null : bytes == null || !current.AsSpan().SequenceEqual(bytes);
                }
                changed |= saved.Keys.Any(groupID => !groupIDs.Contains(groupID));
                if (!changed) return false;
                lock (ListLock) {
                    // The state may have been detached or repointed while the files were read.
                    if (state.Generation != generation || !IsCurrentLocked(source.Id, state, source.Path)) return false;
                    return SetItemsLocked(source.Id, state, state.Connections, state.Groups, read);
                }
            } finally { Monitor.Exit(state.ReadGate); }
        }

        /// <summary>
        /// Decides whether a source needs a full Sync. A missing folder counts only if it isn't
        /// already known as Unavailable, an unavailable or unloaded source always tries again, and
        /// a flip in writability counts; otherwise the file stamps decide. isReadOnly equal to
        /// IsWritable means the two disagree, for example read-only at the last read but writable
        /// now.
        /// </summary>
        private static bool IsModified(ConnectionSource source) {
            bool isLoaded, isReadOnly;
            ConnectionSourceStatus status;
            FileStamp? connectionsStamp, groupsStamp;
            lock (ListLock) {
                SourceState state;
                if (!states.TryGetValue(source.Id, out state)) return false;
                (status, isReadOnly, connectionsStamp, groupsStamp) = (state.Status, state.IsReadOnly, state.ConnectionsStamp, state.GroupsStamp);
                isLoaded = state.IsLoaded;
            }
            if (!SourceFolder.Exists(source.Path)) return status != ConnectionSourceStatus.Unavailable;
            if (status != ConnectionSourceStatus.Available || !isLoaded) return true;
            if (isReadOnly == SourceFolder.IsWritable(source.Path)) return true;
            return FilesChanged(source.Path, connectionsStamp, groupsStamp);
        }

        /// <summary>
        /// True when either file's current stamp differs from the one recorded with the base.
        /// </summary>
        private static bool FilesChanged(string folder, FileStamp? connectionsStamp, FileStamp? groupsStamp) {
            return !Nullable.Equals(SourceFolder.Stamp(Path.Combine(folder, "Connections.plist")), connectionsStamp) ||
                !Nullable.Equals(SourceFolder.Stamp(Path.Combine(folder, "ConnectionGroups.plist")), groupsStamp);
        }

        /// <summary>
        /// Runs Sync with waits true on a long-running task and publishes if anything changed.
        /// Exceptions are logged inside the task, so waiters only use it for timing.
        /// </summary>
        private static Task StartRead(string sourceID) {
            return Task.Factory.StartNew(delegate {
                try { if (Sync(sourceID, true)) ConnectionService.PublishSourceChanges(); }
                catch (Exception error) { AppDelegate.LogFile("Failed to read a connection source: " + error.Message); }
            }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        /// <summary>
        /// Brings one source up to date. Unwritten edits are written first, so the read that
        /// follows starts from a base that matches disk. If that write fails, the read is skipped
        /// and only whether additions were rescued is returned. With waits false, it returns false
        /// at once when another thread holds ReadGate.
        /// </summary>
        internal static bool Sync(string sourceID, bool waits = true) {
            SourceState state;
            lock (ListLock) {
                EnsureSourceListLocked();
                states.TryGetValue(sourceID, out state);
            }
            if (state == null) return false;
            if (waits) Monitor.Enter(state.ReadGate);
            else if (!Monitor.TryEnter(state.ReadGate)) return false;
            try {
                ConnectionSource source;
                bool hasChanges;
                lock (ListLock) {
                    source = SourceLocked(sourceID);
                    SourceState current;
                    // A state object other than the snapshot means the source was forgotten and
                    // added again meanwhile.
                    if (source == null || !states.TryGetValue(sourceID, out current) || current != state) return false;
                    hasChanges = HasChangesLocked(state);
                    state.ReadStarted = true;
                }
                var rescued = false;
                if (hasChanges && WriteSourceGated(sourceID, state, source.Path, null, out rescued) == SourceWriteResult.Failed) return rescued;
                return ReadAndApply(sourceID, state, source) | rescued;
            } finally {
                Monitor.Exit(state.ReadGate);
            }
        }

        /// <summary>
        /// Copies the shown records before reading, reads the folder without ListLock, and then
        /// merges: WithChangesSince applies edits made in memory during the read onto the adopted
        /// file records. A missing, read-only or unreadable folder first has its unwritten
        /// additions rescued to Local. If the state's Generation or folder changed meanwhile, only
        /// the rescue result is returned.
        /// </summary>
        private static bool ReadAndApply(string sourceID, SourceState state, ConnectionSource source) {
            long generation;
            List<Dictionary<string, object>> preRead, preReadGroups;
            lock (ListLock) {
                if (!IsCurrentLocked(sourceID, state, source.Path)) return false;
                generation = state.Generation;
                preRead = RecordCopies(state.Connections);
                preReadGroups = RecordCopies(state.Groups);
            }
            var read = ReadFolder(source.Path);
            var rescued = false;
            if (!read.Exists || read.IsReadOnly || read.Connections == null || read.Groups == null)
                rescued = RescueAdditions(sourceID, state, true, true);
            lock (ListLock) {
                if (state.Generation != generation) return rescued;
                var current = SourceLocked(sourceID);
                if (current == null || !SourceFolder.IsSameFolder(current.Path, source.Path)) return rescued;
                var before = SignatureLocked();
                var itemsChanged = ApplyLocked(current, state, read, preRead, preReadGroups);
                // A status or read-only change alters the signature without changing any item, and
                // it still needs publishing.
                if (SignatureLocked() != before && !itemsChanged) {
                    ConnectionService.PublishedChangeLocked();
                    itemsChanged = true;
                }
                return itemsChanged | rescued;
            }
        }

        /// <summary>
        /// Each stamp is taken before its file is read, so a file replaced between the two is read
        /// again at the next check instead of being taken as unchanged. Icons are read only for
        /// group IDs usable as file names, and missing icon files are skipped.
        /// </summary>
        private static FolderRead ReadFolder(string folder) {
            var read = new FolderRead { Exists = SourceFolder.Exists(folder) };
            if (!read.Exists) return read;
            read.IsReadOnly = !SourceFolder.IsWritable(folder);
            var connectionsPath = Path.Combine(folder, "Connections.plist");
            var groupsPath = Path.Combine(folder, "ConnectionGroups.plist");
            read.ConnectionsStamp = SourceFolder.Stamp(connectionsPath);
            read.GroupsStamp = SourceFolder.Stamp(groupsPath);
            read.Connections = SourceFolder.ReadRecords(connectionsPath);
            read.Groups = SourceFolder.ReadRecords(groupsPath);
            if (read.Groups != null) {
                foreach (var groupID in IconIDs(read.Groups)) {
                    var bytes = SourceFolder.ReadBytes(Path.Combine(folder, groupID));
                    if (bytes != null) read.Icons[groupID] = bytes;
                }
            }
            return read;
        }

        /// <summary>
        /// Returns the string IDs usable as file names, without duplicates. Example: IDs "A", "A",
        /// ".." and "x/y" give ["A"], since ".." is refused and "/" is invalid in file names on
        /// both Windows and Unix.
        /// </summary>
        private static IEnumerable<string> IconIDs(List<Dictionary<string, object>> groups) {
            var invalid = Path.GetInvalidFileNameChars();
            return groups.Select(ConnectionRecords.Id).OfType<string>()
                .Where(id => id != "." && id != ".." && id.IndexOfAny(invalid) < 0).Distinct(StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Folds one ReadFolder result into the state. A missing folder empties the state and marks
        /// it Unavailable and unloaded. An unreadable file marks it Unreadable but keeps the last
        /// items and base. Otherwise the file records are adopted with overlay values, merged with
        /// edits made during the read, and become the new base and stamps.
        /// </summary>
        private static bool ApplyLocked(ConnectionSource source, SourceState state, FolderRead read, List<Dictionary<string, object>> preReadConnections, List<Dictionary<string, object>> preReadGroups) {
            if (!read.Exists) {
                state.Status = ConnectionSourceStatus.Unavailable;
                state.IsLoaded = false;
                state.BaseConnections = new List<Dictionary<string, object>>();
                state.BaseGroups = new List<Dictionary<string, object>>();
                state.ConnectionsStamp = null;
                state.GroupsStamp = null;
                return SetItemsLocked(source.Id, state, new List<object>(), new List<object>(), new Dictionary<string, byte[]>(StringComparer.Ordinal));
            }
            state.IsReadOnly = read.IsReadOnly;
            if (read.Connections == null || read.Groups == null) { state.Status = ConnectionSourceStatus.Unreadable; return false; }
            state.Status = ConnectionSourceStatus.Available;
            var overlay = ConnectionSourceOverlay.Entries(source.Id);
            // The base is the snapshot taken before the read, so an edit made while the files were
            // read survives on top of the adopted records.
            var connections = WithChangesSince(preReadConnections, state.Connections, Adopt(read.Connections, overlay, ConnectionSourceOverlay.ConnectionKeys, source, "connection"));
            var groups = WithChangesSince(preReadGroups, state.Groups, Adopt(read.Groups, overlay, ConnectionSourceOverlay.GroupKeys, source, "group"));
            // Overlay entries of items gone from the file are cleared, and device-local values the
            // overlay lacks are pinned from what each item shows; the probe models only compute
            // those values and are then thrown away.
            PruneOverlayLocked(source.Id, overlay, connections, groups);
            PinDeviceLocalLocked(source.Id, overlay, connections, ConnectionSourceOverlay.ConnectionKeys,
                raw => { var probe = new Connection(); probe.InitData(raw, source.Id); return probe.SavedValues(ConnectionSourceOverlay.ConnectionKeys); });
            PinDeviceLocalLocked(source.Id, overlay, groups, ConnectionSourceOverlay.GroupKeys,
                raw => { var probe = new ConnectionGroup(); probe.InitData(raw, source.Id); return probe.SavedValues(ConnectionSourceOverlay.GroupKeys); });
            state.BaseConnections = read.Connections;
            state.BaseGroups = read.Groups;
            state.ConnectionsStamp = read.ConnectionsStamp;
            state.GroupsStamp = read.GroupsStamp;
            state.IsLoaded = true;
            return SetItemsLocked(source.Id, state, connections, groups, read.Icons);
        }

        /// <summary>
        /// Turns file records into shown ones. Records without an ID are skipped, a repeated ID
        /// keeps only its first record and logs the rest, and each kept record is deep-copied so
        /// the base list stays untouched. Non-null overlay values replace the file's values for
        /// device-local keys. Example: if the file holds ID A with key K set to 1 and the overlay
        /// holds K set to 2 for A, the shown record has K set to 2.
        /// </summary>
        private static List<object> Adopt(List<Dictionary<string, object>> records, Dictionary<string, Dictionary<string, object>> overlay, string[] deviceLocalKeys, ConnectionSource source, string kind) {
            var items = new List<object>(records.Count);
            var read = new HashSet<string>(StringComparer.Ordinal);
            foreach (var record in records) {
                var id = ConnectionRecords.Id(record);
                if (id == null) continue;
                if (!read.Add(id)) {
                    AppDelegate.LogFile(source.Path + " has more than one " + kind + " with the ID " + id + ": only the first one is read");
                    continue;
                }
                var copy = (Dictionary<string, object>)CopyValue(record);
                Dictionary<string, object> values;
                if (overlay.TryGetValue(id, out values)) {
                    foreach (var key in deviceLocalKeys) {
                        object value;
                        if (values.TryGetValue(key, out value) && value != null) copy[key] = value;
                    }
                }
                items.Add(copy);
            }
            return items;
        }

        /// <summary>
        /// Installs items only when their fingerprint differs from the last one; otherwise it
        /// returns false and keeps the old lists, models and Revision. On a change it rebuilds the
        /// models and the tree, puts the models into the global lists, raises Revision and marks a
        /// published change. Callers that edited a record in place pass the same lists and rely on
        /// the fingerprint to see the edit.
        /// </summary>
        internal static bool SetItemsLocked(string sourceID, SourceState state, List<object> connections, List<object> groups, Dictionary<string, byte[]> icons) {
            var fingerprint = Fingerprint(groups, connections, icons);
            if (fingerprint == state.Fingerprint) return false;
            state.Connections = connections;
            state.Groups = groups;
            state.Icons = icons;
            state.Fingerprint = fingerprint;
            var connectionModels = connections.OfType<Dictionary<string, object>>().Select(raw => {
                var model = new Connection(); model.InitData(raw, sourceID); return model;
            }).ToList();
            var groupModels = groups.OfType<Dictionary<string, object>>().Select(raw => {
                var model = new ConnectionGroup(); model.InitData(raw, sourceID); return model;
            }).ToList();
            state.Roots = BuildRoots(groupModels, connectionModels);
            InstallModelsLocked(sourceID, connectionModels, groupModels);
            state.Revision++;
            ConnectionService.PublishedChangeLocked();
            return true;
        }

        /// <summary>
        /// Serializes groups, then connections, as XML plist text, and appends a SHA-256 of each
        /// icon in ordinal key order. If serialization throws, a new GUID is returned instead, so
        /// the items count as changed and get installed.
        /// </summary>
        private static string Fingerprint(List<object> groups, List<object> connections, Dictionary<string, byte[]> icons) {
            try {
                var text = new System.Text.StringBuilder(PlistCS.Plist.writeXml(groups));
                text.Append('\n').Append(PlistCS.Plist.writeXml(connections));
                using (var sha = SHA256.Create()) {
                    foreach (var pair in icons.OrderBy(pair => pair.Key, StringComparer.Ordinal)) {
                        text.Append('\n').Append(pair.Key).Append(':').Append(Convert.ToBase64String(sha.ComputeHash(pair.Value)));
                    }
                }
                return text.ToString();
            } catch (Exception error) {
                AppDelegate.LogFile("Failed to compare the items of a connection source: " + error.Message);
                return Guid.NewGuid().ToString();
            }
        }

        /// <summary>
        /// Replaces this source's models in the global lists, keeping the other sources' models in
        /// order and placing these where their source stands in the source order.
        /// </summary>
        private static void InstallModelsLocked(string sourceID, List<Connection> connectionModels, List<ConnectionGroup> groupModels) {
            var otherConnections = ConnectionService.connections.Where(connection => connection != null && connection.SourceID != sourceID).ToList();
            var connectionInsertion = InsertionIndexLocked(otherConnections.Select(connection => connection.SourceID).ToList(), sourceID);
            otherConnections.InsertRange(connectionInsertion, connectionModels);
            ConnectionService.connections = otherConnections;
            var otherGroups = ConnectionService.groups.Where(group => group != null && group.SourceID != sourceID).ToList();
            var groupInsertion = InsertionIndexLocked(otherGroups.Select(group => group.SourceID).ToList(), sourceID);
            otherGroups.InsertRange(groupInsertion, groupModels);
            ConnectionService.groups = otherGroups;
        }

        /// <summary>
        /// Returns where an item of sourceID goes in a list ordered by source: just after the last
        /// entry whose source ranks no later. Unknown source IDs rank as Local. Example: with order
        /// [local, A, B], sourceIDs [local, local, B] and sourceID A, the backward scan passes B
        /// (rank 2) and stops at local (rank 0) at index 1, so the result is 2.
        /// </summary>
        internal static int InsertionIndexLocked(IReadOnlyList<string> sourceIDs, string sourceID) {
            var order = SourcesLocked().Select(source => source.Id).ToList();
            int Rank(string id) { var index = order.IndexOf(SourceIdOfLocked(id)); return index >= 0 ? index : 0; }
            var rank = Rank(sourceID);
            for (var index = sourceIDs.Count - 1; index >= 0; index--) {
                if (Rank(sourceIDs[index]) <= rank) return index + 1;
            }
            return 0;
        }

        /// <summary>
        /// Builds the tree from flat models. Members are cleared first so a model built into an
        /// earlier tree doesn't keep old members, and only the first group of each ID takes part.
        /// Top-level groups come first, then groups whose parent is missing or caught in a cycle,
        /// then connections with no known group. Connections inside groups are added to their
        /// group's Members, and each root group's order is then normalized.
        /// </summary>
        internal static List<object> BuildRoots(List<ConnectionGroup> groups, List<Connection> connections) {
            var groupsByID = new Dictionary<string, ConnectionGroup>(StringComparer.Ordinal);
            foreach (var group in groups) {
                group.Members.Clear();
                if (!groupsByID.ContainsKey(group.ID)) groupsByID[group.ID] = group;
            }
            var items = groups.Where(group => ReferenceEquals(groupsByID[group.ID], group)).ToList();
            var detached = DetachedGroupIDs(items);
            var roots = new List<object>();
            var detachedRoots = new List<object>();
            foreach (var group in items) {
                if (string.IsNullOrEmpty(group.GroupID)) roots.Add(group);
                else if (detached.Contains(group.ID) || !groupsByID.TryGetValue(group.GroupID, out var parent))
                    detachedRoots.Add(group);
                else parent.Members.Add(group);
            }
            roots.AddRange(detachedRoots);
            var attached = new List<object>();
            foreach (var connection in connections) {
                ConnectionGroup parent;
                if (!string.IsNullOrEmpty(connection.GroupID) && groupsByID.TryGetValue(connection.GroupID, out parent)) parent.Members.Add(connection);
                else attached.Add(connection);
            }
            foreach (var root in roots.OfType<ConnectionGroup>()) ConnectionService.NormalizeConnectionGroupOrder(root);
            roots.AddRange(attached);
            return roots;
        }

        /// <summary>
        /// Finds groups not reachable downward from any top-level group and picks the groups that
        /// will stand as roots of each unreachable part. A group whose parent ID doesn't exist
        /// becomes a root. When every remaining group sits in a cycle, the first is picked, and the
        /// walk repeats until all are reached. Example: with A's parent B, B's parent A and no
        /// top-level groups, nothing is reached; A is picked, the next pass reaches B from A, and
        /// {A} is returned.
        /// </summary>
        private static HashSet<string> DetachedGroupIDs(List<ConnectionGroup> groups) {
            var ids = new HashSet<string>(groups.Select(group => group.ID), StringComparer.Ordinal);
            var children = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (var group in groups.Where(group => !string.IsNullOrEmpty(group.GroupID))) {
                List<string> members;
                if (!children.TryGetValue(group.GroupID, out members)) { members = new List<string>(); children[group.GroupID] = members; }
                members.Add(group.ID);
            }
            var anchors = new HashSet<string>(groups.Where(group => string.IsNullOrEmpty(group.GroupID)).Select(group => group.ID), StringComparer.Ordinal);
            var connected = new HashSet<string>(StringComparer.Ordinal);
            while (true) {
                var reached = new HashSet<string>(StringComparer.Ordinal);
                var pending = new Stack<string>(anchors);
                while (pending.Count > 0) {
                    List<string> members;
                    if (children.TryGetValue(pending.Pop(), out members)) {
                        foreach (var memberID in members) {
                            if (!anchors.Contains(memberID) && reached.Add(memberID)) pending.Push(memberID);
                        }
                    }
                }
                var detached = groups.Where(group => !anchors.Contains(group.ID) && !reached.Contains(group.ID)).ToList();
                if (detached.Count == 0) return connected;
                var roots = detached.Where(group => !ids.Contains(group.GroupID)).Select(group => group.ID).ToList();
                if (roots.Count == 0) roots.Add(detached[0].ID);
                foreach (var root in roots) {
                    connected.Add(root);
                    anchors.Add(root);
                }
            }
        }

        // Arrays and lists copy into the one list type, so a copy with those stored as
        // another could compare unequal against the original.
        internal static object CopyValue(object value) {
            // Nested dictionaries and lists are copied member by member, and byte arrays are
            // cloned. Other dictionaries become Dictionary<string, object>, with keys turned to
            // strings and a null key turned to an empty one. Any other value is returned as it is.
            switch (value) {
                case null: return null;
                case Dictionary<string, object> dictionary: {
                        var copy = new Dictionary<string, object>(dictionary.Count);
                        foreach (var pair in dictionary) copy[pair.Key] = CopyValue(pair.Value);
                        return copy;
                    }
                case Dictionary<string, string> dictionary:
                    return new Dictionary<string, string>(dictionary);
                case List<object> list:
                    return list.Select(CopyValue).ToList();
                case byte[] bytes:
                    return (byte[])bytes.Clone();
                case System.Collections.IDictionary dictionary: {
                        var copy = new Dictionary<string, object>();
                        foreach (System.Collections.DictionaryEntry pair in dictionary) copy[pair.Key?.ToString() ?? ""] = CopyValue(pair.Value);
                        return copy;
                    }
                case System.Collections.IList list:
                    return list.Cast<object>().Select(CopyValue).ToList();
                default: return value;
            }
        }

        /// <summary>
        /// Queues a write for this source and for any other source with unwritten edits, so a
        /// source whose earlier write failed gets another try.
        /// </summary>
        private static void ScheduleWriteLocked(string sourceID) {
            ScheduleOneWriteLocked(sourceID);
            ScheduleChangedSourcesLocked();
        }

        internal static void ScheduleChangedSourcesLocked() {
            foreach (var source in addedSources) {
                SourceState state;
                if (states.TryGetValue(source.Id, out state) && HasChangesLocked(state)) ScheduleOneWriteLocked(source.Id);
            }
        }

        /// <summary>
        /// Keeps one queued write per source. The task is listed before its continuation is
        /// attached, so FlushChangedSources finds it, and the continuation unlists it under
        /// ListLock.
        /// </summary>
        private static void ScheduleOneWriteLocked(string sourceID) {
            if (!scheduledWrites.Add(sourceID)) return;
            var task = Task.Factory.StartNew(delegate { RunScheduledWrite(sourceID); }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            runningWrites.Add(task);
            task.ContinueWith(finished => { lock (ListLock) runningWrites.Remove(finished); }, TaskScheduler.Default);
        }

        /// <summary>
        /// The ID is cleared before writing, so an edit arriving during the write queues a fresh
        /// write that sees it.
        /// </summary>
        private static void RunScheduledWrite(string sourceID) {
            lock (ListLock) scheduledWrites.Remove(sourceID);
            try {
                bool changed;
                WriteSource(sourceID, null, out changed);
                if (changed) ConnectionService.PublishSourceChanges();
            } catch (Exception error) {
                AppDelegate.LogFile("Failed to write a connection source: " + error.Message);
            }
        }

        /// <summary>
        /// Queues writes for every source with unwritten edits, then waits up to timeout for those
        /// and any writes already running; exceptions and timeouts are swallowed.
        /// </summary>
        internal static void FlushChangedSources(TimeSpan timeout) {
            Task[] writes;
            lock (ListLock) {
                ScheduleChangedSourcesLocked();
                writes = runningWrites.ToArray();
            }
            if (writes.Length == 0) return;
            try { Task.WaitAll(writes, timeout); } catch (Exception) { }
        }

        /// <summary>
        /// Looks up the source under ListLock, then writes while holding its ReadGate, so no read
        /// or other write of the same source interleaves.
        /// </summary>
        private static SourceWriteResult WriteSource(string sourceID, RecordsChange change, out bool changed) {
            changed = false;
            SourceState state; string folder;
            lock (ListLock) {
                ConnectionSource source;
                if (sourceID == "local" || (source = SourceLocked(sourceID)) == null || !states.TryGetValue(sourceID, out state)) return SourceWriteResult.Refused;
                folder = source.Path;
            }
            Monitor.Enter(state.ReadGate);
            try { return WriteSourceGated(sourceID, state, folder, change, out changed); }
            finally { Monitor.Exit(state.ReadGate); }
        }

        /// <summary>
        /// Writes one source. Under ListLock the shown records are copied twice, change edits one
        /// copy, and both kinds are compared with the base, ignoring device-local and secret keys.
        /// Outside the lock the folder is probed, both file mutexes are taken, the files are read,
        /// and each changed kind is merged and written. A scheduled write (change null) installs
        /// whichever kinds got written and rescues the additions of the rest. A change needs both
        /// files written, or it fails without installing anything.
        /// </summary>
        private static SourceWriteResult WriteSourceGated(string sourceID, SourceState state, string folder, RecordsChange change, out bool changed) {
            changed = false;
            long generation;
            KindWrite connectionWrite, groupWrite;
            List<Dictionary<string, object>> baseConnections, baseGroups;
            bool connectionChanges, groupChanges;
            lock (ListLock) {
                if (!IsCurrentLocked(sourceID, state, folder) || !state.IsLoaded || state.Status != ConnectionSourceStatus.Available) return SourceWriteResult.Refused;
                generation = state.Generation;
                // PreOp stays the snapshot from before the change; InstallLocked and the overlay
                // notes compare it with Mine.
                connectionWrite = new KindWrite(RecordCopies(state.Connections), RecordCopies(state.Connections));
                groupWrite = new KindWrite(RecordCopies(state.Groups), RecordCopies(state.Groups));
                if (change != null && !change(connectionWrite.Mine, groupWrite.Mine)) return SourceWriteResult.Refused;
                baseConnections = state.BaseConnections;
                baseGroups = state.BaseGroups;
                connectionChanges = !ConnectionRecords.IsEqual(connectionWrite.Mine, ItemRecords(baseConnections), ConnectionFileIgnoredKeys);
                groupChanges = !ConnectionRecords.IsEqual(groupWrite.Mine, ItemRecords(baseGroups), GroupFileIgnoredKeys);
                if (!connectionChanges && !groupChanges) {
                    // Nothing for the files to hold: a change that touched only device-local or
                    // secret keys is installed in memory, and its device-local values are noted,
                    // with no file access.
                    if (change != null) changed = InstallLocked(sourceID, state, connectionWrite, groupWrite, true);
                    return SourceWriteResult.Unchanged;
                }
            }
            var connectionsPath = Path.Combine(folder, "Connections.plist");
            var groupsPath = Path.Combine(folder, "ConnectionGroups.plist");
            // Null means the folder didn't answer in time; a missing folder gives false for both
            // values.
            bool? exists = SourceFolder.ExistsOrUnknown(folder);
            bool? writable = exists == true ? SourceFolder.IsWritableOrUnknown(folder) : exists;
            if (!writable.HasValue) {
                AppDelegate.LogFile(folder + " is slow to answer: its connections are written later");
                return SourceWriteResult.Failed;
            }
            if (writable == false) {
                // Only a scheduled write rescues and re-reads here; a change-driven caller just
                // gets Failed.
                if (change == null) changed = ReadUnwritable(sourceID, state, folder);
                return SourceWriteResult.Failed;
            }
            var couldNotRead = false;
            // These are the per-file mutexes ConnectionService creates for these paths, so other
            // code writing either file through them waits for this merge. The groups mutex is
            // tried only after the connections one was entered.
            using (var connectionsGate = ConnectionService.CreateStatusColorMutex(connectionsPath)) {
                using (var groupsGate = ConnectionService.CreateStatusColorMutex(groupsPath)) {
                    bool firstGate = ConnectionService.EnterStatusColorMutex(connectionsGate);
                    bool bothGates = firstGate && ConnectionService.EnterStatusColorMutex(groupsGate);
                    try {
                        if (!bothGates) {
                            AppDelegate.LogFile(folder + " is busy: its connections are written later");
                            return SourceWriteResult.Failed;
                        }
                        var connectionsStamp = SourceFolder.Stamp(connectionsPath);
                        var groupsStamp = SourceFolder.Stamp(groupsPath);
                        var diskConnections = SourceFolder.ReadRecords(connectionsPath);
                        var diskGroups = SourceFolder.ReadRecords(groupsPath);
                        if (diskConnections == null || diskGroups == null) {
                            couldNotRead = true;
                        } else {
                            WriteMerged(connectionsPath, baseConnections, diskConnections, connectionChanges, ConnectionFileIgnoredKeys, connectionsStamp, connectionWrite);
                            // Two files are written one after the other, so the first one can reach
                            // disk and the second one not: the first is then put back the way it was.
                            if (change == null || connectionWrite.Written != null) WriteMerged(groupsPath, baseGroups, diskGroups, groupChanges, GroupFileIgnoredKeys, groupsStamp, groupWrite);
                            // Rewrote false means the file already held the merge, so there is
                            // nothing to put back.
                            if (change != null && groupWrite.Written == null && connectionWrite.Written != null) {
                                if (connectionWrite.Rewrote) SourceFolder.WriteRecords(connectionsPath, diskConnections);
                                connectionWrite.Written = null;
                            }
                        }
                    } finally {
                        // Released in reverse order, and only the mutexes actually entered.
                        if (bothGates) {
                            groupsGate.ReleaseMutex();
                        }
                        if (firstGate) {
                            connectionsGate.ReleaseMutex();
                        }
                    }
                }
            }
            if (couldNotRead) {
                if (change == null) changed = ReadUnwritable(sourceID, state, folder);
                return SourceWriteResult.Failed;
            }
            var wroteAll = connectionWrite.Written != null && groupWrite.Written != null;
            // Example: a Delete whose groups file couldn't be written gets Failed here and reports
            // PersistenceFailed, with its records still shown.
            if (!wroteAll && change != null) return SourceWriteResult.Failed;
            lock (ListLock) {
                // Files may have been written for a state that was forgotten, detached or
                // repointed meanwhile; nothing is installed then.
                if (state.Generation != generation || !IsCurrentLocked(sourceID, state, folder)) return SourceWriteResult.Failed;
                changed = InstallLocked(sourceID, state, connectionWrite, groupWrite, false);
            }
            if (wroteAll) return SourceWriteResult.Written;
            // Additions of a kind whose file wasn't written go to Local, since their base doesn't
            // list them.
            changed |= RescueAdditions(sourceID, state, connectionWrite.Written == null, groupWrite.Written == null);
            return SourceWriteResult.Failed;
        }

        /// <summary>
        /// Sets write.Written to what the file holds after this step. With no changes for this
        /// kind, the disk records become the new base as they are. Otherwise the three-way merge of
        /// base, Mine and disk is written only if it differs from disk, and a failed write leaves
        /// Written null.
        /// </summary>
        private static void WriteMerged(string file, List<Dictionary<string, object>> baseRecords, List<Dictionary<string, object>> disk, bool changes, ICollection<string> ignoredKeys, FileStamp? diskStamp, KindWrite write) {
            if (!changes) {
                write.Written = disk;
                write.Stamp = diskStamp;
                return;
            }
            var merged = ConnectionRecords.Merge(baseRecords, write.Mine, disk, ignoredKeys);
            if (ConnectionRecords.IsEqual(merged, disk, null)) {
                write.Written = merged;
                write.Stamp = diskStamp;
                return;
            }
            if (!SourceFolder.WriteRecords(file, merged)) return;
            write.Written = merged;
            write.Rewrote = true;
            write.Stamp = SourceFolder.Stamp(file);
        }

        /// <summary>
        /// Used when the folder can't be written or read: additions go to Local first, and then the
        /// folder is read again so the state reflects what is on disk.
        /// </summary>
        private static bool ReadUnwritable(string sourceID, SourceState state, string folder) {
            var rescued = RescueAdditions(sourceID, state, true, true);
            ConnectionSource source;
            lock (ListLock) source = IsCurrentLocked(sourceID, state, folder) ? SourceLocked(sourceID) : null;
            if (source == null) return rescued;
            return ReadAndApply(sourceID, state, source) | rescued;
        }

        /// <summary>
        /// Installs a finished write. For each kind, the next shown records come from NextRecords,
        /// or stay as they are when that kind wasn't written. Base and stamps move only for written
        /// kinds, and IsReadOnly is cleared because the files just took a write. Device-local edits
        /// from the change go to the overlay, and items that left have their overlay entries
        /// cleared.
        /// </summary>
        private static bool InstallLocked(string sourceID, SourceState state, KindWrite connections, KindWrite groups, bool filesUnchanged) {
            var overlay = ConnectionSourceOverlay.Entries(sourceID);
            var currentConnections = Records(state.Connections);
            var currentGroups = Records(state.Groups);
            var nextConnections = NextRecords(connections, currentConnections, ConnectionSourceOverlay.ConnectionKeys, overlay, filesUnchanged) ?? currentConnections;
            var nextGroups = NextRecords(groups, currentGroups, ConnectionSourceOverlay.GroupKeys, overlay, filesUnchanged) ?? currentGroups;
            if (!filesUnchanged) {
                state.IsReadOnly = false;
                if (connections.Written != null) { state.BaseConnections = connections.Written; state.ConnectionsStamp = connections.Stamp; }
                if (groups.Written != null) { state.BaseGroups = groups.Written; state.GroupsStamp = groups.Stamp; }
            }
            NoteDeviceLocalChangesLocked(sourceID, connections.PreOp, connections.Mine, ConnectionSourceOverlay.ConnectionKeys);
            NoteDeviceLocalChangesLocked(sourceID, groups.PreOp, groups.Mine, ConnectionSourceOverlay.GroupKeys);
            NoteItemsLeftLocked(sourceID, currentConnections, currentGroups, nextConnections, nextGroups);
            return SetItemsLocked(sourceID, state, nextConnections.Cast<object>().ToList(), nextGroups.Cast<object>().ToList(), state.Icons);
        }

		/// <summary>
		/// Three-way merge against PreOp, so edits made in memory since the write's snapshot are
		/// kept alongside the written records. With filesUnchanged, the change's own records are
		/// used directly. Returns null when this kind's file wasn't written.
		/// </summary>
		private static List<Dictionary<string, object>> NextRecords(KindWrite write, List<Dictionary<string, object>> current, string[] deviceLocalKeys,
            Dictionary<string, Dictionary<string, object>> overlay, bool filesUnchanged) {
            List<Dictionary<string, object>> copies;
            if (filesUnchanged) copies = write.Mine;
            else {
                if (write.Written == null) return null;
                copies = WithDeviceLocalValues(write.Written, write.Mine, deviceLocalKeys, overlay);
            }
            return ItemRecords(ConnectionRecords.Merge(write.PreOp, current, copies, NoKeys));
        }

        /// <summary>
        /// Works on copies, so write.Written stays untouched as the new base.
        /// </summary>
        private static List<Dictionary<string, object>> WithDeviceLocalValues(List<Dictionary<string, object>> records, List<Dictionary<string, object>> mine, string[] deviceLocalKeys,
            Dictionary<string, Dictionary<string, object>> overlay) {
            var mineByID = ConnectionRecords.Index(mine);
            return records.Select(record => {
                var copy = (Dictionary<string, object>)CopyValue(record);
                var id = ConnectionRecords.Id(record);
                if (id == null) return copy;
                Dictionary<string, object> shown;
                if (mineByID.TryGetValue(id, out shown)) {
                    // A record edited here keeps the device's own value, including being rid of one.
                    foreach (var key in deviceLocalKeys) {
                        object value;
                        if (shown.TryGetValue(key, out value)) copy[key] = CopyValue(value); else copy.Remove(key);
                    }
                } else {
                    Dictionary<string, object> values;
                    if (overlay.TryGetValue(id, out values)) {
                        // One that was only adopted keeps what is shown here until this device
                        // edits it: it may have taken none itself.
                        foreach (var key in deviceLocalKeys) {
                            object value;
                            if (values.TryGetValue(key, out value) && value != null) copy[key] = CopyValue(value);
                        }
                    }
                }
                return copy;
            }).ToList();
        }

        /// <summary>
        /// Three-way merge of the adopted file records onto the shown ones, with the pre-read
        /// copies as base, keeping only the first record of each ID.
        /// </summary>
        private static List<object> WithChangesSince(List<Dictionary<string, object>> preRead, List<object> current, List<object> adopted) {
            return ItemRecords(ConnectionRecords.Merge(preRead, Records(current), Records(adopted), NoKeys)).Cast<object>().ToList();
        }

        /// <summary>
        /// Only a loaded, available, writable source can hold unwritten edits, and differences only
        /// in device-local or secret keys don't count.
        /// </summary>
        private static bool HasChangesLocked(SourceState state) {
            if (!state.IsLoaded || state.Status != ConnectionSourceStatus.Available || state.IsReadOnly) return false;
            return !ConnectionRecords.IsEqual(Records(state.Connections), ItemRecords(state.BaseConnections), ConnectionFileIgnoredKeys) ||
                !ConnectionRecords.IsEqual(Records(state.Groups), ItemRecords(state.BaseGroups), GroupFileIgnoredKeys);
        }

        /// <summary>
        /// True only while the same state object is registered for the source and the source still
        /// points at folder.
        /// </summary>
        private static bool IsCurrentLocked(string sourceID, SourceState state, string folder) {
            var source = SourceLocked(sourceID);
            SourceState current;
            return source != null && states.TryGetValue(sourceID, out current) && ReferenceEquals(current, state) && SourceFolder.IsSameFolder(source.Path, folder);
        }

        /// <summary>
        /// Moves records never written to this source's folder (IDs missing from the base) into
        /// Local, so they survive a folder that can't take them. Icons are written to Local after
        /// ListLock is released, falling back to the folder's icon file when none was cached.
        /// Returns false when there was nothing to move or the state isn't loaded.
        /// </summary>
        private static bool RescueAdditions(string sourceID, SourceState state, bool connections, bool groups) {
            List<(string ID, byte[] Icon)> icons;
            string folder;
            lock (ListLock) {
                if (!RescueAdditionsLocked(sourceID, state, connections, groups, out icons)) return false;
                folder = FolderOfLocked(sourceID);
            }
            foreach (var icon in icons) {
                var image = icon.Icon ?? (folder == null ? null : SourceFolder.ReadBytes(Path.Combine(folder, icon.ID)));
                ConnectionService.WriteLocalGroupIcon(icon.ID, image);
            }
            return true;
        }

        /// <summary>
        /// A rescued item keeps its GroupID only when that group is a Local group or is rescued
        /// too; otherwise it goes to the top level of Local. Example: a new connection inside a new
        /// group H moves with H and stays in it, while a new connection inside a group read from
        /// the folder lands at the top level.
        /// </summary>
        private static bool RescueAdditionsLocked(string sourceID, SourceState state, bool connections, bool groups, out List<(string ID, byte[] Icon)> icons) {
            icons = new List<(string ID, byte[] Icon)>();
            if (!state.IsLoaded) return false;
            var baseConnectionIDs = IDs(state.BaseConnections);
            var baseGroupIDs = IDs(state.BaseGroups);
            var currentConnections = Records(state.Connections);
            var currentGroups = Records(state.Groups);
            var rescuedConnections = connections ? currentConnections.Where(record => {
                var id = ConnectionRecords.Id(record); return id != null && !baseConnectionIDs.Contains(id);
            }).ToList() : new List<Dictionary<string, object>>();
            var rescuedGroups = groups ? currentGroups.Where(record => {
                var id = ConnectionRecords.Id(record); return id != null && !baseGroupIDs.Contains(id);
            }).ToList() : new List<Dictionary<string, object>>();
            if (rescuedConnections.Count == 0 && rescuedGroups.Count == 0) return false;
            // Item2 is Local's groups.
            var otherIDs = IDs(ConnectionService.LocalRecordsLocked().Item2);
            otherIDs.UnionWith(IDs(rescuedGroups));
            var localConnections = new List<Dictionary<string, object>>();
            var localGroups = new List<Dictionary<string, object>>();
            foreach (var group in rescuedGroups) {
                var copy = (Dictionary<string, object>)CopyValue(group);
                if (!otherIDs.Contains(GroupIDOf(copy))) copy["GroupID"] = "";
                localGroups.Add(copy);
                var groupID = ConnectionRecords.Id(group);
                byte[] icon;
                icons.Add((groupID, state.Icons.TryGetValue(groupID, out icon) ? icon : null));
            }
            foreach (var connection in rescuedConnections) {
                var copy = (Dictionary<string, object>)CopyValue(connection);
                if (!otherIDs.Contains(GroupIDOf(copy))) copy["GroupID"] = "";
                localConnections.Add(copy);
            }
            // Dictionaries compare by reference, so only these very records are removed, not
            // others with equal content.
            var rescued = new HashSet<object>(rescuedConnections.Concat(rescuedGroups));
            var remainingConnections = currentConnections.Where(record => !rescued.Contains(record)).ToList();
            var remainingGroups = currentGroups.Where(record => !rescued.Contains(record)).ToList();
            NoteItemsLeftLocked(sourceID, currentConnections, currentGroups, remainingConnections, remainingGroups);
            SetItemsLocked(sourceID, state, remainingConnections.Cast<object>().ToList(), remainingGroups.Cast<object>().ToList(), state.Icons);
            ConnectionService.AddToLocalLocked(localConnections, localGroups);
            // The moved-key maps let later lookups of the source key find the item in Local.
            foreach (var id in rescuedConnections.Select(ConnectionRecords.Id).OfType<string>()) NoteMovedLocked(movedConnectionKeys, new ConnectionItemKey(sourceID, id), new ConnectionItemKey("local", id));
            foreach (var id in rescuedGroups.Select(ConnectionRecords.Id).OfType<string>()) NoteMovedLocked(movedGroupKeys, new ConnectionItemKey(sourceID, id), new ConnectionItemKey("local", id));
            AppDelegate.LogFile((localConnections.Count + localGroups.Count) + " items couldn't be written to " + (SourceLocked(sourceID)?.Path ?? sourceID) + " and went to Local");
            return true;
        }

        /// <summary>
        /// Adds records to a writable source. Connections go right after afterConnection, found by
        /// reference, or at the end when it is null or absent; groups go at the end. Every
        /// device-local key of each new record is noted in the overlay, and a write is queued.
        /// Returns false for a read-only or unknown source.
        /// </summary>
        internal static bool AddRecordsLocked(string sourceID, IReadOnlyList<Dictionary<string, object>> connections, IReadOnlyList<Dictionary<string, object>> groups, Dictionary<string, object> afterConnection = null) {
            SourceState state;
            if (IsReadOnlyLocked(sourceID) || !states.TryGetValue(sourceID, out state)) return false;
            var nextConnections = new List<object>(state.Connections);
            var index = afterConnection == null ? -1 : nextConnections.IndexOf(afterConnection);
            nextConnections.InsertRange(index < 0 ? nextConnections.Count : index + 1, connections);
            var nextGroups = new List<object>(state.Groups);
            nextGroups.AddRange(groups);
            foreach (var record in connections) NoteDeviceLocalLocked(sourceID, record, ConnectionSourceOverlay.ConnectionKeys, null);
            foreach (var record in groups) NoteDeviceLocalLocked(sourceID, record, ConnectionSourceOverlay.GroupKeys, null);
            if (SetItemsLocked(sourceID, state, nextConnections, nextGroups, state.Icons)) ConnectionService.QueueConnectionsChanged();
            ScheduleWriteLocked(sourceID);
            return true;
        }

        /// <summary>
        /// Applies edited values to raw in place and returns whether any value was taken. On a
        /// read-only source only device-local keys are applied. Device-local values go to the
        /// overlay under raw's ID, and any other key queues a write. When raw belongs to the
        /// state's records, the fingerprint sees the in-place edit and the models are rebuilt.
        /// </summary>
        internal static bool ApplyChangesLocked(string sourceID, Dictionary<string, object> raw, IReadOnlyDictionary<string, object> changed, string[] deviceLocalKeys) {
            var readOnly = IsReadOnlyLocked(sourceID);
            var stored = new Dictionary<string, object>(StringComparer.Ordinal);
            var changedAny = false;
            var changedFile = false;
            foreach (var pair in changed) {
                var isDeviceLocal = Array.IndexOf(deviceLocalKeys, pair.Key) >= 0;
                if (readOnly && !isDeviceLocal) continue;
                var value = CopyValue(pair.Value);
                raw[pair.Key] = value;
                changedAny = true;
                if (isDeviceLocal) stored[pair.Key] = value; else changedFile = true;
            }
            if (!changedAny) return false;
            var id = ConnectionRecords.Id(raw);
            if (id != null) ConnectionSourceOverlay.Record(sourceID, id, stored);
            SourceState state;
            if (states.TryGetValue(sourceID, out state) && SetItemsLocked(sourceID, state, state.Connections, state.Groups, state.Icons)) {
                ConnectionService.QueueConnectionsChanged();
            }
            if (changedFile) OnRecordsChanged(sourceID);
            return true;
        }

        /// <summary>
        /// Puts values into the base copy of one connection, so they no longer differ from the
        /// shown record and HasChangesLocked won't count them. A new record and list replace the
        /// old ones rather than changing them, leaving any other reference to the old base as it
        /// was.
        /// </summary>
        internal static void NoteWrittenValuesLocked(string sourceID, string connectionID, IReadOnlyDictionary<string, object> values) {
            SourceState state;
            if (!states.TryGetValue(sourceID, out state)) return;
            var index = state.BaseConnections.FindIndex(record => ConnectionRecords.Id(record) == connectionID);
            if (index < 0) return;
            var record = new Dictionary<string, object>(state.BaseConnections[index], StringComparer.Ordinal);
            foreach (var pair in values) record[pair.Key] = pair.Value;
            var copied = new List<Dictionary<string, object>>(state.BaseConnections);
            copied[index] = record;
            state.BaseConnections = copied;
        }

        /// <summary>
        /// Sorts a writable source's connections by the string value of sortKey in the current
        /// culture; missing or non-string values sort as empty. OrderBy is stable, so equal keys
        /// keep their order, and an order that didn't change writes nothing. Groups are not
        /// reordered.
        /// </summary>
        internal static void Sort(string sourceID, string sortKey) {
            lock (ListLock) {
                SourceState state;
                if (IsReadOnlyLocked(sourceID) || !states.TryGetValue(sourceID, out state)) return;
                var sorted = state.Connections.OrderBy(item => {
                    var raw = item as Dictionary<string, object>;
                    object value;
                    return raw != null && raw.TryGetValue(sortKey, out value) ? (value as string ?? "") : "";
                }, StringComparer.CurrentCulture).ToList();
                if (sorted.SequenceEqual(state.Connections)) return;
                if (SetItemsLocked(sourceID, state, sorted, state.Groups, state.Icons)) ConnectionService.QueueConnectionsChanged();
                ScheduleWriteLocked(sourceID);
            }
        }

        /// <summary>
        /// Writes the icon file named by the group ID, or deletes it for a null image, holding
        /// ReadGate so it doesn't interleave with a read or write of the source. Returns whether
        /// the file step succeeded; the cached icons are updated only if the state is still
        /// current.
        /// </summary>
        internal static bool SaveGroupIcon(string sourceID, string groupID, byte[] image) {
            if (!IsIconName(groupID)) return false;
            SourceState state; string folder;
            lock (ListLock) {
                ConnectionSource source;
                if (IsReadOnlyLocked(sourceID) || (source = SourceLocked(sourceID)) == null || !states.TryGetValue(sourceID, out state)) return false;
                folder = source.Path;
            }
            bool saved, changed = false;
            Monitor.Enter(state.ReadGate);
            try {
                var path = Path.Combine(folder, groupID);
                saved = image == null ? SourceFolder.DeleteFile(path) : SourceFolder.WriteFile(path, image);
                if (saved) lock (ListLock) if (IsCurrentLocked(sourceID, state, folder)) {
                    var icons = new Dictionary<string, byte[]>(state.Icons, StringComparer.Ordinal);
                    if (image == null) icons.Remove(groupID); else icons[groupID] = image;
                    changed = SetItemsLocked(sourceID, state, state.Connections, state.Groups, icons);
                }
            } finally { Monitor.Exit(state.ReadGate); }
            if (changed) ConnectionService.PublishSourceChanges();
            return saved;
        }

        /// <summary>
        /// True for a group ID usable as a file name: not blank, not "." or "..", and with no
        /// character that is invalid in file names.
        /// </summary>
        internal static bool IsIconName(string groupID) {
            return !string.IsNullOrWhiteSpace(groupID) && groupID != "." && groupID != ".." && groupID.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        /// <summary>
        /// Deletes connections and groups, with everything inside the groups, in one write. Every
        /// non-blank requested ID must still be present, or the result is StaleSnapshot. A Failed
        /// write gives PersistenceFailed, and any other refusal gives the result set inside the
        /// change. After success, the removed connection IDs are reported and removed groups' icons
        /// are cleaned up.
        /// </summary>
        internal static ConnectionListDeleteResult Delete(string sourceID, IReadOnlyList<string> connectionIDs, IReadOnlyList<string> groupIDs, List<string> deletedConnectionIDs) {
            var result = ConnectionListDeleteResult.NoChange;
            var removedConnectionIDs = new List<string>();
            var removedGroupIDs = new List<string>();
            var write = WriteSource(sourceID, (connections, groups) => {
                if (IsReadOnlyLocked(sourceID)) return false;
                var connections2 = FirstRecords(connections, connectionIDs);
                var groups2 = FirstRecords(groups, groupIDs);
                if (connections2.Count != connectionIDs.Count(id => !string.IsNullOrWhiteSpace(id)) ||
                    groups2.Count != groupIDs.Count(id => !string.IsNullOrWhiteSpace(id))) {
                    result = ConnectionListDeleteResult.StaleSnapshot;
                    return false;
                }
                var innerConnections = new List<Dictionary<string, object>>();
                var innerGroups = new List<Dictionary<string, object>>();
                CollectInner(connections, groups, connections2, groups2, innerConnections, innerGroups);
                // Reference sets, so only the records picked are removed, even when another record
                // has equal content.
                var removedConnections = new HashSet<object>(connections2.Concat(innerConnections));
                var removedGroups = new HashSet<object>(groups2.Concat(innerGroups));
                if (removedConnections.Count == 0 && removedGroups.Count == 0) return false;
                removedConnectionIDs.Clear(); removedGroupIDs.Clear();
                removedConnectionIDs.AddRange(connections2.Concat(innerConnections).Select(ConnectionRecords.Id).OfType<string>());
                removedGroupIDs.AddRange(groups2.Concat(innerGroups).Select(ConnectionRecords.Id).OfType<string>());
                connections.RemoveAll(record => removedConnections.Contains(record));
                groups.RemoveAll(record => removedGroups.Contains(record));
                return true;
            }, out var changed);
            if (changed) ConnectionService.PublishSourceChanges();
            if (write != SourceWriteResult.Written && write != SourceWriteResult.Unchanged) return write == SourceWriteResult.Failed ? ConnectionListDeleteResult.PersistenceFailed : result;
            deletedConnectionIDs.AddRange(removedConnectionIDs);
            // Icons of groups the document still has are never removed.
            HashSet<string> keptIDs;
            lock (ListLock) keptIDs = states.TryGetValue(sourceID, out var state) ? IDs(Records(state.Groups)) : new HashSet<string>(StringComparer.Ordinal);
            foreach (var groupID in removedGroupIDs.Distinct(StringComparer.Ordinal)) {
                if (!keptIDs.Contains(groupID)) SaveGroupIcon(sourceID, groupID, null);
            }
            return ConnectionListDeleteResult.Deleted;
        }

        /// <summary>
        /// Lists the IDs, among the items to move and everything inside the moving groups, that the
        /// destination already uses, read from memory only and without duplicates. Moving within
        /// one source clashes with nothing.
        /// </summary>
        internal static (IReadOnlyList<string> Connections, IReadOnlyList<string> Groups) MoveClashes(IReadOnlyList<string> connectionIDs, IReadOnlyList<string> groupIDs, string fromSourceID, string toSourceID) {
            var clashedConnections = new List<string>();
            var clashedGroups = new List<string>();
            if (fromSourceID == toSourceID) return (clashedConnections, clashedGroups);
            lock (ListLock) {
                var origin = RecordsOfLocked(fromSourceID);
                var destination = RecordsOfLocked(toSourceID);
                var movingConnections = FirstRecords(origin.Connections, connectionIDs);
                var movingGroups = FirstRecords(origin.Groups, groupIDs);
                var innerConnections = new List<Dictionary<string, object>>();
                var innerGroups = new List<Dictionary<string, object>>();
                CollectInner(origin.Connections, origin.Groups, movingConnections, movingGroups, innerConnections, innerGroups);
                var destinationConnectionIDs = IDs(destination.Connections);
                var destinationGroupIDs = IDs(destination.Groups);
                foreach (var id in movingConnections.Concat(innerConnections).Select(ConnectionRecords.Id).OfType<string>()) {
                    if (destinationConnectionIDs.Contains(id) && !clashedConnections.Contains(id)) clashedConnections.Add(id);
                }
                foreach (var id in movingGroups.Concat(innerGroups).Select(ConnectionRecords.Id).OfType<string>()) {
                    if (destinationGroupIDs.Contains(id) && !clashedGroups.Contains(id)) clashedGroups.Add(id);
                }
            }
            return (clashedConnections, clashedGroups);
        }

        /// <summary>
        /// Moves items within one source in a single write. The stale check and the plan both run
        /// inside the change, under ListLock, against the same records the write merges. Written or
        /// Unchanged count as Moved, Failed as PersistenceFailed, and any other refusal gives the
        /// result set inside the change.
        /// </summary>
        internal static ConnectionListMoveResult MoveWithin(IReadOnlyList<object> payload, string sourceID, string destinationGroupID, int destinationConnectionIndex, int destinationGroupIndex, bool expandDestinationGroup, long expectedRevision) {
            // Another instance's edit landed since the snapshot the drop came from has to be
            // there before the check and the move run.
            ConnectionService.ReloadModifiedSources();
            var result = ConnectionListMoveResult.NoChange;
            var write = WriteSource(sourceID, (connections, groups) => {
                if (ConnectionService.SourceChangedSinceLocked(expectedRevision, sourceID)) {
                    result = ConnectionListMoveResult.StaleSnapshot;
                    return false;
                }
                if (IsReadOnlyLocked(sourceID)) return false;
                result = ConnectionService.PlanConnectionListMove(payload, connections.Cast<object>().ToList(), groups.Cast<object>().ToList(),
                    destinationGroupID, destinationConnectionIndex, destinationGroupIndex, expandDestinationGroup,
                    out var plannedConnections, out var plannedGroups, out var connectionsChanged, out var groupsChanged);
                if (result != ConnectionListMoveResult.Moved) return false;
                connections.Clear(); connections.AddRange(plannedConnections.OfType<Dictionary<string, object>>());
                groups.Clear(); groups.AddRange(plannedGroups.OfType<Dictionary<string, object>>());
                return true;
            }, out var changed);
            if (changed) ConnectionService.PublishSourceChanges();
            if (write == SourceWriteResult.Written || write == SourceWriteResult.Unchanged) return ConnectionListMoveResult.Moved;
            return write == SourceWriteResult.Failed ? ConnectionListMoveResult.PersistenceFailed : result;
        }

        /// <summary>
        /// Moves items between two sources, either of which may be Local. The ReadGates of the
        /// non-local ones are taken in ordinal ID order and released in reverse, so two moves over
        /// the same pair take them in the same order.
        /// </summary>
        internal static ConnectionListMoveResult MoveAcross(IReadOnlyList<object> payload, string originID, string destinationID,
            string destinationGroupID, int destinationConnectionIndex, int destinationGroupIndex, bool expandDestinationGroup, long expectedRevision,
            out IReadOnlyDictionary<ConnectionItemKey, ConnectionItemKey> renames) {
            renames = new Dictionary<ConnectionItemKey, ConnectionItemKey>();
            // Check-then-move reads only the in-memory model, so another instance's edit that
            // landed since the snapshot is picked up first.
            ConnectionService.ReloadModifiedSources();
            var gates = new List<object>();
            lock (ListLock) {
                foreach (var sourceID in new[] { originID, destinationID }.Where(id => id != "local").OrderBy(id => id, StringComparer.Ordinal)) {
                    SourceState state;
                    if (states.TryGetValue(sourceID, out state)) gates.Add(state.ReadGate);
                }
            }
            foreach (var gate in gates) Monitor.Enter(gate);
            try { return MoveAcrossGated(payload, originID, destinationID, destinationGroupID, destinationConnectionIndex, destinationGroupIndex, expandDestinationGroup, expectedRevision, out renames); }
            finally { for (var index = gates.Count - 1; index >= 0; index--) Monitor.Exit(gates[index]); }
        }

        /// <summary>
        /// Plans under ListLock, then writes in two steps. Copies are inserted into the destination
        /// first, and only once that succeeds are the originals removed, so a failure leaves them
        /// in the origin. If the removal then fails, both sources keep the items and the move still
        /// reports Moved. Renamed connection IDs get their device data cloned before the insert,
        /// and discarded again if the insert fails.
        /// </summary>
        private static ConnectionListMoveResult MoveAcrossGated(IReadOnlyList<object> payload, string originID, string destinationID,
            string destinationGroupID, int destinationConnectionIndex, int destinationGroupIndex, bool expandDestinationGroup, long expectedRevision,
            out IReadOnlyDictionary<ConnectionItemKey, ConnectionItemKey> renames) {
            renames = new Dictionary<ConnectionItemKey, ConnectionItemKey>();
            MovePlan plan = null;
            var result = ConnectionListMoveResult.NoChange;
            var dataChanged = false;
            lock (ListLock) {
                // Local is reloaded first so the checks see its current records.
                if (originID == "local" || destinationID == "local") dataChanged = ConnectionService.ReloadLocalListLocked();
                if (SourceLocked(originID) == null || SourceLocked(destinationID) == null) result = ConnectionListMoveResult.NoChange;
                else if (ConnectionService.SourceChangedSinceLocked(expectedRevision, originID) || ConnectionService.SourceChangedSinceLocked(expectedRevision, destinationID)) result = ConnectionListMoveResult.StaleSnapshot;
                else if (!IsReadOnlyLocked(destinationID) && !IsReadOnlyLocked(originID)) {
                    var origin = RecordsOfLocked(originID);
                    var destination = RecordsOfLocked(destinationID);
                    // A target group must exist in the destination; an empty ID means the top
                    // level.
                    if (destinationGroupID.Length == 0 || destination.Groups.Any(group => ConnectionRecords.Id(group) == destinationGroupID))
                        plan = PlanMove(payload, originID, destinationID, origin, destination, destinationGroupID);
                }
            }
            if (dataChanged) ConnectionService.QueueConnectionsChanged();
            if (plan == null) return result;
            foreach (var rotation in plan.RotatedConnections) ConnectionDeviceData.Clone(rotation.From, rotation.To);
            RecordsChange insert = (connections, groups) => {
                InsertMoved(plan, connections, groups, destinationGroupID, destinationConnectionIndex, destinationGroupIndex, expandDestinationGroup);
                return true;
            };
            bool moved;
            if (destinationID == "local") moved = ConnectionService.WriteLocalChange(insert);
            else {
                var destinationWrite = WriteSource(destinationID, insert, out _);
                moved = destinationWrite == SourceWriteResult.Written || destinationWrite == SourceWriteResult.Unchanged;
            }
            if (!moved) {
                foreach (var rotation in plan.RotatedConnections) ConnectionDeviceData.Discard(rotation.To);
                ConnectionService.PublishSourceChanges();
                return ConnectionListMoveResult.PersistenceFailed;
            }
            lock (ListLock) {
                // Moved-key entries point at each connection's final ID, which differs from the
                // old one when it was renamed.
                var rotations = plan.RotatedConnections.ToDictionary(rotation => rotation.From, rotation => rotation.To, StringComparer.Ordinal);
                foreach (var id in plan.OriginConnectionIDs) {
                    var current = rotations.TryGetValue(id, out var rotated) ? rotated : id;
                    NoteMovedLocked(movedConnectionKeys, new ConnectionItemKey(originID, id), new ConnectionItemKey(destinationID, current));
                }
                foreach (var rotation in plan.GroupIDs) NoteMovedLocked(movedGroupKeys, new ConnectionItemKey(originID, rotation.From), new ConnectionItemKey(destinationID, rotation.To));
            }
            CopyGroupIcons(plan, originID, destinationID);
            RecordsChange remove = (connections, groups) => {
                RemoveFirst(connections, plan.OriginConnectionIDs);
                RemoveFirst(groups, plan.OriginGroupIDs);
                return true;
            };
            bool originRemoved;
            if (originID == "local") originRemoved = ConnectionService.WriteLocalChange(remove);
            else {
                var removal = WriteSource(originID, remove, out _);
                originRemoved = removal == SourceWriteResult.Written || removal == SourceWriteResult.Unchanged;
            }
            if (!originRemoved) AppDelegate.LogFile("The moved connections couldn't be removed from " + (ConnectionService.FolderOf(originID) ?? originID) + ": both sources have them");
            renames = plan.Renames;
            ConnectionService.PublishSourceChanges();
            return ConnectionListMoveResult.Moved;
        }

        /// <summary>
        /// Builds copies for the destination. Directly picked records are found by payload ID, and
        /// their groups' contents are collected. A moving group or connection whose ID the
        /// destination already has, or that an earlier moved item took, gets a new uppercase GUID.
        /// Inner items are re-pointed to their parent's final ID, and picked items are put into
        /// destinationGroupID. Example: moving group 1, which holds connection C, into a
        /// destination that already has group 1 gives the group copy ID N and C's copy GroupID N,
        /// and Renames maps origin group 1 to destination group N.
        /// </summary>
        private static MovePlan PlanMove(IReadOnlyList<object> payload, string originID, string destinationID,
            (List<Dictionary<string, object>> Connections, List<Dictionary<string, object>> Groups) origin,
            (List<Dictionary<string, object>> Connections, List<Dictionary<string, object>> Groups) destination,
            string destinationGroupID) {
            var movingConnections = FirstRecords(origin.Connections, payload.OfType<Connection>().Select(connection => connection.ID).ToList());
            var movingGroups = FirstRecords(origin.Groups, payload.OfType<ConnectionGroup>().Select(group => group.ID).ToList());
            var innerConnections = new List<Dictionary<string, object>>();
            var innerGroups = new List<Dictionary<string, object>>();
            CollectInner(origin.Connections, origin.Groups, movingConnections, movingGroups, innerConnections, innerGroups);
            // Nothing picked is still in the origin: there is no plan, and the move keeps its
            // initial result.
            if (movingConnections.Count == 0 && movingGroups.Count == 0) return null;
            var movingIDs = movingConnections.Concat(innerConnections).ToList();
            var movingGroupIDs = movingGroups.Concat(innerGroups).ToList();
            var copies = new Dictionary<Dictionary<string, object>, Dictionary<string, object>>();
            foreach (var record in movingIDs.Concat(movingGroupIDs)) copies[record] = (Dictionary<string, object>)CopyValue(record);
            // Parents are matched by the original IDs, through the original records, so they are
            // found before any rename applies.
            var connectionInnerParents = innerConnections.Select(connection => movingGroupIDs.FirstOrDefault(group => ConnectionRecords.Id(group) == GroupIDOf(connection)))
                .ToList();
            var groupInnerParents = innerGroups.Select(group => movingGroupIDs.FirstOrDefault(other => !ReferenceEquals(other, group) && ConnectionRecords.Id(other) == GroupIDOf(group)))
                .ToList();

            var plan = new MovePlan();
            var destinationGroupIDs = IDs(destination.Groups);
            foreach (var group in movingGroupIDs) {
                var copy = copies[group];
                var oldID = ConnectionRecords.Id(group) ?? "";
                if (destinationGroupIDs.Contains(oldID)) {
                    var newID = Guid.NewGuid().ToString().ToUpperInvariant();
                    copy["ID"] = newID;
                    plan.Renames[new ConnectionItemKey(originID, oldID)] = new ConnectionItemKey(destinationID, newID);
                }
                var identity = ConnectionRecords.Id(copy) ?? "";
                destinationGroupIDs.Add(identity);
                plan.GroupIDs.Add((oldID, identity));
                plan.OriginGroupIDs.Add(oldID);
            }
            for (var index = 0; index < innerConnections.Count; index++) {
                var owner = connectionInnerParents[index];
                if (owner != null) copies[innerConnections[index]]["GroupID"] = ConnectionRecords.Id(copies[owner]) ?? "";
            }
            for (var index = 0; index < innerGroups.Count; index++) {
                var owner = groupInnerParents[index];
                if (owner != null) copies[innerGroups[index]]["GroupID"] = ConnectionRecords.Id(copies[owner]) ?? "";
            }
            var destinationConnectionIDs = IDs(destination.Connections);
            foreach (var connection in movingIDs) {
                var copy = copies[connection];
                var oldID = ConnectionRecords.Id(connection) ?? "";
                if (destinationConnectionIDs.Contains(oldID)) {
                    var newID = Guid.NewGuid().ToString().ToUpperInvariant();
                    copy["ID"] = newID;
                    plan.RotatedConnections.Add((oldID, newID));
                    plan.Renames[new ConnectionItemKey(originID, oldID)] = new ConnectionItemKey(destinationID, newID);
                }
                destinationConnectionIDs.Add(ConnectionRecords.Id(copy) ?? "");
                plan.OriginConnectionIDs.Add(oldID);
            }
            foreach (var connection in movingConnections) copies[connection]["GroupID"] = destinationGroupID;
            foreach (var group in movingGroups) copies[group]["GroupID"] = destinationGroupID;
            plan.Connections = movingConnections.Select(record => copies[record]).ToList();
            plan.InnerConnections = innerConnections.Select(record => copies[record]).ToList();
            plan.Groups = movingGroups.Select(record => copies[record]).ToList();
            plan.InnerGroups = innerGroups.Select(record => copies[record]).ToList();
            return plan;
        }

        /// <summary>
        /// Picked items go among the destination's siblings at the requested index, while items
        /// inside moved groups are appended at the end, where their GroupID places them. With
        /// expandDestinationGroup, the target group is stored expanded.
        /// </summary>
        private static void InsertMoved(MovePlan plan, List<Dictionary<string, object>> connections, List<Dictionary<string, object>> groups, string destinationGroupID, int destinationConnectionIndex, int destinationGroupIndex, bool expandDestinationGroup) {
            InsertAmongSiblings(connections, plan.Connections, destinationGroupID, destinationConnectionIndex);
            connections.AddRange(plan.InnerConnections);
            InsertAmongSiblings(groups, plan.Groups, destinationGroupID, destinationGroupIndex);
            groups.AddRange(plan.InnerGroups);
            if (expandDestinationGroup && destinationGroupID.Length > 0) {
                var destination = groups.FirstOrDefault(group => ConnectionRecords.Id(group) == destinationGroupID);
                if (destination != null) destination["IsExpanded"] = 1;
            }
        }

        /// <summary>
        /// index counts only records in groupID and is clamped to their number. Example: with
        /// records [a in g, b at top, c in g] and groupID g, index 1 inserts before c at position
        /// 2, and index 5 inserts after c at position 3. With no sibling at all, the items go to
        /// the end.
        /// </summary>
        private static void InsertAmongSiblings(List<Dictionary<string, object>> records, List<Dictionary<string, object>> items, string groupID, int index) {
            if (items.Count == 0) return;
            var siblings = records.Where(record => GroupIDOf(record) == groupID).ToList();
            var clamped = Math.Max(0, Math.Min(index, siblings.Count));
            int insertionIndex;
            if (clamped < siblings.Count) insertionIndex = records.IndexOf(siblings[clamped]);
            else if (siblings.Count > 0) insertionIndex = records.IndexOf(siblings[siblings.Count - 1]) + 1;
            else insertionIndex = records.Count;
            records.InsertRange(insertionIndex, items);
        }

        /// <summary>
        /// Gives each moved group's icon to its final ID in the destination, taking it from Local,
        /// from the origin's cache, or from the origin's icon file. A group with no icon passes
        /// null along, which SaveGroupIcon turns into a delete.
        /// </summary>
        private static void CopyGroupIcons(MovePlan plan, string originID, string destinationID) {
            string originFolder; Dictionary<string, byte[]> icons = null;
            lock (ListLock) {
                originFolder = FolderOfLocked(originID);
                SourceState state;
                if (originID != "local" && states.TryGetValue(originID, out state)) icons = state.Icons;
            }
            foreach (var pair in plan.GroupIDs) {
                // Both IDs must be usable as file names.
                if (!IsIconName(pair.From) || !IsIconName(pair.To)) continue;
                byte[] image;
                if (originID == "local") image = ConnectionService.GroupIcon(new ConnectionItemKey("local", pair.From));
                else if (icons != null && icons.TryGetValue(pair.From, out var cached)) image = cached;
                else image = originFolder == null ? null : SourceFolder.ReadBytes(Path.Combine(originFolder, pair.From));
                if (destinationID == "local") ConnectionService.WriteLocalGroupIcon(pair.To, image);
                else SaveGroupIcon(destinationID, pair.To, image);
            }
        }

        internal static ConnectionItemKey? MovedConnectionKeyLocked(ConnectionItemKey key) { return MovedKey(movedConnectionKeys, key); }
        internal static ConnectionItemKey? MovedGroupKeyLocked(ConnectionItemKey key) { return MovedKey(movedGroupKeys, key); }

        /// <summary>
        /// Follows moves from key to its latest place, and the seen set stops on a cycle. Returns
        /// null when key never moved. Example: with A moved to B and B moved to C, the result for A
        /// is C.
        /// </summary>
        private static ConnectionItemKey? MovedKey(Dictionary<ConnectionItemKey, ConnectionItemKey> moved, ConnectionItemKey key) {
            var seen = new HashSet<ConnectionItemKey>();
            var current = key;
            ConnectionItemKey next;
            while (seen.Add(current) && moved.TryGetValue(current, out next)) current = next;
            return current == key ? (ConnectionItemKey?)null : current;
        }

        /// <summary>
        /// Removing the entry for to keeps a move back from leaving a loop. Example: after S1:X
        /// moves to S2:X and then back, the first entry is gone, S2:X maps to S1:X, and S1:X reads
        /// as never moved.
        /// </summary>
        private static void NoteMovedLocked(Dictionary<ConnectionItemKey, ConnectionItemKey> moved, ConnectionItemKey from, ConnectionItemKey to) {
            if (from == to) return;
            moved.Remove(to);
            moved[from] = to;
        }

        /// <summary>
        /// Returns the shown record dictionaries themselves, in new lists; unknown sources give
        /// empty lists.
        /// </summary>
        private static (List<Dictionary<string, object>> Connections, List<Dictionary<string, object>> Groups) RecordsOfLocked(string sourceID) {
            if (sourceID == "local") return ConnectionService.LocalRecordsLocked();
            SourceState state;
            return states.TryGetValue(sourceID, out state) ? (Records(state.Connections), Records(state.Groups)) : (new List<Dictionary<string, object>>(), new List<Dictionary<string, object>>());
        }

        /// <summary>
        /// Walks breadth-first from each moving group, collecting the connections and groups whose
        /// GroupID chain leads to it. Items picked directly or already collected are left out so
        /// nothing moves twice, the per-root ID set stops on cycles, and records without an ID are
        /// skipped.
        /// </summary>
        private static void CollectInner(IReadOnlyList<Dictionary<string, object>> connections, IReadOnlyList<Dictionary<string, object>> groups, IReadOnlyList<Dictionary<string, object>> movingConnections, IReadOnlyList<Dictionary<string, object>> movingGroups, List<Dictionary<string, object>> innerConnections, List<Dictionary<string, object>> innerGroups) {
            foreach (var root in movingGroups) {
                var rootID = ConnectionRecords.Id(root);
                if (rootID == null) continue;
                var queue = new Queue<string>(); queue.Enqueue(rootID);
                var groupIDs = new HashSet<string>(StringComparer.Ordinal) { rootID };
                while (queue.Count > 0) {
                    var parentID = queue.Dequeue();
                    foreach (var record in connections) {
                        if (ConnectionRecords.Id(record) != null && GroupIDOf(record) == parentID && !movingConnections.Contains(record) && !innerConnections.Contains(record)) innerConnections.Add(record);
                    }
                    foreach (var record in groups) {
                        var id = ConnectionRecords.Id(record);
                        if (id == null || GroupIDOf(record) != parentID || !groupIDs.Add(id) || movingGroups.Contains(record) || innerGroups.Contains(record)) continue;
                        innerGroups.Add(record); queue.Enqueue(id);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the record of each non-blank ID in request order, taking the first match only
        /// and each record once; IDs without a record are dropped.
        /// </summary>
        private static List<Dictionary<string, object>> FirstRecords(IReadOnlyList<Dictionary<string, object>> records, IEnumerable<string> ids) {
            var values = new List<Dictionary<string, object>>();
            foreach (var id in ids) {
                if (string.IsNullOrWhiteSpace(id)) continue;
                var record = records.FirstOrDefault(other => ConnectionRecords.Id(other) == id);
                if (record != null && !values.Contains(record)) values.Add(record);
            }
            return values;
        }

        /// <summary>
        /// Removes one record per listed ID, the first match, so an ID listed twice removes two
        /// records.
        /// </summary>
        private static void RemoveFirst(List<Dictionary<string, object>> records, IEnumerable<string> ids) {
            foreach (var id in ids) {
                var index = records.FindIndex(record => ConnectionRecords.Id(record) == id);
                if (index >= 0) records.RemoveAt(index);
            }
        }

        /// <summary>
        /// Keeps only the dictionaries, as the same instances.
        /// </summary>
        private static List<Dictionary<string, object>> Records(IEnumerable<object> items) {
            return items.OfType<Dictionary<string, object>>().ToList();
        }

        private static List<Dictionary<string, object>> RecordCopies(IEnumerable<object> items) {
            return Records(items).Select(record => (Dictionary<string, object>)CopyValue(record)).ToList();
        }

        /// <summary>
        /// Drops records without an ID and all but the first of each repeated ID, the same rule
        /// Adopt uses.
        /// </summary>
        private static List<Dictionary<string, object>> ItemRecords(IEnumerable<Dictionary<string, object>> records) {
            var ids = new HashSet<string>(StringComparer.Ordinal);
            return records.Where(record => { var id = ConnectionRecords.Id(record); return id != null && ids.Add(id); }).ToList();
        }

        private static HashSet<string> IDs(IEnumerable<Dictionary<string, object>> records) {
            return new HashSet<string>(records.Select(ConnectionRecords.Id).OfType<string>(), StringComparer.Ordinal);
        }

        /// <summary>
        /// A missing or null GroupID gives an empty string, meaning the top level.
        /// </summary>
        private static string GroupIDOf(Dictionary<string, object> record) {
            object value;
            return record.TryGetValue("GroupID", out value) ? (value?.ToString() ?? "") : "";
        }

        /// <summary>
        /// Records with an ID but no earlier version are new, so every device-local key of theirs
        /// is noted.
        /// </summary>
        private static void NoteDeviceLocalChangesLocked(string sourceID, List<Dictionary<string, object>> before, List<Dictionary<string, object>> after, string[] deviceLocalKeys) {
            var previousByID = ConnectionRecords.Index(before);
            foreach (var record in after) {
                var id = ConnectionRecords.Id(record);
                if (id == null) continue;
                Dictionary<string, object> previous;
                NoteDeviceLocalLocked(sourceID, record, deviceLocalKeys, previousByID.TryGetValue(id, out previous) ? previous : null);
            }
        }

        /// <summary>
        /// Notes the device-local keys whose value differs from previous, or all of them when
        /// previous is null; a key that disappeared is noted with null.
        /// </summary>
        private static void NoteDeviceLocalLocked(string sourceID, Dictionary<string, object> record, string[] deviceLocalKeys, Dictionary<string, object> previous) {
            var id = ConnectionRecords.Id(record);
            if (id == null) return;
            var changed = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (var key in deviceLocalKeys) {
                object value;
                record.TryGetValue(key, out value);
                if (previous != null) {
                    object before;
                    previous.TryGetValue(key, out before);
                    if (ConnectionRecords.ValuesEqual(value, before)) continue;
                }
                changed[key] = value;
            }
            if (changed.Count > 0) ConnectionSourceOverlay.Record(sourceID, id, changed);
        }

        private static void NoteItemsLeftLocked(string sourceID, IEnumerable<Dictionary<string, object>> connectionsBefore, IEnumerable<Dictionary<string, object>> groupsBefore, IEnumerable<Dictionary<string, object>> connectionsAfter, IEnumerable<Dictionary<string, object>> groupsAfter) {
            NoteLeftLocked(sourceID, IDs(connectionsBefore), IDs(connectionsAfter), ConnectionSourceOverlay.ConnectionKeys);
            NoteLeftLocked(sourceID, IDs(groupsBefore), IDs(groupsAfter), ConnectionSourceOverlay.GroupKeys);
        }

        /// <summary>
        /// Clears connection keys from overlay entries whose ID is no longer a connection, and
        /// group keys from those no longer a group. Example: an ID that is now only a group keeps
        /// its group keys but loses its connection keys.
        /// </summary>
        private static void PruneOverlayLocked(string sourceID, Dictionary<string, Dictionary<string, object>> overlay, List<object> connections, List<object> groups) {
            var connectionIDs = IDs(Records(connections));
            var groupIDs = IDs(Records(groups));
            foreach (var item in overlay) {
                var drop = new Dictionary<string, object>(StringComparer.Ordinal);
                if (!connectionIDs.Contains(item.Key)) foreach (var key in ConnectionSourceOverlay.ConnectionKeys.Where(item.Value.ContainsKey)) drop[key] = null;
                if (!groupIDs.Contains(item.Key)) foreach (var key in ConnectionSourceOverlay.GroupKeys.Where(item.Value.ContainsKey)) drop[key] = null;
                if (drop.Count > 0) ConnectionSourceOverlay.Record(sourceID, item.Key, drop);
            }
        }

        /// <summary>
        /// For each device-local key the overlay doesn't hold yet, stores the value the item shows
        /// now: the file's value if it is non-null, otherwise what shownValues computes.
        /// shownValues runs at most once per record, and the keys its first call returns limit
        /// later calls, so a key it didn't return isn't probed again. Once a value is pinned, Adopt
        /// keeps showing it whatever the file later holds.
        /// </summary>
        private static void PinDeviceLocalLocked(string sourceID, Dictionary<string, Dictionary<string, object>> overlay, List<object> records,
            string[] deviceLocalKeys, Func<Dictionary<string, object>, Dictionary<string, object>> shownValues) {
            HashSet<string> shownKeys = null;
            foreach (var record in Records(records)) {
                var id = ConnectionRecords.Id(record);
                if (id == null) continue;
                Dictionary<string, object> entry;
                overlay.TryGetValue(id, out entry);
                var remaining = deviceLocalKeys.Where(key => entry == null || !entry.ContainsKey(key)).ToList();
                if (remaining.Count == 0) continue;
                Dictionary<string, object> shown = null;
                var pinned = new Dictionary<string, object>(StringComparer.Ordinal);
                foreach (var key in remaining) {
                    object value;
                    if (!record.TryGetValue(key, out value) || value == null) {
                        if (shownKeys != null && !shownKeys.Contains(key)) continue;
                        if (shown == null) {
                            try { shown = shownValues(record); }
                            catch (Exception error) { AppDelegate.LogFile("Failed to read an item of a connection source: " + error.Message); shown = new Dictionary<string, object>(StringComparer.Ordinal); }
                            if (shownKeys == null) shownKeys = new HashSet<string>(shown.Keys, StringComparer.Ordinal);
                        }
                        shown.TryGetValue(key, out value);
                    }
                    if (value != null) pinned[key] = value;
                }
                if (pinned.Count > 0) ConnectionSourceOverlay.Record(sourceID, id, pinned);
            }
        }

        /// <summary>
        /// Every device-local key of an ID that left is noted as null.
        /// </summary>
        private static void NoteLeftLocked(string sourceID, HashSet<string> before, HashSet<string> after, string[] deviceLocalKeys) {
            foreach (var id in before) {
                if (after.Contains(id)) continue;
                var cleared = new Dictionary<string, object>(StringComparer.Ordinal);
                foreach (var key in deviceLocalKeys) cleared[key] = null;
                ConnectionSourceOverlay.Record(sourceID, id, cleared);
            }
        }
    }
}
