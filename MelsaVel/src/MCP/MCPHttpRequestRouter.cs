using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MelsaVel.Source.MCP.Wire;

namespace MelsaVel.Source.MCP;

/// <summary>
/// Turns a parsed HTTP request head plus its buffered body into the appropriate channel of
/// the MCP server: JSON-RPC exchanges are forwarded to the exchanges queue, SSE
/// registrations are handed to the caller's factory, and HTTP-level errors are emitted
/// directly as JSON error envelopes.
/// </summary>
/// <remarks>
/// <para><c>POST /v1/integrations/exchange</c> is handled directly on the connection context,
/// without MCP auth.</para>
///
/// <para><b>Public callbacks.</b> The router has no knowledge of the dispatcher or the
/// notification broker; instead the listener supplies three small closures at construction.
/// <c>emitInbound</c> hands an exchange off to the dispatcher layer; <c>startSse</c> hands a
/// session-scoped SSE stream to the broker; <c>makeResponderSink</c> wraps the connection
/// context in an <see cref="IMCPResponderSink"/> that the responder can write through.</para>
/// </remarks>
internal sealed class MCPHttpRequestRouter
{
    private const string IntegrationsExchangePath = "/v1/integrations/exchange";

    /// <summary>Per-field cap for the exchange body's <c>code</c> and <c>code_verifier</c> strings.</summary>
    /// <remarks>
    /// Defense in depth: the integrations exchange body is tiny in the happy path, so a 1 KB cap
    /// per field keeps a misbehaving local client from pushing oversized values through.
    /// </remarks>
    private const int MaxExchangeFieldBytes = 1024;

    private readonly MCPHttpServerConfiguration configuration;
    private readonly MCPSessionStore sessionStore;
    private readonly IMCPAuthenticator authenticator;
    private readonly IMCPClock clock;
    private readonly Func<MCPInboundExchange, MCPYieldResult> emitInbound;
    private readonly Func<Guid, MCPSessionId, HttpConnectionContext, Task> startSse;
    private readonly Func<HttpConnectionContext, IMCPResponderSink> makeResponderSink;

    /// <summary>Creates a router wired to the supplied authenticator, session store, and forwarding closures.</summary>
    /// <param name="configuration">Immutable server configuration.</param>
    /// <param name="sessionStore">Long-lived session registry (owned by the listener).</param>
    /// <param name="authenticator">Authenticator that validates the <c>Authorization</c> header.</param>
    /// <param name="clock">Test-injectable time source.</param>
    /// <param name="emitInbound">Yields each parsed request envelope onto the dispatcher's bounded queue; the returned <see cref="MCPYieldResult"/> distinguishes accepted / terminated / dropped-on-full-queue outcomes.</param>
    /// <param name="startSse">
    /// Called for <c>GET /mcp</c> with the connection id, session id and connection context;
    /// the listener registers the stream with its notification broker.
    /// </param>
    /// <param name="makeResponderSink">
    /// Produces a per-request responder sink wrapping the connection context.
    /// </param>
    public MCPHttpRequestRouter(
        MCPHttpServerConfiguration configuration,
        MCPSessionStore sessionStore,
        IMCPAuthenticator authenticator,
        IMCPClock clock,
        Func<MCPInboundExchange, MCPYieldResult> emitInbound,
        Func<Guid, MCPSessionId, HttpConnectionContext, Task> startSse,
        Func<HttpConnectionContext, IMCPResponderSink> makeResponderSink)
    {
        this.configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        this.sessionStore = sessionStore ?? throw new ArgumentNullException(nameof(sessionStore));
        this.authenticator = authenticator ?? throw new ArgumentNullException(nameof(authenticator));
        this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
        this.emitInbound = emitInbound ?? throw new ArgumentNullException(nameof(emitInbound));
        this.startSse = startSse ?? throw new ArgumentNullException(nameof(startSse));
        this.makeResponderSink = makeResponderSink ?? throw new ArgumentNullException(nameof(makeResponderSink));
    }

