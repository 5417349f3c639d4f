/*
 * Edits one Elasticsearch connection record in a WPF form. The constructor copies the stored
 * Connection into the controls and first settles a TLS mode, because that mode sets both the
 * displayed URL scheme and whether the CA certificate controls are enabled. The Test, Save and
 * Connect handlers each run the base Validation and then BuildConnection. BuildConnection checks
 * the endpoint URL and, in custom CA mode, the certificate before writing the control values back
 * into the shared conn. Choosing a database password mode opens a popup, which closes when the
 * window deactivates, on a mouse or key press, or when the password box loses focus.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Workspace;
using FormsOpenFileDialog = System.Windows.Forms.OpenFileDialog;

namespace MelsaVel.Source.Windows.Form
{
    public partial class FormElasticSearch : FormConnection
    {
        /// <summary>
        /// Used only for non-zero TLS modes when no host is stored; mode 0 builds its http
        /// equivalent inline in DisplayEndpoint.
        /// </summary>
        private const string DefaultEndpoint = "https://localhost:9200";
        /// <summary>
        /// Fallback port when the endpoint names no port and the connection has none stored.
        /// </summary>
        private const string DefaultPort = "9200";
        /// <summary>
        /// SelectedCACertificatePath compares against this text ordinally, so the content meaning
        /// "no certificate chosen" must match it exactly.
        /// </summary>
        private const string CACertificatePlaceholder = "CA Cert...";

        public Connection conn { get; set; }

        public FormElasticSearch(Connection connection)
        {
            conn = connection;
            conn.DriverName = "ElasticSearch";
            InitializeComponent();

            ConnectionName.Text = connection.Name;
            // Resolved before the host is displayed because DisplayEndpoint picks the scheme from
            // this mode.
            var selectedTlsMode = ResolveTLSMode(connection);
            TLSMode.SelectedIndex = selectedTlsMode;
            DatabaseHost.Text = DisplayEndpoint(connection, selectedTlsMode);
            DatabaseUser.Text = connection.DatabaseUser;
            DatabasePassword.Password = connection.DatabasePassword;
            // Only the first stored TLS key path is restored, as the CA certificate, matching the
            // single-entry list BuildConnection writes.
            if (connection.TlsKeyPaths != null && connection.TlsKeyPaths.Count > 0)
            {
                RestoreOptionalPath(SSLCA, connection.TlsKeyPaths[0]);
            }
            int dpm = connection.DatabasePasswordMode;
            // A stored mode outside the item range falls back to the first item.
            DbPasswordModeCbb.SelectedIndex = (dpm >= 0 && dpm < DbPasswordModeCbb.Items.Count) ? dpm : 0;
            // Attached after the initial selection because DatabasePasswordModeChanged clears the
            // password box; attaching earlier would wipe the password just restored.
            DbPasswordModeCbb.SelectionChanged += DatabasePasswordModeChanged;
            DatabasePassword.LostFocus += delegate { ClosePasswordModePopup(); };

            OverSSH.IsChecked = connection.IsOverSSH == 1;
            ServerAddress.Text = connection.ServerHost;
            ServerPort.Text = connection.ServerPort;
            ServerUser.Text = connection.ServerUser;
            ServerPassword.Password = connection.ServerPassword;
            UseSSHKey.IsChecked = connection.IsUserPrivateKey == 1;
            if (!string.IsNullOrEmpty(connection.PrivateKeyName))
            {
                // Underscores are doubled so WPF shows them literally instead of treating one as
                // an access-key marker in the button content.
                SelectPrivateKey.Content = connection.PrivateKeyName.Replace("_", "__");
            }
            PrivateKeyPass.Password = connection.PrivateKeyPass;
            SvPasswordModeCbb.SelectedIndex = conn.ServerPasswordMode;
            // Attached after the initial index is set, so restoring the saved mode does not run
            // the handler.
            SvPasswordModeCbb.SelectionChanged += ServerPasswordModeChanged;
            // Syncs the CA controls with the restored mode once; the change handler is attached
            // afterwards so loading does not rewrite the displayed endpoint.
            UpdateCACertificateControls();
            TLSMode.SelectionChanged += TLSModeDidChange;

            SetupConnectionTag(ConnectionTag, conn);
        }

        private void TestConnection(object sender, RoutedEventArgs e)
        {
            Validation();
            TestAsync();
        }

        /// <summary>
        /// BuildConnection writes the form into conn before testing, so a test also updates the
        /// in-memory connection. The button stays disabled until DatabaseConnectHandler re-enables
        /// it. Init runs on the thread pool, and Shutdown is called only when Init reports success.
        /// </summary>
        private async void TestAsync()
        {
            if (BuildConnection() == false) return;
            TestButton.IsEnabled = false;
            DatabaseService database = TestService(conn);
            database.DatabaseConnect += DatabaseConnectHandler;
            await Task.Run(async () =>
            {
                bool connect = await database.Init(false);
                if (connect)
                {
                    database.Shutdown();
                }
            });
        }

        /// <summary>
        /// May be raised off the UI thread, so control updates go through Dispatcher.Invoke. Only a
        /// successful result shows an alert here; a failure just re-enables the button.
        /// </summary>
        private void DatabaseConnectHandler(bool ok)
        {
            Dispatcher.Invoke(() =>
            {
                TestButton.IsEnabled = true;
                if (ok)
                {
                    Alert.ShowInMain(Localizer.Localized("Connection_ok"), Localizer.Localized("MelsaVel"), null);
                }
            });
        }

        /// <summary>
        /// Order: persist, start the credential flush without awaiting it, open a workspace showing
        /// this connection, close the form, then signal a reload with true.
        /// </summary>
        private void ConnectAndClose(object sender, RoutedEventArgs e)
        {
            Validation();
            if (BuildConnection() == false) return;
            conn.Save();
            _ = ConnectionService.FlushConnectionCredentialAsync(conn);
            WorkspaceWindow workspaceWindow = new WorkspaceWindow();
            workspaceWindow.Show();
            workspaceWindow.AddConnection(conn);
            Close();
            FireConnectionReload(true);
        }

        /// <summary>
        /// Same persistence as ConnectAndClose, but no workspace is opened and the reload is
        /// signalled with false before the form closes.
        /// </summary>
        private void SaveAndClose(object sender, RoutedEventArgs e)
        {
            Validation();
            if (BuildConnection() == false) return;
            conn.Save();
            _ = ConnectionService.FlushConnectionCredentialAsync(conn);
            FireConnectionReload(false);
            Close();
        }

        /// <summary>
        /// Returns false and leaves conn untouched when the URL is invalid, or when mode 2 has no
        /// CA certificate; otherwise it copies every control into conn and returns true.
        /// </summary>
        private bool BuildConnection()
        {
            if (!TryNormalizeEndpoint(DatabaseHost.Text, TLSMode.SelectedIndex, out string endpoint))
            {
                Alert.ShowInMain("A valid Elasticsearch URL is required.", "Error", null);
                return false;
            }

            string caCertificatePath = SelectedCACertificatePath();
            if (TLSMode.SelectedIndex == 2 && string.IsNullOrWhiteSpace(caCertificatePath))
            {
                Alert.ShowInMain("Choose a CA certificate for Custom CA mode.", "Error", null);
                return false;
            }

            // Read before conn is overwritten so a previously stored port survives when the new
            // URL names none.
            string existingHostPort = conn.DatabasePort;
            conn.Name = ConnectionName.Text;
            ApplyConnectionTag(conn);
            conn.DatabaseHost = endpoint;
            conn.DatabasePort = ExplicitEndpointPort(endpoint) ??
                (string.IsNullOrWhiteSpace(existingHostPort) ? DefaultPort : existingHostPort);
            conn.DatabaseUser = DatabaseUser.Text;
            conn.DatabasePassword = DatabasePassword.Password;
            conn.Database = "";
            conn.DatabasePasswordMode = GetDatabasePasswordMode();
            conn.tLSMode = TLSMode.SelectedIndex;
            // TlsKeyPaths holds exactly one CA path in mode 2 and is emptied in every other mode.
            if (TLSMode.SelectedIndex == 2)
            {
                conn.TlsKeyPaths = new List<object> { caCertificatePath };
            }
            else
            {
                conn.TlsKeyPaths = new List<object>();
            }
            conn.IsOverSSH = OverSSH.IsChecked == true ? 1 : 0;
            conn.ServerHost = ServerAddress.Text;
            conn.ServerPort = ServerPort.Text;
            conn.ServerUser = ServerUser.Text;
            conn.ServerPassword = ServerPassword.Password;
            conn.IsUserPrivateKey = UseSSHKey.IsChecked == true ? 1 : 0;
            conn.PrivateKeyPass = PrivateKeyPass.Password;
            conn.DriverName = "ElasticSearch";
            // Shows the normalized endpoint, with its scheme forced by the TLS mode, back in the
            // text box.
            DatabaseHost.Text = endpoint;
            return true;
        }

        /// <summary>
        /// Stored mode 1 with a saved key path is shown as mode 2 (custom CA). Values outside 0 to
        /// 3 become 1. Mode 0 on a connection with no ID and no host also becomes 1, so a new
        /// connection starts on https.
        /// </summary>
        private static int ResolveTLSMode(Connection connection)
        {
            if (connection.tLSMode == 1 &&
                connection.TlsKeyPaths != null &&
                connection.TlsKeyPaths.Count > 0)
            {
                return 2;
            }
            if (connection.tLSMode < 0 || connection.tLSMode > 3)
            {
                return 1;
            }
            if (connection.tLSMode == 0 &&
                string.IsNullOrWhiteSpace(connection.ID) &&
                string.IsNullOrWhiteSpace(connection.DatabaseHost))
            {
                return 1;
            }
            return connection.tLSMode;
        }

        private static string DisplayEndpoint(Connection connection, int tlsMode)
        {
            string host = (connection.DatabaseHost ?? "").Trim();
            string defaultScheme = tlsMode == 0 ? "http" : "https";
            if (string.IsNullOrWhiteSpace(host))
                return tlsMode == 0 ? "http://localhost:9200" : DefaultEndpoint;
            if (host.Contains("://"))
                return host;

            string portValue = string.IsNullOrWhiteSpace(connection.DatabasePort) ? DefaultPort : connection.DatabasePort.Trim();
            return defaultScheme + "://" + host + ":" + portValue;
        }

        private static bool TryNormalizeEndpoint(string input, int tlsMode, out string endpoint)
        {
            endpoint = (input ?? "").Trim();
            if (string.IsNullOrWhiteSpace(endpoint)) return false;

            string defaultScheme = tlsMode == 0 ? "http" : "https";
            int schemeDelimiter = endpoint.IndexOf("://", StringComparison.Ordinal);
            if (schemeDelimiter < 0)
            {
                endpoint = defaultScheme + "://" + endpoint;
            }
            else
            {
                string scheme = endpoint.Substring(0, schemeDelimiter);
                if (!scheme.Equals("http", StringComparison.OrdinalIgnoreCase) &&
                    !scheme.Equals("https", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                endpoint = defaultScheme + endpoint.Substring(schemeDelimiter);
            }

            return Uri.TryCreate(endpoint, UriKind.Absolute, out Uri uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) &&
                !string.IsNullOrWhiteSpace(uri.Host);
        }

        /// <summary>
        /// Returns only a port written in the URL text, not the scheme default. The authority runs
        /// from "://" to the first '/', '?' or '#', and any user info up to the last '@' is
        /// dropped.
        /// </summary>
        private static string ExplicitEndpointPort(string endpoint)
        {
            int schemeDelimiter = endpoint.IndexOf("://", StringComparison.Ordinal);
            if (schemeDelimiter < 0) return null;

            int authorityStart = schemeDelimiter + 3;
            int authorityEnd = endpoint.IndexOfAny(new[] { '/', '?', '#' }, authorityStart);
            string authority = authorityEnd < 0
                ? endpoint.Substring(authorityStart)
                : endpoint.Substring(authorityStart, authorityEnd - authorityStart);
            int userInfoEnd = authority.LastIndexOf('@');
            if (userInfoEnd >= 0) authority = authority.Substring(userInfoEnd + 1);

            string portText = null;
            // Bracketed IPv6 literal: "[::1]:9201" yields "9201", while "[::1]" yields no port.
            if (authority.StartsWith("[", StringComparison.Ordinal))
            {
                int bracketEnd = authority.IndexOf(']');
                if (bracketEnd >= 0 && bracketEnd + 1 < authority.Length && authority[bracketEnd + 1] == ':')
                {
                    portText = authority.Substring(bracketEnd + 2);
                }
            }
            else
            {
                int colon = authority.LastIndexOf(':');
                // Requires exactly one colon after a non-empty host, so an unbracketed IPv6
                // address yields no port.
                if (colon > 0 && authority.IndexOf(':') == colon)
                {
                    portText = authority.Substring(colon + 1);
                }
            }

            // NumberStyles.None rejects signs and spaces; leading zeros are accepted and dropped,
            // so "09200" becomes "9200"; only 0 to 65535 is returned.
            return int.TryParse(
                portText,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out int explicitPort) && explicitPort >= 0 && explicitPort <= 65535
                    ? explicitPort.ToString(CultureInfo.InvariantCulture)
                    : null;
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
            // Restoring the placeholder makes SelectedCACertificatePath return null, so mode 2
            // will refuse to save until a file is chosen.
            SSLCA.Content = CACertificatePlaceholder;
        }

        private void OpenSelectCACertificate(object sender, RoutedEventArgs e)
        {
            FormsOpenFileDialog open = new FormsOpenFileDialog() { DefaultExt = "*.*" };
            // The dialog result is not checked; FileName stays empty on cancel, so the previous
            // selection is kept.
            open.ShowDialog();
            if (!string.IsNullOrEmpty(open.FileName))
            {
                SSLCA.Content = open.FileName;
            }
        }

        /// <summary>
        /// Enables or disables the CA controls and swaps the http(s) scheme of the typed URL to
        /// match the new mode.
        /// </summary>
        private void TLSModeDidChange(object sender, SelectionChangedEventArgs e)
        {
            UpdateCACertificateControls();
            UpdateEndpointScheme();
        }

        private void UpdateCACertificateControls()
        {
            bool enabled = TLSMode.SelectedIndex == 2;
            SSLCA.IsEnabled = enabled;
            ClearCACertificateButton.IsEnabled = enabled;
        }

        /// <summary>
        /// Only text that already carries an http or https scheme is rewritten; a bare host is left
        /// for TryNormalizeEndpoint to prefix later.
        /// </summary>
        private void UpdateEndpointScheme()
        {
            string current = (DatabaseHost.Text ?? "").Trim();
            int schemeDelimiter = current.IndexOf("://", StringComparison.Ordinal);
            if (schemeDelimiter < 0) return;
            string scheme = current.Substring(0, schemeDelimiter);
            if (!scheme.Equals("http", StringComparison.OrdinalIgnoreCase) &&
                !scheme.Equals("https", StringComparison.OrdinalIgnoreCase)) return;

            string normalizedScheme = TLSMode.SelectedIndex == 0 ? "http" : "https";
            DatabaseHost.Text = normalizedScheme + current.Substring(schemeDelimiter);
        }

        private string SelectedCACertificatePath()
        {
            string value = SSLCA.Content?.ToString()?.Trim();
            return string.IsNullOrWhiteSpace(value) || string.Equals(value, CACertificatePlaceholder, StringComparison.Ordinal)
                ? null
                : value;
        }

        /// <summary>
        /// True when tunnelling over SSH to the same host the endpoint names. Brackets are stripped
        /// because Uri.Host keeps them for IPv6, so "[::1]" matches a server address of "::1".
        /// </summary>
        internal override bool ShouldWarningOnSameHosts()
        {
            return OverSSH.IsChecked == true &&
                TryNormalizeEndpoint(DatabaseHost.Text, TLSMode.SelectedIndex, out string endpoint) &&
                string.Equals(new Uri(endpoint).Host.Trim('[', ']'), ServerAddress.Text?.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        internal override void ValidationCallback()
        {
            if (!TryNormalizeEndpoint(DatabaseHost.Text, TLSMode.SelectedIndex, out string endpoint)) return;

            UriBuilder rewrittenUri = new UriBuilder(endpoint) { Host = "127.0.0.1" };
            DatabaseHost.Text = rewrittenUri.Uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
        }

        /// <summary>
        /// Writes the mode straight into conn when the selection changes, rather than in
        /// BuildConnection; items without a numeric Tag are ignored.
        /// </summary>
        void ServerPasswordModeChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox cb &&
                cb.SelectedItem is ComboBoxItem selected &&
                selected.Tag is string tag &&
                int.TryParse(tag, out int newMode))
            {
                conn.ServerPasswordMode = newMode;
            }
        }

        /// <summary>
        /// Any valid selection clears the password. Modes 0 and 3 also relabel the prompt, focus
        /// the box and show the popup; other modes only clear it.
        /// </summary>
        private void DatabasePasswordModeChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(sender is ComboBox cb)) return;
            if (!(cb.SelectedItem is ComboBoxItem selected)) return;
            if (!(selected.Tag is string tag)) return;
            if (!int.TryParse(tag, out int mode)) return;

            DatabasePassword.Clear();
            if (mode == 0)
            {
                DatabasePasswordTbl.Text = "Please enter your Database Password here";
                FocusDatabasePassword();
            }
            else if (mode == 3)
            {
                DatabasePasswordTbl.Text = "Please enter your Command Line here";
                FocusDatabasePassword();
            }
        }

        private void FocusDatabasePassword()
        {
            DatabasePassword.Focus();
            Keyboard.Focus(DatabasePassword);
            ShowPasswordModePopup();
        }

        /// <summary>
        /// Stores the item's Tag value, or 0 if it is missing or not numeric. The constructor
        /// restores the mode as an index, so the two agree only while each Tag equals its item's
        /// position.
        /// </summary>
        private int GetDatabasePasswordMode()
        {
            if (DbPasswordModeCbb.SelectedItem is ComboBoxItem selected &&
                selected.Tag is string tag &&
                int.TryParse(tag, out int mode))
            {
                return mode;
            }

            return 0;
        }

        /// <summary>
        /// Each of these window overrides runs the base handling first and then hides the password
        /// mode popup.
        /// </summary>
        protected override void OnDeactivated(EventArgs e)
        {
            base.OnDeactivated(e);
            ClosePasswordModePopup();
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            ClosePasswordModePopup();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            ClosePasswordModePopup();
        }

        /// <summary>
        /// Changes Visibility only when it differs, so repeated calls do nothing.
        /// </summary>
        private void ShowPasswordModePopup()
        {
            if (PasswordModePopup.Visibility != Visibility.Visible)
            {
                PasswordModePopup.Visibility = Visibility.Visible;
            }
        }

        private void ClosePasswordModePopup()
        {
            if (PasswordModePopup.Visibility == Visibility.Visible)
            {
                PasswordModePopup.Visibility = Visibility.Collapsed;
            }
        }
    }
}
