/*
 * Serves table-lookup tools that differ only by name. Each concrete tool passes its name to a
 * shared routine that checks the connection argument and access, builds seed values from the
 * arguments, and asks the connection bridge for results. The description and input schema come
 * from the chat table tools by that same name, keeping both views of a tool consistent.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using MelsaVel.Source.MCP.Wire;
using MelsaVel.Source.Service.AIChat;

namespace MelsaVel.Source.MCP
{
    /// <summary>Shared implementation of <c>list_tables</c> and <c>describe_table</c>.</summary>
    internal static class TableLookupTool
    {
        public static async System.Threading.Tasks.Task<MCPToolCallResult> RunAsync(string name, JsonValue arguments, MCPRequestContext context, MCPToolServices services)
        {
            var connectionId = MCPArgumentDecoder.RequireUuid(arguments, "connection_id");
            // Access is authorized before the optional database is read or any lookup starts, so
            // an unauthorized id fails first.
            context.AuthorizeConnectionAccess(connectionId);
            var databaseOverride = MCPArgumentDecoder.OptionalString(arguments, "database");
            // Cancellation is checked once, before the bridge call; a cancelled request fails with
            // code -32002 and an HTTP OK status.
            if (context.Cancellation.IsCancelled)
            {
                throw new MCPProtocolError(-32002, "Cancelled", HttpStatus.Ok, null, null);
            }
            var seed = MetricsBoardTool.Values(arguments);
            var result = await services.ConnectionBridge.LookUpTablesAsync(connectionId, databaseOverride, name, seed).ConfigureAwait(false);
            MelsaVel.Info($"{name} invoked for connection {MCPUuid.Format(connectionId)}");
            // Only a string stored under "error" counts as failure and becomes an error text
            // result; any other dictionary is returned whole as structured JSON.
            if (result.TryGetValue("error", out var error) && error is string message)
            {
                return MCPToolCallResult.Text(message, isError: true);
            }
            return MCPToolCallResult.Structured(MetricsBoardTool.JsonValueOf(result));
        }
        /// <summary>
        /// Called from each tool's constructor, so the schema is built and parsed once per
        /// instance.
        /// </summary>
        public static JsonValue Schema(string name) => JsonValue.Parse(Windows.Metrics.Board.MetricsBoardSchema.Json(ChatTableTools.InputSchema(name, true), false));
    }

    public abstract class TableLookupToolBase : IMCPToolImplementation
    {
        private static readonly IReadOnlyCollection<MCPScope> requiredScopes = new ReadOnlyCollection<MCPScope>([MCPScope.ResourcesRead]);
        protected TableLookupToolBase(string name, string title)
        {
            this.Name = name;
            this.Description = ChatTableTools.Description(name);
            this.InputSchema = TableLookupTool.Schema(name);
            this.Annotations = new MCPToolAnnotations(title, readOnlyHint: true, destructiveHint: false, idempotentHint: true, openWorldHint: false);
        }
        public string Name { get; }
        /// <summary>
        /// The display title is carried only by Annotations; this property stays null.
        /// </summary>
        public string? Title => null;
        public string Description { get; }
        public JsonValue InputSchema { get; }
        public MCPToolAnnotations Annotations { get; }
        public IReadOnlyCollection<MCPScope> RequiredScopes => requiredScopes;
        public System.Threading.Tasks.Task<MCPToolCallResult> CallAsync(JsonValue arguments, MCPRequestContext context, MCPToolServices services) => TableLookupTool.RunAsync(this.Name, arguments, context, services);
    }

    public sealed class ListTablesTool : TableLookupToolBase { public ListTablesTool(): base("list_tables", "List Tables") { } }
    public sealed class DescribeTableTool : TableLookupToolBase { public DescribeTableTool(): base("describe_table", "Describe Table") { } }
}
