/*
 * Serves as a test MCP server on loopback: an accept loop hands each connection to its own task,
 * which reads until HttpRequestParser reports a complete request, records its head and decoded
 * message in Requests, and writes the parts chosen by Answer. Each connection carries one request
 * and is closed when ServeAsync leaves its using block. Dispose stops the listener, which makes
 * the pending accept throw and ends the loop.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using MelsaVel.Source.MCP.Wire;

namespace MelsaVel.Bridge.Tests
{
    /// <summary>
    /// A tiny MCP endpoint on 127.0.0.1 built from the wire classes the app's server uses, and
    /// answering as the app's HttpConnectionContext does: it parses each request with
    /// HttpRequestParser; initialize gets JSON with a session id, a notification 202, another
    /// request one SSE frame on a stream that ends when the connection closes, DELETE 200.
    /// </summary>
    sealed class LocalMcpEndpoint : IDisposable
    {
        public const string SessionId = "session-1";

        /// <summary>
        /// Port 0 lets the system pick a free port, which Port reads back once the listener has
        /// started.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

        /// <summary>
        /// Concurrent because connections are served on separate pool tasks, while tests read the
        /// queue from their own thread.
        /// </summary>
        public readonly ConcurrentQueue<(HttpRequestHead Head, JsonRpcMessage Message)> Requests =
            new ConcurrentQueue<(HttpRequestHead, JsonRpcMessage)>();

        public LocalMcpEndpoint()
        {
            listener.Start();
            // The loop is deliberately not awaited: the constructor returns at once, and the
            // listener has already started, so Port is valid.
            _ = AcceptAsync();
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                // Any failure, including the one raised when Dispose stops the listener, ends the
                // loop quietly.
                try { client = await listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => ServeAsync(client));
            }
        }

        async Task ServeAsync(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                var received = new MemoryStream();
                var chunk = new byte[4096];
                HttpRequestParseResult request;
                // All received bytes are parsed again from the start after each read. Bytes past
                // the first complete request are ignored, and a peer that closes early leaves
                // nothing recorded.
                while (!(request = HttpRequestParser.Parse(received.ToArray())).IsComplete)
                {
                    int count = await stream.ReadAsync(chunk, 0, chunk.Length);
                    if (count == 0) { return; }
                    received.Write(chunk, 0, count);
                }

                // A bodiless request, such as the relay's closing DELETE, records a null message
                // and gets an empty 200.
                JsonRpcMessage message = request.Body.Length > 0 ? JsonRpcCodec.Decode(request.Body) : null;
                Requests.Enqueue((request.Head, message));
                foreach (byte[] part in Answer(message))
                {
                    await stream.WriteAsync(part, 0, part.Length);
                }
            }
        }

        static byte[][] Answer(JsonRpcMessage message)
        {
            if (message == null)
            {
                return new[] { Head(HttpStatus.Ok, Array.Empty<byte>()) };
            }
            // No correlation id means a notification, which gets 202 with a null body instead of
            // the empty body above.
            if (message.CorrelationId == null)
            {
                return new[] { Head(HttpStatus.Accepted, null) };
            }

            // The reply echoes the method name under the request's own id, so tests can match each
            // answer to its request.
            byte[] reply = JsonRpcCodec.Encode(new JsonRpcSuccessResponse(
                message.CorrelationId, JsonValue.Object(("echo", JsonValue.String(message.MethodName)))));
            if (message.MethodName == "initialize")
            {
                return new[] { Head(HttpStatus.Ok, reply, ("Content-Type", "application/json"), ("Mcp-Session-Id", SessionId)) };
            }
            // Any other request gets a head without Connection: close, followed by a single SSE
            // event named message carrying the reply. The stream ends only when this task closes
            // the connection.
            return new[]
            {
                HttpResponseEncoder.Encode(new HttpResponseHead(HttpStatus.Ok, new HttpHeaders(new[]
                {
                    ("Content-Type", "text/event-stream"),
                    ("Connection", "keep-alive"),
                    ("Mcp-Session-Id", SessionId),
                })), null),
                SseEncoder.Encode(new SseFrame(WireText.Utf8.GetString(reply), "message")),
            };
        }

        static byte[] Head(HttpStatus status, byte[] body, params (string, string)[] headers)
        {
            // Connection: close is appended after the caller's headers, so the client does not
            // wait for more on this connection.
            var all = new System.Collections.Generic.List<(string, string)>(headers) { ("Connection", "close") };
            return HttpResponseEncoder.Encode(new HttpResponseHead(status, new HttpHeaders(all)), body);
        }

        public void Dispose() => listener.Stop();
    }
}
