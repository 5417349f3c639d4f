/*
 * Wraps each data-layer failure as an exception pairing a kind with a message. The constructor is
 * private, so instances come only from the static factories below. Callers branch on Kind and show
 * Message.
 */
using System;

namespace MelsaVel.Source.MCP
{
    /// <summary>
    /// A failure of the data layer behind the MCP tools and the pairing exchange. The message is
    /// what the agent or the user reads; the kind is what the caller acts on.
    /// </summary>
    public sealed class MCPDataLayerError : Exception
    {
        /// <summary>
        /// Private, so every instance comes from a factory and its kind matches that factory's
        /// name.
        /// </summary>
        private MCPDataLayerError(MCPDataLayerErrorKind kind, string message) : base(message)
        {
            Kind = kind;
        }

        public MCPDataLayerErrorKind Kind { get; }

        /// <summary>
        /// True only for errors built by UserCancelled.
        /// </summary>
        public bool IsUserCancelled => Kind == MCPDataLayerErrorKind.UserCancelled;

        public static MCPDataLayerError NotConnected(Guid connectionId)
        {
            // The message carries the connection id as MCPUuid formats it, so the reader can see
            // which connection was not connected.
            return new MCPDataLayerError(MCPDataLayerErrorKind.NotConnected, "Not connected: " + MCPUuid.Format(connectionId));
        }

        public static MCPDataLayerError InvalidArgument(string message)
        {
            // A null message becomes empty, so Message is never null; the other factories below do
            // the same.
            return new MCPDataLayerError(MCPDataLayerErrorKind.InvalidArgument, message ?? string.Empty);
        }

        public static MCPDataLayerError Forbidden(string message)
        {
            return new MCPDataLayerError(MCPDataLayerErrorKind.Forbidden, message ?? string.Empty);
        }

        public static MCPDataLayerError Timeout(string message)
        {
            return new MCPDataLayerError(MCPDataLayerErrorKind.Timeout, message ?? string.Empty);
        }

        public static MCPDataLayerError NotFound(string message)
        {
            return new MCPDataLayerError(MCPDataLayerErrorKind.NotFound, message ?? string.Empty);
        }

        public static MCPDataLayerError Expired(string message)
        {
            return new MCPDataLayerError(MCPDataLayerErrorKind.Expired, message ?? string.Empty);
        }

        public static MCPDataLayerError UserCancelled(string message)
        {
            return new MCPDataLayerError(MCPDataLayerErrorKind.UserCancelled, message ?? string.Empty);
        }

        public static MCPDataLayerError DataSourceError(string message)
        {
            return new MCPDataLayerError(MCPDataLayerErrorKind.DataSourceError, message ?? string.Empty);
        }
    }
}
