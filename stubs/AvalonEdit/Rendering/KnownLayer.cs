// Stands in for AvalonEdit's KnownLayer, IBackgroundRenderer, IVisualLineTransformer and VisualYPosition.
using System.Windows.Media;

namespace ICSharpCode.AvalonEdit.Rendering
{
    /// <summary>The layers of a text view, from back to front.</summary>
    public enum KnownLayer
    {
        Background,
        Selection,
        Text,
        Caret
    }

    /// <summary>Draws behind or above the text of a <see cref="TextView"/>, on its <see cref="Layer"/>.</summary>
    public interface IBackgroundRenderer
    {
        KnownLayer Layer { get; }
        void Draw(TextView textView, DrawingContext drawingContext);
    }

    /// <summary>Changes the elements of a visual line before it is drawn.</summary>
    public interface IVisualLineTransformer
    {
        void Transform(ITextRunConstructionContext context, System.Collections.Generic.IList<VisualLineElement> elements);
    }

    /// <summary>Which vertical position of a text line is asked for.</summary>
    public enum VisualYPosition
    {
        LineTop,
        TextTop,
        LineBottom,
        LineMiddle,
        TextBottom,
        TextMiddle,
        Baseline
    }
}
