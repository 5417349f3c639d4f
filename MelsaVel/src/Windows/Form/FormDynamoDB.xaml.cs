/*
 * Edits a shared Connection for the DynamoDB driver, copying its fields into the form's controls
 * on construction and back again in BuildConnection before any test, save or connect. The test
 * path disables the test button and runs the service's Init on a background task. The result comes
 * back through the DatabaseConnect event, which is marshalled to the UI thread. Save and connect
 * both run Validation, BuildConnection, Save and the credential flush in that order, then fire a
 * connection reload.
 */
using System;
using System.Buffers.Text;
using System.Globalization;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Workspace;


namespace MelsaVel.Source.Windows.Form
{
    public partial class FormDynamoDB : FormConnection
    {
        public Connection conn { get; set; }

        public FormDynamoDB(Connection connection)
        {
            conn = connection;

            // Set up front so the connection is marked as DynamoDB from the start; BuildConnection
            // sets it again before any use.
            conn.DriverName = "DynamoDB";

            InitializeComponent();

            ConnectionName.Text = connection.Name;
            DatabaseHost.Text = connection.DatabaseHost;
            DatabaseUser.Text = connection.DatabaseUser;
            DatabasePassword.Password = connection.DatabasePassword;
            // The mode is an int, but the combo values are strings, so it is formatted with the
            // invariant culture to match; a stored mode with no matching item leaves SelectedIndex
            // at -1.
            DbPasswordModeCbb.SelectedValue = connection.DatabasePasswordMode.ToString(CultureInfo.InvariantCulture);
            if (DbPasswordModeCbb.SelectedIndex < 0) DbPasswordModeCbb.SelectedIndex = 0;

            // Kept on the form while editing and written back to conn in BuildConnection.
            StartupCommands = connection.StartupCommands;
            SetupConnectionTag(ConnectionTag, conn);
        }

        #region Actions
        private void TestConnection(object sender, RoutedEventArgs e)
        {
            Validation();

            TestAsync();
        }

        private async void TestAsync()
        {
            // Re-enabled only in DatabaseConnectHandler, so a second test cannot start while one
            // is pending.
            TestButton.IsEnabled = false;

            BuildConnection();

            DatabaseService database = TestService(conn);
            // Subscribed before Init runs so the connect result raised during Init is not missed.
            database.DatabaseConnect += DatabaseConnectHandler;

            await Task.Run(async () =>
            {
                // Init runs off the UI thread; Shutdown is called only when Init reports success,
                // which closes this test-only service.
                if (await database.Init(false)) database.Shutdown();
            });
        }

        private void DatabaseConnectHandler(bool ok)
        {
            // The event can arrive on the worker thread, so control access is marshalled to the UI
            // thread; failure only re-enables the button and shows no alert.
            this.Dispatcher.Invoke(() =>
            {
                TestButton.IsEnabled = true;
                if (ok) Alert.ShowInMain("connection is ok", "melsavel");
            });
        }

        private void ConnectAndClose(object sender, RoutedEventArgs e)
        {
            Validation();
            BuildConnection();
            conn.Save();
            ConnectionService.FlushConnectionCredentialAsync(conn);

            // The workspace is shown before this form closes, and it gets the same conn instance
            // that was just saved.
            var ws = new WorkspaceWindow();
            ws.Show();
            ws.AddConnection(conn);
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
        #endregion

        #region Common action
        private void BuildConnection()
        {
            conn.DriverName = "DynamoDB";
            conn.Name = ConnectionName.Text;
            ApplyConnectionTag(conn);
            conn.DatabaseHost = DatabaseHost.Text;
            conn.DatabaseUser = DatabaseUser.Text;
            conn.DatabasePassword = DatabasePassword.Password;
            // Example: a selected value of "1" gives 1, while a null or non-numeric value gives 0.
            conn.DatabasePasswordMode = DbPasswordModeCbb.SelectedValue is string mode && int.TryParse(mode, out var parsedMode) ? parsedMode : 0;
            // The database name is fixed for this driver and is not taken from any control.
            conn.Database = "dynamodb";
            conn.StartupCommands = StartupCommands;
        }
        #endregion

        #region Override
        internal override bool ShouldWarningOnSameHosts()
        {
            // Returning false means the base form's same-host warning does not apply to DynamoDB
            // connections.
            return false;
        }

        internal override void ValidationCallback()
        {
            // Overwrites the host box with the loopback address, which BuildConnection then copies
            // into conn.DatabaseHost.
            DatabaseHost.Text = "127.0.0.1";
        }
        #endregion

        #region other events
        private void DragWindow(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left && e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
        #endregion

        private void StartupCommandClicked(object sender, RoutedEventArgs e)
        {
            Point referencePoint;
            var referenceOffset = 0.0;
            if (sender is Button startupButton)
            {
                var buttonPoint = startupButton.TransformToAncestor(this).Transform(new Point(0, 0));
                var buttonCenter = new Point(buttonPoint.X + startupButton.ActualWidth / 2, buttonPoint.Y + startupButton.ActualHeight / 2);
                // The button's centre relative to the window, plus the window's Left and Top,
                // gives a screen point; the offset is half the button width plus 5, so the startup
                // window sits just past the button's edge.
                referencePoint = new Point(buttonCenter.X + Left, buttonCenter.Y + Top);
                referenceOffset = startupButton.ActualWidth / 2 + 5;
            }
            else
            {
                // Without a button sender, the current mouse position is converted to a screen
                // point instead, with zero offset.
                referencePoint = Utils.ScreenUtils.GetActualFromPointInScreen(this.PointToScreen(System.Windows.Input.Mouse.GetPosition(this)));
            }
            ShowStartupWindow(referencePoint, referenceOffset);
        }
    }
}
