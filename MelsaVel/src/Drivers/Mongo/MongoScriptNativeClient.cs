/*
 * Wraps the libmongoc and libbson C libraries through P/Invoke so script statements can run
 * commands, finds, aggregations and index or collection listings, with every result returned as
 * canonical extended JSON text. Each operation opens a client session, attaches it to its options
 * and publishes a copy of the session id under a lock. A call to CancelCurrentOperation on another
 * thread can then send killSessions through a separate short-timeout client built from a copied
 * URI. Callers run BeginStatement before each statement to wait out any earlier kill and clear the
 * cancel flag. Every native handle a method creates is destroyed in that method's finally block or
 * handed to the kill task.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace MelsaVel.Source.Drivers.Mongo;

/// <summary>
/// Not thread-safe for concurrent operations; the lock guards only the cancel, dispose and
/// active-session fields, so one thread runs statements while another may cancel or dispose.
/// </summary>
internal sealed class MongoScriptNativeClient : IDisposable
{
    /// <summary>
    /// Native client handle passed in by the caller; Dispose does not destroy it.
    /// </summary>
    private readonly IntPtr client;
    /// <summary>
    /// Private copy of the client URI with shortened timeouts, used only to build the killSessions
    /// client; owned here and destroyed in Dispose.
    /// </summary>
    private IntPtr controlUri;
    /// <summary>
    /// Copy of the running operation's session id, or zero when no session is active; replaced in
    /// BeginOperation, cleared in FinishOperation and Dispose.
    /// </summary>
    private IntPtr activeSessionLsid;
    /// <summary>
    /// Background killSessions run started by CancelCurrentOperation or Dispose; BeginStatement and
    /// FinishOperation wait on it before moving on.
    /// </summary>
    private Task cancellationTask;
    /// <summary>
    /// Set by a cancel or dispose and cleared only by BeginStatement, so one cancel stops every
    /// remaining operation of the current statement.
    /// </summary>
    private bool cancelled;
    private bool disposed;
    private readonly object stateLock = new();

    /// <summary>
    /// A zero client, URI or URI copy leaves controlUri zero, which later turns cancellation into a
    /// flag-only stop with no killSessions sent.
    /// </summary>
    internal MongoScriptNativeClient(IntPtr client)
    {
        this.client = client;
        if (client == IntPtr.Zero) return;
        IntPtr sourceUri = Native.mongoc_client_get_uri(client);
        if (sourceUri == IntPtr.Zero) return;
        controlUri = Native.mongoc_uri_copy(sourceUri);
        if (controlUri == IntPtr.Zero) return;
        // Bounds the kill client to 5000 ms per phase so a cancel against an unreachable server
        // cannot stall BeginStatement, FinishOperation or Dispose for long.
        SetControlTimeout("connecttimeoutms", 5000);
        SetControlTimeout("serverselectiontimeoutms", 5000);
        SetControlTimeout("sockettimeoutms", 5000);
    }

    /// <summary>
    /// Read under the lock because another thread may set the flag at any moment.
    /// </summary>
    internal bool IsCancelled
    {
        get { lock (stateLock) return cancelled; }
    }

    /// <summary>
    /// Resets the cancel state for the next statement; it throws ObjectDisposedException if the
    /// client is disposed either before or after the wait.
    /// </summary>
    internal void BeginStatement()
    {
        Task previous;
        lock (stateLock)
        {
            if (disposed) throw new ObjectDisposedException(nameof(MongoScriptNativeClient));
            previous = cancellationTask;
        }
        // Waits outside the lock so a kill task still running cannot block CancelCurrentOperation
        // or Dispose from taking the lock.
        WaitForCancellation(previous);
        lock (stateLock)
        {
            if (disposed) throw new ObjectDisposedException(nameof(MongoScriptNativeClient));
            // Cleared only after the earlier kill has finished, so a new statement never starts
            // while a kill for the old session is still in flight.
            cancellationTask = null;
            cancelled = false;
        }
    }

    /// <summary>
    /// Callable from any thread; only the first call per statement has any effect, and when no
    /// session is active it just sets the flag so the next cancellation check stops the work.
    /// </summary>
    internal void CancelCurrentOperation()
    {
        IntPtr lsid = IntPtr.Zero;
        IntPtr uri = IntPtr.Zero;
        lock (stateLock)
        {
            // A second cancel returns here, so at most one kill task is started per statement.
            if (disposed || cancelled) return;
            cancelled = true;
            // Copies are made because the task outlives the lock and FinishOperation may destroy
            // activeSessionLsid at any time after it.
            if (activeSessionLsid != IntPtr.Zero && controlUri != IntPtr.Zero)
            {
                lsid = Native.bson_copy(activeSessionLsid);
                uri = Native.mongoc_uri_copy(controlUri);
            }
            if (lsid != IntPtr.Zero && uri != IntPtr.Zero)
            {
                // Ownership of both copies passes to KillSession, which destroys them whatever
                // happens.
                cancellationTask = Task.Run(() => KillSession(uri, lsid));
                return;
            }
        }
        // Reached when one copy failed or no session was active; a lone successful copy is
        // released here because no task took it.
        if (lsid != IntPtr.Zero) Native.bson_destroy(lsid);
        if (uri != IntPtr.Zero) Native.mongoc_uri_destroy(uri);
    }

    /// <summary>
    /// Sends one database command and returns its reply as canonical JSON; the session is appended
    /// to the otherwise empty options by BeginOperation.
    /// </summary>
    internal string Command(string database, string commandJson)
    {
        EnsureConnected();
        IntPtr command = ParseBson(commandJson);
        IntPtr options = Native.bson_new();
        IntPtr reply = Native.bson_new();
        IntPtr operation = IntPtr.Zero;
        try
        {
            // Throws if a cancel arrived first, and the finally block then frees the three
            // documents.
            operation = BeginOperation(options);
            BsonError error = default;
            bool ok;
            using (NativeUtf8 name = new(database))
                ok = Native.mongoc_client_command_with_opts(
                    client, name.Pointer, command, IntPtr.Zero, options, reply, ref error);
            // Finishing before the cancel check makes the method wait for any kill task; zeroing
            // the handle stops the finally block from finishing the session a second time.
            FinishOperation(operation); operation = IntPtr.Zero;
            // Checked before the ok flag so a command that failed because its session was killed
            // is reported as cancelled, code 0, and not as a server error.
            ThrowIfCancelled();
            if (!ok) throw DatabaseError(error);
            return CanonicalJson(reply);
        }
        finally
        {
            if (operation != IntPtr.Zero) FinishOperation(operation);
            if (reply != IntPtr.Zero) Native.bson_destroy(reply);
            if (options != IntPtr.Zero) Native.bson_destroy(options);
            if (command != IntPtr.Zero) Native.bson_destroy(command);
        }
    }

    /// <summary>
    /// Options come from JSON here, so the session fields are appended into the parsed document
    /// before the find runs.
    /// </summary>
    internal MongoScriptDocumentBatch Find(
        string database, string collection, string optionsJson, string filterJson, long limit)
    {
        EnsureConnected();
        IntPtr filter = IntPtr.Zero;
        IntPtr options = IntPtr.Zero;
        IntPtr operation = IntPtr.Zero;
        IntPtr nativeCollection = IntPtr.Zero;
        IntPtr cursor = IntPtr.Zero;
        try
        {
            filter = ParseBson(filterJson);
            // A parse failure throws DatabaseError and the finally block frees whatever was
            // already parsed.
            options = ParseBson(optionsJson);
            operation = BeginOperation(options);
            using (NativeUtf8 name = new(database)) using (NativeUtf8 value = new(collection))
                nativeCollection = Native.mongoc_client_get_collection(client, name.Pointer, value.Pointer);
            if (nativeCollection == IntPtr.Zero)
                throw new MongoScriptExecutionException(1, "Connection error");
            cursor = Native.mongoc_collection_find_with_opts(
                nativeCollection, filter, options, IntPtr.Zero);
            // The batch is read fully before the finally block runs, so the cursor is still live
            // while documents are copied out.
            return ReadCursor(cursor, limit);
        }
        finally
        {
            // Cursor and collection are destroyed before FinishOperation ends the session they
            // were opened with.
            if (cursor != IntPtr.Zero) Native.mongoc_cursor_destroy(cursor);
            if (nativeCollection != IntPtr.Zero) Native.mongoc_collection_destroy(nativeCollection);
            if (operation != IntPtr.Zero) FinishOperation(operation);
            if (options != IntPtr.Zero) Native.bson_destroy(options);
            if (filter != IntPtr.Zero) Native.bson_destroy(filter);
        }
    }

    /// <summary>
    /// Same flow as Find, except the pipeline JSON is passed to the aggregate call with flags 0.
    /// </summary>
    internal MongoScriptDocumentBatch Aggregate(
        string database, string collection, string optionsJson, string pipelineJson, long limit)
    {
        EnsureConnected();
        IntPtr pipeline = IntPtr.Zero;
        IntPtr options = IntPtr.Zero;
        IntPtr operation = IntPtr.Zero;
        IntPtr nativeCollection = IntPtr.Zero;
        IntPtr cursor = IntPtr.Zero;
        try
        {
            pipeline = ParseBson(pipelineJson);
            options = ParseBson(optionsJson);
            operation = BeginOperation(options);
            using (NativeUtf8 name = new(database)) using (NativeUtf8 value = new(collection))
                nativeCollection = Native.mongoc_client_get_collection(client, name.Pointer, value.Pointer);
            if (nativeCollection == IntPtr.Zero)
                throw new MongoScriptExecutionException(1, "Connection error");
            // Passing the session-bearing options lets a cancel kill the server-side aggregation
            // through killSessions.
            cursor = Native.mongoc_collection_aggregate(
                nativeCollection, 0, pipeline, options, IntPtr.Zero);
            return ReadCursor(cursor, limit);
        }
        finally
        {
            if (cursor != IntPtr.Zero) Native.mongoc_cursor_destroy(cursor);
            if (nativeCollection != IntPtr.Zero) Native.mongoc_collection_destroy(nativeCollection);
            if (operation != IntPtr.Zero) FinishOperation(operation);
            if (options != IntPtr.Zero) Native.bson_destroy(options);
            if (pipeline != IntPtr.Zero) Native.bson_destroy(pipeline);
        }
    }

    /// <summary>
    /// Returns each index description as canonical JSON, with no limit.
    /// </summary>
    internal List<string> ListIndexes(string database, string collection)
    {
        EnsureConnected();
        IntPtr options = Native.bson_new();
        IntPtr operation = IntPtr.Zero;
        IntPtr nativeCollection = IntPtr.Zero;
        IntPtr cursor = IntPtr.Zero;
        try
        {
            operation = BeginOperation(options);
            using (NativeUtf8 name = new(database)) using (NativeUtf8 value = new(collection))
                nativeCollection = Native.mongoc_client_get_collection(client, name.Pointer, value.Pointer);
            if (nativeCollection == IntPtr.Zero)
                throw new MongoScriptExecutionException(1, "Connection error");
            cursor = Native.mongoc_collection_find_indexes_with_opts(nativeCollection, options);
            // A limit of 0 means unlimited in ReadCursor, so the hasMore flag is always false here
            // and is dropped.
            return ReadCursor(cursor, 0).Json;
        }
        finally
        {
            if (cursor != IntPtr.Zero) Native.mongoc_cursor_destroy(cursor);
            if (nativeCollection != IntPtr.Zero) Native.mongoc_collection_destroy(nativeCollection);
            if (operation != IntPtr.Zero) FinishOperation(operation);
            if (options != IntPtr.Zero) Native.bson_destroy(options);
        }
    }

    /// <summary>
    /// Returns collection names as plain strings, not JSON.
    /// </summary>
    internal List<string> ListCollections(string database)
    {
        EnsureConnected();
        IntPtr options = Native.bson_new();
        IntPtr operation = IntPtr.Zero;
        IntPtr nativeDatabase = IntPtr.Zero;
        IntPtr names = IntPtr.Zero;
        try
        {
            operation = BeginOperation(options);
            using (NativeUtf8 value = new(database))
                nativeDatabase = Native.mongoc_client_get_database(client, value.Pointer);
            if (nativeDatabase == IntPtr.Zero)
                throw new MongoScriptExecutionException(1, "Connection error");
            BsonError error = default;
            names = Native.mongoc_database_get_collection_names_with_opts(nativeDatabase, options, ref error);
            FinishOperation(operation); operation = IntPtr.Zero;
            ThrowIfCancelled();
            // A zero result means the call failed, and error holds the reason.
            if (names == IntPtr.Zero) throw DatabaseError(error);
            List<string> result = new();
            // The native result is a C array of string pointers ending with a null entry, read one
            // pointer width at a time; with 3 names, entries 0 to 2 are read and entry 3 ends the
            // loop.
            for (int index = 0; ; index++)
            {
                IntPtr item = Marshal.ReadIntPtr(names, index * IntPtr.Size);
                if (item == IntPtr.Zero) break;
                result.Add(ReadNullTerminatedUtf8(item));
            }
            return result;
        }
        finally
        {
            // Frees the array and every string in it with libbson's matching free routine.
            if (names != IntPtr.Zero) Native.bson_strfreev(names);
            if (nativeDatabase != IntPtr.Zero) Native.mongoc_database_destroy(nativeDatabase);
            if (operation != IntPtr.Zero) FinishOperation(operation);
            if (options != IntPtr.Zero) Native.bson_destroy(options);
        }
    }

    /// <summary>
    /// Converts canonical extended JSON into the relaxed form; it needs no connection, only a
    /// client that is not disposed.
    /// </summary>
    internal string RelaxedJson(string canonicalJson)
    {
        lock (stateLock) if (disposed) throw new ObjectDisposedException(nameof(MongoScriptNativeClient));
        IntPtr document;
        // Invalid input yields null instead of an exception.
        try { document = ParseBson(canonicalJson); }
        catch (MongoScriptExecutionException) { return null; }
        try
        {
            IntPtr value = Native.bson_as_relaxed_extended_json(document, out UIntPtr length);
            if (value == IntPtr.Zero) return null;
            try { return ReadUtf8(value, length); }
            finally { Native.bson_free(value); }
        }
        finally { Native.bson_destroy(document); }
    }

    /// <summary>
    /// Collects documents until the cursor ends, a cancel is seen, or the limit is passed, and
    /// returns them with a flag saying more were available.
    /// </summary>
    private MongoScriptDocumentBatch ReadCursor(IntPtr cursor, long limit)
    {
        if (cursor == IntPtr.Zero)
            throw new MongoScriptExecutionException(
                1, "MongoDB did not return a cursor for this query.");
        List<string> documents = new();
        IntPtr current = IntPtr.Zero;
        bool hasMore = false;
        // Each document is converted right away because the pointer from mongoc_cursor_next is
        // only valid until the next call.
        while (!IsCancelled && Native.mongoc_cursor_next(cursor, ref current))
        {
            // One extra document is pulled to detect more results: with limit 2 and 3 matches, the
            // third fetch finds Count 2 >= 2 and sets hasMore; with exactly 2 matches the cursor
            // ends and hasMore stays false. A limit of 0 or less means no cap.
            if (limit > 0 && documents.Count >= limit) { hasMore = true; break; }
            documents.Add(CanonicalJson(current));
        }
        BsonError error = default;
        // Read before the cancel check, but a cancel still takes precedence so a killed cursor
        // reports cancellation.
        bool failed = Native.mongoc_cursor_error(cursor, ref error);
        ThrowIfCancelled();
        if (failed) throw DatabaseError(error);
        return new MongoScriptDocumentBatch(documents, hasMore);
    }

    /// <summary>
    /// Starts a session, appends it to options and publishes its id for cancellation, then returns
    /// the session handle, which may be zero.
    /// </summary>
    private IntPtr BeginOperation(IntPtr options)
    {
        ThrowIfCancelled();
        BsonError error = default;
        IntPtr session = Native.mongoc_client_start_session(client, IntPtr.Zero, ref error);
        // If no session can be started or appended, the operation runs without one, and a later
        // cancel can only set the flag.
        if (session != IntPtr.Zero && !Native.mongoc_client_session_append(session, options, ref error))
        {
            Native.mongoc_client_session_destroy(session);
            session = IntPtr.Zero;
        }
        // A copy is kept because the session owns its own lsid document and is destroyed
        // separately.
        IntPtr newLsid = IntPtr.Zero;
        if (session != IntPtr.Zero)
        {
            IntPtr lsid = Native.mongoc_client_session_get_lsid(session);
            if (lsid != IntPtr.Zero) newLsid = Native.bson_copy(lsid);
        }
        IntPtr oldLsid;
        bool success;
        lock (stateLock)
        {
            // Checking the flag under the same lock as the publish closes the gap where a cancel
            // between the first check and here would find no session to kill.
            success = !cancelled;
            oldLsid = activeSessionLsid;
            activeSessionLsid = success ? newLsid : IntPtr.Zero;
        }
        // A leftover id from an earlier operation is released here so it is not leaked.
        if (oldLsid != IntPtr.Zero) Native.bson_destroy(oldLsid);
        if (success) return session;
        if (newLsid != IntPtr.Zero) Native.bson_destroy(newLsid);
        if (session != IntPtr.Zero) Native.mongoc_client_session_destroy(session);
        // Code 0 marks cancellation, in line with ThrowIfCancelled; DatabaseError never yields 0.
        throw new MongoScriptExecutionException(0, "The script was cancelled.");
    }

    /// <summary>
    /// Accepts a zero session when BeginOperation ran without one.
    /// </summary>
    private void FinishOperation(IntPtr session)
    {
        IntPtr lsid;
        Task cancellation;
        lock (stateLock)
        {
            lsid = activeSessionLsid;
            activeSessionLsid = IntPtr.Zero;
            // Only a cancelled statement waits, so a finished kill task from an earlier cancel is
            // not waited on again.
            cancellation = cancelled ? cancellationTask : null;
        }
        // The session is destroyed only after any killSessions run has finished with its id.
        WaitForCancellation(cancellation);
        if (lsid != IntPtr.Zero) Native.bson_destroy(lsid);
        if (session != IntPtr.Zero) Native.mongoc_client_session_destroy(session);
    }

    /// <summary>
    /// Runs on the thread pool and owns both arguments; every failure is swallowed, since
    /// cancellation also rests on the flag.
    /// </summary>
    private void KillSession(IntPtr uri, IntPtr lsid)
    {
        IntPtr cancellationClient = IntPtr.Zero;
        IntPtr command = IntPtr.Zero;
        IntPtr reply = IntPtr.Zero;
        try
        {
            // A fresh client from the copied URI keeps the kill away from the busy main client and
            // applies the 5000 ms timeouts.
            cancellationClient = Native.mongoc_client_new_from_uri(uri);
            if (cancellationClient == IntPtr.Zero) return;
            string id = CanonicalJson(lsid);
            // The lsid document's JSON becomes the single array element, giving a command of the
            // form {"killSessions":[<lsid>]}.
            command = ParseBson("{\"killSessions\":[" + id + "]}");
            reply = Native.bson_new();
            BsonError error = default;
            using NativeUtf8 admin = new("admin");
            Native.mongoc_client_command_simple(cancellationClient, admin.Pointer, command, IntPtr.Zero, reply, ref error);
        }
        catch { }
        finally
        {
            if (reply != IntPtr.Zero) Native.bson_destroy(reply);
            if (command != IntPtr.Zero) Native.bson_destroy(command);
            if (cancellationClient != IntPtr.Zero) Native.mongoc_client_destroy(cancellationClient);
            // Both owned copies are destroyed on every path, including the early return when no
            // client could be made.
            Native.mongoc_uri_destroy(uri);
            Native.bson_destroy(lsid);
        }
    }

    /// <summary>
    /// Returns a new document that the caller must destroy; invalid JSON throws
    /// MongoScriptExecutionException.
    /// </summary>
    private IntPtr ParseBson(string json)
    {
        BsonError error = default;
        using NativeUtf8 value = new(json);
        // A length of -1 tells libbson the input ends at its NUL terminator, which NativeUtf8
        // supplies.
        IntPtr document = Native.bson_new_from_json(value.Pointer, new IntPtr(-1), ref error);
        if (document == IntPtr.Zero) throw DatabaseError(error);
        return document;
    }

    /// <summary>
    /// Returns "{}" when libbson cannot produce JSON, so callers always get a string.
    /// </summary>
    private static string CanonicalJson(IntPtr document)
    {
        IntPtr value = Native.bson_as_canonical_extended_json(document, out UIntPtr length);
        if (value == IntPtr.Zero) return "{}";
        try { return ReadUtf8(value, length); }
        finally { Native.bson_free(value); }
    }

    /// <summary>
    /// Copies exactly length bytes; libbson reports the length without the trailing NUL.
    /// </summary>
    private static string ReadUtf8(IntPtr value, UIntPtr length)
    {
        ulong count = length.ToUInt64();
        // An empty buffer gives an empty string, and a length over int.MaxValue throws because a
        // managed array cannot hold it.
        if (count == 0) return string.Empty;
        if (count > int.MaxValue) throw new OverflowException("MongoDB JSON value is too large.");
        byte[] bytes = new byte[(int)count];
        Marshal.Copy(value, bytes, 0, bytes.Length);
        return Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// Counts bytes up to the first zero and decodes them as UTF-8; the pointer must reference a
    /// terminated string.
    /// </summary>
    private static string ReadNullTerminatedUtf8(IntPtr value)
    {
        int count = 0;
        while (Marshal.ReadByte(value, count) != 0) count++;
        byte[] bytes = new byte[count];
        Marshal.Copy(value, bytes, 0, count);
        return Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// A null task is a no-op; task faults are ignored so cleanup still goes on.
    /// </summary>
    private static void WaitForCancellation(Task task)
    {
        if (task == null) return;
        try { task.Wait(); }
        catch (AggregateException) { }
    }

    /// <summary>
    /// Used after native calls so a cancel overrides any error those calls produced.
    /// </summary>
    private void ThrowIfCancelled()
    {
        if (IsCancelled) throw new MongoScriptExecutionException(0, "The script was cancelled.");
    }

    /// <summary>
    /// A zero client handle throws a connection error with code 1.
    /// </summary>
    private void EnsureConnected()
    {
        lock (stateLock) if (disposed) throw new ObjectDisposedException(nameof(MongoScriptNativeClient));
        if (client == IntPtr.Zero) throw new MongoScriptExecutionException(1, "Connection error");
    }

    /// <summary>
    /// Maps a libbson error to an exception whose code is never 0: code 0 becomes 1, and a code
    /// such as 3000000000 is clamped to 2147483647.
    /// </summary>
    private static MongoScriptExecutionException DatabaseError(BsonError error) =>
        new(error.Code == 0 ? 1 : error.Code > int.MaxValue ? int.MaxValue : (int)error.Code, error.Text());

    /// <summary>
    /// The setter's boolean result is ignored, so an option that cannot be set keeps its URI value.
    /// </summary>
    private void SetControlTimeout(string name, int value)
    {
        using NativeUtf8 option = new(name);
        Native.mongoc_uri_set_option_as_int32(controlUri, option.Pointer, value);
    }

    /// <summary>
    /// Idempotent; it marks the client cancelled so any running operation stops at its next check.
    /// </summary>
    public void Dispose()
    {
        IntPtr canceledUri = IntPtr.Zero;
        IntPtr canceledLsid = IntPtr.Zero;
        Task cancellation;
        IntPtr lsid;
        IntPtr uri;
        lock (stateLock)
        {
            if (disposed) return;
            disposed = true;
            cancelled = true;
            cancellation = cancellationTask;
            // A kill is started here only when CancelCurrentOperation has not already started one
            // and a session is running.
            if (cancellation == null && activeSessionLsid != IntPtr.Zero && controlUri != IntPtr.Zero)
            {
                canceledLsid = Native.bson_copy(activeSessionLsid);
                canceledUri = Native.mongoc_uri_copy(controlUri);
                if (canceledLsid != IntPtr.Zero && canceledUri != IntPtr.Zero)
                {
                    cancellation = Task.Run(() => KillSession(canceledUri, canceledLsid));
                    cancellationTask = cancellation;
                }
                else
                {
                    if (canceledLsid != IntPtr.Zero) Native.bson_destroy(canceledLsid);
                    if (canceledUri != IntPtr.Zero) Native.mongoc_uri_destroy(canceledUri);
                }
            }
            // Both fields are detached under the lock so no other thread can reach them once they
            // are destroyed.
            lsid = activeSessionLsid;
            activeSessionLsid = IntPtr.Zero;
            uri = controlUri;
            controlUri = IntPtr.Zero;
        }
        // Waits for the kill before destroying the URI and id it may still read copies of.
        WaitForCancellation(cancellation);
        if (lsid != IntPtr.Zero) Native.bson_destroy(lsid);
        if (uri != IntPtr.Zero) Native.mongoc_uri_destroy(uri);
    }

    /// <summary>
    /// Mirrors libbson's error layout, domain and code followed by a fixed 504-byte message buffer,
    /// so it can be passed by reference to native calls.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BsonError
    {
        internal uint Domain;
        internal uint Code;
        internal unsafe fixed byte Message[504];

        /// <summary>
        /// Decodes the message up to its NUL or the end of the buffer, falling back to a generic
        /// text when it is empty.
        /// </summary>
        internal unsafe string Text()
        {
            fixed (byte* pointer = Message)
            {
                int count = 0;
                while (count < 504 && pointer[count] != 0) count++;
                if (count == 0) return "MongoDB command failed";
                byte[] bytes = new byte[count];
                Marshal.Copy((IntPtr)pointer, bytes, 0, count);
                return Encoding.UTF8.GetString(bytes);
            }
        }
    }

    /// <summary>
    /// Owns a NUL-terminated UTF-8 copy of a string in unmanaged memory for the lifetime of a using
    /// block.
    /// </summary>
    private sealed class NativeUtf8 : IDisposable
    {
        internal NativeUtf8(string value)
        {
            // The appended "\0" supplies the terminator that the C functions and ParseBson's -1
            // length rely on.
            byte[] bytes = Encoding.UTF8.GetBytes(value + "\0");
            Pointer = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, Pointer, bytes.Length);
        }
        internal IntPtr Pointer { get; }
        public void Dispose() => Marshal.FreeHGlobal(Pointer);
    }

    /// <summary>
    /// Imports are loaded from an arm64 subfolder, and C bool returns are marshalled as one byte.
    /// </summary>
    private static class Native
    {
        [DllImport("arm64\\bson-1.0.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr bson_new();
        [DllImport("arm64\\bson-1.0.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr bson_new_from_json(IntPtr data, IntPtr length, ref BsonError error);
        [DllImport("arm64\\bson-1.0.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr bson_copy(IntPtr document);
        [DllImport("arm64\\bson-1.0.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void bson_destroy(IntPtr document);
        [DllImport("arm64\\bson-1.0.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr bson_as_canonical_extended_json(IntPtr document, out UIntPtr length);
        [DllImport("arm64\\bson-1.0.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr bson_as_relaxed_extended_json(IntPtr document, out UIntPtr length);
        [DllImport("arm64\\bson-1.0.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void bson_free(IntPtr memory);
        [DllImport("arm64\\bson-1.0.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void bson_strfreev(IntPtr strings);

        [DllImport("arm64\\mongoc-1.0.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr mongoc_client_get_uri(IntPtr client);
        [DllImport("arm64\\mongoc-1.0.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr mongoc_uri_copy(IntPtr uri);
        [DllImport("arm64\\mongoc-1.0.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void mongoc_uri_destroy(IntPtr uri);
        [DllImport("arm64\\mongoc-1.0.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool mongoc_uri_set_option_as_int32(IntPtr uri, IntPtr option, int value);
        [DllImport("arm64\\mongoc-1.0.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr mongoc_client_new_from_uri(IntPtr uri);
        [DllImport("arm64\\mongoc-1.0.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void mongoc_client_destroy(IntPtr client);
        [DllImport("arm64\\mongoc-1.0.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr mongoc_client_start_session(IntPtr client, IntPtr options, ref BsonError error);
        [DllImport("arm64\\mongoc-1.0.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool mongoc_client_session_append(IntPtr session, IntPtr options, ref BsonError error);
        [DllImport("arm64\\mongoc-1.0.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr mongoc_client_session_get_lsid(IntPtr session);
        [DllImport("arm64\\mongoc-1.0.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void mongoc_client_session_destroy(IntPtr session);
        [DllImport("arm64\\mongoc-1.0.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool mongoc_client_command_with_opts(IntPtr client, IntPtr database,
            IntPtr command, IntPtr readPreferences, IntPtr options, IntPtr reply, ref BsonError error);
        [DllImport("arm64\\mongoc-1.0.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool mongoc_client_command_simple(IntPtr client, IntPtr database,
            IntPtr command, IntPtr readPreferences, IntPtr reply, ref BsonError error);
        [DllImport("arm64\\mongoc-1.0.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr mongoc_client_get_collection(IntPtr client, IntPtr database, IntPtr collection);
        [DllImport("arm64\\mongoc-1.0.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr mongoc_client_get_database(IntPtr client, IntPtr database);
        [DllImport("arm64\\mongoc-1.0.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr mongoc_collection_find_with_opts(IntPtr collection,
            IntPtr filter, IntPtr options, IntPtr readPreferences);
        [DllImport("arm64\\mongoc-1.0.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr mongoc_collection_aggregate(IntPtr collection, int flags,
            IntPtr pipeline, IntPtr options, IntPtr readPreferences);
        [DllImport("arm64\\mongoc-1.0.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr mongoc_collection_find_indexes_with_opts(IntPtr collection, IntPtr options);
        [DllImport("arm64\\mongoc-1.0.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr mongoc_database_get_collection_names_with_opts(
            IntPtr database, IntPtr options, ref BsonError error);
        [DllImport("arm64\\mongoc-1.0.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool mongoc_cursor_next(IntPtr cursor, ref IntPtr document);
        [DllImport("arm64\\mongoc-1.0.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool mongoc_cursor_error(IntPtr cursor, ref BsonError error);
        [DllImport("arm64\\mongoc-1.0.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void mongoc_cursor_destroy(IntPtr cursor);
        [DllImport("arm64\\mongoc-1.0.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void mongoc_collection_destroy(IntPtr collection);
        [DllImport("arm64\\mongoc-1.0.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void mongoc_database_destroy(IntPtr database);
    }
}
