// Stands in for LiveChartsCore.SkiaSharpView.WPF's CartesianChart control, which no registry here
// serves. A plain WPF control that hands the drawing to the served LiveChartsCore.SkiaSharpView: an
// in-memory SKCartesianChart lays out and paints the series, axes and legend the app sets to a SkiaSharp
// image at the control's size, and the control shows that image (its Canvas is the control itself, its
// CoreChart that chart's core). It draws again when what the app sets, the series collection or its size
// changes, and raises UpdateFinished after each draw. The crosshair is drawn as two lines through the
// clicked point. Left out: animations, tooltips, zooming and panning.
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DrawingContext = System.Windows.Media.DrawingContext;
using LiveChartsCore;
using LiveChartsCore.Drawing;
using LiveChartsCore.Kernel.Events;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView.SKCharts;

namespace LiveChartsCore.SkiaSharpView.WPF
{
    public class CartesianChart : Control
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

        private readonly SKCartesianChart chart = new SKCartesianChart();
        private bool drawing;
        private LvcPoint? chartClickedPoint;
        private LiveChartsCore.Painting.Paint legendTextPaint;

        public CartesianChart()
        {
            Canvas = this;
            CoreChart = chart.CoreChart;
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

        /// <summary>The point the crosshair is drawn at, or null for none.</summary>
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

        /// <summary>The paint of the legend's text, which the app sets to follow the theme.</summary>
        public LiveChartsCore.Painting.Paint LegendTextPaint
        {
            get => legendTextPaint;
            set
            {
                legendTextPaint = value;
                InvalidateVisual();
            }
        }

        /// <summary>The drawing surface: the control itself, whose pixels are the chart's.</summary>
        public FrameworkElement Canvas { get; private set; }

        /// <summary>The core chart that measures the drawn image.</summary>
        public Chart CoreChart { get; private set; }

        /// <summary>Drops what the last data left on the chart: the crosshair point.</summary>
        public void Cleanup()
        {
            ChartClickedPoint = null;
        }

        private static void OnChartChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((CartesianChart)d).InvalidateVisual();
        }

        private static void OnSeriesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (CartesianChart)d;
            if (e.OldValue is INotifyCollectionChanged old)
            {
                old.CollectionChanged -= control.OnSeriesCollectionChanged;
            }
            if (e.NewValue is INotifyCollectionChanged added)
            {
                added.CollectionChanged += control.OnSeriesCollectionChanged;
            }
            control.InvalidateVisual();
        }

        private void OnSeriesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            InvalidateVisual();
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
            chart.LegendTextPaint = legendTextPaint;
            drawing = true;
            try
            {
                if (!ChartImage.Draw(chart, this, drawingContext))
                {
                    return;
                }
            }
            finally
            {
                drawing = false;
            }
            if (chartClickedPoint is LvcPoint point && chart.CoreChart is CartesianChartEngine core)
            {
                var pen = new Pen(Foreground ?? Brushes.Gray, 1);
                LvcPoint location = core.DrawMarginLocation;
                LvcSize size = core.DrawMarginSize;
                drawingContext.DrawLine(pen, new Point(point.X, location.Y), new Point(point.X, location.Y + size.Height));
                drawingContext.DrawLine(pen, new Point(location.X, point.Y), new Point(location.X + size.Width, point.Y));
            }
        }
    }
}
