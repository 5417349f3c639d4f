// Stands in for AvalonEdit's FoldingMargin (with the modified copy's SQL gutter placeholder): the margin
// beside the text that holds the folding markers; it takes its width and draws nothing.
using System.Windows;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.Folding
{
    public class FoldingMargin : AbstractMargin
    {
        /// <summary>Width of the SQL folding gutter.</summary>
        internal const double SqlGutterWidth = 16;

        /// <summary>
        /// A margin as wide as the SQL folding gutter and without markers: it keeps the text where it is
        /// while folding is off (as in large-document mode).
        /// </summary>
        public static FrameworkElement CreateSqlGutterPlaceholder()
        {
            return new FoldingMargin { IsHitTestVisible = false, Focusable = false };
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            return new Size(SqlGutterWidth, 0);
        }
    }
}
