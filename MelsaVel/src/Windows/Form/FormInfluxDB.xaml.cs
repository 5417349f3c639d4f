/*
 * A connection form for InfluxDB that maps a Connection's fields onto its controls and back. The
 * constructor fills the controls, clamps out-of-range combo indices and attaches change handlers
 * only after the initial values are set. BuildConnection is the single path from controls to
 * model; testing, saving and connecting all call it before using the connection. The TLS mode
 * drives both the CA certificate controls and the http/https scheme of the endpoint text. The
 * overrides supply the base form's SSH same-host check and its localhost rewrite of the endpoint.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using Microsoft.Win32;
using MelsaVel.Source.Drivers.InfluxDB;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Components;
using MelsaVel.Source.Windows.Workspace;

namespace MelsaVel.Source.Windows.Form
{
    public partial class FormInfluxDB : FormConnection
    {
        private const string DefaultEndpoint = "http://localhost:8181";
        private const string CACertificatePlaceholder = "CA Cert...";
        /// <summary>
        /// Combo index meaning TLS is off; it keeps or forces the endpoint scheme to http.
        /// </summary>
        private const int DisabledTLSMode = 0;
        /// <summary>
        /// Combo index for which a custom CA certificate is enabled and saved.
        /// </summary>
        private const int CustomCATLSMode = 2;

        public Connection conn { get; set; }

        public FormInfluxDB(Connection connection)
        {
            conn = connection;
            conn.DriverName = "InfluxDB";
            InitializeComponent();

            ConnectionName.Text = connection.Name;
            DatabaseHost.Text = string.IsNullOrEmpty(connection.DatabaseHost) ? DefaultEndpoint : connection.DatabaseHost;
            DatabaseName.Text = connection.Database;
            DatabasePassword.Password = connection.DatabasePassword;
            int passwordModeIndex = connection.DatabasePasswordMode;
            // A stored mode outside the combo's range falls back to the first item instead of
            // leaving no selection.
            DbPasswordModeCbb.SelectedIndex = passwordModeIndex >= 0 && passwordModeIndex < DbPasswordModeCbb.Items.Count
                ? passwordModeIndex
                : 0;

            if (connection.TlsKeyPaths != null && connection.TlsKeyPaths.Count > 0)
            {
                RestoreOptionalPath(SSLCA, connection.TlsKeyPaths[0]);
            }
            TLSMode.SelectedIndex = connection.tLSMode >= 0 && connection.tLSMode < TLSMode.Items.Count
                ? connection.tLSMode
                : DisabledTLSMode;

            OverSSH.IsChecked = connection.IsOverSSH == 1;
            ServerAddress.Text = connection.ServerHost;
            ServerPort.Text = connection.ServerPort;
            ServerUser.Text = connection.ServerUser;
            ServerPassword.Password = connection.ServerPassword;
            UseSSHKey.IsChecked = connection.IsUserPrivateKey == 1;
            if (!String.IsNullOrEmpty(connection.PrivateKeyName))
            {
                // Doubling underscores stops WPF from treating them as access-key markers in the
                // button content.
                SelectPrivateKey.Content = connection.PrivateKeyName.Replace("_", "__");
            }

            PrivateKeyPass.Password = connection.PrivateKeyPass;

            // The handler is attached after this assignment so loading the saved mode does not
            // write back through ServerPasswordModeChanged.
            SvPasswordModeCbb.SelectedIndex = conn.ServerPasswordMode;
            SvPasswordModeCbb.SelectionChanged += ServerPasswordModeChanged;

            // Called directly because TLSModeDidChange is attached after TLSMode.SelectedIndex is
            // set and so did not fire for the initial value.
            UpdateTLSControls();
            TLSMode.SelectionChanged += TLSModeDidChange;
            SetupConnectionTag(ConnectionTag, conn);
        }

        private void TestConnection(object sender, RoutedEventArgs e)
        {
            Validation();
            TestAsync();
        }

        private async void TestAsync()
        {
            BuildConnection();
            // Re-enabled in DatabaseConnectHandler, which marshals to the UI thread because the
            // callback can arrive from the background task.
            TestButton.IsEnabled = false;
            DatabaseService database = TestService(conn);
            database.DatabaseConnect += DatabaseConnectHandler;

            await Task.Run(async () =>
            {
                bool success = await database.Init(false);
                // Shuts down only a successful test connection.
                if (success) database.Shutdown();
            });
        }

        private void DatabaseConnectHandler(bool ok)
        {
            Dispatcher.Invoke(() =>
            {
                TestButton.IsEnabled = true;
                if (ok)
                {
                    Alert.ShowInMain(Localizer.Localized("Connection_ok"), Localizer.Localized("MelsaVel"));
                }
            });
        }

        private void ConnectAndClose(object sender, RoutedEventArgs e)
        {
            Validation();
            BuildConnection();
            conn.Save();
            // The returned task is not awaited, so the window closes without waiting for the
            // credential flush.
            ConnectionService.FlushConnectionCredentialAsync(conn);

            WorkspaceWindow workspaceWindow = new WorkspaceWindow();
            workspaceWindow.Show();
            workspaceWindow.AddConnection(conn);

            Close();

            FireConnectionReload(true);
        }

        private void SaveAndClose(object sender, RoutedEventArgs e)
        {
            Validation();
            BuildConnection();
            conn.Save();
            ConnectionService.FlushConnectionCredentialAsync(conn);
            FireConnectionReload(false);
            Close();
        }

        private void BuildConnection()
        {
            // Runs first so the saved host's scheme matches the selected TLS mode even if the user
            // typed a different one.
            UpdateEndpointScheme();
            conn.DriverName = "InfluxDB";
            conn.Name = ConnectionName.Text;
            ApplyConnectionTag(conn);
            conn.DatabaseHost = DatabaseHost.Text.Trim();
            conn.DatabasePort = "";
            conn.DatabaseUser = "";
            conn.DatabasePassword = DatabasePassword.Password;
            // The mode comes from the selected item's Tag rather than its index; a missing or
            // non-numeric Tag stores 0.
            conn.DatabasePasswordMode = DbPasswordModeCbb.SelectedItem is ComboBoxItem item
                && item.Tag is string raw
                && int.TryParse(raw, out int mode)
                ? mode
                : 0;
            conn.Database = DatabaseName.Text.Trim();
            conn.tLSMode = TLSMode.SelectedIndex < 0 ? DisabledTLSMode : TLSMode.SelectedIndex;
            string? certificatePath = SelectedCACertificatePath();
            // A certificate path is kept only for the custom-CA mode; for example, with TLS mode 1
            // the list is empty even if a file was picked earlier.
            conn.TlsKeyPaths = conn.tLSMode == CustomCATLSMode && certificatePath != null
                ? new List<dynamic>() { certificatePath }
                : new List<dynamic>();

            conn.IsOverSSH = OverSSH.IsChecked == true ? 1 : 0;
            conn.ServerHost = ServerAddress.Text;
            conn.ServerPort = ServerPort.Text;
            conn.ServerUser = ServerUser.Text;
            conn.ServerPassword = ServerPassword.Password;
            conn.IsUserPrivateKey = UseSSHKey.IsChecked == true ? 1 : 0;
            conn.PrivateKeyPass = PrivateKeyPass.Password;
        }

        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left && e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void ClearCACertificate(object sender, RoutedEventArgs e)
        {
            // Resetting to the placeholder makes SelectedCACertificatePath return null.
            SSLCA.Content = CACertificatePlaceholder;
        }

        private void OpenSelectCACertificate(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog
            {
                DefaultExt = "*.*",
                Title = "Choose CA Certificate..."
            };
            dialog.ShowDialog();
            // An empty FileName is left unchanged, so cancelling keeps the previous selection.
            if (!string.IsNullOrEmpty(dialog.FileName))
            {
                SSLCA.Content = dialog.FileName;
            }
        }

        private void TLSModeDidChange(object sender, SelectionChangedEventArgs e)
        {
            UpdateTLSControls();
            UpdateEndpointScheme();
        }

        private void UpdateTLSControls()
        {
            bool enabled = TLSMode.SelectedIndex == CustomCATLSMode;
            SSLCA.IsEnabled = enabled;
            ClearCACertificateButton.IsEnabled = enabled;
        }

        private void UpdateEndpointScheme()
        {
            string value = DatabaseHost.Text?.Trim() ?? string.Empty;
            bool enabled = TLSMode.SelectedIndex != DisabledTLSMode;
            if (!enabled && value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                DatabaseHost.Text = $"http://{value.Substring("https://".Length)}";
            }
            else if (enabled && value.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                DatabaseHost.Text = $"https://{value.Substring("http://".Length)}";
            }
        }

        private string? SelectedCACertificatePath()
        {
            string? path = SSLCA.Content?.ToString()?.Trim();
            // The placeholder text counts as no selection.
            return !string.IsNullOrWhiteSpace(path) && !string.Equals(path, CACertificatePlaceholder, StringComparison.Ordinal)
                ? path
                : null;
        }

        private Uri? Endpoint()
        {
            try
            {
                // The last argument is true for any TLS mode above disabled; any exception from
                // parsing yields null.
                return InfluxDBClient.NormalizeEndpoint(DatabaseHost.Text, String.Empty, TLSMode.SelectedIndex > DisabledTLSMode);
            }
            catch
            {
                return null;
            }
        }

        internal override bool ShouldWarningOnSameHosts()
        {
            if (OverSSH.IsChecked == true && Endpoint() is Uri endpoint)
            {
                // Uri.Host keeps the brackets around an IPv6 literal, so they are trimmed before
                // the case-insensitive comparison with the SSH server address.
                return String.Equals(
                    endpoint.Host.Trim('[', ']'),
                    ServerAddress.Text?.Trim(),
                    StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }

        internal override void ValidationCallback()
        {
            if (Endpoint() is not Uri endpoint)
            {
                return;
            }

            var builder = new UriBuilder(endpoint) { Host = "127.0.0.1" };
            // GetLeftPart(Path) drops any query or fragment, and TrimEnd removes the trailing
            // slash that UriBuilder adds.
            DatabaseHost.Text = builder.Uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
        }

        private void ServerPasswordModeChanged(object sender, SelectionChangedEventArgs e)
        {
            // If the Tag is missing or non-numeric the previous ServerPasswordMode is kept.
            if (sender is ComboBox comboBox
                && comboBox.SelectedItem is ComboBoxItem comboBoxItem
                && comboBoxItem.Tag is string raw
                && int.TryParse(raw, out int sshModeSelectIndex))
            {
                conn.ServerPasswordMode = sshModeSelectIndex;
            }
        }
    }
}
