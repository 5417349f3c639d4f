/*
 * Scales fold-marker drawing sizes to the editor font size. Create maps a NaN or infinite size to
 * 12, clamps it to 12..48 and scales from a base of 12. For example, font 24 gives extent 24,
 * chevron radius 6 and stroke 2.5, while font 8 gives 12, 3 and 1.25.
 */
using System;

namespace ICSharpCode.AvalonEdit.Folding {
    public sealed class SqlFoldingMarkerMetrics {
        private const double MinimumFontSize = 12.0;
        private const double MaximumFontSize = 48.0;
        private const double BaselineFontSize = 12.0;

        private SqlFoldingMarkerMetrics(
            double extent,
            double chevronRadius,
            double strokeThickness) {
            Extent = extent;
            ChevronRadius = chevronRadius;
            StrokeThickness = strokeThickness;
        }

        public double Extent { get; private set; }
        public double ChevronRadius { get; private set; }
        public double StrokeThickness { get; private set; }

        public static SqlFoldingMarkerMetrics Create(double fontSize) {
            if (double.IsNaN(fontSize) || double.IsInfinity(fontSize)) {
                fontSize = BaselineFontSize;
            }
            var normalized = Math.Max(MinimumFontSize, Math.Min(MaximumFontSize, fontSize));
            var scale = normalized / BaselineFontSize;
            return new SqlFoldingMarkerMetrics(
                normalized,
                3.0 * scale,
                1.25 * scale);
        }
    }
}
