/*
 * Describes one foldable span of source text by character offsets: an anchor span that stays
 * visible, then a hidden span from StartOffset up to but not including EndOffset. The constructor
 * rejects any layout other than 0 <= anchor start <= anchor end <= StartOffset < EndOffset with at
 * least one hidden line, so every instance holds that order. CoversOffset and CoversEdit test
 * positions and edits against the hidden span only, never the anchor.
 */
using System;

namespace ICSharpCode.AvalonEdit.Folding {
    public sealed class SqlFoldRange {
        public SqlFoldRange(
            string id,
            SqlFoldKind kind,
            int anchorOffset,
            int anchorEndOffset,
            int startOffset,
            int endOffset,
            int hiddenLineCount,
            string anchorText) {
            if (string.IsNullOrEmpty(id)) {
                throw new ArgumentException("A fold identity is required.", "id");
            }
            if (anchorOffset < 0) {
                throw new ArgumentOutOfRangeException("anchorOffset");
            }
            if (anchorEndOffset < anchorOffset) {
                throw new ArgumentOutOfRangeException("anchorEndOffset");
            }
            if (startOffset < anchorEndOffset) {
                throw new ArgumentOutOfRangeException("startOffset");
            }
            if (endOffset <= startOffset) {
                throw new ArgumentOutOfRangeException("endOffset");
            }
            if (hiddenLineCount < 1) {
                throw new ArgumentOutOfRangeException("hiddenLineCount");
            }
            Id = id;
            Kind = kind;
            AnchorOffset = anchorOffset;
            AnchorEndOffset = anchorEndOffset;
            StartOffset = startOffset;
            EndOffset = endOffset;
            HiddenLineCount = hiddenLineCount;
            // A null anchor text is stored as empty, so AnchorText is never null.
            AnchorText = anchorText ?? string.Empty;
        }

        public string Id { get; private set; }

        public SqlFoldKind Kind { get; private set; }

        public int AnchorOffset { get; private set; }

        public int AnchorEndOffset { get; private set; }

        public int StartOffset { get; private set; }

        public int EndOffset { get; private set; }

        public int HiddenLineCount { get; private set; }

        public string AnchorText { get; private set; }

        public bool CoversOffset(int sourceOffset) {
            return sourceOffset >= StartOffset && sourceOffset < EndOffset;
        }

        public bool CoversEdit(int offset, int removalLength, int insertionLength) {
            if (offset < 0) throw new ArgumentOutOfRangeException("offset");
            if (removalLength < 0) throw new ArgumentOutOfRangeException("removalLength");
            if (insertionLength < 0) throw new ArgumentOutOfRangeException("insertionLength");

            if (removalLength > 0) {
                // Computed as long so offset plus length cannot overflow int.
                var removalEnd = (long)offset + removalLength;
                // Half-open overlap test: for a fold spanning 10..20, removing 5 characters at 18
                // hits (18 < 20 and 23 > 10), while a removal starting at 20 does not.
                if (offset < EndOffset && removalEnd > StartOffset) {
                    return true;
                }
            }

            // A pure insertion counts when its offset lies in [StartOffset, EndOffset); for
            // 10..20, inserting at 10 counts but inserting at 20 does not.
            return insertionLength > 0 && offset >= StartOffset && offset < EndOffset;
        }
    }
}
