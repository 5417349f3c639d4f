/*
 * Turns one tree node, or a placeholder for children not yet listed, into the immutable
 * WPF-bindable values a row template needs: indent, chevron, type glyph, label and a one-line
 * value preview. Colors come from the palette passed in, and the glyph and value brush follow the
 * node's kind.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace MelsaVel.Source.Windows.Workspace.Control.MongoDocument {
    public sealed class MongoTreeRow {
        /// <summary>
        /// Stays -1 for node rows; a placeholder row holds the child position from which the next
        /// page should be read.
        /// </summary>
        internal int MoreStart { get; } = -1;
        public string Separator { get; } = "";
        public string Value { get; } = "";

        internal MongoTreeRow(MongoTreeNode node, bool expanded, DocumentViewPalette palette) {
            Node = node;
            // Each depth level indents 10 units, with depth 1 flush left.
            Indent = new Thickness((node.Depth - 1) * 10, 0, 0, 0);
            // Hidden rather than Collapsed keeps the chevron's space reserved, so leaf labels line
            // up with container labels.
            ExpanderVisibility = node.IsContainer ? Visibility.Visible : Visibility.Hidden;
            ExpanderAngle = expanded ? 90 : 0;
            ChevronBrush = palette.TreeChevron;
            var look = Look(node.Kind, palette);
            Glyph = look.glyph; GlyphBrush = look.brush; GlyphSize = look.size; GlyphWeight = look.weight;
            Label = node.Label;
            LabelBrush = palette.Key;
            // Containers get no separator or value, and their ValueBrush stays null.
            if (!node.IsContainer) {
                Separator = " : ";
                Value = Display(node);
                ValueBrush = node.Kind switch {
                    MongoTreeKind.String => palette.String,
                    MongoTreeKind.Null or MongoTreeKind.Default => palette.Null,
                    _ => palette.Number,
                };
            }
        }

        /// <summary>
        /// Placeholder row. Its indent of parent.Depth*10 is what the node constructor gives a node
        /// one level deeper, so it lines up with the listed children.
        /// </summary>
        internal MongoTreeRow(MongoTreeNode parent, int shown, int remaining, DocumentViewPalette palette) {
            Node = parent;
            MoreStart = shown;
            Indent = new Thickness(parent.Depth * 10, 0, 0, 0);
            ExpanderVisibility = Visibility.Hidden;
            ChevronBrush = palette.TreeChevron;
            Glyph = "…"; GlyphBrush = palette.Ruler; GlyphSize = 13; GlyphWeight = FontWeights.Normal;
            Label = string.Format(CultureInfo.CurrentCulture, Localizer.Localized("Mongo_tree_more"), remaining);
            LabelBrush = palette.Ruler;
        }

        private static (string glyph, Brush brush, double size, FontWeight weight) Look(MongoTreeKind kind,
                                                                                          DocumentViewPalette palette)
            => kind switch {
                MongoTreeKind.Document or MongoTreeKind.Object => ("{}", palette.ObjectGlyph, 14, FontWeights.Normal),
                MongoTreeKind.Array => ("[]", palette.ArrayGlyph, 14, FontWeights.SemiBold),
                MongoTreeKind.String => ("Aa", palette.String, 9, FontWeights.Bold),
                MongoTreeKind.Number => ("#", palette.Number, 14, FontWeights.Bold),
                MongoTreeKind.Bool => ("✓", palette.Number, 14, FontWeights.Bold),
                _ => ("⊘", palette.Null, 13, FontWeights.Normal),
            };

        private static string Display(MongoTreeNode node) {
            if (node.Kind != MongoTreeKind.String) return node.DisplayValue(200);

            // Asking for 201 chars lets a result longer than 200 reveal that text was cut. Strings
            // also stop at the first line break and then always get an ellipsis, so ab, CR, LF, cd
            // shows as "ab...".
            var text = node.DisplayValue(201);
            bool text_truncated = text.Length > 200;
            int index = text.IndexOfAny(['\r', '\n']);
            if (index >= 0) { text = text.Substring(0, index); text_truncated = true; }
            else if (text_truncated) text = MongoTreeJson.Truncate(text, 200);
            // Embedded quotes are backslash-escaped so the quoted preview stays unambiguous.
            return "\"" + text.Replace("\"", "\\\"") + (text_truncated ? "...\"" : "\"");
        }

        internal MongoTreeNode Node { get; }
        public Thickness Indent { get; }
        public Visibility ExpanderVisibility { get; }
        public double ExpanderAngle { get; }
        public Brush ChevronBrush { get; }
        public string Glyph { get; }
        public Brush GlyphBrush { get; }
        public double GlyphSize { get; }
        public FontWeight GlyphWeight { get; }
        public string Label { get; }
        public Brush LabelBrush { get; }
        public Brush ValueBrush { get; }
    }
}
