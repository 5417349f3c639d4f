using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using MelsaVel.Libraries;
using MelsaVel.Source.MCP.Wire;

namespace MelsaVel.Source.MCP
{
	/// <summary>
	/// Hosts the local MCP server, integrated with MelsaVel' app lifecycle and settings.
	/// </summary>
	public sealed class MCPServerManager
	{
		/// <summary>
		/// Requested ports outside the range 32000 to 61000 are replaced by the fallback in
		/// ChooseStartupPort, and the free-port search never goes above the upper bound.
		/// </summary>
		private const ushort PreferredPortRangeLower = 32000;
		private const ushort PreferredPortRangeUpper = 61000;
		/// <summary>
		/// Interval of the polling refresh of ConnectedClients; session events also trigger
		/// refreshes between polls.
		/// </summary>
		private const int ClientRefreshIntervalMilliseconds = 5000;
		private const string BridgeExecutableName = "melsavel-mcp.exe";
		private const string SupportDirectoryName = "MCP";
		private const string ServerInfoFileName = "mcp-server.json";
		/// <summary>
		/// The Local\ prefix scopes the named mutex to the current logon session, so only MelsaVel
		/// processes in the same session compete to host the server.
		/// </summary>
		private const string HostMutexName = "Local\\MelsaVel.MCPServer";
		/// <summary>
		/// Compared case-insensitively with a process name to decide whether a pid read from the
		/// discovery file still belongs to a MelsaVel process.
		/// </summary>
		private const string HostProcessName = "MelsaVel";

		/// <summary>
		/// The single process-wide instance; the private constructor keeps every caller on this
		/// object.
		/// </summary>
		private static readonly MCPServerManager shared = new MCPServerManager();
		/// <summary>
		/// Read once on first use, then reused when writing the discovery file and when comparing a
		/// pid read from that file with this process.
		/// </summary>
		private static readonly Lazy<int> currentProcessId = new Lazy<int>(ReadCurrentProcessId);

		private MCPTokenStore tokenStore;
		private MCPHttpServerTransport transport;
		private MCPProtocolDispatcher dispatcher;
		private MCPRateLimiter rateLimiter;
		private MCPSessionStore sessionStore;
		/// <summary>
		/// These fields hold only the cancellation source of each background loop. CancelTask
		/// cancels the source and nulls the field, and each Start*Loop method replaces it.
		/// </summary>
		private CancellationTokenSource dispatchTask;
		private CancellationTokenSource stateTask;
		private CancellationTokenSource sessionEventsTask;
		private CancellationTokenSource clientRefreshTask;
		private MCPTLSManager tlsManager;
		private X509Certificate2 tlsIdentity;
		/// <summary>
		/// Id of the token generated for local bridges during a start. Teardown deletes it from the
		/// token store, so each start issues a new one.
		/// </summary>
		private Guid? bridgeTokenId;
		/// <summary>
		/// Raw token value returned by Generate. It is written into the discovery file under
		/// "token" and cleared whenever bridgeTokenId is cleared.
		/// </summary>
		private string internalBridgeToken;
		/// <summary>
		/// Incremented once per start attempt. Loops, observers and in-flight starts capture it and
		/// ignore their work once it has moved on.
		/// </summary>
		private int serverGeneration;
		/// <summary>
		/// Registration returned by AddRevocationObserver. It is only cleared once the observer has
		/// been removed from a token store.
		/// </summary>
		private Guid? revocationObserverId;
		/// <summary>
		/// Created on first acquisition and kept across restarts. ownsHostMutex records whether
		/// this process currently holds it.
		/// </summary>
		private Mutex hostMutex;
		private bool ownsHostMutex;
		/// <summary>
		/// Incremented on every release of the host mutex. A start that captured an older epoch
		/// counts as stale even if the mutex was released and later reacquired.
		/// </summary>
		private int hostEpoch;
		/// <summary>
		/// Set when the last start failed because another process holds the mutex. It feeds
		/// IsBlockedByOtherProcessHost and is reset by every stop and every new start.
		/// </summary>
		private bool lastStartBlockedByOtherHost;
		private MCPServerState state = MCPServerState.Stopped;
		private IReadOnlyList<SessionSnapshot> connectedClients = Array.Empty<SessionSnapshot>();
		/// <summary>
		/// Tail of the chain of scheduled lifecycle changes. Each Schedule* call appends to it on
		/// the main thread.
		/// </summary>
		private Task lifecycleTask = Task.CompletedTask;

		private MCPServerManager()
		{
		}

		/// <summary>
		/// The process-wide MCP server manager.
		/// </summary>
		public static MCPServerManager Shared => shared;

		/// <summary>
		/// The path of the local MCP bridge executable shipped next to the app.
		/// </summary>
		public static string BridgeExecutablePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, BridgeExecutableName);

		/// <summary>
		/// The path of the MCP server discovery file.
		/// </summary>
		public static string ServerInfoFilePath => Path.Combine(Constants.HomePath, SupportDirectoryName, ServerInfoFileName);

		/// <summary>
		/// Raised when the server state or the connected clients change.
		/// </summary>
		public event EventHandler StatusDidChange;

		/// <summary>
		/// The lifecycle of the MCP server.
		/// </summary>
		public MCPServerState State
		{
			get { return state; }
			private set
			{
				// Null is rejected. Equal states return early, so observers are notified only on a
				// real change.
				MCPServerState next = value ?? throw new ArgumentNullException(nameof(value));
				if (state.Equals(next))
					return;

				state = next;
				PostStatusDidChange();
			}
		}

		/// <summary>
		/// A snapshot of one connected MCP session for the settings UI.
		/// </summary>
		public sealed class SessionSnapshot : IEquatable<SessionSnapshot>
		{
			internal SessionSnapshot(
				string id,
				string clientName,
				string clientVersion,
				DateTime connectedSince,
				DateTime lastActivityAt,
				string tokenName,
				string tokenPrefix,
				string clientAddress)
			{
				Id = id;
				ClientName = clientName;
				ClientVersion = clientVersion;
				ConnectedSince = connectedSince;
				LastActivityAt = lastActivityAt;
				TokenName = tokenName;
				TokenPrefix = tokenPrefix;
				ClientAddress = clientAddress;
			}

			public string Id { get; }
			public string ClientName { get; }
			public string ClientVersion { get; }
			public DateTime ConnectedSince { get; }
			public DateTime LastActivityAt { get; }
			public string TokenName { get; }
			public string TokenPrefix { get; }
			public string ClientAddress { get; }

			public bool Equals(SessionSnapshot other)
			{
				if (other == null)
				{
					return false;
				}

				if (ReferenceEquals(this, other))
				{
					return true;
				}

				// Ordinal comparison of all eight fields. The SequenceEqual check in
				// ConnectedClients therefore sees any change the UI shows; for example, a newer
				// LastActivityAt alone makes the lists differ and raises StatusDidChange.
				return string.Equals(Id, other.Id, StringComparison.Ordinal)
					&& string.Equals(ClientName, other.ClientName, StringComparison.Ordinal)
					&& string.Equals(ClientVersion, other.ClientVersion, StringComparison.Ordinal)
					&& ConnectedSince == other.ConnectedSince
					&& LastActivityAt == other.LastActivityAt
					&& string.Equals(TokenName, other.TokenName, StringComparison.Ordinal)
					&& string.Equals(TokenPrefix, other.TokenPrefix, StringComparison.Ordinal)
					&& string.Equals(ClientAddress, other.ClientAddress, StringComparison.Ordinal);
			}

			public override bool Equals(object obj)
			{
				return Equals(obj as SessionSnapshot);
			}

			public override int GetHashCode()
			{
				// Only Id and the two timestamps feed the hash. This stays consistent with Equals,
				// because snapshots that are equal always share these three values.
				return (((17 * 31) + StringComparer.Ordinal.GetHashCode(Id ?? string.Empty)) * 31 + ConnectedSince.GetHashCode()) * 31 + LastActivityAt.GetHashCode();
			}
		}

