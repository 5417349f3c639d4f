using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Service.ConnectionSources;
using MelsaVel.Source.Service.Schedules;
using MelsaVel.Source.Windows.Workspace;
using MelsaVel.Source.Windows.Workspace.Control;

namespace MelsaVel.Source.MCP
{
	public static partial class MCPConnectionResolver
	{
		// For each item across all sources, remembers the id MCP mints for it (tokens store those ids).
		private static Dictionary<ConnectionItemKey, Guid> tokenAccessUuids;
		/// <summary>
		/// Namespace bytes prefixed to the SHA-1 input of DerivedUuid; changing any byte changes
		/// every derived uuid, and tokens that stored the old ones lose those connections.
		/// </summary>
		private static readonly byte[] CopyNamespace = { 0x43, 0xcb, 0x6b, 0x01, 0xe3, 0x1d, 0x43, 0x2c, 0x92, 0x54, 0xd1, 0x87, 0xc0, 0xb9, 0x86, 0x0d };
		private static readonly object tokenUpdateGate = new object();
		private static Task tokenUpdate = Task.CompletedTask;
		/// <summary>
		/// Changes queued in UpdateTokens but not yet written; CurrentAccess drops any allowed id
		/// one of them would move or remove.
		/// </summary>
		private static readonly List<MCPConnectionAccessChange> pendingAccessChanges = new List<MCPConnectionAccessChange>();
		/// <summary>
		/// How long CurrentAccess waits for queued token writes before going on with the pending
		/// list.
		/// </summary>
		private static readonly TimeSpan TokenUpdateWait = TimeSpan.FromSeconds(2);
		private static readonly object tokenAccessGate = new object();

		// Which item each uuid was minted for.
		private static readonly Dictionary<Guid, ConnectionItemKey> tokenAccessOwners = new Dictionary<Guid, ConnectionItemKey>();

		/// <summary>
		/// Null when the lock isn't found; reads then go unlocked.
		/// </summary>
		private static readonly object ConnectionListLock = FindConnectionListLock();

		public static IReadOnlyList<Connection> SavedConnections()
		{
			return SavedConnectionsAndGroups().Item1;
		}

		// Returns the saved connections and groups as one snapshot.
		internal static (IReadOnlyList<Connection> Connections, IReadOnlyList<ConnectionGroup> Groups) SavedConnectionsAndGroups()
		{
			// Loaded before copying, so callers see the newest saved list rather than the cached
			// one.
			ConnectionService.LoadConnectionListSnapshot();
			// Off the main thread, waits for every source's first read.
			if (!MCPMainThread.IsMainThread)
			{
				ConnectionService.WaitForFirstSourceReads();
			}
			return CachedConnectionsAndGroups();
		}

		internal static (IReadOnlyList<Connection>, IReadOnlyList<ConnectionGroup>) CachedConnectionsAndGroups()
		{
			// Read under ConnectionService's load lock, so a list isn't copied mid-load.
			object locked = ConnectionListLock;
			if (locked == null)
			{
				return CopyConnectionLists();
			}
			lock (locked)
			{
				return CopyConnectionLists();
			}
		}

		private static (IReadOnlyList<Connection>, IReadOnlyList<ConnectionGroup>) CopyConnectionLists()
		{
			var held = ConnectionService.connections;
			var heldGroups = ConnectionService.groups;
			// The list is copied before filtering, so later swaps or edits of the held list don't
			// reach the caller; null entries are dropped.
			List<Connection> connections = held == null ? new List<Connection>() : held.ToList().Where(connection => connection != null).ToList();
			IReadOnlyList<ConnectionGroup> groups = heldGroups == null ? new List<ConnectionGroup>() : heldGroups.ToList().Where(group => group != null).ToList();
			return (connections, groups);
		}

		private static object FindConnectionListLock()
		{
			// ConnectionService swaps its connection list in under its ConnectionListLoadLock;
			// holding the same lock while reading the list keeps an in-flight load out of what MCP reads.
			try
			{
				// Read by name through reflection; renaming the field in ConnectionService
				// silently turns this into null.
				var locked = typeof(ConnectionService).GetField("ConnectionListLoadLock", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)?.GetValue(null);
				if (locked == null)
				{
					MelsaVel.Notice("ConnectionService.ConnectionListLoadLock was not found; saved connections are read without it.");
				}
				return locked;
			}
			catch (Exception error)
			{
				MelsaVel.Notice("Failed to find ConnectionService.ConnectionListLoadLock: " + error.Message);
				return null;
			}
		}

