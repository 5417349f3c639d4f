/*
 * Draws a non-clickable rule one physical pixel tall, refitting its height when loaded and on each
 * DPI change.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MelsaVel.Source.Windows.Layout;

public sealed class AlertSeparator : Border
{
    public AlertSeparator()
    {
        this.SetResourceReference(Border.BackgroundProperty, "AppSeparatorBrush");
        IsHitTestVisible = false;
        SnapsToDevicePixels = true;
        Height = 1;

        Loaded += (_, _) => Fit(VisualTreeHelper.GetDpi(this));
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        Fit(newDpi);
    }

    /// <summary>
    /// Example: DpiScaleY 1.5 gives Height 0.667 units, one physical pixel.
    /// </summary>
    private void Fit(DpiScale dpi) => Height = 1.0 / dpi.DpiScaleY;
}