		/// <summary>
		/// The MCP sessions currently known to this manager.
		/// </summary>
		public IReadOnlyList<SessionSnapshot> ConnectedClients
		{
			get { return connectedClients; }
			private set
			{
				// Null is normalized to an empty list. SequenceEqual uses SessionSnapshot.Equals,
				// so a poll that finds identical sessions raises no event.
				IReadOnlyList<SessionSnapshot> next = value ?? Array.Empty<SessionSnapshot>();
				if (connectedClients.SequenceEqual(next))
					return;

				connectedClients = next;
				PostStatusDidChange();
			}
		}

		/// <summary>
		/// The token store backing the running server, or null when stopped.
		/// </summary>
		public MCPTokenStore TokenStore => tokenStore;

		/// <summary>
		/// True while the server is accepting MCP connections.
		/// </summary>
		public bool IsRunning => state.Kind == MCPServerStateKind.Running;

		/// <summary>
		/// The number of connected MCP sessions.
		/// </summary>
		public int ConnectedClientCount => sessionStore?.Count() ?? 0;

		/// <summary>
		/// True when this process will not run the server because another local MelsaVel process
		/// already hosts it. Local bridges route their tool calls through that process.
		/// </summary>
		public bool IsBlockedByOtherProcessHost => state.Kind == MCPServerStateKind.Failed
			&& !ownsHostMutex
			&& lastStartBlockedByOtherHost;

		/// <summary>
		/// Reads the process id of another live local process that hosts the MCP server.
		/// </summary>
		internal static bool TryGetLiveHostProcessId(out int pid)
		{
			// Set before any early return, so every false result leaves pid at 0.
			pid = 0;
			try
			{
				// Resolving the path also creates the support directory; null means that step
				// threw.
				string path = ResolveServerInfoFilePath();
				if (path == null)
				{
					return false;
				}

				byte[] data = ReadServerInfoFile(path);
				if (data == null || !TryDecodeServerInfoPid(data, out int decoded))
				{
					return false;
				}

				// Only another process counts as host; this process's own pid, non-positive pids
				// and dead or non-MelsaVel processes return false.
				if (decoded <= 0 || decoded == currentProcessId.Value || !IsProcessRunning(decoded))
				{
					return false;
				}

				pid = decoded;
				return true;
			}
			catch (Exception error)
			{
				// Any failure while reading or checking the file is logged and treated as "no live
				// host".
				MelsaVel.Notice($"Could not read the MCP server host process: {error.Message}");
				return false;
			}
		}

		/// <summary>
		/// Starts the local MCP server on the requested preferred port.
		/// </summary>
		public Task StartAsync(ushort requestedPort)
		{
			// Runs inline when already on the main thread, otherwise hops there. This call is not
			// ordered with the Schedule* chain.
			return RunOnMainThread(() => StartCoreAsync(requestedPort));
		}

		/// <summary>
		/// Stops the local MCP server and releases transport resources.
		/// </summary>
		public Task StopAsync()
		{
			return RunOnMainThread(StopCoreAsync);
		}

		/// <summary>
		/// Stops and starts the local MCP server on the requested preferred port.
		/// </summary>
		public Task RestartAsync(ushort port)
		{
			return RunOnMainThread(() => RestartCoreAsync(port));
		}

		/// <summary>
		/// Schedules a start in the order lifecycle changes were requested.
		/// </summary>
		public void ScheduleStart(ushort port)
		{
			// The Schedule* methods return immediately and append to lifecycleTask. For example,
			// ScheduleStop followed by ScheduleStart applies the start only after the stop has
			// finished.
			EnqueueLifecycle(() => StartCoreAsync(port));
		}

		/// <summary>
		/// Schedules a stop in the order lifecycle changes were requested.
		/// </summary>
		public void ScheduleStop()
		{
			EnqueueLifecycle(StopCoreAsync);
		}

		/// <summary>
		/// Schedules a restart in the order lifecycle changes were requested.
		/// </summary>
		public void ScheduleRestart(ushort port)
		{
			EnqueueLifecycle(() => RestartCoreAsync(port));
		}

		/// <summary>
		/// Starts the MCP server on first launch when the server is enabled.
		/// </summary>
		public Task LazyStartAsync()
		{
			return RunOnMainThread(LazyStartCoreAsync);
		}

		/// <summary>
		/// Terminates an MCP session.
		/// </summary>
		public Task DisconnectClientAsync(string sessionId)
		{
			// Off the main thread the work is marshalled there. On it, a thrown exception is
			// returned as a faulted task, so callers always observe failures through the task.
			if (!MCPMainThread.IsMainThread)
			{
				return MCPMainThread.RunAsync(() => DisconnectClient(sessionId));
			}

			try
			{
				DisconnectClient(sessionId);
				return Task.CompletedTask;
			}
			catch (Exception error)
			{
				return Task.FromException(error);
			}
		}

		/// <summary>
		/// Exports the MCP TLS certificate as PEM.
		/// </summary>
		public Task<string> ExportCertificatePEMAsync()
		{
			// Uses the running server's manager when present, otherwise a new one; certificate
			// work runs on the thread pool.
			MCPTLSManager manager = tlsManager ?? new MCPTLSManager();
			return Task.Run(() => manager.CertificatePEM());
		}

		/// <summary>
		/// The token store for UI flows when the server is not running.
		/// </summary>
		public MCPTokenStore TokenStoreForUI()
		{
			// A store created here is loaded fresh and not kept, so each call while stopped loads
			// a new one.
			MCPTokenStore current = tokenStore;
			if (current != null)
			{
				return current;
			}

			MCPTokenStore store = new MCPTokenStore();
			store.Load();
			return store;
		}

		/// <summary>
		/// Stops the server synchronously during app shutdown, bounded by <paramref name="timeout"/>.
		/// </summary>
		public void StopOnShutdown(TimeSpan timeout)
		{
			// Runs synchronously on the calling thread. The fields are detached first, then the
			// blocking wait is bounded by timeout, and teardown work still running after a timeout
			// is left to finish on its own.
			try
			{
				// The refresh loop and discovery file are dropped before the transport stops.
				StopClientRefresh();
				DeleteServerInfoFile();
				CancelTask(ref dispatchTask);
				CancelTask(ref stateTask);
				CancelTask(ref sessionEventsTask);

				// The observer id is handed over only when there is a store to remove it from;
				// without a store it stays recorded.
				MCPTokenStore store = tokenStore;
				Guid? observerId = null;
				if (revocationObserverId.HasValue && store != null)
				{
					observerId = revocationObserverId;
					revocationObserverId = null;
				}

				// Captures the current resources so the fields can be cleared at once while the
				// captured copies are released on the thread pool.
				ShutdownTeardown teardown = new ShutdownTeardown(
					transport,
					sessionStore,
					store,
					observerId,
					bridgeTokenId,
					tlsIdentity);

				transport = null;
				sessionStore = null;
				dispatcher = null;
				rateLimiter = null;
				tlsManager = null;
				tlsIdentity = null;
				bridgeTokenId = null;
				internalBridgeToken = null;
				tokenStore = null;
				ConnectedClients = Array.Empty<SessionSnapshot>();

				// Task.Run keeps the teardown's awaits off the blocked thread. Wait returns false
				// on timeout without cancelling the teardown.
				bool stopped = Task.Run(() => teardown.RunAsync()).Wait(timeout);
				if (!stopped)
				{
					MelsaVel.Notice("Timed out stopping the MCP server at shutdown");
				}
			}
			catch (Exception error)
			{
				MelsaVel.Notice($"Failed to stop the MCP server at shutdown: {error.Message}");
			}
			finally
			{
				// Runs even if teardown threw or timed out, so the mutex is released and observers
				// see Stopped.
				ReleaseHostMutex();
				lastStartBlockedByOtherHost = false;
				try
				{
					// Guarded so that a failure while publishing the final state cannot escape
					// shutdown.
					State = MCPServerState.Stopped;
				}
				catch (Exception publishError)
				{
					MelsaVel.Notice($"Failed to publish the MCP server state at shutdown: {publishError.Message}");
				}
			}
		}

