/*
 * Adapts Elasticsearch to the generic database driver interface by turning grid operations into
 * JSON strings instead of SQL. Reads are search bodies with extra _melsavel_ keys. Counts, writes
 * and the mapping request are envelopes keyed by _melsavel_action, carrying the index, document
 * id, routing, document and concurrency values. Any failure is returned as an "invalid" envelope
 * in place of a query, and TryGetValidationError detects it. Filter text goes through
 * GetFilterCondition and FilterClause, which coerce raw text to each column's type before building
 * exact, terms, range, wildcard or exists clauses. ParseFilter and CombineFilterConditions take
 * those clauses back, or fall back to query_string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Models;
using DataType = MelsaVel.Source.Drivers.SQL.Base.DataType;

namespace MelsaVel.Source.Drivers.ElasticSearch;

/// <summary>
/// Besides the driver interface it implements TruncateUnsupportedInterface; most members near the
/// end return empty lists, "" or false to mark features this driver does not offer.
/// </summary>
public sealed class ESDatabase : DatabaseInterface, TruncateUnsupportedInterface
{
    /// <summary>
    /// Empty until Connect reads a non-empty version from the cluster info row; it is then that
    /// value prefixed with "Elasticsearch ", and ServerInfo returns it unchanged.
    /// </summary>
    public string Version { get; set; } = "";
    /// <summary>
    /// Relaxed escaping leaves quotes, non-ASCII text and characters such as &lt; and &amp;
    /// unescaped, so previewed write envelopes stay readable; search and count bodies use default
    /// escaping.
    /// </summary>
    private static readonly JsonSerializerOptions PreviewJson = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };
    /// <summary>
    /// Generated document id for inserted rows that are not ESQueryResultRow; Value is fixed at
    /// construction, so every insert preview of the same row object carries the same _id.
    /// </summary>
    private sealed class InsertIdentity
    {
        internal readonly string Value = Guid.NewGuid().ToString();
    }
    private ESClient? _client;
    private ESConnection? _connection;
    private string _lastError = "";
    /// <summary>
    /// Returned in an invalid envelope when an update modifies any of the four names IsMetadata
    /// matches.
    /// </summary>
    private const string MetadataError = "Elasticsearch metadata fields (_id, _index, _score, and _routing) cannot be edited.";
    /// <summary>
    /// ConditionalWeakTable keys on the row object's identity and drops the entry once the row is
    /// collected, so an InsertIdentity lives exactly as long as its row.
    /// </summary>
    private readonly ConditionalWeakTable<RowInterface, InsertIdentity> _insertIdentities = new();
    public bool EnableFunctionSection { get; set; }
    public bool EnableSequenceSection { get; set; }

    /// <summary>
    /// Resets all state, builds a client from the parameters, and checks its configuration error
    /// before any network call. It then runs an Info command, where a non-zero status means
    /// failure. On failure, the client and connection are closed and false is returned with the
    /// message kept in _lastError. On success, Version is filled in and _lastError is cleared.
    /// </summary>
    public bool Connect(SQL.Core.ConnectionParams p)
    {
        Close();
        Version = "";
        // The first TLS path is used as the certificate authority file only if it is a string; an
        // empty list or a non-string first entry gives "".
        var certificateAuthorityPath = p.TLSPaths.Cast<object>().FirstOrDefault() as string ?? "";
        _client = new ESClient(p.Host, p.Port, p.User, p.Pass, p.TLSMode, certificateAuthorityPath);
        if (_client.ConfigurationError is { } configurationError)
        {
            // The message is read before Close disposes the client that holds it.
            var message = configurationError.Message;
            Close();
            _lastError = message;
            return false;
        }

        _connection = new ESConnection(_client);
        // The version comes from the first row's "version" value; a missing row or empty value
        // leaves Version empty but still counts as a successful connection.
        var info = _connection.Execute(new QueryParams("", QueryType.Info, "", null, QuerySyntax.Command));
        if (info.Status != 0)
        {
            var message = info.Message;
            Close();
            _lastError = message;
            return false;
        }

        var clusterVersion = info.Rows.FirstOrDefault()?.Raw("version") ?? "";
        Version = string.IsNullOrEmpty(clusterVersion) ? "" : "Elasticsearch " + clusterVersion;
        _lastError = "";
        return true;
    }

    /// <summary>
    /// The connection is disposed before the client it was built from; both fields are
    /// null-checked, so repeated calls do nothing extra.
    /// </summary>
    public void Close()
    {
        _connection?.Dispose();
        _connection = null;
        _client?.Dispose();
        _client = null;
    }

    /// <summary>
    /// Returns false without a connection; a failed ping records its message, but a successful one
    /// leaves an earlier _lastError in place.
    /// </summary>
    public bool Ping()
    {
        if (_connection == null)
        {
            return false;
        }

        var result = _connection.Execute(new QueryParams("", QueryType.Ping, "", null, QuerySyntax.Command));
        if (result.Status != 0)
        {
            _lastError = result.Message;
        }

        return result.Status == 0;
    }

    public string LastError() => _lastError;
    public ConnectionInterface? Connection() => _connection;
    /// <summary>
    /// Yields the connection only while it is not busy, so callers get null both when disconnected
    /// and when the connection is in use.
    /// </summary>
    public ConnectionInterface? AvailableConnection() => _connection is { IsBusy: false } ? _connection : null;

    public List<SQLDatabase> LoadDatabases() => [];
    /// <summary>
    /// There is one pseudo-schema: "Indices" when no database name is given, otherwise the database
    /// name itself.
    /// </summary>
    public List<string>? LoadSchemas(string database, bool includeSystemSchema) => [string.IsNullOrEmpty(database) ? "Indices" : database];
    public SQLResponse UseDatabase(string database) => new(true, "");
    public SQLResponse CreateDatabase(string database, string encoding, string collation) => UnsupportedResponse();
    public SQLResponse DropDatabase(string database) => UnsupportedResponse();
    public SQLResponse CreateSchema(string schema) => UnsupportedResponse();
    /// <summary>
    /// Each index name becomes a "table" item whose key is the pair _id and _routing, because a
    /// document is addressed by its id plus optional routing; a connection of any other type yields
    /// no tables.
    /// </summary>
    public List<SQLItem> LoadTables(ConnectionInterface conn, string databaseName, string schemaName, bool lazyLoadItem)
    {
        if (conn is not ESConnection esConnection)
        {
            return [];
        }

        // The schema name falls back to the database name when empty, matching what LoadSchemas
        // returned.
        var itemSchema = string.IsNullOrEmpty(schemaName) ? databaseName : schemaName;
        return esConnection.Indices().Select(name => new SQLItem(name, itemSchema, name, "table", this)
        {
            Primary = ["_id", "_routing"]
        }).ToList();
    }

    public List<SQLItemSection> LoadItems(ConnectionInterface conn, string databaseName, string schemaName, bool lazyLoadItem) =>
        [new SQLItemSection("Tables") { Members = LoadTables(conn, databaseName, schemaName, lazyLoadItem) }];

    /// <summary>
    /// Reports success even when LoadItemMetaData fails, since that failure only reaches
    /// _lastError.
    /// </summary>
    public SQLResponse LoadPrimary(SQLItem item)
    {
        item.Primary = ["_id", "_routing"];
        LoadItemMetaData(item);
        return new SQLResponse(true, "");
    }

    /// <summary>
    /// Elasticsearch mapping type names; DefaultDataType picks "text" from this list.
    /// </summary>
    public List<string> DataTypes() =>
    [
        "boolean", "byte", "short", "integer", "long", "unsigned_long", "half_float", "float", "double",
        "scaled_float", "keyword", "constant_keyword", "wildcard", "text", "date", "date_nanos", "ip",
        "version", "geo_point", "geo_shape", "object", "nested", "flattened"
    ];

    /// <summary>
    /// The null entries sit between operator groups. FilterClause lowercases these labels, so "Has
    /// prefix" builds a prefix pattern and "Not contains" a negated contains pattern.
    /// </summary>
    public List<object> Operators() =>
    [
        "=", "<>", "<", ">", "<=", ">=", null,
        "IN", "NOT IN", null,
        "IS NULL", "IS NOT NULL", null,
        "BETWEEN", "NOT BETWEEN", null,
        "Contains", "Not contains", null, "Has prefix", "Has suffix"
    ];

    public string? SSLCipher() => _connection?.SSLCipher();
    public string ServerInfo() => Version;
    public SQLDriver Driver() => SQLDriver.ElasticSearch;
    public string DefaultDataType() => "text";
    public string EscapeChar() => "\"";
    /// <summary>
    /// Backslashes are doubled first so the backslashes added before quotes are not doubled again;
    /// for example a"b\c becomes a\"b\\c.
    /// </summary>
    public string Escape(string value) => value.Replace("\\", "\\\\").Replace("\"", "\\\"");
    public string AddQuote(string value) => "\"" + Escape(value) + "\"";
    /// <summary>
    /// Gives the first 1000 documents with no filter; defaultOrderBy 0 makes BuildSort sort by _doc
    /// ascending.
    /// </summary>
    public string SelectAllQuery(SQLItem item, List<string> columns)
        => SelectQuery(item, columns, 0, 1000, "", "", false, 0).Raw;

    public bool SupportPaging(SQLItem item) => true;
    /// <summary>
    /// Builds a search body. from is clamped at 0. size is 10,000 for a negative limit, and at
    /// least 1 otherwise. For example, offset -5 and limit 0 give from 0 and size 1.
    /// track_total_hits asks Elasticsearch for an exact total instead of its default cap. The sort
    /// comes from BuildSort, and any sort error replaces the whole query.
    /// </summary>
    public QueryParams SelectQuery(SQLItem item, List<string> columns, int offset, int limit,
        string orderBy, string where, bool allowFiltering, int defaultOrderBy)
    {
        var body = new JsonObject
        {
            ["from"] = Math.Max(offset, 0),
            ["size"] = limit < 0 ? 10_000 : Math.Max(limit, 1),
            ["track_total_hits"] = true,
            ["query"] = ParseFilter(where)
        };
        // "*" entries are dropped, and when nothing else is left no _source filter is set, so
        // whole documents come back.
        if (columns is { Count: > 0 })
        {
            var source = new JsonArray();
            foreach (var column in columns)
            {
                if (column != "*")
                {
                    source.Add(column);
                }
            }
            if (source.Count > 0)
            {
                body["_source"] = source;
            }
        }

        var sort = BuildSort(item, orderBy, defaultOrderBy);
        // A bad sort expression becomes an invalid envelope in the Raw text, which
        // TryGetValidationError later detects.
        if (sort.Error is { } invalid)
        {
            return new QueryParams(InvalidAction(invalid), QueryType.Fetch, where, item, QuerySyntax.Command);
        }
        if (sort.Sort.Count > 0)
        {
            body["sort"] = sort.Sort;
        }
        // The target index travels inside the body as a non-standard key.
        body["_melsavel_index"] = item.Name;
        if (limit < 0)
        {
            // Marks that the caller asked for all rows, since size alone cannot tell a requested
            // 10,000 from an unlimited request.
            body["_melsavel_unlimited"] = true;
        }
        return new QueryParams(body.ToJsonString(), QueryType.Fetch, where, item, QuerySyntax.Command);
    }

    /// <summary>
    /// Count envelope with the same filter handling as SelectQuery: blank means match_all, and JSON
    /// or query_string text otherwise.
    /// </summary>
    public string CountRowsQuery(SQLItem item, bool estimate, string condition, bool allowFiltering)
    {
        var action = new JsonObject
        {
            ["_melsavel_action"] = "count",
            ["_melsavel_index"] = item.Name,
            ["query"] = ParseFilter(condition)
        };
        return action.ToJsonString();
    }

    /// <summary>
    /// Only modified columns are written. If any modified column is a metadata field, the whole
    /// update is rejected instead of being partly applied. A row without an id is also rejected.
    /// The result always has exactly one entry: either the update envelope, with concurrency values
    /// when known, or an invalid envelope.
    /// </summary>
    public List<string> UpdateRowQuery(SQLItem item, RowInterface row)
    {
        var columns = row.AllColumns.Where(column => row.IsModified(column.Index)).ToList();
        if (columns.Any(column => IsMetadata(column.Name)))
        {
            return [InvalidAction(MetadataError)];
        }

        var id = RowID(row);
        if (string.IsNullOrEmpty(id))
        {
            return [InvalidAction("Elasticsearch cannot update a document without an _id.")];
        }

        var document = BuildDocument(row, columns, out var conversionError);
        if (conversionError != null)
        {
            return [InvalidAction(conversionError)];
        }
        var action = ActionEnvelope("update", item, row);
        action["_melsavel_id"] = id;
        action["_melsavel_document"] = document;
        AddConcurrency(action, row);
        return [action.ToJsonString(PreviewJson)];
    }

    /// <summary>
    /// Writes the columns the row reports as changed for this item.
    /// </summary>
    public List<string> InsertRowQuery(SQLItem item, RowInterface row)
        => InsertRowQuery(item, row, row.ColumnChanges(item));

    /// <summary>
    /// Metadata columns are dropped silently here, unlike UpdateRowQuery, which rejects them. Every
    /// remaining column is written, modified or not.
    /// </summary>
    public List<string> InsertRowQuery(SQLItem item, RowInterface row, List<ColumnInterface> columns)
    {
        var editableColumns = columns.Where(column => !IsMetadata(column.Name)).ToList();
        var document = BuildDocument(row, editableColumns, out var conversionError, includeUnmodified: true);
        if (conversionError != null)
        {
            return [InvalidAction(conversionError)];
        }

        var action = ActionEnvelope("insert", item, row);
        action["_melsavel_document"] = document;
        var id = row.LastRaw("_id");
        // Id precedence: the row's own _id text, then the row's InsertDocumentID for
        // ESQueryResultRow, then a GUID stored per row object, so repeated previews keep a stable
        // id.
        action["_melsavel_id"] = string.IsNullOrEmpty(id)
            ? row is ESQueryResultRow queryRow ? queryRow.InsertDocumentID : _insertIdentities.GetValue(row, _ => new InsertIdentity()).Value
            : id;
        return [action.ToJsonString(PreviewJson)];
    }

    /// <summary>
    /// Produces one entry per input row, in order; a row without an id yields an invalid envelope
    /// in its slot, so the output count equals the row count.
    /// </summary>
    public List<string> DeleteRowQuery(SQLItem item, List<RowInterface> rows)
    {
        var result = new List<string>();
        foreach (var row in rows)
        {
            var id = RowID(row);
            if (string.IsNullOrEmpty(id))
            {
                result.Add(InvalidAction("Elasticsearch cannot delete a document without an _id."));
                continue;
            }
            var action = ActionEnvelope("delete", item, row);
            action["_melsavel_id"] = id;
            AddConcurrency(action, row);
            result.Add(action.ToJsonString(PreviewJson));
        }
        return result;
    }

    /// <summary>
    /// Returns true only when Raw parses to a JSON object whose _melsavel_action is the string
    /// "invalid". Blank text, non-JSON text and any other JSON return false with an empty message.
    /// </summary>
    public static bool TryGetValidationError(QueryParams query, out string message)
    {
        message = "";
        if (query == null || string.IsNullOrWhiteSpace(query.Raw))
        {
            return false;
        }
        try
        {
            if (JsonNode.Parse(query.Raw) is JsonObject v && Text(v["_melsavel_action"]) == "invalid")
            {
                // A missing or non-string _melsavel_error falls back to the generic message.
                message = Text(v["_melsavel_error"]) ?? "Invalid Elasticsearch document";
                return true;
            }
        }
        catch
        {
        }

        return false;
    }

    public static string? GetFilterCondition(string raw, string column, string? formula, List<ColumnInterface> columns)
    {
        if (string.Equals(column, "Raw SQL", StringComparison.OrdinalIgnoreCase)
            || string.Equals(column, "Raw", StringComparison.OrdinalIgnoreCase))
        {
            return raw ?? "";
        }

        columns ??= [];
        var anyColumn = string.IsNullOrWhiteSpace(column)
            || string.Equals(column, "Any column", StringComparison.OrdinalIgnoreCase)
            || string.Equals(column, "Any Column", StringComparison.OrdinalIgnoreCase);
        // For example, Any column, "=" and "42" over a numeric age and a string name give a term
        // on age OR the name.keyword/name pair; with "abc" the age column is skipped.
        var selectedColumns = anyColumn
            ? columns.Where(value => !IsMetadata(value.Name)).ToList()
            : columns.Where(value => value.Name == column).DefaultIfEmpty(
                new ESColumnData(column ?? "", 0, DataType.MG_string, "", "", "", null)).ToList();

        var clauses = new JsonArray();
        foreach (var item in selectedColumns)
        {
            var clause = FilterClause(item, raw ?? "", formula ?? "", anyColumn);
            if (clause != null)
            {
                clauses.Add(clause);
            }
        }
        if (clauses.Count == 0)
        {
            return MatchNone().ToJsonString();
        }
        if (clauses.Count == 1)
        {
            return clauses[0]!.ToJsonString();
        }
        var query = new JsonObject { ["bool"] = new JsonObject { ["should"] = clauses, ["minimum_should_match"] = 1 } };
        return query.ToJsonString();
    }

    /// <summary>
    /// Combines already-built conditions. Each JSON object contributes its "query" member when
    /// present, or else the whole object. Any other text becomes a query_string clause. "OR" in any
    /// case gives a should with at least one match. Any other op ANDs the clauses through a bool
    /// filter, which does not score. With no usable conditions, the result is "".
    /// </summary>
    public static string CombineFilterConditions(List<string> conditions, string op)
    {
        var clauses = new JsonArray();
        foreach (var condition in conditions ?? [])
        {
            if (string.IsNullOrWhiteSpace(condition))
            {
                continue;
            }
            try
            {
                if (JsonNode.Parse(condition) is JsonObject wrapper)
                {
                    // DeepClone detaches the inner query from its parsed parent so it can be added
                    // to the new array.
                    clauses.Add(wrapper["query"]?.DeepClone() ?? wrapper);
                    continue;
                }
            }
            catch
            {
            }

            clauses.Add(new JsonObject
            {
                ["query_string"] = new JsonObject
                {
                    ["query"] = condition
                }
            });
        }
        if (clauses.Count == 0)
        {
            return "";
        }
        if (clauses.Count == 1)
        {
            return clauses[0]!.ToJsonString();
        }
        if (string.Equals(op, "OR", StringComparison.OrdinalIgnoreCase))
        {
            var orQuery = new JsonObject
            {
                ["bool"] = new JsonObject { ["should"] = clauses, ["minimum_should_match"] = 1 }
            };
            return orQuery.ToJsonString();
        }
        var andQuery = new JsonObject { ["bool"] = new JsonObject { ["filter"] = clauses } };
        return andQuery.ToJsonString();
    }

    /// <summary>
    /// Loads the index mapping that BuildSort later reads. On an exception, only _lastError is set
    /// and MetaLoaded keeps its previous value.
    /// </summary>
    public void LoadItemMetaData(SQLItem item)
    {
        if (_connection == null)
        {
            return;
        }
        
        try
        {
            _connection.LoadMapping(item.Name);
            item.Primary = ["_id", "_routing"];
            item.MetaLoaded = true;
        }
        catch (Exception exception)
        {
            _lastError = exception.Message;
        }
    }

    /// <summary>
    /// With no orderBy, defaultOrderBy 0 sorts _doc ascending, 2 adds no sort, and any other value
    /// sorts _doc descending. Otherwise each comma-separated part must end in asc or desc after at
    /// least one field word. Any bad part discards the whole sort and returns an error.
    /// </summary>
    private (JsonArray Sort, string? Error) BuildSort(SQLItem item, string? orderBy, int defaultOrderBy)
    {
        var sort = new JsonArray();
        if (string.IsNullOrWhiteSpace(orderBy))
        {
            if (defaultOrderBy != 2)
            {
                var direction = defaultOrderBy == 0 ? "asc" : "desc";
                sort.Add(new JsonObject { ["_doc"] = new JsonObject { ["order"] = direction } });
            }

            return (sort, null);
        }

        var mapping = _connection?.Mapping(item.Name) ?? new Dictionary<string, ESFieldMapping>();
        foreach (var rawPart in orderBy.Split(','))
        {
            // For example, "first name" DESC splits into three words; the last word gives desc and
            // the rest rejoin as "first name".
            var words = rawPart.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 2)
            {
                return (new JsonArray(), "Invalid Elasticsearch sort expression: " + rawPart.Trim());
            }
            var direction = words[^1].ToLowerInvariant();
            if (direction != "asc" && direction != "desc")
            {
                return (new JsonArray(), "Invalid Elasticsearch sort expression: " + rawPart.Trim());
            }

            var fieldText = string.Join(" ", words.Take(words.Length - 1));
            // A double-quoted name has its doubled quotes collapsed; otherwise backticks and
            // square brackets are trimmed from both ends, so [age] becomes age.
            if (fieldText.Length >= 2 && fieldText[0] == '"' && fieldText[^1] == '"')
            {
                fieldText = fieldText[1..^1].Replace("\"\"", "\"");
            }
            else
            {
                fieldText = fieldText.Trim('`', '[', ']');
            }
            if (fieldText is "_id" or "_routing")
            {
                return (new JsonArray(), "Elasticsearch does not support sorting MelsaVel rows by " + fieldText + ". Choose a mapped field instead.");
            }

            string sortField;
            // These built-in fields sort without a mapping lookup.
            if (fieldText == "_score" || fieldText == "_doc" || fieldText == "_index")
            {
                sortField = fieldText;
            }
            else if (mapping.TryGetValue(fieldText, out var fieldMapping))
            {
                // The mapping supplies the sortable field name; an empty SortField means the
                // field's type cannot be sorted, and the error reports its Kind.
                if (string.IsNullOrEmpty(fieldMapping.SortField))
                {
                    return (new JsonArray(), "Elasticsearch field '" + fieldText + "' has type '" + fieldMapping.Kind + "' and is not sortable.");
                }
                sortField = fieldMapping.SortField;
            }
            else
            {
                // Names not found in the mapping are passed through as written.
                sortField = fieldText;
            }
            sort.Add(new JsonObject { [sortField] = new JsonObject { ["order"] = direction } });
        }
        return (sort, null);
    }

    /// <summary>
    /// Blank text matches every document. A JSON object is unwrapped through its "query" member
    /// when present, or else used whole, so bare clauses from GetFilterCondition pass through. Any
    /// other text, such as status:active, becomes a query_string search.
    /// </summary>
    private static JsonNode ParseFilter(string where)
    {
        if (string.IsNullOrWhiteSpace(where))
        {
            return new JsonObject { ["match_all"] = new JsonObject() };
        }
        try
        {
            if (JsonNode.Parse(where) is JsonObject wrapper)
            {
                return wrapper["query"]?.DeepClone() ?? wrapper;
            }
        }
        catch
        {
        }
        return new JsonObject
        {
            ["query_string"] = new JsonObject { ["query"] = where }
        };
    }

    /// <summary>
    /// The operator is lowercased and checked in this order: null tests, IN lists, BETWEEN, pattern
    /// operators, then single-value comparisons. An incompatible value yields null in any-column
    /// mode, so the caller drops that column. Otherwise it yields match_none. An unknown operator
    /// yields null.
    /// </summary>
    private static JsonObject? FilterClause(ColumnInterface column, string raw, string formula, bool skipIncompatibleValue)
    {
        var op = formula.Trim().ToLowerInvariant();
        var fieldName = column.Name;
        if (op == "is null")
        {
            // IS NULL negates exists, so it matches documents where the field is absent or holds
            // no value.
            return Negate(new JsonObject { ["exists"] = new JsonObject { ["field"] = fieldName } });
        }
        if (op == "is not null")
        {
            return new JsonObject { ["exists"] = new JsonObject { ["field"] = fieldName } };
        }

        if (op == "in" || op == "not in")
        {
            var (values, compatible) = ParseFilterValues(raw, column);
            if (!compatible)
            {
                // IN and NOT IN need every list value to fit the column type; a single bad value
                // rejects the whole list.
                return skipIncompatibleValue ? null : MatchNone();
            }
            var clause = TermsClause(fieldName, values, column);
            return op == "not in" ? Negate(clause) : clause;
        }

        if (op == "between" || op == "not between")
        {
            var (lower, upper, compatible) = BetweenValues(raw, column);
            if (!compatible)
            {
                return skipIncompatibleValue ? null : MatchNone();
            }
            // BETWEEN is inclusive on both ends; for example 10 AND 20 becomes gte 10 and lte 20.
            var range = new JsonObject
            {
                ["gte"] = lower?.DeepClone(),
                ["lte"] = upper?.DeepClone()
            };
            var between = new JsonObject { ["range"] = new JsonObject { [fieldName] = range } };
            return op == "not between" ? Negate(between) : between;
        }

        if (IsPatternOperator(op))
        {
            if (!SupportsPattern(column))
            {
                return skipIncompatibleValue ? null : MatchNone();
            }
            var literal = EscapeWildcardLiteral(raw);
            // Prefix gives literal*, suffix gives *literal, and contains gives *literal*; for
            // example "Not contains" with a*b gives the negated pattern *a\*b*.
            var pattern = op.Contains("prefix")
                ? literal + "*"
                : op.Contains("suffix")
                    ? "*" + literal
                    : "*" + literal + "*";
            // Matching ignores case unless the operator says "case sensitive", which none of the
            // labels from Operators do.
            var isCaseInsensitive = !op.Contains("case sensitive");
            var clause = WildcardClause(fieldName, pattern, isCaseInsensitive);
            return op.StartsWith("not ") || op.StartsWith("does not ") ? Negate(clause) : clause;
        }

        // Each comparison below uses the column-typed value; range bounds for a string column stay
        // strings.
        var (value, compatibleValue) = FilterValue(raw, column);
        if (!compatibleValue)
        {
            return skipIncompatibleValue ? null : MatchNone();
        }
        
        if (op == "=" || op == "==")
        {
            return ExactClause(fieldName, value, column);
        }
        if (op == "!=" || op == "<>" || op == "not equal")
        {
            return Negate(ExactClause(fieldName, value, column));
        }
        if (op == "<" || op == ">" || op == "<=" || op == ">=")
        {
            // The operator maps to a range key: < to lt, > to gt, <= to lte, and >= to gte.
            var key = op == "<" ? "lt" : op == ">" ? "gt" : op == "<=" ? "lte" : "gte";
            return new JsonObject { ["range"] = new JsonObject { [fieldName] = new JsonObject { [key] = value?.DeepClone() } } };
        }
        return null;
    }

    /// <summary>
    /// A null value tests for a missing field, and objects or arrays become containment clauses.
    /// _id uses an ids query on the value's display text, while _index and _routing take a plain
    /// term. A non-string value on a non-string column is a single term. Anything else is tried on
    /// both the keyword subfield and the plain field.
    /// </summary>
    private static JsonObject ExactClause(string field, JsonNode? value, ColumnInterface column)
    {
        if (value == null)
        {
            return Negate(new JsonObject { ["exists"] = new JsonObject { ["field"] = field } });
        }
        if (value is JsonObject || value is JsonArray)
        {
            return JsonContainmentClause(field, value, column);
        }
        if (field == "_id")
        {
            return new JsonObject { ["ids"] = new JsonObject { ["values"] = new JsonArray(ESQueryResult.DisplayValue(value) ?? "") } };
        }
        if (field == "_index" || field == "_routing")
        {
            return new JsonObject { ["term"] = new JsonObject { [field] = new JsonObject { ["value"] = value.DeepClone() } } };
        }

        if (!column.IsString() && value is JsonValue jsonValue && !jsonValue.TryGetValue<string>(out _))
        {
            return new JsonObject { ["term"] = new JsonObject { [field] = new JsonObject { ["value"] = value.DeepClone() } } };
        }

        // Text fields can be tokenised, so a selected text value means exact text.
        // Match either the .keyword subfield or the plain field.
        var should = new JsonArray();
        foreach (var exactField in ExactFields(field))
        {
            should.Add(new JsonObject { ["term"] = new JsonObject { [exactField] = new JsonObject { ["value"] = value.DeepClone() } } });
        }
        return ShouldClause(should);
    }

    /// <summary>
    /// An empty list matches nothing. _id values become an ids query. A non-string column with no
    /// string values gets one terms clause. Otherwise, terms are tried on both the keyword subfield
    /// and the plain field.
    /// </summary>
    private static JsonObject TermsClause(string field, JsonArray values, ColumnInterface column)
    {
        if (values.Count == 0)
        {
            return MatchNone();
        }
        if (field == "_id")
        {
            var ids = new JsonArray();
            foreach (var item in values)
            {
                ids.Add(ESQueryResult.DisplayValue(item) ?? "");
            }
            return new JsonObject { ["ids"] = new JsonObject { ["values"] = ids } };
        }
        if (!column.IsString() && !values.Any(value => value is JsonValue jsonValue && jsonValue.TryGetValue<string>(out _)))
        {
            return new JsonObject { ["terms"] = new JsonObject { [field] = values.DeepClone() } };
        }

        var should = new JsonArray();
        foreach (var exactField in ExactFields(field))
        {
            should.Add(new JsonObject { ["terms"] = new JsonObject { [exactField] = values.DeepClone() } });
        }
        return ShouldClause(should);
    }

    /// <summary>
    /// The same pattern is tried on the keyword subfield and the plain field, and either may match.
    /// </summary>
    private static JsonObject WildcardClause(string field, string pattern, bool caseInsensitive)
    {
        var should = new JsonArray();
        foreach (var exactField in ExactFields(field))
        {
            should.Add(new JsonObject
            {
                ["wildcard"] = new JsonObject
                {
                    [exactField] = new JsonObject
                    {
                        ["value"] = pattern,
                        ["case_insensitive"] = caseInsensitive
                    }
                }
            });
        }
        return ShouldClause(should);
    }

    /// <summary>
    /// Flattens the value into dotted leaf paths that must all match. For example,
    /// {"a":{"b":1},"c":[2,3]} on meta requires meta.a.b = 1, meta.c = 2 and meta.c = 3. An empty
    /// object or array only requires the field to exist.
    /// </summary>
    private static JsonObject JsonContainmentClause(string field, JsonNode value, ColumnInterface column)
    {
        var clauses = new JsonArray();
        AppendJsonClauses(value, field, clauses);
        if (clauses.Count == 0)
        {
            return new JsonObject { ["exists"] = new JsonObject { ["field"] = field } };
        }
        if (clauses.Count == 1)
        {
            var result = (JsonObject)clauses[0]!;
            // A JsonNode can have only one parent, so the single clause is removed from the array
            // before it is returned for use elsewhere.
            clauses.RemoveAt(0);
            return result;
        }
        return new JsonObject { ["bool"] = new JsonObject { ["filter"] = clauses } };
    }

    private static void AppendJsonClauses(JsonNode value, string field, JsonArray clauses)
    {
        if (value is JsonObject document)
        {
            // Keys are visited in ordinal order, so the clauses come out in the same order
            // whatever the object's key order.
            foreach (var item in document.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            {
                AppendJsonClauses(item.Value!, field + "." + item.Key, clauses);
            }
            return;
        }
        if (value is JsonArray values)
        {
            foreach (var item in values)
            {
                // Array elements keep the parent's path, so each listed element must be present.
                AppendJsonClauses(item!, field, clauses);
            }
            return;
        }
        clauses.Add(ExactClause(field, value, new ESColumnData(field, 0, ESQueryResult.InferType(value), "", "", "", null)));
    }

    /// <summary>
    /// One layer of () or [] is stripped before splitting, and each part is unquoted and coerced.
    /// The list is compatible only when it has at least one part and every part fits. For example,
    /// (1, 'a,b', 3) on a numeric column fails on a,b.
    /// </summary>
    private static (JsonArray Values, bool Compatible) ParseFilterValues(string raw, ColumnInterface column)
    {
        var text = raw.Trim();
        if (text.Length >= 2 && ((text[0] == '(' && text[^1] == ')') || (text[0] == '[' && text[^1] == ']')))
        {
            text = text[1..^1];
        }
        var parts = SplitFilterList(text);
        var result = new JsonArray();
        var compatible = parts.Count > 0;
        foreach (var part in parts)
        {
            var (value, valueCompatible) = FilterValue(UnquoteFilterValue(part), column);
            compatible &= valueCompatible;
            result.Add(value?.DeepClone());
        }
        return (result, compatible);
    }

    /// <summary>
    /// Splits at the first case-insensitive AND surrounded by whitespace, even inside quotes. For
    /// example, "10 and 20" gives 10 and 20. A missing separator or an empty side is incompatible.
    /// </summary>
    private static (JsonNode? Lower, JsonNode? Upper, bool Compatible) BetweenValues(string raw, ColumnInterface column)
    {
        var separator = Regex.Match(raw, @"\s+AND\s+", RegexOptions.IgnoreCase);
        if (!separator.Success)
        {
            return (null, null, false);
        }

        var lowerText = raw[..separator.Index].Trim();
        var upperText = raw[(separator.Index + separator.Length)..].Trim();
        if (lowerText.Length == 0 || upperText.Length == 0)
        {
            return (null, null, false);
        }

        var lower = FilterValue(UnquoteFilterValue(lowerText), column);
        var upper = FilterValue(UnquoteFilterValue(upperText), column);
        return (lower.Value, upper.Value, lower.Compatible && upper.Compatible);
    }

    /// <summary>
    /// Coerces filter text to the column type and reports whether it fits. A value that does not
    /// fit still comes back as the raw string, so callers always get a value to use. String columns
    /// keep the untrimmed raw text.
    /// </summary>
    private static (JsonNode? Value, bool Compatible) FilterValue(string raw, ColumnInterface column)
    {
        var text = raw.Trim();
        if (column.IsNumeric())
        {
            try
            {
                // Accepts only exactly one JSON number inside the brackets. For example, 12.5 and
                // 1e3 pass, while "" gives [] and 1,2 gives two items, so both are rejected.
                if (JsonNode.Parse("[" + text + "]") is JsonArray parsed && parsed.Count == 1 && parsed[0] is JsonValue number && IsNumber(number))
                {
                    return (number.DeepClone(), true);
                }
            }
            catch
            {
            }
            return (JsonValue.Create(raw), false);
        }
        if (column.IsBool())
        {
            // Uses the same yes/no words as ConvertEditedValue, so a filter value and an edited
            // value are read alike.
            switch (text.ToLowerInvariant())
            {
                case "true" or "yes" or "1" or "t" or "y":
                    return (JsonValue.Create(true), true);
                case "false" or "no" or "0" or "f" or "n":
                    return (JsonValue.Create(false), true);
                default:
                    return (JsonValue.Create(raw), false);
            }
        }
        if (column.Type is DataType.MG_json or DataType.MG_array)
        {
            try
            {
                var parsed = JsonNode.Parse(text);
                // JSON columns need an object and array columns need an array; for example, [1] on
                // a JSON column is rejected.
                if (column.Type == DataType.MG_json && parsed is JsonObject || column.Type == DataType.MG_array && parsed is JsonArray)
                {
                    return (parsed, true);
                }
            }
            catch
            {
            }
            return (JsonValue.Create(raw), false);
        }
        return (JsonValue.Create(raw), true);
    }

    /// <summary>
    /// Splits on commas outside quotes. Quotes stay in the pieces for UnquoteFilterValue to strip.
    /// A backslash keeps itself and the next character as written. A doubled quote inside quotes
    /// stays part of the value. Empty pieces are dropped. For example, 'it''s', "a,b", , c gives
    /// three values.
    /// </summary>
    private static List<string> SplitFilterList(string raw)
    {
        var result = new List<string>();
        var current = new StringBuilder();
        char? quote = null;
        var escaped = false;
        for (var index = 0; index < raw.Length; index++)
        {
            var ch = raw[index];
            if (escaped)
            {
                current.Append(ch);
                escaped = false;
                continue;
            }
            if (ch == '\\')
            {
                current.Append(ch);
                escaped = true;
            }
            else if (quote.HasValue)
            {
                current.Append(ch);
                if (ch == quote.Value)
                {
                    if (index + 1 < raw.Length && raw[index + 1] == quote.Value)
                    {
                        current.Append(raw[++index]);
                    }
                    else
                    {
                        quote = null;
                    }
                }
            }
            else if (ch is '\'' or '"')
            {
                quote = ch;
                current.Append(ch);
            }
            else if (ch == ',')
            {
                var value = current.ToString().Trim();
                if (value.Length > 0)
                {
                    result.Add(value);
                }
                current.Clear();
            }
            else
            {
                current.Append(ch);
            }
        }
        var remaining = current.ToString().Trim();
        if (remaining.Length > 0)
        {
            result.Add(remaining);
        }
        return result;
    }

    /// <summary>
    /// Unquotes only when the first and last characters are the same quote. Single quotes turn ''
    /// into ', so 'it''s' becomes it's. Double quotes turn \" into ".
    /// </summary>
    private static string UnquoteFilterValue(string raw)
    {
        if (raw.Length < 2 || (raw[0] != '\'' && raw[0] != '"') || raw[^1] != raw[0])
        {
            return raw;
        }
        var body = raw[1..^1];
        return raw[0] == '\'' ? body.Replace("''", "'") : body.Replace("\\\"", "\"");
    }

    private static bool IsPatternOperator(string op)
        => op.Contains("contains") || op.Contains("prefix") || op.Contains("suffix");

    /// <summary>
    /// Pattern matching is refused for numeric, boolean and JSON columns, and for array columns
    /// unless the mapping kind is one of the string kinds. It is also refused for date, date_nanos,
    /// ip and version kinds. Columns other than ESColumnData have no kind, so only their type is
    /// checked.
    /// </summary>
    private static bool SupportsPattern(ColumnInterface column)
    {
        var kind = (column as ESColumnData)?.MappingKind?.ToLowerInvariant() ?? "";
        var stringArray = column.Type == DataType.MG_array
            && (kind is "text" or "keyword" or "constant_keyword" or "wildcard");
        if (column.IsNumeric() || column.IsBool() || column.Type == DataType.MG_json || column.Type == DataType.MG_array && !stringArray)
        {
            return false;
        }
        return kind is not ("date" or "date_nanos" or "ip" or "version");
    }

    /// <summary>
    /// Escapes the wildcard-query special characters so user text matches literally; for example,
    /// 50%? becomes 50%\?.
    /// </summary>
    private static string EscapeWildcardLiteral(string raw)
    {
        var result = new StringBuilder(raw.Length);
        foreach (var ch in raw)
        {
            if (ch == '\\' || ch == '*' || ch == '?')
            {
                result.Append('\\');
            }
            result.Append(ch);
        }
        return result.ToString();
    }

    /// <summary>
    /// A name already ending in .keyword is used alone; otherwise the keyword subfield comes first,
    /// followed by the plain field.
    /// </summary>
    private static IEnumerable<string> ExactFields(string field)
    {
        if (field.EndsWith(".keyword", StringComparison.Ordinal))
        {
            return [field];
        }
        return [field + ".keyword", field];
    }

    /// <summary>
    /// Wraps the alternatives so at least one must match.
    /// </summary>
    private static JsonObject ShouldClause(JsonArray clauses) => new()
    {
        ["bool"] = new JsonObject { ["should"] = clauses, ["minimum_should_match"] = 1 }
    };

    /// <summary>
    /// Wraps a clause in must_not, which also matches documents lacking the field.
    /// </summary>
    private static JsonObject Negate(JsonObject clause) => new()
    {
        ["bool"] = new JsonObject { ["must_not"] = new JsonArray(clause) }
    };

    private static JsonObject MatchNone() => new() { ["match_none"] = new JsonObject() };

    /// <summary>
    /// Builds the document from the given columns, keeping only modified ones unless
    /// includeUnmodified is set. An ESQueryResultRow supplies the stored original value, so the
    /// edit keeps its JSON kind. The first conversion failure stops the build and returns an empty
    /// document with the error. ESValueException messages are used as is; other failures are
    /// prefixed with the field name.
    /// </summary>
    private static JsonObject BuildDocument(RowInterface row, List<ColumnInterface> columns, out string? error, bool includeUnmodified = false)
    {
        error = null;
        var document = new JsonObject();
        foreach (var column in columns)
        {
            if (!includeUnmodified && !row.IsModified(column.Index))
            {
                continue;
            }
            var raw = row.LastRaw(column.Index);
            var original = row is ESQueryResultRow queryRow ? queryRow.PeekOriginalValue(column.Name) : null;
            try
            {
                document[column.Name] = ConvertEditedValue(raw, original, column);
            }
            catch (ESValueException exception)
            {
                error = exception.Message;
                return new JsonObject();
            }
            catch (Exception exception)
            {
                error = "Invalid value for Elasticsearch field '" + column.Name + "'. " + exception.Message;
                return new JsonObject();
            }
        }
        return document;
    }

    /// <summary>
    /// The original value's JSON kind decides the result, and the column type only decides when
    /// there is no original. A null raw value becomes JSON null. A string target keeps the text,
    /// even when empty. Otherwise, empty text becomes null. Booleans, objects, arrays and numbers
    /// must parse to their kind or throw. For example, an original 5 with raw 7.5 gives 7.5, while
    /// raw abc throws.
    /// </summary>
    internal static JsonNode? ConvertEditedValue(string raw, JsonNode? original, ColumnInterface column)
    {
        if (raw == null) return null;
        var wantsString = original is JsonValue v && v.TryGetValue<string>(out _)
            || original == null && column.IsString();
        if (!wantsString && raw.Length == 0)
        {
            return null;
        }
        if (wantsString)
        {
            return JsonValue.Create(raw);
        }
        if (original is JsonValue current && current.TryGetValue<bool>(out _)
            || original == null && column.IsBool())
        {
            switch (raw.Trim().ToLowerInvariant())
            {
                case "true" or "yes" or "1" or "t" or "y":
                    return JsonValue.Create(true);
                case "false" or "no" or "0" or "f" or "n":
                    return JsonValue.Create(false);
                default:
                    throw new ESValueException(column.Name, "true or false");
            }
        }

        var wantsJson = original is JsonObject || (original == null && column.Type == DataType.MG_json);
        var wantsArray = original is JsonArray || (original == null && column.Type == DataType.MG_array);
        if (wantsJson || wantsArray)
        {
            var parsed = TryParse(raw);
            if (wantsJson ? parsed is not JsonObject : parsed is not JsonArray)
            {
                throw new ESValueException(column.Name, wantsJson ? "a JSON object" : "a JSON array");
            }
            return parsed;
        }
        if (original is JsonValue numeric && IsNumber(numeric) || original == null && column.IsNumeric())
        {
            var parsed = TryParse(raw);
            if (parsed is not JsonValue parsedValue || !IsNumber(parsedValue))
            {
                throw new ESValueException(column.Name, "a JSON number");
            }
            return parsed;
        }

        // With no type to go by, text is tried as JSON and kept as a plain string when that fails;
        // for example [1] becomes an array and abc stays "abc".
        try
        {
            return JsonNode.Parse(raw);
        }
        catch
        {
            return JsonValue.Create(raw);
        }
    }

    /// <summary>
    /// Returns null for malformed JSON; callers then throw ESValueException, because null is
    /// neither an object, an array nor a number.
    /// </summary>
    private static JsonNode? TryParse(string raw)
    {
        try { return JsonNode.Parse(raw); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// A value counts as a number when it reads as any of these numeric types.
    /// </summary>
    private static bool IsNumber(JsonValue value) =>
        value.TryGetValue<byte>(out _) || value.TryGetValue<short>(out _) ||
        value.TryGetValue<int>(out _) || value.TryGetValue<long>(out _) ||
        value.TryGetValue<float>(out _) || value.TryGetValue<double>(out _) ||
        value.TryGetValue<decimal>(out _);

    /// <summary>
    /// The index defaults to the item name but is replaced by a non-empty DocumentIndex from an
    /// ESQueryResultRow. Routing comes from the row's Routing, or from the _routing text for other
    /// rows, and is left out when empty.
    /// </summary>
    private static JsonObject ActionEnvelope(string action, SQLItem item, RowInterface row)
    {
        var result = new JsonObject
        {
            ["_melsavel_action"] = action,
            ["_melsavel_index"] = item.Name
        };
        var routing = row is ESQueryResultRow queryRow ? queryRow.Routing : row.LastRaw("_routing");
        var targetIndex = row is ESQueryResultRow targetRow ? targetRow.DocumentIndex : null;
        if (!string.IsNullOrEmpty(targetIndex))
        {
            result["_melsavel_index"] = targetIndex;
        }
        if (!string.IsNullOrEmpty(routing))
        {
            result["_melsavel_routing"] = routing;
        }
        return result;
    }

    private static void AddConcurrency(JsonObject envelope, RowInterface row)
    {
        // Both values are added only when both are known; a row with only one gets neither. The
        // names mirror Elasticsearch's if_seq_no and if_primary_term write conditions.
        if (row is ESQueryResultRow { SequenceNumber: { } sequence, PrimaryTerm: { } term })
        {
            envelope["_melsavel_if_seq_no"] = sequence;
            envelope["_melsavel_if_primary_term"] = term;
        }
    }

    /// <summary>
    /// Prefers a non-empty DocumentID on an ESQueryResultRow and otherwise the row's _id text; a
    /// null or empty result makes callers emit an invalid envelope.
    /// </summary>
    private static string? RowID(RowInterface row) =>
        row is ESQueryResultRow { DocumentID: { Length: > 0 } id } ? id : row.LastRaw("_id");

    private static bool IsMetadata(string name) =>
        name is "_id" or "_index" or "_score" or "_routing";

    /// <summary>
    /// The returned string stands where a query would be, so callers pass it through unchanged
    /// until TryGetValidationError recognizes it.
    /// </summary>
    private static string InvalidAction(string message)
    {
        var result = new JsonObject
        {
            ["_melsavel_action"] = "invalid",
            ["_melsavel_error"] = message
        };
        return result.ToJsonString(PreviewJson);
    }

    /// <summary>
    /// Returns only string values; numbers, objects and missing keys give null.
    /// </summary>
    private static string? Text(JsonNode? value) =>
        value is JsonValue v && v.TryGetValue<string>(out var text) ? text : null;

    private static SQLResponse UnsupportedResponse() => new(false, "Unsupported Elasticsearch operation");

    // Remaining interface surface
    public string TableStructureQuery(SQLItem item) => "";
    public string TableIndexQuery(SQLItem item) => "";
    /// <summary>
    /// Returns a mapping envelope for the index instead of a creation statement.
    /// </summary>
    public string TableCreationQuery(SQLItem item)
    {
        var result = new JsonObject
        {
            ["_melsavel_action"] = "mapping",
            ["_melsavel_index"] = item.Name
        };
        return result.ToJsonString();
    }
    
    public List<string> TableCreationStatement(SQLItem item, QueryResultInterface res, bool dumpCompatible,
        bool includeSequencesAndDefineTypes = true) => [];
    public (List<string>, List<string>)
        TableSequenceAndDefineTypeStatements(SQLItem item, QueryResultInterface res) => ([], []);
    public string TableInfoQuery(SQLItem item) => "";
    public string DumpDatabaseHeader() => "";
    public string DumpDatabaseFooter() => "";
    public List<string> RestoreDatabaseCommand(SQL.Core.ConnectionParams p, string user, string password, string host, string port,
        bool useSocket, string socket, string database, List<string> options, string filePath, string version, bool gzip) => [];
    public List<string> BackupDatabaseCommand(SQL.Core.ConnectionParams p, string user, string password, string host, string port,
        bool useSocket, string socket, string database, List<string> options, string filePath, string version, bool gzip) => [];
    public bool HasSchema => false;
    public bool HasFunction => false;
    public bool HasSequences => false;
    public bool HasIndex => false;
    public bool HasTableColumn => false;
    public bool CanFilterProcessesInDatabase => false;
    public string BeginTransaction() => "";
    public string RollBackTransaction() => "";
    public string CommitTransaction() => "";
    public List<string> UpdateUserQuery(SQLUser user) => [];
    /// <summary>
    /// Bulk row inserts produce no statements; single rows go through InsertRowQuery.
    /// </summary>
    public List<string> InsertRowsQuery(SQLItem item, List<List<string>> values, List<ColumnInterface> columns, SQLOnDuplicate onDuplicate) => [];
    /// <summary>
    /// Truncation produces no statements, matching TruncateUnsupportedInterface.
    /// </summary>
    public List<string> TruncateItemQuery(SQLItem item) => [];
    public List<string> InsertItemQuery(SQLItem item) => [];
    public List<string> DeleteItemQuery(SQLItem item, bool ifExist) => [];
    public List<string> RenameItemQuery(SQLItem item) => [];
    public List<string> AlterItemQuery(SQLItem item) => [];
    public List<string> AlterTableUpdateViewQuery(SQLItem item) => [];
    public List<string> AlterTableUpdateFunctionQuery(SQLItem item) => [];
    public List<Dictionary<string, string>> SupportedEncodings() => [];
    /// <summary>
    /// Encoding changes are not applied; the requested name is echoed and CurrentEncoding stays
    /// UTF-8.
    /// </summary>
    public string ChangeEncoding(string encoding) => encoding;
    public string CurrentEncoding() => "UTF-8";
    public bool CanKillQuery => false;
    public List<string> ProcessListQuery(List<string> databases) => [];
    public List<string> KillProcessQuery(List<RowInterface> rows) => [];
    public List<string> CloneItemQuery(SQLItem item) => [];
    public void LoadTableForeignKey(SQLItem item) { }
    public bool CanIgnoreForeignKeyOnDelete => false;
    public bool CanCascadeOnDelete => false;
    public bool CanRestartIdentityOnTruncate => false;
    public bool CanCascadeOnTruncate => false;
    public bool ShouldDisableForeignKeyCheck => false;
    /// <summary>
    /// No table, view or function creation is offered, matching the empty statement lists above.
    /// </summary>
    public bool CanCreateTable => false;
    public bool CanCreateView => false;
    public bool CanCreateMaterializedView => false;
    public bool CanCreateFunction => false;
    public bool HasUserManagement => false;
    public Dictionary<string, string> VersionsSupported() => [];
    public List<string> DumpDatabaseOptions() => [];
    public List<string> DumpDatabaseDefaultOptions() => [];
    public List<string> RestoreDatabaseOptions() => [];
    public List<string> RestoreDatabaseDefaultOptions() => [];
    public bool SupportBackupAndRestore => false;
    public bool AllowAlterColumnPosition => false;
    public List<string> AlterTableDeleteContraint(SQLForeignKey key) => [];
    public List<string> AlterTableInsertConstraint(SQLForeignKey key) => [];
    public bool SupportSQLExportOptions => false;
    public bool SupportLimitQueryRowsReturned => false;
    public List<string> AllTableStatistics(string database, string schema) => [];
    public List<string> TableStatistic(string database, SQLItem item) => [];
    public List<string> TableOverview(string database, string schema) => [];
    public List<string> AlterTableCommentOnTableQuery(SQLItem item) => [];
    public bool AllowCommentOnTable => false;
    public bool HasTrigger => false;
    public List<string> TableTriggerQuery(SQLItem item) => [];
    public List<string> AlterTableInsertTrigger(SQLItem item, RowInterface row) => [];
    public List<string> AlterTableUpdateTrigger(SQLItem item, RowInterface row) => [];
    public bool HasCrossDatabaseForeignKey => false;
    public bool HasLazyLoadItems => false;
}
