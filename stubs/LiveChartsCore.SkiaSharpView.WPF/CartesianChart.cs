// Stands in for LiveChartsCore.SkiaSharpView.WPF's CartesianChart control, which no registry here
// serves. A plain WPF control: it holds the series, axes, style and crosshair state the app sets and
// draws nothing, so it has no drawing surface (Canvas) and no core chart (CoreChart) — callers check
// Canvas before they touch CoreChart.
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using LiveChartsCore;
using LiveChartsCore.Drawing;
using LiveChartsCore.Kernel.Events;
using LiveChartsCore.Kernel.Sketches;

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
            nameof(Series), typeof(IEnumerable<ISeries>), typeof(CartesianChart), new PropertyMetadata(null));

        public static readonly DependencyProperty XAxesProperty = DependencyProperty.Register(
            nameof(XAxes), typeof(IEnumerable<ICartesianAxis>), typeof(CartesianChart), new PropertyMetadata(null));

        public static readonly DependencyProperty YAxesProperty = DependencyProperty.Register(
            nameof(YAxes), typeof(IEnumerable<ICartesianAxis>), typeof(CartesianChart), new PropertyMetadata(null));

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

        /// <summary>Raised after a chart update is drawn; this stand-in draws nothing.</summary>
        public event ChartEventHandler UpdateFinished;

        /// <summary>Whether a click on the plot marks a point for the crosshair.</summary>
        public bool EnableCrosshairOnMouseClicked { get; set; }

        /// <summary>The point the crosshair is drawn at, or null for none.</summary>
        public LvcPoint? ChartClickedPoint { get; set; }

        public ChartStyleOption ChartStyle { get; set; }

        /// <summary>The paint of the legend's text, which the app sets to follow the theme.</summary>
        public LiveChartsCore.Painting.Paint LegendTextPaint { get; set; }

        /// <summary>The drawing surface; null, since this stand-in draws nothing.</summary>
        public FrameworkElement Canvas { get; private set; }

        /// <summary>The core chart that measures and draws; null, since this stand-in draws nothing.</summary>
        public Chart CoreChart { get; private set; }

        /// <summary>Drops what the last data left on the chart: the crosshair point.</summary>
        public void Cleanup()
        {
            ChartClickedPoint = null;
        }
    }
}
