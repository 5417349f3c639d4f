/*
 * Edits and saves an Athena connection in a WPF window. The constructor copies the connection into
 * the form: the region goes to the host field, the workgroup to DatabaseWarehouse, the output
 * location to DatabasePath, and the catalog to a catalog= entry in OtherOptions. BuildConnection
 * reverses that mapping, and testing, connecting and saving all call it after Validation. The
 * authentication choice controls which credential fields are enabled through UpdateCredentialRows,
 * and isLoading stops the change handler from clearing values during construction. A test runs the
 * driver's Init on a worker thread and reports back through DatabaseConnectHandler on the UI
 * thread.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Workspace;

namespace MelsaVel.Source.Windows.Form;

/// <summary>
/// Connection window for Amazon Athena.
/// </summary>
/// <remarks>
/// Athena has no host or database port; AWS credentials (access keys or a named profile),
/// a region, a workgroup, a query result location and a data catalog take their places.
/// With a profile, the profile name is stored as the user and no password is kept.
/// The catalog is stored as a <c>catalog=...</c> entry in the connection's other options.
/// </remarks>
public partial class FormAthena : FormConnection
{
    /// <summary>
    /// Stored in Authenticator to mark profile authentication; any other value loads as access-key
    /// mode.
    /// </summary>
    private const string ProfileAuthenticator = "AWS_PROFILE";
    /// <summary>
    /// Prefix of the OtherOptions entry that holds the catalog; it is matched ordinally, so case
    /// matters.
    /// </summary>
    private const string CatalogOption = "catalog=";

    // Password-mode indexes: 2 = No Password, 0 = Store in Keychain.
    private const int NoPasswordMode = 2;
    private const int StoreInKeychainMode = 0;

    public new Connection conn { get; set; }

    // True while the window is being set up: the authentication combo box fires
    // SelectionChanged for its default item before the connection's values are applied,
    // and clearing fields would not be wanted then.
    private bool isLoading = true;

    /// <summary>
    /// Index 1 of the authentication combo box is the profile option and index 0 is access keys.
    /// </summary>
    private bool UsesProfile => AuthenticationCbb.SelectedIndex == 1;

    public FormAthena(Connection connection)
    {
        conn = connection;
        conn.DriverName = "Athena";
        InitializeComponent();
        ConnectionName.Text = connection.Name;
        DatabaseHost.Text = connection.DatabaseHost;
        // Set before the user and password are filled; the SelectionChanged this raises is ignored
        // because isLoading is still true.
        AuthenticationCbb.SelectedIndex =
            connection.Authenticator == ProfileAuthenticator ? 1 : 0;
        DatabaseUser.Text = connection.DatabaseUser;
        DatabasePassword.Password = connection.DatabasePassword;
        // Fall back to "Store in Keychain" for unknown modes.
        DbPasswordModeCbb.SelectedIndex =
            connection.DatabasePasswordMode is >= 0 and <= NoPasswordMode
                ? connection.DatabasePasswordMode
                : StoreInKeychainMode;
        WorkgroupField.Text = connection.DatabaseWarehouse;
        OutputField.Text = connection.DatabasePath;
        // Takes the first entry starting with catalog= and strips the prefix, so "catalog=sales"
        // becomes "sales". With no such entry the field is empty, and null entries become "" so
        // they never match.
        CatalogField.Text = connection.OtherOptions
            .Select(option => option?.ToString() ?? "")
            .FirstOrDefault(option => option.StartsWith(CatalogOption, StringComparison.Ordinal))
            ?.Substring(CatalogOption.Length) ?? "";
        DatabaseName.Text = connection.Database;
        StartupCommands = connection.StartupCommands;
        // In profile mode this blanks the loaded password and forces No Password.
        UpdateCredentialRows();
        // From here on, a user change of authentication clears the user field.
        isLoading = false;
        SetupConnectionTag(ConnectionTag, conn);
    }

    private void AuthenticationChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns early when DatabaseUser is not yet created and during the constructor's own
        // assignment.
        if (DatabaseUser == null || isLoading)
        {
            return;
        }

        // The user field holds an access key in one mode and a profile name in the other, so the
        // old value is dropped.
        DatabaseUser.Text = "";
        if (!UsesProfile)
        {
            // Leaving profile mode moves the password mode off the forced No Password back to
            // Store in Keychain.
            DbPasswordModeCbb.SelectedIndex = StoreInKeychainMode;
        }

        UpdateCredentialRows();
    }

    private void UpdateCredentialRows()
    {
        var profile = UsesProfile;
        UserLabel.Content = profile ? "Profile" : "Access Key";
        TextBoxHooks.SetPlaceholder(DatabaseUser, profile ? "default" : "AKIA...");
        DatabasePassword.IsEnabled = !profile;
        DbPasswordModeCbb.IsEnabled = !profile;
        if (profile)
        {
            DatabasePassword.Password = "";
            DbPasswordModeCbb.SelectedIndex = NoPasswordMode;
        }
    }

    private void TestConnection(object sender, RoutedEventArgs e)
    {
        Validation();
        TestAsync();
    }

    private async void TestAsync()
    {
        TestButton.IsEnabled = false;
        // Writes the form's current values into conn itself, so the test uses unsaved edits.
        BuildConnection();

        var database = TestService(conn);
        // TestButton is re-enabled only when this handler runs.
        database.DatabaseConnect += DatabaseConnectHandler;

        // Init runs off the UI thread, and a successful test connection is shut down at once.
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
        // The event can arrive from the worker thread, so UI updates go through the Dispatcher.
        Dispatcher.Invoke(() =>
        {
            TestButton.IsEnabled = true;
            if (!ok)
            {
                // On failure only the button is restored and no message is shown here.
                return;
            }

            Alert.ShowInMain("connection is ok", "melsavel");
        });
    }

    private void ConnectAndClose(object sender, RoutedEventArgs e)
    {
        Validation();
        BuildConnection();
        conn.Save();
        ConnectionService.FlushConnectionCredentialAsync(conn);
        // The workspace is opened and given the connection before this form closes.
        var window = new WorkspaceWindow();
        window.Show();
        window.AddConnection(conn);
        Close();
        FireConnectionReload();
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
        conn.DriverName = "Athena";
        conn.Name = ConnectionName.Text;
        ApplyConnectionTag(conn);

        // The region; an empty field falls back to us-east-1.
        var region = DatabaseHost.Text.Trim();
        // For example, "  eu-west-1 " is stored as "eu-west-1", and a blank field is stored as
        // us-east-1.
        conn.DatabaseHost = string.IsNullOrEmpty(region) ? "us-east-1" : region;

        conn.Authenticator = UsesProfile ? ProfileAuthenticator : "";
        conn.DatabaseUser = DatabaseUser.Text.Trim();
        if (UsesProfile)
        {
            // Profiles keep their secret outside the app; no password is stored.
            conn.DatabasePassword = "";
            conn.DatabasePasswordMode = NoPasswordMode;
        }
        else
        {
            conn.DatabasePassword = DatabasePassword.Password;
            // The mode is parsed from the selected item's Tag; a missing or non-numeric tag gives
            // 0, Store in Keychain.
            conn.DatabasePasswordMode =
                (DbPasswordModeCbb.SelectedItem as ComboBoxItem)?.Tag is string modeTag
                && int.TryParse(modeTag, out var mode)
                    ? mode
                    : 0;
        }

        conn.DatabaseWarehouse = WorkgroupField.Text.Trim();
        conn.DatabasePath = OutputField.Text.Trim();
        // Drops every existing catalog= entry and adds one back only if the field is non-empty.
        // Clearing the field removes the catalog, and repeated saves never duplicate it.
        var otherOptions = conn.OtherOptions
            .Where(option => !(option?.ToString() ?? "").StartsWith(CatalogOption, StringComparison.Ordinal))
            .ToList();
        var catalog = CatalogField.Text.Trim();
        if (catalog.Length > 0)
        {
            otherOptions.Add(CatalogOption + catalog);
        }

        conn.OtherOptions = otherOptions;
        conn.Database = DatabaseName.Text.Trim();
        conn.StartupCommands = StartupCommands;
    }

    private void DragWindow(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left && e.LeftButton == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    /// <summary>
    /// Returns false, so no same-host warning is raised; the host field holds a region here.
    /// </summary>
    internal override bool ShouldWarningOnSameHosts() => false;

    internal override void ValidationCallback()
    {
        // When the base validation calls this, the region gets the same default that
        // BuildConnection uses.
        DatabaseHost.Text = "us-east-1";
    }

    private void StartupCommandClicked(object sender, RoutedEventArgs e)
    {
        Point windowActualPoint;
        double startupCommandFormOffsetX = 0;
        if (sender is Button startupCommandButton)
        {
            var transform =
                startupCommandButton.TransformToAncestor(this).Transform(new Point(0, 0));

            var middleButtonPoint = new Point(
                transform.X + startupCommandButton.ActualWidth / 2,
                transform.Y + startupCommandButton.ActualHeight / 2);

            // Adds the window's Left and Top to turn the button centre into screen coordinates.
            windowActualPoint = new Point(middleButtonPoint.X + Left, middleButtonPoint.Y + Top);
            // Half the button width plus 5 places the form beside the button; a 40-wide button
            // gives an offset of 25.
            startupCommandFormOffsetX = startupCommandButton.ActualWidth / 2 + 5;
        }
        else
        {
            // Other senders place the form at the mouse position, converted through ScreenUtils.
            windowActualPoint =
                ScreenUtils.GetActualFromPointInScreen(this.PointToScreen(Mouse.GetPosition(this)));
        }

        ShowStartupWindow(windowActualPoint, startupCommandFormOffsetX);
    }
}
