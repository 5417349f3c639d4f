// Part of the stand-in for LiveChartsCore.SkiaSharpView.WPF (see CartesianChart.cs): turns the image an
// in-memory chart of the served LiveChartsCore.SkiaSharpView paints into a WPF bitmap of the same size.
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LiveChartsCore.SkiaSharpView.SKCharts;
using SkiaSharp;

namespace LiveChartsCore.SkiaSharpView.WPF
{
    internal static class ChartImage
    {
        /// <summary>Paints the chart at the element's size and draws it; false when there is no room.</summary>
        public static bool Draw(InMemorySkiaSharpChart chart, FrameworkElement element, DrawingContext drawingContext)
        {
            int width = (int)element.ActualWidth, height = (int)element.ActualHeight;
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
                var handle = System.Runtime.InteropServices.GCHandle.Alloc(pixels, System.Runtime.InteropServices.GCHandleType.Pinned);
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
