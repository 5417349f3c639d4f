/*
 * Builds the MCP resources/list reply: two fixed entries, then history and metrics-board entries
 * for each connection the caller may see. It requires the ResourcesRead scope and a Ready session.
 * HandleAsync asks the connection bridge for the list under the context's ConnectionAccess and
 * turns the JSON into id/name pairs. It checks the license once, so either every connection gets a
 * history entry or none does.
 */
namespace MelsaVel.Source.MCP;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using global::MelsaVel.Source.MCP.Wire;
using global::MelsaVel.Source.Service;

public sealed class ResourcesListHandler : IMCPMethodHandler
{
    public const string MethodName = "resources/list";
    private const string JsonMimeType = "application/json";

    private static readonly IReadOnlyCollection<MCPScope> Scopes = new HashSet<MCPScope>
    {
        MCPScope.ResourcesRead
    };

    private static readonly IReadOnlyCollection<MCPSessionAllowedState> States =
        new HashSet<MCPSessionAllowedState>
        {
            MCPSessionAllowedState.Ready
        };

    /// <summary>
    /// Only ConnectionBridge is used from it, and it is required at construction.
    /// </summary>
    private readonly MCPToolServices services;

    public ResourcesListHandler(MCPToolServices services)
    {
        this.services = services ?? throw new ArgumentNullException(nameof(services));
    }

    public string Method => MethodName;

    public IReadOnlyCollection<MCPScope> RequiredScopes => Scopes;

    public IReadOnlyCollection<MCPSessionAllowedState> AllowedSessionStates => States;

    public async Task<JsonRpcMessage> HandleAsync(JsonValue? @params, MCPRequestContext context)
    {
        // The two static entries come first, so even with no connections the reply lists 2
        // resources.
        var resources = new List<JsonValue>
        {
            SharedSnippetsResource(),
            MetricsBoardGuideResource()
        };

        var items = await ConnectionItemsAsync(services, context.CurrentConnectionAccess()).ConfigureAwait(false);
        // Evaluated once before the loop. With two connections and history allowed, the reply has
        // 2 + 2×2 = 6 entries, or 4 without history.
        bool includeHistory = !LicensePolicy.IsDisabled(LicenseFeature.History);
        foreach (var item in items)
        {
            if (includeHistory)
            {
                // History comes before metrics for each connection, so a connection's entries stay
                // together in listing order.
                resources.Add(HistoryResource(item));
            }

            resources.Add(MetricsResource(item));
        }

        var result = JsonValue.Object(
            ("resources", JsonValue.Array(resources)));

        MelsaVel.Info($"resources/list returned {resources.Count.ToString(CultureInfo.InvariantCulture)} entries");
        return MCPMethodHandlerHelpers.SuccessResponse(context.RequestId, result);
    }

    private static JsonValue SharedSnippetsResource()
    {
        return JsonValue.Object(
            ("uri", JsonValue.String("melsavel://favorite")),
            ("name", JsonValue.String("Shared Snippets")),
            ("description", JsonValue.String("Root folder for shared saved SQL snippets from MelsaVel Favorite queries")),
            ("mimeType", JsonValue.String(JsonMimeType)));
    }

    private static JsonValue MetricsBoardGuideResource()
    {
        return JsonValue.Object(
            ("uri", JsonValue.String("melsavel://docs/metrics-board")),
            ("name", JsonValue.String("Metrics Board Guide")),
            ("description", JsonValue.String("How to design a MelsaVel metrics board with the metrics_board tools: items, arrows, variables, fields and examples")),
            ("mimeType", JsonValue.String("text/markdown")));
    }

    private static async Task<List<ConnectionItem>> ConnectionItemsAsync(
        MCPToolServices services,
        ConnectionAccess access)
    {
        var items = new List<ConnectionItem>();
        // A null result or an absent connections array yields an empty list rather than an error.
        var result = await services.ConnectionBridge.ListConnectionsAsync(access, null).ConfigureAwait(false);
        var connections = result?["connections"]?.ArrayValue;
        if (connections is null)
        {
            return items;
        }

        foreach (var conn in connections)
        {
            // Entries without a string id are skipped because the id forms the resource URI; a
            // missing name falls back to the id.
            var id = conn["id"]?.StringValue;
            if (id is null)
            {
                continue;
            }

            var name = conn["name"]?.StringValue ?? id;
            items.Add(new ConnectionItem(id, name));
        }

        return items;
    }

    private static JsonValue HistoryResource(ConnectionItem item)
    {
        // The id is appended to the URI unescaped, and the display name is used only in the
        // human-readable name.
        return JsonValue.Object(
            ("uri", JsonValue.String("melsavel://history/" + item.Id)),
            ("name", JsonValue.String("Query History for " + item.Name)),
            ("description", JsonValue.String("Root folder for saved SQL query history for this MelsaVel connection")),
            ("mimeType", JsonValue.String(JsonMimeType)));
    }

    private static JsonValue MetricsResource(ConnectionItem item)
    {
        return JsonValue.Object(
            ("uri", JsonValue.String("melsavel://metrics/" + item.Id)),
            ("name", JsonValue.String("Metrics Boards for " + item.Name)),
            ("description", JsonValue.String("Root folder for saved MelsaVel metrics boards for this connection")),
            ("mimeType", JsonValue.String(JsonMimeType)));
    }

    /// <summary>
    /// Minimal id/name pair taken from the bridge's JSON; Name is never null because it falls back
    /// to Id.
    /// </summary>
    private sealed class ConnectionItem
    {
        public ConnectionItem(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }

        public string Name { get; }
    }
}
