/*
 * Decides how collapsed folds react to a text edit, and shrinks a fold's hidden part when an edit
 * lands inside it. Evaluate takes the collapsed folds the edit touches and sorts them into ones to
 * expand and ones to recompute, returning a SqlFoldingEditDecision. TrimHiddenTailToEditedLine
 * cuts a fold's hidden span back to the start of the edited line and counts the lines left with
 * CountLineBreaks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ICSharpCode.AvalonEdit.Folding {
    public static class SqlFoldingEditPolicy {
        public static SqlFoldingEditDecision Evaluate(
            IEnumerable<SqlFoldRange> ranges,
            IEnumerable<string> collapsedIds,
            int offset,
            int removalLength,
            int insertionLength) {
            if (ranges == null) throw new ArgumentNullException("ranges");
            if (collapsedIds == null) throw new ArgumentNullException("collapsedIds");
            if (offset < 0) throw new ArgumentOutOfRangeException("offset");
            if (removalLength < 0) throw new ArgumentOutOfRangeException("removalLength");
            if (insertionLength < 0) throw new ArgumentOutOfRangeException("insertionLength");

            var collapsed = new HashSet<string>(collapsedIds, StringComparer.Ordinal);
            var reveal = new List<string>();
            var recompute = new List<string>();

            // Folds are visited by start offset, outer before inner when starts match, so both id
            // lists keep that order.
            foreach (var fold in ranges
                .Where(r => collapsed.Contains(r.Id))
                .OrderBy(r => r.StartOffset)
                .ThenByDescending(r => r.EndOffset)) {
                if (!fold.CoversEdit(offset, removalLength, insertionLength)) {
                    continue;
                }
                var removalEnd = (long)offset + removalLength;
                // An edit strictly inside the hidden span that leaves its end in place marks the
                // fold for recomputing; an edit at StartOffset, or a removal reaching EndOffset,
                // reveals it. For a fold spanning 10..20: inserting at 15 recomputes, inserting at
                // 10 reveals, and removing 5 at 15 (ending at 20) reveals.
                var caretBoundaryInsertion =
                    offset > fold.StartOffset &&
                    offset < fold.EndOffset &&
                    (removalLength == 0 || removalEnd < fold.EndOffset);
                if (caretBoundaryInsertion) {
                    recompute.Add(fold.Id);
                } else {
                    reveal.Add(fold.Id);
                }
            }

            return new SqlFoldingEditDecision(reveal, recompute);
        }

        /// <summary>
        /// Returns null when the trimmed result would hide no complete line.
        /// </summary>
        public static SqlFoldRange TrimHiddenTailToEditedLine(SqlFoldRange range, string source, int editOffset) {
            if (range == null) throw new ArgumentNullException("range");
            if (source == null) throw new ArgumentNullException("source");
            if (range.EndOffset > source.Length) {
                throw new ArgumentException(
                    "The fold range lies outside the supplied source.",
                    "range");
            }
            if (!range.CoversOffset(editOffset)) {
                throw new ArgumentOutOfRangeException("editOffset");
            }

            // Walk back from the edit to just past the nearest line break, never before
            // StartOffset, so the edited line drops out of the hidden span.
            var trimmedEnd = editOffset;
            while (trimmedEnd > range.StartOffset &&
                   source[trimmedEnd - 1] != '\r' &&
                   source[trimmedEnd - 1] != '\n') {
                trimmedEnd--;
            }
            // One break is subtracted: text "\nA\nB\n" between StartOffset and trimmedEnd has 3
            // breaks and gives 2 hidden lines, while fewer than two breaks gives 0 and a null
            // result.
            var hiddenLines = Math.Max(0, CountLineBreaks(
                source,
                range.StartOffset,
                trimmedEnd) - 1);
            if (hiddenLines == 0 || trimmedEnd <= range.StartOffset) {
                return null;
            }
            return new SqlFoldRange(
                range.Id,
                range.Kind,
                range.AnchorOffset,
                range.AnchorEndOffset,
                range.StartOffset,
                trimmedEnd,
                hiddenLines,
                range.AnchorText);
        }

        /// <summary>
        /// A \r\n pair counts as one break, but only when both characters lie before end.
        /// </summary>
        private static int CountLineBreaks(string source, int start, int end) {
            var count = 0;
            for (var index = start; index < end; index++) {
                if (source[index] == '\r') {
                    count++;
                    if (index + 1 < end && source[index + 1] == '\n') {
                        index++;
                    }
                } else if (source[index] == '\n') {
                    count++;
                }
            }
            return count;
        }
    }
}
