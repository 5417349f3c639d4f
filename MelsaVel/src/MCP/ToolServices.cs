/*
 * Implements MCP tools that run SQL on a connection and operate on a connection's metrics boards
 * and diagram. Every tool reads connection_id and calls context.AuthorizeConnectionAccess before
 * doing any other work. The query tools ask ConnectionBridge to classify the query before
 * execution. execute_read_query refuses unsafe queries, while execute_query lets them through only
 * for a principal that can write to the connection. The metrics board and diagram classes are thin
 * subclasses that pass a tool name and hint flags to a base class. That base forwards each call to
 * a shared static RunAsync, which touches connection and UI state through MCPMainThread.RunAsync
 * and turns an "error" string in the result into an error text result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelsaVel.Source.MCP.Wire;
using MelsaVel.Source.Models;
using MelsaVel.Source.Windows.Diagram;
using MelsaVel.Source.Windows.Metrics;
using MelsaVel.Source.Windows.Metrics.Board;

namespace MelsaVel.Source.MCP
{
    // -------------------------------------------------------------------------------------------------------
    // execute_query / execute_read_query.
    // -------------------------------------------------------------------------------------------------------

    public sealed class ExecuteQueryTool : IMCPToolImplementation
    {
        /// <summary>
        /// Serves as both the default and the upper bound of timeout_seconds, and the schema
        /// description repeats the 300, so change them together.
        /// </summary>
        public const int DefaultTimeoutSeconds = 300;

        public ExecuteQueryTool() { }

        public string Name => "execute_query";
        /// <summary>
        /// No separate title is returned here; the human-readable title is carried in the
        /// annotations.
        /// </summary>
        public string Title => null;
        public string Description => "Execute a SQL statement or a multi-statement script";

        public JsonValue InputSchema => inputSchema;

        public MCPToolAnnotations Annotations => annotations;

        public IReadOnlyCollection<MCPScope> RequiredScopes => requiredScopes;

        /// <summary>
        /// Argument decoding and the per-connection access check come before metadata lookup or
        /// classification, so a token without access to the connection fails before anything
        /// touches it. Progress is reported at 0.3 before classification, then at 0.8 and 1 after
        /// execution.
        /// </summary>
        public async Task<MCPToolCallResult> CallAsync(JsonValue arguments, MCPRequestContext context, MCPToolServices services)
        {
            Guid connectionId = MCPArgumentDecoder.RequireUuid(arguments, "connection_id");
            // Authorizing right after decoding the UUID means a caller without access to the
            // connection never gets errors about its other arguments.
            context.AuthorizeConnectionAccess(connectionId);
            string query = MCPArgumentDecoder.RequireString(arguments, "query");
            // RequireString accepts whitespace, so a blank query like "  " is refused here as
            // invalid params instead of reaching the classifier.
            if (string.IsNullOrWhiteSpace(query)) throw MCPProtocolError.InvalidParams("query must not be empty");
            // The range (1, 300) and the default come from the same constant; the trailing ??
            // covers a null return, so an omitted timeout_seconds yields 300.
            int timeoutSeconds = MCPArgumentDecoder.OptionalInt(arguments, "timeout_seconds", DefaultTimeoutSeconds, (1, DefaultTimeoutSeconds)) ?? DefaultTimeoutSeconds;
            // Stays null when not supplied; execution below receives both this raw value and the
            // value resolved against the connection's default database.
            string database = MCPArgumentDecoder.OptionalString(arguments, "database");
            // Supplies the connection name used in the refusal message and the database name used
            // when no database argument was given.
            ToolConnectionMetadata meta = await ToolConnectionMetadata.ResolveAsync(connectionId).ConfigureAwait(false);
            // Cancellation is checked after the awaited metadata lookup so a cancelled call does
            // not go on to classify or execute.
            ThrowIfCancelled(context);

            await context.Progress.EmitAsync(0.3, 1, "Executing").ConfigureAwait(false);
            // Classification uses the caller's database argument, not the resolved fallback, so a
            // null here is passed through as given.
            QueryTier tier = (await services.ConnectionBridge.ClassifyQueryAsync(connectionId, query, database).ConfigureAwait(false)).Tier;
            // Must run before execution: for an unsafe query it throws Forbidden unless the
            // principal can write to this connection.
            ClassifyAndAuthorize(tier, connectionId, meta.ConnectionName, context);
            // When the user turned query approval off, the unsafe guard isn't applied.
            bool guardUnsafeQueries = await MCPMainThread.RunAsync(() => MCPSettingsStore.Current.EnableQueryApproval).ConfigureAwait(false);
            MelsaVel.Info("execute_query invoked for connection " + MCPUuid.Format(connectionId));
            // The final flag is true only when query approval is on and the query is unsafe:
            // approval on with an Unsafe tier gives true, approval off gives false, and a Safe
            // tier always gives false.
            JsonValue result = await ToolQueryExecutor.ExecuteAndLogAsync(services, query, connectionId, database ?? meta.DatabaseName, database, timeoutSeconds, context.Cancellation, guardUnsafeQueries && tier == QueryTier.Unsafe).ConfigureAwait(false);
            // A cancel that arrives during execution still turns the reply into a Cancelled error,
            // even though the statement has already been sent.
            ThrowIfCancelled(context);
            await context.Progress.EmitAsync(0.8, 1, "Formatting result").ConfigureAwait(false);
            await context.Progress.EmitAsync(1, 1, "Done").ConfigureAwait(false);
            return MCPToolCallResult.Structured(result);
        }

        // A safe query needs no further check; an unsafe one needs write access to the connection.
        private static void ClassifyAndAuthorize(QueryTier tier, Guid connectionId, string connectionName, MCPRequestContext context)
        {
            // Checks the tier that the bridge's classifier returned for this query.
            switch (tier)
            {
                case QueryTier.Safe:
                    return;
                case QueryTier.Unsafe:
                    // A principal with write permission on this connection may run the unsafe
                    // query without further checks.
                    if (context.Principal.CanWrite(connectionId)) return;
                    // The token has per-connection permissions, but no write permission on this connection.
                    if (context.Principal.ConnectionPermissions != null)
                        throw MCPProtocolError.Forbidden("This token can only read connection " + connectionName
                            + ". Use execute_read_query, or a query that doesn't change data.");
                    // When the principal has no per-connection permission table at all, the
                    // refusal names the missing write scope instead of suggesting the read tool.
                    throw MCPProtocolError.Forbidden("Principal lacks tools: write scope required for unsafe queries");
            }
        }

        private static void ThrowIfCancelled(MCPRequestContext context)
        {
            // Cancellation surfaces as an MCPProtocolError with HttpStatus.Ok rather than as an
            // exception type of its own; both query tools build this identical error.
            if (context.Cancellation.IsCancelled) throw new MCPProtocolError(-32002, "Cancelled", HttpStatus.Ok, null, null);
        }

        // Per-connection access is checked at call time (context.AuthorizeConnectionAccess).
        private static readonly IReadOnlyCollection<MCPScope> requiredScopes = new System.Collections.ObjectModel.ReadOnlyCollection<MCPScope>(new[] { MCPScope.ToolsWrite });

        /// <summary>
        /// The hints mark this tool as neither read-only nor idempotent and as destructive, because
        /// it can run statements that change data.
        /// </summary>
        private static readonly MCPToolAnnotations annotations = new MCPToolAnnotations("Execute Query or Script", readOnlyHint: false, destructiveHint: true, idempotentHint: false, openWorldHint: true);

        /// <summary>
        /// Only connection_id and query are required; database and timeout_seconds fall back as
        /// decoded in CallAsync.
        /// </summary>
        private static readonly JsonValue inputSchema = JsonValue.Object(
            ("type", JsonValue.String("object")),
            ("properties", JsonValue.Object(
                ("connection_id", JsonValue.Object(("type", JsonValue.String("string")), ("description", JsonValue.String("UUID of the connection")))),
                ("query", JsonValue.Object(("type", JsonValue.String("string")), ("description", JsonValue.String("SQL statement or multi-statement script text")))),
                ("database", JsonValue.Object(("type", JsonValue.String("string")), ("description", JsonValue.String("The database that the query will be executed in")))),
                ("timeout_seconds", JsonValue.Object(("type", JsonValue.String("integer")), ("description", JsonValue.String("Execution timeout in seconds (default 300, max 300)"))))
            )),
            ("required", JsonValue.Array(JsonValue.String("connection_id"), JsonValue.String("query")))
        );
    }

    /// <summary>
    /// Follows the same steps as execute_query but needs only the read scope. It refuses every
    /// query the classifier marks unsafe instead of checking write permission.
    /// </summary>
    public sealed class ExecuteReadQueryTool : IMCPToolImplementation
    {
        /// <summary>
        /// Doubles as the default and the maximum timeout, matching the 300 stated in this tool's
        /// schema.
        /// </summary>
        private const int DefaultTimeoutSeconds = 300;

        public ExecuteReadQueryTool() { }

        public string Name => "execute_read_query";
        public string Title => null;
        public string Description => "Execute a read-only SQL statement or multi-statement read script. Other query types are rejected.";

        public JsonValue InputSchema => inputSchema;

        public MCPToolAnnotations Annotations => annotations;

        public IReadOnlyCollection<MCPScope> RequiredScopes => requiredScopes;

        public async Task<MCPToolCallResult> CallAsync(JsonValue arguments, MCPRequestContext context, MCPToolServices services)
        {
            Guid connectionId = MCPArgumentDecoder.RequireUuid(arguments, "connection_id");
            context.AuthorizeConnectionAccess(connectionId);
            string query = MCPArgumentDecoder.RequireString(arguments, "query");
            if (string.IsNullOrWhiteSpace(query)) throw MCPProtocolError.InvalidParams("query must not be empty");
            int timeoutSeconds = MCPArgumentDecoder.OptionalInt(arguments, "timeout_seconds", DefaultTimeoutSeconds, (1, DefaultTimeoutSeconds)) ?? DefaultTimeoutSeconds;
            string database = MCPArgumentDecoder.OptionalString(arguments, "database");
            ToolConnectionMetadata meta = await ToolConnectionMetadata.ResolveAsync(connectionId).ConfigureAwait(false);
            ThrowIfCancelled(context);

            await context.Progress.EmitAsync(0.3, 1, "Executing").ConfigureAwait(false);
            QueryClassification classification = await services.ConnectionBridge.ClassifyQueryAsync(connectionId, query, database).ConfigureAwait(false);
            // Any unsafe query stops here, so execution below only sees queries classified as
            // safe.
            RejectUnsafe(classification.Tier);
            MelsaVel.Info("execute_read_query invoked for connection " + MCPUuid.Format(connectionId));
            // The unsafe guard flag is always false because unsafe queries were already refused by
            // RejectUnsafe.
            JsonValue result = await ToolQueryExecutor.ExecuteAndLogAsync(services, query, connectionId, database ?? meta.DatabaseName, database, timeoutSeconds, context.Cancellation, false).ConfigureAwait(false);
            ThrowIfCancelled(context);
            await context.Progress.EmitAsync(0.8, 1, "Formatting result").ConfigureAwait(false);
            await context.Progress.EmitAsync(1, 1, "Done").ConfigureAwait(false);
            return MCPToolCallResult.Structured(result);
        }

        // Rejects a query classified as unsafe.
        private static void RejectUnsafe(QueryTier tier)
        {
            // A Safe tier returns without error and an Unsafe tier throws Forbidden.
            switch (tier)
            {
                case QueryTier.Safe:
                    return;
                case QueryTier.Unsafe:
                    throw MCPProtocolError.Forbidden("execute_read_query only allows read queries. Other query types are rejected");
            }
        }

        private static void ThrowIfCancelled(MCPRequestContext context)
        {
            if (context.Cancellation.IsCancelled) throw new MCPProtocolError(-32002, "Cancelled", HttpStatus.Ok, null, null);
        }

        /// <summary>
        /// Requires only the read scope, which is why this tool must refuse unsafe queries itself.
        /// </summary>
        private static readonly IReadOnlyCollection<MCPScope> requiredScopes = new System.Collections.ObjectModel.ReadOnlyCollection<MCPScope>(new[] { MCPScope.ToolsRead });

        /// <summary>
        /// Marked read-only and non-destructive, in contrast to execute_query's annotations.
        /// </summary>
        private static readonly MCPToolAnnotations annotations = new MCPToolAnnotations("Execute Read Query or Script", readOnlyHint: true, destructiveHint: false, idempotentHint: false, openWorldHint: true);

        private static readonly JsonValue inputSchema = JsonValue.Object(
            ("type", JsonValue.String("object")),
            ("properties", JsonValue.Object(
                ("connection_id", JsonValue.Object(("type", JsonValue.String("string")), ("description", JsonValue.String("UUID of the connection")))),
                ("query", JsonValue.Object(("type", JsonValue.String("string")), ("description", JsonValue.String("Read-only SQL statement or multi-statement read script text")))),
                ("database", JsonValue.Object(("type", JsonValue.String("string")), ("description", JsonValue.String("The database that the query will be executed in")))),
                ("timeout_seconds", JsonValue.Object(("type", JsonValue.String("integer")), ("description", JsonValue.String("Execution timeout in seconds (default 300, max 300)"))))
            )),
            ("required", JsonValue.Array(JsonValue.String("connection_id"), JsonValue.String("query")))
        );
    }

    // -------------------------------------------------------------------------------------------------------
    // Metrics board tools.
    // -------------------------------------------------------------------------------------------------------

    internal static class MetricsBoardTool
    {
        /// <summary>
        /// The leading space lets this note be appended directly to the service's description text.
        /// </summary>
        private const string GuideNote = " The metrics board guide (melsavel://docs/metrics-board) explains every field.";
        private const string ReadGuideNote = " Read the metrics board guide (melsavel://docs/metrics-board) first.";
        // Over MCP, a run that might execute a data-changing query is refused outright, so the description
        // tells agents not to try.
        private const string RunNote = " Over MCP, an item whose run may change data is refused.";

        /// <summary>
        /// Takes the metrics board service's description and appends a note chosen by tool name.
        /// For example, "metrics_board_run" gets the service text plus RunNote, while names without
        /// a case are returned unchanged.
        /// </summary>
        public static string Description(string name)
        {
            string from = MetricsBoardToolService.Description(name);
            switch (name)
            {
                case "metrics_board_get": return from + GuideNote;
                case "metrics_board_apply": return from + ReadGuideNote;
                case "metrics_board_run": return from + RunNote;
                default: return from;
            }
        }

        /// <summary>
        /// Builds the schema by serializing the service's schema dictionary to JSON text and
        /// parsing it back into a JsonValue.
        /// </summary>
        public static JsonValue Schema(string name) =>
            JsonValue.Parse(MetricsBoardSchema.Json(MetricsBoardToolService.InputSchema(name, true)));

        /// <summary>
        /// Round-trips the arguments through JSON text into plain dictionaries and lists; if the
        /// result is not an object, an empty dictionary is returned.
        /// </summary>
        public static Dictionary<string, object> Values(JsonValue arguments) =>
            (JsonHelper.Deserialize(arguments.JsonString()) as Dictionary<string, object>) ?? new Dictionary<string, object>();

        /// <summary>
        /// Converts a service result dictionary to a JsonValue by the same serialize-then-parse
        /// route as Schema.
        /// </summary>
        public static JsonValue JsonValueOf(Dictionary<string, object> value) =>
            JsonValue.Parse(MetricsBoardSchema.Json(value));

        // Resolves a connection from its UUID, on the UI thread.
        private static Task<Connection> ConnectionAsync(Guid connectionId) =>
            MCPMainThread.RunAsync(() => MCPConnectionResolver.ConnectionFor(connectionId));

        /// <summary>
        /// Runs in a fixed order: access check, then a per-name safety check or wait, then the
        /// service call on the main thread. After a successful run it waits for results and
        /// rebuilds the report. Finally it logs and maps a string "error" entry to an error text
        /// result.
        /// </summary>
        public static async Task<MCPToolCallResult> RunAsync(string name, JsonValue arguments, MCPRequestContext context, MCPToolServices services)
        {
            Guid connectionId = MCPArgumentDecoder.RequireUuid(arguments, "connection_id");
            context.AuthorizeConnectionAccess(connectionId);
            Dictionary<string, object> values = Values(arguments);
            // Over MCP every query an apply writes into the board must only read.
            if (name == "metrics_board_apply")
            {
                // A missing or non-list "operations" value yields an empty list, so no query is
                // classified and the apply proceeds to the service.
                var raw = values.TryGetValue("operations", out var operationsValue) ? operationsValue as List<object> : null;
                var actions = raw?.OfType<Dictionary<string, object>>().ToList() ?? new List<Dictionary<string, object>>();
                // The first query classified unsafe refuses the whole apply before the service
                // applies any operation; classification is done without a database argument.
                foreach (string text in MetricsBoardAgent.Queries(actions))
                {
                    if ((await services.ConnectionBridge.ClassifyQueryAsync(connectionId, text).ConfigureAwait(false)).Tier == QueryTier.Unsafe)
                        throw MCPProtocolError.Forbidden("An item's query must only read over MCP. Ask the user to add queries that change data in MelsaVel.");
                }
            }
            // Over MCP an item counts as safe only if its every query is; anything else refuses the whole run.
            if (name == "metrics_board_run")
            {
                // Asks the service on the main thread which queries this run would execute. A
                // missing connection gives an empty list, so the check passes and the later
                // service call reports the missing connection.
                List<string> guarded = await MCPMainThread.RunAsync(() =>
                {
                    Connection connection = MCPConnectionResolver.ConnectionFor(connectionId);
                    return connection == null ? new List<string>() : MetricsBoardToolService.RunQueries(values, connection, null);
                }).ConfigureAwait(false);
                // Checks every collected query; a single unsafe one refuses the run before
                // anything starts.
                foreach (string text in guarded)
                {
                    if ((await services.ConnectionBridge.ClassifyQueryAsync(connectionId, text).ConfigureAwait(false)).Tier == QueryTier.Unsafe)
                        throw MCPProtocolError.Forbidden("Running this item may run a query that changes data. Over MCP only the user can run it, in MelsaVel.");
                }
            }
            // A log read waits, up to LogWait, for pending runs to post their results.
            if (name == "metrics_board_log")
            {
                // The deadline is fixed before polling, so the whole wait is bounded by LogWait
                // plus the last 250 ms delay and main-thread time.
                DateTime deadline = DateTime.Now + MetricsBoardToolService.LogWait;
                while (DateTime.Now < deadline)
                {
                    // Stops waiting as soon as nothing is pending or the connection can no longer
                    // be resolved.
                    bool waiting = await MCPMainThread.RunAsync(() =>
                    {
                        Connection connection = MCPConnectionResolver.ConnectionFor(connectionId);
                        return connection != null && MetricsBoardToolService.HasPendingRuns(values, connection, null);
                    }).ConfigureAwait(false);
                    if (!waiting) break;
                    await Task.Delay(250).ConfigureAwait(false);
                }
            }
            // Access is captured here, outside the main-thread lambda, and then used in the
            // callback that lets the service test other connections against this request's
            // permissions.
            ConnectionAccess access = context.CurrentConnectionAccess();
            // The service call runs on the main thread; if the connection cannot be resolved,
            // InvalidParams is thrown from inside the lambda.
            var result = await MCPMainThread.RunAsync(() => MetricsBoardToolService.Run(name, values, MCPConnectionResolver.ConnectionFor(connectionId) ?? throw MCPProtocolError.InvalidParams("Connection not found: " + MCPUuid.Format(connectionId)), null, other => access.Allows(MCPConnectionResolver.UuidFor(other))))
                .ConfigureAwait(false);
            // After a run, wait (bounded) for the started items' results before replying.
            if (name == "metrics_board_run" && !result.ContainsKey("error"))
            {
                // Keeps the service's original run result, because result is reassigned below and
                // RunReport needs this dictionary.
                Dictionary<string, object> started = result;
                // Reads the ids of the items the run started; a missing or non-list "started"
                // entry gives an empty list.
                List<string> ids = (started.TryGetValue("started", out var startedValue) ? startedValue as List<object> : null)?.OfType<string>().ToList() ?? new List<string>();
                // Wait up to LogWait; once RunStartWait has passed, stop as soon as the started items have no
                // pending runs.
                DateTime notAfter = DateTime.Now;
                // Elapsed time is measured from the moment the run returned. Each pass sleeps 250
                // ms before checking, so the loop can end up to one step after LogWait.
                while (DateTime.Now - notAfter < MetricsBoardToolService.LogWait)
                {
                    await Task.Delay(250).ConfigureAwait(false);
                    // Until RunStartWait has passed the loop only sleeps, so a check made before
                    // the started runs show as pending cannot end the wait early.
                    if (DateTime.Now - notAfter >= MetricsBoardToolService.RunStartWait)
                    {
                        bool pendingLater = await MCPMainThread.RunAsync(() =>
                        {
                            Connection connection = MCPConnectionResolver.ConnectionFor(connectionId);
                            // Passing ids limits the pending check to the items this run started,
                            // not every item on the board.
                            return connection != null && MetricsBoardToolService.HasPendingRuns(values, connection, null, ids);
                        }).ConfigureAwait(false);
                        if (!pendingLater) break;
                    }
                }
                // Report on the started items.
                result = await MCPMainThread.RunAsync(() =>
                {
                    Connection connection = MCPConnectionResolver.ConnectionFor(connectionId);
                    // If the connection disappeared during the wait, an error dictionary is
                    // returned, which the check below turns into an error text result.
                    return connection == null ? new Dictionary<string, object> { ["error"] = "Connection not found: " + MCPUuid.Format(connectionId) }
                        : MetricsBoardToolService.RunReport(values, started, connection, null);
                }).ConfigureAwait(false);
            }
            // Logged only when the call gets this far, which includes results that carry an
            // "error" entry but excludes thrown errors.
            MelsaVel.Info(name + " invoked for connection " + MCPUuid.Format(connectionId));
            // Only a string "error" becomes an error text result; an error value of any other type
            // falls through to the structured reply.
            if (result.TryGetValue("error", out object error) && error is string message)
                return MCPToolCallResult.Text(message, true);
            return MCPToolCallResult.Structured(JsonValueOf(result));
        }
    }

    /// <summary>
    /// Computes the description, schema, annotations and scopes once in the constructor from the
    /// tool name and flags. Every call is then forwarded by name to the shared RunAsync.
    /// </summary>
    public abstract class MetricsBoardToolBase : IMCPToolImplementation
    {
        protected MetricsBoardToolBase(string name, string title, bool readOnly, bool destructive, bool idempotent)
        {
            Name = name;
            Description = MetricsBoardTool.Description(name);
            InputSchema = MetricsBoardTool.Schema(name);
            Annotations = new MCPToolAnnotations(title, readOnlyHint: readOnly, destructiveHint: destructive, idempotentHint: idempotent, openWorldHint: false);
            // Read-only tools need ToolsRead and all others need ToolsWrite; per-connection access
            // is still checked at call time.
            RequiredScopes = readOnly ? readScopes : writeScopes;
        }

        private static readonly IReadOnlyCollection<MCPScope> readScopes = new System.Collections.ObjectModel.ReadOnlyCollection<MCPScope>(new[] { MCPScope.ToolsRead });
        private static readonly IReadOnlyCollection<MCPScope> writeScopes = new System.Collections.ObjectModel.ReadOnlyCollection<MCPScope>(new[] { MCPScope.ToolsWrite });

        public string Name { get; }
        public string Title => null;
        public string Description { get; }
        public JsonValue InputSchema { get; }
        public MCPToolAnnotations Annotations { get; }
        public IReadOnlyCollection<MCPScope> RequiredScopes { get; }

        /// <summary>
        /// The Name given by the subclass is what selects the apply, run and log special cases
        /// inside RunAsync.
        /// </summary>
        public Task<MCPToolCallResult> CallAsync(JsonValue arguments, MCPRequestContext context, MCPToolServices services) =>
            MetricsBoardTool.RunAsync(Name, arguments, context, services);
    }

    public sealed class MetricsBoardListTool : MetricsBoardToolBase
    {
        public MetricsBoardListTool() : base("metrics_board_list", "List Metrics Boards", true, false, true) { }
    }

    public sealed class MetricsBoardGetTool : MetricsBoardToolBase
    {
        public MetricsBoardGetTool() : base("metrics_board_get", "Read Metrics Board", true, false, true) { }
    }

    /// <summary>
    /// The only metrics board tool marked destructive; the queries it writes into a board must
    /// still classify as read-only over MCP.
    /// </summary>
    public sealed class MetricsBoardApplyTool : MetricsBoardToolBase
    {
        public MetricsBoardApplyTool() : base("metrics_board_apply", "Change Metrics Board", false, true, false) { }
    }

    public sealed class MetricsBoardCreateTool : MetricsBoardToolBase
    {
        public MetricsBoardCreateTool() : base("metrics_board_create", "Add Metrics Board", false, false, false) { }
    }

    public sealed class MetricsBoardArrangeTool : MetricsBoardToolBase
    {
        public MetricsBoardArrangeTool() : base("metrics_board_arrange", "Arrange Metrics Board", false, false, true) { }
    }

    /// <summary>
    /// Marked read-only, yet a call may block for up to LogWait while pending runs finish.
    /// </summary>
    public sealed class MetricsBoardLogTool : MetricsBoardToolBase
    {
        public MetricsBoardLogTool() : base("metrics_board_log", "Read Metrics Board Log", true, false, true) { }
    }

    public sealed class MetricsBoardConnectionsTool : MetricsBoardToolBase
    {
        public MetricsBoardConnectionsTool() : base("metrics_board_connections", "List Connections for Metrics Boards", true, false, true) { }
    }

    /// <summary>
    /// Not read-only, so it needs ToolsWrite, even though over MCP it only starts items whose every
    /// query classifies as read-only.
    /// </summary>
    public sealed class MetricsBoardRunTool : MetricsBoardToolBase
    {
        public MetricsBoardRunTool() : base("metrics_board_run", "Run Metrics Board Item", false, false, false) { }
    }

    // -------------------------------------------------------------------------------------------------------
    // Diagram tools.
    // -------------------------------------------------------------------------------------------------------

    internal static class DiagramTool
    {

        /// <summary>
        /// Resolves the connection and its diagram controller on the main thread. No query
        /// classification happens here, unlike the metrics board path.
        /// </summary>
        public static async Task<MCPToolCallResult> RunAsync(string name, JsonValue arguments, MCPRequestContext context)
        {
            Guid connectionId = MCPArgumentDecoder.RequireUuid(arguments, "connection_id");
            context.AuthorizeConnectionAccess(connectionId);
            // Arguments are parsed by the diagram service itself from the JSON text, not by
            // MetricsBoardTool.Values.
            Dictionary<string, object> values = DiagramToolService.ParseArguments(arguments.JsonString());

            Dictionary<string, object> result = await MCPMainThread.RunAsync(() =>
            {
                DiagramController controller = DiagramToolService.ControllerFor(
                    MCPConnectionResolver.ConnectionFor(connectionId) ??
                    throw MCPProtocolError.InvalidParams("Connection not found: " + MCPUuid.Format(connectionId)));
                // A null controller means the connection's diagram isn't open, which becomes an
                // error entry instead of a thrown error.
                return controller == null
                    ? new Dictionary<string, object> { ["error"] = "The connection's Diagram isn't open. Ask the user to open it in MelsaVel (Diagram, in the connection's workspace)." }
                    : DiagramToolService.Run(name, values, controller);
            }).ConfigureAwait(false);
            MelsaVel.Info(name + " invoked for connection " + MCPUuid.Format(connectionId));
            if (result.TryGetValue("error", out object error) && error is string message) return MCPToolCallResult.Text(message, true);
            // Diagram results are serialized through the same MetricsBoardSchema.Json conversion
            // that the metrics board results use.
            return MCPToolCallResult.Structured(JsonValue.Parse(MetricsBoardSchema.Json(result)));
        }

        /// <summary>
        /// Builds the schema by the same serialize-then-parse route as the metrics board schema.
        /// </summary>
        public static JsonValue Schema(string name) =>
            JsonValue.Parse(MetricsBoardSchema.Json(DiagramToolService.InputSchema(name, true)));
    }

    /// <summary>
    /// Diagram tools are never marked destructive; the readOnly flag alone chooses between the read
    /// and write scopes.
    /// </summary>
    public abstract class DiagramToolBase : IMCPToolImplementation
    {
        protected DiagramToolBase(string name, string title, bool readOnly, bool idempotent)
        {
            Name = name;
            Description = DiagramToolService.Description(name);
            InputSchema = DiagramTool.Schema(name);
            Annotations = new MCPToolAnnotations(title, readOnlyHint: readOnly, destructiveHint: false, idempotentHint: idempotent, openWorldHint: false);
            RequiredScopes = readOnly ? readScopes : writeScopes;
        }
        private static readonly IReadOnlyCollection<MCPScope> readScopes = new System.Collections.ObjectModel.ReadOnlyCollection<MCPScope>(new[] { MCPScope.ToolsRead });
        private static readonly IReadOnlyCollection<MCPScope> writeScopes = new System.Collections.ObjectModel.ReadOnlyCollection<MCPScope>(new[] { MCPScope.ToolsWrite });
        public string Name { get; }
        public string Title => null;
        public string Description { get; }
        public JsonValue InputSchema { get; }
        public MCPToolAnnotations Annotations { get; }
        public IReadOnlyCollection<MCPScope> RequiredScopes { get; }
        /// <summary>
        /// Forwards the call by tool name to DiagramTool.RunAsync.
        /// </summary>
        public Task<MCPToolCallResult> CallAsync(JsonValue arguments, MCPRequestContext context, MCPToolServices services) => DiagramTool.RunAsync(Name, arguments, context);
    }
    /// <summary>
    /// A read-only, idempotent tool, so it needs only ToolsRead.
    /// </summary>
    public sealed class DiagramGetTool : DiagramToolBase { public DiagramGetTool() : base("diagram_get", "Read Diagram", true, true) { } }
    /// <summary>
    /// Neither read-only nor idempotent, so it needs ToolsWrite.
    /// </summary>
    public sealed class DiagramApplyTool : DiagramToolBase { public DiagramApplyTool() : base("diagram_apply", "Change Diagram", false, false) { } }
}
