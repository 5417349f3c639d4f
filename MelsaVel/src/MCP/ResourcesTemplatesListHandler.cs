/*
 * Answers resources/templates/list with a resourceTemplates array built fresh inside
 * MCPHandlerTask.Run on each call. The entries describe the URI shapes that ResourcesReadHandler
 * parses, each with a name, description and the JSON mime type. Only the history entry depends on
 * the license, so the array has two or three entries, and the count is logged before the success
 * response is returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using MelsaVel.Source.MCP.Wire;
using MelsaVel.Source.Service;

namespace MelsaVel.Source.MCP
{
    // resources/templates/list returns the file-tree URI shapes that
    // resources/read can resolve.
    //
    // melsavel://history/{connection_id} resolves to
    // HistoryService.HistoryPath() joined with the connection's saved ID and
    // is only listed while query history is enabled by the license.
    // melsavel://favorite resolves to HistoryService.FavoritePath() with
    // no further subname component.
    // melsavel://metrics/{connection_id} resolves to the metrics path
    // joined with the connection's saved ID.
    public sealed class ResourcesTemplatesListHandler : IMCPMethodHandler
    {
        /// <summary>
        /// Shared immutable sets exposed as IReadOnlyCollection; resources/templates/list needs the
        /// same scope and session state as resources/read.
        /// </summary>
        private static readonly IReadOnlyCollection<MCPScope> Scopes =
            new HashSet<MCPScope> { MCPScope.ResourcesRead };
        private static readonly IReadOnlyCollection<MCPSessionAllowedState> States =
            new HashSet<MCPSessionAllowedState> { MCPSessionAllowedState.Ready };

        public const string MethodName = "resources/templates/list";

        private const string JsonMimeType = "application/json";

        public string Method => MethodName;
        public IReadOnlyCollection<MCPScope> RequiredScopes => Scopes;
        public IReadOnlyCollection<MCPSessionAllowedState> AllowedSessionStates => States;

        public Task<JsonRpcMessage> HandleAsync(JsonValue @params, MCPRequestContext context)
        {
            return MCPHandlerTask.Run(() =>
            {
                var templates = new List<JsonValue>();
                // The license is queried on each call rather than cached, so the list follows the
                // current policy.
                if (!LicensePolicy.IsDisabled(LicenseFeature.History))
                {
                    templates.Add(JsonValue.Object(
                        ("uriTemplate", JsonValue.String("melsavel://history/{connection_id}")),
                        ("name", JsonValue.String("Query History")),
                        ("description", JsonValue.String(
                            "Root folder for saved SQL query history for a MelsaVel connection")),
                        ("mimeType", JsonValue.String(JsonMimeType))));
                }
                // Favorite and metrics always follow, in this order: two entries when history is
                // disabled, three otherwise.
                templates.AddRange(new[]
                {
                    JsonValue.Object(
                        ("uriTemplate", JsonValue.String("melsavel://favorite")),
                        ("name", JsonValue.String("Shared Snippets")),
                        ("description", JsonValue.String(
                            "Root folder for shared saved SQL snippets from MelsaVel Favorite queries")),
                        ("mimeType", JsonValue.String(JsonMimeType))),
                    // Metrics boards live in the connection's metrics folder.
                    JsonValue.Object(
                        ("uriTemplate", JsonValue.String("melsavel://metrics/{connection_id}")),
                        ("name", JsonValue.String("Metrics Boards")),
                        ("description", JsonValue.String(
                            "Root folder for saved MelsaVel metrics boards for a connection")),
                        ("mimeType", JsonValue.String(JsonMimeType)))
                });
                // params is not read; the result depends only on the license state.
                var result = JsonValue.Object(
                    ("resourceTemplates", JsonValue.Array(templates)));
                MelsaVel.Info("resources/templates/list returned "
                    + templates.Count.ToString(CultureInfo.InvariantCulture) + " templates");
                return MCPMethodHandlerHelpers.SuccessResponse(context.RequestId, result);
            });
        }
    }
}
