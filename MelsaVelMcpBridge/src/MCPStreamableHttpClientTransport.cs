/*
 * Carries JSON-RPC messages to an MCP server over HTTP POST. SendAsync encodes each message under
 * the shared gate, queues a background send and returns at once; replies (JSON bodies, SSE frames
 * or synthesized errors) are decoded into Inbound. Until notifications/initialized has been
 * dispatched, sends are chained so the handshake runs in order; afterwards they run concurrently
 * and a keep-alive loop pings the server. A 404, 401 or connection failure after startup runs one
 * shared recovery that may refresh credentials and replays the cached handshake, and the failed
 * request is retried once. CloseAsync cancels everything, deletes the remote session and disposes
 * the client.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MelsaVel.Source.MCP.Wire;
using HttpMethod = System.Net.Http.HttpMethod;

namespace MelsaVel.Source.MCP
{
    /// <summary>
    /// Requests with an id get their outcome as a message in Inbound, including HTTP and transport
    /// failures; SendAsync itself fails only when the transport is closed or the message cannot be
    /// encoded.
    /// </summary>
    public sealed class MCPStreamableHttpClientTransport : IMCPMessageTransport
    {
        /// <summary>
        /// Five minutes. The delay restarts after each ping finishes, so pings are spaced by the
        /// interval plus the ping's own duration.
        /// </summary>
        private const int KeepAliveIntervalMilliseconds = 300000;
        /// <summary>
        /// Applied to the handler built by MakeUrlSession only; platforms that reject the setting
        /// keep their default.
        /// </summary>
        private const int MaxConnectionsPerServer = 256;
        /// <summary>
        /// 64 KiB buffer size shared by SSE streaming and whole-body reads.
        /// </summary>
        private const int ReadChunkSize = 64 * 1024;
        /// <summary>
        /// Every keep-alive ping uses this id; the ping's response body is drained and discarded,
        /// so it never reaches Inbound.
        /// </summary>
        private const string KeepAlivePingId = "tp-bridge-keepalive";
        /// <summary>
        /// Used as the challenge of a 401 error only when the server sent no WWW-Authenticate
        /// header.
        /// </summary>
        private const string DefaultChallenge = "Bearer realm=\"MelsaVel\"";
        /// <summary>
        /// The encoded bodies of this method and the next are cached on send so recovery can replay
        /// the handshake.
        /// </summary>
        private const string InitializeMethod = "initialize";
        private const string InitializedMethod = "notifications/initialized";
        private const string CancelledDescription = "cancelled";
        private const string TimedOutDescription = "The request timed out.";

        /// <summary>
        /// Guards every mutable field below. Code holds it only for short bookkeeping; no await
        /// happens inside it.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Optional; when null, RefreshCredentialsAsync returns false, so recoveries triggered by a
        /// 401 or a connection failure give up.
        /// </summary>
        private readonly Func<Task<MCPStreamableHttpClientConfiguration>> credentialsProvider;
        /// <summary>
        /// When the caller supplied the handler, a changed TLS fingerprint cannot rebuild the
        /// client, and the old session is kept.
        /// </summary>
        private readonly bool usesInjectedUrlSession;
        private readonly IMCPBridgeLogger errorLogger;

        /// <summary>
        /// Replaced by RefreshCredentialsAsync when the fingerprint changes; requests already in
        /// flight keep the session captured in their snapshot.
        /// </summary>
        private UpstreamSession urlSession;
        private Uri endpoint;
        private string bearerToken;
        private string tlsCertFingerprint;
        /// <summary>
        /// Null until a response carries Mcp-Session-Id; each recovery attempt sets it to null so
        /// the replayed initialize is sent without one.
        /// </summary>
        private string sessionId;
        /// <summary>
        /// Incremented at each recovery attempt. A response to a request sent under an older epoch
        /// cannot overwrite the session id captured by the replayed handshake.
        /// </summary>
        private int sessionEpoch;
        private bool isClosed;
        /// <summary>
        /// Tail of the chain of sends issued before startup completes; each new send awaits the
        /// previous one.
        /// </summary>
        private Task startupTask;
        /// <summary>
        /// Becomes true once the notifications/initialized send has been dispatched; it enables
        /// recovery and starts the keep-alive loop.
        /// </summary>
        private bool startupComplete;

        /// <summary>
        /// Latest encoded initialize body; recovery refuses to run unless both cached bodies exist.
        /// </summary>
        private byte[] cachedInitializeBody;
        private byte[] cachedInitializedBody;
        /// <summary>
        /// At most one recovery runs at a time. Whoever awaits it clears this field afterwards, but
        /// only if it still refers to the same operation.
        /// </summary>
        private RecoveryOperation recoveryTask;
        // The session id of the session being rebuilt, kept alongside recoveryTask so CloseAsync still
        // sees (and can DELETE) the old session while the rebuild is in flight.
        private string recoverySavedSessionId;

        /// <summary>
        /// Created once by StartKeepAliveLocked and cleared only by CloseAsync, so the loop starts
        /// at most once per transport.
        /// </summary>
        private Task keepAliveTask;
        private CancellationTokenSource keepAliveCancellation;

        /// <summary>
        /// Maps each queued send to the source CloseAsync uses to cancel it; sends that complete
        /// without throwing remove their entry through Untrack.
        /// </summary>
        private readonly Dictionary<Guid, CancellationTokenSource> tasks = new Dictionary<Guid, CancellationTokenSource>();

        /// <summary>
        /// Receives decoded server messages and synthesized error responses; CloseAsync finishes it
        /// as its last step.
        /// </summary>
        public MCPAsyncQueue<JsonRpcMessage> Inbound { get; } = new MCPAsyncQueue<JsonRpcMessage>();

        /// <summary>
        /// With an injected handler the client leaves disposal of that handler to the caller;
        /// otherwise MakeUrlSession builds an owned handler with optional certificate pinning.
        /// </summary>
        public MCPStreamableHttpClientTransport(MCPStreamableHttpClientConfiguration configuration, HttpMessageHandler injectedHandler = null, IMCPBridgeLogger errorLogger = null, Func<Task<MCPStreamableHttpClientConfiguration>> credentialsProvider = null)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            this.errorLogger = errorLogger;
            this.credentialsProvider = credentialsProvider;
            endpoint = configuration.Endpoint;
            bearerToken = configuration.BearerToken;
            tlsCertFingerprint = configuration.TlsCertFingerprint;
            usesInjectedUrlSession = injectedHandler != null;

            if (injectedHandler != null)
            {
                // HttpClient's own timeout is disabled because UpstreamSession enforces an idle
                // timeout per request instead.
                var client = new HttpClient(injectedHandler, disposeHandler: false) { Timeout = Timeout.InfiniteTimeSpan };
                urlSession = new UpstreamSession(client, IdleTimeoutFor(configuration.RequestTimeout));
            }
            else
            {
                urlSession = MakeUrlSession(configuration.RequestTimeout, configuration.TlsCertFingerprint, errorLogger);
            }
        }

        /// <summary>
        /// Encoding, caching and chaining all happen under the gate, so the cached handshake bodies
        /// and the startup chain follow call order. The returned task completes once the send is
        /// queued, not when the server answers.
        /// </summary>
        public Task SendAsync(JsonRpcMessage message)
        {
            if (message == null)
            {
                return Task.FromException(new ArgumentNullException(nameof(message)));
            }

            Task previousTask;
            byte[] body;
            JsonRpcId requestId;
            string methodName;
            Guid taskId;
            CancellationToken token;

            lock (gate)
            {
                if (isClosed)
                {
                    return Task.FromException(MCPTransportError.Closed());
                }

                // Null for notifications; later steps use a null id to decide that no error
                // response is emitted.
                requestId = message.CorrelationId;
                try
                {
                    body = JsonRpcCodec.Encode(message);
                }
                catch (Exception error)
                {
                    return Task.FromException(MCPTransportError.WriteFailed(Describe(error)));
                }

                methodName = message.MethodName;
                // A later initialize replaces the cached one, so recovery replays the most recent
                // handshake.
                if (methodName == InitializeMethod)
                {
                    cachedInitializeBody = body;
                }
                else if (methodName == InitializedMethod)
                {
                    cachedInitializedBody = body;
                }

                // Before startup completes, each send waits for the previous one. For example,
                // initialize, initialized and tools/list issued back to back are dispatched in
                // that order; once MarkStartupComplete runs, previousTask is null and sends
                // overlap freely.
                var serializeStartup = !startupComplete;
                previousTask = serializeStartup ? startupTask : null;

                taskId = Guid.NewGuid();
                var cancellation = new CancellationTokenSource();
                token = cancellation.Token;
                // The HTTP work runs off the caller's thread; the token is cancelled only by
                // CloseAsync.
                var task = Task.Run(() => RunSendTaskAsync(previousTask, body, requestId, methodName, taskId, token));
                if (serializeStartup)
                {
                    startupTask = task;
                }

                // Registration happens while the gate is still held, and Untrack needs the gate
                // too, so a quick task cannot remove its entry before it is added.
                tasks[taskId] = cancellation;
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// A second call returns immediately. Order matters: mark closed, stop keep-alive, drain
        /// recoveries, cancel sends, delete the remote session, dispose the client, then finish
        /// Inbound.
        /// </summary>
        public async Task CloseAsync()
        {
            CancellationTokenSource keepAliveTokenSource;
            UpstreamSession sessionToInvalidate;
            lock (gate)
            {
                if (isClosed)
                {
                    return;
                }

                // Set first so new SendAsync calls fail and RecoverSessionAsync, which checks this
                // flag under the gate before creating an operation, starts no new recovery.
                isClosed = true;
                startupTask = null;
                keepAliveTokenSource = keepAliveCancellation;
                keepAliveCancellation = null;
                keepAliveTask = null;
            }

            // Cancelling the keep-alive token ends the loop at its next delay or check.
            CancelQuietly(keepAliveTokenSource);

            // A recovery may be rebuilding the session; cancel it, wait for it to settle and then
            // terminate whatever session id is current.
            string sessionIdToTerminate = null;
            var pending = new List<CancellationTokenSource>();

            // Re-reads the recovery field after each one settles, and exits only when none is
            // recorded, collecting the pending send cancellations in that same locked step.
            while (true)
            {
                RecoveryOperation recovery;
                lock (gate)
                {
                    recovery = recoveryTask;
                    if (recovery == null)
                    {
                        // Prefers the live session id and falls back to the id a recovery saved
                        // while rebuilding.
                        sessionIdToTerminate = sessionId ?? recoverySavedSessionId;
                        foreach (var cancellation in tasks.Values)
                        {
                            pending.Add(cancellation);
                        }

                        tasks.Clear();
                    }
                }

                if (recovery == null)
                {
                    break;
                }

                recovery.Cancel();
                // Completion covers the whole recovery, including deleting any session it minted
                // after noticing the close.
                await recovery.Completion.ConfigureAwait(false);
                lock (gate)
                {
                    if (ReferenceEquals(recoveryTask, recovery))
                    {
                        recoveryTask = null;
                    }
                }
            }

            foreach (var cancellation in pending)
            {
                CancelQuietly(cancellation);
            }

            if (sessionIdToTerminate != null)
            {
                // Uses no cancellation so the DELETE is not cut short; failures are only logged.
                await TerminateRemoteSessionAsync(sessionIdToTerminate, CancellationToken.None).ConfigureAwait(false);
            }

            lock (gate)
            {
                sessionToInvalidate = urlSession;
            }

            // Disposing the client also fires the invalidation token linked into every outstanding
            // request, aborting their reads.
            sessionToInvalidate.InvalidateAndCancel();
            Inbound.Finish();
        }

        /// <summary>
        /// Catches every exception, so a task in the startup chain never faults and the next send's
        /// await of it does not throw.
        /// </summary>
        private async Task RunSendTaskAsync(Task previousTask, byte[] body, JsonRpcId requestId, string methodName, Guid taskId, CancellationToken cancellationToken)
        {
            try
            {
                if (previousTask != null)
                {
                    await previousTask.ConfigureAwait(false);
                }

                // CloseAsync may have cancelled this send while it waited for its predecessor.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                await DispatchAsync(body, requestId, cancellationToken).ConfigureAwait(false);
                // DispatchAsync turns failures into Inbound errors rather than throwing, so
                // startup is marked complete even when the initialized send got an error reply.
                if (methodName == InitializedMethod)
                {
                    MarkStartupComplete();
                }

                Untrack(taskId);
            }
            catch (Exception error)
            {
                Log(MCPBridgeLogLevel.Error, "HTTP send failed: " + Describe(error));
            }
        }

        private void Untrack(Guid id)
        {
            lock (gate)
            {
                tasks.Remove(id);
            }
        }

        /// <summary>
        /// This and the next two helpers read a single field under the gate so background tasks see
        /// the latest value.
        /// </summary>
        private string CurrentSessionId()
        {
            lock (gate)
            {
                return sessionId;
            }
        }

        private bool IsClosed()
        {
            lock (gate)
            {
                return isClosed;
            }
        }

        private bool IsStartupComplete()
        {
            lock (gate)
            {
                return startupComplete;
            }
        }

        /// <summary>
        /// Clearing startupTask stops later sends from chaining; the keep-alive loop starts here,
        /// inside the gate as StartKeepAliveLocked requires.
        /// </summary>
        private void MarkStartupComplete()
        {
            lock (gate)
            {
                startupComplete = true;
                startupTask = null;
                StartKeepAliveLocked();
            }
        }

        /// <summary>
        /// Any exception from the request, including one from the single retry, becomes an error
        /// response for the request's id through HandleSendError.
        /// </summary>
        private async Task DispatchAsync(byte[] body, JsonRpcId requestId, CancellationToken cancellationToken)
        {
            if (IsClosed() || cancellationToken.IsCancellationRequested)
            {
                return;
            }

            try
            {
                await PerformRequestAsync(body, requestId, allowRecovery: true, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception error)
            {
                HandleSendError(error, requestId, cancellationToken);
            }
        }

        // One JSON-RPC request end-to-end: build the HTTP request from a config snapshot, send it, capture
        // the session id, and dispatch the response (JSON / SSE / error). If the connection failed, the
        // session has been forgotten (404) or the credentials were rejected (401), the session handshake
        // is replayed and -- if this call allows it (allowRecovery) -- the request is retried once
        // against the rebuilt session.
        private async Task PerformRequestAsync(byte[] body, JsonRpcId requestId, bool allowRecovery, CancellationToken cancellationToken)
        {
            // Waits out any recovery so the request is built against the rebuilt session, endpoint
            // and token rather than the stale ones.
            var snapshot = await WaitForRecoveryAndSnapshotAsync().ConfigureAwait(false);
            UpstreamResponse upstream;
            try
            {
                upstream = await snapshot.Session.SendAsync(MakeUpstreamRequest(body, snapshot), cancellationToken).ConfigureAwait(false);
            }
            catch (Exception error)
            {
                // Recovery is attempted only after startup and only for failures
                // IsConnectionFailure accepts; a timeout, for instance, is rethrown directly.
                if (allowRecovery && IsStartupComplete() && IsConnectionFailure(error, cancellationToken))
                {
                    // The send failed before the upstream sent any HTTP status; refreshed credentials
                    // may point at a new endpoint.
                    if (await RecoverSessionAsync(snapshot.SessionId, RecoveryTrigger.ConnectionFailure).ConfigureAwait(false))
                    {
                        // The retry passes allowRecovery false, so one request triggers at most
                        // one recovery; a second failure propagates to DispatchAsync.
                        await PerformRequestAsync(body, requestId, allowRecovery: false, cancellationToken).ConfigureAwait(false);
                        return;
                    }
                }

                throw;
            }

            int status;
            byte[] data;
            string challenge;
            // Disposing the upstream response also disposes the request and its cancellation
            // sources, after the body has been read.
            using (upstream)
            {
                var response = upstream.Response;
                // Any response, success or error, can supply the session id, provided the
                // snapshot's epoch is still current.
                CaptureSessionIdIfPresent(response, snapshot.Epoch);

                status = (int)response.StatusCode;
                // Lowercased for case-insensitive matching; a missing header becomes empty and
                // falls through to the untyped branch.
                var contentType = (HeaderValue(response, "Content-Type") ?? string.Empty).ToLowerInvariant();

                if (IsSuccessStatus(status))
                {
                    // Each SSE frame is pushed as its own message; the request id is not used and
                    // malformed frames are skipped.
                    if (contentType.Contains("text/event-stream"))
                    {
                        await ConsumeSseBytesAsync(upstream, cancellationToken).ConfigureAwait(false);
                        return;
                    }

                    if (contentType.Contains("application/json"))
                    {
                        var jsonBytes = await CollectBytesAsync(upstream, cancellationToken).ConfigureAwait(false);
                        // An empty body, as for an accepted notification, produces no message.
                        if (jsonBytes.Length == 0)
                        {
                            return;
                        }

                        PushJsonBody(jsonBytes, requestId);
                        return;
                    }

                    // Bodies of any other content type are still decoded as JSON-RPC.
                    var other = await CollectBytesAsync(upstream, cancellationToken).ConfigureAwait(false);
                    if (other.Length == 0)
                    {
                        return;
                    }

                    PushJsonBody(other, requestId);
                    return;
                }

                // Read before leaving the using block, since the stream is gone once the response
                // is disposed.
                data = await CollectBytesAsync(upstream, cancellationToken).ConfigureAwait(false);
                challenge = HeaderValue(response, "WWW-Authenticate");
            }

            // During startup, 404 and 401 go straight to the client because there is no complete
            // handshake to rely on.
            if (allowRecovery && IsStartupComplete())
            {
                // 401: the credentials were rejected; 404: the session is gone. Anything else is
                // surfaced to the client as-is.
                if (status == 404 || status == 401)
                {
                    var trigger = status == 401 ? RecoveryTrigger.AuthRejected : RecoveryTrigger.SessionNotFound;
                    if (await RecoverSessionAsync(snapshot.SessionId, trigger).ConfigureAwait(false))
                    {
                        await PerformRequestAsync(body, requestId, allowRecovery: false, cancellationToken).ConfigureAwait(false);
                        return;
                    }
                }
            }

            HandleNonSuccessResponse(status, challenge, data, requestId);
        }

        /// <summary>
        /// Loops because another recovery may be registered between one finishing and the gate
        /// being re-entered.
        /// </summary>
        private async Task<RequestSnapshot> WaitForRecoveryAndSnapshotAsync()
        {
            while (true)
            {
                RecoveryOperation recovery;
                lock (gate)
                {
                    recovery = recoveryTask;
                    if (recovery == null)
                    {
                        return TakeSnapshotLocked();
                    }
                }

                await recovery.Completion.ConfigureAwait(false);
                lock (gate)
                {
                    if (ReferenceEquals(recoveryTask, recovery))
                    {
                        recoveryTask = null;
                    }
                }
            }
        }

        /// <summary>
        /// The caller must hold the gate so the five values belong to the same moment.
        /// </summary>
        private RequestSnapshot TakeSnapshotLocked()
        {
            return new RequestSnapshot(urlSession, endpoint, bearerToken, sessionId, sessionEpoch);
        }

        /// <summary>
        /// Connection: close makes each request use its own connection. The session header is
        /// omitted while no id is known, which is how a fresh initialize goes out. A null token
        /// yields the header value "Bearer ".
        /// </summary>
        private static HttpRequestMessage MakeUpstreamRequest(byte[] body, RequestSnapshot snapshot)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, snapshot.Endpoint);
            var content = new ByteArrayContent(body);
            content.Headers.TryAddWithoutValidation("Content-Type", "application/json");
            request.Content = content;
            request.Headers.TryAddWithoutValidation("Accept", "application/json, text/event-stream");
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + snapshot.BearerToken);
            if (snapshot.SessionId != null)
            {
                request.Headers.TryAddWithoutValidation("Mcp-Session-Id", snapshot.SessionId);
            }

            request.Headers.ExpectContinue = false;
            request.Headers.ConnectionClose = true;
            return request;
        }

        /// <summary>
        /// Sends DELETE with the current endpoint, token and client, drains the response body, and
        /// logs rather than throws on any failure.
        /// </summary>
        private async Task TerminateRemoteSessionAsync(string remoteSessionId, CancellationToken cancellationToken)
        {
            try
            {
                Uri session;
                string token;
                UpstreamSession upstreamSession;
                lock (gate)
                {
                    session = endpoint;
                    token = bearerToken;
                    upstreamSession = urlSession;
                }

                var request = new HttpRequestMessage(HttpMethod.Delete, session);
                request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
                request.Headers.TryAddWithoutValidation("Mcp-Session-Id", remoteSessionId);
                request.Headers.ExpectContinue = false;
                request.Headers.ConnectionClose = true;
                using (var response = await upstreamSession.SendAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    await CollectBytesAsync(response, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception error)
            {
                Log(MCPBridgeLogLevel.Warning, "HTTP session cleanup failed: " + Describe(error));
            }
        }

        /// <summary>
        /// Feeds the decoder one complete line at a time. Cancellation is checked per byte and
        /// returns without flushing a partial line.
        /// </summary>
        private async Task ConsumeSseBytesAsync(UpstreamResponse upstream, CancellationToken cancellationToken)
        {
            var decoder = new SseDecoder();
            // A complete SSE line is buffered until its \n is seen, then fed to the decoder.
            var chunk = new MemoryStream();
            var buffer = new byte[ReadChunkSize];
            while (true)
            {
                var read = await upstream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                if (read <= 0)
                {
                    break;
                }

                for (var i = 0; i < read; i++)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    var byteValue = buffer[i];
                    chunk.WriteByte(byteValue);
                    if (byteValue != (byte)'\n')
                    {
                        continue;
                    }

                    // The copy includes the trailing newline; clearing the buffer starts the next
                    // line.
                    var frames = decoder.Feed(chunk.ToArray());
                    chunk.SetLength(0);
                    foreach (var frame in frames)
                    {
                        PushSseFrame(frame);
                    }
                }
            }

            // Feeds a final line that had no newline before the stream ended so its frame is not
            // lost.
            if (chunk.Length > 0)
            {
                foreach (var frame in decoder.Feed(chunk.ToArray()))
                {
                    PushSseFrame(frame);
                }
            }
        }

        /// <summary>
        /// Reads until the stream returns zero. On cancellation it returns what was collected
        /// before the last read, without that read's bytes.
        /// </summary>
        private static async Task<byte[]> CollectBytesAsync(UpstreamResponse upstream, CancellationToken cancellationToken)
        {
            using (var data = new MemoryStream())
            {
                var buffer = new byte[ReadChunkSize];
                while (true)
                {
                    var read = await upstream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                    if (read <= 0)
                    {
                        break;
                    }

                    if (cancellationToken.IsCancellationRequested)
                    {
                        return data.ToArray();
                    }

                    data.Write(buffer, 0, read);
                }

                return data.ToArray();
            }
        }

        /// <summary>
        /// Frames without data are ignored; an undecodable frame is logged and dropped, so no error
        /// is emitted for it.
        /// </summary>
        private void PushSseFrame(SseFrame frame)
        {
            var bytes = WireText.Utf8.GetBytes(frame.Data ?? string.Empty);
            if (bytes.Length == 0)
            {
                return;
            }

            try
            {
                var message = JsonRpcCodec.Decode(bytes);
                Inbound.Yield(message);
            }
            catch (Exception error)
            {
                Log(MCPBridgeLogLevel.Warning, "SSE: skipping malformed JSON-RPC frame: " + Describe(error));
            }
        }

        /// <summary>
        /// A body that does not decode becomes a parse-error response addressed to the fallback id,
        /// which is the request's id and null for notifications.
        /// </summary>
        private void PushJsonBody(byte[] data, JsonRpcId fallbackId)
        {
            JsonRpcMessage message;
            try
            {
                message = JsonRpcCodec.Decode(data);
            }
            catch (Exception error)
            {
                Log(MCPBridgeLogLevel.Warning, "HTTP: malformed JSON-RPC body: " + Describe(error));
                var parseError = MCPProtocolError.ParseError(Describe(error));
                Inbound.Yield(parseError.ToJsonRpcErrorResponse(fallbackId));
                return;
            }

            Inbound.Yield(message);
        }

        /// <summary>
        /// Notifications get no reply. Otherwise a body that decodes as a JSON-RPC success or error
        /// response is forwarded as the server sent it; anything else is mapped from the status.
        /// </summary>
        private void HandleNonSuccessResponse(int status, string challengeHeader, byte[] body, JsonRpcId requestId)
        {
            if (requestId == null)
            {
                Log(MCPBridgeLogLevel.Warning, "HTTP " + status.ToString(CultureInfo.InvariantCulture) + " for notification (no response will be emitted)");
                return;
            }

            if (body.Length > 0)
            {
                JsonRpcMessage decoded = null;
                try
                {
                    decoded = JsonRpcCodec.Decode(body);
                }
                catch (Exception)
                {
                    // A body that is not JSON-RPC is not an error here; the status mapping below
                    // handles it.
                    decoded = null;
                }

                if (decoded is JsonRpcErrorResponse errorResponse)
                {
                    Inbound.Yield(errorResponse);
                    return;
                }

                if (decoded is JsonRpcSuccessResponse successResponse)
                {
                    Inbound.Yield(successResponse);
                    return;
                }
            }

            var challenge = challengeHeader ?? DefaultChallenge;
            var protocolError = ProtocolErrorFor(status, body, challenge);
            Inbound.Yield(protocolError.ToJsonRpcErrorResponse(requestId));
        }

        /// <summary>
        /// A send cancelled by CloseAsync is not reported. Other failures are logged, and only
        /// requests with an id get an internal-error response.
        /// </summary>
        private void HandleSendError(Exception error, JsonRpcId requestId, CancellationToken cancellationToken)
        {
            // A cancelled send is not reported.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            Log(MCPBridgeLogLevel.Error, "HTTP send failed: " + Describe(error));
            if (requestId == null)
            {
                return;
            }

            var protocolError = MCPProtocolError.InternalError(Describe(error));
            Inbound.Yield(protocolError.ToJsonRpcErrorResponse(requestId));
        }

        /// <summary>
        /// Example: a request snapshotted at epoch 3 whose response arrives after recovery moved to
        /// epoch 4 is ignored. A response without the header never clears a known id.
        /// </summary>
        private void CaptureSessionIdIfPresent(HttpResponseMessage response, int epoch)
        {
            var id = HeaderValue(response, "Mcp-Session-Id");
            lock (gate)
            {
                if (epoch != sessionEpoch)
                {
                    return;
                }

                if (id == null)
                {
                    return;
                }

                sessionId = id;
            }
        }

        /// <summary>
        /// The caller must hold the gate. Returns early when a loop already exists, so repeated
        /// calls start one loop.
        /// </summary>
        private void StartKeepAliveLocked()
        {
            if (keepAliveTask != null)
            {
                return;
            }

            var cancellation = new CancellationTokenSource();
            var token = cancellation.Token;
            keepAliveCancellation = cancellation;
            keepAliveTask = Task.Run(() => RunKeepAliveLoopAsync(token));
        }

        // Pings the server every 300s to keep the session alive; a 404/401 answer starts session recovery.
        private async Task RunKeepAliveLoopAsync(CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        // The cancellation exception is swallowed; the check that follows ends the
                        // loop.
                        await Task.Delay(KeepAliveIntervalMilliseconds, cancellationToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                    }

                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    if (IsClosed())
                    {
                        return;
                    }

                    // SendKeepAlivePingAsync catches its own errors, so one failed ping does not
                    // stop the loop.
                    await SendKeepAlivePingAsync(cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception error)
            {
                Log(MCPBridgeLogLevel.Warning, "Keep-alive ping failed: " + Describe(error));
            }
        }

        /// <summary>
        /// Skips the ping while closed, while a recovery runs or before any session id exists. The
        /// id captured here lets RecoverSessionAsync tell whether someone else has already replaced
        /// the session.
        /// </summary>
        private async Task SendKeepAlivePingAsync(CancellationToken cancellationToken)
        {
            string staleSessionId;
            lock (gate)
            {
                if (isClosed || recoveryTask != null || sessionId == null)
                {
                    return;
                }

                staleSessionId = sessionId;
            }

            byte[] body;
            try
            {
                // An encoding failure quietly skips this ping.
                body = JsonRpcCodec.Encode(new JsonRpcRequest(JsonRpcId.String(KeepAlivePingId), "ping"));
            }
            catch (Exception)
            {
                return;
            }

            try
            {
                // Only the status matters; the server's reply to the ping is drained and
                // discarded.
                var status = await PerformRawRequestAsync(body, cancellationToken).ConfigureAwait(false);
                if (status == 404 || status == 401)
                {
                    var trigger = status == 401 ? RecoveryTrigger.AuthRejected : RecoveryTrigger.SessionNotFound;
                    await RecoverSessionAsync(staleSessionId, trigger).ConfigureAwait(false);
                    return;
                }

                if (!IsSuccessStatus(status))
                {
                    Log(MCPBridgeLogLevel.Warning, "Keep-alive ping returned HTTP " + status.ToString(CultureInfo.InvariantCulture));
                }
            }
            catch (Exception error)
            {
                Log(MCPBridgeLogLevel.Warning, "Keep-alive ping failed: " + Describe(error));
            }
        }

        // Sends a body with the current session headers, captures the session id, and returns the status
        // code without dispatching the response. The response body is drained and discarded.
        private async Task<int> PerformRawRequestAsync(byte[] body, CancellationToken cancellationToken)
        {
            // Unlike PerformRequestAsync this does not wait for recovery; the handshake replay
            // runs through here while a recovery is in progress and would otherwise wait on
            // itself.
            RequestSnapshot snapshot;
            lock (gate)
            {
                snapshot = TakeSnapshotLocked();
            }

            using (var upstream = await snapshot.Session.SendAsync(MakeUpstreamRequest(body, snapshot), cancellationToken).ConfigureAwait(false))
            {
                CaptureSessionIdIfPresent(upstream.Response, snapshot.Epoch);
                await CollectBytesAsync(upstream, cancellationToken).ConfigureAwait(false);
                return (int)upstream.Response.StatusCode;
            }
        }

        /// <summary>
        /// Coalesces concurrent recoveries. Returns true when a usable session exists afterwards,
        /// either rebuilt here or by another caller; returns false when closed or the rebuild
        /// failed. A null stale id always starts or joins a recovery.
        /// </summary>
        private async Task<bool> RecoverSessionAsync(string staleSessionId, RecoveryTrigger trigger)
        {
            RecoveryOperation started = null;
            while (started == null)
            {
                RecoveryOperation inFlight;
                lock (gate)
                {
                    inFlight = recoveryTask;
                    if (inFlight == null)
                    {
                        // Example: a request failed on session "A", but sessionId is already "B"
                        // because another recovery finished, so it returns true without a new
                        // handshake.
                        if (staleSessionId != null && sessionId != staleSessionId)
                        {
                            return sessionId != null;
                        }

                        if (isClosed)
                        {
                            return false;
                        }

                        started = new RecoveryOperation();
                        recoveryTask = started;
                    }
                }

                if (inFlight != null)
                {
                    // After the other recovery settles, the loop rechecks and may start its own if
                    // the session id still matches the stale one.
                    await inFlight.Completion.ConfigureAwait(false);
                    lock (gate)
                    {
                        if (ReferenceEquals(recoveryTask, inFlight))
                        {
                            recoveryTask = null;
                        }

                        if (staleSessionId != null && sessionId != staleSessionId)
                        {
                            return sessionId != null;
                        }

                        if (isClosed)
                        {
                            return false;
                        }
                    }
                }
            }

            // Registration above happens under the gate before StartRecovery, so concurrent
            // callers see this operation and wait on it.
            StartRecovery(started, trigger);
            var result = await started.Completion.ConfigureAwait(false);
            lock (gate)
            {
                if (ReferenceEquals(recoveryTask, started))
                {
                    recoveryTask = null;
                }
            }

            return result;
        }

        /// <summary>
        /// The body runs on the thread pool and cannot throw back to the caller; the operation's
        /// token lets CloseAsync cancel the replay.
        /// </summary>
        private void StartRecovery(RecoveryOperation operation, RecoveryTrigger trigger)
        {
            // The recovery runs off the caller path and always completes the operation.
            Task.Run(async () =>
            {
                var recovered = false;
                try
                {
                    recovered = await PerformRecoveryAsync(trigger, operation.Token).ConfigureAwait(false);
                }
                catch (Exception error)
                {
                    Log(MCPBridgeLogLevel.Warning, "Session recovery failed: " + Describe(error));
                }
                finally
                {
                    operation.Complete(recovered);
                }
            });
        }

        /// <summary>
        /// Returns false without contacting the server when closed or when no handshake is cached.
        /// Otherwise optionally refreshes credentials, replays the handshake, deletes the stale
        /// session on success and restores the stale id on failure.
        /// </summary>
        private async Task<bool> PerformRecoveryAsync(RecoveryTrigger trigger, CancellationToken cancellationToken)
        {
            byte[] initializeBody;
            byte[] initializedBody;
            string staleSessionId;
            lock (gate)
            {
                if (isClosed)
                {
                    return false;
                }

                if (cachedInitializeBody == null || cachedInitializedBody == null)
                {
                    return false;
                }

                initializeBody = cachedInitializeBody;
                initializedBody = cachedInitializedBody;
                staleSessionId = sessionId;
                // Published so CloseAsync can still delete the old session while sessionId is null
                // mid-rebuild; the finally block clears it.
                recoverySavedSessionId = staleSessionId;
            }

            try
            {
                // A 404 first retries with the current credentials; 401 and connection failures
                // refresh first, since the server may have moved or rotated the token.
                if (trigger != RecoveryTrigger.SessionNotFound)
                {
                    string previousToken;
                    Uri previousEndpoint;
                    lock (gate)
                    {
                        previousToken = bearerToken;
                        previousEndpoint = endpoint;
                    }

                    if (!await RefreshCredentialsAsync().ConfigureAwait(false))
                    {
                        return false;
                    }

                    bool unchanged;
                    bool closed;
                    lock (gate)
                    {
                        unchanged = string.Equals(bearerToken, previousToken, StringComparison.Ordinal) && SameEndpoint(endpoint, previousEndpoint);
                        closed = isClosed;
                    }

                    // Replaying with the same token would be rejected again. A connection failure
                    // with unchanged credentials still replays.
                    if (trigger == RecoveryTrigger.AuthRejected && unchanged)
                    {
                        Log(MCPBridgeLogLevel.Warning, "Session recovery skipped: credential refresh returned the same rejected credentials");
                        return false;
                    }

                    if (closed)
                    {
                        return false;
                    }
                }

                // A 404-triggered recovery gets one extra attempt after refreshing credentials if
                // the first replay fails; the other triggers get one attempt.
                var interior = trigger == RecoveryTrigger.SessionNotFound;
                while (true)
                {
                    lock (gate)
                    {
                        // The new epoch stops late responses from old requests overwriting the id
                        // the replay captures; the null id makes the replayed initialize go out
                        // without a session header.
                        sessionEpoch += 1;
                        sessionId = null;
                    }

                    if (await ReplayStartupAsync(initializeBody, initializedBody, cancellationToken).ConfigureAwait(false))
                    {
                        if (IsClosed())
                        {
                            // Closed during the replay: the freshly minted session is deleted and
                            // the old id restored for CloseAsync.
                            await AbandonRecoveredSessionAsync(staleSessionId).ConfigureAwait(false);
                            return false;
                        }

                        if (staleSessionId != null)
                        {
                            // The replaced session is deleted on the server once the new one is
                            // ready.
                            await TerminateRemoteSessionAsync(staleSessionId, cancellationToken).ConfigureAwait(false);
                        }

                        Log(MCPBridgeLogLevel.Info, "Recovered MCP session with a fresh initialize handshake");
                        return true;
                    }

                    if (!interior || IsClosed())
                    {
                        break;
                    }

                    interior = false;
                    // Deletes whatever id the failed replay produced before trying again with
                    // fresh credentials.
                    await AbandonRecoveredSessionAsync(null).ConfigureAwait(false);
                    if (!await RefreshCredentialsAsync().ConfigureAwait(false) || IsClosed())
                    {
                        break;
                    }
                }

                // Failure: deletes any minted session and puts the stale id back.
                await AbandonRecoveredSessionAsync(staleSessionId).ConfigureAwait(false);
                return false;
            }
            finally
            {
                lock (gate)
                {
                    recoverySavedSessionId = null;
                }
            }
        }

        /// <summary>
        /// Deletes the current id on the server when it differs from previousSessionId, then
        /// restores previousSessionId. Example: previous "A", replay minted "B": "B" is deleted and
        /// sessionId is "A" again.
        /// </summary>
        private async Task AbandonRecoveredSessionAsync(string previousSessionId)
        {
            var mintedId = CurrentSessionId();
            if (mintedId != null && !string.Equals(mintedId, previousSessionId, StringComparison.Ordinal))
            {
                await Task.Run(() => TerminateRemoteSessionAsync(mintedId, CancellationToken.None)).ConfigureAwait(false);
            }

            lock (gate)
            {
                sessionId = previousSessionId;
            }
        }

        // initialize and notifications/initialized are sent as ordinary requests so a fresh session id
        // is captured the standard way.
        private async Task<bool> ReplayStartupAsync(byte[] initializeBody, byte[] initializedBody, CancellationToken cancellationToken)
        {
            try
            {
                // The replayed initialize reply is discarded, so the client never sees a second
                // initialize result; it must return 2xx and yield a session id before initialized
                // is sent.
                var initializeStatus = await PerformRawRequestAsync(initializeBody, cancellationToken).ConfigureAwait(false);
                if (!IsSuccessStatus(initializeStatus))
                {
                    Log(MCPBridgeLogLevel.Warning, "Session recovery: initialize replay returned HTTP " + initializeStatus.ToString(CultureInfo.InvariantCulture));
                    return false;
                }

                if (CurrentSessionId() == null)
                {
                    Log(MCPBridgeLogLevel.Warning, "Session recovery: server did not return a session id");
                    return false;
                }

                var initializedStatus = await PerformRawRequestAsync(initializedBody, cancellationToken).ConfigureAwait(false);
                return IsSuccessStatus(initializedStatus);
            }
            catch (Exception error)
            {
                Log(MCPBridgeLogLevel.Warning, "Session recovery failed: " + Describe(error));
                return false;
            }
        }

        /// <summary>
        /// Returns false when there is no provider or it throws or yields null; a null task is
        /// treated as a null configuration. On success it swaps endpoint and token, rebuilds the
        /// client if the fingerprint changed, and invalidates the old client outside the gate.
        /// </summary>
        private async Task<bool> RefreshCredentialsAsync()
        {
            var provider = credentialsProvider;
            if (provider == null)
            {
                return false;
            }

            MCPStreamableHttpClientConfiguration refreshed;
            try
            {
                refreshed = await (provider() ?? Task.FromResult<MCPStreamableHttpClientConfiguration>(null)).ConfigureAwait(false);
            }
            catch
            {
                refreshed = null;
            }

            if (refreshed == null)
            {
                Log(MCPBridgeLogLevel.Warning, "MCP credential refresh failed");
                return false;
            }

            UpstreamSession obsoleteSession = null;
            var fingerprintConflict = false;
            lock (gate)
            {
                endpoint = refreshed.Endpoint;
                bearerToken = refreshed.BearerToken;

                // Ordinal comparison; a change between null and a value also counts as a change.
                if (!string.Equals(refreshed.TlsCertFingerprint, tlsCertFingerprint, StringComparison.Ordinal))
                {
                    tlsCertFingerprint = refreshed.TlsCertFingerprint;
                    if (usesInjectedUrlSession)
                    {
                        fingerprintConflict = true;
                    }
                    else
                    {
                        obsoleteSession = urlSession;
                        urlSession = MakeUrlSession(refreshed.RequestTimeout, tlsCertFingerprint, errorLogger);
                    }
                }
            }

            if (fingerprintConflict)
            {
                Log(MCPBridgeLogLevel.Warning, "TLS fingerprint changed but URLSession was injected by the caller; keeping it");
            }

            // Cancels requests still running on the old client; Translate reports them as
            // Cancelled, which IsConnectionFailure accepts.
            obsoleteSession?.InvalidateAndCancel();
            return true;
        }

        private static bool SameEndpoint(Uri lhs, Uri rhs)
        {
            return string.Equals(lhs.OriginalString, rhs.OriginalString, StringComparison.Ordinal);
        }

        /// <summary>
        /// Only classified upstream errors qualify. Cancelled qualifies only when the request's own
        /// token was not cancelled, as when the client was invalidated underneath it; TimedOut
        /// never qualifies.
        /// </summary>
        private static bool IsConnectionFailure(Exception error, CancellationToken cancellationToken)
        {
            if (!(error is UpstreamTransportError upstream))
            {
                return false;
            }

            switch (upstream.Code)
            {
                case UpstreamErrorCode.CannotConnectToHost:
                    return true;
                case UpstreamErrorCode.Cancelled:
                case UpstreamErrorCode.SecureConnectionFailed:
                case UpstreamErrorCode.ServerCertificateUntrusted:
                    return !cancellationToken.IsCancellationRequested;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Walks the inner-exception chain and the first recognized cause decides the code.
        /// AuthenticationException is what SslStream raises when a TLS handshake fails.
        /// Unrecognized errors are returned unchanged.
        /// </summary>
        private static Exception ClassifyTransportFailure(Exception error)
        {
            if (error is OperationCanceledException)
            {
                return new UpstreamTransportError(UpstreamErrorCode.Cancelled, CancelledDescription, error);
            }

            for (var current = error; current != null; current = current.InnerException)
            {
                if (current is WebException web)
                {
                    switch (web.Status)
                    {
                        case WebExceptionStatus.ConnectFailure:
                            return new UpstreamTransportError(UpstreamErrorCode.CannotConnectToHost, Describe(error), error);
                        case WebExceptionStatus.TrustFailure:
                            return new UpstreamTransportError(UpstreamErrorCode.ServerCertificateUntrusted, Describe(error), error);
                        case WebExceptionStatus.SecureChannelFailure:
                            return new UpstreamTransportError(UpstreamErrorCode.SecureConnectionFailed, Describe(error), error);
                        case WebExceptionStatus.RequestCanceled:
                            return new UpstreamTransportError(UpstreamErrorCode.Cancelled, CancelledDescription, error);
                    }
                }

                if (current is SocketException socket && socket.SocketErrorCode == SocketError.ConnectionRefused)
                {
                    return new UpstreamTransportError(UpstreamErrorCode.CannotConnectToHost, Describe(error), error);
                }

                if (current is AuthenticationException)
                {
                    return new UpstreamTransportError(UpstreamErrorCode.SecureConnectionFailed, Describe(error), error);
                }
            }

            return error;
        }

        /// <summary>
        /// Looks in the response headers, then the content headers, where Content-Type lives. Names
        /// match case-insensitively; multiple values are joined with ", ".
        /// </summary>
        private static string HeaderValue(HttpResponseMessage response, string name)
        {
            foreach (var header in response.Headers)
            {
                if (string.Equals(header.Key, name, StringComparison.OrdinalIgnoreCase))
                {
                    return string.Join(", ", header.Value);
                }
            }

            var content = response.Content;
            if (content != null)
            {
                foreach (var header in content.Headers)
                {
                    if (string.Equals(header.Key, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return string.Join(", ", header.Value);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// The message is the body decoded as text, "HTTP &lt;status&gt;" when the body is not
        /// valid text, or empty when there is no body. Example: a 404 with an empty body gives
        /// "Session not found"; a 401 uses the challenge instead of the body.
        /// </summary>
        private static MCPProtocolError ProtocolErrorFor(int status, byte[] body, string challenge)
        {
            var message = body.Length > 0
                ? (WireText.DecodeStrict(body) ?? "HTTP " + status.ToString(CultureInfo.InvariantCulture))
                : string.Empty;

            switch (status)
            {
                case 400:
                    return MCPProtocolError.InvalidRequest(message);
                case 401:
                    return MCPProtocolError.Unauthenticated(challenge);
                case 403:
                    return MCPProtocolError.Forbidden(message);
                case 404:
                    return MCPProtocolError.SessionNotFound(message.Length == 0 ? "Session not found" : message);
                case 406:
                    return MCPProtocolError.NotAcceptable();
                case 413:
                    return MCPProtocolError.PayloadTooLarge();
                case 415:
                    return MCPProtocolError.UnsupportedMediaType();
                case 429:
                    return MCPProtocolError.RateLimited();
                case 503:
                    return MCPProtocolError.ServiceUnavailable();
                default:
                    return MCPProtocolError.InternalError(message);
            }
        }

        private static bool IsSuccessStatus(int status)
        {
            return status >= 200 && status < 300;
        }

        /// <summary>
        /// Known error types use their message and a single-item aggregate is unwrapped. Otherwise
        /// up to eight distinct messages along the inner chain are joined, e.g. "Request failed
        /// ---&gt; Connection refused"; with no messages the type name is used.
        /// </summary>
        private static string Describe(Exception error)
        {
            if (error is UpstreamTransportError || error is MCPTransportError || error is JsonRpcDecodingError || error is MCPProtocolError)
            {
                return error.Message;
            }

            if (error is AggregateException aggregate && aggregate.InnerExceptions.Count == 1)
            {
                return Describe(aggregate.InnerExceptions[0]);
            }

            var parts = new List<string>();
            for (var current = error; current != null && parts.Count < 8; current = current.InnerException)
            {
                var message = current.Message;
                if (!string.IsNullOrEmpty(message) && !parts.Contains(message))
                {
                    parts.Add(message);
                }
            }

            return parts.Count == 0 ? error.GetType().Name : string.Join(" ---> ", parts);
        }

        private void Log(MCPBridgeLogLevel level, string message)
        {
            LogQuietly(errorLogger, level, message);
        }

        // For a sink that throws: bridge diagnostics must never tear down the transport.
        private static void LogQuietly(IMCPBridgeLogger logger, MCPBridgeLogLevel level, string message)
        {
            if (logger == null)
            {
                return;
            }

            try
            {
                logger.Log(level, message);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Cancelling an already disposed source is ignored, so shutdown paths can call this
        /// freely.
        /// </summary>
        private static void CancelQuietly(CancellationTokenSource cancellation)
        {
            if (cancellation == null)
            {
                return;
            }

            try
            {
                cancellation.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
            catch (AggregateException)
            {
                // An observer callback that throws must not abort transport shutdown.
            }
        }

        /// <summary>
        /// Converts seconds to a timeout, rounding up to whole milliseconds: 30 gives 30000 ms and
        /// 0.0004 gives 1 ms. NaN, infinity, zero, negatives and values of int.MaxValue
        /// milliseconds or more disable the timeout.
        /// </summary>
        private static TimeSpan IdleTimeoutFor(double seconds)
        {
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds <= 0)
            {
                return Timeout.InfiniteTimeSpan;
            }

            var ceilingMilliseconds = Math.Ceiling(seconds * 1000.0);
            if (ceilingMilliseconds >= int.MaxValue)
            {
                return Timeout.InfiniteTimeSpan;
            }

            return TimeSpan.FromMilliseconds(ceilingMilliseconds);
        }

        /// <summary>
        /// CancelAfter restarts the countdown, so the timeout measures idle time before the send
        /// and between reads rather than total request time.
        /// </summary>
        private static void RestartIdleTimer(CancellationTokenSource idle, TimeSpan timeout)
        {
            try
            {
                idle.CancelAfter(timeout);
            }
            catch (ObjectDisposedException)
            {
                // The request has already finished.
            }
        }

        /// <summary>
        /// Decides whether credentials are refreshed before the handshake replay and whether a 404
        /// gets a second attempt.
        /// </summary>
        private enum RecoveryTrigger
        {
            SessionNotFound,
            AuthRejected,
            ConnectionFailure
        }

        private enum UpstreamErrorCode
        {
            Cancelled,
            TimedOut,
            CannotConnectToHost,
            SecureConnectionFailed,
            ServerCertificateUntrusted
        }

        private sealed class UpstreamTransportError : Exception
        {
            public UpstreamTransportError(UpstreamErrorCode code, string message, Exception inner = null)
                : base(message, inner)
            {
                Code = code;
            }

            public UpstreamErrorCode Code { get; }
        }

        /// <summary>
        /// An immutable view of the shared state for one request; Epoch lets
        /// CaptureSessionIdIfPresent reject ids from superseded requests.
        /// </summary>
        private sealed class RequestSnapshot
        {
            public RequestSnapshot(UpstreamSession session, Uri endpoint, string bearerToken, string sessionId, int epoch)
            {
                Session = session;
                Endpoint = endpoint;
                BearerToken = bearerToken;
                SessionId = sessionId;
                Epoch = epoch;
            }

            public UpstreamSession Session { get; }
            public Uri Endpoint { get; }
            public string BearerToken { get; }
            public string SessionId { get; }
            public int Epoch { get; }
        }

        /// <summary>
        /// Continuations run asynchronously, so waiters do not resume inline on the thread that
        /// calls Complete. Cancel is used by CloseAsync to stop the replay.
        /// </summary>
        private sealed class RecoveryOperation
        {
            private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
            private readonly TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            public CancellationToken Token => cancellation.Token;
            public Task<bool> Completion => completion.Task;

            public void Cancel()
            {
                MCPStreamableHttpClientTransport.CancelQuietly(cancellation);
            }

            public void Complete(bool recovered)
            {
                // TrySetResult ignores a second completion.
                completion.TrySetResult(recovered);
            }
        }

        /// <summary>
        /// Each send is cancelled by whichever fires first: the caller's token, invalidation of
        /// this session, or the per-request idle timer.
        /// </summary>
        private sealed class UpstreamSession
        {
            private readonly HttpClient client;
            private readonly CancellationTokenSource invalidation = new CancellationTokenSource();
            private int invalidated;

            public UpstreamSession(HttpClient client, TimeSpan idleTimeout)
            {
                this.client = client;
                IdleTimeout = idleTimeout;
            }

            public TimeSpan IdleTimeout { get; }

            public bool IsInvalidated => Volatile.Read(ref invalidated) != 0;

            /// <summary>
            /// Interlocked.Exchange lets only the first call cancel and dispose; later calls return
            /// immediately.
            /// </summary>
            public void InvalidateAndCancel()
            {
                if (Interlocked.Exchange(ref invalidated, 1) != 0)
                {
                    return;
                }

                MCPStreamableHttpClientTransport.CancelQuietly(invalidation);
                try
                {
                    client.Dispose();
                }
                catch (Exception)
                {
                    // Requests that have already observed cancellation may still unwind while disposing.
                }
            }

            /// <summary>
            /// Returns once headers arrive. On success, ownership of the request, idle and linked
            /// sources passes to the UpstreamResponse; on failure they are disposed here and the
            /// error is classified.
            /// </summary>
            public async Task<UpstreamResponse> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                var idle = new CancellationTokenSource();
                CancellationTokenSource linked = null;
                try
                {
                    linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, invalidation.Token, idle.Token);
                    MCPStreamableHttpClientTransport.RestartIdleTimer(idle, IdleTimeout);
                    // Checked after the sources exist so a send on a disposed client fails through
                    // the same classification path.
                    if (IsInvalidated)
                    {
                        throw new ObjectDisposedException(typeof(HttpClient).FullName);
                    }

                    HttpResponseMessage response;
                    response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false);
                    if (response == null)
                    {
                        throw MCPTransportError.ReadFailed("non-HTTP response");
                    }

                    return new UpstreamResponse(this, request, response, idle, linked, cancellationToken);
                }
                catch (Exception error)
                {
                    // Classified before idle is disposed, because Translate reads its cancellation
                    // state.
                    var classified = Translate(error, cancellationToken, idle);
                    linked?.Dispose();
                    idle.Dispose();
                    request.Dispose();
                    if (ReferenceEquals(classified, error))
                    {
                        throw;
                    }

                    throw classified;
                }
            }

            /// <summary>
            /// Order sets priority: caller cancellation is Cancelled, an expired idle timer is
            /// TimedOut, invalidation is Cancelled, and anything else goes to
            /// ClassifyTransportFailure.
            /// </summary>
            public Exception Translate(Exception error, CancellationToken cancellationToken, CancellationTokenSource idle)
            {
                if (error is UpstreamTransportError || error is MCPTransportError)
                {
                    return error;
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    return new UpstreamTransportError(UpstreamErrorCode.Cancelled, CancelledDescription, error);
                }

                if (idle.IsCancellationRequested)
                {
                    return new UpstreamTransportError(UpstreamErrorCode.TimedOut, TimedOutDescription, error);
                }

                if (IsInvalidated)
                {
                    return new UpstreamTransportError(UpstreamErrorCode.Cancelled, CancelledDescription, error);
                }

                return MCPStreamableHttpClientTransport.ClassifyTransportFailure(error);
            }
        }

        /// <summary>
        /// Owns the response, the request and both cancellation sources. The registration disposes
        /// the response when the linked token fires, unblocking a read waiting on the network.
        /// </summary>
        private sealed class UpstreamResponse : IDisposable
        {
            private readonly UpstreamSession session;
            private readonly HttpRequestMessage request;
            private readonly CancellationTokenSource idle;
            private readonly CancellationTokenSource linked;
            private readonly CancellationToken cancellationToken;
            private CancellationTokenRegistration abortRegistration;
            private Stream body;
            private int disposed;

            public UpstreamResponse(UpstreamSession session, HttpRequestMessage request, HttpResponseMessage response, CancellationTokenSource idle, CancellationTokenSource linked, CancellationToken cancellationToken)
            {
                this.session = session;
                this.request = request;
                this.idle = idle;
                this.linked = linked;
                this.cancellationToken = cancellationToken;
                Response = response;
                abortRegistration = linked.Token.Register(Abort);
            }

            public HttpResponseMessage Response { get; }

            /// <summary>
            /// Each read restarts the idle timer; the stream is opened lazily on the first read,
            /// and a missing content reads as empty.
            /// </summary>
            public async Task<int> ReadAsync(byte[] buffer, int offset, int count)
            {
                try
                {
                    MCPStreamableHttpClientTransport.RestartIdleTimer(idle, session.IdleTimeout);
                    if (body == null)
                    {
                        var content = Response.Content;
                        body = content == null ? Stream.Null : await content.ReadAsStreamAsync().ConfigureAwait(false);
                    }

                    var count2 = await body.ReadAsync(buffer, offset, count, linked.Token).ConfigureAwait(false);
                    // A read that returns after Abort disposed the response is turned into a
                    // cancellation so it is classified instead of looking like end of stream.
                    linked.Token.ThrowIfCancellationRequested();
                    return count2;
                }
                catch (Exception error) when (!(error is UpstreamTransportError || error is MCPTransportError))
                {
                    var classified = session.Translate(error, cancellationToken, idle);
                    if (ReferenceEquals(classified, error))
                    {
                        throw;
                    }

                    throw classified;
                }
            }

            private void Abort()
            {
                try
                {
                    Response.Dispose();
                }
                catch (Exception)
                {
                }
            }

            /// <summary>
            /// Only the first call does the work; the registration is released first so Abort stops
            /// firing during teardown.
            /// </summary>
            public void Dispose()
            {
                if (Interlocked.Exchange(ref disposed, 1) != 0)
                {
                    return;
                }

                abortRegistration.Dispose();
                try
                {
                    Response.Dispose();
                }
                catch (Exception)
                {
                }

                try
                {
                    request.Dispose();
                }
                catch (Exception)
                {
                }

                linked.Dispose();
                idle.Dispose();
            }
        }

        /// <summary>
        /// The verdict depends only on the fingerprint of the presented certificate; the chain and
        /// sslPolicyErrors are not consulted.
        /// </summary>
        private sealed class CertificatePinningDelegate
        {
            private readonly string expectedFingerprint;
            private readonly IMCPBridgeLogger errorLogger;

            public CertificatePinningDelegate(string expectedFingerprint, IMCPBridgeLogger errorLogger)
            {
                this.expectedFingerprint = expectedFingerprint;
                this.errorLogger = errorLogger;
            }

            public bool Evaluate(HttpRequestMessage request, X509Certificate2 certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
            {
                string actual = null;
                if (certificate != null)
                {
                    try
                    {
                        actual = Sha256Fingerprint(certificate);
                    }
                    catch (Exception)
                    {
                        actual = null;
                    }
                }

                if (actual == null)
                {
                    LogQuietly(errorLogger, MCPBridgeLogLevel.Error, "TLS pinning: empty cert chain");
                    return false;
                }

                if (!string.Equals(actual, expectedFingerprint, StringComparison.OrdinalIgnoreCase))
                {
                    // Only the first eight characters of the observed fingerprint go into the log.
                    var prefix = actual.Length > 8 ? actual.Substring(0, 8) : actual;
                    LogQuietly(errorLogger, MCPBridgeLogLevel.Error, "TLS pinning: cert mismatch (got " + prefix + "...)");
                    return false;
                }

                return true;
            }

            /// <summary>
            /// SHA-256 over the DER bytes, written as uppercase hex pairs joined by colons, e.g.
            /// bytes 0x0A 0xFF give "0A:FF"; a full digest is 95 characters.
            /// </summary>
            private static string Sha256Fingerprint(X509Certificate2 certificate)
            {
                byte[] digest;
                using (var sha = SHA256.Create())
                {
                    digest = sha.ComputeHash(certificate.RawData);
                }

                var builder = new StringBuilder(digest.Length * 3);
                for (var i = 0; i < digest.Length; i++)
                {
                    if (i > 0)
                    {
                        builder.Append(':');
                    }

                    builder.Append(digest[i].ToString("X2", CultureInfo.InvariantCulture));
                }

                return builder.ToString();
            }
        }

        /// <summary>
        /// The handler uses no proxy, cookies, redirects, default credentials or decompression.
        /// Pinning is installed only for a non-null fingerprint, and the client disposes the
        /// handler when the session is invalidated.
        /// </summary>
        private static UpstreamSession MakeUrlSession(double requestTimeout, string tlsCertFingerprint, IMCPBridgeLogger errorLogger)
        {
            var tls = new HttpClientHandler
            {
                UseProxy = false,
                UseCookies = false,
                AllowAutoRedirect = false,
                UseDefaultCredentials = false,
                PreAuthenticate = false,
                AutomaticDecompression = DecompressionMethods.None
            };
            // Some platforms throw NotSupportedException for this setting; the default is then
            // kept.
            try
            {
                tls.MaxConnectionsPerServer = MaxConnectionsPerServer;
            }
            catch (NotSupportedException)
            {
            }

            if (tlsCertFingerprint != null)
            {
                var evaluator = new CertificatePinningDelegate(tlsCertFingerprint, errorLogger);
                tls.ServerCertificateCustomValidationCallback = evaluator.Evaluate;
            }

            var client = new HttpClient(tls, disposeHandler: true) { Timeout = Timeout.InfiniteTimeSpan };
            return new UpstreamSession(client, IdleTimeoutFor(requestTimeout));
        }
    }
}
