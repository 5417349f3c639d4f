/*
 * Translates QueryParams into REST calls against an Elasticsearch HTTP client and wraps each
 * response in ESQueryResult. Execute routes by query type. Data text that is not JSON and has no
 * selected item goes to the _sql endpoint with cursor paging. A JSON body is either a search or a
 * document write, steered by _melsavel_ keys that are removed before the body is sent. Searches
 * reaching past 10000 hits, and unlimited exports, walk a point in time (PIT) with search_after.
 * Field mappings are cached per index under a lock. Each execute path sets IsBusy and records the
 * last error and message, which ErrorStatus and ErrorString read afterwards.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Drivers.ElasticSearch
{
    public sealed class ESConnection : ConnectionInterface, System.IDisposable
    {
        /// <summary>
        /// Sent both when a PIT is opened and on every page request against it, so each page renews
        /// the PIT's lifetime for this span.
        /// </summary>
        private const string KeepAlive = "2m";
        private readonly ESClient _client;
        /// <summary>
        /// Unique per connection and sent with plain searches and PIT opens, so repeated requests
        /// from one connection are routed to the same shard copies and scores and ordering stay
        /// consistent between pages.
        /// </summary>
        private readonly string _preference = "melsavel-" + System.Guid.NewGuid().ToString();
        private readonly object _mappingLock = new object();
        /// <summary>
        /// Index name to (field name to mapping), compared ordinally. LoadMapping writes it and
        /// Mapping reads it, both only inside _mappingLock.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, ESFieldMapping>> _mappings = new Dictionary<string, Dictionary<string, ESFieldMapping>>(System.StringComparer.Ordinal);
        /// <summary>
        /// Holds the exception from the last failed execute path and is reset to null on success.
        /// ErrorStatus classifies it.
        /// </summary>
        private System.Exception _lastError;
        private string _message = "";

        internal ESConnection(ESClient client)
        {
            _client = client;
        }

        /// <summary>
        /// Set at the start of Execute, ExecuteUnlimited and ExecuteSqlPages, and cleared in their
        /// finally blocks, so it drops back to false even when a run throws.
        /// </summary>
        public bool IsBusy { get; set; }

        public string ErrorString() => _message;
        /// <summary>
        /// Doubles single quotes for use inside SQL string literals, and null becomes empty; for
        /// example it's becomes it''s.
        /// </summary>
        public string Escape(string value) => (value ?? "").Replace("'", "''");
        /// <summary>
        /// Reports only whether the endpoint URL starts with https, not an actual cipher; for plain
        /// http it returns an empty string. TLSVersion below follows the same rule.
        /// </summary>
        public string SSLCipher() => _client.Endpoint.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase) ? "HTTPS" : "";
        public string TLSVersion() => _client.Endpoint.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase) ? "TLS" : "";
        /// <summary>
        /// Accepts any encoding without changing anything and reports success.
        /// </summary>
        public bool ChangeEncoding(string encoding) => true;

        /// <summary>
        /// Synchronous entry point. The start time is in Unix milliseconds, and any exception from
        /// ExecuteCore becomes a Failure result instead of propagating, after being stored for
        /// ErrorStatus.
        /// </summary>
        public QueryResultInterface Execute(QueryParams q)
        {
            var start = System.DateTimeOffset.Now.ToUnixTimeMilliseconds();
            IsBusy = true;
            try
            {
                var result = ExecuteCore(q, start);
                _lastError = null;
                _message = result.Message;
                return result;
            }
            catch (System.Exception ex)
            {
                _lastError = ex;
                _message = ex.Message;
                return ESQueryResult.Failure(start, ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Callback entry point. SQL text pages through ExecuteSqlPages. A JSON body with
        /// _melsavel_unlimited set to true streams every hit through ExecuteUnlimited. Anything
        /// else delivers one synchronous Execute result with finished set to true; that branch
        /// re-parses q.Raw itself.
        /// </summary>
        public void Execute(QueryParams q, ResultDelegate cb)
        {
            if (IsSqlQuery(q))
            {
                ExecuteSqlPages(q, cb);
                return;
            }

            // Unparsable or non-object text yields an empty object, so the unlimited flag then
            // reads false.
            var body = ParseObject(q.Raw);
            if (TakeBoolean(body, "_melsavel_unlimited"))
            {
                ExecuteUnlimited(q, body, cb);
            }
            else
            {
                cb(true, Execute(q));
            }
        }

        /// <summary>
        /// A 401 is checked first, whatever the error kind. Invalid endpoints and network errors
        /// map to host-and-port problems. A network error whose exception chain contains a
        /// SocketException with HostNotFound or NoData maps to an invalid host name. Non-HTTP
        /// exceptions and other HTTP errors give Unknown.
        /// </summary>
        internal ConnectionErrorStatus ErrorStatus()
        {
            if (_lastError is ESHttpException httpError)
            {
                if (httpError.StatusCode == 401)
                {
                    return ConnectionErrorStatus.AuthenticationFailed;
                }
                if (httpError.Kind == ESHttpErrorKind.InvalidEndpoint)
                {
                    return ConnectionErrorStatus.InvalidHostAndPort;
                }
                if (httpError.Kind == ESHttpErrorKind.Network)
                {
                    if (HasInner<SocketException>(httpError, socket => socket.SocketErrorCode == SocketError.HostNotFound || socket.SocketErrorCode == SocketError.NoData))
                    {
                        return ConnectionErrorStatus.InvalidHostName;
                    }
                    return ConnectionErrorStatus.InvalidHostAndPort;
                }
            }
            return ConnectionErrorStatus.Unknown;
        }

        /// <summary>
        /// GET on the endpoint root with no path segments; a response that is not a JSON object
        /// raises InvalidJson.
        /// </summary>
        internal JsonObject ServerInfo() => RequireObject(_client.Request("GET"));

        /// <summary>
        /// Resolves the wildcard to open indices only. ignore_unavailable and allow_no_indices make
        /// an empty cluster return an empty list instead of an error, and filter_path trims the
        /// response to the names.
        /// </summary>
        internal List<string> Indices()
        {
            var query = new List<KeyValuePair<string, string>>
            {
                Pair("expand_wildcards", "open"),
                Pair("ignore_unavailable", "true"),
                Pair("allow_no_indices", "true"),
                Pair("filter_path", "indices.name")
            };
            var response = RequireObject(_client.Request("GET", new[] { "_resolve", "index", "*" }, query));
            var values = new List<string>();
            if (response["indices"] is JsonArray indices)
            {
                foreach (var index in indices.OfType<JsonObject>())
                {
                    // Accepts the name under either "index" or "name"; entries with neither, or
                    // with an empty name, are skipped.
                    var name = Text(index["index"]) ?? Text(index["name"]);
                    if (!string.IsNullOrEmpty(name))
                    {
                        values.Add(name);
                    }
                }
            }
            // Sorted case-insensitively using the current culture, so the order shown can differ
            // between locales.
            return values.OrderBy(value => value, System.StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Builds mappings for top-level properties only, without descending into object
        /// sub-properties. The result replaces any cached entry for the index and is returned.
        /// </summary>
        internal IReadOnlyDictionary<string, ESFieldMapping> LoadMapping(string index)
        {
            var response = RequireObject(_client.Request("GET", new[] { index, "_mapping" }));
            var properties = new Dictionary<string, ESFieldMapping>(System.StringComparer.Ordinal);
            JsonObject mappings = null;
            // The response is keyed by concrete index names. If no key equals the requested name,
            // the first entry that has mappings.properties is used instead.
            if (response[index] is JsonObject indexInfo)
            {
                mappings = indexInfo["mappings"]?["properties"] as JsonObject;
            }
            if (mappings == null)
            {
                foreach (var info in response.Select(pair => pair.Value).OfType<JsonObject>())
                {
                    mappings = info["mappings"]?["properties"] as JsonObject;
                    if (mappings != null)
                    {
                        break;
                    }
                }
            }
            if (mappings != null)
            {
                foreach (var pair in mappings)
                {
                    if (!(pair.Value is JsonObject field))
                    {
                        continue;
                    }
                    // A field with child properties but no type is treated as "object". A field
                    // with neither gets an empty kind, which MappingDataType turns into
                    // MG_unknown.
                    var kind = Text(field["type"]) ?? (field["properties"] != null ? "object" : "");
                    string sortField = null;
                    // Text fields cannot be sorted directly, so an exact-string subfield is
                    // chosen: one named keyword first, then the ordinally smallest name. For
                    // example, title with subfields raw and keyword, both of type keyword, gives
                    // title.keyword; with only raw of type wildcard it gives title.raw; with no
                    // such subfield the sort field stays null.
                    if (kind == "text" && field["fields"] is JsonObject subFields)
                    {
                        var exact = subFields
                            .Where(value => value.Value is JsonObject sub && IsExactStringKind(Text(sub["type"])))
                            .Select(value => value.Key)
                            .OrderBy(value => value == "keyword" ? 0 : 1)
                            .ThenBy(value => value, System.StringComparer.Ordinal)
                            .ToList();
                        if (exact.Count > 0)
                        {
                            sortField = pair.Key + "." + exact[0];
                        }
                    }
                    else if (IsSortableKind(kind))
                    {
                        sortField = pair.Key;
                    }
                    properties[pair.Key] = new ESFieldMapping(MappingDataType(kind), kind, sortField);
                }
            }
            // An empty result is cached as well, overwriting earlier data, so calling LoadMapping
            // again refreshes the entry.
            lock (_mappingLock)
            {
                _mappings[index] = properties;
            }
            return properties;
        }

        /// <summary>
        /// The lock is released before loading, so two callers missing at once can both load, and
        /// the last write wins. A failed load returns an uncached empty map, so the next call tries
        /// again.
        /// </summary>
        internal IReadOnlyDictionary<string, ESFieldMapping> Mapping(string index)
        {
            lock (_mappingLock)
            {
                if (_mappings.TryGetValue(index, out var cached))
                {
                    return cached;
                }
            }
            try
            {
                return LoadMapping(index);
            }
            catch
            {
                return new Dictionary<string, ESFieldMapping>();
            }
        }

        private ESQueryResult ExecuteCore(QueryParams q, long start)
        {
            // A client configuration error fails every operation before any request is made, and
            // Execute turns it into a Failure result.
            if (_client.ConfigurationError != null)
            {
                throw _client.ConfigurationError;
            }
            switch (q.Type)
            {
                case QueryType.Info:
                    // Values are deep-cloned because a JsonNode can belong to only one parent, and
                    // attaching the originals to the new object would throw.
                    var info = ServerInfo();
                    var driver = new JsonObject
                    {
                        ["version"] = info["version"]?["number"]?.DeepClone(),
                        ["cluster_name"] = info["cluster_name"]?.DeepClone(),
                        ["node_name"] = info["name"]?.DeepClone(),
                        ["tagline"] = info["tagline"]?.DeepClone()
                    };
                    return ESQueryResult.FromObjects(new[] { driver }, "", "", null, start);
                case QueryType.Ping:
                    ServerInfo();
                    return ESQueryResult.Success(start);
                case QueryType.Item:
                    // Lists indices as rows with a single name column.
                    return ESQueryResult.FromObjects(Indices().Select(name => new JsonObject { ["name"] = name }), "", "", null, start);
                case QueryType.Database:
                    return ESQueryResult.Success(start);
                case QueryType.Data:
                case QueryType.Fetch:
                    // Data and Fetch share this path, but IsSqlQuery only accepts Data queries
                    // without an item, so Fetch always runs as a document query.
                    return IsSqlQuery(q) ? ExecuteSqlAll(q, start) : ExecuteDocumentQuery(q, start);
                default:
                    throw ESHttpException.InvalidEndpoint("Unsupported Elasticsearch operation");
            }
        }

        /// <summary>
        /// Every _melsavel_ control key is removed up front, so whatever remains in the body is
        /// sent unchanged as the search request. The unlimited flag is taken only to remove it.
        /// </summary>
        private ESQueryResult ExecuteDocumentQuery(QueryParams q, long start)
        {
            var body = ParseObject(q.Raw);
            var action = TakeText(body, "_melsavel_action");
            var invalid = TakeText(body, "_melsavel_error");
            TakeBoolean(body, "_melsavel_unlimited");
            var bodyIndex = TakeText(body, "_melsavel_index");
            var documentId = TakeText(body, "_melsavel_id");
            var routing = TakeText(body, "_melsavel_routing");
            var document = TakeObject(body, "_melsavel_document");
            var sequence = TakeLong(body, "_melsavel_if_seq_no");
            var primaryTerm = TakeLong(body, "_melsavel_if_primary_term");

            // Lets the caller carry an error message inside the body; a missing message falls back
            // to a generic one.
            if (action == "invalid")
            {
                throw ESHttpException.InvalidDocument(invalid ?? "Invalid Elasticsearch document");
            }
            // An item picked in the caller wins over _melsavel_index in the body.
            var index = q.Item?.Name;
            index = string.IsNullOrEmpty(index) ? (bodyIndex ?? "") : index;
            if (string.IsNullOrEmpty(index))
            {
                throw ESHttpException.InvalidEndpoint("An Elasticsearch index is required");
            }
            // Only the query clause is forwarded to _count, and other keys in the body are
            // ignored; with no query, match_all is used. RecordsAffected is set to the count.
            if (action == "count")
            {
                var countBody = new JsonObject { ["query"] = body["query"]?.DeepClone() ?? MatchAll() };
                var result = RequireObject(_client.Request("POST", new[] { index, "_count" }, null, countBody));
                var count = IntValue(result["count"]);
                var countResult = ESQueryResult.FromObjects(new[] { new JsonObject { ["count"] = count } }, q.Item?.Schema ?? "", index, null, start);
                countResult.RecordsAffected = count;
                return countResult;
            }
            if (action == "mapping")
            {
                // Keys are sorted recursively and the JSON is indented, so the same mapping always
                // renders as the same text in the single definition column.
                var mapping = SortJson(_client.GetMapping(index)).ToJsonString(new JsonSerializerOptions { WriteIndented = true });
                return ESQueryResult.FromObjects(new[] { new JsonObject { ["definition"] = mapping } }, q.Item?.Schema ?? "", index, null, start);
            }
            // A partial update: the Painless script copies each key of the document into _source
            // and leaves other fields alone. The changes travel as params, so the script source
            // stays the same text for every call. For example, changes {"a":1} applied to source
            // {"a":0,"b":2} give {"a":1,"b":2}.
            if (action == "update")
            {
                if (string.IsNullOrEmpty(documentId) || document == null)
                {
                    throw ESHttpException.InvalidDocument("Invalid Elasticsearch update request");
                }
                var script = new JsonObject
                {
                    ["lang"] = "painless",
                    ["source"] = "for (def entry : params.changes.entrySet()) { ctx._source[entry.getKey()] = entry.getValue(); }",
                    ["params"] = new JsonObject { ["changes"] = document.DeepClone() }
                };
                return WriteResult(_client.Request("POST", new[] { index, "_update", documentId }, WriteQuery(routing, sequence, primaryTerm), new JsonObject { ["script"] = script }), start);
            }
            if (action == "insert")
            {
                if (document == null)
                {
                    throw ESHttpException.InvalidDocument("Invalid Elasticsearch insert request");
                }
                // Without an id, POST to _doc lets the server assign one. With an id, PUT to
                // _create fails if the document already exists instead of overwriting it.
                var method = string.IsNullOrEmpty(documentId) ? "POST" : "PUT";
                var segments = string.IsNullOrEmpty(documentId) ? new[] { index, "_doc" } : new[] { index, "_create", documentId };
                // Concurrency values are not passed for inserts; only routing is.
                return WriteResult(_client.Request(method, segments, WriteQuery(routing, null, null), document), start);
            }
            if (action == "delete")
            {
                if (string.IsNullOrEmpty(documentId))
                {
                    throw ESHttpException.InvalidDocument("Invalid Elasticsearch delete request");
                }
                // Sequence number and primary term are added only when both are present; see
                // WriteQuery.
                return WriteResult(_client.Request("DELETE", new[] { index, "_doc", documentId }, WriteQuery(routing, sequence, primaryTerm)), start);
            }
            // Any other non-null action is rejected; a null action means a plain search.
            if (action != null)
            {
                throw ESHttpException.InvalidDocument("Unsupported Elasticsearch document operation");
            }
            // An empty body, after the control keys are stripped, becomes an explicit match_all
            // query.
            if (body.Count == 0)
            {
                body["query"] = MatchAll();
            }
            // The cached mapping is passed along so the result can type its columns by field.
            return ESQueryResult.FromSearch(SearchPage(index, body), q.Item?.Schema ?? "", index, Mapping(index), start);
        }

        /// <summary>
        /// A negative from is clamped to 0, and size defaults to 10 with a minimum of 1. If from +
        /// size exceeds 10000, the PIT path is used directly; for example, from 9995 and size 10
        /// gives 10005. Smaller windows still fall back to it when the index rejects them with a
        /// result-window error.
        /// </summary>
        private JsonObject SearchPage(string index, JsonObject body)
        {
            var offset = System.Math.Max(IntValue(body["from"]), 0);
            var size = System.Math.Max(IntValue(body["size"], 10), 1);
            if (offset + size > 10000)
            {
                return SearchDeepPage(index, body, offset, size);
            }
            try
            {
                return SearchIndex(index, body);
            }
            catch (ESHttpException ex) when (IsResultWindowError(ex))
            {
                return SearchDeepPage(index, body, offset, size);
            }
        }

        /// <summary>
        /// Plain paged search with the connection preference, so repeated pages hit the same shard
        /// copies.
        /// </summary>
        private JsonObject SearchIndex(string index, JsonObject body)
        {
            var query = new[] { Pair("preference", _preference) };
            return RequireObject(_client.Request("POST", new[] { index, "_search" }, query, SearchMetadataBody(body)));
        }

        /// <summary>
        /// Emulates from/size over a PIT. It first skips offset hits in batches that carry only
        /// sort values, then collects size hits. For example, offset 12000 and size 50 makes twelve
        /// skip requests of 1000 and then one request of 50. The reply is shaped like a search
        /// response so FromSearch can read it.
        /// </summary>
        private JsonObject SearchDeepPage(string index, JsonObject original, int offset, int size)
        {
            var pitId = OpenPit(index);
            try
            {
                var search = CloneObject(original);
                search.Remove("from");
                search.Remove("search_after");
                // from and search_after are removed because paging here uses its own search_after
                // cursor, and the sort gains a _shard_doc tiebreaker so that cursor is unique.
                search["sort"] = DeepPagingSort(original["sort"]);
                JsonArray searchAfter = null;
                var total = 0;
                var completeHits = new JsonArray();
                int? knownTotal = null;
                var batchSize = 1000;
                while (total < offset || completeHits.Count < size)
                {
                    var skipping = total < offset;
                    // Asks for the remaining hits to skip or to collect, clamped to between 1 and
                    // batchSize.
                    var requested = System.Math.Min(System.Math.Max(skipping ? offset - total : size - completeHits.Count, 1), batchSize);
                    var itemSearch = CloneObject(search);
                    itemSearch["size"] = requested;
                    itemSearch["pit"] = new JsonObject { ["id"] = pitId, ["keep_alive"] = KeepAlive };
                    // The total is counted only until one page has reported it; later pages skip
                    // that work.
                    itemSearch["track_total_hits"] = !knownTotal.HasValue;
                    if (searchAfter != null)
                    {
                        itemSearch["search_after"] = searchAfter.DeepClone();
                    }
                    // Skipped hits are only needed for their sort values, so source and sequence
                    // metadata are turned off. SearchMetadataBody still adds _routing to the empty
                    // fields list.
                    if (skipping)
                    {
                        itemSearch["_source"] = false;
                        itemSearch["fields"] = new JsonArray();
                        itemSearch["seq_no_primary_term"] = false;
                    }
                    JsonObject page;
                    try
                    {
                        page = SearchPit(itemSearch);
                    }
                    catch (ESHttpException ex) when (IsResultWindowError(ex) && requested > 1)
                    {
                        batchSize = System.Math.Max(requested / 2, 1);
                        continue;
                    }
                    // The PIT id returned by each response is used for the next request, and the
                    // latest one is closed at the end.
                    pitId = Text(page["pit_id"]) ?? pitId;
                    var outer = RequireObject(page["hits"]);
                    var hits = RequireArray(outer["hits"]);
                    // Read once from the first page; if the response carries no total, that page's
                    // hit count is used.
                    knownTotal = knownTotal ?? Total(outer, hits.Count);
                    if (hits.Count == 0)
                    {
                        break;
                    }
                    if (skipping)
                    {
                        total += hits.Count;
                    }
                    else
                    {
                        foreach (var hit in hits)
                        {
                            completeHits.Add(hit?.DeepClone());
                        }
                    }
                    // The last hit's non-empty sort array is the cursor for the next page; without
                    // it paging cannot continue, so InvalidJson is raised.
                    if (!(hits[hits.Count - 1] is JsonObject last) || !(last["sort"] is JsonArray lastSort) || lastSort.Count == 0)
                    {
                        throw new ESHttpException(ESHttpErrorKind.InvalidJson, "Elasticsearch returned invalid JSON");
                    }
                    searchAfter = (JsonArray)lastSort.DeepClone();
                    // A page shorter than requested means the data is exhausted.
                    if (hits.Count < requested)
                    {
                        break;
                    }
                }
                // The pit_id included here has already been closed by the finally block when the
                // caller receives this object.
                var result = new JsonObject { ["pit_id"] = pitId };
                result["hits"] = new JsonObject
                {
                    ["total"] = new JsonObject { ["value"] = knownTotal ?? completeHits.Count },
                    ["hits"] = completeHits
                };
                return result;
            }
            finally
            {
                // Runs on success and on failure. ClosePit swallows its own errors, so a failed
                // close does not replace the result or the original exception.
                ClosePit(pitId);
            }
        }

        /// <summary>
        /// Streams every matching hit through a PIT in pages of 500, calling the callback with
        /// finished false for each page. A final empty Success carrying the merged columns and the
        /// total row count follows with finished true. Any error instead yields a single Failure
        /// with finished true. Columns come from the first page, later pages merge into that list,
        /// and each page is rebound to it, so callers see one growing schema.
        /// </summary>
        private void ExecuteUnlimited(QueryParams q, JsonObject body, ResultDelegate cb)
        {
            var start = System.DateTimeOffset.Now.ToUnixTimeMilliseconds();
            IsBusy = true;
            string pitId = null;
            try
            {
                TakeText(body, "_melsavel_action");
                var bodyIndex = TakeText(body, "_melsavel_index");
                var index = q.Item?.Name;
                index = string.IsNullOrEmpty(index) ? (bodyIndex ?? "") : index;
                if (string.IsNullOrEmpty(index))
                {
                    throw ESHttpException.InvalidEndpoint("An Elasticsearch index is required");
                }
                // Checked after the control keys are removed, so a body that held only markers
                // still gets match_all.
                if (body.Count == 0)
                {
                    body["query"] = MatchAll();
                }
                body.Remove("from");
                body.Remove("search_after");
                const int pageSize = 500;
                pitId = OpenPit(index);
                JsonArray searchAfter = null;
                var trackTotalHits = true;
                List<ColumnInterface> columns = null;
                var total = 0;
                while (true)
                {
                    var pageBody = CloneObject(body);
                    pageBody["size"] = pageSize;
                    pageBody["pit"] = new JsonObject { ["id"] = pitId, ["keep_alive"] = KeepAlive };
                    // Replaces any caller sort with _shard_doc, which is unique within a PIT, so
                    // search_after resumes without repeating or skipping hits; output follows
                    // index order, not a user sort.
                    pageBody["sort"] = new JsonArray { "_shard_doc" };
                    pageBody["track_total_hits"] = trackTotalHits;
                    if (searchAfter != null)
                    {
                        pageBody["search_after"] = searchAfter.DeepClone();
                    }
                    var searchResponse = SearchPit(pageBody);
                    pitId = Text(searchResponse["pit_id"]) ?? pitId;
                    var hits = RequireArray(RequireObject(searchResponse["hits"])["hits"]);
                    if (hits.Count == 0)
                    {
                        break;
                    }
                    var result = ESQueryResult.FromSearch(searchResponse, q.Item?.Schema ?? "", index, Mapping(index), start);
                    if (columns == null)
                    {
                        columns = ESQueryResult.NormalizeColumns(result.Columns);
                    }
                    else
                    {
                        ESQueryResult.MergeColumns(columns, result.Columns);
                    }
                    result.RebindColumns(columns);
                    total += result.Rows.Count;
                    cb(false, result);
                    // Checked before the cursor is read, so a final short page does not need sort
                    // values.
                    if (hits.Count < pageSize)
                    {
                        break;
                    }
                    if (!(hits[hits.Count - 1] is JsonObject lastHit) || !(lastHit["sort"] is JsonArray lastSort) || lastSort.Count == 0)
                    {
                        throw new ESHttpException(ESHttpErrorKind.InvalidJson, "Elasticsearch returned invalid JSON");
                    }
                    searchAfter = (JsonArray)lastSort.DeepClone();
                    // The total is requested only on the first page.
                    trackTotalHits = false;
                }
                var info = ESQueryResult.Success(start);
                info.Columns = columns ?? new List<ColumnInterface>();
                info.RecordsAffected = total;
                cb(true, info);
                _lastError = null;
                _message = "Ok";
            }
            catch (System.Exception ex)
            {
                _lastError = ex;
                _message = ex.Message;
                cb(true, ESQueryResult.Failure(start, ex));
            }
            finally
            {
                if (!string.IsNullOrEmpty(pitId))
                {
                    ClosePit(pitId);
                }
                IsBusy = false;
            }
        }

        /// <summary>
        /// Collects every SQL page into one result. The failure page is returned if one arrives;
        /// ExecuteSqlPages reports errors through the callback rather than by throwing. Columns
        /// come from the first page that has any.
        /// </summary>
        private ESQueryResult ExecuteSqlAll(QueryParams q, long start)
        {
            var allRows = new List<RowInterface>();
            List<ColumnInterface> columns = null;
            ESQueryResult failure = null;
            ExecuteSqlPages(q, (finished, page) =>
            {
                if (page == null)
                {
                    return;
                }
                if (page.Status != QueryStatus.Success)
                {
                    failure = (ESQueryResult)page;
                }
                if (columns == null && page.Columns.Count > 0)
                {
                    columns = page.Columns;
                }
                allRows.AddRange(page.Rows);
            });
            if (failure != null)
            {
                return failure;
            }
            return new ESQueryResult
            {
                Status = QueryStatus.Success,
                Message = "Ok",
                Rows = allRows,
                Columns = columns ?? new List<ColumnInterface>(),
                RecordsAffected = allRows.Count,
                StartTime = start,
                EndTime = System.DateTimeOffset.Now.ToUnixTimeMilliseconds()
            };
        }

        /// <summary>
        /// Posts to _sql with format=json and fetch_size 1000. The first request carries the query,
        /// and later requests carry only the returned cursor. The schema is parsed from the first
        /// response and reused for every page. finished is true when no cursor comes back.
        /// </summary>
        private void ExecuteSqlPages(QueryParams q, ResultDelegate cb)
        {
            var start = System.DateTimeOffset.Now.ToUnixTimeMilliseconds();
            IsBusy = true;
            string cursor = null;
            try
            {
                // Trims whitespace and trailing semicolons; for example "SELECT 1 ; " becomes
                // "SELECT 1". Text that trims to nothing succeeds at once without a request.
                var sql = q.Raw.Trim().TrimEnd(';').Trim();
                if (sql.Length == 0)
                {
                    cb(true, ESQueryResult.Success(start));
                    return;
                }
                List<ESColumnData> schema = null;
                var first = true;
                do
                {
                    var sqlBody = first
                        ? new JsonObject { ["query"] = sql, ["fetch_size"] = 1000 }
                        : new JsonObject { ["cursor"] = cursor };
                    var response = RequireObject(_client.Request("POST", new[] { "_sql" }, new[] { Pair("format", "json") }, sqlBody));
                    if (first)
                    {
                        schema = ParseSqlColumns(response);
                        first = false;
                    }
                    var rows = RequireArray(response["rows"]);
                    cursor = Text(response["cursor"]);
                    var page = ESQueryResult.FromSql(rows, schema ?? new List<ESColumnData>(), start);
                    cb(string.IsNullOrEmpty(cursor), page);
                } while (!string.IsNullOrEmpty(cursor));
                _lastError = null;
                _message = "Ok";
            }
            catch (System.Exception ex)
            {
                _lastError = ex;
                _message = ex.Message;
                cb(true, ESQueryResult.Failure(start, ex));
            }
            finally
            {
                // A cursor is still set here only when the loop stopped before the last page. It
                // is closed on the server on a best-effort basis, and errors are ignored.
                if (!string.IsNullOrEmpty(cursor))
                {
                    try { _client.Request("POST", new[] { "_sql", "close" }, null, new JsonObject { ["cursor"] = cursor }); } catch { }
                }
                IsBusy = false;
            }
        }

        /// <summary>
        /// Requires a columns array in which every entry has a non-empty name and type; otherwise
        /// it raises InvalidJson. Each column's position is its order in the array.
        /// </summary>
        private static List<ESColumnData> ParseSqlColumns(JsonObject response)
        {
            if (!(response["columns"] is JsonArray columns))
            {
                throw new ESHttpException(ESHttpErrorKind.InvalidJson, "Elasticsearch returned invalid JSON");
            }
            var result = new List<ESColumnData>();
            foreach (var node in columns)
            {
                if (!(node is JsonObject item) || string.IsNullOrEmpty(Text(item["name"])) || string.IsNullOrEmpty(Text(item["type"])))
                {
                    throw new ESHttpException(ESHttpErrorKind.InvalidJson, "Elasticsearch returned invalid JSON");
                }
                var name = Text(item["name"]);
                var type = Text(item["type"]);
                result.Add(new ESColumnData(name, result.Count, ESQueryResult.TypeForSql(type), "", "", type));
            }
            return result;
        }

        /// <summary>
        /// Opens the PIT with the shared keep-alive and the connection preference; a response
        /// without an id raises InvalidJson.
        /// </summary>
        private string OpenPit(string index)
        {
            var response = RequireObject(_client.Request("POST", new[] { index, "_pit" }, new[] { Pair("keep_alive", KeepAlive), Pair("preference", _preference) }));
            var id = Text(response["id"]);
            return id ?? throw new ESHttpException(ESHttpErrorKind.InvalidJson, "Elasticsearch returned invalid JSON");
        }

        /// <summary>
        /// Sent to /_search without an index because the PIT already fixes the index.
        /// allow_partial_search_results=false makes a shard failure raise an error instead of
        /// silently dropping hits from a page.
        /// </summary>
        private JsonObject SearchPit(JsonObject body)
        {
            var query = new[] { Pair("allow_partial_search_results", "false") };
            return RequireObject(_client.Request("POST", new[] { "_search" }, query, SearchMetadataBody(body)));
        }

        /// <summary>
        /// Best-effort close; any failure is ignored.
        /// </summary>
        private void ClosePit(string id)
        {
            try
            {
                _client.Request("DELETE", new[] { "_pit" }, null, new JsonObject { ["id"] = id });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Works on a copy, so the caller's body is unchanged. It requests sequence numbers,
        /// primary terms and _routing so hits carry the values the write actions accept back. A
        /// caller's explicit seq_no_primary_term is kept, and a fields value that is present but
        /// not an array is left untouched.
        /// </summary>
        private static JsonObject SearchMetadataBody(JsonObject input)
        {
            var body = CloneObject(input);
            if (!body.ContainsKey("seq_no_primary_term"))
            {
                body["seq_no_primary_term"] = true;
            }
            if (body["fields"] is JsonArray fields)
            {
                if (!fields.Any(node => Text(node) == "_routing"))
                {
                    fields.Add("_routing");
                }
            }
            else if (!body.ContainsKey("fields"))
            {
                body["fields"] = new JsonArray { "_routing" };
            }
            return body;
        }

        /// <summary>
        /// A missing or empty sort becomes _score descending. _doc, whether a string or an object
        /// key, becomes _shard_doc, and _shard_doc ascending is appended when absent. For example,
        /// ["price"] gives ["price", {"_shard_doc":{"order":"asc"}}]. Non-string values and entries
        /// that are neither values nor objects are dropped.
        /// </summary>
        private static JsonArray DeepPagingSort(JsonNode raw)
        {
            var sort = new JsonArray();
            var hasShardDoc = false;
            var sortArray = raw as JsonArray;
            if (sortArray == null || sortArray.Count == 0)
            {
                sort.Add(new JsonObject { ["_score"] = new JsonObject { ["order"] = "desc" } });
                sortArray = new JsonArray();
            }
            foreach (var node in sortArray)
            {
                if (node is JsonValue)
                {
                    var field = Text(node);
                    if (field != null)
                    {
                        var replacement = field == "_doc" ? "_shard_doc" : field;
                        hasShardDoc = hasShardDoc || replacement == "_shard_doc";
                        sort.Add(replacement);
                    }
                }
                else if (node is JsonObject keyword)
                {
                    var copy = CloneObject(keyword);
                    if (copy.TryGetPropertyValue("_doc", out var order))
                    {
                        copy.Remove("_doc");
                        copy["_shard_doc"] = order?.DeepClone();
                    }
                    hasShardDoc = hasShardDoc || copy.ContainsKey("_shard_doc");
                    sort.Add(copy);
                }
            }
            if (!hasShardDoc)
            {
                sort.Add(new JsonObject { ["_shard_doc"] = new JsonObject { ["order"] = "asc" } });
            }
            return sort;
        }

        /// <summary>
        /// refresh=wait_for makes the write return only after the change is visible to search, so a
        /// following search reflects it. The concurrency pair is added only when both values are
        /// present.
        /// </summary>
        private static List<KeyValuePair<string, string>> WriteQuery(string routing, long? sequence, long? primaryTerm)
        {
            var query = new List<KeyValuePair<string, string>> { Pair("refresh", "wait_for") };
            if (!string.IsNullOrEmpty(routing))
            {
                query.Add(Pair("routing", routing));
            }
            if (sequence.HasValue && primaryTerm.HasValue)
            {
                query.Add(Pair("if_seq_no", sequence.Value.ToString(CultureInfo.InvariantCulture)));
                query.Add(Pair("if_primary_term", primaryTerm.Value.ToString(CultureInfo.InvariantCulture)));
            }
            return query;
        }

        /// <summary>
        /// RecordsAffected is 1 unless the outcome is noop. IsWriteConfirmed is true only for the
        /// four known outcomes, so a missing or unknown result still counts as Success but is not
        /// confirmed.
        /// </summary>
        private static ESQueryResult WriteResult(JsonNode responseNode, long start)
        {
            var response = RequireObject(responseNode);
            var result = ESQueryResult.Success(start);
            var outcome = Text(response["result"]);
            result.RecordsAffected = outcome == "noop" ? 0 : 1;
            result.IsWriteConfirmed = outcome == "created" || outcome == "updated" || outcome == "deleted" || outcome == "noop";
            return result;
        }

        private static bool IsSqlQuery(QueryParams query)
        {
            var trimmed = (query.Raw ?? "").TrimStart();
            // SQL means a Data query with no selected item whose text, after leading whitespace,
            // is non-empty and does not start with a brace.
            return query.Type == QueryType.Data && query.Item == null && trimmed.Length > 0 && !trimmed.StartsWith("{");
        }

        private static bool IsResultWindowError(ESHttpException error)
        {
            // Needs status 400 and one of two message phrases, matched case-insensitively.
            return error.StatusCode == 400 && (error.Message.IndexOf("max_result_window", System.StringComparison.OrdinalIgnoreCase) >= 0 || error.Message.IndexOf("result window is too large", System.StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static DataType MappingDataType(string kind)
        {
            // Matched case-insensitively. An empty kind is unknown, and every unlisted kind,
            // including text, keyword, date and ip, maps to string.
            switch ((kind ?? "").ToLowerInvariant())
            {
                case "boolean": return DataType.MG_bool;
                case "byte": case "long": case "short": case "integer": case "double": case "float": case "half_float": case "scaled_float": case "unsigned_long": return DataType.MG_number;
                case "object": case "flattened": return DataType.MG_json;
                case "nested": return DataType.MG_array;
                case "": return DataType.MG_unknown;
                default: return DataType.MG_string;
            }
        }

        private static bool IsExactStringKind(string kind)
        {
            return kind == "keyword" || kind == "constant_keyword" || kind == "wildcard";
        }

        /// <summary>
        /// text, object and nested are missing from the list, so such fields get no sort field
        /// unless an exact subfield exists.
        /// </summary>
        private static bool IsSortableKind(string kind)
        {
            switch ((kind ?? "").ToLowerInvariant())
            {
                case "boolean":
                case "byte":
                case "date":
                case "date_nanos":
                case "double":
                case "float":
                case "half_float":
                case "integer":
                case "ip":
                case "keyword":
                case "long":
                case "scaled_float":
                case "short":
                case "unsigned_long":
                case "constant_keyword":
                case "wildcard":
                case "version":
                    return true;
                default:
                    return false;
            }
        }

        private static JsonObject MatchAll() => new JsonObject { ["match_all"] = new JsonObject() };

        /// <summary>
        /// Rebuilds objects with keys in ordinal order, keeps array order, and clones leaves, so
        /// the output shares no nodes with the input.
        /// </summary>
        private static JsonNode SortJson(JsonNode value)
        {
            if (value is JsonObject input)
            {
                var output = new JsonObject();
                foreach (var pair in input.OrderBy(pair => pair.Key, System.StringComparer.Ordinal))
                {
                    output[pair.Key] = SortJson(pair.Value);
                }
                return output;
            }
            if (value is JsonArray array)
            {
                var output = new JsonArray();
                foreach (var item in array)
                {
                    output.Add(SortJson(item));
                }
                return output;
            }
            return value?.DeepClone();
        }

        private static JsonObject CloneObject(JsonObject value) => (JsonObject)value.DeepClone();

        /// <summary>
        /// Lenient parsing: blank, invalid or non-object JSON yields an empty object instead of an
        /// error.
        /// </summary>
        private static JsonObject ParseObject(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return new JsonObject();
            }
            try
            {
                return JsonNode.Parse(text) as JsonObject ?? new JsonObject();
            }
            catch
            {
                return new JsonObject();
            }
        }

        private static JsonObject RequireObject(JsonNode value)
        {
            return value as JsonObject ?? throw new ESHttpException(ESHttpErrorKind.InvalidJson, "Elasticsearch returned invalid JSON");
        }

        private static JsonArray RequireArray(JsonNode value)
        {
            return value as JsonArray ?? throw new ESHttpException(ESHttpErrorKind.InvalidJson, "Elasticsearch returned invalid JSON");
        }

        /// <summary>
        /// Returns only JSON string values; numbers and booleans give null, so a numeric
        /// _melsavel_id, for example, is treated as absent.
        /// </summary>
        private static string Text(JsonNode value)
        {
            return value is JsonValue raw && raw.TryGetValue<string>(out var text) ? text : null;
        }

        /// <summary>
        /// Tries int, then long cast to int; strings and fractional numbers give the fallback, so
        /// "10" as a string returns the fallback.
        /// </summary>
        private static int IntValue(JsonNode value, int fallback = 0)
        {
            if (value is JsonValue raw && raw.TryGetValue<int>(out var number))
            {
                return number;
            }
            if (value is JsonValue whole && whole.TryGetValue<long>(out var wholeNumber))
            {
                return (int)wholeNumber;
            }
            return fallback;
        }

        /// <summary>
        /// Accepts both a total object with a value field and a plain numeric total.
        /// </summary>
        private static int Total(JsonObject container, int fallback)
        {
            if (container["total"] is JsonObject total)
            {
                return IntValue(total["value"], fallback);
            }
            return IntValue(container["total"], fallback);
        }

        private static KeyValuePair<string, string> Pair(string key, string value) => new KeyValuePair<string, string>(key, value);

        /// <summary>
        /// The Take helpers read a key and then remove it even when its type does not match, so a
        /// wrongly typed marker is still stripped from the body.
        /// </summary>
        private static string TakeText(JsonObject value, string key)
        {
            var text = Text(value[key]);
            value.Remove(key);
            return text;
        }

        private static long? TakeLong(JsonObject value, string key)
        {
            long? result = null;
            if (value[key] is JsonValue raw && raw.TryGetValue<long>(out var number))
            {
                result = number;
            }
            value.Remove(key);
            return result;
        }

        private static bool TakeBoolean(JsonObject value, string key)
        {
            // Only a JSON true counts; the string "true" reads as false.
            var result = value[key] is JsonValue raw && raw.TryGetValue<bool>(out var flag) && flag;
            value.Remove(key);
            return result;
        }

        private static JsonObject TakeObject(JsonObject value, string key)
        {
            // Cloned, so the result can be attached elsewhere after the key is removed.
            var result = value[key] is JsonObject raw ? CloneObject(raw) : null;
            value.Remove(key);
            return result;
        }

        /// <summary>
        /// Checks the exception itself and then each InnerException in turn.
        /// </summary>
        private static bool HasInner<T>(System.Exception error, System.Func<T, bool> predicate) where T : System.Exception
        {
            for (var current = error; current != null; current = current.InnerException)
            {
                if (current is T typed && predicate(typed))
                {
                    return true;
                }
            }
            return false;
        }

        public void Dispose()
        {
            // Releases the client; the connection cannot be used afterwards.
            _client.Dispose();
        }
    }
}
