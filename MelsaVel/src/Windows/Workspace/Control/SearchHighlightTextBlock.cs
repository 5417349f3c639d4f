/*
 * Shows a string with every match of an inherited search query painted behind a translucent brush.
 * Query is an inherited attached property, so setting it once on a container reaches every block
 * beneath it. A change to it or to SourceText calls Rebuild. Rebuild gets ranges from
 * RegexFilter.Highlights and builds runs through AddRuns, which QuerySearchHighlightTextBlock also
 * uses. With no matches it sets Text directly instead of building runs.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>Renders a value TextBlock with the search matches highlighted.</summary>
    public sealed class SearchHighlightTextBlock : TextBlock
    {
        /// <summary>Translucent orange behind matched text.</summary>
        public static readonly Brush MatchBrush = CreateMatchBrush();
        /// <summary>The raw value to display.</summary>
        public static readonly DependencyProperty SourceTextProperty = DependencyProperty.Register("SourceText", typeof(string), typeof(SearchHighlightTextBlock), new PropertyMetadata(null, Changed));

        public string SourceText {
            get => (string)GetValue(SourceTextProperty);
            set => SetValue(SourceTextProperty, value);
        }

        /// <summary>Inherited, so one setting on a container reaches every block beneath it.</summary>
        public static readonly DependencyProperty QueryProperty = DependencyProperty.RegisterAttached("Query", typeof(SearchHighlightQuery), typeof(SearchHighlightTextBlock), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits, Changed));

        public static SearchHighlightQuery GetQuery(DependencyObject element) => (SearchHighlightQuery)element.GetValue(QueryProperty);

        public static void SetQuery(DependencyObject element, SearchHighlightQuery value) => element.SetValue(QueryProperty, value);

        /// <summary>
        /// Because Query is inherited, this callback also fires for ordinary elements in the tree,
        /// so only SearchHighlightTextBlock instances are rebuilt.
        /// </summary>
        private static void Changed(DependencyObject element, DependencyPropertyChangedEventArgs e)
        {
            if (element is SearchHighlightTextBlock block)
                block.Rebuild();
        }
        /// <summary>
        /// Ranges are taken in order, and each start is clamped between the previous end and the
        /// text length, so overlaps are trimmed and out-of-range parts dropped; for "abcdef" with
        /// ranges (1,2) and (2,3) this gives "a", highlighted "bc", highlighted "de" (the second
        /// start moved from 2 to 3), then "f".
        /// </summary>
        internal static void AddRuns(InlineCollection inlines, string text, IReadOnlyList<QuerySearchRange> ranges, Brush brush)
        {
            var next = 0;
            foreach (var range in ranges)
            {
                var start = Math.Min(Math.Max(range.Start, next), text.Length);
                // End is never below start, so a zero or negative length yields no highlighted
                // run.
                var end = Math.Min(Math.Max(range.Start + range.Length, start), text.Length);
                if (start > next)
                    inlines.Add(new Run(text.Substring(next, start - next)));
                if (end > start)
                    inlines.Add(new Run(text.Substring(start, end - start)) { Background = brush });
                next = end;
            }
            if (next < text.Length)
                inlines.Add(new Run(text.Substring(next)));
        }

        private void Rebuild()
        {
            var text = SourceText ?? "";
            var query = GetQuery(this);
            // A null query gives no ranges, so the text is shown plain.
            var ranges = query != null ? RegexFilter.Highlights(text, query.Text, query.Strategy) : Array.Empty<QuerySearchRange>();
            if (ranges.Count == 0)
            {
                // Setting Text replaces the inline content, so highlight runs from an earlier
                // rebuild disappear.
                Text = text;
                return;
            }
            // Old runs are cleared first, so they are not kept in front of the new ones.
            Inlines.Clear();
            AddRuns(Inlines, text, ranges, MatchBrush);
        }

        private static Brush CreateMatchBrush()
        {
            var brush = new SolidColorBrush(Color.FromArgb(85, 234, 92, 0));
            // The brush is a static shared by every block; freezing makes it unmodifiable and
            // usable from any thread. An alpha of 85 out of 255 is one third opacity.
            brush.Freeze();
            return brush;
        }
    }
}
