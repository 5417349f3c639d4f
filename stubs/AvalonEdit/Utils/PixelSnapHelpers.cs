// Stands in for AvalonEdit's PixelSnapHelpers: rounding to device pixels.
using System;
using System.Windows;
using System.Windows.Media;

namespace ICSharpCode.AvalonEdit.Utils
{
    public static class PixelSnapHelpers
    {
        /// <summary>Size of a device pixel in device-independent units (1 x 1 when not on screen).</summary>
        public static Size GetPixelSize(Visual visual)
        {
            if (visual == null) throw new ArgumentNullException("visual");
            PresentationSource source = PresentationSource.FromVisual(visual);
            if (source != null && source.CompositionTarget != null) {
                Matrix matrix = source.CompositionTarget.TransformFromDevice;
                return new Size(matrix.M11, matrix.M22);
            }
            return new Size(1, 1);
        }

        /// <summary>Aligns a value to the middle of a pixel (for 1-pixel lines).</summary>
        public static double PixelAlign(double value, double pixelSize)
        {
            return pixelSize * (Math.Round(value / pixelSize + 0.5, MidpointRounding.AwayFromZero) - 0.5);
        }

        /// <summary>Rounds a value to whole pixels.</summary>
        public static double Round(double value, double pixelSize)
        {
            return pixelSize * Math.Round(value / pixelSize, MidpointRounding.AwayFromZero);
        }
    }
}
