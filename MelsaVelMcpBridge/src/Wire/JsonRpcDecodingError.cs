/*
 * One exception type covers every JSON-RPC decoding failure. Kind tells the failures apart, Detail
 * holds any extra text, and Describe builds the message from both so it reads like the Swift enum
 * case description.
 */
using System;

namespace MelsaVel.Source.MCP.Wire
{
    /// <summary>
    /// An error produced while decoding a JSON-RPC message off the wire.
    /// </summary>
    public sealed class JsonRpcDecodingError : Exception
    {
        public JsonRpcDecodingError(JsonRpcDecodingErrorKind kind, string detail = null)
            : base(Describe(kind, detail))
        {
            Kind = kind;
            Detail = detail;
        }

        /// <summary>
        /// This internal overload keeps an underlying exception as InnerException.
        /// JsonRpcMessage.Decode uses it to wrap the JSON parser's error.
        /// </summary>
        internal JsonRpcDecodingError(JsonRpcDecodingErrorKind kind, string detail, Exception inner)
            : base(Describe(kind, detail), inner)
        {
            Kind = kind;
            Detail = detail;
        }

        public JsonRpcDecodingErrorKind Kind { get; private set; }
        public string Detail { get; private set; }

        /// <summary>
        /// Returns the message alone, without the type name or stack trace, so logged text matches
        /// the Swift description.
        /// </summary>
        public override string ToString() { return Message; }

        /// <summary>
        /// Fixed kinds render as bare case names. InvalidJsonRpcVersion adds the quoted detail, for
        /// example invalidJsonRpcVersion("1.0"). Malformed and any unlisted kind fall to the
        /// default: the detail itself, or "malformed" when the detail is null.
        /// </summary>
        private static string Describe(JsonRpcDecodingErrorKind kind, string detail)
        {
            switch (kind)
            {
                case JsonRpcDecodingErrorKind.MissingJsonRpcVersion: return "missingJsonRpcVersion";
                case JsonRpcDecodingErrorKind.InvalidJsonRpcVersion:
                    return "invalidJsonRpcVersion(" + SwiftDescription.Quote(detail) + ")";
                case JsonRpcDecodingErrorKind.AmbiguousMessage: return "ambiguousMessage";
                case JsonRpcDecodingErrorKind.MissingMethod: return "missingMethod";
                case JsonRpcDecodingErrorKind.MissingResultOrError: return "missingResultOrError";
                case JsonRpcDecodingErrorKind.BatchUnsupported: return "batchUnsupported";
                default: return detail ?? "malformed";
            }
        }
    }
}
