/*
 * Lets a client close a connection, or one named database on it. CallAsync decodes the required
 * connection_id, checks the caller's connection access before reading anything else, and then
 * passes the optional database name to the connection bridge. It reports a fixed "disconnected"
 * status only after the bridge's task completes. The schema, annotations and scope set are static
 * and shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using MelsaVel.Source.MCP.Wire;

namespace MelsaVel.Source.MCP
{
    public sealed class DisconnectTool : IMCPToolImplementation
    {
        /// <summary>
        /// The one required scope is the enum's default member, so the collection has a count of
        /// one and the dispatcher's scope check runs for this tool.
        /// </summary>
        private static readonly IReadOnlyCollection<MCPScope> requiredScopes = new ReadOnlyCollection<MCPScope>(new MCPScope[] { default });

        private static readonly MCPToolAnnotations annotations = new MCPToolAnnotations(
            title: "Disconnect",
            readOnlyHint: false,
            destructiveHint: false,
            idempotentHint: true,
            openWorldHint: true);

        /// <summary>
        /// Only connection_id is required, so when database is left out the bridge receives null.
        /// </summary>
        private static readonly JsonValue inputSchema = JsonValue.Object(new[]
        {
            new KeyValuePair<string, JsonValue>("type", JsonValue.String("object")),
            new KeyValuePair<string, JsonValue>("properties", JsonValue.Object(new[]
            {
                new KeyValuePair<string, JsonValue>("connection_id", JsonValue.Object(new[]
                {
                    new KeyValuePair<string, JsonValue>("type", JsonValue.String("string")),
                    new KeyValuePair<string, JsonValue>("description", JsonValue.String("UUID of the connection to disconnect"))
                })),
                new KeyValuePair<string, JsonValue>("database", JsonValue.Object(new[]
                {
                    new KeyValuePair<string, JsonValue>("type", JsonValue.String("string")),
                    new KeyValuePair<string, JsonValue>("description", JsonValue.String("Database name to close (close all if omitted)"))
                }))
            })),
            new KeyValuePair<string, JsonValue>("required", JsonValue.Array(new[]
            {
                JsonValue.String("connection_id")
            }))
        });

        public string Name => "disconnect";

        public string Title => null;

        public string Description => "Disconnect a connection";

        public JsonValue InputSchema => inputSchema;

        public MCPToolAnnotations Annotations => annotations;

        public IReadOnlyCollection<MCPScope> RequiredScopes => requiredScopes;

        public async Task<MCPToolCallResult> CallAsync(JsonValue arguments, MCPRequestContext context, MCPToolServices services)
        {
            var connectionId = MCPArgumentDecoder.RequireUuid(arguments, "connection_id");
            // Throws Forbidden when the token's connection access does not allow this id, so
            // nothing is disconnected for an unauthorized caller.
            context.AuthorizeConnectionAccess(connectionId);
            var database = MCPArgumentDecoder.OptionalString(arguments, "database");
            MelsaVel.Info($"disconnect tool invoked for connection {MCPUuid.Format(connectionId)}");
            // Any exception from the bridge leaves CallAsync here, so the success result below is
            // built only after the disconnect finishes.
            await services.ConnectionBridge.DisconnectAsync(connectionId, database).ConfigureAwait(false);
            var result = JsonValue.Object(new[]
            {
                new KeyValuePair<string, JsonValue>("status", JsonValue.String("disconnected"))
            });
            // Every success returns the same single status field, whether or not database was
            // given.
            return MCPToolCallResult.Structured(result, false);
        }
    }
}
