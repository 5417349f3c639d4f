/*
 * Lets the user edit a ClickHouse connection: the constructor copies the stored `Connection`
 * values into the form's controls, and `BuildConnection` copies the control values back before any
 * test or save. Connection details, TLS certificate, SSH tunnel, private key, driver variant,
 * password modes and a system-schema flag all share the single `conn` instance. TLS paths and the
 * server password mode are written to `conn` as soon as their controls change. All other fields
 * are written only when `BuildConnection` runs. Testing runs the service's `Init` on a worker
 * thread and reports back through the `DatabaseConnect` event, marshalled onto the UI thread.
 */
using System;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Workspace;
using Snowflake.Data.Client;
using Forms = System.Windows.Forms;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Windows.Form
{
    /// <summary>
    /// Interaction logic for FormClickHouse.xaml
    /// </summary>
    public partial class FormClickHouse : FormConnection
    {
        public Connection conn { get; set; }
        /// <summary>
        /// Holds the system-schema choice in the form until `BuildConnection` stores it on `conn`
        /// as 1 or 0, so toggling the menu alone changes nothing that is saved.
        /// </summary>
        private bool ShowSystemSchemas;

        public FormClickHouse(Connection connection)
        {
            conn = connection;
            conn.DriverName = "ClickHouse";

            InitializeComponent();
            ConnectionName.Text = connection.Name;
            DatabaseHost.Text   = connection.DatabaseHost;
            DatabasePort.Text   = connection.DatabasePort;
            DatabaseUser.Text   = connection.DatabaseUser;
            DatabasePassword.Password = connection.DatabasePassword;
            DatabaseName.Text   = connection.Database;

            // The handler is attached before `SelectedIndex` is assigned, and the certificate
            // button's enabled state is also set directly, so both paths agree: index 0 disables
            // it and any higher index enables it.
            SSLMode.SelectionChanged += SSLModeDidChange;
            SSLMode.SelectedIndex    = conn.tLSMode;
            SSLCert.IsEnabled        = SSLMode.SelectedIndex > 0;
            // A stored path is restored only when exactly one exists; an empty list or several
            // paths leave the button's default label.
            if (conn.TlsKeyPaths != null && conn.TlsKeyPaths.Count == 1)
            {
                RestoreOptionalPath(SSLCert, conn.TlsKeyPaths[0]);
            }

            OverSSH.IsChecked           = connection.IsOverSSH == 1;
            ServerAddress.Text          = connection.ServerHost;
            ServerPort.Text             = connection.ServerPort;
            ServerUser.Text             = connection.ServerUser;
            ServerPassword.Password     = connection.ServerPassword;

            UseSSHKey.IsChecked = connection.IsUserPrivateKey == 1;
            if (connection.PrivateKeyName != null && connection.PrivateKeyName != "")
            {
                // WPF reads a single underscore in `Content` as an access-key marker, so doubling
                // it makes a name like `my_key` appear literally.
                SelectPrivateKey.Content = connection.PrivateKeyName.Replace("_", "__");
            }
            
            PrivateKeyPass.Password = connection.PrivateKeyPass;
            
            StartupCommands = connection.StartupCommands;

            SetupOtherOptionsMenu(connection);
            // The selections are set before the handlers are attached, so loading the saved modes
            // does not run `DatabasePasswordModeChanged`, which would clear the password restored
            // above.
            DbPasswordModeCbb.SelectedIndex           = conn.DatabasePasswordMode;
            SvPasswordModeCbb.SelectedIndex           = conn.ServerPasswordMode;
            DbPasswordModeCbb.SelectionChanged        += DatabasePasswordModeChanged;
            SvPasswordModeCbb.SelectionChanged        += ServerPasswordModeChanged;
            DatabasePassword.LostFocus                += (o, e) =>
            {
                ClosePasswordModePopup();
            };

            DriverVersionCbb.Items.Add(new ComboBoxItem() { Content = "Native Driver - Default", Tag = 0 });
            DriverVersionCbb.Items.Add(new ComboBoxItem() { Content = "HTTP Driver",        Tag = 1 });

            // Only indexes 0 and 1 exist in the combo box, so any other stored value, such as -1
            // or 2, falls back to 0. The selected index is written back as `DriverVersion` on
            // save.
            if (conn.DriverVersion >= 0 && conn.DriverVersion < 2){
                DriverVersionCbb.SelectedIndex = conn.DriverVersion;
            }else{
                DriverVersionCbb.SelectedIndex = 0;
            }
            
            SetupConnectionTag(ConnectionTag, conn);
            
        }

        private void TestConnection(object sender, RoutedEventArgs e)
        {
            Validation();
            TestAsync();
        }

        /// <summary>
        /// The button is disabled here and re-enabled only in `DatabaseConnectHandler`. `Shutdown`
        /// is called only when `Init` reports success, so the test connection is closed after a
        /// successful check.
        /// </summary>
        private async void TestAsync()
        {
            TestButton.IsEnabled = false;
            BuildConnection();

            DatabaseService database = TestService(conn);
            database.DatabaseConnect += DatabaseConnectHandler;

            await Task.Run(async() =>
            {
                // First of all, validate init functions
                if(await database.Init(false))
                {
                    database.Shutdown();
                }
            });

        }

        /// <summary>
        /// The Task is completed in a different threads
        /// so please check whether you have started 
        /// the dispatcher or not.
        /// </summary>
        /// <param name="ok"></param>
        private void DatabaseConnectHandler(bool ok)
        {
            // The button is re-enabled whether or not the test succeeded; only success shows an
            // alert, so failures are reported elsewhere.
            this.Dispatcher.Invoke(new Action(() =>
            {
                TestButton.IsEnabled = true;
                if (ok)
                {
                    Alert.ShowInMain("connection is ok", "melsavel");
                }
            }));
        }


        /// <summary>
        /// Steps run in order: gather the form values, persist the connection, flush credentials,
        /// open a workspace with the connection, close this form, then notify listeners of the
        /// reload.
        /// </summary>
        private void ConnectAndClose(object sender, RoutedEventArgs e)
        {
            Validation();

            BuildConnection();
            conn.Save();
            ConnectionService.FlushConnectionCredentialAsync(conn);

            WorkspaceWindow window = new WorkspaceWindow();
            window.Show();
            window.AddConnection(conn);
            Close();

            FireConnectionReload();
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

        /// <summary>
        /// Copies every control back into `conn`, forcing `DriverName` and turning each check state
        /// into 1 or 0. `ServerPasswordMode` and `TlsKeyPaths` are not set here because their
        /// handlers write them when they change.
        /// </summary>
        void BuildConnection()
        {
            conn.Name               = ConnectionName.Text;
            ApplyConnectionTag(conn);
            conn.DatabaseHost       = DatabaseHost.Text;
            conn.DatabasePort       = DatabasePort.Text;
            conn.DatabaseUser       = DatabaseUser.Text;
            conn.DatabasePassword   = DatabasePassword.Password;
            conn.DriverVersion      = DriverVersionCbb.SelectedIndex;
            conn.tLSMode            = SSLMode.SelectedIndex;

            conn.IsOverSSH          = OverSSH.IsChecked == true ? 1 : 0;
            conn.ServerHost         = ServerAddress.Text;
            conn.ServerPort         = ServerPort.Text;
            conn.ServerPassword     = ServerPassword.Password;
            conn.ServerUser         = ServerUser.Text;
            conn.DriverName         = "ClickHouse";
            conn.Database           = DatabaseName.Text;
            conn.IsUserPrivateKey   = UseSSHKey.IsChecked == true ? 1 : 0;
            conn.PrivateKeyPass     = PrivateKeyPass.Password;
            conn.StartupCommands     = StartupCommands;
            conn.ShowSystemSchemas  = ShowSystemSchemas == true ? 1 : 0;
            conn.DatabasePasswordMode = GetDatabasePasswordMode();
   
        }

        #region Event Handlers
        
        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left
                    && e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// Anchors the startup-command window at the button's centre in screen terms. For example,
        /// a 40×20 button at (100, 50) in a window at Left 300 and Top 200 gives (420, 260) with an
        /// offset of 25. Any other sender falls back to the mouse position.
        /// </summary>
        private void StartupCommandClicked(object sender, RoutedEventArgs e)
        {
            Point startupCommandLocal;
            double commandWindowHorizontalOffset = 0;

            if (sender is Button startupButton)
            {
                Point buttonLocal = startupButton
                    .TransformToAncestor(this)
                    .Transform(new Point(0, 0));
                Point buttonCenterLocal = new Point(
                    buttonLocal.X + (startupButton.ActualWidth / 2D),
                    buttonLocal.Y + (startupButton.ActualHeight / 2D));
                startupCommandLocal = new Point(buttonCenterLocal.X + Left, buttonCenterLocal.Y + Top);
                commandWindowHorizontalOffset = startupButton.ActualWidth / 2D + 5D;
            }
            else
            {
                startupCommandLocal = ScreenUtils.GetActualFromPointInScreen(
                    PointToScreen(Mouse.GetPosition(this)));
            }

            ShowStartupWindow(startupCommandLocal, commandWindowHorizontalOffset);
        }
        
        private void ClearSSLCertifications(object sender, RoutedEventArgs e)
        {
            SSLCert.Content = "Trusted Cert...";
            // Replacing the list with an empty one means a later save stores no certificate path.
            conn.TlsKeyPaths = new List<dynamic>();
        }

        private void OpenSelectSSLCertificationPopup(object sender, RoutedEventArgs e)
        {
            Forms.OpenFileDialog openFileDialog = new Forms.OpenFileDialog();

            openFileDialog.DefaultExt = "*.*";
            openFileDialog.ShowDialog();

            if(!String.IsNullOrEmpty(openFileDialog.FileName))
            {
                if (sender == SSLCert)    SSLCert.Content = openFileDialog.FileName;

                // Whatever the sender, the stored list becomes the button's current content. A
                // cancelled dialog leaves `FileName` empty, so nothing changes.
                conn.TlsKeyPaths = new List<dynamic>(){ SSLCert.Content };
            }
        }

        /// <summary>
        /// True only when SSH is checked and the non-blank database host matches the SSH server
        /// address exactly.
        /// </summary>
        internal override bool ShouldWarningOnSameHosts()
        {
            return !String.IsNullOrWhiteSpace(DatabaseHost.Text)
            && DatabaseHost.Text == ServerAddress.Text
            && OverSSH.IsChecked.GetValueOrDefault();
        }

        /// <summary>
        /// When invoked, replaces the database host with the loopback address.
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
        /// Builds a fresh one-item menu on every click, and its check mark reflects the current
        /// `ShowSystemSchemas` value.
        /// </summary>
        private void ShowOtherOptions(object sender, RoutedEventArgs e)
        {
            MenuItem showSystemSchemasItem = new MenuItem();

            showSystemSchemasItem.Header = Localizer.Localized("Show_system_schemas");
            showSystemSchemasItem.IsCheckable = true;
            showSystemSchemasItem.IsChecked = ShowSystemSchemas;
            showSystemSchemasItem.Click += ConnectionShowSystemSchemasChanged;

            ContextMenu optionsContextMenu = new ContextMenu();
            optionsContextMenu.Items.Add(showSystemSchemasItem);
            optionsContextMenu.PlacementTarget = sender as Button;
            optionsContextMenu.Placement = PlacementMode.Bottom;
            optionsContextMenu.VerticalOffset = 4;
            optionsContextMenu.IsOpen = true;
        }

        private void ConnectionShowSystemSchemasChanged(object sender, RoutedEventArgs e)
        {
            if (conn != null)
            {
                if (sender is MenuItem menuItem)
                {
                    ShowSystemSchemas = menuItem.IsChecked;
                }
            }
        }

        /// <summary>
        /// The item's `Tag` must be a numeric string. Otherwise `conn.ServerPasswordMode` keeps its
        /// previous value.
        /// </summary>
        private void ServerPasswordModeChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                if (comboBox.SelectedItem is ComboBoxItem item)
                {
                    if (item.Tag is string value && int.TryParse(value, out int mode))
                    {
                        conn.ServerPasswordMode = mode;
                    }
                }
            }
        }

        private void DatabasePasswordModeChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                if (comboBox.SelectedItem is ComboBoxItem item)
                {
                    if (item.Tag is string value && int.TryParse(value, out int mode))
                    {
                        // Any valid mode change clears the typed password. Only modes 0 and 3 also
                        // change the prompt, focus the box and show the popup; other modes just
                        // leave the field empty.
                        DatabasePassword.Clear();
                        if (mode == 0)
                        {
                            DatabasePasswordTbl.Text = "Please enter your Database Password here";
                            DatabasePassword.Focus();
                            Keyboard.Focus(DatabasePassword);
                            ShowPasswordModePopup();
                        }
                        else if (mode == 3)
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

        /// <summary>
        /// Falls back to 0 when nothing is selected or the tag is not a numeric string.
        /// </summary>
        private int GetDatabasePasswordMode()
        {
            if (DbPasswordModeCbb.SelectedItem is ComboBoxItem item)
            {
                if (item.Tag is string value && int.TryParse(value, out int mode))
                {
                    return mode;
                }
            }

            return 0;
        }

        private void SSLModeDidChange(object sender, SelectionChangedEventArgs e)
        {
           SSLCert.IsEnabled = SSLMode.SelectedIndex > 0; 
        }

        /// <summary>
        /// The password-mode popup is dismissed on window deactivation, any mouse press and any key
        /// press, besides losing focus on the password box.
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
        /// Returns early when the popup is already visible, so repeated calls do nothing.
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

        #endregion
    }
}
