/*
 * Modal prompt that confirms the user knows the stored passcode. IsCancelled starts true and
 * becomes false only when the entered text equals ConnectionService.Passcode. RequestPasscode
 * blocks on ShowDialog and returns that flag together with the typed text. Cancel, Escape and a
 * successful reset all close the window with IsCancelled left true.
 */
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MelsaVel.Source.Service;

namespace MelsaVel.Source.Windows.Layout
{
    public partial class PasscodeConfirmationWindow : Window
    {
        // default is cancalled
        private bool IsCancelled = true;

        public PasscodeConfirmationWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Submit is from the password callback 
        /// </summary>
        /// <returns>  true if the window cancelled, false otherwise </returns>
        public (bool, string) RequestPasscode()
        {
            // open window as dialog and wait for submit
            this.ShowDialog();

            // The first item is true when the window was cancelled, not when it succeeded; the
            // text is returned even on cancel.
            return (IsCancelled, PasscodeTb.Password ?? "");
        }

        private void PasscodeChanged(object sender, RoutedEventArgs e)
        {
            var passcode = PasscodeTb.Password ?? "";

            // hide placeholder if value is not empty
            PasscodePlaceholder.Visibility = string.IsNullOrEmpty(passcode) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            // Any edit hides the mismatch error until the next submit attempt.
            PasscodeError.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void Disable(object sender, RoutedEventArgs e)
        {
            var passcode = PasscodeTb.Password ?? "";
            // Exact string comparison; on a mismatch the window stays open so the user can retry.
            if (ConnectionService.Passcode != passcode)
            {
                PasscodeError.Visibility = System.Windows.Visibility.Visible;
                SystemService.PlayErrorSound();

                return;
            }

            this.IsCancelled = false;
            Close();
        }

        private void Cancel(object sender, RoutedEventArgs e)
        {
            IsCancelled = true;
            Close();
        }

        private void WindowKeyDown(object sender, KeyEventArgs e)
        {
            // Acts only when the window itself raised the event; Enter goes through the same check
            // as the button.
            if (sender == this)
            {
                if (e.Key == Key.Escape)
                {
                    IsCancelled = true;
                    this.Close();
                }
                else if (e.Key == Key.Return || e.Key == Key.Enter)
                {
                    Disable(sender, e);
                }
            }
        }


        private void ResetPasscode(object sender, RoutedEventArgs e)
        {
            // if reset successfully, close parent window
            if (App.LocalPasscode.ResetPasscode(this))
            {
                this.IsCancelled = true;
                Close();
            }
        }
    }
}
