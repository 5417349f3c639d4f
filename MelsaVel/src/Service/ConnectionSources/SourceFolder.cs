using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Service.ConnectionSources
{
    /// <summary>
    /// File work on a source's folder. The folder may sit on a share or a synced drive that stops
    /// answering, so each look at it gives up after Timeout rather than holding the caller; a look
    /// that gave up counts as unknown (or as a failed read or write).
    /// </summary>
    internal static class SourceFolder
    {
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(2);

        private static bool Within<T>(Func<T> work, out T result)
        {
            var task = Task.Run(work);
            try
            {
                if (task.Wait(Timeout))
                {
                    result = task.Result;
                    return true;
                }
            }
            catch (AggregateException) { }
            result = default(T);
            return false;
        }

        /// <summary>The folder's full path without a trailing separator, or null when it is no usable path.</summary>
        public static string ComparablePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            try
            {
                var full = System.IO.Path.GetFullPath(path.Trim());
                var root = System.IO.Path.GetPathRoot(full);
                // A drive root keeps its separator ("C:\"); any other folder drops it.
                while (full.Length > (root?.Length ?? 0) && (full.EndsWith("\\") || full.EndsWith("/")))
                    full = full.Substring(0, full.Length - 1);
                return full;
            }
            catch (Exception) { return null; }
        }

        /// <summary>Windows folder names ignore case, so two spellings of one folder are the same folder.</summary>
        public static bool IsSameFolder(string lhs, string rhs)
        {
            var a = ComparablePath(lhs);
            var b = ComparablePath(rhs);
            return a != null && b != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public static bool? ExistsOrUnknown(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder)) return false;
            return Within(() => Directory.Exists(folder), out var exists) ? exists : (bool?)null;
        }

        public static bool Exists(string folder)
        {
            return ExistsOrUnknown(folder) == true;
        }

        /// <summary>Whether a file can be made in the folder, tried with a probe file that is removed again.</summary>
        public static bool? IsWritableOrUnknown(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder)) return false;
            return Within(() =>
            {
                var probe = System.IO.Path.Combine(folder, ".melsavel-write-" + Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) { }
                    return true;
                }
                catch (Exception) { return false; }
                finally
                {
                    try { if (File.Exists(probe)) File.Delete(probe); } catch (Exception) { }
                }
            }, out var writable) ? writable : (bool?)null;
        }

        public static bool IsWritable(string folder)
        {
            return IsWritableOrUnknown(folder) == true;
        }

        /// <summary>The file's stamp, or null when it can't be looked at in time.</summary>
        public static FileStamp? Stamp(string path)
        {
            return Within(() => FileStamp.Read(path), out var stamp) ? stamp : null;
        }

        /// <summary>The stamp of a file on this PC, looked at without the timeout.</summary>
        public static FileStamp? StampNow(string path)
        {
            return FileStamp.Read(path);
        }

        /// <summary>
        /// The records of a list file. A missing or empty file is an empty list; a file that can't
        /// be read or isn't a list of records answers null.
        /// </summary>
        public static List<Dictionary<string, object>> ReadRecords(string path)
        {
            if (!TryReadBytes(path, out var data)) return null;
            if (data == null || data.Length == 0) return new List<Dictionary<string, object>>();
            var root = ParsePlist(data, path);
            if (!(root is IEnumerable<object> items) || root is IDictionary<string, object>) return null;
            // Entries that are not records are skipped.
            return items.OfType<Dictionary<string, object>>().ToList();
        }

        public static bool WriteRecords(string path, List<Dictionary<string, object>> records)
        {
            byte[] data;
            try
            {
                data = Encoding.UTF8.GetBytes(PlistCS.Plist.writeXml(records.Cast<object>().ToList()));
            }
            catch (Exception error)
            {
                AppDelegate.LogFile("Failed to write " + path + ": " + error.Message);
                return false;
            }
            return WriteFile(path, data);
        }

        /// <summary>The file's bytes, or null when it is missing or can't be read.</summary>
        public static byte[] ReadBytes(string path)
        {
            return TryReadBytes(path, out var data) ? data : null;
        }

        /// <summary>False when the file couldn't be read; true with null bytes when there is no file.</summary>
        public static bool TryReadBytes(string path, out byte[] data)
        {
            var read = Within(() =>
            {
                try
                {
                    return (Ok: true, Data: File.Exists(path) ? File.ReadAllBytes(path) : null);
                }
                catch (Exception error)
                {
                    AppDelegate.LogFile("Failed to read " + path + ": " + error.Message);
                    return (Ok: false, Data: (byte[])null);
                }
            }, out var result);
            data = read && result.Ok ? result.Data : null;
            return read && result.Ok;
        }

        /// <summary>
        /// Writes through a stage file beside the target that then takes its place, so a failed
        /// write leaves the old file whole.
        /// </summary>
        public static bool WriteFile(string path, byte[] data)
        {
            return Within(() =>
            {
                var stage = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    using (var stream = new FileStream(stage, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        stream.Write(data, 0, data.Length);
                        stream.Flush(true);
                    }
                    File.Move(stage, path, true);
                    return true;
                }
                catch (Exception error)
                {
                    AppDelegate.LogFile("Failed to write " + path + ": " + error.Message);
                    return false;
                }
                finally
                {
                    try { if (File.Exists(stage)) File.Delete(stage); } catch (Exception) { }
                }
            }, out var written) && written;
        }

        public static bool DeleteFile(string path)
        {
            return Within(() =>
            {
                try
                {
                    if (File.Exists(path)) File.Delete(path);
                    return true;
                }
                catch (Exception error)
                {
                    AppDelegate.LogFile("Failed to delete " + path + ": " + error.Message);
                    return false;
                }
            }, out var deleted) && deleted;
        }

        /// <summary>The plist's root object, or null when the bytes are no plist.</summary>
        public static object ParsePlist(byte[] data, string path)
        {
            try
            {
                return PlistCS.Plist.readPlistSource(Encoding.UTF8.GetString(data));
            }
            catch (Exception error)
            {
                AppDelegate.LogFile("Failed to read " + path + ": " + error.Message);
                return null;
            }
        }
    }
}
