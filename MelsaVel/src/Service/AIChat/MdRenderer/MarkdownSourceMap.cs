/*
 * Maps each character of rendered display text back to the range of a Markdown source string it
 * came from, and recovers the Markdown for a source range. Each Map method walks part of the
 * source with a MapBuilder, which stores every display character with its half-open source range,
 * then freezes the result into a TextMap that converts offsets both ways. MapCodeInline,
 * MapCodeBlock and outside callers of AddSyntaxSpan record raw ranges around content in the shared
 * syntaxSpans list. GetMarkdown reads that list, so spans must be registered before text that
 * should include its delimiters is requested.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Markdig.Helpers;
using Markdig.Parsers.Inlines;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace MelsaVel.Source.Service.AIChat.MdRenderer
{
    internal sealed class MarkdownSourceMap
    {
        /// <summary>
        /// Holds a finished display string with one source range per display character, and
        /// converts display offsets to source offsets and back.
        /// </summary>
        public sealed class TextMap
        {
            /// <summary>
            /// starts[i] and ends[i] are the half-open source range of display character i; both
            /// arrays have exactly DisplayText.Length entries.
            /// </summary>
            private readonly int[] starts;
            private readonly int[] ends;
            /// <summary>
            /// Source position returned by both Source lookups when the display text is empty.
            /// </summary>
            private readonly int emptyPosition;

            public string DisplayText { get; }
            public int Length => DisplayText.Length;

            internal TextMap(string displayText, int[] starts, int[] ends, int emptyPosition)
            {
                DisplayText = displayText;
                this.starts = starts;
                this.ends = ends;
                this.emptyPosition = emptyPosition;
            }

            /// <summary>
            /// Offset Length, the caret after the last character, maps to the end of the last
            /// character's source instead of a start.
            /// </summary>
            public int SourceStart(int displayOffset)
            {
                ValidateOffset(displayOffset);
                if (Length == 0) return emptyPosition;
                return displayOffset == Length ? ends[Length - 1] : starts[displayOffset];
            }

            /// <summary>
            /// Offset 0 has no preceding character, so it maps to the start of the first
            /// character's source.
            /// </summary>
            public int SourceEnd(int displayOffset)
            {
                ValidateOffset(displayOffset);
                if (Length == 0) return emptyPosition;
                return displayOffset == 0 ? starts[0] : ends[displayOffset - 1];
            }

            /// <summary>
            /// Binary search that assumes starts and ends both ascend. Returns the first character
            /// whose source ends after sourceOffset, or, when end is true, the first whose source
            /// starts at or after it. For "a&amp;b" built from "a&amp;amp;b", starts are [0,1,6]
            /// and ends are [1,6,7]; offset 3 gives 1 without end and 2 with end, so a selection
            /// inside the entity covers the whole "&amp;".
            /// </summary>
            public int DisplayOffset(int sourceOffset, bool end)
            {
                int low = 0;
                int high = Length;
                while (low < high)
                {
                    int mid = low + ((high - low) / 2);
                    bool before = end ? starts[mid] < sourceOffset : ends[mid] <= sourceOffset;
                    if (before) low = mid + 1;
                    else high = mid;
                }
                return low;
            }

            /// <summary>
            /// Length itself is allowed, since it is the caret position after the last character.
            /// </summary>
            private void ValidateOffset(int offset)
            {
                if (offset < 0 || offset > Length)
                    throw new ArgumentOutOfRangeException(nameof(offset));
            }
        }

        /// <summary>
        /// RawStart..RawEnd is a whole construct including its delimiters; ContentStart..ContentEnd
        /// is the mapped text inside it.
        /// </summary>
        private readonly struct SyntaxSpan
        {
            public readonly int RawStart, RawEnd, ContentStart, ContentEnd;
            public SyntaxSpan(int rawStart, int rawEnd, int contentStart, int contentEnd)
            {
                RawStart = rawStart;
                RawEnd = rawEnd;
                ContentStart = contentStart;
                ContentEnd = contentEnd;
            }
        }

        /// <summary>
        /// Builds the display string and its per-character source ranges in step, so the two lists
        /// always stay the same length as Text.
        /// </summary>
        private sealed class MapBuilder
        {
            public readonly StringBuilder Text = new StringBuilder();
            private readonly List<int> starts = new List<int>();
            private readonly List<int> ends = new List<int>();

            /// <summary>
            /// Every character of text gets the same range start..end, which is how one source run
            /// maps to several display characters or several source characters map to one.
            /// </summary>
            public void Append(string text, int start, int end)
            {
                Text.Append(text);
                for (int i = 0; i < text.Length; i++)
                {
                    starts.Add(start);
                    ends.Add(end);
                }
            }

            /// <summary>
            /// Copies text[start..start+length) with one-to-one ranges, so text must be the
            /// Markdown source itself for the positions to be right.
            /// </summary>
            public void AppendLiteral(string text, int start, int length)
            {
                Text.Append(text, start, length);
                for (int i = 0; i < length; i++)
                {
                    starts.Add(start + i);
                    ends.Add(start + i + 1);
                }
            }

            public TextMap Build(int emptyPosition) => Build(emptyPosition, 0, Text.Length);

            /// <summary>
            /// Slices a window out of the built text and ranges, so MatchDisplay can keep only the
            /// part that equals the expected display text.
            /// </summary>
            public TextMap Build(int emptyPosition, int offset, int length)
            {
                return new TextMap(Text.ToString(offset, length),
                    starts.GetRange(offset, length).ToArray(),
                    ends.GetRange(offset, length).ToArray(),
                    emptyPosition);
            }
        }

        private readonly string markdown;
        private readonly List<SyntaxSpan> syntaxSpans = new List<SyntaxSpan>();

        public MarkdownSourceMap(string markdown)
        {
            this.markdown = markdown ?? throw new ArgumentNullException(nameof(markdown));
        }

        /// <summary>
        /// Maps inline text whose display may differ from the source through escapes, entities or
        /// line endings. If the rebuilt text does not contain displayText, the fallback maps the
        /// whole display to the whole range.
        /// </summary>
        public TextMap MapText(string displayText, int sourceStart, int sourceLength)
        {
            ValidateRange(sourceStart, sourceLength);
            if (displayText == null) throw new ArgumentNullException(nameof(displayText));

            var builder = new MapBuilder();
            int sourceEnd = sourceStart + sourceLength;
            // The identical case needs no parsing: each display character maps to its own source
            // character.
            if (string.Equals(displayText, markdown.Substring(sourceStart, sourceLength), StringComparison.Ordinal))
            {
                builder.AppendLiteral(markdown, sourceStart, sourceLength);
                return builder.Build(sourceStart);
            }

            // A rendered line break spanning source that holds a line break maps as one unit to
            // the full range, whatever else the range contains.
            if ((displayText == "\n" || displayText == "\r\n")
                && markdown.IndexOfAny(new[] { '\r', '\n' }, sourceStart, sourceLength) >= 0)
            {
                builder.Append(displayText, sourceStart, sourceEnd);
                return builder.Build(sourceStart);
            }

            for (int pos = sourceStart; pos < sourceEnd;)
            {
                // A backslash before ASCII punctuation renders as only the punctuation, so "\*" at
                // 10 gives "*" mapped to 10..12.
                if (markdown[pos] == '\\' && pos + 1 < sourceEnd && markdown[pos + 1].IsAsciiPunctuation())
                {
                    builder.Append(markdown[pos + 1].ToString(), pos, pos + 2);
                    pos += 2;
                    continue;
                }
                if (markdown[pos] == '&')
                {
                    // Markdig's StringSlice end is inclusive, hence sourceEnd - 1; the parser
                    // reports how many source characters the entity consumed.
                    var slice = new StringSlice(markdown, pos, sourceEnd - 1);
                    if (HtmlEntityParser.TryParse(ref slice, out string decoded, out int length))
                    {
                        builder.Append(decoded, pos, pos + length);
                        pos += length;
                        continue;
                    }
                }
                // CR and CRLF are both reduced to "\n", mapped to the one or two source
                // characters.
                if (markdown[pos] == '\r')
                {
                    int lineEnd = pos + 1 < sourceEnd && markdown[pos + 1] == '\n' ? pos + 2 : pos + 1;
                    builder.Append("\n", pos, lineEnd);
                    pos = lineEnd;
                    continue;
                }
                builder.AppendLiteral(markdown, pos++, 1);
            }

            return MatchDisplay(builder, displayText, sourceStart, sourceEnd);
        }

        /// <summary>
        /// Maps display text produced by rendering, not copied from source. The longest common tail
        /// is mapped one-to-one and the rest of the display maps as a block to the remaining
        /// source, so "• item" over "- item" at 0 maps "•" to 0..1 and " item" literally.
        /// </summary>
        public TextMap MapSynthetic(string displayText, int sourceStart, int sourceLength)
        {
            ValidateRange(sourceStart, sourceLength);
            if (displayText == null) throw new ArgumentNullException(nameof(displayText));

            int suffixLength = 0;
            while (suffixLength < displayText.Length
                && suffixLength < sourceLength
                && displayText[displayText.Length - suffixLength - 1] ==
                    markdown[sourceStart + sourceLength - suffixLength - 1])
            {
                suffixLength++;
            }

            var builder = new MapBuilder();
            builder.Append(displayText.Substring(0, displayText.Length - suffixLength),
                sourceStart, sourceStart + sourceLength - suffixLength);
            builder.AppendLiteral(markdown, sourceStart + sourceLength - suffixLength, suffixLength);
            return builder.Build(sourceStart);
        }

        /// <summary>
        /// Span.End is inclusive, so one is added. Content sits inside DelimiterCount backticks on
        /// each side; Min and Max keep the content range inside the raw range and non-negative in
        /// length.
        /// </summary>
        public TextMap MapCodeInline(CodeInline inline)
        {
            if (inline == null) throw new ArgumentNullException(nameof(inline));

            int rawStart = inline.Span.Start;
            int rawEnd = inline.Span.End + 1;
            ValidateRange(rawStart, rawEnd - rawStart);

            int contentStart = Math.Min(rawEnd, rawStart + inline.DelimiterCount);
            int contentEnd = Math.Max(contentStart, rawEnd - inline.DelimiterCount);
            var builder = new MapBuilder();

            for (int pos = contentStart; pos < contentEnd;)
            {
                if (markdown[pos] == '\r' || markdown[pos] == '\n')
                {
                    // A line break inside a code span becomes one space mapped to the break; a
                    // lone CR produces no character, since only breaks ending in LF append.
                    int lineEnd = pos + 1 < contentEnd && markdown[pos] == '\r' && markdown[pos + 1] == '\n'
                        ? pos + 2 : pos + 1;
                    if (markdown[lineEnd - 1] == '\n') builder.Append(" ", pos, lineEnd);
                    // Following lines carry blockquote markers and list indentation that are not
                    // part of the code text.
                    pos = SkipContinuationPrefix(inline, lineEnd, contentEnd);
                    continue;
                }
                builder.AppendLiteral(markdown, pos++, 1);
            }

            // inline.Content may be shorter than the scanned content, such as when a padding space
            // is stripped, so it is located within the rebuilt text. For "`` a ``" at 0, content
            // 2..5 is " a ", Content "a" is found at 1, and span (0,7,3,4) is recorded.
            var map = MatchDisplay(builder, inline.Content, contentStart, contentEnd);
            if (map.Length > 0)
                AddSyntaxSpan(rawStart, rawEnd, map.SourceStart(0), map.SourceEnd(map.Length));
            return map;
        }

        /// <summary>
        /// Maps each fenced code line to its source and each line separator to the source break,
        /// then records the fence as a syntax span around the mapped content.
        /// </summary>
        public TextMap MapCodeBlock(FencedCodeBlock block)
        {
            if (block == null) throw new ArgumentNullException(nameof(block));

            int rawStart = block.Span.Start;
            ValidateRange(rawStart, 0);
            // The raw range covers at least the whole opening fence line, capped at the source
            // length.
            int contentEnd = Math.Min(markdown.Length, Math.Max(block.Span.End + 1, FindLineEnd(rawStart)));
            ValidateRange(rawStart, contentEnd - rawStart);
            var builder = new MapBuilder();
            int firstContentStart = rawStart;

            for (int i = 0; i < block.Lines.Count; i++)
            {
                StringLine line = block.Lines.Lines[i];
                string lineText = line.Slice.ToString();
                int lineStart = Math.Max(0, Math.Min(markdown.Length, line.Position));
                int lineEnd = FindLineEnd(lineStart);
                // Without a closing fence the block's raw range is extended to cover each content
                // line and its newline.
                if (block.ClosingFencedCharCount == 0)
                    contentEnd = Math.Max(contentEnd, Math.Min(markdown.Length, lineEnd + NewLineExtensions.Length(line.NewLine)));

                // A slice over the source string itself gives its own positions, clamped into the
                // line so a short line cannot run past its end.
                if (ReferenceEquals(line.Slice.Text, markdown))
                {
                    int sourceStart = Math.Max(lineStart, Math.Min(lineEnd, line.Slice.Start));
                    builder.AppendLiteral(markdown, sourceStart, Math.Min(lineText.Length, lineEnd - sourceStart));
                    firstContentStart = sourceStart;
                }
                else
                {
                    // A slice over a different string, such as one with expanded tabs, is aligned
                    // by its common tail with the source line; the rest maps to the single source
                    // character just before that tail, or to an empty range when no character is
                    // left.
                    int suffixLength = 0;
                    while (suffixLength < lineText.Length
                        && lineEnd - suffixLength > lineStart
                        && lineText[lineText.Length - suffixLength - 1] ==
                            markdown[lineEnd - suffixLength - 1])
                    {
                        suffixLength++;
                    }
                    int sourceEnd = lineEnd - suffixLength;
                    int sourceStart = sourceEnd;
                    if (lineText.Length > suffixLength && sourceStart > lineStart)
                        sourceStart--;

                    builder.Append(lineText.Substring(0, lineText.Length - suffixLength), sourceStart, sourceEnd);
                    builder.AppendLiteral(markdown, sourceEnd, suffixLength);
                    firstContentStart = sourceStart;
                }

                // Separators go only between lines, so the text never ends with a newline; each
                // maps to the CR, LF or CRLF that follows the line.
                if (i + 1 < block.Lines.Count)
                {
                    int separatorEnd = lineEnd;
                    if (separatorEnd < markdown.Length && markdown[separatorEnd] == '\r') separatorEnd++;
                    if (separatorEnd < markdown.Length && markdown[separatorEnd] == '\n') separatorEnd++;
                    builder.Append("\n", lineEnd, separatorEnd);
                }
            }

            var map = builder.Build(firstContentStart);
            if (map.Length > 0)
                AddSyntaxSpan(rawStart, contentEnd, map.SourceStart(0), map.SourceEnd(map.Length));
            return map;
        }

        /// <summary>
        /// Public so other renderers can register constructs such as emphasis. Spans whose content
        /// is empty or not inside the raw range are dropped without error.
        /// </summary>
        public void AddSyntaxSpan(int rawStart, int rawEnd, int contentStart, int contentEnd)
        {
            rawEnd = Math.Min(markdown.Length, rawEnd);
            ValidateRange(rawStart, rawEnd - rawStart);
            if (contentStart < rawStart || contentEnd > rawEnd || contentStart >= contentEnd) return;
            syntaxSpans.Add(new SyntaxSpan(rawStart, rawEnd, contentStart, contentEnd));
        }

        /// <summary>
        /// Returns the source between two offsets given in either order, widened to include the
        /// delimiters of any registered construct whose content is fully selected.
        /// </summary>
        public string GetMarkdown(int sourceStart, int sourceEnd)
        {
            if (sourceStart > sourceEnd)
            {
                int tmp = sourceStart;
                sourceStart = sourceEnd;
                sourceEnd = tmp;
            }
            ValidateRange(sourceStart, sourceEnd - sourceStart);
            if (sourceStart == sourceEnd) return string.Empty;

            // Repeats until nothing grows, since one widening can enclose another span's content;
            // with spans (0,7,3,4) and (0,9,0,7), selecting 3..4 widens to 0..7 and then to 0..9.
            bool expanded;
            do
            {
                expanded = false;
                foreach (SyntaxSpan span in syntaxSpans)
                {
                    if (sourceStart > span.ContentStart || sourceEnd < span.ContentEnd) continue;
                    int newStart = Math.Min(sourceStart, span.RawStart);
                    int newEnd = Math.Max(sourceEnd, span.RawEnd);
                    expanded |= newStart != sourceStart || newEnd != sourceEnd;
                    sourceStart = newStart;
                    sourceEnd = newEnd;
                }
            }
            while (expanded);

            return markdown.Substring(sourceStart, sourceEnd - sourceStart);
        }

        /// <summary>
        /// Returns the first CR or LF at or after start, or the source length when the line is the
        /// last one.
        /// </summary>
        private int FindLineEnd(int start)
        {
            int pos = start;
            while (pos < markdown.Length && markdown[pos] != '\r' && markdown[pos] != '\n') pos++;
            return pos;
        }

        /// <summary>
        /// Walks from the inline up to its leaf block, then applies the prefix rule of each
        /// enclosing container from the outermost inward, as the prefixes appear on a continued
        /// line.
        /// </summary>
        private int SkipContinuationPrefix(CodeInline inline, int position, int limit)
        {
            ContainerInline container = inline.Parent;
            while (container != null && container.ParentBlock == null) container = container.Parent;

            var containers = new List<ContainerBlock>();
            for (ContainerBlock block = container?.ParentBlock?.Parent; block != null; block = block.Parent)
                containers.Add(block);

            for (int i = containers.Count - 1; i >= 0; i--)
            {
                if (containers[i] is QuoteBlock)
                {
                    int prefixEnd = position;
                    // A quote marker may follow up to three spaces and may be followed by one
                    // space or tab that is also consumed; a line without the marker is left
                    // unchanged.
                    while (prefixEnd < limit && prefixEnd - position < 3 && markdown[prefixEnd] == ' ')
                        prefixEnd++;
                    if (prefixEnd < limit && markdown[prefixEnd] == '>')
                    {
                        position = prefixEnd + 1;
                        if (position < limit && (markdown[position] == ' ' || markdown[position] == '\t'))
                            position++;
                    }
                    continue;
                }

                if (containers[i] is ListItemBlock item)
                {
                    // List continuation is indentation up to the item's ColumnWidth, with tabs
                    // advancing to the next multiple of four, so width 3 is passed by a single tab
                    // counted as 4.
                    int columns = 0;
                    for (; position < limit && columns < item.ColumnWidth; position++)
                    {
                        if (markdown[position] == ' ') columns++;
                        else if (markdown[position] == '\t') columns += 4 - (columns % 4);
                        else break;
                    }
                }
            }
            return position;
        }

        private static TextMap MatchDisplay(MapBuilder builder, string displayText, int sourceStart, int sourceEnd)
        {
            // The first ordinal match is used; a display string that appears more than once maps
            // to its earliest place in the rebuilt text.
            int offset = builder.Text.ToString().IndexOf(displayText, StringComparison.Ordinal);
            if (offset >= 0) return builder.Build(sourceStart, offset, displayText.Length);

            var fallback = new MapBuilder();
            fallback.Append(displayText, sourceStart, sourceEnd);
            return fallback.Build(sourceStart);
        }

        private void ValidateRange(int start, int length)
        {
            // Comparing against markdown.Length - length avoids computing start + length, which
            // could overflow.
            if (start < 0 || length < 0 || start > markdown.Length - length)
                throw new ArgumentOutOfRangeException(nameof(start));
        }
    }
}