		public static Connection ConnectionFor(Guid id)
		{
			var connections = SavedConnections();
			var uuid = UuidMap(connections);
			// Null when no saved connection maps to the id.
			return connections.FirstOrDefault(connection => uuid(connection) == id);
		}

		public static Guid UuidFor(Connection connection)
		{
			return UuidMap()(connection);
		}

		internal static Func<Connection, Guid> UuidMap()
		{
			return UuidMap(CachedConnectionsAndGroups().Item1);
		}

		internal static Func<Connection, Guid> UuidMap(IReadOnlyList<Connection> listed)
		{
			var primaries = PrimarySources(listed);
			// Primaries are worked out once per list, so every connection in one map is judged
			// against the same set of sources.
			return connection => UuidFor(connection, primaries);
		}

		// A copy of an id that another source keeps gets a uuid derived from its own source and the id.
		internal static Guid DerivedUuid(string sourceID, string id)
		{
			// A null source or id counts as empty; the slash keeps ("a", "b/c") and ("a/b", "c")
			// as different inputs.
			var input = Encoding.UTF8.GetBytes((sourceID ?? string.Empty) + "/" + (id ?? string.Empty));
			var hashInput = new byte[CopyNamespace.Length + input.Length];
			Buffer.BlockCopy(CopyNamespace, 0, hashInput, 0, CopyNamespace.Length);
			Buffer.BlockCopy(input, 0, hashInput, CopyNamespace.Length, input.Length);
			byte[] hashed;
			using (var sha = System.Security.Cryptography.SHA1.Create())
			{
				hashed = sha.ComputeHash(hashInput);
			}
			var bytes = new byte[16];
			Array.Copy(hashed, bytes, 16);
			// Top nibble of byte 6 set to 5 marks a version-5 name-based uuid, as RFC 4122 lays
			// out.
			bytes[6] = (byte)((bytes[6] & 0x0f) | 0x50);
			// Top two bits of byte 8 set to 10 mark the RFC 4122 variant.
			bytes[8] = (byte)((bytes[8] & 0x3f) | 0x80);
			return UuidFromNetworkOrder(bytes);
		}

		// Runs a change to the saved connections, then updates the connections the tokens are limited to
		// from what the change added, removed or renamed.
		public static T KeepingTokenAccess<T>(Func<T> change, Func<IReadOnlyDictionary<ConnectionItemKey, ConnectionItemKey>> renames = null)
		{
			if (change == null) { throw new ArgumentNullException(nameof(change)); }
			lock (tokenAccessGate)
			{
				// Taken under the gate before the change, so an outside change isn't credited to
				// this one.
				var before = KnownUuids();
				// Changes made outside MCP since the previous call are applied first.
				CatchUpLocked(before);
				// Schedule references are captured before the change so the schedules can be moved
				// to match what it did.
				var backups = BackupScheduleStore.ConnectionSnapshot();
				var result = change();
				FollowScheduleConnections(backups);
				var after = KnownUuids();
				// Renames are asked for only after the change has run, so the callback can report
				// what it actually renamed.
				var changed = new MCPConnectionAccessChange(before, after, renames != null ? renames() : null, tokenAccessOwners);
				// Noted before the queued write runs, so the next catch-up compares against this
				// state and doesn't count the change twice.
				NoteTokenAccess(after);
				if (!changed.IsEmpty) { UpdateTokens(changed); }
				return result;
			}
		}

		private static void FollowScheduleConnections(List<(Connection, BackupConnectionRef)> before)
		{
			var app = System.Windows.Application.Current;
			var dispatcher = app?.Dispatcher;
			if (dispatcher == null || dispatcher.CheckAccess())
			{
				BackupScheduleStore.Shared.FollowConnections(before);
				return;
			}
			// Off the main thread, the backup schedules follow the change without waiting for it.
			dispatcher.BeginInvoke(new Action(() => BackupScheduleStore.Shared.FollowConnections(before)));
		}

