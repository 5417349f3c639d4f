// Stands in for AvalonEdit's VisualLine, VisualLineElement, FormattedTextElement,
// VisualLineElementTextRunProperties and ITextRunConstructionContext. There is no rendering engine:
// a visual line is one document line at a vertical position of the text view's simple layout.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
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
        internal VisualLine(TextView textView, DocumentLine firstDocumentLine, DocumentLine lastDocumentLine, double visualTop, double height)
        {
            TextView = textView;
            FirstDocumentLine = firstDocumentLine;
            LastDocumentLine = lastDocumentLine;
            VisualTop = visualTop;
            Height = height;
            TextLines = new ReadOnlyCollection<TextLine>(new List<TextLine>());
        }

        public TextView TextView { get; }
        public DocumentLine FirstDocumentLine { get; }
        public DocumentLine LastDocumentLine { get; }
        public double VisualTop { get; }
        public double Height { get; }
        public int StartOffset { get { return FirstDocumentLine.Offset; } }
        public int VisualLength { get { return LastDocumentLine.EndOffset - FirstDocumentLine.Offset; } }

        /// <summary>The formatted rows of the line; none without a rendering engine.</summary>
        public ReadOnlyCollection<TextLine> TextLines { get; }

        /// <summary>Where a visual column of this line is drawn (document coordinates).</summary>
        public Point GetVisualPosition(int visualColumn, VisualYPosition yPositionMode)
        {
            double y = GetTextLineVisualYPosition(null, yPositionMode);
            return new Point(TextView.TextHorizontalInset + visualColumn * TextView.WideSpaceWidth, y);
        }

        /// <summary>Vertical position (in document coordinates) of a row of this line.</summary>
        public double GetTextLineVisualYPosition(TextLine textLine, VisualYPosition yPositionMode)
        {
            switch (yPositionMode) {
                case VisualYPosition.LineTop:
                case VisualYPosition.TextTop:
                    return VisualTop;
                case VisualYPosition.LineBottom:
                case VisualYPosition.TextBottom:
                    return VisualTop + Height;
                default:
                    return VisualTop + Height / 2;
            }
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

        public int VisualLength { get; }
        public int DocumentLength { get; }
        public int RelativeTextOffset { get; internal set; }
        public VisualLineElementTextRunProperties TextRunProperties { get; internal set; }

        /// <summary>The text run that shows this element, starting at <paramref name="startVisualColumn"/>.</summary>
        public abstract TextRun CreateTextRun(int startVisualColumn, ITextRunConstructionContext context);

        /// <summary>
        /// The next caret stop inside this element after (or before) <paramref name="visualColumn"/>, or -1;
        /// by default only the element's two ends.
        /// </summary>
        public virtual int GetNextCaretPosition(int visualColumn, LogicalDirection direction, CaretPositioningMode mode)
        {
            int start = RelativeTextOffset, end = RelativeTextOffset + VisualLength;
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

    /// <summary>An element that shows a fixed text in place of <c>documentLength</c> characters.</summary>
    public class FormattedTextElement : VisualLineElement
    {
        public FormattedTextElement(string text, int documentLength) : base(1, documentLength)
        {
            Text = text ?? throw new ArgumentNullException("text");
        }

        public string Text { get; }

        public override TextRun CreateTextRun(int startVisualColumn, ITextRunConstructionContext context)
        {
            return new TextCharacters(Text, TextRunProperties);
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
