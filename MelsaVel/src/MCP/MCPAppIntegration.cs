using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows;
using MelsaVel.Source.Windows.MCP;
using MelsaVel.Source.Windows.Workspace;

namespace MelsaVel.Source.MCP
{
    /// <summary>
    /// Owns the app-level entry points around the MCP server: launch start, integration URLs
    /// (<c>start-mcp</c> / <c>pair</c>), forwarding of those URLs to the process that hosts the
    /// server, and the settings and activity windows.
    /// </summary>
    public static class MCPAppIntegration
    {
        /// <summary>
        /// The scheme, host and the two paths together form the only integration URLs accepted;
        /// anything else parses to null.
        /// </summary>
        private const string IntegrationScheme = "melsavel";
        private const string IntegrationHost = "integrations";
        private const string StartMcpPath = "/start-mcp";
        private const string PairPath = "/pair";

        /// <summary>Title of the MCP alerts.</summary>
        private const string AlertTitle = "MelsaVel";

        /// <summary>
        /// Prefix of the relay frame that carries an integration URL verbatim from one live process to another.
        /// </summary>
        public const string ForwardedIntegrationUrlPrefix = "melsavel_mcp_integration_forwarded|";
        /// <summary>
        /// Win32 message and SendMessageTimeout flag values; SMTO_ABORTIFHUNG returns at once
        /// instead of waiting on a hung receiver.
        /// </summary>
        private const uint WM_COPYDATA = 0x004A;
        private const uint SMTO_NORMAL = 0x0000;
        private const uint SMTO_ABORTIFHUNG = 0x0002;

        /// <summary>Timeout for the WM_COPYDATA send — relay forwarding blocks until the host replies.</summary>
        private const uint ForwardTimeoutMilliseconds = 5000;

        /// <summary>Set when a start-mcp URL arrives; suppresses the normal lazy launch start.</summary>
        public static bool DidRequestMCPStartFromURL { get; set; }

        /// <summary>
        /// Holds the launch start until an integration URL is handled, or until a fallback delay elapses.
        /// </summary>
        public static bool DeferLaunchStartUntilUrlHandled { get; set; }

        /// <summary>
        /// Start the server at launch unless a license block, a URL start or a deferral holds it off.
        /// </summary>
        public static void StartMCPServerIfNeeded()
        {
            // Runs on every call, including re-entry from ResumeAfterLicenseBlock and
            // ResumeDeferredLaunchStart.
            MCPConnectionResolver.TrackTokenAccess();
            // Subscribes at most once, so repeated launch calls never stack policy handlers.
            ObserveLicensePolicy();

            // The held start is remembered so ResumeAfterLicenseBlock can retry it once the block
            // lifts.
            if (LicenseAutoActivation.BlocksLaunch)
            {
                isStartHeldByLicenseBlock = true;
                return;
            }

            // A start-mcp URL already started the server, so the launch path adds nothing.
            if (DidRequestMCPStartFromURL) return;

            // The fallback guarantees the server still starts if no URL ever arrives to release
            // the deferral.
            if (DeferLaunchStartUntilUrlHandled)
            {
                ScheduleDeferredLaunchStartFallback();
                return;
            }

            // Returns false when there is no dispatcher or it is shutting down, which is logged
            // rather than retried.
            if (!RunLaterOnMainThread(() =>
            {
                // Checked again on the UI thread because a URL may have arrived between scheduling
                // and running.
                if (DidRequestMCPStartFromURL || DeferLaunchStartUntilUrlHandled) return;
                LazyStartAsync();
            }))
            {
                MelsaVel.Notice("Skipping MCP server lazy start because MelsaVel is shutting down");
            }
        }

        /// <summary>
        /// Resume a start that <see cref="StartMCPServerIfNeeded"/> held off while a license blocked the launch.
        /// </summary>
        public static void ResumeAfterLicenseBlock()
        {
            // Clearing the flag before restarting means a second resume does nothing unless the
            // block sets it again.
            if (!isStartHeldByLicenseBlock) return;
            isStartHeldByLicenseBlock = false;
            StartMCPServerIfNeeded();
        }

        private static bool isStartHeldByLicenseBlock;

