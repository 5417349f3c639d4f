/*
 * Wraps one accepted TCP client as a single-request HTTP connection, optionally over TLS. It reads
 * bytes into a growing buffer and hands the accumulated prefix to a caller's data callback until
 * the caller marks the request complete or the connection ends. Responses go out as encoded HTTP
 * heads and bodies or as server-sent event frames, one at a time under a write semaphore, with
 * CORS headers chosen from the origin recorded by SetOrigin. Cancel, Fail, receive errors, end of
 * stream and the optional receive deadline all close the transport once and run the close callback
 * at most once. A single lock object guards the flags and stream references shared by the read
 * loop, writers, the deadline timer and the close paths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace MelsaVel.Source.MCP
{
    internal sealed class HttpConnectionContext
    {
        /// <summary>
        /// Each read asks for up to 64 KiB, and the buffer is grown first whenever less than this
        /// much free space remains after the bytes already held.
        /// </summary>
        private const int ReceiveChunkSize = 64 * 1024;
        /// <summary>
        /// Graceful close waits up to 5 seconds for an in-progress write to release the write lock,
        /// then closes anyway.
        /// </summary>
        private const int CloseWriteWaitMilliseconds = 5000;
        /// <summary>
        /// The TLS shutdown is given 1 second; after that it is abandoned and its eventual
        /// exception is observed.
        /// </summary>
        private const int TlsShutdownWaitMilliseconds = 1000;
        /// <summary>
        /// Draining the peer's remaining bytes shares one 1.5 second deadline across all reads,
        /// using 4 KiB reads, and stops once more than 1 MiB has been read.
        /// </summary>
        private const int PeerCloseWaitMilliseconds = 1500;
        private const int PeerCloseDrainChunkSize = 4096;
        private const int PeerCloseMaxDrainBytes = 1024 * 1024;
        /// <summary>
        /// Shared empty list substituted when callers pass null extra headers.
        /// </summary>
        private static readonly (string name, string value)[] NoExtraHeaders = new (string name, string value)[0];

        private readonly Guid id;
        private readonly TcpClient client;
        private readonly MCPTLSConfiguration tls;
        private readonly MCPHttpServerLimits limits;
        private readonly IPEndPoint remoteEndPoint;
        /// <summary>
        /// The stream that owns the socket and is disposed on close: the raw network stream, or the
        /// SslStream wrapping it.
        /// </summary>
        private Stream transportStream;
        /// <summary>
        /// Set only once the stream can carry responses, which for TLS means after the handshake
        /// succeeds; SendAsync refuses to write while it is null.
        /// </summary>
        private Stream readyStream;
        /// <summary>
        /// Assigned once by Start; while it is null, NotifyClosedAsync does nothing.
        /// </summary>
        private Func<Task> onClosed;
        /// <summary>
        /// Timer source for the connection timeout; completing the request, Cancel, Fail or the
        /// deadline itself clears this field and disposes the source.
        /// </summary>
        private CancellationTokenSource receiveDeadline;
        private string origin;
        private bool started;
        private bool requestComplete;
        private bool cancelled;
        private bool transportClosed;
        /// <summary>
        /// True while a ReadAsync is outstanding; graceful close skips draining then, because the
        /// read loop already owns reads on the socket.
        /// </summary>
        private bool readInFlight;
        /// <summary>
        /// True only if the last successful write was a complete response (a JSON response or a
        /// 204), not SSE headers, frames or raw bytes; only then does graceful close drain the
        /// peer.
        /// </summary>
        private bool responseSelfDelimited;
        /// <summary>
        /// Flipped from 0 to 1 by Interlocked.Exchange so the close callback runs once even when
        /// several paths report closure concurrently.
        /// </summary>
        private int closedNotified;
        /// <summary>
        /// Serializes all writes, and is also taken by graceful close so the shutdown never
        /// interleaves with a write in progress.
        /// </summary>
        private readonly SemaphoreSlim writeLock = new SemaphoreSlim(1, 1);
        private readonly object gate = new object();

        public HttpConnectionContext(Guid id, TcpClient client, MCPTLSConfiguration tls, MCPHttpServerLimits limits)
        {
            this.id = id;
            this.client = client ?? throw new ArgumentNullException(nameof(client));
            this.tls = tls;
            // A null limits object falls back to the standard limits.
            this.limits = limits ?? MCPHttpServerLimits.Standard;
            try
            {
                // Any exception reading the remote endpoint leaves it null, which ClientAddress
                // then reports as loopback.
                remoteEndPoint = client.Client?.RemoteEndPoint as IPEndPoint;
            }
            catch (Exception)
            {
                remoteEndPoint = null;
            }
            try
            {
                // Disables Nagle's algorithm so small response writes are sent at once; failure to
                // set it is ignored.
                client.NoDelay = true;
            }
            catch (Exception)
            {
            }
        }

        public Guid Id => id;

        public bool IsCancelled
        {
            get
            {
                lock (gate)
                {
                    return cancelled;
                }
            }
        }

        public void SetOrigin(string value)
        {
            lock (gate)
            {
                origin = value;
            }
        }

        /// <summary>
        /// Begins reading: the deadline is armed and the read loop runs on a pool thread, so this
        /// returns without waiting for any I/O.
        /// </summary>
        public void Start(Func<ArraySegment<byte>, Task> onData, Func<Task> onClosed)
        {
            if (onData == null)
            {
                throw new ArgumentNullException(nameof(onData));
            }
            if (onClosed == null)
            {
                throw new ArgumentNullException(nameof(onClosed));
            }
            bool immediate;
            lock (gate)
            {
                // A second Start is ignored, so the callbacks and deadline are only ever set up
                // once.
                if (started)
                {
                    return;
                }
                started = true;
                this.onClosed = onClosed;
                // If Cancel ran before Start, Cancel could not notify because no handler existed
                // yet, so Start reports the closure itself and never opens the stream.
                immediate = cancelled;
            }
            if (immediate)
            {
                Task.Run(() => NotifyClosedAsync());
                return;
            }
            StartReceiveDeadline();
            _ = Task.Run(() => RunAsync(onData));
        }

        /// <summary>
        /// The read loop checks this flag before each read, so it stops after the current data
        /// callback returns; the receive deadline is disarmed here as well.
        /// </summary>
        public void MarkRequestComplete()
        {
            CancellationTokenSource cts;
            lock (gate)
            {
                requestComplete = true;
                cts = receiveDeadline;
                receiveDeadline = null;
            }
            DisposeQuietly(cts);
        }

        public MCPClientAddress ClientAddress()
        {
            IPEndPoint endpoint = remoteEndPoint;
            if (endpoint == null)
            {
                return MCPClientAddress.Loopback;
            }
            IPAddress address = endpoint.Address;
            if (address.IsIPv4MappedToIPv6)
            {
                address = address.MapToIPv4();
            }
            if (IPAddress.IsLoopback(address))
            {
                return MCPClientAddress.Loopback;
            }
            return MCPClientAddress.Remote(address.ToString());
        }

        /// <summary>
        /// Header order is Content-Type, Connection: close, the session id if given, caller extras,
        /// then CORS; a null body is sent as empty, and the write is marked self-delimited so
        /// graceful close will drain the peer afterwards.
        /// </summary>
        public Task WriteJsonResponseAsync(byte[] data, Wire.HttpStatus status, MCPSessionId sessionId, IReadOnlyList<(string name, string value)> extraHeaders)
        {
            if (IsCancelled)
            {
                return Task.CompletedTask;
            }
            var headers = new List<(string name, string value)>
            {
                ("Content-Type", "application/json"),
                ("Connection", "close")
            };
            if (sessionId != null)
            {
                headers.Add(("Mcp-Session-Id", sessionId.RawValue));
            }
            if (extraHeaders != null)
            {
                headers.AddRange(extraHeaders);
            }
            headers.AddRange(CorsHeaders());
            var head = new Wire.HttpResponseHead(status, new Wire.HttpHeaders(headers));
            byte[] encoded = Wire.HttpResponseEncoder.Encode(head, data ?? new byte[0]);
            return SendAsync(encoded, selfDelimited: true);
        }

        /// <summary>
        /// Same layout as WriteJsonResponseAsync without a session id header.
        /// </summary>
        public Task WritePlainJsonResponseAsync(Wire.HttpStatus status, byte[] body, IReadOnlyList<(string name, string value)> extraHeaders = null)
        {
            if (IsCancelled)
            {
                return Task.CompletedTask;
            }
            var headers = new List<(string name, string value)>
            {
                ("Content-Type", "application/json"),
                ("Connection", "close")
            };
            headers.AddRange(extraHeaders ?? NoExtraHeaders);
            headers.AddRange(CorsHeaders());
            var head = new Wire.HttpResponseHead(status, new Wire.HttpHeaders(headers));
            byte[] encoded = Wire.HttpResponseEncoder.Encode(head, body ?? new byte[0]);
            return SendAsync(encoded, selfDelimited: true);
        }

        /// <summary>
        /// Sends {"error": message}; if encoding throws, the response still goes out with an empty
        /// body.
        /// </summary>
        public Task WritePlainJsonErrorAsync(Wire.HttpStatus status, string message)
        {
            byte[] data;
            try
            {
                data = Wire.JsonValue.Object(("error", Wire.JsonValue.String(message))).Encode(false);
            }
            catch (Exception)
            {
                data = new byte[0];
            }
            return WritePlainJsonResponseAsync(status, data, null);
        }

        /// <summary>
        /// Adds an error_description member beside error; extra headers are placed before the CORS
        /// headers.
        /// </summary>
        public Task WritePlainJsonErrorAsync(Wire.HttpStatus status, string error, string errorDescription, IReadOnlyList<(string name, string value)> extraHeaders = null)
        {
            byte[] data;
            try
            {
                data = Wire.JsonValue.Object(
                    ("error", Wire.JsonValue.String(error)),
                    ("error_description", Wire.JsonValue.String(errorDescription))).Encode(false);
            }
            catch (Exception)
            {
                data = new byte[0];
            }
            return WritePlainJsonResponseAsync(status, data, extraHeaders ?? NoExtraHeaders);
        }

        /// <summary>
        /// Produces the same bodiless 204 head as WriteNoContentAsync.
        /// </summary>
        public Task WriteOptions204Async()
        {
            return WriteBodilessAsync(Wire.HttpStatus.NoContent);
        }

        public Task WriteNoContentAsync()
        {
            return WriteBodilessAsync(Wire.HttpStatus.NoContent);
        }

        public Task WriteAcceptedAsync()
        {
            return WriteBodilessAsync(Wire.HttpStatus.Accepted);
        }

        /// <summary>
        /// The SSE head uses Connection: keep-alive and a null body, so only the head is written;
        /// the write is not self-delimited, and a null sessionId throws when RawValue is read.
        /// </summary>
        public Task WriteSseStreamHeadersAsync(MCPSessionId sessionId)
        {
            if (IsCancelled)
            {
                return Task.CompletedTask;
            }
            var headers = new List<(string name, string value)>
            {
                ("Content-Type", "text/event-stream"),
                ("Cache-Control", "no-cache"),
                ("Connection", "keep-alive"),
                ("Mcp-Session-Id", sessionId.RawValue)
            };
            headers.AddRange(CorsHeaders());
            var head = new Wire.HttpResponseHead(Wire.HttpStatus.Ok, new Wire.HttpHeaders(headers));
            byte[] encoded = Wire.HttpResponseEncoder.Encode(head, null);
            return SendAsync(encoded);
        }

        /// <summary>
        /// Each frame is encoded and written separately, so frames from concurrent callers are
        /// ordered by the write lock.
        /// </summary>
        public Task WriteSseFrameAsync(Wire.SseFrame frame)
        {
            if (IsCancelled)
            {
                return Task.CompletedTask;
            }
            byte[] wire = Wire.SseEncoder.Encode(frame);
            return SendAsync(wire);
        }

        /// <summary>
        /// Bytes go out exactly as given, with no HTTP or SSE encoding.
        /// </summary>
        public Task WriteRawAsync(byte[] data)
        {
            if (IsCancelled)
            {
                return Task.CompletedTask;
            }
            return SendAsync(data);
        }

        /// <summary>
        /// Only the first call acts: it marks the connection cancelled, disarms the deadline and
        /// starts a graceful close on a pool thread, which notifies only if Start already
        /// registered a handler.
        /// </summary>
        public void Cancel()
        {
            bool notify;
            CancellationTokenSource cts;
            lock (gate)
            {
                if (cancelled)
                {
                    return;
                }
                cancelled = true;
                cts = receiveDeadline;
                receiveDeadline = null;
                notify = started;
            }
            DisposeQuietly(cts);
            _ = Task.Run(() => CloseGracefullyAsync(notify));
        }

        /// <summary>
        /// The origin is copied under the lock, then the CORS lookup runs outside it.
        /// </summary>
        private IReadOnlyList<(string name, string value)> CorsHeaders()
        {
            string value;
            lock (gate)
            {
                value = origin;
            }
            return MCPCorsHeaders.Headers(value);
        }

        /// <summary>
        /// Sends Connection: close plus CORS with no body; only status 204 marks the write
        /// self-delimited, so a 202 from WriteAcceptedAsync leaves responseSelfDelimited false.
        /// </summary>
        private Task WriteBodilessAsync(Wire.HttpStatus status)
        {
            if (IsCancelled)
            {
                return Task.CompletedTask;
            }
            var headers = new List<(string name, string value)>
            {
                ("Connection", "close")
            };
            headers.AddRange(CorsHeaders());
            var head = new Wire.HttpResponseHead(status, new Wire.HttpHeaders(headers));
            byte[] encoded = Wire.HttpResponseEncoder.Encode(head, null);
            return SendAsync(encoded, selfDelimited: status.Code == Wire.HttpStatus.NoContent.Code);
        }

        /// <summary>
        /// OpenStreamAsync returns null both after handling its own failure and when the transport
        /// closed during setup; any other exception here fails the connection and notifies.
        /// </summary>
        private async Task RunAsync(Func<ArraySegment<byte>, Task> onData)
        {
            try
            {
                Stream stream = await OpenStreamAsync().ConfigureAwait(false);
                if (stream == null)
                {
                    return;
                }
                await ReadLoopAsync(stream, onData).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                MelsaVel.Notice("Connection " + MCPUuid.Format(id) + " failed: " + ex.Message);
                Fail();
                await NotifyClosedAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Each step rechecks transportClosed under the lock so a concurrent close never leaves a
        /// stream that nothing will dispose.
        /// </summary>
        private async Task<Stream> OpenStreamAsync()
        {
            try
            {
                var network = client.GetStream();
                if (tls == null)
                {
                    lock (gate)
                    {
                        if (transportClosed)
                        {
                            return null;
                        }
                        transportStream = network;
                        readyStream = network;
                    }
                    return network;
                }
                // With leaveInnerStreamOpen false, disposing the SslStream also disposes the
                // network stream.
                var secure = new SslStream(network, leaveInnerStreamOpen: false);
                lock (gate)
                {
                    if (transportClosed)
                    {
                        secure.Dispose();
                        return null;
                    }
                    // Published as the transport before the handshake so a concurrent
                    // CloseTransport can dispose it and abort the handshake.
                    transportStream = secure;
                }
                // Authenticates with the configured certificate and protocols, requiring no client
                // certificate and skipping revocation checks.
                await secure.AuthenticateAsServerAsync(tls.Identity, false, tls.EnabledSslProtocols, false).ConfigureAwait(false);
                lock (gate)
                {
                    if (transportClosed)
                    {
                        return null;
                    }
                    readyStream = secure;
                }
                return secure;
            }
            catch (Exception ex)
            {
                // A setup failure after cancellation comes from the close itself, so it is not
                // logged.
                if (!IsCancelled)
                {
                    MelsaVel.Info("Connection setup failed: " + ex.Message);
                }
                Fail();
                await NotifyClosedAsync().ConfigureAwait(false);
                return null;
            }
        }

        /// <summary>
        /// onData always receives the whole accumulated buffer from offset 0, not just the new
        /// bytes: reads of 100 then 50 bytes produce segments of 100 and then 150 bytes.
        /// </summary>
        private async Task ReadLoopAsync(Stream stream, Func<ArraySegment<byte>, Task> onData)
        {
            byte[] buffer = new byte[ReceiveChunkSize];
            int length = 0;
            for (;;)
            {
                // This early check avoids growing the buffer when the loop is about to stop
                // anyway.
                lock (gate)
                {
                    if (cancelled || requestComplete)
                    {
                        break;
                    }
                }
                // Starting at 65536 bytes, after a 100-byte read only 65436 bytes are free, so the
                // buffer grows to Math.Max(131072, 65636) = 131072.
                if (buffer.Length - length < ReceiveChunkSize)
                {
                    byte[] grown = new byte[Math.Max(buffer.Length * 2, length + ReceiveChunkSize)];
                    Buffer.BlockCopy(buffer, 0, grown, 0, length);
                    buffer = grown;
                }
                int count;
                try
                {
                    lock (gate)
                    {
                        // Rechecked together with setting readInFlight in one locked step, so
                        // graceful close never sees a read about to start as idle.
                        if (cancelled || requestComplete)
                        {
                            break;
                        }
                        readInFlight = true;
                    }
                    try
                    {
                        count = await stream.ReadAsync(buffer, length, ReceiveChunkSize).ConfigureAwait(false);
                    }
                    finally
                    {
                        lock (gate)
                        {
                            readInFlight = false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // After cancellation a read error is expected from the disposed stream, so it
                    // is not logged.
                    if (IsCancelled)
                    {
                        await NotifyClosedAsync().ConfigureAwait(false);
                        return;
                    }
                    MelsaVel.Notice("Receive error: " + ex.Message);
                    Cancel();
                    await NotifyClosedAsync().ConfigureAwait(false);
                    return;
                }
                // Zero bytes means the peer closed its side; Cancel may also notify from graceful
                // close, and closedNotified keeps the callback to one run.
                if (count <= 0)
                {
                    Cancel();
                    await NotifyClosedAsync().ConfigureAwait(false);
                    return;
                }
                length += count;
                try
                {
                    // An exception from the data handler cancels the whole connection.
                    await onData(new ArraySegment<byte>(buffer, 0, length)).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    MelsaVel.Notice("Connection data handler failed: " + ex.Message);
                    Cancel();
                    await NotifyClosedAsync().ConfigureAwait(false);
                    return;
                }
            }
        }

        /// <summary>
        /// Writes under the write lock; once the transport has closed the data is dropped silently,
        /// and before the TLS handshake finishes it is dropped with a log line.
        /// </summary>
        private async Task SendAsync(byte[] data, bool selfDelimited = false)
        {
            bool failed = false;
            await writeLock.WaitAsync().ConfigureAwait(false);
            try
            {
                Stream stream;
                lock (gate)
                {
                    if (transportClosed)
                    {
                        return;
                    }
                    stream = readyStream;
                }
                if (stream == null)
                {
                    MelsaVel.Notice("Send error: connection is not ready");
                    return;
                }
                await stream.WriteAsync(data, 0, data.Length).ConfigureAwait(false);
                await stream.FlushAsync().ConfigureAwait(false);
                // Recorded only after write and flush succeed, so graceful close drains only after
                // a response actually went out.
                lock (gate)
                {
                    responseSelfDelimited = selfDelimited;
                }
            }
            catch (Exception ex)
            {
                // An error after the transport closed is expected from the close and is neither
                // logged nor treated as a failure.
                bool closed;
                lock (gate)
                {
                    closed = transportClosed;
                }
                if (!closed)
                {
                    MelsaVel.Notice("Send error: " + ex.Message);
                    failed = true;
                }
            }
            finally
            {
                writeLock.Release();
            }
            // Failure handling runs after the write lock is released, and the close callback runs
            // on a pool thread rather than inside this call.
            if (failed)
            {
                Fail();
                _ = Task.Run(() => NotifyClosedAsync());
            }
        }

        private void StartReceiveDeadline()
        {
            // Zero, negative, NaN or infinite timeouts disable the deadline; 30 seconds becomes
            // 30000 ms, and huge values are clamped to int.MaxValue - 1 ms because CancelAfter
            // accepts no more.
            double seconds = limits.ConnectionTimeout;
            if (!(seconds > 0) || double.IsInfinity(seconds) || double.IsNaN(seconds))
            {
                return;
            }
            double milliseconds = Math.Min(seconds * 1000.0, int.MaxValue - 1);
            var cts = new CancellationTokenSource();
            cts.Token.Register(() => OnReceiveDeadline(cts, seconds));
            lock (gate)
            {
                // A request completed or cancelled meanwhile means the timer is not needed, so the
                // new source is disposed unarmed.
                if (cancelled || requestComplete)
                {
                    DisposeQuietly(cts);
                    return;
                }
                receiveDeadline = cts;
            }
            // A concurrent MarkRequestComplete or Cancel may already have disposed the source,
            // making CancelAfter throw ObjectDisposedException, which is ignored.
            try
            {
                cts.CancelAfter(TimeSpan.FromMilliseconds(milliseconds));
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void OnReceiveDeadline(CancellationTokenSource source, double seconds)
        {
            try
            {
                lock (gate)
                {
                    // The ReferenceEquals check keeps a stale source from acting, and clearing the
                    // field before Cancel means Cancel finds null and does not dispose the source
                    // from inside its own callback.
                    if (!ReferenceEquals(receiveDeadline, source) || cancelled || requestComplete)
                    {
                        return;
                    }
                    receiveDeadline = null;
                }
                // Seconds are formatted invariantly with up to three decimals, so 2.5 logs as
                // "2.5" and 30 as "30".
                MelsaVel.Info("Connection " + MCPUuid.Format(id) + " did not send a complete request within " + seconds.ToString("0.###", CultureInfo.InvariantCulture) + " seconds; closing");
                Cancel();
            }
            catch (Exception ex)
            {
                MelsaVel.Notice("Receive deadline handling failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Abrupt close: marks the connection cancelled and closes without socket shutdown, lock
        /// wait or draining; it does not notify, so callers do that themselves.
        /// </summary>
        private void Fail()
        {
            CancellationTokenSource cts;
            lock (gate)
            {
                cancelled = true;
                cts = receiveDeadline;
                receiveDeadline = null;
            }
            DisposeQuietly(cts);
            CloseTransport(null);
        }

        // Lets the client read the final bytes before EOF.
        private async Task CloseGracefullyAsync(bool notify)
        {
            // Proceeds even if the write lock was not acquired within the wait, and releases it
            // only when acquired.
            try
            {
                bool acquired = false;
                try
                {
                    acquired = await writeLock.WaitAsync(CloseWriteWaitMilliseconds).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    acquired = false;
                }
                try
                {
                    SslStream secure;
                    lock (gate)
                    {
                        // A TLS stream is shut down before the socket so its closing alert can
                        // still be sent.
                        secure = transportClosed ? null : readyStream as SslStream;
                    }
                    if (secure != null)
                    {
                        try
                        {
                            Task shutdown = secure.ShutdownAsync();
                            if (await Task.WhenAny(shutdown, Task.Delay(TlsShutdownWaitMilliseconds)).ConfigureAwait(false) == shutdown)
                            {
                                await shutdown.ConfigureAwait(false);
                            }
                            else
                            {
                                // Observes the exception of a shutdown that timed out so it is
                                // never reported as unobserved.
                                shutdown.ContinueWith(
                                    t => { _ = t.Exception; },
                                    TaskScheduler.Default);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                    bool drain;
                    lock (gate)
                    {
                        // Drains only when the last write was a complete response and no read is
                        // pending, since the read loop would otherwise compete for the same
                        // socket.
                        drain = !transportClosed && responseSelfDelimited && !readInFlight;
                    }
                    if (drain)
                    {
                        await WaitForPeerCloseAsync().ConfigureAwait(false);
                    }
                    // Sends FIN after any draining, then disposes the stream and closes the
                    // client.
                    CloseTransport(SocketShutdown.Send);
                }
                finally
                {
                    if (acquired)
                    {
                        writeLock.Release();
                    }
                }
            }
            catch (Exception ex)
            {
                MelsaVel.Notice("Connection close failed: " + ex.Message);
            }
            // Notification runs even when closing threw.
            if (notify)
            {
                await NotifyClosedAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Reads and discards bytes from the raw network stream, below any TLS layer, until the
        /// peer closes, the shared deadline passes or more than 1 MiB has been read, whichever
        /// comes first.
        /// </summary>
        private async Task WaitForPeerCloseAsync()
        {
            NetworkStream network;
            try
            {
                network = client.GetStream();
            }
            catch (Exception)
            {
                return;
            }
            byte[] buffer = new byte[PeerCloseDrainChunkSize];
            int drained = 0;
            // Created once, so the 1.5 seconds bounds the whole drain rather than each read.
            Task deadline = Task.Delay(PeerCloseWaitMilliseconds);
            try
            {
                while (drained <= PeerCloseMaxDrainBytes)
                {
                    Task<int> read = network.ReadAsync(buffer, 0, buffer.Length);
                    if (await Task.WhenAny(read, deadline).ConfigureAwait(false) != read)
                    {
                        // The abandoned read keeps running; its exception is observed so it is not
                        // reported as unobserved.
                        read.ContinueWith(
                            t => { _ = t.Exception; },
                            TaskScheduler.Default);
                        return;
                    }
                    int count = await read.ConfigureAwait(false);
                    if (count <= 0)
                    {
                        return;
                    }
                    drained += count;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Only the first call acts; both stream references are cleared under the lock so writers
        /// and the close paths see the transport as gone, and each later step ignores its own
        /// errors.
        /// </summary>
        private void CloseTransport(SocketShutdown? shutdown)
        {
            Stream stream;
            lock (gate)
            {
                if (transportClosed)
                {
                    return;
                }
                transportClosed = true;
                stream = transportStream;
                transportStream = null;
                readyStream = null;
            }
            // Fail passes null, skipping the half-close for an abrupt close.
            if (shutdown != null)
            {
                try
                {
                    client.Client?.Shutdown(shutdown.Value);
                }
                catch (Exception)
                {
                }
            }
            try
            {
                stream?.Dispose();
            }
            catch (Exception)
            {
            }
            try
            {
                client.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Before Start there is no handler, so this returns without consuming the once-flag and a
        /// later call can still notify.
        /// </summary>
        private async Task NotifyClosedAsync()
        {
            Func<Task> handler;
            lock (gate)
            {
                handler = onClosed;
            }
            if (handler == null)
            {
                return;
            }
            // The first caller from any path (read loop, send failure, graceful close, Start)
            // wins; later calls return at once.
            if (Interlocked.Exchange(ref closedNotified, 1) != 0)
            {
                return;
            }
            try
            {
                await handler().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                MelsaVel.Notice("Connection close handler failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Tolerates null, since the deadline field is often already cleared.
        /// </summary>
        private static void DisposeQuietly(CancellationTokenSource cts)
        {
            if (cts == null)
            {
                return;
            }
            try
            {
                cts.Dispose();
            }
            catch (Exception)
            {
            }
        }
    }
}
