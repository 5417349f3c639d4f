/*
 * Edits a Redis connection record in a WPF dialog. The constructor copies the passed Connection
 * into the controls and hooks the password-mode combo boxes. BuildConnection copies the control
 * values back into that same conn object. The test, save and connect actions each run Validation
 * and then BuildConnection before using conn. Testing runs a test service from conn on a
 * background task, and the service's connect callback re-enables the button. A popup beside the
 * database password opens when the password mode changes, and closes on deactivation, mouse or key
 * input, or when the password box loses focus.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Workspace;

namespace MelsaVel.Source.Windows.Form
{
    /// <summary>
    /// Interaction logic for FormRedis.xaml
    /// </summary>
    public partial class FormRedis : FormConnection
    {
        /// <summary>
        /// The record being edited is the caller's own object, since the constructor stores the
        /// passed reference. BuildConnection and ServerPasswordModeChanged therefore change the
        /// caller's instance directly.
        /// </summary>
        public Models.Connection conn { get; set; }

        /// <summary>
        /// DriverName is forced to "Redis" on the passed record before any control is filled, so it
        /// is set even if the form is closed without saving.
        /// </summary>
        public FormRedis(Connection connection)
        {
            this.Title = string.Format(Localizer.Localized("Form_title"), SQLDriver.Redis.ToString());
            this.conn = connection;
            this.conn.DriverName = "Redis";
            this.InitializeComponent();
            this.ConnectionName.Text = connection.Name;
            this.DatabaseHost.Text = connection.DatabaseHost;
            this.DatabasePort.Text = connection.DatabasePort;
            this.DatabaseUser.Text = connection.DatabaseUser;
            this.DatabasePassword.Password = connection.DatabasePassword;
            // A DriverVersion of 1 selects the second item ("Sentinel"). Every other value falls
            // back to the first ("Standalone"). BuildConnection stores the selected index back, so
            // only 0 or 1 is written.
            this.ConnectionMode.SelectedIndex = connection.DriverVersion == 1 ? 1 : 0;
            this.SSLMode.SelectedIndex = this.conn.tLSMode;
            this.OverSSH.IsChecked = (connection.IsOverSSH == 1);
            this.ServerAddress.Text = connection.ServerHost;
            this.ServerPort.Text = connection.ServerPort;
            this.ServerUser.Text = connection.ServerUser;
            this.ServerPassword.Password = connection.ServerPassword;
            this.UseSSHKey.IsChecked = (connection.IsUserPrivateKey == 1);
            // Underscores are doubled because WPF reads a single underscore in Content as an
            // access-key marker. Without this, a name like "my_key" would show as "mykey".
            if (connection.PrivateKeyName != null && connection.PrivateKeyName != "")
            {
                this.SelectPrivateKey.Content = connection.PrivateKeyName.Replace("_", "__");
            }
            this.PrivateKeyPass.Password = connection.PrivateKeyPass;
            // The saved modes are selected before the SelectionChanged handlers are attached.
            // Loading them therefore does not clear the password box or open the popup.
            DbPasswordModeCbb.SelectedIndex = this.conn.DatabasePasswordMode;
            SvPasswordModeCbb.SelectedIndex = this.conn.ServerPasswordMode;
            DbPasswordModeCbb.SelectionChanged += DatabasePasswordModeChanged;
            SvPasswordModeCbb.SelectionChanged += ServerPasswordModeChanged;
            DatabasePassword.LostFocus += (object o, RoutedEventArgs e) => { ClosePasswordModePopup(); };
            SetupConnectionTag(ConnectionTag, conn);
        }

        /// <summary>
        /// TestAsync builds conn from the controls itself, so the test uses what is on screen, not
        /// what was last saved.
        /// </summary>
        private void TestConnection(object sender, RoutedEventArgs e)
        {
            this.Validation();
            this.TestAsync();
        }

        /// <summary>
        /// The button stays disabled until DatabaseConnectHandler runs. Each test creates a fresh
        /// service and subscribes anew. Init(false) runs on the thread pool so the UI stays
        /// responsive, and Shutdown is called only when Init returns true.
        /// </summary>
        private async void TestAsync()
        {
            this.TestButton.IsEnabled = false;
            this.BuildConnection();
            DatabaseService database = TestService(conn);
            database.DatabaseConnect += DatabaseConnectHandler;
            await Task.Run(async () => {
                if (await database.Init(false))
                {
                    database.Shutdown();
                }
            });
        }

        /// <summary>
        /// The service may raise this from the background task, so the UI work is marshalled with
        /// Dispatcher.Invoke. A failed connect only re-enables the button and shows no alert here.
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
        /// Saves, starts the credential flush without awaiting it, opens a new workspace window
        /// holding conn, closes this form, and then fires the reload with true.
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
        /// Same save steps as ConnectAndClose without the workspace window. Here the reload fires
        /// before the form closes.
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
        /// Database is always "Keyspace" for Redis. DriverVersion takes the ConnectionMode index (0
        /// Standalone, 1 Sentinel). ServerPasswordMode and PrivateKeyName are not set here: the
        /// first is written by ServerPasswordModeChanged, and the second stays as loaded.
        /// </summary>
        private void BuildConnection()
        {
            this.conn.Name = this.ConnectionName.Text;
            this.ApplyConnectionTag(conn);
            this.conn.DatabaseHost = this.DatabaseHost.Text;
            this.conn.DatabasePort = this.DatabasePort.Text;
            this.conn.DatabaseUser = this.DatabaseUser.Text;
            this.conn.DatabasePassword = this.DatabasePassword.Password;
            this.conn.DriverVersion = this.ConnectionMode.SelectedIndex;
            this.conn.IsOverSSH = this.OverSSH.IsChecked == true ? 1 : 0;
            this.conn.ServerHost = this.ServerAddress.Text;
            this.conn.ServerPort = this.ServerPort.Text;
            this.conn.ServerPassword = this.ServerPassword.Password;
            this.conn.ServerUser = this.ServerUser.Text;
            this.conn.DriverName = "Redis";
            this.conn.Database = "Keyspace";
            this.conn.IsUserPrivateKey = this.UseSSHKey.IsChecked == true ? 1 : 0;
            this.conn.PrivateKeyPass = this.PrivateKeyPass.Password;
            this.conn.tLSMode = this.SSLMode.SelectedIndex;
            this.conn.DatabasePasswordMode = GetDatabasePasswordMode();
        }

        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left && e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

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
        /// copies the fields.
        /// </summary>
        internal override void ValidationCallback()
        {
            this.DatabaseHost.Text = "127.0.0.1";
        }

        /// <summary>
        /// The mode comes from the selected item's string Tag parsed as an int, not from the index.
        /// An item without a numeric Tag leaves ServerPasswordMode unchanged.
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
        /// Any parsed mode clears the password box. Only Plain and CommandLine also change the hint
        /// text, move keyboard focus to the box and show the popup. Other modes just clear it.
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
        /// Falls back to Plain when nothing is selected or the Tag is not a numeric string.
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
        /// Deactivation, mouse-down and key-down on the window each dismiss the popup, so it closes
        /// on the next interaction.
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
        /// Only Visibility is toggled. The guards make repeated show or close calls no-ops.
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
