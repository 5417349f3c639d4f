/*
 * Answers MCP completion requests with a fixed empty completion, only once the session is Ready
 * and with no scope required. Arguments in the request are never read, so every call yields the
 * same payload.
 */
namespace MelsaVel.Source.MCP;

using System.Collections.Generic;
using System.Threading.Tasks;
using global::MelsaVel.Source.MCP.Wire;

public sealed class CompletionCompleteHandler : IMCPMethodHandler
{
    public const string MethodName = "completion/complete";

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
            MelsaVel.Info("completion/complete returning empty result");
            // Zero values, a total of 0 and hasMore false tell the client there is nothing to page
            // through.
            var completion = JsonValue.Object(
                ("completion", JsonValue.Object(
                    ("values", JsonValue.Array()),
                    ("total", JsonValue.Int(0L)),
                    ("hasMore", JsonValue.Bool(false)))));

            return MCPMethodHandlerHelpers.SuccessResponse(context.RequestId, completion);
        });
    }
}
