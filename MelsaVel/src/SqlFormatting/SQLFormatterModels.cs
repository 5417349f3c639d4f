/*
 * Defines the shapes that the bundled dialect JSON deserializes into, and the runtime dialect
 * built from them. A stored dialect pairs tokenizer settings with formatter settings.
 * SQLFormatterDialect keeps the tokenizer settings as they are and turns the formatter's string
 * arrays into ordinal hash sets for membership checks. The custom key strategies turn the text
 * matched by a dialect's custom parameter pattern into that parameter's key.
 */
namespace MelsaVel.Source.SqlFormatting;

using System;
using System.Collections.Generic;
using System.Linq;

internal sealed class SQLFormatterQuoteDefinition
{
    public string Quote { get; set; } = null!;

    public string[]? Prefixes { get; set; }

    public bool RequirePrefix { get; set; }
}

internal sealed class SQLFormatterVariableDefinition
{
    public string Regex { get; set; } = null!;

    public SQLFormatterQuoteDefinition Quote { get; set; } = null!;
}

internal sealed class SQLFormatterIdentifierCharacters
{
    public string First { get; set; } = null!;

    public string? Rest { get; set; }

    public bool Dashes { get; set; }

    public bool AllowFirstCharNumber { get; set; }
}

/// <summary>
/// Selects how SQLFormatterCustomKeyStrategies.Key derives a key. Any value other than the two
/// named cases is handled like PreserveFull.
/// </summary>
internal enum SQLFormatterCustomKeyStrategy
{
    PreserveFull,
    DropFirst,
    ClickHouseName
}

internal static class SQLFormatterCustomKeyStrategies
{
    internal static string Key(this SQLFormatterCustomKeyStrategy strategy, string value)
    {
        return strategy switch
        {
            SQLFormatterCustomKeyStrategy.DropFirst => value.Length == 0
                ? value
                : value.Substring(char.IsSurrogatePair(value, 0) ? 2 : 1),
            SQLFormatterCustomKeyStrategy.ClickHouseName => ClickHouseName(value),
            _ => value
        };
    }

    /// <summary>
    /// Text that starts with a brace and contains a colon yields the trimmed text between them. For
    /// "{ id : UInt32 }" the colon is at index 5, Substring(1, 4) is " id ", and the key is "id".
    /// Any other text is returned whole.
    /// </summary>
    private static string ClickHouseName(string value)
    {
        int separator = value.IndexOf(':');
        return !value.StartsWith("{", StringComparison.Ordinal) || separator < 0
            ? value
            : value.Substring(1, separator - 1).Trim();
    }
}

internal sealed class SQLFormatterCustomParameterDefinition
{
    public string Regex { get; set; } = null!;

    public SQLFormatterCustomKeyStrategy KeyStrategy { get; set; }
}

/// <summary>
/// Positional is a plain bool here, so a dialect always carries a definite value, which an override
/// replaces only when its own nullable value is set.
/// </summary>
internal sealed class SQLFormatterDialectParameterTypes
{
    public string[]? Named { get; set; }

    public string[]? Quoted { get; set; }

    public string[]? Numbered { get; set; }

    public bool Positional { get; set; }

    public SQLFormatterCustomParameterDefinition[]? Custom { get; set; }
}

internal sealed class SQLFormatterTokenizerConfiguration
{
    public string[] ReservedSelect { get; set; } = null!;

    public string[] ReservedClauses { get; set; } = null!;

    public string[] ReservedSetOperations { get; set; } = null!;

    public string[] ReservedJoins { get; set; } = null!;

    public string[]? ReservedKeywordPhrases { get; set; }

    public string[]? ReservedDataTypePhrases { get; set; }

    public string[] ReservedKeywords { get; set; } = null!;

    public string[] ReservedDataTypes { get; set; } = null!;

    public string[] ReservedFunctionNames { get; set; } = null!;

    public bool NestedBlockComments { get; set; }

    public bool UnderscoresInNumbers { get; set; }

    public bool SupportsXor { get; set; }

    public bool OperatorKeyword { get; set; }

    public string[]? ExtraParens { get; set; }

    public SQLFormatterQuoteDefinition[] StringTypes { get; set; } = null!;

    public SQLFormatterQuoteDefinition[] IdentTypes { get; set; } = null!;

    public SQLFormatterVariableDefinition[]? VariableTypes { get; set; }

    public SQLFormatterIdentifierCharacters IdentChars { get; set; } = null!;

    public SQLFormatterIdentifierCharacters ParamChars { get; set; } = null!;

    public SQLFormatterDialectParameterTypes ParameterTypes { get; set; } = null!;

    public string[] LineCommentTypes { get; set; } = null!;

    public string[] Operators { get; set; } = null!;

    public string[]? PropertyAccessOperators { get; set; }

    public SQLFormatterPostProcessor? PostProcessor { get; set; }

    internal SQLFormatterTokenizerConfiguration WithAdditionalOperators(params string[] operators)
    {
        // MemberwiseClone is shallow, so the copy shares every other array and object with this
        // configuration. Only Operators is replaced, so the original keeps its own operator list.
        SQLFormatterTokenizerConfiguration copy = (SQLFormatterTokenizerConfiguration)MemberwiseClone();
        // Concat and Distinct keep the original order and drop repeats: adding "//" to ["+", "//"]
        // leaves ["+", "//"].
        copy.Operators = Operators.Concat(operators).Distinct(StringComparer.Ordinal).ToArray();
        return copy;
    }
}

internal sealed class SQLFormatterDialectFormatConfiguration
{
    public string[] AlwaysDenseOperators { get; set; } = null!;

    public string[] OnelineClauses { get; set; } = null!;

    public string[] TabularOnelineClauses { get; set; } = null!;
}

internal sealed class SQLFormatterStoredDialect
{
    public string Name { get; set; } = null!;

    public SQLFormatterTokenizerConfiguration Tokenizer { get; set; } = null!;

    public SQLFormatterDialectFormatConfiguration Formatter { get; set; } = null!;
}

internal sealed class SQLFormatterDialectPayload
{
    public SQLFormatterStoredDialect[] Dialects { get; set; } = null!;
}

internal sealed class SQLFormatterDialect
{
    internal SQLFormatterDialect(SQLFormatterStoredDialect stored)
    {
        Name = stored.Name;
        Tokenizer = stored.Tokenizer;
        // Ordinal sets make membership checks exact and case-sensitive.
        AlwaysDenseOperators = new HashSet<string>(stored.Formatter.AlwaysDenseOperators, StringComparer.Ordinal);
        OnelineClauses = new HashSet<string>(stored.Formatter.OnelineClauses, StringComparer.Ordinal);
        TabularOnelineClauses = new HashSet<string>(stored.Formatter.TabularOnelineClauses, StringComparer.Ordinal);
    }

    public string Name { get; }

    public SQLFormatterTokenizerConfiguration Tokenizer { get; }

    public HashSet<string> AlwaysDenseOperators { get; }

    public HashSet<string> OnelineClauses { get; }

    public HashSet<string> TabularOnelineClauses { get; }

    /// <summary>
    /// Read through the shared tokenizer settings, so it always agrees with the IdentChars the
    /// tokenizer uses.
    /// </summary>
    public bool IdentifierDashes => Tokenizer.IdentChars.Dashes;
}
