using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MelsaVel.Source.MCP.Wire;

namespace MelsaVel.Source.MCP
{
    /// <summary>
    /// The MCP server's HTTP listener: a TCP listener on the configured bind address and port, an
    /// accept loop that gives each connection to an <see cref="HttpConnectionContext"/> and, once
    /// its request has arrived whole, to the <see cref="MCPHttpRequestRouter"/>, and the broker
    /// that keeps each session's SSE streams (GET /mcp) for server-to-client notifications.
    /// JSON-RPC exchanges come out of <see cref="Exchanges"/>, listener states out of
    /// <see cref="ListenerState"/>.
    /// </summary>
    internal sealed class MCPHttpServerTransport
    {
        /// <summary>
        /// Exchanges waiting for the dispatcher; beyond this many the router answers 503.
        /// </summary>
        private const int ExchangeBufferLimit = 256;

        private static readonly HttpStatus RequestHeaderFieldsTooLarge = new HttpStatus(431, "Request Header Fields Too Large");
        private static readonly HttpStatus HttpVersionNotSupported = new HttpStatus(505, "HTTP Version Not Supported");

        private readonly MCPHttpServerConfiguration configuration;
        private readonly MCPSessionStore sessions;
        private readonly MCPHttpRequestRouter router;
        private readonly object gate = new object();
        private readonly ConcurrentDictionary<Guid, HttpConnectionContext> connections = new ConcurrentDictionary<Guid, HttpConnectionContext>();
        private readonly Dictionary<MCPSessionId, List<SseStream>> streams = new Dictionary<MCPSessionId, List<SseStream>>();
        private TcpListener listener;
        private CancellationTokenSource acceptCancellation;
        private MCPAsyncQueue<MCPSessionEvent> sessionEvents;
        private bool started;
        private bool stopped;

        public MCPHttpServerTransport(MCPHttpServerConfiguration configuration, MCPSessionStore sessions, IMCPAuthenticator authenticator, IMCPClock clock)
        {
            this.configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            this.sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
            if (authenticator == null) throw new ArgumentNullException(nameof(authenticator));
            Exchanges = new MCPAsyncQueue<MCPInboundExchange>(MCPBufferingPolicy.BufferingOldest, ExchangeBufferLimit);
            ListenerState = new MCPAsyncQueue<MCPHttpServerState>();
            router = new MCPHttpRequestRouter(
                configuration,
                sessions,
                authenticator,
                clock ?? MCPSystemClock.Shared,
                exchange => Exchanges.Yield(exchange),
                StartSseAsync,
                context => new ResponderSink(this, context));
        }

        /// <summary>Inbound JSON-RPC exchanges, in arrival order.</summary>
        public MCPAsyncQueue<MCPInboundExchange> Exchanges { get; }

        /// <summary>The listener's states: Starting, Running(port), Failed(reason), Stopped.</summary>
        public MCPAsyncQueue<MCPHttpServerState> ListenerState { get; }

