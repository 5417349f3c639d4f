/*
 * Wraps a raw widget dictionary so a view can bind to it. The constructor makes sure the
 * dictionary has a usable id, then copies id, label and type into properties. ToCreateData turns
 * the type back into a fresh dictionary of default settings. Label and IsSelected raise
 * PropertyChanged when set, so a bound list can show renames and selection changes; ID and Type
 * raise nothing. The dictionary passed in stays reachable through Raw, so any entry the
 * constructor adds is also seen by the caller.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using MelsaVel.Source.Chart;

namespace MelsaVel.Source.Windows.Metrics.Models;

public class MetricsObject : INotifyPropertyChanged
{
    private string label = "";
    private bool isSelected = false;
    /// <summary>
    /// Holds the very dictionary given to the constructor, not a copy, including any id the
    /// constructor added.
    /// </summary>
    public readonly Dictionary<string, object> Raw;
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Public, so callers can raise a change notice by name, for example for ID or Type, whose
    /// setters raise none.
    /// </summary>
    public void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Always reads false and discards every assigned value without raising PropertyChanged, so
    /// bindings that set it have no effect.
    /// </summary>
    public bool IsExpanded
    {
        get => false;
        set { }
    }

    public bool IsSelected
    {
        get => isSelected;
        // Raises PropertyChanged on every assignment, even when the value is unchanged; Label
        // behaves the same way.
        set
        {
            isSelected = value;
            OnPropertyChanged(nameof(IsSelected));
        }
    }
    public string ID { get; set; }
    public string Label
    {
        get => label;
        set
        {
            label = value;
            OnPropertyChanged(nameof(Label));
        }
    }
    public string Type { get; set; }

    /// <summary>
    /// Changes the dictionary passed in before keeping it: a missing id is added and a blank one is
    /// replaced with a lowercase GUID, so {"label": "Sales"} gains an "id" entry that the caller
    /// also sees.
    /// </summary>
    public MetricsObject(Dictionary<string, object> raw)
    {
        if (!raw.ContainsKey("id")) raw.Add("id", Guid.NewGuid().ToString().ToLower());
        else if (string.IsNullOrWhiteSpace($"{raw["id"]}")) raw["id"] = Guid.NewGuid().ToString().ToLower();
        Raw = raw;
        // The casts require string values; an id, label or type stored as another type, such as a
        // number, throws InvalidCastException here.
        ID = raw.ContainsKey("id") ? (string)raw["id"] : Guid.NewGuid().ToString().ToLower();
        Label = raw.ContainsKey("label") ? (string)raw["label"] : "";
        Type = raw.ContainsKey("type") ? (string)raw["type"] : "";
    }

    /// <summary>
    /// Builds the default data bundle for a new widget of this type,
    /// or an empty one when the type is unknown.
    /// </summary>
    public Dictionary<string, object> ToCreateData()
    {
        // Reads the current ID, Label and Type properties rather than Raw, so later edits to those
        // properties show in the result; each call builds new dictionaries and lists.
        if (string.IsNullOrWhiteSpace(Type))
            return [];

        // Type strings are matched exactly and case-sensitively; "Bar_Chart" falls through to
        // default and yields an empty dictionary, just like a blank type.
        switch (Type)
        {
            case "input_field":
                return new()
                {
                    {"id", ID },
                    {"label", Label },
                    {"type", Type },
                    { "submit_type", 0 },
                    { "pause_refresh", false },
                    { "event_type", "none" },
                    { "refresh_rate", 3 },
                    { "name", "input" },
                    { "value", "" }
                };
            // The three chart types share one bundle, with y_axis starting as an empty list of
            // strings and x_axis as an empty string.
            case "bar_chart":
            case "pie_chart":
            case "line_chart":
                return new()
                {
                    {"id", ID },
                    {"label", Label },
                    {"type", Type },
                    {"query", "" },
                    { "y_axis", new List<string>() },
                    { "event_type", "tick" },
                    { "pause_refresh", false },
                    { "x_axis", ""},
                    { "refresh_rate", 3 }
                };
            case "data_table":
                return new()
                {
                    {"id", ID },
                    {"label", Label },
                    {"type", Type },
                    {"query", "" },
                    { "event_type", "tick" },
                    { "pause_refresh", false },
                    { "refresh_rate", 3 }
                };
            case "scoreboard":
                return new()
                {
                    {"id", ID },
                    {"label", Label },
                    {"type", Type },
                    {"query", "" },
                    { "event_type", "tick" },
                    { "pause_refresh", false },
                    { "refresh_rate", 3 },
                    { "score_unit", "" },
                    { "score", "" },
                    { "score_num_use_thousand_separator", false },
                    { "detail_unit", "" },
                    { "detail", "" },
                    { "detail_num_use_thousand_separator", false }
                };
            // Starts with three sample options, each a title and value pair, and with empty
            // title_key and value_key.
            case "dropdown":
                return new()
                {
                    {"id", ID },
                    {"label", Label },
                    { "name", "input" },
                    { "value", 0 },
                    {"type", Type },
                    {"submit_type", 0},
                    {"query", "" },
                    { "event_type", "tick" },
                    { "pause_refresh", false },
                    { "refresh_rate", 3 },
                    {"options", new List<object>{
                        new Dictionary<string, object>() { {"title", "item 1" }, { "value", "1" } },
                        new Dictionary<string, object>() { {"title", "item 2" }, { "value", "2" } },
                        new Dictionary<string, object>() { {"title", "item 3" }, { "value", "3" } }
                    }},
                    { "title_key", "" },
                    { "value_key", "" }
                };
            case "button":
                // Only button, connection, exporter and importer replace a blank label with a
                // default name; the other types keep the empty label.
                return new()
                {
                    {"id", ID },
                    {"label", string.IsNullOrWhiteSpace(Label) ? "Button" : Label },
                    {"type", Type },
                    { "event_type", "none" },
                    { "pause_refresh", false },
                    { "refresh_rate", 3 }
                };
            case "connection":
                return new()
                {
                    {"id", ID },
                    {"label", string.IsNullOrWhiteSpace(Label) ? "Connection" : Label },
                    {"type", Type },
                    { "event_type", "none" },
                    { "pause_refresh", false },
                    { "refresh_rate", 3 },
                    { "connection_id", "" },
                    { "database", "" },
                    { "schema", "" }
                };
            // Exporter and importer use event_type "event" with refresh_rate -1, unlike the types
            // that default to 3. The exporter's folder_path is the Downloads folder inside the
            // current user's profile, resolved on each call.
            case "exporter":
                return new()
                {
                    {"id", ID },
                    {"label", string.IsNullOrWhiteSpace(Label) ? "Exporter" : Label },
                    {"type", Type },
                    {"query", "" },
                    { "event_type", "event" },
                    { "pause_refresh", false },
                    { "refresh_rate", -1 },
                    { "format", 0 },
                    { "duplicate_policy", 1 },
                    { "folder_path", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads") },
                    {"file_name_patterns",
                        new List<object>
                        {
                            "metrics",
                            "-",
                            "year",
                            "month",
                            "day",
                            "-",
                            "hour",
                            "minute",
                            "second"
                        }
                    },
                    { "convert_null_to_empty", true },
                    { "convert_line_break_to_space", false },
                    { "include_header", true },
                    { "terminate", "," },
                    { "swap", "" },
                    { "line_break", 0 },
                    { "decimal", "." },
                    { "sql_table_name", "metrics_export" },
                    { "compress_sql", false }
                };
            // column_mapping starts as a new empty dictionary on each call, and format is the
            // string "csv", whereas the exporter's format is the integer 0.
            case "importer":
                return new()
                {
                    {"id", ID },
                    {"label", string.IsNullOrWhiteSpace(Label) ? "Importer" : Label },
                    {"type", Type },
                    { "event_type", "event" },
                    { "pause_refresh", false },
                    { "refresh_rate", -1 },
                    { "file_path", "" },
                    { "format", "csv" },
                    { "first_line_is_header", true },
                    { "create_table", false },
                    { "delimiter", "," },
                    { "quote", "\"" },
                    { "encoding", "utf8" },
                    { "target_table_schema", "" },
                    { "target_table_name", "" },
                    { "matching_strategy", 0 },
                    { "duplicate_policy", 0 },
                    { "column_mapping", new Dictionary<string, object>() }
                };
            default:
                return [];
        }
    }
}