    /// <summary>Dispatches a single HTTP request envelope (head + buffered body) and writes the resulting response bytes through <paramref name="context"/>.</summary>
    /// <param name="head">Parsed request line and headers.</param>
    /// <param name="body">Request body bytes (may be empty).</param>
    /// <param name="context">Connection context the response (or SSE stream) targets.</param>
    /// <returns>Task that completes after the response has been written (or, for SSE, after the stream has been registered with the broker).</returns>
    public async Task DispatchAsync(HttpRequestHead head, byte[] body, HttpConnectionContext context)
    {
        if (head == null) throw new ArgumentNullException(nameof(head));
        if (context == null) throw new ArgumentNullException(nameof(context));
        // A null body is treated as empty so every handler below can read Length and decode
        // without null checks.
        if (body == null) body = Array.Empty<byte>();

        var clientAddress = context.ClientAddress();
        var now = clock.Now();

        // Cache the Origin header on the connection context.
        context.SetOrigin(head.Headers.Value("Origin"));

        // Intercept the plaintext admin endpoint before the auth pipeline — it never looks
        // like an MCP JSON-RPC call, and handling it here lets us keep the MCP authenticator
        // and protocol-version middleware agnostic of the "no session yet" path.
        if (head.Method == HttpMethod.Post && StripQueryString(head.Path) == IntegrationsExchangePath)
        {
            await HandleIntegrationsExchangeAsync(body, context).ConfigureAwait(false);
            return;
        }

        switch (head.Method.Kind)
        {
            case HttpMethodKind.Options:
                await context.WriteOptions204Async().ConfigureAwait(false);
                // Every terminal response in this router is followed by Cancel, so each connection
                // carries one request and then closes.
                context.Cancel();
                break;

            case HttpMethodKind.Get:
                await HandleGetMcpAsync(head, context, clientAddress).ConfigureAwait(false);
                break;

            case HttpMethodKind.Post:
                await HandlePostMcpAsync(head, body, context, clientAddress, now).ConfigureAwait(false);
                break;

            case HttpMethodKind.Delete:
                await HandleDeleteMcpAsync(head, context, clientAddress).ConfigureAwait(false);
                break;

            default:
                // Unknown methods on /mcp or /mcp/ get 405 with an Allow header; on any other path
                // they get 404, so clients can tell a wrong verb from a wrong URL.
                if (PathMatchesMcp(head.Path))
                    await RespondHttpMethodNotAllowedAsync(context).ConfigureAwait(false);
                else
                    await RespondHttpNotFoundAsync(context).ConfigureAwait(false);
                break;
        }
    }

    // MARK: - Pairing (plaintext)

    /// <summary>
    /// Handles <c>POST /v1/integrations/exchange</c>: reads a small JSON body
    /// <c>{ code, code_verifier }</c>, calls <see cref="MCPPairingService"/> to swap it for
    /// a device token, and returns <c>{ token }</c>. Error cases:
    /// <list type="bullet">
    /// <item>malformed JSON body, missing or oversized fields &rarr; 400</item>
    /// <item>unknown code &rarr; 404 "Pairing code not found"</item>
    /// <item>expired &rarr; 410 "Pairing code expired"</item>
    /// <item>PKCE mismatch &rarr; 403 "Challenge mismatch"</item>
    /// <item>any other failure &rarr; 500 "Internal error"</item>
    /// </list>
    /// </summary>
    private async Task HandleIntegrationsExchangeAsync(byte[] body, HttpConnectionContext context)
    {
        MelsaVel.Info(string.Concat("Integrations exchange request received (", body.Length.ToString(CultureInfo.InvariantCulture), " bytes)"));
        string code, codeVerifier, exchangeDecodeError;
        if (!TryDecodeExchangeBody(body, out code, out codeVerifier, out exchangeDecodeError))
        {
            MelsaVel.Notice("Integrations exchange decode failed: " + exchangeDecodeError);
            await context.WritePlainJsonErrorAsync(
                HttpStatus.BadRequest,
                "Invalid JSON body").ConfigureAwait(false);
            context.Cancel();
            return;
        }

        // Decoding succeeds for empty strings, so an explicit "" for either field is caught here
        // rather than in the decoder and reported as missing.
        if (code.Length == 0 || codeVerifier.Length == 0)
        {
            MelsaVel.Notice("Integrations exchange missing code or verifier");
            await context.WritePlainJsonErrorAsync(
                HttpStatus.BadRequest,
                "Missing code or code_verifier").ConfigureAwait(false);
            context.Cancel();
            return;
        }

        // Defense-in-depth cap; see MaxExchangeFieldBytes for rationale.
        if (WireText.Utf8.GetByteCount(code) > MaxExchangeFieldBytes
            || WireText.Utf8.GetByteCount(codeVerifier) > MaxExchangeFieldBytes)
        {
            MelsaVel.Notice("Integrations exchange field exceeds size cap");
            await context.WritePlainJsonErrorAsync(
                HttpStatus.BadRequest,
                "Field exceeds size limit").ConfigureAwait(false);
            context.Cancel();
            return;
        }

        var exchange = new PairingExchange(code, codeVerifier);
        string token = null;
        Exception failure = null;
        // The exception is captured instead of handled inline so that success and every failure
        // kind share one exit path, each ending with Cancel.
        try
        {
            token = await MCPPairingService.Shared.ExchangeAsync(exchange).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            failure = e;
        }

        // A null token without an exception falls through to MapExchangeError(null), which is not
        // an MCPDataLayerError and so maps to 500 "Internal error".
        if (failure == null && token != null)
        {
            MelsaVel.Info(string.Concat("Integrations exchange succeeded (token len=", token.Length.ToString(CultureInfo.InvariantCulture), ")"));
            byte[] data = null;
            try
            {
                var response = JsonValue.Object(
                    ("token", JsonValue.String(token)));
                data = response.Encode();
            }
            catch (Exception e)
            {
                MelsaVel.Notice("Encode ExchangeResponse failed: " + e.Message);
            }

            // If encoding the token fails, the client gets a 500 rather than a success with no
            // body; the token itself is never logged, only its length.
            if (data != null)
            {
                await context.WritePlainJsonResponseAsync(HttpStatus.Ok, data).ConfigureAwait(false);
            }
            else
            {
                await context.WritePlainJsonErrorAsync(
                    HttpStatus.InternalServerError,
                    "internal_error").ConfigureAwait(false);
            }
            context.Cancel();
            return;
        }

        // Map MCPDataLayerError -> (HTTP status, description string).
        var (status, reason) = MapExchangeError(failure);
        MelsaVel.Notice("Integrations exchange failed: status=" + status.Code.ToString(CultureInfo.InvariantCulture) + " reason=" + reason);
        await context.WritePlainJsonErrorAsync(status, reason).ConfigureAwait(false);
        context.Cancel();
    }

