/*
 * An attached bool property that, once set true on a WPF window other than WebViewWindow, hooks
 * into that window's native message loop after it loads and removes the hook when it unloads. The
 * hook answers hit-test messages whose lParam overflows 32 bits and dispatches WM_COPYDATA
 * strings. Those strings can be a license refresh, a connection status-color update, a forwarded
 * or direct integration URL, or otherwise a path to open. The first activation also triggers one
 * theme check. Each event handler detaches itself after it first runs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using MelsaVel.Source.Service.ConnectionSources;
using MelsaVel.Source.Windows;
using MelsaVel.Source.MCP;
using MelsaVel.Source.Windows.Workspace;

namespace MelsaVel.Source.Service;

public static class HookWindow
{
    /// <summary>
    /// Defaults to false, and its change callback does all the wiring, so setting this property to
    /// true is the only entry point.
    /// </summary>
    public static readonly DependencyProperty HookWindowEnabledProperty =
        DependencyProperty.RegisterAttached("HookWindowEnabled", typeof(bool), typeof(HookWindow),
            new UIPropertyMetadata(false, OnHookWindowEnableChanged));

    /// <summary>
    /// Holds the hash codes of windows already wired up; Add returns false on a repeat, so handlers
    /// are never attached twice for the same hash code.
    /// </summary>
    private static readonly HashSet<int> Controls = new();

    public static bool GetHookWindowEnabled(DependencyObject obj)
    {
        return (bool)obj.GetValue(HookWindowEnabledProperty);
    }

    public static void SetHookWindowEnabled(DependencyObject obj, bool value)
    {
        obj.SetValue(HookWindowEnabledProperty, value);
    }

    private static void OnHookWindowEnableChanged(DependencyObject d, DependencyPropertyChangedEventArgs args)
    {
        if (d is Window window and not WebViewWindow && GetHookWindowEnabled(d) &&
            Controls.Add(window.GetHashCode()))
        {
            window.Loaded += WindowLoaded;
            window.Unloaded += WindowUnLoaded;
            window.Activated += WindowActivated;
        }
    }

    private static void WindowLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Window window) return;
        window.Loaded -= WindowLoaded;
        // The HwndSource is looked up on Loaded, when the window has a native handle, so the hook
        // is attached only once that source exists.
        if (PresentationSource.FromDependencyObject(window) is HwndSource source) source.AddHook(WindowProc);
    }

    private static void WindowUnLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Window window) return;
        window.Unloaded -= WindowUnLoaded;
        // Resets the property to false; the change callback then does nothing because
        // GetHookWindowEnabled no longer returns true.
        window.ClearValue(HookWindowEnabledProperty);
        if (PresentationSource.FromDependencyObject(window) is HwndSource source) source.RemoveHook(WindowProc);
    }

    private static void WindowActivated(object sender, System.EventArgs e)
    {
        if (sender is not Window window) return;
        window.Activated -= WindowActivated;
        // Runs only on the first activation, because the handler has already removed itself.
        TPTheme.CheckTheme();
    }

    private static nint WindowProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // For hit-test messages, an lParam that does not fit in 32 bits makes ToInt32 throw; the
        // message is then marked handled and answered with zero.
        if (msg == AppUtils.WM_NCHITTEST)
            try
            {
                lParam.ToInt32(); // ignored value, just to fix if it's not stackoverflow
            }
            catch (System.OverflowException)
            {
                handled = true;
                return nint.Zero;
            }

        if (msg == AppUtils.WM_COPYDATA)
        {
            var message = AppUtils.GetCopyDataMessage(lParam);

            if (message == "melsavel_license_updated")
            {
                AppDelegate.License.Check();
            }
            else if (message.StartsWith("melsavel_status_color_updated|"))
            {
                // Format: melsavel_status_color_updated|<connectionUuid>|<emoji>|<colorIndex>|<folderUuid?>
                //   - colorIndex: -999 = not sent, -1 = no color, 0-4 = color index
                //   - folderUuid: "local" sentinel or empty
                var parts = message.Split('|');
                // parts[0] is the prefix, so 3 to 5 parts means uuid and emoji plus an optional
                // color index and folder; e.g. "melsavel_status_color_updated|abc|x|2" gives 4
                // parts and, with no stored value, colorIdx 2.
                if (parts.Length >= 3 && parts.Length <= 5)
                {
                    var connectionUuid = parts[1];
                    var emoji = parts[2];
                    var colorIdx = -999;
                    string? folderUuid = parts.Length == 5 && !string.IsNullOrEmpty(parts[4]) ? parts[4] : null;

                    string? dbEmoji = null;
                    var dbIdx = 0;
                    // A stored value is looked up only when there is no folder or the folder is
                    // "local", keyed by the bare uuid or a folder-qualified key; any other folder
                    // skips the lookup.
                    var hasValue = (folderUuid == null || folderUuid == "local") &&
                        (folderUuid == null
                            ? ConnectionService.TryGetStoredStatusColor(connectionUuid, out dbEmoji, out dbIdx)
                            : ConnectionService.TryGetStoredStatusColor(new ConnectionItemKey(folderUuid, connectionUuid), out dbEmoji, out dbIdx));
                    // A stored emoji and index take precedence over whatever the message carried.
                    if (hasValue)
                    {
                        emoji = dbEmoji;
                        colorIdx = dbIdx;
                    }
                    else if (parts.Length >= 4 && int.TryParse(parts[3], out var parsed) && (parsed == -999 || parsed == -1 || (parsed >= 0 && parsed < 5)))
                        colorIdx = parsed;

                    // colorIdx stays -999 unless a stored value or a parsed index of -999, -1 or 0
                    // to 4 replaced it.
                    PreferencesWindow.NotifyStatusColorChanged(connectionUuid, emoji, colorIdx, folderUuid, true);
                }
            }
            else if (!handled && MCPAppIntegration.ParseForwardedIntegrationUrl(message) is { } forwardedUrl)
            {
                // Forwarded URLs are tested before plain integration URLs and are handled with
                // forwarding disabled; BeginInvoke queues the work on the dispatcher so the window
                // procedure returns at once.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(
                    new System.Action(() => MCPAppIntegration.HandleIntegrationUrl(forwardedUrl, allowForwarding: false)));
                handled = true;
            }
            else if (!handled && MCPAppIntegration.ParseIntegrationUrl(message) is not null)
            {
                var integrationUrl = message;
                System.Windows.Application.Current.Dispatcher.BeginInvoke(
                    new System.Action(() => MCPAppIntegration.HandleIntegrationUrl(integrationUrl)));
                handled = true;
            }
            else if (!handled)
            {
                // Any other text is treated as a path and opened against the first open window;
                // the message is marked handled even when no window exists.
                List<Window> windows = new();
                foreach (var obj in System.Windows.Application.Current.Windows)
                    if (obj is Window w)
                        windows.Add(w);

                var firstWindow = windows.FirstOrDefault();
                if (firstWindow is not null)
                {
                    SystemService.HandleOpenPath(message, firstWindow);
                }

                handled = true;
            }
        }

        return nint.Zero;
    }
}