		/// <summary>
		/// Wraps StartServerAsync so any exception becomes a Failed state and a full teardown
		/// instead of propagating.
		/// </summary>
		private async Task StartCoreAsync(ushort requestedPort)
		{
			try
			{
				await StartServerAsync(requestedPort);
			}
			catch (Exception error)
			{
				// Generation and epoch are captured before the awaited teardown. The mutex is then
				// released only if no newer start or stop has taken over meanwhile.
				int generation = serverGeneration;
				int epoch = hostEpoch;
				MelsaVel.Notice($"Failed to start MCP server: {error.Message}");
				State = MCPServerState.Failed(error.Message);
				await TeardownAsync();
				ReleaseHostMutexIfCurrent(generation, epoch);
			}
		}

		/// <summary>
		/// Builds the server step by step. After each await it checks IsStaleStart and, if stale,
		/// hands everything created so far to AbandonStaleStartAsync instead of publishing it.
		/// </summary>
		private async Task StartServerAsync(ushort requestedPort)
		{
			// Settings are read once; later changes take effect only on the next start or restart.
			MCPSettings settings = MCPSettingsStore.Current;
			// When disabled, a running server is stopped; otherwise only a leftover file from a
			// dead host is cleared and the state is set to Stopped.
			if (!settings.Enabled)
			{
				if (transport != null)
				{
					await StopCoreAsync();
				}
				else
				{
					RemoveStaleServerInfoFileIfNeeded();
					State = MCPServerState.Stopped;
				}
				MelsaVel.Notice("Skipping MCP server start because MCP server is disabled");
				return;
			}

			// A start while running acts as a restart.
			if (transport != null)
			{
				await StopCoreAsync();
			}

			RemoveStaleServerInfoFileIfNeeded();
			// Bumping the generation makes loops and observers from any earlier start ignore later
			// events.
			serverGeneration++;
			int generation = serverGeneration;
			lastStartBlockedByOtherHost = false;
			State = MCPServerState.Starting;

			// When another process holds the mutex, the start ends here in Failed without creating
			// any resources.
			if (!TryAcquireHostMutex())
			{
				lastStartBlockedByOtherHost = true;
				State = MCPServerState.Failed(Localizer.Localized("MCP_Status_other_process"));
				return;
			}

			// Captured after acquiring the mutex, since each ReleaseHostMutex increments
			// hostEpoch.
			int epoch = hostEpoch;

			ushort port;
			try
			{
				// ChooseStartupPort can throw when no port is free. Nothing has been built yet, so
				// releasing the mutex is the only cleanup.
				port = ChooseStartupPort(requestedPort);
			}
			catch (Exception error)
			{
				MelsaVel.Notice($"MCP port allocation failed: {error.Message}");
				State = MCPServerState.Failed(error.Message);
				ReleaseHostMutex();
				return;
			}

			MCPTokenStore newTokenStore = new MCPTokenStore();
			// Load failures are only logged, and the start goes on with the new store.
			await LoadTokenStoreAsync(newTokenStore);
			if (IsStaleStart(generation, epoch))
			{
				await AbandonStaleStartAsync(newTokenStore, null, null, null, null);
				return;
			}

			// Published before the bridge token exists so that TeardownAsync and
			// CleanupBridgeTokenAsync can find the store later.
			tokenStore = newTokenStore;

			Guid? newBridgeTokenId = null;
			if (settings.AutoGenerateMelsaVelMCPAccessToken)
			{
				Exception bridgeError = null;
				(MCPAuthToken, string) bridgeResult = default;
				try
				{
					// Generate runs on the thread pool. Its arguments are passed exactly as shown,
					// and the result pairs the token record with its raw value.
					bridgeResult = await Task.Run(() =>
						newTokenStore.Generate(
							"melsavel_mcp_token",
							TokenPermissions.FullAccess,
							null,
							null,
							false,
							false,
							null));
				}
				catch (Exception error)
				{
					bridgeError = error;
				}

				// A failure after the start became stale is abandoned quietly; a current start
				// clears the bridge fields and the store, then gives up the mutex.
				if (bridgeError != null)
				{
					if (IsStaleStart(generation, epoch))
					{
						await AbandonStaleStartAsync(newTokenStore, null, null, null, null);
						return;
					}

					MelsaVel.Notice($"Failed to start MCP server: {bridgeError.Message}");
					State = MCPServerState.Failed(bridgeError.Message);
					bridgeTokenId = null;
					internalBridgeToken = null;
					tokenStore = null;
					ReleaseHostMutex();
					return;
				}

				// The token was created but the start is stale, so its id is passed along to be
				// deleted from the store that made it.
				if (IsStaleStart(generation, epoch))
				{
					await AbandonStaleStartAsync(
						newTokenStore,
						bridgeResult.Item1.Id,
						null,
						null,
						null);
					return;
				}

				// The local copy lets AbandonStaleStartAsync delete exactly this start's token,
				// even if the fields are changed by a later start.
				newBridgeTokenId = bridgeResult.Item1.Id;
				bridgeTokenId = bridgeResult.Item1.Id;
				internalBridgeToken = bridgeResult.Item2;
			}
			else
			{
				bridgeTokenId = null;
				internalBridgeToken = null;
			}

			MCPHttpServerConfiguration configuration;
			MCPTLSManager newTlsManager;
			X509Certificate2 newIdentity;
			try
			{
				(configuration, newTlsManager, newIdentity) = await MakeConfigurationAsync(port, settings);
			}
			catch (Exception error)
			{
				// Only this start's objects are abandoned; configuration failed before any
				// identity was returned.
				if (IsStaleStart(generation, epoch))
				{
					await AbandonStaleStartAsync(newTokenStore, newBridgeTokenId, null, null, null);
					return;
				}
				MelsaVel.Notice($"MCP configuration failed: {error.Message}");
				State = MCPServerState.Failed(error.Message);
				ReleaseHostMutex();
				// CleanupBridgeTokenAsync reads tokenStore, so it has to run before the store
				// field is cleared below.
				await CleanupBridgeTokenAsync();
				// The store is cleared only if no newer start has replaced it.
				if (ReferenceEquals(tokenStore, newTokenStore))
				{
					tokenStore = null;
				}
				return;
			}

			// The identity from MakeConfigurationAsync is passed along so a stale start disposes
			// it.
			if (IsStaleStart(generation, epoch))
			{
				await AbandonStaleStartAsync(newTokenStore, newBridgeTokenId, newIdentity, null, null);
				return;
			}

			tlsManager = newTlsManager;
			tlsIdentity = newIdentity;

			MCPSessionStore newSessionStore = new MCPSessionStore(MCPSessionPolicy.Standard, null);
			// Session cleanup starts before the transport accepts connections.
			newSessionStore.StartCleanup();
			sessionStore = newSessionStore;

			MCPRateLimiter newRateLimiter = new MCPRateLimiter(null, null);
			rateLimiter = newRateLimiter;

			// The bearer authenticator is the only one wrapped. It shares the rate limiter created
			// just above, and the true flag is passed as given.
			MCPCompositeAuthenticator authenticator = new MCPCompositeAuthenticator(
				new MCPBearerTokenAuthenticator(newTokenStore, newRateLimiter, null),
				true);

			MCPHttpServerTransport newTransport = new MCPHttpServerTransport(configuration, newSessionStore, authenticator, null);
			transport = newTransport;

			// Progress notifications from handlers are sent to sessions through this transport.
			IMCPProgressSink progressSink = new TransportProgressSink(newTransport);
			MCPToolServices toolServices = new MCPToolServices(new MCPConnectionBridge(), new MCPAuthPolicy());
			// Method handlers for the dispatcher. The tool and resource handlers share one
			// MCPToolServices.
			MCPProtocolDispatcher newDispatcher = new MCPProtocolDispatcher(
				new IMCPMethodHandler[]
				{
					new InitializeHandler(),
					new PingHandler(),
					new ToolsListHandler(),
					new ToolsCallHandler(toolServices),
					new ResourcesListHandler(toolServices),
					new ResourcesReadHandler(toolServices),
					new ResourcesTemplatesListHandler(),
					new PromptsListHandler(),
					new PromptsGetHandler(),
					new LoggingSetLevelHandler(),
					new CompletionCompleteHandler()
				},
				newSessionStore,
				progressSink,
				null);
			dispatcher = newDispatcher;

			// The loops and the revocation observer are wired before the transport starts, each
			// tagged with this generation so a later start silences them.
			StartDispatchLoop(newTransport, newDispatcher, generation);
			StartStateLoop(newTransport, generation);
			StartSessionEventsLoop(newSessionStore, generation);
			RegisterRevocationObserver(newTokenStore, newSessionStore, newDispatcher, generation);

			Exception startError = null;
			try
			{
				// The error is kept instead of thrown so the stale check below runs before any
				// failure handling.
				await newTransport.StartAsync();
			}
			catch (Exception error)
			{
				startError = error;
			}

			if (IsStaleStart(generation, epoch))
			{
				await AbandonStaleStartAsync(
					newTokenStore,
					newBridgeTokenId,
					newIdentity,
					newTransport,
					newSessionStore);
				return;
			}

			// On success only the refresh loop starts here; the Running state itself arrives
			// through the state loop in ApplyTransportState.
			if (startError == null)
			{
				try
				{
					StartClientRefresh();
					return;
				}
				catch (Exception error)
				{
					startError = error;
				}
			}

			// Both a transport start failure and a refresh start failure end in a full teardown.
			MelsaVel.Notice($"Failed to start MCP server: {startError.Message}");
			State = MCPServerState.Failed(startError.Message);
			await TeardownAsync();
			ReleaseHostMutexIfCurrent(generation, epoch);
		}

