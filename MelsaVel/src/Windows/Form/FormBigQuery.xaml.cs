/*
 * Edits a BigQuery connection record in a WPF form. The constructor copies the connection's fields
 * into the controls, restores the stored key file and picks the authentication mode. Choosing
 * application-default sign-in disables the key file and clear buttons and replaces the key
 * button's text; switching back shows the remembered key title again. Test, Save and Connect each
 * call Validation and then BuildConnection, which copies the control values back into conn. Save
 * and Connect also persist the record and flush its credentials, and Connect opens a workspace
 * window for it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Workspace;

namespace MelsaVel.Source.Windows.Form
{
    public partial class FormBigQuery : FormConnection
    {

        private const string ApplicationDefaultAuthenticator = "APPLICATION_DEFAULT_CREDENTIALS";
        private const string KeyButtonTitle = "Select BigQuery JSON Key file...";

        public Models.Connection conn { get; set; }

        /// <summary>
        /// Index 1 of the combo box means application-default credentials; index 0 means a JSON key
        /// file.
        /// </summary>
        private bool UsesApplicationDefault => AuthenticationCbb.SelectedIndex == 1;

        public FormBigQuery(Models.Connection connection)
        {
            conn = connection;
            conn.DriverName = "BigQuery";
            InitializeComponent();
            ConnectionName.Text = connection.Name;
            DatabaseHost.Text = connection.DatabaseHost;
            DatabaseName.Text = connection.Database;
            StartupCommands = connection.StartupCommands;
            // Only the first entry of TlsKeyPaths is treated as the key file path.
            if (conn.TlsKeyPaths != null && conn.TlsKeyPaths.Count > 0)
            {
                RestoreOptionalPath(KeyPath, conn.TlsKeyPaths[0]);
            }
            // Captures the button text after the restore so UpdateKeyRow can return to it once the
            // application-default text has replaced it. If the content is not a string, the
            // default prompt is used.
            keyTitle = KeyPath.Content as string ?? KeyButtonTitle;
            // Only an exact match with the constant selects application-default mode; any other
            // value, including null, selects key file mode.
            AuthenticationCbb.SelectedIndex = (connection.Authenticator == ApplicationDefaultAuthenticator) ? 1 : 0;
            ImpersonateField.Text = connection.DatabaseUser;
            UpdateKeyRow();
            SetupConnectionTag(ConnectionTag, conn);
        }

        private void AuthenticationChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns early while KeyPath is still null, so UpdateKeyRow never touches a missing
            // button.
            if (KeyPath == null)
            {
                return;
            }
            UpdateKeyRow();
        }

        private void UpdateKeyRow()
        {
            bool appDefault = UsesApplicationDefault;
            KeyPath.IsEnabled = !appDefault;
            ClearKeyButton.IsEnabled = !appDefault;
            KeyPath.Content = appDefault
                ? "Signs in with gcloud auth application-default login"
                : keyTitle;
        }

        private void TestConnection(object sender, RoutedEventArgs e)
        {
            Validation();
            TestAsync();
        }

        private async void TestAsync()
        {
            // The button is re-enabled only in DatabaseConnectHandler, once the service reports
            // back.
            TestButton.IsEnabled = false;
            BuildConnection();

            DatabaseService databaseService = TestService(conn);
            databaseService.DatabaseConnect += new DatabaseService.DatabaseConnectEventHandler(DatabaseConnectHandler);
            // Init runs on a thread-pool thread, and Shutdown is called only when Init returns
            // true.
            await Task.Run(async () =>
            {
                if (await databaseService.Init(false, null))
                {
                    databaseService.Shutdown();
                }
            });
        }

        private void DatabaseConnectHandler(bool ok)
        {

            // The handler may be raised off the UI thread, so control updates go through the
            // Dispatcher. A failed test only re-enables the button and shows no message.
            this.Dispatcher.Invoke(() =>
            {
                TestButton.IsEnabled = true;
                if (ok)
                    Alert.ShowInMain("connection is ok", "melsavel");
            });

        }

        private void ConnectAndClose(object sender, RoutedEventArgs e)
        {
            Validation();
            BuildConnection();
            conn.Save();
            ConnectionService.FlushConnectionCredentialAsync(conn);
            WorkspaceWindow workspaceWindow = new WorkspaceWindow();
            workspaceWindow.Show();
            workspaceWindow.AddConnection(conn, null, null);
            Close();
            FireConnectionReload(true);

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

        private void BuildConnection()
        {
            conn.DriverName = "BigQuery";
            conn.Name = ConnectionName.Text;
            ApplyConnectionTag(conn);
            conn.DatabaseHost = DatabaseHost.Text;
            conn.Database = DatabaseName.Text;
            // Stores an empty string for key file mode, which the constructor reads back as index
            // 0.
            conn.Authenticator = UsesApplicationDefault ? ApplicationDefaultAuthenticator : "";
            conn.DatabaseUser = ImpersonateField.Text.Trim();
            conn.StartupCommands = StartupCommands;
        }

        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left && e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        internal override bool ShouldWarningOnSameHosts()
        {
            // Turns off the base form's warning about connections that share a host.
            return false;
        }

        internal override void ValidationCallback()
        {
            // Fills the host field with a loopback address.
            DatabaseHost.Text = "127.0.0.1";
        }

        private void SelectKeyFile(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                DefaultExt = "*.*"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                // Replaces the list with a single full path, while the button title shows only the
                // file name.
                conn.TlsKeyPaths = new List<object> { openFileDialog.FileName };
                keyTitle = openFileDialog.SafeFileName;
                UpdateKeyRow();
            }
        }

        private void StartupCommandClicked(object sender, RoutedEventArgs e)
        {
            Point point;
            double rightShift = 0;
            if (sender is Button clickedButton)
            {
                // Finds the button's center in window coordinates and offsets it by the window's
                // Left and Top. For example, a 20x10 button at (100,40) in a window at Left 200,
                // Top 300 gives (310,345) and a rightShift of 15.
                var buttonInGrid = clickedButton.TransformToAncestor(this).Transform(new Point(0, 0));
                var buttonInGridCenter = new Point(buttonInGrid.X + clickedButton.ActualWidth / 2, buttonInGrid.Y + clickedButton.ActualHeight / 2);
                point = new Point(buttonInGridCenter.X + Left, buttonInGridCenter.Y + Top);
                rightShift = clickedButton.ActualWidth / 2 + 5;
            }
            else
            {
                // Without a button sender, the current mouse position is used instead.
                point = ScreenUtils.GetActualFromPointInScreen(this.PointToScreen(Mouse.GetPosition(this)));
            }

            ShowStartupWindow(point, rightShift);
        }

        /// <summary>
        /// Text shown on the key button in key file mode.
        /// </summary>
        private string keyTitle = KeyButtonTitle;

        private void RemoveKeyFile(object sender, RoutedEventArgs e)
        {
            keyTitle = KeyButtonTitle;
            // An empty list makes the constructor skip the restore the next time the form opens.
            conn.TlsKeyPaths = new List<object>();
            UpdateKeyRow();
        }
    }
}
