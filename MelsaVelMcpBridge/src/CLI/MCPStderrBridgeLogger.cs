using System;

namespace MelsaVel.Source.MCP.CLI
{
    /// <summary>
    /// Writes the bridge's log lines to stderr, since stdout carries the JSON-RPC stream.
    /// </summary>
    public sealed class MCPStderrBridgeLogger : IMCPBridgeLogger
    {
        private readonly object gate = new object();

        public void Log(MCPBridgeLogLevel level, string message)
        {
            lock (gate)
            {
                Console.Error.WriteLine("[melsavel-mcp] " + level + ": " + message);
                Console.Error.Flush();
            }
        }
    }
}
