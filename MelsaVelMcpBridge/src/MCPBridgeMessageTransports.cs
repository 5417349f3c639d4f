/*
 * Reads newline-delimited JSON-RPC messages from a stdin stream on a long-running background task
 * and writes encoded messages to stdout, alongside a settings holder for a streamable HTTP client.
 * The constructor starts the reader at once. ReadLoop splits incoming bytes into lines, and
 * ProcessLine decodes each line and yields it into the Inbound queue. That queue is finished when
 * input ends, when reading throws, or when CloseAsync runs. The gate lock guards isClosed and the
 * reader's cancellation source, while writeGate keeps concurrent sends from interleaving their
 * lines.
 */
using System;
using System.Buffers;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using MelsaVel.Source.MCP.Wire;

namespace MelsaVel.Source.MCP {
    public sealed class MCPStdioMessageTransport : IMCPMessageTransport {
        const int ReadChunkSize = 64 * 1024;
        const byte LineFeed = (byte)'\n';
        const byte CarriageReturn = (byte)'\r';

        readonly Stream stdin;
        readonly Stream stdout;
        readonly IMCPBridgeLogger errorLogger;
        /// <summary>
        /// Consumers take decoded messages from this queue; it is finished by CloseAsync, by
        /// FinishStream, or with a ReadFailed error when reading throws.
        /// </summary>
        readonly MCPAsyncQueue<JsonRpcMessage> inbound = new MCPAsyncQueue<JsonRpcMessage>();
        /// <summary>
        /// One slot, so a whole line's write and flush finish before another SendAsync begins
        /// writing.
        /// </summary>
        readonly SemaphoreSlim writeGate = new SemaphoreSlim(1, 1);
        readonly object gate = new object();
        /// <summary>
        /// Set by StartReader, and cleared under gate by CloseAsync or FinishStream.
        /// </summary>
        CancellationTokenSource readerCancellation;
        bool isClosed;

        public MCPStdioMessageTransport(
            Stream stdin = null,
            Stream stdout = null,
            IMCPBridgeLogger errorLogger = null) {
            // Null streams fall back to the process console streams.
            this.stdin = stdin ?? Console.OpenStandardInput();
            this.stdout = stdout ?? Console.OpenStandardOutput();
            this.errorLogger = errorLogger;
            // No separate start call is needed; reading begins as soon as the object is built.
            this.StartReader();
        }

        public MCPAsyncQueue<JsonRpcMessage> Inbound {
            get { return this.inbound; }
        }

        public async Task SendAsync(JsonRpcMessage message) {
            // The closed check runs before encoding and before waiting on writeGate, so a close
            // that happens during that wait does not stop this write.
            lock (this.gate) {
                if (this.isClosed) {
                    throw MCPTransportError.Closed();
                }
            }

            byte[] line;
            try {
                // Encoding errors surface as WriteFailed, the same kind as stream write errors.
                line = JsonRpcCodec.EncodeLine(message);
            } catch (Exception error) {
                throw MCPTransportError.WriteFailed(error.Message);
            }

            await this.writeGate.WaitAsync().ConfigureAwait(false);
            try {
                try {
                    await this.stdout.WriteAsync(line, 0, line.Length).ConfigureAwait(false);
                } catch (Exception error) {
                    throw MCPTransportError.WriteFailed(error.Message);
                }
                try {
                    // The line has already been written, so a flush error is swallowed rather than
                    // reported.
                    await this.stdout.FlushAsync().ConfigureAwait(false);
                } catch {
                    // a flush failure should not propagate.
                }
            } finally {
                this.writeGate.Release();
            }
        }

        public Task CloseAsync() {
            CancellationTokenSource cancellation;
            lock (this.gate) {
                if (this.isClosed) {
                    return Task.CompletedTask;
                }
                this.isClosed = true;
                cancellation = this.readerCancellation;
                this.readerCancellation = null;
            }
            // Cancel runs outside the lock. The reader checks the token only between bytes of a
            // chunk, so a Read blocked on stdin keeps waiting.
            cancellation?.Cancel();
            // Finishing here releases consumers without waiting for the reader task to end.
            this.inbound.Finish();
            return Task.CompletedTask;
        }

