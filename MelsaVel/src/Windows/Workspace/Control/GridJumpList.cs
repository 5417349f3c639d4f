/*
 * Turns jump-bar text into a row number and search terms, matches the terms against a row's cells
 * and works out where a row number leads. GridJumpQuery trims the text, reads a row number from
 * plain digits, and splits the text into keywords unless it is a phrase or a regular expression.
 * Each keyword becomes a GridJumpTerm. Match keeps a row only if every term hits some cell, and
 * wraps each hit cell in a GridJumpCellMatch that cuts a one-line snippet. RowTargets uses
 * GridJumpPaging to place a row number on the loaded page, elsewhere in the table, or past its
 * end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Workspace;

namespace MelsaVel.Source.Windows.Workspace.Control {
    // One search term: plain text, or a regular expression that may fail to compile; an invalid
    // expression simply matches nothing.
    internal sealed class GridJumpTerm {
        /// <summary>
        /// At most one of plain and pattern is set; both are null exactly when the regular
        /// expression failed to compile.
        /// </summary>
        private readonly RowDetailPlainText plain;
        private readonly QuerySearchPattern pattern;

        private GridJumpTerm(RowDetailPlainText plain, QuerySearchPattern pattern, bool isInvalidExpression) {
            this.plain = plain;
            this.pattern = pattern;
            this.IsInvalidExpression = isInvalidExpression;
        }

        internal bool IsInvalidExpression { get; }

        /// <summary>
        /// Empty text yields no term, and callers skip the null.
        /// </summary>
        internal static GridJumpTerm Create(string text, QuerySearchOptions options) {
            if (text.Length == 0) return null;
            if (!options.Regex) return new(new(text, options), null, false);
            var entry = QuerySearchPattern.Create(text, options, out _, true);
            return new(null, entry, entry is null);
        }

        /// <summary>
        /// The limit caps how many ranges are returned. A regular-expression timeout empties the
        /// result, so a slow expression counts as no match.
        /// </summary>
        internal List<QuerySearchRange> Ranges(string text, int limit) {
            if (plain is not null) {
                return plain.Find(text, 0, text.Length, true, limit, CancellationToken.None, out _);
            }
            var result = new List<QuerySearchRange>();
            if (pattern is null) return result;
            try {
                pattern.Find(text, 0, text.Length, result, limit, default);
            } catch (RegexMatchTimeoutException) {
                result.Clear();
            }
            return result;
        }

        /// <summary>
        /// Returns null when there is nothing to replace: a term without a compiled pattern, or
        /// plain text with no matches. The regex path returns whatever pattern.Replace gives.
        /// </summary>
        internal string Replacing(string text, string replacement) {
            if (pattern is not null) return pattern.Replace(text, replacement);
            if (plain is null) return null;
            var matches = Ranges(text, int.MaxValue);
            if (matches.Count == 0) return null;
            var result = new StringBuilder(text);
            // Ranges are applied last to first, so the start offsets of earlier matches stay valid
            // while replacements change the length.
            for (int i = matches.Count - 1; i >= 0; i--) {
                result.Remove(matches[i].Start, matches[i].Length);
                result.Insert(matches[i].Start, replacement);
            }
            return result.ToString();
        }
    }

    internal sealed class GridJumpQuery {
        internal GridJumpQuery(string text, QuerySearchOptions options, bool asPhrase = false) {
            // Text and the row number use the trimmed text, but a phrase keeps the untrimmed text
            // as its single term.
            string trimmed = text.Trim();
            Text = trimmed;
            RowNumber = asPhrase ? null : ParseRowNumber(trimmed);
            // A regular expression is one term, whitespace and quotes included.
            var keywords = asPhrase ? new List<string> { text } : options.Regex ? [trimmed] : Keywords(trimmed);
            var terms = new List<GridJumpTerm>();
            foreach (var keyword in keywords) {
                // Empty keywords drop out here, so an empty or whitespace-only query leaves Terms
                // empty and Match returns null.
                if (GridJumpTerm.Create(keyword, options) is {} term) terms.Add(term);
            }
            Terms = terms;
        }

        internal string Text { get; }
        internal int? RowNumber { get; }
        internal List<GridJumpTerm> Terms { get; }
        internal bool IsInvalidExpression =>
            Terms.Any(term => term.IsInvalidExpression);

        // Only plain digits naming a row from 1 up count as a row number.
        private static int? ParseRowNumber(string text) {
            if (text.Length == 0) return null;
            foreach (char character in text)
                if (character is < '0' or > '9') return null;
            // For example, "007" gives 7, while "0" and a value too large for an int both give
            // null.
            return int.TryParse(text, System.Globalization.NumberStyles.None,
                               System.Globalization.CultureInfo.InvariantCulture, out int number)
                   && number >= 1 ? number : null;
        }

        // Straight quotes group words into one term; an unterminated quote runs to the end of the
        // query.
        internal static List<string> Keywords(string text) {
            // A quote also ends the current word, so a"b"c gives "a", "b", "c", and an empty pair
            // of quotes adds nothing.
            var words = new List<string>();
            var current = new StringBuilder();
            bool inQuote = false;
            foreach (char character in text) {
                if (character == '"') {
                    if (current.Length > 0) words.Add(current.ToString());
                    current.Clear();
                    inQuote = !inQuote;
                } else if (char.IsWhiteSpace(character) && !inQuote) {
                    if (current.Length > 0) words.Add(current.ToString());
                    current.Clear();
                } else current.Append(character);
            }
            if (current.Length > 0) words.Add(current.ToString());
            return words;
        }
        /// <summary>
        /// Terms are combined with AND across the whole row: each term must hit at least one cell,
        /// but different terms may hit different cells. Cells with null text are skipped. Each term
        /// adds at most RangeLimit ranges per cell, unsorted; MakeSnippet sorts them.
        /// </summary>
        internal List<GridJumpCellMatch> Match(IReadOnlyList<GridJumpCellText> cells) {
            if (Terms.Count == 0) return null;
            var coverage = new bool[Terms.Count];
            var matches = new List<GridJumpCellMatch>();
            foreach (var cell in cells) {
                if (cell.Text is null) continue;
                var ranges = new List<QuerySearchRange>();
                for (int i = 0; i < Terms.Count; i++) {
                    var line = Terms[i].Ranges(cell.Text, GridJumpCellMatch.RangeLimit);
                    if (line.Count == 0) continue;
                    coverage[i] = true;
                    ranges.AddRange(line);
                }
                if (ranges.Count > 0) matches.Add(new(cell.Column, cell.Name, cell.Text, ranges));
            }
            // Returns null if any term found nothing, even when other cells matched.
            return coverage.Contains(false) ? null : matches;
        }

        // Where a row number leads: a row on the loaded page, a row elsewhere in the table, or past
        // its end.
        internal static List<GridJumpRowTarget> RowTargets(int number, int loadedCount, GridJumpPaging paging) {
            // Without paging, a row within the loaded count is a page row at index number - 1; any
            // other row is past the loaded end.
            if (paging is null) {
                if (number <= loadedCount) return [GridJumpRowTarget.PageRow(number - 1, null)];
                return [GridJumpRowTarget.Beyond(loadedCount, false)];
            }
            var result = new List<GridJumpRowTarget>();
            // On the first page a page row is the table row itself, so that single target is
            // returned. On a later page it is offered with its table number (Offset + number)
            // alongside a table target.
            if (number <= loadedCount) {
                if (paging.Offset == 0) return [GridJumpRowTarget.PageRow(number - 1, null)];
                result.Add(GridJumpRowTarget.PageRow(number - 1, paging.Offset + number));
            }
            if (paging.Total is { } total && number > total) {
                result.Add(GridJumpRowTarget.Beyond(total, true));
                return result;
            }
            // Worked example: Offset 100, Limit 50, 50 rows loaded. Number 30 gives PageRow(29,
            // 130), then pageIndex -71 gives TableRow(30, page 1, no index). Number 120 gives
            // pageIndex 19 and TableRow(120, page 3, 19).
            int pageIndex = number - 1 - paging.Offset;
            if (pageIndex >= 0 && pageIndex < loadedCount) {
                result.Add(GridJumpRowTarget.TableRow(number, paging.Offset / paging.Limit + 1, pageIndex));
            } else if (paging.IsLastPage && pageIndex >= loadedCount) {
                result.Add(GridJumpRowTarget.Beyond(paging.Offset + loadedCount, true));
            } else {
                // The row lies on another page; its page is numbered from 1 using Limit.
                result.Add(GridJumpRowTarget.TableRow(number, (number - 1) / paging.Limit + 1, null));
            }
            return result;
        }
    }

    /// <summary>
    /// A null Text marks a cell that Match skips.
    /// </summary>
    internal readonly struct GridJumpCellText {
        internal GridJumpCellText(int column, string name, string text) {
            Column = column; Name = name; Text = text;
        }

        internal int Column { get; }
        internal string Name { get; }
        internal string Text { get; }
    }

    // A matching cell shown as a one-line snippet around its first match, with the match ranges
    // moved into the snippet's coordinates. Carriage return, line feed and tab become spaces.
    internal sealed class GridJumpCellMatch {
        /// <summary>
        /// RangeLimit caps ranges per term per cell. The window opens Lead characters before the
        /// first match and spans Length characters.
        /// </summary>
        internal const int RangeLimit = 3;
        private const int Lead = 16;
        private const int Length = 80;

        internal GridJumpCellMatch(int column, string columnName, string text,
                                          List<QuerySearchRange> ranges) {
            Column = column;
            ColumnName = columnName;
            Snippet = MakeSnippet(text, ranges, out var moved);
            Ranges = moved;
        }

        internal int Column { get; }
        internal string ColumnName { get; }
        internal string Snippet { get; }
        internal List<QuerySearchRange> Ranges { get; }

        // The window starts a little before the first match and never splits a composed unit. The
        // ranges are sorted, clipped to the window and shifted past a leading ellipsis. No ranges
        // give an empty snippet and no moved ranges.
        internal static string MakeSnippet(string text, List<QuerySearchRange> ranges,
                                                  out List<QuerySearchRange> moved) {
            // Worked example: in a 200-character text with a match at 50 of length 5, start is 34
            // and end is 114. The snippet is "…" + text[34..114] + "…", and the match moves to
            // (17, 5). A match at 120 falls outside the window and is dropped.
            moved = [];
            var ordered = ranges.OrderBy(range => range.Start).ToList();
            if (ordered.Count == 0) return string.Empty;
            var first = ordered[0];

            int start = Math.Max(0, first.Start - Lead);
            if (start > 0) start = ComposedStart(text, start);
            int end = Math.Min(text.Length, start + Length);
            // The window is stretched so the first match is never cut, even when it is longer than
            // Length.
            end = Math.Max(end, Math.Min(text.Length, first.Start + first.Length));
            // ComposedEnd starts from the last kept character and may push end forward past a
            // trailing low surrogate or combining marks.
            if (end < text.Length && end > start) end = ComposedEnd(text, end - 1);

            // The extra capacity of 2 leaves room for both ellipses.
            var output = new StringBuilder(text, start, end - start, end - start + 2);
            // Each replacement is one character for one, so the range offsets stay valid.
            output.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
            int offset = start > 0 ? 1 : 0; // one slot for the leading ellipsis
            if (start > 0) output.Insert(0, "…");
            if (end < text.Length) output.Append("…");
            foreach (var range in ordered) {
                // Ranges are clipped but not merged, so overlapping ones can remain; AddPart in
                // the title text clips them against its cursor.
                int from = Math.Max(range.Start, start);
                int to = Math.Min(range.Start + range.Length, end);
                if (to > from) moved.Add(new(from - start + offset, to - from));
            }
            return output.ToString();
        }

        // Keeps composed units whole: a low surrogate stays with its high surrogate, and a
        // combining mark with the character it modifies.
        private static int ComposedStart(string text, int index) {
            // For example, in "e" followed by U+0301, index 1 steps back to 0, so the mark is not
            // split from its base.
            while (index > 0) {
                if (char.IsLowSurrogate(text[index]) && char.IsHighSurrogate(text[index - 1])) index--;
                else if (IsMark(text, index)) index--;
                else break;
            }
            return index;
        }

        private static int ComposedEnd(string text, int index) {
            // Moves to the start of the unit, then past it and any marks that follow, returning an
            // exclusive end.
            index = ComposedStart(text, index);
            int end = index + UnitLength(text, index);
            while (end < text.Length && IsMark(text, end)) end += UnitLength(text, end);
            return end;
        }

        /// <summary>
        /// A lone surrogate counts as one unit.
        /// </summary>
        private static int UnitLength(string text, int index) =>
            char.IsHighSurrogate(text[index]) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1])
                ? 2 : 1;

        // Combining marks of every kind.
        private static bool IsMark(string text, int index) =>
            CharUnicodeInfo.GetUnicodeCategory(text, index) is UnicodeCategory.NonSpacingMark
                or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark;
    }

    // Where a row number leads; two targets are equal when all their fields are.
    internal sealed class GridJumpRowTarget : IEquatable<GridJumpRowTarget> {
        /// <summary>
        /// Kind decides which fields mean anything; the others keep their defaults. PageRow uses
        /// Index (from 0 on the loaded page) and TableNumber. TableRow uses Number, Page (from 1)
        /// and PageIndex. Beyond uses Count and IsTable.
        /// </summary>
        private GridJumpRowTarget(GridJumpRowTargetKind kind, int index, int? tableNumber, int number,
                                  int page, int? pageIndex, int count, bool isTable) {
            Kind = kind;
            Index = index;
            TableNumber = tableNumber;
            Number = number;
            Page = page;
            PageIndex = pageIndex;
            Count = count;
            IsTable = isTable;
        }

        internal GridJumpRowTargetKind Kind { get; }
        internal int Index { get; }
        internal int? TableNumber { get; }
        internal int Number { get; }
        internal int Page { get; }
        internal int? PageIndex { get; }
        internal int Count { get; }
        internal bool IsTable { get; }

        internal static GridJumpRowTarget PageRow(int index, int? tableNumber) =>
            new(GridJumpRowTargetKind.PageRow, index, tableNumber, default, default, default, default, false);

        internal static GridJumpRowTarget TableRow(int number, int page, int? pageIndex) =>
            new(GridJumpRowTargetKind.TableRow, default, default, number, page, pageIndex, default, false);

        internal static GridJumpRowTarget Beyond(int count, bool isTable) =>
            new(GridJumpRowTargetKind.Beyond, default, default, default, default, default, count, isTable);

        /// <summary>
        /// Equality and hashing go through this string of all fields; null values format as empty.
        /// </summary>
        internal string Key => $"{Kind}:{Index}:{TableNumber}:{Number}:{Page}:{PageIndex}:{Count}:{IsTable}";

        public bool Equals(GridJumpRowTarget other) => other is not null && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as GridJumpRowTarget);
        public override int GetHashCode() => Key.GetHashCode();
        public override string ToString() => Key;
    }

    // The loaded page's place in the table; Total is set only when the table's row count is known.
    internal sealed class GridJumpPaging(int offset, int limit, int? total, bool isLastPage) {
        /// <summary>
        /// Offset is the number of table rows before the loaded page; Limit is the page size used
        /// to number pages.
        /// </summary>
        internal int Offset { get; } = offset;
        internal int Limit { get; } = limit;
        internal int? Total { get; } = total;
        internal bool IsLastPage { get; } = isLastPage;
    }
}