        /// <summary>
        /// Whether the license policy currently disables the MCP feature, and whether its changes are observed.
        /// </summary>
        private static bool isLockedByLicense;
        private static bool isObservingLicensePolicy;

        /// <summary>
        /// Follows the license policy: stops the server when MCP gets disabled and starts it again
        /// when it is re-enabled and the settings want it running.
        /// </summary>
        private static void ObserveLicensePolicy()
        {
            // The policy state is sampled here once, so later events only react to an actual
            // change.
            if (isObservingLicensePolicy) return;
            isObservingLicensePolicy = true;
            isLockedByLicense = LicensePolicy.IsDisabled(LicenseFeature.Mcp);
            LicensePolicy.Changed += (sender, args) =>
            {
                bool locked = LicensePolicy.IsDisabled(LicenseFeature.Mcp);
                // Repeated events with the same locked state are ignored, so stop and start are
                // not rescheduled needlessly.
                if (locked == isLockedByLicense) return;
                isLockedByLicense = locked;
                if (locked)
                {
                    MCPServerManager.Shared.ScheduleStop();
                    return;
                }
                // Unlocking starts the server only when settings want it and no license block is
                // active; otherwise it stays stopped.
                if (MCPSettingsStore.Current.Enabled && !LicenseAutoActivation.BlocksLaunch)
                {
                    MCPServerManager.Shared.ScheduleStart(MCPSettingsStore.Current.RequestedPort);
                }
            };
        }

        /// <summary>Refuse a URL-driven start under policy and say so, rather than starting anyway.</summary>
        private static bool RefuseIfLockedByLicense()
        {
            if (!LicensePolicy.IsDisabled(LicenseFeature.Mcp)) return false;
            ShowAlert(Localizer.Localized("MDM_MCP_locked_alert"));
            return true;
        }

        /// <summary>
        /// Called from URL routing when a browser authorization flow starts.
        /// </summary>
        public static void StartMCPServerFromURL()
        {
            // Set before the license check, so even a refused URL suppresses the launch start.
            DidRequestMCPStartFromURL = true;
            if (RefuseIfLockedByLicense()) return;
            _ = LazyStartAsync();
        }

        /// <summary>
        /// Open the pairing UI for a validated pairing intent.
        /// </summary>
        public static void StartMCPPairingFromURL(Uri url)
        {
            if (RefuseIfLockedByLicense()) return;
            PairingRequest request = MCPPairingRequest(url);
            if (request == null)
            {
                ShowAlert(Localizer.Localized("MCP_Invalid_pairing_url"));
                return;
            }
            StartPairingAsync(request);
        }

        /// <summary>
        /// Parse and validate a pairing URL without showing UI, including the redirect guard.
        /// </summary>
        public static PairingRequest MCPPairingRequest(Uri url)
        {
            if (url == null) return null;
            // A URL without a query, or a relative one, yields null and so counts as an invalid
            // pairing.
            List<KeyValuePair<string, string>> queryItems = QueryItems(url);
            if (queryItems == null) return null;

            string clientId = NilIfEmpty(QueryValue(queryItems, "client"));
            string challenge = NilIfEmpty(QueryValue(queryItems, "challenge"));
            string requestedRedirect = NilIfEmpty(QueryValue(queryItems, "redirect"));
            // Client, challenge and redirect are all required; an empty value counts as missing.
            if (clientId == null || challenge == null || requestedRedirect == null) return null;

            if (!Uri.TryCreate(requestedRedirect, UriKind.Absolute, out Uri redirectUri)) return null;
            // The redirect must pass the pairing service's allow check, otherwise the whole
            // request is rejected.
            if (!MCPPairingService.IsAllowedRedirectURL(redirectUri)) return null;

            HashSet<Guid> connectionIds = null;
            string connectionIdsText = NilIfEmpty(QueryValue(queryItems, "connection-ids"));
            if (connectionIdsText != null)
            {
                HashSet<Guid> parsed = new HashSet<Guid>();
                // Unparsable ids are dropped silently; if none survive, the set is null rather
                // than empty. For example "a,,b" with only "b" valid gives one id.
                foreach (string part in connectionIdsText.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (MCPUuid.TryParse(part, out Guid id)) parsed.Add(id);
                }
                connectionIds = parsed.Count == 0 ? null : parsed;
            }

            return new PairingRequest(
                clientId, challenge, redirectUri,
                NilIfEmpty(QueryValue(queryItems, "scopes")),
                connectionIds);
        }

