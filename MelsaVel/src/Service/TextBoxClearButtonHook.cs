/*
 * Lets a Button inside a TextBox's visual tree act as a clear button through the IsClearButton
 * attached property. Setting it to true on a Button hooks the button's Click to clear the nearest
 * TextBox ancestor. It also hooks that TextBox's KeyDown, so Escape clears the box unless it is
 * read-only. Both paths find the TextBox by walking up the visual tree from the button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MelsaVel.Source.Service
{
    public class TextBoxClearButtonHook
    {
        public static bool GetIsClearButton(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsClearButtonProperty);
        }

        public static void SetIsClearButton(DependencyObject obj, bool value)
        {
            obj.SetValue(IsClearButtonProperty, value);
        }

        public static readonly DependencyProperty IsClearButtonProperty =
            DependencyProperty.RegisterAttached("IsClearButton", typeof(bool), typeof(TextBoxClearButtonHook), new PropertyMetadata(false, ClearText));

        private static void ClearText(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is Button button && e.OldValue != e.NewValue)
            {
                // Removing first keeps the handler from being attached twice when the property is
                // set repeatedly, and leaves it detached when the new value is false.
                button.Click -= ClearTextClicked;
                if ((bool)e.NewValue)
                    button.Click += ClearTextClicked;

                // Get the parent of the button (hopefully a text box)
                DependencyObject visualParent = VisualTreeHelper.GetParent(button);
                while (visualParent != null && !(visualParent is TextBox))
                    visualParent = VisualTreeHelper.GetParent(visualParent);

                if (visualParent is TextBox textbox)
                {
                    // Same remove-then-add pattern, so repeated changes leave exactly one KeyDown
                    // handler.
                    textbox.KeyDown -= TextBoxKeyDown;
                    textbox.KeyDown += TextBoxKeyDown;
                }
            }
        }

        private static void TextBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                if (sender is TextBox textBox && !textBox.IsReadOnly)
                    textBox.Clear();
        }

        /// <summary>
        /// Clears without checking IsReadOnly, and does nothing if the sender is not a Button or
        /// has no TextBox ancestor.
        /// </summary>
        public static void ClearTextClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            // Get the sender and parent text box
            Button button = sender as Button;
            if (button == null)
                return;
            DependencyObject visualParent = VisualTreeHelper.GetParent(button);
            while (visualParent != null && !(visualParent is TextBox))
                visualParent = VisualTreeHelper.GetParent(visualParent);

            if (visualParent is TextBox textbox)
                textbox.Clear();
        }
    }
}
