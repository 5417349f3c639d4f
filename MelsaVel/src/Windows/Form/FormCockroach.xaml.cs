/*
 * Edits one database connection that uses the Cockroach driver. The constructor copies the given
 * Connection into the form's controls, and the test, save and connect actions copy the controls
 * back through BuildConnection before using it. Most fields reach conn only at that point. TLS key
 * paths and the server password mode are written to conn as soon as the user changes them, and the
 * system-schemas option is kept in a field until the next build. Each action calls Validation
 * before BuildConnection, and saving always happens before the credential flush.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Workspace;

namespace MelsaVel.Source.Windows.Form {
    /// <summary>
    /// Interaction logic for FormCockroach.xaml
    /// </summary>
    public partial class FormCockroach : FormConnection {

        /// <summary>
        /// The connection being edited. It is changed in place, so the caller's object sees every
        /// change made by BuildConnection and by the immediate handlers.
        /// </summary>
        public Connection conn { get; set; }
        /// <summary>
        /// Holds the system-schemas option between opening the menu and building the connection. It
        /// is seeded from the connection in SetupOtherOptionsMenu.
        /// </summary>
        private bool ShowSystemSchemas = false;

        public FormCockroach(Connection connection) {
            Title = string.Format(Localizer.Localized("Form_title"), SQLDriver.Cockroach.ToString());

            conn = connection;
            conn.DriverName = "Cockroach";
            InitializeComponent();

            ConnectionName.Text = connection.Name;
            DatabaseHost.Text = connection.DatabaseHost;
            DatabasePort.Text = connection.DatabasePort;
            DatabaseUser.Text = connection.DatabaseUser;
            DatabasePassword.Password = connection.DatabasePassword;
            DatabaseName.Text = connection.Database;

            // TLS paths are restored only when all three are stored, in the order key,
            // certificate, CA. An empty list, as left by ClearSSLCertifications, leaves the
            // buttons on their default captions.
            SSLMode.SelectedIndex = conn.tLSMode;
            if (conn.TlsKeyPaths != null && conn.TlsKeyPaths.Count == 3) {
                RestoreOptionalPath(SSLKey, conn.TlsKeyPaths[0]);
                RestoreOptionalPath(SSLCert, conn.TlsKeyPaths[1]);
                RestoreOptionalPath(SSLCA, conn.TlsKeyPaths[2]);
            }

            // Flags are stored as ints, and only the value 1 counts as checked.
            OverSSH.IsChecked = connection.IsOverSSH == 1;
            ServerAddress.Text = connection.ServerHost;
            ServerPort.Text = connection.ServerPort;
            ServerUser.Text = connection.ServerUser;
            ServerPassword.Password = connection.ServerPassword;
            UseSSHKey.IsChecked = connection.IsUserPrivateKey == 1;

            if (connection.PrivateKeyName != null && connection.PrivateKeyName != "") {
                // Underscores are doubled because WPF treats a single underscore in content as an
                // access-key marker, and it would otherwise hide it.
                SelectPrivateKey.Content = connection.PrivateKeyName.Replace("_", "__");
            }
            
            PrivateKeyPass.Password = connection.PrivateKeyPass;
            StartupCommands = connection.StartupCommands;

            SetupOtherOptionsMenu(connection);
            
            // The indexes are set before the SelectionChanged handlers are attached below. This
            // keeps DatabasePasswordModeChanged from firing on load, which would clear the
            // password just restored.
            DbPasswordModeCbb.SelectedIndex = connection.DatabasePasswordMode;
            SvPasswordModeCbb.SelectedIndex = connection.ServerPasswordMode;
            
            DbPasswordModeCbb.SelectionChanged += DatabasePasswordModeChanged;
            SvPasswordModeCbb.SelectionChanged += ServerPasswordModeChanged;
            // The password-mode hint popup closes whenever the password box loses focus. It also
            // closes on window deactivation, mouse down and key down.
            DatabasePassword.LostFocus += (o,e) => {
                ClosePasswordModePopup();
            };
            
            SetupConnectionTag(ConnectionTag, conn);
        }

        #region Actions

        void TestConnection(object sender, RoutedEventArgs e) {
            Validation();
            TestAsync();
        }
        
        /// <summary>
        /// The test button stays disabled until DatabaseConnectHandler runs for this database. Each
        /// test builds a new service from conn and subscribes to it again. Init runs on a pool
        /// thread so the UI stays responsive, and a successful connection is shut down at once.
        /// </summary>
        async void TestAsync() {
            TestButton.IsEnabled = false;

            BuildConnection();

            var database = TestService(conn);
            database.DatabaseConnect += DatabaseConnectHandler;

            await System.Threading.Tasks.Task.Run(async () => {
                if (await database.Init(false)) {
                    database.Shutdown();
                }
            });
        }

        void DatabaseConnectHandler(bool ok) {
            // The connect event may be raised from the background task, so the button update and
            // the alert are marshalled to the UI thread.
            Dispatcher.Invoke(() => {
                TestButton.IsEnabled = true;

                if (ok) {
                    Alert.ShowInMain(Localizer.Localized("Connection_ok"), Localizer.Localized("MelsaVel"));
                }
            });
        }

        /// <summary>
        /// Saves, flushes credentials, then opens a new workspace with this connection before
        /// closing the form. The reload notification passes true here and false from SaveAndClose.
        /// </summary>
        void ConnectAndClose(object sender, RoutedEventArgs e) {
            Validation();
            BuildConnection();

            conn.Save();

            ConnectionService.FlushConnectionCredentialAsync(conn);

            WorkspaceWindow workspace = new WorkspaceWindow();
            workspace.Show();
            workspace.AddConnection(conn);

            Close();
            FireConnectionReload(true);
        }

        void SaveAndClose(object sender, RoutedEventArgs e) {
            Validation();
            BuildConnection();

            conn.Save();

            ConnectionService.FlushConnectionCredentialAsync(conn);

            FireConnectionReload(false);
            Close();
        }

        /// <summary>
        /// Copies every edited control into conn. A nullable IsChecked of null counts as 0, the
        /// same as unchecked. The database password mode comes from the selected item's Tag, not
        /// its index, while the server mode was already stored by its change handler.
        /// </summary>
        void BuildConnection() {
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
            conn.DriverName = "Cockroach";
            conn.Database = DatabaseName.Text;
            conn.IsUserPrivateKey = UseSSHKey.IsChecked == true ? 1 : 0;
            conn.PrivateKeyPass = PrivateKeyPass.Password;
            conn.StartupCommands = StartupCommands;
            conn.ShowSystemSchemas = ShowSystemSchemas == true ? 1 : 0;
            conn.DatabasePasswordMode = GetDatabasePasswordMode();
        }
        #endregion

        void DragWindow(object sender, MouseButtonEventArgs e) {
            if (e.ChangedButton == MouseButton.Left && e.LeftButton == MouseButtonState.Pressed) {
                this.DragMove();
            }
        }
        
        void StartupCommandClicked(object sender, RoutedEventArgs e) {
            Point startingPoint;
            double offset = 0;
            if (sender is Button button) {
                // Takes the button's top-left corner relative to the window, moves it to the
                // button's centre, then adds the window's Left and Top. For example, a button at
                // (100,40) that is 80×30 in a window at (200,150) gives (340,205), with an offset
                // of 45.
                var p = button.TransformToAncestor(this).Transform(new Point(0,0)); // relative to parent window
                var pWithOffset = new Point(p.X + button.ActualWidth / 2, p.Y + button.ActualHeight / 2);
                startingPoint = new Point( pWithOffset.X + this.Left, pWithOffset.Y + this.Top );
                offset = button.ActualWidth / 2 + 5;
            } else {
                // Without a button sender, the current mouse position is used, converted to screen
                // coordinates.
                startingPoint = ScreenUtils.GetActualFromPointInScreen(this.PointToScreen(Mouse.GetPosition(this)));
            }
            
            ShowStartupWindow(startingPoint, offset);
        }
        
        /// <summary>
        /// Puts the buttons back on their resource captions and stores an empty path list, which
        /// the constructor's three-item check then skips.
        /// </summary>
        void ClearSSLCertifications(object sender, RoutedEventArgs e) {
            SSLKey.SetResourceReference(ContentProperty, "SSL_key");
            SSLCert.SetResourceReference(ContentProperty, "SSL_cert");
            SSLCA.SetResourceReference(ContentProperty, "SSL_ca_cert");

            conn.TlsKeyPaths = new List<object>();
        }
        
        void OpenSelectSSLCertificationPopup(object sender, RoutedEventArgs e) {
            System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
            openFileDialog.DefaultExt = "*.*";
            openFileDialog.ShowDialog();
        
            // A cancelled dialog leaves FileName empty, so nothing changes. Otherwise only the
            // button that raised the click gets the path.
            if (!string.IsNullOrEmpty(openFileDialog.FileName)) {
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
                
                // All three buttons' current contents are stored in key, cert, CA order, the order
                // the constructor reads them back.
                conn.TlsKeyPaths = new List<object>() { SSLKey.Content, SSLCert.Content, SSLCA.Content };
            }
        }
        
        #region validation
        internal override bool ShouldWarningOnSameHosts() {
            // True only when the database host is not blank, equals the SSH server address
            // exactly, and SSH is enabled.
            return string.IsNullOrWhiteSpace(DatabaseHost.Text) == false && DatabaseHost.Text == ServerAddress.Text && OverSSH.IsChecked == true;
        }

        internal override void ValidationCallback() {
            // Replaces the database host with the loopback address.
            DatabaseHost.Text = "127.0.0.1";
        }
        #endregion
        #region other options
        private void SetupOtherOptionsMenu(Connection connection) {
            ShowSystemSchemas = connection.ShowSystemSchemas == 1;
        }
        
        void ShowOtherOptions(object sender, RoutedEventArgs e) {
            // A new menu is built on each open, so its check mark always reflects the current
            // ShowSystemSchemas field.
            var othersOptionsShowSystemSchemas = new MenuItem() {
                Header = Localizer.Localized("Show_system_schemas"),
                IsCheckable = true,
                IsChecked = this.ShowSystemSchemas,
            };
            othersOptionsShowSystemSchemas.Click += ConnectionShowSystemSchemasChanged;
            
            var contextMenu = new ContextMenu();
            contextMenu.Items.Add(othersOptionsShowSystemSchemas);
            contextMenu.PlacementTarget = sender as Button;
            contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            contextMenu.VerticalOffset = 4;
            contextMenu.IsOpen = true;
        }
        
        void ConnectionShowSystemSchemasChanged(object sender, RoutedEventArgs e) {
            // The choice is kept only in the field. It reaches conn when BuildConnection runs.
            if (conn != null) {
                if (sender is MenuItem item) {
                    ShowSystemSchemas = item.IsChecked;
                }
            }
        }
        #endregion
        
        #region Password Mode
        
        void ServerPasswordModeChanged(object sender, SelectionChangedEventArgs e) {
            if (sender is ComboBox combobox) {
                if (combobox.SelectedItem is ComboBoxItem selectedItem) {
                    // The mode comes from the item's Tag parsed as an int. An item without a
                    // numeric tag leaves the stored mode unchanged.
                    if (selectedItem.Tag is string tag && int.TryParse(tag, out var selectedIndex)) {
                        conn.ServerPasswordMode = selectedIndex;
                    }
                }
            }
        }
        
        void DatabasePasswordModeChanged(object sender, SelectionChangedEventArgs e) {
            if (sender is ComboBox combobox) {
                if (combobox.SelectedItem is ComboBoxItem selectedItem) {
                    if (selectedItem.Tag is string tag && int.TryParse(tag, out var selectedIndex)) {
                       // Any change to a numeric mode clears the password box. Modes 0 and 3 also
                       // relabel the box, focus it and show the hint popup. Other modes only clear
                       // it.
                       DatabasePassword.Clear();
                        if (selectedIndex == 0) {
                           DatabasePasswordTbl.Text = "Please enter your Database Password here";
                           DatabasePassword.Focus();
                           Keyboard.Focus(DatabasePassword);
                           ShowPasswordModePopup();
                        } else if (selectedIndex == 3) {
                            DatabasePasswordTbl.Text = "Please enter your Command Line here";
                            DatabasePassword.Focus();
                            Keyboard.Focus(DatabasePassword);
                            ShowPasswordModePopup();
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Falls back to 0 when nothing is selected or the tag is not a number, so a mode is always
        /// stored.
        /// </summary>
        private int GetDatabasePasswordMode() {
            if (DbPasswordModeCbb.SelectedItem is ComboBoxItem selectedItem) {
                if (selectedItem.Tag is string tag && int.TryParse(tag, out var selectedIndex)) {
                    return selectedIndex;
                }
            }

            return 0;
        }
        #endregion

        protected override void OnDeactivated(EventArgs e) {
            base.OnDeactivated(e);
            ClosePasswordModePopup();
        }
        
        protected override void OnMouseDown(MouseButtonEventArgs e) {
            base.OnMouseDown(e);
            ClosePasswordModePopup();
        }
        
        protected override void OnKeyDown(KeyEventArgs e) {
            base.OnKeyDown(e);
            ClosePasswordModePopup();
        }
        
        private void ShowPasswordModePopup() {
            // Both helpers return early when the popup is already in the requested state, so
            // repeated events cost nothing.
            if (PasswordModePopup.Visibility == Visibility.Visible) return;
            PasswordModePopup.Visibility = Visibility.Visible;
        }
        
        private void ClosePasswordModePopup() {
            if (PasswordModePopup.Visibility != Visibility.Visible) return;
            PasswordModePopup.Visibility = Visibility.Collapsed;
        }
    }
}
