/*
 * Answers tools/list inside MCPHandlerTask.Run by walking MCPToolRegistry.AllTools once and
 * building one object per tool with JsonObjectBuilder. Optional keys are added only when the tool
 * supplies them, and the entries are returned under tools in a success response; params is not
 * read.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MelsaVel.Source.MCP.Wire;

namespace MelsaVel.Source.MCP
{
    /// <summary>
    /// tools/list answers the tool registry: <c>name</c>, <c>title</c>
    /// (optional), <c>description</c>, <c>inputSchema</c>, and optional
    /// <c>annotations</c>. Entries follow the fixed registry order.
    /// </summary>
    public sealed class ToolsListHandler : IMCPMethodHandler
    {
        /// <summary>
        /// Same immutable scope and session sets as tools/call, so any caller that may call tools
        /// may also list them.
        /// </summary>
        private static readonly IReadOnlyCollection<MCPScope> Scopes =
            new HashSet<MCPScope> { MCPScope.ToolsRead };
        private static readonly IReadOnlyCollection<MCPSessionAllowedState> States =
            new HashSet<MCPSessionAllowedState> { MCPSessionAllowedState.Ready };

        public const string MethodName = "tools/list";

        public string Method => MethodName;
        public IReadOnlyCollection<MCPScope> RequiredScopes => Scopes;
        public IReadOnlyCollection<MCPSessionAllowedState> AllowedSessionStates => States;

        public Task<JsonRpcMessage> HandleAsync(JsonValue @params, MCPRequestContext context)
        {
            return MCPHandlerTask.Run(() =>
            {
                // Build entries in the fixed registry order; the registry is
                // the source of truth for names and descriptions.
                var toolEntries = new List<JsonValue>();
                foreach (var tool in MCPToolRegistry.AllTools)
                {
                    var builder = new JsonObjectBuilder
                    {
                        { "name", JsonValue.String(tool.Name) },
                        { "description", JsonValue.String(tool.Description) },
                        { "inputSchema", tool.InputSchema }
                    };
                    // A tool without a title has the key left out rather than set to JSON null.
                    if (tool.Title != null)
                        builder.Add("title", JsonValue.String(tool.Title));
                    // The key is omitted both when the tool has no Annotations and when
                    // AsJsonValue yields null.
                    var annotations = tool.Annotations?.AsJsonValue;
                    if (annotations != null)
                        builder.Add("annotations", annotations);

                    toolEntries.Add(builder.Build());
                }

                var result = JsonValue.Object(
                    ("tools", JsonValue.Array(toolEntries)));
                return MCPMethodHandlerHelpers.SuccessResponse(context.RequestId, result);
            });
        }
    }
}
