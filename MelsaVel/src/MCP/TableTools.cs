/*
 * Implements three connection-management tools: listing saved connections, listing open ones, and
 * opening a connection by id. Each keeps its scopes, annotations and input schema in static fields
 * shared by all instances, and each requires only the resources-read scope. Each delegates the
 * work to the connection bridge and returns the bridge's JSON as structured content.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using MelsaVel.Source.MCP.Wire;

namespace MelsaVel.Source.MCP;

// MARK: - Connection management tools

public sealed class ListConnectionsTool : IMCPToolImplementation
{
    /// <summary>
    /// The scope list is wrapped read-only, so callers of RequiredScopes cannot alter the shared
    /// set.
    /// </summary>
    private static readonly IReadOnlyCollection<MCPScope> requiredScopes = new ReadOnlyCollection<MCPScope>([MCPScope.ResourcesRead]);
    private static readonly MCPToolAnnotations annotations = new MCPToolAnnotations("List Connections", readOnlyHint: true, destructiveHint: false, idempotentHint: true, openWorldHint: false);
    /// <summary>
    /// The empty properties object and empty required list declare that this tool takes no
    /// arguments.
    /// </summary>
    private static readonly JsonValue inputSchema = JsonValue.Object(
    [
        ("type", JsonValue.String("object")),
        ("properties", JsonValue.Object()),
        ("required", JsonValue.Array([]))
    ]);

    public ListConnectionsTool()
    {

    }
    public string Name => "list_connections";
    public string? Title => null;
    public string Description => "List all saved connections";
    public JsonValue InputSchema => inputSchema;
    public MCPToolAnnotations Annotations => annotations;
    public IReadOnlyCollection<MCPScope> RequiredScopes => requiredScopes;
    public async System.Threading.Tasks.Task<MCPToolCallResult> CallAsync(JsonValue arguments, MCPRequestContext context, MCPToolServices services)
    {
        // Arguments are ignored here. What gets listed depends on the caller's current connection
        // access and principal, both of which are handed to the bridge.
        return MCPToolCallResult.Structured(await services.ConnectionBridge.ListConnectionsAsync(context.CurrentConnectionAccess(), context.Principal).ConfigureAwait(false));
    }
}

public sealed class ListOpenedConnectionsTool : IMCPToolImplementation
{
    private static readonly IReadOnlyCollection<MCPScope> requiredScopes = new ReadOnlyCollection<MCPScope>([MCPScope.ResourcesRead]);
    private static readonly MCPToolAnnotations annotations = new MCPToolAnnotations("List Open Connections", readOnlyHint: true, destructiveHint: false, idempotentHint: true, openWorldHint: false);
    private static readonly JsonValue inputSchema = JsonValue.Object(
    [
        ("type", JsonValue.String("object")),
        ("properties", JsonValue.Object()),
        ("required", JsonValue.Array([]))
    ]);

    public ListOpenedConnectionsTool()
    {

    }
    public string Name => "list_open_connections";
    public string? Title => null;
    public string Description => "List all connections that are open";
    public JsonValue InputSchema => inputSchema;
    public MCPToolAnnotations Annotations => annotations;
    public IReadOnlyCollection<MCPScope> RequiredScopes => requiredScopes;
    public async System.Threading.Tasks.Task<MCPToolCallResult> CallAsync(JsonValue arguments, MCPRequestContext context, MCPToolServices services)
    {
        // Uses the same filtering inputs as list_connections, but the bridge returns only
        // connections that are currently open.
        return MCPToolCallResult.Structured(await services.ConnectionBridge.ListOpenConnectionsAsync(context.CurrentConnectionAccess(), context.Principal).ConfigureAwait(false));
    }
}

public sealed class OpenConnectionTool : IMCPToolImplementation
{
    private static readonly IReadOnlyCollection<MCPScope> requiredScopes = new ReadOnlyCollection<MCPScope>([MCPScope.ResourcesRead]);
    /// <summary>
    /// openWorldHint is true here, whereas both list tools set it to false.
    /// </summary>
    private static readonly MCPToolAnnotations annotations = new MCPToolAnnotations("Connect", readOnlyHint: true, destructiveHint: false, idempotentHint: true, openWorldHint: true);
    /// <summary>
    /// Only connection_id is required; database and tabbed are optional, and their defaults are
    /// stated in the descriptions.
    /// </summary>
    private static readonly JsonValue inputSchema = JsonValue.Object(
    [
        ("type", JsonValue.String("object")),
        ("properties", JsonValue.Object(
        [
            ("connection_id", JsonValue.Object([
                ("type", JsonValue.String("string")),
                ("description", JsonValue.String("UUID of the saved connection"))
            ])),
            ("database", JsonValue.Object([
                ("type", JsonValue.String("string")),
                ("description", JsonValue.String("Database name to open (uses configured database if omitted)"))
            ])),
            ("tabbed", JsonValue.Object([
                ("type", JsonValue.String("boolean")),
                ("description", JsonValue.String("Open in a tabbed window when possible (default true), false opens a separate window"))
            ]))
        ])),
        ("required", JsonValue.Array([JsonValue.String("connection_id")]))
    ]);

    public OpenConnectionTool()
    {

    }
    public string Name => "open_connection";
    public string? Title => null;
    public string Description => "Open a connection using UUID";
    public JsonValue InputSchema => inputSchema;
    public MCPToolAnnotations Annotations => annotations;
    public IReadOnlyCollection<MCPScope> RequiredScopes => requiredScopes;
    public async System.Threading.Tasks.Task<MCPToolCallResult> CallAsync(JsonValue arguments, MCPRequestContext context, MCPToolServices services)
    {
        var connectionId = MCPArgumentDecoder.RequireUuid(arguments, "connection_id");
        // Authorization runs before the optional arguments are read, so a forbidden id never
        // reaches ConnectAsync.
        context.AuthorizeConnectionAccess(connectionId);
        var databaseOverride = MCPArgumentDecoder.OptionalString(arguments, "database");
        // When tabbed is absent it defaults to true, matching the schema description.
        var tabbed = MCPArgumentDecoder.OptionalBool(arguments, "tabbed", true);
        MelsaVel.Info("MCP: Open connection " + MCPUuid.Format(connectionId));
        // Wrapping the result as Structured gives the client both the JSON text and the object
        // itself.
        return MCPToolCallResult.Structured(await services.ConnectionBridge.ConnectAsync(connectionId, databaseOverride, tabbed).ConfigureAwait(false));
    }
}