		private bool IsStaleStart(int generation, int epoch)
		{
			// A start is stale when a newer start bumped the generation, when the mutex is no
			// longer held, or when it was released and reacquired. For example, a start captures
			// generation 3 and epoch 0; a stop raises the epoch to 1, so that start is now stale.
			return generation != serverGeneration || !ownsHostMutex || hostEpoch != epoch;
		}

		private void ReleaseHostMutexIfCurrent(int generation, int epoch)
		{
			// Keeps a superseded start from releasing a mutex now held on behalf of a newer one.
			if (!IsStaleStart(generation, epoch))
			{
				ReleaseHostMutex();
			}
		}

		/// <summary>
		/// Shared fields are cleared only while they still point at this start's objects, so a
		/// newer start's objects survive. This start's own resources are then released either way.
		/// </summary>
		private async Task AbandonStaleStartAsync(
			MCPTokenStore newTokenStore,
			Guid? newBridgeTokenId,
			X509Certificate2 newIdentity,
			MCPHttpServerTransport newTransport,
			MCPSessionStore newSessionStore)
		{
			MelsaVel.Notice("Abandoning a stale MCP server start (stopped or superseded while starting)");

			// The loops are cancelled only when the transport field is still this start's
			// transport; otherwise they belong to a newer start.
			if (newTransport != null && ReferenceEquals(transport, newTransport))
			{
				CancelTask(ref dispatchTask);
				CancelTask(ref stateTask);
				CancelTask(ref sessionEventsTask);
				transport = null;
				dispatcher = null;
				rateLimiter = null;
			}

			if (newSessionStore != null && ReferenceEquals(sessionStore, newSessionStore))
			{
				sessionStore = null;
			}

			if (newIdentity != null && ReferenceEquals(tlsIdentity, newIdentity))
			{
				tlsIdentity = null;
				tlsManager = null;
			}

			// The observer is removed from this start's store only while that store is still the
			// current one.
			if (ReferenceEquals(tokenStore, newTokenStore))
			{
				if (revocationObserverId.HasValue)
				{
					Guid observerId = revocationObserverId.GetValueOrDefault();
					RemoveRevocationObserver(newTokenStore, observerId);
					revocationObserverId = null;
				}
				tokenStore = null;
			}

			// Compares the field with this start's token id, so a newer start's bridge token is
			// left untouched.
			if (newBridgeTokenId.HasValue && bridgeTokenId == newBridgeTokenId.GetValueOrDefault())
			{
				bridgeTokenId = null;
				internalBridgeToken = null;
			}

			if (newTransport != null)
			{
				await StopTransportAsync(newTransport);
			}

			if (newSessionStore != null)
			{
				ShutdownSessionStore(newSessionStore);
			}

			DisposeIdentity(newIdentity);

			if (newBridgeTokenId.HasValue)
			{
				Guid bridgeId = newBridgeTokenId.GetValueOrDefault();
				// The token is deleted from the store that created it, whether or not that store
				// is still current.
				await Task.Run(() => DeleteBridgeToken(newTokenStore, bridgeId));
			}
		}

		/// <summary>
		/// Stops in a fixed order: the refresh loop, then the discovery file, then the teardown,
		/// then the mutex, and finally the Stopped state.
		/// </summary>
		private async Task StopCoreAsync()
		{
			lastStartBlockedByOtherHost = false;
			StopClientRefresh();
			// Runs while the mutex may still be owned; in that case DeleteServerInfoFile removes
			// the file without checking its pid.
			DeleteServerInfoFile();
			await TeardownAsync();
			// Releasing raises hostEpoch, which makes any start still awaiting treat itself as
			// stale.
			ReleaseHostMutex();
			State = MCPServerState.Stopped;
		}

		private async Task RestartCoreAsync(ushort port)
		{
			// The stop finishes before the start begins, so the start never sees the old
			// transport.
			await StopCoreAsync();
			await StartCoreAsync(port);
		}

		/// <summary>
		/// Like a start, but an already running server only rewrites its discovery file, and a
		/// start already in progress is left alone.
		/// </summary>
		private async Task LazyStartCoreAsync()
		{
			MCPSettings settings = MCPSettingsStore.Current;
			if (!settings.Enabled)
			{
				if (transport != null)
				{
					await StopCoreAsync();
				}
				else
				{
					RemoveStaleServerInfoFileIfNeeded();
					State = MCPServerState.Stopped;
				}
				MelsaVel.Notice("Skipping MCP server lazy start because MCP server is disabled");
				return;
			}

			MelsaVel.Event("Start MCP Server");

			if (state.Kind == MCPServerStateKind.Running)
			{
				// Rewrites the discovery file with the running port and the current fingerprint,
				// which is null without TLS.
				string fingerprint = tlsManager?.Fingerprint;
				WriteServerInfoFile(state.Port, fingerprint);
				return;
			}

			if (state.Kind == MCPServerStateKind.Starting)
			{
				return;
			}

			// Uses the port from settings rather than a caller-supplied one.
			await StartCoreAsync(settings.RequestedPort);
		}

		/// <summary>
		/// Runs a lifecycle mutation with work the observer can await.
		/// </summary>
		private void EnqueueLifecycle(Func<Task> work)
		{
			// Off the main thread the call re-posts itself there; ObserveFailure logs only if the
			// posting itself fails.
			if (!MCPMainThread.IsMainThread)
			{
				ObserveFailure(MCPMainThread.RunAsync(() => EnqueueLifecycle(work)), "Failed to schedule an MCP server lifecycle change");
				return;
			}

			// Read and replace happen on the main thread, so each new link waits on the previous
			// one. For example, stop, start, stop run strictly in that order.
			Task previous = lifecycleTask;
			lifecycleTask = RunLifecycleAsync(previous, work);
		}

