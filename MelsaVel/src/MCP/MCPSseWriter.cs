using System;
using System.Threading;
using System.Threading.Tasks;
using MelsaVel.Source.MCP.Wire;

namespace MelsaVel.Source.MCP;

/// <summary>Pushes SSE frames onto an HTTP connection.</summary>
internal sealed class MCPSseWriter
{
    /// <summary>SSE comment-frame keep-alive interval.</summary>
    public const int KeepAliveIntervalMilliseconds = 30_000;

    /// <summary>Creates a new SSE writer bound to a connection context.</summary>
    public MCPSseWriter(HttpConnectionContext context)
    {
        this.context = context ?? throw new ArgumentNullException(nameof(context));
    }

    /// <summary>Writes the SSE response head and starts the keep-alive task.</summary>
    public async Task StartStreamAsync(MCPSessionId? sessionId)
    {
        await context.WriteSseStreamHeadersAsync(sessionId).ConfigureAwait(false);
        StartKeepAlive();
    }

    /// <summary>Pushes the next SSE frame.</summary>
    public Task WriteFrameAsync(SseFrame frame)
    {
        // After stop, frame and comment writes become no-ops instead of touching a cancelled
        // connection.
        if (IsStopped)
        {
            return Task.CompletedTask;
        }

        return context.WriteSseFrameAsync(frame);
    }

    /// <summary>Writes a caller-controlled SSE comment directive.</summary>
    public Task WriteCommentAsync(string text)
    {
        if (IsStopped)
        {
            return Task.CompletedTask;
        }

        // Each line break inside the text starts another comment line, so the text cannot start a
        // new event line.
        string commentBody = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", "\n: ");
        return context.WriteRawAsync(WireText.Utf8.GetBytes(": " + commentBody + "\n\n"));
    }

    /// <summary>Stops the keep-alive task and closes the connection.</summary>
    public Task StopAsync()
    {
        CancellationTokenSource? cts;
        lock (gate)
        {
            if (stopped)
            {
                return Task.CompletedTask;
            }

            // Flag and token are swapped under the lock and cancelled outside it, so a second
            // StopAsync returns immediately.
            stopped = true;
            cts = keepAliveCts;
            keepAliveCts = null;
        }

        CancelQuietly(cts);
        context.Cancel();
        return Task.CompletedTask;
    }

    private bool IsStopped
    {
        get
        {
            lock (gate)
            {
                return stopped;
            }
        }
    }

    private void StartKeepAlive()
    {
        var cts = new CancellationTokenSource();
        CancellationTokenSource? previous;
        lock (gate)
        {
            if (stopped)
            {
                return;
            }

            // Any earlier keep-alive loop is cancelled so at most one loop writes comments at a
            // time.
            previous = keepAliveCts;
            keepAliveCts = cts;
        }

        CancelQuietly(previous);

        CancellationToken token = cts.Token;
        _ = Task.Run(
            async () =>
            {
                try
                {
                    while (!token.IsCancellationRequested)
                    {
                        try
                        {
                            await Task.Delay(KeepAliveIntervalMilliseconds, token).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                            // StopAsync ends the loop; Task.Delay throws OperationCanceledException on cancellation. Not an error.
                        }

                        // Re-checked after the wait because StopAsync may have run during the
                        // 30-second delay.
                        if (token.IsCancellationRequested || IsStopped)
                        {
                            return;
                        }

                        await EmitKeepAliveAsync(cts).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    MelsaVel.Notice($"SSE keep-alive loop failed: {ex.Message}");
                }
            });
    }

    private async Task EmitKeepAliveAsync(CancellationTokenSource owner)
    {
        // SSE comments (`: text\n\n`) are ignored by conforming event-stream parsers.
        if (IsStopped)
        {
            return;
        }

        // A cancelled connection marks the writer stopped itself, so the loop ends without
        // StopAsync being called.
        if (context.IsCancelled)
        {
            consumeOwner();
            return;
        }

        await context.WriteRawAsync(KeepAliveComment).ConfigureAwait(false);

        void consumeOwner()
        {
            CancellationTokenSource? active;
            lock (gate)
            {
                active = keepAliveCts;
                keepAliveCts = null;
                stopped = true;
            }

            // Falls back to this loop's own token when a stop already took the field.
            CancelQuietly(active ?? owner);
        }
    }

    // Quiet because the owning code is already on a shutdown / replacement path.
    private static void CancelQuietly(CancellationTokenSource? cts)
    {
        if (cts is null)
        {
            return;
        }

        try
        {
            cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // Disposed earlier on another shutdown path. Nothing to do.
        }
        catch (AggregateException ex)
        {
            // Registered callbacks failed, but cancellation was already requested.
            MelsaVel.Notice($"SSE keep-alive cancellation failed: {ex.Message}");
        }
    }

    private readonly HttpConnectionContext context;
    private readonly object gate = new();
    private CancellationTokenSource? keepAliveCts;
    private bool stopped;

    private static readonly byte[] KeepAliveComment = WireText.Utf8.GetBytes(": keep-alive\n\n");
}
