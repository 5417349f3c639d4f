/*
 * Turns Elasticsearch JSON responses into tabular query results from one of three sources: search
 * hits, positional SQL row arrays, or plain JSON objects. For search hits and objects, it gathers
 * column names across every object, with metadata keys first and the rest in ordinal order. Each
 * column's type is inferred from the values it holds, falling back to the field mapping. Rows are
 * built as dictionaries that share the result's column list. Column lists can be renumbered,
 * merged with newly seen columns, and rebound onto existing rows so that several results share one
 * column set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Drivers.ElasticSearch;

/// <summary>
/// The factories here set Status to 0 with message "Ok" for success, and to 1 with the exception's
/// message for failure.
/// </summary>
public sealed class ESQueryResult : QueryResultInterface
{
    public string Message { get; internal set; } = "";

    public int Status { get; internal set; }

    /// <summary>
    /// Search results store the total hit count reported by the server here, which can exceed the
    /// rows returned; SQL results store the row count, and FromObjects leaves it at 0.
    /// </summary>
    public int RecordsAffected { get; internal set; }

    internal bool IsWriteConfirmed { get; set; }

    public List<RowInterface> Rows { get; set; } = new List<RowInterface>();

    public List<ColumnInterface> Columns { get; internal set; } = new List<ColumnInterface>();

    public long StartTime { get; set; } = 0;
    public long EndTime { get; set; } = 0;

    /// <summary>
    /// The duration is clamped at zero, so StartTime 1000 and EndTime 1250 give "250 ms", and a
    /// StartTime later than EndTime gives "0 ms".
    /// </summary>
    public string EstimateTime()
    {
        var duration = Math.Max(EndTime - StartTime, 0);
        return duration.ToString(CultureInfo.InvariantCulture) + " ms";
    }

    /// <summary>
    /// EndTime is stamped when the result is created; builders that do more work afterwards
    /// overwrite it when they finish.
    /// </summary>
    internal static ESQueryResult Success(long startTime) => new()
    {
        Status = 0,
        Message = "Ok",
        StartTime = startTime,
        EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds()
    };

    internal static ESQueryResult Failure(long startTime, Exception error) => new()
    {
        Status = 1,
        Message = error.Message,
        StartTime = startTime,
        EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds()
    };

    internal static ESQueryResult FromObjects(
        IEnumerable<JsonObject> objects,
        string schema = "",
        string table = "",
        IReadOnlyDictionary<string, ESFieldMapping>? mappings = null,
        long? startTime = null)
    {
        // Without a caller-supplied start time, timing starts here, so only the building work is
        // measured.
        var startedAt = startTime ?? DateTimeOffset.Now.ToUnixTimeMilliseconds();
        var result = Success(startedAt);
        // The input is materialized once because it is enumerated twice, once for column names and
        // once for rows.
        var values = objects.ToList();
        var names = OrderedColumnNames(values);
        result.Columns = BuildColumns(names, values, schema, table, mappings);
        // Each row gets its own ordinally keyed dictionary, but the values are the same JsonNode
        // instances as in the input objects. Keys missing from an object are simply absent from
        // that row.
        result.Rows = values.Select(value => (RowInterface)new ESQueryResultRow(
            result.Columns,
            value.ToDictionary(
                pair => pair.Key,
                pair => pair.Value,
                StringComparer.Ordinal))).ToList();
        result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        return result;
    }

    internal static ESQueryResult FromSearch(
        JsonObject response,
        string schema,
        string table,
        IReadOnlyDictionary<string, ESFieldMapping> mappings,
        long startTime)
    {
        // A response without a hits.hits array is rejected as invalid JSON before any row is
        // built.
        if (response["hits"] is not JsonObject hits || hits["hits"] is not JsonArray rawHits)
            throw new ESHttpException(ESHttpErrorKind.InvalidJson, "Elasticsearch returned invalid JSON");

        var sourceObjects = new List<JsonObject>();
        foreach (var item in rawHits)
        {
            if (item is not JsonObject hit)
                throw new ESHttpException(ESHttpErrorKind.InvalidJson, "Elasticsearch returned invalid JSON");

            JsonObject sourceValue;
            // A non-empty _source is deep-cloned so the metadata written below does not modify the
            // response. An empty or missing _source falls back to copying the hit's fields
            // section.
            if (hit["_source"] is JsonObject source && source.Count > 0)
            {
                sourceValue = (JsonObject)source.DeepClone();
            }
            else
            {
                sourceValue = new JsonObject();
                if (hit["fields"] is JsonObject fields)
                {
                    foreach (var pair in fields)
                    {
                        // _routing is skipped here because it is written separately below from
                        // RoutingValue.
                        if (pair.Key == "_routing") continue;
                        sourceValue[pair.Key] = pair.Value?.DeepClone();
                    }
                }
            }

            // The metadata keys overwrite any same-named source keys. Missing metadata still
            // creates a key with a null value, so these names always become columns.
            sourceValue["_id"] = hit["_id"]?.DeepClone();
            sourceValue["_index"] = hit["_index"]?.DeepClone();
            sourceValue["_score"] = hit["_score"]?.DeepClone();
            var routing = RoutingValue(hit);
            sourceValue["_routing"] = routing?.DeepClone();
            sourceObjects.Add(sourceValue);
        }

        var names = OrderedColumnNames(sourceObjects);
        var columns = BuildColumns(names, sourceObjects, schema, table, mappings);
        var rows = new List<RowInterface>();
        // This second pass relies on sourceObjects lining up index by index with rawHits. The cast
        // cannot fail because the first loop already rejected non-object hits.
        for (var index = 0; index < rawHits.Count; index++)
        {
            var hit = (JsonObject)rawHits[index]!;
            var source = sourceObjects[index];
            rows.Add(new ESQueryResultRow(
                columns,
                source.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal),
                StringValue(hit["_id"]),
                StringValue(hit["_index"]) ?? table,
                StringValue(RoutingValue(hit)),
                LongValue(hit["_seq_no"]),
                LongValue(hit["_primary_term"])));
        }

        // The total comes from hits.total; if it cannot be read, the number of returned hits is
        // used.
        var total = TotalHits(hits, rawHits.Count);
        return new ESQueryResult
        {
            Status = 0,
            Message = "Ok",
            RecordsAffected = total,
            Rows = rows,
            Columns = columns,
            StartTime = startTime,
            EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds()
        };
    }

    internal static ESQueryResult FromSql(
        JsonArray rows,
        IReadOnlyList<ESColumnData> columns,
        long startTime)
    {
        var result = Success(startTime);
        result.Columns = columns.Cast<ColumnInterface>().ToList();
        foreach (var item in rows)
        {
            // SQL rows are positional, so every row must be an array with exactly one value per
            // column, or the whole response is rejected.
            if (item is not JsonArray values || values.Count != columns.Count)
                throw new ESHttpException(ESHttpErrorKind.InvalidJson, "Elasticsearch returned invalid JSON");

            result.Rows.Add(new ESQueryResultRow(result.Columns, values));
        }

        result.RecordsAffected = result.Rows.Count;
        result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        return result;
    }

    /// <summary>
    /// Each column is rebuilt as ESColumnData with its index set to its list position. Mapping kind
    /// and sort field are kept only when the input is already ESColumnData.
    /// </summary>
    internal static List<ColumnInterface> NormalizeColumns(IReadOnlyList<ColumnInterface> columns) =>
        columns.Select((column, index) => NormalizeColumn(column, index)).ToList();

    /// <summary>
    /// New names are appended in place and numbered after the existing columns. For example,
    /// canonical [_id, a] merged with [a, b, b] gains only b, at index 2. Repeats within the
    /// discovered list are also skipped because seen grows as columns are added.
    /// </summary>
    internal static void MergeColumns(List<ColumnInterface> canonical, IReadOnlyList<ColumnInterface> discovered)
    {
        var seen = new HashSet<string>(canonical.Select(column => column.Name), StringComparer.Ordinal);
        foreach (var column in discovered)
        {
            if (!seen.Add(column.Name)) continue;
            canonical.Add(NormalizeColumn(column, canonical.Count));
        }
    }

    /// <summary>
    /// Only ESQueryResultRow rows are rebound to the new column list; any other row is kept
    /// unchanged. Columns is replaced with a copy of the list passed in.
    /// </summary>
    internal void RebindColumns(IReadOnlyList<ColumnInterface> columns)
    {
        var canonical = columns.ToList();
        Rows = Rows.Select(row => row is ESQueryResultRow esRow
            ? (RowInterface)esRow.Rebind(canonical)
            : row).ToList();
        Columns = canonical;
    }

    private static ColumnInterface NormalizeColumn(ColumnInterface column, int index)
    {
        var esColumn = column as ESColumnData;
        return new ESColumnData(
            column.Name,
            index,
            column.Type,
            column.Org_Schema,
            column.Org_Table,
            esColumn?.MappingKind ?? "",
            esColumn?.SortField);
    }

    /// <summary>
    /// Objects and arrays render as compact JSON, strings without quotes, and booleans as lowercase
    /// true or false; any other value falls back to its JSON text.
    /// </summary>
    internal static string? DisplayValue(JsonNode? value)
    {
        if (value is null) return null;
        if (value is JsonObject or JsonArray)
            return value.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
        if (value is JsonValue jsonValue)
        {
            if (jsonValue.TryGetValue<string>(out var text)) return text;
            if (jsonValue.TryGetValue<bool>(out var boolean)) return boolean ? "true" : "false";
            return jsonValue.ToJsonString();
        }
        return value.ToJsonString();
    }

    /// <summary>
    /// The order of checks matters: bool is tested before the numeric types. Any numeric read that
    /// succeeds classifies the value as MG_number, and string is checked last.
    /// </summary>
    internal static DataType InferType(JsonNode? value)
    {
        if (value is null) return DataType.MG_unknown;
        if (value is JsonArray) return DataType.MG_array;
        if (value is JsonObject) return DataType.MG_json;
        if (value is not JsonValue jsonValue) return DataType.MG_unknown;
        if (jsonValue.TryGetValue<bool>(out _)) return DataType.MG_bool;
        if (jsonValue.TryGetValue<byte>(out _) ||
            jsonValue.TryGetValue<short>(out _) ||
            jsonValue.TryGetValue<int>(out _) ||
            jsonValue.TryGetValue<long>(out _) ||
            jsonValue.TryGetValue<float>(out _) ||
            jsonValue.TryGetValue<double>(out _) ||
            jsonValue.TryGetValue<decimal>(out _))
        {
            return DataType.MG_number;
        }
        if (jsonValue.TryGetValue<string>(out _)) return DataType.MG_string;
        return DataType.MG_unknown;
    }

    /// <summary>
    /// Matching ignores case, so "LONG" maps to MG_number. Any type name not listed, such as
    /// "keyword", maps to MG_string.
    /// </summary>
    internal static DataType TypeForSql(string? type) => (type ?? "").ToLowerInvariant() switch
    {
        "boolean" => DataType.MG_bool,
        "integer" or "byte" or "long" or "short" or "float" or "unsigned_long"
            or "half_float" or "double" or "scaled_float" => DataType.MG_number,
        "object" or "nested" => DataType.MG_json,
        "array" => DataType.MG_array,
        "null" or "unsupported" => DataType.MG_unknown,
        _ => DataType.MG_string
    };

    /// <summary>
    /// Names are the union of keys across all objects. Example: keys {b, _score, a, _id} produce
    /// _id, _score, a, b.
    /// </summary>
    private static List<string> OrderedColumnNames(IReadOnlyList<JsonObject> values)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var value in values)
            foreach (var pair in value)
                names.Add(pair.Key);
        var ordered = new List<string>();
        ordered.AddRange(names.Where(IsMetadata).OrderBy(MetadataRank).ThenBy(name => name, StringComparer.Ordinal));
        // Metadata names are removed after being listed so the second AddRange does not add them
        // again.
        names.RemoveWhere(IsMetadata);
        ordered.AddRange(names.OrderBy(name => name, StringComparer.Ordinal));
        return ordered;
    }

    /// <summary>
    /// A column takes its inferred type only when all of its non-null values agree on a known type.
    /// Otherwise it uses the mapping's type, or MG_unknown when there is no mapping.
    /// </summary>
    private static List<ColumnInterface> BuildColumns(
        IReadOnlyList<string> names,
        IReadOnlyList<JsonObject> values,
        string schema,
        string table,
        IReadOnlyDictionary<string, ESFieldMapping>? mappings)
    {
        var result = new List<ColumnInterface>();
        for (var index = 0; index < names.Count; index++)
        {
            var name = names[index];
            ESFieldMapping? mapping = null;
            if (mappings != null)
                mappings.TryGetValue(name, out mapping);
            var inferredType = DataType.MG_unknown;
            var foundValue = false;
            var conflicting = false;
            foreach (var row in values)
            {
                // Absent and null values are skipped, so a column that is null in every row leaves
                // foundValue false and uses the mapping type.
                if (!row.TryGetPropertyValue(name, out var value) || value is null) continue;
                var type = InferType(value);
                if (!foundValue)
                {
                    inferredType = type;
                    foundValue = true;
                    continue;
                }
                // Scanning stops at the first disagreement. For example, 1 in one row and "x" in
                // another marks the column as conflicting.
                if (inferredType != type)
                {
                    conflicting = true;
                    break;
                }
            }
            if (!foundValue || conflicting || inferredType == DataType.MG_unknown)
                inferredType = mapping?.Type ?? DataType.MG_unknown;
            result.Add(new ESColumnData(name, index, inferredType, schema, table, mapping?.Kind ?? "", mapping?.SortField));
        }
        return result;
    }

    private static JsonNode? RoutingValue(JsonObject hit)
    {
        // A non-empty fields._routing array takes precedence, and its first element is used;
        // otherwise the hit's top-level _routing is returned, which may be null.
        if (hit["fields"] is JsonObject fields && fields["_routing"] is JsonArray routing && routing.Count > 0)
            return routing[0];
        return hit["_routing"];
    }

    private static int TotalHits(JsonObject hits, int fallback)
    {
        // Both a plain numeric total and an object form with a value property are accepted. A
        // total that cannot be read as int falls back to the hit count.
        if (hits["total"] is JsonValue value && value.TryGetValue<int>(out var total))
            return total;
        if (hits["total"] is JsonObject totalObject &&
            totalObject["value"] is JsonValue nested &&
            nested.TryGetValue<int>(out var nestedTotal))
            return nestedTotal;
        return fallback;
    }

    private static string? StringValue(JsonNode? node)
    {
        // Strings are returned as they are, and other non-null nodes go through DisplayValue, so a
        // numeric _id of 5 becomes "5".
        if (node is JsonValue value && value.TryGetValue<string>(out var text)) return text;
        return node is null ? null : DisplayValue(node);
    }

    private static long? LongValue(JsonNode? node)
    {
        // Returns null when the node is absent or cannot be read as a long.
        return node is JsonValue value && value.TryGetValue<long>(out var number) ? number : null;
    }

    private static bool IsMetadata(string name) => name is "_id" or "_index" or "_score" or "_routing";
    private static int MetadataRank(string name) => name switch
    {
        "_id" => 0,
        "_index" => 1,
        "_score" => 2,
        "_routing" => 3,
        _ => 4
    };
}
