/*
 * Edits a Cassandra connection in a WPF form. The constructor copies the stored Connection into
 * the controls. BuildConnection copies the controls back before a test, save or connect. Some
 * settings are written to conn as soon as their control changes: the driver version, the server
 * password mode, the TLS file paths and the TLS key password. The database password mode combo box
 * also drives a prompt popup, which is closed again by window deactivation, mouse or key events,
 * and focus leaving the password box.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Workspace;
using MelsaVel.Source.Windows.Workspace.Components;

namespace MelsaVel.Source.Windows.Form;

public partial class FormCassandra : FormConnection
{
    /// <summary>
    /// The connection being edited; every handler reads and writes this same instance.
    /// </summary>
    public Connection conn { get; set; }

    public FormCassandra(Connection connection)
    {
        Title = string.Format(Localizer.Localized("Form_title"), SQLDriver.Cassandra);
        conn = connection;
        conn.DriverName = "Cassandra";

        InitializeComponent();

        // load connection data
        ConnectionName.Text = connection.Name;
        DatabaseHost.Text = connection.DatabaseHost;
        DatabasePort.Text = connection.DatabasePort;
        DatabaseUser.Text = connection.DatabaseUser;
        DatabasePassword.Password = connection.DatabasePassword;
        DatabaseName.Text = connection.Database;
        // Stored as the combo box index, so it is copied back unchanged by BuildConnection.
        SSLMode.SelectedIndex = conn.tLSMode;

        // The list is written in key, cert, CA order by OpenSelectSSLCertificationPopup, so the
        // three indexes are read back in that order. Any other count, such as the empty list set
        // by ClearSSLCertifications, leaves the buttons as they are.
        if (conn.TlsKeyPaths is { Count: 3 })
        {
            RestoreOptionalPath(SSLKey, conn.TlsKeyPaths[0]);
            RestoreOptionalPath(SSLCert, conn.TlsKeyPaths[1]);
            RestoreOptionalPath(SSLCA, conn.TlsKeyPaths[2]);
        }

        // Driver version
        switch (conn.DriverVersion)
        {
            // Maps the stored driver version to a combo index: 2 to 1, 0 or 4 to 0, 3 to 2, 5 to
            // 3. Any other value keeps the combo's default selection.
            case 2:
                DriverVersionCb.SelectedIndex = 1;
                break;
            case 0:
            case 4:
                DriverVersionCb.SelectedIndex = 0;
                break;
            case 3:
                DriverVersionCb.SelectedIndex = 2;
                break;
            case 5:
                DriverVersionCb.SelectedIndex = 3;
                break;
            default:
                break;
        }

        OverSSH.IsChecked = connection.IsOverSSH == 1;
        ServerAddress.Text = connection.ServerHost;
        ServerPort.Text = connection.ServerPort;
        ServerUser.Text = connection.ServerUser;
        ServerPassword.Password = connection.ServerPassword;
        UseSSHKey.IsChecked = connection.IsUserPrivateKey == 1;
        if (connection.PrivateKeyName is { } && connection.PrivateKeyName != "")
        {
            // Doubling underscores stops WPF from reading the first one as an access-key marker,
            // so the file name shows literally.
            SelectPrivateKey.Content = connection.PrivateKeyName.Replace("_", "__");
        }
        PrivateKeyPass.Password = connection.PrivateKeyPass;
        DbPasswordModeCbb.SelectedIndex = conn.DatabasePasswordMode;
        SvPasswordModeCbb.SelectedIndex = conn.ServerPasswordMode;
        // The handlers are attached only after the indexes are restored. Otherwise
        // DatabasePasswordModeChanged would fire on load, clear the loaded password and open the
        // popup.
        DbPasswordModeCbb.SelectionChanged += DatabasePasswordModeChanged;
        SvPasswordModeCbb.SelectionChanged += ServerPasswordModeChanged;

        DatabasePassword.LostFocus += (o, e) => { ClosePasswordModePopup(); };

        SetupConnectionTag(ConnectionTag, conn);
    }

    /// <summary>
    /// Validation runs first. TestAsync is async void and not awaited, so this handler returns
    /// before the test ends.
    /// </summary>
    void TestConnection(object sender, RoutedEventArgs e)
    {
        Validation();
        TestAsync();
    }

    async void TestAsync()
    {
        TestButton.IsEnabled = false;
        // Sends the current, unsaved field values to the test.
        BuildConnection();

        var database = TestService(conn);

        database.DatabaseConnect += DatabaseConnectHandler;
        await Task.Run(async () =>
        {
            // Init runs inside Task.Run, so the DatabaseConnect event may arrive on a worker
            // thread. A successful connection is shut down at once because it only proves the
            // settings work.
            var ok = await database.Init(false);
            if (ok)
            {
                database.Shutdown();
            }
        });
    }

    /// <summary>
    /// Re-enables the test button that TestAsync disabled. Dispatcher.Invoke marshals the UI access
    /// onto the window's thread. Only success shows an alert.
    /// </summary>
    void DatabaseConnectHandler(bool ok)
    {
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
    /// Saves, then opens a new workspace window with this connection before closing the form. The
    /// reload is fired with true, whereas SaveAndClose passes false.
    /// </summary>
    void ConnectAndClose(object sender, RoutedEventArgs e)
    {
        Validation();
        BuildConnection();
        conn.Save();
        // Not awaited; the form carries on while credentials are flushed.
        ConnectionService.FlushConnectionCredentialAsync(conn);
        WorkspaceWindow w = new WorkspaceWindow();
        w.Show();
        w.AddConnection(conn);
        Close();
        FireConnectionReload(true);
    }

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
    /// Copies the form into conn. The driver version, server password mode and TLS values are left
    /// out because their handlers already wrote them to conn. The database password mode is read
    /// from its combo box here.
    /// </summary>
    void BuildConnection()
    {
        conn.Name = ConnectionName.Text;
        ApplyConnectionTag(conn);
        conn.DatabaseHost = DatabaseHost.Text;
        conn.DatabasePort = DatabasePort.Text;
        conn.DatabaseUser = DatabaseUser.Text;
        conn.DatabasePassword = DatabasePassword.Password;
        conn.tLSMode = SSLMode.SelectedIndex;
        conn.IsOverSSH = OverSSH.IsChecked == true ? 1 : 0;
        conn.ServerHost = ServerAddress.Text;
        conn.ServerPort = ServerPort.Text;
        conn.ServerPassword = ServerPassword.Password;
        conn.ServerUser = ServerUser.Text;
        conn.DriverName = "Cassandra";
        conn.Database = DatabaseName.Text;
        conn.IsUserPrivateKey = UseSSHKey.IsChecked == true ? 1 : 0;
        conn.PrivateKeyPass = PrivateKeyPass.Password;
        conn.DatabasePasswordMode = GetDatabasePasswordMode();
    }

    void DragWindow(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Drags only while the left button is the one that changed and is still down.
        if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                DragMove();
            }
    }

    void ClearSSLCertifications(object sender, RoutedEventArgs e)
    {
        // Puts back the placeholder resource text on the three file buttons.
        SSLKey.SetResourceReference(ContentProperty, "SSL_key");
        SSLCert.SetResourceReference(ContentProperty, "SSL_cert");
        SSLCA.SetResourceReference(ContentProperty, "SSL_ca_cert");
        // An empty list fails the constructor's Count check, so the buttons stay at their
        // placeholders on reopen.
        conn.TlsKeyPaths = [];
        conn.TlsKeyPassword = "";
    }

    void OpenSelectSSLCertificationPopup(object sender, RoutedEventArgs e)
    {
        var pathName = new System.Windows.Forms.OpenFileDialog
        {
            DefaultExt = "*.*"
        };

        pathName.ShowDialog();
        // A cancelled dialog leaves FileName empty, so nothing changes.
        if (!string.IsNullOrEmpty(pathName.FileName))
        {
            // if the sender is SSLKey then show a SecureConfirmationWindow to ask for the password
            if (sender == SSLKey)
            {
                // Cancelling the password prompt keeps the earlier TlsKeyPassword, but the key
                // path below is still set.
                var securityWindow = new SecureConfirmationWindow((isCancel, password) =>
                {
                    if (isCancel)
                    {
                        return;
                    }
                    conn.TlsKeyPassword = password;
                });
                securityWindow.Owner = this;
                securityWindow.SetResourceReference(Window.TitleProperty, "Private_key_password");
                securityWindow.ConfirmationLabel.SetResourceReference(ContentProperty, "Enter_private_key_password");
                securityWindow.ShowDialog();

                SSLKey.Content = pathName.FileName;
            }
            if (sender == SSLCert)
            {
                SSLCert.Content = pathName.FileName;
            }
            if (sender == SSLCA)
            {
                SSLCA.Content = pathName.FileName;
            }
            // Stores each button's current content in key, cert, CA order, including buttons that
            // still show their placeholder.
            conn.TlsKeyPaths = [SSLKey.Content, SSLCert.Content, SSLCA.Content];
        }
    }

    void DriverVersionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only a ComboBoxItem whose Tag is a numeric string updates the version; anything else is
        // ignored.
        if (sender is ComboBox {SelectedItem: ComboBoxItem {Tag: string s}})
        {
            if (int.TryParse(s, out var tag))
            {
                conn.DriverVersion = tag;
            }
        }
    }

    internal override bool ShouldWarningOnSameHosts()
    {
        if (string.IsNullOrWhiteSpace(DatabaseHost.Text) || DatabaseHost.Text != ServerAddress.Text) return false;
        return OverSSH.IsChecked ?? false;
    }

    internal override void ValidationCallback()
    {
        // Replaces the database host with the loopback address.
        DatabaseHost.Text = "127.0.0.1";
    }

    void ServerPasswordModeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is ComboBox {SelectedItem: ComboBoxItem {Tag: string s}})
        {
            if (int.TryParse(s, out var tag))
            {
                conn.ServerPasswordMode = tag;
            }
        }
    }

    void DatabasePasswordModeChanged(object sender, SelectionChangedEventArgs e)
    {
        // Every selection with a numeric tag clears the typed password. Tags 0 and 3 also relabel
        // the prompt, focus the box and show the popup; other tags only clear it.
        if (sender is ComboBox {SelectedItem: ComboBoxItem {Tag: string s}})
        {
            if (int.TryParse(s, out var tag))
            {
                DatabasePassword.Clear();
                if (tag == 0)
                {
                    DatabasePasswordTbl.Text = "Please enter your Database Password here";
                    DatabasePassword.Focus();
                    // Sets keyboard focus as well as logical focus, so typing goes straight into
                    // the box.
                    System.Windows.Input.Keyboard.Focus(DatabasePassword);
                    ShowPasswordModePopup();
                }
                else if (tag == 3)
                {
                    DatabasePasswordTbl.Text = "Please enter your Command Line here";
                    DatabasePassword.Focus();
                    System.Windows.Input.Keyboard.Focus(DatabasePassword);
                    ShowPasswordModePopup();
                }
            }
        }
    }

    int GetDatabasePasswordMode()
    {
        // Falls back to 0 when nothing is selected or the tag is not an integer.
        if (DbPasswordModeCbb.SelectedItem is ComboBoxItem {Tag: string tagString})
        {
            if (int.TryParse(tagString, out var tag))
            {
                return tag;
            }
        }
        return 0;
    }

    /// <summary>
    /// Deactivating the window, a mouse press or a key press each hide the password mode popup.
    /// </summary>
    protected override void OnDeactivated(EventArgs e)
    {
        base.OnDeactivated(e);
        ClosePasswordModePopup();
    }

    protected override void OnMouseDown(System.Windows.Input.MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        ClosePasswordModePopup();
    }

    protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        base.OnKeyDown(e);
        ClosePasswordModePopup();
    }

    void ShowPasswordModePopup()
    {
        // Shows the popup only when it is not already visible; ClosePasswordModePopup below hides
        // it only when it is visible.
        if (PasswordModePopup.Visibility == Visibility.Visible) return;
        PasswordModePopup.Visibility = Visibility.Visible;
    }

    void ClosePasswordModePopup()
    {
        if (PasswordModePopup.Visibility != Visibility.Visible) return;
        PasswordModePopup.Visibility = Visibility.Collapsed;
    }
}