		/// <summary>
		/// Chains a lifecycle mutation after its predecessor without letting one failure block all future changes.
		/// </summary>
		private static async Task RunLifecycleAsync(Task previousTask, Func<Task> work)
		{
			// Yielding lets EnqueueLifecycle return before the predecessor is awaited or the work
			// begins.
			await Task.Yield();
			try
			{
				await previousTask;
			}
			catch (Exception)
			{
				// A failed predecessor must not prevent later configuration changes from being applied.
			}

			try
			{
				// A failure is logged and the chain continues, so the next scheduled change still
				// runs.
				await work();
			}
			catch (Exception error)
			{
				MelsaVel.Notice($"MCP server lifecycle change failed: {error.Message}");
			}
		}

		private static ushort ChooseStartupPort(ushort requestedPort)
		{
			// Example: a requested port of 8080 is below 32000, so 51003 becomes the preferred
			// port, while 40000 is kept as is.
			ushort preferred = requestedPort >= PreferredPortRangeLower && requestedPort <= PreferredPortRangeUpper
				? requestedPort
				: (ushort)51003;

			// The free-port search runs from the preferred port up to 61000, so the result may be
			// higher than the preferred one.
			ushort port = MCPPortAllocator.FindFreePort(preferred, PreferredPortRangeUpper);
			if (port != preferred)
			{
				// Only a port different from the preferred one is logged.
				MelsaVel.Notice("Preferred MCP port " + preferred + " is busy; selected port " + port);
			}
			return port;
		}

		private void DisconnectClient(string sessionId)
		{
			MCPSessionStore store = sessionStore;
			// A call while stopped or with a null id does nothing.
			if (store == null || sessionId == null)
			{
				return;
			}

			store.Terminate(new MCPSessionId(sessionId), MCPSessionTerminationReason.ClientRequested);
			// Refreshes at once instead of waiting for the next poll.
			RefreshClients();
		}

		private static async Task<(MCPHttpServerConfiguration Configuration, MCPTLSManager TlsManager, X509Certificate2 Identity)> MakeConfigurationAsync(
			ushort port,
			MCPSettings settings)
		{
			// Without remote connections the server binds to loopback and has no TLS, so the
			// manager and identity come back null.
			if (!settings.AllowRemoteConnections)
			{
				return (MCPHttpServerConfiguration.Loopback(port, (MCPHttpServerLimits)null), null, null);
			}

			MCPTLSManager manager = new MCPTLSManager();
			// The certificate is loaded or generated on the thread pool, and the server is
			// configured for TLS 1.2.
			X509Certificate2 identity = await Task.Run(() => manager.LoadOrGenerate());
			try
			{
				MCPHttpServerConfiguration configuration = MCPHttpServerConfiguration.Remote(
					port,
					new MCPTLSConfiguration(identity, TLSProtocolVersion.Tls12),
					null);
				return (configuration, manager, identity);
			}
			catch (Exception)
			{
				// The identity was loaded just above, so it must not leak when the configuration
				// cannot be built.
				DisposeIdentity(identity);
				throw;
			}
		}

		private static async Task LoadTokenStoreAsync(MCPTokenStore store)
		{
			try
			{
				// Loading runs on the thread pool; a failure is logged and leaves the store as
				// Load left it.
				await Task.Run(() => store.Load());
			}
			catch (Exception error)
			{
				MelsaVel.Notice($"Failed to load MCP tokens: {error.Message}");
			}
		}

		private void StartDispatchLoop(
			MCPHttpServerTransport serverTransport,
			MCPProtocolDispatcher protocolDispatcher,
			int generation)
		{
			// Cancels any earlier dispatch loop before starting a new one. The returned task is
			// discarded because the loop catches its own errors.
			CancelTask(ref dispatchTask);
			CancellationTokenSource cancellation = new CancellationTokenSource();
			dispatchTask = cancellation;
			_ = RunDispatchLoopAsync(serverTransport, protocolDispatcher, generation, cancellation.Token);
		}

		private async Task RunDispatchLoopAsync(
			MCPHttpServerTransport serverTransport,
			MCPProtocolDispatcher protocolDispatcher,
			int generation,
			CancellationToken token)
		{
			try
			{
				await foreach (MCPInboundExchange exchange in serverTransport.Exchanges.ReadAllAsync(token))
				{
					// The loop ends at the first exchange received after cancellation or a
					// generation change, and that exchange is not dispatched.
					if (token.IsCancellationRequested || !IsCurrentGeneration(generation))
					{
						return;
					}

					// Handlers may take a while, so each request is dispatched concurrently and
					// owns its connection until it responds.
					_ = Task.Run(async () =>
					{
						try
						{
							await protocolDispatcher.DispatchAsync(exchange).ConfigureAwait(false);
						}
						catch (Exception error)
						{
							MelsaVel.Notice($"MCP dispatch failed: {error.Message}");
						}
					});
				}
			}
			catch (Exception error)
			{
				MelsaVel.Notice($"MCP dispatch loop failed: {error.Message}");
			}
		}

		private void StartStateLoop(MCPHttpServerTransport serverTransport, int generation)
		{
			CancelTask(ref stateTask);
			CancellationTokenSource cancellation = new CancellationTokenSource();
			stateTask = cancellation;
			_ = RunStateLoopAsync(serverTransport, generation, cancellation.Token);
		}

		private async Task RunStateLoopAsync(
			MCPHttpServerTransport serverTransport,
			int generation,
			CancellationToken token)
		{
			try
			{
				// This loop does not check the generation itself; ApplyTransportState does.
				await foreach (MCPHttpServerState transportState in serverTransport.ListenerState.ReadAllAsync(token))
				{
					if (token.IsCancellationRequested)
					{
						return;
					}
					ApplyTransportState(transportState, generation);
				}
			}
			catch (Exception error)
			{
				MelsaVel.Notice($"MCP server state loop failed: {error.Message}");
			}
		}

		private void StartSessionEventsLoop(MCPSessionStore store, int generation)
		{
			CancelTask(ref sessionEventsTask);
			CancellationTokenSource cancellation = new CancellationTokenSource();
			sessionEventsTask = cancellation;
			_ = RunSessionEventsLoopAsync(store, generation, cancellation.Token);
		}

		private async Task RunSessionEventsLoopAsync(
			MCPSessionStore store,
			int generation,
			CancellationToken token)
		{
			try
			{
				// The subscription is created inside the try, so a failing subscribe is logged
				// like any loop failure.
				MCPAsyncQueue<MCPSessionEvent> events = store.SubscribeEvents();
				await foreach (MCPSessionEvent sessionEvent in events.ReadAllAsync(token))
				{
					if (token.IsCancellationRequested || !IsCurrentGeneration(generation))
					{
						return;
					}

					MelsaVel.Info("Session event: " + sessionEvent);
					// Each event triggers a full rebuild of the client list.
					RefreshClients();
				}
			}
			catch (Exception error)
			{
				MelsaVel.Notice($"MCP session events loop failed: {error.Message}");
			}
		}

		private bool IsCurrentGeneration(int generation)
		{
			return serverGeneration == generation;
		}

		private void RegisterRevocationObserver(
			MCPTokenStore store,
			MCPSessionStore sessions,
			MCPProtocolDispatcher protocolDispatcher,
			int generation)
		{
			// Revoked ids arrive as strings; ids that do not parse are ignored, and valid ones are
			// handled on the main thread.
			Guid observerId = store.AddRevocationObserver(tokenIdString =>
			{
				if (!MCPUuid.TryParse(tokenIdString, out Guid tokenId))
				{
					return Task.CompletedTask;
				}

				return MCPMainThread.RunAsync(() => HandleTokenRevoked(tokenId, sessions, protocolDispatcher, generation));
			});
			// Only the latest registration id is kept.
			revocationObserverId = observerId;
		}