        void StartReader() {
            CancellationTokenSource cancellation;
            lock (this.gate) {
                if (this.isClosed) {
                    return;
                }
                cancellation = new CancellationTokenSource();
                this.readerCancellation = cancellation;
            }

            var token = cancellation.Token;
            // LongRunning keeps the blocking ReadLoop off the shared pool threads.
            Task.Factory.StartNew(() => {
                try {
                    this.ReadLoop(token);
                } catch (Exception error) {
                    this.errorLogger?.Log(MCPBridgeLogLevel.Error, "stdio read failed: " + error.Message);
                    this.inbound.Finish(MCPTransportError.ReadFailed(error.Message));
                }
                // Runs after both normal and failed exits from ReadLoop, so the transport is
                // marked closed either way.
                this.FinishStream();
            }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        /// <summary>
        /// Marks the transport closed when input ends on its own, so later SendAsync calls throw
        /// Closed; it does nothing if CloseAsync already ran.
        /// </summary>
        void FinishStream() {
            lock (this.gate) {
                if (this.isClosed) {
                    return;
                }
                this.isClosed = true;
                this.readerCancellation = null;
            }
            this.inbound.Finish();
        }

        /// <summary>
        /// Buffer for one line that is reused across lines and only grows by doubling; for example,
        /// the 4097th byte grows it from 4096 to 8192 bytes.
        /// </summary>
        sealed class LineBuffer {
            public byte[] Bytes = new byte[4 * 1024];
            public int Length;

            public void Append(byte value) {
                if (this.Length == this.Bytes.Length) {
                    var grown = new byte[this.Bytes.Length * 2];
                    Buffer.BlockCopy(this.Bytes, 0, grown, 0, this.Length);
                    this.Bytes = grown;
                }
                this.Bytes[this.Length++] = value;
            }

            /// <summary>
            /// Keeps the grown array for the next line.
            /// </summary>
            public void Clear() {
                this.Length = 0;
            }
        }

        void ReadLoop(CancellationToken token) {
            var buffer = new byte[ReadChunkSize];
            var line = new LineBuffer();

            while (true) {
                int count;
                try {
                    // Blocking read of up to 64 KiB, where zero or less means end of input.
                    count = this.stdin.Read(buffer, 0, buffer.Length);
                } catch (Exception error) {
                    this.errorLogger?.Log(MCPBridgeLogLevel.Error, "stdio read failed: " + error.Message);
                    this.inbound.Finish(MCPTransportError.ReadFailed(error.Message));
                    // After this return, the task in StartReader still calls FinishStream.
                    return;
                }

                if (count <= 0) {
                    break;
                }

                for (var index = 0; index < count; index++) {
                    // On cancellation, the rest of the chunk and any partial line are dropped.
                    if (token.IsCancellationRequested) {
                        return;
                    }

                    var byteValue = buffer[index];
                    // Only LF splits lines. ProcessLine strips a trailing CR, so both "\n" and
                    // "\r\n" endings decode.
                    if (byteValue == LineFeed) {
                        this.ProcessLine(line);
                        line.Clear();
                    } else {
                        line.Append(byteValue);
                    }
                }
            }

            // Input that ends without a final newline still delivers its last line.
            if (line.Length > 0) {
                this.ProcessLine(line);
            }
        }

        void ProcessLine(LineBuffer raw) {
            var length = raw.Length;
            // A 10-byte line ending in CR becomes 9 bytes, while an empty line or a lone CR is
            // skipped.
            if (length > 0 && raw.Bytes[length - 1] == CarriageReturn) {
                length--;
            }
            if (length == 0) {
                return;
            }

            // The bytes are copied because the line buffer is cleared and refilled for the next
            // line.
            var content = new byte[length];
            Buffer.BlockCopy(raw.Bytes, 0, content, 0, length);

            try {
                var message = JsonRpcCodec.Decode(content);
                this.inbound.Yield(message);
            } catch (Exception error) {
                this.errorLogger?.Log(
                    MCPBridgeLogLevel.Warning,
                    "stdio: skipping malformed JSON-RPC line: " + error.Message);
            }
        }
    }

    /// <summary>
    /// Stores its values as given, without checks; the fingerprint is optional and the request
    /// timeout defaults to 60.0.
    /// </summary>
    public sealed class MCPStreamableHttpClientConfiguration {
        public MCPStreamableHttpClientConfiguration(
            Uri endpoint,
            string bearerToken,
            string tlsCertFingerprint = null,
            double requestTimeout = 60.0) {
            this.Endpoint = endpoint;
            this.BearerToken = bearerToken;
            this.TlsCertFingerprint = tlsCertFingerprint;
            this.RequestTimeout = requestTimeout;
        }

        public Uri Endpoint { get; }
        public string BearerToken { get; }
        public string TlsCertFingerprint { get; }
        public double RequestTimeout { get; }
    }
}
