/*
 * A JSON-RPC notification: a method name with optional params and no id. DecodeFields reads the
 * method and params from a container that FromJsonValue has already classified. ToJsonValue leaves
 * out params when it is null.
 */
using System;
using System.Collections.Generic;

namespace MelsaVel.Source.MCP.Wire
{
    /// <summary>
    /// A JSON-RPC notification — a request that expects no response.
    /// </summary>
    public sealed class JsonRpcNotification : JsonRpcMessage
    {
        public JsonRpcNotification(string method, JsonValue @params = null)
        {
            Method = method ?? throw new ArgumentNullException("method");
            Params = @params;
        }

        public string Method { get; private set; }
        public JsonValue Params { get; private set; }

        public override JsonValue ToJsonValue()
        {
            return BuildEnvelope(
                Member("method", JsonValue.String(Method)),
                Member("params", Params));
        }

        /// <summary>
        /// The method must be a JSON string. An absent params and "params": null both become null,
        /// so the latter is re-encoded with no params member.
        /// </summary>
        internal static JsonRpcNotification DecodeFields(IReadOnlyDictionary<string, JsonValue> container)
        {
            JsonRpcDecoding.DecodeVersion(container);
            string method = JsonRpcDecoding.DecodeString(container, "method");
            JsonValue @params = JsonRpcDecoding.DecodeIfPresent(container, "params");
            return new JsonRpcNotification(method, @params);
        }
    }
}
