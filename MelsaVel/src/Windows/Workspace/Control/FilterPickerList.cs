/*
 * Holds the popup's row model and the text block that draws a row's title. A row is made by one of
 * three factories; the factory sets its kind, and the kind decides which parts a row template
 * shows through the visibility properties. The text block rebuilds its inlines whenever its row or
 * its selected flag changes. It splits the title into plain and highlighted runs along the row's
 * match ranges.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using MelsaVel.Source.Service;


namespace MelsaVel.Source.Windows.Workspace.Control {

    /// <summary>The kind of a popup row.</summary>
    public enum FilterPickerRowKind { Item, Separator, Note }

    /// <summary>
    /// One popup row: the title with its match ranges, and an optional detail string.
    /// </summary>
    public sealed class FilterPickerRow {

        /// <summary>The row's height, in device independent pixels.</summary>
        public double Height { get; internal set; } = 22;
        /// <summary>The detail string's font size, in device independent pixels.</summary>
        public double DetailFontSize { get; internal set; } = 11;
        /// <summary>The detail string's width cap.</summary>
        public double DetailMaxWidth { get; internal set; } = 140;

        internal FilterPickerRow(FilterPickerRowKind kind, string title,
                IReadOnlyList<QuerySearchRange> ranges, string detail) {
            Kind   = kind;
            Title  = title;
            Ranges = ranges;
            Detail = detail;
        }

        internal static FilterPickerRow Item(string title, IReadOnlyList<QuerySearchRange> ranges, string detail) =>
            new FilterPickerRow(FilterPickerRowKind.Item, title, ranges, detail);
        /// <summary>
        /// A separator has no text, no ranges and no detail; only its kind matters.
        /// </summary>
        internal static FilterPickerRow Separator() =>
            new FilterPickerRow(FilterPickerRowKind.Separator, string.Empty, Array.Empty<QuerySearchRange>(), null);
        /// <summary>
        /// A note puts its message in Title so it is drawn like an item's text, but with no
        /// highlights.
        /// </summary>
        internal static FilterPickerRow Note(string text) =>
            new FilterPickerRow(FilterPickerRowKind.Note, text, Array.Empty<QuerySearchRange>(), null);

        public FilterPickerRowKind Kind { get; }
        public string Title { get; }
        public IReadOnlyList<QuerySearchRange> Ranges { get; }
        public string Detail { get; }

        public bool IsItem => Kind == FilterPickerRowKind.Item;
        /// <summary>
        /// Separator rows show only the rule, and every other kind shows only its text.
        /// </summary>
        public Visibility SeparatorVisibility => Kind == FilterPickerRowKind.Separator ? Visibility.Visible : Visibility.Collapsed;
        public Visibility TextVisibility => Kind != FilterPickerRowKind.Separator ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// The detail column collapses for null or empty details, so it takes no width then.
        /// </summary>
        public Visibility DetailVisibility => !string.IsNullOrEmpty(Detail) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Draws <see cref="FilterPickerRow"/>'s title with its match ranges highlighted, one run per range.
    /// </summary>
    public sealed class FilterPickerTitleText : TextBlock {

        /// <summary>
        /// Both properties share the one callback, so a change to either rebuilds every run at
        /// once.
        /// </summary>
        public static readonly DependencyProperty RowProperty = DependencyProperty.Register(
            nameof(Row), typeof(FilterPickerRow), typeof(FilterPickerTitleText), new PropertyMetadata(null, Changed));

        public static readonly DependencyProperty IsSelectedRowProperty = DependencyProperty.Register(
            nameof(IsSelectedRow), typeof(bool), typeof(FilterPickerTitleText), new PropertyMetadata(false, Changed));

        public FilterPickerRow Row {
            get => (FilterPickerRow)GetValue(RowProperty);
            set => SetValue(RowProperty, value);
        }

        public bool IsSelectedRow {
            get => (bool)GetValue(IsSelectedRowProperty);
            set => SetValue(IsSelectedRowProperty, value);
        }

        private static void Changed(DependencyObject element, DependencyPropertyChangedEventArgs e) =>
            ((FilterPickerTitleText)element).Rebuild();

        private void Rebuild() {
            // Clearing first keeps runs from a previous row or selection state from piling up.
            Inlines.Clear();
            var row = Row;
            if (row == null) return;
            // The selected row, a note and a plain item each take their own text brush.
            var brushKey = IsSelectedRow ? "OpenAnythingRowSelectedTextBrush"
                : row.Kind == FilterPickerRowKind.Note ? "SecondaryTextBrush" : "CommonTextBrush";
            var title = row.Title;
            var position = 0;
            foreach (var range in row.Ranges) {
                // The ranges are clipped so they never overlap or run past the title. With
                // "filter" and ranges (1,2) then (2,10), the first gives plain "f" and match "il".
                // The second starts at position 3 and ends at 6, giving match "ter". A range lying
                // wholly before position comes out empty.
                var start = Math.Min(Math.Max(range.Start, position), title.Length);
                var end = Math.Min(Math.Max(range.Start + range.Length, start), title.Length);
                if (start > position) Inlines.Add(MakeRun(title.Substring(position, start - position), brushKey, false));
                if (end > start) Inlines.Add(MakeRun(title.Substring(start, end - start), brushKey, true));
                position = end;
            }
            // This adds the tail after the last range, or the whole title when there are no
            // ranges.
            if (position < title.Length) Inlines.Add(MakeRun(title.Substring(position), brushKey, false));
        }

        private static Run MakeRun(string text, string brushKey, bool isMatch) {
            var run = new Run(text);
            // A resource reference rather than a fixed brush lets the run follow later changes to
            // that resource.
            run.SetResourceReference(TextElement.ForegroundProperty, brushKey);
            if (isMatch) run.Background = SearchHighlightTextBlock.MatchBrush;
            return run;
        }
    }
}
