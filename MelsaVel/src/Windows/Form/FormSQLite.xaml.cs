/*
 * Edits an SQLite connection record in a form. The constructor copies the connection's name, file
 * path, password and startup commands into the controls, and each button first runs
 * BuildConnection to copy them back. Testing connects on a background task, and
 * DatabaseConnectHandler re-enables the button on the UI thread. Saving writes the record and its
 * credentials and then closes the form. Connect-and-close also opens a workspace window holding
 * the connection. Startup commands are edited in a popup placed next to the button that was
 * clicked.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.IO;
using System.Windows.Documents.DocumentStructures;

namespace MelsaVel.Source.Windows.Form
{
    /// <summary>
    /// Interaction logic for FormSQLite.xaml
    /// </summary>
    public partial class FormSQLite : FormConnection
    {

        public Models.Connection? conn { get; set; }

        public FormSQLite(Models.Connection connection)
        {
            Title = string.Format(Localizer.Localized("Form_title"), Models.SQLDriver.SQLite.ToString());
            conn = connection;
            conn.DriverName = Models.SQLDriver.SQLite.ToString();
            InitializeComponent();
            ConnectionName.Text = connection.Name;
            // A null path or password is shown as an empty field rather than left unset.
            DatabasePath.Text = connection.DatabaseHost ?? "";
            DatabasePassword.Password = connection.DatabasePassword ?? "";
            // The commands stay in the form's own StartupCommands state while the popup edits
            // them, and are copied back to the connection only in BuildConnection.
            StartupCommands = connection.StartupCommands;
            SetupConnectionTag(ConnectionTag, conn);
        }

        void TestConnection(Object sender, RoutedEventArgs e)
        {
            TestAsync();
        }

        /// <summary>
        /// Nothing awaits this method, so the click handler returns at once; the button is
        /// re-enabled only when DatabaseConnectHandler runs.
        /// </summary>
        async void TestAsync()
        {
            if (BuildConnection() == false)
            {
                return;
            }

            TestButton.IsEnabled = false;

            var database = TestService(conn);

            // The handler is subscribed before Init starts, so it is already in place when Init
            // runs.
            database.DatabaseConnect += DatabaseConnectHandler;

            // Init runs on a thread-pool thread so the window stays responsive, and Shutdown is
            // called only when Init returns true.
            await Task.Run(async () =>
            {
                if (await database.Init(false))
                {
                    database.Shutdown();
                }
            });
        }

        private void DatabaseConnectHandler(bool ok)
        {
            // This handler can be called from the worker thread started in TestAsync, so the
            // control updates are marshalled to the UI thread.
            Dispatcher.Invoke(() =>
            {
                TestButton.IsEnabled = true;

                // A failed test only re-enables the button; no alert is shown from here.
                if (ok)
                {
                    Alert.ShowInMain(Localizer.Localized("Connection_ok"), Localizer.Localized("MelsaVel"));
                }
            });
        }

        void ConnectAndClose(Object sender, RoutedEventArgs e)
        {
            if (BuildConnection() == false)
            {
                return;
            }

            conn!.Save();

            Service.ConnectionService.FlushConnectionCredentialAsync(conn);

            // The workspace window is shown and given the connection before this form closes;
            // reload is fired with true here and with false in SaveAndClose.
            var mainW = new Workspace.WorkspaceWindow();

            mainW.Show();
            mainW.AddConnection(conn!);
            Close();
            FireConnectionReload(true);
        }

        void SaveAndClose(Object sender, RoutedEventArgs e)
        {
            if (BuildConnection() == false)
            {
                return;

            }

            conn!.Save();

            Service.ConnectionService.FlushConnectionCredentialAsync(conn);
            FireConnectionReload(false);
            Close();
        }



        /// <summary>
        /// Returns false and leaves conn untouched when the path is rejected; otherwise it
        /// overwrites every field the form edits.
        /// </summary>
        private Boolean BuildConnection()
        {
            if (!TryNormalizeDatabasePath(DatabasePath, out var normalizedDatabasePath))
            {
                return false;
            }

            conn!.Name = ConnectionName.Text;
            ApplyConnectionTag(conn);
            conn.DriverName = Models.SQLDriver.SQLite.ToString();
            conn.DatabaseHost = normalizedDatabasePath;
            // The database name is the file-name part of the path, for example C:\data\app.db
            // gives app.db.
            conn.Database = Path.GetFileName(conn.DatabaseHost);
            conn.StartupCommands = StartupCommands;
            conn.DatabasePassword = DatabasePassword.Password;
            // The password mode is set to 0 whatever it held before.
            conn.DatabasePasswordMode = 0;
            return true;
        }

        void DragWindow(Object sender, MouseButtonEventArgs e)
        {
            // WPF's DragMove throws unless the left button is down, so both the changed button and
            // its current state are checked.
            if( e.ChangedButton == MouseButton.Left && e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        void SelectDataFile(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog() { DefaultExt = "*.*" };

            if( dialog.ShowDialog() == true)
            {
                // A cancelled dialog leaves the typed path unchanged.
                DatabasePath.Text = dialog.FileName;
            }

        }

        /// <summary>
        /// Finds a screen point to anchor the popup. For a button, this is the button's centre: a
        /// 30x20 button at (40,100) in a window at Left 200, Top 50 gives (255,160), and the popup
        /// is pushed 20 px sideways. Any other sender uses the mouse position with no sideways
        /// offset.
        /// </summary>
        void StartupCommandClicked(Object sender, RoutedEventArgs e)
        {
            Point pointScreen;
            double offsetX = 0;
            if (sender is Button button)
            {
                Point pointInControl = button.TransformToAncestor(this).Transform(new Point(0, 0));
                Point pointInWindow = new Point(pointInControl.X + button.ActualWidth / 2,
                    pointInControl.Y + button.ActualHeight / 2);
                pointScreen = new Point(pointInWindow.X + Left, pointInWindow.Y + Top);
                offsetX = button.ActualWidth / 2 + 5;
            }
            else
            {
                pointScreen = Utils.ScreenUtils.GetActualFromPointInScreen(
                    PointToScreen(Mouse.GetPosition(this)));
            }
            ShowStartupWindow(pointScreen, offsetX);
        }


    }
}
