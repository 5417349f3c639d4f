/*
 * Validates an MCP logging/setLevel request against the eight level names, ignoring case, and
 * answers with an empty object when the name is known. The accepted level is only written to the
 * server log; this handler stores nothing.
 */
namespace MelsaVel.Source.MCP;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using global::MelsaVel.Source.MCP.Wire;

public sealed class LoggingSetLevelHandler : IMCPMethodHandler
{
    public const string MethodName = "logging/setLevel";

    public static IReadOnlyCollection<string> SupportedLevels { get; } =
        new HashSet<string>(new[]
        {
            "debug", "info", "notice", "warning", "error", "critical", "alert", "emergency"
        }, StringComparer.Ordinal);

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
            var level = @params?["level"];
            // A non-string level, such as a number, is reported the same way as a missing one.
            if (level is null || level.Type != JsonValueType.String)
            {
                throw MCPProtocolError.InvalidParams("Missing required parameter: level");
            }

            var name = level.StringValue!;
            // Lowercasing before the ordinal lookup lets "Warning" match "warning", while the
            // error message below still shows the name as the client sent it.
            var normalized = name.ToLowerInvariant();
            bool isSupported = false;
            foreach (var entry in SupportedLevels)
            {
                if (string.Equals(entry, normalized, StringComparison.Ordinal))
                {
                    isSupported = true;
                    break;
                }
            }

            // An unknown name fails as invalid params rather than being clamped to the nearest
            // level, so the client sees exactly which value was rejected.
            if (!isSupported)
            {
                throw MCPProtocolError.InvalidParams($"Unknown log level: {name}");
            }

            MelsaVel.Info($"Client requested log level: {normalized}");
            return MCPMethodHandlerHelpers.SuccessResponse(context.RequestId, JsonValue.Object());
        });
    }
}
