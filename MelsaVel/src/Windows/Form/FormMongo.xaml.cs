/*
 * Edits a MongoDB connection. The constructor copies a Connection's stored values into the
 * window's controls. BuildConnection parses the typed address and copies the controls back into
 * that same Connection instance, which the form holds in conn and changes in place. The Test,
 * Connect and Save buttons each run the base Validation and then BuildConnection, and stop if the
 * address cannot be parsed as a URI. Connect and Save persist the connection and flush its
 * credentials; Connect also opens a workspace window with it, and both close the form and raise a
 * reload whose flag tells whether a workspace was opened.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Newtonsoft.Json;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Workspace;

namespace MelsaVel.Source.Windows.Form
{
    public partial class FormMongo : FormConnection
    {
        /// <summary>
        /// The caller's own Connection instance, so changes made by BuildConnection or the
        /// certificate handlers are visible to whoever passed it in.
        /// </summary>
        public Connection conn { get; set; }
        public FormMongo(Connection connection)
        {
            conn = connection;
            conn.DriverName = "Mongo";
            InitializeComponent();

            ConnectionName.Text = connection.Name;

            // The address box is filled from DatabasePassword because BuildConnection stores the
            // whole normalized URI there, while DatabaseHost holds only the parsed host name.
            DatabaseHost.Text = connection.DatabasePassword;
            // The handler is attached before SelectedIndex is restored, so restoring the mode can
            // fire it; the direct assignment below also covers the case where the index does not
            // change and no event fires.
            SSLMode.SelectionChanged += SSLModeDidChange;
            SSLMode.SelectedIndex = conn.tLSMode;
            SSLCert.IsEnabled = SSLMode.SelectedIndex > 0;
            // A single stored path is the trusted certificate; a list of any other length, such as
            // the empty list left by ClearSSLCertifications, leaves the button's caption as it is.
            if (conn.TlsKeyPaths != null)
                if (conn.TlsKeyPaths.Count == 1)
                {
                    RestoreOptionalPath(SSLCert, conn.TlsKeyPaths[0]);
                }
            OverSSH.IsChecked = connection.IsOverSSH == 1;
            ServerAddress.Text = connection.ServerHost;
            ServerPort.Text = connection.ServerPort;
            ServerUser.Text = connection.ServerUser;
            ServerPassword.Password = connection.ServerPassword;
            UseSSHKey.IsChecked = connection.IsUserPrivateKey == 1;
            if (connection.PrivateKeyName != null && connection.PrivateKeyName != "")
            {
                // Underscores are doubled because WPF treats a single underscore in string content
                // as an access-key marker and would hide it.
                SelectPrivateKey.Content = connection.PrivateKeyName.Replace("_", "__");
            }
            PrivateKeyPass.Password = connection.PrivateKeyPass;
            SetupConnectionTag(ConnectionTag, conn);
        }
        
        private void TestConnection(object sender ,RoutedEventArgs e)
        {
            Validation();
            TestAsync();
        }
        
        private async void TestAsync()
        {
            // The button is re-enabled only in DatabaseConnectHandler, so on a parse failure the
            // handler is called directly with false.
            TestButton.IsEnabled = false;
            if (!BuildConnection())
            {
                DatabaseConnectHandler(false);
                return;
            }

            var database = TestService(conn);
            database.DatabaseConnect += DatabaseConnectHandler;
            await Task.Run(async () =>
            {
                // Init runs on a thread-pool thread, and the test service is shut down only when
                // Init returns true.
                if (await database.Init(false)) database.Shutdown();
                
            });
        }
        
        private void DatabaseConnectHandler(bool ok)
        {
            // Init runs inside Task.Run, so the result may arrive off the UI thread; a false
            // result only re-enables the button and shows no message here.
            Dispatcher.Invoke(() =>
            {
                TestButton.IsEnabled = true;
                if (ok)
                {
                    Alert.ShowInMain("connection is ok","melsavel");
                }
            });
        }

        private void ConnectAndClose(object sender, RoutedEventArgs e)
        {
            Validation();
            if (!BuildConnection())
            {
                return;
            }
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
            if (!BuildConnection())
            {
                return;
            }
            conn.Save();
            ConnectionService.FlushConnectionCredentialAsync(conn);
            FireConnectionReload(false);
            this.Close();
        }
        
        private bool BuildConnection()
        {
            conn.Name = ConnectionName.Text;
            ApplyConnectionTag(conn);
            string mongoAddress = DatabaseHost.Text.Trim();
            int schemeIndex = mongoAddress.IndexOf("://", StringComparison.Ordinal);
            string addressWithoutScheme = schemeIndex >= 0 ? mongoAddress.Substring(schemeIndex + 3) : mongoAddress;
            string[] databaseNames = addressWithoutScheme.Split('/');
            string databaseName = (databaseNames.Length > 1 ? databaseNames[databaseNames.Length - 1] : "").Split('?')[0];
            Uri uri;
            try
            {
                mongoAddress = mongoAddress.Contains("://") ? mongoAddress : "mongodb://" + mongoAddress;
                uri = new Uri(mongoAddress);
            }
            catch (Exception exception)
            {
                Alert.ShowInMain(exception.Message +"\nExample: mongodb://localhost:27017/test", "Error");
                return false;
            }

            // A non-positive port (no port in the URI for this scheme) falls back to 27017.
            int port = uri.Port > 0 ? uri.Port : 27017;
            
            conn.Database = databaseName;
            conn.DatabasePort = $"{port}";
            conn.DatabaseHost = uri.Host;
            // The normalized URI, scheme included, is what the constructor reads back into the
            // address box.
            conn.DatabasePassword = mongoAddress;
            conn.tLSMode = SSLMode.SelectedIndex;
            conn.IsOverSSH = OverSSH.IsChecked == true ? 1 : 0;
            conn.ServerHost = ServerAddress.Text;
            conn.ServerPort = ServerPort.Text;
            conn.ServerPassword = ServerPassword.Password;
            conn.ServerUser = ServerUser.Text;
            conn.DriverName = "Mongo";
            conn.IsUserPrivateKey = UseSSHKey.IsChecked == true ? 1 : 0;
            conn.PrivateKeyPass = PrivateKeyPass.Password;
            return true;
        }
        
        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left && e.LeftButton == MouseButtonState.Pressed)
                this.DragMove();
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
        
        private void ClearSSLCertifications(object sender, RoutedEventArgs e)
        {
            this.SSLCert.Content = "Trusted Cert...";
            // An empty list, not null, means no certificate; the constructor's Count == 1 check
            // then restores nothing.
            this.conn.TlsKeyPaths = new List<object>();
        }
        
        private void OpenSelectSSLCertificationPopup(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog
            {
                DefaultExt = "*.*",
            };
            dialog.ShowDialog();
            // The dialog result is ignored; a cancelled dialog leaves FileName empty, so nothing
            // changes.
            if (!string.IsNullOrEmpty(dialog.FileName))
            {
                if (sender == SSLCert)
                {
                    SSLCert.Content =dialog.FileName;
                }
                
                // The stored list is taken from the button's current Content rather than from
                // dialog.FileName.
                this.conn.TlsKeyPaths = new List<object>{SSLCert.Content};
            }
        }

        private void SSLModeDidChange(object sender, SelectionChangedEventArgs e)
        {
            // Certificate selection is available for every mode index above 0.
            SSLCert.IsEnabled = SSLMode.SelectedIndex > 0;
        }
    }
}
