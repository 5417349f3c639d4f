using System;
using System.Runtime.InteropServices;

namespace MelsaVel.Source.Drivers.SQL.Base
{
    /// <summary>
    /// Reads the array mysql_fetch_lengths returns: one C unsigned long per column, 4 bytes on
    /// Windows and 8 bytes on 64-bit Linux and macOS.
    /// </summary>
    internal static class MySQLNativeLengths
    {
        public static unsafe void Copy(IntPtr source, int[] destination)
        {
            var lengths = (CULong*)source;
            for (int index = 0; index < destination.Length; index++)
            {
                destination[index] = (int)lengths[index].Value;
            }
        }
    }
}