        /// <summary>
        /// Parse a <c>melsavel://integrations/...</c> process path.
        /// </summary>
        public static Uri ParseIntegrationUrl(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            try
            {
                if (!Uri.TryCreate(path, UriKind.Absolute, out Uri uri)) return null;
                // A scheme such as "melsavel+x" is reduced to "melsavel" before comparing.
                string scheme = uri.Scheme.Split('+')[0];
                if (!string.Equals(scheme, IntegrationScheme, StringComparison.OrdinalIgnoreCase)) return null;
                if (!string.Equals(uri.Host, IntegrationHost, StringComparison.OrdinalIgnoreCase)) return null;
                string integrationPath = IntegrationPath(uri);
                // Only the exact start-mcp and pair paths are accepted, after one trailing slash
                // is removed.
                return integrationPath == StartMcpPath || integrationPath == PairPath ? uri : null;
            }
            catch (Exception error)
            {
                MelsaVel.Notice("Could not parse integration URL: " + error.Message);
                return null;
            }
        }

        public static bool IsStartMcpUrl(string path)
        {
            Uri uri = ParseIntegrationUrl(path);
            return uri != null && IntegrationPath(uri) == StartMcpPath;
        }

        public static bool IsPairUrl(string path)
        {
            Uri uri = ParseIntegrationUrl(path);
            return uri != null && IntegrationPath(uri) == PairPath;
        }

        /// <summary>
        /// Decode a relay frame from another process. Returns the original integration
        /// URL, or <c>null</c> for an ordinary WM_COPYDATA message.
        /// </summary>
        public static string ParseForwardedIntegrationUrl(string message)
        {
            // The prefix is compared ordinally and the remainder must itself be a valid
            // integration URL, so a frame cannot carry an arbitrary string.
            if (message == null || !message.StartsWith(ForwardedIntegrationUrlPrefix, StringComparison.Ordinal)) return null;
            string url = message.Substring(ForwardedIntegrationUrlPrefix.Length);
            return ParseIntegrationUrl(url) != null ? url : null;
        }

        /// <summary>
        /// Handle a raw MCP integration URL.
        /// </summary>
        public static bool HandleIntegrationUrl(string path)
        {
            return HandleIntegrationUrl(path, allowForwarding: true);
        }

        /// <summary>
        /// <paramref name="allowForwarding"/> is <c>false</c> when re-dispatching a URL that was
        /// already relayed to this process, so a relayed URL cannot be forwarded a second time.
        /// </summary>
        public static bool HandleIntegrationUrl(string path, bool allowForwarding)
        {
            Uri uri = ParseIntegrationUrl(path);
            if (uri == null) return false;
            // URL handling touches UI and server state, so work from other threads is posted to
            // the dispatcher; the result then only means it was scheduled.
            if (!MCPMainThread.IsMainThread)
            {
                return RunLaterOnMainThread(() => HandleIntegrationUri(uri, allowForwarding));
            }
            HandleIntegrationUri(uri, allowForwarding);
            return true;
        }

        /// <summary>Open the MCP tab of the preferences.</summary>
        public static void ShowMCPSettings()
        {
            AppDelegate.ShowPreferences(PreferencesWindow.PreferencesTab.MCP, null);
        }

        /// <summary>Open the activity window, or the settings when a policy disables MCP.</summary>
        public static void ShowMCPActivity()
        {
            if (LicensePolicy.IsDisabled(LicenseFeature.Mcp))
            {
                ShowMCPSettings();
                return;
            }
            MCPIntegrationsActivityWindow.Present();
        }

        public static void StopOnShutdown()
        {
            try
            {
                // A 2 second limit keeps shutdown from hanging on the server; failures are logged,
                // never thrown.
                MCPServerManager.Shared.StopOnShutdown(TimeSpan.FromSeconds(2));
            }
            catch (Exception error)
            {
                MelsaVel.Notice("Failed to stop MCP server on shutdown: " + error.Message);
            }
        }