		private void HandleTokenRevoked(
			Guid tokenId,
			MCPSessionStore sessions,
			MCPProtocolDispatcher protocolDispatcher,
			int generation)
		{
			if (!IsCurrentGeneration(generation))
			{
				return;
			}

			// Joins sessions with in-flight requests under the token and sessions authenticated
			// with it. The HashSet makes each one terminated once; for example, in-flight {A} and
			// sessions {A, B} give two terminations.
			IReadOnlyList<MCPSessionId> inflight = protocolDispatcher.CancelInflight(tokenId);
			IReadOnlyList<MCPSessionId> sessionIds = sessions.SessionIds(tokenId);
			HashSet<MCPSessionId> terminated = new HashSet<MCPSessionId>(inflight.Concat(sessionIds));
			foreach (MCPSessionId sessionId in terminated)
			{
				sessions.Terminate(sessionId, MCPSessionTerminationReason.TokenRevoked);
			}

			// Only a revocation that terminated at least one session is logged.
			if (terminated.Count > 0)
			{
				MelsaVel.Notice("Token " + MCPUuid.Format(tokenId) + " revoked: cancelled " + terminated.Count + " session(s)");
			}
		}

		private void ApplyTransportState(MCPHttpServerState transportState, int generation)
		{
			if (!IsCurrentGeneration(generation))
			{
				return;
			}

			// Maps transport states onto manager states. Idle and Stopped both become Stopped, a
			// null failure reason becomes empty, and Running also writes the discovery file with
			// the port actually bound.
			switch (transportState.Kind)
			{
				case MCPHttpServerStateKind.Idle:
					State = MCPServerState.Stopped;
					break;
				case MCPHttpServerStateKind.Starting:
					State = MCPServerState.Starting;
					break;
				case MCPHttpServerStateKind.Running:
					State = MCPServerState.Running(transportState.Port);
					WriteServerInfoFile(transportState.Port, tlsManager?.Fingerprint);
					break;
				case MCPHttpServerStateKind.Stopped:
					State = MCPServerState.Stopped;
					break;
				case MCPHttpServerStateKind.Failed:
					State = MCPServerState.Failed(transportState.Reason ?? string.Empty);
					break;
			}
		}

		private void StartClientRefresh()
		{
			// Replaces any earlier refresh loop with a new one.
			CancelTask(ref clientRefreshTask);
			CancellationTokenSource cancellation = new CancellationTokenSource();
			clientRefreshTask = cancellation;
			_ = RunClientRefreshAsync(cancellation.Token);
		}

		private void StopClientRefresh()
		{
			CancelTask(ref clientRefreshTask);
			// Clearing the list here raises StatusDidChange if clients were shown.
			ConnectedClients = Array.Empty<SessionSnapshot>();
		}

		/// <summary>
		/// Refreshes immediately, then every 5000 ms, and returns quietly when the delay is
		/// cancelled.
		/// </summary>
		private async Task RunClientRefreshAsync(CancellationToken token)
		{
			try
			{
				while (!token.IsCancellationRequested)
				{
					RefreshClients();

					try
					{
						await Task.Delay(ClientRefreshIntervalMilliseconds, token);
					}
					catch (OperationCanceledException)
					{
						return;
					}
				}
			}
			catch (Exception error)
			{
				MelsaVel.Notice($"MCP client refresh failed: {error.Message}");
			}
		}

		/// <summary>
		/// Rebuilds the list from the current session store; while stopped the list becomes empty.
		/// </summary>
		private void RefreshClients()
		{
			MCPSessionStore store = sessionStore;
			if (store == null)
			{
				ConnectedClients = Array.Empty<SessionSnapshot>();
				return;
			}

			ConnectedClients = CollectSessionSnapshots(store);
		}

		/// <summary>
		/// Clients that sent no info are shown under a localized name with a null version.
		/// </summary>
		private static IReadOnlyList<SessionSnapshot> CollectSessionSnapshots(MCPSessionStore store)
		{
			List<SessionSnapshot> result = new List<SessionSnapshot>();
			foreach (MCPSession session in store.AllSessions())
			{
				MCPSessionSnapshot snapshot = session.Snapshot();
				MCPClientInfo clientInfo = snapshot.ClientInfo;
				result.Add(new SessionSnapshot(
					snapshot.Id.RawValue,
					clientInfo?.Name ?? Localizer.Localized("MCP_Unknown_client"),
					clientInfo?.Version,
					snapshot.CreatedAt,
					snapshot.LastActivityAt,
					snapshot.TokenName,
					snapshot.TokenPrefix,
					snapshot.ClientAddress));
			}
			return result;
		}

		/// <summary>
		/// The field is nulled before Cancel, so a second call for the same field does nothing.
		/// </summary>
		private static void CancelTask(ref CancellationTokenSource task)
		{
			CancellationTokenSource current = task;
			task = null;
			if (current == null)
			{
				return;
			}

			try
			{
				current.Cancel();
			}
			catch (Exception error)
			{
				MelsaVel.Notice($"Failed to cancel an MCP server task: {error.Message}");
			}
		}

		/// <summary>
		/// The continuation options leave only faulted tasks, so successful or cancelled tasks log
		/// nothing.
		/// </summary>
		private static void ObserveFailure(Task task, string context)
		{
			task.ContinueWith(
				finished => MelsaVel.Notice($"{context}: {finished.Exception?.GetBaseException().Message ?? "unknown error"}"),
				CancellationToken.None,
				TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
				TaskScheduler.Default);
		}

		/// <summary>
		/// Runs inline on the main thread, otherwise marshals the work and returns a task for its
		/// completion.
		/// </summary>
		private static Task RunOnMainThread(Func<Task> work)
		{
			if (!MCPMainThread.IsMainThread)
			{
				return MCPMainThread.RunAsync(work);
			}

			return work();
		}

		/// <summary>
		/// Each observer is called separately so one that throws does not keep the others from
		/// being notified.
		/// </summary>
		private void PostStatusDidChange()
		{
			EventHandler handler = StatusDidChange;
			if (handler == null)
			{
				return;
			}

			foreach (EventHandler observer in handler.GetInvocationList().Cast<EventHandler>())
			{
				try
				{
					observer(this, EventArgs.Empty);
				}
				catch (Exception error)
				{
					MelsaVel.Notice($"MCPServerStatusDidChange observer failed: {error.Message}");
				}
			}
		}

		/// <summary>
		/// Teardown order: cancel the loops, stop the transport, shut down the sessions, drop the
		/// references, dispose the identity, remove the observer, delete the bridge token, and
		/// finally drop the token store, which the two steps before it still need.
		/// </summary>
		private async Task TeardownAsync()
		{
			CancelTask(ref dispatchTask);
			CancelTask(ref stateTask);
			CancelTask(ref sessionEventsTask);

			// The identity is detached before the first await and disposed only after the
			// transport has stopped.
			X509Certificate2 identity = tlsIdentity;
			tlsIdentity = null;

			MCPHttpServerTransport serverTransport = transport;
			if (serverTransport != null)
			{
				await StopTransportAsync(serverTransport);
			}
			transport = null;

			MCPSessionStore store = sessionStore;
			if (store != null)
			{
				ShutdownSessionStore(store);
			}
			sessionStore = null;
			dispatcher = null;
			rateLimiter = null;
			tlsManager = null;

			DisposeIdentity(identity);

			// Without a token store the observer id stays recorded.
			if (revocationObserverId.HasValue)
			{
				Guid observerId = revocationObserverId.GetValueOrDefault();
				MCPTokenStore observerStore = tokenStore;
				if (observerStore != null)
				{
					RemoveRevocationObserver(observerStore, observerId);
					revocationObserverId = null;
				}
			}

			await CleanupBridgeTokenAsync();
			tokenStore = null;
			ConnectedClients = Array.Empty<SessionSnapshot>();
		}

