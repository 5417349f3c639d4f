using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MelsaVel.Source.Utils;

/// <summary>
/// Shift + mouse wheel scrolls sideways: an attached switch for a ScrollViewer, or for a control
/// that holds one (an editor or a grid), whose first inner ScrollViewer is then scrolled.
/// </summary>
public static class ScrollViewerHelper
{
    public static readonly DependencyProperty ShiftWheelScrollsHorizontallyProperty = DependencyProperty.RegisterAttached("ShiftWheelScrollsHorizontally", typeof(bool), typeof(ScrollViewerHelper),
        new PropertyMetadata(false, OnShiftWheelScrollsHorizontallyChanged));

    public static bool GetShiftWheelScrollsHorizontally(DependencyObject obj)
    {
        return (bool)obj.GetValue(ShiftWheelScrollsHorizontallyProperty);
    }

    public static void SetShiftWheelScrollsHorizontally(DependencyObject obj, bool value)
    {
        obj.SetValue(ShiftWheelScrollsHorizontallyProperty, value);
    }

    private static void OnShiftWheelScrollsHorizontallyChanged(DependencyObject d, DependencyPropertyChangedEventArgs args)
    {
        if (d is not UIElement element)
            return;

        // Removing first keeps one subscription however often it is switched on.
        element.PreviewMouseWheel -= ElementPreviewMouseWheel;
        if ((bool)args.NewValue)
            element.PreviewMouseWheel += ElementPreviewMouseWheel;
    }

    private static void ElementPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Shift) != ModifierKeys.Shift)
            return;

        var scrollViewer = sender as ScrollViewer ?? FindScrollViewer(sender as DependencyObject);
        if (scrollViewer == null)
            return;

        // A wheel notch (120) moves as far as three line steps, the same as the vertical wheel.
        scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset - e.Delta / 120.0 * 48);
        e.Handled = true;
    }

    private static ScrollViewer FindScrollViewer(DependencyObject parent)
    {
        if (parent == null || (parent is not Visual && parent is not System.Windows.Media.Media3D.Visual3D))
            return null;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is ScrollViewer scrollViewer)
                return scrollViewer;
            var found = FindScrollViewer(child);
            if (found != null)
                return found;
        }
        return null;
    }
}
