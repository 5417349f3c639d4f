// Stands in for AvalonEdit's InlineObjectRun: a text run that embeds a UIElement in a line.
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;

namespace ICSharpCode.AvalonEdit.Rendering
{
    public class InlineObjectRun : TextEmbeddedObject
    {
        private readonly int length;
        private readonly TextRunProperties properties;

        public InlineObjectRun(int length, TextRunProperties properties, UIElement element)
        {
            if (length <= 0) throw new ArgumentOutOfRangeException("length", length, "Value must be positive");
            this.length = length;
            this.properties = properties ?? throw new ArgumentNullException("properties");
            Element = element ?? throw new ArgumentNullException("element");
        }

        public UIElement Element { get; }

        public override LineBreakCondition BreakBefore { get { return LineBreakCondition.BreakDesired; } }
        public override LineBreakCondition BreakAfter { get { return LineBreakCondition.BreakDesired; } }
        public override bool HasFixedSize { get { return true; } }
        public override CharacterBufferReference CharacterBufferReference { get { return new CharacterBufferReference(); } }
        public override int Length { get { return length; } }
        public override TextRunProperties Properties { get { return properties; } }

        /// <summary>The element's desired size; its baseline sits at its bottom.</summary>
        public override TextEmbeddedObjectMetrics Format(double remainingParagraphWidth)
        {
            Size size = Element.DesiredSize;
            return new TextEmbeddedObjectMetrics(size.Width, size.Height, size.Height);
        }

        public override Rect ComputeBoundingBox(bool rightToLeft, bool sideways)
        {
            Size size = Element.DesiredSize;
            return new Rect(0, -size.Height, size.Width, size.Height);
        }

        /// <summary>Nothing to draw: the element would draw itself where the text view places it, and this text view places none (the run keeps the element's measured size, if any).</summary>
        public override void Draw(DrawingContext drawingContext, Point origin, bool rightToLeft, bool sideways)
        {
        }
    }
}