        /// <summary>
        /// The MCP server entry offered to assistants: empty when the server is switched off,
        /// locked by policy, or its bridge executable is missing.
        /// </summary>
        public static List<Dictionary<string, object>> MelsaVelMCPServers()
        {
            // Each disabling condition returns an empty list, which HasDatabaseToolAccess reads as
            // no access.
            if (!AppDelegate.AppSetting.MCPServerEnabled)
            {
                return new List<Dictionary<string, object>>();
            }
            if (LicensePolicy.IsDisabled(LicenseFeature.Mcp))
            {
                return new List<Dictionary<string, object>>();
            }
            string bridgePath = MCPServerManager.BridgeExecutablePath;
            if (!File.Exists(bridgePath))
            {
                return new List<Dictionary<string, object>>();
            }
            // One entry named after the scheme, launching the bridge with no arguments and no
            // environment.
            return new List<Dictionary<string, object>>
            {
                new Dictionary<string, object>
                {
                    ["name"] = IntegrationScheme,
                    ["command"] = bridgePath,
                    ["args"] = new string[0],
                    ["env"] = new Dictionary<string, string>[0],
                },
            };
        }

        public static bool HasDatabaseToolAccess()
        {
            return MelsaVelMCPServers().Count > 0;
        }

        private static void HandleIntegrationUri(Uri uri, bool allowForwarding)
        {
            // Under a license block the URL only plays an error sound; nothing is started or
            // forwarded.
            if (LicenseAutoActivation.BlocksLaunch)
            {
                SystemService.PlayErrorSound();
                return;
            }
            try
            {
                string path = IntegrationPath(uri);
                // The deferral is released before forwarding so the local launch start is not left
                // waiting if the URL goes to another process.
                if (path == PairPath)
                {
                    // A pairing needs the server; wake the deferred launch start.
                    ResumeDeferredLaunchStart();
                }
                // When another live process hosts the server, the URL goes there and this process
                // does nothing more.
                if (allowForwarding && TryForwardToHostProcess(uri.OriginalString)) return;
                if (path == StartMcpPath)
                {
                    if (allowForwarding)
                    {
                        // After a local start, the URL is broadcast if another process turns out
                        // to host the server.
                        _ = StartMCPServerFromURLOrForwardAsync(uri.OriginalString);
                    }
                    else
                    {
                        // A relayed URL is started locally only, so it never bounces between
                        // processes.
                        StartMCPServerFromURL();
                    }
                }
                else if (path == PairPath)
                {
                    StartMCPPairingFromURL(uri);
                }
            }
            catch (Exception error)
            {
                MelsaVel.Notice("Failed to handle integration URL: " + error.Message);
            }
        }

        /// <summary>
        /// Release a launch start held by <see cref="DeferLaunchStartUntilUrlHandled"/>.
        /// </summary>
        private static void ResumeDeferredLaunchStart()
        {
            if (!DeferLaunchStartUntilUrlHandled) return;
            DeferLaunchStartUntilUrlHandled = false;
            StartMCPServerIfNeeded();
        }

        private static void ScheduleDeferredLaunchStartFallback()
        {
            // Scheduled at most once per process, however often the launch start is deferred.
            if (deferredLaunchStartFallbackScheduled) return;
            deferredLaunchStartFallbackScheduled = true;

            // After 30 seconds the deferral is released on the UI thread if no URL has done so
            // first.
            _ = Task.Delay(DeferredLaunchStartFallback).ContinueWith(_ =>
            {
                RunLaterOnMainThread(ResumeDeferredLaunchStart);
            }, TaskScheduler.Default);
        }

        private static bool deferredLaunchStartFallbackScheduled;

        private static async Task StartMCPServerFromURLOrForwardAsync(string url)
        {
            DidRequestMCPStartFromURL = true;
            await LazyStartAsync();
            if (MCPServerManager.Shared.IsBlockedByOtherProcessHost)
            {
                BroadcastToOtherProcesses(url);
            }
        }

