/*
 * A WPF form for editing a Vertica connection: the constructor copies a Connection into the
 * controls, and BuildConnection copies them back before testing, saving or opening a workspace.
 * The test path disables the Test button, connects on a worker task, and re-enables it in
 * DatabaseConnectHandler on the UI thread. A few values bypass BuildConnection and are written to
 * conn as they change: the TLS file paths and the server password mode. The system-schemas option
 * lives in a field until BuildConnection copies it. The database password mode combo shows a hint
 * popup, which closes on focus loss, deactivation, mouse or key input.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Workspace;
using ComboBox = System.Windows.Controls.ComboBox;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;
using Panel = System.Windows.Controls.Panel;
using TextBox = System.Windows.Controls.TextBox;

namespace MelsaVel.Source.Windows.Form
{
    public partial class FormVertica : FormConnection
    {
        /// <summary>
        /// Holds the "Show system schemas" check state between the constructor, the options menu
        /// and BuildConnection, which is the only place it reaches conn.
        /// </summary>
        private bool ShowSystemSchemas;
        public Connection conn { get; set; }

        /// <summary>
        /// The given connection is edited in place: every later save writes into this same object.
        /// </summary>
        public FormVertica(Connection connection)
        {
            conn = connection;
            conn.DriverName = "Vertica";
            InitializeComponent();

            // Setup UI with Connection Information
            ConnectionName.Text = connection.Name;
            DatabaseHost.Text = connection.DatabaseHost;
            DatabasePort.Text = connection.DatabasePort;
            DatabaseUser.Text = connection.DatabaseUser;
            DatabasePassword.Password = connection.DatabasePassword;
            DatabaseName.Text = connection.Database;
            // The index follows the SSLMode item order in the XAML, the driver's codes: Prefer,
            // Disable, Require, Allow, Verify CA, Verify Full as 0 to 5.
            SSLMode.SelectedIndex = conn.tLSMode;
            // Paths are restored only from a list of exactly three entries, ordered key, cert, CA
            // as built by OpenSelectSSLCertificationPopup; after ClearSSLCertifications the list
            // is empty and the buttons keep their placeholder text.
            if (conn.TlsKeyPaths != null && conn.TlsKeyPaths.Count == 3)
            {
                RestoreOptionalPath(SSLKey, conn.TlsKeyPaths[0]);
                RestoreOptionalPath(SSLCert, conn.TlsKeyPaths[1]);
                RestoreOptionalPath(SSLCA, conn.TlsKeyPaths[2]);
            }

            // over SSH Information
            OverSSH.IsChecked = connection.IsOverSSH == 1;
            ServerAddress.Text = connection.ServerHost;
            ServerPort.Text = connection.ServerPort;
            ServerUser.Text = connection.ServerUser;
            ServerPassword.Password = connection.ServerPassword;
            UseSSHKey.IsChecked = connection.IsUserPrivateKey == 1;
            if (connection.PrivateKeyName != null && connection.PrivateKeyName != "")
            {
                // In WPF button content an underscore marks an access key, so each one is doubled
                // to display the file name literally.
                SelectPrivateKey.Content = connection.PrivateKeyName.Replace("_", "__");
            }

            PrivateKeyPass.Password = connection.PrivateKeyPass;
            StartupCommands = connection.StartupCommands;

            SetupOtherOptionsMenu(connection);

            // Selected indexes are set before the SelectionChanged handlers are attached, so
            // loading does not run DatabasePasswordModeChanged, which would clear the password
            // restored above and open the popup.
            DbPasswordModeCbb.SelectedIndex = conn.DatabasePasswordMode;
            SvPasswordModeCbb.SelectedIndex = conn.ServerPasswordMode;
            DbPasswordModeCbb.SelectionChanged += DatabasePasswordModeChanged;
            SvPasswordModeCbb.SelectionChanged += ServerPasswordModeChanged;
            DatabasePassword.LostFocus += (o,e) => { ClosePasswordModePopup(); };

            // Connection Tag
            SetupConnectionTag(ConnectionTag, conn);
        }

        private void TestConnection(object sender, RoutedEventArgs e)
        {
            // Validation
            Validation();

            // Connect
            TestAsync();
        }

        /// <summary>
        /// Disables the Test button until DatabaseConnectHandler runs; that handler is the only
        /// place it is re-enabled, so the DatabaseConnect event is expected for each test.
        /// </summary>
        private async void TestAsync()
        {
            TestButton.IsEnabled = false;
            BuildConnection();
            var database = TestService(conn);
            database.DatabaseConnect += DatabaseConnectHandler;
            // Init runs on a worker task so the window stays responsive; Shutdown is called only
            // when Init returns true.
            await System.Threading.Tasks.Task.Run(async () =>
            {
                if (await database.Init(false)) database.Shutdown();
            });
        }

        private void DatabaseConnectHandler(bool ok)
        {
            // Invoke marshals onto the window's dispatcher so the button and alert are touched on
            // the UI thread whatever thread raised the event.
            Dispatcher.Invoke(() =>
            {
                TestButton.IsEnabled = true;
                if (ok)
                {
                    Alert.ShowInMain("connection is ok", "melsavel");
                }
            });
        }
        
        /// <summary>
        /// Save and credential flush happen before the workspace window opens, so the workspace
        /// receives the stored connection; the reload is fired after this form closes.
        /// </summary>
        private void ConnectAndClose(object sender, RoutedEventArgs e)
        {
            Validation();
            BuildConnection();

            conn.Save();

            ConnectionService.FlushConnectionCredentialAsync(conn);

            var workspaceWindow = new WorkspaceWindow();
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

            FireConnectionReload();
            Close();
        }

        /// <summary>
        /// Copies the controls into conn. TlsKeyPaths and ServerPasswordMode are not set here
        /// because their handlers write them to conn directly; PrivateKeyName is also left as it
        /// was.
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
            conn.DriverName = "Vertica";

            conn.Database = DatabaseName.Text;
            conn.IsUserPrivateKey = UseSSHKey.IsChecked == true ? 1 : 0;
            conn.PrivateKeyPass = PrivateKeyPass.Password;
            conn.StartupCommands = StartupCommands;
            conn.ShowSystemSchemas = ShowSystemSchemas == true ? 1 : 0;
            conn.DatabasePasswordMode = GetDatabasePasswordMode();
        }

        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left &&
                e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        /// <summary>
        /// Anchors the startup-commands window at the button's center in screen terms, or at the
        /// mouse when sent by something else. Example: button at (100,40) in the window, 80x20,
        /// window Left 300 Top 200: center (140,50), point (440,250), leftDelta 80/2+5 = 45.
        /// </summary>
        private void StartupCommandClicked(object sender, RoutedEventArgs e)
        {
            Point point;
            double leftDelta = 0;
            if (sender is Button btn)
            {
                var btnInWindow = btn.TransformToAncestor(this).Transform(new Point(0,0));
                var btnCenter = new Point(btnInWindow.X + btn.ActualWidth / 2, btnInWindow.Y + btn.ActualHeight / 2);
                point = new Point(btnCenter.X+Left, btnCenter.Y+Top);
                leftDelta = btn.ActualWidth / 2 + 5;
            }
            else
            {
                point = ScreenUtils.GetActualFromPointInScreen(PointToScreen(Mouse.GetPosition(this)));
            }
            ShowStartupWindow(point, leftDelta);
        }

        /// <summary>
        /// Emptying the list, rather than nulling it, makes the constructor's count check skip
        /// restoring on the next open.
        /// </summary>
        private void ClearSSLCertifications(object sender, RoutedEventArgs e)
        {
            SSLKey.Content = "Key...";
            SSLCert.Content = "Cert...";
            SSLCA.Content = "CA Cert...";
            conn.TlsKeyPaths = new List<object>();
        }

        /// <summary>
        /// One handler serves all three file buttons; sender decides which one receives the chosen
        /// path. A cancelled dialog leaves FileName empty and changes nothing.
        /// </summary>
        private void OpenSelectSSLCertificationPopup(object sender, RoutedEventArgs e)
        {
            var openFile = new OpenFileDialog
            {
                DefaultExt = "*.*",
            };
            openFile.ShowDialog();
            if (!String.IsNullOrEmpty(openFile.FileName))
            {
                if (sender == SSLKey)
                {
                    SSLKey.Content = openFile.FileName;
                }

                if (sender == SSLCert)
                {
                    SSLCert.Content = openFile.FileName;
                }

                if (sender == SSLCA)
                {
                    SSLCA.Content = openFile.FileName;
                }
                // The list is rebuilt from all three button contents in key, cert, CA order, so a
                // button not yet picked contributes its placeholder text.
                conn.TlsKeyPaths = new List<object> { SSLKey.Content, SSLCert.Content, SSLCA.Content };
            }
        }
        
        /// <summary>
        /// True only when SSH tunneling is on and the non-blank database host equals the SSH server
        /// address.
        /// </summary>
        internal override bool ShouldWarningOnSameHosts()
        {
            return !String.IsNullOrWhiteSpace(DatabaseHost.Text) && DatabaseHost.Text == ServerAddress.Text && OverSSH.IsChecked == true;
        }

        /// <summary>
        /// Rewrites the database host to the loopback address, the host as seen from the far end of
        /// the SSH tunnel.
        /// </summary>
        internal override void ValidationCallback()
        {
            DatabaseHost.Text = "127.0.0.1";
        }

        private void SetupOtherOptionsMenu(Connection connection)
        {
            ShowSystemSchemas = connection.ShowSystemSchemas == 1;
        }

        /// <summary>
        /// A new menu is built each time, its check mark taken from the field, so it always shows
        /// the last toggled state even before saving.
        /// </summary>
        private void ShowOtherOptions(object sender, RoutedEventArgs e)
        {
            var showSchemaMenuItem = new MenuItem()
            {
                Header = Localizer.Localized("Show_system_schemas"),
                IsCheckable = true,
                IsChecked = ShowSystemSchemas
            };
            showSchemaMenuItem.Click += ConnectionShowSystemSchemasChanged;

            var contextMenu = new ContextMenu();
            contextMenu.Items.Add(showSchemaMenuItem);
            contextMenu.PlacementTarget = sender as Button;
            contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            contextMenu.VerticalOffset = 4;
            contextMenu.IsOpen = true;
        }

        /// <summary>
        /// Only updates the field; conn is changed when BuildConnection runs on test or save.
        /// </summary>
        private void ConnectionShowSystemSchemasChanged(object sender, RoutedEventArgs e)
        {
            if (conn != null)
            {
                if (sender is MenuItem btn) ShowSystemSchemas = btn.IsChecked;
            }
        }

        /// <summary>
        /// Item Tag strings carry the numeric mode; items with a missing or non-numeric tag leave
        /// conn.ServerPasswordMode unchanged.
        /// </summary>
        private void ServerPasswordModeChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox cob)
            {
                if (cob.SelectedItem is ComboBoxItem item)
                {
                    var tag = item.Tag as string;
                    if (tag != null)
                    {
                        if (Int32.TryParse(tag, out int mode))
                        {
                            conn.ServerPasswordMode = mode;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Any valid mode change clears the password box, because the same box holds either a
        /// password (CUSTOM) or a command line (CMD) depending on mode. For those two modes it sets
        /// the hint text, focuses the box and shows the popup.
        /// </summary>
        private void DatabasePasswordModeChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox cob)
            {
                if (cob.SelectedItem is ComboBoxItem item)
                {
                    var tag = item.Tag as string;
                    if (tag != null)
                    {
                        if (Int32.TryParse(tag, out int mode))
                        {
                            DatabasePassword.Clear();
                            if (mode == (int)ConnectionService.DatabasePasswordMode.CUSTOM)
                            {
                                DatabasePasswordTbl.Text = "Please enter your Database Password here";
                                // Both logical and keyboard focus are moved so typing goes
                                // straight into the box; moving focus away later fires the
                                // LostFocus hook that closes the popup.
                                DatabasePassword.Focus();
                                System.Windows.Input.Keyboard.Focus(DatabasePassword);
                                ShowPasswordModePopup();
                            }
                            else if (mode == (int)ConnectionService.DatabasePasswordMode.CMD)
                            {
                                DatabasePasswordTbl.Text = "Please enter your Command Line here";
                                DatabasePassword.Focus();
                                System.Windows.Input.Keyboard.Focus(DatabasePassword);
                                ShowPasswordModePopup();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the mode from the selected item's Tag; no selection, no tag or a non-numeric tag
        /// all fall back to 0.
        /// </summary>
        private int GetDatabasePasswordMode()
        {
            if (DbPasswordModeCbb.SelectedItem is ComboBoxItem item)
            {
                var tag = item.Tag as string;
                if (tag != null)
                {
                    if (Int32.TryParse(tag, out int mode))
                    {
                        return mode;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Deactivation, mouse presses and key presses on the window all dismiss the password mode
        /// hint popup.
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
            if (PasswordModePopup.Visibility != Visibility.Visible) PasswordModePopup.Visibility = Visibility.Visible;
        }

        private void ClosePasswordModePopup()
        {
            if (PasswordModePopup.Visibility == Visibility.Visible) PasswordModePopup.Visibility = Visibility.Collapsed;
        }
    }
}
