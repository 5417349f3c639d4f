/*
 * Describes the metrics board file as arrays of field descriptors: root settings in Board, the
 * parts every item has in Item, each type's own parts in TypeFields, arrow parts in Arrow, and
 * layout facts per type in TypeInfo. Fields merges Item with one type's own list, and KnownKeys,
 * KnownBoardKeys and KnownArrowKeys turn these lists into key sets. The same descriptors feed two
 * outputs: AgentJSONSchema builds a JSON Schema as nested dictionaries, and AgentGuide fills the
 * {{TYPES}} and {{FIELDS}} placeholders of a markdown guide read once from an embedded resource.
 * EventType works out an item's event_type from its type, refresh_rate and submit_type, using
 * IntValue to read loosely typed JSON values. Static fields initialise in textual order, so Query
 * and ResultSet must stay declared above TypeFields, which uses them.
 */
#nullable disable
using System.Collections.Generic;
using System.Linq;

namespace MelsaVel.Source.Windows.Metrics.Board;

/// <summary>
///     The shape a metrics board file has, and the text an AI agent gets describing it.
///
///     The shape is a set of field descriptions, nothing else.  Adding an item means naming its parts
///     here, in <see cref="Types" />, <see cref="TypeFields" /> and <see cref="TypeInfo" />.
///
///     The guide backing <see cref="AgentGuide()" /> is MetricsBoardGuide.md, embedded as a resource.
/// </summary>
public static class MetricsBoardSchema
{
    /// <summary>
    /// Schema version number; the Board field format_version is described as recording the schema
    /// version that wrote a file.
    /// </summary>
    public const int FormatVersion = 2;

    /// <summary>
    /// Points per grid cell. AgentJSONSchema quotes this number in the position description, so
    /// under it an item at x = 2 starts 60 points from the board's left edge.
    /// </summary>
    public const int GridSize = 30;

    /// <summary>
    ///     Every item type: board.json's objects vary by type (inputs keep a name, queried items keep a
    ///     query, ...), so <see cref="TypeFields" /> describes each one.
    /// </summary>
    public static readonly string[] Types =
        ["data_table", "bar_chart", "line_chart", "pie_chart", "input_field", "button", "connection", "dropdown", "scoreboard", "exporter", "importer"];

    /// <summary>Refresh rates in seconds: the presets the settings panel offers. -2 = no auto refresh, -1 = run when an arrow sends an event.</summary>
    public static readonly object[] RefreshRates = [1, 3, 10, 30, 60, 180, 300, 900, 1800, -1, -2];

    /// <summary>
    /// Builds a fresh Optional string "label" descriptor whose default is the title passed in, so
    /// each type gets its own default, such as "untitled table" for data_table or "Button" for
    /// button.
    /// </summary>
    private static MetricsField Label(string defaultLabel)
    {
        // The arguments are key, kind, JSON type, default value and the summary text that the
        // schema and the guide both show.
        return new MetricsField(
            "label",
            MetricsFieldKind.Optional,
            "string",
            defaultLabel,
            "Its title."
        );
    }

    /// <summary>The parts the bar and line charts share with each other.</summary>
    private static MetricsField[] AxisCharts()
    {
        // Builds a new array on every call, so bar_chart and line_chart each own a separate array,
        // though both hold the same Query and ResultSet descriptor instances. Query comes first
        // and the two ResultSet fields come last, and this order is the row order of the chart
        // sections in the guide's field tables.
        return new[]
            {
                Query,

                new MetricsField(
                    "x_axis",
                    MetricsFieldKind.Optional,
                    "string",
                    "",
                    "The column for the X axis labels."
                ),

                new MetricsField(
                    "y_axis",
                    MetricsFieldKind.Optional,
                    "array",
                    new List<object>(),
                    "The columns drawn as series: an array of column names."
                ),

                new MetricsField(
                    "color",
                    MetricsFieldKind.Optional,
                    "string",
                    "",
                    "Hex colour such as #3B82F6; empty = the theme's."
                ),

                new MetricsField(
                    "color_index",
                    MetricsFieldKind.State,
                    "integer",
                    null,
                    "The theme colour slot of color."
                ),

                new MetricsField(
                    "label_count",
                    MetricsFieldKind.Optional,
                    "number",
                    1,
                    "Share of the X labels shown, 0 to 1."
                ),

                new MetricsField(
                    "label_rotation_angle",
                    MetricsFieldKind.Optional,
                    "number",
                    0,
                    "X label angle, -90 to 90."
                ),

                new MetricsField(
                    "show_x_axis_grid_lines",
                    MetricsFieldKind.Optional,
                    "boolean",
                    true,
                    "Vertical grid lines."
                ),

                new MetricsField(
                    "show_y_axis_grid_lines",
                    MetricsFieldKind.Optional,
                    "boolean",
                    true,
                    "Horizontal grid lines."
                ),

                new MetricsField(
                    "show_y_axis_value_on_top",
                    MetricsFieldKind.Optional,
                    "boolean",
                    true,
                    "Values above the bars or points."
                ),

                new MetricsField(
                    "min_y_axis_value",
                    MetricsFieldKind.Optional,
                    "number",
                    null,
                    "Lowest Y value; missing = worked out from the data."
                )
            }
            .Concat(ResultSet)
            .ToArray();
    }

