using System.Linq;
using System.Windows;
using System.Windows.Input;
using MelsaVel.Source.Service;


namespace MelsaVel.Source.Windows.Layout
{
    public partial class PasscodeSetupWindow : Window
    {
        // default is cancalled
        private bool IsCancelled = true;

        public PasscodeSetupWindow()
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

            // The passcode is returned even when cancelled; only the flag tells whether Save
            // passed validation.
            return (IsCancelled, PasscodeTb.Password ?? "");
        }

        /// <summary>
        /// Both boxes share this handler. Both placeholders are refreshed on every change, but only
        /// the changed box's error is hidden.
        /// </summary>
        private void PasscodeChanged(object sender, RoutedEventArgs e)
        {
            var passcode = PasscodeTb.Password ?? "";

            // hide placeholder if value is not empty
            PasscodePlaceholder.Visibility = string.IsNullOrEmpty(passcode) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

            var rePasscode = RePasscodeTb.Password ?? "";

            // hide re placeholder if value is not empty
            RePasscodePlaceholder.Visibility = string.IsNullOrEmpty(rePasscode) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

            if (sender == PasscodeTb)
            {
                // hide the passcode error reminder when changed
                PasscodeError.Visibility = System.Windows.Visibility.Collapsed;
            }

            if (sender == RePasscodeTb)
            {
                // hide the passcode error reminder when changed
                RePasscodeError.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        private void Save(object sender, RoutedEventArgs e)
        {
            var passcode = PasscodeTb.Password ?? "";
            var rePasscode = RePasscodeTb.Password ?? "";

            // Checked before the match test so that two empty or whitespace-only entries cannot
            // pass as matching. Whitespace-only passcodes are rejected.
            if (string.IsNullOrWhiteSpace(passcode))
            {
                PasscodeError.Visibility = System.Windows.Visibility.Visible;
                SystemService.PlayErrorSound();

                return;
            }

            // This is an exact ordinal comparison, so case and surrounding spaces must match.
            if (rePasscode != passcode)
            {
                RePasscodeError.Visibility = System.Windows.Visibility.Visible;
                SystemService.PlayErrorSound();

                return;
            }

            // done
            this.IsCancelled = false;
            Close();
        }

        private void Cancel(object sender, RoutedEventArgs e)
        {
            this.IsCancelled = true;
            Close();

        }

        private void WindowKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (sender == this)
            {
                if (e.Key == Key.Escape)
                {
                    // IsCancelled is not set here. It is still true because Save only sets it to
                    // false right before closing.
                    this.Close();
                }
                else if (e.Key == Key.Return || e.Key == Key.Enter)
                {
                    // Enter goes through the same validation as the Save button.
                    Save(sender, e);
                }
            }
        }
    }
}
