// Stands in for LiveChartsCore.SkiaSharpView.WPF's PieChart control, which no registry here serves.
// A plain WPF control: it holds the series the app sets and draws nothing, so it has no drawing
// surface (Canvas) and no core chart (CoreChart), and no point is ever clicked on it.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using LiveChartsCore;
using LiveChartsCore.Kernel;

namespace LiveChartsCore.SkiaSharpView.WPF
{
    public class PieChart : Control
    {
        public static readonly DependencyProperty SeriesProperty = DependencyProperty.Register(
            nameof(Series), typeof(IEnumerable<ISeries>), typeof(PieChart), new PropertyMetadata(null));

        public IEnumerable<ISeries> Series
        {
            get => (IEnumerable<ISeries>)GetValue(SeriesProperty);
            set => SetValue(SeriesProperty, value);
        }

        /// <summary>Raised with the points under a click on the chart.</summary>
        public event Action<ChartPoint[]> OnChartPointClicked;

        /// <summary>The paint of the legend's text, which the app sets to follow the theme.</summary>
        public LiveChartsCore.Painting.Paint LegendTextPaint { get; set; }

        /// <summary>The drawing surface; null, since this stand-in draws nothing.</summary>
        public FrameworkElement Canvas { get; private set; }

        /// <summary>The core chart that measures and draws; null, since this stand-in draws nothing.</summary>
        public Chart CoreChart { get; private set; }
    }
}
