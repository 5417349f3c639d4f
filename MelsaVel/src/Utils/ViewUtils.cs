using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace MelsaVel.Source.Utils
{
    /// <summary>
    /// Walks the WPF visual tree (up to an ancestor, down to a descendant) and measures text.
    /// </summary>
    public static class ViewUtils
    {
        /// <summary>The nearest visual ancestor of type T, the element itself included; null when none.</summary>
        public static T VisualUpwardSearch<T>(this DependencyObject source) where T : DependencyObject
        {
            while (source != null && source is not T)
                source = Parent(source);
            return source as T;
        }

        /// <summary>The nearest ancestor of type T whose Name starts with <paramref name="namePrefix"/>; null when none.</summary>
        public static T VisualUpwardSearchStartsWithName<T>(this DependencyObject source, string namePrefix) where T : FrameworkElement
        {
            while (source != null)
            {
                if (source is T element && element.Name != null && element.Name.StartsWith(namePrefix))
                    return element;
                source = Parent(source);
            }
            return null;
        }

        /// <summary>The first descendant of type T, breadth first, the element itself included; null when none.</summary>
        public static T VisualDownwardSearch<T>(this DependencyObject source) where T : DependencyObject
        {
            if (source == null) return null;
            var queue = new Queue<DependencyObject>();
            queue.Enqueue(source);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                if (current is T found) return found;
                if (current is not Visual && current is not System.Windows.Media.Media3D.Visual3D) continue;
                int count = VisualTreeHelper.GetChildrenCount(current);
                for (int i = 0; i < count; i++)
                    queue.Enqueue(VisualTreeHelper.GetChild(current, i));
            }
            return null;
        }

        /// <summary>Every descendant of type T, in depth-first order.</summary>
        public static IEnumerable<T> FindChildrens<T>(this DependencyObject source) where T : DependencyObject
        {
            if (source == null || (source is not Visual && source is not System.Windows.Media.Media3D.Visual3D)) yield break;
            int count = VisualTreeHelper.GetChildrenCount(source);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(source, i);
                if (child is T match) yield return match;
                foreach (var nested in FindChildrens<T>(child))
                    yield return nested;
            }
        }

        /// <summary>The width in device-independent pixels that <paramref name="text"/> takes in the given font.</summary>
        public static double TextWidth(string text, FontFamily fontFamily, FontStyle fontStyle, FontWeight fontWeight, FontStretch fontStretch, double fontSize)
        {
            var formatted = new FormattedText(text ?? string.Empty, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(fontFamily, fontStyle, fontWeight, fontStretch), fontSize, Brushes.Black, 1.0);
            return formatted.WidthIncludingTrailingWhitespace;
        }

        /// <summary>The visual parent, or the logical one for elements outside the visual tree (content elements).</summary>
        private static DependencyObject Parent(DependencyObject child)
        {
            if (child is Visual || child is System.Windows.Media.Media3D.Visual3D)
                return VisualTreeHelper.GetParent(child) ?? LogicalTreeHelper.GetParent(child);
            return LogicalTreeHelper.GetParent(child);
        }
    }
}
