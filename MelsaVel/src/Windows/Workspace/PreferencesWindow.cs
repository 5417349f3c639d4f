/*
 * Runs the vendor and MCP parts of the preferences window. Vendor rows can be deleted from a
 * context menu. On the MCP tab, checkbox and port edits are saved to MCPSettingsStore and then
 * start, restart or stop the shared MCPServerManager. Server status, connected clients, a copyable
 * setup snippet and the access-token table are refreshed from the manager and the token store.
 * LoadMCPTab must run first: it wires every control and outside event that later handlers rely on.
 * UnloadMCPTab commits a pending port edit, sets IsMcpTabClosed and detaches the outside events,
 * and queued callbacks then stop touching the tab.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MelsaVel.Source.MCP;
using MelsaVel.Source.Service;
using MelsaVel.Source.Service.AIChat;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using ComboBox = System.Windows.Controls.ComboBox;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Panel = System.Windows.Controls.Panel;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace MelsaVel.Source.Windows.Workspace;
using MelsaVel = global::MelsaVel.Source.MCP.MelsaVel;

public partial class PreferencesWindow : Window, INotifyPropertyChanged, IComponentConnector, IStyleConnector
{
    /// <summary>
    /// Removes an extra vendor, clears its saved API key, reloads the table and detail pane, then
    /// notifies listeners of the deleted id.
    /// </summary>
    private void DeleteExtraVendor(VendorRow row)
    {
        // The row to select afterwards is picked before removal, while the index is still valid:
        // the next row, otherwise the previous one, otherwise nothing. With rows [A, B, C],
        // deleting C (index 2) finds no index 3, so B is selected.
        var idx = VendorRows.IndexOf(row);
        VendorRow? next = (idx + 1 < VendorRows.Count) ? VendorRows[idx + 1] : (idx > 0 ? VendorRows[idx - 1] : null);
        AIVendorManager.Instance.RemoveExtraVendor(row.Vendor.Id);
        ConnectionService.SaveApiKey(row.Vendor, null);
        LoadVendorsTable(next?.Vendor.Id);
        ReloadVendorDetail();
        NotifyVendorDeleted(row.Vendor.Id);
    }

    /// <summary>
    /// The sender may be the TreeViewItem itself or a control that contains one, so a control is
    /// searched downward for the first TreeViewItem.
    /// </summary>
    private void OnVendorContextMenu(object sender, MouseButtonEventArgs e)
    {
        TreeViewItem? tvItem = null;
        if (sender is TreeViewItem direct) tvItem = direct;
        else if (sender is System.Windows.Controls.Control ctrl)
        {
            var found = global::MelsaVel.Source.Utils.ViewUtils.VisualDownwardSearch<TreeViewItem>(ctrl);
            if (found != null) tvItem = found;
        }
        // Only rows flagged as extra vendors get a menu. Built-in vendors, or clicks that resolve
        // to no VendorRow, show nothing.
        if (tvItem?.DataContext is not VendorRow row || !row.IsExtraVendor) return;

        var menu = new ContextMenu();
        var deleteItem = new MenuItem { Header = Localizer.Localized("Delete") };
        deleteItem.Click += (_, _) => DeleteExtraVendor(row);
        menu.Items.Add(deleteItem);
        // The menu is opened directly rather than assigned to ContextMenu, so it is rebuilt for
        // the clicked row on every right click.
        menu.IsOpen = true;
    }

    /// <summary>
    /// Wires every MCP control handler once, then subscribes to server-status and token-store
    /// changes and starts the first asynchronous refresh.
    /// </summary>
    private void LoadMCPTab()
    {
        McpEnableServerCb.Checked += McpSettingsChanged;
        McpEnableServerCb.Unchecked += McpSettingsChanged;
        McpRemoteAccessCb.Checked += McpSettingsChanged;
        McpRemoteAccessCb.Unchecked += McpSettingsChanged;
        McpQueryApprovalCb.Checked += McpSettingsChanged;
        McpQueryApprovalCb.Unchecked += McpSettingsChanged;
        McpAutoGenerateTokenCb.Checked += McpSettingsChanged;
        McpAutoGenerateTokenCb.Unchecked += McpSettingsChanged;
        McpPortTb.KeyDown += McpPortTbKeyDown;
        McpPortTb.LostKeyboardFocus += McpPortTbLostKeyboardFocus;
        McpClientSetupManualRb.Checked += McpClientSelectionChanged;
        McpClientSetupHttpRb.Checked += McpClientSelectionChanged;
        McpCopySnippetBtn.Click += McpCopySnippetClick;
        McpExportCertificateBtn.Click += McpExportCertificateClick;
        McpAddTokenBtn.Click += McpAddTokenClick;
        McpRevokeTokenBtn.Click += McpRevokeTokenClick;
        McpDeleteTokenBtn.Click += McpDeleteTokenClick;
        McpActivityBtn.Click += McpOpenActivityClick;
        McpTokenGrid.SelectionChanged += McpTokenGridSelectionChanged;
        McpTokenGrid.MouseDoubleClick += McpTokenGridMouseDoubleClick;
        McpTokenGrid.PreviewMouseWheel += McpTokenGridPreviewMouseWheel;
        McpAgentsView.ManualSetupClick += McpManualSetupClick;
        SettingTabView.SelectionChanged += McpSettingTabSelectionChanged;
        UpdateMcpTokenActionButtons();

        // Subscribing to the shared manager is guarded, so a failure only reports a notice and the
        // rest of the tab still loads.
        try
        {
            MCPServerManager.Shared.StatusDidChange += McpServerStatusDidChange;
        }
        catch (Exception ex)
        {
            MelsaVel.Notice("Could not observe the MCP server status: " + ex.Message);
        }
        MCPTokenStore.DidChange += McpTokenStoreDidChange;

        SetupMCPTab();
    }

    /// <summary>
    /// Fire-and-forget: RefreshAllMCPAsync catches and reports its own errors, so the discarded
    /// task never carries an unobserved exception.
    /// </summary>
    public void SetupMCPTab()
    {
        _ = RefreshAllMCPAsync();
    }

    /// <summary>
    /// Can be called from any thread. Off the UI thread it posts itself back through the dispatcher
    /// and returns, and during dispatcher shutdown it does nothing.
    /// </summary>
    public static void NotifyMCPSettingsChanged()
    {
        if (Application.Current is not { } app) return;
        var dispatcher = app.Dispatcher;
        if (dispatcher == null || dispatcher.HasShutdownStarted) return;

        if (!dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(new Action(NotifyMCPSettingsChanged));
            return;
        }

        // The window list is copied with ToList before iterating. Only preferences windows whose
        // MCP tab is still open are refreshed.
        foreach (var window in app.Windows.OfType<Window>().ToList())
            if (window is PreferencesWindow { IsMcpTabClosed: false } preferences)
                preferences.SetupMCPTab();
    }

    /// <summary>
    /// Order matters: the stored settings are applied to the controls first, so the status, token
    /// and snippet refreshes that follow read the current checkbox and port values.
    /// </summary>
    private async Task RefreshAllMCPAsync()
    {
        try
        {
            ApplyMcpSettings(MCPSettingsStore.Current);
            RefreshMcpStatus();
            await RefreshMcpTokensAsync();
            UpdateMcpSetupSnippet();
            McpAgentsView.Refresh();
        }
        catch (Exception ex)
        {
            MelsaVel.Notice("Failed to refresh the MCP settings page: " + ex.Message);
        }
    }

    /// <summary>
    /// Runs on window activation, and only while the MCP tab is open and selected, so hidden or
    /// closed tabs do no work.
    /// </summary>
    private void RefreshMCPTabOnActivated()
    {
        if (IsMcpTabClosed || !IsMcpTabSelected()) return;
        try
        {
            RefreshMcpStatus();
        }
        catch (Exception ex)
        {
            MelsaVel.Notice("Failed to refresh the MCP server status: " + ex.Message);
        }
        _ = RefreshMcpTokensAsync();
    }

    /// <summary>
    /// The pending port edit is committed before IsMcpTabClosed is set, because
    /// CommitPendingMcpPortEdit returns early once the tab is marked closed.
    /// </summary>
    private void UnloadMCPTab()
    {
        try
        {
            CommitPendingMcpPortEdit();
        }
        catch (Exception ex)
        {
            MelsaVel.Notice("Failed to commit the MCP port: " + ex.Message);
        }
        // Setting the flag first makes status and token callbacks already queued on the dispatcher
        // return without touching the tab.
        IsMcpTabClosed = true;
        McpManualSetupPopup.IsOpen = false;
        McpAgentsView.ManualSetupClick -= McpManualSetupClick;
        SettingTabView.SelectionChanged -= McpSettingTabSelectionChanged;
        MCPTokenStore.DidChange -= McpTokenStoreDidChange;
        try
        {
            MCPServerManager.Shared.StatusDidChange -= McpServerStatusDidChange;
        }
        catch (Exception ex)
        {
            MelsaVel.Notice("Could not stop observing the MCP server status: " + ex.Message);
        }
    }

    /// <summary>
    /// Re-renders status and token text, which hold localized strings, after a language change. It
    /// skips a closed tab.
    /// </summary>
    private void RefreshMCPLocalizedRuntimeText()
    {
        if (IsMcpTabClosed) return;
        try
        {
            RefreshMcpStatus();
        }
        catch (Exception ex)
        {
            MelsaVel.Notice("Failed to refresh the MCP server status: " + ex.Message);
        }
        _ = RefreshMcpTokensAsync();
    }

    private bool IsMcpTabSelected()
    {
        return SettingTabView.SelectedItem == McpTabItem;
    }

    /// <summary>
    /// SelectionChanged bubbles up from nested selectors such as the token grid. Checking e.Source
    /// keeps those inner changes from triggering a refresh.
    /// </summary>
    private void McpSettingTabSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.Source != SettingTabView || IsMcpTabClosed || !IsMcpTabSelected()) return;
        try
        {
            McpAgentsView.Refresh();
        }
        catch (Exception ex)
        {
            MelsaVel.Notice("Failed to refresh the coding agents: " + ex.Message);
        }
        _ = RefreshMcpTokensAsync();
    }

    /// <summary>
    /// Status events may arrive on any thread, so the work is marshalled to this window's
    /// dispatcher and rechecks IsMcpTabClosed when it actually runs.
    /// </summary>
    private void McpServerStatusDidChange(object? sender, EventArgs e)
    {
        RunOnMcpUIThread(() =>
        {
            if (IsMcpTabClosed) return;
            try
            {
                RefreshMcpStatus();
            }
            catch (Exception ex)
            {
                MelsaVel.Notice("Failed to refresh the MCP server status: " + ex.Message);
            }
        });
    }

    private void McpTokenStoreDidChange(object? sender, EventArgs e)
    {
        RunOnMcpUIThread(() =>
        {
            if (IsMcpTabClosed) return;
            _ = RefreshMcpTokensAsync();
        });
    }

    /// <summary>
    /// Always posts asynchronously with BeginInvoke, even when already on the UI thread. Nothing is
    /// posted once the dispatcher is shutting down.
    /// </summary>
    private void RunOnMcpUIThread(Action action)
    {
        var dispatcher = Dispatcher;
        if (dispatcher == null || dispatcher.HasShutdownStarted) return;
        dispatcher.BeginInvoke(action);
    }

    /// <summary>
    /// IsApplyingMcpSettings is raised while the controls are set, so the Checked and Unchecked
    /// handlers fired by these assignments do not save the settings again. The finally block clears
    /// it even if an assignment throws.
    /// </summary>
    private void ApplyMcpSettings(MCPSettings settings)
    {
        IsApplyingMcpSettings = true;
        try
        {
            McpEnableServerCb.IsChecked = settings.Enabled;
            McpPortTb.Text = settings.Port.ToString(CultureInfo.InvariantCulture);
            McpRemoteAccessCb.IsChecked = settings.AllowRemoteConnections;
            McpQueryApprovalCb.IsChecked = settings.EnableQueryApproval;
            McpAutoGenerateTokenCb.IsChecked = settings.AutoGenerateMelsaVelMCPAccessToken;
            // Certificate export only matters for remote access, and only remote access uses
            // https, so the button follows that setting.
            McpExportCertificateBtn.IsEnabled = settings.AllowRemoteConnections;
            McpAgentsView.CanAdd = settings.AutoGenerateMelsaVelMCPAccessToken;
            McpAgentsView.ServerEnabled = settings.Enabled;
        }
        finally
        {
            IsApplyingMcpSettings = false;
        }
    }

    private void McpSettingsChanged(object sender, RoutedEventArgs e)
    {
        if (IsApplyingMcpSettings) return;
        SaveMcpSettingsSafely();
    }

    /// <summary>
    /// Return commits the port and is marked handled, so it does not reach the window's default
    /// button.
    /// </summary>
    private void McpPortTbKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Return) return;
        e.Handled = true;
        CommitMcpPortField(fromReturnKey: true);
    }

    /// <summary>
    /// Focus moving to another application or a closed window does not commit. Only focus moving
    /// within this active window does.
    /// </summary>
    private void McpPortTbLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (!IsMcpPortFocusMovingWithinWindow(e.NewFocus)) return;
        CommitMcpPortField(fromReturnKey: false);
    }

    private bool IsMcpPortFocusMovingWithinWindow(IInputElement? newFocus)
    {
        if (newFocus == null || !IsActive) return false;
        if (newFocus is not DependencyObject dep) return false;
        return Window.GetWindow(dep) == this;
    }

    /// <summary>
    /// Saves only when the text differs from the stored port and passes validation. Invalid text is
    /// left in place without any sound or revert.
    /// </summary>
    private void CommitPendingMcpPortEdit()
    {
        if (IsApplyingMcpSettings || IsMcpTabClosed) return;

        var currentText = McpPortTb.Text ?? "";
        if (currentText == MCPSettingsStore.Current.Port.ToString(CultureInfo.InvariantCulture)) return;
        if (!IsAcceptableMcpPortText(currentText)) return;

        SaveMcpSettingsSafely();
    }

    /// <summary>
    /// Invalid text is reverted to the stored port with the caret placed at the end. The error
    /// sound plays only when the user pressed Return, not on focus loss.
    /// </summary>
    private void CommitMcpPortField(bool fromReturnKey)
    {
        if (IsApplyingMcpSettings || IsMcpTabClosed) return;

        if (!IsAcceptableMcpPortText(McpPortTb.Text))
        {
            if (fromReturnKey)
                SystemService.PlayErrorSound();

            McpPortTb.Text = MCPSettingsStore.Current.Port.ToString(CultureInfo.InvariantCulture);
            McpPortTb.CaretIndex = McpPortTb.Text.Length;
            return;
        }

        SaveMcpSettingsSafely();
    }

    /// <summary>
    /// Empty or whitespace text is accepted, and the save path then turns it into the default port.
    /// Otherwise the text must be an integer from 32000 to 61000 inclusive, so "31999" and "61001"
    /// fail and "51003" passes.
    /// </summary>
    private static bool IsAcceptableMcpPortText(string? text)
    {
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0) return true;
        return long.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out long value) && value >= 32000 && value <= 61000;
    }

    /// <summary>
    /// Returns 0 when the text does not parse. The caller treats that 0 as "use the default".
    /// </summary>
    private long McpPortFieldIntegerValue()
    {
        if (!long.TryParse((McpPortTb.Text ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long value)) return 0;
        return value;
    }

    /// <summary>
    /// Wraps the save so a failure in the store or the server manager becomes a notice instead of
    /// an exception escaping a UI event handler.
    /// </summary>
    private void SaveMcpSettingsSafely()
    {
        try
        {
            SaveMcpSettingsAndApplyLifecycle();
        }
        catch (Exception ex)
        {
            MelsaVel.Notice("Failed to apply MCP settings: " + ex.Message);
        }
    }

    /// <summary>
    /// The old settings are captured before overwriting the store, so the old and new values can be
    /// compared to decide the server action.
    /// </summary>
    private void SaveMcpSettingsAndApplyLifecycle()
    {
        var manager = MCPServerManager.Shared;
        var old = MCPSettingsStore.Current;

        long typedPort = McpPortFieldIntegerValue();
        // Non-positive or unparsed input becomes 51003, and the result is then clamped to
        // 32000..61000. Empty text gives 0, which becomes 51003. A direct call with 70000 would
        // clamp to 61000.
        int normalizedPort = (int)Math.Min(Math.Max(typedPort > 0 ? typedPort : 51003L,
                                                    32000L),
                                           61000L);

        var next = new MCPSettings(
            enabled: McpEnableServerCb.IsChecked == true,
            portMode: MCPServerPortMode.Fixed,
            requestedPort: normalizedPort,
            allowRemoteConnections: McpRemoteAccessCb.IsChecked == true,
            enableQueryApproval: McpQueryApprovalCb.IsChecked == true,
            autoGenerateMelsaVelMCPAccessToken: McpAutoGenerateTokenCb.IsChecked == true);

        MCPSettingsStore.Current = next;
        ApplyMcpSettings(next);
        UpdateMcpSetupSnippet();

        // Query approval is left out, so toggling it alone saves the setting without restarting
        // the server.
        bool serverInputsChanged = old.Enabled != next.Enabled
                                   || old.Port != next.Port
                                   || old.AllowRemoteConnections != next.AllowRemoteConnections
                                   || old.AutoGenerateMelsaVelMCPAccessToken != next.AutoGenerateMelsaVelMCPAccessToken;

        // Enabled: start if it was off before, restart if a server input changed, or start again
        // if it should be running but is not. Disabled: stop if it was enabled or is still
        // running.
        if (next.Enabled)
        {
            if (!old.Enabled)
                manager.ScheduleStart(next.RequestedPort);
            else if (serverInputsChanged)
                manager.ScheduleRestart(next.RequestedPort);
            else if (!manager.IsRunning)
                manager.ScheduleStart(next.RequestedPort);
        }
        else
        {
            if (old.Enabled || manager.IsRunning)
                manager.ScheduleStop();
        }

        RefreshMcpStatus();
    }

    private void RefreshMcpStatus()
    {
        var manager = MCPServerManager.Shared;
        var state = manager.State;
        // Each state kind maps to a localized text and a theme brush key. A running server shows
        // the port it actually bound, and a failure shows its reason or an empty string.
        switch (state.Kind)
        {
            case MCPServerStateKind.Running:
                SetMcpStatus(McpFormat("MCP_Status_running_on_port", state.Port.ToString(CultureInfo.InvariantCulture)),
                             "LegacySuccessAccentBrush");
                break;
            case MCPServerStateKind.Starting:
                SetMcpStatus(Localizer.Localized("MCP_Status_starting"), "LegacyWarningAccentBrush");
                break;
            case MCPServerStateKind.Stopped:
                SetMcpStatus(Localizer.Localized("MCP_Status_stopped"), "LegacyErrorAccentBrush");
                break;
            case MCPServerStateKind.Failed:
                SetMcpStatus(McpFormat("MCP_Status_failed", state.Reason ?? ""), "LegacyErrorAccentBrush");
                break;
        }

        int count = manager.ConnectedClients.Count;
        // Exactly one client uses the singular string. Every other count, including 0, uses the
        // formatted plural.
        McpClientCountTb.Text = count == 1
            ? Localizer.Localized("MCP_One_client")
            : McpFormat("MCP_N_clients", count.ToString(CultureInfo.InvariantCulture));

        // The HTTP snippet shows the running port, so it is rebuilt whenever the status changes.
        if (McpClientSetupHttpRb.IsChecked == true)
            UpdateMcpSetupSnippet();
    }

    private void SetMcpStatus(string text, string brushKey)
    {
        McpStatusTb.Text = text;
        // A resource reference, unlike a fixed brush, follows later theme changes to the brush
        // key.
        McpStatusTb.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, brushKey);
    }

    private void McpClientSelectionChanged(object sender, RoutedEventArgs e)
    {
        UpdateMcpSetupSnippet();
    }

    private void McpManualSetupClick(object sender, RoutedEventArgs e)
    {
        UpdateMcpSetupSnippet();
        // The popup anchors to the element that raised the click, falling back to the event source
        // and then to the agents view.
        McpManualSetupPopup.PlacementTarget = (e.OriginalSource as UIElement) ?? (e.Source as UIElement) ?? McpAgentsView;
        McpManualSetupPopup.IsOpen = true;
    }

    private void McpCopySnippetClick(object sender, RoutedEventArgs e)
    {
        SystemService.TrySaveToClipboard(McpSetupSnippetTb.Text);
    }

    /// <summary>
    /// Assigns the text only when it changed, which avoids resetting the snippet box's caret and
    /// selection on every status refresh.
    /// </summary>
    private void UpdateMcpSetupSnippet()
    {
        string text = McpSetupSnippet();
        if (McpSetupSnippetTb.Text == text) return;
        McpSetupSnippetTb.Text = text;
    }

    /// <summary>
    /// The HTTP radio button selects the endpoint description. Otherwise the bridge executable path
    /// is returned, bare when tokens are generated automatically, or prefixed with a cmd "set" of
    /// the token variable holding a placeholder for the user to replace.
    /// </summary>
    private string McpSetupSnippet()
    {
        string executablePath = MCPServerManager.BridgeExecutablePath;
        MCPSettings settings = MCPSettingsStore.Current;

        if (McpClientSetupHttpRb.IsChecked == true)
            return McpHttpServerSetupSnippet(settings);

        if (settings.AutoGenerateMelsaVelMCPAccessToken)
            return executablePath;
        return "set \"MELSAVEL_MCP_ACCESS_TOKEN=YOUR_ACCESS_TOKEN\" && \"" + executablePath + "\"";
    }

    private string McpHttpServerSetupSnippet(MCPSettings settings)
    {
        string scheme = settings.AllowRemoteConnections ? "https" : "http";
        string host;
        if (!settings.AllowRemoteConnections)
            host = "127.0.0.1";
        else
        {
            string hostName = McpHostName().Trim();
            host = hostName.Length == 0 ? McpHostPlaceholder : hostName;
        }
        string port = McpHttpServerDisplayPort(settings);
        string text = "MCP HTTP Server\n"
                    + "Endpoint: " + scheme + "://" + host + ":" + port + "/mcp\n"
                    + "Transport: Streamable HTTP\n"
                    + "Authorization: Bearer <token>";
        // Extra network addresses are listed only for remote access, because local-only access
        // does not accept them.
        if (settings.AllowRemoteConnections)
        {
            var lan = McpLanEndpoints(port);
            if (lan.Count > 0)
                text += "\n\nAlso reachable at:\n" + string.Join("\n", lan);
        }
        return text;
    }

    /// <summary>
    /// Builds one https endpoint per non-loopback address in the host inventory. IPv6 addresses are
    /// bracketed as URLs require. On an error the addresses gathered so far are returned and a
    /// notice is reported.
    /// </summary>
    private static List<string> McpLanEndpoints(string port)
    {
        var result = new List<string>();
        try
        {
            var inventory = MCPHostInventory.Current();
            foreach (var bytes in inventory.IPv4)
            {
                var ip = new IPAddress(bytes);
                if (IPAddress.IsLoopback(ip)) continue;
                result.Add("https://" + ip + ":" + port + "/mcp");
            }
            foreach (var bytes in inventory.IPv6)
            {
                var ip = new IPAddress(bytes);
                if (IPAddress.IsLoopback(ip)) continue;
                result.Add("https://[" + ip + "]:" + port + "/mcp");
            }
        }
        catch (Exception ex)
        {
            MelsaVel.Notice("Could not list MCP network addresses: " + ex.Message);
        }
        return result;
    }

    /// <summary>
    /// Prefers the port the running server reports over the configured one, so the snippet matches
    /// what clients can reach right now.
    /// </summary>
    private static string McpHttpServerDisplayPort(MCPSettings settings)
    {
        var snapshot = MCPServerManager.Shared.State;
        return snapshot.Kind == MCPServerStateKind.Running
            ? snapshot.Port.ToString(CultureInfo.InvariantCulture)
            : settings.Port.ToString(CultureInfo.InvariantCulture);
    }

    private static string McpHostName()
    {
        try
        {
            return Dns.GetHostName() ?? "";
        }
        catch (Exception ex)
        {
            MelsaVel.Notice("Could not read the host name: " + ex.Message);
            return "";
        }
    }

    /// <summary>
    /// async void is needed for the event handler, so every exception is caught here rather than
    /// escaping to the dispatcher.
    /// </summary>
    private async void McpExportCertificateClick(object sender, RoutedEventArgs e)
    {
        try
        {
            await RunMcpCertificateExportAsync();
        }
        catch (Exception ex)
        {
            MelsaVel.Notice("Failed to export the MCP certificate: " + ex.Message);
        }
    }

    /// <summary>
    /// The PEM text is fetched before the save dialog opens, so a failed export shows an alert
    /// without ever asking for a file name. Cancelling the dialog or an empty name writes nothing.
    /// </summary>
    private async Task RunMcpCertificateExportAsync()
    {
        string pem;
        try
        {
            pem = await MCPServerManager.Shared.ExportCertificatePEMAsync();
        }
        catch (Exception ex)
        {
            PresentMcpCertificateExportError(ex.Message);
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = Localizer.Localized("MCP_Export_certificate_title"),
            FileName = "melsavel-mcp.pem",
            DefaultExt = ".pem",
            AddExtension = true,
            Filter = "PEM (*.pem)|*.pem",
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog(this) != true || string.IsNullOrEmpty(dialog.FileName)) return;

        string path = dialog.FileName;
        try
        {
            // The file is written on a thread-pool thread. Write errors are shown in the same
            // alert as export errors.
            await Task.Run(() => WriteMcpTextAtomically(path, pem));
        }
        catch (Exception ex)
        {
            PresentMcpCertificateExportError(ex.Message);
        }
    }

    private void PresentMcpCertificateExportError(string message)
    {
        Alert.Show(message,
                   Localizer.Localized("MCP_Could_not_export_certificate"),
                   options: new AlertOption(
                       this,
                       buttonType: MessageBoxButton.OK,
                       alertWidth: 500));
    }

    /// <summary>
    /// Writes UTF-8 without a BOM to a uniquely named temporary file beside the destination. The
    /// temporary file then replaces an existing destination or is moved into place, so the
    /// destination is never left half written by the text write.
    /// </summary>
    private static void WriteMcpTextAtomically(string path, string text)
    {
        string destination = Path.GetFullPath(path);
        string temp = Path.Combine(Path.GetDirectoryName(destination) ?? "",
                                   Path.GetFileName(destination) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            File.WriteAllText(temp, text, new UTF8Encoding(false));
            if (File.Exists(destination))
            {
                try
                {
                    File.Replace(temp, destination, null, ignoreMetadataErrors: true);
                }
                catch (Exception ex) when (ex is IOException || ex is PlatformNotSupportedException)
                {
                    // If File.Replace throws an IOException or PlatformNotSupportedException, the
                    // code falls back to a plain overwriting copy.
                    File.Copy(temp, destination, overwrite: true);
                }
            }
            else
            {
                File.Move(temp, destination);
            }
        }
        finally
        {
            // After a successful Replace or Move the temporary file is already gone. This cleanup
            // only removes a leftover one, and a cleanup failure is reported as a notice rather
            // than thrown.
            try
            {
                if (File.Exists(temp)) File.Delete(temp);
            }
            catch (Exception ex)
            {
                MelsaVel.Notice("Could not remove a temporary certificate file: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Uses the running server's token store when there is one. Otherwise a fresh store is created
    /// and loaded off the UI thread.
    /// </summary>
    private static async Task<MCPTokenStore> McpTokenStoreForSettingsAsync()
    {
        var live = MCPServerManager.Shared.TokenStore;
        if (live != null) return live;
        return await Task.Run(() =>
        {
            var store = new MCPTokenStore();
            store.Load();
            return store;
        });
    }

    private async Task RefreshMcpTokensAsync()
    {
        // Each call takes a new generation number. Results from an older call that finishes after
        // a newer one started are dropped, as are results arriving after the tab closed.
        int generation = ++McpTokenRefreshGeneration;
        try
        {
            var store = await McpTokenStoreForSettingsAsync();
            var tokens = await Task.Run(() => store.List());
            if (generation != McpTokenRefreshGeneration || IsMcpTabClosed) return;
            // Tokens whose name is exactly "melsavel_mcp_token" are left out of the table. The
            // rest are shown newest first by creation date.
            var rows = tokens
                .Where(token => token.Name != "melsavel_mcp_token")
                .Select(token => new McpTokenRow(token))
                .OrderByDescending(row => row.CreatedAtDate)
                .ToList();
            ApplyMcpTokenRows(rows);
        }
        catch (Exception ex)
        {
            MelsaVel.Notice("Failed to load MCP tokens for Preferences: " + ex.Message);
        }
    }

    /// <summary>
    /// The selection is restored by position, not by token. After a reorder the same index may
    /// point at a different row, and it is cleared if the list got shorter.
    /// </summary>
    private void ApplyMcpTokenRows(List<McpTokenRow> rows)
    {
        int selectedIndex = McpTokenGrid.SelectedIndex;
        McpTokenRows = rows;
        McpTokenGrid.ItemsSource = rows;
        if (selectedIndex >= 0 && selectedIndex < rows.Count)
            McpTokenGrid.SelectedIndex = selectedIndex;
        UpdateMcpTokenActionButtons();
    }

    private void McpTokenGridSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateMcpTokenActionButtons();
    }

    private void McpTokenGridPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // A tall table scrolls inside the grid. At its top or bottom edge, pass the wheel up to the Preferences page instead of stopping there.
        var scroll = global::MelsaVel.Source.Utils.ViewUtils.VisualDownwardSearch<ScrollViewer>(McpTokenGrid);
        // Scrolling up (positive Delta) stays in the grid while the offset is above 0. Scrolling
        // down stays while the offset is below ScrollableHeight. Without a ScrollViewer, the wheel
        // is always forwarded.
        if (scroll != null && (e.Delta > 0 ? scroll.VerticalOffset > 0 : scroll.VerticalOffset < scroll.ScrollableHeight))
            return;
        ForwardMouseWheelToPage(sender, e);
    }

    /// <summary>
    /// Delete needs any valid selection, while Revoke also needs the selected row to be revocable.
    /// The index is bounds-checked against McpTokenRows before use.
    /// </summary>
    private void UpdateMcpTokenActionButtons()
    {
        int index = McpTokenGrid.SelectedIndex;
        bool hasSelection = index >= 0 && index < McpTokenRows.Count;
        McpDeleteTokenBtn.IsEnabled = hasSelection;
        McpRevokeTokenBtn.IsEnabled = hasSelection && McpTokenRows[index].IsRevocable;
    }

    /// <summary>
    /// Returns null for no selection or an index outside the current rows.
    /// </summary>
    private McpTokenRow? SelectedMcpTokenRow()
    {
        int index = McpTokenGrid.SelectedIndex;
        if (index < 0 || index >= McpTokenRows.Count) return null;
        return McpTokenRows[index];
    }

    private void McpOpenActivityClick(object sender, RoutedEventArgs e)
    {
        MCP.MCPIntegrationsActivityWindow.Present();
    }

    /// <summary>
    /// Only opens the creation window. The table refreshes when the token store raises DidChange.
    /// </summary>
    private void McpAddTokenClick(object sender, RoutedEventArgs e)
    {
        MCP.MCPTokenSetupWindow.ShowCreate();
    }
}
