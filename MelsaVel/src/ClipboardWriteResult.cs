/*
 * Carries the status of a write and a readable detail message for the caller.
 */
using System;
using System.Runtime.InteropServices;

internal sealed class ClipboardWriteResult
{
    internal ClipboardWriteResult(
        ClipboardWriteStatus status,
        int hResult = 0,
        string message = null)
    {
        Status = status;
        // Detail takes the given message first, then the system text for hResult, then a generic
        // text. A nonzero code is appended in hex, so -1 adds " (HRESULT 0xFFFFFFFF)".
        Exception exception = hResult == 0
            ? null : Marshal.GetExceptionForHR(hResult);

        Detail = message
            ?? (exception != null ? exception.Message : null)
            ?? "The clipboard operation failed.";

        if (hResult != 0)
            Detail = Detail + string.Format(" (HRESULT 0x{0:X8})", (uint)hResult);
    }

    internal ClipboardWriteStatus Status { get; }
    internal string Detail { get; }
}
