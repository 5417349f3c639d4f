// Stands in for AvalonEdit's TextUtilities and CaretPositioningMode: where a caret may stand.
using System;
using System.Globalization;
using System.Windows.Documents;

namespace ICSharpCode.AvalonEdit.Document
{
    public enum CaretPositioningMode
    {
        /// <summary>Every character boundary that does not split a surrogate pair, a combining sequence or a \r\n.</summary>
        Normal
    }

    public static class TextUtilities
    {
        /// <summary>
        /// The next caret position from <paramref name="offset"/> in <paramref name="direction"/>, or -1 when
        /// there is none (before the start or past the end).
        /// </summary>
        public static int GetNextCaretPosition(ITextSource textSource, int offset, LogicalDirection direction, CaretPositioningMode mode)
        {
            if (textSource == null) throw new ArgumentNullException("textSource");
            int length = textSource.TextLength;
            int step = direction == LogicalDirection.Backward ? -1 : 1;
            int next = offset + step;
            if (offset < 0 && step > 0) next = 0;
            if (offset > length && step < 0) next = length;
            while (next >= 0 && next <= length) {
                if (IsCaretStop(textSource, next, length))
                    return next;
                next += step;
            }
            return -1;
        }

        private static bool IsCaretStop(ITextSource textSource, int offset, int length)
        {
            if (offset == 0 || offset == length) return true;
            char before = textSource.GetCharAt(offset - 1), after = textSource.GetCharAt(offset);
            if (char.IsHighSurrogate(before) && char.IsLowSurrogate(after)) return false;
            if (before == '\r' && after == '\n') return false;
            UnicodeCategory category = char.GetUnicodeCategory(after);
            return category != UnicodeCategory.NonSpacingMark && category != UnicodeCategory.EnclosingMark && category != UnicodeCategory.SpacingCombiningMark;
        }
    }
}
