/*
 * Splits SQL text into a list of typed tokens according to the rules in a dialect configuration.
 * Tokenize skips whitespace and asks NextToken for the first rule that matches at the current
 * position, trying rules in a fixed priority order. It stores the skipped whitespace on the token
 * and advances by the token's raw length, and input that no rule matches raises an error giving a
 * line and column. The finished list then goes through an optional dialect post-processor and
 * several context passes that retype reserved words, and an end-of-file token is appended last.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace MelsaVel.Source.SqlFormatting;

internal sealed class SQLFormatterTokenizer {
    /// <summary>
    /// The \G anchor makes the match start exactly at the index passed to Regex.Match. It takes
    /// everything from a disable marker up to and including the next enable marker, or up to the
    /// end of the input when no enable marker follows.
    /// </summary>
    private static readonly Regex DisableCommentRegex = new(
        @"\G/\* *sql-formatter-disable *\*/[\s\S]*?(?:/\* *sql-formatter-enable *\*/|$)",
        RegexOptions.CultureInvariant
    );
    /// <summary>
    /// Matches the word OPERATOR in any case, optional spaces, and a parenthesised body that
    /// contains no ')', for example "operator (x.+)".
    /// </summary>
    private static readonly Regex OperatorKeywordRegex = new(
        @"\GOPERATOR *\([^)]+\)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant
    );
    /// <summary>
    /// Matches hex (0x1F), binary (0b101) or decimal numbers with an optional leading minus,
    /// optional fraction and optional exponent. The trailing negative lookahead rejects a number
    /// that runs straight into a letter or word character. So "1.5e3" is a number, while "12px" is
    /// not and falls through to the identifier rule.
    /// </summary>
    private static readonly Regex NumberRegex = new(
        @"\G(?:0x[0-9a-fA-F]+|0b[01]+|(?:-\s*)?(?:[0-9]*\.[0-9]+|[0-9]+(?:\.[0-9]*)?)(?:[eE][-+]?[0-9]+(?:\.[0-9]+)?)?)(?![\w\p{L}\p{Nl}\p{M}\u200C\u200D])",
        RegexOptions.CultureInvariant
    );
    /// <summary>
    /// Used instead of NumberRegex when the dialect allows underscores. It has the same shape but
    /// accepts '_' inside each digit run, so "1_000" is one number token.
    /// </summary>
    private static readonly Regex NumberWithUnderscoresRegex = new(
        @"\G(?:0x[0-9a-fA-F_]+|0b[01_]+|(?:-\s*)?(?:[0-9_]*\.[0-9_]+|[0-9_]+(?:\.[0-9_]*)?)(?:[eE][-+]?[0-9_]+(?:\.[0-9_]+)?)?)(?![\w\p{L}\p{Nl}\p{M}\u200C\u200D])",
        RegexOptions.CultureInvariant
    );

    /// <summary>
    /// Kept for the per-call rules in NextToken, which read flags, character sets, quote styles and
    /// variable definitions from dialect.Tokenizer.
    /// </summary>
    private readonly SQLFormatterDialect dialect;
    /// <summary>
    /// Combines the dialect's parameter styles with the optional overrides passed to the
    /// constructor. MatchParameters reads its Named, Quoted, Numbered, Positional and Custom lists.
    /// </summary>
    private readonly SQLFormatterResolvedParameterTypes parameterTypes;
    /// <summary>
    /// Each matcher is built once from one dialect keyword list. NextToken consults them in a fixed
    /// order, so a word found in more than one list takes the type of the earliest check.
    /// </summary>
    private readonly KeywordMatcher reservedKeywordPhrases;
    private readonly KeywordMatcher reservedDataTypePhrases;
    private readonly KeywordMatcher reservedClauses;
    private readonly KeywordMatcher reservedSelect;
    private readonly KeywordMatcher reservedSetOperations;
    private readonly KeywordMatcher reservedJoins;
    private readonly KeywordMatcher reservedFunctionNames;
    private readonly KeywordMatcher reservedDataTypes;
    private readonly KeywordMatcher reservedKeywords;
    /// <summary>
    /// Ordered longest first, so MatchOneOf tries "&lt;=" before "&lt;" and takes the whole
    /// operator.
    /// </summary>
    private readonly string[] sortedOperators;
    /// <summary>
    /// Ordered longest first in the same way. "." is always present, and the dialect can add more
    /// operators.
    /// </summary>
    private readonly string[] sortedPropertyAccessOperators;

    /// <summary>
    /// Builds all keyword matchers and operator tables once, so Tokenize can be called repeatedly
    /// on the same instance.
    /// </summary>
    public SQLFormatterTokenizer(
        SQLFormatterDialect dialect,
        SQLFormatterParameterTypes? parameterTypeOverrides = null
    ) {
        this.dialect = dialect;
        parameterTypes = new SQLFormatterResolvedParameterTypes(
            dialect.Tokenizer.ParameterTypes,
            parameterTypeOverrides
        );

        var tokenizer = dialect.Tokenizer;
        reservedKeywordPhrases = new KeywordMatcher(tokenizer.ReservedKeywordPhrases);
        reservedDataTypePhrases = new KeywordMatcher(tokenizer.ReservedDataTypePhrases);
        reservedClauses = new KeywordMatcher(tokenizer.ReservedClauses);
        reservedSelect = new KeywordMatcher(tokenizer.ReservedSelect);
        reservedSetOperations = new KeywordMatcher(tokenizer.ReservedSetOperations);
        reservedJoins = new KeywordMatcher(tokenizer.ReservedJoins);
        reservedFunctionNames = new KeywordMatcher(tokenizer.ReservedFunctionNames);
        reservedDataTypes = new KeywordMatcher(tokenizer.ReservedDataTypes);
        reservedKeywords = new KeywordMatcher(tokenizer.ReservedKeywords);
        // The basic comparison and arithmetic operators are always included and merged with the
        // dialect's own operators. A duplicate entry only repeats a test, because MatchOneOf
        // returns on the first hit.
        sortedOperators = SortedLongestFirst(
            new[] { "+", "-", "/", ">", "<", "=", "<>", "<=", ">=", "!=" }.Concat(tokenizer.Operators)
        );
        sortedPropertyAccessOperators = SortedLongestFirst(
            new[] { "." }.Concat(tokenizer.PropertyAccessOperators)
        );
    }

    /// <summary>
    /// Sorts by length descending, then by ordinal text so that ties come out in a fixed order. For
    /// example, ["&lt;", "&lt;=", "!="] becomes ["!=", "&lt;=", "&lt;"], because '!' sorts before
    /// '&lt;'.
    /// </summary>
    private static string[] SortedLongestFirst(IEnumerable<string> values) {
        return values
            .OrderByDescending(value => value.Length)
            .ThenBy(value => value, StringComparer.Ordinal)
            .ToArray();
    }

    public List<SQLFormatterToken> Tokenize(string input) {
        // Custom parameter and variable regexes are compiled again on every call. A pattern that
        // Regex cannot parse makes the RegexRule constructor throw an invalid-configuration
        // exception before any input is read.
        var customRules = parameterTypes.Custom.Select(value => new RegexRule(value.Regex, value.KeyTransform)).ToArray();
        var variableRules = dialect.Tokenizer.VariableTypes
            .Where(value => value.Regex != null)
            .Select(value => new RegexRule(value.Regex!))
            .ToArray();
        var tokens = new List<SQLFormatterToken>();
        var index = 0;
        while (index < input.Length) {
            var whitespaceStart = index;
            // Advances by whole scalars, so a surrogate pair moves the index by 2 and is never
            // split.
            while (index < input.Length && IsWhitespace(input, index)) {
                index += ScalarLength(input, index);
            }
            // Stays null rather than empty when the token has no whitespace directly before it.
            var whitespace = index > whitespaceStart ? input.Substring(whitespaceStart, index - whitespaceStart) : null;
            // Whitespace at the end of the input is dropped, because there is no token to attach
            // it to.
            if (index == input.Length) {
                break;
            }

            var token = NextToken(input, index, customRules, variableRules)
                ?? throw UnexpectedTokenError(input, index);
            token.PrecedingWhitespace = whitespace;
            tokens.Add(token);
            // The loop only makes progress because each rule returns a non-empty range. For this
            // reason RegexRule and KeywordMatcher reject zero-length matches.
            index += token.Raw.Length;
        }

        // Dialect post-processing runs before the generic context passes, so those passes see its
        // retyped tokens. The Eof token's Start is the input length.
        tokens = Disambiguate(PostProcess(tokens));
        tokens.Add(SQLFormatterToken.Eof(input.Length));
        return tokens;
    }

    private SQLFormatterToken? NextToken(string source, int index, RegexRule[] customRules, RegexRule[] variableRules) {
        char value = source[index];
        TokenRange? range;

        if (value == '/' && (range = MatchRegex(DisableCommentRegex, source, index)) is not null) {
            return Token(SQLFormatterTokenType.DisableComment, range.Value, source);
        }
        // If a block comment has no end, this returns null and later rules are tried, so the '/'
        // can still become an operator.
        if ((range = MatchBlockComment(source, index)) is not null) {
            return Token(SQLFormatterTokenType.BlockComment, range.Value, source);
        }
        if ((range = MatchLineComment(source, index)) is not null) {
            return Token(SQLFormatterTokenType.LineComment, range.Value, source);
        }
        // Quoted identifiers are tried before strings, so a quote style listed in both IdentTypes
        // and StringTypes produces a QuotedIdentifier.
        if ((range = MatchQuote(dialect.Tokenizer.IdentTypes, source, index)) is not null) {
            return Token(SQLFormatterTokenType.QuotedIdentifier, range.Value, source);
        }
        // CanStartNumber acts as a prefilter, so the number regex only runs on a digit, '.', '-'
        // or (when enabled) '_'.
        if (CanStartNumber(value, dialect.Tokenizer.UnderscoresInNumbers)) {
            var number = dialect.Tokenizer.UnderscoresInNumbers ? NumberWithUnderscoresRegex : NumberRegex;
            if ((range = MatchRegex(number, source, index)) is not null) {
                return Token(SQLFormatterTokenType.Number, range.Value, source);
            }
        }
        SQLFormatterToken? keyword;
        // Multi-word phrases are tried before single-word lists, so a phrase is taken whole
        // instead of as its first word.
        if ((keyword = KeywordToken(SQLFormatterTokenType.ReservedKeywordPhrase, reservedKeywordPhrases, source, index)) is not null) {
            return keyword;
        }
        if ((keyword = KeywordToken(SQLFormatterTokenType.ReservedDataTypePhrase, reservedDataTypePhrases, source, index)) is not null) {
            return keyword;
        }
        // CASE, END, BETWEEN and the later fixed words get their own token types. Their boundary
        // check uses only ASCII word characters, not the dialect's identifier characters.
        if ((keyword = FixedKeyword(SQLFormatterTokenType.CaseKeyword, "CASE", source, index)) is not null) {
            return keyword;
        }
        if ((keyword = FixedKeyword(SQLFormatterTokenType.End, "END", source, index)) is not null) {
            return keyword;
        }
        if ((keyword = FixedKeyword(SQLFormatterTokenType.Between, "BETWEEN", source, index)) is not null) {
            return keyword;
        }
        // LIMIT gets its own type only when the dialect lists exactly "LIMIT" among its clauses.
        // Otherwise the clause matcher below handles any spelling of it.
        if (dialect.Tokenizer.ReservedClauses.Contains("LIMIT") &&
            (keyword = FixedKeyword(SQLFormatterTokenType.Limit, "LIMIT", source, index)) is not null) {
            return keyword;
        }
        if ((keyword = KeywordToken(SQLFormatterTokenType.ReservedClause, reservedClauses, source, index)) is not null) {
            return keyword;
        }
        if ((keyword = KeywordToken(SQLFormatterTokenType.ReservedSelect, reservedSelect, source, index)) is not null) {
            return keyword;
        }
        if ((keyword = KeywordToken(SQLFormatterTokenType.ReservedSetOperation, reservedSetOperations, source, index)) is not null) {
            return keyword;
        }
        if ((keyword = FixedKeyword(SQLFormatterTokenType.When, "WHEN", source, index)) is not null) {
            return keyword;
        }
        if ((keyword = FixedKeyword(SQLFormatterTokenType.ElseKeyword, "ELSE", source, index)) is not null) {
            return keyword;
        }
        if ((keyword = FixedKeyword(SQLFormatterTokenType.Then, "THEN", source, index)) is not null) {
            return keyword;
        }
        if ((keyword = KeywordToken(SQLFormatterTokenType.ReservedJoin, reservedJoins, source, index)) is not null) {
            return keyword;
        }
        if ((keyword = FixedKeyword(SQLFormatterTokenType.And, "AND", source, index)) is not null) {
            return keyword;
        }
        if ((keyword = FixedKeyword(SQLFormatterTokenType.Or, "OR", source, index)) is not null) {
            return keyword;
        }
        if (dialect.Tokenizer.SupportsXor &&
            (keyword = FixedKeyword(SQLFormatterTokenType.Xor, "XOR", source, index)) is not null) {
            return keyword;
        }
        // Only applies when the dialect enables the OPERATOR(...) syntax. The whole construct
        // becomes a single Operator token.
        if (dialect.Tokenizer.OperatorKeyword &&
            (range = MatchRegex(OperatorKeywordRegex, source, index)) is not null) {
            return Token(SQLFormatterTokenType.Operator, range.Value, source);
        }
        if ((keyword = KeywordToken(SQLFormatterTokenType.ReservedFunctionName, reservedFunctionNames, source, index)) is not null) {
            return keyword;
        }
        if ((keyword = KeywordToken(SQLFormatterTokenType.ReservedDataType, reservedDataTypes, source, index)) is not null) {
            return keyword;
        }
        if ((keyword = KeywordToken(SQLFormatterTokenType.ReservedKeyword, reservedKeywords, source, index)) is not null) {
            return keyword;
        }
        // Parameters are tried after all keyword lists, so a parameter prefix that could also
        // start a keyword is not reached while a keyword still matches.
        if ((keyword = MatchParameters(source, index, customRules)) is not null) {
            return keyword;
        }

        // variableRules holds one rule for each definition with a non-null Regex, in the same
        // order. The counter walks both in step. A definition whose Regex is empty still uses up
        // its slot but never matches.
        var variableRuleIndex = 0;
        foreach (var definition in dialect.Tokenizer.VariableTypes) {
            if (definition.Regex != null) {
                var rule = variableRules[variableRuleIndex++];
                if (definition.Regex.Length > 0 && (range = rule.Match(source, index)) is not null) {
                    return Token(SQLFormatterTokenType.Variable, range.Value, source);
                }
            } else if (definition.Quote != null &&
                       (range = MatchQuote(new[] { definition.Quote }, source, index)) is not null) {
                return Token(SQLFormatterTokenType.Variable, range.Value, source);
            }
        }

        // Strings come after parameters and variables. The quote-based variables above therefore
        // win over a string style that uses the same quote.
        if ((range = MatchQuote(dialect.Tokenizer.StringTypes, source, index)) is not null) {
            return Token(SQLFormatterTokenType.String, range.Value, source);
        }
        // Identifiers come after strings. A string whose prefix is a letter, when that prefix is
        // configured, is therefore read as one String token and not as an identifier followed by a
        // string.
        if ((range = MatchIdentifier(source, index, dialect.Tokenizer.IdentChars)) is not null) {
            return Token(SQLFormatterTokenType.Identifier, range.Value, source);
        }

        if (value == ';') {
            return Token(SQLFormatterTokenType.Delimiter, new TokenRange(index, 1), source);
        }
        if (value == ',') {
            return Token(SQLFormatterTokenType.Comma, new TokenRange(index, 1), source);
        }
        // Bracket characters are checked before operators, so a dialect bracket pair such as "[]"
        // is never read as an operator.
        if ((range = MatchParenthesis(true, source, index)) is not null) {
            return Token(SQLFormatterTokenType.OpenParen, range.Value, source);
        }
        if ((range = MatchParenthesis(false, source, index)) is not null) {
            return Token(SQLFormatterTokenType.CloseParen, range.Value, source);
        }
        if ((range = MatchOneOf(sortedOperators, source, index)) is not null) {
            return Token(SQLFormatterTokenType.Operator, range.Value, source);
        }
        // '*' is only tried after the operator table, so a dialect operator that starts with '*'
        // takes the longer match.
        if (value == '*') {
            return Token(SQLFormatterTokenType.Asterisk, new TokenRange(index, 1), source);
        }
        // Property access comes last. A '.' directly followed by digits has already been taken as
        // a Number, such as ".5".
        if ((range = MatchOneOf(sortedPropertyAccessOperators, source, index)) is not null) {
            return Token(SQLFormatterTokenType.PropertyAccessOperator, range.Value, source);
        }
        // A null result makes Tokenize throw the positioned parse error.
        return null;
    }

    /// <summary>
    /// Raw is always the exact source slice. Text is upper-cased with whitespace runs collapsed
    /// only when canonical is set, which is true for keywords. Key is set only for parameter
    /// tokens.
    /// </summary>
    private static SQLFormatterToken Token(
        SQLFormatterTokenType type,
        TokenRange range,
        string source,
        bool canonical = false,
        string? key = null
    ) {
        var raw = source.Substring(range.Start, range.Length);
        return new SQLFormatterToken {
            Type = type,
            Raw = raw,
            Text = canonical ? Canonical(raw) : raw,
            Start = range.Start,
            Key = key,
        };
    }

    /// <summary>
    /// Word boundaries are judged with the dialect's identifier characters, and the result is a
    /// canonical keyword token.
    /// </summary>
    private SQLFormatterToken? KeywordToken(
        SQLFormatterTokenType type,
        KeywordMatcher matcher,
        string source,
        int index
    ) {
        var range = matcher.Match(source, index, dialect.Tokenizer.IdentChars);
        return range is null ? null : Token(type, range.Value, source, canonical: true);
    }

    /// <summary>
    /// Used for the fixed words that have dedicated token types. It does not depend on the
    /// dialect's keyword lists.
    /// </summary>
    private static SQLFormatterToken? FixedKeyword(
        SQLFormatterTokenType type,
        string word,
        string source,
        int index
    ) {
        var range = MatchFixedWord(word, source, index);
        return range is null ? null : Token(type, range.Value, source, canonical: true);
    }

    /// <summary>
    /// Tries the parameter styles in a fixed order: named, quoted, numbered, the '?' positional
    /// marker, then custom regexes. The first hit returns.
    /// </summary>
    private SQLFormatterToken? MatchParameters(string source, int index, RegexRule[] customRules) {
        // Named parameters may use their own character set. When the dialect sets none, ordinary
        // identifier characters apply.
        var paramCharacters = dialect.Tokenizer.ParamChars ?? dialect.Tokenizer.IdentChars;
        foreach (var prefix in parameterTypes.Named) {
            // Prefixes match case-sensitively. MatchIdentifier needs at least one valid first
            // character, so a bare prefix such as ":" alone is not a parameter.
            if (Matches(prefix, source, index, false) &&
                MatchIdentifier(source, index + prefix.Length, paramCharacters) is { } identifier) {
                var parameterRange = new TokenRange(index, identifier.End - index);
                return Token(
                    SQLFormatterTokenType.NamedParameter,
                    parameterRange,
                    source,
                    key: DropFirstUTF16CodeUnit(source.Substring(parameterRange.Start, parameterRange.Length))
                );
            }
        }

        foreach (var prefix in parameterTypes.Quoted) {
            if (Matches(prefix, source, index, false) &&
                MatchQuote(dialect.Tokenizer.IdentTypes, source, index + prefix.Length) is { } quote) {
                var parameterRange = new TokenRange(index, quote.End - index);
                return Token(
                    SQLFormatterTokenType.QuotedParameter,
                    parameterRange,
                    source,
                    key: QuotedParameterKey(source.Substring(parameterRange.Start, parameterRange.Length))
                );
            }
        }

        foreach (var prefix in parameterTypes.Numbered) {
            if (Matches(prefix, source, index, false)) {
                var digitStart = index + prefix.Length;
                var digitEnd = digitStart;
                // Only ASCII digits count, so "$12" has the key "12", while "$" followed by a
                // non-digit falls through to the next style.
                while (digitEnd < source.Length && IsASCIIDigit(source[digitEnd])) {
                    digitEnd++;
                }
                if (digitEnd != digitStart) {
                    var parameterRange = new TokenRange(index, digitEnd - index);
                    return Token(
                        SQLFormatterTokenType.NumberedParameter,
                        parameterRange,
                        source,
                        key: DropFirstUTF16CodeUnit(source.Substring(parameterRange.Start, parameterRange.Length))
                    );
                }
            }
        }

        // A positional parameter is always the single character '?' and carries no key.
        if (parameterTypes.Positional && source[index] == '?') {
            return Token(SQLFormatterTokenType.PositionalParameter, new TokenRange(index, 1), source);
        }

        foreach (var rule in customRules) {
            if (rule.Match(source, index) is { } range) {
                var raw = source.Substring(range.Start, range.Length);
                // The custom rule's key transform is applied to the matched text when it is
                // configured. Otherwise the raw text is the key.
                return Token(SQLFormatterTokenType.CustomParameter, range, source, key: rule.KeyTransform?.Invoke(raw) ?? raw);
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the range of a block comment starting at index, or null when there is none or it
    /// never closes.
    /// </summary>
    private TokenRange? MatchBlockComment(string source, int index) {
        if (!Matches("/*", source, index, false)) {
            return null;
        }
        if (!dialect.Tokenizer.NestedBlockComments) {
            var end = source.IndexOf("*/", index + 2, StringComparison.Ordinal);
            return end < 0 ? null : new TokenRange(index, end + 2 - index);
        }

        var cursor = index;
        var depth = 0;
        while (cursor < source.Length) {
            if (Matches("/*", source, cursor, false)) {
                depth += 1;
                cursor += 2;
            } else if (Matches("*/", source, cursor, false)) {
                depth -= 1;
                cursor += 2;
                if (depth == 0) {
                    return new TokenRange(index, cursor - index);
                }
            } else {
                cursor += ScalarLength(source, cursor);
            }
        }
        return null;
    }

    /// <summary>
    /// Tries each configured line-comment marker. The comment stops before '\n' or '\r', so the
    /// line break becomes preceding whitespace of the next token.
    /// </summary>
    private TokenRange? MatchLineComment(string source, int index) {
        foreach (var quote in dialect.Tokenizer.LineCommentTypes) {
            if (Matches(quote, source, index, false)) {
                var end = index + quote.Length;
                while (end < source.Length && source[end] != '\n' && source[end] != '\r') {
                    end += ScalarLength(source, end);
                }
                return new TokenRange(index, end - index);
            }
        }
        return null;
    }

    /// <summary>
    /// For each quote definition in order, it first tries every prefix followed by the quoted body,
    /// then the bare body unless a prefix is required. The range covers prefix and body together.
    /// </summary>
    private static TokenRange? MatchQuote(
        IEnumerable<SQLFormatterQuoteDefinition> definitions,
        string source,
        int index
    ) {
        foreach (var definition in definitions) {
            foreach (var prefix in definition.Prefixes) {
                // Prefixes match case-insensitively, and a space in a prefix accepts any run of
                // whitespace.
                if (MatchFlexiblePrefix(prefix, source, index, true) is { } begin &&
                    MatchQuoteBody(definition.Quote, source, begin) is { } end) {
                    return new TokenRange(index, end - index);
                }
            }
            if (!definition.RequirePrefix && MatchQuoteBody(definition.Quote, source, index) is { } directEnd) {
                return new TokenRange(index, directEnd - index);
            }
        }
        return null;
    }

    /// <summary>
    /// The first scalar must be a letter, mark, '_', a character from First, or a digit when
    /// allowed. Later scalars use Rest and always allow digits.
    /// </summary>
    private static TokenRange? MatchIdentifier(string source, int index, SQLFormatterIdentifierCharacters characters) {
        if (IdentifierScalarLength(source, index, characters.First, characters.AllowFirstCharNumber) is not { } firstLength) {
            return null;
        }
        var end = index + firstLength;
        while (IdentifierScalarLength(source, end, characters.Rest, true) is { } nextLength) {
            end += nextLength;
        }
        // With dashes enabled, "a-b" becomes one identifier, but only when the character after the
        // dash could start an identifier. In "a-" and "a- b" the identifier stops before the dash.
        if (characters.Dashes) {
            while (end < source.Length && source[end] == '-') {
                var dashEnd = end + 1;
                if (IdentifierScalarLength(source, dashEnd, characters.First, characters.AllowFirstCharNumber) is not { } length) {
                    break;
                }
                end = dashEnd + length;
                while (IdentifierScalarLength(source, end, characters.Rest, true) is { } nextLength) {
                    end += nextLength;
                }
            }
        }
        return new TokenRange(index, end - index);
    }

    /// <summary>
    /// Each pair string is read as opener at position 0 and closer at position 1. "()" is always
    /// included, and pairs shorter than two characters are skipped. The token is always one
    /// character long.
    /// </summary>
    private TokenRange? MatchParenthesis(bool open, string source, int index) {
        foreach (var pair in new[] { "()" }.Concat(dialect.Tokenizer.ExtraParens)) {
            if (pair.Length >= 2 && source[index] == pair[open ? 0 : 1]) {
                return new TokenRange(index, 1);
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the first value that matches, case-sensitively, so callers pass lists already sorted
    /// longest first.
    /// </summary>
    private static TokenRange? MatchOneOf(
        IEnumerable<string> values,
        string source,
        int index
    ) {
        foreach (var value in values) {
            if (Matches(value, source, index, false)) {
                return new TokenRange(index, value.Length);
            }
        }
        return null;
    }

    /// <summary>
    /// Applies the dialect's post-processing rule to every token. BigQuery has its own path because
    /// it can merge tokens. The other rules look only at the immediate neighbours in the list,
    /// comments included. At either end of the list, an Eof token with Start set to int.MaxValue
    /// stands in for the missing neighbour.
    /// </summary>
    private List<SQLFormatterToken> PostProcess(List<SQLFormatterToken> source) {
        if (dialect.Tokenizer.PostProcessor is null) {
            return source;
        }
        if (dialect.Tokenizer.PostProcessor == SQLFormatterPostProcessor.Bigquery) {
            return PostProcessBigQuery(source);
        }

        var output = new List<SQLFormatterToken>(source.Count);
        // Only the PL/SQL rule updates this. It then holds the most recent reserved token seen
        // before the current one.
        var previous = SQLFormatterToken.Eof(int.MaxValue);
        for (var index = 0; index < source.Count; index++) {
            var token = source[index];
            var lastNonEscapedToken = index > 0 ? source[index - 1] : SQLFormatterToken.Eof(int.MaxValue);
            var nextNonEscapedToken = index + 1 < source.Count ? source[index + 1] : SQLFormatterToken.Eof(int.MaxValue);
            var transformed = token;

            switch (dialect.Tokenizer.PostProcessor) {
                case SQLFormatterPostProcessor.MariaDBLike:
                    // A SET followed by "(" is treated as a function call. A VALUES directly after
                    // "=" is also treated as a function, as in "col = VALUES(col)".
                    if (IsToken(token, "SET", SQLFormatterTokenType.ReservedClause) && nextNonEscapedToken.Text == "(") {
                        transformed = token.Changing(SQLFormatterTokenType.ReservedFunctionName);
                    } else if (IsToken(token, "VALUES", SQLFormatterTokenType.ReservedClause) && lastNonEscapedToken.Text == "=") {
                        transformed = token.Changing(SQLFormatterTokenType.ReservedFunctionName);
                    }
                    break;
                case SQLFormatterPostProcessor.Plsql:
                    // previous is updated only after the test, so it refers to earlier tokens
                    // only. A SET whose last earlier reserved token is the keyword BY becomes a
                    // plain keyword.
                    if (IsToken(token, "SET", SQLFormatterTokenType.ReservedClause) && IsToken(previous, "BY", SQLFormatterTokenType.ReservedKeyword)) {
                        transformed = token.Changing(SQLFormatterTokenType.ReservedKeyword);
                    }
                    if (token.Type.IsReserved()) {
                        previous = token;
                    }
                    break;
                case SQLFormatterPostProcessor.Spark:
                    // WINDOW followed by any open-paren token becomes a function name.
                    if (IsToken(token, "WINDOW", SQLFormatterTokenType.ReservedClause) &&
                        nextNonEscapedToken.Type == SQLFormatterTokenType.OpenParen) {
                        transformed = token.Changing(SQLFormatterTokenType.ReservedFunctionName);
                    } else if (IsToken(token, "ITEMS", SQLFormatterTokenType.ReservedKeyword) &&
                               !(lastNonEscapedToken.Text == "COLLECTION" && nextNonEscapedToken.Text == "TERMINATED")) {
                        transformed = token.Changing(SQLFormatterTokenType.Identifier, token.Raw);
                    }
                    break;
                case SQLFormatterPostProcessor.Clickhouse:
                    // A select-class keyword becomes a plain keyword when a comma follows it, or
                    // when a clause or comma precedes it. SET followed by an open paren becomes a
                    // function name.
                    if (token.Type == SQLFormatterTokenType.ReservedSelect &&
                        (nextNonEscapedToken.Type == SQLFormatterTokenType.Comma ||
                         lastNonEscapedToken.Type == SQLFormatterTokenType.ReservedClause ||
                         lastNonEscapedToken.Type == SQLFormatterTokenType.Comma)) {
                        transformed = token.Changing(SQLFormatterTokenType.ReservedKeyword);
                    } else if (IsToken(token, "SET", SQLFormatterTokenType.ReservedClause) &&
                               nextNonEscapedToken.Type == SQLFormatterTokenType.OpenParen) {
                        transformed = token.Changing(SQLFormatterTokenType.ReservedFunctionName);
                    }
                    break;
            }

            output.Add(transformed);
        }
        return output;
    }

    /// <summary>
    /// Merges each ARRAY&lt;...&gt; or STRUCT&lt;...&gt; run into one Identifier token. A space is
    /// added after identifiers and commas, so the tokens STRUCT, &lt;, x, INT64, &gt; become
    /// "STRUCT&lt;x INT64&gt;". Raw is joined from Raw and Text from Text, so the two can differ in
    /// case.
    /// </summary>
    private static List<SQLFormatterToken> PostProcessBigQuery(List<SQLFormatterToken> source) {
        var collapsed = new List<SQLFormatterToken>();
        var index = 0;
        while (index < source.Count) {
            var token = source[index];
            if ((IsToken(token, "ARRAY", SQLFormatterTokenType.ReservedDataType) ||
                 IsToken(token, "STRUCT", SQLFormatterTokenType.ReservedDataType)) &&
                index + 1 < source.Count && source[index + 1].Text == "<") {
                // The range runs from the keyword through the matching '>' found by counting angle
                // brackets.
                var closing = BigQueryClosingAngleBracketIndex(source, index + 1);
                var rawBuilder = new StringBuilder();
                var textBuilder = new StringBuilder();
                for (var cursor = index; cursor <= closing; cursor++) {
                    var part = source[cursor];
                    rawBuilder.Append(part.Raw);
                    textBuilder.Append(part.Text);
                    if (part.Type == SQLFormatterTokenType.Identifier || part.Type == SQLFormatterTokenType.Comma) {
                        rawBuilder.Append(' ');
                        textBuilder.Append(' ');
                    }
                }
                collapsed.Add(new SQLFormatterToken {
                    Type = SQLFormatterTokenType.Identifier,
                    Raw = rawBuilder.ToString(),
                    Text = textBuilder.ToString(),
                    Start = token.Start,
                });
                index = closing + 1;
                continue;
            }
            collapsed.Add(token);
            index++;
        }

        // A second pass turns OFFSET into a function name when the token before it is "[", as in
        // arr[OFFSET(1)]. The lambda updates previous as it goes, which depends on ToList
        // enumerating the tokens in order.
        var previous = SQLFormatterToken.Eof(int.MaxValue);
        return collapsed.Select(token => {
            var output = token.Text == "OFFSET" && previous.Text == "[" ?
                token.Changing(SQLFormatterTokenType.ReservedFunctionName)
                : token;
            previous = token;
            return output;
        }).ToList();
    }

    /// <summary>
    /// Counts '&lt;' as +1, '&gt;' as -1 and "&gt;&gt;" as -2, and returns the index where the
    /// depth first reaches zero. In ARRAY&lt;STRUCT&lt;a INT64&gt;&gt; the depth goes 1, 2, 0 and
    /// stops at "&gt;&gt;". If the depth never lands exactly on zero, the last index is returned
    /// and the rest of the list is merged.
    /// </summary>
    private static int BigQueryClosingAngleBracketIndex(List<SQLFormatterToken> tokens, int start) {
        var depth = 0;
        for (var index = start; index < tokens.Count; index++) {
            switch (tokens[index].Text) {
                case "<":
                    depth += 1;
                    break;
                case ">":
                    depth -= 1;
                    break;
                case ">>":
                    depth -= 2;
                    break;
            }
            if (depth == 0) {
                return index;
            }
        }
        return Math.Max(tokens.Count - 1, start);
    }

    /// <summary>
    /// Runs five passes in order, each over the previous pass's output. Each pass judges a token by
    /// its nearest neighbour that is not a comment.
    /// </summary>
    private static List<SQLFormatterToken> Disambiguate(List<SQLFormatterToken> input) {
        var output = input.Select((token, index) => {
            // Any reserved word next to a property-access operator becomes an identifier, so in
            // "t.select" the word select is a name.
            if (!token.Type.IsReserved()) {
                return token;
            }
            var previous = NonCommentToken(input, index, -1);
            var next = NonCommentToken(input, index, 1);
            return previous?.Type == SQLFormatterTokenType.PropertyAccessOperator ||
                   next?.Type == SQLFormatterTokenType.PropertyAccessOperator
                ? token.Changing(SQLFormatterTokenType.Identifier, token.Raw)
                : token;
        }).ToList();

        var functionInput = output;
        // A function name counts only when the next token is exactly "(". Otherwise it becomes an
        // identifier, so "count" used as a column name is not styled as a function. Names made
        // into identifiers by the first pass are already excluded.
        output = functionInput.Select((token, index) => {
            if (token.Type != SQLFormatterTokenType.ReservedFunctionName) {
                return token;
            }
            var next = NonCommentToken(functionInput, index, 1);
            return next?.Type != SQLFormatterTokenType.OpenParen || next?.Text != "(" ?
                token.Changing(SQLFormatterTokenType.Identifier, token.Raw)
                : token;
        }).ToList();

        var dataTypeInput = output;
        // A data type directly followed by "(" becomes a parameterized data type, for example
        // VARCHAR(20).
        output = dataTypeInput.Select((token, index) => {
            if (token.Type != SQLFormatterTokenType.ReservedDataType) {
                return token;
            }
            var next = NonCommentToken(dataTypeInput, index, 1);
            return next?.Type == SQLFormatterTokenType.OpenParen && next?.Text == "(" ?
                token.Changing(SQLFormatterTokenType.ReservedParameterizedDataType)
                : token;
        }).ToList();

        var identifierInput = output;
        // Identifiers made by the earlier passes are included here too. Any identifier followed by
        // "[" becomes an ArrayIdentifier, as in arr[1].
        output = identifierInput.Select((token, index) => {
            if (token.Type != SQLFormatterTokenType.Identifier) {
                return token;
            }
            var next = NonCommentToken(identifierInput, index, 1);
            return next?.Type == SQLFormatterTokenType.OpenParen && next?.Text == "[" ?
                token.Changing(SQLFormatterTokenType.ArrayIdentifier)
                : token;
        }).ToList();

        var arrayInput = output;
        // Data types left over from the third pass that are followed by "[" become ArrayKeyword,
        // as in ARRAY[1, 2].
        return arrayInput.Select((token, index) => {
            if (token.Type != SQLFormatterTokenType.ReservedDataType) {
                return token;
            }
            var next = NonCommentToken(arrayInput, index, 1);
            return next?.Type == SQLFormatterTokenType.OpenParen && next?.Text == "[" ?
                token.Changing(SQLFormatterTokenType.ArrayKeyword)
                : token;
        }).ToList();
    }

    /// <summary>
    /// Steps by direction (+1 or -1), skipping comment tokens. Returns null at either end of the
    /// list. The Eof token is appended only after these passes run, so the last real token has no
    /// next neighbour.
    /// </summary>
    private static SQLFormatterToken? NonCommentToken(List<SQLFormatterToken> tokens, int index, int direction) {
        for (var cursor = index + direction; cursor >= 0 && cursor < tokens.Count; cursor += direction) {
            if (!tokens[cursor].Type.IsComment()) {
                return tokens[cursor];
            }
        }
        return null;
    }

    private Exception UnexpectedTokenError(string source, int index) {
        // The context excerpt holds at most 10 UTF-16 code units from the failing position.
        var context = source.Substring(index, Math.Min(10, source.Length - index));
        var lines = source.Substring(0, index).Split('\n');
        var dialectHint = dialect.Name == "sql"
            ? "This likely happens because you're using the default \"sql\" dialect.\nIf possible, please select a more specific dialect (like sqlite, postgresql, etc)."
            : $"SQL dialect used: \"{dialect.Name}\".";
        return SQLFormatterException.Tokenization(
            $"Parse error: Unexpected \"{context}\" at line {lines.Length} column {lines[lines.Length - 1].Length + 1}.\n{dialectHint}"
        );
    }

    /// <summary>
    /// Upper-cases with the invariant culture and collapses each whitespace run to one space, so
    /// "order\n  by" becomes "ORDER BY".
    /// </summary>
    internal static string Canonical(string value) {
        return Regex.Replace(value.ToUpperInvariant(), @"\s+", " ");
    }

    private static bool CanStartNumber(char value, bool underscores) {
        return IsASCIIDigit(value) || value == '.' || value == '-' || (underscores && value == '_');
    }

    /// <summary>
    /// The word matches in any ASCII case. Only the trailing boundary is checked: the word's last
    /// character and the next character must differ in being ASCII word characters. So "END;"
    /// matches, while "ENDING" does not.
    /// </summary>
    private static TokenRange? MatchFixedWord(string word, string source, int index) {
        if (!Matches(word, source, index, true)) {
            return null;
        }
        var end = index + word.Length;
        if (IsASCIIWord(source[end - 1]) == (end < source.Length && IsASCIIWord(source[end]))) {
            return null;
        }
        return new TokenRange(index, end - index);
    }

    /// <summary>
    /// Returns false instead of throwing when the value would run past the end of source. The
    /// case-insensitive mode folds only ASCII letters.
    /// </summary>
    private static bool Matches(string value, string source, int index, bool caseInsensitive) {
        if (index < 0 || index + value.Length > source.Length) {
            return false;
        }
        for (var offset = 0; offset < value.Length; offset++) {
            var expected = value[offset];
            var actual = source[index + offset];
            if (caseInsensitive ? AsciiUpper(expected) != AsciiUpper(actual) : expected != actual) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Returns the index just after the match, or null. A space in value must match at least one
    /// whitespace scalar in source and then takes the whole whitespace run, so "ORDER BY" matches
    /// "order\n\tby".
    /// </summary>
    private static int? MatchFlexiblePrefix(
        string value,
        string source,
        int index,
        bool caseInsensitive
    ) {
        var cursor = index;
        foreach (var expected in value) {
            if (expected == ' ') {
                if (cursor >= source.Length || !IsWhitespace(source, cursor)) {
                    return null;
                }
                do {
                    cursor += ScalarLength(source, cursor);
                    if (cursor >= source.Length) {
                        break;
                    }
                } while (IsWhitespace(source, cursor));
                continue;
            }
            if (cursor >= source.Length) {
                return null;
            }
            var actual = source[cursor];
            if (caseInsensitive ? AsciiUpper(actual) != AsciiUpper(expected) : actual != expected) {
                return null;
            }
            cursor += 1;
        }
        return cursor;
    }

    /// <summary>
    /// Picks a body matcher by quote-style code. "qq" means a doubled quote continues the string,
    /// "bs" means a backslash escapes the next scalar, and "raw" means neither. Each matcher
    /// returns the index just past the closing delimiter, or null. An unknown code never matches.
    /// </summary>
    private static int? MatchQuoteBody(string quote, string source, int index) {
        switch (quote) {
            case "``":
                return MatchRepeatedQuote('`', false, true, source, index);
            case "[]":
                return MatchSquareBracketQuote(source, index);
            case "\"\"-qq":
                return MatchRepeatedQuote('"', false, true, source, index);
            case "\"\"-bs":
                return MatchRepeatedQuote('"', true, false, source, index);
            case "\"\"-qq-bs":
                return MatchRepeatedQuote('"', true, true, source, index);
            case "\"\"-raw":
                return MatchRepeatedQuote('"', false, false, source, index);
            case "''-qq":
                return MatchRepeatedQuote('\'', false, true, source, index);
            case "''-bs":
                return MatchRepeatedQuote('\'', true, false, source, index);
            case "''-qq-bs":
                return MatchRepeatedQuote('\'', true, true, source, index);
            case "''-raw":
                return MatchRepeatedQuote('\'', false, false, source, index);
            case "$$":
                return MatchDollarQuote(source, index);
            case "'''..'''":
                return MatchTripleQuote('\'', source, index);
            case "\"\"\"..\"\"\"":
                return MatchTripleQuote('"', source, index);
            case "{}":
                // A brace body has no escapes or nesting, so the first '}' closes it. With no '}'
                // there is no match.
                if (CharacterAt(source, index) != '{') {
                    return null;
                }
                var cursor = index + 1;
                while (cursor < source.Length && source[cursor] != '}') {
                    cursor += ScalarLength(source, cursor);
                }
                return cursor >= source.Length ? null : cursor + 1;
            case "q''":
                return MatchOracleQString(source, index);
            default:
                return null;
        }
    }

    /// <summary>
    /// SegmentEnd scans one quoted segment. When adjacent segments are allowed, segments that
    /// follow each other directly are joined, so 'it''s' reads as the segments 'it' and 's' and
    /// gives one string.
    /// </summary>
    private static int? MatchRepeatedQuote(
        char quote,
        bool allowBackslash,
        bool allowAdjacentSegments,
        string source,
        int index
    ) {
        int? SegmentEnd(int start) {
            if (CharacterAt(source, start) != quote) {
                return null;
            }
            var cursor = start + 1;
            while (cursor < source.Length) {
                var value = source[cursor];
                if (allowBackslash && value == '\\') {
                    // The backslash and the scalar after it are skipped together, so an escaped
                    // quote does not close the segment. A trailing backslash runs off the end and
                    // the result is null.
                    cursor += 1;
                    if (cursor < source.Length) {
                        cursor += ScalarLength(source, cursor);
                    }
                    continue;
                }
                if (value == quote) {
                    return cursor + 1;
                }
                cursor += ScalarLength(source, cursor);
            }
            return null;
        }

        var end = SegmentEnd(index);
        if (end is null || !allowAdjacentSegments) {
            return end;
        }
        // Joining stops at the first following quote that cannot close a full segment. The end
        // then stays at the last closed segment.
        while (end < source.Length && source[end!.Value] == quote && SegmentEnd(end.Value) is { } next) {
            end = next;
        }
        return end;
    }

    /// <summary>
    /// A "]]" inside the brackets continues the name, so "[a]]b]" is one quoted name ending after
    /// the last ']'. A stray ']' with no closing partner ends the name at the previous ']'.
    /// </summary>
    private static int? MatchSquareBracketQuote(string source, int index) {
        if (CharacterAt(source, index) != '[') {
            return null;
        }
        var cursor = index + 1;
        while (cursor < source.Length && source[cursor] != ']') {
            cursor += ScalarLength(source, cursor);
        }
        if (cursor >= source.Length) {
            return null;
        }
        var end = cursor + 1;
        while (end < source.Length && source[end] == ']') {
            var next = end + 1;
            while (next < source.Length && source[next] != ']') {
                next += ScalarLength(source, next);
            }
            if (next >= source.Length) {
                break;
            }
            end = next + 1;
        }
        return end;
    }

    /// <summary>
    /// The tag between the dollar signs may contain only ASCII word characters, and "$$" has an
    /// empty tag. The body ends at the next occurrence of the same delimiter, as in "$fn$ body
    /// $fn$". "$1" is rejected because no second '$' follows the digits.
    /// </summary>
    private static int? MatchDollarQuote(string source, int index) {
        if (CharacterAt(source, index) != '$') {
            return null;
        }
        var cursor = index + 1;
        while (cursor < source.Length && IsASCIIWord(source[cursor])) {
            cursor += 1;
        }
        if (cursor >= source.Length || source[cursor] != '$') {
            return null;
        }
        cursor += 1;
        var separator = source.Substring(index, cursor - index);
        var end = source.IndexOf(separator, cursor, StringComparison.Ordinal);
        return end < 0 ? null : end + separator.Length;
    }

    /// <summary>
    /// Needs three quote characters to open and three to close. A backslash skips the scalar after
    /// it, so an escaped quote cannot start the closing run.
    /// </summary>
    private static int? MatchTripleQuote(char quote, string source, int index) {
        if (index + 3 > source.Length ||
            source[index] != quote ||
            source[index + 1] != quote ||
            source[index + 2] != quote) {
            return null;
        }
        var cursor = index + 3;
        while (cursor < source.Length) {
            if (cursor + 3 <= source.Length &&
                source[cursor] == quote &&
                source[cursor + 1] == quote &&
                source[cursor + 2] == quote) {
                return cursor + 3;
            }
            if (source[cursor] == '\\') {
                cursor += 1;
                if (cursor < source.Length) {
                    cursor += ScalarLength(source, cursor);
                }
                continue;
            }
            cursor += ScalarLength(source, cursor);
        }
        return null;
    }

    /// <summary>
    /// Matches q'&lt;...&gt;' style literals, with the 'q' in either case. '&lt;', '[', '(' and '{'
    /// close with their partner, and any other non-whitespace opener closes with itself. So
    /// q'!it's!' ends at "!'". A whitespace opener is rejected.
    /// </summary>
    private static int? MatchOracleQString(string source, int index) {
        if (index + 3 > source.Length || AsciiUpper(source[index]) != 'Q' || source[index + 1] != '\'') {
            return null;
        }
        var opener = source[index + 2];
        char? closer = opener switch {
            '<' => '>',
            '[' => ']',
            '(' => ')',
            '{' => '}',
            _ when IsWhitespace(source, index + 2) => null,
            _ => opener,
        };
        if (closer is null) {
            return null;
        }
        for (var cursor = index + 3; cursor + 1 < source.Length; cursor += ScalarLength(source, cursor)) {
            if (source[cursor] == closer && source[cursor + 1] == '\'') {
                return cursor + 2;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the length of the scalar at index when it may appear in an identifier, otherwise
    /// null. A lone surrogate never qualifies. additionalCharacters is searched for the whole
    /// scalar, so a surrogate pair must appear there as a pair.
    /// </summary>
    private static int? IdentifierScalarLength(
        string source,
        int index,
        string additionalCharacters,
        bool allowNumber
    ) {
        if (index < 0 || index >= source.Length) {
            return null;
        }
        var length = ScalarLength(source, index);
        if (length == 1 && char.IsSurrogate(source[index])) {
            return null;
        }

        var category = CharUnicodeInfo.GetUnicodeCategory(source, index);
        var isLetter = category == UnicodeCategory.UppercaseLetter ||
                       category == UnicodeCategory.LowercaseLetter ||
                       category == UnicodeCategory.TitlecaseLetter ||
                       category == UnicodeCategory.ModifierLetter ||
                       category == UnicodeCategory.OtherLetter;
        var isMark = category == UnicodeCategory.NonSpacingMark ||
                     category == UnicodeCategory.SpacingCombiningMark ||
                     category == UnicodeCategory.EnclosingMark;
        var isMatch = source[index] == '_' ||
                      isLetter ||
                      isMark ||
                      (allowNumber && category == UnicodeCategory.DecimalDigitNumber) ||
                      additionalCharacters.IndexOf(source.Substring(index, length), StringComparison.Ordinal) >= 0;
        return isMatch ? length : null;
    }

    /// <summary>
    /// Gives 0 at or past the end, 2 for a valid surrogate pair, and 1 otherwise, including for an
    /// unpaired surrogate.
    /// </summary>
    private static int ScalarLength(string source, int index) {
        if (index >= source.Length) {
            return 0;
        }
        return char.IsHighSurrogate(source[index]) && index + 1 < source.Length && char.IsLowSurrogate(source[index + 1])
            ? 2
            : 1;
    }

    private static bool IsWhitespace(string source, int index) {
        return index >= 0 && index < source.Length && char.IsWhiteSpace(source, index);
    }

    private static char? CharacterAt(string source, int index) {
        return index < 0 || index >= source.Length ? null : source[index];
    }

    /// <summary>
    /// Only a-z are changed, so every case-insensitive comparison in this class ignores case for
    /// ASCII letters only.
    /// </summary>
    private static char AsciiUpper(char value) {
        return value is >= 'a' and <= 'z' ? (char)(value - 32) : value;
    }

    private static bool IsASCIIWord(char value) {
        return value is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_';
    }

    private static bool IsASCIIDigit(char value) {
        return value is >= '0' and <= '9';
    }

    /// <summary>
    /// The regexes start with \G, so a match can only begin at index. The Index check makes the
    /// anchoring explicit.
    /// </summary>
    private static TokenRange? MatchRegex(Regex regex, string source, int index) {
        var match = regex.Match(source, index, source.Length - index);
        return match.Success && match.Index == index
            ? new TokenRange(index, match.Length)
            : null;
    }

    /// <summary>
    /// Removes only the first UTF-16 code unit, and gives an empty string for inputs of zero or one
    /// unit.
    /// </summary>
    private static string DropFirstUTF16CodeUnit(string value) {
        return value.Length <= 1 ? "" : value.Substring(1);
    }

    /// <summary>
    /// Assumes a one-unit prefix and an opening quote, strips those and the closing quote, then
    /// turns backslash-escaped closing quotes back into plain quotes. Anything shorter than three
    /// units gives an empty key.
    /// </summary>
    private static string QuotedParameterKey(string value) {
        if (value.Length < 3) {
            return "";
        }
        var quote = value.Substring(value.Length - 1);
        return value.Substring(2, value.Length - 3).Replace("\\" + quote, quote);
    }

    /// <summary>
    /// Compares Text exactly, so the canonical upper-case spelling must be used.
    /// </summary>
    private static bool IsToken(SQLFormatterToken token, string text, SQLFormatterTokenType type) =>
        token.Type == type && token.Text == text;

    /// <summary>
    /// Rewrites \w and \W into Unicode property classes so that configured patterns treat letters,
    /// marks and digits beyond ASCII as word characters. Inside a character class, \w is expanded
    /// without its own brackets, while \W there is copied unchanged. Other escapes, including
    /// escaped brackets, are copied as they are, so they do not switch the class tracking on or
    /// off.
    /// </summary>
    private static string CompatibleRegexPattern(string pattern) {
        var output = new StringBuilder();
        var insideCharacterClass = false;
        for (var index = 0; index < pattern.Length; index++) {
            var value = pattern[index];
            if (value == '\\' && index + 1 < pattern.Length) {
                var escaped = pattern[++index];
                if (escaped == 'w') {
                    output.Append(insideCharacterClass
                        ? @"\p{L}\p{Nl}\p{M}\p{Nd}\p{Pc}\u200C\u200D"
                        : @"[\p{L}\p{Nl}\p{M}\p{Nd}\p{Pc}\u200C\u200D]");
                } else if (escaped == 'W' && !insideCharacterClass) {
                    output.Append(@"[^\p{L}\p{Nl}\p{M}\p{Nd}\p{Pc}\u200C\u200D]");
                } else {
                    output.Append('\\').Append(escaped);
                }
                continue;
            }
            if (value == '[') {
                insideCharacterClass = true;
            } else if (value == ']') {
                insideCharacterClass = false;
            }
            output.Append(value);
        }
        return output.ToString();
    }

    /// <summary>
    /// Start and Length are counted in UTF-16 code units, and End is exclusive.
    /// </summary>
    private readonly struct TokenRange {
        public readonly int Start;
        public readonly int Length;

        public TokenRange(int start, int length) {
            Start = start;
            Length = length;
        }
        public int End => Start + Length;
    }

    /// <summary>
    /// Compiles a configured parameter or variable pattern, anchored to the current position, and
    /// can carry a transform that turns the matched text into a parameter key.
    /// </summary>
    private sealed class RegexRule {
        public readonly Regex Regex;
        public readonly Func<string, string>? KeyTransform;

        public RegexRule(string pattern, Func<string, string>? keyTransform = null) {
            try {
                // The non-capturing group makes \G apply to every alternative. Without it, "a|b"
                // would anchor only the first alternative.
                Regex = new Regex(
                    @"\G(?:" + CompatibleRegexPattern(pattern) + ")",
                    RegexOptions.CultureInvariant
                );
                KeyTransform = keyTransform;
            } catch (ArgumentException error) {
                throw SQLFormatterException.InvalidConfiguration(
                    $"Invalid custom parameter regular expression \"{pattern}\": {error.Message}"
                );
            }
        }

        public TokenRange? Match(string source, int index) {
            var range = MatchRegex(Regex, source, index);
            // Zero-length matches are rejected, because an empty token would stop Tokenize from
            // advancing.
            return range is { Length: > 0 } ? range : null;
        }
    }

    /// <summary>
    /// Groups words by their ASCII-upper-cased first character, so Match only tries words that can
    /// start at the current character. Each group keeps the longest-first order from
    /// SortedLongestFirst.
    /// </summary>
    private sealed class KeywordMatcher {
        private readonly Dictionary<char, List<string>> candidates = new();

        public KeywordMatcher(IEnumerable<string> words) {
            foreach (var word in SortedLongestFirst(words)) {
                // Empty words are skipped, since they have no first character to index by.
                if (word.Length == 0) {
                    continue;
                }
                var key = AsciiUpper(word[0]);
                if (!candidates.TryGetValue(key, out var values)) {
                    candidates[key] = values = new List<string>();
                }
                values.Add(word);
            }
        }

        /// <summary>
        /// Tries the candidates longest first and returns the first one with a valid boundary. This
        /// is how a longer keyword or phrase beats a shorter one that shares its start.
        /// </summary>
        public TokenRange? Match(string source, int index, SQLFormatterIdentifierCharacters characters) {
            if (index >= source.Length || !candidates.TryGetValue(AsciiUpper(source[index]), out var values)) {
                return null;
            }
            foreach (var value in values) {
                // The end > index guard ensures the keyword token is never empty.
                if (MatchFlexiblePrefix(value, source, index, true) is not { } end || end <= index) {
                    continue;
                }
                // The keyword is rejected when the next character is one of the dialect's extra
                // identifier characters, or is a dash when dashed identifiers are allowed. Without
                // this, such a character would split an identifier.
                if (end < source.Length &&
                    (characters.Rest.IndexOf(source[end]) >= 0 || (characters.Dashes && source[end] == '-'))) {
                    continue;
                }
                // The ASCII boundary check rejects "SELECTED" for SELECT, because both 'T' and 'E'
                // are word characters. "SELECT(" and "SELECT " pass.
                if (IsASCIIWord(source[end - 1]) != (end < source.Length && IsASCIIWord(source[end]))) {
                    return new TokenRange(index, end - index);
                }
            }
            return null;
        }
    }
}
