/*
 * Takes a license key from the user and submits it to the registration service, with purchase and
 * key-recovery links beside it. The inputs stay disabled until the service calls back with a
 * result code. That code decides whether an expired-license dialog opens or the window closes and
 * opens the license preferences.
 */
using System.Windows;
using System.Windows.Controls;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Workspace;

namespace MelsaVel.Source.Windows.Register
{
    public partial class RegisterWindow : Window
    {
        public RegisterWindow()
        {
            InitializeComponent();
        }

        private void BuyALicense(object sender, RoutedEventArgs e)
        {
            AppDelegate.OpenURL("https://melsavel.example/pricing");
            AppDelegate.LogEvent("Open Purchase", "interaction", "info");
        }

        private void RecoverLicenseKey(object sender, RoutedEventArgs e)
        {
            AppDelegate.OpenURL("https://melsavel.example/license-manager");
        }

        public void ActivateLicense()
        {
            LicenseKeyField.IsEnabled = false;
            ActivateButton.IsEnabled = false;
            SourceService.RegisterLicense(LicenseKeyField.Text, ActivateHandler);
        }

        /// <summary>
        /// Button handler wrapper; the parameterless overload can also be called from code.
        /// </summary>
        public void ActivateLicense(object sender, RoutedEventArgs e)
        {
            ActivateLicense();
        }

        private void ActivateHandler(string message, int code)
        {
            LicenseKeyField.IsEnabled = true;
            ActivateButton.IsEnabled = true;
            // Code 2 shows the expired dialog modally over this window with the same key; code 0
            // turns the expiry warning back on, closes, and opens the license tab when the app
            // reports itself licensed; other codes only re-enable the inputs.
            if (code == 2)
            {
                var win = new LicenseExpiredWindow(LicenseKeyField.Text);
                win.Owner = this;
                win.ShowDialog();
            }
            else if (code == 0)
            {
                AppDelegate.AppSetting.SetDisableExpiredLicenseWarning(false);
                Close();
                if (AppDelegate.License.IsLicensed())
                {
                    AppDelegate.ShowPreferences(PreferencesWindow.PreferencesTab.License, (PreferencesWindow preferences) =>
                    {
                        preferences.LoadLicenseVersion();
                        return true;
                    });
                }
            }
        }
    }
}