    /// <summary>The board's own settings, kept in board.json's root.</summary>
    public static readonly MetricsField[] Board =
    [
        new MetricsField(
            "objects",
            MetricsFieldKind.Optional,
            "array",
            new List<object>(),
            "The board's items."
        ),

        new MetricsField(
            "is_locked",
            MetricsFieldKind.Optional,
            "boolean",
            false,
            "Items can't be moved, resized, added or deleted."
        ),

        new MetricsField(
            "is_show_grid",
            MetricsFieldKind.Optional,
            "boolean",
            true,
            "Shows the grid dots."
        ),

        new MetricsField(
            "is_show_connections",
            MetricsFieldKind.Optional,
            "boolean",
            true,
            "Shows the arrows between items."
        ),

        new MetricsField(
            "is_stop_refresh",
            MetricsFieldKind.State,
            "boolean",
            false,
            "Every item's auto refresh is paused."
        ),

        new MetricsField(
            "format_version",
            MetricsFieldKind.Cached,
            "integer",
            null,
            "The schema version that wrote the file."
        ),

        new MetricsField(
            "id",
            MetricsFieldKind.State,
            "string",
            null,
            "The board's own id."
        )
    ];

    /// <summary>The parts every item has: id, type, position, connections.</summary>
    public static readonly MetricsField[] Item =
    [
        new MetricsField(
            "id",
            MetricsFieldKind.Required,
            "string",
            null,
            "Unique in the board; arrows refer to it. Any non-empty text; new items get a lowercase UUID."
        ),

        new MetricsField(
            "type",
            MetricsFieldKind.Required,
            "string",
            null,
            "The item type.",
            Types.Cast<object>().ToArray()
        ),

        new MetricsField(
            "position",
            MetricsFieldKind.Optional,
            "object",
            null,
            "{x, y, w, h} in grid cells from the board's top-left corner. Missing: placed below the other items."
        ),

        new MetricsField(
            "refresh_rate",
            MetricsFieldKind.Optional,
            "integer",
            3,
            "Seconds between runs of its query; -1 = run when an arrow sends an event; -2 = no auto refresh.",
            RefreshRates
        ),

        new MetricsField(
            "connections",
            MetricsFieldKind.Optional,
            "array",
            new List<object>(),
            "Arrows that start at this item."
        ),

        new MetricsField(
            "event_type",
            MetricsFieldKind.Cached,
            "string",
            null,
            "tick, event or none: worked out from refresh_rate, or submit_type for inputs and dropdowns."
        ),

        new MetricsField(
            "pause_refresh",
            MetricsFieldKind.State,
            "boolean",
            false,
            "Its auto refresh is paused."
        )
    ];

    /// <summary>
    ///     What an item's refresh_rate says about what happens when it runs.
    /// </summary>
    public static string EventType(Dictionary<string, object> item)
    {
        // A missing type, or one that is not a string, becomes null through the as cast.
        string? type = item.TryGetValue("type", out object? typeValue) ? typeValue as string : null;
        // Null types and names that are not TypeFields keys give null, so the caller gets no
        // derived event type for them.
        if (!IsKnownType(type))
        {
            return null;
        }

        // Missing, boolean, fractional or unparsable values fall back to 3, the same default Item
        // gives refresh_rate; for example 10.5 or "3.0" both end up as 3 and so as tick below.
        int refreshRate = IntValue(item.TryGetValue("refresh_rate", out object? refreshValue) ? refreshValue : null) ?? 3;
        // submit_type falls back to 0 the same way, which counts as neither the event case (2) of
        // inputs nor of dropdowns.
        int submitType = IntValue(item.TryGetValue("submit_type", out object? submitValue) ? submitValue : null) ?? 0;
        // The event_type the item already carries, if any; only strings count.
        string? submitted = item.TryGetValue("event_type", out object? submittedValue) ? submittedValue as string : null;

        // True only when the stored value is exactly one of the three values this method produces.
        var goesWithTicks = submitted == "tick" || submitted == "event" || submitted == "none";

        // The cases below cover all eleven names in Types: five queried displays, inputs,
        // connections and buttons, dropdowns, and exporters and importers in the default branch.
        switch (type)
        {
            case "data_table":
            case "line_chart":
            case "scoreboard":
            case "bar_chart":
            case "pie_chart":
                // Queried displays go by refresh_rate alone: -2 gives none, -1 gives event, and
                // any other number gives tick, so a missing rate (3) gives tick.
                return EventType(refreshRate);
            case "input_field":
                // An input only passes events on when submit_type is 2; 0, 1 or a missing value
                // give none, and refresh_rate is ignored, which matches its "Not used" entry in
                // TypeFields.
                return submitType == 2 ? "event" : "none";
            case "connection":
            case "button":
                // Connections and buttons always get none, whatever their refresh_rate or
                // submit_type.
                return "none";
            case "dropdown":
                // When the dropdown already holds tick, event or none, null is returned instead of
                // a derived value.
                if (goesWithTicks)
                {
                    return null;
                }

                // submit_type 2 wins over refresh_rate; otherwise the rate decides, so submit_type
                // 0 with refresh_rate -2 gives none and with 30 gives tick.
                return submitType == 2 ? "event" : EventType(refreshRate);
            // Reached by exporter and importer, the only known types not named in the cases above.
            default: // exporter, importer
                if (goesWithTicks)
                {
                    // As for dropdowns, an item that already holds tick, event or none gets null.
                    return null;
                }

                // Reads refresh_rate again without the fallback of 3, so a missing or non-integer
                // rate stays null here.
                int? importRate = IntValue(item.TryGetValue("refresh_rate", out object? importRateValue) ? importRateValue : null);
                // Only -1 (event) and -2 (none) give a value, the two rates these types accept in
                // TypeFields; any other rate, such as 3, gives null.
                return importRate is -1 or -2 ? EventType(importRate.Value) : null;
        }
    }

