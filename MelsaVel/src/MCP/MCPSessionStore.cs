using System;
using MelsaVel.Source.MCP.Wire;

namespace MelsaVel.Source.MCP
{
    /// <summary>Captured identity for a server-side session populated during the
    /// <c>initialize</c> handshake.</summary>
    public sealed class MCPClientInfo : IEquatable<MCPClientInfo>
    {
        /// <summary>
        /// Name is required; a null Version is kept and only equals another null Version.
        /// </summary>
        public MCPClientInfo(string name, string version = null)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Version = version;
        }

        public string Name { get; }
        public string Version { get; }

        public bool Equals(MCPClientInfo other)
        {
            if (other is null) return false;
            return string.Equals(Name, other.Name, StringComparison.Ordinal) &&
                   string.Equals(Version, other.Version, StringComparison.Ordinal);
        }

        public override bool Equals(object obj) => Equals(obj as MCPClientInfo);

        /// <summary>
        /// Matches Equals: ordinal hashes, and a null Version adds nothing.
        /// </summary>
        public override int GetHashCode() =>
            StringComparer.Ordinal.GetHashCode(Name) * 31 +
            (Version == null ? 0 : StringComparer.Ordinal.GetHashCode(Version));

        public static bool operator ==(MCPClientInfo left, MCPClientInfo right)
        {
            if (ReferenceEquals(left, right)) return true;
            return left is not null && left.Equals(right);
        }

