/*
 * Edits an Amazon Redshift connection record in a WPF dialog. The constructor copies the passed
 * Connection into the controls, including up to three TLS file paths, startup commands and a
 * system-schema flag. BuildConnection writes them back into the same conn object. The test, save
 * and connect actions each run Validation and then BuildConnection before using conn. The TLS file
 * buttons write conn.TlsKeyPaths directly as files are picked or cleared. The system-schema flag
 * lives in a form field until BuildConnection copies it. A context menu edits that flag, and a
 * popup beside the database password opens when the password mode changes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Workspace;
using MelsaVel.Source.Utils;
using WinForm = System.Windows.Forms;

namespace MelsaVel.Source.Windows.Form
{
    /// <summary>
    /// Interaction logic for FormRedshift.xaml
    /// </summary>
    public partial class FormRedshift : FormConnection
    {
        /// <summary>
        /// This is the caller's own record, so changes made here, including immediate TlsKeyPaths
        /// and ServerPasswordMode updates, show on the caller's instance.
        /// </summary>
        public Models.Connection conn { get; set; }
        /// <summary>
        /// Form-local copy of the flag. It is loaded by SetupOtherOptionsMenu, changed by the
        /// context menu item, and written to conn as 1 or 0 only in BuildConnection.
        /// </summary>
        private bool ShowSystemSchemas = false;

        public FormRedshift(Models.Connection connection)
        {
            this.Title = string.Format(Localizer.Localized("Form_title"), SQLDriver.Redshift.ToString());
            this.conn = connection;
            this.conn.DriverName = "Redshift";
            this.InitializeComponent();
            this.ConnectionName.Text = connection.Name;
            this.DatabaseHost.Text = connection.DatabaseHost;
            this.DatabasePort.Text = connection.DatabasePort;
            this.DatabaseUser.Text = connection.DatabaseUser;
            this.DatabasePassword.Password = connection.DatabasePassword;
            this.DatabaseName.Text = connection.Database;
            this.SSLMode.SelectedIndex = this.conn.tLSMode;
            // Paths are restored only when exactly three are stored, in the order key, cert, CA.
            // Any other count leaves the three buttons at their default labels.
            if (this.conn.TlsKeyPaths != null && this.conn.TlsKeyPaths.Count == 3)
            {
                RestoreOptionalPath(SSLKey, this.conn.TlsKeyPaths[0]);
                RestoreOptionalPath(SSLCert, this.conn.TlsKeyPaths[1]);
                RestoreOptionalPath(SSLCA, this.conn.TlsKeyPaths[2]);
            }
            this.OverSSH.IsChecked = (connection.IsOverSSH == 1);
            this.ServerAddress.Text = connection.ServerHost;
            this.ServerPort.Text = connection.ServerPort;
            this.ServerUser.Text = connection.ServerUser;
            this.ServerPassword.Password = connection.ServerPassword;
            this.UseSSHKey.IsChecked = (connection.IsUserPrivateKey == 1);
            if (connection.PrivateKeyName != null && connection.PrivateKeyName != "")
            {
                // Underscores are doubled because WPF treats a single underscore in Content as an
                // access-key marker.
                this.SelectPrivateKey.Content = connection.PrivateKeyName.Replace("_", "__");
            }
            this.PrivateKeyPass.Password = connection.PrivateKeyPass;
            // Held on the form (the StartupCommands member), where the startup window can change
            // it. BuildConnection copies it back.
            this.StartupCommands = connection.StartupCommands;
            this.SetupOtherOptionsMenu(connection);
            // Saved modes are selected before the handlers are attached, so loading them does not
            // clear the password or open the popup.
            this.DbPasswordModeCbb.SelectedIndex = this.conn.DatabasePasswordMode;
            this.SvPasswordModeCbb.SelectedIndex = this.conn.ServerPasswordMode;
            this.DbPasswordModeCbb.SelectionChanged += DatabasePasswordModeChanged;
            this.SvPasswordModeCbb.SelectionChanged += ServerPasswordModeChanged;
            DatabasePassword.LostFocus += (object o, RoutedEventArgs e) => { ClosePasswordModePopup(); };
            SetupConnectionTag(ConnectionTag, conn);
        }

        private void TestConnection(object sender, RoutedEventArgs e)
        {
            this.Validation();
            this.TestAsync();
        }

        /// <summary>
        /// The button stays disabled until DatabaseConnectHandler runs. Init(false) runs on the
        /// thread pool, and Shutdown is called only when Init returns true.
        /// </summary>
        private async void TestAsync()
        {
            this.TestButton.IsEnabled = false;
            this.BuildConnection();
            DatabaseService database = TestService(conn);
            database.DatabaseConnect += DatabaseConnectHandler;
            await System.Threading.Tasks.Task.Run(async () => {
                if (await database.Init(false))
                {
                    database.Shutdown();
                }
            });
        }

        /// <summary>
        /// Marshalled through Dispatcher.Invoke because the service may call it off the UI thread.
        /// Only success shows an alert.
        /// </summary>
        private void DatabaseConnectHandler(bool ok)
        {
            this.Dispatcher.Invoke(() => {
                this.TestButton.IsEnabled = true;
                if (ok)
                {
                    Alert.ShowInMain(Localizer.Localized("Connection_ok"), Localizer.Localized("MelsaVel"));
                }
            });
        }

        /// <summary>
        /// Saves, starts the credential flush without awaiting it, opens a workspace window with
        /// conn, closes the form, and then fires the reload with true.
        /// </summary>
        private void ConnectAndClose(object sender, RoutedEventArgs e)
        {
            this.Validation();
            this.BuildConnection();
            this.conn.Save();
            _ = ConnectionService.FlushConnectionCredentialAsync(conn);
            WorkspaceWindow w = new WorkspaceWindow();
            w.Show();
            w.AddConnection(this.conn);
            this.Close();
            this.FireConnectionReload(true);
        }

        /// <summary>
        /// Like ConnectAndClose but without opening a workspace. The reload fires before the form
        /// closes.
        /// </summary>
        private void SaveAndClose(object sender, RoutedEventArgs e)
        {
            this.Validation();
            this.BuildConnection();
            this.conn.Save();
            _ = ConnectionService.FlushConnectionCredentialAsync(conn);
            this.FireConnectionReload();
            this.Close();
        }

        /// <summary>
        /// Unlike the Redis form, Database comes from the DatabaseName field. TlsKeyPaths and
        /// ServerPasswordMode are not set here because their handlers write conn directly.
        /// </summary>
        private void BuildConnection()
        {
            this.conn.Name = this.ConnectionName.Text;
            this.ApplyConnectionTag(conn);
            this.conn.DatabaseHost = this.DatabaseHost.Text;
            this.conn.DatabasePort = this.DatabasePort.Text;
            this.conn.DatabaseUser = this.DatabaseUser.Text;
            this.conn.DatabasePassword = this.DatabasePassword.Password;
            this.conn.tLSMode = this.SSLMode.SelectedIndex;
            this.conn.IsOverSSH = this.OverSSH.IsChecked == true ? 1 : 0;
            this.conn.ServerHost = this.ServerAddress.Text;
            this.conn.ServerPort = this.ServerPort.Text;
            this.conn.ServerPassword = this.ServerPassword.Password;
            this.conn.ServerUser = this.ServerUser.Text;
            this.conn.DriverName = "Redshift";
            this.conn.Database = this.DatabaseName.Text;
            this.conn.IsUserPrivateKey = this.UseSSHKey.IsChecked == true ? 1 : 0;
            this.conn.PrivateKeyPass = this.PrivateKeyPass.Password;
            this.conn.StartupCommands = this.StartupCommands;
            this.conn.ShowSystemSchemas = ShowSystemSchemas == true ? 1 : 0;
            this.conn.DatabasePasswordMode = GetDatabasePasswordMode();
        }

        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left && e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        /// <summary>
        /// For a button, the anchor is its centre in window coordinates plus the window's Left and
        /// Top. The adjust value of half the width plus 5 lets the startup window sit clear of the
        /// button edge. For example, a button at (100, 40) sized 80×30 in a window at Left 200, Top
        /// 150 gives point (340, 205) and adjust 45. Otherwise the current mouse position is
        /// converted to screen coordinates and passed through ScreenUtils.
        /// </summary>
        private void StartupCommandClicked(object sender, RoutedEventArgs e)
        {
            Point point;
            double adjust = 0;
            if (sender is Button button)
            {
                var pos = button.TransformToAncestor(this).Transform(new Point(0, 0));
                point = new Point(pos.X + button.ActualWidth / 2, pos.Y + button.ActualHeight / 2);
                point = new Point(point.X + Left, point.Y + Top);
                adjust = button.ActualWidth / 2 + 5;
            } else
            {
                point = ScreenUtils.GetActualFromPointInScreen(PointToScreen(Mouse.GetPosition(this)));
            }
            ShowStartupWindow(point, adjust);
        }

        /// <summary>
        /// SetResourceReference restores the localized default labels. Emptying TlsKeyPaths means
        /// the count is no longer three, so the constructor will not restore paths next time.
        /// </summary>
        private void ClearSSLCertifications(object sender, RoutedEventArgs e) {
            SSLKey.SetResourceReference(ContentControl.ContentProperty, "SSL_key");
            SSLCert.SetResourceReference(ContentControl.ContentProperty, "SSL_cert");
            SSLCA.SetResourceReference(ContentControl.ContentProperty, "SSL_ca_cert");
            conn.TlsKeyPaths = [];
        }

        /// <summary>
        /// A cancelled dialog leaves FileName empty, so nothing changes. After a pick, the list is
        /// rebuilt from all three buttons' Content in key, cert, CA order, keeping the three-entry
        /// layout the constructor expects.
        /// </summary>
        private void OpenSelectSSLCertificationPopup(object sender, RoutedEventArgs e) {
            var openText = new WinForm.OpenFileDialog() { DefaultExt = "*.*" };
            openText.ShowDialog();
            if (!String.IsNullOrEmpty(openText.FileName)) {
                if (sender == SSLKey) SSLKey.Content = openText.FileName;
                if (sender == SSLCert) SSLCert.Content = openText.FileName;
                if (sender == SSLCA) SSLCA.Content = openText.FileName;
                conn.TlsKeyPaths = [SSLKey.Content, SSLCert.Content, SSLCA.Content];
            }
        }

        /// <summary>
        /// True only for a non-blank database host that exactly matches the SSH server address
        /// while OverSSH is checked.
        /// </summary>
        internal override bool ShouldWarningOnSameHosts()
        {
            if (!String.IsNullOrWhiteSpace(DatabaseHost.Text) && DatabaseHost.Text == ServerAddress.Text)
            {
                return OverSSH.IsChecked.GetValueOrDefault();
            }
            return false;
        }

        /// <summary>
        /// Puts the loopback address in the host field. It reaches conn when BuildConnection next
        /// runs.
        /// </summary>
        internal override void ValidationCallback()
        {
            this.DatabaseHost.Text = "127.0.0.1";
        }

        private void SetupOtherOptionsMenu(Connection connection) {
            this.ShowSystemSchemas = connection.ShowSystemSchemas == 1;
        }

        /// <summary>
        /// A new menu is built on every click, so its check mark always reflects the current field
        /// value. It opens below the clicking button, 4 units down.
        /// </summary>
        private void ShowOtherOptions(object sender, RoutedEventArgs e) {
            MenuItem showSystemSchemasMni = new MenuItem() {
                Header = Localizer.Localized("Show_system_schemas"),
                IsCheckable = true,
                IsChecked = this.ShowSystemSchemas
            };
            showSystemSchemasMni.Click += ConnectionShowSystemSchemasChanged;


            ContextMenu otherOptionsMenu = new ContextMenu();
            otherOptionsMenu.Items.Add(showSystemSchemasMni);
            otherOptionsMenu.PlacementTarget = sender as Button;
            otherOptionsMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            otherOptionsMenu.VerticalOffset = 4;
            otherOptionsMenu.IsOpen = true;
        }

        /// <summary>
        /// Only the form field changes. conn gets the value at the next BuildConnection.
        /// </summary>
        private void ConnectionShowSystemSchemasChanged(object sender, RoutedEventArgs e)
        {
            if (this.conn != null && sender is MenuItem item)
            {
                this.ShowSystemSchemas = item.IsChecked;
            }
        }

        /// <summary>
        /// Reads the mode from the selected item's numeric Tag, not its index. A non-numeric Tag
        /// leaves ServerPasswordMode unchanged.
        /// </summary>
        private void ServerPasswordModeChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox combo && combo.SelectedItem is ComboBoxItem item
                && item.Tag is string tag && int.TryParse(tag, out int mode))
            {
                conn.ServerPasswordMode = mode;
            }
        }

        /// <summary>
        /// Any parsed mode clears the password. Only Plain and CommandLine change the hint, focus
        /// the box and show the popup.
        /// </summary>
        private void DatabasePasswordModeChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox combo && combo.SelectedItem is ComboBoxItem item
                && item.Tag is string tag && int.TryParse(tag, out int mode))
            {
                DatabasePassword.Clear();
                if (mode == (int)Connection.PasswordMode.Plain)
                {
                    DatabasePasswordTbl.Text = "Please enter your Database Password here";
                    DatabasePassword.Focus();
                    Keyboard.Focus(DatabasePassword);
                    ShowPasswordModePopup();
                } else if (mode == (int)Connection.PasswordMode.CommandLine)
                {
                    DatabasePasswordTbl.Text = "Please enter your Command Line here";
                    DatabasePassword.Focus();
                    Keyboard.Focus(DatabasePassword);
                    ShowPasswordModePopup();
                }
            }
        }

        /// <summary>
        /// Falls back to Plain when nothing is selected or the Tag does not parse.
        /// </summary>
        private int GetDatabasePasswordMode()
        {
            if (DbPasswordModeCbb.SelectedItem is ComboBoxItem item
                && item.Tag is string tag && int.TryParse(tag, out int mode))
            {
                return mode;
            }
            return (int)Connection.PasswordMode.Plain;
        }

        /// <summary>
        /// Deactivation, mouse-down and key-down each dismiss the popup.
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
        /// Guards make repeated show or close calls no-ops.
        /// </summary>
        private void ShowPasswordModePopup()
        {
            if (PasswordModePopup.Visibility == Visibility.Visible) return;

            PasswordModePopup.Visibility = Visibility.Visible;
        }

        private void ClosePasswordModePopup()
        {
            if (PasswordModePopup.Visibility != Visibility.Visible) return;

            PasswordModePopup.Visibility = Visibility.Collapsed;
        }
    }
}
