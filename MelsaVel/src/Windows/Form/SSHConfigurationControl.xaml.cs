/*
 * A reusable SSH settings panel that exposes its inner controls under the names the connection
 * forms use. A checkbox switches between password and private-key login by enabling one set of
 * inputs and disabling the other. Choosing a key file reads it into the assigned Connection, and
 * clearing a key resets both the panel and that connection. Key selection does nothing until
 * Connection is set.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using MelsaVel.Source.Models;

namespace MelsaVel.Source.Windows.Form;

/// <summary>
/// Interaction logic for SSHConfigurationControl.xaml
/// </summary>
public partial class SSHConfigurationControl : UserControl
{
    private Connection _connection;

    private bool _hasPasswordMode = true;

    /// <summary>
    /// These properties pass out the inner controls themselves, so outside code reads and writes
    /// the same boxes the panel shows.
    /// </summary>
    public TextBox ServerAddress => ServerAddressInput;

    public TextBox ServerPort => ServerPortInput;

    public TextBox ServerUser => ServerUserInput;

    public PasswordBox ServerPassword => ServerPasswordInput;

    public ComboBox ServerPasswordMode => ServerPasswordModeInput;

    public CheckBox UseSSHKey => UseSSHKeyInput;

    public Button SelectPrivateKey => PrivateKeyButton;

    public PasswordBox PrivateKeyPass => PrivateKeyPassInput;

    public SSHConfigurationControl()
    {
        InitializeComponent();
        UpdateAuthenticationState();
    }

    public Connection Connection
    {
        get => _connection;
        set => _connection = value;
    }

    public bool HasPasswordMode
    {
        get => _hasPasswordMode;
        set
        {
            _hasPasswordMode = value;
            // Without the mode combo, the password box takes three grid columns and drops its
            // right margin to fill the gap.
            ServerPasswordModeInput.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            Grid.SetColumnSpan(ServerPasswordInput, value ? 2 : 3);
            ServerPasswordInput.Margin = value ? new Thickness(0, 0, 8, 0) : new Thickness(0);
        }
    }

    public void UpdateAuthenticationState()
    {
        bool useKey = UseSSHKeyInput.IsChecked ?? false;
        ServerAddressInput.IsEnabled = true;
        ServerPortInput.IsEnabled = true;
        ServerUserInput.IsEnabled = true;
        UseSSHKeyInput.IsEnabled = true;
        // Key login disables password and mode inputs and enables the key button, passphrase and
        // clear button; password login does the reverse.
        ServerPasswordInput.IsEnabled = !useKey;
        ServerPasswordModeInput.IsEnabled = !useKey;
        PrivateKeyButton.IsEnabled = useKey;
        PrivateKeyPassInput.IsEnabled = useKey;
        ClearPrivateKeyButton.IsEnabled = useKey;
    }

    private void UseSSHKeyChanged(object sender, RoutedEventArgs e)
    {
        UpdateAuthenticationState();
    }

    private void SelectPrivateKeyClicked(object sender, RoutedEventArgs e)
    {
        if (_connection == null)
        {
            return;
        }

        try
        {
            var oenFileDialog = new System.Windows.Forms.OpenFileDialog();
            oenFileDialog.DefaultExt = "*.*";
            oenFileDialog.ShowDialog();
            if (String.IsNullOrEmpty(oenFileDialog.FileName))
            {
                return;
            }

            // The extension is dropped, so "id_rsa.pem" is stored as "id_rsa" and shown as
            // "id__rsa" because WPF treats one underscore as an access key.
            string fileName = Path.GetFileNameWithoutExtension(oenFileDialog.FileName);
            PrivateKeyButton.Content = fileName.Replace("_", "__");
            _connection.PrivateKeyName = fileName;
            _connection.PrivateKeyData = File.ReadAllText(oenFileDialog.FileName);
            // Contents starting with "PuTTY" trigger a conversion guide, but the file is still
            // stored on the connection.
            if (_connection.PrivateKeyData.StartsWith("PuTTY", StringComparison.Ordinal))
            {
                AppDelegate.ShowGuideConvertSSH();
            }
        }
        catch (Exception ex)
        {
            // Read errors are logged and shown rather than thrown out of the click handler.
            AppDelegate.Logger("Select private key error: " + ex.Message);
            Alert.ShowInMain(ex.Message, Localizer.Localized("Error"));
        }
    }

    private void ClearPrivateKeyClicked(object sender, RoutedEventArgs e)
    {
        // The button label and passphrase box are reset even when no connection is set; the
        // connection fields are cleared only when one exists.
        PrivateKeyButton.SetResourceReference(ContentControl.ContentProperty, "SSH_private_key");
        PrivateKeyPassInput.Clear();
        if (_connection == null)
        {
            return;
        }

        _connection.PrivateKeyName = "";
        _connection.PrivateKeyData = "";
        _connection.PrivateKeyPass = "";
    }
}