    private static bool TryDecodeExchangeBody(byte[] body, out string code, out string codeVerifier, out string errorDescription)
    {
        code = string.Empty;
        codeVerifier = string.Empty;
        errorDescription = string.Empty;

        JsonValue root;
        try
        {
            root = JsonValue.Parse(body);
        }
        catch (Exception)
        {
            // Any parse exception is collapsed into the fixed format description, so the log never
            // carries parser text built from client input.
            errorDescription = DecodingFormatDescription;
            return false;
        }

        if (root.Type != JsonValueType.Object)
        {
            // Arrays and scalars are rejected with the format error description.
            errorDescription = DecodingFormatDescription;
            return false;
        }

        // Decode `code` first, so it is the field reported when both are missing.
        if (!TryDecodeRequiredString(root, "code", out code, out errorDescription)) return false;
        return TryDecodeRequiredString(root, "code_verifier", out codeVerifier, out errorDescription);
    }

    private static bool TryDecodeRequiredString(JsonValue root, string key, out string value, out string errorDescription)
    {
        value = string.Empty;
        errorDescription = string.Empty;

        // A missing key and an explicit JSON null both count as missing; a present value that is
        // not a string (number, object, array) is a format error.
        var child = root[key];
        if (child == null || child.IsNull)
        {
            errorDescription = DecodingMissingDescription;
            return false;
        }

        var s = child.StringValue;
        if (s == null)
        {
            errorDescription = DecodingFormatDescription;
            return false;
        }
        value = s;
        return true;
    }

    // Fixed error descriptions for missing or mistyped fields.
    private static readonly string Apostrophe = '’'.ToString();
    private static readonly string DecodingMissingDescription =
        $"The data couldn{Apostrophe}t be read because it is missing.";
    private static readonly string DecodingFormatDescription =
        $"The data couldn{Apostrophe}t be read because it isn{Apostrophe}t in the correct format.";

    /// <summary>
    /// This fallback is built once at type load, so writing it cannot fail even when the encoder
    /// does; callers receive a clone so the shared array is never exposed.
    /// </summary>
    private static readonly byte[] StaticInternalErrorEnvelope = WireText.Utf8.GetBytes(
        "{\"jsonrpc\":\"2.0\",\"id\":null,\"error\":{\"code\":-32603,\"message\":\"internal_error\"}}");

