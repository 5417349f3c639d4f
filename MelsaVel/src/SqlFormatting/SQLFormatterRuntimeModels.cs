/*
 * Loads dialect definitions once from a JSON resource embedded in the assembly, and resolves a
 * dialect's parameter rules against caller overrides. The first Dialect call triggers the load,
 * and later calls reuse the same dictionary and dialect objects. A "vertica" entry is built from
 * the postgresql data rather than read from the resource.
 */
namespace MelsaVel.Source.SqlFormatting;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

internal static class SQLFormatterDialectRegistry
{
    /// <summary>
    /// A Lazy built from a factory runs LoadDialects at most once. In its default thread-safe mode
    /// it also caches a thrown exception, so a failed load fails the same way on every later call.
    /// </summary>
    private static readonly Lazy<Dictionary<string, SQLFormatterDialect>> Decoded = new(LoadDialects);

    internal static SQLFormatterDialect Dialect(string name)
    {
        Dictionary<string, SQLFormatterDialect> dialects = Decoded.Value;
        // Names are matched ordinally, so lookups need the lowercase canonical identifiers.
        return dialects.TryGetValue(name, out SQLFormatterDialect dialect)
            ? dialect
            : throw SQLFormatterException.UnsupportedDialect(name);
    }

    private static Dictionary<string, SQLFormatterDialect> LoadDialects()
    {
        try
        {
            using Stream? stream = typeof(SQLFormatterDialectRegistry).Assembly
                .GetManifestResourceStream("MelsaVel.SqlFormatting.Dialects.json");
            if (stream == null)
            {
                throw SQLFormatterException.InternalFailure(
                    "Could not decode the bundled SQL formatter dialect data.");
            }

            // Property names in the resource may differ in case from the C# properties, and enum
            // values such as key strategies are read as their names.
            JsonSerializerOptions options = new() { PropertyNameCaseInsensitive = true };
            options.Converters.Add(new JsonStringEnumConverter());
            using StreamReader reader = new(stream);
            SQLFormatterDialectPayload? payload = JsonSerializer.Deserialize<SQLFormatterDialectPayload>(
                reader.ReadToEnd(), options);
            if (payload?.Dialects == null)
            {
                throw SQLFormatterException.InternalFailure(
                    "Could not decode the bundled SQL formatter dialect data.");
            }

            // Duplicate names throw here, and a missing postgresql entry throws at First. Both
            // reach the general catch and become InternalFailure.
            Dictionary<string,
                SQLFormatterDialect>? dialects =
                payload.Dialects.ToDictionary(stored => stored.Name,
                    stored => new SQLFormatterDialect(stored),
                    StringComparer.Ordinal);
            SQLFormatterStoredDialect postgres = payload.Dialects.First(stored => stored.Name == "postgresql");
            // Add throws if the resource already defines vertica. The entry shares postgresql's
            // formatter settings and every tokenizer setting except the operator list.
            dialects.Add("vertica", new SQLFormatterDialect(new SQLFormatterStoredDialect
            {
                Name = "vertica",
                Tokenizer = postgres.Tokenizer.WithAdditionalOperators("//"),
                Formatter = postgres.Formatter
            }));
            return dialects;
        }
        catch (SQLFormatterException)
        {
            // Rethrowing as is keeps the formatter's own errors from being wrapped a second time.
            throw;
        }
        catch (Exception exception)
        {
            throw SQLFormatterException.InternalFailure(
                "Could not load SQL formatter dialect data: " + exception.Message, exception);
        }
    }
}

internal sealed class SQLFormatterResolvedCustomParameter
{
    internal SQLFormatterResolvedCustomParameter(string regex, Func<string, string> keyTransform)
    {
        Regex = regex;
        KeyTransform = keyTransform;
    }

    public string Regex { get; }

    public Func<string, string> KeyTransform { get; }
}

internal sealed class SQLFormatterResolvedParameterTypes
{
    /// <summary>
    /// Each field takes the override when it is non-null and the dialect's value otherwise. Custom
    /// is replaced as a whole, not merged, and dialect strategies are wrapped as key functions so
    /// both sources share one shape.
    /// </summary>
    internal SQLFormatterResolvedParameterTypes(SQLFormatterDialectParameterTypes dialect,
        SQLFormatterParameterTypes? overrides = null)
    {
        Named = overrides?.Named ?? dialect.Named;
        Quoted = overrides?.Quoted ?? dialect.Quoted;
        Numbered = overrides?.Numbered ?? dialect.Numbered;
        Positional = overrides?.Positional ?? dialect.Positional;
        Custom = overrides?.Custom?
                     .Select(custom => new SQLFormatterResolvedCustomParameter(custom.Regex, custom.KeyTransform))
                     .ToArray()
                 ?? dialect.Custom
                     .Select(definition => new SQLFormatterResolvedCustomParameter(
                         definition.Regex,
                         value => definition.KeyStrategy.Key(value)))
                     .ToArray();
    }

    public string[]? Named { get; }

    public string[]? Quoted { get; }

    public string[]? Numbered { get; }

    public bool Positional { get; }

    public SQLFormatterResolvedCustomParameter[] Custom { get; }
}
