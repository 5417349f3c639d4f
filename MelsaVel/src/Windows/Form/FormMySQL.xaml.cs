/*
 * Edits a MySQL connection record in a form window. The constructor copies the Connection's stored
 * fields into the controls, and BuildConnection copies them back before any test, save or connect.
 * A test runs the driver's Init on a background task and reports the result through the
 * DatabaseConnect callback, which is marshalled back to the UI thread. Save and connect persist
 * the record and start a credential flush without awaiting it; connect also opens a new
 * WorkspaceWindow holding the connection. The extra-options menu toggles entries in OtherOptions
 * and saves them at once, apart from the main Save button.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Components;
using MelsaVel.Source.Windows.Workspace;
using WindowsForms = System.Windows.Forms;

namespace MelsaVel.Source.Windows.Form
{
    /// <summary>
    /// Interaction logic for FormMySQL.xaml
    /// </summary>
    public partial class FormMySQL : FormConnection
    {
        public Connection conn { get; set; }
        /// <summary>
        /// Stores the given connection in conn and fills each control from it; later edits go
        /// through conn. DriverName is set before any control is shown.
        /// </summary>
        public FormMySQL(Connection connection)
        {
            Title = string.Format(Localizer.Localized("Form_title"),
                SQLDriver.MySQL.ToString());
            conn = connection;
            conn.DriverName = "MySQL";
            InitializeComponent();

            ConnectionName.Text = connection.Name;
            DatabaseHost.Text = connection.DatabaseHost;
            DatabasePort.Text = connection.DatabasePort;
            DatabaseUser.Text = connection.DatabaseUser;
            DatabasePassword.Password = connection.DatabasePassword;
            DatabaseName.Text = connection.Database;

            // The SSL combo is restored from tLSMode and the TLS combo from DriverVersion;
            // BuildConnection writes them back with the same pairing, so both sides must change
            // together.
            SSLMode.SelectedIndex = conn.tLSMode;
            TLSMode.SelectedIndex = conn.DriverVersion;
            // Paths are restored only when exactly three are stored, in key, cert, CA order.
            // ClearSSLCertifications stores an empty list, which skips this block and leaves the
            // buttons with their initial content.
            if (conn.TlsKeyPaths != null && conn.TlsKeyPaths.Count == 3)
            {
                RestoreOptionalPath(SSLKey, conn.TlsKeyPaths[0]);
                RestoreOptionalPath(SSLCert, conn.TlsKeyPaths[1]);
                RestoreOptionalPath(SSLCA, conn.TlsKeyPaths[2]);
            }

            OverSSH.IsChecked = connection.IsOverSSH == 1;
            ServerAddress.Text = connection.ServerHost;
            ServerPort.Text = connection.ServerPort;
            ServerUser.Text = connection.ServerUser;
            ServerPassword.Password = connection.ServerPassword;

            UseSSHKey.IsChecked = connection.IsUserPrivateKey == 1;
            // The key button keeps its initial content unless a non-empty name is stored.
            if (connection.PrivateKeyName != null && connection.PrivateKeyName != "")
            {
                SelectPrivateKey.Content = connection.PrivateKeyName;
            }
            PrivateKeyPass.Password = connection.PrivateKeyPass;

            StartupCommands = connection.StartupCommands;

            // Indices are assigned before the handlers are attached, so loading a stored mode does
            // not clear the password box or open the popup through DatabasePasswordModeChanged.
            DbPasswordModeCbb.SelectedIndex = conn.DatabasePasswordMode;
            SvPasswordModeCbb.SelectedIndex = conn.ServerPasswordMode;
            DbPasswordModeCbb.SelectionChanged += DatabasePasswordModeChanged;
            SvPasswordModeCbb.SelectionChanged += ServerPasswordModeChanged;
            // Leaving the password box hides the mode prompt that DatabasePasswordModeChanged may
            // have opened.
            DatabasePassword.LostFocus += delegate
            {
                ClosePasswordModePopup();
            };

            SNIRouting.Text = connection.ServerNameIndication;
            SNIRouting.IsEnabled = true;
            SNIRouting.TextChanged += delegate
            {
                UpdateTLSBasedOnSNIRouting();
            };

            // Run once after wiring, so a stored SNI value forces TLS index 1 at load time and not
            // only on later edits.
            UpdateTLSBasedOnSNIRouting();

            SetupConnectionTag(ConnectionTag, conn);
            LoadHostSocket(connection);
        }

        private void TestConnection(object sender, RoutedEventArgs e)
        {
            Validation();
            TestAsync();
        }

        /// <summary>
        /// The button stays disabled until DatabaseConnectHandler re-enables it. Form values are
        /// copied into conn first, so the test uses the current input. The handler is attached
        /// before Init runs so the result is not missed, and the session is shut down only when
        /// Init succeeds.
        /// </summary>
        private async void TestAsync()
        {
            TestButton.IsEnabled = false;
            BuildConnection();

            var database = TestService(conn);
            database.DatabaseConnect += DatabaseConnectHandler;
            await System.Threading.Tasks.Task.Run(async () =>
            {
                var ok = await database.Init(false);
                if (ok)
                {
                    database.Shutdown();
                }
            });
        }

        /// <summary>
        /// Raised from the background task, so control access is wrapped in Dispatcher.Invoke. The
        /// button is re-enabled for both outcomes; only success shows an alert here.
        /// </summary>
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


        /// <summary>
        /// Saves conn, starts the credential flush without waiting for it, opens a workspace with
        /// the connection, then closes this form and raises the reload with true.
        /// </summary>
        private void ConnectAndClose(object sender, RoutedEventArgs e)
        {
            Validation();
            BuildConnection();
            conn.Save();
            _ = ConnectionService.FlushConnectionCredentialAsync(conn);

            var workspace = new WorkspaceWindow();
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
            _ = ConnectionService.FlushConnectionCredentialAsync(conn);
            FireConnectionReload();
            Close();
        }

        /// <summary>
        /// Copies the controls back into conn. ServerPasswordMode is not set here because
        /// ServerPasswordModeChanged writes it as soon as the selection changes, and TlsKeyPaths is
        /// written by the certificate handlers.
        /// </summary>
        private void BuildConnection()
        {
            conn.Name = ConnectionName.Text;
            ApplyConnectionTag(conn);
            // HostCbb index 1 is the choice that LoadHostSocket and HostSocketSelectionChanged use
            // to disable the port box.
            conn.UseSock = HostCbb.SelectedIndex;
            conn.DatabaseHost = DatabaseHost.Text;

            conn.DatabasePort = DatabasePort.Text;

            conn.DatabaseUser = DatabaseUser.Text;
            conn.DatabasePassword = DatabasePassword.Password;
            conn.ServerNameIndication = SNIRouting.Text;

            conn.tLSMode = SSLMode.SelectedIndex;
            conn.DriverVersion = TLSMode.SelectedIndex;

            // IsChecked is nullable; both null and false store 0.
            conn.IsOverSSH = OverSSH.IsChecked == true ? 1 : 0;

            conn.ServerHost = ServerAddress.Text;
            conn.ServerPort = ServerPort.Text;
            conn.ServerPassword = ServerPassword.Password;
            conn.ServerUser = ServerUser.Text;

            conn.DriverName = "MySQL";
            conn.Database = DatabaseName.Text;

            conn.IsUserPrivateKey = UseSSHKey.IsChecked == true ? 1 : 0;
            conn.PrivateKeyPass = PrivateKeyPass.Password;
            conn.StartupCommands = StartupCommands;
            conn.DatabasePasswordMode = GetDatabasePasswordMode();
        }


        private void DragWindow(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so both the changed button and its
            // current state are checked.
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left
                && e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// With a button sender, the point is the button centre in screen terms. For example, a
        /// button at (100, 40) inside the window, 30 wide and 20 high, with Left 500 and Top 200,
        /// gives a centre of (115, 50), a point of (615, 250) and hoverOffsetX 20.
        /// </summary>
        private void StartupCommandClicked(object sender, RoutedEventArgs e)
        {
            Point point;
            double hoverOffsetX = 0;
            if (sender is Button button)
            {
                var buttonTopLeft = button.TransformToAncestor(this).Transform(new Point(0, 0));
                var buttonCenter = new Point(buttonTopLeft.X + button.ActualWidth / 2.0, buttonTopLeft.Y + button.ActualHeight / 2.0);
                point = new Point(buttonCenter.X + Left, buttonCenter.Y + Top);
                hoverOffsetX = (button.ActualWidth / 2.0) + 5;
            }
            else
            {
                // Other senders use the mouse position, converted through ScreenUtils, and keep a
                // hover offset of 0.
                point = ScreenUtils.GetActualFromPointInScreen(
                    PointToScreen(System.Windows.Input.Mouse.GetPosition(this))
                );
            }
            ShowStartupWindow(point, hoverOffsetX);
        }


        /// <summary>
        /// Restores the resource labels and stores an empty list, which the constructor's
        /// three-item check ignores when the form reopens.
        /// </summary>
        private void ClearSSLCertifications(object sender, RoutedEventArgs e)
        {
            SSLKey.SetResourceReference(ContentControl.ContentProperty, "SSL_key");
            SSLCert.SetResourceReference(ContentControl.ContentProperty, "SSL_cert");
            SSLCA.SetResourceReference(ContentControl.ContentProperty, "SSL_ca_cert");
            conn.TlsKeyPaths = new List<object> { };
        }

        private void OpenSelectSSLCertificationPopup(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new WindowsForms.OpenFileDialog();
            openFileDialog.DefaultExt = "*.*";
            openFileDialog.ShowDialog();
            // Cancelling leaves FileName empty, so neither the buttons nor conn change.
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
                // The list is rebuilt from the three buttons' current content in key, cert, CA
                // order, which is the order the constructor reads back.
                conn.TlsKeyPaths = new List<object> { SSLKey.Content, SSLCert.Content, SSLCA.Content };
            }

        }


        /// <summary>
        /// The menu is built fresh on each click, so each check mark reflects the option list as
        /// stored in conn at that moment. It opens 4 units below the clicked button.
        /// </summary>
        private void ShowOtherOptions(object sender, RoutedEventArgs e)
        {
            var menuClearTextPlugin = new MenuItem
            {
                Header = "Enable CLEARTEXT__PLUGIN",
                IsCheckable = true,
                IsChecked = conn.GetOtherOptions().Contains("LIBMYSQL_ENABLE_CLEARTEXT_PLUGIN"),
            };

            var menuLoadDataLocal = new MenuItem
            {
                Header = "Enable LOAD DATA LOCAL INFILE",
                IsCheckable = true,
                IsChecked = conn.GetOtherOptions().Contains("MYSQL_OPT_LOCAL_INFILE"),
            };
            menuClearTextPlugin.Click += ConnectionEnableClearTextPlugin;
            menuLoadDataLocal.Click += ConnectionEnableLoadDataLocalInfile;

            var menu = new ContextMenu();
            menu.Items.Add(menuClearTextPlugin);
            menu.Items.Add(menuLoadDataLocal);
            menu.PlacementTarget = sender as Button;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.VerticalOffset = 4;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Remove before the optional Add keeps at most one copy of the flag, whatever its state
        /// before. The change is saved at once rather than on the form's Save.
        /// </summary>
        private async void ConnectionEnableLoadDataLocalInfile(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item)
            {
                conn.OtherOptions.Remove("MYSQL_OPT_LOCAL_INFILE");
                if (item.IsChecked)
                {
                    conn.OtherOptions.Add("MYSQL_OPT_LOCAL_INFILE");
                }
                await SaveOtherOptionsAsync();
            }
        }

        private async void ConnectionEnableClearTextPlugin(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item)
            {
                conn.OtherOptions.Remove("LIBMYSQL_ENABLE_CLEARTEXT_PLUGIN");
                if (item.IsChecked)
                {
                    conn.OtherOptions.Add("LIBMYSQL_ENABLE_CLEARTEXT_PLUGIN");
                }
                await SaveOtherOptionsAsync();
            }
        }

        /// <summary>
        /// When the guard refuses, nothing is saved, but the toggled entry stays in
        /// conn.OtherOptions in memory.
        /// </summary>
        private async System.Threading.Tasks.Task SaveOtherOptionsAsync()
        {
            if (!await ConnectionSourceGuard.AllowsSavingAsync(conn)) return;
            conn.Save();
        }

        /// <summary>
        /// The mode comes from the selected item's string Tag; a missing or non-numeric tag leaves
        /// ServerPasswordMode unchanged.
        /// </summary>
        private void ServerPasswordModeChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox
                && comboBox.SelectedItem is ComboBoxItem item
                && item.Tag is string tag
                && int.TryParse(tag, out var mode))
            {
                conn.ServerPasswordMode = mode;
            }
        }

        /// <summary>
        /// Any valid selection clears the typed password. Modes 0 and 3 also set the prompt text,
        /// move focus to the box and show the popup; other modes only clear it.
        /// </summary>
        private void DatabasePasswordModeChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox
                && comboBox.SelectedItem is ComboBoxItem item
                && item.Tag is string tag
                && int.TryParse(tag, out var mode))
            {
                DatabasePassword.Clear();
                if (mode == 0)
                {
                    DatabasePasswordTbl.Text = "Please enter your Database Password here";
                    DatabasePassword.Focus();
                    System.Windows.Input.Keyboard.Focus(DatabasePassword);
                    ShowPasswordModePopup();
                }
                else if (mode == 3)
                {
                    DatabasePasswordTbl.Text = "Please enter your Command Line here";
                    DatabasePassword.Focus();
                    System.Windows.Input.Keyboard.Focus(DatabasePassword);
                    ShowPasswordModePopup();
                }
            }
        }

        /// <summary>
        /// Falls back to 0 when nothing is selected or the tag is not a number.
        /// </summary>
        private int GetDatabasePasswordMode()
        {
            if (DbPasswordModeCbb.SelectedItem is ComboBoxItem item
                && item.Tag is string tag && int.TryParse(tag, out var mode))
            {
                return mode;
            }
            return 0;
        }

        internal override bool ShouldWarningOnSameHosts()
        {
            if (!string.IsNullOrWhiteSpace(DatabaseHost.Text) && DatabaseHost.Text == ServerAddress.Text)
            {
                return OverSSH.IsChecked == true;
            }
            return false;
        }

        /// <summary>
        /// Replaces the database host with the loopback address.
        /// </summary>
        internal override void ValidationCallback()
        {
            DatabaseHost.Text = "127.0.0.1";
        }

        /// <summary>
        /// Deactivating the window, any mouse press and any key press all hide the password-mode
        /// popup, so it lasts only until the next input.
        /// </summary>
        protected override void OnDeactivated(EventArgs e)
        {
            base.OnDeactivated(e);
            ClosePasswordModePopup();
        }

        protected override void OnMouseDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            ClosePasswordModePopup();
        }

        protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            base.OnKeyDown(e);
            ClosePasswordModePopup();
        }

        /// <summary>
        /// The visibility checks make showing and hiding safe to call repeatedly.
        /// </summary>
        private void ShowPasswordModePopup()
        {
            if (PasswordModePopup.Visibility == Visibility.Visible)
            {
                return;
            }
            PasswordModePopup.Visibility = Visibility.Visible;
        }

        private void ClosePasswordModePopup()
        {
            if (PasswordModePopup.Visibility != Visibility.Visible)
            {
                return;
            }
            PasswordModePopup.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// The handler is detached while the index is set, so loading does not fire it. Any UseSock
        /// other than 1 selects index 0, yet the port box is enabled only for exactly 0.
        /// </summary>
        private void LoadHostSocket(Connection connection)
        {
            HostCbb.SelectionChanged -= HostSocketSelectionChanged;
            HostCbb.SelectedIndex = connection.UseSock == 1 ? 1 : 0;
            DatabasePort.IsEnabled = connection.UseSock == 0;
            HostCbb.SelectionChanged += HostSocketSelectionChanged;
        }

        private void HostSocketSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                DatabasePort.IsEnabled = comboBox.SelectedIndex == 0;
            }
        }

        /// <summary>
        /// Non-blank SNI text forces TLS index 1; clearing the text later does not change the TLS
        /// selection back.
        /// </summary>
        private void UpdateTLSBasedOnSNIRouting()
        {
            if (!string.IsNullOrWhiteSpace(SNIRouting.Text) && TLSMode.SelectedIndex != 1)
            {
                TLSMode.SelectedIndex = 1;
            }
        }
    }
}
