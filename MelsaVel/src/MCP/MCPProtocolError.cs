using System;
using System.Collections.Generic;
using System.Globalization;
using MelsaVel.Source.MCP.Wire;

namespace MelsaVel.Source.MCP;

/// <summary>MCP application-level errors mapping to a JSON-RPC error code, HTTP status, and extra response headers.</summary>
public sealed class MCPProtocolError : Exception, IEquatable<MCPProtocolError>
{
    /// <summary>Creates a new protocol error.</summary>
    public MCPProtocolError(
        int code,
        string message,
        HttpStatus httpStatus,
        IReadOnlyList<(string Name, string Value)>? extraHeaders = null,
        JsonValue? data = null)
        : base(message)
    {
        Code = code;
        HttpStatus = httpStatus;
        // Never null after construction, so callers can enumerate headers without checking.
        ExtraHeaders = extraHeaders ?? Array.Empty<(string, string)>();
        ErrorData = data;
    }

    /// <summary>Numeric code emitted in the JSON-RPC error envelope.</summary>
    public int Code { get; }

    /// <summary>HTTP status paired with this error.</summary>
    public HttpStatus HttpStatus { get; }

    /// <summary>Pre-built HTTP headers attached to the JSON-RPC error response on HTTP transports.</summary>
    public IReadOnlyList<(string Name, string Value)> ExtraHeaders { get; }

    /// <summary>Optional JSON-RPC error <c>data</c> field.</summary>
    public JsonValue? ErrorData { get; }

    /// <summary>Maps this error to a JSON-RPC error envelope keyed by id.</summary>
    public JsonRpcErrorResponse ToJsonRpcErrorResponse(JsonRpcId? id) =>
        new(id, new JsonRpcError(Code, Message, ErrorData));

    public bool Equals(MCPProtocolError? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // Status, headers and data are ignored: two errors with the same code and message are
        // equal.
        return Code == other.Code && string.Equals(Message, other.Message, StringComparison.Ordinal);
    }

    public override bool Equals(object? obj) => obj is MCPProtocolError error && Equals(error);

    /// <summary>
    /// Kept consistent with Equals by hashing only code and message.
    /// </summary>
    public override int GetHashCode() => (Code * 397) ^ StringComparer.Ordinal.GetHashCode(Message ?? string.Empty);

    /// <summary>Server-level: session not found (HTTP 404).</summary>
    public static MCPProtocolError SessionNotFound(string message = "Session not found") =>
        new(-32001, message, HttpStatus.NotFound);

    /// <summary>Server-level: missing Mcp-Session-Id header (HTTP 400).</summary>
    public static MCPProtocolError MissingSessionId(string message = "Missing Mcp-Session-Id header") =>
        new(-32600, message, HttpStatus.BadRequest);

    /// <summary>Wire-level: body was not valid JSON (HTTP 400).</summary>
    public static MCPProtocolError ParseError(string detail) =>
        new(-32700, "Parse error: " + detail, HttpStatus.BadRequest);

    /// <summary>Wire-level: JSON shape mismatch (HTTP 400).</summary>
    public static MCPProtocolError InvalidRequest(string detail) =>
        new(-32600, "Invalid request: " + detail, HttpStatus.BadRequest);

    /// <summary>Registry-level: method name unknown (HTTP 200 with JSON-RPC error envelope).</summary>
    public static MCPProtocolError MethodNotFound(string method) =>
        new(-32601, "Method not found: " + method, HttpStatus.Ok);

    /// <summary>Registry-level: params failed schema validation (HTTP 200 with JSON-RPC error envelope).</summary>
    public static MCPProtocolError InvalidParams(string detail) =>
        new(-32602, "Invalid params: " + detail, HttpStatus.Ok);

    /// <summary>Generic internal failure (HTTP 500).</summary>
    public static MCPProtocolError InternalError(string detail) =>
        new(-32603, "Internal error: " + detail, HttpStatus.InternalServerError);

    /// <summary>Auth gate: no Authorization header.</summary>
    public static MCPProtocolError Unauthenticated(string challenge = "Bearer realm=\"MelsaVel\"") =>
        new(-32009, "Unauthenticated", HttpStatus.Unauthorized, new[] { ("WWW-Authenticate", challenge) });

    /// <summary>Auth gate: token failed signature, non-bearer, or missing sub.</summary>
    public static MCPProtocolError TokenInvalid() =>
        new(-32007, "Token invalid", HttpStatus.Unauthorized, new[] { ("WWW-Authenticate", "Bearer error=\"invalid_token\"") });

    /// <summary>Auth gate: token expired.</summary>
    public static MCPProtocolError TokenExpired() =>
        new(
            -32008,
            "Token expired",
            HttpStatus.Unauthorized,
            new[] { ("WWW-Authenticate", "Bearer error=\"invalid_token\", error_description=\"token expired\"") });

    /// <summary>Auth/token-scope deny (HTTP 403).</summary>
    public static MCPProtocolError Forbidden(string reason) =>
        new(-32007, "Forbidden: " + reason, HttpStatus.Forbidden, data: null);

    /// <summary>Rate gate: per-client fixed-window quota exhausted (HTTP 429 with Retry-After).</summary>
    public static MCPProtocolError RateLimited(int? retryAfterSeconds = null)
    {
        var headers = new List<(string, string)>();
        // Only a positive value adds Retry-After; null, zero and negative send 429 without it,
        // e.g. 30 gives "Retry-After: 30".
        if (retryAfterSeconds is > 0)
        {
            headers.Add(("Retry-After", retryAfterSeconds.Value.ToString(CultureInfo.InvariantCulture)));
        }

        return new MCPProtocolError(-32000, "Rate limited", HttpStatus.TooManyRequests, headers);
    }

    /// <summary>Body exceeded the listener’s accepted size (HTTP 413).</summary>
    public static MCPProtocolError PayloadTooLarge() =>
        new(-32005, "Payload too large", HttpStatus.PayloadTooLarge, data: null);

    /// <summary>Accept header required text/event-stream + application/json (HTTP 406).</summary>
    public static MCPProtocolError NotAcceptable() =>
        new(-32600, "Not acceptable", HttpStatus.NotAcceptable, data: null);

    /// <summary>POST body Content-Type must be application/json (HTTP 415).</summary>
    public static MCPProtocolError UnsupportedMediaType() =>
        new(-32600, "Unsupported media type", HttpStatus.UnsupportedMediaType, data: null);

    /// <summary>Server cannot handle the request right now (HTTP 503); client should back off and retry.</summary>
    public static MCPProtocolError ServiceUnavailable() =>
        new(-32000, "Service unavailable", HttpStatus.ServiceUnavailable, data: null);
}
