/*
 * Registers an attached boolean IsSelected property, false by default, which can be set on and
 * read from any DependencyObject, with a callback registered for each value change.
 */
using System.Windows;

namespace MelsaVel.Source.Service;

public static class HookButton
{
    public static readonly DependencyProperty IsSelectedProperty =
        DependencyProperty.RegisterAttached("IsSelected", typeof(bool), typeof(HookButton),
            new UIPropertyMetadata(false, OnIsSelectedChanged));

    public static bool GetIsSelected(DependencyObject obj) => (bool)obj.GetValue(IsSelectedProperty);
    public static void SetIsSelected(DependencyObject obj, bool value) => obj.SetValue(IsSelectedProperty, value);

    private static void OnIsSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs args)
    {
    }
}
