/*
 * Declares attached properties that any DependencyObject can carry for text box styling: a corner
 * radius, a placeholder with its font size and margin offset, clear-button and magnify-icon
 * switches, and leading and trailing content. Each static Get/Set pair follows the accessor
 * convention XAML uses to set an attached property by its registered name. The class only stores
 * values and registers no change callbacks, so whatever displays them has to read them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace MelsaVel.Source.Service;

public static class TextBoxHooks
{
    /// <summary>
    /// An element with no value set reports a radius of 4.
    /// </summary>
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.RegisterAttached(
            "CornerRadius",
            typeof(CornerRadius),
            typeof(TextBoxHooks),
            new PropertyMetadata(new CornerRadius(4)));

    public static void SetCornerRadius(DependencyObject obj, CornerRadius value)
    {
        obj.SetValue(CornerRadiusProperty, value);
    }
    public static CornerRadius GetCornerRadius(DependencyObject obj)
    {
        return (CornerRadius)obj.GetValue(CornerRadiusProperty);
    }

    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.RegisterAttached(
            "Placeholder",
            typeof(string),
            typeof(TextBoxHooks),
            new PropertyMetadata(string.Empty));

    public static void SetPlaceholder(DependencyObject obj, string value)
    {
        obj.SetValue(PlaceholderProperty, value);
    }

    public static string GetPlaceholder(DependencyObject obj)
    {
        return (string)obj.GetValue(PlaceholderProperty);
    }

    /// <summary>
    /// The default must be the double 12.0. A boxed int would fail the type check at registration
    /// and throw.
    /// </summary>
    public static readonly DependencyProperty PlaceholderFontSizeProperty =
        DependencyProperty.RegisterAttached(
            "PlaceholderFontSize",
            typeof(double),
            typeof(TextBoxHooks),
            new PropertyMetadata(12.0));

    public static void SetPlaceholderFontSize(DependencyObject obj, double value)
    {
        obj.SetValue(PlaceholderFontSizeProperty, value);
    }

    public static double GetPlaceholderFontSize(DependencyObject obj)
    {
        return (double)obj.GetValue(PlaceholderFontSizeProperty);
    }

    /// <summary>
    /// The default (1,0,0,0) matches the fallback in PlaceholderMarginConverter. A change
    /// invalidates the measure and arrange of the element it is set on, not just its rendering.
    /// </summary>
    public static readonly DependencyProperty PlaceholderMarginOffsetProperty =
        DependencyProperty.RegisterAttached(
            "PlaceholderMarginOffset",
            typeof(Thickness),
            typeof(TextBoxHooks),
            new FrameworkPropertyMetadata(
                new Thickness(1, 0, 0, 0),
                FrameworkPropertyMetadataOptions.AffectsMeasure |
                FrameworkPropertyMetadataOptions.AffectsArrange));

    public static void SetPlaceholderMarginOffset(DependencyObject obj, Thickness value)
    {
        obj.SetValue(PlaceholderMarginOffsetProperty, value);
    }

    public static Thickness GetPlaceholderMarginOffset(DependencyObject obj)
    {
        return (Thickness)obj.GetValue(PlaceholderMarginOffsetProperty);
    }

    /// <summary>
    /// Off unless an element opts in.
    /// </summary>
    public static readonly DependencyProperty IsClearButtonEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsClearButtonEnabled",
            typeof(bool),
            typeof(TextBoxHooks),
            new PropertyMetadata(false));

    public static void SetIsClearButtonEnabled(DependencyObject obj, bool value)
    {
        obj.SetValue(IsClearButtonEnabledProperty, value);
    }

    public static bool GetIsClearButtonEnabled(DependencyObject obj)
    {
        return (bool)obj.GetValue(IsClearButtonEnabledProperty);
    }

    /// <summary>
    /// No flags are passed, so a change doesn't itself invalidate layout.
    /// </summary>
    public static readonly DependencyProperty IsMagnifyIconVisibleProperty =
        DependencyProperty.RegisterAttached(
            "IsMagnifyIconVisible",
            typeof(bool),
            typeof(TextBoxHooks),
            new FrameworkPropertyMetadata(
                false));

    public static bool GetIsMagnifyIconVisible(DependencyObject obj)
    {
        return (bool)obj.GetValue(IsMagnifyIconVisibleProperty);
    }

    public static void SetIsMagnifyIconVisible(DependencyObject obj, bool value)
    {
        obj.SetValue(IsMagnifyIconVisibleProperty, value);
    }

    /// <summary>
    /// Typed object so it can hold text or an element; the default is null.
    /// </summary>
    public static readonly DependencyProperty TrailingContentProperty =
        DependencyProperty.RegisterAttached(
            "TrailingContent",
            typeof(object),
            typeof(TextBoxHooks),
            new PropertyMetadata(null));

    public static void SetTrailingContent(DependencyObject obj, object value) =>
        obj.SetValue(TrailingContentProperty, value);

    public static object GetTrailingContent(DependencyObject obj) =>
        obj.GetValue(TrailingContentProperty);

    /// <summary>
    /// Works like TrailingContent, for the opposite side.
    /// </summary>
    public static readonly DependencyProperty LeadingContentProperty =
    DependencyProperty.RegisterAttached(
        "LeadingContent",
        typeof(object),
        typeof(TextBoxHooks),
        new PropertyMetadata(null));

    public static void SetLeadingContent(DependencyObject obj, object value) =>
        obj.SetValue(LeadingContentProperty, value);

    public static object GetLeadingContent(DependencyObject obj) =>
        obj.GetValue(LeadingContentProperty);

}
