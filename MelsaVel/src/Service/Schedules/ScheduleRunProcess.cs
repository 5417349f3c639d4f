using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MelsaVel.Source.Service.Sync;

namespace MelsaVel.Source.Service.Schedules;

/// <summary>
/// A program a schedule runs without a window: its output and error streams are handed to
/// readers on their own threads, and the exit handler runs once both are read to the end.
/// </summary>
internal sealed class ScheduleRunProcess
{
    private readonly Process process;
    private int stopped;

    private ScheduleRunProcess(Process process)
    {
        this.process = process;
    }

    public bool HasExited
    {
        get
        {
            try
            {
                return process.HasExited;
            }
            catch (InvalidOperationException)
            {
                return true;
            }
        }
    }

    /// <summary>True once Stop was called.</summary>
    public bool IsStopped => Volatile.Read(ref stopped) != 0;

    /// <summary>Starts the program; throws when it cannot be started.</summary>
    public static ScheduleRunProcess Start(ProcessStartInfo info, Action<StreamReader> output, Action<StreamReader> error, Action<int> exited)
    {
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        info.RedirectStandardInput = true;
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        var process = Process.Start(info) ?? throw new InvalidOperationException(info.FileName);
        // Nothing is ever typed in, so a program that asks for input reads end of file instead of waiting.
        process.StandardInput.Close();
        var run = new ScheduleRunProcess(process);
        var reading = new[]
        {
            Task.Run(() => output(process.StandardOutput)),
            Task.Run(() => error(process.StandardError)),
        };
        Task.Run(() =>
        {
            process.WaitForExit();
            try
            {
                Task.WaitAll(reading);
            }
            catch (AggregateException)
            {
            }
            exited(process.ExitCode);
        });
        return run;
    }

    /// <summary>Reads a stream to its end, throwing the bytes away, so the program never blocks on a full pipe.</summary>
    public static void Drain(Stream stream)
    {
        try
        {
            stream.CopyTo(Stream.Null);
        }
        catch (IOException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>Ends the program and the programs it started.</summary>
    public void Stop()
    {
        Interlocked.Exchange(ref stopped, 1);
        try
        {
            if (!process.HasExited) process.Kill(true);
        }
        catch (Exception)
        {
        }
    }
}

/// <summary>Files a run writes that only the current user may open.</summary>
internal static class ScheduleRunFiles
{
    /// <summary>Full control for the current user alone, nothing inherited.</summary>
    public static FileSecurity PrivateFileSecurity()
    {
        var security = new FileSecurity();
        if (!OperatingSystem.IsWindows()) return security;
        using var identity = WindowsIdentity.GetCurrent();
        if (identity.User == null) return security;
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new FileSystemAccessRule(identity.User, FileSystemRights.FullControl, AccessControlType.Allow));
        return security;
    }

    /// <summary>Creates a new file only the current user may open; fails when the file is there already.</summary>
    public static FileStream CreatePrivateFile(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            return new FileInfo(path).Create(FileMode.CreateNew, FileSystemRights.Read | FileSystemRights.Write | FileSystemRights.Delete | FileSystemRights.Synchronize,
                FileShare.Read, 4096, FileOptions.None, PrivateFileSecurity());
        }
        return new FileStream(path, new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
            Share = FileShare.Read,
            UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
        });
    }

    /// <summary>Writes the bytes into a new private file.</summary>
    public static void WriteNewPrivateFile(string path, byte[] contents)
    {
        using var file = CreatePrivateFile(path);
        file.Write(contents, 0, contents.Length);
    }

    /// <summary>Removes a work folder and everything in it, ignoring failures.</summary>
    public static void TryDeleteFolder(string path)
    {
        if (string.IsNullOrEmpty(path)) return;
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, true);
        }
        catch (Exception)
        {
        }
    }
}

/// <summary>The schedules' own folders and files, kept to the current user.</summary>
internal static class ScheduleFiles
{
    /// <summary>Creates the folder (if needed) so only the current user can open it. Throws when it cannot.</summary>
    public static void CreatePrivateFolder(string path) => SyncFiles.CreatePrivateFolder(path);

