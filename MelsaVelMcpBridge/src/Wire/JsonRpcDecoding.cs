/*
 * Checks and reads the fields of an already parsed JSON-RPC object, throwing JsonRpcDecodingError
 * on any problem. KeyedContainer turns a parsed value into a key lookup. Each message type's
 * DecodeFields then calls DecodeVersion and the typed readers on that lookup to build itself.
 * Every failure except the two version cases is reported as Kind Malformed, and its detail text
 * becomes the exception message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MelsaVel.Source.MCP.Wire
{
    /// <summary>
    /// The Swift Codable infrastructure's decoding facade over the standard-JSON DOM. Each member mirrors the behavior
    /// of the corresponding <c>KeyedDecodingContainer</c> call, down to the wording of the failure descriptions.
    /// </summary>
    internal static class JsonRpcDecoding
    {
        internal static IReadOnlyDictionary<string, JsonValue> KeyedContainer(JsonValue value)
        {
            // Null is checked first so it gets its own wording. Any other non-object (array,
            // string, number, bool) leaves ObjectValue null and is reported as, for example,
            // "Expected to decode Dictionary<String, Any> but found an array instead."
            if (value.IsNull) { throw Malformed("Cannot get keyed decoding container -- found null value instead."); }
            IReadOnlyDictionary<string, JsonValue> obj = value.ObjectValue;
            if (obj == null) { throw Malformed(TypeMismatch("Dictionary<String, Any>", value)); }
            return obj;
        }

        /// <summary>
        /// An absent key and an explicit null both count as missing. A non-string such as 2 is
        /// Malformed ("... but found a number instead."). Any other string, for example "1.0",
        /// becomes InvalidJsonRpcVersion carrying that text. The comparison is ordinal, so "2.00"
        /// and " 2.0" are rejected too.
        /// </summary>
        internal static void DecodeVersion(IReadOnlyDictionary<string, JsonValue> container)
        {
            JsonValue version;
            if (!container.TryGetValue("jsonrpc", out version) || version.IsNull)
            {
                throw new JsonRpcDecodingError(JsonRpcDecodingErrorKind.MissingJsonRpcVersion);
            }
            string value = version.StringValue;
            if (value == null) { throw Malformed(TypeMismatch("String", version)); }
            if (!string.Equals(value, JsonRpcVersion.Current, StringComparison.Ordinal))
            {
                throw new JsonRpcDecodingError(JsonRpcDecodingErrorKind.InvalidJsonRpcVersion, value);
            }
        }

        /// <summary>
        /// Only an absent key fails here. A present id of any shape goes to
        /// JsonRpcId.FromJsonValue, which maps JSON null to JsonRpcId.Null and rejects booleans,
        /// arrays, objects and non-integral numbers.
        /// </summary>
        internal static JsonRpcId DecodeId(IReadOnlyDictionary<string, JsonValue> container)
        {
            JsonValue id;
            if (!container.TryGetValue("id", out id)) { throw KeyNotFound("id"); }
            return JsonRpcId.FromJsonValue(id);
        }

        /// <summary>
        /// Three separate failures, each with its own Malformed text: the key is missing, its value
        /// is JSON null, or its value is present but not a string.
        /// </summary>
        internal static string DecodeString(IReadOnlyDictionary<string, JsonValue> container, string key)
        {
            JsonValue value;
            if (!container.TryGetValue(key, out value)) { throw KeyNotFound(key); }
            if (value.IsNull) { throw Malformed("Expected String value but found null instead."); }
            string str = value.StringValue;
            if (str == null) { throw Malformed(TypeMismatch("String", value)); }
            return str;
        }

        /// <summary>
        /// Reads a JSON number as a 32-bit int. An integer outside int range fails: 3000000000
        /// gives "Parsed JSON number &lt;3000000000&gt; does not fit in Int." A double passes only
        /// when JsonValue.TryGetIntegral yields a whole value in range, so 2.0 returns 2. A value
        /// like 2.5 fails, and is printed with the round-trip "R" format.
        /// </summary>
        internal static int DecodeInt(IReadOnlyDictionary<string, JsonValue> container, string key)
        {
            JsonValue value;
            if (!container.TryGetValue(key, out value)) { throw KeyNotFound(key); }
            switch (value.Type)
            {
                case JsonValueType.Null: throw Malformed("Expected Int value but found null instead.");
                case JsonValueType.Int:
                {
                    long number = value.IntValue.Value;
                    if (number >= int.MinValue && number <= int.MaxValue) { return (int)number; }
                    throw Malformed("Parsed JSON number <" + number.ToString(CultureInfo.InvariantCulture) + "> does not fit in Int.");
                }
                case JsonValueType.Double:
                {
                    double number = value.DoubleValue.Value;
                    long integral;
                    if (JsonValue.TryGetIntegral(number, out integral) && integral >= int.MinValue && integral <= int.MaxValue)
                    {
                        return (int)integral;
                    }
                    throw Malformed("Parsed JSON number <" + number.ToString("R", CultureInfo.InvariantCulture) + "> does not fit in Int.");
                }
                // Strings, booleans, arrays and objects end up here.
                default: throw Malformed(TypeMismatch("Int", value));
            }
        }

        /// <summary>
        /// Returns C# null both when the key is absent and when it holds JSON null, so callers
        /// cannot tell the two apart. The message types rely on this to treat "params": null the
        /// same as no params.
        /// </summary>
        internal static JsonValue DecodeIfPresent(IReadOnlyDictionary<string, JsonValue> container, string key)
        {
            JsonValue value;
            return container.TryGetValue(key, out value) && !value.IsNull ? value : null;
        }

        /// <summary>
        /// For key "id" the detail reads: No value associated with key CodingKeys(stringValue:
        /// "id", intValue: nil) ("id").
        /// </summary>
        internal static JsonRpcDecodingError KeyNotFound(string key)
        {
            return Malformed("No value associated with key CodingKeys(stringValue: \"" + key + "\", intValue: nil) (\"" + key + "\").");
        }

        private static string TypeMismatch(string expectedType, JsonValue found)
        {
            return "Expected to decode " + expectedType + " but found " + DescribeType(found) + " instead.";
        }

        /// <summary>
        /// Int and Double both read "a number", and bool has no article. Any other type, which in
        /// practice means Null, reads "null".
        /// </summary>
        private static string DescribeType(JsonValue value)
        {
            switch (value.Type)
            {
                case JsonValueType.Array: return "an array";
                case JsonValueType.Bool: return "bool";
                case JsonValueType.Int:
                case JsonValueType.Double: return "a number";
                case JsonValueType.String: return "a string";
                case JsonValueType.Object: return "a dictionary";
                default: return "null";
            }
        }

        /// <summary>
        /// For Kind Malformed, JsonRpcError.Describe uses this detail text as the exception
        /// message.
        /// </summary>
        private static JsonRpcDecodingError Malformed(string detail)
        {
            return new JsonRpcDecodingError(JsonRpcDecodingErrorKind.Malformed, detail);
        }
    }
}
