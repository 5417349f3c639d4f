using System;

namespace MelsaVel.Source.MCP
{
    /// <summary>Identifiers for session termination reasons.</summary>
    public static class MCPSessionTerminationReasonExtensions
    {
        /// <summary>Maps a reason to its identifier (<c>client_requested</c>,
        /// <c>idle_timeout</c>, <c>capacity_evicted</c>, <c>server_shutdown</c>, <c>token_revoked</c>).</summary>
        public static string Description(this MCPSessionTerminationReason r)
        {
            switch (r)
            {
                case MCPSessionTerminationReason.ClientRequested: return "client_requested";
                case MCPSessionTerminationReason.IdleTimeout: return "idle_timeout";
                case MCPSessionTerminationReason.CapacityEvicted: return "capacity_evicted";
                case MCPSessionTerminationReason.ServerShutdown: return "server_shutdown";
                case MCPSessionTerminationReason.TokenRevoked: return "token_revoked";
                // Values outside the named members fall back to the enum's own name or number, so
                // this never throws.
                default: return r.ToString();
            }
        }
    }

    /// <summary>Value-equatable session state — a kind plus, for
    /// <see cref="MCPSessionStateKind.Terminated"/>, a reason.</summary>
    public sealed class MCPSessionState : IEquatable<MCPSessionState>
    {
        private MCPSessionState(MCPSessionStateKind kind, MCPSessionTerminationReason? reason)
        {
            Kind = kind;
            Reason = reason;
        }

        /// <summary>
        /// Cached instances indexed by the numeric enum value; the entries must stay in declaration
        /// order, with ClientRequested at 0.
        /// </summary>
        private static readonly MCPSessionState[] TerminatedStates =
        {
            new MCPSessionState(MCPSessionStateKind.Terminated, MCPSessionTerminationReason.ClientRequested),
            new MCPSessionState(MCPSessionStateKind.Terminated, MCPSessionTerminationReason.IdleTimeout),
            new MCPSessionState(MCPSessionStateKind.Terminated, MCPSessionTerminationReason.CapacityEvicted),
            new MCPSessionState(MCPSessionStateKind.Terminated, MCPSessionTerminationReason.ServerShutdown),
            new MCPSessionState(MCPSessionStateKind.Terminated, MCPSessionTerminationReason.TokenRevoked),
        };

        /// <summary>The handshake has not completed yet.</summary>
        public static MCPSessionState Initializing { get; } =
            new MCPSessionState(MCPSessionStateKind.Initializing, null);
        /// <summary>The session is open for requests and responses.</summary>
        public static MCPSessionState Ready { get; } =
            new MCPSessionState(MCPSessionStateKind.Ready, null);
        /// <summary>Absorbing state once reached — never returns to Ready.</summary>
        public static MCPSessionState Terminated(MCPSessionTerminationReason reason)
        {
            int idx = (int)reason;
            // An out-of-range reason gets a fresh instance, which still equals any other with the
            // same kind and reason.
            return idx >= 0 && idx < TerminatedStates.Length
                ? TerminatedStates[idx]
                : new MCPSessionState(MCPSessionStateKind.Terminated, reason);
        }

        /// <summary>Which of initializing / ready / terminated.</summary>
        public MCPSessionStateKind Kind { get; }
        /// <summary>Termination reason when <see cref="Kind"/> is <see cref="MCPSessionStateKind.Terminated"/>, else null.</summary>
        public MCPSessionTerminationReason? Reason { get; }
        /// <summary>True when this state is the absorbing terminated state.</summary>
        public bool IsTerminated => Kind == MCPSessionStateKind.Terminated;

        /// <inheritdoc/>
        public bool Equals(MCPSessionState other)
        {
            if (other is null) return false;
            return Kind == other.Kind && Reason == other.Reason;
        }

        /// <inheritdoc/>
        public override bool Equals(object obj) => Equals(obj as MCPSessionState);

        /// <inheritdoc/>
        public override int GetHashCode() => ((int)Kind) * 397 ^ (Reason.HasValue ? (int)Reason.Value + 1 : 0);

        /// <inheritdoc/>
        public override string ToString()
        {
            switch (Kind)
            {
                case MCPSessionStateKind.Initializing: return "initializing";
                case MCPSessionStateKind.Ready: return "ready";
                default: return "terminated(reason: " + (Reason.HasValue ? Reason.Value.Description() : string.Empty) + ")";
            }
        }

        public static bool operator ==(MCPSessionState left, MCPSessionState right)
        {
            if (ReferenceEquals(left, right)) return true;
            return left is not null && left.Equals(right);
        }

        public static bool operator !=(MCPSessionState left, MCPSessionState right) => !(left == right);
    }

    /// <summary>Opaque per-session identifier (the <c>Mcp-Session-Id</c> header form).</summary>
    public sealed class MCPSessionId : IEquatable<MCPSessionId>
    {
        /// <summary>Wraps an existing raw identifier value. Throws
        /// <see cref="ArgumentNullException"/> when <paramref name="rawValue"/> is null.</summary>
        public MCPSessionId(string rawValue)
        {
            RawValue = rawValue ?? throw new ArgumentNullException(nameof(rawValue));
        }

