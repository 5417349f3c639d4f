/*
 * Turns markdown text into rendering data: the text is parsed into tokens, and each token, in
 * order, yields style spans, hidden ranges, table ranges and raw/content markup pairs. After
 * construction the hidden ranges and both span lists are sorted by start, and running maximum-end
 * arrays are built so that range queries can binary search even though span ends are not sorted.
 * SpansIn, LinkAt and CodeBlocksIn read this state without changing it, except that SpansIn fills
 * the per-token code highlight cache on first use. CopyText uses the hidden ranges and markup
 * pairs to widen or trim a selection before copying raw text.
 */
using System;
using System.Collections.Generic;

namespace MelsaVel.Source.Service.AIChat.Markdown
{
    internal sealed class MarkdownRenderModel
    {
        /// <summary>
        /// Brush key strings that are attached to style spans.
        /// </summary>
        internal const  string TextBrush              = "CommonTextBrush";
        internal const  string SecondaryTextBrush     = "SecondaryTextBrush";
        internal const  string LinkBrush              = "LegacyInputFocusAccentBrush";
        internal const  string InlineCodeBrush        = "LegacyWarningAccentBrush";
        internal const  string CodeTextBrush          = "SQLOtherColorBrush";
        internal const  string CodeBlockBackgroundBrush = "WindowBackgroundBrush";
        internal const  string BorderBrush            = "ControlBorderColorBrush";
        internal const  string SeparatorBrush         = "AppSeparatorBrush";
        public  string                  Text           { get; }
        public  IReadOnlyList<MDToken>  Tokens         { get; }
        private readonly List<MarkdownHiddenRange>  hidden         = new();
        private readonly List<MarkdownStyleSpan>    lineSpans      = new();
        /// <summary>
        /// Entry i is the largest End among lineSpans[0..i], so the list never decreases; for ends
        /// 10, 4, 8 it holds 10, 10, 10, which lets SpansIn binary search for the first span that
        /// could reach past a start.
        /// </summary>
        private readonly List<int>                  lineSpanMaxEnd = new();
        private readonly List<MarkdownStyleSpan>    blockSpans     = new();
        private readonly List<int>                  blockSpanMaxEnd = new();
        /// <summary>
        /// Highlight spans per code-block token index, with offsets relative to that token's Range
        /// start; filled lazily by CodeHighlight.
        /// </summary>
        private readonly Dictionary<int, IReadOnlyList<MarkdownStyleSpan>> codeHighlights = new();
        private readonly List<(int Start, int End, int TokenIndex)> tables = new();
        /// <summary>
        /// Maps highlighter color keys to brush keys; ranges whose key is missing here are dropped
        /// in CodeHighlight.
        /// </summary>
        private static    readonly Dictionary<string, string> CodeBrushes = new(StringComparer.Ordinal)
        {
            ["codeText"]        = CodeTextBrush,
            ["codeComment"]     = "SQLCommentColorBrush",
            ["codeKeyword"]     = "SQLKeywordColorBrush",
            ["codeString"]      = "SQLSingleQuoteColorBrush",
            ["codeDoubleQuote"] = "SQLDoubleQuoteColorBrush",
            ["codeBacktickQuote"] = "SQLBacktickQuoteColorBrush",
            ["codeBracketQuote"] = "SQLBracketQuoteColorBrush",
            ["codeNumber"]      = "SQLNumberColorBrush",
            ["codeType"]        = "SQLKeywordColorBrush",
            ["codeFunction"]    = "SQLFunctionColorBrush",
            ["codeProperty"]    = "SQLIdentifierColorBrush",
        };
        private static    readonly MarkdownSyntaxHighlighter Highlighter = new();
        /// <summary>
        /// A styled range containing either character goes to blockSpans, otherwise to lineSpans.
        /// </summary>
        private static    readonly char[] LineBreaks = { '\n', '\r' };
        private readonly bool postgreSql;