    /// <summary>
    /// Maps a refresh rate to its event type; every rate other than -2 and -1, including 0 and
    /// other negatives such as -5, counts as tick.
    /// </summary>
    private static string EventType(int rate)
    {
        return rate switch
        {
            -2 => "none",
            -1 => "event",
            _ => "tick"
        };
    }

    /// <summary>
    /// The allowed values of an arrow's source_side and target_side, handed to those descriptors as
    /// their value lists.
    /// </summary>
    public static readonly string[] ArrowSides = ["left", "right", "top", "bottom"];

    /// <summary>One arrow's own settings, inside an item's connections.</summary>
    public static readonly MetricsField[] Arrow =
    [
        new MetricsField(
            "target",
            MetricsFieldKind.Required,
            "string",
            null,
            "The id of the item it points to."
        ),

        new MetricsField(
            "source_side",
            MetricsFieldKind.Optional,
            "string",
            null,
            "Pins the side of the source item it leaves from; missing = the side that faces the target.",
            ArrowSides.Cast<object>().ToArray()
        ),

        new MetricsField(
            "target_side",
            MetricsFieldKind.Optional,
            "string",
            null,
            "Pins the side of the target item it arrives at; missing = the side that faces the source.",
            ArrowSides.Cast<object>().ToArray()
        ),

        new MetricsField(
            "source",
            MetricsFieldKind.Cached,
            "string",
            null,
            "The id of the item it starts at: always the item that holds it."
        ),

        new MetricsField(
            "lines",
            MetricsFieldKind.Cached,
            "array",
            null,
            "The drawn path, one frame per straight segment. Computed again on every load."
        )
    ];

    /// <summary>
    /// One shared descriptor used by data_table, the three chart types, scoreboard and exporter;
    /// dropdown has its own query field with a different summary. It must stay above TypeFields:
    /// moved below it, this field would still be null when TypeFields and AxisCharts read it.
    /// </summary>
    private static readonly MetricsField Query = new(
        "query",
        MetricsFieldKind.Optional,
        "string",
        "",
        "The SQL it runs. $name in it is replaced by the value of the input or dropdown named name."
    );

    /// <summary>
    /// The two State fields appended to the bar, line and pie chart lists; like Query, it has to be
    /// initialised before TypeFields reads it.
    /// </summary>
    private static readonly MetricsField[] ResultSet =
    [
        new MetricsField(
            "result_set_index",
            MetricsFieldKind.State,
            "integer",
            null,
            "The result of a SQL Server batch the chart was made from."
        ),

        new MetricsField(
            "result_set_query",
            MetricsFieldKind.State,
            "string",
            null,
            "The batch that result belongs to."
        )
    ];

