using System;
using System.Globalization;

namespace MelsaVel.Source.MCP
{
    /// <summary>
    /// Represents the current state of the MCP HTTP server.
    /// </summary>
    public sealed class MCPHttpServerState : IEquatable<MCPHttpServerState>
    {
        /// <summary>
        /// State before the server has been started.
        /// </summary>
        public static MCPHttpServerState Idle { get; } = new MCPHttpServerState(
            kind: MCPHttpServerStateKind.Idle,
            port: 0,
            reason: null);

        /// <summary>
        /// Server is currently starting.
        /// </summary>
        public static MCPHttpServerState Starting { get; } = new MCPHttpServerState(
            kind: MCPHttpServerStateKind.Starting,
            port: 0,
            reason: null);

        /// <summary>
        /// Creates a Running state with the given port.
        /// </summary>
        /// <param name="port">The port the server is listening on.</param>
        /// <returns>A Running state instance.</returns>
        public static MCPHttpServerState Running(ushort port)
        {
            // Each call makes a new instance, so two Running(8080) results are different objects.
            // They still compare equal through == and Equals.
            return new MCPHttpServerState(
                kind: MCPHttpServerStateKind.Running,
                port: port,
                reason: null);
        }

        /// <summary>
        /// Server has been stopped.
        /// </summary>
        public static MCPHttpServerState Stopped { get; } = new MCPHttpServerState(
            kind: MCPHttpServerStateKind.Stopped,
            port: 0,
            reason: null);

        /// <summary>
        /// Creates a Failed state with the given reason.
        /// </summary>
        /// <param name="reason">The reason for failure.</param>
        /// <returns>A Failed state instance.</returns>
        public static MCPHttpServerState Failed(string reason)
        {
            // This keeps every Failed state's Reason non-null. An empty string is still accepted.
            if (reason == null)
                throw new ArgumentNullException(nameof(reason));

            return new MCPHttpServerState(
                kind: MCPHttpServerStateKind.Failed,
                port: 0,
                reason: reason);
        }

        /// <summary>
        /// The constructor is private, so only the members above create states. Reason is non-null
        /// only for Failed, and Port is non-zero only for Running with a non-zero argument.
        /// </summary>
        private MCPHttpServerState(MCPHttpServerStateKind kind, ushort port, string reason)
        {
            Kind = kind;
            Port = port;
            Reason = reason;
        }

        /// <summary>
        /// Gets the kind of this state.
        /// </summary>
        public MCPHttpServerStateKind Kind { get; }

        /// <summary>
        /// Gets the port number (only valid when Kind is Running).
        /// </summary>
        public ushort Port { get; }

        /// <summary>
        /// Gets the failure reason (only valid when Kind is Failed).
        /// </summary>
        public string Reason { get; }

        /// <summary>
        /// Determines equality based on Kind, Port and Reason.
        /// </summary>
        public bool Equals(MCPHttpServerState other)
        {
            if (other is null) return false;
            // The shared Idle, Starting and Stopped instances usually match here without comparing
            // fields.
            if (ReferenceEquals(this, other)) return true;

            return Kind == other.Kind
                   && Port == other.Port
                   && string.Equals(Reason, other.Reason, StringComparison.Ordinal);
        }

        /// <summary>
        /// Determines equality for polymorphic comparison.
        /// </summary>
        public override bool Equals(object obj)
        {
            // Any object that is not a server state, including null, compares unequal.
            return Equals(obj as MCPHttpServerState);
        }

        /// <summary>
        /// Computes hash code based on all fields.
        /// </summary>
        public override int GetHashCode()
        {
            // The hash mixes Kind, Port and Reason with the same ordinal comparison that Equals
            // uses, so equal states always hash alike. A null Reason adds 0.
            return (((int)Kind * 397) ^ Port.GetHashCode()) * 397 ^ (Reason == null ? 0 : StringComparer.Ordinal.GetHashCode(Reason));
        }

        /// <summary>
        /// Equality operator.
        /// </summary>
        public static bool operator ==(MCPHttpServerState left, MCPHttpServerState right)
        {
            // Two nulls compare equal, and a null left side never calls Equals.
            if (left is null) return right is null;
            return left.Equals(right);
        }

        /// <summary>
        /// Inequality operator.
        /// </summary>
        public static bool operator !=(MCPHttpServerState left, MCPHttpServerState right)
        {
            return !(left == right);
        }

        /// <summary>
        /// Returns a string representation of this state for logging.
        /// </summary>
        public override string ToString()
        {
            switch (Kind)
            {
                case MCPHttpServerStateKind.Idle:
                    return "idle";
                case MCPHttpServerStateKind.Starting:
                    return "starting";
                case MCPHttpServerStateKind.Running:
                    // The invariant culture keeps the port text the same on every system locale.
                    return $"running(port: {Port.ToString(CultureInfo.InvariantCulture)})";
                case MCPHttpServerStateKind.Stopped:
                    return "stopped";
                default:
                    // This branch covers Failed and any other Kind value. Reason is inserted
                    // verbatim, and quotes inside it are not escaped.
                    return $"failed(reason: \"{Reason}\")";
            }
        }
    }
}
