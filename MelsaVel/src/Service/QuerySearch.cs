/*
 * Turns search text and options into a matcher that finds non-overlapping matches as ranges and
 * replaces them. Create picks a plain ordinal comparison when neither regex nor whole word is set.
 * Otherwise it builds a Regex with a one-second match timeout, escaping the text unless regex mode
 * is on. For multiline regexes, each $ outside escapes, character classes and comments is
 * rewritten as a lookahead that stops before any line-end character. QuerySearchItem is an
 * immutable record of one searchable entry.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace MelsaVel.Source.Service
{
    public readonly record struct QuerySearchOptions(
        bool MatchCase,
        bool WholeWord,
        bool Regex);

    public readonly record struct QuerySearchRange(int Start, int Length);

    public sealed class QuerySearchPattern
    {
        /// <summary>
        /// Per-match time limit; Replace turns a timeout into null, while Find lets the
        /// RegexMatchTimeoutException reach its caller.
        /// </summary>
        private static readonly TimeSpan MatchTimeout = TimeSpan.FromSeconds(1);
        private readonly Regex expression;
        private readonly StringComparison comparison;
        /// <summary>
        /// True outside regex mode, whole-word searches included, so $-sequences in the replacement
        /// are inserted as typed.
        /// </summary>
        private readonly bool literalReplacement;
        // Everything ending a line, including the \r of a \r\n: the .NET pattern
        // \r?$ is also matched between the \r and \n of a boundary, so it finds a
        // single empty match and the two characters could be replaced apart.
        private const string LineEnd =
            @"(?=[\r\v\f\u0085\u2028\u2029]|(?<!\r)\n|\z)";

        /// <summary>
        /// The search text as given; the literal path searches for it directly.
        /// </summary>
        public string Text { get; }
        private QuerySearchPattern(
            string text,
            QuerySearchOptions options,
            Regex expression)
        {
            Text = text;
            this.expression = expression;
            literalReplacement = !options.Regex;
            comparison = options.MatchCase
                ? StringComparison.Ordinal
                : StringComparison.OrdinalIgnoreCase;
        }

        /// <summary>
        /// Returns null with error left null for empty text, and null with the Regex message as
        /// error for an invalid pattern.
        /// </summary>
        public static QuerySearchPattern Create(
            string text,
            QuerySearchOptions options,
            out string error,
            bool multiline = false)
        {
            error = null;
            if (text.Length == 0) return null;
            if (!options.Regex && !options.WholeWord)
                return new QuerySearchPattern(text, options, null);

            var expression = options.Regex
                ? multiline ? WithLineEnds(text) : text
                : Regex.Escape(text);
            // The lookarounds only require that no word character sits on either side, unlike \b,
            // so text that begins or ends with punctuation can still match. The group keeps an
            // alternation such as cat|dog under both checks.
            if (options.WholeWord) expression = @"(?<!\w)(?:" + expression + @")(?!\w)";
            try
            {
                // Multiline lets ^ match at each line start; $ has already been rewritten by
                // WithLineEnds.
                var regexOptions = RegexOptions.CultureInvariant |
                    (options.MatchCase ? 0 : RegexOptions.IgnoreCase) |
                    (multiline ? RegexOptions.Multiline : 0);
                return new QuerySearchPattern(
                    text,
                    options,
                    new Regex(expression, regexOptions, MatchTimeout));
            }
            catch (ArgumentException error_)
            {
                error = error_.Message;
                return null;
            }
        }

        /// <summary>
        /// Copies the pattern, replacing each unescaped $ outside a character class or a (?#...)
        /// comment with LineEnd. Example: end$ becomes end followed by LineEnd, while end\$ and [$]
        /// stay unchanged.
        /// </summary>
        private static string WithLineEnds(string pattern)
        {
            var result = new StringBuilder(pattern.Length + 16);
            var classLevel = 0;
            for (var index = 0; index < pattern.Length; index++)
            {
                var character = pattern[index];
                // Escape pairs are copied whole, so \$ or \[ never reach the cases below; a
                // trailing lone backslash is copied by itself and left for Regex to judge.
                if (character == '\\' && index + 1 < pattern.Length)
                {
                    result.Append(character).Append(pattern[++index]);
                    continue;
                }

                // Inside a class every character is copied as is until a ] closes it; classLevel
                // counts nested subtraction classes.
                if (classLevel > 0)
                {
                    // A subtracted class nested inside this one ([a-z-[aeiou]])
                    // must not end it prematurely.
                    if (character == '[' && pattern[index - 1] == '-')
                    {
                        classLevel++;
                        result.Append(character);
                        index = AppendClassStart(pattern, index, result);
                        continue;
                    }

                    if (character == ']') classLevel--;
                    result.Append(character);
                    continue;
                }

                if (character == '[')
                {
                    classLevel = 1;
                    result.Append(character);
                    index = AppendClassStart(pattern, index, result);
                    continue;
                }

                // An inline comment is copied up to its first ), or to the end if it is unclosed,
                // so a $ inside it stays.
                if (character == '(' && string.CompareOrdinal(pattern, index, "(?#", 0, 3) == 0)
                {
                    var close = pattern.IndexOf(')', index);
                    close = close < 0 ? pattern.Length - 1 : close;
                    result.Append(pattern, index, close - index + 1);
                    index = close;
                    continue;
                }

                if (character == '$')
                {
                    result.Append(LineEnd);
                    continue;
                }

                result.Append(character);
            }

            return result.ToString();
        }

        /// <summary>
        /// Copies a leading ^ and then a ] right after an opening [, as in [^]a], since .NET reads
        /// that ] as a literal and not as the class end. Returns the index of the last copied
        /// character, which the caller's loop then steps past.
        /// </summary>
        private static int AppendClassStart(string pattern, int open, StringBuilder result)
        {
            var index = open;
            if (index + 1 < pattern.Length && pattern[index + 1] == '^')
                result.Append(pattern[++index]);
            if (index + 1 < pattern.Length && pattern[index + 1] == ']')
                result.Append(pattern[++index]);
            return index;
        }

        /// <summary>
        /// True when Create chose the plain comparison.
        /// </summary>
        internal bool IsLiteral => expression == null;

        internal void Find(
            string text,
            List<QuerySearchRange> matches,
            CancellationToken token = default)
        {
            Find(text, 0, text.Length, matches, int.MaxValue, token);
        }

        /// <summary>
        /// Clears matches first, then adds at most maxMatches ranges found within the length
        /// characters from start, each Start relative to start. Literal matches don't overlap:
        /// searching aa in aaaa from 0 finds 0 and 2, then stops because 4 + 2 exceeds the limit of
        /// 4.
        /// </summary>
        internal void Find(
            string text,
            int start,
            int length,
            List<QuerySearchRange> matches,
            int maxMatches = int.MaxValue,
            CancellationToken token = default)
        {
            matches.Clear();
            token.ThrowIfCancellationRequested();
            // Zero asks for no results and is checked before any search.
            if (maxMatches == 0) return;
            var limit = start + length;
            if (expression == null)
            {
                var next = text.IndexOf(Text, start, length, comparison);
                while (next >= 0)
                {
                    token.ThrowIfCancellationRequested();
                    matches.Add(new QuerySearchRange(next - start, Text.Length));
                    if (matches.Count >= maxMatches)
                        return;
                    var advance = next + Text.Length;
                    if (advance + Text.Length > limit) break;
                    next = text.IndexOf(Text, advance, limit - advance, comparison);
                }

                return;
            }

            for (var match = expression.Match(text, start, length);
                 match.Success;
                 match = match.NextMatch())
            {
                token.ThrowIfCancellationRequested();
                // Zero-length regex matches, such as a* between characters, are skipped and do not
                // count toward maxMatches.
                if (match.Length == 0) continue;
                matches.Add(new QuerySearchRange(match.Index - start, match.Length));
                if (matches.Count >= maxMatches)
                    return;
            }
        }

        /// <summary>
        /// Returns the new text, or null when nothing of nonzero length matched or, in regex mode,
        /// when a match timed out.
        /// </summary>
        internal string Replace(string text, string replacement)
        {
            if (expression == null)
            {
                var ranges = new List<QuerySearchRange>();
                Find(text, ranges);
                if (ranges.Count == 0) return null;
                var result = new StringBuilder(text);
                // Literal ranges are absolute here because Find starts at 0; replacing from the
                // last range back keeps earlier offsets valid even when the replacement has a
                // different length.
                for (var index = ranges.Count - 1; index >= 0; index--)
                {
                    result.Remove(ranges[index].Start, ranges[index].Length)
                        .Insert(ranges[index].Start, replacement);
                }

                return result.ToString();
            }

            var replaced = false;
            try
            {
                var result = expression.Replace(text, match =>
                {
                    // Zero-length matches are left unchanged.
                    if (match.Length == 0) return match.Value;
                    replaced = true;
                    // Regex mode expands $1 and similar sequences through Result; whole-word
                    // literal mode inserts the text as is.
                    return literalReplacement ? replacement : match.Result(replacement);
                });
                return replaced ? result : null;
            }
            catch (RegexMatchTimeoutException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Immutable description of one searchable entry, set once in the constructor.
    /// </summary>
    public sealed class QuerySearchItem
    {
        public QuerySearchItem(
            string path,
            string groupKey,
            string groupName,
            string name,
            string folder,
            bool searchesName,
            bool isHistory,
            bool isUserGroup)
        {
            Path = path;
            GroupKey = groupKey;
            GroupName = groupName;
            Name = name;
            Folder = folder;
            SearchesName = searchesName;
            IsHistory = isHistory;
            IsUserGroup = isUserGroup;
        }

        public string Path { get; }
        public string GroupKey { get; }
        public string GroupName { get; }
        public string Name { get; }
        public string Folder { get; }
        public bool SearchesName { get; }
        public bool IsHistory { get; }
        public bool IsUserGroup { get; }
    }
}