    /// <summary>Takes every other user's access to the file away.</summary>
    public static void MakePrivate(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            new FileInfo(path).SetAccessControl(ScheduleRunFiles.PrivateFileSecurity());
            return;
        }
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }
}

/// <summary>One run of a schedule, backup or sync, as the run queue drives it.</summary>
internal interface IScheduledRun
{
    BackupSchedule Schedule { get; }

    BackupRun Run { get; }

    BackupRunLog Log { get; }

    Action<BackupRun> OnFinish { get; set; }

    void Start();

    void Cancel();

    /// <summary>Stops the run because the app is quitting; the completion runs once it has stopped.</summary>
    void Interrupt(Action completion);
}

/// <summary>
/// Runs a schedule's before or after script with the run's variables in its environment, line by
/// line into the log, stopping it when it takes longer than its timeout.
/// </summary>
internal sealed class ScriptHookRunner
{
    /// <summary>How a script ended: its exit status, and whether it was stopped for taking too long.</summary>
    internal sealed record Result(int Status, bool TimedOut)
    {
        public bool Succeeded => Status == 0 && !TimedOut;
    }

    private ScheduleRunProcess process;
    private string scriptFile;
    private int finished;
    private bool isCancelled;

    /// <summary>A duration as the schedules show it: seconds under two minutes, minutes under two hours, then hours.</summary>
    public static string Duration(double seconds)
    {
        if (seconds < 120) return string.Format(Localizer.Localized("Sync_n_s"), (int)seconds);
        if (seconds < 7200) return string.Format(Localizer.Localized("Sync_n_min"), (int)(seconds / 60));
        return string.Format(Localizer.Localized("Sync_n_h"), (int)(seconds / 3600));
    }

    public void Run(string script, Dictionary<string, string> environment, double timeout, Action<string> line, Action<Result> completion)
    {
        var timedOut = false;
        void Finish(int status)
        {
            if (Interlocked.Exchange(ref finished, 1) != 0) return;
            if (scriptFile != null)
            {
                SyncFiles.TryDelete(scriptFile);
            }
            var result = new Result(status, timedOut);
            SyncMain.Async(() => completion(result));
        }

        ProcessStartInfo info;
        try
        {
            // The script is saved to a private file and run by the system shell, so it can span
            // several lines.
            var windows = OperatingSystem.IsWindows();
            scriptFile = Path.Combine(Path.GetTempPath(), "melsavel-script-" + Guid.NewGuid().ToString("N") + (windows ? ".cmd" : ".sh"));
            ScheduleRunFiles.WriteNewPrivateFile(scriptFile, new UTF8Encoding(false).GetBytes(windows ? "@echo off\r\n" + script.Replace("\r\n", "\n").Replace("\n", "\r\n") : script));
            info = windows ? new ProcessStartInfo("cmd.exe", "/C \"" + scriptFile + "\"") : new ProcessStartInfo("/bin/sh", scriptFile);
            foreach (var entry in environment) info.EnvironmentVariables[entry.Key] = entry.Value;
        }
        catch (Exception error)
        {
            line(error.Message);
            Finish(-1);
            return;
        }

        try
        {
            process = ScheduleRunProcess.Start(info, reader => ReadLines(reader, line), reader => ReadLines(reader, line), status => Finish(isCancelled || process?.IsStopped == true && !timedOut ? -1 : status));
        }
        catch (Exception error)
        {
            line(error.Message);
            Finish(-1);
            return;
        }
        var running = process;
        Task.Delay(TimeSpan.FromSeconds(Math.Max(1, timeout))).ContinueWith(_ =>
        {
            if (running.HasExited) return;
            timedOut = true;
            running.Stop();
        }, TaskScheduler.Default);
    }

    /// <summary>Stops the script; its completion still runs, as failed.</summary>
    public void Cancel()
    {
        isCancelled = true;
        process?.Stop();
    }

    private static void ReadLines(StreamReader reader, Action<string> line)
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
