// Stands in for LiveChartsCore.SkiaSharpView.WPF's PieChart control, which no registry here serves.
// A plain WPF control that hands the drawing to the served LiveChartsCore.SkiaSharpView: an in-memory
// SKPieChart paints the series and legend the app sets to a SkiaSharp image at the control's size, and
// the control shows that image (its Canvas is the control itself, its CoreChart that chart's core). It
// draws again when the series, their collection or its size changes, and a left click raises
// OnChartPointClicked with the points that chart finds under it. Left out: animations and tooltips.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DrawingContext = System.Windows.Media.DrawingContext;
using LiveChartsCore;
using LiveChartsCore.Drawing;
using LiveChartsCore.Kernel;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView.SKCharts;

namespace LiveChartsCore.SkiaSharpView.WPF
{
    public class PieChart : Control
    {
        public static readonly DependencyProperty SeriesProperty = DependencyProperty.Register(
            nameof(Series), typeof(IEnumerable<ISeries>), typeof(PieChart), new PropertyMetadata(null, OnSeriesChanged));

        private readonly SKPieChart chart = new SKPieChart();
        private LiveChartsCore.Painting.Paint legendTextPaint;

        public PieChart()
        {
            Canvas = this;
            CoreChart = chart.CoreChart;
        }

        public IEnumerable<ISeries> Series
        {
            get => (IEnumerable<ISeries>)GetValue(SeriesProperty);
            set => SetValue(SeriesProperty, value);
        }

        /// <summary>Raised with the points under a click on the chart.</summary>
        public event Action<ChartPoint[]> OnChartPointClicked;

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

        private static void OnSeriesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (PieChart)d;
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
            chart.LegendTextPaint = legendTextPaint;
            ChartImage.Draw(chart, this, drawingContext);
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
