/*
 * Answers MCP prompts/list for Ready sessions with an empty prompts array and no cursor, whatever
 * parameters are sent.
 */
namespace MelsaVel.Source.MCP;

using System.Collections.Generic;
using System.Threading.Tasks;
using global::MelsaVel.Source.MCP.Wire;

public sealed class PromptsListHandler : IMCPMethodHandler
{
    public const string MethodName = "prompts/list";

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
            MelsaVel.Info("prompts/list returning empty list");
            // This agrees with prompts/get, which rejects every name, and with initialize, which
            // advertises prompts with listChanged false.
            var result = JsonValue.Object(
                ("prompts", JsonValue.Array()));

            return MCPMethodHandlerHelpers.SuccessResponse(context.RequestId, result);
        });
    }
}
