/*
 * Describes why parsing a buffered HTTP request failed, combining a kind with optional context
 * values and deriving the exception message from them. Version appears only in the
 * unsupported-version message, and Limit and Actual only in the body-too-large message; the other
 * kinds ignore them.
 */
using System;
using System.Globalization;

namespace MelsaVel.Source.MCP.Wire
{
    /// <summary>
    /// Failure raised while parsing a buffered HTTP request.
    /// </summary>
    public sealed class HttpRequestParseError : Exception
    {
        /// <summary>
        /// Creates a parse error with optional contextual values for message.
        /// </summary>
        public HttpRequestParseError(
            HttpRequestParseErrorKind kind,
            string version = null,
            long limit = 0,
            long actual = 0) : base(Describe(kind, version, limit, actual))
        {
            Kind = kind;
            Version = version;
            Limit = limit;
            Actual = actual;
        }

        public HttpRequestParseErrorKind Kind { get; }
        public string Version { get; }
        public long Limit { get; }
        public long Actual { get; }

        private static string Describe(HttpRequestParseErrorKind kind, string version, long limit, long actual)
        {
            switch (kind)
            {
                case HttpRequestParseErrorKind.MalformedRequestLine:
                    return "malformedRequestLine";
                case HttpRequestParseErrorKind.MalformedHeader:
                    return "malformedHeader";
                case HttpRequestParseErrorKind.UnsupportedHttpVersion:
                    return "unsupportedHttpVersion(\"" + version + "\")";
                case HttpRequestParseErrorKind.MissingHostHeader:
                    return "missingHostHeader";
                case HttpRequestParseErrorKind.BodyTooLarge:
                    // For a limit of 1024 and an actual size of 2048, the message reads
                    // bodyTooLarge(limit: 1024, actual: 2048), with numbers formatted in invariant
                    // culture.
                    return "bodyTooLarge(limit: " + limit.ToString(CultureInfo.InvariantCulture) + ", actual: " + actual.ToString(CultureInfo.InvariantCulture) + ")";
                case HttpRequestParseErrorKind.NonStrictLineEndings:
                    return "nonStrictLineEndings";
                case HttpRequestParseErrorKind.HeaderTooLarge:
                    return "headerTooLarge";
                case HttpRequestParseErrorKind.UnsupportedTransferCoding:
                    return "unsupportedTransferCoding";
                default:
                    // A kind without its own case falls back to the enum member name.
                    return kind.ToString();
            }
        }
    }
}