		private async Task CleanupBridgeTokenAsync()
		{
			// The fields are cleared synchronously before the await, so later code already sees no
			// bridge token while the deletion runs.
			Guid? current = bridgeTokenId;
			MCPTokenStore store = tokenStore;
			bridgeTokenId = null;
			internalBridgeToken = null;

			if (current.HasValue && store != null)
			{
				Guid id = current.GetValueOrDefault();
				await Task.Run(() => DeleteBridgeToken(store, id));
			}
		}

		/// <summary>
		/// This helper and the ones after it log and swallow failures, so a teardown keeps going
		/// past a failing step.
		/// </summary>
		private static async Task StopTransportAsync(MCPHttpServerTransport serverTransport)
		{
			try
			{
				await serverTransport.StopAsync().ConfigureAwait(false);
			}
			catch (Exception error)
			{
				MelsaVel.Notice($"Failed to stop MCP HTTP server: {error.Message}");
			}
		}

		private static void ShutdownSessionStore(MCPSessionStore store)
		{
			try
			{
				store.Shutdown(MCPSessionTerminationReason.ServerShutdown);
			}
			catch (Exception error)
			{
				MelsaVel.Notice($"Failed to shut down MCP sessions: {error.Message}");
			}
		}

		private static void RemoveRevocationObserver(MCPTokenStore store, Guid observerId)
		{
			try
			{
				store.RemoveRevocationObserver(observerId);
			}
			catch (Exception error)
			{
				MelsaVel.Notice($"Failed to remove MCP token revocation observer: {error.Message}");
			}
		}

		private static void DeleteBridgeToken(MCPTokenStore store, Guid bridgeId)
		{
			try
			{
				// The false argument is passed to Delete as given.
				store.Delete(bridgeId, false);
			}
			catch (Exception error)
			{
				MelsaVel.Notice($"Failed to delete MCP bridge token: {error.Message}");
			}
		}

		private static void DisposeIdentity(X509Certificate2 identity)
		{
			if (identity == null)
			{
				return;
			}

			try
			{
				identity.Dispose();
			}
			catch (Exception error)
			{
				MelsaVel.Notice($"Failed to release MCP TLS identity: {error.Message}");
			}
		}

		/// <summary>
		/// Ensures at most one local MelsaVel process hosts the MCP server. The first process
		/// to reach the server start owns the session-wide mutex; others stay idle (bridges keep
		/// discovering the hosting process) until they are stopped or restarted in settings.
		/// </summary>
		private bool TryAcquireHostMutex()
		{
			// Holding the mutex already counts as success, without another WaitOne.
			if (ownsHostMutex)
			{
				return true;
			}

			try
			{
				// The named mutex is opened or created once and reused; false means creation does
				// not take ownership.
				hostMutex ??= new Mutex(false, HostMutexName);
				try
				{
					// A zero timeout makes this a single non-blocking attempt.
					ownsHostMutex = hostMutex.WaitOne(0);
				}
				catch (AbandonedMutexException)
				{
					// A crashed host abandoned the lock; ownership is still acquired.
					ownsHostMutex = true;
				}
			}
			catch (Exception error)
			{
				MelsaVel.Notice($"Could not acquire the MCP server host lock: {error.Message}");
				// Errors creating or waiting on the mutex are logged and count as not owning it.
				ownsHostMutex = false;
			}

			if (!ownsHostMutex)
			{
				MelsaVel.Notice("MCP server is already hosted by another MelsaVel process");
			}

			return ownsHostMutex;
		}

		private void ReleaseHostMutex()
		{
			if (!ownsHostMutex)
			{
				return;
			}

			// Ownership is cleared and the epoch bumped before ReleaseMutex, so in-flight starts
			// turn stale even if the release throws. ReleaseMutex must run on the thread that
			// acquired the mutex; otherwise it throws and the error is logged.
			ownsHostMutex = false;
			hostEpoch++;
			try
			{
				hostMutex?.ReleaseMutex();
			}
			catch (Exception error)
			{
				MelsaVel.Notice($"Failed to release the MCP server host lock: {error.Message}");
			}
		}

		private void WriteServerInfoFile(ushort port, string tlsCertFingerprint)
		{
			// Only the process holding the mutex writes the file, so a blocked process never
			// overwrites the host's entry.
			if (!ownsHostMutex)
			{
				MelsaVel.Notice("Skipping MCP server info file: this process does not host the MCP server");
				return;
			}

			MCPSettings settings = MCPSettingsStore.Current;
			JsonObjectBuilder builder = new JsonObjectBuilder();
			builder.Add("port", JsonValue.Int(port));

			// The token is present only when a bridge token was generated for this start.
			if (internalBridgeToken != null)
			{
				builder.Add("token", JsonValue.String(internalBridgeToken));
			}

			// Other processes read the pid to tell a live host from a stale file; "tls" mirrors
			// AllowRemoteConnections.
			builder.Add("pid", JsonValue.Int(currentProcessId.Value));
			builder.Add("protocolVersion", JsonValue.String("2025-11-25"));
			builder.Add("tls", JsonValue.Bool(settings.AllowRemoteConnections));
			if (tlsCertFingerprint != null)
			{
				builder.Add("tlsCertFingerprint", JsonValue.String(tlsCertFingerprint));
			}

			string path = ResolveServerInfoFilePath();
			if (path == null)
			{
				MelsaVel.Notice("Failed to resolve MCP server info file URL");
				return;
			}

			try
			{
				byte[] data = builder.Build().Encode(true);
				// The file is placed first and its ACL replaced afterwards; any failure in either
				// step is logged, not thrown.
				WriteFileAtomically(path, data);
				RestrictToCurrentUser(path);
				MelsaVel.Notice($"Wrote MCP server info file at {path}");
			}
			catch (Exception error)
			{
				MelsaVel.Notice($"Failed to write MCP server info file: {error.Message}");
			}
		}

		/// <summary>
		/// Deletes the file only when its pid names a process that is gone or no longer a MelsaVel
		/// process; unreadable or malformed files and live hosts are left alone.
		/// </summary>
		private static void RemoveStaleServerInfoFileIfNeeded()
		{
			// Leaves alone files that are missing, unreadable, malformed, written by this process,
			// or whose pid is a live MelsaVel process.
			string path = ResolveServerInfoFilePath();
			if (path == null || !File.Exists(path))
			{
				return;
			}

			byte[] data = ReadServerInfoFile(path);
			if (data == null || !TryDecodeServerInfoPid(data, out int pid))
			{
				return;
			}

			if (pid == currentProcessId.Value)
			{
				return;
			}

			if (IsProcessRunning(pid))
			{
				return;
			}

			try
			{
				// A failed delete is ignored, and the notice below is logged in either case.
				File.Delete(path);
			}
			catch (Exception)
			{
				// Benign races are ignored.
			}

			MelsaVel.Notice($"Removed stale MCP server info from PID {pid}");
		}

		private void DeleteServerInfoFile()
		{
			string path = ResolveServerInfoFilePath();
			if (path == null || !File.Exists(path))
			{
				return;
			}

			// Without the mutex, only a file naming this process's pid is deleted. For example, a
			// blocked process stopping from settings leaves the real host's file untouched.
			if (!ownsHostMutex)
			{
				byte[] data = ReadServerInfoFile(path);
				if (data == null || !TryDecodeServerInfoPid(data, out int pid) || pid != currentProcessId.Value)
				{
					return;
				}
			}

			try
			{
				File.Delete(path);
				MelsaVel.Notice("Deleted MCP server info file");
			}
			catch (Exception error)
			{
				MelsaVel.Notice($"Failed to delete MCP server info file: {error.Message}");
			}
		}

