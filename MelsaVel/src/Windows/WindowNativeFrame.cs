using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;

namespace MelsaVel.Source.Windows
{
    /// <summary>
    /// Sizes of a window's native frame: the client area the content gets, the inset a custom
    /// chrome draws the frame into, and a minimum size given for the content rather than the
    /// whole window. Sizes are in device-independent units.
    /// </summary>
    public static class WindowNativeFrame
    {
        private const int WM_GETMINMAXINFO = 0x0024;
        private const int GWL_STYLE = -16;
        private const int GWL_EXSTYLE = -20;

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left, Top, Right, Bottom;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int X, Y;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MINMAXINFO
        {
            public POINT ptReserved, ptMaxSize, ptMaxPosition, ptMinTrackSize, ptMaxTrackSize;
        }

        [DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern bool AdjustWindowRectEx(ref RECT lpRect, int dwStyle, bool bMenu, int dwExStyle);

        /// <summary>The width of the client area, or the window's width before it has a handle.</summary>
        public static double GetContentAreaWidth(Window window)
        {
            IntPtr handle = new WindowInteropHelper(window).Handle;
            if (handle == IntPtr.Zero || !GetClientRect(handle, out RECT client))
                return window.ActualWidth;
            return ToDip(window, new Point(client.Right - client.Left, 0)).X;
        }

        /// <summary>
        /// The part of the client area a custom chrome leaves to the resize frame; none for a
        /// window with the standard frame.
        /// </summary>
        public static Thickness GetFrameContentInset(Window window)
        {
            WindowChrome chrome = WindowChrome.GetWindowChrome(window);
            return chrome == null ? new Thickness(0) : chrome.ResizeBorderThickness;
        }

        /// <summary>
        /// Keeps the window from being sized smaller than the given client area plus its frame.
        /// Needs the window's handle (call it from SourceInitialized or later).
        /// </summary>
        public static void SetMinimumContentSize(Window window, double width, double height)
        {
            IntPtr handle = new WindowInteropHelper(window).Handle;
            HwndSource source = HwndSource.FromHwnd(handle);
            if (source == null) return;
            source.AddHook((IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
            {
                if (msg != WM_GETMINMAXINFO) return IntPtr.Zero;
                Point device = ToDevice(window, new Point(width, height));
                var rect = new RECT { Left = 0, Top = 0, Right = (int)Math.Ceiling(device.X), Bottom = (int)Math.Ceiling(device.Y) };
                AdjustWindowRectEx(ref rect, GetWindowLong(hwnd, GWL_STYLE), false, GetWindowLong(hwnd, GWL_EXSTYLE));
                var info = Marshal.PtrToStructure<MINMAXINFO>(lParam);
                info.ptMinTrackSize.X = Math.Max(info.ptMinTrackSize.X, rect.Right - rect.Left);
                info.ptMinTrackSize.Y = Math.Max(info.ptMinTrackSize.Y, rect.Bottom - rect.Top);
                Marshal.StructureToPtr(info, lParam, false);
                return IntPtr.Zero;
            });
        }

        private static Point ToDip(Visual visual, Point devicePoint)
        {
            PresentationSource source = PresentationSource.FromVisual(visual);
            return source?.CompositionTarget != null ? source.CompositionTarget.TransformFromDevice.Transform(devicePoint) : devicePoint;
        }

        private static Point ToDevice(Visual visual, Point dipPoint)
        {
            PresentationSource source = PresentationSource.FromVisual(visual);
            return source?.CompositionTarget != null ? source.CompositionTarget.TransformToDevice.Transform(dipPoint) : dipPoint;
        }
    }
}
