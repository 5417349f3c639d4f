/*
 * Bind target, either loopback or any interface, and the server states Stopped, Starting, Running
 * and Failed.
 */
using System.Collections.Concurrent;
using System.Windows;
using MelsaVel.Source.MCP.Wire;
using System.IO.Pipes;

namespace MelsaVel.Source.MCP
{
    public enum MCPBindAddress
    {
        Loopback,
        AnyInterface
    }

    public enum MCPServerStateKind
    {
        Stopped,
        Starting,
        Running,
        Failed
    }
}
