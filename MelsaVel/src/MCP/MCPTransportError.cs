/*
 * Represents framing and connection failures as one exception type with a kind, an optional detail
 * and an integer HTTP status. The private constructor means instances come only from the static
 * factories. Each factory builds a message in the fixed form name(field: "value"), with the detail
 * escaped and quoted. Equality compares kind, status and detail, ignoring the message text, and
 * the hash combines the same three fields so the two stay consistent.
 */
using System;
using System.Globalization;
using System.Text;

namespace MelsaVel.Source.MCP;

/// <summary>Errors raised at the framing / connection layer, before MCP semantics.</summary>
#pragma warning disable MA0049
public sealed class MCPTransportError : Exception, IEquatable<MCPTransportError>
#pragma warning restore MA0049
{
    /// <summary>
    /// HttpStatus is 0 for every kind except Authentication, which carries the status it is given.
    /// </summary>
    private MCPTransportError(MCPTransportErrorKind kind, string? detail, int httpStatus, string message)
        : base(message)
    {
        Kind = kind;
        Detail = detail;
        HttpStatus = httpStatus;
    }

    public MCPTransportErrorKind Kind { get; }

    public string? Detail { get; }

    public int HttpStatus { get; }

    /// <summary>Wire peer closed the connection.</summary>
    public static MCPTransportError Closed() =>
        new(MCPTransportErrorKind.Closed, null, 0, "closed");

    /// <summary>Wire frame parsed as JSON-RPC or framing failed before application semantics.</summary>
    public static MCPTransportError MalformedFrame(string detail) =>
        new(MCPTransportErrorKind.MalformedFrame, detail, 0, "malformedFrame(detail: " + SwiftDebugString(detail) + ")");

    /// <summary>Outbound write failed.</summary>
    public static MCPTransportError WriteFailed(string detail) =>
        new(MCPTransportErrorKind.WriteFailed, detail, 0, "writeFailed(detail: " + SwiftDebugString(detail) + ")");

    /// <summary>Client-side request/response I/O failed (send or receive).</summary>
    public static MCPTransportError ReadFailed(string detail) =>
        new(MCPTransportErrorKind.ReadFailed, detail, 0, "readFailed(detail: " + SwiftDebugString(detail) + ")");

    /// <summary>Configured endpoint URL could not be resolved.</summary>
    public static MCPTransportError InvalidEndpoint() =>
        new(MCPTransportErrorKind.InvalidEndpoint, null, 0, "invalidEndpoint");

    /// <summary>HTTP response rejected for authentication reasons (401/403).</summary>
    public static MCPTransportError Authentication(int httpStatus, string message) =>
        new(
            MCPTransportErrorKind.Authentication,
            message,
            httpStatus,
            "authentication(httpStatus: " + httpStatus.ToString(CultureInfo.InvariantCulture) +
            ", message: " + SwiftDebugString(message) + ")");

    /// <summary>HTTP 404 on an MCP endpoint — session id missing or unknown.</summary>
    public static MCPTransportError SessionExpired() =>
        new(MCPTransportErrorKind.SessionExpired, null, 0, "sessionExpired");

    /// <summary>Request exceeded its timeout.</summary>
    public static MCPTransportError Timeout() =>
        new(MCPTransportErrorKind.Timeout, null, 0, "timeout");

    public bool Equals(MCPTransportError? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // Message is not compared, and Detail is compared ordinally; two errors with the same
        // kind, status and detail are equal.
        return Kind == other.Kind
            && HttpStatus == other.HttpStatus
            && string.Equals(Detail, other.Detail, StringComparison.Ordinal);
    }

    public override bool Equals(object? obj) => obj is MCPTransportError error && Equals(error);

    /// <summary>
    /// Kind and status are folded in with the multiplier 397; a null detail contributes 0, matching
    /// how Equals treats two null details as equal.
    /// </summary>
    public override int GetHashCode() =>
        ((((int)Kind * 397) ^ HttpStatus) * 397) ^ (Detail == null ? 0 : StringComparer.Ordinal.GetHashCode(Detail));

    /// <summary>
    /// Wraps the value in double quotes and escapes it: for example, the input a"b followed by a
    /// newline becomes "a\"b\n", quotes included.
    /// </summary>
    private static string SwiftDebugString(string value)
    {
        // A null value is treated as empty and yields the two-character string "".
        string input = value ?? string.Empty;
        var sb = new StringBuilder(input.Length + 2);
        sb.Append('"');
        // Iterates UTF-16 chars, so a character outside the Basic Multilingual Plane passes
        // through as its two surrogate chars unchanged.
        foreach (char scalar in input)
        {
            switch (scalar)
            {
                case '\0':
                    sb.Append("\\0");
                    continue;
                case '\t':
                    sb.Append("\\t");
                    continue;
                case '\n':
                    sb.Append("\\n");
                    continue;
                case '\r':
                    sb.Append("\\r");
                    continue;
                case '"':
                    sb.Append("\\\"");
                    continue;
                case '\'':
                    sb.Append("\\'");
                    continue;
                case '\\':
                    sb.Append("\\\\");
                    continue;
            }

            if (scalar < ' ' || scalar == 0x7f)
            {
                sb.Append("\\u{").Append(((int)scalar).ToString("x", CultureInfo.InvariantCulture)).Append('}');
            }
            else
            {
                sb.Append(scalar);
            }
        }

        sb.Append('"');
        return sb.ToString();
    }
}