    // 410 Gone, used for expired pairing codes.
    private static readonly HttpStatus GoneStatus = new HttpStatus(410, "Gone");

    /// <summary>
    /// The Allow list must stay in step with the cases handled in DispatchAsync.
    /// </summary>
    private static readonly IReadOnlyList<(string name, string value)> MethodNotAllowedHeaders =
        new[] { ("Allow", "GET, POST, DELETE, OPTIONS") };

    private static readonly IReadOnlyList<(string name, string value)> NoHeaders = Array.Empty<(string name, string value)>();

    private static (HttpStatus status, string reason) MapExchangeError(Exception error)
    {
        if (error is not MCPDataLayerError dl)
        {
            return (HttpStatus.InternalServerError, "Internal error");
        }
        switch (dl.Kind)
        {
            case MCPDataLayerErrorKind.NotFound:
                return (HttpStatus.NotFound, "Pairing code not found");
            case MCPDataLayerErrorKind.Expired:
                return (GoneStatus, "Pairing code expired");
            case MCPDataLayerErrorKind.Forbidden:
                return (HttpStatus.Forbidden, "Challenge mismatch");
            default:
                return (HttpStatus.InternalServerError, "Internal error");
        }
    }

    /// <summary>Handles an HTTP request that doesn't hit an MCP endpoint.</summary>
    private static async Task RespondHttpNotFoundAsync(HttpConnectionContext context)
    {
        await context.WritePlainJsonErrorAsync(
            HttpStatus.NotFound,
            "not_found",
            "MelsaVel's MCP server does not provide this endpoint.").ConfigureAwait(false);
        context.Cancel();
    }

    /// <summary>Returns 405 with an <c>Allow</c> header for HTTP methods that don't map to a handler for a given path.</summary>
    private static async Task RespondHttpMethodNotAllowedAsync(HttpConnectionContext context)
    {
        await context.WritePlainJsonErrorAsync(
            HttpStatus.MethodNotAllowed,
            "method_not_allowed",
            "This HTTP method is not supported.",
            MethodNotAllowedHeaders
        ).ConfigureAwait(false);
        context.Cancel();
    }

    private static bool PathMatchesMcp(string path)
    {
        // Both "/mcp" and "/mcp/" match, with any query string ignored; the comparison is ordinal,
        // so "/MCP" does not match.
        var questionMark = StripQueryString(path);
        return string.Equals(questionMark, "/mcp", StringComparison.Ordinal)
               || string.Equals(questionMark, "/mcp/", StringComparison.Ordinal);
    }

    /// <summary>Returns a -32600 protocol error when the per-request <c>MCP-Protocol-Version</c> header contradicts a session's negotiated version, or <c>null</c> to accept.</summary>
    private static MCPProtocolError ProtocolVersionMismatch(MCPSession session, string headerValue)
    {
        // Only a Ready session with a negotiated version is checked, so requests made during
        // initialization are never rejected for their header.
        if (session.State.Kind != MCPSessionStateKind.Ready)
        {
            return null;
        }

        var negotiated = session.NegotiatedProtocolVersion;
        if (negotiated == null)
        {
            return null;
        }

        // A missing header is accepted; only fail when it's present and contradicts the
        // negotiated version.
        if (string.IsNullOrEmpty(headerValue))
        {
            return null;
        }

        if (string.Equals(headerValue, negotiated, StringComparison.Ordinal))
        {
            return null;
        }

        return MCPProtocolError.InvalidRequest(
            $"MCP-Protocol-Version mismatch: client sent {headerValue}, session negotiated {negotiated}"
        );
    }

    private static string StripQueryString(string path)
    {
        // Only the first '?' counts: "/mcp?a?b" becomes "/mcp".
        var idx = path.IndexOf('?');
        return idx < 0 ? path : path.Substring(0, idx);
    }

    private static JsonRpcId ExtractRequestId(JsonRpcMessage message)
    {
        switch (message)
        {
            // Responses carry ids as well, so a client sending a response still gets errors tagged
            // with its id; notifications yield null.
            case JsonRpcRequest req: return req.Id;
            case JsonRpcSuccessResponse succ: return succ.Id;
            case JsonRpcErrorResponse err: return err.Id;
            default: return null;
        }
    }

    private static string ExtractMethod(JsonRpcMessage message)
    {
        switch (message)
        {
            case JsonRpcRequest req: return req.Method;
            case JsonRpcNotification note: return note.Method;
            default: return null;
        }
    }

