/*
 * Runs MongoDB shell-style statements inside a reusable V8 engine bound to a native client handle,
 * and turns each result into printed lines, documents or scalar rows. Evaluate serialises
 * statements through evaluationLock, gets an engine from PrepareEngine, rewrites use/show lines,
 * runs the script and classifies its value through the prelude's __tp_classify function.
 * Cancellation, a once-per-second watchdog and Dispose all stop an engine through RequestStop,
 * which poisons it so that it is discarded and rebuilt for the next statement. stateLock guards
 * the shared engine reference, the generation counter, the database names and the disposed flag.
 * The shell's current database carries over between statements until the caller asks for a
 * different one.
 */
using Microsoft.ClearScript;
using Microsoft.ClearScript.V8;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MelsaVel.Source.Drivers.Mongo;

internal sealed class MongoScriptRuntime : IDisposable
{
    /// <summary>
    /// The limit counts silence, meaning no host activity and no host call in flight, rather than
    /// total run time.
    /// </summary>
    private const int SilenceLimitSeconds = 120;
    private const int WatchdogIntervalMilliseconds = 1000;

    /// <summary>
    /// Passed to every host and to each short-lived native client; this class never releases it.
    /// </summary>
    private readonly nint client;
    /// <summary>
    /// Held only briefly, to read or swap the shared fields; it is never held while a script runs.
    /// </summary>
    private readonly object stateLock = new();
    /// <summary>
    /// Held for the whole of a statement, so only one statement uses the engine at a time;
    /// DisposeWhenIdle also takes it to delay disposal until a running statement ends.
    /// </summary>
    private readonly object evaluationLock = new();
    private Engine engine;
    private int generation;
    /// <summary>
    /// lastAppDatabase is what the caller last requested, and shellDatabase is where the shell's
    /// `use` has moved to since then.
    /// </summary>
    private string lastAppDatabase;
    private string shellDatabase;
    private bool disposed;

    internal MongoScriptRuntime(nint client, string database)
    {
        // A null or empty database resolves to "test".
        string resolved = ResolveDatabase(database);
        this.client = client;
        lastAppDatabase = resolved;
        shellDatabase = resolved;
    }

    internal MongoScriptStatementResult Evaluate(
        string statement,
        string database,
        long valueCeiling,
        CancellationToken cancellationToken)
    {
        lock (evaluationLock)
        {
            ThrowIfDisposed();
            using CancellationTokenRegistration registration = cancellationToken.Register(Cancel);
            ThrowIfCancellationRequested(cancellationToken);
            // Negative ceilings are clamped to zero, for example -5 becomes 0.
            Engine current = PrepareEngine(ResolveDatabase(database), Math.Max(0L, valueCeiling), cancellationToken);
            using Timer watchdog = new(_ => Watch(current), null,
                WatchdogIntervalMilliseconds, WatchdogIntervalMilliseconds);
            try
            {
                ThrowIfCancellationRequested(cancellationToken);
                MongoScriptStatementResult value = Run(current,
                    MongoShellCommandLine.Rewrite(statement));
                // A stop that lands after the script has returned still turns a completed value
                // into an error.
                RememberShellDatabase(current.Host.Database);
                if (current.Reason != TerminationReason.None)
                    throw TerminationError(current.Reason);
                return value;
            }
            catch (ScriptInterruptedException error)
            {
                // An interrupt with no recorded reason is reported as a cancellation, and
                // RequestStop poisons the engine so it is not reused.
                TerminationReason reason = current.Reason == TerminationReason.None
                    ? TerminationReason.Cancelled
                    : current.Reason;
                current.RequestStop(reason);
                throw TerminationError(reason, error);
            }
            catch (ScriptEngineException error)
            {
                // After a stop, script errors report the stop rather than the script's own
                // message.
                if (current.Reason != TerminationReason.None)
                    throw TerminationError(current.Reason, error);
                throw ScriptError(error);
            }
            finally
            {
                // Runs on every path, so a `use` executed before a failure is still remembered.
                RememberShellDatabase(current.Host.Database);
                if (current.IsPoisoned)
                    RemoveAndDispose(current);
            }
        }
    }

