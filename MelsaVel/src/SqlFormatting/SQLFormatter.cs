/*
 * Formats SQL text for a chosen dialect, and defines the option, parameter and error types that
 * callers pass in. Format validates the options and maps the language to a canonical name. It then
 * loads that dialect from the registry, tokenizes with the dialect's rules plus any parameter-type
 * overrides, parses the tokens into statements and hands them to the engine. A language given as a
 * string must first match an enum name exactly, ignoring case. Each error the formatter raises
 * itself is an SQLFormatterException, and its Kind tells the stages apart.
 */
namespace MelsaVel.Source.SqlFormatting;

using System;
using System.Collections.Generic;
using System.Linq;

public static class SQLFormatterLanguages
{
    /// <summary>
    /// Enum.TryParse on its own also accepts numeric text and comma-separated lists, and the other
    /// two checks reject those. For example, "3" fails even when 3 is a defined value, because the
    /// parsed value prints as its name rather than "3". A null identifier makes TryParse return
    /// false.
    /// </summary>
    public static bool TryFromIdentifier(string? identifier, out SQLFormatterLanguage language)
    {
        return Enum.TryParse(identifier, true, out language) &&
               Enum.IsDefined(typeof(SQLFormatterLanguage), language) &&
               string.Equals(language.ToString(), identifier, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Throws for values cast from integers outside the enum. Tsql maps to a fixed registry name,
    /// and every other member maps to its lowercased name. That name must match a dialect name in
    /// the bundled data, or the registry lookup throws.
    /// </summary>
    public static string CanonicalIdentifier(this SQLFormatterLanguage language)
    {
        return !Enum.IsDefined(typeof(SQLFormatterLanguage), language)
            ? throw SQLFormatterException.UnsupportedDialect(language.ToString())
            : language == SQLFormatterLanguage.Tsql
            ? "transactsql"
            : language.ToString().ToLowerInvariant();
    }

    /// <summary>
    /// Unknown or null driver identifiers fall back to Postgresql instead of failing. Lowercasing
    /// first makes the match ignore case, and three driver identifiers share the Sqlite dialect.
    /// </summary>
    public static SQLFormatterLanguage FromMelsaVelDriverIdentifier(string? identifier)
    {
        return identifier?.ToLowerInvariant() switch
        {
            "bigquery" => SQLFormatterLanguage.Bigquery,
            "clickhouse" => SQLFormatterLanguage.Clickhouse,
            "duckdb" => SQLFormatterLanguage.Duckdb,
            "mysql" => SQLFormatterLanguage.Mysql,
            "mariadb" => SQLFormatterLanguage.Mariadb,
            "sqlite" or "libsql" or "cloudflared1" => SQLFormatterLanguage.Sqlite,
            "redshift" => SQLFormatterLanguage.Redshift,
            "snowflake" => SQLFormatterLanguage.Snowflake,
            "microsoftsqlserver" => SQLFormatterLanguage.Transactsql,
            "oracle" => SQLFormatterLanguage.Plsql,
            "vertica" => SQLFormatterLanguage.Vertica,
            _ => SQLFormatterLanguage.Postgresql
        };
    }
}

/// <summary>
/// Holds either positional or named values, never both. The private constructor is reached only
/// through the two factories, and each factory leaves the other collection null.
/// </summary>
public sealed class SQLFormatterParameters
{
    private SQLFormatterParameters(List<string>? positionalValues,
        Dictionary<string, string>? namedValues)
    {
        PositionalValues = positionalValues;
        NamedValues = namedValues;
    }

    public List<string>? PositionalValues { get; }

    public Dictionary<string, string>? NamedValues { get; }

    /// <summary>
    /// Copies the sequence into a new list, so later changes to the caller's collection do not
    /// reach the formatter.
    /// </summary>
    public static SQLFormatterParameters Positional(IEnumerable<string> values)
    {
        return values == null
            ? throw new ArgumentNullException(nameof(values))
            : new SQLFormatterParameters(values.ToList(), null);
    }

    /// <summary>
    /// Copies into a dictionary with ordinal comparison, so named keys match case-sensitively
    /// whatever comparer the caller's dictionary used.
    /// </summary>
    public static SQLFormatterParameters Named(IDictionary<string, string> values)
    {
        return values == null
            ? throw new ArgumentNullException(nameof(values))
            : new SQLFormatterParameters(null, new Dictionary<string, string>(values, StringComparer.Ordinal));
    }
}

/// <summary>
/// A caller-supplied parameter pattern. The constructor rejects a null regex, and Validate rejects
/// an empty one.
/// </summary>
public sealed class SQLFormatterCustomParameterType
{
    public SQLFormatterCustomParameterType(string regex, Func<string, string>? keyTransform = null)
    {
        Regex = regex ?? throw new ArgumentNullException(nameof(regex));
        // Without a transform, the matched text is used unchanged as the parameter key.
        KeyTransform = keyTransform ?? (value => value);
    }

    public string Regex { get; }

    internal Func<string, string> KeyTransform { get; }
}

/// <summary>
/// SQLFormatterResolvedParameterTypes merges these with the dialect's settings, and a null member
/// leaves the dialect's own setting in force. A non-null empty array replaces the dialect's list
/// with nothing, which turns that kind of parameter off.
/// </summary>
public sealed class SQLFormatterParameterTypes(string[]? named = null,
    string[]? quoted = null,
    string[]? numbered = null,
    bool? positional = null,
    SQLFormatterCustomParameterType[]? custom = null)
{
    public string[]? Named { get; set; } = named;

    public string[]? Quoted { get; set; } = quoted;

    public string[]? Numbered { get; set; } = numbered;

    public bool? Positional { get; set; } = positional;

    public SQLFormatterCustomParameterType[]? Custom { get; set; } = custom;
}

/// <summary>
/// Validate range-checks only ExpressionWidth, TabWidth and LinesBetweenQueries, and only when
/// Format runs. Until then the setters accept any value.
/// </summary>
public sealed class SQLFormatterOptions(int tabWidth = 2,
    bool useTabs = false,
    SQLFormatterCase keywordCase = SQLFormatterCase.Preserve,
    SQLFormatterCase identifierCase = SQLFormatterCase.Preserve,
    SQLFormatterCase dataTypeCase = SQLFormatterCase.Preserve,
    SQLFormatterCase functionCase = SQLFormatterCase.Preserve,
    SQLFormatterIndentStyle indentStyle = SQLFormatterIndentStyle.Standard,
    SQLFormatterLogicalOperatorNewline logicalOperatorNewline = SQLFormatterLogicalOperatorNewline.Before,
    int expressionWidth = 50,
    int linesBetweenQueries = 1,
    bool denseOperators = false,
    bool newlineBeforeSemicolon = false,
    SQLFormatterParameters? parameters = null,
    SQLFormatterParameterTypes? parameterTypes = null)
{
    public int TabWidth { get; set; } = tabWidth;

    public bool UseTabs { get; set; } = useTabs;

    public SQLFormatterCase KeywordCase { get; set; } = keywordCase;

    public SQLFormatterCase IdentifierCase { get; set; } = identifierCase;

    public SQLFormatterCase DataTypeCase { get; set; } = dataTypeCase;

    public SQLFormatterCase FunctionCase { get; set; } = functionCase;

    public SQLFormatterIndentStyle IndentStyle { get; set; } = indentStyle;

    public SQLFormatterLogicalOperatorNewline LogicalOperatorNewline { get; set; } = logicalOperatorNewline;

    public int ExpressionWidth { get; set; } = expressionWidth;

    public int LinesBetweenQueries { get; set; } = linesBetweenQueries;

    public bool DenseOperators { get; set; } = denseOperators;

    public bool NewlineBeforeSemicolon { get; set; } = newlineBeforeSemicolon;

    public SQLFormatterParameters? Parameters { get; set; } = parameters;

    public SQLFormatterParameterTypes? ParameterTypes { get; set; } = parameterTypes;
}

/// <summary>
/// Only the static factories can create instances, which ties each message to exactly one Kind.
/// </summary>
public sealed class SQLFormatterException : Exception
{
    private SQLFormatterException(SQLFormatterErrorKind kind, string message,
        Exception? innerException = null) : base(message, innerException)
    {
        Kind = kind;
    }

    public SQLFormatterErrorKind Kind { get; }

    public static SQLFormatterException UnsupportedDialect(string dialect)
    {
        return new SQLFormatterException(SQLFormatterErrorKind.UnsupportedDialect,
            "Unsupported SQL dialect: " + dialect);
    }

    public static SQLFormatterException InvalidConfiguration(string message)
    {
        return new SQLFormatterException(SQLFormatterErrorKind.InvalidConfiguration, message);
    }

    public static SQLFormatterException Tokenization(string message)
    {
        return new SQLFormatterException(SQLFormatterErrorKind.Tokenization, message);
    }

    public static SQLFormatterException Parse(string message)
    {
        return new SQLFormatterException(SQLFormatterErrorKind.Parse, message);
    }

    /// <summary>
    /// The only factory that keeps an inner exception; the registry uses it to wrap load failures.
    /// </summary>
    public static SQLFormatterException InternalFailure(string message, Exception? innerException = null)
    {
        return new SQLFormatterException(SQLFormatterErrorKind.InternalFailure, message, innerException);
    }
}

public static class SQLFormatter
{
    public static string Format(string query, SQLFormatterLanguage language = SQLFormatterLanguage.Sql,
        SQLFormatterOptions? options = null)
    {
        if (query == null)
        {
            throw new ArgumentNullException(nameof(query));
        }

        // A null options argument means every option takes its default.
        options ??= new SQLFormatterOptions();
        // Validation runs before the dialect is loaded, so bad options fail whether or not the
        // dialect data loads.
        Validate(options);
        SQLFormatterDialect dialect = SQLFormatterDialectRegistry.Dialect(language.CanonicalIdentifier());
        SQLFormatterTokenizer tokenizer = new(dialect, options.ParameterTypes);
        // The parser receives the original query text alongside the tokens.
        List<SQLFormatterStatement> statements = new SQLFormatterParser(tokenizer.Tokenize(query), query)
            .Parse();
        return new SQLFormatterEngine(dialect, options).Format(statements);
    }

    /// <summary>
    /// Unknown or null names throw UnsupportedDialect here, before the enum overload or the
    /// registry is reached.
    /// </summary>
    public static string Format(string query, string? languageIdentifier,
        SQLFormatterOptions? options = null)
    {
        return !SQLFormatterLanguages.TryFromIdentifier(languageIdentifier, out SQLFormatterLanguage language)
            ? throw SQLFormatterException.UnsupportedDialect(languageIdentifier!)
            : Format(query, language, options);
    }

    private static void Validate(SQLFormatterOptions options)
    {
        // Zero is rejected here, while a zero TabWidth below is allowed.
        if (options.ExpressionWidth <= 0)
        {
            throw SQLFormatterException.InvalidConfiguration(
                "expressionWidth config must be positive number. Received " +
                options.ExpressionWidth + " instead.");
        }

        if (options.TabWidth < 0)
        {
            throw SQLFormatterException.InvalidConfiguration("tabWidth config must not be negative. Received " +
                                                             options.TabWidth + " instead.");
        }

        if (options.LinesBetweenQueries < 0)
        {
            throw SQLFormatterException.InvalidConfiguration(
                "linesBetweenQueries config must not be negative. Received " + options.LinesBetweenQueries +
                " instead.");
        }

        // Null entries in the custom array are rejected along with empty patterns. A null Regex
        // cannot occur, because the SQLFormatterCustomParameterType constructor throws for it.
        if (options.ParameterTypes?.Custom?.Any(custom => custom == null || custom.Regex.Length == 0) == true)
        {
            throw SQLFormatterException.InvalidConfiguration(
                "Empty regex given in custom paramTypes. That would result in matching infinite amount of parameters.");
        }
    }
}
