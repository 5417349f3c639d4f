using System;
using System.Collections.Generic;

namespace MelsaVel.Source.MCP.Wire
{
    /// <summary>
    /// A JSON-RPC error response, correlated to a request by its id. The id MAY be absent, as when the server cannot
    /// determine it (for instance a parse error), so it is optional here.
    /// </summary>
    public sealed class JsonRpcErrorResponse : JsonRpcMessage
    {
        public JsonRpcErrorResponse(JsonRpcId id, JsonRpcError error)
        {
            Id = id;
            Error = error ?? throw new ArgumentNullException("error");
        }

        public JsonRpcId Id { get; private set; }
        public JsonRpcError Error { get; private set; }

        public override JsonValue ToJsonValue()
        {
            // An absent id is written as "id": null, so an absent id and an explicit null id
            // encode identically.
            return BuildEnvelope(
                Member("id", (Id ?? JsonRpcId.Null).ToJsonValue()),
                Member("error", Error.ToJsonValue()));
        }

        internal static JsonRpcErrorResponse DecodeFields(IReadOnlyDictionary<string, JsonValue> container)
        {
            JsonRpcDecoding.DecodeVersion(container);
            // Only a missing key yields a null Id; "id": null decodes to JsonRpcId.Null, so the
            // two compare unequal.
            JsonRpcId id = container.ContainsKey("id") ? JsonRpcDecoding.DecodeId(container) : null;
            JsonValue error;
            if (!container.TryGetValue("error", out error)) { throw JsonRpcDecoding.KeyNotFound("error"); }
            // Error decoding failures from JsonRpcError.FromJsonValue propagate unchanged.
            return new JsonRpcErrorResponse(id, JsonRpcError.FromJsonValue(error));
        }
    }
}
