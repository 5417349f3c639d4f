/*
 * Wraps an HTTP transport to issue Elasticsearch REST calls and turns their JSON replies into
 * typed results, throwing an invalid-JSON error whenever a reply lacks the shape a method needs.
 * Every operation goes through Request, which checks in order the disposed flag, any stored
 * construction error and the presence of a transport. Search methods clone the caller's body and
 * ask for sequence numbers, primary terms and the _routing field, which the update and delete
 * methods can send back as routing and optimistic concurrency guards. Point-in-time paging runs
 * OpenPointInTime, then SearchPointInTime, then ClosePointInTime; SQL paging runs Sql(query), then
 * Sql(cursor), then CloseSqlCursor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace MelsaVel.Source.Drivers.ElasticSearch
{
    internal sealed class ESClient : IDisposable
    {
        private ESHttpTransport? _transport;
        private bool _disposed;
        /// <summary>
        /// A random value fixed for each instance; Search and OpenPointInTime both send it as the
        /// preference parameter, so repeated searches from one client are routed to the same shard
        /// copies.
        /// </summary>
        private readonly string _searchPreference = "melsavel-" + Guid.NewGuid();

        internal string Endpoint { get; }

        /// <summary>
        /// Set only when the transport could not be built; Endpoint then holds the raw input string
        /// instead of a normalized URI.
        /// </summary>
        internal Exception? ConfigurationError { get; }

        /// <summary>
        /// A bad transport setup does not make construction throw: the exception is stored and
        /// rethrown by every later Request, so callers can create the client first and report the
        /// error when they use it.
        /// </summary>
        internal ESClient(string endpoint, string port, string user, string password, int tlsMode, string? caCertificatePath)
        {
            try
            {
                var transport = new ESHttpTransport(endpoint, port, user, password, tlsMode, caCertificatePath);
                _transport = transport;
                Endpoint = transport.Endpoint.AbsoluteUri;
            }
            catch (Exception exception)
            {
                Endpoint = endpoint ?? "";
                ConfigurationError = exception;
            }
        }

        internal JsonNode Request(string method, IReadOnlyList<string>? path = null, IReadOnlyList<KeyValuePair<string, string>>? queryItems = null, JsonNode? body = null)
        {
            ThrowIfDisposed();
            if (ConfigurationError is not null)
                throw ConfigurationError;

            // The field is read once, so the null check and the call use the same instance.
            var transport = _transport;
            if (transport is null)
                throw ESHttpException.InvalidEndpoint(Endpoint);

            return transport.Request(method, path, queryItems, body);
        }

        internal JsonObject GetServerInfo()
        {
            return RequireObject(Request("GET"));
        }

        /// <summary>
        /// Lists open indices matching every name; ignore_unavailable and allow_no_indices make an
        /// empty cluster return an empty list rather than an error, and filter_path trims the
        /// reply.
        /// </summary>
        internal IReadOnlyList<string> GetIndices()
        {
            var query = new List<KeyValuePair<string, string>>
            {
                Pair("expand_wildcards", "open"),
                Pair("ignore_unavailable", "true"),
                Pair("allow_no_indices", "true"),
                Pair("filter_path", "indices.name"),
            };
            var result = RequireObject(Request("GET", new[] { "_resolve", "index", "*" }, query));

            var indices = new List<string>();
            if (result["indices"] is JsonArray values)
            {
                foreach (var value in values)
                {
                    if (value is not JsonObject index)
                        continue;

                    // The "index" key is tried before "name"; entries with neither as a non-empty
                    // string are skipped.
                    var name = StringValue(index["index"]) ?? StringValue(index["name"]);
                    if (!string.IsNullOrEmpty(name))
                        indices.Add(name);
                }
            }

            // Sorted case-insensitively by the current culture, so "beta", "Alpha" becomes
            // "Alpha", "beta"; duplicates are kept.
            indices.Sort(StringComparer.CurrentCultureIgnoreCase);
            return indices;
        }

        internal ESSearchResponse Search(string index, JsonObject body)
        {
            var query = new[] { Pair("preference", _searchPreference) };
            var searchBody = SearchBodyIncludingDocumentMetadata(body);
            return ParseSearchResponse(Request("POST", new[] { index, "_search" }, query, searchBody));
        }

        internal JsonObject UpdateDocument(
            string index,
            string id,
            JsonObject document,
            string? routing,
            long? sequenceNumber,
            long? primaryTerm)
        {
            // The script copies each key of changes into _source, so only the listed fields
            // change. For example, changes {"a":1} on source {"a":0,"b":2} gives {"a":1,"b":2}.
            // The document is cloned because System.Text.Json throws when a node that already has
            // a parent is added elsewhere.
            var script = new JsonObject
            {
                ["script"] = new JsonObject
                {
                    ["lang"] = "painless",
                    ["source"] = "for (def entry : params.changes.entrySet()) { ctx._source[entry.getKey()] = entry.getValue(); }",
                    ["params"] = new JsonObject
                    {
                        ["changes"] = document.DeepClone(),
                    },
                },
            };

            var result = Request("POST", new[] { index, "_update", id }, WriteQueryItems(routing, sequenceNumber, primaryTerm), script);
            return RequireObject(result);
        }

        internal JsonObject IndexDocument(string index, string? id, JsonObject document, string? routing)
        {
            // With an id, PUT to _create makes the server reject an id that already exists instead
            // of overwriting it; without one, POST to _doc lets the server assign the id.
            var useClientId = !string.IsNullOrEmpty(id);
            var method = useClientId ? "PUT" : "POST";
            var path = useClientId ? new[] { index, "_create", id! } : new[] { index, "_doc" };
            var result = Request(method, path, WriteQueryItems(routing, null, null), document);
            return RequireObject(result);
        }

        internal JsonObject DeleteDocument(string index, string id, string? routing, long? sequenceNumber, long? primaryTerm)
        {
            var result = Request(
                "DELETE",
                new[] { index, "_doc", id },
                WriteQueryItems(routing, sequenceNumber, primaryTerm));
            return RequireObject(result);
        }

        /// <summary>
        /// A reply whose id is missing or empty counts as invalid JSON, so the returned id is never
        /// empty.
        /// </summary>
        internal string OpenPointInTime(string index, string keepAlive)
        {
            var query = new[]
            {
                Pair("keep_alive", keepAlive),
                Pair("preference", _searchPreference),
            };
            var result = RequireObject(Request("POST", new[] { index, "_pit" }, query));
            var id = StringValue(result["id"]);
            if (string.IsNullOrEmpty(id))
                throw InvalidJson();
            return id!;
        }

        /// <summary>
        /// No index goes in the path because the pit object the body is expected to carry selects
        /// it; allow_partial_search_results=false turns shard failures into errors instead of short
        /// pages.
        /// </summary>
        internal ESSearchResponse SearchPointInTime(JsonObject body)
        {
            var query = new[] { Pair("allow_partial_search_results", "false") };
            var searchBody = SearchBodyIncludingDocumentMetadata(body);
            return ParseSearchResponse(Request("POST", new[] { "_search" }, query, searchBody));
        }

        internal void ClosePointInTime(string id)
        {
            Request("DELETE", new[] { "_pit" }, null, new JsonObject { ["id"] = id });
        }

        internal long Count(string index, JsonObject body)
        {
            var result = RequireObject(Request("POST", new[] { index, "_count" }, null, body));
            // The count is accepted as either a long or an int value.
            if (!IntegerValue(result["count"], out var count))
                throw InvalidJson();
            return count;
        }

        internal JsonObject GetMapping(string index)
        {
            return RequireObject(Request("GET", new[] { index, "_mapping" }));
        }

        internal ESSqlResponse Sql(string query, int fetchSize)
        {
            var body = new JsonObject { ["query"] = query };
            // fetch_size is sent only when positive; zero or a negative value leaves the server
            // default.
            if (fetchSize > 0)
                body["fetch_size"] = fetchSize;

            var result = Request("POST", new[] { "_sql" }, new[] { Pair("format", "json") }, body);
            // A first page must carry column definitions, so their absence is an error here.
            return ParseSqlResponse(result, requiresColumns: true);
        }

        internal ESSqlResponse Sql(string cursor)
        {
            var result = Request(
                "POST",
                new[] { "_sql" },
                new[] { Pair("format", "json") },
                new JsonObject { ["cursor"] = cursor });
            // Continuation pages may omit columns, so rows are then not checked against a column
            // count.
            return ParseSqlResponse(result, requiresColumns: false);
        }

        internal void CloseSqlCursor(string cursor)
        {
            Request("POST", new[] { "_sql", "close" }, null, new JsonObject { ["cursor"] = cursor });
        }

        /// <summary>
        /// Drops the transport without marking the client disposed; later Request calls fail with
        /// the invalid-endpoint error unless a construction error is thrown first. After Dispose
        /// this does nothing.
        /// </summary>
        internal void Invalidate()
        {
            if (_disposed)
                return;

            _transport?.Invalidate();
            _transport = null;
        }

        /// <summary>
        /// Every write waits for a refresh so the change is visible to the next search. Guards are
        /// added only when both numbers are given; one alone is ignored. For example, routing "r1",
        /// sequence 7 and term 2 give refresh=wait_for, routing=r1, if_seq_no=7, if_primary_term=2.
        /// </summary>
        private static List<KeyValuePair<string, string>> WriteQueryItems(string? routing, long? sequenceNumber, long? primaryTerm)
        {
            var items = new List<KeyValuePair<string, string>>
            {
                Pair("refresh", "wait_for"),
            };
            if (!string.IsNullOrEmpty(routing))
                items.Add(Pair("routing", routing!));
            if (sequenceNumber.HasValue && primaryTerm.HasValue)
            {
                // Invariant culture keeps the numbers free of locale-specific formatting.
                items.Add(Pair("if_seq_no", sequenceNumber.Value.ToString(CultureInfo.InvariantCulture)));
                items.Add(Pair("if_primary_term", primaryTerm.Value.ToString(CultureInfo.InvariantCulture)));
            }
            return items;
        }

        private static JsonObject SearchBodyIncludingDocumentMetadata(JsonObject body)
        {
            // The clone leaves the caller's body unchanged.
            var requestBody = body.DeepClone().AsObject();
            // Added only when absent, so a caller's explicit false is kept.
            if (!requestBody.ContainsKey("seq_no_primary_term"))
                requestBody["seq_no_primary_term"] = true;

            // An existing array gets _routing appended once: ["title"] becomes
            // ["title","_routing"]. A fields value that is present but not an array is left alone.
            if (requestBody["fields"] is JsonArray fields)
            {
                var alreadyIncludesRouting = fields.Any(value => string.Equals(StringValue(value), "_routing", StringComparison.Ordinal));
                if (!alreadyIncludesRouting)
                    fields.Add("_routing");
            }
            else if (!requestBody.ContainsKey("fields"))
            {
                requestBody["fields"] = new JsonArray { "_routing" };
            }

            return requestBody;
        }

        private static ESSearchResponse ParseSearchResponse(JsonNode value)
        {
            var result = RequireObject(value);
            // Any hit that is not an object fails the whole parse rather than being skipped.
            if (result["hits"] is not JsonObject hits || hits["hits"] is not JsonArray rawHits)
                throw InvalidJson();

            var documents = new List<JsonObject>(rawHits.Count);
            foreach (var rawHit in rawHits)
            {
                if (rawHit is not JsonObject hit)
                    throw InvalidJson();

                documents.Add(hit);
            }

            long total;
            // Total may be a plain number or an object such as {"value":10000,"relation":"gte"},
            // which yields 10000; otherwise it falls back to the number of hits in this page.
            if (IntegerValue(hits["total"], out var rawTotal))
            {
                total = rawTotal;
            }
            else if (hits["total"] is JsonObject totalObject && IntegerValue(totalObject["value"], out var objectTotal))
            {
                total = objectTotal;
            }
            else
            {
                total = documents.Count;
            }

            // pit_id is null when the reply has none.
            var pointInTimeID = StringValue(result["pit_id"]);
            return new ESSearchResponse(documents, total, pointInTimeID);
        }

        private static ESSqlResponse ParseSqlResponse(JsonNode value, bool requiresColumns)
        {
            var result = RequireObject(value);
            if (result["rows"] is not JsonArray rawRows)
                throw InvalidJson();

            var columns = new List<ESSqlColumn>();
            if (result.ContainsKey("columns"))
            {
                if (result["columns"] is not JsonArray rawColumns)
                    throw InvalidJson();

                foreach (var rawColumn in rawColumns)
                {
                    if (rawColumn is not JsonObject column)
                        throw InvalidJson();

                    var name = StringValue(column["name"]);
                    var type = StringValue(column["type"]);
                    // An empty column name is accepted, but a missing name or an empty type is
                    // not.
                    if (name is null || string.IsNullOrEmpty(type))
                        throw InvalidJson();

                    columns.Add(new ESSqlColumn(name, type!));
                }
            }
            else if (requiresColumns)
            {
                throw InvalidJson();
            }

            var rows = new List<JsonArray>(rawRows.Count);
            foreach (var rawRow in rawRows)
            {
                // Once columns are known, each row must have exactly one cell per column.
                if (rawRow is not JsonArray row || (columns.Count > 0 && row.Count != columns.Count))
                    throw InvalidJson();

                rows.Add(row);
            }

            string? cursor = null;
            // A JSON null cursor reads as a null node and is treated like a missing one; any other
            // value must be a non-empty string.
            if (result["cursor"] is not null)
            {
                cursor = StringValue(result["cursor"]);
                if (string.IsNullOrEmpty(cursor))
                    throw InvalidJson();
            }

            return new ESSqlResponse(columns, rows, cursor);
        }

        private static JsonObject RequireObject(JsonNode? value)
        {
            return value as JsonObject ?? throw InvalidJson();
        }

        private static string? StringValue(JsonNode? value)
        {
            // Only JSON strings convert; numbers, booleans and null give null.
            return value is JsonValue jsonValue && jsonValue.TryGetValue<string>(out var result) ? result : null;
        }

        private static bool IntegerValue(JsonNode? value, out long result)
        {
            if (value is JsonValue jsonValue)
            {
                // long is tried before int; a fractional or non-numeric value returns false with
                // result 0.
                if (jsonValue.TryGetValue<long>(out result))
                    return true;
                if (jsonValue.TryGetValue<int>(out var intResult))
                {
                    result = intResult;
                    return true;
                }
            }

            result = 0;
            return false;
        }

        private static KeyValuePair<string, string> Pair(string key, string value)
        {
            return new KeyValuePair<string, string>(key, value);
        }

        private static ESHttpException InvalidJson()
        {
            return new ESHttpException(ESHttpErrorKind.InvalidJson, "Elasticsearch returned invalid JSON");
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(ESClient));
        }

        /// <summary>
        /// Calling this again does nothing; afterwards every Request throws
        /// ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;
            _transport?.Dispose();
            _transport = null;
        }
    }
}