        public MarkdownRenderModel(string text, bool postgreSql = false)
            : this(text, MDMarkdownParser.ParseAll(text), postgreSql) { }

        private MarkdownRenderModel(string text, IReadOnlyList<MDToken> tokens, bool postgreSql)
        {
            Text   = text;
            Tokens = tokens;
            this.postgreSql = postgreSql;
            // The token's list position becomes the TokenIndex carried by every span and hidden
            // range it produces.
            for (var i = 0; i < tokens.Count; i++) Add(i, tokens[i]);
            hidden.Sort((a, b) => a.Start.CompareTo(b.Start));
            // List.Sort is not stable, so ties on Start are broken by token index to keep earlier
            // tokens first.
            lineSpans.Sort((a, b) => a.Start == b.Start
                ? a.TokenIndex.CompareTo(b.TokenIndex)
                : a.Start.CompareTo(b.Start));
            blockSpans.Sort((a, b) => a.Start == b.Start
                ? a.TokenIndex.CompareTo(b.TokenIndex)
                : a.Start.CompareTo(b.Start));
            // Prefix maximums of End, built after sorting so they line up with the sorted span
            // lists.
            var maxEnd = 0;
            foreach (var span in lineSpans)
                lineSpanMaxEnd.Add(maxEnd = Math.Max(maxEnd, span.End));
            maxEnd = 0;
            foreach (var span in blockSpans)
                blockSpanMaxEnd.Add(maxEnd = Math.Max(maxEnd, span.End));
        }

        /// <summary>
        /// Built through the private constructor with an empty token list, so no parsing happens.
        /// </summary>
        public static MarkdownRenderModel Empty { get; }
            = new("", new List<MDToken>(), false);
        public IReadOnlyList<MarkdownHiddenRange> HiddenRanges => hidden;
        public IReadOnlyList<(int Start, int End, int TokenIndex)> Tables => tables;