    /// <summary>
    ///     Every item type's own parts, after <see cref="Item" />: what each one keeps in board.json.
    /// </summary>
    public static readonly Dictionary<string, MetricsField[]> TypeFields =
        new()
        {
            ["data_table"] = [Label("untitled table"), Query],
            ["bar_chart"] = new[] { Label("untitled bar chart") }.Concat(AxisCharts()).ToArray(),
            ["line_chart"] = new[] { Label("untitled line chart") }.Concat(AxisCharts()).ToArray(),
            ["pie_chart"] =
            new MetricsField[] {
                Label("untitled pie chart"),
                Query,

                new MetricsField(
                    "x_axis",
                    MetricsFieldKind.Optional,
                    "string",
                    "",
                    "The column for the slice labels."
                ),

                new MetricsField(
                    "y_axis",
                    MetricsFieldKind.Optional,
                    "array",
                    new List<object>(),
                    "The column for the slice values, as a one-name array."
                ),

                new MetricsField(
                    "show_value_outside_chart",
                    MetricsFieldKind.Optional,
                    "boolean",
                    false,
                    "Values outside the slices."
                ),

                new MetricsField(
                    "calculate_the_percentage",
                    MetricsFieldKind.Optional,
                    "boolean",
                    false,
                    "Shows percentages instead of values."
                ),

                new MetricsField(
                    "color",
                    MetricsFieldKind.State,
                    "string",
                    null,
                    "The first slice's colour."
                ),

                new MetricsField(
                    "color_index",
                    MetricsFieldKind.State,
                    "integer",
                    null,
                    "The theme colour slot of color."
                )
            }.Concat(ResultSet).ToArray(),
            ["scoreboard"] =
            [
                Label("untitled scoreboard"),
                Query,

                new MetricsField(
                    "score",
                    MetricsFieldKind.Optional,
                    "string",
                    "",
                    "The column of the big number, read from the first row."
                ),

                new MetricsField(
                    "score_unit",
                    MetricsFieldKind.Optional,
                    "string",
                    "",
                    "Text after the score, such as $ or %."
                ),

                new MetricsField(
                    "score_num_use_thousand_separator",
                    MetricsFieldKind.Optional,
                    "boolean",
                    false,
                    "1,234 instead of 1234."
                ),

                new MetricsField(
                    "score_color",
                    MetricsFieldKind.Optional,
                    "string",
                    "",
                    "Hex colour of the score; empty = the theme's."
                ),

                new MetricsField(
                    "score_color_index",
                    MetricsFieldKind.State,
                    "integer",
                    null,
                    "The theme colour slot of score_color."
                ),

                new MetricsField(
                    "detail",
                    MetricsFieldKind.Optional,
                    "string",
                    "",
                    "The column of the small line under the score, from the first row."
                ),

                new MetricsField(
                    "detail_unit",
                    MetricsFieldKind.Optional,
                    "string",
                    "",
                    "Text after the detail."
                ),

                new MetricsField(
                    "detail_num_use_thousand_separator",
                    MetricsFieldKind.Optional,
                    "boolean",
                    false,
                    "1,234 instead of 1234."
                ),

                new MetricsField(
                    "detail_color",
                    MetricsFieldKind.Optional,
                    "string",
                    "",
                    "Hex colour of the detail; empty = the theme's."
                ),

                new MetricsField(
                    "detail_color_index",
                    MetricsFieldKind.State,
                    "integer",
                    null,
                    "The theme colour slot of detail_color."
                )
            ],
            ["input_field"] =
            [
                Label("untitled input"),

                new MetricsField(
                    "name",
                    MetricsFieldKind.Optional,
                    "string",
                    "input",
                    "Its variable: $name in the queries of the items it points to."
                ),

                new MetricsField(
                    "submit_type",
                    MetricsFieldKind.Optional,
                    "integer",
                    0,
                    "0 = sends its value when Return is pressed; 1 = when editing ends; 2 = adds its value to an event it receives and passes it on.",
                    new object[] { 0, 1, 2 }
                ),

                new MetricsField(
                    "refresh_rate",
                    MetricsFieldKind.Optional,
                    "integer",
                    3,
                    "Not used."
                ),

                new MetricsField(
                    "value",
                    MetricsFieldKind.State,
                    "string",
                    "",
                    "The text typed last."
                )
            ],
            ["button"] =
            [
                Label("Button"),

                new MetricsField("refresh_rate", MetricsFieldKind.Optional, "integer", 3, "Not used.")
            ],
            ["dropdown"] =
            [
                Label("untitled input"),

                new MetricsField(
                    "name",
                    MetricsFieldKind.Optional,
                    "string",
                    "input",
                    "Its variable: $name in the queries of the items it points to."
                ),

                new MetricsField(
                    "submit_type",
                    MetricsFieldKind.Optional,
                    "integer",
                    0,
                    "0 = sends its value when the choice changes; 2 = adds its value to an event it receives and passes it on.",
                    new object[] { 0, 2 }
                ),

                new MetricsField(
                    "options",
                    MetricsFieldKind.Optional,
                    "array",
                    new List<object>(),
                    "Fixed choices: [{\"title\": ..., \"value\": ...}]."
                ),

                new MetricsField(
                    "query",
                    MetricsFieldKind.Optional,
                    "string",
                    "",
                    "SQL whose rows add choices after the fixed ones."
                ),

                new MetricsField(
                    "title_key",
                    MetricsFieldKind.Optional,
                    "string",
                    "",
                    "The query column shown as a choice's title."
                ),

                new MetricsField(
                    "value_key",
                    MetricsFieldKind.Optional,
                    "string",
                    "",
                    "The query column used as a choice's value."
                ),

                new MetricsField(
                    "refresh_rate",
                    MetricsFieldKind.Optional,
                    "integer",
                    3,
                    "Seconds between runs of its query; -1 = on event; -2 = never.",
                    RefreshRates
                ),

                new MetricsField(
                    "value",
                    MetricsFieldKind.State,
                    "integer",
                    0,
                    "The index of the selected choice."
                ),

                new MetricsField(
                    "index_key",
                    MetricsFieldKind.State,
                    "integer",
                    0,
                    "The index of the selected choice."
                )
            ],
            ["connection"] =
            [
                Label("Connection"),

                new MetricsField(
                    "connection_id",
                    MetricsFieldKind.Optional,
                    "string",
                    "",
                    "The saved connection its targets run their queries on: an id from metrics_board_connections."
                ),

                new MetricsField(
                    "database",
                    MetricsFieldKind.Optional,
                    "string",
                    "",
                    "The database to use on that connection; empty = its default."
                ),

                new MetricsField(
                    "schema",
                    MetricsFieldKind.Optional,
                    "string",
                    "",
                    "The schema to use; empty = its default."
                ),

                new MetricsField("refresh_rate", MetricsFieldKind.Optional, "integer", 3, "Not used.")
            ],
            ["exporter"] =
            [
                Label("Exporter"),
                Query,

                new MetricsField(
                    "refresh_rate",
                    MetricsFieldKind.Optional,
                    "integer",
                    -1,
                    "-1 = exports when an arrow sends an event; -2 = only from its Export button.",
                    new object[] { -1, -2 }
                ),

                new MetricsField(
                    "folder_path",
                    MetricsFieldKind.Optional,
                    "string",
                    "%USERPROFILE%\\Downloads",
                    "Where files are written.",
                    null,
                    false
                ),

                new MetricsField(
                    "file_name_patterns",
                    MetricsFieldKind.Optional,
                    "array",
                    new List<object> { "metrics-", "year", "month", "day", "-", "hour", "minute", "second" },
                    "File name parts: year, month, day, hour, minute, second, or literal text."
                ),

                new MetricsField(
                    "format",
                    MetricsFieldKind.Optional,
                    "integer",
                    0,
                    "0 = CSV, 1 = JSON, 2 = SQL, 3 = Excel.",
                    new object[] { 0, 1, 2, 3 }
                ),

                new MetricsField(
                    "duplicate_policy",
                    MetricsFieldKind.Optional,
                    "integer",
                    1,
                    "When the file exists: 0 = overwrite, 1 = keep both.",
                    new object[] { 0, 1 }
                ),

                new MetricsField(
                    "include_header",
                    MetricsFieldKind.Optional,
                    "boolean",
                    true,
                    "CSV header row. Default from the export settings."
                ),

                new MetricsField(
                    "convert_null_to_empty",
                    MetricsFieldKind.Optional,
                    "boolean",
                    true,
                    "Writes NULL as empty. Default from the export settings."
                ),

                new MetricsField(
                    "convert_line_break_to_space",
                    MetricsFieldKind.Optional,
                    "boolean",
                    false,
                    "Default from the export settings."
                ),

                new MetricsField(
                    "swap",
                    MetricsFieldKind.Optional,
                    "string",
                    "\"",
                    "CSV quote character. Default from the export settings."
                ),

                new MetricsField(
                    "terminate",
                    MetricsFieldKind.Optional,
                    "string",
                    ",",
                    "CSV delimiter. Default from the export settings."
                ),

                new MetricsField(
                    "line_break",
                    MetricsFieldKind.Optional,
                    "integer",
                    0,
                    "CSV line break style. Default from the export settings."
                ),

                new MetricsField(
                    "decimal",
                    MetricsFieldKind.Optional,
                    "string",
                    ".",
                    "Decimal separator. Default from the export settings."
                ),

                new MetricsField(
                    "compress_sql",
                    MetricsFieldKind.Optional,
                    "boolean",
                    false,
                    "Gzips SQL files. Default from the export settings."
                ),

                new MetricsField(
                    "sql_table_name",
                    MetricsFieldKind.Optional,
                    "string",
                    "metrics_export",
                    "Table name in SQL inserts."
                )
            ],
            ["importer"] =
            [
                Label("Importer"),

                new MetricsField(
                    "refresh_rate",
                    MetricsFieldKind.Optional,
                    "integer",
                    -1,
                    "-1 = imports when an arrow sends an event; -2 = only from its Import button.",
                    new object[] { -1, -2 }
                ),

                new MetricsField(
                    "format",
                    MetricsFieldKind.Optional,
                    "string",
                    "csv",
                    "The file's format.",
                    new object[] { "csv", "sql", "json" }
                ),

                new MetricsField(
                    "file_path",
                    MetricsFieldKind.Optional,
                    "string",
                    "",
                    "The file to import.",
                    null,
                    false
                ),

                new MetricsField(
                    "target_table_name",
                    MetricsFieldKind.Optional,
                    "string",
                    "",
                    "The table rows go into."
                ),

                new MetricsField(
                    "target_table_schema",
                    MetricsFieldKind.Optional,
                    "string",
                    "",
                    "That table's schema."
                ),

                new MetricsField(
                    "create_table",
                    MetricsFieldKind.Optional,
                    "boolean",
                    false,
                    "Creates the table first."
                ),

                new MetricsField(
                    "first_line_is_header",
                    MetricsFieldKind.Optional,
                    "boolean",
                    true,
                    "CSV: the first line names the columns."
                ),

                new MetricsField(
                    "matching_strategy",
                    MetricsFieldKind.Optional,
                    "integer",
                    0,
                    "How file columns match table columns (an index of the popup's choices)."
                ),

                new MetricsField(
                    "delimiter",
                    MetricsFieldKind.Optional,
                    "string",
                    ",",
                    "CSV delimiter. Default from the import settings."
                ),

                new MetricsField(
                    "quote",
                    MetricsFieldKind.Optional,
                    "string",
                    "\"",
                    "CSV quote character. Default from the import settings."
                ),

                new MetricsField(
                    "encoding",
                    MetricsFieldKind.Optional,
                    "string",
                    "utf8",
                    "The file's text encoding."
                ),

                new MetricsField(
                    "duplicate_policy",
                    MetricsFieldKind.Optional,
                    "integer",
                    0,
                    "On a duplicate key: 0 = stop, 1 = replace, 2 = update.",
                    new object[] { 0, 1, 2 }
                ),

                new MetricsField(
                    "column_mapping",
                    MetricsFieldKind.Optional,
                    "object",
                    new Dictionary<string, object>(),
                    "{\"<file column index>\": \"<table column>\"}."
                )
            ]
        };