        /// <summary>
        /// Forward the URL to a live process that hosts the MCP server, unless this process runs it.
        /// </summary>
        private static bool TryForwardToHostProcess(string url)
        {
            try
            {
                // A running local server makes this process the host, so the URL is handled here.
                if (MCPServerManager.Shared.State.Kind == MCPServerStateKind.Running)
                {
                    return false;
                }

                if (!MCPServerManager.TryGetLiveHostProcessId(out int pid)) return false;

                IntPtr hwnd = FindMessageWindow(pid);
                if (hwnd == IntPtr.Zero)
                {
                    MelsaVel.Notice("MCP server host process " + pid + " has no window to receive the integration URL");
                    return false;
                }

                // Lets the receiving process bring its window to the front; failing to grant it
                // does not stop forwarding.
                try { AllowSetForegroundWindow(pid); } catch (Exception) { /* permission hint only */ }
                // A failed send returns false so the URL is handled in this process instead.
                if (!SendCopyData(hwnd, ForwardedIntegrationUrlPrefix + url))
                {
                    MelsaVel.Notice("Could not forward the integration URL to MCP server host process " + pid);
                    return false; // host gone/busy — handle locally
                }
                MelsaVel.Notice("Forwarded the integration URL to MCP server host process " + pid);
                return true;
            }
            catch (Exception error)
            {
                MelsaVel.Notice("Could not forward the integration URL to the MCP server host: " + error.Message);
                return false;
            }
        }

        /// <summary>
        /// The window of a process that can receive the relay frame; none when the process has no main window.
        /// </summary>
        private static IntPtr FindMessageWindow(int pid)
        {
            try
            {
                using (Process process = Process.GetProcessById(pid))
                {
                    // A process without a main window cannot receive WM_COPYDATA, so it is
                    // skipped.
                    if (process.MainWindowHandle == IntPtr.Zero) return IntPtr.Zero;
                    return AppUtils.GetWindowHandle(process.Id, process.MainWindowTitle);
                }
            }
            catch (Exception)
            {
                return IntPtr.Zero;
            }
        }

        private static void BroadcastToOtherProcesses(string url)
        {
            int currentPid;
            string processName;
            using (Process current = Process.GetCurrentProcess())
            {
                currentPid = current.Id;
                processName = current.ProcessName;
            }

            Process[] processes;
            try
            {
                // Peers are matched by this process's name; the current process is excluded below.
                processes = Process.GetProcessesByName(processName);
            }
            catch (Exception error)
            {
                MelsaVel.Notice("Could not list MelsaVel processes: " + error.Message);
                return;
            }

            foreach (Process process in processes)
            {
                // Every listed Process is disposed, including the skipped ones.
                using (process)
                {
                    if (process.Id == currentPid) continue;
                    IntPtr hwnd = FindMessageWindow(process.Id);
                    if (hwnd == IntPtr.Zero) continue;
                    // Sent to every peer with a window, not just the first, and a failed send is
                    // ignored.
                    if (SendCopyData(hwnd, ForwardedIntegrationUrlPrefix + url))
                    {
                        MelsaVel.Notice("Forwarded the start-mcp URL to MelsaVel process " + process.Id);
                    }
                }
            }
        }

        private static bool SendCopyData(IntPtr hwnd, string message)
        {
            try
            {
                COPYDATASTRUCT payload = new COPYDATASTRUCT
                {
                    dwData = hwnd,
                    lpData = message,
                    cbData = Encoding.Default.GetByteCount(message) + 1,
                };
                IntPtr result;
                // Waits up to 5 seconds per receiver; a zero return means timeout, hang or
                // failure.
                bool ok = SendMessageTimeout(hwnd, WM_COPYDATA, IntPtr.Zero, ref payload,
                    SMTO_ABORTIFHUNG, ForwardTimeoutMilliseconds, out result) != IntPtr.Zero;

                return ok;
            }
            catch (Exception error)
            {
                MelsaVel.Notice("WM_COPYDATA to another MelsaVel process failed: " + error.Message);
                return false;
            }
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SendMessageTimeout(
            IntPtr hWnd, uint msg, IntPtr wParam, ref COPYDATASTRUCT lParam,
            uint fuFlags, uint uTimeout, out IntPtr lpdwResult);

        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int dwProcessId);

