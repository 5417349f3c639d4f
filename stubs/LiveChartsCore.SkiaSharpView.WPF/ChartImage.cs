// Part of the stand-in for LiveChartsCore.SkiaSharpView.WPF (see CartesianChart.cs): what the two chart
// controls share. An in-memory chart of the served LiveChartsCore.SkiaSharpView paints the series the
// control holds at the control's size, and the control draws that image as a WPF bitmap; a change of
// the series, of their collection or of the legend paint draws it again.
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LiveChartsCore.SkiaSharpView.SKCharts;
using SkiaSharp;
using DrawingContext = System.Windows.Media.DrawingContext;

namespace LiveChartsCore.SkiaSharpView.WPF
{
    public abstract class ChartImage : Control
    {
        private readonly InMemorySkiaSharpChart chart;
        private LiveChartsCore.Painting.Paint legendTextPaint;

        protected ChartImage(InMemorySkiaSharpChart chart)
        {
            this.chart = chart;
            Canvas = this;
            CoreChart = chart.CoreChart;
        }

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

        protected static void OnChartChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ChartImage)d).InvalidateVisual();
        }

        protected static void OnSeriesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (ChartImage)d;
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

        /// <summary>Paints the chart at the control's size and draws it; false when there is no room.</summary>
        protected bool Draw(DrawingContext drawingContext)
        {
            int width = (int)ActualWidth, height = (int)ActualHeight;
            if (width <= 0 || height <= 0)
            {
                return false;
            }
            chart.Width = width;
            chart.Height = height;
            chart.Background = SKColors.Transparent;
            var pixels = new byte[width * height * 4];
            using (SKImage image = chart.GetImage())
            {
                var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
                var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
                try
                {
                    image.ReadPixels(info, handle.AddrOfPinnedObject(), width * 4, 0, 0);
                }
                finally
                {
                    handle.Free();
                }
            }
            BitmapSource bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Pbgra32, null, pixels, width * 4);
            drawingContext.DrawImage(bitmap, new Rect(0, 0, width, height));
            return true;
        }
    }
}
