namespace MelsaVel.Source.Windows.Sync;

using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

/// <summary>
/// Flashes the window's taskbar button until the window is brought forward.
/// </summary>
internal static class SyncTaskbarFlash
{
    /// <summary>
    /// Flash caption and button (0x1 | 0x2) with a timer (0x4), stopping when the window comes to
    /// the foreground (0x8).
    /// </summary>
    private const uint Flags = 0x1 | 0x2 | 0x4 | 0x8; // FLASHW_ALL | FLASHW_TIMERNOFG

    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FLASHWINFO info);

    [StructLayout(LayoutKind.Sequential)]
    private struct FLASHWINFO
    {
        public uint cbSize;
        public IntPtr hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }

    /// <summary>Keeps the taskbar button flashing until the window is brought forward again.</summary>
    public static void Flash(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        // Without a handle, for example before the window is shown, there is nothing to flash.
        if (hwnd == IntPtr.Zero) return;
        var info = new FLASHWINFO
        {
            cbSize = (uint)Marshal.SizeOf(typeof(FLASHWINFO)),
            hwnd = hwnd,
            dwFlags = Flags,
            uCount = uint.MaxValue,
            dwTimeout = 0
        };
        FlashWindowEx(ref info);
    }
}
