/*
 * Gathers the user-facing messages for script failures. Fixed messages are constants, and the
 * others interpolate the offending text, option key or operation name. Key-based messages show the
 * key as a method call, so WholeNumberExpected("limit") gives ".limit() takes a whole number."
 */
namespace MelsaVel.Source.Drivers.Mongo {
  internal static class MongoScriptText {
    public const string CursorFailed = "MongoDB did not return a cursor for this query.";
    public const string Cancelled = "The script was cancelled.";
    public const string TimedOut = "The script did not finish within 120 seconds and was abandoned.";
    public const string UnknownCursor = "This cursor has already been closed.";
    public const string ScriptEngineUnavailable = "The MongoDB script engine could not start.";

    /// <summary>
    /// The text is inserted verbatim, with no quoting or truncation, so a long or multi-line
    /// document produces an equally long message.
    /// </summary>
    public static string InvalidDocument(string text) => $"This is not a document MongoDB can read: {text}";
    public static string InvalidFilter(string text) => $"This filter is not a document MongoDB can read: {text}";
    public static string InvalidPipeline(string text) => $"This pipeline is not something MongoDB can read: {text}";
    public static string UnsupportedCursorOption(string key) => $"A cursor has no .{key}() modifier.";
    public static string WholeNumberExpected(string key) => $".{key}() takes a whole number.";
    public static string UnsupportedBulkOperation(string text) => $"bulkWrite does not know this operation: {text}";
    public static string UnknownOperation(string name) => $"Unsupported script operation: {name}";
    public static string CursorAlreadyStarted(string key) => $".{key}() cannot be set once the cursor has started.";
  }
}
