using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MelsaVel.Source.Windows.Theme
{
    /// <summary>
    /// <c>th:IconProperty.Icon="Icons/Name.xaml"</c>: shows the drawing of an icon file of the app's resources
    /// (a XAML file whose root is an ImageSource) as the content of a button or other content control. A path
    /// that does not load leaves the content as it was. (The property field cannot carry the usual
    /// IconProperty name, which is the class's own.)
    /// </summary>
    public static class IconProperty
    {
        public static readonly DependencyProperty IconAttachedProperty =
            DependencyProperty.RegisterAttached("Icon", typeof(string), typeof(IconProperty),
                new PropertyMetadata(null, OnIconChanged));

        public static string GetIcon(DependencyObject element) { return (string)element.GetValue(IconAttachedProperty); }
        public static void SetIcon(DependencyObject element, string value) { element.SetValue(IconAttachedProperty, value); }

        private static void OnIconChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ContentControl control || e.NewValue is not string path || path.Length == 0) return;
            try
            {
                if (Application.LoadComponent(new Uri("/MelsaVel;component/" + path.TrimStart('/'), UriKind.Relative)) is ImageSource source)
                    control.Content = new Image { Source = source, Stretch = Stretch.Uniform };
            }
            catch (Exception)
            {
            }
        }
    }
}
