/*
 * Provides the WPF window for editing a MariaDB connection. The constructor copies the fields of
 * the given Connection into the controls, and BuildConnection copies them back. The test, save and
 * save-and-open handlers each run Validation and then BuildConnection before they use conn. The
 * SSL file pickers, the other-options menu and the server password-mode combo write to conn
 * directly, so those changes reach it before any save. The other-options toggles are saved right
 * away through SaveOtherOptionsAsync; everything else is saved only by the save buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using MelsaVel.Source.Models;
using MelsaVel.Source.Utils;
using static MelsaVel.Source.Utils.ScreenUtils;
using System.Runtime;

namespace MelsaVel.Source.Windows.Form
{
    /// <summary>
    /// Interaction logic for FormMariaDB.xaml
    /// </summary>
    public partial class FormMariaDB : FormConnection
    {
        /// <summary>
        /// Holds the Connection passed to the constructor; every handler reads and writes this one
        /// object, so edits show up in the caller's instance too.
        /// </summary>
        public Connection conn { get; set; }
        public FormMariaDB(Connection connection)
        {
            this.Title = string.Format(Localizer.Localized("Form_title"), SQLDriver.MariaDB.ToString());
            conn = connection;
            // The driver is forced to MariaDB here and again in BuildConnection, overwriting
            // whatever driver the passed connection carried.
            conn.DriverName = "MariaDB";

            InitializeComponent();
            ConnectionName.Text = connection.Name;
            DatabaseHost.Text = connection.DatabaseHost;
            DatabasePort.Text = connection.DatabasePort;
            DatabaseUser.Text = connection.DatabaseUser;
            DatabasePassword.Password = connection.DatabasePassword;
            DatabaseName.Text = connection.Database;
            // The stored TLS mode is used as a combo index, so its values must match the order of
            // the SSLMode items.
            SSLMode.SelectedIndex = conn.tLSMode;
            // Paths are restored only when exactly three are stored, in key, cert, CA order, as
            // OpenSelectSSLCertificationPopup writes them. An empty list left by
            // ClearSSLCertifications keeps the default button labels.
            if (conn.TlsKeyPaths != null && conn.TlsKeyPaths.Count == 3)
            {
                FormConnection.RestoreOptionalPath(SSLKey, conn.TlsKeyPaths[0]);
                FormConnection.RestoreOptionalPath(SSLCert, conn.TlsKeyPaths[1]);
                FormConnection.RestoreOptionalPath(SSLCA, conn.TlsKeyPaths[2]);
            }

            // These int flags count as on only when equal to 1; any other value leaves the box
            // unchecked.
            OverSSH.IsChecked = connection.IsOverSSH == 1;
            ServerAddress.Text = connection.ServerHost;
            ServerPort.Text = connection.ServerPort;
            ServerUser.Text = connection.ServerUser;
            ServerPassword.Password = connection.ServerPassword;
            UseSSHKey.IsChecked = connection.IsUserPrivateKey == 1;
            // The button keeps its default label unless a non-empty key name is stored.
            if (connection.PrivateKeyName != null && connection.PrivateKeyName != "")
            {
                SelectPrivateKey.Content = connection.PrivateKeyName;
            }

            PrivateKeyPass.Password = connection.PrivateKeyPass;
            // Startup commands are kept on the form while it is open and written back to conn in
            // BuildConnection.
            StartupCommands = connection.StartupCommands;
            DbPasswordModeCbb.SelectedIndex = conn.DatabasePasswordMode;
            SvPasswordModeCbb.SelectedIndex = conn.ServerPasswordMode;
            // Handlers are attached only after the saved modes are selected. Otherwise restoring
            // the mode would fire DatabasePasswordModeChanged and clear the password that was just
            // restored.
            DbPasswordModeCbb.SelectionChanged += DatabasePasswordModeChanged;
            SvPasswordModeCbb.SelectionChanged += ServerPasswordModeChanged;
            DatabasePassword.LostFocus += (o, e) => ClosePasswordModePopup();
            SetupConnectionTag(ConnectionTag, conn);
        }

        private void TestConnection(object sender, RoutedEventArgs e)
        {
            Validation();
            TestAsync();
        }

        // MARK: - Test Connection
        private async void TestAsync()
        {
            // The button stays disabled until DatabaseConnectHandler turns it back on, which
            // blocks overlapping tests.
            TestButton.IsEnabled = false;
            BuildConnection();
            Service.DatabaseService database = TestService(conn);
            // The handler is subscribed before Init runs, so the connect result cannot be raised
            // before anyone is listening.
            database.DatabaseConnect += DatabaseConnectHandler;
            // Init runs on a thread-pool task so the window stays responsive. The session is shut
            // down only when Init reports success, because the test does not keep a connection
            // open.
            await Task.Run(async () => {
                var ok = await database.Init(false);
                if (ok)
                {
				    database.Shutdown();
                }
            });
        }
        private void DatabaseConnectHandler(bool ok)
        {
            // The connect event can arrive on a worker thread, and WPF controls may only be
            // touched on the dispatcher thread. On failure only the button is re-enabled; the
            // success alert is shown only when ok is true.
            this.Dispatcher.Invoke(delegate
            {
                TestButton.IsEnabled = true;
                if (ok)
                {
                    Alert.ShowInMain(Localizer.Localized("Connection_ok"), Localizer.Localized("MelsaVel"));
                }
            });
        }

        #region Save
        /// <summary>
        /// Saves the connection and its credentials, opens a new workspace window with conn, then
        /// closes this form and fires a reload with true, unlike SaveAndClose.
        /// </summary>
        private void ConnectAndClose(object sender, RoutedEventArgs e)
        {
            Validation();
            BuildConnection();
            conn.Save();
            Service.ConnectionService.FlushConnectionCredentialAsync(conn);
            var workspace = new Workspace.WorkspaceWindow();
            workspace.Show();
            workspace.AddConnection(conn);
            Close();
            FireConnectionReload(true);
        }
  private void SaveAndClose(object sender, RoutedEventArgs e)
        {
            Validation();
            BuildConnection();
            conn.Save();
            Service.ConnectionService.FlushConnectionCredentialAsync(conn);
            FireConnectionReload(false);
            Close();
        }
        /// <summary>
        /// Copies the control values into conn. TLS paths and the server password mode are not
        /// copied here, because their own handlers write them to conn directly.
        /// </summary>
        private void BuildConnection()
        {
            conn.Name = ConnectionName.Text;
            ApplyConnectionTag(conn);
            conn.DatabaseHost = DatabaseHost.Text;
            conn.DatabasePort = DatabasePort.Text;
            conn.DatabaseUser = DatabaseUser.Text;
            conn.DatabasePassword = DatabasePassword.Password;
            conn.tLSMode = SSLMode.SelectedIndex;
            conn.IsOverSSH = OverSSH.IsChecked == true ? 1 : 0;
            conn.ServerHost = ServerAddress.Text;
            conn.ServerPort = ServerPort.Text;
            conn.ServerPassword = ServerPassword.Password;
            conn.ServerUser = ServerUser.Text;
            conn.DriverName = "MariaDB";
            conn.Database = DatabaseName.Text;
            conn.IsUserPrivateKey = UseSSHKey.IsChecked == true ? 1 : 0;
            conn.PrivateKeyPass = PrivateKeyPass.Password;
            conn.StartupCommands = StartupCommands;
            // The database password mode is read from the selected item's numeric Tag at build
            // time, while the server mode is stored on each selection change.
            conn.DatabasePasswordMode = GetDatabasePasswordMode();
        }
        #endregion

        #region Native
        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            // DragMove is called only while the left button is actually down, since WPF rejects it
            // otherwise.
            if (e.ChangedButton == MouseButton.Left && e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
        #endregion

        #region Options
        private void StartupCommandClicked(object sender, RoutedEventArgs e)
        {
            // For a button, the target is its centre in screen terms. Example: a button at
            // (100,40) inside the window, 20 wide and 10 high, has its centre at (110,45). With
            // the window at Left 300 and Top 200 the target is (410,245), and xOffset is 15.
            Point targetPoint;
            double xOffset = 0;
            if (sender is Button button)
            {
                Point buttonPoint = button.TransformToAncestor(this).Transform(new Point(0, 0));
                Point pointToWindow = new Point(buttonPoint.X + button.ActualWidth / 2, buttonPoint.Y + button.ActualHeight / 2);
                targetPoint = new Point(pointToWindow.X + this.Left, pointToWindow.Y + this.Top);
                xOffset = button.ActualWidth / 2 + 5;
            }
            else
            {
                // Other senders fall back to the current mouse position, converted to screen
                // coordinates and passed through GetActualFromPointInScreen.
                targetPoint = ScreenUtils.GetActualFromPointInScreen(PointToScreen(Mouse.GetPosition(this)));
            }
            ShowStartupWindow(targetPoint, xOffset);
        }
        #endregion

        #region SSL Certifications
        private void ClearSSLCertifications(object sender, RoutedEventArgs e)
        {
            // Resource references bring back the localized default labels, and the emptied list
            // makes the constructor skip restoring paths next time.
            SSLKey.SetResourceReference(Button.ContentProperty, "SSL_key");
            SSLCert.SetResourceReference(Button.ContentProperty, "SSL_cert");
            SSLCA.SetResourceReference(Button.ContentProperty, "SSL_ca_cert");
            conn.TlsKeyPaths = new List<object>();
        }

        private void OpenSelectSSLCertificationPopup(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new System.Windows.Forms.OpenFileDialog();
            openFileDialog.DefaultExt = "*.*";
            openFileDialog.ShowDialog();
            // A cancelled dialog leaves FileName empty, so the labels and conn stay as they were.
            if (!string.IsNullOrEmpty(openFileDialog.FileName))
            {
                if (sender == SSLKey)
                {
                    SSLKey.Content = openFileDialog.FileName;
                }
                if (sender == SSLCert)
                {
                    SSLCert.Content = openFileDialog.FileName;
                }
                if (sender == SSLCA)
                {
                    SSLCA.Content = openFileDialog.FileName;
                }
                // All three button contents are stored in key, cert, CA order, including the
                // default label of any button the user has not picked a file for.
                conn.TlsKeyPaths = new List<object>() { SSLKey.Content, SSLCert.Content, SSLCA.Content };
            }
        }
        #endregion
        #region Other options
        private void ShowOtherOptions(object sender, RoutedEventArgs e)
        {
            // The menu is rebuilt on every click, and each item's check state is taken from the
            // options currently stored on conn.
            var enableClearTextPlugin = new MenuItem
            {
                Header = "Enable CLEARTEXT__PLUGIN",
                IsCheckable = true,
                IsChecked = conn.GetOtherOptions().Contains("LIBMYSQL_ENABLE_CLEARTEXT_PLUGIN"),
            };
            var enableLoadDataLocalInfile = new MenuItem
            {
                Header = "Enable LOAD DATA LOCAL INFILE",
                IsCheckable = true,
                IsChecked = conn.GetOtherOptions().Contains("MYSQL_OPT_LOCAL_INFILE"),
            };
            enableClearTextPlugin.Click += ConnectionEnableClearTextPlugin;
            enableLoadDataLocalInfile.Click += ConnectionEnableLoadDataLocalInfile;
            var otherOptionsMenu = new ContextMenu();
            otherOptionsMenu.Items.Add(enableClearTextPlugin);
            otherOptionsMenu.Items.Add(enableLoadDataLocalInfile);
            otherOptionsMenu.PlacementTarget = sender as Button;
            otherOptionsMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            otherOptionsMenu.VerticalOffset = 4;
            otherOptionsMenu.IsOpen = true;
        }

        private async void ConnectionEnableLoadDataLocalInfile(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem m)
            {
                // Removing first and adding back only when checked keeps repeated toggles from
                // adding the same option twice.
                conn.OtherOptions.Remove("MYSQL_OPT_LOCAL_INFILE");
                if (m.IsChecked)
                {
                    conn.OtherOptions.Add("MYSQL_OPT_LOCAL_INFILE");
                }
                await SaveOtherOptionsAsync();
            }
        }

        private async void ConnectionEnableClearTextPlugin(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem m)
            {
                conn.OtherOptions.Remove("LIBMYSQL_ENABLE_CLEARTEXT_PLUGIN");
                if (m.IsChecked)
                {
                    conn.OtherOptions.Add("LIBMYSQL_ENABLE_CLEARTEXT_PLUGIN");
                }
                await SaveOtherOptionsAsync();
            }
        }

        async Task SaveOtherOptionsAsync()
        {
            // When the guard refuses, nothing is saved, but the changed OtherOptions list stays in
            // memory on conn.
            if (!await Components.ConnectionSourceGuard.AllowsSavingAsync(conn))
            {
                return;
            }
            conn.Save();
        }
        #endregion

        #region Check same hosts
        /// <summary>
        /// Warns only when SSH is on and the non-blank database host equals the SSH server address.
        /// For example, host "db1" with SSH to "db1" returns true, while the same hosts without SSH
        /// return false.
        /// </summary>
        internal override bool ShouldWarningOnSameHosts()
        {
            if (!string.IsNullOrWhiteSpace(DatabaseHost.Text) && DatabaseHost.Text == ServerAddress.Text)
            {
                return OverSSH.IsChecked == true;
            }
            return false;
        }

        internal override void ValidationCallback()
        {
            // Sets the database host to the loopback address.
            DatabaseHost.Text = "127.0.0.1";
        }
        #endregion

        #region Handle Secure field
        private void ServerPasswordModeChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                if (comboBox.SelectedItem is ComboBoxItem selectedItem)
                {
                    // The item Tag must be a numeric string; any other Tag leaves the stored
                    // server mode unchanged.
                    string tag = selectedItem.Tag as string;
                    if (tag != null && int.TryParse(tag, out int result))
                    {
                       (conn as Connection).ServerPasswordMode = result;
                    }
                }
            }
        }

        private void DatabasePasswordModeChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                if (comboBox.SelectedItem is ComboBoxItem selectedItem)
                {
                    string tag = selectedItem.Tag as string;
                    if (tag != null && int.TryParse(tag, out int result))
                    {
                        // Any valid selection clears the password field. Modes 0 and 3 also change
                        // the hint text, focus the field and show the popup; other modes only
                        // clear it.
                        DatabasePassword.Clear();
                        if (result == 0)
                        {
                            DatabasePasswordTbl.Text = "Please enter your Database Password here";
                            DatabasePassword.Focus();
                            Keyboard.Focus(DatabasePassword);
                            ShowPasswordModePopup();
                        } else if (result == 3)
                        {
                            DatabasePasswordTbl.Text = "Please enter your Command Line here";
                            DatabasePassword.Focus();
                            Keyboard.Focus(DatabasePassword);
                            ShowPasswordModePopup();
                        }

                    }
                }
            }
        }
        private int GetDatabasePasswordMode()
        {
            if (DbPasswordModeCbb.SelectedItem is ComboBoxItem selectedItem)
            {
                string tag = selectedItem.Tag as string;
                if (tag != null && int.TryParse(tag, out int result))
                {
                    return result;
                }
            }
            // Falls back to mode 0 when nothing is selected or the Tag is not numeric.
            return 0;
        }
        protected override void OnDeactivated(EventArgs e)
        {
            base.OnDeactivated(e);
            // Deactivating the window, pressing a mouse button or pressing a key all hide the
            // password-mode popup.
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
        private void ShowPasswordModePopup()
        {
            // Visibility is set only when it actually changes, so repeated calls do nothing.
            Visibility visibility = this.PasswordModePopup.Visibility;
            if (visibility == Visibility.Visible)
            {
                return;
            }
            this.PasswordModePopup.Visibility = Visibility.Visible;
        }

        private void ClosePasswordModePopup()
        {
            Visibility visibility = this.PasswordModePopup.Visibility;
            if (visibility != Visibility.Visible)
            {
                return;
            }
            this.PasswordModePopup.Visibility = Visibility.Collapsed;
        }
        #endregion
    }
}
