/*
 * Lays out two children side by side: child 0 (the type) on the left and child 1 (the name) after
 * it, separated by Gap. The type gets its unconstrained width, capped so it never exceeds the
 * panel width minus Gap, and the name gets whatever width is left. MeasureOverride and
 * ArrangeOverride compute the same split, so both passes agree.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    public sealed class ColumnNameTypePanel : Panel
    {
        public const double DefaultGap = 8;

        /// <summary>
        /// Changing Gap invalidates both measure and arrange, so the split is recomputed.
        /// </summary>
        public static readonly DependencyProperty GapProperty =
            DependencyProperty.Register(nameof(Gap), typeof(double), typeof(ColumnNameTypePanel),
                new FrameworkPropertyMetadata(DefaultGap,
                    FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

        public double Gap
        {
            get => (double)GetValue(GapProperty);
            set => SetValue(GapProperty, value);
        }

        protected override Size MeasureOverride(Size constraint)
        {
            // Only indices 0 and 1 are ever measured or arranged, so any further children are
            // ignored.
            if (InternalChildren.Count < 2)
            {
                return new Size(0, 0);
            }

            var type = InternalChildren[0];
            var name = InternalChildren[1];
            var height = constraint.Height;

            type.Measure(new Size(double.PositiveInfinity, height));
            var desiredTypeWidth = type.DesiredSize.Width;

            // With unbounded width, both children are measured unbounded and the panel reports
            // zero width and the taller child's height.
            if (double.IsPositiveInfinity(constraint.Width))
            {
                name.Measure(new Size(double.PositiveInfinity, height));
                var unlimitedHeight = Math.Max(type.DesiredSize.Height, name.DesiredSize.Height);
                return new Size(0, unlimitedHeight);
            }

            var total = constraint.Width;
            // Type takes its 1-line width, but never starves the Name column.
            var typeWidth = Math.Min(desiredTypeWidth, Math.Max(0, total - Gap));
            // Example: total 200, Gap 8, type wants 50 gives typeWidth 50 and nameWidth 142; if
            // type wants 300, it gets 192 and the name gets 0.
            var nameWidth = Math.Max(0, total - typeWidth - Gap);

            type.Measure(new Size(typeWidth, height));
            name.Measure(new Size(nameWidth, height));

            var measuredHeight = Math.Max(type.DesiredSize.Height, name.DesiredSize.Height);
            // Reports the full available width, not the sum of the children's widths.
            return new Size(total, measuredHeight);
        }

        protected override Size ArrangeOverride(Size arrangeSize)
        {
            if (InternalChildren.Count < 2)
            {
                return arrangeSize;
            }

            var type = InternalChildren[0];
            var name = InternalChildren[1];
            var total = arrangeSize.Width;
            var height = arrangeSize.Height;

            // Re-measure with the final width to keep DesiredSize in sync with arranged rects.
            type.Measure(new Size(double.PositiveInfinity, height));
            var desiredTypeWidth = type.DesiredSize.Width;
            var typeWidth = Math.Min(desiredTypeWidth, Math.Max(0, total - Gap));
            var nameWidth = Math.Max(0, total - typeWidth - Gap);

            type.Measure(new Size(typeWidth, height));
            name.Measure(new Size(nameWidth, height));

            type.Arrange(new Rect(0, 0, typeWidth, height));
            // The name starts after the type plus the gap, for example at x = 58 in the 200-wide
            // case.
            name.Arrange(new Rect(typeWidth + Gap, 0, nameWidth, height));

            return arrangeSize;
        }
    }
}
