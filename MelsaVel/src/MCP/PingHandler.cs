/*
 * Answers MCP ping with an empty result. It is accepted both before and after initialization and
 * needs no scope, so clients can check the connection at any point.
 */
namespace MelsaVel.Source.MCP;

using System.Collections.Generic;
using System.Threading.Tasks;
using global::MelsaVel.Source.MCP.Wire;

public sealed class PingHandler : IMCPMethodHandler
{
    public const string MethodName = "ping";

    private static readonly IReadOnlyCollection<MCPScope> Scopes = new HashSet<MCPScope>();
    private static readonly IReadOnlyCollection<MCPSessionAllowedState> States =
        new HashSet<MCPSessionAllowedState>
        {
            MCPSessionAllowedState.Uninitialized,
            MCPSessionAllowedState.Ready
        };

    public string Method => MethodName;

    public IReadOnlyCollection<MCPScope> RequiredScopes => Scopes;

    public IReadOnlyCollection<MCPSessionAllowedState> AllowedSessionStates => States;

    public Task<JsonRpcMessage> HandleAsync(JsonValue? @params, MCPRequestContext context)
    {
        return MCPHandlerTask.Run(() =>
        {
            // Stamps the session with the context clock's current time via Touch before replying.
            context.Session.Touch(context.Clock.Now());
            return MCPMethodHandlerHelpers.SuccessResponse(context.RequestId, JsonValue.Object());
        });
    }
}
