/*
 * Edits one Snowflake connection record. The constructor loads the Connection's fields into the
 * controls, including authenticator, warehouse and role, and BuildConnection writes them back
 * before a test, save or connect. A test runs Init on a worker thread, and DatabaseConnectHandler
 * re-enables the Test button on the UI thread. The server password mode goes into conn as soon as
 * it changes, while the database password mode is read from its combo box at build time. Changing
 * the database password mode clears the password and may open a prompt popup, which deactivation,
 * mouse or key presses and focus loss close.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;

using MelsaVel.Source.Models;
using MelsaVel.Source.Windows.Workspace;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Windows.Form
{
    public partial class FormSnowflake : FormConnection
    {       
        /// <summary>
        /// Set from the constructor argument and updated by BuildConnection, also when only a test
        /// runs.
        /// </summary>
        public Connection conn { get; set; }

        
        /// <summary>
        /// Copied from the connection when the form loads and written back unchanged by
        /// BuildConnection.
        /// </summary>
        int HideFunctionSection = 1;
 

        public FormSnowflake(Connection connection)
        {
            // The localized title template is filled with the driver's enum name.
            Title = string.Format(Localizer.Localized("Form_title"), SQLDriver.Snowflake.ToString());
            conn = connection;
            conn.DriverName = "Snowflake";

            // Control assignments must follow InitializeComponent, which creates the controls.
            InitializeComponent();

            ConnectionName.Text = connection.Name;
            DatabaseHost.Text = connection.DatabaseHost;
            DatabasePort.Text = connection.DatabasePort;
            DatabaseUser.Text = connection.DatabaseUser;
            Authenticator.Text = connection.Authenticator;
            Warehouse.Text = connection.DatabaseWarehouse;
            DatabasePassword.Password = connection.DatabasePassword; 
            DatabaseName.Text = connection.Database;
            OverSSH.IsChecked = connection.IsOverSSH == 1;
            ServerAddress.Text = connection.ServerHost;
            ServerPort.Text = connection.ServerPort;
            ServerUser.Text = connection.ServerUser;
            HideFunctionSection = connection.HideFunctionSection;
            ServerPassword.Password = connection.ServerPassword;

            // A null or empty stored role leaves the control's default text in place.
            if (connection.DatabaseUserRole != null && connection.DatabaseUserRole != "")
            {
                DatabaseUserRole.Text = connection.DatabaseUserRole;
            }
            UseSSHKey.IsChecked = connection.IsUserPrivateKey == 1;
            // Underscores are doubled because WPF reads a single one in Content as an access-key
            // marker.
            if (connection.PrivateKeyName != null && connection.PrivateKeyName != "")
                SelectPrivateKey.Content = connection.PrivateKeyName.Replace("_", "__");
            PrivateKeyPass.Password = connection.PrivateKeyPass;
            // Selected before the handlers are attached, so loading neither clears the just-loaded
            // password nor opens the prompt popup.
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
            // TestAsync is async void, so this returns once the test has started.
            TestAsync();
        }

        async void TestAsync()
        {
           TestButton.IsEnabled = false;
           // The test uses the current form values, even if they are unsaved.
           BuildConnection();

            var _database = TestService(conn);
            _database.DatabaseConnect += DatabaseConnectHandler;

            // Init runs off the UI thread, and a successful probe connection is shut down at once.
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
            // The callback may come from the worker thread, so UI updates are marshalled back. A
            // failure only re-enables the button.
            Dispatcher.Invoke(() =>
            {
                TestButton.IsEnabled = true;
                if (ok)
                {
                    Alert.ShowInMain(Localizer.Localized("Connection_ok"), Localizer.Localized("MelsaVel"));
                }

            });

        }

        #endregion
        #region Start Connect
        /// <summary>
        /// Saves, stores credentials and opens a workspace holding this connection. It then closes
        /// and requests a reload with true.
        /// </summary>
        void ConnectAndClose(object sender, RoutedEventArgs e)
        {
            Validation();
            BuildConnection();
            conn.Save();
            ConnectionService.FlushConnectionCredentialAsync(conn);

            var window = new WorkspaceWindow();
            window.Show();
            window.AddConnection(conn);
            Close();
            FireConnectionReload(true);
        }

        /// <summary>
        /// Opens no workspace, and requests the reload with false before closing.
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
        /// Copies the controls into conn. There are no TLS fields here, and the server password
        /// mode is written by its handler instead.
        /// </summary>
        void BuildConnection()
        {
            conn.Name = ConnectionName.Text;
            ApplyConnectionTag(conn);
            conn.DatabaseHost = DatabaseHost.Text;
            conn.DatabasePort = DatabasePort.Text;
            conn.DatabaseUser = DatabaseUser.Text;
            conn.Authenticator = Authenticator.Text;
            conn.DatabaseWarehouse = Warehouse.Text;
            conn.DatabasePassword = DatabasePassword.Password;
            conn.IsOverSSH = OverSSH.IsChecked == true ? 1 : 0;

            conn.ServerHost = ServerAddress.Text;
            conn.ServerPort = ServerPort.Text;
            conn.ServerPassword = ServerPassword.Password;
            conn.ServerUser = ServerUser.Text;
            conn.DriverName = "Snowflake";
            conn.Database = DatabaseName.Text;
            conn.IsUserPrivateKey = UseSSHKey.IsChecked == true ? 1 : 0;
            conn.PrivateKeyPass = PrivateKeyPass.Password;
            // Written even when empty, so clearing the field stores an empty role.
            conn.DatabaseUserRole = DatabaseUserRole.Text;
            conn.HideFunctionSection = HideFunctionSection;
            conn.DatabasePasswordMode = GetDatabasePasswordMode();
        }
        #endregion
        void DragWindow(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left && e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }
        internal override bool ShouldWarningOnSameHosts()
        {
            // True only when SSH is checked and the non-blank database host exactly equals the
            // server address.
            if (!string.IsNullOrWhiteSpace(DatabaseHost.Text) && DatabaseHost.Text == ServerAddress.Text)
                return OverSSH.IsChecked == true;

            return false;
        }
        internal override void ValidationCallback()
        {
            // Replaces the database host with the loopback address.
            DatabaseHost.Text = "127.0.0.1";
        }

        private void ServerPasswordModeChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox && comboBox.SelectedItem is ComboBoxItem selectedItem)
            {
                // The selected item's numeric Tag goes straight into conn. Non-numeric Tags are
                // ignored.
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
                // Any parsable mode clears the password. Modes 0 and 3 also set the prompt text,
                // focus the box and show the popup.
                if (selectedItem.Tag is string tagValue && int.TryParse(tagValue, out int modeValue))
                {
                    DatabasePassword.Clear();

                    if (modeValue == 0)
                    {
                        DatabasePasswordTbl.Text = "Please enter your Database Password here";
                        DatabasePassword.Focus();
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

            // Defaults to mode 0 when nothing is selected or the Tag is not a number.
            return 0;
        }

        /// <summary>
        /// Deactivation, or any mouse or key press that reaches the window, closes the popup.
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
            // Both popup helpers do nothing when the visibility already has the target value.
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
