using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MelsaVel.Libraries;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service.ConnectionSources;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Service
{
    /// <summary>
    /// The connection lists: the local list (Connections.plist and ConnectionGroups.plist in the
    /// app's folder) loaded into connectionData/groupData (the raw records, the files' content)
    /// and connections/groups (the models of every source, local first), the snapshots the
    /// screens show, and the notices sent when they change.
    /// </summary>
    internal partial class ConnectionService
    {
        #region State

        /// <summary>One lock for the lists of every source; ConnectionSourceStore takes it as ConnectionListLock.</summary>
        internal static readonly object ConnectionListLoadLock = new object();

        internal static object ConnectionListLock => ConnectionListLoadLock;

        // The raw records of the local files, in file order; every local model's Raw is one of them.
        private static List<object> connectionData = new List<object>();
        private static List<object> groupData = new List<object>();

        // The models of all sources, local first; the lists are replaced, never changed in place, by the store.
        internal static List<Connection> connections = new List<Connection>();
        internal static List<ConnectionGroup> groups = new List<ConnectionGroup>();

        // A local file that could not be read is never written over (WriteLocalPlist).
        private static bool connectionsLoadFailed;
        private static bool groupsLoadFailed;
        // Whether a complete file is known on disk (read or written by this run).
        private static bool connectionFileKnown;
        private static bool groupFileKnown;

        private static bool localLoaded;
        private static FileStamp? connectionFileStamp;
        private static FileStamp? groupFileStamp;
        private static List<object> localRoots = new List<object>();

        // Every published change raises the list revision; each source notes the revision of its last change.
        private static long listRevision;
        private static readonly Dictionary<string, long> sourceChangedAt = new Dictionary<string, long>(StringComparer.Ordinal);
        private static readonly Dictionary<string, long> seenSourceRevisions = new Dictionary<string, long>(StringComparer.Ordinal);

        private static ConnectionListSnapshot uiSnapshot;
        private static int queuedChange;

        private static readonly HashSet<string> collapsedSources = new HashSet<string>(StringComparer.Ordinal);

        private static readonly Random random = new Random();

        /// <summary>Names the stage files of this process, so no other window takes them for its own.</summary>
        private static readonly int LocalWriteProcessID = Environment.ProcessId;

        /// <summary>How long quitting waits for the writes of the added sources.</summary>
        private static readonly TimeSpan QuitWriteWait = TimeSpan.FromSeconds(5);

        private static readonly TimeSpan StatusColorMutexTimeout = TimeSpan.FromSeconds(5);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool MoveFileEx(string existingFileName, string newFileName, int flags);

        #endregion

        #region Events

        /// <summary>Raised after the lists changed (a load, a save, another window's or device's edit).</summary>
        public static event EventHandler ConnectionsChanged;

        /// <summary>Raised when the safe mode of a connection was changed.</summary>
        public static event EventHandler ConfigurationGlobalSafeMode;

        /// <summary>Raised when the passphrase of a connection's SSH key was entered, so open forms can take it.</summary>
        public static event Action<Connection, string> SSHPrivateKeyPassphraseChanged;

        internal static void NotifyConnectionsChanged()
        {
            lock (ConnectionListLoadLock) uiSnapshot = BuildSnapshotLocked();
            ConnectionsChanged?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// For callers that hold the list lock: the notice is sent from the thread pool once the
        /// lock is free, and several queued notices are sent as one.
        /// </summary>
        internal static void QueueConnectionsChanged()
        {
            if (Interlocked.Exchange(ref queuedChange, 1) == 1) return;
            Task.Run(() =>
            {
                Interlocked.Exchange(ref queuedChange, 0);
                NotifyConnectionsChanged();
            });
        }

        /// <summary>
        /// The local lists were changed in place and written (a create, a duplicate, a sort, a
        /// save): the listed local models follow their records (order, and records gone), the tree
        /// the screens read (GetConnectionListSnapshotForUi) is built again at once, and the
        /// notice is sent once the lock is free.
        /// </summary>
        internal static void PublishLocalChange()
        {
            lock (ConnectionListLoadLock)
            {
                var order = new Dictionary<object, int>(ReferenceEqualityComparer.Instance);
                for (var index = 0; index < connectionData.Count; index++) order.TryAdd(connectionData[index], index);
                var listedGroups = new HashSet<object>(groupData, ReferenceEqualityComparer.Instance);
                var listed = connections.Where(connection => connection != null && connection.SourceID == "local").ToList();
                var localConnections = listed.Where(connection => order.ContainsKey(connection.Raw)).OrderBy(connection => order[connection.Raw]).ToList();
                var localGroups = groups.Where(group => group != null && group.SourceID == "local" && listedGroups.Contains(group.Raw)).ToList();
                connections = localConnections.Concat(connections.Where(connection => connection != null && connection.SourceID != "local")).ToList();
                groups = localGroups.Concat(groups.Where(group => group != null && group.SourceID != "local")).ToList();
                // BuildSnapshotLocked builds the tree again when its members changed; a new order
                // (a sort) of the same members is built here.
                if (!localConnections.SequenceEqual(listed)) localRoots = ConnectionSourceStore.BuildRoots(localGroups, localConnections);
                listRevision++;
                sourceChangedAt["local"] = listRevision;
                uiSnapshot = BuildSnapshotLocked();
            }
            QueueConnectionsChanged();
        }

        /// <summary>Notes, under the list lock, that a source's items changed; PublishSourceChanges then sends the notices.</summary>
        internal static void PublishedChangeLocked()
        {
            listRevision++;
            foreach (var pair in ConnectionSourceStore.RevisionsLocked())
            {
                if (seenSourceRevisions.TryGetValue(pair.Key, out var seen) && seen == pair.Value) continue;
                seenSourceRevisions[pair.Key] = pair.Value;
                sourceChangedAt[pair.Key] = listRevision;
            }
        }

        /// <summary>Sends the notices of the sources' changes; called without the list lock.</summary>
        internal static void PublishSourceChanges()
        {
            bool sourcesChanged;
            lock (ConnectionListLoadLock) sourcesChanged = ConnectionSourceStore.TakeSourcesChangedLocked();
            if (sourcesChanged) SourcesChanged?.Invoke(null, EventArgs.Empty);
            NotifyConnectionsChanged();
        }

        #endregion

        #region Paths

        internal static string LocalFolder() => Constants.HomePath;

        private static string ConnectionPath() => LocalFolder() + "\\Connections.plist";

        private static string GroupPath() => LocalFolder() + "\\ConnectionGroups.plist";

        #endregion

        #region Loading

        /// <summary>
        /// Reads the local files and builds their models. A missing file is an empty list; a file
        /// that can't be read is reported failed, and its records are those of the last good read.
        /// </summary>
        private static LocalListLoad LoadConnectionsAsyncCore()
        {
            var load = new LocalListLoad();
            var connectionRecords = ReadLocalRecords(ConnectionPath(), out load.ConnectionFileKnown);
            var groupRecords = ReadLocalRecords(GroupPath(), out load.GroupFileKnown);
            load.ConnectionsFailed = connectionRecords == null;
            load.GroupsFailed = groupRecords == null;
            load.ConnectionData = connectionRecords?.Cast<object>().ToList() ?? new List<object>(connectionData);
            load.GroupData = groupRecords?.Cast<object>().ToList() ?? new List<object>(groupData);
            // A group without an ID can't hold anything or be written; it is dropped from the list.
            var namedGroups = load.GroupData.Where(raw => !string.IsNullOrWhiteSpace(GetConnectionListRawID(raw))).ToList();
            load.RepairedGroups = namedGroups.Count != load.GroupData.Count;
            load.Groups = namedGroups.OfType<Dictionary<string, object>>().Select(raw =>
            {
                var group = new ConnectionGroup();
                group.InitData(raw, "local");
                return group;
            }).ToList();
            load.Connections = load.ConnectionData.OfType<Dictionary<string, object>>().Select(raw =>
            {
                var connection = new Connection();
                connection.InitData(raw, "local");
                return connection;
            }).ToList();
            load.Roots = ConnectionSourceStore.BuildRoots(load.Groups, load.Connections);
            return load;
        }

        /// <summary>The records of a local list file; null when it can't be read.</summary>
        private static List<Dictionary<string, object>> ReadLocalRecords(string path, out bool known)
        {
            known = false;
            try
            {
                if (!File.Exists(path)) return new List<Dictionary<string, object>>();
                var bytes = File.ReadAllBytes(path);
                if (bytes.Length == 0) return new List<Dictionary<string, object>>();
                var root = SourceFolder.ParsePlist(bytes, path);
                if (!(root is IEnumerable<object> items) || root is IDictionary<string, object>) return null;
                known = true;
                return items.OfType<Dictionary<string, object>>().ToList();
            }
            catch (Exception ex)
            {
                AppDelegate.LogFile("Failed to read " + path + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Puts a load in place; answers whether the local lists changed. A load that holds what
        /// the lists hold already keeps the listed models (screens and workspaces hold them), unless
        /// the records were replaced under them (a write installs new record objects).
        /// </summary>
        private static bool UpdateConnectionListCacheLocked(LocalListLoad load)
        {
            var dataChanged = !localLoaded
                || !ConnectionRecords.ValuesEqual(load.ConnectionData, connectionData)
                || !ConnectionRecords.ValuesEqual(load.GroupData, groupData)
                || load.ConnectionsFailed != connectionsLoadFailed
                || load.GroupsFailed != groupsLoadFailed;
            localLoaded = true;
            connectionsLoadFailed = load.ConnectionsFailed;
            groupsLoadFailed = load.GroupsFailed;
            connectionFileKnown |= load.ConnectionFileKnown;
            groupFileKnown |= load.GroupFileKnown;
            connectionFileStamp = FileStamp.Read(ConnectionPath());
            groupFileStamp = FileStamp.Read(GroupPath());
            List<Connection> localConnections;
            List<ConnectionGroup> localGroups;
            if (dataChanged)
            {
                connectionData = load.ConnectionData;
                groupData = load.GroupData;
                localConnections = load.Connections;
                localGroups = load.Groups;
            }
            else if (LocalModelsStaleLocked())
            {
                localConnections = connectionData.OfType<Dictionary<string, object>>().Select(raw =>
                {
                    var connection = new Connection();
                    connection.InitData(raw, "local");
                    return connection;
                }).ToList();
                localGroups = groupData.OfType<Dictionary<string, object>>()
                    .Where(raw => !string.IsNullOrWhiteSpace(GetConnectionListRawID(raw)))
                    .Select(raw =>
                    {
                        var group = new ConnectionGroup();
                        group.InitData(raw, "local");
                        return group;
                    }).ToList();
            }
            else
            {
                return false;
            }
            localRoots = ConnectionSourceStore.BuildRoots(localGroups, localConnections);
            // The local models replace the local part of the lists; the other sources' models stay.
            connections = localConnections.Concat(connections.Where(connection => connection != null && connection.SourceID != "local")).ToList();
            groups = localGroups.Concat(groups.Where(group => group != null && group.SourceID != "local")).ToList();
            listRevision++;
            sourceChangedAt["local"] = listRevision;
            return true;
        }

        /// <summary>Whether a local model's record is no longer one the local lists hold (or a record has no model).</summary>
        private static bool LocalModelsStaleLocked()
        {
            var connectionRaws = new HashSet<object>(connectionData, ReferenceEqualityComparer.Instance);
            var groupRaws = new HashSet<object>(groupData.Where(raw => !string.IsNullOrWhiteSpace(GetConnectionListRawID(raw))), ReferenceEqualityComparer.Instance);
            var localConnections = connections.Where(connection => connection != null && connection.SourceID == "local").ToList();
            var localGroups = groups.Where(group => group != null && group.SourceID == "local").ToList();
            return localConnections.Count != connectionRaws.Count || localConnections.Any(connection => !connectionRaws.Contains(connection.Raw))
                || localGroups.Count != groupRaws.Count || localGroups.Any(group => !groupRaws.Contains(group.Raw));
        }

        /// <summary>Reads the local files again when they changed on disk (or were never read); answers whether the lists changed.</summary>
        private static bool ReloadConnectionListCacheLocked()
        {
            if (localLoaded
                && Nullable.Equals(FileStamp.Read(ConnectionPath()), connectionFileStamp)
                && Nullable.Equals(FileStamp.Read(GroupPath()), groupFileStamp))
            {
                return false;
            }
            return UpdateConnectionListCacheLocked(LoadConnectionsAsyncCore());
        }

        /// <summary>
        /// Reads every list (the local files and the added sources' folders) and answers the tree
        /// the screens show. Reads files: call it off the UI thread.
        /// </summary>
        public static ConnectionListSnapshot LoadConnectionListSnapshot()
        {
            ConnectionSourceStore.MigrateCustomPathIfNeeded();
            var sourcesChanged = ConnectionSourceStore.SyncForLoad();
            ConnectionListSnapshot snapshot;
            lock (ConnectionListLoadLock)
            {
                var localChanged = ReloadConnectionListCacheLocked();
                if (sourcesChanged && !localChanged) listRevision++;
                snapshot = BuildSnapshotLocked();
                uiSnapshot = snapshot;
            }
            return snapshot;
        }

        /// <summary>The tree as last loaded, without reading any file; empty before the first load.</summary>
        public static ConnectionListSnapshot GetConnectionListSnapshotForUi()
        {
            lock (ConnectionListLoadLock)
            {
                return uiSnapshot ?? new ConnectionListSnapshot(0, new List<object>());
            }
        }

        /// <summary>Waits (a few seconds at most) until every added source has been read once.</summary>
        public static void WaitForFirstSourceReads()
        {
            ConnectionSourceStore.WaitForFirstReads();
        }

        private static ConnectionListSnapshot BuildSnapshotLocked()
        {
            var sources = ConnectionSourceStore.SourceInfosLocked();
            var revisions = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (var source in sources)
            {
                revisions[source.Id] = sourceChangedAt.TryGetValue(source.Id, out var at) ? at : 0;
            }
            // The local tree is built again only when the listed models changed since it was built
            // (a connection or group added in place); building it refills the groups' members,
            // which the screens bind.
            var localConnections = connections.Where(connection => connection != null && connection.SourceID == "local").ToList();
            var localGroups = groups.Where(group => group != null && group.SourceID == "local").ToList();
            var inTree = new HashSet<object>(ReferenceEqualityComparer.Instance);
            void Flatten(IEnumerable<object> members)
            {
                foreach (var member in members)
                {
                    inTree.Add(member);
                    if (member is ConnectionGroup group) Flatten(group.Members);
                }
            }
            Flatten(localRoots);
            if (inTree.Count != localConnections.Count + localGroups.Count
                || localConnections.Any(connection => !inTree.Contains(connection))
                || localGroups.Any(group => !inTree.Contains(group)))
            {
                localRoots = ConnectionSourceStore.BuildRoots(localGroups, localConnections);
            }
            var roots = new List<object>(localRoots);
            if (sources.Count <= 1)
            {
                return new ConnectionListSnapshot(listRevision, roots, sources, revisions);
            }
            var sections = new List<object>();
            foreach (var source in sources)
            {
                var section = new ConnectionSourceSection(source, !collapsedSources.Contains(source.Id));
                var members = source.IsLocal ? roots : ConnectionSourceStore.RootsLocked(source.Id);
                foreach (var member in members) section.Members.Add(member);
                sections.Add(section);
            }
            return new ConnectionListSnapshot(listRevision, sections, sources, revisions);
        }

        /// <summary>Whether the source changed after the snapshot of the given revision was taken.</summary>
        internal static bool SourceChangedSinceLocked(long expectedRevision, string sourceID)
        {
            return sourceChangedAt.TryGetValue(sourceID, out var at) && at > expectedRevision;
        }

        /// <summary>Reads the added sources whose files changed; answers whether anything was read again.</summary>
        internal static bool ReloadModifiedSources()
        {
            var reloaded = ConnectionSourceStore.ReloadModifiedSources(out var changed);
            if (changed) PublishSourceChanges();
            return reloaded;
        }

        public static Task<bool> ReloadModifiedSourcesAsync()
        {
            return Task.Run(() => ReloadModifiedSources());
        }

        public static void ReloadSource(string sourceID)
        {
            if (sourceID == "local")
            {
                bool changed;
                lock (ConnectionListLoadLock) changed = ReloadConnectionListCacheLocked();
                if (changed) NotifyConnectionsChanged();
                return;
            }
            if (ConnectionSourceStore.Sync(sourceID, true)) PublishSourceChanges();
        }

        public static Task ReloadSourceAsync(string sourceID)
        {
            return Task.Run(() => ReloadSource(sourceID));
        }

        /// <summary>Starts looking at the lists again, so an edit made elsewhere shows up before the next load.</summary>
        public static void EnsureConnectionListFileWatching()
        {
            Task.Run(() =>
            {
                bool changed;
                lock (ConnectionListLoadLock) changed = ReloadConnectionListCacheLocked();
                var reloaded = ReloadModifiedSources();
                if (changed && !reloaded) NotifyConnectionsChanged();
            });
        }

        /// <summary>
        /// Deletes every connection and group of the local list, and the credential file (kept
        /// aside as a copy): resetting a forgotten passcode takes this.
        /// </summary>
        public static void CleanupAllConnectionAndGroups()
        {
            var notify = false;
            lock (ConnectionListLoadLock)
            {
                ReloadConnectionListCacheLocked();
                WriteLocalListsLocked(new List<object>(), new List<object>(), true, true, ref notify);
            }
            RemoveCredential();
            passcodeLoaded = false;
            if (notify) NotifyConnectionsChanged();
        }

        #endregion

        #region Finding

        public static Connection FindConnection(ConnectionItemKey key)
        {
            lock (ConnectionListLoadLock)
            {
                var sourceID = ConnectionSourceStore.SourceIdOfLocked(key.SourceID);
                return connections.FirstOrDefault(connection => connection != null && connection.ID == key.ID
                    && ConnectionSourceStore.SourceIdOfLocked(connection.SourceID) == sourceID);
            }
        }

        /// <summary>The connection with this ID; one of the local list first.</summary>
        public static Connection FindConnection(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            lock (ConnectionListLoadLock)
            {
                return connections.FirstOrDefault(connection => connection != null && connection.ID == id && connection.SourceID == "local")
                    ?? connections.FirstOrDefault(connection => connection != null && connection.ID == id);
            }
        }

        public static ConnectionGroup FindGroup(ConnectionItemKey key)
        {
            lock (ConnectionListLoadLock)
            {
                var sourceID = ConnectionSourceStore.SourceIdOfLocked(key.SourceID);
                return groups.FirstOrDefault(group => group != null && group.ID == key.ID
                    && ConnectionSourceStore.SourceIdOfLocked(group.SourceID) == sourceID);
            }
        }

        public static List<ConnectionGroup> Groups(string sourceID)
        {
            lock (ConnectionListLoadLock)
            {
                var id = ConnectionSourceStore.SourceIdOfLocked(sourceID);
                return groups.Where(group => group != null && ConnectionSourceStore.SourceIdOfLocked(group.SourceID) == id).ToList();
            }
        }

        /// <summary>Where a connection went when it was moved to another source; null when it wasn't moved.</summary>
        public static Connection MovedConnection(ConnectionItemKey key)
        {
            ConnectionItemKey? moved;
            lock (ConnectionListLoadLock) moved = ConnectionSourceStore.MovedConnectionKeyLocked(key);
            return moved.HasValue ? FindConnection(moved.Value) : null;
        }

        /// <summary>The group's icon (the file named by its ID in its source's folder), or null.</summary>
        public static byte[] GroupIcon(ConnectionItemKey key)
        {
            if (string.IsNullOrWhiteSpace(key.ID)) return null;
            string sourceID;
            lock (ConnectionListLoadLock) sourceID = ConnectionSourceStore.SourceIdOfLocked(key.SourceID);
            if (sourceID != "local")
            {
                lock (ConnectionListLoadLock) return ConnectionSourceStore.GroupIconLocked(sourceID, key.ID);
            }
            if (!ConnectionSourceStore.IsIconName(key.ID)) return null;
            try
            {
                var path = Path.Combine(LocalFolder(), key.ID);
                return File.Exists(path) ? File.ReadAllBytes(path) : null;
            }
            catch (Exception ex)
            {
                AppDelegate.LogFile("Failed to read the icon of group " + key.ID + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>Orders a group's members as the lists are shown: its groups first, then its connections, each in list order, all the way down.</summary>
        internal static void NormalizeConnectionGroupOrder(ConnectionGroup group)
        {
            var ordered = group.Members.OfType<ConnectionGroup>().Cast<object>()
                .Concat(group.Members.Where(member => !(member is ConnectionGroup)))
                .ToList();
            if (!ordered.SequenceEqual(group.Members))
            {
                group.Members.Clear();
                foreach (var member in ordered) group.Members.Add(member);
            }
            foreach (var child in group.Members.OfType<ConnectionGroup>()) NormalizeConnectionGroupOrder(child);
        }

        /// <summary>Whether a source's section is shown folded; kept for this run.</summary>
        public static void SetCollapsed(string sourceID, bool collapsed)
        {
            lock (ConnectionListLoadLock)
            {
                if (collapsed) collapsedSources.Add(sourceID); else collapsedSources.Remove(sourceID);
            }
        }

        #endregion

        #region Writing

        /// <summary>
        /// Writes the local connection list. A connection's status colour may have been changed by
        /// another window meanwhile: the file's colour is kept for every connection but the one
        /// whose colour this write carries (statusColorSource).
        /// </summary>
        private static bool FlushConnectionsPreservingStatusColors(Connection statusColorSource = null, bool quietly = false)
        {
            lock (ConnectionListLoadLock)
            {
                using (var gate = CreateStatusColorMutex(ConnectionPath()))
                {
                    var entered = EnterStatusColorMutex(gate);
                    try
                    {
                        if (entered)
                        {
                            var stored = ReadLocalRecords(ConnectionPath(), out _);
                            if (stored != null)
                            {
                                foreach (var raw in connectionData.OfType<Dictionary<string, object>>())
                                {
                                    var id = GetConnectionListRawID(raw);
                                    if (statusColorSource != null && statusColorSource.SourceID == "local" && statusColorSource.ID == id) continue;
                                    var record = stored.FirstOrDefault(other => GetConnectionListRawID(other) == id);
                                    if (record == null) continue;
                                    foreach (var key in new[] { "StatusColor", "StatusColorDisplayIndex" })
                                    {
                                        if (record.TryGetValue(key, out var value)) raw[key] = value;
                                    }
                                }
                            }
                        }
                        return WriteLocalPlist(connectionData, ConnectionPath(), quietly);
                    }
                    finally
                    {
                        if (entered) gate.ReleaseMutex();
                    }
                }
            }
        }

        /// <summary>The lock, shared by every MelsaVel process, of one list file while its status colours are read and written.</summary>
        internal static Mutex CreateStatusColorMutex(string path)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes((path ?? "").ToLowerInvariant()));
                return new Mutex(false, @"Local\MelsaVel.StatusColor." + Convert.ToHexString(hash, 0, 12));
            }
        }

        /// <summary>Waits for the lock; false when another process holds it too long.</summary>
        internal static bool EnterStatusColorMutex(Mutex mutex)
        {
            try
            {
                return mutex.WaitOne(StatusColorMutexTimeout);
            }
            catch (AbandonedMutexException)
            {
                // The previous holder ended without releasing it; it is held now.
                return true;
            }
        }

        #endregion

        #region Status colours

        /// <summary>The status colour the connection has in its list, as it was last read.</summary>
        public static bool TryGetStoredStatusColor(ConnectionItemKey key, out string statusColor, out int statusColorIndex)
        {
            var connection = FindConnection(key);
            statusColor = connection?.StatusColor;
            statusColorIndex = connection?.StatusColorDisplayIndex ?? 0;
            return connection != null;
        }

        public static bool TryGetStoredStatusColor(string connectionID, out string statusColor, out int statusColorIndex)
        {
            return TryGetStoredStatusColor(new ConnectionItemKey("local", connectionID), out statusColor, out statusColorIndex);
        }

        /// <summary>
        /// A colour set before the colour indexes existed has index 0 (the plain text colour):
        /// it is given the custom index, so it shows.
        /// </summary>
        public static void EnsureStatusColorIndex(Connection connection)
        {
            if (connection == null) return;
            if (connection.StatusColorDisplayIndex == 0 && !string.IsNullOrWhiteSpace(connection.StatusColor))
            {
                connection.UpdateStatusColor(connection.StatusColor, -1, false);
                connection.AcceptStatusColorChanges();
            }
        }

        /// <summary>Sets and saves the connection's status colour; false when it couldn't be saved.</summary>
        public static bool UpdateConnectionStatusColor(Connection connection, string statusColor, int statusColorIndex)
        {
            connection.UpdateStatusColor(statusColor, statusColorIndex, true);
            if (!connection.ShouldSave || string.IsNullOrWhiteSpace(connection.ID))
            {
                connection.AcceptStatusColorChanges();
                return true;
            }
            bool saved;
            lock (ConnectionListLoadLock)
            {
                var canonical = FindConnection(connection.Key) ?? connection;
                var changed = new Dictionary<string, object>
                {
                    ["StatusColor"] = statusColor ?? "",
                    ["StatusColorDisplayIndex"] = statusColorIndex,
                };
                saved = CommitConnectionChangesLocked(canonical, changed, connection);
                if (saved && !ReferenceEquals(canonical, connection)) canonical.UpdateStatusColor(statusColor, statusColorIndex, true);
            }
            if (saved) connection.AcceptStatusColorChanges();
            return saved;
        }

        /// <summary>Tells the other MelsaVel windows that the connection's status colour changed.</summary>
        public static void NotifyStatusColorChanged(Connection connection)
        {
            var sourceID = SourceIdOf(connection.SourceID);
            // This process's windows first, then the other running copy of the app.
            MelsaVel.Source.Windows.Workspace.PreferencesWindow.NotifyStatusColorChanged(connection.ID, connection.StatusColor, connection.StatusColorDisplayIndex, sourceID);
            AppUtils.CheckAndSendPathToRunningApplication("melsavel_status_color_updated|" + connection.ID + "|" + connection.StatusColor
                + "|" + connection.StatusColorDisplayIndex + "|" + sourceID);
        }

        /// <summary>A status colour changed elsewhere (another window or process): the listed connection takes it.</summary>
        public static void ApplyStatusColorNotification(string connectionID, string statusColor, int colorIndex, string sourceID, bool fromOtherProcess)
        {
            if (string.IsNullOrEmpty(connectionID)) return;
            var key = new ConnectionItemKey(sourceID ?? "local", connectionID);
            if (fromOtherProcess)
            {
                // The other process wrote the file; it is read again so a later write keeps its colour.
                bool changed;
                lock (ConnectionListLoadLock) changed = key.SourceID == "local" && ReloadConnectionListCacheLocked();
                if (changed) QueueConnectionsChanged();
            }
            var connection = FindConnection(key);
            if (connection == null) return;
            connection.UpdateStatusColor(statusColor, colorIndex, true);
            connection.AcceptStatusColorChanges();
        }

        #endregion

        /// <summary>Sets and saves the connection's safe mode (kept in the credential file) and tells the screens.</summary>
        public static void SafeModeConnection(Connection connection, int safeMode, int advancedSafeMode)
        {
            connection.SafeMode = safeMode;
            connection.AdvancedSafeMode = advancedSafeMode;
            var canonical = FindConnection(connection.Key);
            if (canonical != null && !ReferenceEquals(canonical, connection))
            {
                canonical.SafeMode = safeMode;
                canonical.AdvancedSafeMode = advancedSafeMode;
            }
            FlushConnectionCredentialAsync(connection);
            ConfigurationGlobalSafeMode?.Invoke(connection, EventArgs.Empty);
        }
    }
}