		private static string ResolveServerInfoFilePath()
		{
			try
			{
				string dir = Path.Combine(Constants.HomePath, SupportDirectoryName);
				// Every path lookup creates the support directory, so even readers create it.
				Directory.CreateDirectory(dir);
				return Path.Combine(dir, ServerInfoFileName);
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Reads the discovery file bytes while allowing the writer to replace or delete it.
		/// Null when the file is missing or unreadable.
		/// </summary>
		private static byte[] ReadServerInfoFile(string path)
		{
			try
			{
				using FileStream stream = new FileStream(
					path,
					FileMode.Open,
					FileAccess.Read,
					FileShare.ReadWrite | FileShare.Delete);
				using MemoryStream buffer = new MemoryStream();
				stream.CopyTo(buffer);
				return buffer.ToArray();
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Accepts only a JSON object with an integer port, an integer pid within Int32 range, a
		/// string protocolVersion, a boolean tls, and optional string token and fingerprint, then
		/// returns the pid.
		/// </summary>
		private static bool TryDecodeServerInfoPid(byte[] data, out int pid)
		{
			pid = 0;
			JsonValue root;
			try
			{
				root = JsonValue.Parse(data);
			}
			catch (Exception)
			{
				return false;
			}
			if (root.Type != JsonValueType.Object)
			{
				return false;
			}

			// The fields the readers depend on must all be present and well-typed.
			JsonValue portValue = root["port"];
			// The cast to object makes this a plain reference null check.
			if ((object)portValue == null || portValue.IntValue == null)
			{
				return false;
			}

			long? rawPid = root["pid"]?.IntValue;
			// For example, a pid of 4294967296 exceeds int.MaxValue, so the file is rejected
			// rather than wrapped to a different pid.
			if (rawPid == null || rawPid.Value < int.MinValue || rawPid.Value > int.MaxValue)
			{
				return false;
			}
			if (root["protocolVersion"]?.StringValue == null
				|| ((object)root["tls"] == null || root["tls"].BoolValue == null))
			{
				return false;
			}
			if (!IsOptionalString(root["token"]) || !IsOptionalString(root["tlsCertFingerprint"]))
			{
				return false;
			}

			pid = (int)rawPid.Value;
			return true;
		}

		private static bool IsOptionalString(JsonValue value)
		{
			// Accepts an absent field, a JSON null, or a string. For example, "token": 5 rejects
			// the whole file.
			return value == null || value.IsNull || value.StringValue != null;
		}

		/// <summary>
		/// True if the process is alive and is a MelsaVel process, matched by its name.
		/// </summary>
		private static bool IsProcessRunning(int pid)
		{
			Process process;
			try
			{
				// GetProcessById throws ArgumentException when no process has that id.
				process = Process.GetProcessById(pid);
			}
			catch (ArgumentException)
			{
				// No such process.
				return false;
			}
			catch (InvalidOperationException)
			{
				// Exited between discovery and enumeration.
				return false;
			}

			using (process)
			{
				try
				{
					// When HasExited cannot be read, the check falls through to the name
					// comparison.
					if (process.HasExited)
					{
						return false;
					}
				}
				catch (Win32Exception)
				{
					// Access-restricted host process; identity cannot be checked beyond the name.
				}
				catch (InvalidOperationException)
				{
					// The exit status is not available; fall back to the name check.
				}
				catch (NotSupportedException)
				{
					// Exit status is unavailable for this process.
				}

				try
				{
					// Matching ignores case, so a process named "melsavel" also counts as a host.
					return string.Equals(process.ProcessName, HostProcessName, StringComparison.OrdinalIgnoreCase);
				}
				catch (InvalidOperationException)
				{
					return false;
				}
				catch (NotSupportedException)
				{
					return false;
				}
			}
		}

		/// <summary>
		/// Writes the data to a unique sibling of the target, flushes it to disk, then atomically
		/// installs it, so readers never observe a partial file or one that persists only in cache.
		/// </summary>
		private static void WriteFileAtomically(string path, byte[] data)
		{
			// A random suffix in the same directory means concurrent writers never share a
			// temporary file.
			string temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
			try
			{
				// CreateNew fails rather than overwrite an existing file. WriteThrough and
				// Flush(true) push the bytes to disk before the file is installed.
				using (FileStream stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
				{
					stream.Write(data, 0, data.Length);
					stream.Flush(flushToDisk: true);
				}

				// Replace an existing file in place, or move the new file there.
				if (File.Exists(path))
				{
					// Replace is called with no backup file and with metadata errors ignored.
					File.Replace(temporaryPath, path, null, true);
				}
				else
				{
					File.Move(temporaryPath, path);
				}
			}
			finally
			{
				// Removes the temporary file only when the move or replace did not consume it, for
				// example after an exception.
				try
				{
					if (File.Exists(temporaryPath))
					{
						File.Delete(temporaryPath);
					}
				}
				catch
				{
					// Best-effort cleanup of an incomplete temporary file.
				}
			}
		}

		/// <summary>
		/// Restricts the file to the current Windows user, replacing inherited ACL entries the way
		/// chmod 600 does on POSIX while keeping full control for the owner.
		/// </summary>
		private static void RestrictToCurrentUser(string path)
		{
			using WindowsIdentity identity = WindowsIdentity.GetCurrent();
			// Without a user SID the ACL is left unchanged.
			SecurityIdentifier userSid = identity.User;
			if (userSid == null)
			{
				return;
			}

			FileSecurity security = new FileSecurity();
			// Blocks inheritance and discards the inherited rules, so the single owner rule below
			// is the only entry.
			security.SetAccessRuleProtection(true, false);
			security.AddAccessRule(
				new FileSystemAccessRule(
					userSid,
					FileSystemRights.FullControl,
					AccessControlType.Allow));
			// Applies the new security descriptor to the file, replacing its previous DACL.
			new FileInfo(path).SetAccessControl(security);
		}

		private static int ReadCurrentProcessId()
		{
			using Process process = Process.GetCurrentProcess();
			// The Process object is disposed after reading the id, which is kept in the Lazy
			// field.
			return process.Id;
		}

		/// <summary>
		/// Holds the resources detached by StopOnShutdown and releases them in the same order as
		/// TeardownAsync. The observer and bridge token are handled only when a token store was
		/// captured.
		/// </summary>
		private sealed class ShutdownTeardown
		{
			private readonly MCPHttpServerTransport transport;
			private readonly MCPSessionStore sessionStore;
			private readonly MCPTokenStore tokenStore;
			private readonly Guid? revocationObserverId;
			private readonly Guid? bridgeTokenId;
			private readonly X509Certificate2 identity;

			public ShutdownTeardown(
				MCPHttpServerTransport transport,
				MCPSessionStore sessionStore,
				MCPTokenStore tokenStore,
				Guid? revocationObserverId,
				Guid? bridgeTokenId,
				X509Certificate2 identity)
			{
				this.transport = transport;
				this.sessionStore = sessionStore;
				this.tokenStore = tokenStore;
				this.revocationObserverId = revocationObserverId;
				this.bridgeTokenId = bridgeTokenId;
				this.identity = identity;
			}

			public async Task RunAsync()
			{
				if (transport != null)
				{
					await StopTransportAsync(transport).ConfigureAwait(false);
				}

				if (sessionStore != null)
				{
					ShutdownSessionStore(sessionStore);
				}

				DisposeIdentity(identity);

				if (tokenStore != null)
				{
					if (revocationObserverId.HasValue)
					{
						RemoveRevocationObserver(tokenStore, revocationObserverId.GetValueOrDefault());
					}
					if (bridgeTokenId.HasValue)
					{
						DeleteBridgeToken(tokenStore, bridgeTokenId.GetValueOrDefault());
					}
				}
			}
		}

		/// <summary>
		/// Adapts the transport to IMCPProgressSink so the dispatcher can push notifications to a
		/// session without holding the transport directly.
		/// </summary>
		private sealed class TransportProgressSink : IMCPProgressSink
		{
			private readonly MCPHttpServerTransport transport;

			public TransportProgressSink(MCPHttpServerTransport transport)
			{
				this.transport = transport;
			}

			public Task SendNotificationAsync(JsonRpcNotification notification, MCPSessionId sessionId)
			{
				return transport.SendNotificationAsync(notification, sessionId);
			}
		}
	}
}