        /// <summary>
        /// Binds and starts listening. Throws <see cref="MCPHttpServerError"/> when already started
        /// or when the bind fails; the failure is also reported on <see cref="ListenerState"/>.
        /// </summary>
        public Task StartAsync()
        {
            TcpListener newListener;
            CancellationTokenSource cancellation;
            lock (gate)
            {
                if (started) throw MCPHttpServerError.AlreadyStarted();
                started = true;
            }
            if (configuration.BindAddress != MCPBindAddress.Loopback && configuration.Tls == null)
            {
                var error = MCPHttpServerError.TlsRequiredForRemoteAccess();
                ListenerState.Yield(MCPHttpServerState.Failed(error.Message));
                throw error;
            }
            ListenerState.Yield(MCPHttpServerState.Starting);
            try
            {
                newListener = Bind();
            }
            catch (Exception bindError)
            {
                var error = MCPHttpServerError.BindFailed(bindError.Message);
                ListenerState.Yield(MCPHttpServerState.Failed(error.Message));
                throw error;
            }
            cancellation = new CancellationTokenSource();
            lock (gate)
            {
                if (stopped)
                {
                    // StopAsync ran while binding: the new listener is closed and never serves.
                    newListener.Stop();
                    cancellation.Dispose();
                    throw MCPHttpServerError.AcceptCancelled();
                }
                listener = newListener;
                acceptCancellation = cancellation;
                sessionEvents = sessions.SubscribeEvents();
            }
            _ = WatchSessionsAsync(sessionEvents);
            ushort port = (ushort)((IPEndPoint)newListener.LocalEndpoint).Port;
            MelsaVel.Info("MCP server listening on " + newListener.LocalEndpoint + (configuration.Tls != null ? " (TLS)" : string.Empty));
            ListenerState.Yield(MCPHttpServerState.Running(port));
            _ = AcceptLoopAsync(newListener, cancellation.Token);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Stops listening, closes every open connection and SSE stream, and ends both queues.
        /// Stopping twice, or before a start, does nothing more.
        /// </summary>
        public Task StopAsync()
        {
            TcpListener oldListener;
            CancellationTokenSource cancellation;
            MCPAsyncQueue<MCPSessionEvent> events;
            List<SseStream> openStreams;
            lock (gate)
            {
                if (stopped) return Task.CompletedTask;
                stopped = true;
                oldListener = listener;
                listener = null;
                cancellation = acceptCancellation;
                acceptCancellation = null;
                events = sessionEvents;
                sessionEvents = null;
                openStreams = streams.Values.SelectMany(list => list).ToList();
                streams.Clear();
            }
            try
            {
                cancellation?.Cancel();
            }
            catch (Exception)
            {
            }
            try
            {
                oldListener?.Stop();
            }
            catch (Exception error)
            {
                MelsaVel.Notice("Failed to stop the MCP listener: " + error.Message);
            }
            events?.Finish();
            foreach (var stream in openStreams)
            {
                _ = stream.Writer.StopAsync();
            }
            foreach (var context in connections.Values)
            {
                context.Cancel();
            }
            connections.Clear();
            Exchanges.Finish();
            ListenerState.Yield(MCPHttpServerState.Stopped);
            ListenerState.Finish();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sends a notification on the session's newest SSE stream. A session with no open stream
        /// cannot be reached, and the notification is dropped.
        /// </summary>
        public async Task SendNotificationAsync(JsonRpcNotification notification, MCPSessionId sessionId)
        {
            if (notification == null) throw new ArgumentNullException(nameof(notification));
            if (sessionId == null) return;
            SseStream stream;
            lock (gate)
            {
                stream = streams.TryGetValue(sessionId, out var list) && list.Count > 0 ? list[list.Count - 1] : null;
            }
            if (stream == null)
            {
                MelsaVel.Info("No SSE stream for session " + sessionId.RawValue + "; notification " + notification.Method + " dropped");
                return;
            }
            string text = WireText.DecodeStrict(JsonRpcCodec.Encode(notification));
            if (text == null) return;
            await stream.Writer.WriteFrameAsync(new SseFrame(text)).ConfigureAwait(false);
        }

        private TcpListener Bind()
        {
            TcpListener created;
            if (configuration.BindAddress == MCPBindAddress.Loopback)
            {
                created = new TcpListener(IPAddress.Loopback, configuration.Port);
            }
            else if (Socket.OSSupportsIPv6)
            {
                // One dual-mode socket takes IPv4 and IPv6 clients; IPv4 peers show as mapped
                // addresses, which ClientAddress maps back.
                created = new TcpListener(IPAddress.IPv6Any, configuration.Port);
                created.Server.DualMode = true;
            }
            else
            {
                created = new TcpListener(IPAddress.Any, configuration.Port);
            }
            if (OperatingSystem.IsWindows())
            {
                // No other process may bind the same port beside the server.
                created.ExclusiveAddressUse = true;
            }
            created.Start();
            return created;
        }

        private async Task AcceptLoopAsync(TcpListener activeListener, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await activeListener.AcceptTcpClientAsync(token).ConfigureAwait(false);
                }
                catch (Exception error)
                {
                    if (token.IsCancellationRequested) return;
                    if (error is ObjectDisposedException || (error is SocketException socketError && socketError.SocketErrorCode == SocketError.OperationAborted))
                    {
                        // The listener went away without a stop: the server no longer serves.
                        MelsaVel.Notice("MCP accept loop ended: " + error.Message);
                        ListenerState.Yield(MCPHttpServerState.Failed(error.Message));
                        return;
                    }
                    // A connection that failed while being accepted only costs that connection.
                    MelsaVel.Notice("MCP accept failed: " + error.Message);
                    continue;
                }
                try
                {
                    Serve(client);
                }
                catch (Exception error)
                {
                    MelsaVel.Notice("MCP connection setup failed: " + error.Message);
                    try
                    {
                        client.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Reads one request from the connection and hands it to the router. The context gives
        /// every byte received so far on each read, so the request is parsed again until it is
        /// whole.
        /// </summary>
        private void Serve(TcpClient client)
        {
            Guid id = Guid.NewGuid();
            var context = new HttpConnectionContext(id, client, configuration.Tls, configuration.Limits);
            bool stopping;
            lock (gate)
            {
                stopping = stopped;
                if (!stopping) connections[id] = context;
            }
            if (stopping)
            {
                context.Cancel();
                return;
            }
            int handled = 0;
            context.Start(
                async received =>
                {
                    if (Volatile.Read(ref handled) != 0) return;
                    HttpRequestParseResult result;
                    try
                    {
                        result = HttpRequestParser.Parse(received, configuration.Limits.MaxHeaderBytes);
                    }
                    catch (HttpRequestParseError parseError)
                    {
                        if (Interlocked.Exchange(ref handled, 1) != 0) return;
                        context.MarkRequestComplete();
                        MelsaVel.Notice("Rejecting malformed HTTP request: " + parseError.Message);
                        await context.WritePlainJsonErrorAsync(StatusFor(parseError.Kind), "bad_request", parseError.Message).ConfigureAwait(false);
                        context.Cancel();
                        return;
                    }
                    if (!result.IsComplete) return;
                    if (Interlocked.Exchange(ref handled, 1) != 0) return;
                    // One request per connection: reading stops here, and the request's own
                    // timeout no longer applies to a slow response or an SSE stream.
                    context.MarkRequestComplete();
                    await router.DispatchAsync(result.Head, result.Body, context).ConfigureAwait(false);
                },
                () =>
                {
                    connections.TryRemove(id, out _);
                    RemoveStreams(id);
                    return Task.CompletedTask;
                });
        }

        private static HttpStatus StatusFor(HttpRequestParseErrorKind kind)
        {
            switch (kind)
            {
                case HttpRequestParseErrorKind.BodyTooLarge:
                    return HttpStatus.PayloadTooLarge;
                case HttpRequestParseErrorKind.HeaderTooLarge:
                    return RequestHeaderFieldsTooLarge;
                case HttpRequestParseErrorKind.UnsupportedHttpVersion:
                    return HttpVersionNotSupported;
                case HttpRequestParseErrorKind.UnsupportedTransferCoding:
                    return HttpStatus.NotImplemented;
                default:
                    return HttpStatus.BadRequest;
            }
        }

        /// <summary>
        /// GET /mcp: writes the SSE head, starts the keep-alive comments and keeps the stream as
        /// the session's notification channel until the connection or the session ends.
        /// </summary>
        private async Task StartSseAsync(Guid connectionId, MCPSessionId sessionId, HttpConnectionContext context)
        {
            var writer = new MCPSseWriter(context);
            await writer.StartStreamAsync(sessionId).ConfigureAwait(false);
            AddStream(connectionId, sessionId, writer);
        }

        private void AddStream(Guid connectionId, MCPSessionId sessionId, MCPSseWriter writer)
        {
            bool accepted;
            lock (gate)
            {
                accepted = !stopped && sessions.Session(sessionId) != null;
                if (accepted)
                {
                    if (!streams.TryGetValue(sessionId, out var list))
                    {
                        list = new List<SseStream>();
                        streams[sessionId] = list;
                    }
                    if (!list.Any(stream => stream.ConnectionId == connectionId))
                    {
                        list.Add(new SseStream(connectionId, writer));
                    }
                }
            }
            if (!accepted)
            {
                // The server stopped or the session ended while the stream was opening.
                _ = writer.StopAsync();
            }
        }

        private void RemoveStreams(Guid connectionId)
        {
            List<SseStream> removed = new List<SseStream>();
            lock (gate)
            {
                foreach (var pair in streams.ToList())
                {
                    removed.AddRange(pair.Value.Where(stream => stream.ConnectionId == connectionId));
                    pair.Value.RemoveAll(stream => stream.ConnectionId == connectionId);
                    if (pair.Value.Count == 0) streams.Remove(pair.Key);
                }
            }
            foreach (var stream in removed)
            {
                _ = stream.Writer.StopAsync();
            }
        }

        /// <summary>
        /// A session that ends (deleted, expired, revoked, shut down) takes its SSE streams with it.
        /// </summary>
        private async Task WatchSessionsAsync(MCPAsyncQueue<MCPSessionEvent> events)
        {
            try
            {
                await foreach (MCPSessionEvent sessionEvent in events.ReadAllAsync())
                {
                    if (sessionEvent.Kind != MCPSessionEventKind.Terminated) continue;
                    List<SseStream> ended;
                    lock (gate)
                    {
                        if (!streams.TryGetValue(sessionEvent.SessionId, out ended)) continue;
                        streams.Remove(sessionEvent.SessionId);
                    }
                    foreach (var stream in ended)
                    {
                        await stream.Writer.StopAsync().ConfigureAwait(false);
                    }
                }
            }
            catch (Exception error)
            {
                MelsaVel.Notice("MCP session watch ended: " + error.Message);
            }
        }

        private sealed class SseStream
        {
            public SseStream(Guid connectionId, MCPSseWriter writer)
            {
                ConnectionId = connectionId;
                Writer = writer;
            }

            public Guid ConnectionId { get; }
            public MCPSseWriter Writer { get; }
        }

        /// <summary>
        /// What a responder writes through: the connection context of its request. A POST whose
        /// reply is an SSE stream also becomes a notification channel of its session.
        /// </summary>
        private sealed class ResponderSink : IMCPResponderSink
        {
            private readonly MCPHttpServerTransport transport;
            private readonly HttpConnectionContext context;

            public ResponderSink(MCPHttpServerTransport transport, HttpConnectionContext context)
            {
                this.transport = transport;
                this.context = context;
            }

            public Task WriteJsonAsync(byte[] data, HttpStatus status, MCPSessionId sessionId, IReadOnlyList<(string Name, string Value)> extraHeaders)
            {
                return context.WriteJsonResponseAsync(data, status, sessionId, extraHeaders);
            }

            public Task WriteAcceptedAsync()
            {
                return context.WriteAcceptedAsync();
            }

            public Task WriteSseStreamHeadersAsync(MCPSessionId sessionId)
            {
                return context.WriteSseStreamHeadersAsync(sessionId);
            }

            public Task WriteSseFrameAsync(SseFrame frame)
            {
                return context.WriteSseFrameAsync(frame);
            }

            public Task CloseConnectionAsync()
            {
                context.Cancel();
                return Task.CompletedTask;
            }

            public Task RegisterSseConnectionAsync(MCPSessionId sessionId)
            {
                transport.AddStream(context.Id, sessionId, new MCPSseWriter(context));
                return Task.CompletedTask;
            }
        }
    }
}
