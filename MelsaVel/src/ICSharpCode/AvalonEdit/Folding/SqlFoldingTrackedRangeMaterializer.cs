using System;

namespace ICSharpCode.AvalonEdit.Folding {
    /// <summary>
    /// A range that does not contain at least one hidden character is failed
    /// closed rather than synthesized as an empty collapse.
    /// </summary>
    public static class SqlFoldingTrackedRangeMaterializer {
        /// <summary>
        /// Rebuilds a range from tracked offsets after edits, keeping the template's identity, line
        /// count and anchor text.
        /// </summary>
        public static SqlFoldRange Create(
            SqlFoldRange template,
            int anchorOffset,
            int anchorEndOffset,
            int startOffset,
            int endOffset) {
            if (template == null) {
                throw new ArgumentNullException("template");
            }
            // An empty or negative span returns null instead of throwing from the SqlFoldRange
            // constructor.
            if (startOffset < 0 || endOffset <= startOffset) {
                return null;
            }
            // Clamps the anchor so it ends at or before the hidden start, keeping the
            // constructor's ordering rule.
            anchorEndOffset = Math.Max(0, Math.Min(anchorEndOffset, startOffset));
            anchorOffset = Math.Max(0, Math.Min(anchorOffset, anchorEndOffset));
            return new SqlFoldRange(
                template.Id,
                template.Kind,
                anchorOffset,
                anchorEndOffset,
                startOffset,
                endOffset,
                template.HiddenLineCount,
                template.AnchorText);
        }
    }
}
