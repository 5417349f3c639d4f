/*
 * Modal single-value prompt with a title, an optional description, a placeholder and optional
 * button labels. ShowInputDialog blocks until the window closes and returns Result. Result is true
 * only after submitting through the OK button or Enter.
 */
using System.Windows;
using System.Windows.Input;
using MelsaVel.Source.Service;

namespace MelsaVel.Source.Windows.Layout
{
    public partial class SimpleInputWindow : Window
    {
        /// <summary>
        /// Stays false unless SubmitValue runs, so closing by any other route reports a cancel.
        /// </summary>
        public bool Result = false;

        public SimpleInputWindow(string title, string description = "", string placeholder = "", string cancelTitle = null, string okTitle = null)
        {
            InitializeComponent();

            this.Title = title;
            DescriptionTb.Text = description;
            ValuePlaceHolder.Text = placeholder;

            // A null label falls back to the localized default text.
            CancelButton.Content = cancelTitle ?? Localizer.Localized("Cancel");
            OkButton.Content = okTitle ?? Localizer.Localized("Ok");

            ValueTextBox.SelectAll();

            // With no description, the row is collapsed and the window is shrunk to a fixed 140
            // height.
            if (string.IsNullOrEmpty(description))
            {
                DescriptionRow.Height = new GridLength(0);
                this.Height = 140;
            }
        }

        public bool ShowInputDialog()
        {
            this.ShowDialog();
            return Result;
        }

        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left && e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }


        private void SubmitValue(object sender, RoutedEventArgs e)
        {
            Result = true;
            // Calls Window.Close directly, not the same-named click handler declared below.
            base.Close();
        }

        private void Close(object sender, RoutedEventArgs e)
        {
            base.Close();
        }

        private void TextFieldKeyDown(object sender, KeyEventArgs e)
        {
            if (sender == ValueTextBox)
            {
                // Enter submits and Escape closes with Result still false; keys from other senders
                // are ignored.
                if (e.Key == Key.Return || e.Key == Key.Enter)
                {
                    SubmitValue(sender, e);
                }
                else if (e.Key == Key.Escape)
                {
                    Close(sender, e);
                }
            }
        }
    }
}
