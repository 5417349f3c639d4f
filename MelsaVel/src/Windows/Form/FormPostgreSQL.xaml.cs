/*
 * Edits a PostgreSQL connection. The constructor loads a Connection's host, credentials, TLS
 * settings, SSH tunnel, startup commands, system-schema flag and password modes into controls, and
 * BuildConnection writes them back into the same conn instance. Test, Connect and Save each run
 * the base Validation and then BuildConnection; Connect and Save persist the connection and flush
 * its credentials before closing and raising a reload, and Connect also opens a workspace with it.
 * ShowSystemSchemas, StartupCommands and the TLS path list live outside the controls until saved.
 * A password-mode popup appears when certain database password modes are chosen and hides on
 * deactivation, mouse or key input, or when the password box loses focus.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;
using Newtonsoft.Json;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Workspace;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
namespace MelsaVel.Source.Windows.Form
{
    public partial class FormPostgreSQL : FormConnection
    {
        /// <summary>
        /// Toggled by the options menu and copied to conn.ShowSystemSchemas as 1 or 0 only when
        /// BuildConnection runs.
        /// </summary>
        private bool ShowSystemSchemas = false;

        public Connection conn { get; set; }
        public FormPostgreSQL(Connection connection)
        {
            this.Title = string.Format(Localizer.Localized("Form_title"), SQLDriver.PostgreSQL.ToString());
            conn = connection;
            conn.DriverName = "PostgreSQL";
            InitializeComponent();

            ConnectionName.Text = connection.Name;

            DatabaseHost.Text = connection.DatabaseHost;
            DatabasePort.Text = connection.DatabasePort;
            DatabaseUser.Text = connection.DatabaseUser;
            DatabasePassword.Password = connection.DatabasePassword;
            DatabaseName.Text = connection.Database;
            
            SSLMode.SelectedIndex = conn.tLSMode;
            // The stored negotiation is clamped to 0..1, e.g. -1 becomes 0 and 5 becomes 1, so an
            // out-of-range value cannot select a missing item.
            SSLNegotiation.SelectedIndex = Math.Max(0, Math.Min(1, conn.tLSNegotiation));
            
            // Paths are restored only when exactly three are stored, in the key, cert, CA order
            // that OpenSelectSSLCertificationPopup writes; the empty list left by clearing
            // restores none.
            if(conn.TlsKeyPaths != null)
                if (conn.TlsKeyPaths.Count == 3)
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
            if (connection.PrivateKeyName != null && connection.PrivateKeyName != "")
            {
                SelectPrivateKey.Content = connection.PrivateKeyName.Replace("_", "__");
            }
            PrivateKeyPass.Password = connection.PrivateKeyPass;
            // Held on the form until BuildConnection copies it back to conn.
            StartupCommands = connection.StartupCommands;
            SetupOtherOptionsMenu(connection);
            // Selected indexes are restored before the handlers below are attached, so restoring
            // does not run DatabasePasswordModeChanged, which would clear the password set above
            // and open the popup.
            DbPasswordModeCbb.SelectedIndex = conn.DatabasePasswordMode;
            SvPasswordModeCbb.SelectedIndex = conn.ServerPasswordMode;
            DbPasswordModeCbb.SelectionChanged += DatabasePasswordModeChanged;
            SvPasswordModeCbb.SelectionChanged += ServerPasswordModeChanged;
            DatabasePassword.LostFocus += (o, e) => ClosePasswordModePopup();
            
            SetupConnectionTag(ConnectionTag, conn);
            // Runs last so the negotiation combo's enabled state and value match the restored SSL
            // mode.
            UpdateSSLNegotiationEnabled();
        }

        private void SSLMode_Changed(object sender, SelectionChangedEventArgs e)
        {
            UpdateSSLNegotiationEnabled();
        }

        private void UpdateSSLNegotiationEnabled()
        {
            // Guards against running before SSLNegotiation has been created.
            if (SSLNegotiation == null) return;
            // Under Disable (index 1 in the driver's order of modes) the negotiation is forced to
            // Postgres (index 0) and locked; BuildConnection stores 0 for this mode too.
            bool needTLS = SSLMode.SelectedIndex == 1;
            SSLNegotiation.IsEnabled = !needTLS;
            if (needTLS && SSLNegotiation.SelectedIndex != 0)
                SSLNegotiation.SelectedIndex = 0;
        }
        
        private void TestConnection(object sender ,RoutedEventArgs e)
        {
            Validation();
            TestAsync();
        }

        private async void TestAsync()
        {
            TestButton.IsEnabled = false;
            
            // BuildConnection returns nothing here, so the test always proceeds with whatever the
            // controls hold.
            BuildConnection();
            var database = TestService(conn);
            database.DatabaseConnect += DatabaseConnectHandler;
            await Task.Run(async () =>
            {
                // Init runs on a thread-pool thread; the service is shut down only when Init
                // returns true, and DatabaseConnectHandler re-enables the button.
                if (await database.Init(false)) database.Shutdown();
                
            });
        }

        private void DatabaseConnectHandler(bool ok)
        {
            // The result may arrive off the UI thread, so control access goes through the
            // Dispatcher; a failure only re-enables the button.
            Dispatcher.Invoke(() =>
            {
                TestButton.IsEnabled = true;
                if (ok)
                {
                    Alert.ShowInMain(Localizer.Localized("Connection_ok"),Localizer.Localized("MelsaVel"));
                }
            });
        }

        private void ConnectAndClose(object sender, RoutedEventArgs e)
        {
            Validation();
            BuildConnection();
            // Persisted and credentials flushed before the workspace receives the connection; the
            // form closes before the reload fires with true.
            conn.Save();
            ConnectionService.FlushConnectionCredentialAsync(conn);
            WorkspaceWindow workspace = new WorkspaceWindow();
            workspace.Show();
            workspace.AddConnection(conn);
            this.Close();
            FireConnectionReload(true);
        }

        private void SaveAndClose(object sender, RoutedEventArgs e)
        {
            Validation();
            BuildConnection();
            conn.Save();
            ConnectionService.FlushConnectionCredentialAsync(conn);
            FireConnectionReload(false);
            this.Close();
        }

        private void BuildConnection()
        {
           
            conn.Name = ConnectionName.Text;
            ApplyConnectionTag(conn);
            conn.DatabaseHost = DatabaseHost.Text;
            conn.DatabasePort = DatabasePort.Text;
            conn.DatabaseUser = DatabaseUser.Text;
            conn.DatabasePassword = DatabasePassword.Password;
            conn.tLSMode = SSLMode.SelectedIndex;
            // Disable (index 1) always stores negotiation 0, whatever the disabled combo shows.
            conn.tLSNegotiation = SSLMode.SelectedIndex == 1 ? 0 : SSLNegotiation.SelectedIndex;
            conn.IsOverSSH = OverSSH.IsChecked == true ? 1 : 0;
            conn.ServerHost = ServerAddress.Text;
            conn.ServerPort = ServerPort.Text;
            conn.ServerPassword = ServerPassword.Password;
            conn.ServerUser = ServerUser.Text;
            conn.DriverName = "PostgreSQL";
            // The database name is copied as typed; the port also stays the raw text, with no
            // parsing or default.
            conn.Database = DatabaseName.Text;
            conn.IsUserPrivateKey = UseSSHKey.IsChecked == true ? 1 : 0;
            conn.PrivateKeyPass = PrivateKeyPass.Password;
            conn.StartupCommands = StartupCommands;
            conn.ShowSystemSchemas = ShowSystemSchemas == true ? 1 : 0;
            // The database mode comes from the selected item's Tag, while the constructor restores
            // it by index; the server mode is written to conn directly by
            // ServerPasswordModeChanged instead.
            conn.DatabasePasswordMode = GetDatabasePasswordMode();
        }
        
        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left && e.LeftButton == MouseButtonState.Pressed)
                this.DragMove();
        }

        private void StartupCommandClicked(object sender, RoutedEventArgs e)
        {
            Point centerPoint;
            double offsetX = 0;
            if (sender is Button button)
            {
                // Calculate the center of the button relative to the main window
                var buttonPosition = button.TransformToAncestor(this).Transform(new Point(0, 0));
                var centerPosition = new Point(buttonPosition.X + button.ActualWidth / 2, buttonPosition.Y + button.ActualHeight / 2);
    
                // Get the window's screen position
                centerPoint = new Point(centerPosition.X + this.Left, centerPosition.Y + this.Top);
                // Half the button width plus a 5-unit gap, e.g. a 30-wide button gives 20; the
                // fallback path leaves it 0.
                offsetX =  button.ActualWidth / 2 + 5;
            }
            else
            {
                // Fallback: center on mouse position
                centerPoint = ScreenUtils.GetActualFromPointInScreen(this.PointToScreen(Mouse.GetPosition(this)));
            }

            ShowStartupWindow(centerPoint, offsetX);
        }
        
        private void ClearSSLCertifications(object sender, RoutedEventArgs e)
        {
            // Default captions are restored as dynamic resource references, so they follow the
            // active resources.
            this.SSLKey.SetResourceReference(ContentProperty, "SSL_key");
            this.SSLCert.SetResourceReference(ContentProperty, "SSL_cert");
            this.SSLCA.SetResourceReference(ContentProperty, "SSL_ca_cert");
            this.conn.TlsKeyPaths = new List<object>();
        }
        
        private void OpenSelectSSLCertificationPopup(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog
            {
                DefaultExt = "*.*",
            };
            dialog.ShowDialog();
            if (!string.IsNullOrEmpty(dialog.FileName))
            {
                if (sender == SSLKey)
                {
                    SSLKey.Content =dialog.FileName;
                }

                if (sender == SSLCert)
                {
                    SSLCert.Content =dialog.FileName;
                }

                if (sender == SSLCA)
                {
                    SSLCA.Content =dialog.FileName;
                }
                // All three captions are stored in key, cert, CA order; a button not chosen
                // contributes its current Content.
                this.conn.TlsKeyPaths = new List<object>{SSLKey.Content,SSLCert.Content,SSLCA.Content};
            }
        }
        
        internal override bool ShouldWarningOnSameHosts()
        {
            return !string.IsNullOrWhiteSpace(DatabaseHost.Text)
                   && DatabaseHost.Text == ServerAddress.Text
                   && OverSSH.IsChecked == true;
        }
        
        internal override void ValidationCallback()
        {
            DatabaseHost.Text = "127.0.0.1";
        }
        private void SetupOtherOptionsMenu(Connection connection)
        {
            ShowSystemSchemas = connection.ShowSystemSchemas == 1;
        }
        
        private void ShowOtherOptions(object sender, RoutedEventArgs e)
        {
            // The menu is rebuilt on each click, so its check mark reflects the current field;
            // toggling it changes only the field.
            var menu = new MenuItem
            {
                Header = Localizer.Localized("Show_system_schemas"),
                IsCheckable = true,
                IsChecked = ShowSystemSchemas
            };
            menu.Click += ConnectionShowSystemSchemasChanged;
            
            var contextMenu = new ContextMenu();
            contextMenu.Items.Add(menu);
            // PlacementTarget is null when the sender is not a Button.
            contextMenu.PlacementTarget = sender as Button;
            contextMenu.Placement = PlacementMode.Bottom;
            contextMenu.VerticalOffset = 4;
            contextMenu.IsOpen = true;
        }
        
        private void ConnectionShowSystemSchemasChanged(object sender, RoutedEventArgs e)
        {
            // Nothing changes when conn is null or the sender is not a MenuItem.
            if (conn != null)
            {
                var menu = sender as MenuItem;
                if (menu != null)
                {
                    ShowSystemSchemas = menu.IsChecked;
                }
            }
        }
        
        private void ServerPasswordModeChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                if (comboBox.SelectedItem is ComboBoxItem selectedItem)
                {
                    string tag = selectedItem.Tag as string;
                    // Items without an integer string Tag are ignored, leaving the previous mode
                    // in conn.
                    if (tag != null && int.TryParse(tag, out int tagValue))
                    {
                        conn.ServerPasswordMode = tagValue;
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
                    if (tag != null && int.TryParse(tag, out int tagValue))
                    {
                        // Any valid mode change clears the password box; modes 0 and 3 also
                        // relabel the prompt, set logical and keyboard focus on the box and show
                        // the popup, while other modes only clear it.
                        DatabasePassword.Clear();
                        switch (tagValue)
                        {
                            case 0:
                                DatabasePasswordTbl.Text = "Please enter your Database Password here";
                                DatabasePassword.Focus();
                                Keyboard.Focus(DatabasePassword);
                                ShowPasswordModePopup();
                                break;
                            case 3:
                                DatabasePasswordTbl.Text = "Please enter your Command Line here";
                                DatabasePassword.Focus();
                                Keyboard.Focus(DatabasePassword);
                                ShowPasswordModePopup();
                                break;
                        } 
                    }
                }
            }
        }
        
        /// <summary>
        /// Falls back to 0 when nothing is selected or the Tag is not an integer string.
        /// </summary>
        private int GetDatabasePasswordMode()
        {
            if (DbPasswordModeCbb.SelectedItem is ComboBoxItem selectedItem)
            {
                string tag = selectedItem.Tag as string;
                if (tag != null && int.TryParse(tag, out int tagValue))
                {
                    return tagValue;
                }
            }

            return 0;
        }
        
        /// <summary>
        /// Losing activation, a mouse press or a key press on the window hides the popup after the
        /// base handling runs.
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
            // Both show and close check the current visibility first, so repeated calls are
            // harmless.
            if (PasswordModePopup.Visibility == Visibility.Visible)
                return;
            
            PasswordModePopup.Visibility = Visibility.Visible;
        }
        
        private void ClosePasswordModePopup()
        {
            if (PasswordModePopup.Visibility != Visibility.Visible)
                return;
            
            PasswordModePopup.Visibility = Visibility.Collapsed;
        }
    }
}
