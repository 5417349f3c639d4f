using System;

namespace MelsaVel.Source.MCP;

/// <summary>Per-message routing and transport metadata for one inbound JSON-RPC message.</summary>
public sealed class MCPInboundContext
{
    /// <summary>Creates a new inbound context instance.</summary>
    public MCPInboundContext(
        MCPSessionId sessionId,
        MCPPrincipal principal,
        MCPClientAddress clientAddress,
        DateTime receivedAt,
        string mcpProtocolVersion)
    {
        // Values are stored as given with no null checks, so every property reflects exactly what
        // the caller passed, including null protocol versions.
        SessionId = sessionId;
        Principal = principal;
        ClientAddress = clientAddress;
        ReceivedAt = receivedAt;
        McpProtocolVersion = mcpProtocolVersion;
    }

    public MCPSessionId SessionId { get; }

    public MCPPrincipal Principal { get; }

    public MCPClientAddress ClientAddress { get; }

    /// <summary>
    /// Stamped by the caller when the message arrived; this class never reads the clock.
    /// </summary>
    public DateTime ReceivedAt { get; }

    public string McpProtocolVersion { get; }
}
