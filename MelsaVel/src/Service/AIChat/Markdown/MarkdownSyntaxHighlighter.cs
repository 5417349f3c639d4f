/*
 * Turns the text of a fenced code block into colored ranges, each made of an offset, a length and
 * a palette key. The language label picks a family. SQL and unlabeled blocks go line by line
 * through AvalonEdit's DocumentHighlighter, using rules loaded once from embedded XSHD resources,
 * and only the colors named in SqlEditorColorRoles come through. Every other family runs a fixed
 * sequence of regex passes. Comments and strings are colored first, and their ranges then shield
 * the number, keyword, type, function and property passes. Compiled patterns are shared through a
 * static cache that only grows while it holds fewer than 64 entries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;
using System.Xml;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Service.AIChat.Markdown
{
    /// Syntax highlighting for the fenced code blocks the Assistant renders.
    /// 
    /// - SQL, and blocks without a language label, go through AvalonEdit's highlighter
    ///   with the definitions the SQL editor uses.
    /// - Other known languages are grouped into families and colored by regex rules.
    /// 
    /// Unknown languages are left as plain text.
    public sealed class MarkdownSyntaxHighlighter
    {
        /// <summary>
        /// Keyed by pattern and options together, so one pattern used with and without Multiline or
        /// IgnoreCase takes two entries.
        /// </summary>
        private static readonly ConcurrentDictionary<(string Pattern, RegexOptions Options), Regex> RegexCache = new();

        // Maps the color names of the SQL editor's highlighting rules onto the code block palette.
        private static readonly Dictionary<string, string> SqlEditorColorRoles = new Dictionary<string, string>
        {
            ["Comment"] = Palette.Comment,
            ["Digits"] = Palette.Number,
            ["SingleQuote"] = Palette.String,
            ["DoubleQuote"] = Palette.DoubleQuote,
            ["BacktickQuote"] = Palette.BacktickQuote,
            ["BracketQuote"] = Palette.BracketQuote,
            ["Keywords"] = Palette.Keyword
        };

        /// <summary>
        /// Loaded on first use. A null value, from a missing resource or a failed load, makes SQL
        /// blocks come back with no ranges.
        /// </summary>
        private static readonly Lazy<IHighlightingDefinition> SqlEditorRules =
            new Lazy<IHighlightingDefinition>(() => LoadSqlEditorRules("TP-TSQL"));
        /// <summary>
        /// Same loading path for the PostgreSQL resource, picked by Highlight's postgreSql flag.
        /// </summary>
        private static readonly Lazy<IHighlightingDefinition> PostgreSqlEditorRules =
            new Lazy<IHighlightingDefinition>(() => LoadSqlEditorRules("TP-PGSQL"));

        // Resolves definition references while loading the SQL rules; TP-TSQL points at the
        // loaded rules, everything else falls back to the registered definitions.
        private sealed class SqlRulesResolver : IHighlightingDefinitionReferenceResolver
        {
            public static readonly SqlRulesResolver Instance = new SqlRulesResolver();
            /// <summary>
            /// If the T-SQL rules failed to load, the name TP-TSQL falls back to the registered
            /// definition of that name, like any other name.
            /// </summary>
            public IHighlightingDefinition GetDefinition(string name) =>
                name == "TP-TSQL" ? SqlEditorRules.Value ?? HighlightingManager.Instance.GetDefinition(name)
                                  : HighlightingManager.Instance.GetDefinition(name);
        }

        /// Returns the colored ranges of a code block. SQL is highlighted with the SQL
        /// editor's rules, the PostgreSQL ones when postgreSql is set.
        public IReadOnlyList<SyntaxHighlightRange> Highlight(string code, string language,
            bool postgreSql = false)
        {
            var result = new List<SyntaxHighlightRange>();
            // Empty code returns an empty list before the label is even read.
            if (code.Length == 0) return result;

            // A blank or whitespace-only label trims to an empty string, which maps to Sql, so
            // unlabeled blocks get the SQL editor rules.
            LanguageFamily family = LanguageFamilyFor(language);
            // The SQL path returns only the AvalonEdit ranges, and none of the regex passes below
            // run for it. postgreSql has no effect on other families.
            if (family == LanguageFamily.Sql)
                return HighlightWithSqlEditorRules(code, postgreSql ? PostgreSqlEditorRules.Value : SqlEditorRules.Value);

            // Plain also reaches this point. It gets the C-style comment and string pass plus the
            // number rule; the later word passes skip it.
            var protectedRanges = new ProtectedRanges(HighlightCommentsAndStrings(result, code, family));
            // A number counts only when it is not preceded by a word character or a dot. So
            // neither digit in v1.2 is colored, while -3.5e10, 42 and 0x1F each match whole, with
            // the minus sign included when present.
            Apply(@"(?<![\w.])-?\b(?:0x[0-9a-fA-F]+|\d+(?:\.\d+)?(?:[eE][+-]?\d+)?)\b", Palette.Number, result, code, protectedRanges);

            // Each later pass appends its own ranges, so one word can get several. For example,
            // the if in "if (" is added as a keyword and again as a function. The list keeps pass
            // order.
            ApplyKeywords(family, result, code, protectedRanges);
            ApplyTypes(family, result, code, protectedRanges);
            ApplyFunctions(family, result, code, protectedRanges);
            ApplyProperties(family, result, code, protectedRanges);
            return result;
        }

        private static List<SyntaxHighlightRange> HighlightWithSqlEditorRules(string code,
            IHighlightingDefinition? rules)
        {
            var result = new List<SyntaxHighlightRange>();
            if (rules == null) return result;

            // The document holds exactly this code, so the section offsets below are offsets into
            // code.
            var document = new TextDocument(code);
            using (var highlighter = new DocumentHighlighter(document, rules))
            {
                for (int lineNumber = 1; lineNumber <= document.LineCount; lineNumber++)
                {
                    foreach (HighlightedSection section in highlighter.HighlightLine(lineNumber).Sections)
                    {
                        // Keeps only sections whose color has a name listed in SqlEditorColorRoles
                        // and turns that name into the matching palette key. Colors with no name
                        // are skipped.
                        if (section.Color?.Name is string roleName
                            && SqlEditorColorRoles.TryGetValue(roleName, out string? colorKey))
                        {
                            result.Add(new SyntaxHighlightRange(section.Offset, section.Length, colorKey));
                        }
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Reads the embedded resource MelsaVel.Theme.TPEditor.&lt;name&gt;.xshd. A missing
        /// resource returns null without logging; any exception while reading or parsing is logged
        /// and also returns null.
        /// </summary>
        private static IHighlightingDefinition? LoadSqlEditorRules(string name)
        {
            try
            {
                using (var stream = typeof(MarkdownSyntaxHighlighter).Assembly.GetManifestResourceStream(
                    "MelsaVel.Theme.TPEditor." + name + ".xshd"))
                {
                    if (stream == null) return null;
                    using (var reader = new XmlTextReader(stream))
                        return HighlightingLoader.Load(reader, SqlRulesResolver.Instance);
                }
            }
            catch (Exception exception)
            {
                AppDelegate.Logger("Failed to load the SQL rules for Assistant code blocks: " + exception.Message);
                return null;
            }
        }

        private enum LanguageFamily
        {
            CLike, Swift, Python, Ruby, Shell, Sql, Markup, Css, Json, Yaml, Plain
        }

        private static LanguageFamily LanguageFamilyFor(string language)
        {
            // Trimmed and lowercased, so PY, Py and py map alike. Any label not listed falls to
            // Plain.
            switch (language.Trim().ToLowerInvariant())
            {
                case "swift": return LanguageFamily.Swift;
                case "py": case "python": case "python3": return LanguageFamily.Python;
                case "rb": case "ruby": return LanguageFamily.Ruby;
                case "sh": case "bash": case "shell": case "zsh": case "terminal": return LanguageFamily.Shell;
                case "sql": case "mysql": case "postgres": case "postgresql": case "mariadb":
                case "sqlite": case "tsql": case "t-sql": case "mssql": case "sqlserver":
                case "plsql": case "pl/sql": case "psql": case "pgsql": case "plpgsql":
                case "oracle": case "bigquery": case "snowflake": case "redshift": case "clickhouse":
                case "duckdb": case "cassandra": case "cql": case "vertica": case "libsql":
                case "cockroachdb": case "": return LanguageFamily.Sql;
                case "html": case "xml": case "xhtml": case "svg": return LanguageFamily.Markup;
                case "css": case "scss": case "sass": case "less": return LanguageFamily.Css;
                case "json": case "jsonc": return LanguageFamily.Json;
                case "yaml": case "yml": return LanguageFamily.Yaml;
                case "c": case "cc": case "cpp": case "c++": case "h": case "hpp":
                case "cs": case "csharp": case "kotlin": case "kt": case "java": case "go":
                case "rs": case "rust": case "js": case "javascript": case "jsx":
                case "ts": case "typescript": case "tsx": case "m": case "mm": case "php":
                    return LanguageFamily.CLike;
                default: return LanguageFamily.Plain;
            }
        }

        /// Strings and comments are colored first and returned as protected ranges, so
        /// keyword and number rules never recolor text inside them.
        private static List<SyntaxHighlightRange> HighlightCommentsAndStrings(List<SyntaxHighlightRange> result,
            string code, LanguageFamily family)
        {
            var protectedRanges = new List<SyntaxHighlightRange>();
            string[] comments, strings;

            switch (family)
            {
                case LanguageFamily.Python:
                case LanguageFamily.Ruby:
                case LanguageFamily.Shell:
                case LanguageFamily.Yaml:
                    comments = new[] { "#.*$" };
                    // All patterns are matched in one left-to-right scan, so the quotes inside a
                    // triple-quoted block are taken as part of that block.
                    strings = new[] { "\"\"\"[\\s\\S]*?\"\"\"", "'''[\\s\\S]*?'''", "\"(?:\\\\.|[^\"\\\\])*\"", "'(?:\\\\.|[^'\\\\])*'" };
                    break;
                case LanguageFamily.Markup:
                    // Markup treats only <!-- --> blocks as comments.
                    comments = new[] { "<!--[\\s\\S]*?-->" };
                    strings = new[] { "\"(?:\\\\.|[^\"\\\\])*\"", "'(?:\\\\.|[^'\\\\])*'" };
                    break;
                case LanguageFamily.Json:
                    // JSON has no comment pattern here, so the alternation holds only the string
                    // pattern.
                    comments = Array.Empty<string>();
                    strings = new[] { "\"(?:\\\\.|[^\"\\\\])*\"" };
                    break;
                default:
                    // The default covers CLike, Swift, Css and Plain: line and block comments,
                    // plus backtick, double-quoted and single-quoted strings.
                    comments = new[] { "//.*$", "/\\*[\\s\\S]*?\\*/" };
                    strings = new[] { "`(?:\\\\.|[^`\\\\])*`", "\"(?:\\\\.|[^\"\\\\])*\"", "'(?:\\\\.|[^'\\\\])*'" };
                    break;
            }

            // Joined into one alternation, with each comment pattern in group c and each string
            // pattern in group s. The engine takes the leftmost match and, at a single position,
            // the first listed alternative, so comments win ties and whichever starts first
            // swallows the other. In x = "a#b" # note, the string covers the first # and the
            // comment starts at the second.
            string combined = string.Join("|", comments.Select(p => "(?<c>" + p + ")")
                .Concat(strings.Select(p => "(?<s>" + p + ")")));
            // Multiline lets $ match at every line end, so // and # comments stop at their own
            // line. This regex is built on each call rather than taken from RegexCache.
            foreach (Match match in new Regex(combined, RegexOptions.Multiline | RegexOptions.CultureInvariant).Matches(code))
            {
                // Each match goes both into result and into the returned list, which Highlight
                // wraps as protected ranges.
                var range = new SyntaxHighlightRange(match.Index, match.Length,
                    match.Groups["c"].Success ? Palette.Comment : Palette.String);
                result.Add(range);
                protectedRanges.Add(range);
            }
            return protectedRanges;
        }

        private static void ApplyKeywords(LanguageFamily family, List<SyntaxHighlightRange> result, string code,
            ProtectedRanges protectedRanges)
        {
            string[] words;
            switch (family)
            {
                case LanguageFamily.Swift:
                    words = new[] { "actor", "any", "as", "associatedtype", "async", "await", "break", "case", "catch",
                        "class", "continue", "defer", "do", "else", "enum", "extension", "fallthrough", "false", "for",
                        "func", "guard", "if", "import", "in", "init", "inout", "is", "let", "nil", "nonisolated",
                        "operator", "private", "protocol", "public", "repeat", "return", "self", "static", "struct",
                        "subscript", "super", "switch", "throw", "throws", "true", "try", "typealias", "var", "where", "while" };
                    break;
                case LanguageFamily.Python:
                    words = new[] { "and", "as", "assert", "async", "await", "break", "class", "continue", "def", "del",
                        "elif", "else", "except", "False", "finally", "for", "from", "global", "if", "import", "in",
                        "is", "lambda", "None", "nonlocal", "not", "or", "pass", "raise", "return", "True", "try", "while", "with", "yield" };
                    break;
                case LanguageFamily.Ruby:
                    words = new[] { "BEGIN", "END", "alias", "and", "begin", "break", "case", "class", "def", "defined?",
                        "do", "else", "elsif", "end", "ensure", "false", "for", "if", "in", "module", "next", "nil",
                        "not", "or", "redo", "rescue", "retry", "return", "self", "super", "then", "true", "undef", "unless", "until", "when", "while", "yield" };
                    break;
                case LanguageFamily.Shell:
                    words = new[] { "case", "do", "done", "elif", "else", "esac", "fi", "for", "function", "if", "in",
                        "select", "then", "until", "while" };
                    break;
                case LanguageFamily.Markup:
                    // Markup colors tags instead of using a word list: <div, </div, > and /> each
                    // match, and the method returns without calling ApplyWordSet.
                    Apply("</?[A-Za-z][A-Za-z0-9:-]*\\b|/?>", Palette.Keyword, result, code, protectedRanges);
                    return;
                case LanguageFamily.Css:
                    words = new[] { "important", "media", "supports", "keyframes", "from", "to", "import", "charset", "namespace", "page", "font-face" };
                    break;
                case LanguageFamily.Json:
                    words = new[] { "true", "false", "null" };
                    break;
                case LanguageFamily.Yaml:
                    words = new[] { "true", "false", "null", "yes", "no", "on", "off" };
                    break;
                case LanguageFamily.CLike:
                    words = new[] { "abstract", "as", "async", "await", "bool", "break", "case", "catch", "class", "const", "continue",
                        "default", "defer", "do", "else", "enum", "export", "extends", "false", "final", "finally",
                        "for", "from", "func", "function", "go", "guard", "if", "implements", "import", "in", "interface",
                        "let", "match", "mut", "new", "nil", "null", "package", "private", "protected", "public",
                        "return", "self", "static", "struct", "switch", "this", "throw", "throws", "trait", "true", "try", "type",
                        "var", "void", "while" };
                    break;
                default:
                    // Plain has no keyword list.
                    return;
            }

            ApplyWordSet(words, Palette.Keyword, result, code, protectedRanges);
        }

        private static void ApplyTypes(LanguageFamily family, List<SyntaxHighlightRange> result, string code,
            ProtectedRanges protectedRanges)
        {
            switch (family)
            {
                case LanguageFamily.CLike:
                case LanguageFamily.Swift:
                    // Any identifier starting with an uppercase letter counts as a type, for
                    // example List or MAX_SIZE.
                    Apply("\\b[A-Z][A-Za-z0-9_]*\\b", Palette.Type, result, code, protectedRanges);
                    break;
                case LanguageFamily.Markup:
                    // Attribute names followed by =. The match includes the whitespace before the
                    // name, so in <a href="x"> the range covers " href".
                    Apply("\\s[A-Za-z_:][-A-Za-z0-9_:.]*(?=\\=)", Palette.Property, result, code, protectedRanges);
                    break;
                case LanguageFamily.Css:
                    // A run of letters and hyphens before a colon, for example font-size in
                    // font-size: 12px.
                    Apply("[-A-Za-z]+(?=\\s*:)", Palette.Property, result, code, protectedRanges);
                    break;
                case LanguageFamily.Json:
                case LanguageFamily.Yaml:
                    // A quoted key before a colon, as in "name": 1. No protected ranges are
                    // passed, so this range is added even though the string pass has already
                    // colored the same key.
                    Apply("\"(?:\\\\.|[^\"\\\\])+\"(?=\\s*:)", Palette.Property, result, code);
                    break;
            }
        }

        private static void ApplyFunctions(LanguageFamily family, List<SyntaxHighlightRange> result, string code,
            ProtectedRanges protectedRanges)
        {
            // JSON, YAML and Plain get no function colors.
            if (family == LanguageFamily.Json || family == LanguageFamily.Yaml || family == LanguageFamily.Plain) return;
            // An identifier followed by optional spaces and an opening parenthesis. In print (x)
            // only print is colored.
            Apply("\\b[A-Za-z_][A-Za-z0-9_]*(?=\\s*\\()", Palette.Function, result, code, protectedRanges);
        }

        private static void ApplyProperties(LanguageFamily family, List<SyntaxHighlightRange> result, string code,
            ProtectedRanges protectedRanges)
        {
            switch (family)
            {
                case LanguageFamily.CLike:
                case LanguageFamily.Swift:
                    // The range includes the dot, so in a.count it covers ".count".
                    Apply("\\.[A-Za-z_][A-Za-z0-9_]*\\b", Palette.Property, result, code, protectedRanges);
                    break;
                case LanguageFamily.Shell:
                    // $HOME and ${PATH} both match; the braced form runs to the first closing
                    // brace.
                    Apply("\\$[A-Za-z_][A-Za-z0-9_]*|\\$\\{[^}]+\\}", Palette.Property, result, code, protectedRanges);
                    break;
                case LanguageFamily.Yaml:
                    // With Multiline, ^ anchors at each line start, so only unindented keys match.
                    // key: matches, while an indented child: line does not.
                    Apply("^[\\w.-]+(?=\\s*:)", Palette.Property, result, code, protectedRanges, RegexOptions.Multiline);
                    break;
            }
        }

        private static void ApplyWordSet(string[] words, string colorKey, List<SyntaxHighlightRange> result, string code,
            ProtectedRanges protectedRanges)
        {
            // Each word is escaped and the set is wrapped in word boundaries. IgnoreCase means
            // TRUE in JSON or none in Python match as well.
            string alternation = string.Join("|", words.Select(Regex.Escape));
            Apply("\\b(?:" + alternation + ")\\b", colorKey, result, code, protectedRanges, RegexOptions.IgnoreCase);
        }

        /// Adds the matches outside the protected ranges to result and returns all matches.
        private static List<SyntaxHighlightRange> Apply(string pattern, string colorKey, List<SyntaxHighlightRange> result,
            string code, ProtectedRanges? protectedRanges = null, RegexOptions options = RegexOptions.None)
        {
            Regex regex;
            // Once the cache holds 64 entries, any pattern not already in it is compiled anew on
            // each call and never stored. Patterns that are already cached are also rebuilt on
            // this branch.
            if (RegexCache.Count < 64)
            {
                regex = RegexCache.GetOrAdd((pattern, options), key => new Regex(key.Pattern, key.Options | RegexOptions.CultureInvariant));
            }
            else
            {
                regex = new Regex(pattern, options | RegexOptions.CultureInvariant);
            }
            var matches = new List<SyntaxHighlightRange>();
            foreach (Match match in regex.Matches(code))
            {
                var range = new SyntaxHighlightRange(match.Index, match.Length, colorKey);
                matches.Add(range);
                // A match that touches a protected range even partly is left out of result, but it
                // stays in the returned list. With no protected ranges, every match is added.
                if (protectedRanges?.Intersects(match.Index, match.Length) != true) result.Add(range);
            }
            return matches;
        }

        /// Ordered, non-overlapping ranges so membership checks do not scan every range.
        private sealed class ProtectedRanges
        {
            /// <summary>
            /// Half-open (Start, End) pairs sorted by Start, with no two overlapping or touching.
            /// </summary>
            private readonly List<(int Start, int End)> ranges = new List<(int, int)>();

            public ProtectedRanges(IEnumerable<SyntaxHighlightRange>? source = null)
            {
                if (source == null) return;
                // Zero-length ranges are ignored. A range that starts at or before the previous
                // End is merged into it, so (0, length 5) and (5, length 3) become one pair (0,
                // 8).
                foreach (var range in source.Where(r => r.Length > 0).OrderBy(r => r.Location))
                {
                    int end = range.Location + range.Length;
                    if (ranges.Count > 0 && range.Location <= ranges[ranges.Count - 1].End)
                        ranges[ranges.Count - 1] = (ranges[ranges.Count - 1].Start, Math.Max(ranges[ranges.Count - 1].End, end));
                    else
                        ranges.Add((range.Location, end));
                }
            }

            public bool Intersects(int location, int length)
            {
                // An empty span never intersects.
                if (length <= 0) return false;
                int lo = 0, hi = ranges.Count;
                // Binary search for the first pair whose End lies past location. Only that pair
                // can overlap, because every later pair starts after it ends.
                while (lo < hi)
                {
                    int mid = lo + (hi - lo) / 2;
                    if (ranges[mid].End <= location) lo = mid + 1;
                    else hi = mid;
                }
                // With pairs (2,6) and (10,12): location 5, length 1 lands on (2,6), and 2 < 6
                // gives true. Location 6, length 3 lands on (10,12), and 10 < 9 is false.
                return lo < ranges.Count && ranges[lo].Start < location + length;
            }
        }

        /// <summary>
        /// Keys stored in each SyntaxHighlightRange, in place of concrete colors.
        /// </summary>
        private static class Palette
        {
            public const string Text = "codeText";
            public const string Comment = "codeComment";
            public const string Keyword = "codeKeyword";
            public const string String = "codeString";
            public const string DoubleQuote = "codeDoubleQuote";
            public const string BacktickQuote = "codeBacktickQuote";
            public const string BracketQuote = "codeBracketQuote";
            public const string Number = "codeNumber";
            public const string Type = "codeType";
            public const string Function = "codeFunction";
            public const string Property = "codeProperty";
        }
    }
}