    /// <summary>
    /// The null check comes first because a Dictionary throws on a null key. Known means a
    /// TypeFields key, and those keys are the same eleven names as Types.
    /// </summary>
    public static bool IsKnownType(string type) => type != null && TypeFields.ContainsKey(type);

    /// <summary>One item type's fields: its own, after the ones every item has.</summary>
    public static List<MetricsField> Fields(string type)
    {
        // A type absent from TypeFields adds nothing, so the result is just Item; a null type
        // would throw from TryGetValue.
        MetricsField[] own = TypeFields.TryGetValue(type, out MetricsField[] fields) ? fields : [];
        // Keys of the type's own fields, used to drop the Item fields they replace.
        HashSet<string> ownKeys = new(own.Select(field => field.Key));
        // A type's own field replaces Item's field of the same key, and the kept Item fields come
        // first. For exporter this gives id, type, position, connections, event_type,
        // pause_refresh, then label, query and its own refresh_rate (default -1, values -1 and -2)
        // in place of Item's.
        return Item.Where(field => !ownKeys.Contains(field.Key)).Concat(own).ToList();
    }

    /// <summary>
    /// Per type: the summary, default size, minimum size, maximum height and whether arrows may
    /// start from the item. TypesMarkdown prints these as the guide's type table, and
    /// AgentJSONSchema reads StartsArrows to decide whether an item schema offers connections.
    /// </summary>
    public static readonly Dictionary<string, MetricsTypeInfo> TypeInfo =
        new()
        {
            ["data_table"] = new MetricsTypeInfo("Shows its query's rows.", (12, 8), (12, 6), 0, false),
            ["bar_chart"] = new MetricsTypeInfo("Bar chart of its query's rows.", (12, 8), (12, 6), 0, false),
            ["line_chart"] = new MetricsTypeInfo("Line chart of its query's rows.", (12, 8), (12, 6), 0, false),
            ["pie_chart"] = new MetricsTypeInfo("Pie chart of its query's rows.", (12, 8), (12, 6), 0, false),
            ["scoreboard"] = new MetricsTypeInfo("One big number, and a detail line, from the first row of its query.", (8, 4), (8, 4), 0, false),
            ["input_field"] = new MetricsTypeInfo("A text field whose value is sent as $name along its arrows.", (8, 3), (4, 3), 0, true),
            ["button"] = new MetricsTypeInfo("Sends an event along its arrows when clicked.", (8, 2), (7, 2), 0, true),
            ["dropdown"] = new MetricsTypeInfo("A popup whose chosen value is sent as $name along its arrows.", (8, 2), (8, 2), 0, true),

            ["connection"] = new MetricsTypeInfo(
                "Picks a saved connection and database: the items it points to run their queries there.",
                (9, 4),
                (8, 4),
                4,
                true
            ),

            ["exporter"] = new MetricsTypeInfo("Writes its query's rows to a file.", (15, 5), (12, 5), 5, false),
            ["importer"] = new MetricsTypeInfo("Imports a file into a table.", (15, 5), (12, 5), 5, false)
        };

