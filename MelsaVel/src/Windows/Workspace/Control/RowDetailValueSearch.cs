/*
 * Searches a row's detail value for a term, either with a regular expression through
 * QuerySearchPattern or with RowDetailPlainText, which can match case-insensitively and ignore
 * accents while reporting ranges in the raw text. Search keeps a running match count on the
 * instance, so successive calls share one Limit. Plain searches over long values read the text in
 * chunks through the getText callback, and each chunk is widened until the matcher has enough
 * trailing context to decide its matches. RowDetailPlainText folds both sides and maps folded
 * offsets back to source offsets, so reported ranges always cover whole source characters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using MelsaVel.Source.Service;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    internal sealed class RowDetailValueSearch
    {
        /// <summary>
        /// Maximum number of ranges collected across all Search calls on one instance; the count
        /// field is never reset.
        /// </summary>
        internal const int Limit = 10000;
        private const int ChunkCharacters = 1048576;
        private readonly RowDetailPlainText plain;
        private readonly QuerySearchPattern pattern;
        private int count;

        internal RowDetailValueSearch(string term, QuerySearchOptions options)
        {
            if (options.Regex)
                pattern = QuerySearchPattern.Create(term, options, out _, true);
            else plain = new RowDetailPlainText(term, options);
        }

        internal bool Contains(string value) => value != null && Find(value, 1).Count > 0;
        internal IReadOnlyList<QuerySearchRange> NameRanges(string name) => Find(name,
            int.MaxValue);

        /// <summary>
        /// Asking for Limit - count + 1 matches lets an overflow be detected: once count reaches
        /// Limit, the next match makes the method return true without adding it. The return value
        /// is true if any match was seen, including that extra one.
        /// </summary>
        internal bool Search(int length, Func<int, int, string> getText,
            CancellationToken cancellationToken, out IReadOnlyList<QuerySearchRange> ranges)
        {
            List<QuerySearchRange> found = new List<QuerySearchRange>();
            ranges = found;
            if (plain != null) return SearchPieces(plain, length, getText, cancellationToken, found);
            if (pattern == null || length == 0) return false;
            bool any = false;
            foreach (QuerySearchRange range in Find(getText(0, length), Limit - count + 1,
                cancellationToken))
            {
                any = true;
                if (count >= Limit) return true;
                found.Add(range);
                count++;
            }
            return any;
        }

        /// <summary>
        /// Each chunk's window starts two characters early, so the word check can see the character
        /// before a match at the chunk start, including a surrogate pair. It runs at least 64
        /// characters, or four times the term length, past the chunk end. For example, with a term
        /// of 3 characters the first chunk reads [0, 1048640). If the matcher reports the window
        /// too short, the overlap is quadrupled (capped near int.MaxValue / 2) and the chunk is
        /// searched again.
        /// </summary>
        private bool SearchPieces(RowDetailPlainText text, int length, Func<int, int, string> getText,
            CancellationToken cancellationToken, List<QuerySearchRange> found)
        {
            bool any = false;
            // Raw end of the last accepted match. Later chunks start searching no earlier than
            // this, so a match that ran into the overlap is not reported again or overlapped.
            int skipEnd = 0;
            for (int start = 0; start < length; start += ChunkCharacters)
            {
                int end = Math.Min(length, start + ChunkCharacters);
                int windowLeft = Math.Max(0, start - 2);
                int overlap = Math.Max(64, text.Length * 4);
                List<QuerySearchRange> local;
                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    int windowRight = (int)Math.Min(length, (long)end + overlap);
                    local = text.Find(getText(windowLeft, windowRight - windowLeft),
                        Math.Max(start, skipEnd) - windowLeft, end - windowLeft,
                        windowRight == length, Limit - count + 1, cancellationToken, out bool complete);
                    if (complete) break;
                    overlap = (int)Math.Min(1073741823L, (long)overlap * 4);
                }
                foreach (QuerySearchRange relative in local)
                {
                    any = true;
                    if (count >= Limit) return true;
                    found.Add(new QuerySearchRange(windowLeft + relative.Start, relative.Length));
                    count++;
                    skipEnd = windowLeft + relative.Start + relative.Length;
                }
            }
            return any;
        }

        /// <summary>
        /// Searches a whole string in one piece. A regex timeout is swallowed, so the ranges found
        /// before the timeout are still returned.
        /// </summary>
        private List<QuerySearchRange> Find(string text, int maxMatches,
            CancellationToken cancellationToken = default)
        {
            if (plain != null)
                return plain.Find(text, 0, text.Length, true, maxMatches, cancellationToken, out _);
            List<QuerySearchRange> found = new List<QuerySearchRange>();
            if (pattern == null) return found;
            try { pattern.Find(text, 0, text.Length, found, maxMatches, cancellationToken); }
            catch (RegexMatchTimeoutException) { }
            return found;
        }
    }

    internal sealed class RowDetailPlainText
    {
        private readonly string term;
        private readonly StringComparison comparison;
        private readonly bool foldsAccents;
        private readonly bool wholeWord;
        private readonly Dictionary<char, string> foldedCharacters = new Dictionary<char, string>();

        internal RowDetailPlainText(string term, QuerySearchOptions options)
        {
            this.term = term;
            wholeWord = options.WholeWord;
            comparison = options.MatchCase ? StringComparison.Ordinal :
                StringComparison.OrdinalIgnoreCase;
            // Accents are folded only when case is ignored and the term itself has nothing to
            // fold. A term such as "é" is matched literally with OrdinalIgnoreCase, while "e" also
            // matches "é" and "e" followed by a combining mark.
            foldsAccents = !options.MatchCase && Fold(term, null, null) == term;
        }

        internal int Length => term.Length;

        /// <summary>
        /// from and before are raw offsets: only matches starting in [from, before) are returned.
        /// When atEnd is false, complete is set to false if the text does not reach far enough past
        /// before or past a match's end, and the caller must retry with a longer text.
        /// </summary>
        internal List<QuerySearchRange> Find(string text, int from, int before, bool atEnd,
            int maxMatches, CancellationToken cancellationToken, out bool complete)
        {
            List<QuerySearchRange> found = new List<QuerySearchRange>();
            complete = true;
            // starts and ends map each folded character to the raw span of the source character it
            // came from. They are null when no folding is done, and then offsets map to
            // themselves.
            List<int> starts = foldsAccents ? new List<int>(text.Length) : null;
            List<int> ends = foldsAccents ? new List<int>(text.Length) : null;
            string folded = foldsAccents ? Fold(text, starts, ends) : text;
            int Start(int index) => starts?[index] ?? index;
            int End(int index) => ends?[index] ?? index + 1;
            // Binary search for the first folded index whose raw start is at least offset. This
            // relies on starts being non-decreasing.
            int FirstFrom(int offset)
            {
                if (starts == null) return Math.Min(Math.Max(offset, 0), folded.Length);
                int low = 0;
                int high = starts.Count;
                while (low < high)
                {
                    int middle = (low + high) / 2;
                    if (starts[middle] < offset) low = middle + 1;
                    else high = middle;
                }
                return low;
            }
            if (!atEnd && folded.Length - FirstFrom(before) < term.Length + 1)
            {
                complete = false;
                return found;
            }
            int index = FirstFrom(from);
            while (found.Count < maxMatches && index <= folded.Length - term.Length)
            {
                cancellationToken.ThrowIfCancellationRequested();
                int match = folded.IndexOf(term, index, comparison);
                if (match < 0) break;
                int rawStart = Start(match);
                if (rawStart >= before) break;
                int rawEnd = End(match + term.Length - 1);
                // A combining mark folds to an empty string and has no folded position. The raw
                // end is therefore stretched over trailing nonspacing marks, so "e" matched in "e"
                // followed by U+0301 covers both characters.
                if (foldsAccents)
                    while (rawEnd < text.Length && CharUnicodeInfo.GetUnicodeCategory(text,
                        rawEnd) == UnicodeCategory.NonSpacingMark)
                        rawEnd += char.IsHighSurrogate(text[rawEnd]) && rawEnd + 1 < text.Length ? 2 : 1;
                // Needs two raw characters after the match: one for a further mark and one for the
                // whole-word check.
                if (!atEnd && rawEnd + 2 > text.Length)
                {
                    complete = false;
                    return found;
                }
                if (wholeWord && (IsWordCharacterBefore(text, rawStart) ||
                    IsWordCharacterAt(text, rawEnd)))
                {
                    // A rejected match resumes one folded position later, so a word match inside
                    // the same text can still be found.
                    index = match + 1;
                    continue;
                }
                found.Add(new QuerySearchRange(rawStart, rawEnd - rawStart));
                index = match + term.Length;
                while (index < folded.Length && Start(index) < rawEnd) index++;
            }
            return found;
        }

        /// <summary>
        /// Builds the folded string and, when the lists are given, records one map entry per output
        /// character. ASCII is copied as is. Results for single non-ASCII characters are cached in
        /// foldedCharacters, while surrogate pairs are folded each time.
        /// </summary>
        private string Fold(string text, List<int> starts, List<int> ends)
        {
            StringBuilder text2 = new StringBuilder(text.Length);
            int index = 0;
            while (index < text.Length)
            {
                char value = text[index];
                int sourceLength = char.IsHighSurrogate(value) && index + 1 < text.Length &&
                    char.IsLowSurrogate(text[index + 1]) ? 2 : 1;
                string folded = null;
                if (sourceLength == 2) folded = FoldCharacter(text.Substring(index, 2));
                else if (value >= 128 && !char.IsSurrogate(value) &&
                    !foldedCharacters.TryGetValue(value, out folded))
                    foldedCharacters[value] = folded = FoldCharacter(value.ToString());
                if (folded == null)
                {
                    text2.Append(text, index, sourceLength);
                    for (int offset = 0; offset < sourceLength; offset++)
                    {
                        starts?.Add(index);
                        ends?.Add(index + sourceLength);
                    }
                }
                else
                {
                    text2.Append(folded);
                    for (int offset = 0; offset < folded.Length; offset++)
                    {
                        starts?.Add(index);
                        ends?.Add(index + sourceLength);
                    }
                }
                index += sourceLength;
            }
            return text2.ToString();
        }

        /// <summary>
        /// Returns null when nothing changes. For example, "é" decomposes to "e" plus U+0301 and
        /// comes back as "e". Normalize throws ArgumentException on invalid text such as a lone
        /// surrogate, and that character is then kept unchanged.
        /// </summary>
        private static string FoldCharacter(string character)
        {
            string normalized;
            try { normalized = character.Normalize(NormalizationForm.FormD); }
            catch (ArgumentException) { return null; }
            StringBuilder stripped = new StringBuilder(normalized.Length);
            for (int index = 0; index < normalized.Length;)
            {
                int length = char.IsHighSurrogate(normalized[index]) && index + 1 <
                    normalized.Length ? 2 : 1;
                if (CharUnicodeInfo.GetUnicodeCategory(normalized, index) != UnicodeCategory.NonSpacingMark)
                    stripped.Append(normalized, index, length);
                index += length;
            }
            return stripped.Length == normalized.Length ? null :
                stripped.ToString().Normalize(NormalizationForm.FormC);
        }

        private static bool IsWordCharacterBefore(string text, int index)
        {
            if (index <= 0) return false;
            int target = index - 1;
            // Steps back over a full surrogate pair, so the whole code point before the index is
            // checked.
            if (char.IsLowSurrogate(text[target]) && target > 0 && char.IsHighSurrogate(text[target - 1])) target--;
            return IsWordCharacterAt(text, target);
        }

        private static bool IsWordCharacterAt(string text, int index)
        {
            if (index >= text.Length) return false;
            if (text[index] == '_') return true;
            UnicodeCategory category = CharUnicodeInfo.GetUnicodeCategory(text, index);
            // UnicodeCategory values up to OtherNumber cover letters, combining marks and numbers,
            // so these, plus underscore, count as word characters.
            return category <= UnicodeCategory.OtherNumber;
        }
    }
}