        private static async Task LazyStartAsync()
        {
            try
            {
                await MCPServerManager.Shared.LazyStartAsync();
            }
            catch (Exception error)
            {
                MelsaVel.Notice("MCP server lazy start failed: " + error.Message);
            }
        }

        /// <summary>
        /// Runs pairing. A cancellation by the user stays silent; every other pairing failure
        /// shows an alert.
        /// </summary>
        private static async Task StartPairingAsync(PairingRequest request)
        {
            try
            {
                await MCPPairingService.Shared.StartPairingAsync(request);
            }
            catch (MCPDataLayerError pairingError) when (pairingError.IsUserCancelled)
            {
                // Silent settle.
            }
            catch (Exception error)
            {
                try
                {
                    // If the alert itself fails, both messages are logged so the failure is not
                    // lost.
                    ShowAlert(error.Message);
                }
                catch (Exception notificationError)
                {
                    MelsaVel.Notice("MCP pairing failed: " + error.Message + " (alert error: " + notificationError.Message + ")");
                }
            }
        }

        private static void ShowAlert(string message)
        {
            Alert.Show(message, AlertTitle);
        }

        private static bool RunLaterOnMainThread(Action work)
        {
            Dispatcher dispatcher;
            try
            {
                // Reading the dispatcher may throw during teardown; that is treated as having no
                // dispatcher.
                dispatcher = Application.Current?.Dispatcher;
            }
            catch
            {
                dispatcher = null;
            }

            if (dispatcher == null || dispatcher.HasShutdownStarted) return false;

            try
            {
                // Do not wait for the UI thread.
                dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        work();
                    }
                    catch (Exception error)
                    {
                        MelsaVel.Notice("MCP app integration error: " + error.Message);
                    }
                }));
                return true;
            }
            catch (Exception error)
            {
                MelsaVel.Notice("Could not schedule MCP app integration work: " + error.Message);
                return false;
            }
        }

        /// <summary>
        /// The URL path minus one trailing slash.
        /// </summary>
        private static string IntegrationPath(Uri uri)
        {
            // The path is unescaped first, so "%2Fpair" style encodings compare equal to the plain
            // path.
            string path = Uri.UnescapeDataString(uri.AbsolutePath);
            // A bare "/" keeps its slash; "/pair/" becomes "/pair".
            if (path.Length > 1 && path.EndsWith("/", StringComparison.Ordinal))
            {
                path = path.Substring(0, path.Length - 1);
            }
            return path;
        }

        private static List<KeyValuePair<string, string>> QueryItems(Uri url)
        {
            string query;
            try
            {
                query = url.Query;
            }
            catch (InvalidOperationException)
            {
                // Uri.Query throws for a relative URI, which is reported as no query.
                return null; // relative URI
            }
            if (string.IsNullOrEmpty(query)) return null;
            if (query[0] == '?') query = query.Substring(1);

            List<KeyValuePair<string, string>> items = new List<KeyValuePair<string, string>>();
            foreach (string pair in query.Split('&'))
            {
                int separator = pair.IndexOf('=');
                if (separator < 0)
                {
                    // A key without "=" gets a null value, which NilIfEmpty later treats as
                    // missing.
                    items.Add(new KeyValuePair<string, string>(Unescape(pair), null));
                }
                else
                {
                    items.Add(new KeyValuePair<string, string>(
                        Unescape(pair.Substring(0, separator)),
                        Unescape(pair.Substring(separator + 1))));
                }
            }
            return items;
        }

        private static string QueryValue(List<KeyValuePair<string, string>> queryItems, string key)
        {
            foreach (KeyValuePair<string, string> item in queryItems)
            {
                // The first matching key wins, so repeated parameters keep their earliest value.
                if (string.Equals(item.Key, key, StringComparison.Ordinal)) return item.Value;
            }
            return null;
        }

        private static string Unescape(string value)
        {
            try
            {
                return Uri.UnescapeDataString(value);
            }
            catch
            {
                // A malformed escape keeps the raw text rather than failing the whole query.
                return value;
            }
        }

        private static string NilIfEmpty(string value)
        {
            return string.IsNullOrEmpty(value) ? null : value;
        }

        private readonly static TimeSpan DeferredLaunchStartFallback = TimeSpan.FromSeconds(30);
    }
}