    /// <summary>
    /// Every key an item of this type may hold, Item's keys included; an unknown type yields only
    /// Item's keys.
    /// </summary>
    public static HashSet<string> KnownKeys(string type)
    {
        // Fields has already removed the Item fields the type replaces, so each key appears once.
        return new HashSet<string>(Fields(type).Select(field => field.Key));
    }

    /// <summary>
    /// Each get builds a new set, so a caller may change the set it receives without touching later
    /// results.
    /// </summary>
    public static HashSet<string> KnownBoardKeys => new(Board.Select(@field => @field.Key));

    /// <summary>
    /// Built anew on every get as well, from all five arrow descriptors including the cached source
    /// and lines.
    /// </summary>
    public static HashSet<string> KnownArrowKeys => new(Arrow.Select(@field => @field.Key));

    /// <summary>The board read back as whole numbers: booleans, text and fractions are not counted.</summary>
    public static int? IntValue(object value)
    {
        // Reads a JSON value as a whole number, or null when it is not one.
        switch (value)
        {
            // Checked first so that true and false never read as numbers.
            case bool:
                return null;
            case int number:
                return number;
            case long number:
                // Whole longs are narrowed to int.
                return (int)number;
            // A double counts only when it has no fraction: 3.0 gives 3, while 3.5 gives null.
            case double number when number == System.Math.Round(number):
                return (int)number;
            // The same rule for decimals: 2.00m gives 2, 2.5m gives null.
            case decimal number when number == decimal.Truncate(number):
                return (int)number;
            // Text is parsed with the invariant culture and integer style, which allows
            // surrounding spaces and a leading sign, so "-1" gives -1 while "3.0" and "1,000" give
            // null.
            case string text when int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int parsed):
                return parsed;
        }

