/*
 * Declares a span Contains extension and the bridge's shared contracts: a leveled logger, a
 * message transport with an inbound queue of JSON-RPC messages plus send and close, and enums for
 * buffering policy, transport error kinds and the outcome of yielding a value.
 */
using System;

namespace System
{
    internal static class IndexOfHelpers
    {
        /// <summary>
        /// Works by checking whether IndexOf found any position, so an empty span always gives
        /// false.
        /// </summary>
        public static bool Contains<T>(this ReadOnlySpan<T> span, T value)
            where T : IEquatable<T> => span.IndexOf(value) >= 0;
    }
}

namespace MelsaVel.Source.MCP
{
    public interface IMCPBridgeLogger
    {
        void Log(MCPBridgeLogLevel level, string message);
    }

    public interface IMCPMessageTransport
    {
        MCPAsyncQueue<Wire.JsonRpcMessage> Inbound { get; }
        System.Threading.Tasks.Task SendAsync(Wire.JsonRpcMessage message);
        System.Threading.Tasks.Task CloseAsync();
    }

    public enum MCPBridgeLogLevel
    {
        Debug = 0,
        Info,
        Warning,
        Error
    }

    public enum MCPBufferingPolicy
    {
        Unbounded = 0,
        BufferingOldest,
        BufferingNewest
    }

    public enum MCPTransportErrorKind
    {
        Closed = 0,
        MalformedFrame,
        WriteFailed,
        ReadFailed,
        InvalidEndpoint,
        Authentication,
        SessionExpired,
        Timeout
    }

    public enum MCPYieldResult
    {
        Enqueued = 0,
        Dropped,
        Terminated
    }
}
