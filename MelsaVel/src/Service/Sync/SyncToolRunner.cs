using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MelsaVel.Source.Service.Sync;

/// <summary>
/// Runs one dump or restore tool on this PC as an invocation describes it: arguments,
/// environment, input from a file, output into a file, and every other line of output handed on.
/// </summary>
internal sealed class SyncToolRunner
{
    private readonly SyncToolInvocation invocation;
    private readonly string folder;
    private Process process;
    private int cancelled;

    public SyncToolRunner(SyncToolInvocation invocation, string folder)
    {
        this.invocation = invocation;
        this.folder = folder;
    }

    private static readonly Lazy<string> linkedTools = new Lazy<string>(LinkSystemTools);

    /// <summary>
    /// The folder of the dump_X.exe and restore_X.exe tools: on Windows the ones the app ships
    /// beside it; elsewhere a folder of links to the system's client tools under the same names.
    /// </summary>
    public static string ToolsFolder => OperatingSystem.IsWindows() ? Path.Combine(AppContext.BaseDirectory, "Tools") : linkedTools.Value;

    /// <summary>
    /// Links each bundled tool name to the installed client of the same major version: Debian
    /// keeps pg_dump and pg_restore of each PostgreSQL version in /usr/lib/postgresql/N/bin, and
    /// mysqldump and mysql (or their MariaDB names) in /usr/bin.
    /// </summary>
    private static string LinkSystemTools()
    {
        var folder = Path.Combine(global::MelsaVel.Libraries.Constants.HomePath, "Tools");
        try
        {
            Directory.CreateDirectory(folder);
            foreach (var version in new Drivers.PostgreSQL.PGDatabase().VersionsSupported().Values)
            {
                var major = version.Substring("pg_".Length).Split('.')[0];
                var bin = Path.Combine("/usr/lib/postgresql", major, "bin");
                Link(folder, "dump_" + version + ".exe", Path.Combine(bin, "pg_dump"));
                Link(folder, "restore_" + version + ".exe", Path.Combine(bin, "pg_restore"));
            }
            var dump = new[] { "/usr/bin/mysqldump", "/usr/bin/mariadb-dump" }.FirstOrDefault(File.Exists);
            var client = new[] { "/usr/bin/mysql", "/usr/bin/mariadb" }.FirstOrDefault(File.Exists);
            foreach (var version in new Drivers.MySQL.MSDatabase().VersionsSupported().Values)
            {
                if (dump != null) Link(folder, "dump_" + version + ".exe", dump);
                if (client != null) Link(folder, "restore_" + version + ".exe", client);
            }
        }
        catch (Exception error)
        {
            global::MelsaVel.Source.Windows.AppDelegate.Logger("Sync tools: " + error.Message);
        }
        return folder;
    }

    private static void Link(string folder, string name, string target)
    {
        var path = Path.Combine(folder, name);
        if (!File.Exists(target) || File.Exists(path)) return;
        File.CreateSymbolicLink(path, target);
    }

    /// <summary>PATH with the tools folder first, so an older tool finds the runtime libraries shipped beside it.</summary>
    public static string RuntimePath() => ToolsFolder + Path.PathSeparator + (Environment.GetEnvironmentVariable("PATH") ?? "");

    /// <summary>An argument quoted for a Windows command line, as the C runtime splits it back.</summary>
    public static string QuoteArgument(string argument)
    {
        if (argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0) return argument;
        var builder = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var c in argument)
        {
            if (c == '\\')
            {
                backslashes++;
                continue;
            }
            // Backslashes before a quote are doubled, and the quote escaped.
            builder.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
            backslashes = 0;
            builder.Append(c);
        }
        builder.Append('\\', backslashes * 2);
        return builder.Append('"').ToString();
    }

    /// <summary>Takes the complete lines out of the bytes received so far, leaving a partial last line.</summary>
    public static List<string> TakeLines(List<byte> pending)
    {
        var lines = new List<string>();
        var start = 0;
        for (var index = 0; index < pending.Count; index++)
        {
            if (pending[index] != (byte)'\n') continue;
            lines.Add(SyncSwiftText.Decode(pending.GetRange(start, index - start).ToArray(), 0, index - start).TrimEnd('\r'));
            start = index + 1;
        }
        pending.RemoveRange(0, start);
        return lines;
    }

    /// <summary>
    /// Starts the tool. Whether it started, and its exit status: null when it was stopped or could
    /// not be started.
    /// </summary>
    public (bool DidStart, Task<int?> Exit) Run(Action<string> line)
    {
        var info = new ProcessStartInfo(Path.Combine(folder, invocation.Executable))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = invocation.WorkingDirectory ?? folder,
        };
        foreach (var argument in invocation.Arguments) info.ArgumentList.Add(argument);
        foreach (var entry in invocation.Environment) info.EnvironmentVariables[entry.Key] = entry.Value;
        try
        {
            process = Process.Start(info);
        }
        catch (Exception error)
        {
            line(error.Message);
            return (false, Task.FromResult<int?>(null));
        }
        if (process == null) return (false, Task.FromResult<int?>(null));
        var running = process;
        var feeding = Task.Run(() => Feed(running, line));
        var output = Task.Run(() => Output(running, line));
        var errors = Task.Run(() => Lines(running.StandardError, line));
        var exit = Task.Run(() =>
        {
            running.WaitForExit();
            try
            {
                Task.WaitAll(feeding, output, errors);
            }
            catch (AggregateException)
            {
            }
            return Volatile.Read(ref cancelled) != 0 ? null : (int?)running.ExitCode;
        });
        return (true, exit);
    }

    /// <summary>Stops the tool and what it started; its exit then reports null.</summary>
    public void Cancel()
    {
        Interlocked.Exchange(ref cancelled, 1);
        try
        {
            if (process is { HasExited: false } running) running.Kill(true);
        }
        catch (Exception)
        {
        }
    }

    private void Feed(Process running, Action<string> line)
    {
        try
        {
            using var input = running.StandardInput.BaseStream;
            if (invocation.StdinPrefix is { } prefix)
            {
                var bytes = new UTF8Encoding(false).GetBytes(prefix);
                input.Write(bytes, 0, bytes.Length);
            }
            if (invocation.StdinFile is { } file)
            {
                using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                source.CopyTo(input, 1024 * 1024);
            }
        }
        catch (IOException)
        {
            // The tool closed its input, or ended.
        }
        catch (Exception error)
        {
            line(error.Message);
        }
    }

    private void Output(Process running, Action<string> line)
    {
        if (invocation.StdoutFile is not { } file)
        {
            Lines(running.StandardOutput, line);
            return;
        }
        try
        {
            using var output = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.Read);
            running.StandardOutput.BaseStream.CopyTo(output, 1024 * 1024);
        }
        catch (Exception error)
        {
            line(error.Message);
            ScheduleDrain(running.StandardOutput.BaseStream);
        }
    }

    private static void ScheduleDrain(Stream stream)
    {
        try
        {
            stream.CopyTo(Stream.Null);
        }
        catch (Exception)
        {
        }
    }

    private static void Lines(StreamReader reader, Action<string> line)
    {
        try
        {
            string text;
            while ((text = reader.ReadLine()) != null) line(text);
        }
        catch (IOException)
        {
        }
    }
}
