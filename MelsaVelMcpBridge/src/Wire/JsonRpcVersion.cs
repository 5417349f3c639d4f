using System;

namespace MelsaVel.Source.MCP.Wire
{
    /// <summary>
    /// An unsupported JSON-RPC version reported while decoding a message off the wire.
    /// </summary>
    public sealed class JsonRpcVersionError : Exception
    {
        /// <summary>
        /// Message quotes the value Swift-style, e.g. unsupported("1.0").
        /// </summary>
        public JsonRpcVersionError(string value)
            : base("unsupported(" + SwiftDescription.Quote(value) + ")")
        {
            Value = value;
        }

        public string Value { get; private set; }

        public override string ToString() { return Message; }
    }

    /// <summary>
    /// JSON-RPC version validation.
    /// </summary>
    public static class JsonRpcVersion
    {
        /// <summary>
        /// The supported JSON-RPC version: <c>2.0</c>.
        /// </summary>
        public const string Current = "2.0";

        /// <summary>
        /// Validates a version value decoded off the wire.
        /// </summary>
        /// <exception cref="JsonRpcVersionError">Thrown when the version is not supported.</exception>
        public static void Validate(string value)
        {
            // Null is an argument error, not an unsupported version.
            if (value == null) { throw new ArgumentNullException("value"); }
            // Ordinal match: "2.0 " or "2" are rejected.
            if (!string.Equals(value, Current, StringComparison.Ordinal))
            {
                throw new JsonRpcVersionError(value);
            }
        }
    }
}
