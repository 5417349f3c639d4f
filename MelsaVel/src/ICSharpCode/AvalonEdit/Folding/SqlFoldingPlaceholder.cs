/*
 * Builds the text shown in place of a collapsed fold: a single-line preview of the source prefix
 * plus a suffix giving the hidden-line count. CreatePreview flattens the prefix and formats the
 * count. WithoutTerminalLineDelimiters is a separate helper that strips trailing line breaks. Null
 * texts passed to the private constructor become empty strings.
 */
using System;
using System.Text;

namespace ICSharpCode.AvalonEdit.Folding {
    internal sealed class SqlFoldingPlaceholder {
        private SqlFoldingPlaceholder(
            string previewText,
            string suffixText) {
            PreviewText = previewText ?? string.Empty;
            SuffixText = suffixText ?? string.Empty;
        }

        internal string PreviewText { get; private set; }

        internal string SuffixText { get; private set; }

        internal static SqlFoldingPlaceholder CreatePreview(
            string sourcePrefix,
            int hiddenLineCount) {
            if (sourcePrefix == null) {
                throw new ArgumentNullException("sourcePrefix");
            }
            return new SqlFoldingPlaceholder(
                Flatten(sourcePrefix),
                FormatLineCount(hiddenLineCount));
        }

        /// <summary>
        /// A hidden line terminator is never admitted into placeholder UI.
        /// Surrounding horizontal whitespace is only display padding; internal
        /// separators are retained.
        /// </summary>
        private static string Flatten(string source) {
            if (source == null) throw new ArgumentNullException("source");

            var flattened = new StringBuilder(source.Length);
            var index = 0;
            // Using <= lets a final segment after the last break, or an empty input, be processed
            // once; the break below ends the loop. Each segment runs up to the next \r or \n.
            while (index <= source.Length) {
                var end = index;
                while (end < source.Length &&
                       source[end] != '\r' &&
                       source[end] != '\n') {
                    end++;
                }

                var contentStart = index;
                while (contentStart < end &&
                       (source[contentStart] == ' ' || source[contentStart] == '\t')) {
                    contentStart++;
                }
                var contentEnd = end;
                while (contentEnd > contentStart &&
                       (source[contentEnd - 1] == ' ' || source[contentEnd - 1] == '\t')) {
                    contentEnd--;
                }
                // Blank segments are dropped and the kept ones are joined by one space, so "
                // SELECT a,\r\n\t b \n\n" becomes "SELECT a, b".
                if (contentEnd > contentStart) {
                    if (flattened.Length > 0) {
                        flattened.Append(' ');
                    }
                    flattened.Append(source, contentStart, contentEnd - contentStart);
                }

                if (end >= source.Length) {
                    break;
                }
                index = end + 1;
                // Skip the \n of a \r\n pair so the pair ends just one segment.
                if (source[end] == '\r' &&
                    index < source.Length &&
                    source[index] == '\n') {
                    index++;
                }
            }
            return flattened.ToString();
        }

        /// <summary>
        /// Returns the input only when no terminal delimiter needs removal.
        /// </summary>
        internal static string WithoutTerminalLineDelimiters(string source) {
            if (source == null) throw new ArgumentNullException("source");

            var end = source.Length;
            // Any trailing run of \r and \n is removed, in any mix; a string made only of breaks
            // becomes empty.
            while (end > 0 && (source[end - 1] == '\r' || source[end - 1] == '\n')) {
                end--;
            }
            return end == source.Length ? source : source.Substring(0, end);
        }

        private static string FormatLineCount(int hiddenLineCount) {
            if (hiddenLineCount < 1) {
                throw new ArgumentOutOfRangeException("hiddenLineCount");
            }
            // A count of 1 takes the singular form; counts below 1 have already thrown.
            return hiddenLineCount == 1
                ? "⋯ 1 line"
                : "⋯ " + hiddenLineCount + " lines";
        }
    }
}