        /// <summary>The raw identifier string.</summary>
        public string RawValue { get; }

        /// <summary>Generates a fresh identifier.</summary>
        public static MCPSessionId Generate()
        {
            return new MCPSessionId(MCPUuid.NewString());
        }

        /// <inheritdoc/>
        public bool Equals(MCPSessionId other)
        {
            if (other is null) return false;
            // Ordinal so IDs differing only in case or culture rules stay distinct sessions.
            return ReferenceEquals(this, other) ||
                   string.Equals(RawValue, other.RawValue, StringComparison.Ordinal);
        }

        /// <inheritdoc/>
        public override bool Equals(object obj) => Equals(obj as MCPSessionId);

        /// <inheritdoc/>
        public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(RawValue);

        /// <inheritdoc/>
        public override string ToString() => RawValue;

        public static bool operator ==(MCPSessionId left, MCPSessionId right)
        {
            if (ReferenceEquals(left, right)) return true;
            return left is not null && left.Equals(right);
        }

        public static bool operator !=(MCPSessionId left, MCPSessionId right) => !(left == right);
    }

    /// <summary>Lifecycle knobs for the in-memory session store and its cleanup cadence.
    /// See <see cref="MCPSessionPolicy.Standard"/> for the production values.</summary>
    public sealed class MCPSessionPolicy : IEquatable<MCPSessionPolicy>
    {
        /// <summary>
        /// Standard: 30 minutes of idleness, 16 concurrent sessions, and a sweep every 60 seconds.
        /// </summary>
        public static MCPSessionPolicy Standard { get; } = new MCPSessionPolicy(idleTimeout: 1800, maxSessions: 16, cleanupInterval: 60);

        /// <summary>
        /// Values are stored unchecked; zero, negative or NaN are accepted here.
        /// </summary>
        public MCPSessionPolicy(double idleTimeout, int maxSessions, double cleanupInterval)
        {
            IdleTimeout = idleTimeout;
            MaxSessions = maxSessions;
            CleanupInterval = cleanupInterval;
        }

        /// <summary>Seconds a session may sit with no activity.</summary>
        public double IdleTimeout { get; }

        /// <summary>Maximum number of concurrent sessions.</summary>
        public int MaxSessions { get; }

        /// <summary>Seconds between idle-sweep ticks.</summary>
        public double CleanupInterval { get; }

        /// <inheritdoc/>
        public bool Equals(MCPSessionPolicy other)
        {
            if (other is null) return false;
            // double.Equals treats NaN as equal to NaN, so a NaN policy still equals itself and
            // stays usable as a key.
            return IdleTimeout.Equals(other.IdleTimeout)
                   && MaxSessions == other.MaxSessions
                   && CleanupInterval.Equals(other.CleanupInterval);
        }

        /// <inheritdoc/>
        public override bool Equals(object obj) => Equals(obj as MCPSessionPolicy);

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            int hash = 17;
            hash = hash * 31 + IdleTimeout.GetHashCode();
            hash = hash * 31 + MaxSessions;
            hash = hash * 31 + CleanupInterval.GetHashCode();
            return hash;
        }
    }

    /// <summary>Typed failures from read paths on the session stores. Carries
    /// no identifying payload beyond what the caller already supplied.</summary>
    public sealed class MCPSessionStoreError : Exception
    {
        /// <summary>The three failure classes: capacity, session lookup, and store-closed.</summary>
        public enum ErrorKind
        {
            /// <summary>Maximum-session ceiling reached.</summary>
            CapacityExceeded,
            /// <summary>No live session matches the supplied identifier.</summary>
            SessionNotFound,
            /// <summary>The store has been shut down.</summary>
            StoreClosed,
        }

        /// <summary>
        /// Limit defaults to 0 and SessionId to null for the kinds that do not use them.
        /// </summary>
        internal MCPSessionStoreError(ErrorKind kind, int limit = 0, MCPSessionId sessionId = null)
            : base(Describe(kind, limit, sessionId))
        {
            Kind = kind;
            Limit = limit;
            SessionId = sessionId;
        }

        /// <summary>Which failure class occurred.</summary>
        public ErrorKind Kind { get; }
        /// <summary>The capacity ceiling; meaningful only for <see cref="ErrorKind.CapacityExceeded"/>.</summary>
        public int Limit { get; }
        /// <summary>The session identifier involved; meaningful only for
        /// <see cref="ErrorKind.SessionNotFound"/>.</summary>
        public MCPSessionId SessionId { get; }

        private static string Describe(ErrorKind kind, int limit, MCPSessionId sessionId)
        {
            switch (kind)
            {
                case ErrorKind.CapacityExceeded: return "capacityExceeded(limit: " + limit + ")";
                case ErrorKind.StoreClosed: return "sessionStoreClosed";
                // Every kind not listed above falls here, including any future ones, and a missing
                // id prints as empty parentheses.
                default: return "sessionNotFound(" + (sessionId?.RawValue ?? string.Empty) + ")";
            }
        }
    }
}
