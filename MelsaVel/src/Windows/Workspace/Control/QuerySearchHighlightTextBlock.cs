/*
 * Shows a source string with given character ranges painted in a highlight brush, followed by an
 * optional suffix in a secondary brush. All five dependency properties share one change callback
 * that rebuilds the inlines from scratch, so the display matches the current values whatever order
 * they are set in. Splitting the text into plain and highlighted runs is done by
 * SearchHighlightTextBlock.AddRuns.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using MelsaVel.Source.Service;
namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>TextBlock that highlights the given ranges of its source text and appends an optional suffix.</summary>
    public sealed class QuerySearchHighlightTextBlock : TextBlock
    {
        public static readonly System.Windows.DependencyProperty SourceTextProperty = Register("SourceText", typeof(string));
        public static readonly System.Windows.DependencyProperty HighlightsProperty = Register("Highlights", typeof(IReadOnlyList<QuerySearchRange>));
        public static readonly System.Windows.DependencyProperty HighlightBrushProperty = Register("HighlightBrush", typeof(Brush));
        public static readonly System.Windows.DependencyProperty SuffixProperty = Register("Suffix", typeof(string));
        public static readonly System.Windows.DependencyProperty SecondaryBrushProperty = Register("SecondaryBrush", typeof(Brush));
        public string SourceText {
            get => (string)GetValue(SourceTextProperty);
            set => SetValue(SourceTextProperty, value);
        }
        public IReadOnlyList<QuerySearchRange> Highlights {
            get => (IReadOnlyList<QuerySearchRange>)GetValue(HighlightsProperty);
            set => SetValue(HighlightsProperty, value);
        }
        public Brush HighlightBrush {
            get => (Brush)GetValue(HighlightBrushProperty);
            set => SetValue(HighlightBrushProperty, value);
        }
        public string Suffix {
            get => (string)GetValue(SuffixProperty);
            set => SetValue(SuffixProperty, value);
        }
        public Brush SecondaryBrush {
            get => (Brush)GetValue(SecondaryBrushProperty);
            set => SetValue(SecondaryBrushProperty, value);
        }
        /// <summary>
        /// Each property defaults to null, and any change to it calls Rebuild on the owning block.
        /// </summary>
        private static System.Windows.DependencyProperty Register(string name, System.Type type) => System.Windows.DependencyProperty.Register(name, type, typeof(QuerySearchHighlightTextBlock), new PropertyMetadata(null, (element, _) => ((QuerySearchHighlightTextBlock)element).Rebuild()));
        private void Rebuild()
        {
            // Rebuild runs on every property change, so the old runs must go first or they would
            // pile up after the new ones.
            Inlines.Clear();
            // Null text and null highlights are treated as empty, so AddRuns never sees null; with
            // no highlights the whole text becomes one plain run.
            SearchHighlightTextBlock.AddRuns(Inlines, SourceText ?? "", Highlights ?? System.Array.Empty<QuerySearchRange>(), HighlightBrush);
            // A null or empty suffix adds nothing; otherwise it follows the text after two spaces
            // in the secondary brush.
            if (!string.IsNullOrEmpty(Suffix))
                Inlines.Add(new Run("  " + Suffix) { Foreground = SecondaryBrush });
        }
    }
}
