using System;

namespace MelsaVel.Source.MCP
{
    /// <summary>
    /// The MCP server's settings as the Preferences MCP tab edits them.
    /// </summary>
    public sealed class MCPSettings
    {
        public MCPSettings(bool enabled, MCPServerPortMode portMode, int requestedPort, bool allowRemoteConnections, bool enableQueryApproval, bool autoGenerateMelsaVelMCPAccessToken)
        {
            Enabled = enabled;
            PortMode = portMode;
            Port = (ushort)Math.Min(Math.Max(requestedPort, 0), ushort.MaxValue);
            AllowRemoteConnections = allowRemoteConnections;
            EnableQueryApproval = enableQueryApproval;
            AutoGenerateMelsaVelMCPAccessToken = autoGenerateMelsaVelMCPAccessToken;
        }

        public bool Enabled { get; }

        public MCPServerPortMode PortMode { get; }

        /// <summary>The port the user set.</summary>
        public ushort Port { get; }

        /// <summary>
        /// The port the server asks for: the set port in Fixed mode; 0 in Automatic mode, which
        /// the server manager turns into its default port or the next free one.
        /// </summary>
        public ushort RequestedPort => PortMode == MCPServerPortMode.Fixed ? Port : (ushort)0;

        public bool AllowRemoteConnections { get; }

        public bool EnableQueryApproval { get; }

        public bool AutoGenerateMelsaVelMCPAccessToken { get; }
    }
}