        private void Add(int index, MDToken token)
        {
            // Tokens with a negative content length produce nothing.
            if (token.ContentRange.Length < 0) return;
            var outer = Clamp(token.Range);
            switch (token.Kind)
            {
                case MDTokenKind.H:
                    // Params[0] length is the heading level; the size delta is 12 - 2 × level, so
                    // level 1 gives 10, level 3 gives 6, and level 6 or deeper gives 0.
                    var level = token.Params[0].Length;
                    Style(Clamp(token.ContentRange), index, MarkdownStyleFlags.Regular,
                        Math.Max(0, 12 - level * 2), TextBrush);
                    HideAround(outer, Clamp(token.ContentRange), index);
                    break;
                case MDTokenKind.Link:
                    var link = token.Params[1];
                    // A link with an empty target is neither styled nor has its markup hidden.
                    if (link.Length == 0) break;
                    Style(outer, index, MarkdownStyleFlags.Regular | MarkdownStyleFlags.Underline,
                        double.NaN, LinkBrush, link);
                    HideAround(outer, Clamp(token.ContentRange), index);
                    break;
                case MDTokenKind.Image:
                    var image = token.Params.Count > 1 ? token.Params[1] : "";
                    if (image.Length == 0) break;
                    var content = Clamp(token.ContentRange);
                    Style(outer, index, MarkdownStyleFlags.Regular | MarkdownStyleFlags.Underline,
                        double.NaN, LinkBrush, image);
                    // With empty content and exactly two params, the range from content.Max + 2 to
                    // outer.Max - 1 is kept visible: for outer 0..20 and empty content at 2, 0..4
                    // and 19..20 are hidden.
                    if (content.Length > 0) HideAround(outer, content, index);
                    else if (token.Params.Count == 2 && content.Max + 2 < outer.Max - 1)
                        HideAround(outer, new(content.Max + 2, outer.Max - 1 - (content.Max + 2)), index);
                    break;
                case MDTokenKind.AutoLink:
                    Style(outer, index, MarkdownStyleFlags.Regular | MarkdownStyleFlags.Underline,
                        double.NaN, LinkBrush, token.Params[1]);
                    // Angle-form autolinks hide only the first and last character, and only when
                    // at least one character stays between them.
                    if (token.Params.Count > 2 && token.Params[2] == "angle" && outer.Length > 2)
                        HideAround(outer, new(outer.Location + 1, outer.Length - 2), index);
                    break;
                case MDTokenKind.ReferenceDefinition:
                case MDTokenKind.Footnote:
                case MDTokenKind.Html:
                case MDTokenKind.Blockquote:
                case MDTokenKind.List:
                    // These kinds are only recolored; nothing is hidden.
                    Style(outer, index, MarkdownStyleFlags.None, double.NaN, SecondaryTextBrush);
                    break;
                case MDTokenKind.SubscriptText:
                case MDTokenKind.SuperscriptText:
                    var tag = Clamp(token.ContentRange);
                    // Only a flag is set and no brush is given; the markup around the content is
                    // hidden only when there are more than three params.
                    Style(tag, index, token.Kind == MDTokenKind.SuperscriptText
                        ? MarkdownStyleFlags.Superscript : MarkdownStyleFlags.Subscript,
                        double.NaN, null);
                    if (token.Params.Count > 3) HideAround(outer, tag, index);
                    break;
                case MDTokenKind.Checkbox:
                    // The box counts as done when Params[0] contains x in either case; the whole
                    // rest of the line is colored and the box text itself is hidden.
                    var done = token.Params.Count > 0 &&
                        token.Params[0].IndexOf("x", StringComparison.OrdinalIgnoreCase) >= 0;
                    var lineEnd = LineEnd(outer.Location);
                    Style(new(outer.Location, lineEnd - outer.Location),
                        index, MarkdownStyleFlags.Regular, double.NaN,
                        done ? SecondaryTextBrush : TextBrush);
                    Hide(outer.Location, outer.Max, index, MarkdownHiddenKind.Checkbox);
                    break;
                case MDTokenKind.BoldItalic:
                    Style(outer, index, MarkdownStyleFlags.Bold | MarkdownStyleFlags.Italic,
                        double.NaN, null);
                    Delimiters(outer, 3, index);
                    break;
                case MDTokenKind.Bold:
                    Style(outer, index, MarkdownStyleFlags.Bold, double.NaN, null);
                    Delimiters(outer, 2, index);
                    break;
                case MDTokenKind.Italic:
                    Style(outer, index, MarkdownStyleFlags.Italic, double.NaN, null);
                    Delimiters(outer, 1, index);
                    break;
                case MDTokenKind.StrikeThrough:
                    Style(outer, index, MarkdownStyleFlags.Strike, double.NaN, null);
                    // The delimiter width is the gap between the token start and its content
                    // start.
                    var delimiter = token.ContentRange.Location - outer.Location;
                    if (delimiter > 0) Delimiters(outer, delimiter, index);
                    break;
                case MDTokenKind.Separator:
                    Hide(outer.Location, outer.Max, index, MarkdownHiddenKind.Separator);
                    break;
                case MDTokenKind.Entity:
                    Hide(outer.Location, outer.Max, index, MarkdownHiddenKind.Entity);
                    break;
                case MDTokenKind.Escape:
                    HideAround(outer, Clamp(token.ContentRange), index);
                    break;
                case MDTokenKind.CodeInline:
                    Style(outer, index, MarkdownStyleFlags.Mono | MarkdownStyleFlags.Regular,
                        double.NaN, InlineCodeBrush);
                    // The delimiter width is the length of Params[1] when present, otherwise one
                    // character.
                    Delimiters(outer, token.Params.Count > 1 ? token.Params[1].Length : 1, index);
                    break;
                case MDTokenKind.CodeBlock:
                    Style(outer, index, MarkdownStyleFlags.Mono | MarkdownStyleFlags.Regular,
                        double.NaN, CodeTextBrush);
                    // A block whose Params[0] is blank keeps the mono style but hides no fences
                    // and records no markup; CodeBlocksIn also skips it.
                    if (token.Params[0].Trim().Length == 0) break;
                    // Missing params fall back: opening fence to three backticks, info to
                    // Params[1], closing fence to the opening fence.
                    var open = token.Params.Count > 2 ? token.Params[2] : "```";
                    var info = token.Params.Count > 3 ? token.Params[3] : token.Params[1];
                    var close = token.Params.Count > 4 ? token.Params[4] : open;
                    // For outer 0..30 with a three-character fence and info "sql", bodyStart is 6;
                    // the result is capped at outer.Max so it cannot pass the token end.
                    var bodyStart = Math.Min(outer.Max, outer.Location + open.Length + info.Length);
                    var bodyEnd = outer.Max;
                    Hide(outer.Location, bodyStart, index, MarkdownHiddenKind.Collapse);
                    // The closing fence is hidden only for a completed token long enough to hold
                    // it; then bodyEnd becomes 27 in the example above.
                    if (token.Completed && outer.Length >= close.Length)
                    {
                        bodyEnd = outer.Max - close.Length;
                        Hide(bodyEnd, outer.Max, index, MarkdownHiddenKind.Collapse);
                    }
                    // Records the fences as markup so CopyText brings them back when the whole
                    // body is selected.
                    Markup(outer.Location, outer.Max, bodyStart, bodyEnd);
                    break;
                case MDTokenKind.Table:
                    if (outer.Length > 0) tables.Add((outer.Location, outer.Max, index));
                    break;
            }
        }

