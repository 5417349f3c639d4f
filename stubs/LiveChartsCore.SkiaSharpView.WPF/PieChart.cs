// Stands in for LiveChartsCore.SkiaSharpView.WPF's PieChart control, which no registry here serves.
// A plain WPF control that hands the drawing to the served LiveChartsCore.SkiaSharpView (ChartImage.cs):
// an in-memory SKPieChart paints the series and legend the app sets to a SkiaSharp image at the
// control's size, and the control shows that image (its Canvas is the control itself, its CoreChart
// that chart's core). It draws again when the series, their collection or its size changes, and a left
// click raises OnChartPointClicked with the points that chart finds under it. Left out: animations and
// tooltips.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using LiveChartsCore;
using LiveChartsCore.Drawing;
using LiveChartsCore.Kernel;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView.SKCharts;
using DrawingContext = System.Windows.Media.DrawingContext;

namespace LiveChartsCore.SkiaSharpView.WPF
{
    public class PieChart : ChartImage
    {
        public static readonly DependencyProperty SeriesProperty = DependencyProperty.Register(
            nameof(Series), typeof(IEnumerable<ISeries>), typeof(PieChart), new PropertyMetadata(null, OnSeriesChanged));

        private readonly SKPieChart chart;

        public PieChart() : this(new SKPieChart())
        {
        }

        private PieChart(SKPieChart chart) : base(chart)
        {
            this.chart = chart;
        }

        public IEnumerable<ISeries> Series
        {
            get => (IEnumerable<ISeries>)GetValue(SeriesProperty);
            set => SetValue(SeriesProperty, value);
        }

        /// <summary>Raised with the points under a click on the chart.</summary>
        public event Action<ChartPoint[]> OnChartPointClicked;

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            chart.Series = Series ?? new ISeries[0];
            chart.LegendTextPaint = LegendTextPaint;
            Draw(drawingContext);
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            Point position = e.GetPosition(this);
            ChartPoint[] points = chart.GetPointsAt(new LvcPointD(position.X, position.Y), FindingStrategy.Automatic, FindPointFor.PointerDownEvent).ToArray();
            OnChartPointClicked?.Invoke(points);
        }
    }
}
