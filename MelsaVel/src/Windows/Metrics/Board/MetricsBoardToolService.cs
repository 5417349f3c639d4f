/*
 * Serves the eight Metrics Board tools an assistant calls. Run dispatches on the tool name, turns
 * the board argument into a file under the connection's metrics folder, and returns a dictionary
 * answer; any exception becomes an {"error": message} answer. Before a board is read or written,
 * the controller showing it is told to SaveData, so the file holds what the window holds. After a
 * write, that controller gets the file text read before the write. Running items and reading runs
 * need an open controller showing the board. RunReport reads the dictionary that Run returned for
 * metrics_board_run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelsaVel.Source.MCP;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Service.AIChat;
using MelsaVel.Source.Windows.Metrics.Models;

namespace MelsaVel.Source.Windows.Metrics.Board;

/// <summary>
/// The Metrics Board tools an assistant works with: read a board, change it,
/// lay it out, run its items, look at what ran.
///
/// A change to a board that a window shows is saved from that window first and
/// then shown in it again.
/// </summary>
public static class MetricsBoardToolService
{
    /// <summary>The tool names.</summary>
    public static readonly string[] Names =
    {
        ListName, GetName, ApplyName, CreateName, ArrangeName, LogName, RunName, ConnectionsName
    };

    /// <summary>
    /// These constants are the keys that InputSchema, Description and Run switch on, and Names
    /// feeds ChatTools from them, so renaming one renames the tool the chat is offered.
    /// </summary>
    public const string ListName = "metrics_board_list";
    public const string GetName = "metrics_board_get";
    public const string ApplyName = "metrics_board_apply";
    public const string CreateName = "metrics_board_create";
    public const string ArrangeName = "metrics_board_arrange";
    public const string LogName = "metrics_board_log";
    public const string ConnectionsName = "metrics_board_connections";
    public const string RunName = "metrics_board_run";

    /// <summary>How long a runs answer waits for runs to start.</summary>
    public static readonly TimeSpan RunStartWait = TimeSpan.FromSeconds(1);

    /// <summary>How long a runs answer waits for items about to run.</summary>
    public static readonly TimeSpan LogWait = TimeSpan.FromSeconds(8);

    /// <summary>The tools, as offered to the chat.</summary>
    public static IReadOnlyList<ChatHostTool> ChatTools { get; } = Names
        .Select(name => new ChatHostTool(name, Description(name),
            MetricsBoardSchema.Json(InputSchema(name, false), false)))
        .ToList();

    /// <summary>metrics_board_connections returns at most this many connections.</summary>
    private const int ConnectionLimit = 200;

    /// <summary>A board's name on a tool's input schema.</summary>
    private static Dictionary<string, object> BoardProperty()
    {
        // The board property is never marked required here: Board falls back to the selected board
        // or the only board when it is left out.
        return new Dictionary<string, object>
        {
            ["type"] = "string",
            ["description"] = "The board's name. Leave it out for the board on screen."
        };
    }

    /// <summary>A JSON Schema property.</summary>
    private static Dictionary<string, object> Property(string type, string description)
    {
        return new Dictionary<string, object>
        {
            ["type"] = type,
            ["description"] = description
        };
    }

    /// <summary>The tool's input_schema; connection_id is added for models that
    /// don't run in a window.</summary>
    public static Dictionary<string, object> InputSchema(string name, bool connectionID)
    {
        // Properties and required are built up first and wrapped into one object schema at the
        // end, so each case only adds what its tool takes.
        var properties = new Dictionary<string, object>();
        var required = new List<object>();
        // connection_id comes first and is required whenever it is asked for; ChatTools passes
        // false, so the chat's schemas never have it.
        if (connectionID)
        {
            properties["connection_id"] = Property("string", "UUID of the connection");
            required.Add("connection_id");
        }

        // ListName and any unknown name add nothing, which leaves an object schema with no
        // properties; ConnectionsName only adds an optional filter.
        switch (name)
        {
            case GetName:
                properties["board"] = BoardProperty();
                break;
            case ApplyName:
                properties["board"] = BoardProperty();
                // Each operation's fields depend on its op, so only op is required per item and
                // the op enum is taken from MetricsBoardAgent.OperationNames.
                properties["operations"] = new Dictionary<string, object>
                {
                    ["type"] = "array",
                    ["description"] = "Changes, applied in order, all or none. Item fields are in the metrics board guide.",
                    ["items"] = new Dictionary<string, object>
                    {
                        ["type"] = "object",
                        ["properties"] = new Dictionary<string, object>
                        {
                            ["op"] = new Dictionary<string, object>
                            {
                                ["type"] = "string",
                                ["enum"] = MetricsBoardAgent.OperationNames.Cast<object>().ToList()
                            },
                            ["item"] = Property("object", "add_item: the new item, with its type and fields."),
                            ["id"] = Property("string", "update_item, remove_item: the item's id."),
                            ["fields"] = Property("object", "update_item: the fields to change."),
                            ["source"] = Property("string", "connect, disconnect: the id of the item the arrow starts at."),
                            ["target"] = Property("string", "connect, disconnect: the id of the item it points to."),
                            ["settings"] = Property("object", "set_settings: is_show_grid, is_show_connections, is_locked.")
                        },
                        ["required"] = new List<object> { "op" }
                    }
                };
                required.Add("operations");
                break;
            case CreateName:
                properties["board"] = Property("string", "The new board's name.");
                required.Add("board");
                break;
            case ArrangeName:
                properties["board"] = BoardProperty();
                properties["direction"] = new Dictionary<string, object>
                {
                    ["type"] = "string",
                    ["enum"] = new List<object> { "right", "down" },
                    ["description"] = "right: each step of the flow in a column, left to right (the default); down: in rows."
                };
                break;
            case LogName:
                properties["board"] = BoardProperty();
                properties["item"] = Property("string", "Only this item's status and runs.");
                break;
            case ConnectionsName:
                properties["filter"] = Property("string", "Only the connections whose name has this text, in any case.");
                break;
            case RunName:
                properties["board"] = BoardProperty();
                properties["item"] = Property("string", "The id of the item to run.");
                properties["value"] = Property("string", "input_field: the text to submit; dropdown: the option (value or title) to pick.");
                properties["variables"] = new Dictionary<string, object>
                {
                    ["type"] = "object",
                    ["additionalProperties"] = new Dictionary<string, object> { ["type"] = "string" },
                    ["description"] = "A chart, table or scoreboard that runs on events: the variables to run its query with, such as {\"status\": \"paid\"}."
                };
                // Run is the only tool here that requires item; value and variables stay optional
                // because only some item types use them.
                required.Add("item");
                break;
        }

        // additionalProperties false tells the model that arguments outside the listed properties
        // are not accepted.
        return new Dictionary<string, object>
        {
            ["type"] = "object",
            ["properties"] = properties,
            ["required"] = required,
            ["additionalProperties"] = false
        };
    }

    /// <summary>The tool's description.</summary>
    public static string Description(string name)
    {
        switch (name)
        {
            case ListName:
                return "List the connection's metrics boards, and the one on screen.";
            case GetName:
                return "Read a metrics board: its settings and items, with positions in grid cells from the top-left corner.";
            case ApplyName:
                return "Change a metrics board: add, update and remove items, connect and disconnect them with arrows, change its settings. Send every change in one call. Item queries must only read; others wait for the user's approval.";
            case ArrangeName:
                return "Lay a metrics board out by its arrows: what feeds others first, each step of the flow in a column (or a row), items in a step ordered by what feeds them, unconnected items below. Item sizes stay.";
            case LogName:
                return "Read how the board's items ran: each item's latest status, or why it hasn't run, then the recent runs with their errors, row counts, columns and the query as run (variables filled in). Waits a few seconds for items about to run. Read it after changing items, to check they work. Items run only while the board is open.";
            case ConnectionsName:
                return "List the saved connections a connection item can use: the connection_id to put in the item, its name, driver, tag and default database.";
            case RunName:
                return "Run an item as the user would, to check items that run on events: press a button, submit an input_field or dropdown (value tries one), or run a chart's, table's or scoreboard's query (variables, for one that runs on events). Waits for the runs it starts, then answers as metrics_board_log does for those items. Queries that change data wait for the user's approval. Connection items, exporters and importers don't run.";
            // CreateName has no case of its own, so metrics_board_create gets its description from
            // this default branch.
            default:
                return "Add an empty metrics board and show it.";
        }
    }

    /// <summary>An answer saying what went wrong.</summary>
    private static Dictionary<string, object> Error(string message)
    {
        return new Dictionary<string, object> { ["error"] = message };
    }

    /// <summary>An argument's text, empty when it isn't a string.</summary>
    private static string Text(Dictionary<string, object> arguments, string key)
    {
        // A missing key, a null or a non-string value such as a number all give "", so a numeric
        // board name counts as no board name.
        return arguments.TryGetValue(key, out var value) && value is string text ? text.Trim() : "";
    }

    /// <summary>
    /// Run one tool: its answer. board names the board; item is read or run;
    /// value and variables are run's.
    /// </summary>
    public static Dictionary<string, object> Run(string name, Dictionary<string, object> arguments,
        Connection connection, MetricsController window, Func<Connection, bool> allows = null)
    {
        // Both catch branches answer with the exception's message; MetricsBoardFailure messages
        // are written as instructions the model can act on.
        try
        {
            switch (name)
            {
                case ListName:
                    return List(connection, window);
                case GetName:
                    // The window showing the board saves first, so the Read below sees edits the
                    // user has not saved yet.
                    var (board, path) = Board(arguments, connection, window);
                    WindowShowing(path, window)?.SaveData();
                    return MetricsBoardAgent.AgentBoard(board, MetricsBoardStore.Read(path));
                case ApplyName:
                    return Apply(arguments, connection, window);
                case CreateName:
                    return Create(arguments, connection, window);
                case ArrangeName:
                    return Arrange(arguments, connection, window);
                case LogName:
                    var (logBoard, logPath) = Board(arguments, connection, window);
                    var logController = WindowShowing(logPath, window);
                    // The run log lives in the controller, not in the file, so a board that no
                    // window shows has no runs to report.
                    if (logController == null)
                    {
                        throw new MetricsBoardFailure("Nothing has run: " + logBoard + " isn't open. Its items run only while a Metrics Board shows it.");
                    }

                    var item = Text(arguments, "item");
                    // An empty item argument becomes null, which asks RunLogReport for every item
                    // rather than one.
                    var only = item.Length == 0 ? null : new HashSet<string> { item };
                    var report = logController.RunLogReport(only);
                    report["board"] = logBoard;
                    return report;
                case RunName:
                    var run = RunWindow(arguments, connection, window);
                    // since is taken before RunItem, so runs started by this call fall at or after
                    // it; RunReport later passes it to RunLogReport to leave out older runs.
                    var since = DateTime.Now;
                    // Item throws before anything runs when the item argument is empty; the answer
                    // holds only the started ids and since, which RunReport reads back.
                    var started = run.RunItem(Item(arguments), RunValue(arguments), RunVariables(arguments));
                    return new Dictionary<string, object>
                    {
                        ["started"] = started.Cast<object>().ToList(),
                        ["since"] = since
                    };
                case ConnectionsName:
                    // allows is passed on unchanged; when it is null, every saved connection is a
                    // candidate.
                    return Connections(arguments, connection, allows);
                default:
                    return Error("Unknown tool " + name + ".");
            }
        }
        catch (MetricsBoardFailure ex)
        {
            return Error(ex.Message);
        }
        catch (Exception ex)
        {
            return Error(ex.Message);
        }
    }

    /// <summary>The saved connections, filtered by name: what a connection item
    /// can use, among those allows accepts.</summary>
    private static Dictionary<string, object> Connections(Dictionary<string, object> arguments,
        Connection current, Func<Connection, bool> allows)
    {
        // An empty filter keeps every allowed connection; otherwise the name must contain the
        // filter, ignoring case under the current culture.
        var filter = Text(arguments, "filter");
        var candidates = MCPConnectionResolver.SavedConnections()
            .Where(connection => (allows == null || allows(connection)) &&
                                 (filter.Length == 0 ||
                                  (connection.Name ?? "").IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) >= 0))
            .ToList();
        // Only the first ConnectionLimit candidates are listed, but candidates keeps its full
        // count for the truncated note below.
        var answer = new Dictionary<string, object>
        {
            ["connections"] = candidates.Take(ConnectionLimit).Select(connection =>
            {
                var entry = new Dictionary<string, object>
                {
                    ["connection_id"] = connection.ID,
                    ["name"] = connection.Name ?? "",
                    ["driver"] = connection.Driver().ToString(),
                    ["database"] = connection.Database ?? ""
                };
                if (!string.IsNullOrEmpty(connection.Tag))
                {
                    entry["tag"] = connection.Tag;
                }

                // current is dereferenced for each listed entry, so it must not be null whenever
                // any candidate exists; the flag marks the connection the asking board belongs to.
                if (connection.ID == current.ID)
                {
                    entry["board_connection"] = true;
                }

                return entry;
            }).Cast<object>().ToList()
        };
        // For example, 250 matching connections list the first 200 and add "250 connections: the
        // first 200 are listed. Pass filter to narrow them."
        if (candidates.Count > ConnectionLimit)
        {
            answer["truncated"] = candidates.Count + " connections: the first " + ConnectionLimit +
                                  " are listed. Pass filter to narrow them.";
        }

        return answer;
    }

    /// <summary>The folder a connection's boards are in.</summary>
    private static string Folder(Connection connection)
    {
        // Boards are grouped by connection ID, one folder each, under the metrics path.
        return SystemService.GetMetricsPath("Metrics\\" + connection.ID);
    }

    /// <summary>A connection's board names, in the board list's order.</summary>
    public static List<string> BoardNames(Connection connection)
    {
        // A connection that has no folder yet gives an empty list, and the folder is not created
        // here.
        var folder = Folder(connection);
        return !Directory.Exists(folder)
            ? new List<string>()
            : HistoryService.LoadMetricsBoards(folder).Select(board => board.Name).ToList();
    }

    /// <summary>metrics_board_list's answer: the boards and the one on screen.</summary>
    private static Dictionary<string, object> List(Connection connection, MetricsController window)
    {
        var answer = new Dictionary<string, object> { ["boards"] = BoardNames(connection).Cast<object>().ToList() };
        // current is left out of the answer when there is no window or it has no board selected.
        var current = window?.SelectedBoardName;
        if (current != null)
        {
            answer["current"] = current;
        }

        return answer;
    }

    /// <summary>A tool's board: its name (the board the user is on when none is
    /// given) and path.</summary>
    private static (string Name, string Path) Board(Dictionary<string, object> arguments, Connection connection,
        MetricsController window)
    {
        var name = Text(arguments, "board");
        // With no name given, the window's selected board wins, then the only board; otherwise the
        // call fails. For example, boards A and B with no window gives "Name the board: one of A,
        // B." A name that is given is not checked against the list.
        if (name.Length == 0)
        {
            var names = BoardNames(connection);
            var current = window?.SelectedBoardName;
            if (current != null)
            {
                name = current;
            }
            else if (names.Count == 1)
            {
                name = names[0];
            }
            else
            {
                throw new MetricsBoardFailure("Name the board: one of " + string.Join(", ", names) + ".");
            }
        }

        return (name, Path(name, connection));
    }

    /// <summary>The path of a connection's board by name, with separators, :
    /// and a leading dot refused.</summary>
    private static string Path(string name, Connection connection)
    {
        // Separators, a colon, a leading dot and any invalid file-name character are refused, so
        // the name stays one file in the connection's folder; "sales/2" fails, while "Sales"
        // becomes Sales.metricsboard there.
        if (name.Contains("/") || name.Contains("\\") || name.Contains(":") || name.StartsWith(".") ||
            name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
        {
            throw new MetricsBoardFailure("A board's name can't have / \\ or : in it, nor start with a dot.");
        }

        return System.IO.Path.Combine(Folder(connection), name + ".metricsboard");
    }

    /// <summary>
    /// The controller showing a board: the one asking, when it shows it, else any
    /// open window showing it.
    /// </summary>
    private static MetricsController WindowShowing(string path, MetricsController window)
    {
        // The asking window comes first, so when several windows show the same file, the caller's
        // own one is saved and refreshed.
        if (window != null && SamePath(window.SelectedBoardPath, path))
        {
            return window;
        }

        // Otherwise the first open controller on the same file is used; null means no window shows
        // the board.
        return MetricsController.OpenControllers().FirstOrDefault(controller =>
            SamePath(controller.SelectedBoardPath, path));
    }

    /// <summary>Whether two paths name the same file.</summary>
    private static bool SamePath(string first, string second)
    {
        // Paths are compared as full paths, ignoring case; a null path never matches, so a window
        // with no board selected is never chosen.
        return first != null && second != null &&
               string.Equals(System.IO.Path.GetFullPath(first), System.IO.Path.GetFullPath(second),
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>A board file's text, null when there is none or it can't be read.</summary>
    private static string ReadFile(string path)
    {
        try
        {
            // A missing or unreadable file gives null instead of an exception; the text serves as
            // the before snapshot passed to ShowBoardChangedByTool.
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Write a board file.</summary>
    private static void WriteFile(string path, Dictionary<string, object> data)
    {
        // The whole file is replaced with indented JSON of the data.
        File.WriteAllText(path, Newtonsoft.Json.JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.Indented));
    }

    /// <summary>metrics_board_apply: operations applied to a board, all or none.</summary>
    private static Dictionary<string, object> Apply(Dictionary<string, object> arguments, Connection connection,
        MetricsController window)
    {
        // Operations must arrive as a List<object> whose entries are all Dictionary<string,
        // object>; an empty list passes this check, and the board is still read and written back.
        if (!arguments.TryGetValue("operations", out var value) || value is not List<object> list ||
            list.Any(operation => !(operation is Dictionary<string, object>)))
        {
            throw new MetricsBoardFailure("operations must be an array of objects, each with an op.");
        }

        var operations = list.Cast<Dictionary<string, object>>().ToList();
        // The board is resolved only after the operations are checked, so a malformed call never
        // makes a window save.
        var (name, path) = Board(arguments, connection, window);
        var shown = WindowShowing(path, window);
        // The save has to come before ReadFile and Read, or the user's unsaved edits would be
        // overwritten by the write below.
        shown?.SaveData();

        // before is taken after the save, so it is the board as the window showed it just before
        // the tool's change.
        var before = ReadFile(path);
        var document = MetricsBoardStore.Read(path);
        // If Apply throws, the file is not written, and Run turns the exception into an error
        // answer.
        var applied = MetricsBoardAgent.Apply(operations, document);
        // Items without a position are given one before writing, so the saved file places every
        // item.
        var items = MetricsBoardStore.PlacingUnpositioned(applied.Items);
        WriteFile(path, MetricsBoardStore.FileData(applied.Settings, items, document));

        if (shown != null)
        {
            // The window reloads the board from the file, given the previous text and the label
            // "Assistant Change".
            shown.ShowBoardChangedByTool(path, before, "Assistant Change");
        }

        // The answer is read back from the file, so it shows what was written, including positions
        // placed above; applied counts the operations sent.
        var answer = MetricsBoardAgent.AgentBoard(name, MetricsBoardStore.Read(path));
        answer["applied"] = operations.Count;
        if (applied.AddedIDs.Count > 0)
        {
            answer["added_ids"] = applied.AddedIDs.Cast<object>().ToList();
        }

        if (applied.Warnings.Count > 0)
        {
            answer["warnings"] = applied.Warnings.Cast<object>().ToList();
        }

        return answer;
    }

    /// <summary>metrics_board_arrange: a board's items laid out by flow.</summary>
    private static Dictionary<string, object> Arrange(Dictionary<string, object> arguments, Connection connection,
        MetricsController window)
    {
        // A missing or non-string direction means "right"; matching is exact, so "Right" fails.
        var direction = arguments.TryGetValue("direction", out var value) && value is string text ? text : "right";
        MetricsBoardLayout.Direction layoutDirection;
        switch (direction)
        {
            case "right": layoutDirection = MetricsBoardLayout.Direction.Right; break;
            case "down": layoutDirection = MetricsBoardLayout.Direction.Down; break;
            default: throw new MetricsBoardFailure("direction must be right or down.");
        }
        // The direction is checked before the board is resolved, so a bad direction never saves a
        // window.
        var (name, path) = Board(arguments, connection, window);

        var shown = WindowShowing(path, window);
        shown?.SaveData();
        var before = ReadFile(path);
        var document = MetricsBoardStore.Read(path);
        // Only a bool true in is_locked blocks arranging; a missing or non-bool setting counts as
        // unlocked.
        if (document.Settings.TryGetValue("is_locked", out var locked) &&
            locked is bool isLocked && isLocked)
        {
            throw new MetricsBoardFailure("The board is locked. Ask the user to unlock it.");
        }

        // Only item positions change; the settings are written back as they were read.
        var items = MetricsBoardAgent.Arranged(document.Items, layoutDirection);
        WriteFile(path, MetricsBoardStore.FileData(document.Settings, items, document));
        if (shown != null)
        {
            shown.ShowBoardChangedByTool(path, before, "Arrange");
        }

        var answer = MetricsBoardAgent.AgentBoard(name, MetricsBoardStore.Read(path));
        answer["arranged"] = direction;
        return answer;
    }

    /// <summary>metrics_board_create: an empty board under a new name.</summary>
    private static Dictionary<string, object> Create(Dictionary<string, object> arguments, Connection connection,
        MetricsController window)
    {
        // Create has no fallback to the selected board: a name is required.
        var name = Text(arguments, "board");
        if (name.Length == 0)
        {
            throw new MetricsBoardFailure("Give the new board a name.");
        }

        var path = Path(name, connection);
        // An existing file is refused, so create never overwrites a board.
        if (File.Exists(path))
        {
            throw new MetricsBoardFailure("A board named " + name + " exists; change it with metrics_board_apply.");
        }

        // The connection's folder may not exist yet when this is its first board.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
        // An empty JSON object stands for a board with no items and no settings.
        File.WriteAllText(path, "{}");
        // Other windows on the same connection add the board to their lists without switching to
        // it; the asking window adds it last and selects it.
        foreach (var controller in MetricsController.OpenControllers())
        {
            if (!ReferenceEquals(controller, window) &&
                controller.DatabaseSv?.connection?.ID == connection.ID)
            {
                controller.AddBoardToList(path, select: false);
            }
        }

        window?.AddBoardToList(path, select: true);
        return new Dictionary<string, object>
        {
            ["board"] = name,
            ["created"] = true
        };
    }

    /// <summary>The window showing the board whose item runs.</summary>
    private static MetricsController RunWindow(Dictionary<string, object> arguments, Connection connection,
        MetricsController window)
    {
        // Items only run inside a controller, so a board that no window shows fails here with its
        // name in the message.
        var (name, path) = Board(arguments, connection, window);
        return WindowShowing(path, window) ?? throw new MetricsBoardFailure(name + " isn't open: its items run only while a Metrics Board shows it.");
    }

    /// <summary>Whether the board has runs not yet answered. board chooses the
    /// board; ids limits the answer to the runs those items started.</summary>
    public static bool HasPendingRuns(Dictionary<string, object> arguments, Connection connection,
        MetricsController window, IEnumerable<string> ids = null)
    {
        try
        {
            // Any failure, including a bad board name, counts as no pending runs; null ids ask
            // about runs for every item.
            var (_, path) = Board(arguments, connection, window);
            return WindowShowing(path, window)?.HasPendingRuns(ids == null ? null : new HashSet<string>(ids)) ?? false;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>The item metrics_board_run runs, when it has one.</summary>
    private static string Item(Dictionary<string, object> arguments)
    {
        // The run tool's schema requires item, but an empty or non-string value is still refused
        // here with a message.
        var item = Text(arguments, "item");
        if (item.Length == 0)
        {
            throw new MetricsBoardFailure("Name the item to run.");
        }

        return item;
    }

    /// <summary>metrics_board_run's value: the text an input_field or dropdown is
    /// asked to submit, null when the argument is absent.</summary>
    private static string RunValue(Dictionary<string, object> arguments)
    {
        // A present value that is not a string also gives null, the same as leaving it out.
        return arguments.TryGetValue("value", out var value) ? value as string : null;
    }

    /// <summary>metrics_board_run's variables, as text.</summary>
    private static Dictionary<string, string> RunVariables(Dictionary<string, object> arguments)
    {
        // Each variable becomes invariant-culture text, so 3.5 gives "3.5" and true gives "True";
        // a null value gives "", and a variables argument that is not an object gives no
        // variables.
        return arguments.TryGetValue("variables", out var value) && value is Dictionary<string, object> variables
            ? variables.ToDictionary(pair => pair.Key,
                pair => (Convert.ToString(pair.Value, System.Globalization.CultureInfo.InvariantCulture) ?? ""))
            : new Dictionary<string, string>();
    }

    /// <summary>
    /// The queries a metrics_board_run of the item starts, with its variables
    /// applied; empty when there are none or the board isn't open.
    /// </summary>
    public static List<string> RunQueries(Dictionary<string, object> arguments, Connection connection,
        MetricsController window)
    {
        try
        {
            // QueriesStarted takes the same item, value and variables that RunItem gets in Run;
            // any failure, such as a closed board or a missing item, gives an empty list.
            return RunWindow(arguments, connection, window).QueriesStarted(Item(arguments), RunValue(arguments),
                RunVariables(arguments));
        }
        catch (Exception)
        {
            return new List<string>();
        }
    }

    /// <summary>metrics_board_run's answer: metrics_board_log's for the items it
    /// started, since it started them.</summary>
    public static Dictionary<string, object> RunReport(Dictionary<string, object> arguments,
        Dictionary<string, object> started, Connection connection, MetricsController window)
    {
        MetricsController controller;
        (string Name, string Path) board;
        try
        {
            // Any failure while resolving the board is treated the same as a board no window
            // shows.
            board = Board(arguments, connection, window);
            controller = WindowShowing(board.Path, window);
        }
        catch (Exception)
        {
            controller = null;
            board = ("", "");
        }

        if (controller == null)
        {
            return Error("The board was closed before its items ran.");
        }

        // started is the dictionary Run returned for metrics_board_run; a missing or mistyped
        // started list gives an empty id set.
        var ids = started.TryGetValue("started", out var list) && list is List<object> startedIDs
            ? startedIDs.OfType<string>()
            : Enumerable.Empty<string>();
        // A missing or non-DateTime since is passed as null.
        var since = started.TryGetValue("since", out var start) && start is DateTime commandTime
            ? (DateTime?) commandTime
            : null;
        var report = controller.RunLogReport(new HashSet<string>(ids), since);
        report["board"] = board.Name;
        // ran repeats the item argument as given, trimmed, so the answer names the item that was
        // run.
        report["ran"] = Text(arguments, "item");
        return report;
    }
}
