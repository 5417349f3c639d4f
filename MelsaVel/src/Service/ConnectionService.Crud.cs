/*
 * Keeps the local connection and group lists and writes them to disk. The raw dictionary records
 * live in connectionData and groupData, and the model objects live in connections and groups.
 * Create, clone, delete and sort first change those lists under ConnectionListLoadLock, then call
 * a Flush method that writes the plist, schedules source writes and publishes the change. Records
 * that belong to another source are handed to ConnectionSourceStore, and the code falls back to
 * the local list when that store refuses them. WriteLocalPlist stages each file in a temporary
 * file and swaps it in atomically. The Microsoft SQL Server helpers convert Entra sign-in fields
 * between the in-app layout and the portable layout used by export, import and URLs.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Windows;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service.ConnectionSources;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Service {
    partial class ConnectionService {
        /// <summary>
        /// Win32 MoveFileEx flag that lets the rename overwrite an existing destination file; it is
        /// OR-ed with the flag below in WriteLocalPlist.
        /// </summary>
        private const int MOVEFILE_REPLACE_EXISTING = 0x1;
        /// <summary>
        /// Win32 MoveFileEx flag that makes the call return only once the move has been flushed to
        /// disk.
        /// </summary>
        private const int MOVEFILE_WRITE_THROUGH = 0x8;

        /// <summary>
        /// Returns the first dictionary record whose "ID" value, turned into a string, equals
        /// itemID, or null if there is none. Entries that are not dictionaries are skipped, so a
        /// numeric ID 7 matches the string "7".
        /// </summary>
        private static Dictionary<string, object> FindConnectionListRawItem(List<object> data, string itemID) {
            return data.OfType<Dictionary<string, object>>()
                .FirstOrDefault(dictionary => dictionary.TryGetValue("ID", out var id) && id?.ToString() == itemID);
        }

        /// <summary>
        /// Moves movingRawItems into the destination group's run of siblings at
        /// destinationSiblingIndex and returns whether the order changed. Example: data [A(g1),
        /// B(g2), C(g1), D(g1)] and moving [D] to g1 index 1 gives remaining [A, B, C] and
        /// remainingSiblings [A, C]. Insertion goes before C at position 2, so the result is [A, B,
        /// D, C] and true. No item's GroupID is written here; group membership is read from the
        /// existing GroupID values.
        /// </summary>
        private static bool RepositionConnectionListRawItems(
                ref List<object> data,
                IReadOnlyList<object> movingRawItems,
                string destinationGroupID,
                int destinationSiblingIndex) {
            // An empty move changes nothing, so no reorder is reported.
            if (movingRawItems.Count == 0) {
                return false;
            }
            // Taken before the moving items are removed; it is compared against the proposed order
            // to spot a drop onto the same place.
            var currentSiblings = data
                .Where(raw => GetConnectionListRawGroupID(raw) == destinationGroupID)
                .ToList();
            // Dictionary does not override Equals, so Contains matches the moving items by
            // reference.
            var remaining = data
                .Where(raw => !movingRawItems.Contains(raw))
                .ToList();
            var remainingSiblings = remaining
                .Where(raw => GetConnectionListRawGroupID(raw) == destinationGroupID)
                .ToList();
            // Clamps the target index: a negative value becomes 0, and an index past the end, such
            // as 10 with 2 remaining siblings, becomes 2, which appends.
            int siblingIndex = Math.Max(0, Math.Min(destinationSiblingIndex, remainingSiblings.Count));
            var proposedSiblings = new List<object>(remainingSiblings);
            proposedSiblings.InsertRange(siblingIndex, movingRawItems);
            // Dropping items where they already sit leaves the sibling order unchanged, and the
            // list is left alone.
            if (currentSiblings.SequenceEqual(proposedSiblings)) {
                return false;
            }
            // Maps the sibling slot to a position in the whole list: before the sibling now at
            // that slot, just after the last sibling, or at the very end when the group has no
            // other members.
            int insertAt;
            if (siblingIndex < remainingSiblings.Count) {
                insertAt = remaining.IndexOf(remainingSiblings[siblingIndex]);
            } else if (remainingSiblings.Count > 0) {
                insertAt = remaining.IndexOf(remainingSiblings[remainingSiblings.Count - 1]) + 1;
            } else {
                insertAt = remaining.Count;
            }
            remaining.InsertRange(insertAt, movingRawItems);
            // Even when the sibling order differs, the whole list can come out identical; that
            // case also reports no change.
            if (data.SequenceEqual(remaining)) {
                return false;
            }
            // The caller's reference is replaced with the new list; the old list object is not
            // mutated.
            data = remaining;
            return true;
        }

        /// <summary>
        /// Yields "" for non-dictionaries, a missing key or a null value, so ungrouped records all
        /// share the empty group ID.
        /// </summary>
        private static string GetConnectionListRawGroupID(object raw) {
            if (raw is Dictionary<string, object> dictionary && dictionary.TryGetValue("GroupID", out var value)) {
                return value?.ToString() ?? "";
            }
            return "";
        }

        /// <summary>
        /// Same fallbacks as the group ID reader: "" for non-dictionaries, a missing "ID" or a null
        /// value.
        /// </summary>
        private static string GetConnectionListRawID(object raw) {
            if (raw is Dictionary<string, object> dictionary && dictionary.TryGetValue("ID", out var value)) {
                return value?.ToString() ?? "";
            }
            return "";
        }

        /// <summary>
        /// The raw record is removed and the file flushed before the connection's credentials are
        /// deleted. Only connectionData is changed here; the model list is not touched.
        /// </summary>
        public static void DeleteConnection(Connection connection) {
            connectionData.Remove(connection.Raw);
            FlushConnection();
            DeleteConnectionCredentialAsync(connection);
        }

        /// <summary>
        /// Flushes both files because the recursive removal drops the connection records of every
        /// nested group as well as the group records.
        /// </summary>
        public static void DeleteGroup(ConnectionGroup group) {
            DeleteGroupRecursive(group);
            FlushConnection();
            FlushConnectionGroup();
            DeleteConnectionGroupCredentialAsync(group);
        }

        /// <summary>
        /// Depth-first removal: nested groups are handled before their parent's own record is
        /// removed from groupData. Only raw records are removed; the model lists are not changed
        /// here.
        /// </summary>
        private static void DeleteGroupRecursive(ConnectionGroup group) {
            if (group.Members.Count > 0) {
                foreach (var item in group.Members) {
                    if (item is ConnectionGroup g) {
                        DeleteGroupRecursive(g);
                        continue;
                    }
                    if (item is Connection c) {
                        connectionData.Remove(c.Raw);
                    }
                }
            }
            groupData.Remove(group.Raw);
        }

        /// <summary>
        /// Credentials are populated first so the clone can copy them. No continuation options are
        /// passed, so the continuation runs whether that task succeeded or faulted.
        /// </summary>
        public static void CloneConnection(Connection connection) {
            PopulateConnectionCredentialsAsync(new List<Connection> { connection })
                .ContinueWith(_ => {
                Connection cloned = connection.Clone();
                lock (ConnectionListLoadLock) {
                    // Resolves which source the original belongs to; only "local" is stored in
                    // connectionData directly.
                    string baseSourceID = ConnectionSourceStore.SourceIdOfLocked(connection.SourceID);
                    // Looks the original up again by key so the position comes from the current
                    // list; if the lookup returns null, the passed object is used instead.
                    Connection insertAfter = FindConnection(connection.Key);
                    if (baseSourceID == "local") {
                        cloned.SourceID = "local";
                        var clonedRaw = cloned.Raw;
                        // The clone goes right after the original, for example from index 4 to
                        // index 5. If the record is not found, IndexOf gives -1 and the clone
                        // lands at index 0.
                        int rawIndex = connectionData.IndexOf(insertAfter?.Raw ?? connection.Raw);
                        connectionData.Insert(rawIndex + 1, clonedRaw);
                        int modelIndex = connections.IndexOf(insertAfter ?? connection);
                        connections.Insert(modelIndex + 1, cloned);
                        FlushConnection();
                    } else if (!ConnectionSourceStore.AddRecordsLocked(
                            baseSourceID,
                            new[] { cloned.Raw },
                            Array.Empty<Dictionary<string, object>>(),
                            insertAfter?.Raw)) {
                        // In the fallback the clone loses its group, because that group ID belongs
                        // to the other source. The raw record is appended, and the model goes to
                        // the local insertion index.
                        cloned.GroupID = "";
                        cloned.Raw["GroupID"] = "";
                        cloned.SourceID = "local";
                        connectionData.Add(cloned.Raw);
                        connections.Insert(LocalInsertionIndexLocked(
                            connections.Select(other => other?.SourceID ?? "local").ToList()), cloned);
                        FlushConnection();
                    }
                }
                // Runs outside the lock for every outcome: it records the clone as made here,
                // copies the original's session secrets and persists the clone's credentials.
                NoteCreatedOnThisPC(cloned);
                CopySessionSecrets(connection, cloned);
                FlushConnectionCredentialAsync(cloned);
            });
        }

        /// <summary>
        /// Puts a new connection in its resolved source. If another source refuses it, the
        /// connection is stored locally and keeps its group only when a local group with that ID
        /// exists. When another source accepts it, no local list is changed here.
        /// </summary>
        public static void CreateConnection(Connection obj) {
            lock (ConnectionListLoadLock) {
                string sourceID = ConnectionSourceStore.SourceIdOfLocked(obj.SourceID);
                if (sourceID != "local"
                        && !ConnectionSourceStore.AddRecordsLocked(
                            sourceID,
                            new[] { obj.Raw },
                            Array.Empty<Dictionary<string, object>>(),
                            null)) {
                    sourceID = "local";
                    // Unlike the clone fallback, a GroupID that also names a local group is kept.
                    if (!LocalHasGroupLocked(obj.GroupID)) {
                        obj.GroupID = "";
                        obj.Raw["GroupID"] = "";
                    }
                }
                obj.SourceID = sourceID;
                if (sourceID == "local") {
                    var raw = obj.Raw;
                    connectionData.Add(raw);
                    // Model lists can mix sources, so the local position comes from each entry's
                    // source ID; a null model or a null SourceID counts as "local".
                    connections.Insert(LocalInsertionIndexLocked(
                        connections.Select(other => other?.SourceID ?? "local").ToList()), obj);
                    FlushConnection();
                }
            }
            // Runs after the lock is released, whichever source took the record.
            NoteCreatedOnThisPC(obj);
            StartupScriptGate.RememberApprovalOf(obj);
        }

        /// <summary>
        /// Same flow as CreateConnection, except the record is passed as a group (the second array)
        /// and goes into groupData and groups.
        /// </summary>
        public static void CreateGroup(ConnectionGroup obj) {
            lock (ConnectionListLoadLock) {
                string sourceID = ConnectionSourceStore.SourceIdOfLocked(obj.SourceID);
                if (sourceID != "local"
                        && !ConnectionSourceStore.AddRecordsLocked(
                            sourceID,
                            Array.Empty<Dictionary<string, object>>(),
                            new[] { obj.Raw },
                            null)) {
                    sourceID = "local";
                    if (!LocalHasGroupLocked(obj.GroupID)) {
                        obj.GroupID = "";
                        obj.Raw["GroupID"] = "";
                    }
                }
                obj.SourceID = sourceID;
                if (sourceID == "local") {
                    var raw = obj.Raw;
                    groupData.Add(raw);
                    groups.Insert(LocalInsertionIndexLocked(
                        groups.Select(other => other?.SourceID ?? "local").ToList()), obj);
                    FlushConnectionGroup();
                }
            }
        }
        /// <summary>
        /// Source writes are scheduled and the change is published even when the local write
        /// failed; the return value reports only the local save.
        /// </summary>
        public static bool FlushConnectionGroup() {
            var saved = WriteLocalPlist(GetPersistableConnectionGroupData(groupData), GroupPath());
            ScheduleChangedSourceWrites();
            PublishLocalChange();
            return saved;
        }

        /// <summary>
        /// Group records without a non-null "ID" are left out of the file but stay in groupData.
        /// </summary>
        private static List<object> GetPersistableConnectionGroupData(IEnumerable<object> data) {
            return data.OfType<Dictionary<string, object>>()
                .Where(dictionary => dictionary.TryGetValue("ID", out var id) && id != null)
                .Cast<object>()
                .ToList();
        }

        /// <summary>
        /// Builds a string of uppercase letters and digits from the shared random instance; length
        /// 4 gives four characters drawn from 36. A length of 0 gives "", and a negative length
        /// makes Enumerable.Repeat throw.
        /// </summary>
        public static string RandomString(int length) {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            return new string(Enumerable.Repeat(chars, length)
                .Select(s => s[random.Next(s.Length)]).ToArray());
        }

        /// <summary>
        /// Looks a connection up by ID through FindConnection.
        /// </summary>
        public static Connection FindConnectionById(string id) {
            return FindConnection(id);
        }

        /// <summary>
        /// Sorts only the raw connection records and then flushes; the model list is not reordered.
        /// An unrecognised sortBy returns before anything is sorted or written.
        /// </summary>
        public static void SortConnections(string sortBy) {
            string sortKey = SortKeyOf(sortBy);
            if (string.IsNullOrEmpty(sortKey)) {
                return;
            }
            // List.Sort is not stable, so records with equal keys may swap places.
            // String.CompareTo compares by the current culture.
            connectionData.Sort((lhs, rhs) => {
                if (lhs is Dictionary<string, object> dicA && rhs is Dictionary<string, object> dicB) {
                    // Values under the key are cast to string. A record without the key sorts as
                    // "", which comes before any non-empty value.
                    var a = dicA.ContainsKey(sortKey) ? (string)dicA[sortKey] : string.Empty;
                    var b = dicB.ContainsKey(sortKey) ? (string)dicB[sortKey] : string.Empty;
                    return a.CompareTo(b);
                }
                else {
                    return 1;
                }
            });

            FlushConnection();
        }

        /// <summary>
        /// Maps the sort choice to the record key that holds its value; any other choice yields "",
        /// which makes SortConnections do nothing.
        /// </summary>
        private static string SortKeyOf(string sortBy) {
            switch (sortBy) {
                case "tag":
                    return "Enviroment";
                case "name":
                    return "ConnectionName";
                case "driver":
                    return "Driver";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Returns new lists, but they hold the same dictionary objects as the live data.
        /// </summary>
        internal static (List<Dictionary<string, object>> connectionRecords, List<Dictionary<string, object>> groupRecords) LocalRecordsLocked() {
            return (
                connectionData.OfType<Dictionary<string, object>>().ToList(),
                groupData.OfType<Dictionary<string, object>>().ToList());
        }

        internal static bool ReloadLocalListLocked() {
            return ReloadConnectionListCacheLocked();
        }

        /// <summary>
        /// Applies a change to copies of the local connection and group lists
        /// while holding the shared list lock, and writes back whichever list
        /// the change actually altered.
        /// </summary>
        internal static bool WriteLocalChange(
                ConnectionSourceStore.RecordsChange change) {
            // Set by the writer through ref and read only after the lock is released, so the
            // change notification fires outside the lock.
            bool connectionsChanged = false;
            bool saved;
            lock (ConnectionListLoadLock) {
                // The current contents are kept to compare with the proposed lists after the
                // change runs.
                var currentConnections = connectionData
                    .OfType<Dictionary<string, object>>().ToList();
                var currentGroups = groupData
                    .OfType<Dictionary<string, object>>().ToList();
                var proposedConnections = CloneConnectionListRawData(currentConnections)
                    .OfType<Dictionary<string, object>>().ToList();
                var proposedGroups = CloneConnectionListRawData(currentGroups)
                    .OfType<Dictionary<string, object>>().ToList();
                // A change that reports false aborts the whole write and returns false, with
                // nothing saved.
                if (!change(proposedConnections, proposedGroups)) {
                    return false;
                }
                var writeConnections = !ConnectionRecords.IsEqual(
                    proposedConnections, currentConnections);
                var writeGroups = !ConnectionRecords.IsEqual(
                    proposedGroups, currentGroups);
                // A change that leaves both lists equal counts as success without touching disk.
                if (!writeConnections && !writeGroups) {
                    return true;
                }

                // The two flags make the writer persist only the list that actually differs.
                saved = WriteLocalListsLocked(
                    proposedConnections.Cast<object>().ToList(),
                    proposedGroups.Cast<object>().ToList(),
                    writeConnections,
                    writeGroups,
                    ref connectionsChanged);
            }
            if (connectionsChanged) {
                NotifyConnectionsChanged();
            }
            return saved;
        }

        /// <summary>
        /// Appends imported records, then writes both files quietly. The cache is reloaded and the
        /// change is queued only when both writes succeed. Callers hold the list lock.
        /// </summary>
        internal static void AddToLocalLocked(
                IReadOnlyList<Dictionary<string, object>> connectionRecords,
                IReadOnlyList<Dictionary<string, object>> groupRecords) {
            connectionData.AddRange(connectionRecords);
            groupData.AddRange(groupRecords);
            bool groupsSaved = WriteLocalPlist(GetPersistableConnectionGroupData(groupData), GroupPath(), true);
            bool connectionsSaved = FlushConnectionsPreservingStatusColors(quietly: true);
            ScheduleChangedSourceWrites();
            if (!groupsSaved || !connectionsSaved) {
                // Do not publish an imported group that failed to persist; a
                // later refresh would make it look saved. Leave the raw groups
                // in the data so the next successful flush persists them.
                return;
            }
            // Reload local into the committed cache and then queue the change
            UpdateConnectionListCacheLocked(LoadConnectionsAsyncCore());
            QueueConnectionsChanged();
        }

        /// <summary>
        /// The writer every local list mutation goes through. Writes a fully
        /// formed file or leaves the existing one untouched - an I/O error
        /// never truncates it - and never writes a file this run could not
        /// read. Callers hold the list lock.
        /// </summary>
        internal static bool WriteLocalPlist(List<object> data, string path, bool quietly = false) {
            // The path decides which load-failure flag applies; any path other than the
            // connections file is treated as the group file.
            bool isConnections = (path == ConnectionPath());
            if (isConnections ? connectionsLoadFailed : groupsLoadFailed) {
                // This file could not be read, so what `data` holds is not its
                // content. Writing would replace the user's list with whatever
                // was retained of it, so the in-memory state is kept instead.
                AppDelegate.LogFile(
                    Path.GetFileName(path)
                    + " couldn't be read, so it isn't written");
                return false;
            }

            byte[] bytes;
            try {
                // Serialising before any file is opened means a serialisation error leaves the
                // file on disk untouched.
                bytes = Encoding.UTF8.GetBytes(global::PlistCS.Plist.writeXml(data));
            } catch (Exception ex) {
                if (quietly) {
                    AppDelegate.LogFile("Failed to write " + path + ": " + ex.Message);
                } else {
                    AppDelegate.Logger("Write XML error: " + ex.Message);
                }
                return false;
            }

            // Stage in a file OUTSIDE the Conn.* local scan (ConnectionPaths):
            // another MelsaVel window on this machine must never see, merge,
            // rename, or delete a half-written or aborted stage - it is keyed by
            // this process and removed on every path below.
            string tempPath = path + "." + LocalWriteProcessID + ".tmp";
            // Up to three attempts; only busy errors on attempts 1 and 2 are retried, after 100 ms
            // and then 200 ms.
            for (int attempt = 1; ; attempt++) {
                try {
                    using (var stream = new FileStream(
                            tempPath, FileMode.Create, FileAccess.Write, FileShare.None)) {
                        stream.Write(bytes, 0, bytes.Length);
                        // The temp file is renamed straight after this, so a write
                        // cached only by the OS is a write lost the moment the
                        // machine goes down. Wait for it to reach the disk first.
                        stream.Flush(true);
                    }
                    // Atomic in-place replace, not File.Move: a move pre-deletes
                    // the destination, so any failure after that leaves the plist
                    // gone entirely. MOVEFILE_WRITE_THROUGH has the rename itself
                    // reach the disk before it returns.
                    if (!MoveFileEx(tempPath, path,
                            MOVEFILE_REPLACE_EXISTING | MOVEFILE_WRITE_THROUGH)) {
                        // Packs the Win32 error into an HRESULT so IsLocalFileBusy can read it
                        // back. For example, error 32 becomes 0x80070020.
                        int lastError = Marshal.GetLastWin32Error();
                        throw new IOException(
                            new System.ComponentModel.Win32Exception(lastError).Message,
                            unchecked((int)(0x80070000 | (uint)lastError)));
                    }
                    // Records that this file now exists on disk.
                    if (isConnections) {
                        connectionFileKnown = true;
                    } else {
                        groupFileKnown = true;
                    }
                    return true;
                } catch (IOException ex) when (IsLocalFileBusy(ex) && attempt < 3) {
                    // The file is in the middle of being replaced - a synced
                    // folder swaps it for its own copy - and a moment later it
                    // is writable again, so wait briefly and retry.
                    Thread.Sleep(100 * attempt);
                    continue;
                } catch (Exception ex) {
                    if (quietly) {
                        AppDelegate.LogFile("Failed to write " + path + ": " + ex.Message);
                    } else {
                        AppDelegate.Logger("Write file content error: " + ex.Message);
                        Alert.ShowInMain(ex.Message, Localizer.Localized("Error"));
                    }
                    return false;
                } finally {
                    try {
                        if (File.Exists(tempPath)) {
                            File.Delete(tempPath);
                        }
                    } catch (Exception) {
                    }
                }
            }
        }

        /// <summary>
        /// Whether a failed rename may be a passing state of the file rather
        /// than a refusal to write it at all.
        /// </summary>
        private static bool IsLocalFileBusy(IOException ex) {
            // Takes the low 16 bits of the HRESULT, the Win32 code; 0x80070020 gives 32.
            int code = ex.HResult & 0xFFFF;
            // 5 = access denied, 32 = sharing violation, 33 = lock violation.
            return code == 5 || code == 32 || code == 33;
        }

        /// <summary>
        /// Replaces the icon file named after the group in the local folder. An existing file is
        /// deleted first, so a null icon just removes it. IDs that fail IsIconName are ignored, and
        /// I/O errors are logged, not thrown.
        /// </summary>
        internal static void WriteLocalGroupIcon(string groupID, byte[] icon) {
            if (!ConnectionSourceStore.IsIconName(groupID)) {
                return;
            }
            try {
                string path = System.IO.Path.Combine(LocalFolder(), groupID);
                if (System.IO.File.Exists(path)) {
                    System.IO.File.Delete(path);
                }
                if (icon != null) {
                    System.IO.File.WriteAllBytes(path, icon);
                }
            } catch (Exception ex) {
                AppDelegate.LogFile("Failed to write the icon of group " + groupID + ": " + ex.Message);
            }
        }
        
        /// <summary>
        /// Asks the source store where a "local" entry belongs among entries with the given source
        /// IDs.
        /// </summary>
        private static int LocalInsertionIndexLocked(IReadOnlyList<string> sourceIDs) {
            return ConnectionSourceStore.InsertionIndexLocked(sourceIDs, "local");
        }

        /// <summary>
        /// A null or empty group ID never counts as an existing local group.
        /// </summary>
        private static bool LocalHasGroupLocked(string groupID) {
            return !string.IsNullOrEmpty(groupID)
                && groupData.Any(raw => GetConnectionListRawID(raw) == groupID);
        }

        /// <summary>
        /// Accepts the enum's name or "sqlserver", ignoring case.
        /// </summary>
        private static bool IsMicrosoftSqlServerDriver(string driver) {
            return string.Equals(driver, SQLDriver.MicrosoftSQLServer.ToString(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(driver, "sqlserver", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsMicrosoftSqlServerEntraMode(string mode) {
            return string.Equals(mode, MicrosoftSqlServerEntraMode, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsMicrosoftSqlServerEntraTokenOnlyMode(string mode) {
            return string.Equals(mode, MicrosoftSqlServerEntraTokenOnlyMode, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Yields "" for a missing key or a null value.
        /// </summary>
        private static string DictionaryString(Dictionary<string, object> dictionary, string key) {
            return dictionary.TryGetValue(key, out object value) ? value?.ToString() ?? "" : "";
        }

        /// <summary>
        /// Returns 0 for a missing key, a null value or a value Convert cannot turn into an int.
        /// The string "3" gives 3, while "abc" throws inside and gives 0.
        /// </summary>
        private static int DictionaryInt(Dictionary<string, object> dictionary, string key) {
            if (!dictionary.TryGetValue(key, out object value) || value == null) {
                return 0;
            }
            try {
                return Convert.ToInt32(value);
            } catch {
                return 0;
            }
        }

        /// <summary>
        /// Copies the options without the Entra token-command entry (matched ignoring case) and
        /// without nulls, and reports whether that entry was present. A value that is not a
        /// sequence of objects yields an empty list.
        /// </summary>
        private static List<object> PortableMicrosoftSqlServerOtherOptions(object value, out bool hasTokenCommand) {
            var options = new List<object>();
            hasTokenCommand = false;
            if (!(value is IEnumerable<object> items)) {
                return options;
            }
            foreach (var item in items) {
                if (string.Equals(item?.ToString(), MicrosoftSqlServerEntraTokenCommandOption, StringComparison.OrdinalIgnoreCase)) {
                    hasTokenCommand = true;
                    continue;
                }
                if (item != null) {
                    options.Add(item);
                }
            }
            return options;
        }

        /// <summary>
        /// Rewrites an export tree in place. Child connections and groups are visited first, and
        /// only when their value is a sequence of dictionaries. Each SQL Server entry using Entra
        /// sign-in then gets the portable fields: tenant and application ID in their own keys, and
        /// the in-app storage fields cleared.
        /// </summary>
        private static void NormalizeMicrosoftSqlServerEntraExportTree(Dictionary<string, object> dictionary) {
            if (dictionary.TryGetValue("connections", out object rawConnections)
                    && rawConnections is System.Collections.Generic.IEnumerable<Dictionary<string, object>> connections) {
                foreach (var connection in connections) {
                    NormalizeMicrosoftSqlServerEntraExportTree(connection);
                }
            }
            if (dictionary.TryGetValue("groups", out object rawGroups)
                    && rawGroups is System.Collections.Generic.IEnumerable<Dictionary<string, object>> groups) {
                foreach (var group in groups) {
                    NormalizeMicrosoftSqlServerEntraExportTree(group);
                }
            }

            if (!IsMicrosoftSqlServerDriver(DictionaryString(dictionary, "Driver"))) {
                return;
            }
            string mode = DictionaryString(dictionary, "DatabaseUserRole");
            string authenticator = DictionaryString(dictionary, "Authenticator");
            bool modeEntra = IsMicrosoftSqlServerEntraMode(mode);
            bool modeToken = IsMicrosoftSqlServerEntraTokenOnlyMode(mode);
            bool authenticatorInteractive = string.Equals(authenticator, MicrosoftSqlServerEntraAuthenticator, StringComparison.Ordinal);
            bool authenticatorToken = string.Equals(authenticator, MicrosoftSqlServerEntraTokenOnlyAuthenticator, StringComparison.Ordinal);
            // Entra use is recognised from the in-app mode or from a portable authenticator, so an
            // entry that was already normalised is still recognised on a second pass.
            bool interactive = modeEntra || authenticatorInteractive;
            bool tokenOnly = modeToken || authenticatorToken;
            if (!interactive && !tokenOnly) {
                return;
            }
            // Portable entries already hold tenant and client in their own keys. In-app entries
            // keep the tenant in Authenticator and the client ID in DatabaseWarehouse.
            string tenant = authenticatorInteractive || authenticatorToken
                ? DictionaryString(dictionary, "MicrosoftEntraIDTenantID")
                : authenticator;
            string clientID = authenticatorInteractive || authenticatorToken
                ? DictionaryString(dictionary, "MicrosoftEntraIDApplicationID")
                : DictionaryString(dictionary, "DatabaseWarehouse");

            // When both forms are flagged, interactive sign-in wins.
            dictionary["Authenticator"] = interactive
                ? MicrosoftSqlServerEntraAuthenticator
                : MicrosoftSqlServerEntraTokenOnlyAuthenticator;
            dictionary["MicrosoftEntraIDTenantID"] = tenant;
            dictionary["MicrosoftEntraIDApplicationID"] = clientID;
            dictionary["DatabaseUserRole"] = "";
            dictionary["DatabaseWarehouse"] = "";
            // The stored password is left out of the exported entry.
            dictionary.Remove("DatabasePassword");

            dictionary.TryGetValue("OtherOptions", out object rawOptions);
            var options = PortableMicrosoftSqlServerOtherOptions(rawOptions, out bool hasTokenCommand);
            dictionary["OtherOptions"] = options;
            int passwordMode = DictionaryInt(dictionary, "DatabasePasswordMode");
            // Interactive gives 0. Token-only gives 3 when the token-command option was present,
            // otherwise keeps 1 and maps anything else to 0. For example, token-only with the
            // option and mode 1 gives 3.
            dictionary["DatabasePasswordMode"] = interactive
                ? 0
                : hasTokenCommand
                    ? 3
                    : passwordMode == 1 ? 1 : 0;
        }

        /// <summary>
        /// Reverses the export mapping for an imported SQL Server connection, moving portable Entra
        /// fields back into the in-app fields. Other drivers are left unchanged.
        /// </summary>
        private static void ApplyMicrosoftSqlServerEntraImport(Connection connection, SimpleJSON.JObject obj) {
            if (connection.Driver() != SQLDriver.MicrosoftSQLServer) {
                return;
            }
            string authenticator = obj.HasKey("Authenticator") ? obj["Authenticator"].StringValue ?? "" : "";
            bool authenticatorInteractive = string.Equals(
                authenticator,
                MicrosoftSqlServerEntraAuthenticator,
                StringComparison.Ordinal);
            bool authenticatorToken = string.Equals(
                authenticator,
                MicrosoftSqlServerEntraTokenOnlyAuthenticator,
                StringComparison.Ordinal);
            // Portable form: the authenticator names the sign-in kind, and tenant and application
            // ID come from their own keys.
            if (authenticatorInteractive || authenticatorToken) {
                connection.DatabaseUserRole = authenticatorInteractive
                    ? MicrosoftSqlServerEntraMode
                    : MicrosoftSqlServerEntraTokenOnlyMode;
                connection.Authenticator = obj.HasKey("MicrosoftEntraIDTenantID")
                    ? obj["MicrosoftEntraIDTenantID"].StringValue ?? ""
                    : "";
                connection.DatabaseWarehouse = obj.HasKey("MicrosoftEntraIDApplicationID")
                    ? obj["MicrosoftEntraIDApplicationID"].StringValue ?? ""
                    : "";
                connection.DatabasePassword = "";
                RemoveMicrosoftSqlServerEntraTokenCommandOption(connection);
                // Interactive gives mode 2. An exported 3 becomes 0 with the token-command option
                // added back, which undoes the export mapping. A 1 stays 1, and anything else
                // becomes 0.
                if (authenticatorInteractive) {
                    connection.DatabasePasswordMode = 2;
                } else if (obj.HasKey("DatabasePasswordMode") && obj["DatabasePasswordMode"].IntValue == 3) {
                    connection.DatabasePasswordMode = 0;
                    AddMicrosoftSqlServerEntraTokenCommandOption(connection);
                } else {
                    connection.DatabasePasswordMode = obj.HasKey("DatabasePasswordMode") && obj["DatabasePasswordMode"].IntValue == 1
                        ? 1
                        : 0;
                }
                return;
            }

            // In-app form: the mode sits in DatabaseUserRole, and the tenant is kept in
            // Authenticator as given. Entries that use neither form are left unchanged.
            string mode = obj.HasKey("DatabaseUserRole") ? obj["DatabaseUserRole"].StringValue ?? "" : "";
            if (!IsMicrosoftSqlServerEntraMode(mode) && !IsMicrosoftSqlServerEntraTokenOnlyMode(mode)) {
                return;
            }
            connection.DatabaseUserRole = mode;
            connection.Authenticator = authenticator;
            connection.DatabaseWarehouse = obj.HasKey("DatabaseWarehouse") ? obj["DatabaseWarehouse"].StringValue ?? "" : "";
            if (IsMicrosoftSqlServerEntraMode(mode)) {
                connection.DatabasePassword = "";
                connection.DatabasePasswordMode = 2;
                RemoveMicrosoftSqlServerEntraTokenCommandOption(connection);
            } else {
                // Here the password mode is read from the connection itself, not from obj. A 3 is
                // turned into the token-command option with mode 0.
                if (connection.DatabasePasswordMode == 3) {
                    connection.DatabasePassword = "";
                    connection.DatabasePasswordMode = 0;
                    AddMicrosoftSqlServerEntraTokenCommandOption(connection);
                } else {
                    connection.DatabasePassword = "";
                    connection.DatabasePasswordMode = connection.DatabasePasswordMode == 1
                        ? 1
                        : 0;
                }
            }
        }

        /// <summary>
        /// Applies Entra settings from URL query values. Unlike import, the authenticator is
        /// matched ignoring case. Token-only gets mode 0 and never the token-command option, which
        /// is removed for both kinds.
        /// </summary>
        private static void ApplyMicrosoftSqlServerEntraUrl(Connection connection, System.Collections.Specialized.NameValueCollection queries) {
            if (connection.Driver() != SQLDriver.MicrosoftSQLServer) {
                return;
            }
            string authenticator = queries.Get("authenticator") ?? "";
            bool interactive = string.Equals(authenticator, MicrosoftSqlServerEntraAuthenticator, StringComparison.OrdinalIgnoreCase);
            bool tokenOnly = string.Equals(authenticator, MicrosoftSqlServerEntraTokenOnlyAuthenticator, StringComparison.OrdinalIgnoreCase);
            if (!interactive && !tokenOnly) {
                return;
            }
            connection.DatabaseUserRole = interactive ? MicrosoftSqlServerEntraMode : MicrosoftSqlServerEntraTokenOnlyMode;
            connection.Authenticator = queries.Get("microsoftEntraIDTenantID") ?? "";
            connection.DatabaseWarehouse = queries.Get("microsoftEntraIDApplicationID") ?? "";
            connection.DatabasePassword = "";
            connection.DatabasePasswordMode = interactive
                ? 2
                : 0;
            RemoveMicrosoftSqlServerEntraTokenCommandOption(connection);
        }
    }
}
