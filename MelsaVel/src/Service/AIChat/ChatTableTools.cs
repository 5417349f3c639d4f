/*
 * Answers two agent tools against a DatabaseService. RunAsync rejects a closed connection, then
 * routes by tool name to a synchronous listing or an asynchronous describe; replies are plain
 * dictionaries, and failures carry a single error key. Both tools read the connection's item list
 * through Tables, which drops functions, procedures and sequences. Describe resolves one item by
 * name and optional schema, queues a definition read and waits up to TimeoutSeconds for it.
 * InputSchema and Description give what each tool advertises, and ChatTools bundles them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Windows.Metrics.Board;

namespace MelsaVel.Source.Service.AIChat;

// The tools that let the chat agent answer "what tables are there?" and
// "what does this table look like?" about the connection's current database.
public static class ChatTableTools
{
    public const string ListName = "list_tables";
    public const string DescribeName = "describe_table";

    // A huge schema's list still has to fit the agent's context window.
    public const int ListLimit = 300;

    // A table's CREATE statement or index definitions can be enormous too.
    public const int StatementLimit = 20000;

    /// <summary>
    /// This limits only the wait in DescribeAsync: the queued read is not cancelled and keeps
    /// running after a timeout.
    /// </summary>
    private const int TimeoutSeconds = 30;

    /// <summary>
    /// Builds a JSON-schema-shaped dictionary. connectionID adds connection_id, which becomes
    /// required, and database; the tool name adds its own fields. For example, describe_table
    /// without connectionID yields the properties table and schema with only table required, and
    /// additionalProperties false rejects any other key.
    /// </summary>
    public static Dictionary<string, object> InputSchema(string name, bool connectionID)
    {
        var properties = new Dictionary<string, object>();
        var required = new List<object>();

        if (connectionID)
        {
            properties["connection_id"] = new Dictionary<string, object>
            {
                ["type"] = "string",
                ["description"] = "UUID of the connection",
            };
            properties["database"] = new Dictionary<string, object>
            {
                ["type"] = "string",
                ["description"] = "The database to look in. Leave it out for the connection's current one.",
            };
            required.Add("connection_id");
        }

        // A name other than the two tools adds no fields of its own.
        switch (name)
        {
            case ListName:
                properties["filter"] = new Dictionary<string, object>
                {
                    ["type"] = "string",
                    ["description"] = "Only the tables whose name has this text, in any case.",
				};
                break;
            case DescribeName:
                properties["table"] = new Dictionary<string, object>
                {
                    ["type"] = "string",
                    ["description"] = "The table's or view's name, as list_tables gives it.",
                };
                properties["schema"] = new Dictionary<string, object>
                {
                    ["type"] = "string",
                    ["description"] = "Its schema, when tables in two schemas have that name.",
                };
                required.Add("table");
                break;
        }

        return new Dictionary<string, object>
        {
            ["type"] = "object",
            ["properties"] = properties,
            ["required"] = required,
            ["additionalProperties"] = false,
        };
    }

    /// <summary>
    /// Any name other than list_tables gets the describe text.
    /// </summary>
    public static string Description(string name) => name == ListName
        ? "List the tables and views of the connection's current database: name, schema and type."
        : "Show how a table or view is made: its CREATE statement, with columns, types, keys and indexes.";

    public static async System.Threading.Tasks.Task<Dictionary<string, object>> RunAsync(
        string name, Dictionary<string, object> arguments, DatabaseService databaseSv)
    {
        // This is checked before the name switch, so on a closed connection even an unknown tool
        // name gets this error.
        if (databaseSv.IsDisconnected)
        {
            return Error("The connection isn't open.");
        }

        switch (name)
        {
            case ListName:
                return List(arguments, databaseSv);
            case DescribeName:
                return await DescribeAsync(arguments, databaseSv).ConfigureAwait(false);
            default:
                return Error("Unknown tool " + name + ".");
        }
    }

    private static Dictionary<string, object> Error(string message) => new() { ["error"] = message };

    private static string Text(Dictionary<string, object> arguments, string key)
    {
        // A missing key or a non-string value reads as an empty string, and trimming makes a blank
        // value count as absent too.
        return arguments.TryGetValue(key, out var value) && value is string text ? text.Trim() : "";
    }

    private static List<SQLItem> Tables(DatabaseService databaseSv)
    {
        // When a WPF application exists and this thread is not its dispatcher thread, the list is
        // copied through a blocking Invoke on that thread; otherwise it is copied here directly.
        var dispatcher = Application.Current?.Dispatcher;
        var tables = dispatcher != null && !dispatcher.CheckAccess()
            ? dispatcher.Invoke(() => databaseSv.Tables.ToList())
            : databaseSv.Tables.ToList();

        return tables.Where(table =>
        {
            // The type test ignores case, and items with no type are kept.
            var type = (table.Type ?? "").ToLowerInvariant();
            return type is not ("function" or "procedure" or "sequence");
        }).ToList();
    }

    private static string TypeName(SQLItem table) => string.IsNullOrWhiteSpace(table.Type) ? "table" : table.Type.ToLowerInvariant();

    private static Dictionary<string, object> List(Dictionary<string, object> arguments, DatabaseService databaseSv)
    {
        var filter = Text(arguments, "filter");
        var tables = Tables(databaseSv);
        if (filter.Length > 0)
        {
            // This is a substring match ignoring case under the current culture, so filter ord
            // keeps Orders and customer_orders.
            tables = tables.Where(table => table.Name.IndexOf(filter, System.StringComparison.CurrentCultureIgnoreCase) >= 0).ToList();
        }

        var payload = new Dictionary<string, object>
        {
            ["database"] = databaseSv.AICurrentDatabaseName(),
            ["tables"] = tables.Take(ListLimit).Select(table =>
            {
                var item = new Dictionary<string, object>
                {
                    ["name"] = table.Name,
                    ["type"] = TypeName(table),
                };
                if (!string.IsNullOrEmpty(table.Schema))
                {
                    item["schema"] = table.Schema;
                }
                return (object)item;
            }).ToList(),
        };
        // This counts the filtered list, so 450 matches give the first 300 entries plus this note
        // naming 450.
        if (tables.Count > ListLimit)
        {
            payload["truncated"] = tables.Count + " tables: the first " + ListLimit + " are listed. Pass filter to narrow them.";
        }

        return payload;
    }

    private static async System.Threading.Tasks.Task<Dictionary<string, object>> DescribeAsync(
        Dictionary<string, object> arguments, DatabaseService databaseSv)
    {
        var name = Text(arguments, "table");
        var schema = Text(arguments, "schema");
        if (name.Length == 0)
        {
            return Error("Name the table.");
        }

        // Schema comparison is exact and case-sensitive, and an empty schema keeps every schema.
        var tables = Tables(databaseSv).Where(table => schema.Length == 0 || table.Schema == schema).ToList();
        var exact = tables.Where(table => table.Name == name).ToList();
        // Exact names win, and case-insensitive matching is only the fallback. For example, Orders
        // in dbo and in sales, asked for as orders with no schema, gives two matches and the error
        // below listing dbo, sales.
        var matching = exact.Count > 0 ? exact : tables.Where(table => string.Equals(table.Name, name, System.StringComparison.CurrentCultureIgnoreCase)).ToList();

        if (matching.Count == 0)
        {
            var scope = schema.Length == 0 ? "" : " in the schema " + schema;
            return Error("No table or view named " + name + scope + ". list_tables lists them.");
        }
        if (matching.Count > 1)
        {
            return Error("Tables in several schemas are named " + name + " (" + string.Join(", ", matching.Select(table => table.Schema)) + "): pass schema.");
        }

        var table = matching[0];
        var statement = "";
        // The definition read runs on the connection's queue. The closure writes statement from
        // the first returned row only, turning a null definition into an empty string.
        var read = databaseSv.Queue.Enqueue(() =>
        {
            var response = databaseSv.FetchItemDefinition(table);
            if (response.Rows.Count > 0)
            {
                statement = DatabaseHelper.GetItemDefinition(response.Rows[0]) ?? "";
            }
        });
        var finished = await System.Threading.Tasks.Task.WhenAny(read, System.Threading.Tasks.Task.Delay(System.TimeSpan.FromSeconds(TimeoutSeconds))).ConfigureAwait(false);
        if (!ReferenceEquals(finished, read))
        {
            return Error("Reading " + name + "'s structure took over " + TimeoutSeconds + " seconds.");
        }
        // WhenAny does not throw for a faulted read, so awaiting it again passes the read's
        // exception on to the caller.
        await read.ConfigureAwait(false);

        statement = statement.Trim();
        // No rows and a blank definition both end here.
        if (statement.Length == 0)
        {
            return Error("MelsaVel can't show how " + name + " is made on this connection.");
        }

        var result = new Dictionary<string, object>
        {
            ["table"] = table.Name,
            ["type"] = TypeName(table),
        };
        if (!string.IsNullOrEmpty(table.Schema))
        {
            result["schema"] = table.Schema;
        }
        // For example, a 25000-character statement keeps its first 20000 characters and gets the
        // truncated note.
        if (statement.Length > StatementLimit)
        {
            statement = statement.Substring(0, StatementLimit);
            result["truncated"] = "The statement is cut at " + StatementLimit + " characters.";
        }
        result["statement"] = statement;
        return result;
    }

    public static readonly string[] Names = { ListName, DescribeName };

    /// <summary>
    /// This is built once, from schemas without the connection fields, in the order of Names.
    /// Static initializers run in textual order, so Names must stay above this one or it would
    /// still be null here.
    /// </summary>
    public static IReadOnlyList<ChatHostTool> ChatTools { get; } = Names
        .Select(name => new ChatHostTool(name, Description(name), MetricsBoardSchema.Json(InputSchema(name, false), false)))
        .ToList();
}
