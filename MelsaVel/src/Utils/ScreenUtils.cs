/*
 * Compares the WPF work area with the primary screen's WinForms pixel working area to get width
 * and height ratios, and uses those ratios to convert points and to find which monitor's working
 * area contains a point. All three methods derive the same ratios from the primary screen only.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

using System.Linq;

namespace MelsaVel.Source.Utils;

internal class ScreenUtils
{
    public static Screen[] AllScreens => Screen.AllScreens;

    public static (double, double) ScreenScaling()
    {
        // Ratio of the WPF work area (device-independent units) to the primary screen's pixel
        // working area. At 150% scaling, a 2560-pixel-wide area reports about 1706.7 units, giving
        // 0.667.
        var scalingX = SystemParameters.WorkArea.Width / System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Width;
        var scalingY = SystemParameters.WorkArea.Height / System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Height;

        return (scalingX, scalingY);
    }

    public static Rect WorkingAreaAt(Point point)
    {
        // With a single screen, or when no scaled screen contains the point, the primary work area
        // is returned instead.
        if (AllScreens.Count() > 1)
        {
            var screens = Screen.AllScreens.ToList();
            if (Screen.PrimaryScreen.WorkingArea.Width > 0 && Screen.PrimaryScreen.WorkingArea.Height > 0)
            {
                var scalingX = SystemParameters.WorkArea.Width / System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Width;
                var scalingY = SystemParameters.WorkArea.Height / System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Height;

                // Every monitor is scaled by the primary's ratios, and the first monitor whose
                // scaled area contains the point wins; the point must already be in those scaled
                // units.
                foreach (var screen in screens)
                {
                    var scaledWorkingArea = new Rect(
                        screen.WorkingArea.X * scalingX,
                        screen.WorkingArea.Y * scalingY,
                        screen.WorkingArea.Width * scalingX,
                        screen.WorkingArea.Height * scalingY
                    );

                    if (scaledWorkingArea.Contains(point))
                    {
                        return scaledWorkingArea;
                    }
                }
            }
        }

        return System.Windows.SystemParameters.WorkArea;
    }

    public static Point GetActualFromPointInScreen(Point pointToScreen)
    {
        var scalingX = SystemParameters.WorkArea.Width / System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Width;
        var scalingY = SystemParameters.WorkArea.Height / System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Height;
        
        // Multiplies by the same ratios, e.g. pixel point (1500, 900) at 0.667 becomes about
        // (1000, 600).
        return new (pointToScreen.X * scalingX, pointToScreen.Y * scalingY);
    }


}