        // Every other value, such as null, a float or a list, gives null.
        return null;
    }

    /// <summary>Like <see cref="IntValue" />, but fractions such as 0.5 and 42.5 are numbers too.</summary>
    public static double? NumberValue(object value)
    {
        // Unlike IntValue, this accepts float and never parses text, so the string "0.5" gives
        // null while the double 0.5 gives 0.5.
        switch (value)
        {
            // Booleans are excluded first here too.
            case bool:
                return null;
            case int number:
                return number;
            case long number:
                return number;
            case double number:
                return number;
            case float number:
                return number;
            case decimal number:
                // Decimals convert to double, which may lose precision beyond about 15 significant
                // digits.
                return (double)number;
        }

        // Null, text and every other type give null.
        return null;
    }

    /// <summary>
    ///     The schema as a JSON Schema (draft 2020-12): for a client that checks the file, or shows agents the
    ///     shape. It says the same as <see cref="TypeFields" /> and <see cref="AgentGuide()" />, in another
    ///     format.
    /// </summary>
    public static Dictionary<string, object> AgentJSONSchema()
    {
        // Position schema: x and y start at 0, w and h at 1, all four keys are required and no
        // others are allowed. The one dictionary is put into every item schema.
        Dictionary<string, object> position = new()
        {
            ["type"] = "object",

            ["description"] = $"Grid cells ({GridSize} points each) from the board's top-left corner. " +
                              "Missing: placed automatically.",

            ["properties"] = new Dictionary<string, object>
            {
                ["x"] = new Dictionary<string, object> { ["type"] = "integer", ["minimum"] = 0 },
                ["y"] = new Dictionary<string, object> { ["type"] = "integer", ["minimum"] = 0 },
                ["w"] = new Dictionary<string, object> { ["type"] = "integer", ["minimum"] = 1 },
                ["h"] = new Dictionary<string, object> { ["type"] = "integer", ["minimum"] = 1 }
            },

            ["required"] = new List<object> { "x", "y", "w", "h" },
            ["additionalProperties"] = false
        };

        // The arrow schema's required list comes from the Required kinds in Arrow, which among the
        // five arrow fields is only target.
        Dictionary<string, object> arrow = new()
        {
            ["type"] = "object",
            ["properties"] = Properties(Arrow),
            ["required"] = Arrow.Where(field => field.Kind == MetricsFieldKind.Required).Select(field => field.Key).Cast<object>().ToList(),
            ["additionalProperties"] = false
        };

        // One schema per name in Types, in that order, each built from the merged list that Fields
        // returns.
        List<object> itemSchemas = Types.Select(type =>
        {
            // type is left out here because it is replaced by a constant just below.
            Dictionary<string, object> properties = Properties(Fields(type).Where(field => field.Key != "type"));

            // A const of the type name lets the oneOf below match each item to exactly one branch.
            properties["type"] = new Dictionary<string, object> { ["const"] = type };
            // Replaces the plain object descriptor from Item with the detailed position schema.
            properties["position"] = position;

            // Only types whose TypeInfo says they start arrows get a connections array whose
            // entries follow the arrow schema.
            if (TypeInfo.TryGetValue(type, out MetricsTypeInfo info) && info.StartsArrows)
            {
                properties["connections"] = new Dictionary<string, object>
                {
                    ["type"] = "array",
                    ["description"] = "Arrows that start at this item.",
                    ["items"] = arrow
                };
            }
            else
            {
                // Other types lose connections entirely, so with additionalProperties false a
                // connections key makes such an item invalid; removing an absent key does nothing.
                properties.Remove("connections");
            }

            // Cast to object so Select produces the List<object> that oneOf expects.
            return (object)new Dictionary<string, object>
            {
                // A type missing from TypeInfo would get an empty description and, above, no
                // connections.
                ["title"] = type,
                ["description"] = TypeInfo.TryGetValue(type, out MetricsTypeInfo typeInfo) ? typeInfo.Summary : "",
                ["type"] = "object",
                ["properties"] = properties,
                ["required"] = new List<object> { "id", "type" },
                ["additionalProperties"] = false
            };
        }).ToList();

        // Board settings without objects, since the root's items array carries the items instead.
        Dictionary<string, object> settings = new()
        {
            ["type"] = "object",
            ["properties"] = Properties(Board.Where(field => field.Key != "objects")),
            ["additionalProperties"] = false
        };

        // The root allows only settings and items, and each entry of items must match one of the
        // type branches.
        return new Dictionary<string, object>
        {
            ["$schema"] = "https://json-schema.org/draft/2020-12/schema",
            ["title"] = "MelsaVel metrics board",
            ["type"] = "object",
            ["properties"] = new Dictionary<string, object>
            {
                ["settings"] = settings,
                ["items"] = new Dictionary<string, object> { ["type"] = "array", ["items"] = new Dictionary<string, object> { ["oneOf"] = itemSchemas } }
            },
            ["additionalProperties"] = false
        };
    }

    /// <summary>
    /// Turns descriptors into JSON Schema properties keyed by field key; a later field with the
    /// same key overwrites an earlier one.
    /// </summary>
    private static Dictionary<string, object> Properties(IEnumerable<MetricsField> fields)
    {
        Dictionary<string, object> properties = new();

        foreach (MetricsField field in fields)
        {
            // Fields not meant for agents stay out of the schema, which together with
            // additionalProperties false rejects them in a checked file.
            if (!field.IsAgentField)
            {
                continue;
            }

            // The descriptor's JSON type name and summary go straight into the property.
            Dictionary<string, object> description = new() { ["type"] = field.Type, ["description"] = field.Summary };

            if (field.Values != null)
            {
                // A value list becomes enum, such as [-1, -2] for an exporter's refresh_rate.
                description["enum"] = field.Values.ToList();
            }

            // Only null defaults are left out, so "", false and 0 still appear as defaults.
            if (field.DefaultValue != null)
            {
                description["default"] = field.DefaultValue;
            }

            properties[field.Key] = description;
        }

        return properties;
    }

    /// <summary>
    /// The guide is read on first use and then reused; Lazy's default mode runs the loader at most
    /// once even across threads.
    /// </summary>
    private static readonly System.Lazy<string> GuideTemplate = new(LoadGuideTemplate);

    /// <summary>
    /// Returns the embedded guide text, or "" when it cannot be found or read.
    /// </summary>
    private static string LoadGuideTemplate()
    {
        try
        {
            // The resource is looked up in the assembly that holds this class.
            System.Reflection.Assembly assembly = typeof(MetricsBoardSchema).Assembly;

            // Resource names change when the file moves, so find it by its own name
            string? name = assembly.GetManifestResourceNames().FirstOrDefault(resource => resource.EndsWith(".MetricsBoardGuide.md", System.StringComparison.Ordinal));

            // No matching resource gives an empty template.
            if (name == null)
            {
                return "";
            }

            using System.IO.Stream? stream = assembly.GetManifestResourceStream(name);
            using System.IO.StreamReader? reader = stream == null ? null : new System.IO.StreamReader(stream);

            // A null stream leaves reader null, which also gives "".
            return reader?.ReadToEnd() ?? "";
        }
        catch (System.Exception)
        {
            // Any error while reading gives "" too, so the guide is empty rather than an exception
            // reaching the caller.
            return "";
        }
    }

    /// <summary>The guide shown to agents: the embedded guide, with the type and field tables filled from this file.</summary>
    public static string AgentGuide()
    {
        // Uses the cached embedded template, so an absent resource makes this return "".
        return AgentGuide(GuideTemplate.Value);
    }

    /// <summary>
    /// Fills a given template, which must not be null because its Length is read.
    /// </summary>
    public static string AgentGuide(string template)
    {
        // An empty template gives "" without building the tables.
        if (template.Length == 0)
        {
            return "";
        }

        // Replace swaps every occurrence of each placeholder, and a template without them comes
        // back unchanged; the tables are rebuilt on each call.
        return template.Replace("{{TYPES}}", TypesMarkdown()).Replace("{{FIELDS}}", FieldsMarkdown());
    }

    /// <summary>
    /// Builds the markdown type table, one row per name in Types, in that order.
    /// </summary>
    private static string TypesMarkdown()
    {
        List<string> lines = new()
        {
            "| Type | What it is | Size (w x h) | Min size | Starts arrows |",
            "|---|---|---|---|---|"
        };

        foreach (string type in Types)
        {
            // Types without a TypeInfo entry get no row.
            if (!TypeInfo.TryGetValue(type, out MetricsTypeInfo info))
            {
                continue;
            }

            // A MaxHeight of 5 appends ", h at most 5" to the minimum size; 0 or less appends
            // nothing.
            string fixedHeight = info.MaxHeight > 0 ? $", h at most {info.MaxHeight}" : "";

            // Each row shows the name in backticks, the summary, the default size, the minimum
            // size with any height limit, and yes or no for arrows.
            lines.Add($"| `{type}` | {info.Summary} | {info.Size.Width} x {info.Size.Height} | {info.MinSize.Width} x {info.MinSize.Height}{fixedHeight} | {(info.StartsArrows ? "yes" : "no")} |");
        }

        // Rows are joined with newlines and there is no trailing newline.
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Builds the field sections: every item, arrows, one section per type, then board settings.
    /// </summary>
    private static string FieldsMarkdown()
    {
        // type is left out of the common table since every type section already names it; arrows
        // get their own section.
        List<string> sections = new()
        {
            "### Every item\n\n" + FieldTable(Item.Where(field => field.Key != "type").ToList()),
            "### Arrows (in `connections`)\n\n" + FieldTable(Arrow.ToList())
        };

        foreach (string type in Types)
        {
            // Lists only the type's own TypeFields, not the merged Fields list, so a replacing
            // field such as an input's refresh_rate appears both here and in the every-item table.
            sections.Add($"### `{type}`\n\n" + FieldTable(TypeFields.TryGetValue(type, out MetricsField[] fields) ? fields.ToList() : []));
        }

        // objects is left out because the item sections already describe what it holds.
        sections.Add("### Board settings\n\n" + FieldTable(Board.Where(field => field.Key != "objects").ToList()));

        // Sections are separated by a blank line.
        return string.Join("\n\n", sections);
    }

    /// <summary>
    /// Builds one markdown table of a field list: agent fields become rows and the others go into a
    /// closing "Leave alone" sentence.
    /// </summary>
    private static string FieldTable(List<MetricsField> fields)
    {
        List<MetricsField> settable = fields.Where(field => field.IsAgentField).ToList();

        List<string> rows = new() { "| Field | Type | Default | Meaning |", "|---|---|---|---|" };

        foreach (MetricsField field in settable)
        {
            // Required fields show "required" instead of a default; other defaults go through
            // MarkdownValue.
            string fallback = field.Kind == MetricsFieldKind.Required ? "required" : MarkdownValue(field.DefaultValue);
            string meaning = field.Summary;

            if (field.Values != null)
            {
                // Appends the allowed values; an exporter's duplicate_policy reads "When the file
                // exists: 0 = overwrite, 1 = keep both. One of: `0`, `1`."
                meaning += " One of: " + string.Join(", ", field.Values.Select(MarkdownValue)) + ".";
            }

            rows.Add($"| `{field.Key}` | {field.Type} | {fallback} | {meaning} |");
        }

        // The split is by key, so a non-agent field sharing a key with an agent field is dropped
        // rather than listed.
        HashSet<string> settableKeys = new(settable.Select(field => field.Key));
        // The fields that are not agent fields, kept in their original order.
        List<MetricsField> plumbing = fields.Where(field => !settableKeys.Contains(field.Key)).ToList();

        // With no such fields the table ends after its last row.
        if (plumbing.Count > 0)
        {
            IEnumerable<string> names = plumbing.Select(field =>
            {
                // Fields an agent may write are tagged with their kind; the rest are tagged "set
                // by the user".
                string who = field.AgentWritable ? KindName(field.Kind) : "set by the user";

                return $"`{field.Key}` ({who})";
            });

            rows.Add("");
            // An empty row first ends the table, then the sentence lists each field as `key`
            // (who).
            rows.Add("Leave alone: " + string.Join(", ", names) + ".");
        }

        return string.Join("\n", rows);
    }

    /// <summary>
    /// Any kind other than Required, Optional or Cached is named "state".
    /// </summary>
    private static string KindName(MetricsFieldKind kind)
    {
        return kind switch
        {
            MetricsFieldKind.Required => "required",
            MetricsFieldKind.Optional => "optional",
            MetricsFieldKind.Cached => "cached",
            _ => "state"
        };
    }

    /// <summary>
    /// Formats a default or allowed value for the guide: null gives "-", the empty string gives ""
    /// in quote marks, and text is put in backticks as it is.
    /// </summary>
    private static string MarkdownValue(object value)
    {
        // Other values go through Newtonsoft's JSON, so 3 gives `3`, true gives `true` and an
        // empty list gives `[]`.
        return value switch
        {
            null => "-",
            string { Length: 0 } => "\"\"",
            string text => $"`{text}`",
            _ => $"`{Newtonsoft.Json.JsonConvert.SerializeObject(value)}`"
        };
    }

    /// <summary>
    /// An extension usable on any object: compact JSON by default, or indented when asked, for
    /// example to print the result of AgentJSONSchema.
    /// </summary>
    public static string Json(this object value, bool indented = false)
    {
        return Newtonsoft.Json.JsonConvert.SerializeObject(value, indented ? Newtonsoft.Json.Formatting.Indented : Newtonsoft.Json.Formatting.None);
    }
}
