// Stands in for LiveChartsCore.SkiaSharpView.WPF's CartesianChart control, which no registry here
// serves. A plain WPF control that hands the drawing to the served LiveChartsCore.SkiaSharpView
// (ChartImage.cs): an in-memory SKCartesianChart lays out and paints the series, axes and legend the app
// sets to a SkiaSharp image at the control's size, and the control shows that image (its Canvas is the
// control itself, its CoreChart that chart's core). It draws again when what the app sets, the series
// collection or its size changes, and raises UpdateFinished after each draw. The crosshair is drawn as
// two lines through the clicked point, which the app gives in data coordinates (placed through the
// chart's first X and Y axes). Left out: animations, tooltips, zooming and panning.
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using LiveChartsCore;
using LiveChartsCore.Drawing;
using LiveChartsCore.Kernel;
using LiveChartsCore.Kernel.Events;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView.SKCharts;
using DrawingContext = System.Windows.Media.DrawingContext;

namespace LiveChartsCore.SkiaSharpView.WPF
{
    public class CartesianChart : ChartImage
    {
        public enum ChartStyleOption
        {
            Line,
            Bar,
            Pie
        }

        public static readonly DependencyProperty SeriesProperty = DependencyProperty.Register(
            nameof(Series), typeof(IEnumerable<ISeries>), typeof(CartesianChart), new PropertyMetadata(null, OnSeriesChanged));

        public static readonly DependencyProperty XAxesProperty = DependencyProperty.Register(
            nameof(XAxes), typeof(IEnumerable<ICartesianAxis>), typeof(CartesianChart), new PropertyMetadata(null, OnChartChanged));

        public static readonly DependencyProperty YAxesProperty = DependencyProperty.Register(
            nameof(YAxes), typeof(IEnumerable<ICartesianAxis>), typeof(CartesianChart), new PropertyMetadata(null, OnChartChanged));

        private readonly SKCartesianChart chart;
        private bool drawing;
        private LvcPoint? chartClickedPoint;

        public CartesianChart() : this(new SKCartesianChart())
        {
        }

        private CartesianChart(SKCartesianChart chart) : base(chart)
        {
            this.chart = chart;
            chart.UpdateFinished += view =>
            {
                if (drawing)
                {
                    UpdateFinished?.Invoke(view);
                }
            };
        }

        public IEnumerable<ISeries> Series
        {
            get => (IEnumerable<ISeries>)GetValue(SeriesProperty);
            set => SetValue(SeriesProperty, value);
        }

        public IEnumerable<ICartesianAxis> XAxes
        {
            get => (IEnumerable<ICartesianAxis>)GetValue(XAxesProperty);
            set => SetValue(XAxesProperty, value);
        }

        public IEnumerable<ICartesianAxis> YAxes
        {
            get => (IEnumerable<ICartesianAxis>)GetValue(YAxesProperty);
            set => SetValue(YAxesProperty, value);
        }

        /// <summary>Raised after a chart update is drawn.</summary>
        public event ChartEventHandler UpdateFinished;

        /// <summary>Whether a click on the plot marks a point for the crosshair.</summary>
        public bool EnableCrosshairOnMouseClicked { get; set; }

        /// <summary>The point the crosshair is drawn at (data coordinates: row index, value), or null for none.</summary>
        public LvcPoint? ChartClickedPoint
        {
            get => chartClickedPoint;
            set
            {
                chartClickedPoint = value;
                InvalidateVisual();
            }
        }

        public ChartStyleOption ChartStyle { get; set; }

        /// <summary>Drops what the last data left on the chart: the crosshair point.</summary>
        public void Cleanup()
        {
            ChartClickedPoint = null;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            chart.Series = Series ?? new ISeries[0];
            if (XAxes != null)
            {
                chart.XAxes = XAxes;
            }
            if (YAxes != null)
            {
                chart.YAxes = YAxes;
            }
            chart.LegendTextPaint = LegendTextPaint;
            drawing = true;
            try
            {
                if (!Draw(drawingContext))
                {
                    return;
                }
            }
            finally
            {
                drawing = false;
            }
            if (chartClickedPoint is LvcPoint point && chart.CoreChart is CartesianChartEngine core
                && core.XAxes.Length > 0 && core.YAxes.Length > 0)
            {
                var pen = new Pen(Foreground ?? Brushes.Gray, 1);
                LvcPoint location = core.DrawMarginLocation;
                LvcSize size = core.DrawMarginSize;
                double x = core.XAxes[0].GetNextScaler(core).ToPixels(point.X);
                double y = core.YAxes[0].GetNextScaler(core).ToPixels(point.Y);
                drawingContext.DrawLine(pen, new Point(x, location.Y), new Point(x, location.Y + size.Height));
                drawingContext.DrawLine(pen, new Point(location.X, y), new Point(location.X + size.Width, y));
            }
        }
    }
}
