/*
 * A JSON-RPC success response, pairing a request id with its result. FromJsonValue sends objects
 * here when they have a result key and neither method nor error. DecodeFields reads the id and
 * result, and ToJsonValue writes both back.
 */
using System;
using System.Collections.Generic;

namespace MelsaVel.Source.MCP.Wire
{
    /// <summary>
    /// A JSON-RPC success response, carrying arbitrary result data correlated to a request by its id.
    /// </summary>
    public sealed class JsonRpcSuccessResponse : JsonRpcMessage
    {
        public JsonRpcSuccessResponse(JsonRpcId id, JsonValue result)
        {
            Id = id ?? throw new ArgumentNullException("id");
            // Result cannot be C# null. A JSON null result arrives as a JsonValue representing
            // null, so it is kept and re-encoded.
            Result = result ?? throw new ArgumentNullException("result");
        }

        public JsonRpcId Id { get; private set; }
        public JsonValue Result { get; private set; }

        public override JsonValue ToJsonValue()
        {
            return BuildEnvelope(
                Member("id", Id.ToJsonValue()),
                Member("result", Result));
        }

        internal static JsonRpcSuccessResponse DecodeFields(IReadOnlyDictionary<string, JsonValue> container)
        {
            JsonRpcDecoding.DecodeVersion(container);
            // Unlike in an error response, the id is required here: a result with no id key fails
            // with KeyNotFound("id").
            JsonRpcId id = JsonRpcDecoding.DecodeId(container);
            JsonValue result;
            // Any value is accepted, including JSON null, which DecodeIfPresent would have turned
            // into C# null for params.
            if (!container.TryGetValue("result", out result)) { throw JsonRpcDecoding.KeyNotFound("result"); }
            return new JsonRpcSuccessResponse(id, result);
        }
    }
}
