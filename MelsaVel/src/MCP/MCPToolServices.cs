using System;
using MelsaVel.Source.MCP.Wire;

namespace MelsaVel.Source.MCP;

/// <summary>
/// Both services are required; a null argument throws at construction.
/// </summary>
public sealed class MCPToolServices
{
    public MCPToolServices(MCPConnectionBridge connectionBridge, MCPAuthPolicy authPolicy)
    {
        ConnectionBridge = connectionBridge ?? throw new ArgumentNullException(nameof(connectionBridge));
        AuthPolicy = authPolicy ?? throw new ArgumentNullException(nameof(authPolicy));
    }
    public MCPConnectionBridge ConnectionBridge { get; }
    public MCPAuthPolicy AuthPolicy { get; }
}
