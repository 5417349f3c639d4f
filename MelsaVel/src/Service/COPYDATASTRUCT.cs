using System;
using System.Runtime.InteropServices;

namespace MelsaVel.Source.Service
{
    /// <summary>
    /// The Win32 COPYDATASTRUCT that WM_COPYDATA carries between running copies of the app: the
    /// text travels in lpData (a NUL-terminated string, UTF-8 as the senders count it), cbData
    /// gives its size with the terminator, dwData a value of the sender's choice.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct COPYDATASTRUCT
    {
        public IntPtr dwData;
        public int cbData;
        [MarshalAs(UnmanagedType.LPUTF8Str)]
        public string lpData;
    }
}