    /// <summary>
    /// Reuses the live engine's host while it is healthy; otherwise a temporary native client does
    /// the conversion. The evaluation lock keeps this from overlapping a statement.
    /// </summary>
    internal string RelaxedJson(string canonicalJson)
    {
        lock (evaluationLock)
        {
            ThrowIfDisposed();
            Engine active;
            lock (stateLock) active = engine;
            if (active != null && !active.IsPoisoned)
                return active.Host.RelaxedJson(canonicalJson);
            using var native = new MongoScriptNativeClient(client);
            return native.RelaxedJson(canonicalJson);
        }
    }

    /// <summary>
    /// Callable from any thread without evaluationLock, which is what lets a token callback or
    /// another caller interrupt a running statement; does nothing when there is no engine.
    /// </summary>
    internal void Cancel()
    {
        Engine current;
        lock (stateLock) current = engine;
        current?.RequestStop(TerminationReason.Cancelled);
    }

    private enum TerminationReason
    {
        None,
        Cancelled,
        TimedOut
    }

    /// <summary>
    /// In the first locked step it updates the database names, detaches a poisoned engine and bumps
    /// the generation when a new engine is needed. The detached engine is disposed outside the
    /// lock. The method then either re-validates and resets the existing engine or builds and
    /// publishes a new one.
    /// </summary>
    private Engine PrepareEngine(string appDatabase, long valueCeiling,
        CancellationToken cancellationToken)
    {
        Engine current;
        Engine poisoned = null;
        bool databaseChanged;
        string shellDatabaseName;
        int generation;
        lock (stateLock)
        {
            if (disposed)
                throw new ObjectDisposedException(nameof(MongoScriptRuntime));
            // Example: the runtime starts on "shop" and a script runs `use logs`. A later call
            // with "shop" stays on "logs", while a call with "audit" resets both names to "audit".
            databaseChanged = appDatabase != lastAppDatabase;
            if (databaseChanged)
            {
                lastAppDatabase = appDatabase;
                shellDatabase = appDatabase;
            }
            shellDatabaseName = shellDatabase;
            current = engine;
            if (current != null && current.IsPoisoned)
            {
                poisoned = current;
                current = null;
                engine = null;
            }
            if (current == null)
                this.generation++;
            // This local copy shadows the field, and it is used outside the lock to name the new
            // engine.
            generation = this.generation;
        }

        poisoned?.Dispose();
        ThrowIfCancellationRequested(cancellationToken);

        if (current != null)
        {
            lock (stateLock)
            {
                if (disposed)
                    throw new ObjectDisposedException(nameof(MongoScriptRuntime));
                // Dispose may clear the field between the two locked steps, so reuse is refused
                // and reported as a cancellation.
                if (!ReferenceEquals(engine, current))
                    throw TerminationError(TerminationReason.Cancelled);
                // Clears an old reason and any pending V8 interrupt, so an earlier stop cannot
                // abort this statement.
                current.ResetTermination();
                current.Host.BeginStatement(valueCeiling);
            }
            ThrowIfCancellationRequested(cancellationToken);
            if (databaseChanged)
            {
                // The shell's `db` is replaced only when the caller's database changed; otherwise
                // the database chosen by a previous `use` stands.
                current.Host.RebindDatabase(appDatabase);
                current.Script.Execute("MongoShellDatabase",
                    "db = new DB(" + MongoScriptJson.JsonString(appDatabase) + ");");
            }
            ThrowIfCancellationRequested(cancellationToken);
            return current;
        }

        var host = new MongoScriptHost(client, shellDatabaseName, valueCeiling);
        V8ScriptEngine script = null;
        try
        {
            // Interrupt propagation lets a stop surface as ScriptInterruptedException even while
            // the script is inside a host call.
            script = new V8ScriptEngine("MongoScript-" + generation)
            {
                EnableRuntimeInterruptPropagation = true
            };
            // The callbacks are registered before the prelude runs, and their names must match the
            // ones the prelude script uses.
            script.AddHostObject("__tp_exec", new Func<string, string>(host.Handle));
            script.AddHostObject("__tp_print", new Func<string, bool>(host.RecordPrintedLine));
            script.Execute("MongoScriptPrelude.js", MongoScriptPrelude.Source);
            host.BeginStatement(valueCeiling);
            ThrowIfCancellationRequested(cancellationToken);

            var fresh = new Engine(script, host);
            // Publishes the engine only if the runtime was not disposed and the token was not
            // cancelled while it was being built; otherwise the catch below disposes it.
            lock (stateLock)
            {
                if (disposed)
                    throw new ObjectDisposedException(nameof(MongoScriptRuntime));
                if (cancellationToken.IsCancellationRequested)
                    throw TerminationError(TerminationReason.Cancelled);
                engine = fresh;
            }
            return fresh;
        }
        catch
        {
            // Any failure, including those thrown from the publish lock, disposes the half-built
            // script and host before rethrowing.
            script?.Dispose();
            host.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Both the stop reason and the host's cancel flag are checked after evaluation, because a stop
    /// can arrive even when Evaluate returns normally. Printed lines are copied into a new list,
    /// and an undefined value yields only printed lines and the database switch.
    /// </summary>
    private static MongoScriptStatementResult Run(Engine current, string statement)
    {
        object value = current.Script.Evaluate("MongoShell", statement);
        if (current.Reason != TerminationReason.None)
            throw TerminationError(current.Reason);
        if (current.Host.IsCancelled)
            throw new MongoScriptExecutionException(0, "The script was cancelled.", null);

        var result = new MongoScriptStatementResult
        {
            PrintedLines = new List<string>(current.Host.PrintedLines),
            DatabaseSwitch = current.Host.DatabaseSwitch
        };
        if (value is Undefined)
            return result;

        Classify(current, value, result);
        // Classification can call back into the host, for example to drain a cursor, so
        // cancellation is checked again.
        if (current.Host.IsCancelled)
            throw new MongoScriptExecutionException(0, "The script was cancelled.", null);
        return result;
    }

    private static void Classify(Engine current, object value, MongoScriptStatementResult result)
    {
        // The prelude returns a JSON description with a "kind" field; empty output or a missing
        // kind leaves the result with only printed lines.
        dynamic classify = current.Script.Script.__tp_classify;
        string encoded = Convert.ToString((object)classify(value), CultureInfo.InvariantCulture);
        if (string.IsNullOrEmpty(encoded))
            return;

        using JsonDocument document = JsonDocument.Parse(encoded);
        JsonElement root = document.RootElement;
        if (!root.TryGetProperty("kind", out JsonElement kindValue) ||
            kindValue.ValueKind != JsonValueKind.String)
            return;

        switch (kindValue.GetString())
        {
            case "cursor":
                if (root.TryGetProperty("handle", out JsonElement handleValue) &&
                    handleValue.TryGetInt32(out int handle))
                {
                    // The handle names a host-side cursor, and Drain turns it into the document
                    // batch.
                    result.Documents = current.Host.Drain(handle);
                    if (current.Host.TryGetCursorDescription(handle, out string collection, out _))
                        result.Collection = collection;
                    result.ProducedDocuments = true;
                }
                break;
            case "array":
                if (StringProperty(root, "json") is string arrayJson)
                {
                    List<string> elements = MongoScriptJson.TopLevelElements(arrayJson);
                    // Example: [{"a":1},{"b":2}] becomes two documents, while [1,2], [] or an
                    // array holding a scalar wrapper falls back to the "texts" rows.
                    if (elements.Count > 0 &&
                        elements.All(element => element.StartsWith("{", StringComparison.Ordinal)) &&
                        !elements.Any(MongoScriptJson.IsScalarWrapper))
                    {
                        result.Documents = new MongoScriptDocumentBatch(elements);
                        result.ProducedDocuments = true;
                    }
                    else
                    {
                        result.ScalarRows = StringArrayProperty(root, "texts");
                    }
                }
                break;
            case "document":
                if (StringProperty(root, "json") is string json)
                {
                    result.Documents = new MongoScriptDocumentBatch(new[] { json });
                    result.ProducedDocuments = true;
                    // Only values flagged as writes get a row count from their count fields.
                    if (BooleanProperty(root, "write"))
                        result.RowsAffected = RowsAffected(json);
                }
                break;
            default:
                // Any other kind becomes one scalar row, with "text" preferred over "json".
                string text = StringProperty(root, "text") ?? StringProperty(root, "json");
                if (text != null)
                    result.ScalarRows = new List<string> { text };
                break;
        }
    }

    /// <summary>
    /// Runs on a timer thread. It skips an engine that is already stopped or busy in a host call,
    /// so slow server work is not counted as silence. Example: if the last activity was 130 seconds
    /// ago and no host call is running, the engine is timed out.
    /// </summary>
    private void Watch(Engine watched)
    {
        if (watched.Reason != TerminationReason.None || watched.Host.HasActiveHostCall)
            return;
        if ((DateTime.UtcNow - watched.Host.LastActivityUtc).TotalSeconds < SilenceLimitSeconds)
            return;
        watched.RequestStop(TerminationReason.TimedOut);
    }

    /// <summary>
    /// Sums the positive counts, so modifiedCount 3 plus upsertedCount 1 gives 4, clamped to
    /// int.MaxValue. With no positive count, an insertedId gives 1, and otherwise the result is 0.
    /// </summary>
    private static int RowsAffected(string json)
    {
        long total = 0;
        string[] countFields =
        {
            "modifiedCount",
            "deletedCount",
            "insertedCount",
            "upsertedCount"
        };
        foreach (string field in countFields)
        {
            long? value = MongoScriptJson.Number(json, field);
            if (value is > 0)
                total += value.Value;
        }
        if (total > 0)
            return total > int.MaxValue ? int.MaxValue : (int)total;
        return MongoScriptJson.Member(json, "insertedId") != null ? 1 : 0;
    }

    /// <summary>
    /// Prefers the JavaScript error's own message and code. A non-integer code becomes 0, and a
    /// negative one is clamped to 0.
    /// </summary>
    private static MongoScriptExecutionException ScriptError(ScriptEngineException error)
    {
        string message = error.Message;
        int code = 0;
        if (error.ScriptExceptionAsObject is ScriptObject scriptError)
        {
            string exceptionMessage = Convert.ToString(
                ScriptErrorProperty(scriptError, "message"), CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(exceptionMessage))
                message = exceptionMessage;
            if (int.TryParse(Convert.ToString(ScriptErrorProperty(scriptError, "code"), CultureInfo.InvariantCulture),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out int rawCode))
                code = Math.Max(0, rawCode);
        }
        return new MongoScriptExecutionException(code, message, error);
    }

    private static object ScriptErrorProperty(ScriptObject error, string name)
    {
        try
        {
            // Reading a script property can throw, and such a failure is treated as an absent
            // property.
            return error.GetProperty(name);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static MongoScriptExecutionException TerminationError(
        TerminationReason reason,
        Exception inner = null)
    {
        return reason switch
        {
            TerminationReason.TimedOut => new MongoScriptExecutionException(0,
                $"The script did not finish within {SilenceLimitSeconds} seconds and was abandoned.", inner),
            _ => new MongoScriptExecutionException(0, "The script was cancelled.", inner)
        };
    }

    private static void ThrowIfCancellationRequested(CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
            throw TerminationError(TerminationReason.Cancelled);
    }

    private void RememberShellDatabase(string database)
    {
        lock (stateLock)
            shellDatabase = database;
    }

    private void RemoveAndDispose(Engine current)
    {
        lock (stateLock)
        {
            // The field is cleared only if it still holds this engine, so a newer engine is not
            // dropped.
            if (ReferenceEquals(engine, current))
                engine = null;
        }
        current.Dispose();
    }

    private void DisposeWhenIdle(Engine current)
    {
        // Waiting on evaluationLock in the background lets Dispose return at once, while the
        // engine is freed only after any running statement unwinds.
        Task.Run(() =>
        {
            lock (evaluationLock)
                current.Dispose();
        });
    }

    private static string ResolveDatabase(string database)
    {
        return string.IsNullOrEmpty(database) ? "test" : database;
    }

    private static string StringProperty(JsonElement value, string key)
    {
        return value.TryGetProperty(key, out JsonElement property) &&
            property.ValueKind == JsonValueKind.String
            ? property.GetString()
            : null;
    }

    private static List<string> StringArrayProperty(JsonElement value, string key)
    {
        var result = new List<string>();
        if (!value.TryGetProperty(key, out JsonElement property) ||
            property.ValueKind != JsonValueKind.Array)
            return result;
        foreach (JsonElement element in property.EnumerateArray())
        {
            if (element.ValueKind == JsonValueKind.String)
                result.Add(element.GetString() ?? string.Empty);
        }
        return result;
    }

    private static bool BooleanProperty(JsonElement value, string key)
    {
        return value.TryGetProperty(key, out JsonElement property) &&
            property.ValueKind is JsonValueKind.False or JsonValueKind.True &&
            property.GetBoolean();
    }

    private void ThrowIfDisposed()
    {
        lock (stateLock)
        {
            if (disposed)
                throw new ObjectDisposedException(nameof(MongoScriptRuntime));
        }
    }

    /// <summary>
    /// Repeat calls do nothing. The engine is detached under stateLock, so later calls throw
    /// ObjectDisposedException. It is then interrupted, and the finally block schedules disposal
    /// even if RequestStop throws.
    /// </summary>
    public void Dispose()
    {
        Engine active;
        lock (stateLock)
        {
            if (disposed)
                return;
            disposed = true;
            active = engine;
            engine = null;
        }
        if (active != null)
        {
            try
            {
                active.RequestStop(TerminationReason.Cancelled);
            }
            finally
            {
                DisposeWhenIdle(active);
            }
        }
    }

    /// <summary>
    /// Pairs a V8 engine with its host. reasonLock guards the reason, the poisoned flag and the
    /// disposed flag, so the watchdog, Cancel and Dispose can run alongside a statement.
    /// </summary>
    private sealed class Engine : IDisposable
    {
        private readonly object reasonLock = new();
        private TerminationReason reason;
        private bool isPoisoned;
        private bool disposed;

        internal Engine(V8ScriptEngine script, MongoScriptHost host)
        {
            Script = script;
            Host = host;
        }

        internal V8ScriptEngine Script { get; }
        internal MongoScriptHost Host { get; }

        internal bool IsPoisoned
        {
            get { lock (reasonLock) return isPoisoned; }
        }
        internal TerminationReason Reason
        {
            get { lock (reasonLock) return reason; }
        }

        internal void ResetTermination()
        {
            lock (reasonLock)
            {
                if (disposed)
                    return;
                reason = TerminationReason.None;
                Script.CancelInterrupt();
            }
        }

        internal void RequestStop(TerminationReason requestedReason)
        {
            lock (reasonLock)
            {
                if (disposed)
                    return;
                // The first reason wins, so a timeout followed by a cancel still reports the
                // timeout.
                if (reason == TerminationReason.None)
                    reason = requestedReason;
                // Every stop poisons the engine; ResetTermination clears the reason but not this
                // flag.
                isPoisoned = true;
                Host.MarkCancelled();
                Script.Interrupt();
            }
        }

        public void Dispose()
        {
            lock (reasonLock)
            {
                if (disposed)
                    return;
                // After this flag is set, RequestStop and ResetTermination skip their script
                // calls, and disposal itself happens outside the lock.
                disposed = true;
            }
            Script.Dispose();
            Host.Dispose();
        }
    }
}