        private void Delimiters(MDRange range, int length, int index)
        {
            // The range must be longer than both delimiters so that some content stays: "**a**"
            // with width 2 hides 0..2 and 3..5, leaving 2..3.
            if (length <= 0 || range.Length <= length * 2) return;
            HideAround(range, new(range.Location + length, range.Length - length * 2), index);
        }

        private void HideAround(MDRange range, MDRange content, int index)
        {
            // Hides the prefix and suffix around content, then records the pair so CopyText can
            // restore the prefix and suffix.
            Hide(range.Location, content.Location, index, MarkdownHiddenKind.Collapse);
            Hide(content.Max, range.Max, index, MarkdownHiddenKind.Collapse);
            Markup(range.Location, range.Max, content.Location, content.Max);
        }

        private void Hide(int start, int end, int index,
            MarkdownHiddenKind kind = MarkdownHiddenKind.Collapse)
        {
            // Both ends are clamped to the text and the end never precedes the start; empty
            // results are not stored.
            start = Math.Max(0, Math.Min(start, Text.Length));
            end   = Math.Max(start, Math.Min(end, Text.Length));
            if (end > start) hidden.Add(new(start, end, index, kind));
        }

        private readonly List<(int RawStart, int RawEnd, int ContentStart, int ContentEnd)> markup = new();

        private void Markup(int rawStart, int rawEnd, int contentStart, int contentEnd)
        {
            // Pairs with empty content, or content covering the whole raw range, hide nothing and
            // are not kept.
            if (contentEnd <= contentStart ||
                (contentStart <= rawStart && contentEnd >= rawEnd))
                return;
            markup.Add((rawStart, rawEnd, contentStart, contentEnd));
        }

        private void Style(MDRange range, int index, MarkdownStyleFlags flags,
            double sizeDelta, string? brushKey, string? link = null)
        {
            // Empty ranges are dropped. Only '\n' and '\r' decide the target list, although
            // LineEnd stops on more line terminators.
            if (range.Length <= 0) return;
            var span = new MarkdownStyleSpan(range.Location, range.Max, index, flags, sizeDelta, brushKey, link);
            if (Text.IndexOfAny(LineBreaks, range.Location, range.Length) >= 0) blockSpans.Add(span);
            else lineSpans.Add(span);
        }