    // MARK: - SSE GET

    private async Task HandleGetMcpAsync(HttpRequestHead head, HttpConnectionContext context, MCPClientAddress clientAddress)
    {
        if (!PathMatchesMcp(head.Path))
        {
            await RespondHttpNotFoundAsync(context).ConfigureAwait(false);
            return;
        }

        // The session id is required before authentication here, so a missing header returns a
        // session error even without a valid token; POST and DELETE authenticate first.
        var sessionIdRaw = head.Headers.Value("Mcp-Session-Id");
        if (sessionIdRaw == null)
        {
            await RespondTopLevelAsync(
                context,
                MCPProtocolError.MissingSessionId("Missing Mcp-Session-Id header"),
                null
            ).ConfigureAwait(false);
            return;
        }

        // SSE event replay is not supported. Respond 501 with a proper JSON error
        // so any client probing us lands on a comprehensible diagnostic.
        if (head.Headers.Value("Last-Event-ID") != null)
        {
            await RespondTopLevelAsync(
                context,
                new MCPProtocolError(-32000, "SSE event replay is not supported", HttpStatus.NotImplemented, null),
                null
            ).ConfigureAwait(false);
            return;
        }

        var acceptHeader = head.Headers.Value("Accept");
        if (acceptHeader != null)
        {
            var lower = acceptHeader.ToLowerInvariant();
            if (!lower.Contains("text/event-stream") && !acceptHeader.Contains("*/*"))
            {
                await RespondTopLevelAsync(context, MCPProtocolError.NotAcceptable(), null).ConfigureAwait(false);
                return;
            }
        }
        // Missing Accept header is permitted — we treat it as ambiguous rather than as a hard 406.

        var authResult = await AuthenticateAsync(head.Headers, clientAddress).ConfigureAwait(false);
        if (authResult.Error != null)
        {
            await RespondTopLevelAsync(context, authResult.Error, null).ConfigureAwait(false);
            return;
        }

        var sessionId = new MCPSessionId(sessionIdRaw);
        // Touch runs only after the session is confirmed to exist, keeping unknown ids out of the
        // store.
        if (sessionStore.Session(sessionId) == null)
        {
            await RespondTopLevelAsync(
                context,
                MCPProtocolError.SessionNotFound("Session not found"),
                null
            ).ConfigureAwait(false);
            return;
        }

        sessionStore.Touch(sessionId);
        // The stream is registered through the listener's closure; this method does not write a
        // response of its own or Cancel, so the connection stays open for events.
        await startSse(context.Id, sessionId, context).ConfigureAwait(false);
        MelsaVel.Info($"Registered SSE notification stream for session {sessionId.RawValue}");
    }

    // MARK: - JSON-RPC POST

