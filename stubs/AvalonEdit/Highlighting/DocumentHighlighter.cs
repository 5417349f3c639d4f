// Stands in for AvalonEdit's DocumentHighlighter, HighlightedLine, HighlightedSection and HighlightingColorizer:
// applies a definition's rule sets to the lines of a document, carrying open multi-line spans from line to
// line; the colorizer gives the text view's lines the sections' colours, weights and styles.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.Highlighting
{
    public sealed class HighlightedSection
    {
        public int Offset { get; set; }
        public int Length { get; set; }
        public HighlightingColor Color { get; set; }
    }

    public sealed class HighlightedLine
    {
        internal HighlightedLine(DocumentLine line)
        {
            DocumentLine = line;
        }

        public DocumentLine DocumentLine { get; }
        public IList<HighlightedSection> Sections { get; } = new List<HighlightedSection>();
    }

    public class DocumentHighlighter : IDisposable
    {
        private readonly TextDocument document;
        private readonly IHighlightingDefinition definition;
        // spans open at the start of each line (index = line number - 1, outermost first), as far as lines were highlighted
        private readonly List<HighlightingSpan[]> openSpansAtLineStart = new List<HighlightingSpan[]>();
        private bool disposed;

        public DocumentHighlighter(TextDocument document, IHighlightingDefinition definition)
        {
            this.document = document ?? throw new ArgumentNullException("document");
            this.definition = definition ?? throw new ArgumentNullException("definition");
            document.Changed += DocumentChanged;
            openSpansAtLineStart.Add(new HighlightingSpan[0]);
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            document.Changed -= DocumentChanged;
        }

        /// <summary>
        /// The library's DocumentHighlighter also raises HighlightingStateChanged when the spans
        /// open at the end of a line change, so that a view can redraw the lines below. This stub
        /// only drops the cached states. Nothing here tells a text view that lines below an edit
        /// need colouring again.
        /// </summary>
        private void DocumentChanged(object sender, DocumentChangeEventArgs e)
        {
            // states from the changed line on must be worked out again
            int line = document.GetLineByOffset(Math.Min(e.Offset, document.TextLength)).LineNumber;
            if (openSpansAtLineStart.Count > line)
                openSpansAtLineStart.RemoveRange(line, openSpansAtLineStart.Count - line);
        }

        public HighlightedLine HighlightLine(int lineNumber)
        {
            if (disposed) throw new ObjectDisposedException("DocumentHighlighter");
            DocumentLine target = document.GetLineByNumber(lineNumber);
            while (openSpansAtLineStart.Count < lineNumber) {
                int number = openSpansAtLineStart.Count;
                var stack = new Stack<HighlightingSpan>(openSpansAtLineStart[number - 1]);
                Highlight(document.GetLineByNumber(number), stack, null);
                HighlightingSpan[] bottomFirst = stack.ToArray();
                Array.Reverse(bottomFirst);
                openSpansAtLineStart.Add(bottomFirst);
            }
            var result = new HighlightedLine(target);
            Highlight(target, new Stack<HighlightingSpan>(openSpansAtLineStart[lineNumber - 1]), result);
            return result;
        }

        // runs the rules over one line; the stack holds the open spans (innermost on top) and is left
        // as it stands at the line's end
        private void Highlight(DocumentLine line, Stack<HighlightingSpan> stack, HighlightedLine result)
        {
            string text = document.GetText(line.Offset, line.Length);
            var spanStarts = new Stack<int>();
            foreach (HighlightingSpan unused in stack) spanStarts.Push(0);
            int pos = 0;
            while (pos <= text.Length) {
                HighlightingSpan current = stack.Count > 0 ? stack.Peek() : null;
                HighlightingRuleSet ruleSet = current != null ? current.RuleSet : definition.MainRuleSet;
                Match best = null;
                HighlightingSpan bestSpan = null;
                HighlightingRule bestRule = null;
                bool bestIsEnd = false;
                if (current != null && current.EndExpression != null) {
                    Match end = current.EndExpression.Match(text, pos);
                    if (end.Success) { best = end; bestIsEnd = true; }
                }
                if (ruleSet != null) {
                    foreach (HighlightingSpan span in ruleSet.Spans) {
                        Match m = span.StartExpression.Match(text, pos);
                        if (m.Success && (best == null || m.Index < best.Index)) { best = m; bestSpan = span; bestRule = null; bestIsEnd = false; }
                    }
                    foreach (HighlightingRule rule in ruleSet.Rules) {
                        Match m = rule.Regex.Match(text, pos);
                        if (m.Success && m.Length > 0 && (best == null || m.Index < best.Index)) { best = m; bestRule = rule; bestSpan = null; bestIsEnd = false; }
                    }
                }
                if (best == null) break;
                int next = best.Index + best.Length;
                if (bestIsEnd) {
                    stack.Pop();
                    Add(result, line, spanStarts.Pop(), next, current.SpanColor);
                } else if (bestSpan != null) {
                    stack.Push(bestSpan);
                    spanStarts.Push(best.Index);
                } else {
                    Add(result, line, best.Index, next, bestRule.Color);
                }
                // an empty match must still move on
                pos = best.Length == 0 ? next + 1 : next;
            }
            // open spans run to the line's end; single-line ones close there
            var stillOpen = new List<HighlightingSpan>();
            while (stack.Count > 0) {
                HighlightingSpan span = stack.Pop();
                Add(result, line, spanStarts.Pop(), text.Length, span.SpanColor);
                if (span.Multiline) stillOpen.Add(span);
            }
            for (int i = stillOpen.Count - 1; i >= 0; i--)
                stack.Push(stillOpen[i]);
        }

        private static void Add(HighlightedLine result, DocumentLine line, int start, int end, HighlightingColor color)
        {
            if (result == null || color == null || end <= start) return;
            result.Sections.Add(new HighlightedSection { Offset = line.Offset + start, Length = end - start, Color = color });
        }
    }

    /// <summary>Colours a text view's lines with a highlighting definition (one highlighter for the document shown).</summary>
    internal sealed class HighlightingColorizer : DocumentColorizingTransformer, IDisposable
    {
        private readonly IHighlightingDefinition definition;
        private DocumentHighlighter highlighter;
        private TextDocument highlightedDocument;

        internal HighlightingColorizer(IHighlightingDefinition definition)
        {
            this.definition = definition;
        }

        protected override void ColorizeLine(DocumentLine line)
        {
            TextDocument document = CurrentContext.Document;
            if (document != highlightedDocument) {
                Dispose();
                highlighter = new DocumentHighlighter(document, definition);
                highlightedDocument = document;
            }
            // a span's section encloses the sections inside it: the enclosing ones go first, so the inner colours win
            foreach (HighlightedSection section in highlighter.HighlightLine(line.LineNumber).Sections.OrderByDescending(s => s.Length)) {
                int start = Math.Max(line.Offset, section.Offset), end = Math.Min(line.EndOffset, section.Offset + section.Length);
                HighlightingColor color = section.Color;
                if (end > start)
                    ChangeLinePart(start, end, element => Apply(element.TextRunProperties, color));
            }
        }

        /// <summary>
        /// Only the foreground, weight and style are applied; the colour's Background is ignored,
        /// whereas the library's colorizer also sets the element's background brush.
        /// </summary>
        private static void Apply(VisualLineElementTextRunProperties properties, HighlightingColor color)
        {
            if (color.Foreground != null) properties.SetForegroundBrush(color.Foreground);
            if (color.FontWeight != null || color.FontStyle != null) {
                Typeface typeface = properties.Typeface;
                properties.SetTypeface(new Typeface(typeface.FontFamily, color.FontStyle ?? typeface.Style, color.FontWeight ?? typeface.Weight, typeface.Stretch));
            }
        }

        public void Dispose()
        {
            highlighter?.Dispose();
            highlighter = null;
            highlightedDocument = null;
        }
    }
}