		public static void KeepingTokenAccess(Action change)
		{
			if (change == null) { throw new ArgumentNullException(nameof(change)); }
			KeepingTokenAccess<bool>(() => { change(); return true; });
		}

		// Connections added or removed outside MCP change what the tokens are limited to,
		// so each change of the connection list is caught up on in the background.
		internal static void TrackTokenAccess()
		{
			// Not locked: two callers racing here could both subscribe, and each list change would
			// then be caught up twice.
			if (tracksTokenAccess) { return; }
			tracksTokenAccess = true;
			// Catch-up runs off the raising thread, so a handler never blocks or throws into
			// ConnectionService.
			ConnectionService.ConnectionsChanged += (_, _) => Task.Run(CatchUpTokenAccessQuietly);
			Task.Run(CatchUpTokenAccessQuietly);
		}

		private static bool tracksTokenAccess;

		internal static void CatchUpTokenAccess()
		{
			// Reads the fresh connection list first.
			SavedConnectionsAndGroups();
			lock (tokenAccessGate)
			{
				// The first call only records the uuids; with no earlier state there is nothing to
				// compare against.
				CatchUpLocked(KnownUuids());
			}
		}

		private static void CatchUpTokenAccessQuietly()
		{
			try
			{
				CatchUpTokenAccess();
			}
			catch (Exception error)
			{
				MelsaVel.Notice("Failed to update the connections MCP tokens are limited to: " + error.Message);
			}
		}

		private static void CatchUpLocked(Dictionary<ConnectionItemKey, Guid> now)
		{
			if (tokenAccessUuids != null)
			{
				// Compares the uuids last noted with those now listed, so only changes made since
				// the previous note are sent.
				var changed = MCPConnectionAccessChange.FromOutside(tokenAccessUuids, now, tokenAccessOwners);
				if (!changed.IsEmpty) { UpdateTokens(changed); }
			}
			NoteTokenAccess(now);
		}

		private static void NoteTokenAccess(Dictionary<ConnectionItemKey, Guid> now)
		{
			tokenAccessUuids = now;
			foreach (var pair in now)
			{
				// Owners are never removed, so a uuid whose connection was deleted can still be
				// traced back to its item.
				tokenAccessOwners[pair.Value] = pair.Key;
			}
		}

		// The access a principal's token has now: its own access, narrowed by the stored token and by the changes still being written.
		internal static ConnectionAccess CurrentAccess(MCPPrincipal principal)
		{
			if (principal == null) { throw new ArgumentNullException(nameof(principal)); }
			var access = principal.ConnectionAccess;
			// A principal without a token id keeps its own access unchanged.
			if (principal.TokenId is not Guid tokenId) { return access; }
			// Off the main thread, catches up and waits a moment for the queued token update.
			if (!MCPMainThread.IsMainThread)
			{
				CatchUpTokenAccess();
				Task merging;
				lock (tokenUpdateGate)
				{
					merging = tokenUpdate;
				}
				try
				{
					// Bounded wait; a timeout or a faulted task leaves the unwritten changes in
					// the pending list, which is checked below.
					merging.Wait(TokenUpdateWait);
				}
				catch (Exception)
				{
				}
			}
			List<MCPConnectionAccessChange> pending;
			lock (tokenUpdateGate)
			{
				pending = pendingAccessChanges.ToList();
			}
			var runningStore = MCPServerManager.Shared.TokenStore;
			if (runningStore != null)
			{
				var stored = runningStore.List().FirstOrDefault(item => item.Id == tokenId);
				// A token missing from the store, inactive or expired is allowed no connections.
				if (stored == null || !stored.IsActive || stored.IsExpired) { return ConnectionAccess.Limited([]); }
				access = Intersection(access, stored.ConnectionAccess);
			}
			// Null AllowedIds means unlimited; that access is left to pass through the pending
			// changes unfiltered.
			if (pending.Count == 0 || access.AllowedIds == null) { return access; }
			// An id is kept only if every pending change maps it to itself; a renamed or removed
			// id is withheld until the write is done.
			return ConnectionAccess.Limited(access.AllowedIds.Where(id => pending.All(change => change.Applied(new[] { id }).SequenceEqual(new[] { id }))));
		}

