using System;
using System.Globalization;

namespace MelsaVel.Source.MCP
{
    /// <summary>
    /// The lifecycle state of the MCP server as the app shows it. Port is set only for Running,
    /// Reason only for Failed.
    /// </summary>
    public sealed class MCPServerState : IEquatable<MCPServerState>
    {
        /// <summary>
        /// Stopped and Starting are shared instances, but Equals compares by value, so a separately
        /// built equal state still matches.
        /// </summary>
        public static MCPServerState Stopped { get; } = new MCPServerState(MCPServerStateKind.Stopped, 0, null);

        public static MCPServerState Starting { get; } = new MCPServerState(MCPServerStateKind.Starting, 0, null);

        public static MCPServerState Running(ushort port)
        {
            return new MCPServerState(MCPServerStateKind.Running, port, null);
        }

        public static MCPServerState Failed(string reason)
        {
            // A null reason is stored as empty, so a Failed state never has a null Reason.
            return new MCPServerState(MCPServerStateKind.Failed, 0, reason ?? string.Empty);
        }

        private MCPServerState(MCPServerStateKind kind, ushort port, string reason)
        {
            Kind = kind;
            Port = port;
            Reason = reason;
        }

        public MCPServerStateKind Kind { get; }

        public ushort Port { get; }

        public string Reason { get; }

        public bool Equals(MCPServerState other)
        {
            if (other is null) return false;
            // Ordinal, to match the ordinal hash below, because equal states must hash alike.
            return Kind == other.Kind && Port == other.Port && string.Equals(Reason, other.Reason, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as MCPServerState);
        }

        public override int GetHashCode()
        {
            // A null Reason (Stopped, Starting, Running) adds 0; int overflow wraps here because
            // C# arithmetic is unchecked by default.
            return (((int)Kind * 397) ^ Port) * 397 ^ (Reason == null ? 0 : StringComparer.Ordinal.GetHashCode(Reason));
        }

        public override string ToString()
        {
            switch (Kind)
            {
                case MCPServerStateKind.Running:
                    return "running(port: " + Port.ToString(CultureInfo.InvariantCulture) + ")";
                case MCPServerStateKind.Failed:
                    return "failed(reason: \"" + Reason + "\")";
                case MCPServerStateKind.Starting:
                    return "starting";
                default:
                    return "stopped";
            }
        }
    }
}
