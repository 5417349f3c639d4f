// Stands in for AvalonEdit's VisualLine, VisualLineElement, VisualLineText, FormattedTextElement,
// VisualLineElementTextRunProperties and ITextRunConstructionContext. A visual line is a document line
// (and the lines that an element such as a folded section runs over), cut into elements by the text
// view's generators, coloured by its transformers and laid out by WPF's TextFormatter into text lines.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using System.Windows.Documents;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Rendering
{
    /// <summary>A document line as laid out by a <see cref="TextView"/>.</summary>
    public sealed class VisualLine
    {
        private readonly List<VisualLineElement> elements = new List<VisualLineElement>();

        internal VisualLine(TextView textView, DocumentLine firstDocumentLine, double visualTop)
        {
            TextView = textView;
            FirstDocumentLine = firstDocumentLine;
            LastDocumentLine = firstDocumentLine;
            VisualTop = visualTop;
            Elements = elements.AsReadOnly();
            TextLines = new ReadOnlyCollection<TextLine>(new List<TextLine>());
        }

        public TextView TextView { get; }
        public DocumentLine FirstDocumentLine { get; }
        public DocumentLine LastDocumentLine { get; private set; }
        public double VisualTop { get; }
        public double Height { get; private set; }
        public int StartOffset { get { return FirstDocumentLine.Offset; } }

        /// <summary>Number of visual columns: each text character is one, each other element its own length.</summary>
        public int VisualLength { get; private set; }

        public ReadOnlyCollection<VisualLineElement> Elements { get; }

        /// <summary>The formatted rows of the line (more than one when it wraps).</summary>
        public ReadOnlyCollection<TextLine> TextLines { get; private set; }

        /// <summary>
        /// Cuts the line into elements: plain text, and what the generators make where they are
        /// interested. An element that covers text past the line's end takes the following lines
        /// into this visual line.
        /// </summary>
        internal List<VisualLineElement> ConstructElements(IList<VisualLineElementGenerator> generators, TextRunProperties runProperties)
        {
            TextDocument document = TextView.Document;
            int lineStart = FirstDocumentLine.Offset, position = lineStart, askFrom = lineStart;
            while (true) {
                int interest = -1;
                foreach (VisualLineElementGenerator generator in generators) {
                    int offset = generator.GetFirstInterestedOffset(askFrom);
                    if (offset >= askFrom && offset <= LastDocumentLine.EndOffset && (interest < 0 || offset < interest))
                        interest = offset;
                }
                int textEnd = interest < 0 ? LastDocumentLine.EndOffset : interest;
                if (textEnd > position) {
                    elements.Add(new VisualLineText(textEnd - position) { RelativeTextOffset = position - lineStart });
                    position = textEnd;
                }
                if (interest < 0) break;
                VisualLineElement element = null;
                foreach (VisualLineElementGenerator generator in generators) {
                    element = generator.ConstructElement(interest);
                    if (element != null) break;
                }
                if (element == null) {
                    if (interest >= LastDocumentLine.EndOffset) break;
                    askFrom = interest + 1;
                    continue;
                }
                element.RelativeTextOffset = position - lineStart;
                elements.Add(element);
                position = Math.Min(document.TextLength, position + element.DocumentLength);
                if (position > LastDocumentLine.EndOffset)
                    LastDocumentLine = document.GetLineByOffset(position);
                askFrom = element.DocumentLength == 0 ? position + 1 : position;
            }
            int column = 0;
            foreach (VisualLineElement element in elements) {
                element.VisualColumn = column;
                column += element.VisualLength;
                element.TextRunProperties = new VisualLineElementTextRunProperties(runProperties);
            }
            VisualLength = column;
            return elements;
        }

        internal void SetTextLines(List<TextLine> textLines)
        {
            TextLines = textLines.AsReadOnly();
            double height = 0;
            foreach (TextLine line in textLines) height += line.Height;
            Height = height;
        }

        internal void Dispose()
        {
            foreach (TextLine line in TextLines) line.Dispose();
        }

        /// <summary>The visual column of a text offset relative to the line's start.</summary>
        public int GetVisualColumn(int relativeTextOffset)
        {
            foreach (VisualLineElement element in elements)
                if (relativeTextOffset < element.RelativeTextOffset + element.DocumentLength)
                    return element.GetVisualColumn(Math.Max(relativeTextOffset, element.RelativeTextOffset));
            return VisualLength;
        }

        /// <summary>The text offset (relative to the line's start) of a visual column.</summary>
        public int GetRelativeOffset(int visualColumn)
        {
            foreach (VisualLineElement element in elements)
                if (visualColumn < element.VisualColumn + element.VisualLength)
                    return element.GetRelativeOffset(Math.Max(visualColumn, element.VisualColumn));
            return LastDocumentLine.EndOffset - StartOffset;
        }

        /// <summary>The row that shows a visual column.</summary>
        public TextLine GetTextLine(int visualColumn)
        {
            int start = 0;
            foreach (TextLine line in TextLines) {
                if (visualColumn < start + line.Length) return line;
                start += line.Length;
            }
            return TextLines.Count == 0 ? null : TextLines[TextLines.Count - 1];
        }

        private double TopOf(TextLine textLine)
        {
            double top = VisualTop;
            foreach (TextLine line in TextLines) {
                if (line == textLine) break;
                top += line.Height;
            }
            return top;
        }

        /// <summary>Where a visual column of this line is drawn (document coordinates).</summary>
        public Point GetVisualPosition(int visualColumn, VisualYPosition yPositionMode)
        {
            TextLine line = GetTextLine(visualColumn);
            double x = line == null ? 0 : line.GetDistanceFromCharacterHit(new CharacterHit(visualColumn, 0));
            return new Point(TextView.TextHorizontalInset + x, GetTextLineVisualYPosition(line, yPositionMode));
        }

        /// <summary>Vertical position (in document coordinates) of a row of this line.</summary>
        public double GetTextLineVisualYPosition(TextLine textLine, VisualYPosition yPositionMode)
        {
            double top = TopOf(textLine);
            double height = textLine == null ? Height : textLine.Height;
            switch (yPositionMode) {
                case VisualYPosition.LineTop:
                case VisualYPosition.TextTop:
                    return top;
                case VisualYPosition.LineBottom:
                case VisualYPosition.TextBottom:
                    return top + height;
                case VisualYPosition.Baseline:
                    return top + (textLine == null ? height : textLine.Baseline);
                default:
                    return top + height / 2;
            }
        }

        /// <summary>The row at a document y coordinate (the last row below the line).</summary>
        private TextLine TextLineAt(double visualY, out double top)
        {
            top = VisualTop;
            for (int i = 0; i < TextLines.Count; i++) {
                if (visualY < top + TextLines[i].Height || i == TextLines.Count - 1) return TextLines[i];
                top += TextLines[i].Height;
            }
            return null;
        }

        /// <summary>The visual column nearest to a point in document coordinates.</summary>
        public int GetVisualColumn(Point point)
        {
            TextLine line = TextLineAt(point.Y, out double top);
            if (line == null) return 0;
            CharacterHit hit = line.GetCharacterHitFromDistance(point.X - TextView.TextHorizontalInset);
            return Math.Max(0, Math.Min(VisualLength, hit.FirstCharacterIndex + hit.TrailingLength));
        }

        /// <summary>The element drawn under a point in document coordinates, or null.</summary>
        internal VisualLineElement GetElementAt(Point point)
        {
            TextLine line = TextLineAt(point.Y, out double top);
            double x = point.X - TextView.TextHorizontalInset;
            if (line == null || x < 0 || x > line.WidthIncludingTrailingWhitespace) return null;
            int column = line.GetCharacterHitFromDistance(x).FirstCharacterIndex;
            foreach (VisualLineElement element in elements)
                if (column >= element.VisualColumn && column < element.VisualColumn + element.VisualLength)
                    return element;
            return null;
        }
    }

    /// <summary>A piece of a visual line: a run of document text, or something drawn in its place.</summary>
    public abstract class VisualLineElement
    {
        protected VisualLineElement(int visualLength, int documentLength)
        {
            if (visualLength < 1) throw new ArgumentOutOfRangeException("visualLength");
            if (documentLength < 0) throw new ArgumentOutOfRangeException("documentLength");
            VisualLength = visualLength;
            DocumentLength = documentLength;
        }

        public int VisualLength { get; internal set; }
        public int DocumentLength { get; internal set; }
        public int VisualColumn { get; internal set; }
        public int RelativeTextOffset { get; internal set; }
        public VisualLineElementTextRunProperties TextRunProperties { get; internal set; }

        /// <summary>The text run that shows this element, starting at <paramref name="startVisualColumn"/>.</summary>
        public abstract TextRun CreateTextRun(int startVisualColumn, ITextRunConstructionContext context);

        /// <summary>The visual column of a relative text offset inside the element (its start, or its end past it).</summary>
        public virtual int GetVisualColumn(int relativeTextOffset)
        {
            return relativeTextOffset >= RelativeTextOffset + DocumentLength ? VisualColumn + VisualLength : VisualColumn;
        }

        /// <summary>The relative text offset of a visual column inside the element.</summary>
        public virtual int GetRelativeOffset(int visualColumn)
        {
            return visualColumn >= VisualColumn + VisualLength ? RelativeTextOffset + DocumentLength : RelativeTextOffset;
        }

        /// <summary>
        /// The next caret stop inside this element after (or before) <paramref name="visualColumn"/>, or -1;
        /// by default only the element's two ends.
        /// </summary>
        public virtual int GetNextCaretPosition(int visualColumn, LogicalDirection direction, CaretPositioningMode mode)
        {
            int start = VisualColumn, end = VisualColumn + VisualLength;
            if (direction == LogicalDirection.Backward) {
                if (visualColumn > end) return end;
                if (visualColumn > start) return start;
            } else {
                if (visualColumn < start) return start;
                if (visualColumn < end) return end;
            }
            return -1;
        }

        /// <summary>Whether the element shows white space at <paramref name="visualColumn"/> (for word movement).</summary>
        public virtual bool IsWhitespace(int visualColumn)
        {
            return false;
        }

        protected internal virtual void OnQueryCursor(QueryCursorEventArgs e) { }
        protected internal virtual void OnMouseDown(MouseButtonEventArgs e) { }
    }

    /// <summary>A run of the document's text, one visual column a character; colorizers may split it.</summary>
    internal sealed class VisualLineText : VisualLineElement
    {
        internal VisualLineText(int length) : base(length, length) { }

        public override TextRun CreateTextRun(int startVisualColumn, ITextRunConstructionContext context)
        {
            int skip = startVisualColumn - VisualColumn;
            string text = context.Document.GetText(context.VisualLine.StartOffset + RelativeTextOffset + skip, DocumentLength - skip);
            return new TextCharacters(text, TextRunProperties);
        }

        public override int GetVisualColumn(int relativeTextOffset)
        {
            return VisualColumn + relativeTextOffset - RelativeTextOffset;
        }

        public override int GetRelativeOffset(int visualColumn)
        {
            return RelativeTextOffset + visualColumn - VisualColumn;
        }

        /// <summary>Cuts the text at a visual column inside it; the part after the cut is returned.</summary>
        internal VisualLineText SplitAt(int visualColumn)
        {
            int head = visualColumn - VisualColumn;
            var tail = new VisualLineText(VisualLength - head) {
                VisualColumn = visualColumn,
                RelativeTextOffset = RelativeTextOffset + head,
                TextRunProperties = new VisualLineElementTextRunProperties(TextRunProperties)
            };
            VisualLength = DocumentLength = head;
            return tail;
        }
    }

    /// <summary>An element that shows a fixed text, in a thin box, in place of <c>documentLength</c> characters.</summary>
    public class FormattedTextElement : VisualLineElement
    {
        public FormattedTextElement(string text, int documentLength) : base(1, documentLength)
        {
            Text = text ?? throw new ArgumentNullException("text");
        }

        public string Text { get; }

        /// <summary>The colour of the text and box when not the run's own.</summary>
        internal Brush Foreground { get; set; }

        public override TextRun CreateTextRun(int startVisualColumn, ITextRunConstructionContext context)
        {
            return new FormattedTextRun(this, context.TextView);
        }

        private sealed class FormattedTextRun : TextEmbeddedObject
        {
            private readonly FormattedTextElement element;
            private readonly FormattedText text;

            internal FormattedTextRun(FormattedTextElement element, TextView view)
            {
                this.element = element;
                TextRunProperties p = element.TextRunProperties;
                text = new FormattedText(element.Text, p.CultureInfo ?? CultureInfo.CurrentCulture, view.FlowDirection, p.Typeface,
                    p.FontRenderingEmSize, element.Foreground ?? p.ForegroundBrush, p.PixelsPerDip);
            }

            public override LineBreakCondition BreakBefore { get { return LineBreakCondition.BreakPossible; } }
            public override LineBreakCondition BreakAfter { get { return LineBreakCondition.BreakPossible; } }
            public override bool HasFixedSize { get { return true; } }
            public override CharacterBufferReference CharacterBufferReference { get { return new CharacterBufferReference(); } }
            public override int Length { get { return 1; } }
            public override TextRunProperties Properties { get { return element.TextRunProperties; } }

            public override TextEmbeddedObjectMetrics Format(double remainingParagraphWidth)
            {
                return new TextEmbeddedObjectMetrics(text.WidthIncludingTrailingWhitespace + 4, text.Height, text.Baseline);
            }

            public override Rect ComputeBoundingBox(bool rightToLeft, bool sideways)
            {
                return new Rect(0, -text.Baseline, text.WidthIncludingTrailingWhitespace + 4, text.Height);
            }

            /// <summary>Draws the text at the baseline <paramref name="origin"/>, inside a box.</summary>
            public override void Draw(DrawingContext drawingContext, Point origin, bool rightToLeft, bool sideways)
            {
                var box = new Rect(origin.X + 0.5, origin.Y - text.Baseline + 0.5, text.WidthIncludingTrailingWhitespace + 3, text.Height - 1);
                Brush brush = element.Foreground ?? element.TextRunProperties.ForegroundBrush;
                drawingContext.DrawRectangle(null, new Pen(brush, 0.6), box);
                drawingContext.DrawText(text, new Point(origin.X + 2, origin.Y - text.Baseline));
            }
        }
    }

    /// <summary>The text run properties of one element, which colorizers change.</summary>
    public sealed class VisualLineElementTextRunProperties : TextRunProperties
    {
        private Typeface typeface;
        private double fontRenderingEmSize;
        private Brush foregroundBrush;
        private Brush backgroundBrush;
        private System.Globalization.CultureInfo cultureInfo;
        private TextDecorationCollection textDecorations;
        private double fontHintingEmSize;
        private BaselineAlignment baselineAlignment;

        public VisualLineElementTextRunProperties(TextRunProperties textRunProperties)
        {
            typeface = textRunProperties.Typeface;
            fontRenderingEmSize = textRunProperties.FontRenderingEmSize;
            foregroundBrush = textRunProperties.ForegroundBrush;
            backgroundBrush = textRunProperties.BackgroundBrush;
            cultureInfo = textRunProperties.CultureInfo;
            textDecorations = textRunProperties.TextDecorations;
            fontHintingEmSize = textRunProperties.FontHintingEmSize;
            baselineAlignment = textRunProperties.BaselineAlignment;
            PixelsPerDip = textRunProperties.PixelsPerDip;
        }

        public override Typeface Typeface { get { return typeface; } }
        public override double FontRenderingEmSize { get { return fontRenderingEmSize; } }
        public override double FontHintingEmSize { get { return fontHintingEmSize; } }
        public override BaselineAlignment BaselineAlignment { get { return baselineAlignment; } }
        public override TextDecorationCollection TextDecorations { get { return textDecorations; } }
        public override Brush ForegroundBrush { get { return foregroundBrush; } }
        public override Brush BackgroundBrush { get { return backgroundBrush; } }
        public override System.Globalization.CultureInfo CultureInfo { get { return cultureInfo; } }
        public override TextEffectCollection TextEffects { get { return null; } }

        public void SetTypeface(Typeface value) { typeface = value; }
        public void SetFontRenderingEmSize(double value) { fontRenderingEmSize = value; }
        public void SetFontHintingEmSize(double value) { fontHintingEmSize = value; }
        public void SetBaselineAlignment(BaselineAlignment value) { baselineAlignment = value; }
        public void SetForegroundBrush(Brush value) { foregroundBrush = value; }
        public void SetTextDecorations(TextDecorationCollection value) { textDecorations = value; }
    }

    /// <summary>What a generator or transformer sees of the line being built.</summary>
    public interface ITextRunConstructionContext
    {
        TextDocument Document { get; }
        TextView TextView { get; }
        VisualLine VisualLine { get; }
    }
}