        public static bool operator !=(MCPClientInfo left, MCPClientInfo right) => !(left == right);
    }

    /// <summary>Point-in-time view of a session, for listings and diagnostics.</summary>
    public sealed class MCPSessionSnapshot
    {
        /// <summary>
        /// No arguments are checked; ClientInfo, the token fields and ClientAddress may all be
        /// null.
        /// </summary>
        public MCPSessionSnapshot(
            MCPSessionId id,
            DateTime createdAt,
            DateTime lastActivityAt,
            MCPSessionState state,
            MCPClientInfo clientInfo,
            string tokenName = null,
            string tokenPrefix = null,
            string clientAddress = null)
        {
            Id = id;
            CreatedAt = createdAt;
            LastActivityAt = lastActivityAt;
            State = state;
            ClientInfo = clientInfo;
            TokenName = tokenName;
            TokenPrefix = tokenPrefix;
            ClientAddress = clientAddress;
        }

        /// <summary>Unique session identifier.</summary>
        public MCPSessionId Id { get; }
        /// <summary>Instant the session was created.</summary>
        public DateTime CreatedAt { get; }
        /// <summary>Instant of the last recorded activity.</summary>
        public DateTime LastActivityAt { get; }
        /// <summary>Initializing / Ready / Terminated.</summary>
        public MCPSessionState State { get; }
        /// <summary>Captured during initialize (null before), identifying the MCP client.</summary>
        public MCPClientInfo ClientInfo { get; }

        /// <summary>Display name of the bearer token behind this session.</summary>
        public string TokenName { get; }

        /// <summary>Prefix of the bearer token behind this session.</summary>
        public string TokenPrefix { get; }

        /// <summary>Address of the TCP peer the session was authenticated from.</summary>
        public string ClientAddress { get; }
    }

    /// <summary>
    /// Thrown when a session state transition would be illegal. A transition
    /// thrown here leaves the session state unchanged.
    /// </summary>
    public sealed class MCPSessionTransitionError : Exception
    {
        internal MCPSessionTransitionError(MCPSessionState from, MCPSessionState to)
            : base(Describe(from, to))
        {
            From = from;
            To = to;
        }

        /// <summary>State the illegal transition started from.</summary>
        public MCPSessionState From { get; }
        /// <summary>State the illegal transition targeted.</summary>
        public MCPSessionState To { get; }

        private static string Describe(MCPSessionState from, MCPSessionState to) =>
            "illegalTransition(from: " + from + ", to: " + to + ")";
    }

    /// <summary>
    /// Lifecycle for a single MCP session. Pure logic — no I/O, no threads.
    /// Transitions are monotonic: Initializing → Ready → Terminated. Terminated
    /// is absorbing; every exit goes through it.
    /// </summary>
    public sealed class MCPSession
    {
        /// <summary>
        /// One lock guards every mutable field below, so Snapshot reads them all consistently.
        /// </summary>
        private readonly object gate = new object();

        // Guarded by gate.
        private DateTime lastActivityAt;
        private MCPSessionState state;
        private MCPClientInfo clientInfo;
        private string negotiatedProtocolVersion;
        private JsonValue clientCapabilities;
        private Guid? principalTokenId;
        private string principalTokenName;
        private string principalTokenPrefix;
        private string clientAddress;

        /// <param name="id">Pin a deterministic ID. <c>null</c> generates a fresh one.</param>
        /// <param name="now">Pin a deterministic creation time. <c>null</c> uses <c>DateTime.UtcNow</c>.</param>
        public MCPSession(MCPSessionId id = null, DateTime? now = null)
        {
            // CreatedAt is fixed here; when now is pinned, lastActivityAt starts equal to it.
            Id = id ?? MCPSessionId.Generate();
            CreatedAt = now ?? DateTime.UtcNow;
            lastActivityAt = CreatedAt;
            state = MCPSessionState.Initializing;
        }

        /// <summary>Session identifier. Immutable.</summary>
        public MCPSessionId Id { get; }
        /// <summary>Instant the session was created. Immutable.</summary>
        public DateTime CreatedAt { get; }

        /// <summary>Instant of the most recent recorded activity; guarded by gate.</summary>
        public DateTime LastActivityAt { get { lock (gate) return lastActivityAt; } }
        /// <summary>Current state; guarded by gate.</summary>
        public MCPSessionState State { get { lock (gate) return state; } }
        /// <summary>Client identity from initialize; null until recorded. Guarded by gate.</summary>
        public MCPClientInfo ClientInfo { get { lock (gate) return clientInfo; } }
        /// <summary>Negotiated protocol version; null until initialize resolves it. Guarded by gate.</summary>
        public string NegotiatedProtocolVersion { get { lock (gate) return negotiatedProtocolVersion; } }
        /// <summary>Raw client capabilities object from initialize; null until recorded. Guarded by gate.</summary>
        public JsonValue ClientCapabilities { get { lock (gate) return clientCapabilities; } }
        /// <summary>Token ID behind this session. Guarded by gate.</summary>
        public Guid? PrincipalTokenId { get { lock (gate) return principalTokenId; } }
        /// <summary>Display name of the bearer token. Guarded by gate.</summary>
        public string PrincipalTokenName { get { lock (gate) return principalTokenName; } }
        /// <summary>Token prefix, for coarse audit attribution. Guarded by gate.</summary>
        public string PrincipalTokenPrefix { get { lock (gate) return principalTokenPrefix; } }
        /// <summary>Client's TCP address, for coarse audit attribution. Guarded by gate.</summary>
        public string ClientAddress { get { lock (gate) return clientAddress; } }

        /// <summary>
        /// Records activity at <paramref name="now"/>, setting
        /// <see cref="LastActivityAt"/>. No-op on a terminated session.
        /// </summary>
        /// <param name="now">Pin a deterministic activity time. <c>null</c> uses <c>DateTime.UtcNow</c>.</param>
        public void Touch(DateTime? now = null)
        {
            DateTime stamp = now ?? DateTime.UtcNow;
            lock (gate)
            {
                // Activity after termination is ignored, so LastActivityAt stays at the last live
                // activity.
                if (state.IsTerminated) return;
                // There is no monotonic check; an earlier pinned time can move LastActivityAt
                // backwards.
                lastActivityAt = stamp;
            }
        }

        /// <summary>
        /// Binds the bearer-token identity and client address that authenticated
        /// this session, for coarse audit attribution. Allowed at any
        /// non-terminated state.
        /// </summary>
        public void BindPrincipal(Guid? tokenId, string tokenName, string tokenPrefix, string clientAddress)
        {
            lock (gate)
            {
                // A terminated session keeps whatever principal it had, and a late bind is
                // silently dropped.
                if (state.IsTerminated) return;
                principalTokenId = tokenId;
                principalTokenName = tokenName;
                principalTokenPrefix = tokenPrefix;
                this.clientAddress = clientAddress;
            }
        }

        /// <summary>
        /// Records the client identity, negotiated protocol version, and raw
        /// client capabilities from an initialize request.
        /// </summary>
        public void RecordInitialize(MCPClientInfo clientInfo, string protocolVersion, JsonValue capabilities)
        {
            // There is no state check, unlike the other mutators: calling it again or after
            // termination overwrites the earlier values.
            lock (gate)
            {
                this.clientInfo = clientInfo;
                negotiatedProtocolVersion = protocolVersion;
                clientCapabilities = capabilities;
            }
        }

        /// <summary>
        /// Completes the initialize handshake: Initializing → Ready.
        /// <list type="bullet">
        /// <item>Terminated → throws <see cref="MCPSessionTransitionError"/> (terminated is absorbing).</item>
        /// <item>Ready → throws <see cref="MCPSessionTransitionError"/> (no re-initialize — reconnect is a
        /// fresh session). On the exception the state stays Ready.</item>
        /// </list>
        /// </summary>
        public void TransitionToReady()
        {
            lock (gate)
            {
                // Only Initializing may advance; Ready or Terminated throw before assignment, so
                // the state is unchanged on error.
                if (state.Kind != MCPSessionStateKind.Initializing)
                {
                    throw new MCPSessionTransitionError(state, MCPSessionState.Ready);
                }
                state = MCPSessionState.Ready;
            }
        }

        /// <summary>
        /// Terminates the session with <paramref name="reason"/> — idempotent: no
        /// effect once terminated, even with a different reason.
        /// </summary>
        public void Terminate(MCPSessionTerminationReason reason)
        {
            lock (gate)
            {
                // The first reason wins; later calls cannot replace it.
                if (state.IsTerminated) return;
                state = MCPSessionState.Terminated(reason);
            }
        }

        /// <summary>Immutable point-in-time view of this session.</summary>
        public MCPSessionSnapshot Snapshot()
        {
            lock (gate)
            {
                // Principal token ID, protocol version and capabilities are left out of the
                // snapshot.
                return new MCPSessionSnapshot(Id, CreatedAt, lastActivityAt, state, clientInfo,
                    principalTokenName, principalTokenPrefix, clientAddress);
            }
        }
    }
}
