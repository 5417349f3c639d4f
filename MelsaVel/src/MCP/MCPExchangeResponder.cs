/*
 * Gives one inbound message exactly one reply. Whichever respond, error, SSE, accept or reject
 * method runs first claims the exchange through an atomic flag, and any later call only logs a
 * notice and returns. JSON replies are encoded, written through the sink with a status, an
 * optional session id and headers, and then the connection is closed. Write and close failures are
 * logged rather than thrown. If encoding fails, the code falls back first to a protocol
 * internal-error envelope and then to a fixed byte body. The SSE path writes headers, registers
 * the connection, and forwards queued messages as frames until the queue ends or throws.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MelsaVel.Source.MCP.Wire;

namespace MelsaVel.Source.MCP;

/// <summary>Reply target for one inbound message; single-use across every respond/acknowledge shape.</summary>
public sealed class MCPExchangeResponder
{
    // No "data" field — minted when encoding fails on the way out, so adding a field would
    // recurse into the same failure mode the static body is meant to recover from.
    private const string StaticInternalErrorEnvelopeText =
        "{\"jsonrpc\":\"2.0\",\"id\":null,\"error\":{\"code\":-32603,\"message\":\"internal_error\"}}";

    /// <summary>Creates a new responder bound to a transport-specific writer sink.</summary>
    public MCPExchangeResponder(IMCPResponderSink sink, JsonRpcId requestId)
    {
        // A null sink throws at once, so every later method can use the sink without a null check.
        this.sink = sink ?? throw new ArgumentNullException(nameof(sink));
        this.requestId = requestId;
    }

    /// <summary>Encodes the response and closes the exchange. Idempotent.</summary>
    public async Task RespondAsync(JsonRpcMessage message, MCPSessionId? sessionId)
    {
        // Claims the exchange before doing any work; if another method already claimed it, this
        // call does nothing, so a second reply can never be written.
        if (!TryComplete("respond"))
        {
            return;
        }

        byte[] data;
        try
        {
            data = JsonRpcCodec.Encode(message);
        }
        catch (Exception ex)
        {
            MelsaVel.Notice($"Encode response failed: {ex.Message}");
            // Keeps this exchange's request id, so the client can still match the failure to its
            // request.
            JsonRpcErrorResponse fallback =
                MCPProtocolError.InternalError("encode failed").ToJsonRpcErrorResponse(requestId!);
            try
            {
                data = JsonRpcCodec.Encode(fallback);
            }
            catch (Exception ex2)
            {
                MelsaVel.Notice($"Encode internal_error envelope failed: {ex2.Message}; using static fallback");
                // The constant body is turned into bytes without going through the codec, so the
                // failure just hit cannot happen again here.
                data = StaticInternalErrorEnvelope();
            }
        }

        // The status stays Ok even when a fallback error envelope replaced the response body, and
        // no extra headers are sent.
        await WriteJsonThenCloseAsync(data, HttpStatus.Ok, sessionId, NoExtraHeaders).ConfigureAwait(false);
    }

    /// <summary>Sends a JSON-RPC error envelope. Idempotent.</summary>
    public async Task RespondErrorAsync(MCPProtocolError error, JsonRpcId? requestId)
    {
        if (!TryComplete("respondError"))
        {
            return;
        }

        // An explicit id wins; passing null falls back to the id given to the constructor.
        JsonRpcErrorResponse envelope = error.ToJsonRpcErrorResponse(requestId ?? this.requestId);
        byte[] data;
        try
        {
            data = JsonRpcCodec.Encode(envelope);
        }
        catch (Exception ex)
        {
            MelsaVel.Notice($"Encode error envelope failed: {ex.Message}; using static fallback");
            data = StaticInternalErrorEnvelope();
        }

        // Status and headers come from the error itself: for example, RateLimited(5) yields 429
        // with Retry-After: 5. Error replies never carry a session id.
        await WriteJsonThenCloseAsync(data, error.HttpStatus, sessionId: null, error.ExtraHeaders)
            .ConfigureAwait(false);
    }

    /// <summary>Opens an SSE write loop for a streamable-http GET; returns when the connection closes.</summary>
    public async Task RespondSseStreamAsync(
        JsonRpcMessage? initialMessage,
        MCPSessionId sessionId,
        MCPAsyncQueue<JsonRpcMessage> additional)
    {
        if (!TryComplete("respondSseStream"))
        {
            return;
        }

        // The stream headers must be written before the connection is registered and before any
        // frame is sent.
        await sink.WriteSseStreamHeadersAsync(sessionId).ConfigureAwait(false);
        await sink.RegisterSseConnectionAsync(sessionId).ConfigureAwait(false);

        if (initialMessage is not null)
        {
            // A message that fails to encode is dropped silently, and the stream keeps going.
            string? text = EncodeAsText(initialMessage);
            if (text is not null)
            {
                await sink.WriteSseFrameAsync(new SseFrame(text)).ConfigureAwait(false);
            }
        }

        while (true)
        {
            (bool hasMessage, JsonRpcMessage message) next;
            try
            {
                // No cancellation token is passed, so the loop ends only when the queue reports no
                // message or the read throws.
                next = await additional.ReadAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A read that throws ends the stream as a normal close, logged at info level.
                MelsaVel.Info($"Responder SSE stream ended: {ex.Message}");
                break;
            }

            if (!next.hasMessage)
            {
                break;
            }

            string? text = EncodeAsText(next.message);
            if (text is not null)
            {
                // Write exceptions are not caught here; they leave the loop and propagate to the
                // caller.
                await sink.WriteSseFrameAsync(new SseFrame(text)).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Acknowledges accepted notifications/responses.</summary>
    public async Task AcknowledgeAcceptedAsync()
    {
        if (!TryComplete("acknowledgeAccepted"))
        {
            return;
        }

        try
        {
            // A failed write is logged, and the connection is still closed afterwards.
            await sink.WriteAcceptedAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            MelsaVel.Notice($"Responder write failed: {ex.Message}");
        }

        await CloseAsync().ConfigureAwait(false);
    }

    /// <summary>Rejects the request with an MCP-specific protocol error.</summary>
    public async Task RejectAsync(MCPProtocolError error)
    {
        if (!TryComplete("reject"))
        {
            return;
        }

        // Unlike RespondErrorAsync, this method always uses the constructor's id and takes no
        // override.
        JsonRpcErrorResponse envelope = error.ToJsonRpcErrorResponse(requestId);
        byte[] data;
        try
        {
            data = JsonRpcCodec.Encode(envelope);
        }
        catch (Exception ex)
        {
            MelsaVel.Notice($"Encode reject envelope failed: {ex.Message}; using static fallback");
            data = StaticInternalErrorEnvelope();
        }

        await WriteJsonThenCloseAsync(data, error.HttpStatus, sessionId: null, error.ExtraHeaders).ConfigureAwait(false);
    }

    private bool TryComplete(string name)
    {
        // Exchange sets the flag and returns the old value in one atomic step, so among concurrent
        // callers exactly one sees 0 and proceeds.
        if (Interlocked.Exchange(ref completed, 1) != 0)
        {
            MelsaVel.Notice($"Responder.{name} called after completion; ignoring");
            return false;
        }

        return true;
    }

    private async Task WriteJsonThenCloseAsync(
        byte[] data,
        HttpStatus status,
        MCPSessionId? sessionId,
        IReadOnlyList<(string, string)> extraHeaders)
    {
        try
        {
            // Failures are swallowed here so that CloseAsync always runs.
            await sink.WriteJsonAsync(data, status, sessionId, extraHeaders).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            MelsaVel.Notice($"Responder write failed: {ex.Message}");
        }

        await CloseAsync().ConfigureAwait(false);
    }

    private async Task CloseAsync()
    {
        try
        {
            await sink.CloseConnectionAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            MelsaVel.Notice($"Responder close failed: {ex.Message}");
        }
    }

    private static string? EncodeAsText(JsonRpcMessage message)
    {
        try
        {
            byte[] bytes = JsonRpcCodec.Encode(message);
            // Both encoding and strict text decoding can throw; either failure makes the result
            // null.
            return WireText.DecodeStrict(bytes);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static byte[] StaticInternalErrorEnvelope()
    {
        return WireText.Utf8.GetBytes(StaticInternalErrorEnvelopeText);
    }

    private readonly IMCPResponderSink sink;
    private readonly JsonRpcId? requestId;
    /// <summary>
    /// Starts at 0 and becomes 1 on the first TryComplete; it is never reset.
    /// </summary>
    private int completed;
    private static readonly (string, string)[] NoExtraHeaders = Array.Empty<(string, string)>();
}
