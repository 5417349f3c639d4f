/*
 * A connection form for Greenplum that copies a Connection into its controls in the constructor
 * and copies them back in BuildConnection before a test, a save, or a save that also opens a
 * workspace. Because conn is the caller's object and is changed in place, even a test alters it
 * before anything is saved. Certificate paths, the system-schema flag and the server password mode
 * are kept in fields or on conn as the user edits. The database password mode is read from its
 * combo box only when building. A small prompt popup for that password closes on focus loss,
 * deactivation, mouse or key input.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Workspace;

namespace MelsaVel.Source.Windows.Form;

/// <summary>
/// Interaction logic for FormGreenplum.xaml
/// </summary>
public partial class FormGreenplum : FormConnection
{
    public Connection conn { get; set; }

    /// <summary>
    /// Set from the connection in SetupOtherOptionsMenu, flipped by the options menu, and written
    /// back to conn only in BuildConnection.
    /// </summary>
    private bool ShowSystemSchemas;

    public FormGreenplum(Connection connection)
      : base()
    {
        string localized = Localizer.Localized("Form_title");
        object[] objArray = new object[1];
        int index = 0;
        string str = SQLDriver.Greenplum.ToString();
        objArray[index] = str;
        Title = string.Format(localized, objArray);
        conn = connection;
        // The driver is forced to Greenplum here and again in BuildConnection, whatever the passed
        // connection held.
        conn.DriverName = SQLDriver.Greenplum.ToString();
        InitializeComponent();
        ConnectionName.Text = connection.Name;
        DatabaseHost.Text = connection.DatabaseHost;
        DatabasePort.Text = connection.DatabasePort;
        DatabaseUser.Text = connection.DatabaseUser;
        DatabasePassword.Password = connection.DatabasePassword;
        DatabaseName.Text = connection.Database;
        SSLMode.SelectedIndex = conn.tLSMode;
        // Stored paths are restored only when exactly three exist, in key, certificate, CA order;
        // an empty list from ClearSSLCertifications leaves the buttons on their default labels.
        if (conn.TlsKeyPaths != null && conn.TlsKeyPaths.Count == 3)
        {
            RestoreOptionalPath(SSLKey, conn.TlsKeyPaths[0]);
            RestoreOptionalPath(SSLCert, conn.TlsKeyPaths[1]);
            RestoreOptionalPath(SSLCA, conn.TlsKeyPaths[2]);
        }

        OverSSH.IsChecked = new bool?(connection.IsOverSSH == 1);
        ServerAddress.Text = connection.ServerHost;
        ServerPort.Text = connection.ServerPort;
        ServerUser.Text = connection.ServerUser;
        ServerPassword.Password = connection.ServerPassword;
        UseSSHKey.IsChecked = connection.IsUserPrivateKey == 1;
        if (connection.PrivateKeyName != null && connection.PrivateKeyName != "")
        {
            // A single underscore in WPF content marks an access key, so it is doubled to show the
            // literal name.
            SelectPrivateKey.Content = connection.PrivateKeyName.Replace("_", "__");
        }

        PrivateKeyPass.Password = connection.PrivateKeyPass;
        StartupCommands = connection.StartupCommands;
        SetupOtherOptionsMenu(connection);
        DbPasswordModeCbb.SelectedIndex = conn.DatabasePasswordMode;
        SvPasswordModeCbb.SelectedIndex = conn.ServerPasswordMode;
        // Handlers are attached after the saved modes are selected, so restoring them does not
        // clear the password or open the prompt.
        DbPasswordModeCbb.SelectionChanged += new SelectionChangedEventHandler(DatabasePasswordModeChanged);
        SvPasswordModeCbb.SelectionChanged += new SelectionChangedEventHandler(ServerPasswordModeChanged);
        DatabasePassword.LostFocus += ((RoutedEventHandler)((object o, RoutedEventArgs e) => this.ClosePasswordModePopup()));
        SetupConnectionTag(ConnectionTag, conn);
    }

    private void TestConnection(object sender, RoutedEventArgs e)
    {
        Validation();
        TestAsync();
    }

    private async void TestAsync()
    {
        TestButton.IsEnabled = false;
        // The form is copied into conn before the test, so the test uses what is on screen.
        BuildConnection();
        DatabaseService database = TestService(conn);

        // TestButton stays disabled until DatabaseConnectHandler runs; this method never
        // re-enables it.
        database.DatabaseConnect += new DatabaseService.DatabaseConnectEventHandler(DatabaseConnectHandler);
        // Init runs off the UI thread; the service is shut down only when Init reports success.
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
        // The callback may come from the worker thread, so UI changes are marshalled to the
        // dispatcher.
        Dispatcher.Invoke((Action)(() =>
        {
            TestButton.IsEnabled = true;
            if (ok)
            {
                Alert.ShowInMain(Localizer.Localized("Connection_ok"), Localizer.Localized("MelsaVel"), null);
            }
        }));
    }

    private void ConnectAndClose(object sender, RoutedEventArgs e)
    {
        Validation();
        BuildConnection();
        // Save and credential flush come before the workspace opens, so the workspace receives the
        // saved object.
        conn.Save();
        ConnectionService.FlushConnectionCredentialAsync(conn);
        var workspaceWindow = new WorkspaceWindow();
        workspaceWindow.Show();
        workspaceWindow.AddConnection(conn);
        Close();
        // Reload is raised with true here and false in SaveAndClose, after Close here and before
        // Close there.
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
        conn.Name = ConnectionName.Text;
        ApplyConnectionTag(conn);
        conn.DatabaseHost = DatabaseHost.Text;
        conn.DatabasePort = DatabasePort.Text;
        conn.DatabaseUser = DatabaseUser.Text;
        conn.DatabasePassword = DatabasePassword.Password;
        conn.tLSMode = SSLMode.SelectedIndex;
        conn.IsOverSSH = OverSSH.IsChecked.GetValueOrDefault() ? 1 : 0;
        conn.ServerHost = ServerAddress.Text;
        conn.ServerPort = ServerPort.Text;
        conn.ServerPassword = ServerPassword.Password;
        conn.ServerUser = ServerUser.Text;
        conn.DriverName = SQLDriver.Greenplum.ToString();
        conn.Database = DatabaseName.Text;
        conn.IsUserPrivateKey = UseSSHKey.IsChecked.GetValueOrDefault() ? 1 : 0;
        conn.PrivateKeyPass = PrivateKeyPass.Password;
        conn.StartupCommands = StartupCommands;
        conn.ShowSystemSchemas = ShowSystemSchemas ? 1 : 0;
        // The database password mode is taken from the combo box tag at build time, while the
        // server mode is written to conn as soon as its selection changes.
        conn.DatabasePasswordMode = GetDatabasePasswordMode();
    }

    private void DragWindow(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left && e.LeftButton == MouseButtonState.Pressed)
        {
            this.DragMove();
        }
    }

    private void StartupCommandClicked(object sender, RoutedEventArgs e)
    {
        Point startLocation;
        double arrowLeftDp = 0.0;
        if (sender is Button button)
        {
            // The button's top-left point is mapped into window coordinates and moved to its
            // centre. For example, a 40×20 button at (100,20) in a window at Left 300, Top 200
            // gives (420,230), with the arrow 25 units from the left.
            Point buttonLocation = button.TransformToAncestor(this).Transform(new Point(0, 0));
            Point buttonCenter = new Point(buttonLocation.X + button.ActualWidth / 2, buttonLocation.Y + button.ActualHeight / 2);
            startLocation = new Point(buttonCenter.X + Left, buttonCenter.Y + Top);
            arrowLeftDp = button.ActualWidth / 2 + 5;
        }
        else
        {
            // Without a button, the mouse position is used, converted through ScreenUtils.
            startLocation = ScreenUtils.GetActualFromPointInScreen(this.PointToScreen(Mouse.GetPosition(this)));
        }
        ShowStartupWindow(startLocation, arrowLeftDp);
    }

    private void ClearSSLCertifications(object sender, RoutedEventArgs e)
    {
        SSLKey.SetResourceReference(ContentControl.ContentProperty, "SSL_key");
        SSLCert.SetResourceReference(ContentControl.ContentProperty, "SSL_cert");
        SSLCA.SetResourceReference(ContentControl.ContentProperty, "SSL_ca_cert");
        // Emptying the list makes the constructor skip restoring paths next time.
        conn.TlsKeyPaths = [];
    }

    private void OpenSelectSSLCertificationPopup(object sender, RoutedEventArgs e)
    {
        var oenFileDialog = new System.Windows.Forms.OpenFileDialog();
        oenFileDialog.DefaultExt = "*.*";
        oenFileDialog.ShowDialog();
        // A cancelled dialog leaves FileName empty, so nothing changes.
        if (String.IsNullOrEmpty(oenFileDialog.FileName))
        {
            return;
        }

        if (sender == SSLKey)
        {
            SSLKey.Content = oenFileDialog.FileName;
        }

        if (sender == SSLCert)
        {
            SSLCert.Content = oenFileDialog.FileName;
        }

        if (sender == SSLCA)
        {
            SSLCA.Content = oenFileDialog.FileName;
        }

        // All three button contents are stored in key, certificate, CA order, matching the indices
        // read back in the constructor.
        conn.TlsKeyPaths = [SSLKey.Content, SSLCert.Content, SSLCA.Content];
    }

    internal override bool ShouldWarningOnSameHosts()
    {
        // Returns true only when the host is not blank, equals the SSH server address exactly, and
        // SSH is checked.
        if (!string.IsNullOrWhiteSpace(DatabaseHost.Text) && DatabaseHost.Text == ServerAddress.Text)
        {
            return OverSSH.IsChecked.GetValueOrDefault();
        }

        return false;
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
        // A new menu is built on each click, so its check state always reflects the current flag.
        var option1 = new MenuItem
        {
            Header = Localizer.Localized("Show_system_schemas"),
            IsCheckable = true,
            IsChecked = ShowSystemSchemas
        };
        option1.Click += new RoutedEventHandler(ConnectionShowSystemSchemasChanged);
        var contextMenu = new ContextMenu();
        contextMenu.Items.Add(option1);
        contextMenu.PlacementTarget = (sender as Button);
        contextMenu.Placement = PlacementMode.Bottom;
        contextMenu.VerticalOffset = 4.0;
        contextMenu.IsOpen = true;
    }

    private void ConnectionShowSystemSchemasChanged(object sender, RoutedEventArgs e)
    {
        // With no connection the toggle is ignored and the flag keeps its old value.
        if (conn == null)
        {
            return;
        }

        if (sender is MenuItem option)
        {
            ShowSystemSchemas = option.IsChecked;
        }
    }

    private void ServerPasswordModeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is ComboBox comboBox)
        {
            if (comboBox.SelectedItem is ComboBoxItem selectedItem)
            {
                // Items whose Tag is not a numeric string leave the server mode unchanged.
                if (selectedItem.Tag is string stringVal && int.TryParse(stringVal, out int intVal))
                {
                    conn.ServerPasswordMode = intVal;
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
                if (selectedItem.Tag is string stringVal && int.TryParse(stringVal, out int intVal))
                {
                    // Any selection with a numeric tag clears the typed password. Only modes 0 and
                    // 3 change the prompt text, focus the box and show the popup.
                    DatabasePassword.Clear();
                    if (intVal == 0)
                    {
                        DatabasePasswordTbl.Text = "Please enter your Database Password here";
                        DatabasePassword.Focus();
                        Keyboard.Focus(DatabasePassword);
                        ShowPasswordModePopup();
                    }
                    else if (intVal == 3)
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

    private int GetDatabasePasswordMode()
    {
        if (DbPasswordModeCbb.SelectedItem is ComboBoxItem selectedItem)
        {
            if (selectedItem.Tag is string stringVal && int.TryParse(stringVal, out int intVal))
            {
                return intVal;
            }
        }
        // Falls back to 0 when nothing is selected or the tag is not numeric.
        return 0;
    }

    protected override void OnDeactivated(EventArgs e)
    {
        base.OnDeactivated(e);
        // This override, OnMouseDown, OnKeyDown and the LostFocus handler all hide the prompt
        // popup.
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
        // Both show and close check the current visibility first, so repeated calls do nothing.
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
