/*
 * Tells the user a license key has expired and offers renewal, the changelog and an older build,
 * with the stored key passed in the query of the renewal and download links; closing it
 * reactivates the owner window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MelsaVel.Source.Service;

namespace MelsaVel.Source.Windows.Register
{
    public partial class LicenseExpiredWindow : Window
    {
        private string ExpiredKey { get; set; }
        public LicenseExpiredWindow(string key)
        {
            ExpiredKey = key;
            InitializeComponent();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Owner is set by the opener, e.g. RegisterWindow before ShowDialog; without one
            // nothing is reactivated.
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

        private void DownloadOldBuild(object sender, RoutedEventArgs e)
        {
            AppDelegate.OpenURL($"https://melsavel.example/release/windows/melsavel?license_key={ExpiredKey}");
        }
    }
}
