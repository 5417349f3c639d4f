/*
 * Session lifecycle enums: the state from Initializing through Ready to Terminated, the two event
 * kinds, and five reasons a session can end.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using MelsaVel.Source.MCP.Wire;

namespace MelsaVel.Source.MCP
{
    public enum MCPSessionStateKind
    {
        Initializing,
        Ready,
        Terminated
    }

    public enum MCPSessionEventKind
    {
        Created,
        Terminated
    }

    public enum MCPSessionTerminationReason
    {
        ClientRequested,
        IdleTimeout,
        CapacityEvicted,
        ServerShutdown,
        TokenRevoked
    }
}
