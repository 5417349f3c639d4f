using System;

namespace MelsaVel.Source.MCP.Wire
{
    /// <summary>
    /// An error that occurred while decoding a JSON value.
    /// </summary>
    public sealed class JsonValueDecodingError : Exception
    {
        /// <summary>
        /// Thrown by the JSON parser; JsonRpcMessage.Decode wraps it as a Malformed decoding error.
        /// </summary>
        public JsonValueDecodingError(string message, Exception inner = null) : base(message, inner) { }
    }

    /// <summary>
    /// An error that occurred while encoding a JSON value.
    /// </summary>
    public sealed class JsonValueEncodingError : Exception
    {
        /// <summary>
        /// Thrown when encoding a value fails; the inner-exception overload is internal only.
        /// </summary>
        public JsonValueEncodingError(string message) : base(message) { }
        internal JsonValueEncodingError(string message, Exception inner) : base(message, inner) { }
    }
}
