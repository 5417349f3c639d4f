using System;
using System.IO;
using System.Text;

namespace MelsaVel.Source.Service.Schedules;

/// <summary>Splits a program's output into lines as it arrives, including a last line without a newline.</summary>
internal static class ScheduleLineBuffer
{
    public static void ReadLines(Stream stream, Action<string> line)
    {
        var pending = new MemoryStream();
        var buffer = new byte[64 * 1024];
        try
        {
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                var start = 0;
                for (var index = 0; index < read; index++)
                {
                    // A carriage return also ends a line, so progress a tool redraws in place is shown line by line.
                    if (buffer[index] != (byte)'\n' && buffer[index] != (byte)'\r') continue;
                    pending.Write(buffer, start, index - start);
                    if (pending.Length > 0) line(Encoding.UTF8.GetString(pending.GetBuffer(), 0, (int)pending.Length));
                    pending.SetLength(0);
                    start = index + 1;
                }
                pending.Write(buffer, start, read - start);
            }
        }
        catch (IOException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
        if (pending.Length > 0) line(Encoding.UTF8.GetString(pending.GetBuffer(), 0, (int)pending.Length));
    }
}