        private MDRange Clamp(MDRange range)
        {
            var location = Math.Max(0, Math.Min(range.Location, Text.Length));
            // Keeps the location inside the text and returns a non-negative length that ends no
            // later than the text end.
            return new(location, Math.Max(location, Math.Min(range.Max, Text.Length)) - location);
        }

        private int LineEnd(int location)
        {
            var index = Math.Max(0, Math.Min(location, Text.Length));
            // Scans forward to the next line terminator, or to the text end if there is none.
            while (index < Text.Length &&
                Text[index] is not ('\n' or '\r' or '\u0085' or '\u2028' or '\u2029')) index++;
            return index;
        }

        /// <summary>
        /// Binary search over the start-sorted hidden list for the first entry whose End is past
        /// offset; returns hidden.Count when no entry qualifies.
        /// </summary>
        public int FirstHiddenIndex(int offset)
        {
            var lower = 0;
            var upper = hidden.Count;
            while (lower < upper)
            {
                var middle = (lower + upper) / 2;
                if (hidden[middle].End <= offset) lower = middle + 1;
                else upper = middle;
            }
            return lower;
        }

        /// <summary>
        /// Clears result, then collects block spans and line spans that overlap start..end; each
        /// list is searched on its prefix-max array, and the scan stops at the first span starting
        /// at or after end.
        /// </summary>
        public void SpansIn(int start, int end, List<MarkdownStyleSpan> result)
        {
            result.Clear();
            var lower = 0;
            var upper = blockSpans.Count;
            while (lower < upper)
            {
                var middle = (lower + upper) / 2;
                if (blockSpanMaxEnd[middle] <= start) lower = middle + 1;
                else upper = middle;
            }
            for (var i = lower; i < blockSpans.Count && blockSpans[i].Start < end; i++)
            {
                // The prefix maximum can point at spans that end earlier, so each span is still
                // tested individually.
                if (blockSpans[i].End <= start) continue;
                result.Add(blockSpans[i]);
                // Code-block spans also bring their cached highlight spans, shifted from
                // token-relative offsets to text offsets and filtered to the same window.
                if (Tokens[blockSpans[i].TokenIndex].Kind != MDTokenKind.CodeBlock) continue;
                var tokenStart = Tokens[blockSpans[i].TokenIndex].Range.Location;
                foreach (var span in CodeHighlight(blockSpans[i].TokenIndex))
                    if (span.End + tokenStart > start && span.Start + tokenStart < end)
                        result.Add(span with
                        {
                            Start = span.Start + tokenStart,
                            End = span.End + tokenStart,
                        });
            }
            lower = 0;
            upper = lineSpans.Count;
            while (lower < upper)
            {
                var middle = (lower + upper) / 2;
                if (lineSpanMaxEnd[middle] <= start) lower = middle + 1;
                else upper = middle;
            }
            for (var i = lower; i < lineSpans.Count && lineSpans[i].Start < end; i++)
                if (lineSpans[i].End > start) result.Add(lineSpans[i]);
            // The final order is by token index and, within a token, by start, so a code block's
            // highlights stay grouped with their block span.
            result.Sort((a, b) => a.TokenIndex == b.TokenIndex
                ? a.Start.CompareTo(b.Start)
                : a.TokenIndex.CompareTo(b.TokenIndex));
        }

        /// <summary>
        /// Asks SpansIn for a one-character window and walks the result from the end, so the
        /// matching link span with the highest token index wins.
        /// </summary>
        public string? LinkAt(int offset)
        {
            var spans = new List<MarkdownStyleSpan>();
            SpansIn(offset, offset + 1, spans);
            for (var i = spans.Count - 1; i >= 0; i--)
                if (spans[i].Link is { } link && offset >= spans[i].Start &&
                    offset < spans[i].End) return link;
            return null;
        }

