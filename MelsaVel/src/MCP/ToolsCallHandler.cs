/*
 * Dispatches tools/call: it validates params, looks up the named tool in MCPToolRegistry, checks
 * the tool's own scopes against the caller's principal, runs it with the MCPToolServices given at
 * construction, and wraps its ToolResult in a success response. Once the tool is found, each path
 * writes exactly one audit entry: Denied for missing scopes, Error for any exception, and Success
 * or Denied depending on the result. Each audit entry also carries the connection_id, database and
 * query taken from the arguments when present.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MelsaVel.Source.MCP.Wire;

namespace MelsaVel.Source.MCP
{
    /// <summary>
    /// tools/call resolves a registry-pinned implementation, checks the
    /// tool's required scopes against the caller, executes, and shapes the
    /// MCP ToolResult independently of the host transport.
    /// </summary>
    public sealed class ToolsCallHandler : IMCPMethodHandler
    {
        private readonly MCPToolServices services;
        private static readonly IReadOnlyCollection<MCPScope> Scopes =
            new HashSet<MCPScope> { MCPScope.ToolsRead };
        private static readonly IReadOnlyCollection<MCPSessionAllowedState> States =
            new HashSet<MCPSessionAllowedState> { MCPSessionAllowedState.Ready };

        public const string MethodName = "tools/call";

        public ToolsCallHandler(MCPToolServices services)
        {
            // The services are handed to every tool call, so a null here fails at construction
            // rather than inside a tool.
            this.services = services ?? throw new System.ArgumentNullException(nameof(services));
        }

        public string Method => MethodName;
        public IReadOnlyCollection<MCPScope> RequiredScopes => Scopes;
        public IReadOnlyCollection<MCPSessionAllowedState> AllowedSessionStates => States;

        public async Task<JsonRpcMessage> HandleAsync(JsonValue @params, MCPRequestContext context)
        {
            // params is {"name": ..., "arguments": {...}} where arguments is
            // optional (defaults to an empty JSON object).
            if (@params == null || @params.Type != JsonValueType.Object)
                throw MCPProtocolError.InvalidParams("params must be object");
            var nameField = @params["name"];
            if (nameField == null || nameField.Type != JsonValueType.String)
                throw MCPProtocolError.InvalidParams("missing tool name");
            var toolName = nameField.StringValue;
            // Only a missing or null arguments key is replaced; a non-object value is passed
            // through, and the audit helpers below then record nulls for it.
            var arguments = @params["arguments"]
                ?? JsonValue.Object(System.Array.Empty<(string, JsonValue)>());

            // An unknown tool is reported as method not found, with the tool name appended to
            // tools/call.
            var tool = MCPToolRegistry.Tool(toolName);
            if (tool == null)
                throw MCPProtocolError.MethodNotFound("tools/call:" + toolName);

            // Per-dispatch scope enforcement: the specific tool may declare
            // scopes beyond those required by the tools/call method itself.
            if (!context.Principal.HasScopes(tool.RequiredScopes))
            {
                // A refused call is audited before the throw, so refusals appear in the audit
                // trail with the reason missing_scope.
                LogToolCalled(context, toolName, arguments, AuditStatus.Denied, "missing_scope");
                throw MCPProtocolError.Forbidden("Tool '" + toolName + "' requires additional scopes");
            }

            MelsaVel.Info("tools/call name=" + toolName);
            MCPToolCallResult result;
            try
            {
                result = await tool.CallAsync(arguments, context, services).ConfigureAwait(false);
            }
            catch (MCPProtocolError err)
            {
                // Both catches write the same kind of audit entry and rethrow with the original
                // stack; protocol errors keep their own codes.
                LogToolCalled(context, toolName, arguments, AuditStatus.Error, err.Message);
                throw;
            }
            catch (System.Exception unexpected)
            {
                LogToolCalled(context, toolName, arguments, AuditStatus.Error, unexpected.Message);
                throw;
            }

            // A tool that reports IsError instead of throwing is audited as Denied, not Error. It
            // is still sent as a success response, so the error travels inside the ToolResult.
            LogToolCalled(context, toolName, arguments,
                result.IsError ? AuditStatus.Denied : AuditStatus.Success, null);
            return MCPMethodHandlerHelpers.SuccessResponse(context.RequestId, result.AsJsonValue());
        }

        private static void LogToolCalled(MCPRequestContext context, string toolName,
            JsonValue arguments, AuditStatus status, string errorMessage)
        {
            MCPAuditLogger.LogToolCalled(
                context.Principal.TokenId,
                context.Principal.Metadata.Label,
                context.Principal.Metadata.TokenPrefix,
                context.Exchange.Context.ClientAddress.AuditDescription,
                toolName,
                ConnectionId(arguments),
                DatabaseName(arguments),
                Query(arguments),
                status,
                errorMessage);
        }

        /// <summary>
        /// Non-object arguments or a missing connection_id give null, and whatever MCPUuid.Parse
        /// returns is recorded as is.
        /// </summary>
        private static System.Guid? ConnectionId(JsonValue arguments)
        {
            if (arguments.Type != JsonValueType.Object) return null;
            return MCPUuid.Parse(arguments["connection_id"]?.StringValue);
        }

        private static string DatabaseName(JsonValue arguments)
        {
            return NonEmptyString(arguments, "database");
        }

        private static string Query(JsonValue arguments)
        {
            return NonEmptyString(arguments, "query");
        }

        /// <summary>
        /// Empty strings become null, so the audit never records a blank database or query.
        /// </summary>
        private static string NonEmptyString(JsonValue arguments, string key)
        {
            if (arguments.Type != JsonValueType.Object) return null;
            var s = arguments[key]?.StringValue;
            return string.IsNullOrEmpty(s) ? null : s;
        }
    }
}
