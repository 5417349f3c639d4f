/*
 * Test helpers: a logger that keeps the bridge's log lines in a concurrent queue so they can be
 * printed, a fresh temp directory for each call, a fake app process, and a timeout wrapper for
 * awaited tasks.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using MelsaVel.Source.MCP;

namespace MelsaVel.Bridge.Tests
{
    /// <summary>Keeps the bridge's log lines so a failing test can show them.</summary>
    sealed class ListLogger : IMCPBridgeLogger
    {
        public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();

        public void Log(MCPBridgeLogLevel level, string message) => Lines.Enqueue(level + ": " + message);

        public override string ToString() => string.Join("\n", Lines);
    }

    static class Support
    {
        public static string TempDir()
        {
            // A new GUID in "N" form gives each call its own directory.
            string dir = Path.Combine(Path.GetTempPath(), "melsavel-bridge-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>A live process whose name is MelsaVel: a copy of sleep under that name.</summary>
        public static Process StartFakeApp(string dir)
        {
            string exe = Path.Combine(dir, "MelsaVel");
            // File.Copy throws if the file already exists, so this runs once per directory; it
            // needs /bin/sleep.
            File.Copy("/bin/sleep", exe);
            // The argument 60 keeps the process alive for 60 seconds.
            return Process.Start(new ProcessStartInfo(exe, "60") { UseShellExecute = false });
        }

        public static async Task<T> Within<T>(Task<T> task, int seconds = 10)
        {
            // If the delay finishes first, the test fails with a timeout, but the task itself
            // keeps running.
            if (await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(seconds))) != task)
            {
                throw new TimeoutException("no answer within " + seconds + " s");
            }
            // Awaiting the finished task returns its result or rethrows its exception.
            return await task;
        }
    }
}