        /// <summary>
        /// Walks the sorted block spans until one starts at or after end; only code blocks with
        /// non-blank Params[0] are reported, and a code block whose range has no line break sits in
        /// lineSpans and is never reported.
        /// </summary>
        public IEnumerable<(int Start, int End, int TokenIndex)> CodeBlocksIn(int start, int end)
        {
            foreach (var span in blockSpans)
            {
                if (span.Start >= end) break;
                if (span.End <= start) continue;
                var token = Tokens[span.TokenIndex];
                if (token.Kind == MDTokenKind.CodeBlock && token.Params[0].Trim().Length > 0)
                    yield return (span.Start, span.End, span.TokenIndex);
            }
        }

        /// <summary>
        /// Returns cached spans when present; otherwise highlights Params[0] using Params[1] and
        /// the PostgreSQL flag, and stores the result.
        /// </summary>
        private IReadOnlyList<MarkdownStyleSpan> CodeHighlight(int tokenIndex)
        {
            if (codeHighlights.TryGetValue(tokenIndex, out var cached)) return cached;
            var token = Tokens[tokenIndex];
            var spans = new List<MarkdownStyleSpan>();
            // Highlighter offsets are relative to the content, so they are shifted by the
            // content's distance from the token start.
            var start = token.ContentRange.Location - token.Range.Location;
            foreach (var range in Highlighter.Highlight(
                token.Params[0], token.Params[1], postgreSql))
            {
                var location = start + range.Location;
                // Ranges that would run past the text end, or whose color key has no brush, are
                // skipped.
                if (token.Range.Location + location + range.Length > Text.Length ||
                    !CodeBrushes.TryGetValue(range.ColorKey, out var brush)) continue;
                spans.Add(new(location, location + range.Length, tokenIndex,
                    MarkdownStyleFlags.None, double.NaN, brush, null));
            }
            codeHighlights[tokenIndex] = spans;
            return spans;
        }

        /// <summary>
        /// Copies raw text for a selection after trimming separators at its edges and widening it
        /// over markup whose content it fully covers.
        /// </summary>
        public string CopyText(int start, int end)
        {
            start = Math.Max(0, Math.Min(start, Text.Length));
            end   = Math.Max(start, Math.Min(end, Text.Length));
            bool changed;
            // Separator ranges lying exactly at the selection start or end are peeled off; the
            // loop repeats because peeling one can expose another.
            do
            {
                changed = false;
                for (var i = FirstHiddenIndex(start);
                    i < hidden.Count && hidden[i].Start <= start; i++)
                    if (hidden[i].Kind == MarkdownHiddenKind.Separator && hidden[i].Start == start && hidden[i].End <= end)
                    { start = hidden[i].End; changed = true; }
                for (var i = FirstHiddenIndex(Math.Max(0, end - 1));
                    i < hidden.Count && hidden[i].Start < end; i++)
                    if (hidden[i].Kind == MarkdownHiddenKind.Separator && hidden[i].End == end && hidden[i].Start >= start)
                    { end = hidden[i].Start; changed = true; }
            } while (changed && end > start);
            // A selection made up only of separators copies as an empty string.
            if (end <= start) return "";
            // Any markup whose content is fully selected widens the selection to its raw range,
            // repeated until stable because widening can fully cover more content: with raw 0..8
            // and content 2..6 in "**bold**", selecting 2..6 copies "**bold**".
            do
            {
                changed = false;
                foreach (var item in markup)
                    if (start <= item.ContentStart && end >= item.ContentEnd)
                    {
                        if (item.RawStart < start) { start = item.RawStart; changed = true; }
                        if (item.RawEnd > end) { end = item.RawEnd; changed = true; }
                    }
            } while (changed);
            return Text.Substring(start, end - start);
        }
    }
}
