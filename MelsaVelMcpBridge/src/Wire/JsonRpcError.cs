/*
 * Holds a JSON-RPC error object (code, message, optional data) with conversion to and from
 * JsonValue, value equality, and named factories that pair each code from JsonRpcErrorCode with a
 * default message. WireText provides a shared UTF-8 encoding without a byte-order mark and a
 * strict decoder that returns null for invalid UTF-8.
 */
using System;
using System.Collections.Generic;

namespace MelsaVel.Source.MCP.Wire
{
    public static class WireText
    {
        public static readonly System.Text.UTF8Encoding Utf8 = new System.Text.UTF8Encoding(false);
        /// <summary>
        /// Throws on invalid bytes instead of substituting replacement characters.
        /// </summary>
        public static readonly System.Text.UTF8Encoding StrictUtf8 = new System.Text.UTF8Encoding(false, true);

        /// <summary>
        /// Returns null for malformed UTF-8. A null array throws, and an offset or count outside
        /// the array still raises ArgumentOutOfRangeException from GetString.
        /// </summary>
        public static string DecodeStrict(byte[] bytes, int offset, int count)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException("bytes");
            }
            try
            {
                return StrictUtf8.GetString(bytes, offset, count);
            }
            catch (System.Text.DecoderFallbackException)
            {
                return null;
            }
        }

        public static string DecodeStrict(byte[] bytes)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException("bytes");
            }
            return DecodeStrict(bytes, 0, bytes.Length);
        }
    }

    public sealed class JsonRpcError : System.IEquatable<JsonRpcError>
    {
        /// <summary>
        /// message is required; data may be null and is then left out of the JSON form.
        /// </summary>
        public JsonRpcError(int code, string message, JsonValue data = null)
        {
            Code = code;
            Message = message ?? throw new ArgumentNullException(nameof(message));
            Data = data;
        }

        public int Code { get; }
        public string Message { get; }
        public JsonValue Data { get; }

        /// <summary>
        /// Builds an object with code and message and adds data only when it is non-null, so an
        /// error without data has two members.
        /// </summary>
        public JsonValue ToJsonValue()
        {
            var pairs = new List<KeyValuePair<string, JsonValue>>(3)
            {
                new KeyValuePair<string, JsonValue>("code", JsonValue.Int(Code)),
                new KeyValuePair<string, JsonValue>("message", JsonValue.String(Message)),
            };
            if ((object)Data != null)
            {
                pairs.Add(new KeyValuePair<string, JsonValue>("data", Data));
            }
            return JsonValue.Object(pairs);
        }

        /// <summary>
        /// Reads code as an int, message as a string and data only if present, through
        /// JsonRpcDecoding, then builds the error through the constructor, which rejects a null
        /// message.
        /// </summary>
        public static JsonRpcError FromJsonValue(JsonValue value)
        {
            if ((object)value == null)
            {
                throw new ArgumentNullException("value");
            }
            IReadOnlyDictionary<string, JsonValue> fields = JsonRpcDecoding.KeyedContainer(value);
            int code = JsonRpcDecoding.DecodeInt(fields, "code");
            string message = JsonRpcDecoding.DecodeString(fields, "message");
            JsonValue data = JsonRpcDecoding.DecodeIfPresent(fields, "data");
            return new JsonRpcError(code, message, data);
        }

        /// <summary>
        /// Each factory below fixes only the code; callers may replace the default message and
        /// attach data.
        /// </summary>
        public static JsonRpcError ParseError(string message = "Parse error", JsonValue data = null)
        {
            return new JsonRpcError(JsonRpcErrorCode.ParseError, message, data);
        }

        public static JsonRpcError InvalidRequest(string message = "Invalid request", JsonValue data = null)
        {
            return new JsonRpcError(JsonRpcErrorCode.InvalidRequest, message, data);
        }

        public static JsonRpcError MethodNotFound(string message = "Method not found", JsonValue data = null)
        {
            return new JsonRpcError(JsonRpcErrorCode.MethodNotFound, message, data);
        }

        public static JsonRpcError InvalidParams(string message = "Invalid params", JsonValue data = null)
        {
            return new JsonRpcError(JsonRpcErrorCode.InvalidParams, message, data);
        }

        public static JsonRpcError InternalError(string message = "Internal error", JsonValue data = null)
        {
            return new JsonRpcError(JsonRpcErrorCode.InternalError, message, data);
        }

        public static JsonRpcError ServerError(string message = "Server error", JsonValue data = null)
        {
            return new JsonRpcError(JsonRpcErrorCode.ServerError, message, data);
        }

        public static JsonRpcError SessionNotFound(string message = "Session not found", JsonValue data = null)
        {
            return new JsonRpcError(JsonRpcErrorCode.SessionNotFound, message, data);
        }

        public static JsonRpcError RequestCancelled(string message = "Request cancelled", JsonValue data = null)
        {
            return new JsonRpcError(JsonRpcErrorCode.RequestCancelled, message, data);
        }

        public static JsonRpcError RequestTimeout(string message = "Request timeout", JsonValue data = null)
        {
            return new JsonRpcError(JsonRpcErrorCode.RequestTimeout, message, data);
        }

        public static JsonRpcError ResourceNotFound(string message = "Resource not found", JsonValue data = null)
        {
            return new JsonRpcError(JsonRpcErrorCode.ResourceNotFound, message, data);
        }

        public static JsonRpcError TooLarge(string message = "Payload too large", JsonValue data = null)
        {
            return new JsonRpcError(JsonRpcErrorCode.TooLarge, message, data);
        }

        public static JsonRpcError ServerDisabled(string message = "Server disabled", JsonValue data = null)
        {
            return new JsonRpcError(JsonRpcErrorCode.ServerDisabled, message, data);
        }

        public static JsonRpcError Forbidden(string message = "Forbidden", JsonValue data = null)
        {
            return new JsonRpcError(JsonRpcErrorCode.Forbidden, message, data);
        }

        public static JsonRpcError Expired(string message = "Expired", JsonValue data = null)
        {
            return new JsonRpcError(JsonRpcErrorCode.Expired, message, data);
        }

        /// <summary>
        /// Equal when the code, the message (compared ordinally) and the data all match; data is
        /// compared with ==.
        /// </summary>
        public bool Equals(JsonRpcError other)
        {
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;
            return Code == other.Code
                && string.Equals(Message, other.Message, StringComparison.Ordinal)
                && Data == other.Data;
        }

        public override bool Equals(object obj)
        {
            var other = obj as JsonRpcError;
            return other != null && Equals(other);
        }

        /// <summary>
        /// unchecked lets the multiply-and-add wrap instead of throwing in a checked build; null
        /// data adds 0, and non-null data adds its hash plus one.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = Code;
                hash = (hash * 31) + StringComparer.Ordinal.GetHashCode(Message);
                hash = (hash * 31) + ((object)Data == null ? 0 : Data.GetHashCode() + 1);
                return hash;
            }
        }
    }
}