		private static ConnectionAccess Intersection(ConnectionAccess first, ConnectionAccess second)
		{
			// Null AllowedIds means unlimited, so the other side alone decides.
			if (first.AllowedIds == null) { return second; }
			if (second.AllowedIds == null) { return first; }
			return ConnectionAccess.Limited(first.AllowedIds.Where(second.Allows));
		}

		private static Dictionary<ConnectionItemKey, Guid> KnownUuids()
		{
			var (connections, _) = CachedConnectionsAndGroups();
			var uuid = UuidMap(connections);
			var known = new Dictionary<ConnectionItemKey, Guid>();
			foreach (var connection in connections)
			{
				if (!string.IsNullOrEmpty(connection.ID))
				{
					var key = new ConnectionItemKey(SourceIDOf(connection), connection.ID);
					// When two connections share source and id, the first listed one keeps the
					// key.
					if (!known.ContainsKey(key)) { known[key] = uuid(connection); }
				}
			}
			return known;
		}

		// Queued rather than run on the caller's stack, so the changes are written in order without any caller waiting on them;
		// until a change is written, readers see it as pending.
		private static void UpdateTokens(MCPConnectionAccessChange change)
		{
			var runningStore = MCPServerManager.Shared.TokenStore;
			lock (tokenUpdateGate)
			{
				pendingAccessChanges.Add(change);
				// Chained onto the previous write, so writes run one at a time in the order
				// queued; the store is captured now, not when the write runs.
				tokenUpdate = tokenUpdate.ContinueWith(_ =>
				{
					try
					{
						UpdateTokens(change, runningStore);
					}
					finally
					{
						lock (tokenUpdateGate)
						{
							// Removed in finally, so a failed write doesn't stay pending and block
							// ids forever.
							pendingAccessChanges.Remove(change);
						}
					}
				}, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
			}
		}

		private static void UpdateTokens(MCPConnectionAccessChange change, MCPTokenStore runningStore)
		{
			try
			{
				var store = runningStore;
				if (store == null)
				{
					// With no running server the token file is loaded fresh for this one write.
					store = new MCPTokenStore();
					store.Load();
				}
				if (store.UpdateConnectionAccess(change))
				{
					MCPTokenStore.PostDidChange();
				}
			}
			catch (Exception error)
			{
				MelsaVel.Notice("Failed to update the connections MCP tokens are limited to: " + error.Message);
			}
		}

		// Clones the saved connections and fills in their credentials on a background task.
		public static async Task<IReadOnlyList<Connection>> SavedConnectionsWithCredentialsAsync()
		{
			var entries = await SavedConnectionsWithCredentialsAndUuidsAsync().ConfigureAwait(false);
			return entries.Select(entry => entry.connection).ToList();
		}

		internal static Task<IReadOnlyList<(Connection connection, Guid uuid)>> SavedConnectionsWithCredentialsAndUuidsAsync()
		{
			return Task.Run(async () =>
			{
				var connections = SavedConnections();
				var uuid = UuidMap(connections);
				// Credentials are filled into clones so the saved connections never hold them.
				var clones = connections.Select(Clone).ToList();
				await ConnectionService.PopulateConnectionCredentialsAsync(clones).ConfigureAwait(false);
				return (IReadOnlyList<(Connection, Guid)>)clones.Select(clone => (clone, uuid(clone))).ToList();
			});
		}

		public static async Task<Connection> ConnectionWithCredentialsAsync(Guid id)
		{
			var openTab = await MCPMainThread.RunAsync(() =>
			{
				foreach (var tab in OpenWorkspaceTabs())
				{
					if (tab.ConnectionId == id)
					{
						// An open tab's live connection is preferred over the saved one and is
						// returned as is, not cloned.
						return tab.Tab.Workspace?.DatabaseSv?.connection ?? tab.Connection;
					}
				}
				return null;
			}).ConfigureAwait(false);
			if (openTab != null)
			{
				return openTab;
			}
			return await Task.Run(async () =>
			{
				var connection = ConnectionFor(id);
				if (connection == null)
				{
					return null;
				}
				var clone = Clone(connection);
				await ConnectionService.PopulateConnectionCredentialsAsync([clone]).ConfigureAwait(false);
				return clone;
			}).ConfigureAwait(false);
		}

		internal sealed class OpenWorkspaceTab
		{
			public OpenWorkspaceTab(WorkspaceWindow window, WorkspaceTabItem tab, Connection connection, Guid connectionId)
			{
				Window = window;
				Tab = tab;
				Connection = connection;
				ConnectionId = connectionId;
			}

			public WorkspaceWindow Window { get; }

			public WorkspaceTabItem Tab { get; }

			public Connection Connection { get; }

			public Guid ConnectionId { get; }
		}

		internal static List<OpenWorkspaceTab> OpenWorkspaceTabs()
		{
			var openTabs = new List<OpenWorkspaceTab>();
			var app = System.Windows.Application.Current;
			if (app == null)
			{
				return openTabs;
			}
			Func<Connection, Guid> uuid = null;
			// Snapshotted with ToList, so the walk only sees the windows and tabs present when it started.
			foreach (var window in app.Windows.OfType<WorkspaceWindow>().ToList())
			{
				foreach (var tab in window.WorkspaceTab.Items.OfType<WorkspaceTabItem>().ToList())
				{
					var connection = tab.Conn ?? tab.Workspace?.DatabaseSv?.connection;
					if (connection != null && !string.IsNullOrWhiteSpace(connection.ID))
					{
						// Built only once a tab has a connection, and at most once per walk.
						uuid ??= UuidMap();
						openTabs.Add(new OpenWorkspaceTab(window, tab, connection, uuid(connection)));
					}
				}
			}
			return openTabs;
		}

		internal static Connection Clone(Connection connection)
		{
			var clone = new Connection();
			clone.InitData(connection.Raw, connection.SourceID);
			return clone;
		}

		private static Guid UuidFor(Connection connection, IReadOnlyDictionary<string, string> primaries)
		{
			var id = connection?.ID ?? string.Empty;
			var sourceID = SourceIDOf(connection);
			// A connection whose id is kept by a higher-ranked source gets a derived uuid, so
			// copies of one id across sources stay apart.
			if (primaries.TryGetValue(id, out var primarySourceID) && !string.Equals(primarySourceID, sourceID, StringComparison.Ordinal))
			{
				return DerivedUuid(sourceID, id);
			}
			// An id that is already a uuid is used as is; any other id is hashed into one.
			return MCPUuid.TryParse(id, out var parsed) ? parsed : NameBasedUuid(id);
		}

		// The source that keeps a shared id's own uuid: the lowest-ranked source listing it, the first one listed on a tie.
		private static Dictionary<string, string> PrimarySources(IReadOnlyList<Connection> listed)
		{
			var ranks = SourceRanks();
			var primary = new Dictionary<string, string>(StringComparer.Ordinal);
			var rank = new Dictionary<string, int>(StringComparer.Ordinal);
			foreach (var connection in listed)
			{
				if (connection == null)
				{
					continue;
				}
				var id = connection.ID ?? string.Empty;
				var sourceID = SourceIDOf(connection);
				var sourceRank = ranks.TryGetValue(sourceID, out var found) ? found : 0;
				// Strictly greater, so on equal rank the first listed keeps the id; unknown
				// sources rank 0, level with local.
				if (!rank.TryGetValue(id, out var winning) || winning > sourceRank)
				{
					primary[id] = sourceID;
					rank[id] = sourceRank;
				}
			}
			return primary;
		}

		// Local connections rank first, then the sources in their listed order.
		private static Dictionary<string, int> SourceRanks()
		{
			var ranks = new Dictionary<string, int>(StringComparer.Ordinal) { ["local"] = 0 };
			var known = ConnectionService.Sources;
			for (int index = 0; index < known.Count; index++)
			{
				var id = known[index].Id;
				// Source index 0 ranks 1, after local; a source listed twice keeps its first rank.
				if (!ranks.ContainsKey(id)) { ranks[id] = index + 1; }
			}
			return ranks;
		}

		private static string SourceIDOf(Connection connection)
		{
			var id = connection?.SourceID;
			// A null or empty source counts as local.
			return string.IsNullOrEmpty(id) ? "local" : id;
		}
	}
}
