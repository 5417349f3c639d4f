/*
 * Connects the app to the native WinSparkle updater and also holds process-wide helpers for URI
 * scheme registration, plugins, logging, choosing an owner window and the preferences window.
 * SetupCheckForUpdate sets the appcast URL and registers the static delegate callbacks once, then
 * starts the library; CheckForUpdate asks it for a check whose results come back through those
 * callbacks. Each callback copies native data into managed objects and then hands work to the WPF
 * dispatcher, which shows the UpdateWindow, an alert or download progress. The callbacks share
 * static state: the pending update (its installer arguments are used at install time), the open
 * update window, and a flag that marks a check the user started.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Threading;
using System.Runtime.InteropServices;
using System.Diagnostics;
using MelsaVel.Libraries;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Models;
using MelsaVel.Source.Models.Setting;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows;
using MelsaVel.Source.Windows.Workspace;
using MelsaVel.Source.Windows.Update;
using AppDomain = System.AppDomain;
using Environment = System.Environment;

namespace MelsaVel.Source.Windows
{
    /// <summary>
    /// Every member is static, so all update state and every helper is shared across the whole
    /// process.
    /// </summary>
    public class AppDelegate
    {
        #region Private variables

        /// <summary>
        /// Guards SetupCheckForUpdate so the callbacks and init run only on the first call.
        /// </summary>
        private static bool isInitialized = false;
        /// <summary>
        /// Each delegate below mirrors a native callback signature and is marked cdecl so the
        /// native side can call it directly; changing a parameter type breaks the native call.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int SparkleCallbackCanShutdown();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void SparkleCallbackShutdown();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void SparkleHostUpdateAvailableCallback(IntPtr updateInfo);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void SparkleHostNoUpdateCallback();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void SparkleHostDownloadProgressCallback(ulong downloaded, ulong total);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void SparkleHostUpdateDownloadedCallback(IntPtr updateFile);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void SparkleHostUpdateErrorCallback(int errorCode);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void SparkleHostUpdateErrorDetailsCallback(IntPtr errorInfo);
        /// <summary>
        /// The installer path arrives as a wide (UTF-16) string; the int return reports to the
        /// native side whether the launch worked.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int SparkleUserRunInstallerCallback([MarshalAs(UnmanagedType.LPWStr)] string updateFile);

        /// <summary>
        /// Managed copy of one update entry, built from SparkleUpdateInfoRaw by
        /// ToSparkleUpdateInfo; every string defaults to empty, so a missing native field never
        /// shows up as null.
        /// </summary>
        public sealed class SparkleUpdateInfo
        {
            public string Version { get; set; } = "";
            public string ShortVersion { get; set; } = "";
            public string Title { get; set; } = "";
            public string Description { get; set; } = "";
            public string ReleaseNotesUrl { get; set; } = "";
            public string DownloadUrl { get; set; } = "";
            public string WebBrowserUrl { get; set; } = "";
            public string InstallerArguments { get; set; } = "";
            public bool CriticalUpdate { get; set; }
        }

        /// <summary>
        /// Managed copy of an updater error; it may hold only ErrorCode (from HostUpdateError) or
        /// every field (from HostUpdateErrorDetails).
        /// </summary>
        public sealed class SparkleUpdateErrorInfo
        {
            public int ErrorCode { get; set; }
            public string Stage { get; set; } = "";
            public string Message { get; set; } = "";
            public string Url { get; set; } = "";
            public uint Win32Error { get; set; }
            public int HttpStatus { get; set; }

            public bool IsBadSignature => ErrorCode == (int)SparkleErrorCode.BadSignature;

            /// <summary>
            /// Picks the first case that applies: bad signature, then HTTP status, then Win32
            /// error, then the bare message, then a generic text. Example: HttpStatus 404 with an
            /// empty Message gives "Could not retrieve the update. HTTP 404: HTTP error."
            /// </summary>
            public string DisplayMessage
            {
                get
                {
                    if (IsBadSignature)
                    {
                        return "The update is improperly signed.";
                    }

                    if (HttpStatus > 0)
                    {
                        var detail = string.IsNullOrWhiteSpace(Message) ? "HTTP error." : Message.Trim();
                        return $"Could not retrieve the update. HTTP {HttpStatus}: {detail}";
                    }

                    // Example: Win32Error 12002 with Message "Download failed" gives "Could not
                    // retrieve the update. Download failed The request timed out. (Win32 12002).";
                    // a code missing from the table drops the description part.
                    if (Win32Error > 0)
                    {
                        var detail = string.IsNullOrWhiteSpace(Message) ? "Win32 error." : Message.Trim();
                        var description = GetWin32ErrorDescription(Win32Error);
                        return !string.IsNullOrWhiteSpace(description)
                            ? $"Could not retrieve the update. {detail} {description} (Win32 {Win32Error})."
                            : $"Could not retrieve the update. {detail} (Win32 {Win32Error}).";
                    }

                    if (!string.IsNullOrWhiteSpace(Message))
                    {
                        return "Could not retrieve the update. " + Message.Trim();
                    }

                    return "Could not retrieve the update. Please try again later.";
                }
            }

            /// <summary>
            /// Compact tag for display; HTTP status wins over the Win32 error. Example: Stage
            /// "download" with HttpStatus 503 gives "download / HTTP 503". With no stage and no
            /// codes it is empty.
            /// </summary>
            public string ShortDiagnostic
            {
                get
                {
                    if (!string.IsNullOrWhiteSpace(Stage) && HttpStatus > 0)
                    {
                        return $"{Stage} / HTTP {HttpStatus}";
                    }

                    if (!string.IsNullOrWhiteSpace(Stage) && Win32Error > 0)
                    {
                        return $"{Stage} / Win32 {Win32Error}";
                    }

                    if (!string.IsNullOrWhiteSpace(Stage))
                    {
                        return Stage;
                    }

                    if (HttpStatus > 0)
                    {
                        return $"HTTP {HttpStatus}";
                    }

                    return Win32Error > 0 ? $"Win32 {Win32Error}" : "";
                }
            }

            /// <summary>
            /// Any code not listed returns an empty string, which DisplayMessage treats as having
            /// no description.
            /// </summary>
            private static string GetWin32ErrorDescription(uint code)
            {
                switch (code)
                {
                    case 12002:
                        return "The request timed out.";
                    case 12007:
                        return "The server name or address could not be resolved.";
                    case 12029:
                        return "Could not connect to the server.";
                    case 12030:
                        return "The connection was closed unexpectedly.";
                    case 12031:
                        return "The connection was reset.";
                    case 12045:
                        return "The server certificate authority is invalid.";
                    case 12057:
                        return "Certificate revocation checking failed.";
                    default:
                        return "";
                }
            }
        }

        /// <summary>
        /// Marshal.PtrToStructure copies fields by position, so the field order and sizes must
        /// match the native struct exactly; the string fields are raw pointers that PtrToAnsi
        /// reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SparkleUpdateInfoRaw
        {
            public int StructSize;
            public IntPtr Version;
            public IntPtr ShortVersion;
            public IntPtr Title;
            public IntPtr Description;
            public IntPtr ReleaseNotesUrl;
            public IntPtr DownloadUrl;
            public IntPtr WebBrowserUrl;
            public IntPtr InstallerArguments;
            /// <summary>
            /// Nonzero means critical; ToSparkleUpdateInfo turns it into a bool.
            /// </summary>
            public int CriticalUpdate;
        }

        /// <summary>
        /// Same rule as SparkleUpdateInfoRaw: the sequential layout must match the native error
        /// struct field by field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SparkleUpdateErrorInfoRaw
        {
            public int StructSize;
            public int ErrorCode;
            public IntPtr Stage;
            public IntPtr Message;
            public IntPtr Url;
            public uint Win32Error;
            public int HttpStatus;
        }

        public static PreferencesWindow Preferences;
        /// <summary>
        /// The single open update window, or null; it is cleared by its Closed handler, and the
        /// download and error callbacks send their output to it while it exists.
        /// </summary>
        private static UpdateWindow HostUpdateWindow;
        /// <summary>
        /// Last update offered to the user; UserRunInstaller reads its InstallerArguments when the
        /// native side launches the installer.
        /// </summary>
        private static SparkleUpdateInfo PendingUpdateInfo = null;
        private const string UriProtocol = "//";
        /// <summary>
        /// Set by CheckForUpdate and read then reset by the first available or no-update callback,
        /// so only a check the user started can raise the "newest version" alert; background checks
        /// stay quiet.
        /// </summary>
        private static bool IsUserUpdateCheck = false;

        /// <summary>
        /// The callback delegates are held in static fields so they stay reachable for the life of
        /// the process; if a delegate handed to native code were garbage-collected, the native side
        /// would call a dead pointer. This one always answers 1, allowing shutdown.
        /// </summary>
        private static readonly SparkleCallbackCanShutdown CanShutDown = () => 1;

        /// <summary>
        /// Runs on a native thread when the updater requests shutdown; it calls
        /// Application.Shutdown on the UI thread, directly if already there, or synchronously
        /// through Invoke otherwise, and then keeps the calling thread waiting ten seconds.
        /// </summary>
        private static readonly SparkleCallbackShutdown ShutDown = () =>
        {
            Application app = Application.Current;
            var dispatcher = app?.Dispatcher;
            if (app == null || dispatcher == null)
            {
                return;
            }

            if (dispatcher.CheckAccess())
            {
                app.Shutdown();
            }
            else
            {
                dispatcher.Invoke(() => app.Shutdown());
                Thread.Sleep(10000);
            }
        };

        /// <summary>
        /// Reads the native struct while still inside the callback, so only the managed copy
        /// crosses to the UI thread.
        /// </summary>
        private static readonly SparkleHostUpdateAvailableCallback HostUpdateAvailable = updateInfo =>
        {
            var info = ToSparkleUpdateInfo(updateInfo);
            DispatchToApp(() =>
            {
                // The flag is captured and reset before the withheld check, so a withheld update
                // also ends the user check, and the user sees the same "newest version" text as
                // for no update.
                var isUserCheck = IsUserUpdateCheck;
                IsUserUpdateCheck = false;

                if (IsUpdateWithheld(info))
                {
                    if (isUserCheck)
                    {
                        Alert.Show("MelsaVel is currently the newest version available.", "Software Update");
                    }
                    return;
                }

                PendingUpdateInfo = info;
                ShowHostUpdateWindow(info);
            });
        };

        private static readonly SparkleHostNoUpdateCallback HostNoUpdate = () =>
        {
            DispatchToApp(() =>
            {
                var isUserCheck = IsUserUpdateCheck;
                IsUserUpdateCheck = false;
                if (isUserCheck)
                {
                    Alert.Show("MelsaVel is currently the newest version available.", "Software Update");
                }
            });
        };

        /// <summary>
        /// Progress arrives as raw byte counts; the window scales them. If no update window is
        /// open, the progress is dropped.
        /// </summary>
        private static readonly SparkleHostDownloadProgressCallback HostDownloadProgress = (downloaded, total) =>
        {
            DispatchToApp(() => HostUpdateWindow?.UpdateDownloadProgress(downloaded, total));
        };

        private static readonly SparkleHostUpdateDownloadedCallback HostUpdateDownloaded = updateFile =>
        {
            // The downloaded file path is read here as a UTF-16 string; a null pointer becomes an
            // empty path.
            var file = Marshal.PtrToStringUni(updateFile) ?? "";
            DispatchToApp(() => HostUpdateWindow?.MarkDownloaded(file));
        };

        /// <summary>
        /// Only the code is known here, so DisplayMessage falls through to its code-only and
        /// generic branches unless the code marks a bad signature.
        /// </summary>
        private static readonly SparkleHostUpdateErrorCallback HostUpdateError = errorCode =>
        {
            var errorInfo = new SparkleUpdateErrorInfo { ErrorCode = errorCode };
            LogUpdateError(errorInfo);
            DispatchToApp(() => ShowHostUpdateError(errorInfo));
        };

        private static readonly SparkleHostUpdateErrorDetailsCallback HostUpdateErrorDetails = errorInfoPtr =>
        {
            var errorInfo = ToSparkleUpdateErrorInfo(errorInfoPtr);
            LogUpdateError(errorInfo);
            DispatchToApp(() => ShowHostUpdateError(errorInfo));
        };

        /// <summary>
        /// Called by the native side with the downloaded installer path; it returns 1 after
        /// starting the process and -1 if starting failed.
        /// </summary>
        private static readonly SparkleUserRunInstallerCallback UserRunInstaller = updateFile =>
        {
            try
            {
                var scope = IsPerUserInstall() ? "/CURRENTUSER" : "/ALLUSERS";
                // Example: arguments "/SILENT" on a per-user install give "/SILENT /CURRENTUSER";
                // with no pending update the leading space is trimmed and the result is just
                // "/ALLUSERS".
                var arguments = $"{PendingUpdateInfo?.InstallerArguments} {scope}".Trim();
                Process.Start(new ProcessStartInfo(updateFile, arguments) { UseShellExecute = true });
                return 1;
            }
            catch (Exception e)
            {
                LogFile("Run update installer error: " + e);
                return -1;
            }
        };

        /// <summary>
        /// Loaded once during type initialization, before any member of this class is first used.
        /// </summary>
        public static Setting AppSetting = SettingService.LoadSettings();
        /// <summary>The palette of the theme in use, dark or light.</summary>
        public static TPTheme AppTheme => TPTheme.IsDarkTheme() ? new TPThemeDark() : new TPThemeLight();
        /// <summary>
        /// Its Changed event is subscribed in SetupCheckForUpdate so the appcast URL follows
        /// license changes.
        /// </summary>
        public static LicenseService License = new LicenseService();
        public static int WorkspaceCount = 0;
        public static readonly List<Plugin> Plugins = new List<Plugin>();
        public static readonly List<Plugin> AvailablePlugins = new List<Plugin>();
        public static readonly List<FavoriteSection> FavoriteGroups = new List<FavoriteSection>();
        public static List<string> DeviceIDs = LicenseService.GetDeviceIDs();
        public static bool HasWarningOnAppLoaded = false;
        public static bool ShouldShowDisconnectedWarning = true;
        /// <summary>
        /// Same path that LogFile builds from Constants.HomePath.
        /// </summary>
        public static string LogPath = $"{Constants.HomePath}\\melsavel.log";

        #endregion

        #region API

        /// <summary>
        /// Every import loads the arm64 build of WinSparkle from a subfolder next to the app and
        /// uses the cdecl convention.
        /// </summary>
        [DllImport("arm64\\WinSparkle.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern void win_sparkle_init();
        [DllImport("arm64\\WinSparkle.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern void win_sparkle_cleanup();
        /// <summary>
        /// The URL is marshaled as an ANSI string, while set_app_details below takes UTF-16
        /// strings.
        /// </summary>
        [DllImport("arm64\\WinSparkle.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern void win_sparkle_set_appcast_url(string url);
        [DllImport("arm64\\WinSparkle.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void win_sparkle_set_app_details(string company_name, string app_name, string app_version);
        [DllImport("arm64\\WinSparkle.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void win_sparkle_check_update_with_ui();
        [DllImport("arm64\\WinSparkle.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void win_sparkle_check_update_with_host_ui();
        [DllImport("arm64\\WinSparkle.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int win_sparkle_download_update();
        [DllImport("arm64\\WinSparkle.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int win_sparkle_install_downloaded_update();
        [DllImport("arm64\\WinSparkle.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void win_sparkle_postpone_current_update();
        [DllImport("arm64\\WinSparkle.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void win_sparkle_cancel_update_download();
        [DllImport("arm64\\WinSparkle.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void win_sparkle_set_can_shutdown_callback([MarshalAs(UnmanagedType.FunctionPtr)] SparkleCallbackCanShutdown cb);
        [DllImport("arm64\\WinSparkle.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void win_sparkle_set_shutdown_request_callback([MarshalAs(UnmanagedType.FunctionPtr)] SparkleCallbackShutdown cb);
        [DllImport("arm64\\WinSparkle.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int win_sparkle_set_dsa_pub_pem(string dsa_pub_pem);
        [DllImport("arm64\\WinSparkle.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void win_sparkle_set_host_update_available_callback([MarshalAs(UnmanagedType.FunctionPtr)] SparkleHostUpdateAvailableCallback cb);
        [DllImport("arm64\\WinSparkle.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void win_sparkle_set_host_no_update_callback([MarshalAs(UnmanagedType.FunctionPtr)] SparkleHostNoUpdateCallback cb);
        [DllImport("arm64\\WinSparkle.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void win_sparkle_set_host_download_progress_callback([MarshalAs(UnmanagedType.FunctionPtr)] SparkleHostDownloadProgressCallback cb);
        [DllImport("arm64\\WinSparkle.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void win_sparkle_set_host_update_downloaded_callback([MarshalAs(UnmanagedType.FunctionPtr)] SparkleHostUpdateDownloadedCallback cb);
        [DllImport("arm64\\WinSparkle.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void win_sparkle_set_host_update_error_callback([MarshalAs(UnmanagedType.FunctionPtr)] SparkleHostUpdateErrorCallback cb);
        [DllImport("arm64\\WinSparkle.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void win_sparkle_set_host_update_error_details_callback([MarshalAs(UnmanagedType.FunctionPtr)] SparkleHostUpdateErrorDetailsCallback cb);
        [DllImport("arm64\\WinSparkle.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void win_sparkle_set_user_run_installer_callback([MarshalAs(UnmanagedType.FunctionPtr)] SparkleUserRunInstallerCallback cb);

        #endregion
        #region Public static functions

        public static bool AllowUpdate()
        {
            return true;
        }

        /// <summary>
        /// Registers every scheme in the list under the current user, so no elevation is needed;
        /// each scheme is written separately, so one failure does not stop the rest.
        /// </summary>
        public static void RegisterUriScheme()
        {
            var protocol = new List<string>
            {
                "melsavel",
                "redis",
                "mysql",
                "mariadb",
                "sqlite",
                "cassandra",
                "cockroach",
                "snowflake",
                "postgres",
                "postgresql",
                "greenplum",
                "redshift",
                "microsoftsqlserver",
                "sqlserver",
                "elasticsearch",
                "redis+ssh",
                "mysql+ssh",
                "mariadb+ssh",
                "sqlite+ssh",
                "cassandra+ssh",
                "cockroach+ssh",
                "snowflake+ssh",
                "postgres+ssh",
                "postgresql+ssh",
                "greenplum+ssh",
                "redshift+ssh",
                "microsoftsqlserver+ssh",
                "sqlserver+ssh",
            };
            foreach (var subKey in protocol)
            {
                RegisterUriScheme(subKey);
            }
        }

        /// <summary>
        /// Creates or opens HKCU\SOFTWARE\Classes\&lt;scheme&gt; and writes the keys the shell
        /// reads to treat it as a URL protocol: the "URL Protocol" marker value, an icon taken from
        /// this executable, and an open command.
        /// </summary>
        private static void RegisterUriScheme(string subKey)
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey($"SOFTWARE\\Classes\\{subKey}"))
                {
                    string applicationLocation = Environment.ProcessPath;

                    key.SetValue("", "URL:" + UriProtocol);
                    key.SetValue("URL Protocol", "");

                    using (var defaultIcon = key.CreateSubKey("DefaultIcon"))
                    {
                        // The ",1" suffix picks the icon at resource index 1 of the executable.
                        defaultIcon.SetValue("", applicationLocation + ",1");
                    }

                    using (var commandKey = key.CreateSubKey(@"shell\open\command"))
                    {
                        // The shell replaces %1 with the whole clicked URL, so the app receives it
                        // as its first command-line argument; the quotes keep paths with spaces
                        // intact.
                        commandKey.SetValue("", "\"" + applicationLocation + "\" \"%1\"");
                    }
                }
            }
            catch (Exception error)
            {
                Logger("Register URI schema error: " + error.Message);
            }
        }

        /// <summary>
        /// The list is cleared before loading; if GetPlugins throws, Plugins stays empty.
        /// </summary>
        public static void ReloadPlugins()
        {
            AppDelegate.Plugins.Clear();
            var plugins = PluginService.GetPlugins();
            AppDelegate.Plugins.AddRange(plugins);
        }

        /// <summary>
        /// Shows a localized Yes/No alert and opens the conversion guide in the browser only on
        /// Yes.
        /// </summary>
        public static void ShowGuideConvertSSH()
        {
            MessageBoxResult result = Alert.Show(Localizer.Localized("MelsaVel_doesnt_support_ssh_key_which_was_generated_by_putty"), Localizer.Localized("Error"), new AlertOption(null, null, MessageBoxButton.YesNo));
            if (result == MessageBoxResult.Yes)
            {
                AppDelegate.OpenURL("https://dbclient.example/blog/2018/09/how-to-convert-putty-key-to-open-ssh-format.html");
            }
        }

        /// <summary>
        /// Returns true to hide an update from the user. Any pending license auto-activation
        /// withholds it; when an approved build is set, the version must parse as an int no greater
        /// than it. Example: approved 500 shows "500" and withholds "501" and "1.2.3".
        /// </summary>
        private static bool IsUpdateWithheld(SparkleUpdateInfo info)
        {
            if (LicenseAutoActivation.IsPending)
            {
                return true;
            }

            if (LicensePolicy.ApprovedBuild is int approved)
            {
                if (!int.TryParse(info.Version, out var build))
                {
                    return true;
                }

                return build > approved;
            }

            return false;
        }

        /// <summary>
        /// It is per-user only when HKCU holds the installer's uninstall entry and its app path
        /// equals this process's base directory. Trailing backslashes are ignored and case is not
        /// compared: "C:\Apps\MelsaVel\" matches "c:\apps\melsavel".
        /// </summary>
        private static bool IsPerUserInstall()
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\MelsaVel_is1");
            // A missing key or a non-string value gives false, so such installs get the all-users
            // scope.
            return key?.GetValue("Inno Setup: App Path") is string path &&
                string.Equals(path.TrimEnd('\\'), AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds the feed query from a dictionary; example result:
        /// "sign=&lt;sign&gt;&amp;version=arm64". The values are inserted as they are.
        /// </summary>
        private static void SetAppcastURL()
        {
            var data = new Dictionary<string, string>
            {
                { "sign", License.GetSign() },
                { "version", "arm64" },
            };
            var query = string.Join("&", data.Select(x => $"{x.Key}={x.Value.ToString()}"));
            win_sparkle_set_appcast_url($"https://dbclient.example/win/version.xml?{query}");
        }

        /// <summary>
        /// Configuration and callback registration come before win_sparkle_init, so the library
        /// starts with the feed URL, app details and all callbacks in place.
        /// </summary>
        public static void SetupCheckForUpdate()
        {
            if (isInitialized) return;
            isInitialized = true;

            SetAppcastURL();
            // Each license change rebuilds the appcast URL with the new sign value.
            License.Changed += (_, _) => SetAppcastURL();
            win_sparkle_set_app_details("MelsaVel", "MelsaVel", "418");
            win_sparkle_set_can_shutdown_callback(CanShutDown);
            win_sparkle_set_shutdown_request_callback(ShutDown);
            win_sparkle_set_host_update_available_callback(HostUpdateAvailable);
            win_sparkle_set_host_no_update_callback(HostNoUpdate);
            win_sparkle_set_host_download_progress_callback(HostDownloadProgress);
            win_sparkle_set_host_update_downloaded_callback(HostUpdateDownloaded);
            win_sparkle_set_host_update_error_callback(HostUpdateError);
            win_sparkle_set_host_update_error_details_callback(HostUpdateErrorDetails);
            win_sparkle_set_user_run_installer_callback(UserRunInstaller);
            win_sparkle_init();
        }

        /// <summary>
        /// While auto-activation is pending, the check is queued to run again when that is idle,
        /// instead of producing a check whose result would be withheld.
        /// </summary>
        public static void CheckForUpdate()
        {
            if (LicenseAutoActivation.IsPending)
            {
                LicenseAutoActivation.WhenIdle(CheckForUpdate);
                return;
            }

            SetupCheckForUpdate();
            // Set before starting the check, so the result callbacks know the user asked for it.
            IsUserUpdateCheck = true;
            win_sparkle_check_update_with_host_ui();
        }

        /// <summary>
        /// Only a native return of 1 counts as success; any other value gives false.
        /// </summary>
        public static bool DownloadUpdate()
        {
            return win_sparkle_download_update() == 1;
        }

        public static bool InstallDownloadedUpdate()
        {
            return win_sparkle_install_downloaded_update() == 1;
        }

        public static void PostponeCurrentUpdate()
        {
            win_sparkle_postpone_current_update();
        }

        public static void CancelUpdateDownload()
        {
            win_sparkle_cancel_update_download();
        }

        /// <summary>
        /// The pointer comes from the native update-available callback and is read only during that
        /// call.
        /// </summary>
        private static SparkleUpdateInfo ToSparkleUpdateInfo(IntPtr updateInfo)
        {
            var raw = Marshal.PtrToStructure<SparkleUpdateInfoRaw>(updateInfo);
            return new SparkleUpdateInfo
            {
                Version = PtrToAnsi(raw.Version),
                ShortVersion = PtrToAnsi(raw.ShortVersion),
                Title = PtrToAnsi(raw.Title),
                Description = PtrToAnsi(raw.Description),
                ReleaseNotesUrl = PtrToAnsi(raw.ReleaseNotesUrl),
                DownloadUrl = PtrToAnsi(raw.DownloadUrl),
                WebBrowserUrl = PtrToAnsi(raw.WebBrowserUrl),
                InstallerArguments = PtrToAnsi(raw.InstallerArguments),
                CriticalUpdate = raw.CriticalUpdate != 0,
            };
        }

        private static SparkleUpdateErrorInfo ToSparkleUpdateErrorInfo(IntPtr errorInfo)
        {
            var raw = Marshal.PtrToStructure<SparkleUpdateErrorInfoRaw>(errorInfo);
            return new SparkleUpdateErrorInfo
            {
                ErrorCode = raw.ErrorCode,
                Stage = PtrToAnsi(raw.Stage),
                Message = PtrToAnsi(raw.Message),
                Url = PtrToAnsi(raw.Url),
                Win32Error = raw.Win32Error,
                HttpStatus = raw.HttpStatus
            };
        }

        /// <summary>
        /// A null pointer, or a null read result, becomes an empty string, which keeps the managed
        /// models free of nulls.
        /// </summary>
        private static string PtrToAnsi(IntPtr ptr)
        {
            return ptr == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(ptr) ?? "";
        }

        /// <summary>
        /// When there is no WPF application (for example during shutdown) the action is dropped. On
        /// the UI thread it runs at once; from any other thread it is queued with BeginInvoke, so
        /// the native callback returns without waiting.
        /// </summary>
        private static void DispatchToApp(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                return;
            }

            if (dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                dispatcher.BeginInvoke(action);
            }
        }

        /// <summary>
        /// Only one update window exists at a time: a later update refreshes and activates it
        /// instead of opening a second one.
        /// </summary>
        private static void ShowHostUpdateWindow(SparkleUpdateInfo updateInfo)
        {
            if (HostUpdateWindow != null)
            {
                HostUpdateWindow.SetUpdateInfo(updateInfo);
                HostUpdateWindow.Activate();
                return;
            }

            HostUpdateWindow = new UpdateWindow(updateInfo)
            {
                Owner = GetActiveWindow()
            };
            // Clearing the field on close lets the next update create a new window and stops
            // progress and errors from being sent to a closed one.
            HostUpdateWindow.Closed += (_, _) => HostUpdateWindow = null;
            HostUpdateWindow.Show();
        }

        /// <summary>
        /// Errors go into the open update window if there is one; otherwise a standalone alert
        /// shows DisplayMessage.
        /// </summary>
        private static void ShowHostUpdateError(SparkleUpdateErrorInfo errorInfo)
        {
            if (HostUpdateWindow != null)
            {
                HostUpdateWindow.ShowUpdateError(errorInfo);
                return;
            }

            Alert.Show(errorInfo.DisplayMessage, "Software Update");
        }

        /// <summary>
        /// Writes every field, empty or zero ones included, as one multi-line entry in the shared
        /// log.
        /// </summary>
        private static void LogUpdateError(SparkleUpdateErrorInfo errorInfo)
        {
            LogFile("WinSparkle update error" +
                    $"\nCode: {errorInfo.ErrorCode}" +
                    $"\nStage: {errorInfo.Stage}" +
                    $"\nMessage: {errorInfo.Message}" +
                    $"\nURL: {errorInfo.Url}" +
                    $"\nHTTP status: {errorInfo.HttpStatus}" +
                    $"\nWin32 error: {errorInfo.Win32Error}");
        }


        /// <summary>
        /// Returns the first active window, otherwise the application's MainWindow, which may be
        /// null.
        /// </summary>
        private static Window GetActiveWindow()
        {
            foreach (Window window in Application.Current.Windows)
            {
                if (window.IsActive)
                {
                    return window;
                }
            }

            return Application.Current.MainWindow;
        }

        public static void Logger(object log)
        {
        }

        /// <summary>
        /// Appends one timestamped entry to melsavel.log in the home folder and then trims the file
        /// to its last 1000 lines. Every failure is swallowed, so logging never throws to the
        /// caller.
        /// </summary>
        public static void LogFile(string log)
        {
            // Serialize writers across processes.
            bool locked = false;
            Mutex mutex = null;
            try
            {
                // A named mutex is visible to every process in the session, so several running
                // instances write the log one at a time.
                mutex = new Mutex(false, "LogFileMutex");
                try
                {
                    // Waits at most three seconds; if the lock is not acquired, the entry is
                    // dropped.
                    locked = mutex.WaitOne(TimeSpan.FromSeconds(3), false);
                    if (!locked)
                    {
                        return; // dropping under sustained contention beats blocking diagnostics
                    }
                }
                catch (AbandonedMutexException)
                {
                    locked = true; // a dead holder no longer guarantees exclusion
                }

                string fileName = Path.Combine(Constants.HomePath, "melsavel.log");

                if (!Directory.Exists(Constants.HomePath))
                {
                    Directory.CreateDirectory(Constants.HomePath);
                }

                int pid = Process.GetCurrentProcess().Id;
                // Example header: "-- [Process: 4120] - 2020-01-02 03:04:05.0600", followed on the
                // next line by the trimmed message.
                string entry = $"-- [Process: {pid}] - {DateTime.Now:yyyy-MM-dd HH:mm:ss.ffff}\n{log.Trim()}";
                File.AppendAllText(fileName, entry + Environment.NewLine);

                if (File.Exists(fileName))
                {
                    // The whole file is read after every append. Example: at 1003 lines the first
                    // 3 are skipped, so the oldest lines go first, and an entry can lose its
                    // header line.
                    string[] lines = File.ReadAllLines(fileName);
                    int lineCount = lines.Length;
                    if (lineCount > 1000)
                    {
                        File.WriteAllLines(fileName, lines.Skip(lineCount - 1000).ToArray());
                    }
                }
            }
            catch
            {
                // Swallow any exceptions silently, otherwise the app will crash to desktop
            }
            finally
            {
                // Release only a mutex this call owns; releasing one that is not held throws, and
                // that exception is swallowed here.
                if (locked)
                {
                    try { mutex?.ReleaseMutex(); } catch { }
                }

                mutex?.Dispose();
            }
        }

        /// <summary>
        /// Writes to the local log first, then records the same text as an event through
        /// SourceService.
        /// </summary>
        public static void LogEvent(string log, string category, string type)
        {
            LogFile(log);
            SourceService.CreateEvent(log, category, type);
        }

        /// <summary>
        /// Picks the owner in priority order: an active workspace window, an active main window,
        /// any active window, then the last workspace window, the last main window, and finally the
        /// first open window, or null if none are open. "Last" follows the order of
        /// Application.Windows.
        /// </summary>
        public static Window GetOwnerWindow()
        {
            var activeWindow = (from o in Application.Current.Windows.OfType<Window>().ToList() select o).ToList();
            var workSpaceWindows = activeWindow.FindAll(o => o is WorkspaceWindow);
            if (workSpaceWindows != null && workSpaceWindows.Count > 0)
            {
                var ownerWin = workSpaceWindows.LastOrDefault(o => o.IsActive);
                if (ownerWin != null)
                {
                    return ownerWin;
                }
            }

            var mainWindows = activeWindow.FindAll(o => o is MainWindow);
            if (mainWindows != null && mainWindows.Count > 0)
            {
                var ownerWin = mainWindows.LastOrDefault(o => o.IsActive);
                if (ownerWin != null)
                {
                    return ownerWin;
                }
            }

            {
                var ownerWin = activeWindow.LastOrDefault(o => o.IsActive);
                if (ownerWin != null)
                {
                    return ownerWin;
                }
            }

            if (workSpaceWindows != null && workSpaceWindows.Count > 0)
            {
                var ownerWin = workSpaceWindows.LastOrDefault();
                if (ownerWin != null)
                {
                    return ownerWin;
                }
            }

            if (mainWindows != null && mainWindows.Count > 0)
            {
                var ownerWin = mainWindows.LastOrDefault();
                if (ownerWin != null)
                {
                    return ownerWin;
                }
            }

            return activeWindow.FirstOrDefault();
        }

        public static void OpenURL(string url)
        {
            try
            {
                // Shell execution hands the URL to its default handler, such as the browser;
                // failures go only to Logger.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception error)
            {
                Logger(error.Message);
            }
        }

        /// <summary>
        /// Keeps a single preferences window in the Preferences field. An open window is activated
        /// and switched to the tab, and onLoaded runs at once; a new window runs onLoaded only
        /// after its Loaded event. The callback's return value is not used.
        /// </summary>
        public static void ShowPreferences(PreferencesWindow.PreferencesTab tab = PreferencesWindow.PreferencesTab.General, Func<PreferencesWindow, bool> onLoaded = null)
        {
            if (Preferences != null)
            {
                SystemService.ActivateWindow(Preferences);
                Preferences.SelectTab(tab);
                onLoaded?.Invoke(Preferences);
            }
            else
            {
                var window = new PreferencesWindow();
                window.SelectTab(tab);
                window.Loaded += (o, e) =>
                {
                    onLoaded?.Invoke(window);
                };
                window.Show();
                // The field is assigned after Show, so during the first Show the field still reads
                // null.
                Preferences = window;
            }
        }

        #endregion
    }
}