    private async Task HandlePostMcpAsync(
        HttpRequestHead head,
        byte[] body,
        HttpConnectionContext context,
        MCPClientAddress clientAddress,
        DateTime now)
    {
        if (!PathMatchesMcp(head.Path))
        {
            await RespondHttpNotFoundAsync(context).ConfigureAwait(false);
            return;
        }

        // Reject bodies over the configured upper bound.
        if (body.Length > configuration.Limits.MaxRequestBodyBytes)
        {
            await RespondTopLevelAsync(context, MCPProtocolError.PayloadTooLarge(), null).ConfigureAwait(false);
            return;
        }

        var contentType = head.Headers.Value("Content-Type");
        // A substring test accepts parameters such as "application/json; charset=utf-8" and
        // ignores case.
        if (contentType == null || !contentType.ToLowerInvariant().Contains("application/json"))
        {
            await RespondTopLevelAsync(context, MCPProtocolError.UnsupportedMediaType(), null).ConfigureAwait(false);
            return;
        }

        var authResult = await AuthenticateAsync(head.Headers, clientAddress).ConfigureAwait(false);
        // An allow without a principal returns without writing anything; AuthenticateAsync never
        // produces that shape, since it only allows when a principal is present.
        if (authResult.Error != null || authResult.Principal == null)
        {
            if (authResult.Error != null)
            {
                await RespondTopLevelAsync(context, authResult.Error, null).ConfigureAwait(false);
            }
            return;
        }
        var principal = authResult.Principal;

        // Decode before the session lookup so malformed bodies short-circuit with a parse
        // error rather than a bland "session not found".
        JsonRpcMessage message;
        try
        {
            message = JsonRpcCodec.Decode(body);
        }
        catch (Exception e)
        {
            await RespondTopLevelAsync(context, MCPProtocolError.ParseError(e.Message), null).ConfigureAwait(false);
            return;
        }

        var requestId = ExtractRequestId(message);
        var method = ExtractMethod(message);
        var protocolVersionHeader = head.Headers.Value("mcp-protocol-version");

        MCPSessionId sessionId;
        // The method name is compared exactly; an initialize sent as a notification still has
        // method "initialize" and skips the session lookup.
        if (method == "initialize")
        {
            // initialize starts a new session; any session id the client sends is ignored.
            sessionId = null;
        }
        else
        {
            var sessionIdRaw = head.Headers.Value("Mcp-Session-Id");
            if (sessionIdRaw == null)
            {
                await RespondTopLevelAsync(
                    context,
                    MCPProtocolError.MissingSessionId("Missing Mcp-Session-Id header"),
                    requestId
                ).ConfigureAwait(false);
                return;
            }

            var candidate = new MCPSessionId(sessionIdRaw);
            var session = sessionStore.Session(candidate);
            if (session == null)
            {
                await RespondTopLevelAsync(
                    context,
                    MCPProtocolError.SessionNotFound("Session not found"),
                    requestId
                ).ConfigureAwait(false);
                return;
            }

            // The version check runs before Touch, so a rejected request does not extend the
            // session's lifetime.
            var versionMismatch = ProtocolVersionMismatch(session, protocolVersionHeader);
            if (versionMismatch != null)
            {
                await RespondTopLevelAsync(context, versionMismatch, requestId).ConfigureAwait(false);
                return;
            }

            sessionId = candidate;
            sessionStore.Touch(candidate);
        }

        var responder = new MCPExchangeResponder(makeResponderSink(context), requestId);
        var requestContext = new MCPInboundContext(sessionId, principal, clientAddress, now, protocolVersionHeader);
        var exchange = new MCPInboundExchange(message, requestContext, responder);

        // Only Enqueued hands the response over to the dispatcher; every other outcome, including
        // an unknown value, rejects with service unavailable through the same responder, so the
        // request id is preserved.
        switch (emitInbound(exchange))
        {
            case MCPYieldResult.Enqueued:
                return;
            case MCPYieldResult.Dropped:
                MelsaVel.Notice("exchanges buffer full, rejecting inbound message; dispatcher is falling behind");
                break;
            case MCPYieldResult.Terminated:
                MelsaVel.Info("exchanges queue terminated, rejecting inbound message");
                break;
            default:
                MelsaVel.Notice("Unexpected exchanges queue result; rejecting inbound message");
                break;
        }
        await responder.RejectAsync(MCPProtocolError.ServiceUnavailable()).ConfigureAwait(false);
        return;
    }

    // MARK: - DELETE

    private async Task HandleDeleteMcpAsync(HttpRequestHead head, HttpConnectionContext context, MCPClientAddress clientAddress)
    {
        if (!PathMatchesMcp(head.Path))
        {
            await RespondHttpNotFoundAsync(context).ConfigureAwait(false);
            return;
        }

        var authResult = await AuthenticateAsync(head.Headers, clientAddress).ConfigureAwait(false);
        if (authResult.Error != null)
        {
            await RespondTopLevelAsync(context, authResult.Error, null).ConfigureAwait(false);
            return;
        }

        var sessionIdRaw = head.Headers.Value("Mcp-Session-Id");
        if (sessionIdRaw == null)
        {
            await RespondTopLevelAsync(
                context,
                MCPProtocolError.MissingSessionId("Missing Mcp-Session-Id header"),
                null
            ).ConfigureAwait(false);
            return;
        }

        var sessionId = new MCPSessionId(sessionIdRaw);
        if (sessionStore.Session(sessionId) == null)
        {
            await RespondTopLevelAsync(
                context,
                MCPProtocolError.SessionNotFound("Session not found"),
                null
            ).ConfigureAwait(false);
            return;
        }

        // The session is terminated before the 204 is written, so a client that sees the 204 knows
        // the id is already gone.
        sessionStore.Terminate(sessionId, MCPSessionTerminationReason.ClientRequested);
        await context.WriteNoContentAsync().ConfigureAwait(false);
        context.Cancel();
    }

    // MARK: - Helpers

