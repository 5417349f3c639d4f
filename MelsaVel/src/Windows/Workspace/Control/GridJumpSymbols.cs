/*
 * Provides frozen vector symbols in a 16-unit box for the jump list rows. Column and Hidden prefer
 * the application's themed drawing icons, scaled and centred. When a resource is missing, they use
 * inline path data widened into filled outlines. The resource lookup runs only once, when the
 * static fields are initialised, so an icon missing at that point keeps the fallback from then on.
 */
using System.Windows.Media;

namespace MelsaVel.Source.Windows.Workspace.Control {
    internal static class GridJumpSymbols {
        /// <summary>
        /// The icon is scaled from a 16-unit viewport down to 14.
        /// </summary>
        internal static readonly Geometry Column =
            Icon("CompletionColumnIcon", 16, 14) ??                       // the grid-column icon
            Line(Make("M2.5,3 H13.5 V13 H2.5 Z M2.5,6.5 H13.5 M2.5,9.75 H13.5 M6.2,3 V13 M9.8,3 V13"));
        internal static readonly Geometry Hidden =
            StruckOut(Icon("PreviewIcon", 24, 13.5) ??                    // the eye, crossed out
                Line(Make("M1.5,8 C3.5,4.6 12.5,4.6 14.5,8 C12.5,11.4 3.5,11.4 1.5,8 Z M8,6.3 A1.7,1.7 0 1 1 7.99,6.3 Z")),
                Make("M2.5,13.5 L13.5,2.5"));
        /// <summary>
        /// GoToRow and TableRow stay raw stroke paths, not widened outlines, so IsFilled reports
        /// them as not filled.
        /// </summary>
        internal static readonly Geometry GoToRow = Make("M8,2 V11 M4.5,7.5 L8,11 L11.5,7.5 M3,14 H13");
        internal static readonly Geometry TableRow = Make("M4,1.5 H9.5 L12.5,4.5 V14.5 H4 Z M9.5,1.5 V4.5 H12.5 M6,8 H10.5 M6,10.5 H10.5 M6,13 H9");

        // Decided by identity: a geometry carries nothing that says whether its artwork is filled.
        internal static bool IsFilled(Geometry symbol) =>
            ReferenceEquals(symbol, Column) || ReferenceEquals(symbol, Hidden);

        private static Geometry Make(string data) {
            var geometry = Geometry.Parse(data);
            geometry.Freeze();
            return geometry;
        }

        // The glyph's outline is taken from the themed drawing resource; fully transparent fills
        // are left out.
        private static Geometry Icon(string key, double viewport, double size) {
            // Returns null when there is no application or the key does not name a DrawingImage,
            // which lets the caller fall back.
            if (System.Windows.Application.Current?.TryFindResource(key) is not DrawingImage image) return null;
            var group = new GeometryGroup { FillRule = FillRule.Nonzero };
            Collect(image.Drawing, group);
            if (group.Children.Count == 0) return null;
            // For PreviewIcon, factor is 13.5 / 24 = 0.5625 and inset is 1.25, which centres the
            // glyph in the 16-unit box.
            double factor = size / viewport, inset = (16 - size) / 2;
            group.Transform = new MatrixTransform(factor, 0, 0, factor, inset, inset);
            group.Freeze();
            return group;
        }

        private static void Collect(Drawing drawing, GeometryGroup group) {
            if (drawing is GeometryDrawing geometryDrawing) {
                // A geometry is kept if it is stroked or its fill is anything but a fully
                // transparent solid brush, including a null brush. The clone keeps the frozen
                // group from sharing the resource's geometry.
                if (geometryDrawing.Geometry is not null
                 && (geometryDrawing.Pen != null || geometryDrawing.Brush is not SolidColorBrush { Color.A: 0 }))
                    group.Children.Add(geometryDrawing.Geometry.CloneCurrentValue());
            } else if (drawing is DrawingGroup inner)
                foreach (var child in inner.Children) Collect(child, group);
        }

        /// <summary>
        /// Widening with round caps and joins turns a stroke path into a closed outline that can be
        /// filled.
        /// </summary>
        private static Geometry Line(Geometry geometry, double thickness = 1.2) {
            var pen = new Pen(Brushes.Black, thickness) {
                StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round
            };
            var line = geometry.GetWidenedPathGeometry(pen);
            line.Freeze();
            return line;
        }

        // A hole in the shape beats painting the line on top: the background shows through, so the
        // muted colour needs no hand-tuning.
        private static Geometry StruckOut(Geometry shape, Geometry slash) {
            // A 3.2-wide slash is cut out and a 1.2-wide slash is added back, which leaves a gap
            // along each side of the line.
            var knockedOut = Geometry.Combine(shape, Line(slash, 3.2), GeometryCombineMode.Exclude, null);
            var result = Geometry.Combine(knockedOut, Line(slash), GeometryCombineMode.Union, null);
            result.Freeze();
            return result;
        }
    }
}
