/*
 * Holds three helpers for the Redis driver that do not call one another. RDServerFeatures reads
 * the server version from the start of an INFO reply and compares it with a per-feature minimum.
 * Range is a mutable location/length pair that tests overlap with a regex Match. RDWordTokenizer
 * splits a command line into argument words. It normalizes escaped double quotes, builds a
 * scannable copy of equal length, and then calls NextToken repeatedly; NextToken advances a shared
 * index and returns a token kind that decides whether the current word is flushed, replaced by a
 * quoted argument, or extended.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace MelsaVel.Source.Drivers.RedisDB
{
    /// <summary>
    /// The Redis server's capabilities, read from the version line of
    /// INFO. Keyspace features like SET ... KEEPTTL don't exist before their version.
    /// </summary>
    internal static class RDServerFeatures
    {
        /// <summary>
        /// A feature missing from this table makes Supports throw KeyNotFoundException from the
        /// dictionary indexer. A minimum of 6.0 is met by "Redis 6", which parses as 6.0.0, because
        /// Version ranks an undefined build component below 0.
        /// </summary>
        private static readonly Dictionary<RedisFeature, Version> MinimumVersion = new Dictionary<RedisFeature, Version>
        {
            { RedisFeature.SetKeepTtl, new Version(6, 0) },
        };

        // The INFO banner's opening line, e.g. "Redis 7.4.8 (...)".
        private static readonly Regex VersionPattern = new Regex(@"^Redis\s+(\d+)(?:\.(\d+))?(?:\.(\d+))?", RegexOptions.CultureInvariant);

        /// <summary>
        /// Parses the version off the beginning of the server INFO's banner
        /// (trailing lines such as a warning are ignored).
        /// </summary>
        public static Version Parse(string serverInfo)
        {
            // Trimming lets leading whitespace through. ^ without Multiline anchors to the start
            // of the whole text, so a banner preceded by another line does not match and yields
            // null.
            Match match = VersionPattern.Match((serverInfo ?? "").Trim());
            if (!match.Success) return null;
            int major, minor, patch;
            // Missing minor or patch parts default to 0, so "Redis 7" gives 7.0.0 and "Redis 7.4"
            // gives 7.4.0. A part too large for an int makes the whole result null.
            if (!int.TryParse(match.Groups[1].Value, out major)
                || !TryParsePart(match.Groups[2], out minor)
                || !TryParsePart(match.Groups[3], out patch)) return null;
            return new Version(major, minor, patch);
        }

        /// <summary>
        /// An absent optional group counts as success with value 0; a present group succeeds only
        /// if its text parses.
        /// </summary>
        private static bool TryParsePart(Group group, out int value)
        {
            value = 0;
            return !group.Success || int.TryParse(group.Value, out value);
        }

        /// <summary>
        /// Null or unparseable info returns false instead of throwing. Example: "Redis 5.0.14" is
        /// below 6.0, so SetKeepTtl is reported as unsupported.
        /// </summary>
        public static bool Supports(string serverInfo, RedisFeature feature)
        {
            Version version = Parse(serverInfo);
            return version != null && version >= MinimumVersion[feature];
        }
    }

    public class Range
    {
        public Range(int location, int length)
        {
            Location = location;
            Length = length;
        }

        public int Location { get; set; }
        public int Length { get; set; }

        /// <summary>
        /// Both ends are inclusive, so touching spans count as intersecting. Range(5, 3) ends at 8:
        /// it intersects a match at index 8 of length 2, and one at index 2 of length 3 ending at
        /// 5. It does not intersect one at index 0 of length 4, which ends at 4.
        /// </summary>
        public bool Intersect(Match match)
        {
            return Location + Length >= match.Index && !(match.Index + match.Length < Location);
        }
    }

    public class RDWordTokenizer
    {
        private readonly string source;
        // MARK: - Redis command tokenizer

        public RDWordTokenizer(string source)
        {
            // An empty string is accepted and later yields no words.
            if (source == null)
                throw new ArgumentException("The parameter value can't be null.", "source");
            this.source = source;
        }

        /// <summary>
        /// Each call splits the stored text again and returns a new list.
        /// </summary>
        public List<string> GetAllWords()
        {
            return SplitStringIntoQueries(source);
        }

        public void Close()
        {

        }

        public static List<string> SplitStringIntoQueries(string text)
        {

            var queries = new List<string>();

            // The replacement of "\\\"" with "\"\"" keeps the code unit count,
            // so indices in the original and normalized text correspond.
            var length = text.Length;
            // Example: say \"hi\" inside quotes becomes say ""hi"", which the quoted-token branch
            // later collapses back to say "hi".
            var normalizedText = text.Replace("\\\"", "\"\"");

            // The trim removes only tabs and space separators, so text consisting of line feeds is
            // not treated as empty.
            if (TrimWhitespace(normalizedText) == "")
            {
                return queries;
            }

            // A single non-blank character is returned as the only word without scanning.
            if (length < 2)
            {
                queries.Add(text);
                return queries;
            }

            // Token boundaries come from scannableText while word text is copied from
            // normalizedText. Both have the same length, so one index serves both.
            string scannableText = ScannableText(normalizedText);

            var queryString = new StringBuilder();
            var index = 0;
            while (index < normalizedText.Length)
            {
                int tokenStart = index;
                switch (NextToken(scannableText, ref index))
                {
                    case TokenKind.Whitespace:
                        if (queryString.Length > 0) queries.Add(queryString.ToString());
                        queryString.Clear();
                        break;
                    case TokenKind.DoubleQuoted:
                    case TokenKind.SingleQuoted:
                        char quote = normalizedText[tokenStart];
                        int tokenLength = index - tokenStart;
                        // A quoted argument becomes a word of its own even when empty: "" adds an
                        // empty string, while a lone quote at the end adds nothing.
                        if (tokenLength > 2)
                        {
                            string inner = normalizedText.Substring(tokenStart + 1, tokenLength - 2);
                            queries.Add(inner.Replace(new string(quote, 2), quote.ToString()));
                        }
                        else if (tokenLength == 2 && normalizedText[tokenStart + 1] == quote)
                        {
                            queries.Add("");
                        }
                        queryString.Clear();
                        break;
                    case TokenKind.Snippet:
                        // The header, such as "${1:", and the body up to the first unescaped } are
                        // appended to the current word. Text directly before or after the snippet
                        // therefore forms one argument with it.
                        queryString.Append(normalizedText, tokenStart, index - tokenStart);
                        // Snippets keep `\}` escaping; an unclosed snippet continues through
                        // the rest of the text.
                        while (index < normalizedText.Length)
                        {
                            if (normalizedText[index] == '\\' && index + 1 < normalizedText.Length && normalizedText[index + 1] == '}')
                            {
                                queryString.Append(@"\}");
                                index += 2;
                                continue;
                            }
                            if (normalizedText[index] == '}')
                            {
                                queryString.Append('}');
                                index += 1;
                                break;
                            }
                            queryString.Append(normalizedText[index]);
                            index += 1;
                        }
                        break;
                    default:
                        queryString.Append(normalizedText, tokenStart, index - tokenStart);
                        break;
                }
            }
            // The last word has no trailing whitespace to flush it, so it is added here.
            if (queryString.Length > 0) queries.Add(queryString.ToString());

            return queries;
        }

        /// <summary>
        /// Other covers comments, word runs and single leftover characters, all of which are
        /// appended to the current word.
        /// </summary>
        private enum TokenKind { Whitespace, DoubleQuoted, SingleQuoted, Snippet, Other }

        // Reads one token starting at i and moves i past it. Quoted tokens
        // skip doubled quotes as a pair; scanning stays linear.
        private static TokenKind NextToken(string text, ref int i)
        {
            // The caller keeps i below text.Length; at the last character, next reads as '\0'.
            char c = text[i];
            char next = i + 1 < text.Length ? text[i + 1] : '\0';
            // "${" without a valid header falls through and is read as an ordinary character run.
            if (c == '$' && next == '{')
            {
                int headerLength = SnippetStartLength(text, i);
                if (headerLength > 0)
                {
                    i += headerLength;
                    return TokenKind.Snippet;
                }
            }
            // An unclosed quote runs to the end of the text. Example: "a""b" is read as one
            // six-character token that stops after the final quote.
            if (c == '"' || c == '\'')
            {
                i += 1;
                while (i < text.Length)
                {
                    if (text[i] == c)
                    {
                        if (i + 1 < text.Length && text[i + 1] == c)
                        {
                            i += 2;
                            continue;
                        }
                        i += 1;
                        break;
                    }
                    i += 1;
                }
                return c == '"' ? TokenKind.DoubleQuoted : TokenKind.SingleQuoted;
            }
            if (c == '/' && next == '*')
            {
                int close = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = close < 0 ? text.Length : close + 2;
                return TokenKind.Other;
            }
            if (c == '-' && next == '-')
            {
                // The first line-ending character that closes a -- comment is consumed with it.
                i += 2;
                while (i < text.Length && text[i] != '\n' && text[i] != '\r') i += 1;
                if (i < text.Length) i += 1;
                return TokenKind.Other;
            }
            // '\n' is not in this set, which is why line feeds stay inside words.
            if (c == ' ' || c == '\t' || c == '\r')
            {
                do { i += 1; } while (i < text.Length && (text[i] == ' ' || text[i] == '\t' || text[i] == '\r'));
                return TokenKind.Whitespace;
            }

            // Word runs: the longest of a variable, a number or an identifier
            // wins, in that order on ties; a following operator may be taken along.
            int matched = 1, consumed = 1;
            // Only a strictly longer match replaces the current one, so earlier candidates win
            // ties. Starting at 1 means every call consumes at least one character, so the outer
            // loop always advances.
            void Offer(int match, int consume) { if (match > matched) { matched = match; consumed = consume; } }

            int variableLength = VariableLength(text, i);
            if (variableLength > 0)
            {
                // "@x+" consumes three characters, the operator included.
                if (IsOp(At(text, i + variableLength))) Offer(variableLength + 1, variableLength + 1);
                Offer(variableLength, variableLength);
            }
            int numericLength = NumericLength(text, i);
            if (numericLength > 0)
            {
                char followEnd = At(text, i + numericLength);
                if (IsOp(followEnd)) Offer(numericLength + 1, numericLength + 1);
                // A number followed by a letter scores one longer but consumes only the number, so
                // the letter starts the next token. In "1.5x" the identifier run also scores 4 and
                // loses the tie, so only "1.5" is consumed. In "12abc" the identifier run scores 5
                // and takes everything.
                if (IsAlpha(followEnd)) Offer(numericLength + 1, numericLength);
                Offer(numericLength, numericLength);
            }
            int identLength = 0;
            while (IsWordChar(At(text, i + identLength))) identLength += 1;
            Offer(identLength, identLength);
            i += consumed;
            return TokenKind.Other;
        }

        // Virtual terminator past the end of the text; '\0' falls in no class below.
        private static char At(string text, int index) { return index < text.Length ? text[index] : '\0'; }
        private static bool IsOp(char c) { return c == '+' || c == '-' || c == '*' || c == '/'; }
        // Non-ASCII characters other than lead surrogates.
        private static bool IsHigh(char c) { return c > 0x7F && !char.IsHighSurrogate(c); }
        /// <summary>
        /// Copies the text only when it finds an unpaired surrogate. The result keeps the same
        /// length, so indices still match the normalized text. U+FFFD counts as a word character
        /// through IsHigh.
        /// </summary>
        private static string ScannableText(string text)
        {
            // Unpaired surrogates are replaced with U+FFFD; surrogate pairs stay.
            char[] chars = null;
            for (int index = 0; index < text.Length; index++)
            {
                if (char.IsHighSurrogate(text[index]) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]))
                {
                    index += 1;
                    continue;
                }
                if (!char.IsSurrogate(text[index])) continue;
                if (chars == null) chars = text.ToCharArray();
                chars[index] = '\uFFFD';
            }
            return chars == null ? text : new string(chars);
        }
        /// <summary>
        /// '.' and '_' count as letters, so "a.b_c" is one identifier run.
        /// </summary>
        private static bool IsAlpha(char c) { return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || c == '_' || c == '.' || IsHigh(c); }
        private static bool IsWordChar(char c) { return IsAlpha(c) || (c >= '0' && c <= '9') || c == '@'; }
        private static bool IsDigit(char c) { return c >= '0' && c <= '9'; }

        // Length of a "${N:" or "${1N:" snippet header, or 0.
        private static int SnippetStartLength(string text, int i)
        {
            // Allows one- or two-digit placeholders: "${7:" gives 4 and "${12:" gives 5, while
            // "${25:" and "${7}" give 0, since a two-digit index must start with 1.
            int p = i + 2;
            if (At(text, p) == '1' && IsDigit(At(text, p + 1)) && At(text, p + 2) == ':') return 5;
            if (IsDigit(At(text, p)) && At(text, p + 1) == ':') return 4;
            return 0;
        }

        // "@" or "@@" followed by at least one letter, digit, '_', '.' or '$'.
        private static int VariableLength(string text, int i)
        {
            // Example: "@@user.name$" gives 12; a bare "@" or "@@" gives 0.
            int p = i;
            if (At(text, p) != '@') return 0;
            p += 1;
            if (At(text, p) == '@') p += 1;
            int start = p;
            while (IsAlpha(At(text, p)) || IsDigit(At(text, p)) || At(text, p) == '$') p += 1;
            return p > start ? p - i : 0;
        }

        // Optional sign, digits, an optional ".digits" fraction and an optional exponent.
        private static int NumericLength(string text, int i)
        {
            // Examples: ".5" gives 2, "5." gives 1 and leaves the point unconsumed, "1e5" gives 3,
            // "1e" gives 1, and a lone sign gives 0.
            int p = i;
            if (At(text, p) == '+' || At(text, p) == '-') p += 1;
            int digitsStart = p;
            while (IsDigit(At(text, p))) p += 1;
            int fractionEnd = -1;
            if (At(text, p) == '.' && IsDigit(At(text, p + 1)))
            {
                fractionEnd = p + 1;
                while (IsDigit(At(text, fractionEnd))) fractionEnd += 1;
            }
            else if (p > digitsStart)
            {
                fractionEnd = p;
            }
            if (fractionEnd < 0) return 0;
            char exponentMark = At(text, fractionEnd);
            if (exponentMark == 'E' || exponentMark == 'e')
            {
                int e = fractionEnd + 1;
                if (At(text, e) == '+' || At(text, e) == '-') e += 1;
                if (IsDigit(At(text, e)))
                {
                    while (IsDigit(At(text, e))) e += 1;
                    fractionEnd = e;
                }
            }
            return fractionEnd - i;
        }

        private static string TrimWhitespace(string text)
        {
            // Trim set: U+0009 plus Unicode space separators (Zs),
            // not .NET's char.IsWhiteSpace set
            int start = 0, end = text.Length;
            while (start < end && IsNSWhitespace(text[start])) start += 1;
            while (end > start && IsNSWhitespace(text[end - 1])) end -= 1;
            // Uses the same trim set as RDQuote.TrimWhitespaces, so line feeds and carriage
            // returns survive.
            return text.Substring(start, end - start);
        }

        private static bool IsNSWhitespace(char c)
        {
            return c == '\t' || char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.SpaceSeparator;
        }
    }
}
