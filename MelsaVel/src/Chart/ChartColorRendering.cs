using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Drawing.Geometries;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.WPF;
using SkiaSharp;
using RectangleGeometry = LiveChartsCore.SkiaSharpView.Drawing.Geometries.RectangleGeometry;

namespace MelsaVel.Source.Chart
{
    /// <summary>
    /// The colours of the query-result and metrics charts: which colour each series or slice
    /// takes, and repainting series, axes and legends in place when the theme changes, since the
    /// preset colours (Chart0ColorBrush to Chart4ColorBrush) come from the theme.
    /// </summary>
    public static class ChartColorRendering
    {
        /// <summary>
        /// The first series takes the chosen colour; the next ones take the presets in turn after
        /// it (after the last preset for a custom colour), wrapping round.
        /// </summary>
        public static List<ChartColorSelection> CreateSeriesColors(ChartColorSelection first, int count)
        {
            var colors = new List<ChartColorSelection>();
            if (count <= 0)
                return colors;
            var start = first.Copy();
            start.ResolveForUse();
            colors.Add(start);
            int slot = start.Index >= 0 && start.Index < ChartColorSelection.PresetCount ? start.Index : -1;
            for (int i = 1; i < count; i++)
            {
                int index = ((slot + i) % ChartColorSelection.PresetCount + ChartColorSelection.PresetCount) % ChartColorSelection.PresetCount;
                colors.Add(ChartColorSelection.Preset(index));
            }
            return colors;
        }

        /// <summary>One preset per slice, in order, wrapping round after the last.</summary>
        public static List<ChartColorSelection> CreatePieColors(int count)
        {
            return Enumerable.Range(0, System.Math.Max(count, 0))
                .Select(i => ChartColorSelection.Preset(i % ChartColorSelection.PresetCount))
                .ToList();
        }

        /// <summary>
        /// Paints each series with its colour again (series i takes colors[i]), and its value
        /// labels in the text colour, or transparent when values are hidden. Stroke widths and
        /// dash effects stay as they are.
        /// </summary>
        public static void RefreshSeries(IEnumerable<ISeries> series, List<ChartColorSelection> colors, bool showValues)
        {
            if (series == null || colors == null)
                return;
            var text = showValues ? ToSK(ThemeColor("CommonTextBrush")) : SKColors.Transparent;
            int index = 0;
            foreach (var item in series)
            {
                if (index >= colors.Count)
                    break;
                var color = ToSK(colors[index].Brush.Color);
                switch (item)
                {
                    case LineSeries<double, RectangleGeometry> line:
                        Recolor(line.Stroke, color);
                        Recolor(line.GeometryFill, color);
                        Recolor(line.DataLabelsPaint, text);
                        break;
                    case ColumnSeries<double, RectangleGeometry> column:
                        Recolor(column.Fill, color);
                        Recolor(column.DataLabelsPaint, text);
                        break;
                    case PieSeries<double> pie:
                        Recolor(pie.Fill, color);
                        Recolor(pie.DataLabelsPaint, text);
                        break;
                }
                index++;
            }
        }

        /// <summary>Labels, separators and crosshair take the theme's colours again.</summary>
        public static void RefreshAxes(IEnumerable<Axis> axes)
        {
            if (axes == null)
                return;
            foreach (var axis in axes)
            {
                Recolor(axis.LabelsPaint, ToSK(ThemeColor("CommonTextBrush")));
                Recolor(axis.SeparatorsPaint, ToSK(ThemeColor("ControlBorderColorBrush")));
                Recolor(axis.CrosshairPaint, ToSK(ThemeColor("StatusColor2Brush")));
            }
        }

        public static void RefreshLegend(CartesianChart chart)
        {
            if (chart != null)
                chart.LegendTextPaint = new SolidColorPaint(ToSK(ThemeColor("CommonTextBrush")));
        }

        public static void RefreshLegend(PieChart chart)
        {
            if (chart != null)
                chart.LegendTextPaint = new SolidColorPaint(ToSK(ThemeColor("CommonTextBrush")));
        }

        private static void Recolor(LiveChartsCore.Painting.Paint paint, SKColor color)
        {
            if (paint is SolidColorPaint solid)
                solid.Color = color;
        }

        private static Color ThemeColor(string key)
        {
            return (Application.Current?.TryFindResource(key) as SolidColorBrush)?.Color ?? Colors.Gray;
        }

        private static SKColor ToSK(Color color)
        {
            return new SKColor(color.R, color.G, color.B, color.A);
        }
    }
}
