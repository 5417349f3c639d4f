/*
 * Answers JSON requests from a script runtime by reading the "op" member, running the matching
 * MongoDB command or helper through MongoScriptNativeClient, and wrapping the result or error
 * message in a success or failure JSON envelope. Cursors opened by a script are kept in a
 * MongoScriptCursorRegistry under integer handles; later requests page through them, count or
 * explain them, and Load is the callback that runs the actual find or aggregate. The default
 * database, cancellation flag, count of in-flight host calls and last activity time are shared
 * under one lock so another thread can cancel or watch the host. BeginStatement is called before
 * each statement to reset printed output, the database switch, the value ceiling and cancellation,
 * and Dispose releases the cursors and then the native client.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace MelsaVel.Source.Drivers.Mongo
{
    /// <summary>
    /// Owns the native client and the cursor registry; disposing the host releases both.
    /// </summary>
    internal sealed class MongoScriptHost : IDisposable
    {
        /// <summary>
        /// Page size handed to a cursor's Page call for each "cursorFetch" request.
        /// </summary>
        private const int PageSize = 1000;
        /// <summary>
        /// Count passed to the registry's Prune at the start of every statement.
        /// </summary>
        private const int RetainedCursors = 64;

        /// <summary>
        /// Every server round trip in this class goes through this wrapper around the client
        /// pointer given to the constructor.
        /// </summary>
        private readonly MongoScriptNativeClient native;
        private readonly MongoScriptCursorRegistry cursors = new MongoScriptCursorRegistry();
        /// <summary>
        /// Output lines recorded during the current statement; BeginStatement clears them and
        /// RecordPrintedLine stops adding once the statement is cancelled.
        /// </summary>
        private readonly List<string> printedLines = new List<string>();
        /// <summary>
        /// Guards selectedDatabase, cancelled, activeHostCalls and lastActivityUtc; printedLines,
        /// DatabaseSwitch and ValueCeiling are not read or written under it.
        /// </summary>
        private readonly object stateLock = new object();
        /// <summary>
        /// Default database used by requests that carry no non-empty "db"; changed by the
        /// constructor, UseDatabase and RebindDatabase.
        /// </summary>
        private string selectedDatabase;
        private bool cancelled;
        /// <summary>
        /// A counter rather than a flag, so overlapping Handle and Drain calls each add one and
        /// HasActiveHostCall stays true until all have returned.
        /// </summary>
        private int activeHostCalls;
        /// <summary>
        /// Refreshed when a statement begins and when any host call starts or ends.
        /// </summary>
        private DateTime lastActivityUtc = DateTime.UtcNow;
        private bool disposed;

        /// <summary>
        /// A null or empty database becomes "test", and a negative ceiling is clamped, so -5 is
        /// stored as 0.
        /// </summary>
        internal MongoScriptHost(IntPtr client, string database, long valueCeiling)
        {
            native = new MongoScriptNativeClient(client);
            selectedDatabase = ResolveDatabase(database);
            ValueCeiling = Math.Max(0L, valueCeiling);
        }

        internal string Database
        {
            get
            {
                lock (stateLock)
                {
                    return selectedDatabase;
                }
            }
        }

        /// <summary>
        /// Returns the live list, not a copy, so a caller holding it sees later lines and the Clear
        /// done by the next BeginStatement.
        /// </summary>
        internal IReadOnlyList<string> PrintedLines
        {
            get
            {
                return printedLines;
            }
        }

        /// <summary>
        /// Name set by a "useDatabase" request in the current statement, or null if there was none;
        /// BeginStatement resets it.
        /// </summary>
        internal string DatabaseSwitch { get; private set; }

        /// <summary>
        /// Never negative; Drain and ExplainCursor pass it on, while FetchCursor and CountCursor
        /// load with a ceiling of 0 instead.
        /// </summary>
        internal long ValueCeiling { get; private set; }

        internal bool IsCancelled
        {
            get
            {
                lock (stateLock)
                {
                    return cancelled;
                }
            }
        }

        internal DateTime LastActivityUtc
        {
            get
            {
                lock (stateLock)
                {
                    return lastActivityUtc;
                }
            }
        }

        /// <summary>
        /// True while at least one Handle or Drain call has started and not yet returned.
        /// </summary>
        internal bool HasActiveHostCall
        {
            get
            {
                lock (stateLock)
                {
                    return activeHostCalls > 0;
                }
            }
        }

        /// <summary>
        /// Must run before each statement. The cancelled flag is cleared only after the cursor
        /// pruning, output reset and native BeginStatement, so a cancellation from the previous
        /// statement stays in force until this point.
        /// </summary>
        internal void BeginStatement(long valueCeiling)
        {
            cursors.Prune(RetainedCursors);
            printedLines.Clear();
            DatabaseSwitch = null;
            ValueCeiling = Math.Max(0L, valueCeiling);
            native.BeginStatement();
            lock (stateLock)
            {
                cancelled = false;
                lastActivityUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Only the first call after a BeginStatement reaches CancelCurrentOperation; repeated
        /// calls return early. The native call is made after the lock is released, so readers of
        /// the state are not held up by it.
        /// </summary>
        internal void MarkCancelled()
        {
            lock (stateLock)
            {
                if (cancelled)
                {
                    return;
                }
                cancelled = true;
            }
            native.CancelCurrentOperation();
        }

        /// <summary>
        /// Removes every open cursor before changing the default, so handles issued earlier are no
        /// longer in the registry; a null or empty name becomes "test".
        /// </summary>
        internal void RebindDatabase(string database)
        {
            cursors.RemoveAll();
            lock (stateLock)
            {
                selectedDatabase = ResolveDatabase(database);
            }
        }

        /// <summary>
        /// Returns false without storing the line once the statement is cancelled, which lets the
        /// caller stop producing output.
        /// </summary>
        internal bool RecordPrintedLine(string line)
        {
            if (IsCancelled)
            {
                return false;
            }
            printedLines.Add(line);
            return true;
        }

        /// <summary>
        /// Delegates the conversion of canonical extended JSON straight to the native client.
        /// </summary>
        internal string RelaxedJson(string canonicalJson)
        {
            return native.RelaxedJson(canonicalJson);
        }

        /// <summary>
        /// Counts itself as a host call for its whole run, including every error path, through the
        /// finally block. A cancelled statement gets a failure envelope with code 0 before the
        /// request is parsed. A missing or non-string "op" reports the whole request text as
        /// unknown. Malformed JSON and any other exception also end up as a failure envelope; only
        /// MongoScriptExecutionException keeps its own Code, all others use 0.
        /// </summary>
        internal string Handle(string requestJson)
        {
            BeginHostCall();
            try
            {
                if (IsCancelled)
                {
                    return MongoScriptJson.Failure("The script was cancelled.", 0);
                }

                // The document is disposed after Perform returns; Perform yields a string, so
                // nothing refers to the parsed elements afterwards.
                using (JsonDocument document = JsonDocument.Parse(requestJson))
                {
                    JsonElement request = document.RootElement;
                    string operation = StringValue(request, "op");
                    if (operation == null)
                    {
                        throw new MongoScriptException(MongoScriptText.UnknownOperation(requestJson));
                    }
                    return MongoScriptJson.Success(Perform(operation, request));
                }
            }
            catch (MongoScriptExecutionException exception)
            {
                return MongoScriptJson.Failure(exception.Message, exception.Code);
            }
            catch (MongoScriptException exception)
            {
                return MongoScriptJson.Failure(exception.Message, 0);
            }
            catch (Exception exception)
            {
                return MongoScriptJson.Failure(exception.Message, 0);
            }
            finally
            {
                EndHostCall();
            }
        }

        /// <summary>
        /// Loads every document still left in the cursor using the current ValueCeiling. There is
        /// no catch here, so an unknown handle or a server error propagates to the caller instead
        /// of becoming a failure envelope.
        /// </summary>
        internal MongoScriptDocumentBatch Drain(int handle)
        {
            BeginHostCall();
            try
            {
                MongoScriptCursor cursor = cursors.Get(handle);
                return cursor.Remaining(current => Load(current, ValueCeiling));
            }
            finally
            {
                EndHostCall();
            }
        }

        /// <summary>
        /// Lookup that reports a MongoScriptException from the registry as false with an empty
        /// collection name and isFind false; other exceptions still propagate.
        /// </summary>
        internal bool TryGetCursorDescription(int handle, out string collection, out bool isFind)
        {
            try
            {
                MongoScriptCursor cursor = cursors.Get(handle);
                collection = cursor.Collection;
                isFind = cursor.IsFind;
                return true;
            }
            catch (MongoScriptException)
            {
                collection = string.Empty;
                isFind = false;
                return false;
            }
        }

        /// <summary>
        /// Each branch returns JSON text that Handle wraps in the success envelope;
        /// "dropCollection" and "collectionStats" build their command documents inline, and an
        /// unrecognised op reports its own name as unknown.
        /// </summary>
        private string Perform(string operation, JsonElement request)
        {
            switch (operation)
            {
                case "currentDatabase":
                    return MongoScriptJson.JsonString(Database);
                case "useDatabase":
                    return UseDatabase(request);
                case "listCollections":
                    return ListCollections(request);
                case "openCursor":
                    return OpenCursor(request);
                case "cursorConfigure":
                    return ConfigureCursor(request);
                case "cursorFetch":
                    return FetchCursor(request);
                case "cursorCount":
                    return CountCursor(request);
                case "cursorExplain":
                    return ExplainCursor(request);
                case "cursorClose":
                    return CloseCursor(request);
                case "command":
                    return RunCommand(request);
                case "countDocuments":
                    return CountDocuments(request);
                case "estimatedDocumentCount":
                    return EstimatedCount(request);
                case "distinct":
                    return Distinct(request);
                case "insertOne":
                    return Insert(request, false);
                case "insertMany":
                    return Insert(request, true);
                case "update":
                    return Update(request, false);
                case "replace":
                    return Update(request, true);
                case "delete":
                    return Delete(request);
                case "findAndModify":
                    return FindAndModify(request);
                case "bulkWrite":
                    return BulkWrite(request);
                case "createIndex":
                    return CreateIndex(request);
                case "dropIndex":
                    return DropIndex(request);
                case "listIndexes":
                    return ListIndexes(request);
                case "dropCollection":
                    return Command("{\"drop\":" + MongoScriptJson.JsonString(CollectionName(request)) + "}", request);
                case "renameCollection":
                    return RenameCollection(request);
                case "collectionStats":
                    return Command("{\"collStats\":" + MongoScriptJson.JsonString(CollectionName(request)) + "}", request);
                case "newObjectId":
                    return MongoScriptJson.JsonString(MongoScriptObjectId.Generate());
                case "hexToBase64":
                    return HexToBase64(request);
                case "encodeUuid":
                    return EncodeUuid(request);
                case "sleep":
                    return Sleep(request);
                default:
                    throw new MongoScriptException(MongoScriptText.UnknownOperation(operation));
            }
        }

        /// <summary>
        /// A "kind" of exactly "aggregate" opens an aggregate cursor; any other value, or none,
        /// opens a find cursor. A missing pipeline becomes "[]" and a missing filter "{}", while
        /// options or projection are skipped when absent or the JSON literal null. The reply is the
        /// handle as invariant text, so handle 7 is returned as 7.
        /// </summary>
        private string OpenCursor(JsonElement request)
        {
            MongoScriptCursorOptions options = MongoScriptCursorOptions.None;
            MongoScriptCursor.CursorKind kind;
            string primary;

            if (StringValue(request, "kind") == "aggregate")
            {
                kind = MongoScriptCursor.CursorKind.Aggregate;
                primary = RawJson(request, "pipeline") ?? "[]";
                string rawOptions = RawJson(request, "options");
                if (rawOptions != null && rawOptions != "null")
                {
                    ApplyAggregateOptions(rawOptions, ref options);
                }
            }
            else
            {
                kind = MongoScriptCursor.CursorKind.Find;
                primary = RawJson(request, "filter") ?? "{}";
                string projection = RawJson(request, "projection");
                if (projection != null && projection != "null")
                {
                    options.Projection = projection;
                }
            }

            MongoScriptCursor cursor = cursors.Open(kind, primary, DatabaseName(request), CollectionName(request), options);
            return cursor.Handle.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A missing handle or key reports the closed-cursor message rather than a validation
        /// error; a missing value is passed as "null". The reply is JSON null.
        /// </summary>
        private string ConfigureCursor(JsonElement request)
        {
            int? handle = IntegerValue(request, "handle");
            string key = StringValue(request, "key");
            if (!handle.HasValue || key == null)
            {
                throw new MongoScriptException("This cursor has already been closed.");
            }
            cursors.Get(handle.Value).Configure(key, RawJson(request, "value") ?? "null");
            return "null";
        }

        /// <summary>
        /// Loads with a ceiling of 0 and replies with an object like {"docs":[...],"done":false},
        /// where done comes from the page.
        /// </summary>
        private string FetchCursor(JsonElement request)
        {
            int handle = RequiredHandle(request);
            MongoScriptCursorPage page = cursors.Get(handle).Page(PageSize, current => Load(current, 0L));
            return "{\"docs\":" + page.Batch.JsonArray + ",\"done\":" + (page.Done ? "true" : "false") + "}";
        }

        /// <summary>
        /// Find cursors are counted on the server with a count command built from the cursor's
        /// filter and database, using 0 when "n" is missing. Aggregate cursors are counted by
        /// loading their remaining results and taking the number of JSON entries.
        /// </summary>
        private string CountCursor(JsonElement request)
        {
            MongoScriptCursor cursor = cursors.Get(RequiredHandle(request));
            if (cursor.IsFind)
            {
                string document = "{\"count\":" + MongoScriptJson.JsonString(cursor.Collection) + ",\"query\":" + cursor.FilterJson + "}";
                return (MongoScriptJson.Number(Command(document, cursor.Database), "n") ?? 0).ToString(CultureInfo.InvariantCulture);
            }
            return cursor.Remaining(value => Load(value, 0L)).Json.Count.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Rebuilds the cursor's find or aggregate command, wraps it in an explain command with
        /// "queryPlanner" as the default verbosity, and runs it against the cursor's own database,
        /// not the request's.
        /// </summary>
        private string ExplainCursor(JsonElement request)
        {
            MongoScriptCursor cursor = cursors.Get(RequiredHandle(request));
            string source = cursor.IsFind
                ? MongoScriptCommandBuilder.Find(cursor.Collection, cursor.FilterJson, cursor.Options, ValueCeiling)
                : MongoScriptCommandBuilder.Aggregate(cursor.Collection, cursor.PipelineJson, cursor.Options);
            string verbosity = StringValue(request, "verbosity") ?? "queryPlanner";
            return Command("{\"explain\":" + source + ",\"verbosity\":" + MongoScriptJson.JsonString(verbosity) + "}", cursor.Database);
        }

        /// <summary>
        /// Missing or non-integer handles are a no-op, so closing twice still replies JSON null.
        /// </summary>
        private string CloseCursor(JsonElement request)
        {
            int? handle = IntegerValue(request, "handle");
            if (handle.HasValue)
            {
                cursors.Close(handle.Value);
            }
            return "null";
        }

        /// <summary>
        /// Only hint, collation, batchSize, maxTimeMS and allowDiskUse are copied into the options;
        /// every other member is silently ignored.
        /// </summary>
        private static void ApplyAggregateOptions(string raw, ref MongoScriptCursorOptions options)
        {
            foreach (MongoScriptJson.MemberValue member in MongoScriptJson.Members(raw))
            {
                string key = member.Key;
                if (key == "hint" || key == "collation" || key == "batchSize" || key == "maxTimeMS" || key == "allowDiskUse")
                {
                    options.Apply(member.Key, member.Value);
                }
            }
        }

        /// <summary>
        /// Callback given to the cursor's Page and Remaining calls. A find passes the ceiling both
        /// into the find options and to the native call; an aggregate uses the options JSON, or
        /// "{}" when that is null, with the pipeline as decorated by the options.
        /// </summary>
        private MongoScriptDocumentBatch Load(MongoScriptCursor cursor, long ceiling)
        {
            if (cursor.IsFind)
            {
                return native.Find(cursor.Database, cursor.Collection, cursor.Options.FindOptionsJson(ceiling, 0), cursor.FilterJson, ceiling);
            }
            return native.Aggregate(
                cursor.Database,
                cursor.Collection,
                cursor.Options.AggregateOptionsJson(0) ?? "{}",
                cursor.Options.DecoratedPipeline(cursor.PipelineJson),
                ceiling);
        }

        /// <summary>
        /// A missing or empty "db" is reported as an unknown "use" operation. Unlike
        /// RebindDatabase, open cursors are kept, and DatabaseSwitch records the name for the
        /// caller.
        /// </summary>
        private string UseDatabase(JsonElement request)
        {
            string database = StringValue(request, "db");
            if (string.IsNullOrEmpty(database))
            {
                throw new MongoScriptException(MongoScriptText.UnknownOperation("use"));
            }
            lock (stateLock)
            {
                selectedDatabase = database;
            }
            DatabaseSwitch = database;
            return "null";
        }

        /// <summary>
        /// Names are quoted and joined, so collections a and b become ["a","b"].
        /// </summary>
        private string ListCollections(JsonElement request)
        {
            IReadOnlyList<string> names = native.ListCollections(DatabaseName(request));
            return "[" + string.Join(",", names.Select(name => MongoScriptJson.JsonString(name))) + "]";
        }

        private string RunCommand(JsonElement request)
        {
            return Command(RawJson(request, "command") ?? "{}", request);
        }

        /// <summary>
        /// Runs the command against the request's "db", or the current default when that is missing
        /// or empty.
        /// </summary>
        private string Command(string document, JsonElement request)
        {
            return Command(document, DatabaseName(request));
        }

        /// <summary>
        /// All command paths end here; the database name is used as given.
        /// </summary>
        private string Command(string document, string database)
        {
            return native.Command(database, document);
        }

        /// <summary>
        /// Server-side count with the request's filter ("{}" when absent); a reply without "n"
        /// gives 0.
        /// </summary>
        private string CountDocuments(JsonElement request)
        {
            string response = Command(
                "{\"count\":" + MongoScriptJson.JsonString(CollectionName(request)) + ",\"query\":" + (RawJson(request, "filter") ?? "{}") + "}",
                request);
            return (MongoScriptJson.Number(response, "n") ?? 0).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Same count command without a query, so the whole collection is counted.
        /// </summary>
        private string EstimatedCount(JsonElement request)
        {
            string response = Command("{\"count\":" + MongoScriptJson.JsonString(CollectionName(request)) + "}", request);
            return (MongoScriptJson.Number(response, "n") ?? 0).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A missing field becomes an empty key and a missing filter "{}"; the reply is the
        /// server's "values" array, or "[]" if it has none.
        /// </summary>
        private string Distinct(JsonElement request)
        {
            string response = Command(
                "{\"distinct\":" + MongoScriptJson.JsonString(CollectionName(request)) +
                ",\"key\":" + MongoScriptJson.JsonString(StringValue(request, "field") ?? string.Empty) +
                ",\"query\":" + (RawJson(request, "filter") ?? "{}") + "}",
                request);
            return MongoScriptJson.Member(response, "values") ?? "[]";
        }

        /// <summary>
        /// insertMany splits the "documents" array into its top-level elements; insertOne wraps the
        /// single document. Each one gets an _id before sending, and all go in one insert command.
        /// The server reply is not read: insertedCount is the number of documents sent, so an empty
        /// array sends an empty insert and reports 0.
        /// </summary>
        private string Insert(JsonElement request, bool many)
        {
            List<string> documents = many
                ? MongoScriptJson.TopLevelElements(RawJson(request, "documents") ?? "[]")
                : new List<string> { RawJson(request, "document") ?? "{}" };
            List<string> prepared = new List<string>();
            List<string> identifiers = new List<string>();
            foreach (string document in documents)
            {
                string identifier;
                prepared.Add(PrepareInsert(document, out identifier));
                identifiers.Add(identifier);
            }
            Command(
                "{\"insert\":" + MongoScriptJson.JsonString(CollectionName(request)) + ",\"documents\":[" + string.Join(",", prepared) + "]}",
                request);
            return "{\"insertedIds\":[" + string.Join(",", identifiers) + "],\"insertedCount\":" + identifiers.Count.ToString(CultureInfo.InvariantCulture) + "}";
        }

        /// <summary>
        /// A document that already has an _id is sent unchanged and that raw value is reported.
        /// Otherwise the trimmed text must begin with { and end with }, and a new ObjectId is
        /// written as the first member: { "a": 1 } becomes {"_id":{"$oid":"..."},"a": 1}, and {}
        /// becomes {"_id":{"$oid":"..."}} with no trailing comma.
        /// </summary>
        private static string PrepareInsert(string document, out string identifier)
        {
            identifier = MongoScriptJson.Member(document, "_id") ?? string.Empty;
            if (identifier.Length > 0)
            {
                return document;
            }
            string trimmed = document.Trim();
            if (!trimmed.StartsWith("{", StringComparison.Ordinal) || !trimmed.EndsWith("}", StringComparison.Ordinal))
            {
                throw new MongoScriptException(MongoScriptText.InvalidDocument(document));
            }
            identifier = "{\"$oid\":\"" + MongoScriptObjectId.Generate() + "\"}";
            string content = trimmed.Substring(1, trimmed.Length - 2).Trim();
            return "{\"_id\":" + identifier + (content.Length == 0 ? string.Empty : ",") + content + "}";
        }

        /// <summary>
        /// A replace always targets one document because multi is forced to false; a missing update
        /// document becomes "{}".
        /// </summary>
        private string Update(JsonElement request, bool isReplace)
        {
            return Command(
                MongoScriptCommandBuilder.Update(
                    CollectionName(request),
                    RawJson(request, "filter") ?? "{}",
                    RawJson(request, "update") ?? "{}",
                    !isReplace && BooleanValue(request, "multi"),
                    MongoScriptJson.Options(RawJson(request, "options"))),
                request);
        }

        /// <summary>
        /// Without a boolean "multi" true, only a single matching document is targeted.
        /// </summary>
        private string Delete(JsonElement request)
        {
            return Command(
                MongoScriptCommandBuilder.Delete(
                    CollectionName(request),
                    RawJson(request, "filter") ?? "{}",
                    BooleanValue(request, "multi"),
                    MongoScriptJson.Options(RawJson(request, "options"))),
                request);
        }

        /// <summary>
        /// The update is passed as null when absent, and "remove" is false unless given as the JSON
        /// literal true.
        /// </summary>
        private string FindAndModify(JsonElement request)
        {
            return Command(
                MongoScriptCommandBuilder.FindAndModify(
                    CollectionName(request),
                    RawJson(request, "filter") ?? "{}",
                    RawJson(request, "update"),
                    BooleanValue(request, "remove"),
                    MongoScriptJson.Options(RawJson(request, "options"))),
                request);
        }

        /// <summary>
        /// Each operation is sent as its own command, in order. Totals are summed from the replies:
        /// for example an insert reply with n 2 and an update reply with n 1, nModified 0 and an
        /// upserted member give insertedCount 2, matchedCount 1, modifiedCount 0 and upsertedCount
        /// 1. A reply with an upserted member adds exactly one to upsertedCount. If a command
        /// throws, earlier operations have already run and no totals are returned.
        /// </summary>
        private string BulkWrite(JsonElement request)
        {
            List<string> operations = MongoScriptJson.TopLevelElements(RawJson(request, "operations") ?? "[]");
            long inserted = 0;
            long matched = 0;
            long modified = 0;
            long deleted = 0;
            long upserted = 0;
            foreach (string operation in operations)
            {
                MongoScriptCommandBuilder.BulkStatement statement = MongoScriptCommandBuilder.BulkOperation(operation, CollectionName(request));
                string response = Command(statement.Document, request);
                switch (statement.Kind)
                {
                    case MongoScriptCommandBuilder.BulkKind.Insert:
                        inserted += MongoScriptJson.Number(response, "n") ?? 0;
                        break;
                    case MongoScriptCommandBuilder.BulkKind.Update:
                        matched += MongoScriptJson.Number(response, "n") ?? 0;
                        modified += MongoScriptJson.Number(response, "nModified") ?? 0;
                        if (MongoScriptJson.Member(response, "upserted") != null)
                        {
                            upserted++;
                        }
                        break;
                    case MongoScriptCommandBuilder.BulkKind.Delete:
                        deleted += MongoScriptJson.Number(response, "n") ?? 0;
                        break;
                }
            }
            return
                "{\"insertedCount\":" + inserted.ToString(CultureInfo.InvariantCulture) +
                ",\"matchedCount\":" + matched.ToString(CultureInfo.InvariantCulture) +
                ",\"modifiedCount\":" + modified.ToString(CultureInfo.InvariantCulture) +
                ",\"deletedCount\":" + deleted.ToString(CultureInfo.InvariantCulture) +
                ",\"upsertedCount\":" + upserted.ToString(CultureInfo.InvariantCulture) + "}";
        }

        /// <summary>
        /// Missing keys become "{}"; the options are parsed by MongoScriptJson.Options before the
        /// builder sees them.
        /// </summary>
        private string CreateIndex(JsonElement request)
        {
            return Command(
                MongoScriptCommandBuilder.CreateIndex(
                    CollectionName(request),
                    RawJson(request, "keys") ?? "{}",
                    MongoScriptJson.Options(RawJson(request, "options"))),
                request);
        }

        /// <summary>
        /// A missing index becomes "*", which MongoDB's dropIndexes treats as every index except
        /// _id.
        /// </summary>
        private string DropIndex(JsonElement request)
        {
            return Command(
                "{\"dropIndexes\":" + MongoScriptJson.JsonString(CollectionName(request)) + ",\"index\":" + (RawJson(request, "index") ?? "\"*\"") + "}",
                request);
        }

        /// <summary>
        /// Each entry from the native client is inserted into the array as returned.
        /// </summary>
        private string ListIndexes(JsonElement request)
        {
            return "[" + string.Join(",", native.ListIndexes(DatabaseName(request), CollectionName(request))) + "]";
        }

        /// <summary>
        /// MongoDB runs renameCollection against admin with full namespaces, so both names are
        /// prefixed with the same database: db shop, collection a and target b become shop.a to
        /// shop.b. A missing target gives just "shop.".
        /// </summary>
        private string RenameCollection(JsonElement request)
        {
            string database = DatabaseName(request);
            string source = database + "." + CollectionName(request);
            string target = database + "." + (StringValue(request, "target") ?? string.Empty);
            string command = "{\"renameCollection\":" + MongoScriptJson.JsonString(source) + ",\"to\":" + MongoScriptJson.JsonString(target) +
                ",\"dropTarget\":" + (BooleanValue(request, "dropTarget") ? "true" : "false") + "}";
            return Command(command, "admin");
        }

        /// <summary>
        /// A missing or non-string hex value, or one DataFromHex rejects with null, is reported as
        /// an invalid HexData document.
        /// </summary>
        private static string HexToBase64(JsonElement request)
        {
            string text = StringValue(request, "hex");
            byte[] data = text == null ? null : MongoScriptObjectId.DataFromHex(text);
            if (data == null)
            {
                throw new MongoScriptException(MongoScriptText.InvalidDocument("HexData"));
            }
            return MongoScriptJson.JsonString(Convert.ToBase64String(data));
        }

        /// <summary>
        /// Without a value a fresh random Guid is used, and the tag defaults to UUID. The two are
        /// joined into constructor text such as UUID("...") and parsed by the codec; the reply
        /// carries the bytes as base64, the binary subtype and the value lower-cased.
        /// </summary>
        private static string EncodeUuid(JsonElement request)
        {
            string value = StringValue(request, "value") ?? Guid.NewGuid().ToString();
            string tag = StringValue(request, "tag") ?? "UUID";
            MongoDBBinaryValue? parsed = MongoDBUuidCodec.ParseWrapper(tag + "(\"" + value + "\")");
            if (parsed == null)
            {
                throw new MongoScriptException(MongoScriptText.InvalidDocument(tag + "(" + value + ")"));
            }
            MongoDBBinaryValue binary = parsed.Value;
            return "{\"base64\":" + MongoScriptJson.JsonString(Convert.ToBase64String(binary.Bytes)) +
                ",\"subtype\":" + binary.Subtype.ToString(CultureInfo.InvariantCulture) +
                ",\"text\":" + MongoScriptJson.JsonString(value.ToLowerInvariant()) + "}";
        }

        /// <summary>
        /// Missing, NaN, infinite, zero or negative durations return at once. Longer waits are
        /// capped at 60000 ms, so 100000 waits 60 seconds. The loop checks cancellation every 20 ms
        /// and throws an execution error with code 0, which Handle turns into a failure envelope.
        /// </summary>
        private string Sleep(JsonElement request)
        {
            double? milliseconds = DoubleValue(request, "ms");
            if (!milliseconds.HasValue || double.IsNaN(milliseconds.Value) || double.IsInfinity(milliseconds.Value) || milliseconds.Value <= 0)
            {
                return "null";
            }
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(Math.Min(milliseconds.Value, 60000.0));
            while (DateTime.UtcNow < deadline)
            {
                if (IsCancelled)
                {
                    throw new MongoScriptExecutionException(0, "The script was cancelled.", null);
                }
                System.Threading.Thread.Sleep(20);
            }
            return "null";
        }

        /// <summary>
        /// Paired with EndHostCall in try/finally blocks; both refresh the activity time.
        /// </summary>
        private void BeginHostCall()
        {
            lock (stateLock)
            {
                activeHostCalls++;
                lastActivityUtc = DateTime.UtcNow;
            }
        }

        private void EndHostCall()
        {
            lock (stateLock)
            {
                activeHostCalls--;
                lastActivityUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Null or empty becomes "test"; any other name is kept as given.
        /// </summary>
        private static string ResolveDatabase(string database)
        {
            return string.IsNullOrEmpty(database) ? "test" : database;
        }

        /// <summary>
        /// A missing, non-string or empty "db" falls back to the current default.
        /// </summary>
        private string DatabaseName(JsonElement request)
        {
            string database = StringValue(request, "db");
            return database == null || database.Length == 0 ? Database : database;
        }

        /// <summary>
        /// A missing or non-string collection becomes an empty string and is passed on as such.
        /// </summary>
        private static string CollectionName(JsonElement request)
        {
            return StringValue(request, "collection") ?? string.Empty;
        }

        /// <summary>
        /// Returns null only when the property is absent; a present value of any kind is converted
        /// by MongoScriptJson.RawJson.
        /// </summary>
        private static string RawJson(JsonElement request, string key)
        {
            JsonElement value;
            return request.TryGetProperty(key, out value) ? MongoScriptJson.RawJson(value) : null;
        }

        /// <summary>
        /// Non-string kinds give null, so {"db":5} is treated like a missing db.
        /// </summary>
        private static string StringValue(JsonElement request, string key)
        {
            JsonElement value;
            return request.TryGetProperty(key, out value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }

        /// <summary>
        /// Absent keys and numbers that are fractional or outside int range give null; for a
        /// present value that is not a JSON number, TryGetInt32 throws InvalidOperationException
        /// rather than returning false.
        /// </summary>
        private static int? IntegerValue(JsonElement request, string key)
        {
            JsonElement value;
            int number;
            return request.TryGetProperty(key, out value) && value.TryGetInt32(out number) ? number : (int?)null;
        }

        /// <summary>
        /// Absent keys give null; for a present value that is not a JSON number, TryGetDouble
        /// throws InvalidOperationException.
        /// </summary>
        private static double? DoubleValue(JsonElement request, string key)
        {
            JsonElement value;
            double number;
            return request.TryGetProperty(key, out value) && value.TryGetDouble(out number) ? number : (double?)null;
        }

        /// <summary>
        /// Only the JSON literals true and false count; a missing key, a string "true" or a number
        /// all give false.
        /// </summary>
        private static bool BooleanValue(JsonElement request, string key)
        {
            JsonElement value;
            return request.TryGetProperty(key, out value) &&
                (value.ValueKind == JsonValueKind.True || value.ValueKind == JsonValueKind.False) &&
                value.GetBoolean();
        }

        /// <summary>
        /// A missing or non-integer handle reports the closed-cursor message.
        /// </summary>
        private static int RequiredHandle(JsonElement request)
        {
            int? handle = IntegerValue(request, "handle");
            if (!handle.HasValue)
            {
                throw new MongoScriptException("This cursor has already been closed.");
            }
            return handle.Value;
        }

        /// <summary>
        /// A second call does nothing; open cursors are removed before the native client is
        /// disposed.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            cursors.RemoveAll();
            native.Dispose();
        }
    }
}
