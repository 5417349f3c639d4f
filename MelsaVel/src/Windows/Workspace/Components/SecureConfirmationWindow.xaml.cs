/*
 * Prompts for a masked value and reports the outcome through the Completed event. Cancelling (the
 * cancel button, or Escape on the window) sends true with an empty string. Confirming (the confirm
 * button, or Return in the input box) sends false with the box's Password value. Both paths then
 * close the window. The handler comes only through the constructor, and SetupConfirmationData sets
 * the title, label and button captions afterwards.
 */
using System.Windows;
using System.Windows.Input;

namespace MelsaVel.Source.Windows.Workspace.Components
{
    public partial class SecureConfirmationWindow
    {
        public delegate void CompletedEventHandler(bool isCancel, string value);

        public event CompletedEventHandler Completed;

        public SecureConfirmationWindow(CompletedEventHandler handler)
        {
            InitializeComponent();
            Completed = handler;
        }

        public void SetupConfirmationData(string title, string description, string cancel, string confirm)
        {
            Title = title;
            // The label is set through Content here, unlike the Text property used by the plain
            // confirmation window.
            ConfirmationLabel.Content = description;
            CancelButton.Content = cancel;
            ConfirmButton.Content = confirm;
        }

        private void Cancel(object sender, RoutedEventArgs e)
        {
            Cancel();
        }

        private void Cancel()
        {
            Completed?.Invoke(true, "");
            Close();
        }

        private void Confirm(object sender, RoutedEventArgs e)
        {
            Confirm();
        }

        private void Confirm()
        {
            // Password is read out as an ordinary string, so subscribers receive the typed value
            // unmasked.
            Completed?.Invoke(false, ConfirmationTextBox.Password);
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
    }
}