    /// <summary>Outcome of bearer-token validation: a resolved principal or an already-shaped JSON-RPC error to emit.</summary>
    private sealed class AuthResult
    {
        private AuthResult(MCPPrincipal principal, MCPProtocolError error)
        {
            Principal = principal;
            Error = error;
        }

        public MCPPrincipal Principal { get; }
        public MCPProtocolError Error { get; }

        public static AuthResult Allow(MCPPrincipal principal) => new AuthResult(principal, null);
        public static AuthResult Deny(MCPProtocolError error) => new AuthResult(null, error);
    }

    /// <summary>Runs the configured authenticator over the request's <c>Authorization</c> header and either yields a principal or a shaped <see cref="MCPProtocolError"/>.</summary>
    private async Task<AuthResult> AuthenticateAsync(HttpHeaders headers, MCPClientAddress clientAddress)
    {
        var authz = headers.Value("Authorization");
        var decision = await authenticator.AuthenticateAsync(authz, clientAddress).ConfigureAwait(false);
        // A denial without a normalized reason falls back to a plain 401 challenge with the
        // MelsaVel realm.
        if (decision.IsAllowed && decision.Principal != null)
        {
            return AuthResult.Allow(decision.Principal);
        }
        var error = decision.Denial == null
            ? MCPProtocolError.Unauthenticated("Bearer realm=\"MelsaVel\"")
            : MapDenialToProtocolError(decision.Denial);
        return AuthResult.Deny(error);
    }

    /// <summary>
    /// Converts the authenticator's normalized denial shape into the JSON-RPC error envelope that
    /// rides the connection. A 401 denial ends up with a <c>WWW-Authenticate</c> challenge so
    /// clients know they need to authenticate; everything else preserves the authenticator's
    /// chosen status and message.
    /// </summary>
    private static MCPProtocolError MapDenialToProtocolError(MCPAuthDenialReason reason)
    {
        var challenge = reason.Challenge;
        switch (reason.HttpStatus)
        {
            case 401:
                if (challenge != null)
                {
                    // The challenge is matched by substring: an expired token is recognised from
                    // either "token_expired" or "token expired", but only when "invalid_token"
                    // also appears.
                    if (challenge.Contains("invalid_token"))
                    {
                        if (challenge.Contains("token_expired") || challenge.Contains("token expired"))
                        {
                            return MCPProtocolError.TokenExpired();
                        }
                        return MCPProtocolError.TokenInvalid();
                    }
                    return MCPProtocolError.Unauthenticated(challenge);
                }
                return MCPProtocolError.Unauthenticated("Bearer realm=\"MelsaVel\"");
            case 403:
                return MCPProtocolError.Forbidden(reason.LogMessage);
            case 429:
                return MCPProtocolError.RateLimited(reason.RetryAfterSeconds);
            default:
                // For statuses with no dedicated mapping, the authenticator's status code is kept
                // and its challenge, if any, is forwarded as WWW-Authenticate.
                var headers = NoHeaders;
                if (challenge != null)
                {
                    headers = new[] { ("WWW-Authenticate", challenge) };
                }
                return new MCPProtocolError(
                    -32000,
                    reason.LogMessage,
                    new HttpStatus(reason.HttpStatus, "Error"),
                    headers
                );
        }
    }

    /// <summary>
    /// Renders <paramref name="error"/> as a JSON-RPC error envelope and writes it through
    /// <paramref name="context"/>.
    /// </summary>
    private static async Task RespondTopLevelAsync(HttpConnectionContext context, MCPProtocolError error, JsonRpcId requestId)
    {
        var envelope = error.ToJsonRpcErrorResponse(requestId);
        byte[] body;
        try
        {
            body = JsonRpcCodec.Encode(envelope);
        }
        catch (Exception e)
        {
            // A nested encoder failure would otherwise throw on the critical response path.
            // Log loudly and fall back to a fixed byte sequence so the client still gets a
            // well-formed JSON response instead of a dead socket.
            MelsaVel.Notice("Encode top-level error envelope failed: " + e.Message + "; using static fallback");
            // Cloning keeps the shared fallback array safe from anything that changes the bytes it
            // was handed.
            body = (byte[])StaticInternalErrorEnvelope.Clone();
        }
        await context.WriteJsonResponseAsync(body, error.HttpStatus, null, error.ExtraHeaders).ConfigureAwait(false);
        context.Cancel();
    }
}
