/*
 * Represents a JSON-RPC id as one of three kinds: string, integer number or null, compared by
 * value. Instances come from the String and Number factories, the shared Null instance, or
 * FromJsonValue, which checks a parsed JSON value first. ToJsonValue writes the id back out.
 * Equals and GetHashCode take the kind into account, so ids can serve as dictionary keys.
 */
using System;

namespace MelsaVel.Source.MCP.Wire
{
    /// <summary>
    /// A JSON-RPC identifier. Per the specification an id MUST be a string, a number, or null.
    /// </summary>
    public sealed class JsonRpcId : IEquatable<JsonRpcId>
    {
        /// <summary>Mirrors the Swift case's failure description.</summary>
        internal const string DecodingFailureMessage = "JsonRpcId must be a string, integer, or null";

        /// <summary>
        /// A single shared instance serves the null kind, and Equals treats any two null-kind ids
        /// as equal.
        /// </summary>
        private static readonly JsonRpcId NullInstance = new JsonRpcId(JsonRpcIdKind.Null, null, null);

        /// <summary>
        /// The constructor is private so kind and value always agree: a string-kind id has
        /// StringValue set, and a number-kind id has NumberValue set.
        /// </summary>
        private JsonRpcId(JsonRpcIdKind kind, string stringValue, long? numberValue)
        {
            Kind = kind;
            StringValue = stringValue;
            NumberValue = numberValue;
        }

        public static JsonRpcId String(string value)
        {
            if (value == null) { throw new ArgumentNullException("value"); }
            return new JsonRpcId(JsonRpcIdKind.String, value, null);
        }

        public static JsonRpcId Number(long value) { return new JsonRpcId(JsonRpcIdKind.Number, null, value); }

        public static JsonRpcId Null { get { return NullInstance; } }

        public JsonRpcIdKind Kind { get; private set; }
        public string StringValue { get; private set; }
        public long? NumberValue { get; private set; }

        /// <summary>
        /// Validates and wraps a standard-JSON id value.
        /// </summary>
        /// <exception cref="JsonRpcDecodingError">Thrown (Kind Malformed) when the value is not a string, integer, or null.</exception>
        public static JsonRpcId FromJsonValue(JsonValue value)
        {
            if (value == null) { throw new ArgumentNullException("value"); }
            // JSON null maps to the shared instance, an integer to Number, and a string to String.
            // A double counts only if JsonValue.TryGetIntegral yields a whole value: 7.0 becomes
            // Number(7), while 7.5 breaks out and fails. Bool, array and object also fall through
            // to the Malformed error.
            switch (value.Type)
            {
                case JsonValueType.Null:
                    return NullInstance;
                case JsonValueType.Int:
                    return Number(value.IntValue.Value);
                case JsonValueType.Double:
                {
                    long integral;
                    if (JsonValue.TryGetIntegral(value.DoubleValue.Value, out integral))
                    {
                        return Number(integral);
                    }
                    break;
                }
                case JsonValueType.String:
                    return String(value.StringValue);
            }
            throw new JsonRpcDecodingError(JsonRpcDecodingErrorKind.Malformed, DecodingFailureMessage);
        }

        public JsonValue ToJsonValue()
        {
            switch (Kind)
            {
                case JsonRpcIdKind.String: return JsonValue.String(StringValue);
                // Numbers are always written as integers, so an id read as 7.0 goes back out as 7.
                case JsonRpcIdKind.Number: return JsonValue.Int(NumberValue.Value);
                default: return JsonValue.Null;
            }
        }

        public bool Equals(JsonRpcId other)
        {
            if (other == null) { return false; }
            if (ReferenceEquals(this, other)) { return true; }
            // Kinds must match, so String("1") and Number(1) are different ids.
            if (Kind != other.Kind) { return false; }
            switch (Kind)
            {
                case JsonRpcIdKind.String: return string.Equals(StringValue, other.StringValue, StringComparison.Ordinal);
                case JsonRpcIdKind.Number: return NumberValue == other.NumberValue;
                default: return true;
            }
        }

        public override bool Equals(object obj) { return Equals(obj as JsonRpcId); }

        /// <summary>
        /// Matches Equals: strings use the ordinal hash, the same comparison Equals uses. The +1
        /// offset and the constant 2 set the number and null kinds apart from strings.
        /// </summary>
        public override int GetHashCode()
        {
            switch (Kind)
            {
                case JsonRpcIdKind.String: return StringComparer.Ordinal.GetHashCode(StringValue) * 31;
                case JsonRpcIdKind.Number: return NumberValue.Value.GetHashCode() * 31 + 1;
                default: return 2;
            }
        }

        /// <summary>
        /// Renders like the Swift enum case, for example string("abc"), number(42) or null.
        /// </summary>
        public override string ToString()
        {
            switch (Kind)
            {
                case JsonRpcIdKind.String: return "string(" + SwiftDescription.Quote(StringValue) + ")";
                case JsonRpcIdKind.Number: return "number(" + NumberValue.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
                default: return "null";
            }
        }
    }
}
