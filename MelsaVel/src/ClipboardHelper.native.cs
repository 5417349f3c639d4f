/*
 * Declares the ole32 entry points the clipboard worker uses. The int returns are HRESULTs, where
 * negative means failure, and OleInitialize must succeed on a thread before clipboard calls are
 * made there.
 */
using System;
using System.Runtime.InteropServices;

public static partial class ClipboardHelper
{
    [DllImport("ole32.dll")]
    private static extern int OleInitialize(IntPtr reserved);

    [DllImport("ole32.dll")]
    private static extern void OleUninitialize();

    [DllImport("ole32.dll")]
    private static extern int OleSetClipboard(
        [MarshalAs(UnmanagedType.Interface)]
        System.Runtime.InteropServices.ComTypes.IDataObject dataObject);

    [DllImport("ole32.dll")]
    private static extern int OleFlushClipboard();

    [DllImport("ole32.dll")]
    private static extern int OleIsCurrentClipboard(
        [MarshalAs(UnmanagedType.Interface)]
        System.Runtime.InteropServices.ComTypes.IDataObject dataObject);
}
