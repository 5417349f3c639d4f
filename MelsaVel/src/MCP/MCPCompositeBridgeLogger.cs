using System.Collections.Generic;

namespace MelsaVel.Source.MCP
{
    /// <summary>
    /// Fans out each line to several bridge loggers.
    /// Exceptions thrown by individual loggers are deliberately left to propagate.
    /// </summary>
    public sealed class MCPCompositeBridgeLogger : IMCPBridgeLogger
    {
        private readonly IMCPBridgeLogger[] loggers;

        /// <summary>
        /// Copies the sequence once, so later changes to the source do not affect fan-out. A null
        /// argument throws.
        /// </summary>
        public MCPCompositeBridgeLogger(IEnumerable<IMCPBridgeLogger> loggers)
        {
            this.loggers = new List<IMCPBridgeLogger>(loggers).ToArray();
        }

        public void Log(MCPBridgeLogLevel level, string message)
        {
            // Loggers run in order; an exception from one stops the later ones for that line.
            for (int i = 0; i < loggers.Length; i++)
            {
                loggers[i].Log(level, message);
            }
        }
    }
}
