/*
 * Handles the MCP initialize handshake for a session that is still Uninitialized. It rejects
 * repeats, settles on a protocol version, stores the client's details on the session and replies
 * with the server's fixed capabilities and identity. Negotiate is public and static, so version
 * choice can be used apart from a request. Handle records state on the session before building the
 * reply, so a later initialize on the same session is refused.
 */
namespace MelsaVel.Source.MCP;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using global::MelsaVel.Source.MCP.Wire;

public sealed class InitializeHandler : IMCPMethodHandler
{
    public const string MethodName = "initialize";

    public const string SupportedProtocolVersion = "2025-11-25";

    public static string ServerVersion => "27.4.1";

    /// <summary>
    /// Holds one version, and Negotiate scans it with an ordinal, case-sensitive comparison.
    /// </summary>
    public static IReadOnlyCollection<string> SupportedProtocolVersions { get; } =
        new HashSet<string>(new[] { SupportedProtocolVersion }, StringComparer.Ordinal);

    private static readonly IReadOnlyCollection<MCPScope> Scopes = new HashSet<MCPScope>();
    private static readonly IReadOnlyCollection<MCPSessionAllowedState> States =
        new HashSet<MCPSessionAllowedState> { MCPSessionAllowedState.Uninitialized };

    /// <summary>
    /// Echoes the requested version only when it is in the supported set. Null, empty or unknown
    /// versions all fall back to SupportedProtocolVersion, so the result is never null.
    /// </summary>
    public static string Negotiate(string? requestedVersion)
    {
        if (string.IsNullOrEmpty(requestedVersion))
        {
            return SupportedProtocolVersion;
        }

        foreach (var supported in SupportedProtocolVersions)
        {
            if (string.Equals(supported, requestedVersion, StringComparison.Ordinal))
            {
                return requestedVersion;
            }
        }

        return SupportedProtocolVersion;
    }

    public string Method => MethodName;

    public IReadOnlyCollection<MCPScope> RequiredScopes => Scopes;

    public IReadOnlyCollection<MCPSessionAllowedState> AllowedSessionStates => States;

    public Task<JsonRpcMessage> HandleAsync(JsonValue? @params, MCPRequestContext context)
    {
        return MCPHandlerTask.Run(() => Handle(@params, context));
    }

    private static JsonRpcMessage Handle(JsonValue? @params, MCPRequestContext context)
    {
        if (context.Session.State.Kind == MCPSessionStateKind.Ready)
        {
            throw MCPProtocolError.InvalidRequest("Session already initialized");
        }

        // A non-null ClientInfo means RecordInitialize already ran, which catches a repeat that
        // the Ready check above would miss while the state is not yet Ready.
        if (context.Session.ClientInfo is not null)
        {
            throw MCPProtocolError.InvalidRequest("initialize already received for this session");
        }

        var requestedProtocolVersion = @params?["protocolVersion"]?.StringValue;
        var negotiated = Negotiate(requestedProtocolVersion);

        var clientCapabilities = @params?["capabilities"];
        // A missing clientInfo or name yields "unknown"; a missing version stays null and is
        // logged as "-".
        var clientName = @params?["clientInfo"]?["name"]?.StringValue ?? "unknown";
        var clientVersion = @params?["clientInfo"]?["version"]?.StringValue;
        var clientInfo = new MCPClientInfo(clientName, clientVersion);

        context.Session.RecordInitialize(clientInfo, negotiated, clientCapabilities);

        // Every listChanged and subscribe flag is false, and logging and completions are
        // advertised as empty objects.
        var result = JsonValue.Object(
            ("protocolVersion", JsonValue.String(negotiated)),
            ("capabilities", JsonValue.Object(
                ("tools", JsonValue.Object(("listChanged", JsonValue.Bool(false)))),
                ("resources", JsonValue.Object(
                    ("listChanged", JsonValue.Bool(false)),
                    ("subscribe", JsonValue.Bool(false)))),
                ("prompts", JsonValue.Object(("listChanged", JsonValue.Bool(false)))),
                ("logging", JsonValue.Object()),
                ("completions", JsonValue.Object()))),
            ("serverInfo", JsonValue.Object(
                ("name", JsonValue.String("melsavel")),
                ("title", JsonValue.String("MelsaVel")),
                ("version", JsonValue.String(ServerVersion)))),
            ("instructions", JsonValue.String("Before designing a metrics board with the metrics_board tools, read the resource melsavel://docs/metrics-board.")));

        MelsaVel.Info($"Initialize: client={clientName} version={clientVersion ?? "-"} protocol={negotiated} requested={requestedProtocolVersion ?? "-"}");
        return MCPMethodHandlerHelpers.SuccessResponse(context.RequestId, result);
    }
}
