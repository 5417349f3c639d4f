/*
 * Manages the connection list: it builds detached copies of list items for the UI, commits edits
 * to local or external sources, and deletes or moves connections and groups. Deletes and moves
 * take ConnectionListLoadLock, reload the cache and compare each affected source against the
 * caller's expected revision. They then plan the change on cloned raw rows and write the local
 * connection and group files only when something changed. The shared connectionData and groupData
 * lists are replaced only after every needed write succeeds, and listeners are notified after the
 * lock is released.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service.ConnectionSources;
namespace MelsaVel.Source.Service
{
    internal partial class ConnectionService
    {
        /// <summary>
        /// WPF ItemsControl binds snapshots of these objects. Remove replaces the live canonical
        /// Connection/ConnectionGroup instance with a clean copy so a removed row cannot remain on a
        /// detached UI object or be copied back by a restored snapshot.
        /// </summary>
        private static object CloneConnectionListItemForUi(object item)
        {
            // Sections are rebuilt from an empty copy, and each member goes back through this same
            // method, so every nested group and connection below a section also becomes a new
            // object.
            if (item is ConnectionSourceSection source)
            {
                var copy = source.CloneWithoutMembers();
                foreach (var member in source.Members)
                {
                    copy.Members.Add(CloneConnectionListItemForUi(member));
                }
                return copy;
            }
            if (item is ConnectionGroup group)
            {
                // The new group gets its state only from InitData; its members are then cloned
                // recursively, like the section branch above.
                var copy = new ConnectionGroup();

                /*
                 * Clone, rather than share, the canonical raw dictionary. The UI detaches before
                 * removing a node; if an edit or bookmark launch then runs and restores an older
                 * removal snapshot, the canonical dictionary remains untouched and InitData
                 * recalculates this copy's display state from that same raw metadata.
                 */
                copy.InitData(group.Raw, group.SourceID);
                foreach (var member in group.Members)
                {
                    copy.Members.Add(CloneConnectionListItemForUi(member));
                }
                return copy;
            }
            if (item is Connection connection)
            {
                var copy = new Connection();
                // A connection has no members, so InitData with the same Raw and SourceID is all
                // it needs.
                copy.InitData(connection.Raw, connection.SourceID);
                return copy;
            }
            // Any other item type is returned as is, so it stays shared with the caller.
            return item;
        }

        /// <summary>
        /// Builds a subtree depth first: every ungrouped group whose GroupID equals group.ID is
        /// attached, then the method recurses into that child. For example, with B under A and C
        /// under B, a call on A attaches B, and the recursion attaches C to B. removedGroups
        /// records each placed group, so a group is attached at most once, and a loop in the parent
        /// links ends instead of recursing forever.
        /// </summary>
        private static void AddChildrenGroup(ConnectionGroup group, List<ConnectionGroup> ungroupedGroups, ref List<ConnectionGroup> removedGroups)
        {
            foreach (var ungroupedGroup in ungroupedGroups)
            {
                if (removedGroups.Contains(ungroupedGroup)) continue;
                if (ungroupedGroup.GroupID == group.ID)
                {
                    removedGroups.Add(ungroupedGroup);
                    group.Members.Add(ungroupedGroup);
                    AddChildrenGroup(ungroupedGroup, ungroupedGroups, ref removedGroups);
                }
            }
        }

        public static bool FlushConnection(Connection statusColorSource = null)
        {
            // The flush result is returned, but source writes are scheduled and the local change
            // is published even when the flush reports failure.
            var result = FlushConnectionsPreservingStatusColors(statusColorSource, false);
            ScheduleChangedSourceWrites();
            PublishLocalChange();
            return result;
        }

        private static void ScheduleChangedSourceWrites()
        {
            // The store call runs inside ConnectionListLoadLock, the same lock the delete and move
            // paths hold while they read and replace the list data.
            lock (ConnectionListLoadLock)
            {
                ConnectionSourceStore.ScheduleChangedSourcesLocked();
            }
        }

        /// <summary>
        /// Resolves the connection's source through the store first. A non-local source gets the
        /// changed keys through the store, filtered by ConnectionSourceOverlay.ConnectionKeys. A
        /// local connection has the keys written straight into its canonical Raw dictionary, and
        /// then the whole list is flushed. C# lock is re-entrant on one thread, so reaching
        /// ScheduleChangedSourceWrites from here while that thread already holds
        /// ConnectionListLoadLock does not block.
        /// </summary>
        internal static bool CommitConnectionChangesLocked(
            Connection canonical,
            IReadOnlyDictionary<string, object> changed,
            Connection statusColorSource)
        {
            var sourceID = ConnectionSourceStore.SourceIdOfLocked(canonical.SourceID);
            if (sourceID != "local")
            {
                return ConnectionSourceStore.ApplyChangesLocked(
                    sourceID,
                    canonical.Raw,
                    changed,
                    ConnectionSourceOverlay.ConnectionKeys);
            }
            // Each changed key is added or overwritten; keys that are absent from changed keep
            // their old values, and nothing is removed.
            foreach (var entry in changed)
            {
                canonical.Raw[entry.Key] = entry.Value;
            }
            return FlushConnection(statusColorSource);
        }

        /// <summary>
        /// Same flow as the connection commit, but it uses the group key filter and the group
        /// flush, and it has no status color source to pass on.
        /// </summary>
        internal static bool CommitGroupChangesLocked(
            ConnectionGroup canonical,
            IReadOnlyDictionary<string, object> changed)
        {
            var sourceID = ConnectionSourceStore.SourceIdOfLocked(canonical.SourceID);
            if (sourceID != "local")
            {
                return ConnectionSourceStore.ApplyChangesLocked(
                    sourceID,
                    canonical.Raw,
                    changed,
                    ConnectionSourceOverlay.GroupKeys);
            }
            foreach (var entry in changed)
            {
                canonical.Raw[entry.Key] = entry.Value;
            }
            return FlushConnectionGroup();
        }

        private static string ListItemSourceID(object item)
        {
            // Used to bucket selected items by source; any other object falls back to the ID that
            // SourceIdOf gives for "local".
            switch (item)
            {
                case Connection connection:
                    return SourceIdOf(connection.SourceID);
                case ConnectionGroup group:
                    return SourceIdOf(group.SourceID);
                default:
                    return SourceIdOf("local");
            }
        }

        public static ConnectionListDeleteResult DeleteConnectionListItems(
            IReadOnlyList<object> payload,
            long expectedRevision)
        {
            // affectedSources keeps the order in which sources first appear in the payload. Both
            // dictionaries always receive a key together, so groupIDsBySource[sourceID] exists
            // whenever connectionIDsBySource has that source.
            var affectedSources = new List<string>();
            var connectionIDsBySource = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            var groupIDsBySource = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (var item in payload)
            {
                // Sections and any other non-row objects in the payload are ignored.
                if (!(item is Connection) && !(item is ConnectionGroup))
                {
                    continue;
                }
                var sourceID = ListItemSourceID(item);
                if (!connectionIDsBySource.ContainsKey(sourceID))
                {
                    affectedSources.Add(sourceID);
                    connectionIDsBySource[sourceID] = new List<string>();
                    groupIDsBySource[sourceID] = new List<string>();
                }
                switch (item)
                {
                    case Connection connection:
                        connectionIDsBySource[sourceID].Add(connection.ID);
                        break;
                    case ConnectionGroup group:
                        groupIDsBySource[sourceID].Add(group.ID);
                        break;
                }
            }
            // A payload with no connection or group, such as only a section, returns NoChange
            // before any reload or locking.
            if (affectedSources.Count == 0)
            {
                return ConnectionListDeleteResult.NoChange;
            }
            // External sources are reloaded only when at least one affected source is non-local; a
            // purely local delete reloads its cache under the lock instead.
            if (affectedSources.Any(sourceID => sourceID != "local"))
            {
                ReloadModifiedSources();
            }

            var deletedConnectionIDs = new List<string>();
            var deletedGroupIDs = new List<string>();
            var notifyConnectionsChanged = false;
            var aggregateResult = ConnectionListDeleteResult.NoChange;
            lock (ConnectionListLoadLock)
            {
                var refreshedLocalData = false;
                // refreshedLocalData records whether the local reload changed anything, so that
                // listeners still hear about fresh data when the request is rejected below.
                if (connectionIDsBySource.ContainsKey("local"))
                {
                    refreshedLocalData = ReloadConnectionListCacheLocked();
                }
                // One changed source is enough to reject the whole request, and nothing is deleted
                // in any source.
                if (affectedSources.Any(sourceID => SourceChangedSinceLocked(expectedRevision, sourceID)))
                {
                    if (refreshedLocalData)
                    {
                        // While the lock is held, listeners are only queued; the direct
                        // NotifyConnectionsChanged call runs after the lock is released.
                        QueueConnectionsChanged();
                    }
                    return ConnectionListDeleteResult.StaleSnapshot;
                }

                if (connectionIDsBySource.TryGetValue("local", out var localConnectionIDs))
                {
                    aggregateResult = DeleteLocalConnectionListItemsLocked(
                        localConnectionIDs,
                        groupIDsBySource["local"],
                        deletedConnectionIDs,
                        deletedGroupIDs,
                        ref notifyConnectionsChanged);
                    // A stale local result stops the delete before any external source is touched.
                    // A local PersistenceFailed does not stop it: external deletes still run, and
                    // the aggregate stays PersistenceFailed because that rank is the highest.
                    if (aggregateResult == ConnectionListDeleteResult.StaleSnapshot)
                    {
                        return aggregateResult;
                    }
                }
            }

            if (notifyConnectionsChanged)
            {
                NotifyConnectionsChanged();
            }
            foreach (var sourceID in affectedSources)
            {
                // Read-only sources are skipped, so their items leave aggregateResult unchanged.
                if (sourceID == "local" || IsReadOnly(sourceID)) continue;
                // The store receives deletedConnectionIDs, the same list that the credential
                // cleanup below reads.
                var result = ConnectionSourceStore.Delete(
                    sourceID,
                    connectionIDsBySource[sourceID],
                    groupIDsBySource[sourceID],
                    deletedConnectionIDs);
                aggregateResult = WorseDeleteResult(aggregateResult, result);
            }

            if (deletedGroupIDs.Count > 0)
            {
                // A group icon is cleared only when its ID no longer appears in groupData after
                // every delete has run. Distinct prevents clearing the same ID twice.
                HashSet<string> remainingGroupIDs;
                lock (ConnectionListLoadLock)
                {
                    // The remaining IDs are copied under the lock, and the icon writes happen
                    // after it is released.
                    remainingGroupIDs = groupData.Select(GetConnectionListRawID).ToHashSet(StringComparer.Ordinal);
                }
                foreach (var groupID in deletedGroupIDs.Distinct(StringComparer.Ordinal))
                {
                    if (!remainingGroupIDs.Contains(groupID))
                    {
                        WriteLocalGroupIcon(groupID, null);
                    }
                }
            }
            if (deletedConnectionIDs.Count > 0)
            {
                List<string> removedConnectionIDs;
                lock (ConnectionListLoadLock)
                {
                    // Credentials are removed only for deleted IDs that no longer appear in the
                    // live connections list. An ID that is still listed keeps its credentials.
                    var listedConnectionIDs = connections
                        .Where(connection => connection != null)
                        .Select(connection => connection.ID)
                        .ToHashSet(StringComparer.Ordinal);
                    removedConnectionIDs = deletedConnectionIDs
                        .Distinct(StringComparer.Ordinal)
                        .Where(id => !listedConnectionIDs.Contains(id))
                        .ToList();
                }
                if (removedConnectionIDs.Count > 0)
                {
                    // The credential removal is started without being awaited here, so the result
                    // is returned without waiting for it.
                    DeleteConnectionCredentialsAsync(removedConnectionIDs);
                }
            }
            return aggregateResult;
        }

        /// <summary>
        /// Returns whichever result ranks higher: PersistenceFailed, then StaleSnapshot, then
        /// Deleted, then everything else. On a tie lhs is kept. For example, Deleted against
        /// StaleSnapshot gives StaleSnapshot, and NoChange against Deleted gives Deleted.
        /// </summary>
        private static ConnectionListDeleteResult WorseDeleteResult(
            ConnectionListDeleteResult lhs,
            ConnectionListDeleteResult rhs)
        {
            int Rank(ConnectionListDeleteResult value)
            {
                switch (value)
                {
                    case ConnectionListDeleteResult.PersistenceFailed:
                        return 3;
                    case ConnectionListDeleteResult.StaleSnapshot:
                        return 2;
                    case ConnectionListDeleteResult.Deleted:
                        return 1;
                    default:
                        return 0;
                }
            }

            return Rank(rhs) > Rank(lhs) ? rhs : lhs;
        }

        private static ConnectionListDeleteResult DeleteLocalConnectionListItemsLocked(
            IReadOnlyCollection<string> connectionIDs,
            IReadOnlyCollection<string> groupIDs,
            List<string> deletedConnectionIDs,
            List<string> deletedGroupIDs,
            ref bool notifyConnectionsChanged)
        {
            // Blank IDs are dropped from both requested sets, so they can neither make the request
            // stale nor match a row.
            var deletedGroupIDSet = groupIDs
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .ToHashSet(StringComparer.Ordinal);
            var deletedConnectionIDSet = connectionIDs
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .ToHashSet(StringComparer.Ordinal);
            // The work is done on copies of the rows, and the shared lists stay untouched until
            // WriteLocalListsLocked succeeds.
            var currentConnectionData = CloneConnectionListRawData(connectionData);
            var currentGroupData = CloneConnectionListRawData(groupData);

            // Re-check the stored list under the load lock. Drag/drop can change parent
            // or ordering after the UI validated its selected snapshot but before this worker
            // runs. Stale items are never deleted by path or ID alone.
            var currentGroupIDs = new HashSet<string>(StringComparer.Ordinal);
            // Parent-to-children index for the descendant walk; rows with a blank ID are skipped.
            var currentGroupIDsByParent = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (var raw in currentGroupData)
            {
                var id = GetConnectionListRawID(raw);
                if (string.IsNullOrWhiteSpace(id)) continue;
                currentGroupIDs.Add(id);
                var parentID = GetConnectionListRawGroupID(raw);
                if (!currentGroupIDsByParent.TryGetValue(parentID, out var childGroupIDs))
                {
                    childGroupIDs = new List<string>();
                    currentGroupIDsByParent[parentID] = childGroupIDs;
                }
                childGroupIDs.Add(id);
            }
            var currentConnectionIDs = currentConnectionData
                .Select(GetConnectionListRawID)
                .ToHashSet(StringComparer.Ordinal);
            // If any requested ID is missing from the current data, for example a group that
            // another window has already deleted, the whole request is rejected and nothing is
            // written.
            if (!deletedGroupIDSet.IsSubsetOf(currentGroupIDs) ||
                !deletedConnectionIDSet.IsSubsetOf(currentConnectionIDs))
            {
                return ConnectionListDeleteResult.StaleSnapshot;
            }

            // One deterministic descendant walk over the group tree.
            var deletedGroupIDSetWithDescendants = new HashSet<string>(deletedGroupIDSet, StringComparer.Ordinal);
            // Depth-first walk over the index. Add returns false for an ID already seen, so a loop
            // in the parent links still ends. For example, deleting A, where B's parent is A and
            // C's parent is B, gives {A, B, C}.
            var pending = new Stack<string>(deletedGroupIDSet);
            while (pending.Count > 0)
            {
                var groupID = pending.Pop();
                if (!currentGroupIDsByParent.TryGetValue(groupID, out var childGroupIDs))
                {
                    continue;
                }
                foreach (var childGroupID in childGroupIDs)
                {
                    if (deletedGroupIDSetWithDescendants.Add(childGroupID))
                    {
                        pending.Push(childGroupID);
                    }
                }
            }

            // A connection is removed when it was selected directly or when its group is in the
            // expanded set, so a connection inside C from the example above goes too.
            var deletedConnectionIDSetWithGroups = new HashSet<string>(StringComparer.Ordinal);
            foreach (var raw in currentConnectionData)
            {
                var connectionID = GetConnectionListRawID(raw);
                var groupID = GetConnectionListRawGroupID(raw);
                if (deletedConnectionIDSet.Contains(connectionID) ||
                    deletedGroupIDSetWithDescendants.Contains(groupID))
                {
                    deletedConnectionIDSetWithGroups.Add(connectionID);
                }
            }

            var nextConnectionRecords = currentConnectionData
                .Where(raw => !deletedConnectionIDSetWithGroups.Contains(GetConnectionListRawID(raw)))
                .ToList();
            var nextGroupRecords = currentGroupData
                .Where(raw => !deletedGroupIDSetWithDescendants.Contains(GetConnectionListRawID(raw)))
                .ToList();
            // Rows are only ever filtered out, so a smaller count means something was removed.
            var connectionChanged = nextConnectionRecords.Count != currentConnectionData.Count;
            var groupChanged = nextGroupRecords.Count != currentGroupData.Count;
            if (!connectionChanged && !groupChanged)
            {
                // This is reached when every requested ID was blank, because any valid selected ID
                // removes at least one row.
                return ConnectionListDeleteResult.NoChange;
            }
            // On a failed write the output lists stay empty, so the caller's icon and credential
            // cleanup does nothing.
            if (!WriteLocalListsLocked(
                nextConnectionRecords,
                nextGroupRecords,
                connectionChanged,
                groupChanged,
                ref notifyConnectionsChanged))
            {
                return ConnectionListDeleteResult.PersistenceFailed;
            }

            // Both sets include cascaded items, in set enumeration order.
            deletedConnectionIDs.AddRange(deletedConnectionIDSetWithGroups);
            deletedGroupIDs.AddRange(deletedGroupIDSetWithDescendants);
            return ConnectionListDeleteResult.Deleted;
        }

        /// <summary>
        /// Writes the connection file first and the group file second, and each only if its list
        /// changed. If the group write fails, the previous connectionData is written back so the
        /// two files stay paired. If that restore also fails, the cache is rebuilt from whatever is
        /// loaded. On success the new lists replace the shared ones, the cache is rebuilt, and the
        /// notify flag is set. quietly is passed to every file write.
        /// </summary>
        private static bool WriteLocalListsLocked(
            List<object> nextConnectionData,
            List<object> nextGroupData,
            bool connectionChanged,
            bool groupChanged,
            ref bool notifyConnectionsChanged,
            bool quietly = false)
        {
            bool WriteList(List<object> data, string path)
            {
                return WriteLocalPlist(data, path, quietly);
            }
            if (connectionChanged && !WriteList(nextConnectionData, ConnectionPath()))
            {
                return false;
            }
            // Group rows pass through GetPersistableConnectionGroupData before they are written,
            // while the unfiltered nextGroupData is what becomes groupData.
            if (groupChanged && !WriteList(GetPersistableConnectionGroupData(nextGroupData), GroupPath()))
            {
                // connectionData still holds the previous rows at this point, because the
                // assignment happens only after both writes succeed.
                if (connectionChanged && !WriteList(connectionData, ConnectionPath()))
                {
                    // Preserve one consistent, loaded view when restoring the first file fails
                    // after the second write failed.
                    var previousRecords = LoadConnectionsAsyncCore();
                    // The notify flag follows whether the reload changed the cache, because the
                    // connection file may now differ from the loaded state.
                    notifyConnectionsChanged = UpdateConnectionListCacheLocked(previousRecords);
                }
                return false;
            }
            // Both lists are replaced only after both writes succeed.
            connectionData = nextConnectionData;
            groupData = nextGroupData;
            var records = LoadConnectionsAsyncCore();
            UpdateConnectionListCacheLocked(records);
            // Set unconditionally on success, whatever the cache update returned.
            notifyConnectionsChanged = true;
            return true;
        }

        public static ConnectionListMoveResult MoveConnectionListItems(
            IReadOnlyList<object> payload,
            string destinationGroupID,
            int destinationConnectionIndex,
            int destinationGroupIndex,
            bool expandDestinationGroup,
            long expectedRevision)
        {
            // The items must all come from exactly one source; a mixed selection, or one with no
            // connection or group, gives NoChange. The single source ID goes to the overload that
            // also takes it.
            var selectedSources = payload
                .Where(item => item is Connection || item is ConnectionGroup)
                .Select(ListItemSourceID)
                .Distinct()
                .ToList();
            if (selectedSources.Count != 1)
            {
                return ConnectionListMoveResult.NoChange;
            }
            return MoveConnectionListItems(
                payload,
                selectedSources[0],
                destinationGroupID,
                destinationConnectionIndex,
                destinationGroupIndex,
                expandDestinationGroup,
                expectedRevision,
                out _);
        }

        private static ConnectionListMoveResult MoveLocalConnectionListItems(
            IReadOnlyList<object> payload,
            string destinationGroupID,
            int destinationConnectionIndex,
            int destinationGroupIndex,
            bool expandDestinationGroup,
            long expectedRevision)
        {
            // An empty payload returns NoChange before the lock is taken or anything is reloaded.
            if (payload.Count == 0)
            {
                return ConnectionListMoveResult.NoChange;
            }

            var notifyConnectionsChanged = false;
            ConnectionListMoveResult result;
            lock (ConnectionListLoadLock)
            {
                // The reload runs first, so the revision check and the planner both see the
                // current files.
                var refreshedPersistedData = ReloadConnectionListCacheLocked();
                if (SourceChangedSinceLocked(expectedRevision, "local"))
                {
                    if (refreshedPersistedData)
                    {
                        // The list is only queued here for the same reason as in the delete path:
                        // the lock is still held.
                        QueueConnectionsChanged();
                    }
                    return ConnectionListMoveResult.StaleSnapshot;
                }

                result = PlanConnectionListMove(
                    payload,
                    connectionData,
                    groupData,
                    destinationGroupID,
                    destinationConnectionIndex,
                    destinationGroupIndex,
                    expandDestinationGroup,
                    out var nextConnectionData,
                    out var nextGroupData,
                    out var connectionChanged,
                    out var groupChanged);
                // NoChange and StaleSnapshot return here with nothing written.
                if (result != ConnectionListMoveResult.Moved)
                {
                    return result;
                }

                // Publish planned arrays only after both files and the join cache agree.
                result = WriteLocalListsLocked(
                    nextConnectionData,
                    nextGroupData,
                    connectionChanged,
                    groupChanged,
                    ref notifyConnectionsChanged)
                    ? ConnectionListMoveResult.Moved
                    : ConnectionListMoveResult.PersistenceFailed;
            }
            if (notifyConnectionsChanged)
            {
                NotifyConnectionsChanged();
            }
            return result;
        }

        // Pure planner kept separate from disk I/O. Inputs and outputs are row-backed
        // dictionaries.
        internal static ConnectionListMoveResult PlanConnectionListMove(
            IReadOnlyList<object> payload,
            List<object> connectionRecords,
            List<object> groupRecords,
            string destinationGroupID,
            int destinationConnectionIndex,
            int destinationGroupIndex,
            bool expandDestinationGroup,
            out List<object> nextConnectionRecords,
            out List<object> nextGroupRecords,
            out bool connectionChanged,
            out bool groupChanged)
        {
            // The outputs start as the inputs with both flags false, so every early return leaves
            // the caller with the unchanged lists.
            nextConnectionRecords = connectionRecords;
            nextGroupRecords = groupRecords;
            connectionChanged = false;
            groupChanged = false;

            // Duplicate selections are merged by ID, and the first object for each ID is kept.
            var groups = payload.OfType<ConnectionGroup>()
                .GroupBy(group => group.ID)
                .Select(group => group.First())
                .ToList();
            var connections = payload.OfType<Connection>()
                .GroupBy(connection => connection.ID)
                .Select(connection => connection.First())
                .ToList();

            // Ancestry comes from the stored rows, not from the payload objects, so it reflects
            // the current data.
            var parentGroupIDByID = new Dictionary<string, string>(StringComparer.Ordinal);
            var childGroupIDsByParent = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (var raw in groupRecords)
            {
                var id = GetConnectionListRawID(raw);
                if (string.IsNullOrWhiteSpace(id)) continue;
                var parentID = GetConnectionListRawGroupID(raw);
                parentGroupIDByID[id] = parentID;
                if (!childGroupIDsByParent.TryGetValue(parentID, out var childIDs))
                {
                    childIDs = new List<string>();
                    childGroupIDsByParent[parentID] = childIDs;
                }
                childIDs.Add(id);
            }

            // When dragging a selection containing both an ancestor and descendant, only the
            // topmost selected group moves. The descendant stays attached to its parent.
            var selectedGroupIDs = groups.Select(group => group.ID).ToHashSet(StringComparer.Ordinal);
            // A group is dropped when any ancestor is also selected. For example, if A and its
            // grandchild C are selected, the walk goes C to B to A, finds A selected and drops C.
            // The visited set ends loops, and a group that is absent from the stored data is kept
            // here but fails the row lookup below.
            groups = groups.Where(group =>
            {
                if (!parentGroupIDByID.TryGetValue(group.ID, out var parentID))
                {
                    return true;
                }

                var visitedAncestorIDs = new HashSet<string>(StringComparer.Ordinal);
                while (!string.IsNullOrEmpty(parentID) && visitedAncestorIDs.Add(parentID))
                {
                    if (selectedGroupIDs.Contains(parentID)) return false;
                    if (!parentGroupIDByID.TryGetValue(parentID, out parentID)) break;
                }
                return true;
            }).ToList();

            // Expand the effective moving set to include descendants of selected groups, and drop
            // connections that already move along with that subtree.
            var movingGroupSubtreeIDs = groups.Select(group => group.ID).ToHashSet(StringComparer.Ordinal);
            // Same depth-first walk as in the delete path, here over the moving subtree.
            var pendingSubtreeGroupIDs = new Stack<string>(movingGroupSubtreeIDs);
            while (pendingSubtreeGroupIDs.Count > 0)
            {
                var parentGroupID = pendingSubtreeGroupIDs.Pop();
                if (!childGroupIDsByParent.TryGetValue(parentGroupID, out var childGroupIDs))
                {
                    continue;
                }
                foreach (var childGroupID in childGroupIDs)
                {
                    if (movingGroupSubtreeIDs.Add(childGroupID))
                    {
                        pendingSubtreeGroupIDs.Push(childGroupID);
                    }
                }
            }
            // This uses each payload connection's own GroupID. A connection inside a moving
            // group's subtree is dropped because it already travels with that group.
            connections = connections
                .Where(connection => !movingGroupSubtreeIDs.Contains(connection.GroupID))
                .ToList();

            // Validate the complete destination before mutating candidate row GroupIDs.
            if (movingGroupSubtreeIDs.Contains(destinationGroupID))
            {
                // Dropping onto a moving group or one of its descendants would make a group its
                // own ancestor.
                return ConnectionListMoveResult.NoChange;
            }

            // Rows are edited on clones, so the callers' lists stay untouched unless the result is
            // Moved.
            var candidateConnectionData = CloneConnectionListRawData(connectionRecords);
            var candidateGroupData = CloneConnectionListRawData(groupRecords);
            // A missing row gives null, which OfType drops, so the count comparison below can spot
            // it.
            var connectionRows = connections
                .Select(connection => FindConnectionListRawItem(candidateConnectionData, connection.ID))
                .OfType<Dictionary<string, object>>()
                .ToList();
            var groupRows = groups
                .Select(group => FindConnectionListRawItem(candidateGroupData, group.ID))
                .OfType<Dictionary<string, object>>()
                .ToList();
            if (connections.Count == 0 && groups.Count == 0)
            {
                return ConnectionListMoveResult.NoChange;
            }
            // A selection whose rows are missing from the stored data is stale.
            if (connectionRows.Count != connections.Count || groupRows.Count != groups.Count)
            {
                return ConnectionListMoveResult.StaleSnapshot;
            }
            Dictionary<string, object> destinationGroupData = null;
            // A null or empty destination means top level and needs no row; a named destination
            // that no longer exists is stale.
            if (!string.IsNullOrEmpty(destinationGroupID))
            {
                destinationGroupData = FindConnectionListRawItem(
                    candidateGroupData,
                    destinationGroupID);
                if (destinationGroupData == null)
                {
                    return ConnectionListMoveResult.StaleSnapshot;
                }
            }

            // Change is detected before GroupID is overwritten, so moving rows to the parent they
            // already have sets no group flag.
            var connectionGroupChanged = connectionRows.Any(raw =>
                GetConnectionListRawGroupID(raw) != destinationGroupID);
            foreach (var raw in connectionRows)
            {
                raw["GroupID"] = destinationGroupID;
            }
            var groupGroupChanged = groupRows.Any(raw =>
                GetConnectionListRawGroupID(raw) != destinationGroupID);
            foreach (var raw in groupRows)
            {
                raw["GroupID"] = destinationGroupID;
            }

            // Connections and groups live in separate lists, so each kind is repositioned with its
            // own destination index.
            var connectionOrderChanged = RepositionConnectionListRawItems(
                ref candidateConnectionData,
                connectionRows,
                destinationGroupID,
                destinationConnectionIndex);
            var groupOrderChanged = RepositionConnectionListRawItems(
                ref candidateGroupData,
                groupRows,
                destinationGroupID,
                destinationGroupIndex);
            var expandedDestination = false;
            // The destination is marked expanded when IsExpanded is missing, cannot be parsed, or
            // is not 1. For example, "0" becomes 1, while "1" is left as it is and adds no change.
            if (expandDestinationGroup &&
                destinationGroupData != null &&
                (!destinationGroupData.TryGetValue("IsExpanded", out var rawExpanded) ||
                    !int.TryParse(rawExpanded?.ToString(), out var expanded) || expanded != 1))
            {
                destinationGroupData["IsExpanded"] = 1;
                expandedDestination = true;
            }

            connectionChanged = connectionGroupChanged || connectionOrderChanged;
            // Expanding the destination alone counts as a group change, so the group file is
            // written even when nothing actually moved.
            groupChanged = groupGroupChanged || groupOrderChanged || expandedDestination;
            if (!connectionChanged && !groupChanged)
            {
                return ConnectionListMoveResult.NoChange;
            }

            // The candidate lists are published only when the result is Moved.
            nextConnectionRecords = candidateConnectionData;
            nextGroupRecords = candidateGroupData;
            return ConnectionListMoveResult.Moved;
        }

        /// <summary>
        /// Cloning only the outer list would alias the row dictionaries and allow a later change
        /// to mutate the previous canonical state, so row-backed dictionaries are copied too.
        /// </summary>
        private static List<object> CloneConnectionListRawData(IEnumerable<object> data)
        {
            // Each row dictionary is copied with the Dictionary copy constructor, which copies one
            // level only, so values nested inside a row are still shared. Entries that are not
            // dictionaries are passed through unchanged.
            return data.Select(raw =>
                raw is Dictionary<string, object> row
                    ? new Dictionary<string, object>(row)
                    : raw)
                .ToList();
        }
    }
}
