/*
 * Logging seam that takes a level and a message; the levels run Debug through Error with values 0
 * to 3.
 */
using System.Collections.Concurrent;

namespace MelsaVel.Source.MCP
{
    public interface IMCPBridgeLogger
    {
        void Log(MCPBridgeLogLevel level, string message);
    }

    public enum MCPBridgeLogLevel
    {
        Debug,
        Info,
        Warning,
        Error
    }
}
