/*
 * Defines a WPF attached CornerRadius property that any DependencyObject can carry, read and
 * written through the static Get and Set accessors.
 */
using System.Windows;

namespace MelsaVel.Source.Service
{
  public class CornerRadiusHook
  {
    /// <summary>
    /// Registered as an attached property owned by CornerRadiusHook, with a default radius of 4 on
    /// every corner.
    /// </summary>
    public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.RegisterAttached("CornerRadius", typeof(CornerRadius), typeof(CornerRadiusHook), new UIPropertyMetadata(new CornerRadius(4), OnCornerRadiusChanged));
    public static CornerRadius GetCornerRadius(DependencyObject obj)
    {
      return (CornerRadius)obj.GetValue(CornerRadiusProperty);
    }
    public static void SetCornerRadius(DependencyObject obj, CornerRadius value)
    {
      obj.SetValue(CornerRadiusProperty, value);
    }
    private static void OnCornerRadiusChanged(DependencyObject d, DependencyPropertyChangedEventArgs args)
    {
    }
  }
}
