/*
 * Shows a prompt with a free-text box and reports the outcome through the Complated event.
 * Cancelling (the cancel button, or Escape on the window) sends true with an empty string.
 * Confirming (the confirm button, or Return in the text box) sends false with the box's text.
 * Either path then closes the window. SetupConfirmationData can replace the title, message and
 * button captions after construction, and holding the left button lets the user drag the window.
 */
using System.Windows;
using System.Windows.Input;

namespace MelsaVel.Source.Windows.Workspace.Components
{
    public partial class ConfirmationWindow
    {
        public delegate void CompletedEventHandler(bool isCancel, string value);

        public event CompletedEventHandler Complated;

        public ConfirmationWindow()
        {
            InitializeComponent();
        }

        public ConfirmationWindow(string message, CompletedEventHandler handler)
        {
            InitializeComponent();
            ConfirmationLabel.Text = message;
            // Assigning with = makes the passed handler the only subscriber at construction;
            // further handlers can still be added with +=.
            Complated = handler;
        }

        public void SetupConfirmationData(string title, string description, string cancel, string confirm)
        {
            Title = title;
            ConfirmationLabel.Text = description;
            CancelButton.Content = cancel;
            ConfirmButton.Content = confirm;
        }

        private void Cancel(object sender, RoutedEventArgs e)
        {
            Cancel();
        }

        private void Cancel()
        {
            // The ?. skips the callback when nothing is subscribed, as after the parameterless
            // constructor, but the window still closes.
            Complated?.Invoke(true, "");
            Close();
        }

        private void Confirm(object sender, RoutedEventArgs e)
        {
            Confirm();
        }

        private void Confirm()
        {
            Complated?.Invoke(false, ConfirmationTextBox.Text);
            Close();
        }

        private void WindowKeyDown(object sender, KeyEventArgs e)
        {
            if (sender == this && e.Key == Key.Escape)
            {
                Cancel();
            }
        }

        private void TextboxKeyDown(object sender, KeyEventArgs e)
        {
            if (sender == ConfirmationTextBox && e.Key == Key.Return)
            {
                Confirm();
            }
        }

        private void WindowMouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove only works while the left button is down, so both the button that changed
            // and the left button's current state are checked first.
            if (e.ChangedButton == MouseButton.Left && e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
    }
}
