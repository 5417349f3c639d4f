/*
 * Response writing sits behind a sink that can send a JSON reply with status, session id and extra
 * headers, or a bare accepted reply. It can also open a server-sent event stream with headers for
 * a session and then write frames to it. The sink additionally closes the connection and registers
 * SSE connections per session.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MelsaVel.Source.MCP.Wire;

namespace MelsaVel.Source.MCP
{
    public interface IMCPResponderSink
    {
        /// <summary>
        /// extraHeaders is a read-only list of name and value pairs, so the same header name can
        /// appear more than once.
        /// </summary>
        Task WriteJsonAsync(
            byte[] data,
            HttpStatus status,
            MCPSessionId sessionId,
            IReadOnlyList<(string Name, string Value)> extraHeaders);

        Task WriteAcceptedAsync();
        Task WriteSseStreamHeadersAsync(MCPSessionId sessionId);
        Task WriteSseFrameAsync(SseFrame frame);
        Task CloseConnectionAsync();
        Task RegisterSseConnectionAsync(MCPSessionId sessionId);
    }

    /// <summary>
    /// Transport failure kinds, ranging from a closed peer and malformed frames to authentication,
    /// session expiry and timeout.
    /// </summary>
    public enum MCPTransportErrorKind
    {
        Closed,
        MalformedFrame,
        WriteFailed,
        ReadFailed,
        InvalidEndpoint,
        Authentication,
        SessionExpired,
        Timeout
    }
}
