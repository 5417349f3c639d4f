/*
 * Lets the user edit a DuckDB connection, which is identified by a database file path instead of a
 * host. The constructor copies stored values into the controls, with nulls turned into empty
 * strings. `BuildConnection` normalizes the path and copies the values back. Test, save and
 * connect all stop early when that normalization fails. A successful test reports back through the
 * service's `DatabaseConnect` event, handled on the UI thread.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Workspace;

namespace MelsaVel.Source.Windows.Form
{
    /// <summary>
    /// Interaction logic for FormDuckDB.xaml
    /// </summary>
    public partial class FormDuckDB : FormConnection
    {
        public Connection conn { get; set; }
        
        /// <summary>
        /// `DatabaseHost` holds the file path. The read-only check box is derived from
        /// `DatabaseType` after the controls exist.
        /// </summary>
        public FormDuckDB(Connection connection)
        {
            Title = string.Format(Localizer.Localized("Form_title"), SQLDriver.DuckDB.ToString());
            conn = connection;
            conn.DriverName = "DuckDB";
            
            InitializeComponent();
            ConnectionName.Text = connection.Name;
            StartupCommands = connection.StartupCommands ?? "";
            StartupBashScript = connection.StartupBashScript ?? "";
            DatabasePath.Text = connection.DatabaseHost ?? "";

            SetupConnectionTag(ConnectionTag, conn);
            SetupReadOnly();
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

        private void TestConnection(object sender, RoutedEventArgs e)
        {
            TestAsync();
        }

        #endregion

        /// <summary>
        /// `BuildConnection` runs before the button is disabled, so an invalid path leaves the
        /// button usable. If an exception is thrown while setting up or awaiting `Init`, the button
        /// is re-enabled and the error is logged.
        /// </summary>
        private async void TestAsync()
        {
            try
            {
                if (!BuildConnection()) return;

                TestButton.IsEnabled = false;
                var database = TestService(conn);
                database.DatabaseConnect += DatabaseConnectHandler;
                
                await Task.Run(async () =>
                {
                    // First of all, validate init functions
                    if (await database.Init(false))
                    {
                        database.Shutdown();
                    }
                });

            }
            catch (Exception e)
            {
                TestButton.IsEnabled = true;
                AppDelegate.Logger(e.ToString());
            }
        }


        /// <summary>
        /// The Task is completed in a different threads 
        /// so please check whether you have started 
        /// the dispatcher or not.
        /// </summary>
        /// <param name="ok"></param>
        private void DatabaseConnectHandler(bool ok)
        {
            // Re-enables the button for both outcomes, and shows the localized alert only on
            // success.
            Dispatcher.Invoke(new Action(() =>
            {
                TestButton.IsEnabled = true;
                if (ok)
                {
                    Alert.ShowInMain(Localizer.Localized("Connection_ok"), Localizer.Localized("MelsaVel"));
                }
            }));
        }


        /// <summary>
        /// Save, flush credentials, open the workspace, close, then reload, and only after the path
        /// has been accepted.
        /// </summary>
        private void ConnectAndClose(object sender, RoutedEventArgs e)
        {
            if (!BuildConnection()) return;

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
            if (!BuildConnection()) return;

            conn.Save();
            ConnectionService.FlushConnectionCredentialAsync(conn);
            FireConnectionReload(false);
            Close();
        }

        /// <summary>
        /// Returns false without touching `conn` when the path cannot be normalized. `Database` is
        /// the file-name part of the normalized path, for example `sales.duckdb` from a full path
        /// ending in that name. `DatabaseType` is either `read_only` or empty.
        /// </summary>
        bool BuildConnection()
        {
            if (!TryNormalizeDatabasePath(DatabasePath, out string normalizedPath)) return false;

            conn.Name = ConnectionName.Text;
            ApplyConnectionTag(conn);
            conn.DriverName = "DuckDB";
            conn.DatabaseHost = normalizedPath;
            conn.Database = Path.GetFileName(conn.DatabaseHost);
            conn.DatabaseType = ReadonlyCb.IsChecked == true ? "read_only" : "";
            conn.StartupCommands = StartupCommands;
            conn.StartupBashScript = StartupBashScript;
            return true;
        }

        #region Event Handlers

        private void SelectDataFile(object sender, RoutedEventArgs e)
        {
            // The text box changes only when the dialog returns true, so cancelling keeps the
            // current path.
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.DefaultExt = "*.*";
            if (openFileDialog.ShowDialog() == true) DatabasePath.Text = openFileDialog.FileName;
        }

        /// <summary>
        /// Computes the same button-centre anchor as the other connection forms, in screen terms
        /// with a half-width-plus-5 horizontal offset.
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

        /// <summary>
        /// The comparison trims spaces and ignores case, so ` READ_ONLY ` checks the box. Saving
        /// then rewrites the value as lowercase `read_only`.
        /// </summary>
        private void SetupReadOnly()
        {
            ReadonlyCb.IsChecked = string.Equals(conn.DatabaseType?.Trim(), "read_only", StringComparison.OrdinalIgnoreCase);
        }
        #endregion

    }
}
