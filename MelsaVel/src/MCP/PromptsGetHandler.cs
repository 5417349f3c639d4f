/*
 * Handles MCP prompts/get for Ready sessions by logging the call and then always throwing a
 * method-not-found protocol error, since the server lists no prompts.
 */
namespace MelsaVel.Source.MCP;

using System.Collections.Generic;
using System.Threading.Tasks;
using global::MelsaVel.Source.MCP.Wire;

public sealed class PromptsGetHandler : IMCPMethodHandler
{
    public const string MethodName = "prompts/get";

    private static readonly IReadOnlyCollection<MCPScope> Scopes = new HashSet<MCPScope>();
    private static readonly IReadOnlyCollection<MCPSessionAllowedState> States =
        new HashSet<MCPSessionAllowedState>
        {
            MCPSessionAllowedState.Ready
        };

    public string Method => MethodName;

    public IReadOnlyCollection<MCPScope> RequiredScopes => Scopes;

    public IReadOnlyCollection<MCPSessionAllowedState> AllowedSessionStates => States;

    public Task<JsonRpcMessage> HandleAsync(JsonValue? @params, MCPRequestContext context)
    {
        return MCPHandlerTask.Run(() =>
        {
            MelsaVel.Info("prompts/get rejected: server has no prompts");
            throw MCPProtocolError.MethodNotFound(MethodName);
        });
    }
}
