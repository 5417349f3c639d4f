/*
 * A JSON-RPC request: id, method and optional params. FromJsonValue sends an object here when it
 * has both a method and an id key. DecodeFields reads each field, and ToJsonValue writes them back
 * with params left out when null.
 */
using System;
using System.Collections.Generic;

namespace MelsaVel.Source.MCP.Wire
{
    /// <summary>
    /// A JSON-RPC request, awaiting exactly one response correlated by its id.
    /// </summary>
    public sealed class JsonRpcRequest : JsonRpcMessage
    {
        public JsonRpcRequest(JsonRpcId id, string method, JsonValue @params = null)
        {
            // Id must be a JsonRpcId object. An id that is null in JSON arrives as JsonRpcId.Null
            // and is encoded as "id": null.
            Id = id ?? throw new ArgumentNullException("id");
            Method = method ?? throw new ArgumentNullException("method");
            Params = @params;
        }

        public JsonRpcId Id { get; private set; }
        public string Method { get; private set; }
        public JsonValue Params { get; private set; }

        public override JsonValue ToJsonValue()
        {
            return BuildEnvelope(
                Member("id", Id.ToJsonValue()),
                Member("method", JsonValue.String(Method)),
                Member("params", Params));
        }

        internal static JsonRpcRequest DecodeFields(IReadOnlyDictionary<string, JsonValue> container)
        {
            JsonRpcDecoding.DecodeVersion(container);
            // When reached from FromJsonValue the id key exists, so failures here come from its
            // value, for example an id of 1.5 or true.
            JsonRpcId id = JsonRpcDecoding.DecodeId(container);
            string method = JsonRpcDecoding.DecodeString(container, "method");
            JsonValue @params = JsonRpcDecoding.DecodeIfPresent(container, "params");
            return new JsonRpcRequest(id, method, @params);
        }
    }
}
