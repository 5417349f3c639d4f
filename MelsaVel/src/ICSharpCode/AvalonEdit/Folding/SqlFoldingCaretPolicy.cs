/*
 * Moves the caret across collapsed folds, so horizontal or line-end navigation skips hidden text
 * in one step. Both methods keep only ranges whose Id is in the collapsed set, compared ordinally.
 * Each then picks a range whose boundary sits exactly at the caret. When none matches, they return
 * false and leave the target at the caret.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ICSharpCode.AvalonEdit.Folding {
    public static class SqlFoldingCaretPolicy {
        public static bool TryGetHorizontalNavigationTarget(
            IEnumerable<SqlFoldRange> ranges,
            IEnumerable<string> collapsedIds,
            int caretOffset,
            int direction,
            out int targetOffset) {
            if (ranges == null) throw new ArgumentNullException("ranges");
            if (collapsedIds == null) throw new ArgumentNullException("collapsedIds");
            if (direction != -1 && direction != 1) {
                throw new ArgumentOutOfRangeException("direction");
            }

            var collapsed = new HashSet<string>(collapsedIds, StringComparer.Ordinal);
            var visible = ranges.Where(r => collapsed.Contains(r.Id));
            SqlFoldRange selected;
            // Moving right: among collapsed folds starting at the caret, the one with the farthest
            // end wins, so nested folds sharing that start are all skipped at once.
            if (direction > 0) {
                selected = visible
                    .Where(r => r.StartOffset == caretOffset)
                    .OrderByDescending(r => r.EndOffset)
                    .FirstOrDefault();
                targetOffset = selected == null ? caretOffset : selected.EndOffset;
            } else {
                selected = visible
                    .Where(r => r.EndOffset == caretOffset)
                    .OrderBy(r => r.StartOffset)
                    .FirstOrDefault();
                targetOffset = selected == null ? caretOffset : selected.StartOffset;
            }
            return selected != null;
        }

        public static bool TryGetLineEndNavigationTarget(
            IEnumerable<SqlFoldRange> ranges,
            IEnumerable<string> collapsedIds,
            int anchorLineEndOffset,
            out int targetOffset) {
            if (ranges == null) throw new ArgumentNullException("ranges");
            if (collapsedIds == null) throw new ArgumentNullException("collapsedIds");

            var collapsed = new HashSet<string>(collapsedIds, StringComparer.Ordinal);
            // A collapsed fold starting exactly at the line end is crossed to its farthest end,
            // placing the target after the hidden text.
            var selected = ranges
                .Where(r => collapsed.Contains(r.Id) && r.StartOffset == anchorLineEndOffset)
                .OrderByDescending(r => r.EndOffset)
                .FirstOrDefault();
            targetOffset = selected == null ? anchorLineEndOffset : selected.EndOffset;
            return selected != null;
        }
    }
}
