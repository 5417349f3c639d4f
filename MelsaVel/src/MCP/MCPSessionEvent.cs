using System;

namespace MelsaVel.Source.MCP
{
    /// <summary>Lifecycle events emitted by a session store.</summary>
    public sealed class MCPSessionEvent
    {
        /// <summary>
        /// Private so Reason is set only by Terminated; a Created event always has a null Reason.
        /// </summary>
        private MCPSessionEvent(MCPSessionEventKind kind, MCPSessionId sessionId, MCPSessionTerminationReason? reason)
        {
            Kind = kind;
            SessionId = sessionId;
            Reason = reason;
        }

        /// <summary>Builds a creation event for a new session.</summary>
        public static MCPSessionEvent Created(MCPSessionId id)
        {
            // Both factories reject a null id, so ToString can read SessionId.RawValue without a
            // null check.
            if (id is null) throw new ArgumentNullException(nameof(id));
            return new MCPSessionEvent(MCPSessionEventKind.Created, id, null);
        }

        /// <summary>Builds a termination event for a closed session.</summary>
        public static MCPSessionEvent Terminated(MCPSessionId id, MCPSessionTerminationReason reason)
        {
            if (id is null) throw new ArgumentNullException(nameof(id));
            return new MCPSessionEvent(MCPSessionEventKind.Terminated, id, reason);
        }

        /// <summary>Whether the session was just created or just terminated.</summary>
        public MCPSessionEventKind Kind { get; }
        /// <summary>The affected session.</summary>
        public MCPSessionId SessionId { get; }
        /// <summary>Termination reason; null for <see cref="MCPSessionEventKind.Created"/> events.</summary>
        public MCPSessionTerminationReason? Reason { get; }

        /// <inheritdoc/>
        public override string ToString()
        {
            return Kind == MCPSessionEventKind.Created
                ? "created(" + SessionId.RawValue + ")"
                : "terminated(" + SessionId.RawValue + ", reason: " + (Reason.HasValue ? Reason.Value.Description() : string.Empty) + ")";
        }
    }
}
