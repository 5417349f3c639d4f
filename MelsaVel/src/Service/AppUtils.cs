/*
 * Hands a file path to an already running instance of the same program and provides small shell
 * and UI helpers. CheckAndSendPathToRunningApplication finds another process with this process's
 * name. It locates that process's WPF top-level window by enumerating desktop windows, then posts
 * the path through WM_COPYDATA; the receiving instance reads it back with GetCopyDataMessage. The
 * other helpers open Explorer at a file, test whether a plist parses, show the post-export prompt
 * backed by a persisted setting, and query desktop composition.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using MelsaVel.Source.Windows;
using static MelsaVel.Source.Windows.AppDelegate;
using Window = System.Windows.Window;

namespace MelsaVel.Source.Service
{
    public class AppUtils
    {
        public delegate bool EnumWindowsProc(IntPtr hWnd, int lParam);

        [DllImport("user32.dll")]
        private static extern bool SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, ref COPYDATASTRUCT lParam);
    
        [DllImport("user32.dll")]
        private static extern bool EnumDesktopWindows(IntPtr hDesktop, EnumWindowsProc ewp, int lParam);
    
        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId);

        [DllImport("user32.dll")]
        private static extern uint GetWindowTextLength(IntPtr hWnd);
    
        [DllImport("user32.dll")]
        private static extern uint GetWindowText(IntPtr hWnd, StringBuilder lpString, uint nMaxCount);
    
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern bool GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);
    
        [DllImport("user32.dll")]
        public static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        
        [DllImport("dwmapi.dll")]
        private static extern int DwmIsCompositionEnabled(out bool enabled);
        
        public const int GWL_EXSTYLE = -20;
        public const uint WS_EX_APPWINDOW = 0x00040000;
        public static uint WM_COPYDATA = (uint) 0x004A;
        public static uint WM_NCHITTEST = (uint) 0x0084;

        /// <summary>
        /// True only when the WS_EX_APPWINDOW bit is set in the window's extended style.
        /// </summary>
        public static bool IsApplicationWindow(IntPtr hWnd) => (GetWindowLong(hWnd, GWL_EXSTYLE) & WS_EX_APPWINDOW) != 0;

        public static IntPtr GetWindowHandle(int pid, string title)
        {
            var handle = IntPtr.Zero;

            // Returning false stops EnumDesktopWindows, so the first match wins; the captured
            // handle stays IntPtr.Zero when nothing matches.
            EnumWindowsProc callback = (hWnd, lParam) =>
            {
                try
                {
                    GetWindowThreadProcessId(hWnd, out var processId);

                    if (pid == processId)
                    {
                        var sb = new StringBuilder(256);
                        if (GetClassName(hWnd, sb, 256))
                        {
                            // Capacity is the title length plus one for the terminating null, e.g.
                            // a 4-character title gives capacity 5.
                            var buff = new StringBuilder((int) GetWindowTextLength(hWnd) + 1);
                            GetWindowText(hWnd, buff, (uint)buff.Capacity);
                            var wTitle = (buff.ToString());
                            var className = (sb.ToString());

                            // The title must match exactly, the class name must start with the WPF
                            // "HwndWrapper" prefix, and the window must carry the app-window
                            // style.
                            if (title == wTitle && className.StartsWith("HwndWrapper") &&
                                IsApplicationWindow(hWnd))
                            {
                                handle = hWnd;
                                return false;
                            }
                        }
                    }

                    return true;
                }
                catch
                {
                    handle = hWnd;
                    return false;
                }
            };
            // IntPtr.Zero selects the desktop of the calling thread.
            EnumDesktopWindows(IntPtr.Zero, callback, 0);
            return handle;
        }

        public static void SendMessage(string message, IntPtr handle)
        {
            COPYDATASTRUCT cds;
            cds.lpData = message;
            cds.dwData = handle;
            // cbData is the character count plus one, e.g. an 8-character path gives 9; dwData
            // carries the target window handle itself.
            cds.cbData = cds.lpData.Length + 1;
            SendMessage(handle, AppUtils.WM_COPYDATA, IntPtr.Zero, ref cds);
        }

        public static bool CheckAndSendPathToRunningApplication(string filePath)
        {
            // False means no other instance with a matching window was found, so the caller
            // carries on itself.
            var handle = GetInactiveWindowHandle();
            if (handle == IntPtr.Zero)
            {
                return false;
            }
            SendMessage(filePath, handle);
            return true;
        }

        private static IntPtr GetInactiveWindowHandle()
        {
            var currentProcess = Process.GetCurrentProcess();
            // Ordinal name comparison; if several other instances exist, only the first one
            // enumerated is considered.
            var targetProcess = Process.GetProcesses()
                .Where(process =>
                    process.Id != currentProcess.Id &&
                    process.ProcessName.Equals(currentProcess.ProcessName, StringComparison.Ordinal))
                .FirstOrDefault();
            
            // The other instance must already have a main window, whose title is then used to pick
            // out its exact WPF window.
            if (targetProcess != null && targetProcess.MainWindowHandle != IntPtr.Zero)
            {
                return GetWindowHandle(targetProcess.Id, targetProcess.MainWindowTitle);
            }

            return IntPtr.Zero;
        }

        public static string GetCopyDataMessage(IntPtr param)
        {
            // param is the lParam of a received WM_COPYDATA message; the marshalled struct's
            // lpData holds the sent string.
            var cds = (COPYDATASTRUCT) Marshal.PtrToStructure(param, typeof(COPYDATASTRUCT));
            return cds.lpData;
        }

        public static void OpenContainingFolder(string path)
        {
            // "/select," makes Explorer open the parent folder with the item highlighted; the
            // quotes keep paths with spaces intact.
            var argument = string.Format("/select, \"{0}\"", path);
            Process.Start("explorer.exe", argument);
        }

        public static bool IsPlistOk(string path)
        {
            try
            {
                // Only parse success matters: the parsed result is discarded and any exception
                // yields false.
                PlistCS.Plist.readPlist(path);
                return true;
            }
            catch
            {
                return false;
            }
        }
        
        public static void RequestOpenContainingFolder(Func<string> getFilePath, Window owner = null)
        {
            // When suppressed, no prompt is shown and getFilePath is never invoked.
            if (AppDelegate.AppSetting.HideOpenContainingFolderAfterExport)
            {
                return;
            }
            
            var path = getFilePath();
            // The buttons map as follows: Ok is "Close", No is "Don't show this again", and Cancel
            // is "Open containing folder".
            var res  = Alert.Show(Localizer.Localized("Export_completed_successfully"), Localizer.Localized("Success"), new AlertOption()
            {
                Owner = owner, 
                ButtonType = MessageBoxButton.YesNoCancel,
                OkTitle = Localizer.Localized("Close"),
                NoTitle = Localizer.Localized("Dont_show_this_again"),
                NoWidth = 160,
                CancelTitle = Localizer.Localized("Open_containing_folder_dots"),
                CancelWidth = 160,
                AlertWidth = 660,
            });

            if (res == MessageBoxResult.Cancel)
            {
                TransferOperation.OpenFolder(path);
            }
            else if (res == MessageBoxResult.No)
            {
                // The setting is saved immediately, so the prompt stays hidden on later exports.
                AppDelegate.AppSetting.HideOpenContainingFolderAfterExport = true;
                AppDelegate.AppSetting.Save();
            }
        }

        public static bool IsDwmCompositionEnabled()
        {
            try
            {
                bool result = false;
                // Both a zero HRESULT and a true flag are required; the non-short-circuit & still
                // evaluates both sides, and any exception, such as dwmapi.dll failing to load,
                // gives false.
                return DwmIsCompositionEnabled(out result) == 0 & result;
            }
            catch
            {
                return false;
            }
        }
    }
}
