/*
 * Runs MongoDB requests over a native client handle through the mongoc and libbson interop in
 * MGDatabase, and returns the results as MGQueryResult objects. A request goes one of three ways.
 * Mongo shell syntax goes to a MongoScriptRuntime that is created once and shared. Text starting
 * with "{" is sent as a raw database command. Other text is parsed as a dotted
 * "db.<segment>.<cmd>(...)" form and routed to Find, Insert, Delete or Count. The callback
 * overload streams data with cb(false, result) and always ends with one cb(true, result) whose
 * Rows is empty. Script runs share one lock-guarded set of state: the runtime, the cancellation
 * source of the latest run, and a disposed flag.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows;
using SimpleJSON;

namespace MelsaVel.Source.Drivers.Mongo
{
    /// <summary>
    /// MongoDB connection implementation for executing database commands and managing connections.
    /// </summary>
    internal class MGConnection : SQL.Interfaces.ConnectionInterface
    {
        /// <summary>
        /// Passed as the client to every mongoc_client_* call in this class and to the script
        /// runtime; IntPtr.Zero makes both Execute overloads end at once with "Connection error".
        /// </summary>
        public IntPtr Pt { get; set; }
        /// <summary>
        /// Database name for raw commands and listings; the Execute paths fall back to "test" when
        /// it is empty or whitespace, but the script runtime and the dotted-command path receive it
        /// as it is.
        /// </summary>
        public string Name { get; set; } = "";
        public bool IsBusy { get; set; }
        /// <summary>
        /// Largest number of rows handed to one streaming callback after a shell script finishes;
        /// for example, 10,000 rows go out as 4096, 4096 and 1808.
        /// </summary>
        private const int MongoShellCallbackBatchSize = 4096;
        /// <summary>
        /// Message used whenever mongoc returns no cursor for a command or find.
        /// </summary>
        private const string MongoCommandCursorError =
            "MongoDB did not return a cursor for this query.";
        /// <summary>
        /// Guards scriptRuntime, scriptCancellation and isMongoScriptDisposed, so that cancel and
        /// dispose calls from other threads see a consistent state.
        /// </summary>
        private readonly object scriptRuntimeLock = new object();
        /// <summary>
        /// Created on first use by GetMongoScriptRuntime with the Pt and Name current at that
        /// moment, then reused by all later script runs until it is disposed.
        /// </summary>
        private MongoScriptRuntime? scriptRuntime;
        /// <summary>
        /// Cancellation source of the most recently started script run; null when no run is
        /// current.
        /// </summary>
        private CancellationTokenSource? scriptCancellation;
        /// <summary>
        /// Once set by DisposeMongoScriptRuntime it is never cleared, so later script runs start
        /// already cancelled and cannot obtain a runtime.
        /// </summary>
        private bool isMongoScriptDisposed;

        /// <summary>
        /// Returns empty string for MongoDB as it doesn't require error messages.
        /// </summary>
        public string ErrorString()
        {
            // Always empty; errors from this driver are reported through the Status and Message
            // fields of the result instead.
            return "";
        }

        /// <summary>
        /// Returns null for MongoDB as SSL cipher is not applicable.
        /// </summary>
        public string SSLCipher()
        {
            // Returns null even though the return type is non-nullable, so callers must handle a
            // null cipher.
            return null!;
        }

        /// <summary>
        /// Returns the TLS version for MongoDB connections.
        /// </summary>
        public string TLSVersion()
        {
            // Fixed label; it does not inspect the connection.
            return "TLS";
        }

        /// <summary>
        /// Finalizer releases the script runtime only; DisposeMongoScriptRuntime then suppresses
        /// finalization, so an explicit dispose stops this from running again.
        /// </summary>
        ~MGConnection()
        {
            DisposeMongoScriptRuntime();
        }

        /// <summary>
        /// Executes a MongoDB command synchronously and returns the result.
        /// </summary>
        public QueryResultInterface Execute(QueryParams q)
        {
            AppDelegate.Logger(q.Raw);
            // Shell-syntax queries bypass the native command path entirely, including the Pt check
            // below, and are run by the script runtime.
            if (q.Syntax == QuerySyntax.MongoShell)
            {
                return ExecuteMongoShell(q);
            }
            long StartTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            MGDatabase.BsonError bsonError = new MGDatabase.BsonError();
            MGQueryResult result = new MGQueryResult(q);
            Dictionary<string, ColumnInterface> mapColumn = new Dictionary<string, ColumnInterface>();
            result.StartTime = StartTime;

            // No client handle: the result is marked failed with empty rows and EndTime set, and
            // it is returned without touching native code.
            if (Pt == IntPtr.Zero)
            {
                SetCommandError(result, "Connection error");
                return result;
            }
            string database = Name;
            if (string.IsNullOrWhiteSpace(database))
            {
                database = "test";
            }
            // Item lists the collections of the database, Database lists all databases on the
            // server, and any other type is treated as a raw JSON command.
            if (q.Type == QueryType.Item)
            {
                IntPtr mongodatabase = MGDatabase.mongoc_client_get_database(Pt, database);
                if (mongodatabase == IntPtr.Zero)
                {
                    SetCommandError(result, "Connection error");
                    return result;
                }
                unsafe
                {
                    // The error struct is checked before the returned pointer, because a reported
                    // error takes precedence over a null list.
                    char** collectionNames = MGDatabase.mongoc_database_get_collection_names_with_opts(mongodatabase, IntPtr.Zero, ref bsonError);
                    if (bsonError.code != 0)
                    {
                        result.Status = 1;
                        result.Message = DatabaseUtils.StringFromNativeUtf8((byte*)bsonError.message) ?? "";
                    }
                    else if ((nuint)collectionNames == 0)
                    {
                        // A null list with no error code still counts as a failure, so the caller
                        // never gets a success status with no rows.
                        SetCommandError(result, "MongoDB did not return a collection list.");
                    }
                    else
                    {
                        MGQueryResult.GetCollectionRows(collectionNames, database, result);
                    }
                }
            }
            else if (q.Type == QueryType.Database)
            {
                unsafe
                {
                    // Lists database names across the whole server; Name and the "test" fallback
                    // play no part in this branch.
                    char** dbNames = MGDatabase.mongoc_client_get_database_names_with_opts(Pt, IntPtr.Zero, ref bsonError);
                    if (bsonError.code != 0)
                    {
                        result.Status = 1;
                        result.Message = DatabaseUtils.StringFromNativeUtf8((byte*)bsonError.message) ?? "";
                    }
                    else if ((nuint)dbNames == 0)
                    {
                        SetCommandError(result, "MongoDB did not return a database list.");
                    }
                    else
                    {
                        MGQueryResult.GetDatabaseRows(dbNames, result);
                    }
                }
            }
            else
            {
                // Leading whitespace is trimmed, and the -1 length lets libbson read the string up
                // to its terminator. A parse failure, or a null document with no error code, ends
                // the call with Status 1.
                IntPtr bson = MGDatabase.bson_new_from_json(q.Raw.TrimStart(), -1, ref bsonError);
                if (bsonError.code != 0 || bson == IntPtr.Zero)
                {
                    unsafe
                    {
                        result.Status = 1;
                        // The native parser message is preferred; the generic text is used only
                        // when no error code was set.
                        result.Message = bsonError.code != 0
                            ? DatabaseUtils.StringFromNativeUtf8((byte*)bsonError.message) ?? ""
                            : "Invalid MongoDB command.";
                    }
                }
                else
                {
                    // Runs the document as a command against the chosen database; the zero flags
                    // and counts mean no skip, no limit and no batch size.
                    IntPtr mongocCursor = MGDatabase.mongoc_client_command(Pt, database, MGDatabase.QueryFlag.MONGOC_QUERY_NONE, 0, 0, 0, bson, IntPtr.Zero, IntPtr.Zero);
                    if (mongocCursor == IntPtr.Zero)
                    {
                        // The parsed command is freed on this early exit too, since nothing later
                        // would release it.
                        MGDatabase.bson_destroy(bson);
                        SetCommandError(result, MongoCommandCursorError);
                        return result;
                    }
                    IntPtr docPtr = IntPtr.Zero;
                    int docLen = 0;
                    result.Status = 0;
                    // Every reply document is converted to relaxed extended JSON, copied into a
                    // managed string, and fed to both the write-reply parser and the row builder.
                    while (MGDatabase.mongoc_cursor_next(mongocCursor, ref docPtr))
                    {
                        IntPtr json = MGDatabase.bson_as_relaxed_extended_json(docPtr, ref docLen);
                        string resBuf = DatabaseUtils.StringFromNativeUtf8(json, docLen);
                        // The native JSON buffer is released immediately after it is copied, so
                        // only the managed string outlives each iteration.
                        MGDatabase.bson_free(json);
                        result.ReadWriteReply(resBuf, MGDatabase.CommandJson(bson));
                        MGQueryResult.SetRows(resBuf, result, true, ref mapColumn);
                    }
                    // Cursor errors are read only after iteration stops, because
                    // mongoc_cursor_next returning false can mean either exhaustion or failure.
                    MGQueryResult.ParseError(mongocCursor, result);
                    // The cursor is destroyed before the command document it was built from.
                    MGDatabase.mongoc_cursor_destroy(mongocCursor);
                    MGDatabase.bson_destroy(bson);
                }
            }
            result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            return result;
        }

        /// <summary>
        /// Returns the value unchanged; MongoDB commands are not escaped.
        /// </summary>
        public string Escape(string value)
        {
            // Values pass through unchanged, so callers must not count on escaping for injection
            // into command text.
            return value;
        }

        /// <summary>
        /// Executes a MongoDB command synchronously with streaming support via callback.
        /// </summary>
        public unsafe void Execute(QueryParams q, ResultDelegate cb)
        {
            AppDelegate.Logger(q.Raw);
            if (q.Syntax == QuerySyntax.MongoShell)
            {
                ExecuteMongoShell(q, cb);
                return;
            }
            IntPtr docPtr = IntPtr.Zero;
            int docLen = 0;
            long StartTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            MGDatabase.BsonError bsonError = new();
            MGQueryResult result = new MGQueryResult(q);
            Dictionary<string, ColumnInterface> mapColumn = new Dictionary<string, ColumnInterface>();
            result.StartTime = StartTime;

            // The same early failure as the synchronous overload, but delivered as a single final
            // callback.
            if (Pt == IntPtr.Zero)
            {
                CompleteCommandWithError(result, cb, "Connection error");
                return;
            }
            string database = Name;
            if (string.IsNullOrWhiteSpace(database))
            {
                database = "test";
            }
            // In a Fetch, Raw holds find options as JSON, Where holds the filter, and Item names
            // the collection; documents are streamed one callback per document.
            if (q.Type == QueryType.Fetch)
            {
                // Raw is not trimmed here, unlike the command paths.
                IntPtr docsPtr = MGDatabase.bson_new_from_json(q.Raw, -1, ref bsonError);
                if (bsonError.code != 0 || docsPtr == IntPtr.Zero)
                {
                    result.Status = 1;
                    result.Message = bsonError.code != 0
                        ? DatabaseUtils.StringFromNativeUtf8((byte*)bsonError.message) ?? ""
                        : "Invalid MongoDB query options.";
                    result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                    cb(true, result);
                    return;
                }
                // An empty or whitespace filter becomes "{}", which matches every document.
                IntPtr docs = MGDatabase.bson_new_from_json(string.IsNullOrWhiteSpace(q.Where) ? "{}" : q.Where, -1, ref bsonError);
                if (bsonError.code != 0 || docs == IntPtr.Zero)
                {
                    // The options document parsed earlier is freed before reporting the filter
                    // error.
                    MGDatabase.bson_destroy(docsPtr);
                    result.Status = 1;
                    result.Message = bsonError.code != 0
                        ? DatabaseUtils.StringFromNativeUtf8((byte*)bsonError.message) ?? ""
                        : "Invalid MongoDB filter.";
                    result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                    cb(true, result);
                    return;
                }
                // Without a target collection there is nothing to query; both parsed documents are
                // released before the error callback.
                if (q.Item == null)
                {
                    MGDatabase.bson_destroy(docs);
                    MGDatabase.bson_destroy(docsPtr);
                    CompleteCommandWithError(result, cb, "Collection is required for this query.");
                    return;
                }
                // Item.Schema is used as the database name and Item.Name as the collection, so
                // Name plays no part in a Fetch.
                IntPtr collection = MGDatabase.mongoc_client_get_collection(Pt, q.Item.Schema, q.Item.Name);
                if (collection == IntPtr.Zero)
                {
                    MGDatabase.bson_destroy(docs);
                    MGDatabase.bson_destroy(docsPtr);
                    CompleteCommandWithError(result, cb, "Connection error");
                    return;
                }
                // The filter and options are passed separately; a null cursor means the find could
                // not be set up at all.
                IntPtr mongocCursor = MGDatabase.mongoc_collection_find_with_opts(collection, docs, docsPtr, IntPtr.Zero);
                if (mongocCursor == IntPtr.Zero)
                {
                    MGDatabase.mongoc_collection_destroy(collection);
                    MGDatabase.bson_destroy(docs);
                    MGDatabase.bson_destroy(docsPtr);
                    CompleteCommandWithError(result, cb, MongoCommandCursorError);
                    return;
                }
                result.Status = 0;
                while (MGDatabase.mongoc_cursor_next(mongocCursor, ref docPtr))
                {
                    IntPtr json = MGDatabase.bson_as_relaxed_extended_json(docPtr, ref docLen);
                    string resBuf = DatabaseUtils.StringFromNativeUtf8(json, docLen);
                    MGDatabase.bson_free(json);
                    MGQueryResult.SetRows(resBuf, result, false, ref mapColumn);
                    result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                    // Each document triggers an intermediate callback carrying the result as
                    // SetRows left it after that document.
                    cb(false, result);
                }
                // Cleanup runs in reverse order of creation: cursor, collection, filter, options.
                MGQueryResult.ParseError(mongocCursor, result);
                MGDatabase.mongoc_cursor_destroy(mongocCursor);
                MGDatabase.mongoc_collection_destroy(collection);
                MGDatabase.bson_destroy(docs);
                MGDatabase.bson_destroy(docsPtr);
                // The final callback carries empty Rows, so consumers take their data from the
                // intermediate callbacks and the status from this one.
                result.Rows = new List<RowInterface>();
                result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                cb(true, result);
            }
            else
            {
                // A trimmed text starting with "{" is run as a raw command; anything else goes to
                // the dotted shell-like parser below.
                string docs = q.Raw.TrimStart();
                if (!docs.StartsWith("{"))
                {
                    int skip = 0;
                    string limit = "";
                    string sort = "";
                    string where = "";
                    string projection = "";
                    // Segments come from splitting on '.': "db.users.find({}).limit(5)" gives
                    // "db", "users", "find({})" and "limit(5)".
                    string[] chunks = docs.Trim().Split('.');
                    // At least "db", a name and a command are needed; shorter input is rejected
                    // with status 999 and no native call.
                    if (chunks.Length < 3)
                    {
                        result.Status = 999;
                        result.Message = "Command is not supported";
                        result.Rows = new List<RowInterface>();
                        cb(true, result);
                        return;
                    }
                    // The first segment must be exactly "db" after trimming; anything else is
                    // rejected with status 999.
                    if (chunks[0].Trim() != "db")
                    {
                        result.Status = 999;
                        result.Message = "Command is not supported";
                        result.Rows = new List<RowInterface>();
                        cb(true, result);
                        return;
                    }
                    // The third segment is the command; a trailing semicolon is removed by
                    // RemoveSemiColonIfNeeded before matching.
                    string cmd = StringUtils.RemoveSemiColonIfNeeded(chunks[2].Trim());
                    List<string> supportedcmd = new List<string>() { "find", "findOne", "count", "insert", "deleteOne", "deleteMany" };
                    // An empty match leaves where unset, and the switch below then falls to its
                    // default and reports the command as unsupported.
                    string actualcmd = MGQueryResult.StartWiths(cmd, supportedcmd);
                    if (!string.IsNullOrEmpty(actualcmd))
                    {
                        // The argument text is what follows the first '(' with one trailing
                        // element dropped: for find({"a":1}) the pieces after the split rejoin to
                        // {"a":1}) before DropLast. Each supported command extracts it the same
                        // way.
                        if (actualcmd == "find")
                        {
                            where = StringUtils.DropLast(string.Join("", StringUtils.DropFirst(cmd.Split('('), 1)), 1);
                        }
                        else if (actualcmd == "findOne")
                        {
                            where = StringUtils.DropLast(string.Join("", StringUtils.DropFirst(cmd.Split('('), 1)), 1);
                            // findOne becomes a find with limit 1, but a later limit(...) segment
                            // overrides it, because the loop below runs afterwards.
                            limit = "1";
                        }
                        else
                        {
                            where = StringUtils.DropLast(string.Join("", StringUtils.DropFirst(cmd.Split('('), 1)), 1);
                        }
                    }
                    // Every segment is scanned for cursor modifiers, in any order; when one
                    // repeats, the last occurrence wins.
                    foreach (string c in chunks)
                    {
                        var ccmd = StringUtils.RemoveSemiColonIfNeeded(c.Trim());
                        if (ccmd.StartsWith("limit("))
                        {
                            limit = StringUtils.DropLast(string.Join("", StringUtils.DropFirst(ccmd.Split('('), 1)), 1);
                        }
                        if (ccmd.StartsWith("skip("))
                        {
                            // A value that int.TryParse cannot read sets skip to 0.
                            int.TryParse(StringUtils.DropLast(string.Join("", StringUtils.DropFirst(ccmd.Split('('), 1)), 1), out skip);
                        }
                        if (ccmd.StartsWith("sort("))
                        {
                            sort = StringUtils.DropLast(string.Join("", StringUtils.DropFirst(ccmd.Split('('), 1)), 1);
                        }
                        if (ccmd.StartsWith("projection("))
                        {
                            projection = StringUtils.DropLast(string.Join("", StringUtils.DropFirst(ccmd.Split('('), 1)), 1);
                        }
                    }

                    // The locals are passed by position, so the db parameter of Find, Insert,
                    // Delete and Count receives Name and their collection parameter receives the
                    // second segment.
                    string collection = Name;
                    string db = chunks[1].Trim();
                    // Each helper builds its own result and sends its own final callback, so this
                    // method does nothing after the switch.
                    switch (actualcmd)
                    {
                        case "find":
                        case "findOne":
                            Find(q, limit, skip, collection, db, where, sort, projection, cb);
                            break;
                        case "insert":
                            Insert(q, collection, db, where, cb);
                            break;
                        case "deleteOne":
                            Delete(q, collection, db, where, true, cb);
                            break;
                        case "deleteMany":
                            Delete(q, collection, db, where, false, cb);
                            break;
                        case "count":
                            Count(q, collection, db, where, cb);
                            break;
                        // Reached when no supported command matched; the result keeps the rows it
                        // was created with, unlike the earlier status-999 exits.
                        default:
                            result.Status = 999;
                            result.Message = "Command is not supported";
                            cb(true, result);
                            break;
                    }
                }
                else
                {
                    // The raw-command path of the streaming overload: it runs the same steps as
                    // the synchronous one, but sends a callback after each reply document and a
                    // final one after cleanup.
                    IntPtr bson = MGDatabase.bson_new_from_json(docs, -1, ref bsonError);
                    if (bsonError.code != 0 || bson == IntPtr.Zero)
                    {
                        result.Status = 1;
                        result.Message = bsonError.code != 0
                            ? DatabaseUtils.StringFromNativeUtf8((byte*)bsonError.message) ?? ""
                            : "Invalid MongoDB command.";
                        result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                        cb(true, result);
                        return;
                    }
                    IntPtr mongocCursor = MGDatabase.mongoc_client_command(Pt, database, MGDatabase.QueryFlag.MONGOC_QUERY_NONE, 0, 0, 0, bson, IntPtr.Zero, IntPtr.Zero);
                    if (mongocCursor == IntPtr.Zero)
                    {
                        MGDatabase.bson_destroy(bson);
                        CompleteCommandWithError(result, cb, MongoCommandCursorError);
                        return;
                    }
                    result.Status = 0;
                    while (MGDatabase.mongoc_cursor_next(mongocCursor, ref docPtr))
                    {
                        IntPtr json = MGDatabase.bson_as_relaxed_extended_json(docPtr, ref docLen);
                        string resBuf = DatabaseUtils.StringFromNativeUtf8(json, docLen);
                        MGDatabase.bson_free(json);
                        result.ReadWriteReply(resBuf, MGDatabase.CommandJson(bson));
                        MGQueryResult.SetRows(resBuf, result, false, ref mapColumn);
                        result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                        cb(false, result);
                    }
                    MGQueryResult.ParseError(mongocCursor, result);
                    MGDatabase.mongoc_cursor_destroy(mongocCursor);
                    MGDatabase.bson_destroy(bson);
                    // Rows are emptied for the closing callback so that data already streamed is
                    // not delivered twice.
                    result.Rows = new List<RowInterface>();
                    result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                    cb(true, result);
                }
            }
        }

        /// <summary>
        /// Changes the connection encoding. Not supported for MongoDB.
        /// </summary>
        public bool ChangeEncoding(string encoding)
        {
            return false;
        }

        private MGQueryResult ExecuteMongoShell(QueryParams query)
        {
            // Synchronous script run: it registers a cancellation source, evaluates, and always
            // unregisters in finally, even when evaluation is interrupted.
            MGQueryResult result = new MGQueryResult(query)
            {
                StartTime = DateTimeOffset.Now.ToUnixTimeMilliseconds()
            };
            CancellationTokenSource cancellation = BeginMongoScriptExecution();
            try
            {
                EvaluateMongoShell(query, result, cancellation.Token);
            }
            finally
            {
                EndMongoScriptExecution(cancellation);
            }
            return result;
        }

        private void ExecuteMongoShell(QueryParams query, ResultDelegate callback)
        {
            MGQueryResult result = new MGQueryResult(query)
            {
                StartTime = DateTimeOffset.Now.ToUnixTimeMilliseconds()
            };
            CancellationTokenSource cancellation = BeginMongoScriptExecution();
            try
            {
                // An initial callback with no data is sent before evaluation starts, so the
                // consumer learns of the result object straight away.
                callback(false, result);
                EvaluateMongoShell(query, result, cancellation.Token);
                List<RowInterface> rows = result.Rows;
                // After a cancellation no data callbacks are sent; the final callback below still
                // goes out.
                if (!cancellation.IsCancellationRequested)
                {
                    // An empty result still sends one data callback, so the consumer gets a
                    // non-final callback before the final one.
                    if (rows.Count == 0)
                    {
                        callback(false, result);
                    }
                    else
                    {
                        // The full row list is kept aside and handed out in slices; the loop also
                        // checks for cancellation between batches.
                        for (int index = 0;
                             index < rows.Count && !cancellation.IsCancellationRequested;
                             index += MongoShellCallbackBatchSize)
                        {
                            // GetRange returns a new list holding the slice, so clearing it after
                            // the callback leaves the kept row list intact.
                            result.Rows = rows.GetRange(index,
                                Math.Min(MongoShellCallbackBatchSize, rows.Count - index));
                            callback(false, result);
                            result.Rows.Clear();
                        }
                    }
                }
                // The final callback carries empty Rows so the batches already sent are not
                // repeated.
                result.Rows = new List<RowInterface>();
                callback(true, result);
            }
            finally
            {
                EndMongoScriptExecution(cancellation);
            }
        }

        private void EvaluateMongoShell(QueryParams query,
                                        MGQueryResult result,
                                        CancellationToken cancellationToken)
        {
            try
            {
                // May throw if the runtime was disposed; that exception is turned into a failed
                // result by the catch below.
                MongoScriptRuntime runtime = GetMongoScriptRuntime();
                MongoScriptStatementResult shellResult = runtime.Evaluate(
                    query.Raw,
                    Name,
                    0,
                    cancellationToken);
                // The runtime is passed along with the statement result so that Apply can read
                // from it while filling the result.
                result.Apply(shellResult, runtime);
                result.Status = 0;
            }
            catch (Exception exception)
            {
                // Any evaluation failure, cancellation included, is reported as Status 1 with the
                // exception message rather than thrown to the caller.
                result.Message = exception.Message;
                result.Status = 1;
            }
            // EndTime is set on both the success path and the failure path.
            result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        }

        private CancellationTokenSource BeginMongoScriptExecution()
        {
            // The new source becomes current and any run still using the previous one is
            // cancelled, so at most one script run is active per connection.
            CancellationTokenSource cancellation = new CancellationTokenSource();
            lock (scriptRuntimeLock)
            {
                if (isMongoScriptDisposed)
                {
                    // After disposal the source comes back already cancelled and is not stored, so
                    // the run stops early and EndMongoScriptExecution only disposes it.
                    cancellation.Cancel();
                    return cancellation;
                }
                scriptCancellation?.Cancel();
                scriptCancellation = cancellation;
            }
            return cancellation;
        }

        private void EndMongoScriptExecution(CancellationTokenSource cancellation)
        {
            lock (scriptRuntimeLock)
            {
                // Only the current source is cleared; an older run that finishes after a newer one
                // has started must not unregister the newer one.
                if (ReferenceEquals(scriptCancellation, cancellation))
                {
                    scriptCancellation = null;
                }
            }
            // Disposed outside the lock, after it was unregistered, so CancelMongoScript never
            // reaches a disposed source through scriptCancellation.
            cancellation.Dispose();
        }

        private MongoScriptRuntime GetMongoScriptRuntime()
        {
            lock (scriptRuntimeLock)
            {
                if (isMongoScriptDisposed)
                {
                    // Script runs after disposal fail with this message, which EvaluateMongoShell
                    // turns into a failed result.
                    throw new MongoScriptExecutionException(0, "The script was cancelled.", null);
                }
                // Created lazily so that connections which never run shell scripts do not build a
                // runtime.
                scriptRuntime ??= new MongoScriptRuntime(Pt, Name);
                return scriptRuntime;
            }
        }

        internal void CancelMongoScript()
        {
            lock (scriptRuntimeLock)
            {
                // Cancels both the token observed by the evaluation and the runtime itself, under
                // the lock so neither can be swapped out midway.
                scriptCancellation?.Cancel();
                scriptRuntime?.Cancel();
            }
        }

        internal void DisposeMongoScriptRuntime()
        {
            lock (scriptRuntimeLock)
            {
                // Set first, under the lock, so no concurrent Begin or Get can register a new run
                // or create a runtime after this point.
                isMongoScriptDisposed = true;
                scriptCancellation?.Cancel();
                scriptRuntime?.Dispose();
                scriptRuntime = null;
            }
            // The finalizer does only this work, so it is suppressed once the work has been done.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Builds an options document and a filter from the parsed pieces, runs find on the db and
        /// collection pair, streams each document, and finishes with an empty-row final callback.
        /// </summary>
        private unsafe void Find(QueryParams q, string limit, int skip, string db, string collection, string docs, string sort, string projection, ResultDelegate cb)
        {
            // create mongodb document structure
            IntPtr docPtr = IntPtr.Zero;
            int docLen = 0;
            long StartTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            MGDatabase.BsonError bsonError = new();
            MGQueryResult result = new MGQueryResult(q);
            Dictionary<string, ColumnInterface> mapColumn = new Dictionary<string, ColumnInterface>();
            result.StartTime = StartTime;
            // Options always include skip. For skip 5, limit "10" and sort {"a":1} the document is
            // {"skip": 5, "limit": 10, "sort": {"a":1}}. Limit, sort and projection text is
            // inserted as it stands.
            string options = $"{{\"skip\": {skip}";
            if (!string.IsNullOrEmpty(limit))
            {
                options += ", \"limit\": " + limit;
            }
            if (!string.IsNullOrEmpty(sort))
            {
                options += ", \"sort\": " + sort;
            }
            if (!string.IsNullOrEmpty(projection))
            {
                options += ", \"projection\": " + projection;
            }
            options += "}";
            IntPtr docsPtr = MGDatabase.bson_new_from_json(options, -1, ref bsonError);
            if (bsonError.code != 0 || docsPtr == IntPtr.Zero)
            {
                result.Status = 1;
                result.Message = DatabaseUtils.StringFromNativeUtf8((byte*)bsonError.message) ?? "";
                result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                cb(true, result);
                return;
            }
            // An empty filter matches all documents; otherwise the extracted argument text must
            // parse as a JSON object.
            IntPtr filterPtr = MGDatabase.bson_new_from_json(string.IsNullOrWhiteSpace(docs) ? "{}" : docs, -1, ref bsonError);
            if (bsonError.code != 0 || filterPtr == IntPtr.Zero)
            {
                MGDatabase.bson_destroy(docsPtr);
                result.Status = 1;
                result.Message = DatabaseUtils.StringFromNativeUtf8((byte*)bsonError.message) ?? "";
                result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                cb(true, result);
                return;
            }
            // now execute query
            IntPtr databasePtr = MGDatabase.mongoc_client_get_collection(Pt, db, collection);
            // If no collection handle comes back, both parsed documents are freed before the error
            // callback.
            if (databasePtr == IntPtr.Zero)
            {
                MGDatabase.bson_destroy(filterPtr);
                MGDatabase.bson_destroy(docsPtr);
                CompleteCommandWithError(result, cb, "Connection error");
                return;
            }
            // The find consumes the filter and options; a null return means no cursor could be
            // created.
            IntPtr collectionPtr = MGDatabase.mongoc_collection_find_with_opts(databasePtr, filterPtr, docsPtr, IntPtr.Zero);
            if (collectionPtr == IntPtr.Zero)
            {
                MGDatabase.mongoc_collection_destroy(databasePtr);
                MGDatabase.bson_destroy(filterPtr);
                MGDatabase.bson_destroy(docsPtr);
                CompleteCommandWithError(result, cb, MongoCommandCursorError);
                return;
            }
            result.Status = 0;
            // fetch results
            while (MGDatabase.mongoc_cursor_next(collectionPtr, ref docPtr))
            {
                // Each document is converted to JSON, copied, freed and added as a row, and then
                // an intermediate callback is sent.
                IntPtr json = MGDatabase.bson_as_relaxed_extended_json(docPtr, ref docLen);
                string resBuf = DatabaseUtils.StringFromNativeUtf8(json, docLen);
                MGDatabase.bson_free(json);
                MGQueryResult.SetRows(resBuf, result, false, ref mapColumn);
                result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                cb(false, result);
            }
            // Errors are read after iteration, then native objects are released in reverse order
            // of creation.
            MGQueryResult.ParseError(collectionPtr, result);
            MGDatabase.mongoc_cursor_destroy(collectionPtr);
            MGDatabase.mongoc_collection_destroy(databasePtr);
            MGDatabase.bson_destroy(filterPtr);
            MGDatabase.bson_destroy(docsPtr);
            result.Rows = new List<RowInterface>();
            result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            cb(true, result);
        }

        /// <summary>
        /// Wraps the argument in an insert command and runs it on the db passed in; the reply is
        /// recorded but not streamed.
        /// </summary>
        private unsafe void Insert(QueryParams q, string db, string collection, string docs, ResultDelegate cb)
        {
            // create mongodb document structure
            IntPtr docPtr = IntPtr.Zero;
            int docLen = 0;
            long StartTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            MGDatabase.BsonError bsonError = new MGDatabase.BsonError();
            MGQueryResult result = new MGQueryResult(q);
            Dictionary<string, ColumnInterface> mapColumn = new Dictionary<string, ColumnInterface>();
            result.StartTime = StartTime;
            // For collection "users" and docs {"a":1} this produces {"insert": "users" ,
            // "documents": [{"a":1}]}; an argument starting with "[" is used directly as the
            // documents array.
            var pstr = "{\"insert\": \"" + collection + "\" ";
            if (docs.StartsWith("["))
            {
                pstr += ", \"documents\": " + docs;
            }
            else
            {
                pstr += ", \"documents\": [" + docs + "]";
            }
            pstr += "}";
            IntPtr bson = MGDatabase.bson_new_from_json(pstr, -1, ref bsonError);
            if (bsonError.code != 0 || bson == IntPtr.Zero)
            {
                result.Status = 1;
                result.Message = DatabaseUtils.StringFromNativeUtf8((byte*)bsonError.message) ?? "";
                result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                cb(true, result);
                return;
            }
            // The insert runs as a database command, so the reply arrives as a single cursor
            // document.
            IntPtr mongocCursor = MGDatabase.mongoc_client_command(Pt, db, MGDatabase.QueryFlag.MONGOC_QUERY_NONE, 0, 0, 0, bson, IntPtr.Zero, IntPtr.Zero);
            if (mongocCursor == IntPtr.Zero)
            {
                MGDatabase.bson_destroy(bson);
                CompleteCommandWithError(result, cb, MongoCommandCursorError);
                return;
            }
            result.Status = 0;
            while (MGDatabase.mongoc_cursor_next(mongocCursor, ref docPtr))
            {
                IntPtr json = MGDatabase.bson_as_relaxed_extended_json(docPtr, ref docLen);
                string resBuf = DatabaseUtils.StringFromNativeUtf8(json, docLen);
                MGDatabase.bson_free(json);
                // The built command text is passed as the command description to ReadWriteReply.
                result.ReadWriteReply(resBuf, pstr);
                MGQueryResult.SetRows(resBuf, result, true, ref mapColumn);
            }
            MGQueryResult.ParseError(mongocCursor, result);
            MGDatabase.mongoc_cursor_destroy(mongocCursor);
            MGDatabase.bson_destroy(bson);
            // The final callback carries empty Rows, so the caller gets only the status, the
            // message and whatever ReadWriteReply recorded.
            result.Rows = new List<RowInterface>();
            result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            cb(true, result);
        }

        /// <summary>
        /// Builds a delete command in which each filter gets limit 1 when one is true or limit 0
        /// otherwise; limit 0 removes every matching document.
        /// </summary>
        private unsafe void Delete(QueryParams q, string db, string collection, string docs, bool one, ResultDelegate cb)
        {
            // create mongodb document structure
            IntPtr docPtr = IntPtr.Zero;
            int docLen = 0;
            long StartTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            MGDatabase.BsonError bsonError = new MGDatabase.BsonError();
            MGQueryResult result = new MGQueryResult(q);
            Dictionary<string, ColumnInterface> mapColumn = new Dictionary<string, ColumnInterface>();
            result.StartTime = StartTime;
            var pstr = "{\"delete\": \"" + collection + "\" ";
            if (docs.StartsWith("["))
            {
                // An array argument is decoded and each element re-encoded as its own delete
                // statement; for [{"a":1},{"b":2}] with one false this yields two statements, each
                // with limit 0.
                var arr = SimpleJSON.JSONDecoder.Decode(docs);
                var elements = arr.ArrayValue.Select((o) =>
                {
                    var encoded = SimpleJSON.JSONEncoder.Encode(o);
                    if (one)
                    {
                        return $"{{ \"q\": {encoded}, \"limit\": 1 }}";
                    }
                    else
                    {
                        return $"{{ \"q\": {encoded}, \"limit\": 0 }}";
                    }
                });
                pstr += ", \"deletes\": [" + string.Join(",", elements) + "]";
            }
            else
            {
                // A non-array argument is inserted as a single filter, unvalidated until libbson
                // parses the whole command.
                if (one)
                {
                    pstr += ", \"deletes\": [{ \"q\": " + docs + ", \"limit\": 1 }]";
                }
                else
                {
                    pstr += ", \"deletes\": [{ \"q\": " + docs + ", \"limit\": 0 }]";
                }
            }
            pstr += "}";
            IntPtr bson = MGDatabase.bson_new_from_json(pstr, -1, ref bsonError);
            if (bsonError.code != 0 || bson == IntPtr.Zero)
            {
                result.Status = 1;
                result.Message = DatabaseUtils.StringFromNativeUtf8((byte*)bsonError.message) ?? "";
                result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                cb(true, result);
                return;
            }
            // Runs the delete as a command; the reply is handled as in Insert, with the result
            // recorded but not streamed.
            IntPtr mongocCursor = MGDatabase.mongoc_client_command(Pt, db, MGDatabase.QueryFlag.MONGOC_QUERY_NONE, 0, 0, 0, bson, IntPtr.Zero, IntPtr.Zero);
            if (mongocCursor == IntPtr.Zero)
            {
                MGDatabase.bson_destroy(bson);
                CompleteCommandWithError(result, cb, MongoCommandCursorError);
                return;
            }
            result.Status = 0;
            while (MGDatabase.mongoc_cursor_next(mongocCursor, ref docPtr))
            {
                IntPtr json = MGDatabase.bson_as_relaxed_extended_json(docPtr, ref docLen);
                string resBuf = DatabaseUtils.StringFromNativeUtf8(json, docLen);
                MGDatabase.bson_free(json);
                result.ReadWriteReply(resBuf, pstr);
                MGQueryResult.SetRows(resBuf, result, true, ref mapColumn);
            }
            MGQueryResult.ParseError(mongocCursor, result);
            MGDatabase.mongoc_cursor_destroy(mongocCursor);
            MGDatabase.bson_destroy(bson);
            // The final callback carries empty Rows; the outcome is in the status, the message and
            // the parsed write reply.
            result.Rows = new List<RowInterface>();
            result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            cb(true, result);
        }

        /// <summary>
        /// Runs a count command and delivers any reply rows in one intermediate callback before the
        /// final one.
        /// </summary>
        private unsafe void Count(QueryParams q, string db, string collection, string docs, ResultDelegate cb)
        {
            // create mongodb document structure
            IntPtr docPtr = IntPtr.Zero;
            int docLen = 0;
            long StartTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            MGDatabase.BsonError bsonError = new();
            MGQueryResult result = new MGQueryResult(q);
            Dictionary<string, ColumnInterface> mapColumn = new Dictionary<string, ColumnInterface>();
            result.StartTime = StartTime;
            // The query field is added only when a filter was given, so "db.users.count()" counts
            // every document in the collection.
            var pstr = "{\"count\": \"" + collection + "\" ";
            if (!string.IsNullOrEmpty(docs))
            {
                pstr += ", \"query\": " + docs;
            }
            pstr += "}";
            IntPtr bson = MGDatabase.bson_new_from_json(pstr, -1, ref bsonError);
            if (bsonError.code != 0 || bson == IntPtr.Zero)
            {
                result.Status = 1;
                result.Message = DatabaseUtils.StringFromNativeUtf8((byte*)bsonError.message) ?? "";
                result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                cb(true, result);
                return;
            }
            IntPtr mongocCursor = MGDatabase.mongoc_client_command(Pt, db, MGDatabase.QueryFlag.MONGOC_QUERY_NONE, 0, 0, 0, bson, IntPtr.Zero, IntPtr.Zero);
            if (mongocCursor == IntPtr.Zero)
            {
                MGDatabase.bson_destroy(bson);
                CompleteCommandWithError(result, cb, MongoCommandCursorError);
                return;
            }
            result.Status = 0;
            while (MGDatabase.mongoc_cursor_next(mongocCursor, ref docPtr))
            {
                IntPtr json = MGDatabase.bson_as_relaxed_extended_json(docPtr, ref docLen);
                string resBuf = DatabaseUtils.StringFromNativeUtf8(json, docLen);
                MGDatabase.bson_free(json);
                MGQueryResult.SetRows(resBuf, result, true, ref mapColumn);
            }
            MGQueryResult.ParseError(mongocCursor, result);
            MGDatabase.mongoc_cursor_destroy(mongocCursor);
            MGDatabase.bson_destroy(bson);
            // The intermediate callback is sent only on success with at least one row, so failures
            // produce just the final callback.
            if (result.Status == 0 && result.Rows.Count > 0)
            {
                result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                cb(false, result);
            }
            // Rows are cleared for the final callback, after the count row has been delivered.
            result.Rows = new List<RowInterface>();
            result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            cb(true, result);
        }

        /// <summary>
        /// Error helper for the streaming paths: it marks the result failed and sends it as the
        /// final callback.
        /// </summary>
        private static void CompleteCommandWithError(MGQueryResult result,
                                                     ResultDelegate callback,
                                                     string message)
        {
            SetCommandError(result, message);
            callback(true, result);
        }

        /// <summary>
        /// Marks a result as failed with Status 1 and empty rows, and stamps EndTime so the
        /// duration stays valid on early exits.
        /// </summary>
        private static void SetCommandError(MGQueryResult result, string message)
        {
            result.Status = 1;
            result.Message = message;
            result.Rows = new List<RowInterface>();
            result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        }
    }
}
