/*
 * Loads the JavaScript prelude that every script engine runs before user statements, reading it
 * once from an embedded assembly resource and caching the text.
 */
using System.IO;
using System.Linq;

namespace MelsaVel.Source.Drivers.Mongo;

// JavaScript installed into each per-query `V8ScriptEngine`.
internal static class MongoScriptPrelude
{
    /// <summary>
    /// With the default thread-safety mode of Lazy, the loader runs once, and a failed load throws
    /// the same exception to every later reader.
    /// </summary>
    private static readonly System.Lazy<string> SourceValue =
        new(static () => LoadSource());

    internal static string Source => SourceValue.Value;

    private static string LoadSource()
    {
        System.Reflection.Assembly assembly = typeof(MongoScriptPrelude).Assembly;
        // Matching by suffix with ordinal comparison ignores the resource name's namespace prefix,
        // and the first match wins.
        string resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(name => name.EndsWith(".MongoScriptPrelude.js", System.StringComparison.Ordinal));
        if (resourceName != null)
        {
            using System.IO.Stream stream = assembly.GetManifestResourceStream(resourceName);
            using var reader = stream == null ? null : new StreamReader(stream);
            if (reader != null)
                return reader.ReadToEnd();
        }

        // Reached when no resource name matches or no stream opens for it.
        throw new MongoScriptExecutionException(0, "The MongoDB script engine could not start.", null);
    }
}
