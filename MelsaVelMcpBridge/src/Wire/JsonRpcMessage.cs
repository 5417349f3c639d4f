/*
 * Base class of the four JSON-RPC message kinds and the entry point for decoding them. Decode
 * rejects batches, then parses the bytes into a JsonValue. FromJsonValue picks the kind from which
 * of id, method, result and error are present, and hands the object to that subclass's
 * DecodeFields. Encoding runs the other way: each subclass's ToJsonValue builds its object through
 * BuildEnvelope, which Encode serializes. Equality, hashing, CorrelationId and MethodName switch
 * on the concrete subclass by type test.
 */
using System;
using System.Collections.Generic;

namespace MelsaVel.Source.MCP.Wire
{
    /// <summary>
    /// A JSON-RPC 2.0 message, as exchanged with an MCP server. Each message is decoded on its own
    /// (batches are unsupported).
    /// </summary>
    public abstract class JsonRpcMessage : IEquatable<JsonRpcMessage>
    {
        public abstract JsonValue ToJsonValue();

        /// <summary>
        /// Because this constructor is internal, subclasses can only be declared in this assembly.
        /// </summary>
        internal JsonRpcMessage() { }

        /// <summary>
        /// Decodes a single JSON-RPC message from its wire bytes.
        /// </summary>
        /// <exception cref="JsonRpcDecodingError">Thrown when decoding fails.</exception>
        public static JsonRpcMessage Decode(byte[] data)
        {
            if (data == null) { throw new ArgumentNullException("data"); }
            return Decode(new ArraySegment<byte>(data));
        }

        /// <summary>
        /// Decodes a single JSON-RPC message from a segment of a buffer.
        /// </summary>
        /// <exception cref="JsonRpcDecodingError">Thrown when decoding fails.</exception>
        public static JsonRpcMessage Decode(ArraySegment<byte> data)
        {
            // A batch opens with '[' at the first significant byte. Handled before parsing so a batch that is also
            // malformed reports BatchUnsupported, not Malformed.
            int first = -1;
            // A default ArraySegment has a null Array and is treated as empty input. Only space,
            // tab, LF and CR are skipped, which are the four JSON whitespace characters.
            byte[] array = data.Array;
            if (array != null)
            {
                int end = data.Offset + data.Count;
                for (int i = data.Offset; i < end; i++)
                {
                    byte b = array[i];
                    if (b != (byte)' ' && b != (byte)'\t' && b != (byte)'\n' && b != (byte)'\r') { first = b; break; }
                }
            }
            // Empty or whitespace-only input has no object to carry a version, so it reports
            // MissingJsonRpcVersion rather than a parse error.
            if (first < 0) { throw new JsonRpcDecodingError(JsonRpcDecodingErrorKind.MissingJsonRpcVersion); }
            if (first == (byte)'[') { throw new JsonRpcDecodingError(JsonRpcDecodingErrorKind.BatchUnsupported); }

            JsonValue value;
            try
            {
                // On a parse failure, the parser's message becomes Detail and its exception
                // becomes InnerException.
                value = JsonValue.Parse(data);
            }
            catch (JsonValueDecodingError error)
            {
                throw new JsonRpcDecodingError(JsonRpcDecodingErrorKind.Malformed, error.Message, error);
            }
            return FromJsonValue(value);
        }

        internal static JsonRpcMessage FromJsonValue(JsonValue value)
        {
            // Non-objects fail here, before any key is read.
            IReadOnlyDictionary<string, JsonValue> container = JsonRpcDecoding.KeyedContainer(value);

            // The version is checked before the shape. An object with a bad version reports the
            // version error even if its keys are also ambiguous.
            JsonRpcDecoding.DecodeVersion(container);

            // Only presence is tested, so a key holding JSON null still counts.
            // {"jsonrpc":"2.0","id":null,"method":"m"} is therefore a request with JsonRpcId.Null,
            // not a notification.
            bool hasId = container.ContainsKey("id");
            bool hasMethod = container.ContainsKey("method");
            bool hasResult = container.ContainsKey("result");
            bool hasError = container.ContainsKey("error");

            // Two combinations are ambiguous: method alongside result or error, and result
            // alongside error.
            if (hasMethod && (hasResult || hasError))
            {
                throw new JsonRpcDecodingError(JsonRpcDecodingErrorKind.AmbiguousMessage);
            }
            if (hasResult && hasError)
            {
                throw new JsonRpcDecodingError(JsonRpcDecodingErrorKind.AmbiguousMessage);
            }
            // Whether an id key is present decides between request and notification.
            if (hasMethod)
            {
                return hasId ? (JsonRpcMessage)JsonRpcRequest.DecodeFields(container) : JsonRpcNotification.DecodeFields(container);
            }
            if (hasResult)
            {
                return JsonRpcSuccessResponse.DecodeFields(container);
            }
            if (hasError)
            {
                return JsonRpcErrorResponse.DecodeFields(container);
            }
            // With none of method, result or error present: an id points to a response missing its
            // payload, and no id points to a request missing its method.
            throw hasId
                ? new JsonRpcDecodingError(JsonRpcDecodingErrorKind.MissingResultOrError)
                : new JsonRpcDecodingError(JsonRpcDecodingErrorKind.MissingMethod);
        }

        public byte[] Encode()
        {
            return ToJsonValue().Encode(false);
        }

