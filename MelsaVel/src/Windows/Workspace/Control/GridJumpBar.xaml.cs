/*
 * Describes the rows of the jump list and draws their titles with the search matches highlighted.
 * A GridJumpListItem holds a row's symbol, lead text, title parts and detail, and works out its
 * height, margin and visibilities from its style and from which values are null. GridJumpTitleText
 * clears and rebuilds its inlines whenever Item or IsSelectedRow changes. Each title part is split
 * into plain runs and highlighted runs along its match ranges. Brushes are bound by resource key,
 * so they follow theme changes, except dimmed runs on a selected row, which get a frozen copy at
 * 80% opacity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Workspace;

namespace MelsaVel.Source.Windows.Workspace.Control {
    public sealed class GridJumpTitlePart(string text, IReadOnlyList<QuerySearchRange> ranges, bool isSecondary) {
        public string Text { get; } = text;
        public IReadOnlyList<QuerySearchRange> Ranges { get; } = ranges;
        public bool IsSecondary { get; } = isSecondary;
    }

    public sealed class GridJumpListItem {
        public double LeadWidth { get; set; } = 66;
        public double DetailMaxWidth { get; set; } = 140;

        internal GridJumpListItem(object source, GridJumpListItemStyle style, Geometry symbol, string lead,
                                  IReadOnlyList<GridJumpTitlePart> parts, string detail) {
            this.Source = source;
            Style = style;
            Symbol = symbol;
            Lead = lead;
            Parts = parts;
            Detail = detail;
        }

        internal object Source { get; }
        public GridJumpListItemStyle Style { get; }
        public Geometry Symbol { get; }
        public string Lead { get; }
        public IReadOnlyList<GridJumpTitlePart> Parts { get; }
        public string Detail { get; }

        /// <summary>
        /// Item rows are 22 high; header and note rows are 26.
        /// </summary>
        public double Height => Style == GridJumpListItemStyle.Item ? 22 : 26;

        /// <summary>
        /// Item rows get an 8-unit left inset and other styles get 10; the right inset is always
        /// 10.
        /// </summary>
        public Thickness ContentMargin => new(Style == GridJumpListItemStyle.Item ? 8 : 10, 0, 10, 0);
        public Visibility SymbolVisibility => Symbol is null ? Visibility.Collapsed : Visibility.Visible;
        /// <summary>
        /// GridJumpSymbols.IsFilled compares by reference, so only the shared symbol instances
        /// count as filled.
        /// </summary>
        public bool IsSymbolFilled => Symbol is not null && GridJumpSymbols.IsFilled(Symbol);
        public Visibility LeadVisibility => Lead is null ? Visibility.Collapsed : Visibility.Visible;
        public Visibility DetailVisibility => Detail is null ? Visibility.Collapsed : Visibility.Visible;
    }

    // Renders an item's title parts, with the matched ranges highlighted. The font follows the
    // item's style.
    public sealed class GridJumpTitleText : TextBlock {
        public static readonly DependencyProperty ItemProperty = DependencyProperty.Register(
            nameof(Item), typeof(GridJumpListItem), typeof(GridJumpTitleText), new PropertyMetadata(null, Changed));

        // Under a selected row every part is drawn in the selected-row text brush.
        public static readonly DependencyProperty IsSelectedRowProperty = DependencyProperty.Register(
            nameof(IsSelectedRow), typeof(bool), typeof(GridJumpTitleText), new PropertyMetadata(false, Changed));

        public GridJumpListItem Item {
            get => (GridJumpListItem)GetValue(ItemProperty);
            set => SetValue(ItemProperty, value);
        }

        public bool IsSelectedRow {
            get => (bool)GetValue(IsSelectedRowProperty);
            set => SetValue(IsSelectedRowProperty, value);
        }

        private static void Changed(DependencyObject element, DependencyPropertyChangedEventArgs e) {
            ((GridJumpTitleText)element).Rebuild();
        }

        /// <summary>
        /// The inlines are cleared before anything else, so no runs from an earlier item remain; a
        /// null item leaves the block empty.
        /// </summary>
        private void Rebuild() {
            Inlines.Clear();
            var item = Item;
            if (item is null) return;
            switch (item.Style) {
                case GridJumpListItemStyle.Header:
                    FontSize = 11; FontWeight = FontWeights.SemiBold; break;
                case GridJumpListItemStyle.Note:
                    FontSize = 12; FontWeight = FontWeights.Normal; break;
                default:
                    FontSize = 13; FontWeight = FontWeights.Normal; break;
            }
            string brushKey = IsSelectedRow ? "OpenAnythingRowSelectedTextBrush" : "CommonTextBrush";
            string secondaryKey = IsSelectedRow ? "OpenAnythingRowSelectedTextBrush" : "SecondaryTextBrush";
            for (int i = 0; i < item.Parts.Count; i++) {
                var part = item.Parts[i];
                // No separator goes before the first part; later parts get four spaces if
                // secondary and two otherwise.
                if (i > 0) Inlines.Add(new Run(part.IsSecondary ? "    " : "  "));
                // Header and note rows use the secondary brush for every part. On a selected row
                // both keys name the same brush, so the opacity flag passed on is the only thing
                // that still sets dimmed parts apart.
                bool isDimmed = part.IsSecondary || item.Style != GridJumpListItemStyle.Item;
                AddPart(part, isDimmed ? secondaryKey : brushKey, isDimmed && IsSelectedRow);
            }
        }

        /// <summary>
        /// A cursor walks the ranges, and every bound is clamped to the cursor and the text length,
        /// so overlapping ranges never repeat text. For example, "abcdef" with ranges (1,2) and
        /// (2,3) gives "a", highlighted "bc", highlighted "de" (the second range starts at the
        /// cursor, 3), then "f".
        /// </summary>
        private void AddPart(GridJumpTitlePart part, string brushKey, bool isDimmed) {
            string text = part.Text;
            int cursor = 0;
            foreach (var range in part.Ranges) {
                int start = Math.Min(Math.Max(range.Start, cursor), text.Length);
                int end = Math.Min(Math.Max(range.Start + range.Length, start), text.Length);
                if (start > cursor) Inlines.Add(MakeRun(text[cursor..start], brushKey, isDimmed, false));
                if (end > start) Inlines.Add(MakeRun(text[start..end], brushKey, isDimmed, true));
                cursor = end;
            }
            if (cursor < text.Length) Inlines.Add(MakeRun(text[cursor..], brushKey, isDimmed, false));
        }

        private static Run MakeRun(string text, string brushKey, bool isDimmed, bool isMatch) {
            var run = new Run(text);
            // The brush colour is copied once and frozen, so a dimmed run keeps that colour until
            // the next rebuild. A missing resource, or one that is not a SolidColorBrush, falls
            // back to the plain resource reference.
            if (isDimmed && Application.Current?.TryFindResource(brushKey) is SolidColorBrush brush) {
                var dimmed = new SolidColorBrush(brush.Color) { Opacity = 0.80 };
                dimmed.Freeze();
                run.Foreground = dimmed;
            } else run.SetResourceReference(TextElement.ForegroundProperty, brushKey);
            if (isMatch) run.Background = SearchHighlightTextBlock.MatchBrush;
            return run;
        }
    }
}
