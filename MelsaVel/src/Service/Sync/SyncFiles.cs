using System;
using System.IO;
using System.IO.Compression;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace MelsaVel.Source.Service.Sync;

/// <summary>
/// File chores of a copy or backup: private work folders, ASCII folders for tools and native
/// libraries that cannot open other paths, moving outputs into place, and deleting leftovers.
/// </summary>
internal static class SyncFiles
{
    /// <summary>Where ASCII-only work folders are made: the temporary folder when its path is ASCII, else the machine's shared data folder.</summary>
    public static string ASCIIFolderParent
    {
        get
        {
            var temp = Path.GetTempPath();
            if (SyncCommandBuilder.IsAscii(temp)) return temp;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MelsaVel", "Temp");
        }
    }

    /// <summary>Makes a new private folder with an ASCII path, named by the prefix and a random part; null when none can be made.</summary>
    public static string MakeASCIIFolder(string prefix)
    {
        var parent = ASCIIFolderParent;
        if (!SyncCommandBuilder.IsAscii(parent)) return null;
        try
        {
            Directory.CreateDirectory(parent);
            var path = Path.Combine(parent, prefix + Guid.NewGuid().ToString("N"));
            CreatePrivateFolder(path);
            return path;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Creates the folder so only the current user can open it. Throws when it cannot.</summary>
    public static void CreatePrivateFolder(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            var info = Directory.CreateDirectory(path);
            using var identity = WindowsIdentity.GetCurrent();
            if (identity.User == null) return;
            var security = new DirectorySecurity();
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new FileSystemAccessRule(identity.User, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            info.SetAccessControl(security);
            return;
        }
        Directory.CreateDirectory(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    /// <summary>True when the path is a symbolic link or another reparse point.</summary>
    public static bool IsLink(string path)
    {
        try
        {
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>The final target of a link, or the path itself when it is no link or cannot be resolved.</summary>
    public static string ResolvingLinks(string path)
    {
        try
        {
            FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
            return info.ResolveLinkTarget(true)?.FullName ?? path;
        }
        catch (Exception)
        {
            return path;
        }
    }

    /// <summary>Deletes a file or folder when it is there, ignoring failures.</summary>
    public static void TryDelete(string path)
    {
        if (string.IsNullOrEmpty(path)) return;
        try
        {
            if (Directory.Exists(path) && !IsLink(path)) Directory.Delete(path, true);
            else File.Delete(path);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Deletes the file now, or retries in the background while another process still holds it open.</summary>
    public static void DeleteWhenFree(string path)
    {
        Task.Run(async () =>
        {
            for (var attempt = 0; attempt < 60; attempt++)
            {
                try
                {
                    if (!File.Exists(path)) return;
                    File.Delete(path);
                    return;
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
                await Task.Delay(TimeSpan.FromSeconds(1));
            }
        });
    }

    /// <summary>Bytes free on the volume holding the folder; long.MaxValue when unknown.</summary>
    public static long FreeBytes(string folder)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(ResolvingLinks(folder)));
            if (string.IsNullOrEmpty(root)) return long.MaxValue;
            return new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception)
        {
            return long.MaxValue;
        }
    }

    /// <summary>
    /// Moves the written file to its destination, replacing what is there. Across volumes it is
    /// copied, checking the stop, and the original removed. Returns null on success, else the reason.
    /// </summary>
    public static string PlaceOutput(string written, string destination, SyncCopyStop stop)
    {
        try
        {
            File.Move(written, destination, true);
            return null;
        }
        catch (IOException)
        {
            // Falls through to copying, which also works across volumes.
        }
        catch (Exception exception)
        {
            return exception.Message;
        }

        var partial = destination + ".partial";
        try
        {
            using (var input = new FileStream(written, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var failure = Copy(input, output, stop);
                if (failure != null)
                {
                    output.Dispose();
                    TryDelete(partial);
                    return failure;
                }
            }
            File.Move(partial, destination, true);
            TryDelete(written);
            return null;
        }
        catch (Exception exception)
        {
            TryDelete(partial);
            return exception.Message;
        }
    }

    /// <summary>Inflates a gzip file into the output file. Throws on failure or when stopped.</summary>
    public static void Decompress(string file, string output, SyncCopyStop stop)
    {
        using var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var gzip = new GZipStream(input, CompressionMode.Decompress);
        using var written = new FileStream(output, FileMode.Create, FileAccess.Write, FileShare.None);
        var failure = Copy(gzip, written, stop);
        if (failure != null) throw new OperationCanceledException(failure);
    }

    /// <summary>
    /// The path a native library can open: the path itself when it is code-page text, else a copy
    /// named <paramref name="name"/> in an ASCII folder made once and recorded in <paramref name="folder"/>.
    /// </summary>
    public static string NativeOpenPath(string path, string name, ref string folder)
    {
        if (SyncCommandBuilder.IsCodePageText(path)) return path;
        folder ??= MakeASCIIFolder("melsavel-open-");
        if (folder == null) return path;
        try
        {
            var copy = Path.Combine(folder, name);
            File.Copy(path, copy, true);
            return copy;
        }
        catch (Exception)
        {
            return path;
        }
    }

    /// <summary>Removes the folder NativeOpenPath made, if any.</summary>
    public static void RemoveNativeOpenFolder(string folder)
    {
        if (folder != null) TryDelete(folder);
    }

    static string Copy(Stream input, Stream output, SyncCopyStop stop)
    {
        var buffer = new byte[1024 * 1024];
        while (true)
        {
            if (stop?.IsSet == true) return Localizer.Localized("Sync_cancelled");
            var read = input.Read(buffer, 0, buffer.Length);
            if (read <= 0) return null;
            output.Write(buffer, 0, read);
        }
    }
}

/// <summary>A flag a running file copy checks between blocks, set to stop it.</summary>
internal sealed class SyncCopyStop
{
    private int set;

    public bool IsSet => Volatile.Read(ref set) != 0;

    public void Set() => Interlocked.Exchange(ref set, 1);
}