        /// <summary>
        /// The correlation id, when the message carries one: requests and responses, but not notifications.
        /// </summary>
        public JsonRpcId CorrelationId
        {
            // An error response's Id is null when the id key was absent. So null here means either
            // a notification or an error response without an id.
            get
            {
                JsonRpcRequest request = this as JsonRpcRequest;
                if (request != null) { return request.Id; }
                JsonRpcSuccessResponse success = this as JsonRpcSuccessResponse;
                if (success != null) { return success.Id; }
                JsonRpcErrorResponse failure = this as JsonRpcErrorResponse;
                if (failure != null) { return failure.Id; }
                return null;
            }
        }

        /// <summary>
        /// The method name, for requests and notifications; <c>null</c> for responses.
        /// </summary>
        public string MethodName
        {
            get
            {
                JsonRpcRequest request = this as JsonRpcRequest;
                if (request != null) { return request.Method; }
                JsonRpcNotification notification = this as JsonRpcNotification;
                if (notification != null) { return notification.Method; }
                return null;
            }
        }

        /// <summary>
        /// Two messages are equal only when they are the same subclass and their fields match. Ids
        /// compare with JsonRpcId.Equals, and method names compare ordinally.
        /// </summary>
        public bool Equals(JsonRpcMessage other)
        {
            if (other == null) { return false; }
            if (ReferenceEquals(this, other)) { return true; }

            JsonRpcRequest request = this as JsonRpcRequest;
            if (request != null)
            {
                JsonRpcRequest otherRequest = other as JsonRpcRequest;
                return otherRequest != null
                    && request.Id.Equals(otherRequest.Id)
                    && string.Equals(request.Method, otherRequest.Method, StringComparison.Ordinal)
                    && request.Params == otherRequest.Params;
            }
            JsonRpcNotification notification = this as JsonRpcNotification;
            if (notification != null)
            {
                JsonRpcNotification otherNotification = other as JsonRpcNotification;
                return otherNotification != null
                    && string.Equals(notification.Method, otherNotification.Method, StringComparison.Ordinal)
                    && notification.Params == otherNotification.Params;
            }
            JsonRpcSuccessResponse success = this as JsonRpcSuccessResponse;
            if (success != null)
            {
                JsonRpcSuccessResponse otherSuccess = other as JsonRpcSuccessResponse;
                return otherSuccess != null && success.Id.Equals(otherSuccess.Id) && success.Result == otherSuccess.Result;
            }
            JsonRpcErrorResponse failure = this as JsonRpcErrorResponse;
            if (failure != null)
            {
                JsonRpcErrorResponse otherFailure = other as JsonRpcErrorResponse;
                // The static object.Equals copes with error responses whose Id is null on either
                // side.
                return otherFailure != null && Equals(failure.Id, otherFailure.Id) && failure.Error.Equals(otherFailure.Error);
            }
            return false;
        }

        public override bool Equals(object obj) { return Equals(obj as JsonRpcMessage); }

        /// <summary>
        /// Each subclass starts from its own seed (31, 62, 93 or 124), and each field is folded in
        /// with a multiplier of 31.
        /// </summary>
        public override int GetHashCode()
        {
            JsonRpcRequest request = this as JsonRpcRequest;
            if (request != null)
            {
                return ((31 + request.Id.GetHashCode()) * 31 + StringComparer.Ordinal.GetHashCode(request.Method)) * 31 + OptionalHash(request.Params);
            }
            JsonRpcNotification notification = this as JsonRpcNotification;
            if (notification != null)
            {
                return (62 + StringComparer.Ordinal.GetHashCode(notification.Method)) * 31 + OptionalHash(notification.Params);
            }
            JsonRpcSuccessResponse success = this as JsonRpcSuccessResponse;
            if (success != null)
            {
                return (93 + success.Id.GetHashCode()) * 31 + success.Result.GetHashCode();
            }
            JsonRpcErrorResponse failure = this as JsonRpcErrorResponse;
            if (failure != null)
            {
                // A present id adds its hash plus 1, as OptionalHash does. This keeps an absent
                // id, which adds 0, apart from an id whose hash is 0.
                return (124 + (failure.Id == null ? 0 : failure.Id.GetHashCode() + 1)) * 31 + failure.Error.GetHashCode();
            }
            return 0;
        }

        /// <summary>
        /// The +1 separates a null value, which adds 0, from a value whose hash is 0.
        /// </summary>
        private static int OptionalHash(JsonValue value) { return value == null ? 0 : value.GetHashCode() + 1; }

        /// <summary>
        /// The encoded envelope: the jsonrpc version plus the supplied members, in declaration order, dropping any member
        /// whose value is <c>null</c>.
        /// </summary>
        internal static JsonValue BuildEnvelope(params KeyValuePair<string, JsonValue>[] members)
        {
            // The capacity leaves room for the jsonrpc member, which is always written first.
            var pairs = new List<KeyValuePair<string, JsonValue>>(members.Length + 1);
            pairs.Add(new KeyValuePair<string, JsonValue>("jsonrpc", JsonValue.String(JsonRpcVersion.Current)));
            foreach (KeyValuePair<string, JsonValue> member in members)
            {
                // Members with a C# null value are skipped, which is how a missing params
                // disappears. A JSON null that must still appear, such as an error response's
                // missing id, has to be passed as JsonRpcId.Null's JsonValue instead.
                if (member.Value != null) { pairs.Add(member); }
            }
            return JsonValue.Object(pairs);
        }

        internal static KeyValuePair<string, JsonValue> Member(string key, JsonValue value)
        {
            return new KeyValuePair<string, JsonValue>(key, value);
        }
    }
}
