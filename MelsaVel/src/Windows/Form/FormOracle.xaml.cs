/*
 * Edits one Oracle connection record in a window. The constructor copies the Connection's fields
 * into the form controls, and BuildConnection copies them back before any test, save or connect. A
 * test runs the driver's Init on a worker thread, and the DatabaseConnectHandler callback
 * re-enables the Test button on the UI thread. Some values skip BuildConnection and go into conn
 * as soon as they change: the wallet path list and the server password mode. The database password
 * mode combo box opens a prompt popup, which closes on deactivation, mouse or key presses and
 * focus loss.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

using MelsaVel.Source.Models;
using MelsaVel.Source.Windows.Workspace;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Windows.Form
{
    public partial class FormOracle : FormConnection
    {
        /// <summary>
        /// Working value of the "show system schemas" option. The Other Options menu toggles it,
        /// and it reaches conn only when BuildConnection runs.
        /// </summary>
        private bool ShowSystemSchemas;

        /// <summary>
        /// Set from the constructor argument. BuildConnection writes the form values into it, also
        /// when only a test is run.
        /// </summary>
        public Connection conn { get; set; }

        public FormOracle(Connection connection)
        {
            conn = connection;
            // The driver name is forced to Oracle here and again in BuildConnection.
            conn.DriverName = "Oracle";

            // Controls exist only after InitializeComponent, so every assignment to a control must
            // follow it.
            InitializeComponent();

            ConnectionName.Text = connection.Name;
            DatabaseHost.Text = connection.DatabaseHost;
            DatabasePort.Text = connection.DatabasePort;
            DatabaseUser.Text = connection.DatabaseUser;
            DatabasePassword.Password = connection.DatabasePassword;
            DatabaseName.Text = connection.Database;
            // SelectItem falls back to the first entry when the stored string matches no item.
            SelectItem(DatabaseUserRole, connection.DatabaseUserRole);
            SelectItem(DatabaseType, connection.DatabaseType);
            // Any nonzero stored TLS mode maps to the second entry. For example, a stored 2 shows
            // as index 1, and BuildConnection then saves 1.
            SSLMode.SelectedIndex = conn.tLSMode == 0 ? 0 : 1;
            // Only the first wallet path is shown, and the list may be null or empty.
            if (conn.TlsKeyPaths != null && conn.TlsKeyPaths.Count > 0)
                RestoreOptionalPath(SSLWallet, conn.TlsKeyPaths[0]);

            // The wallet button is usable only while a TLS mode other than the first is selected.
            // SSLModeChanged keeps this in step afterwards.
            SSLWallet.IsEnabled = SSLMode.SelectedIndex != 0;
            OverSSH.IsChecked = connection.IsOverSSH == 1;
            ServerAddress.Text = connection.ServerHost;
            ServerPort.Text = connection.ServerPort;
            ServerUser.Text = connection.ServerUser;
            ServerPassword.Password = connection.ServerPassword;
            UseSSHKey.IsChecked = connection.IsUserPrivateKey == 1;
            // WPF reads a single underscore in Content as an access-key marker, so each one is
            // doubled to show the name literally. For example, "my_key" becomes "my__key".
            if (connection.PrivateKeyName != null && connection.PrivateKeyName != "")
                SelectPrivateKey.Content = connection.PrivateKeyName.Replace("_", "__");
            PrivateKeyPass.Password = connection.PrivateKeyPass;
            StartupCommands = connection.StartupCommands;

            // Other options
            SetupOtherOptionsMenu(connection);
            // The modes are selected before the SelectionChanged handlers are attached. Otherwise
            // loading would run DatabasePasswordModeChanged, which clears the password just loaded
            // and opens the prompt popup.
            DbPasswordModeCbb.SelectedIndex = conn.DatabasePasswordMode;
            SvPasswordModeCbb.SelectedIndex = conn.ServerPasswordMode;

            DbPasswordModeCbb.SelectionChanged += DatabasePasswordModeChanged;
            SvPasswordModeCbb.SelectionChanged += ServerPasswordModeChanged;
            DatabasePassword.LostFocus += (o, e) => ClosePasswordModePopup();
            SetupConnectionTag(ConnectionTag, conn);
        }
        #region Test Connection
        void TestConnection(object sender, RoutedEventArgs e)
        {
            Validation();
            // TestAsync is async void, so this returns as soon as the test has started.
            TestAsync();
        }

        async void TestAsync()
        {
            // The button stays disabled until DatabaseConnectHandler runs.
            TestButton.IsEnabled = false;
            // Copies the current form values into conn so the test uses unsaved edits.
            BuildConnection();

            var _database = TestService(conn);
            _database.DatabaseConnect += DatabaseConnectHandler;

            // Init runs on a thread-pool thread so the window stays responsive. A successful probe
            // connection is shut down at once.
            await Task.Run(async () =>
            {
                var res = await _database.Init(false);
                if (res)
                {
                    _database.Shutdown();
                }
            });
        }

        void DatabaseConnectHandler(bool ok)
        {
            // The callback can arrive from the worker thread, so control updates are marshalled to
            // the UI thread. A failed result only re-enables the button.
            Dispatcher.Invoke(() =>
            {
                TestButton.IsEnabled = true;
                if (ok)
                {
                    Alert.ShowInMain("connection is ok", "melsavel");
                }

            });

        }

        #endregion
        #region Start Connect
        /// <summary>
        /// Saves the edits, stores the credentials, and opens a new workspace holding this
        /// connection. It then closes the form and requests a reload with true.
        /// </summary>
        void ConnectAndClose(object sender, RoutedEventArgs e)
        {
            Validation();
            BuildConnection();
            // Save comes after BuildConnection so the stored record holds the form values.
            conn.Save();
            ConnectionService.FlushConnectionCredentialAsync(conn);

            // The workspace is shown and given the connection before this form closes.
            var window = new WorkspaceWindow();
            window.Show();
            window.AddConnection(conn);
            Close();
            FireConnectionReload(true);
        }

        /// <summary>
        /// Follows the same save path as ConnectAndClose but opens no workspace. The reload is
        /// requested with false, before Close.
        /// </summary>
        void SaveAndClose(object sender, RoutedEventArgs e)
        {
            Validation();
            BuildConnection();
            conn.Save();
            ConnectionService.FlushConnectionCredentialAsync(conn);
            FireConnectionReload(false);
            Close();
        }

        /// <summary>
        /// Copies the editable controls into conn. The wallet paths, private key name and server
        /// password mode are not copied here.
        /// </summary>
        void BuildConnection()
        {
            conn.Name = ConnectionName.Text;
            ApplyConnectionTag(conn);
            conn.DatabaseHost = DatabaseHost.Text;
            conn.DatabasePort = DatabasePort.Text;
            conn.DatabaseUser = DatabaseUser.Text;
            conn.DatabasePassword = DatabasePassword.Password;
            // When no ComboBoxItem is selected, the role falls back to "SYSDEFAULT" and the type
            // to "Service Name".
            conn.DatabaseUserRole = ((DatabaseUserRole.SelectedItem as ComboBoxItem)?.Content as string) ?? "SYSDEFAULT";
            conn.DatabaseType = ((DatabaseType.SelectedItem as ComboBoxItem)?.Content as string) ?? "Service Name";
            // The index itself is stored, so the first entry saves mode 0 and the second saves
            // mode 1.
            conn.tLSMode = SSLMode.SelectedIndex;
            conn.IsOverSSH = OverSSH.IsChecked == true ? 1 : 0;

            conn.ServerHost = ServerAddress.Text;
            conn.ServerPort = ServerPort.Text;
            conn.ServerPassword = ServerPassword.Password;
            conn.ServerUser = ServerUser.Text;
            conn.DriverName = "Oracle";
            conn.Database = DatabaseName.Text;
            conn.IsUserPrivateKey = UseSSHKey.IsChecked == true ? 1 : 0;
            conn.PrivateKeyPass = PrivateKeyPass.Password;
            conn.StartupCommands = this.StartupCommands;
            conn.ShowSystemSchemas = (bool)ShowSystemSchemas ? 1 : 0;
            // Read from the selected item's Tag at build time.
            conn.DatabasePasswordMode = GetDatabasePasswordMode();
        }
        #endregion
        void DragWindow(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left && e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        /// <summary>
        /// Places the startup command window beside the clicked control. For a button, it uses the
        /// button's center and a horizontal offset of half its width plus 5. Example: an 80 by 20
        /// button at (100, 40) in a window at Left 200, Top 100 has center (140, 50), giving (340,
        /// 150) and offset 45.
        /// </summary>
        void StartupCommandClicked(object sender, RoutedEventArgs e)
        {
            System.Windows.Point actualLocation;
            double horizontalOffset = 0;

            if (sender is System.Windows.Controls.Button button)
            {
                // Transforming the origin gives the button's top-left corner relative to this
                // window.
                var topRight = button.TransformToAncestor(this).Transform(new System.Windows.Point(0, 0));
                var center = new System.Windows.Point(topRight.X + button.ActualWidth / 2.0, topRight.Y + button.ActualHeight / 2.0);
                actualLocation = new System.Windows.Point(center.X + this.Left, center.Y + this.Top);
                horizontalOffset = button.ActualWidth / 2.0 + 5;
            }
            else
            {
                // Other senders use the mouse position, converted to screen coordinates through
                // ScreenUtils.
                actualLocation = ScreenUtils.GetActualFromPointInScreen(this.PointToScreen(Mouse.GetPosition(this)));
            }

            ShowStartupWindow(actualLocation, horizontalOffset);
        }

        /// <summary>
        /// Selects the first item whose string Content equals value, ignoring case. Index 0 stays
        /// selected when nothing matches.
        /// </summary>
        static void SelectItem(System.Windows.Controls.ComboBox comboBox, string value)
        {
            comboBox.SelectedIndex = 0;

            for (int i = 0; i < comboBox.Items.Count; i++)
            {
                if (comboBox.Items[i] is ComboBoxItem item &&
                    string.Equals(item.Content as string, value, StringComparison.OrdinalIgnoreCase))
                {
                    comboBox.SelectedIndex = i;
                    return;
                }
            }
        }

        private void SSLModeChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire while InitializeComponent is still creating controls,
            // before SSLWallet is assigned.
            if (SSLWallet == null)
                return;

            SSLWallet.IsEnabled = SSLMode.SelectedIndex != 0;
        }

        private void ClearWallet(object sender, RoutedEventArgs e)
        {
            SSLWallet.Content = "Wallet...";
            // Replaces the path list with an empty one, so the change reaches conn at once.
            conn.TlsKeyPaths = new List<object>();
        }

        private void SelectWallet(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog openFile = new System.Windows.Forms.OpenFileDialog
            {
                DefaultExt = "*.*",
            };
            openFile.ShowDialog();
            // A cancelled dialog leaves FileName empty, so nothing changes. Otherwise the chosen
            // path becomes the list's only entry.
            if (!string.IsNullOrEmpty(openFile.FileName))
            {
                SSLWallet.Content = openFile.FileName;
                conn.TlsKeyPaths = new List<object> { openFile.FileName };
            }
        }

        internal override bool ShouldWarningOnSameHosts()
        {
            if (!string.IsNullOrWhiteSpace(DatabaseHost.Text) && DatabaseHost.Text == ServerAddress.Text)
                return OverSSH.IsChecked == true;

            return false;
        }
        internal override void ValidationCallback()
        {
            // Replaces the database host with the loopback address.
            DatabaseHost.Text = "127.0.0.1";
        }

        private void SetupOtherOptionsMenu(Connection connection)
        {
            ShowSystemSchemas = connection.ShowSystemSchemas == 1;
        }

        private void ShowOtherOptions(object sender, RoutedEventArgs e)
        {
            // A new menu is built on each click, so its check mark follows the current field.
            var showSystemSchemasMenu = new MenuItem()
            {
                Header = Localizer.Localized("Show_system_schemas"),
                IsCheckable = true,
                IsChecked = ShowSystemSchemas,
            };
            showSystemSchemasMenu.Click += ConnectionShowSystemSchemasChanged;

            var menu = new ContextMenu();
            menu.Items.Add(showSystemSchemasMenu);
            menu.PlacementTarget = sender as Button;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.VerticalOffset = 4;
            menu.IsOpen = true;
        }

        private void ConnectionShowSystemSchemasChanged(object sender, RoutedEventArgs e)
        {
            if (conn == null)
                return;

            var toggle = sender as MenuItem;
            if (toggle == null)
                return;

            // A checkable MenuItem has already flipped IsChecked when Click fires, so the field
            // takes the new state.
            ShowSystemSchemas = toggle.IsChecked;
        }

        private void ServerPasswordModeChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox && comboBox.SelectedItem is ComboBoxItem selectedItem)
            {
                // The selected item's Tag, parsed as an integer, goes straight into conn. Items
                // without a numeric Tag are ignored.
                if (selectedItem.Tag is string tagValue && int.TryParse(tagValue, out int modeValue))
                {
                    conn.ServerPasswordMode = modeValue;
                }
            }
        }

        private void DatabasePasswordModeChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox && comboBox.SelectedItem is ComboBoxItem selectedItem)
            {
                if (selectedItem.Tag is string tagValue && int.TryParse(tagValue, out int modeValue))
                {
                    // Any parsable mode clears the typed password. Modes 0 and 3 also set the
                    // prompt text, focus the box and show the popup; other modes only clear it.
                    DatabasePassword.Clear();

                    if (modeValue == 0)
                    {
                        DatabasePasswordTbl.Text = "Please enter your Database Password here";
                        DatabasePassword.Focus();
                        // Focus sets logical focus and Keyboard.Focus gives keyboard focus, so
                        // typing lands in the box.
                        System.Windows.Input.Keyboard.Focus(DatabasePassword);
                        ShowPasswordModePopup();
                    }
                    else if (modeValue == 3)
                    {
                        DatabasePasswordTbl.Text = "Please enter your Command Line here";
                        DatabasePassword.Focus();
                        System.Windows.Input.Keyboard.Focus(DatabasePassword);
                        ShowPasswordModePopup();
                    }
                }
            }
        }

        private int GetDatabasePasswordMode()
        {
            if (DbPasswordModeCbb.SelectedItem is ComboBoxItem selectedItem)
            {
                if (selectedItem.Tag is string tagValue && int.TryParse(tagValue, out int modeValue))
                    return modeValue;
            }

            // Falls back to mode 0 when nothing is selected or the Tag is not a number.
            return 0;
        }

        /// <summary>
        /// The popup closes on deactivation and on any mouse or key press that reaches the window.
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

        private void ShowPasswordModePopup()
        {
            // Both popup helpers return early when the visibility already has the target value.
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
    }
}
