/*
 * Contract for a JSON-RPC method handler: it names its method, lists the scopes it requires and
 * the session states it is allowed in, and turns params plus a request context into a reply
 * message. MCPSessionAllowedState offers the two states a handler can allow, Uninitialized and
 * Ready.
 */
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using MelsaVel.Source.MCP.Wire;

namespace MelsaVel.Source.MCP
{
    public interface IMCPMethodHandler
    {
        string Method { get; }
        IReadOnlyCollection<MCPScope> RequiredScopes { get; }
        IReadOnlyCollection<MCPSessionAllowedState> AllowedSessionStates { get; }
        Task<JsonRpcMessage> HandleAsync(JsonValue @params, MCPRequestContext context);
    }

    public enum MCPSessionAllowedState
    {
        Uninitialized,
        Ready
    }
}
