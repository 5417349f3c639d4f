/*
 * Declares three attached properties, a corner radius and a horizontal and a vertical item
 * alignment, which XAML can set on a UIElement and read back through the paired static Get and Set
 * methods. Each is registered with FrameworkPropertyMetadataOptions.Inherits, so a value set on
 * one element flows down to its descendants unless they set their own.
 */
using System.Windows;

namespace MelsaVel.Source.Service;

public class ComboBoxHooks
{
    /// <summary>
    /// Defaults to a zero radius on all four corners.
    /// </summary>
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.RegisterAttached(
            "CornerRadius",
            typeof(CornerRadius),
            typeof(ComboBoxHooks),
            new FrameworkPropertyMetadata(new CornerRadius(0), FrameworkPropertyMetadataOptions.Inherits));

    public static void SetCornerRadius(UIElement element, CornerRadius value)
    {
        element.SetValue(CornerRadiusProperty, value);
    }

    public static CornerRadius GetCornerRadius(UIElement element)
    {
        return (CornerRadius)element.GetValue(CornerRadiusProperty);
    }

    /// <summary>
    /// Defaults to Left. The getter's cast relies on the stored value being a HorizontalAlignment,
    /// which the registered property type enforces on set.
    /// </summary>
    public static readonly DependencyProperty ItemHorizontalAlignmentProperty =
        DependencyProperty.RegisterAttached(
            "ItemHorizontalAlignment",
            typeof(HorizontalAlignment),
            typeof(ComboBoxHooks),
            new FrameworkPropertyMetadata(HorizontalAlignment.Left, FrameworkPropertyMetadataOptions.Inherits));

    public static void SetItemHorizontalAlignment(UIElement element, HorizontalAlignment value)
    {
        element.SetValue(ItemHorizontalAlignmentProperty, value);
    }

    public static HorizontalAlignment GetItemHorizontalAlignment(UIElement element)
    {
        return (HorizontalAlignment)element.GetValue(ItemHorizontalAlignmentProperty);
    }

    /// <summary>
    /// Defaults to Center, unlike the horizontal property's Left.
    /// </summary>
    public static readonly DependencyProperty ItemVerticalAlignmentProperty =
        DependencyProperty.RegisterAttached(
            "ItemVerticalAlignment",
            typeof(VerticalAlignment),
            typeof(ComboBoxHooks),
            new FrameworkPropertyMetadata(VerticalAlignment.Center, FrameworkPropertyMetadataOptions.Inherits));

    public static void SetItemVerticalAlignment(UIElement element, VerticalAlignment value)
    {
        element.SetValue(ItemVerticalAlignmentProperty, value);
    }

    public static VerticalAlignment GetItemVerticalAlignment(UIElement element)
    {
        return (VerticalAlignment)element.GetValue(ItemVerticalAlignmentProperty);
    }
}
