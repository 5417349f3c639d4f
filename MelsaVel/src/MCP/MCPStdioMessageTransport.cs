/*
 * Carries JSON-RPC messages over a pair of byte streams, one message per line. The constructor
 * starts a long-running background reader. It splits stdin on LF, strips a trailing CR, decodes
 * each non-empty line and pushes the result onto the Inbound queue, logging and skipping lines
 * that fail to decode. SendAsync encodes a message as one line and writes it under a single-writer
 * semaphore. CloseAsync and the reader reaching end of input both set the same closed flag under
 * one lock before finishing the queue.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MelsaVel.Source.MCP.Wire;

namespace MelsaVel.Source.MCP;

/// <summary>NDJSON framing on top of stdio file streams. LF only; UTF-8 — no BOM.</summary>
public sealed class MCPStdioMessageTransport : IMCPMessageTransport
{
    /// <summary>Creates a new stdio transport. Defaults to the process's own stdin / stdout.</summary>
    public MCPStdioMessageTransport(
        System.IO.Stream? stdin = null,
        System.IO.Stream? stdout = null,
        IMCPBridgeLogger? errorLogger = null)
    {
        // Null streams fall back to the process's own standard input and output.
        this.stdin = stdin ?? System.Console.OpenStandardInput();
        this.stdout = stdout ?? System.Console.OpenStandardOutput();
        this.errorLogger = errorLogger;
        // The reader starts consuming stdin as soon as the object is constructed.
        StartReader();
    }

    public MCPAsyncQueue<JsonRpcMessage> Inbound => inbound;

    public async Task SendAsync(JsonRpcMessage message)
    {
        lock (gate)
        {
            // Sending after close fails fast with a Closed transport error.
            if (isClosed)
            {
                throw MCPTransportError.Closed();
            }
        }

        byte[] line;
        try
        {
            // Encoding failures surface as WriteFailed, so callers see one error kind for both
            // encoding and I/O faults.
            line = JsonRpcCodec.EncodeLine(message);
        }
        catch (Exception ex)
        {
            throw MCPTransportError.WriteFailed(ex.Message);
        }

        // The semaphore is held across both write and flush, so the bytes of two messages sent
        // concurrently never interleave on stdout.
        await writeGate.WaitAsync().ConfigureAwait(false);
        try
        {
            try
            {
                await stdout.WriteAsync(line, 0, line.Length).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                throw MCPTransportError.WriteFailed(ex.Message);
            }

            // Best-effort flush. If the host closed the reader side, FlushAsync throws but the payload already
            // reached the OS pipe buffer — treat as success.
            try
            {
                await stdout.FlushAsync().ConfigureAwait(false);
            }
            catch
            {
            }
        }
        finally
        {
            // Released in finally, so a failed write does not block later sends.
            writeGate.Release();
        }
    }

    public Task CloseAsync()
    {
        CancellationTokenSource? stop;
        lock (gate)
        {
            if (isClosed)
            {
                return Task.CompletedTask;
            }

            isClosed = true;
            stop = readerCancellation;
            readerCancellation = null;
        }

        // The token is only checked between bytes of data already read; it does not interrupt a
        // blocking stdin.Read.
        stop?.Cancel();
        // Finishing the queue lets consumers waiting on Inbound see the end of the stream.
        inbound.Finish();
        return Task.CompletedTask;
    }

    private void StartReader()
    {
        CancellationTokenSource cts;
        lock (gate)
        {
            if (isClosed)
            {
                return;
            }

            cts = new CancellationTokenSource();
            readerCancellation = cts;
        }

        CancellationToken token = cts.Token;
        // LongRunning asks for a dedicated thread, because ReadLoop blocks on synchronous reads.
        Task.Factory.StartNew(
            () =>
            {
                try
                {
                    ReadLoop(token);
                }
                catch (Exception ex)
                {
                    errorLogger?.Log(MCPBridgeLogLevel.Error, "stdio read failed: " + ex.Message);
                    // An unexpected exception finishes the queue with a ReadFailed error, and
                    // FinishStream still runs afterwards.
                    inbound.Finish(MCPTransportError.ReadFailed(ex.Message));
                }

                // Runs after a normal end, a cancellation or an error; it does nothing if
                // CloseAsync already closed the transport.
                FinishStream();
            },
            CancellationToken.None,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default);
    }

    private void FinishStream()
    {
        lock (gate)
        {
            if (isClosed)
            {
                return;
            }

            isClosed = true; // Idempotent with CloseAsync.
            readerCancellation = null;
        }

        inbound.Finish();
    }

    private void ReadLoop(CancellationToken token)
    {
        // Byte-by-byte split on LF leaves a trailing CR on CRLF peers; that CR is stripped before Decode.
        var chunk = new byte[ReadChunkSize];
        var lineBuffer = new LineBuffer();
        while (true)
        {
            int read;
            try
            {
                // A synchronous, blocking read of up to 65536 bytes.
                read = stdin.Read(chunk, 0, chunk.Length);
            }
            catch (Exception ex)
            {
                errorLogger?.Log(MCPBridgeLogLevel.Error, "stdio read failed: " + ex.Message);
                inbound.Finish(MCPTransportError.ReadFailed(ex.Message));
                return;
            }

            // A zero-byte read means end of stream; the loop exits so that any unterminated final
            // line is still processed.
            if (read <= 0)
            {
                break;
            }

            for (var i = 0; i < read; i++)
            {
                // Returning here drops the partial line and skips the trailing-line handling
                // below.
                if (token.IsCancellationRequested)
                {
                    return;
                }

                byte value = chunk[i];
                if (value == LineFeed)
                {
                    // The LF itself is never stored; the buffer is cleared and reused for the next
                    // line.
                    ProcessLine(lineBuffer);
                    lineBuffer.Clear();
                    continue;
                }

                lineBuffer.Append(value);
            }
        }

        // Trailing bytes without a terminating newline still count as one final message.
        if (lineBuffer.Length > 0)
        {
            ProcessLine(lineBuffer);
        }
    }

    private void ProcessLine(LineBuffer raw)
    {
        int length = raw.Length;
        // Only one trailing CR is removed: for example, the bytes {"a":1}\r have length 8 and
        // become 7, so CRLF and LF peers decode the same way.
        if (length > 0 && raw.Bytes[length - 1] == CarriageReturn)
        {
            length--;
        }

        if (length == 0)
        {
            return; // Empty line (e.g. blank padding between messages); no JSON-RPC value here.
        }

        // Copies exactly length bytes, because the shared buffer is reused and is usually larger
        // than the line.
        byte[] body = new byte[length];
        Buffer.BlockCopy(raw.Bytes, 0, body, 0, length);

        try
        {
            JsonRpcMessage message = JsonRpcCodec.Decode(body);
            // Messages are queued in the order they arrive on stdin.
            inbound.Yield(message);
        }
        catch (Exception ex)
        {
            // Skip bad frames, log, and keep reading.
            errorLogger?.Log(MCPBridgeLogLevel.Warning, "stdio: skipping malformed JSON-RPC line: " + ex.Message);
        }
    }

    /// <summary>Mutable byte accumulator for one in-flight NDJSON line.</summary>
    private sealed class LineBuffer
    {
        /// <summary>
        /// Starts at 4096 bytes and doubles when full (4096, 8192, 16384); it never shrinks, so the
        /// longest line seen sets its size.
        /// </summary>
        public byte[] Bytes = new byte[4096];

        public int Length;

        public void Append(byte value)
        {
            if (Length == Bytes.Length)
            {
                Array.Resize(ref Bytes, Bytes.Length * 2);
            }

            Bytes[Length++] = value;
        }

        public void Clear() => Length = 0;
    }

    /// <summary>
    /// 64 * 1024 = 65536 bytes per read call.
    /// </summary>
    private const int ReadChunkSize = 64 * 1024;
    private const byte LineFeed = 0x0A;
    private const byte CarriageReturn = 0x0D;

    private readonly System.IO.Stream stdin;
    private readonly System.IO.Stream stdout;
    private readonly IMCPBridgeLogger? errorLogger;
    private readonly MCPAsyncQueue<JsonRpcMessage> inbound = new();
    private readonly SemaphoreSlim writeGate = new(1, 1);
    private readonly object gate = new();

    private CancellationTokenSource? readerCancellation;
    /// <summary>
    /// Set once, by whichever of CloseAsync and FinishStream runs first; it is never cleared.
    /// </summary>
    private bool isClosed;
}
