using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using MelsaVel.Source.Service;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// One match in a query file: its line (from zero), column and length, and the line's text
    /// around it with the match's range in that text.
    /// </summary>
    public sealed class QuerySearchMatch
    {
        public QuerySearchMatch(int line, int column, int length, string preview, QuerySearchRange previewMatch)
        {
            Line = line;
            Column = column;
            Length = length;
            Preview = preview;
            PreviewMatch = previewMatch;
        }

        public int Line { get; }
        public int Column { get; }
        public int Length { get; }
        public string Preview { get; }
        public QuerySearchRange PreviewMatch { get; }
    }

    /// <summary>
    /// A query file that matched, by its name, its content or both.
    /// </summary>
    public sealed class QuerySearchResult
    {
        public QuerySearchResult(QuerySearchItem item, IReadOnlyList<QuerySearchRange> nameMatches, IReadOnlyList<QuerySearchMatch> matches)
        {
            Item = item;
            NameMatches = nameMatches;
            Matches = matches;
        }

        public QuerySearchItem Item { get; }
        public IReadOnlyList<QuerySearchRange> NameMatches { get; }
        public IReadOnlyList<QuerySearchMatch> Matches { get; }
    }

    /// <summary>
    /// Searches the names and contents of query files.
    /// </summary>
    public static class QuerySearchService
    {
        /// <summary>Characters of a line kept before a match in its preview.</summary>
        private const int PreviewLead = 24;
        /// <summary>Longest preview shown for a match.</summary>
        private const int PreviewLength = 120;
        /// <summary>Matches listed per file at most.</summary>
        private const int MaxMatchesPerFile = 1000;

        /// <summary>
        /// The matches a result counts for: its content matches, or one when only its name
        /// matched.
        /// </summary>
        public static int Count(QuerySearchResult result)
        {
            return result.Matches.Count > 0 ? result.Matches.Count : (result.NameMatches.Count > 0 ? 1 : 0);
        }

        /// <summary>
        /// The items whose name (when the item is searched by name) or content matches, in the
        /// items' order. A file that cannot be read is matched by its name only.
        /// </summary>
        public static List<QuerySearchResult> Search(IEnumerable<QuerySearchItem> items, QuerySearchPattern pattern, CancellationToken token)
        {
            var results = new List<QuerySearchResult>();
            var ranges = new List<QuerySearchRange>();
            foreach (var item in items)
            {
                token.ThrowIfCancellationRequested();
                var nameMatches = new List<QuerySearchRange>();
                if (item.SearchesName && !string.IsNullOrEmpty(item.Name))
                {
                    pattern.Find(item.Name, nameMatches, token);
                }
                var matches = new List<QuerySearchMatch>();
                string text = null;
                try
                {
                    text = File.ReadAllText(item.Path);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
                {
                    AppDelegate.Logger("Query search read error: " + ex.Message);
                }
                if (text != null)
                {
                    FindInText(text, pattern, ranges, matches, token);
                }
                if (nameMatches.Count > 0 || matches.Count > 0)
                {
                    results.Add(new QuerySearchResult(item, nameMatches, matches));
                }
            }
            return results;
        }

        private static void FindInText(string text, QuerySearchPattern pattern, List<QuerySearchRange> ranges, List<QuerySearchMatch> matches, CancellationToken token)
        {
            int line = 0;
            int lineStart = 0;
            while (lineStart <= text.Length && matches.Count < MaxMatchesPerFile)
            {
                int lineEnd = text.IndexOf('\n', lineStart);
                if (lineEnd < 0) lineEnd = text.Length;
                int length = lineEnd - lineStart;
                if (length > 0 && text[lineEnd - 1] == '\r') length--;
                if (length > 0)
                {
                    pattern.Find(text, lineStart, length, ranges, MaxMatchesPerFile - matches.Count, token);
                    foreach (var range in ranges)
                    {
                        matches.Add(BuildMatch(text, lineStart, length, line, range));
                    }
                }
                line++;
                lineStart = lineEnd + 1;
            }
        }

        /// <summary>
        /// The preview starts a little before the match, so the match shows with some of the line
        /// before it; tabs become spaces.
        /// </summary>
        private static QuerySearchMatch BuildMatch(string text, int lineStart, int lineLength, int line, QuerySearchRange range)
        {
            int previewStart = Math.Max(0, range.Start - PreviewLead);
            int previewLength = Math.Min(lineLength - previewStart, PreviewLength);
            var preview = text.Substring(lineStart + previewStart, previewLength).Replace('\t', ' ');
            var trimmed = preview.TrimStart();
            int cut = preview.Length - trimmed.Length;
            int matchStart = Math.Max(0, range.Start - previewStart - cut);
            int matchLength = Math.Max(0, Math.Min(range.Length, trimmed.Length - matchStart));
            return new QuerySearchMatch(line, range.Start, range.Length, trimmed, new QuerySearchRange(matchStart, matchLength));
        }
    }
}
