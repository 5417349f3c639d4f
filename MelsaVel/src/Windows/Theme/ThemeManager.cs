using System.Windows;
using System.Windows.Documents;

namespace MelsaVel.Source.Windows.Theme
{
    /// <summary>
    /// XAML helper for windows that take their look from the application theme. With
    /// <c>th:ThemeManager.AutoLoad="True"</c> an element's text colour follows the theme's CommonTextBrush,
    /// through a resource reference, so it also follows later theme switches.
    /// </summary>
    public static class ThemeManager
    {
        public static readonly DependencyProperty AutoLoadProperty =
            DependencyProperty.RegisterAttached("AutoLoad", typeof(bool), typeof(ThemeManager),
                new PropertyMetadata(false, OnAutoLoadChanged));

        public static bool GetAutoLoad(DependencyObject element) { return (bool)element.GetValue(AutoLoadProperty); }
        public static void SetAutoLoad(DependencyObject element, bool value) { element.SetValue(AutoLoadProperty, value); }

        private static void OnAutoLoadChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is FrameworkElement element && (bool)e.NewValue)
                element.SetResourceReference(TextElement.ForegroundProperty, "CommonTextBrush");
        }
    }
}
