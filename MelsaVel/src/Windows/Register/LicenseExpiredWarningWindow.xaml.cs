/*
 * Shows how long ago a license expired and links to renewal and the changelog. A checkbox turns
 * the expiry warning on or off, writing straight to the app settings. On close it brings its owner
 * window back to the front.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MelsaVel.Source.Service;

namespace MelsaVel.Source.Windows.Register
{
    public partial class LicenseExpiredWarningWindow : Window
    {
        private string ExpiredKey;

        public LicenseExpiredWarningWindow(string key, int dayBeforeExpiration)
        {
            ExpiredKey = key;
            InitializeComponent();
            UpdateLicenseExpirationStatus(dayBeforeExpiration);
            // The box is set before the handlers are attached, so loading the saved value does not
            // write it back.
            DontShowCheckbox.IsChecked = !AppDelegate.AppSetting.IsDisableLicenseExpirationPopup;
            DontShowCheckbox.Checked += DontShowChanged;
            DontShowCheckbox.Unchecked += DontShowChanged;
        }

        /// <summary>
        /// -1 gives the 'yesterday' text; below that the day count is shown without its sign, e.g.
        /// -5 gives '5 days ago'; zero or positive values leave the text unchanged.
        /// </summary>
        private void UpdateLicenseExpirationStatus(int dayBeforeExpiration)
        {
            if (dayBeforeExpiration == -1) // Expired 1 day ago + expired yesterday
            {
                ExpireDescription.Text = "Your license was expired yesterday";
                return;
            }
            if (dayBeforeExpiration < -1)
            {
                ExpireDescription.Text = $"Your license was expired {Math.Abs(dayBeforeExpiration)} days ago";
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            if (Owner is Window win)
            {
                SystemService.ActivateWindow(win);
            }
        }

        private void RenewLicense(object sender, RoutedEventArgs e)
        {
            AppDelegate.OpenURL($"https://melsavel.example/order/renew-license?license_key={ExpiredKey}");
        }

        private void WhatsNew(object sender, RoutedEventArgs e)
        {
            AppDelegate.OpenURL("https://melsavel.example/win/changelog");
        }

        private void DontShowChanged(object sender, RoutedEventArgs e)
        {
            // The box reads "Warn me when my license has expired", as it is loaded: a ticked box is
            // the warning on.
            AppDelegate.AppSetting.SetDisableExpiredLicenseWarning(!DontShowCheckbox.IsChecked.GetValueOrDefault());
        }
    }
}
