/*
 * Moves old history entry folders to the Windows Recycle Bin, either automatically under a
 * retention setting of one to three years or on request for a chosen number of months. Truncate
 * controls automatic runs through static state shared under Gate: one run at a time, at most once
 * a day unless forced, and a forced request made during a run is replayed once that run finishes.
 * The work runs on a dedicated STA thread. That thread lists subfolders, keeps those whose newest
 * time-stamped entry file is older than the cutoff, and passes them in one batch to
 * RecycleBin.Send. Nothing is moved unless the target path resolves to a fixed local drive.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Service
{
    public static class HistoryRetention
    {
        /// <summary>
        /// Menu order of retention choices in years; 0 means keep forever and is also the value
        /// Years falls back to.
        /// </summary>
        public static readonly int[] Choices = { 1, 2, 3, 0 };
        /// <summary>
        /// Month ages offered for a manual clear; AgeKey maps each one to a label key, 36 through
        /// its default branch.
        /// </summary>
        public static readonly int[] ClearChoices = { 3, 6, 12, 24, 36 };
        /// <summary>
        /// ShouldAskAsync only prompts when some folder's newest entry is older than this many
        /// years.
        /// </summary>
        public const int AskAfterYears = 3;
        /// <summary>
        /// Lower bound on the millisecond stamp parsed from an entry name; a 13-digit name below
        /// it, such as 0000000000001, makes EntryTimeUtc return null.
        /// </summary>
        private const long MinEntryMilliseconds = 1_000_000_000_000;
        /// <summary>
        /// Upper bound matching the largest value FromUnixTimeMilliseconds accepts.
        /// </summary>
        private static readonly long MaxEntryMilliseconds =
            DateTimeOffset.MaxValue.ToUnixTimeMilliseconds();
        /// <summary>
        /// Minimum spacing between unforced Truncate runs, measured from lastRun.
        /// </summary>
        private static readonly TimeSpan Interval = TimeSpan.FromDays(1);
        /// <summary>
        /// Guards Checked, running, runAgain and lastRun.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Folders ShouldAskAsync has already scanned in this process, compared ignoring case so
        /// paths that differ only in case are scanned once.
        /// </summary>
        private static readonly HashSet<string> Checked =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The truncation in flight, including its continuation; null when idle.
        /// </summary>
        private static Task running;
        /// <summary>
        /// Set when a forced Truncate arrives during a run, so that exactly one more forced run
        /// follows it.
        /// </summary>
        private static bool runAgain;
        /// <summary>
        /// Start time of the last run; MinValue lets the first unforced call proceed.
        /// </summary>
        private static DateTime lastRun = DateTime.MinValue;
        /// <summary>
        /// System files skipped while reading an entry folder, so they neither count as unparseable
        /// entries nor cause the folder to be kept.
        /// </summary>
        private static readonly HashSet<string> IgnoredFileNames =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "desktop.ini",
                "Thumbs.db",
                ".DS_Store"
            };

        /// <summary>
        /// Narrows the stored setting to 1, 2 or 3; any other stored value reads as 0, keep
        /// forever.
        /// </summary>
        public static int Years
        {
            get
            {
                var years = AppDelegate.AppSetting.HistoryRetentionYears;
                return years == 1 || years == 2 || years == 3 ? years : 0;
            }
        }

        /// <summary>
        /// Label key for a retention choice: 0 is keep forever, and other years go through AgeKey
        /// as months, so 2 becomes 24 and History_2_years.
        /// </summary>
        public static string MenuKey(int years)
        {
            return years == 0 ? "History_keep_forever" : AgeKey(years * 12);
        }

        /// <summary>
        /// Months without a case of their own, 36 included, fall to the three-year key.
        /// </summary>
        public static string AgeKey(int months)
        {
            switch (months)
            {
                case 3: return "History_3_months";
                case 6: return "History_6_months";
                case 12: return "History_1_year";
                case 24: return "History_2_years";
                default: return "History_3_years";
            }
        }

        /// <summary>
        /// Normalizes the value the same way Years does, marks the prompt as answered and saves,
        /// then forces a run, so a shorter new limit applies at once instead of waiting for the
        /// daily interval.
        /// </summary>
        public static void SetYears(int years)
        {
            AppDelegate.AppSetting.HistoryRetentionYears =
                years == 1 || years == 2 || years == 3 ? years : 0;
            AppDelegate.AppSetting.HistoryRetentionAsked = true;
            Save();
            if (Years > 0) Truncate(true);
        }

        /// <summary>
        /// True when the history path sits on a fixed local drive.
        /// </summary>
        public static bool CanRecycleHistory()
        {
            return CanRecycle(HistoryService.HistoryPath());
        }

        public static void MarkAsked()
        {
            AppDelegate.AppSetting.HistoryRetentionAsked = true;
            Save();
        }

        /// <summary>
        /// Resolves false without scanning when the prompt was already answered, when retention is
        /// on, or when the folder was checked before. Otherwise it scans on the thread pool, oldest
        /// created folder first, and Any stops at the first folder whose newest entry is more than
        /// three years old.
        /// </summary>
        public static Task<bool> ShouldAskAsync(string folder)
        {
            if (AppDelegate.AppSetting.HistoryRetentionAsked || Years > 0)
            {
                return Task.FromResult(false);
            }

            lock (Gate)
            {
                if (!Checked.Add(folder))
                {
                    return Task.FromResult(false);
                }
            }

            var cutoff = DateTime.UtcNow.AddYears(-AskAfterYears);
            return Task.Run(() => OldDays(folder, cutoff, true).Any());
        }

        /// <summary>
        /// Years is checked now and again when the delay ends; the run is unforced, so it is
        /// skipped if another ran within the last day.
        /// </summary>
        public static void TruncateLater(TimeSpan delay)
        {
            if (Years == 0) return;
            Task.Delay(delay).ContinueWith(_ => Truncate(), TaskScheduler.Default);
        }

        /// <summary>
        /// force bypasses the daily interval, and a forced call made while a run is in progress
        /// queues one more run instead of being dropped.
        /// </summary>
        public static void Truncate(bool force = false)
        {
            if (Years == 0) return;

            lock (Gate)
            {
                // Unforced calls made during a run are dropped; forced ones only set runAgain.
                if (running != null)
                {
                    runAgain |= force;
                    return;
                }

                if (!force && DateTime.UtcNow - lastRun < Interval)
                {
                    return;
                }

                // lastRun is stamped at the start, so a run that throws still counts toward the
                // interval.
                lastRun = DateTime.UtcNow;
                // running is assigned while Gate is held, and the continuation must take Gate
                // before clearing it, so it can never be cleared before it is set.
                running = RunOnStaThread(() =>
                {
                    TruncateNow();
                    return true;
                }).ContinueWith(task =>
                {
                    // An exception from TruncateNow arrives wrapped in an AggregateException; it
                    // is logged and not rethrown.
                    var error = task.Exception?.InnerException;
                    if (error != null)
                    {
                        AppDelegate.Logger("History retention error: " + error.Message);
                    }

                    bool again;
                    lock (Gate)
                    {
                        running = null;
                        again = runAgain;
                        runAgain = false;
                    }

                    // Called after Gate is released, so the rerun takes the lock again in the
                    // normal way.
                    if (again) Truncate(true);
                }, TaskScheduler.Default);
            }
        }

        /// <summary>
        /// Here the given folder's own subfolders are the entry folders, and the cutoff is fixed at
        /// call time. The task resolves false only when the folder cannot use the Recycle Bin, and
        /// true otherwise, even when nothing was old or not everything was moved.
        /// </summary>
        public static Task<bool> ClearAsync(string folder, int months)
        {
            var cutoff = DateTime.UtcNow.AddMonths(-months);
            return RunOnStaThread(() =>
            {
                if (!CanRecycle(folder)) return false;
                var days = OldDays(folder, cutoff).ToList();
                if (days.Count == 0) return true;
                var recycled = RecycleBin.Send(days);
                AppDelegate.Logger(string.Format(
                    "Clear history: {0} day(s) of history older than {1} month(s) ",
                    days.Count,
                    months) + (recycled
                        ? "moved to the Recycle Bin."
                        : "not all moved to the Recycle Bin."));
                return true;
            });
        }

        /// <summary>
        /// Reads Years again on the worker thread. Entry folders sit two levels under the history
        /// path: each subfolder of it is scanned with OldDays, and all old folders go to the
        /// Recycle Bin in one call.
        /// </summary>
        private static void TruncateNow()
        {
            var years = Years;
            if (years == 0) return;

            var folder = HistoryService.HistoryPath();
            if (!CanRecycle(folder))
            {
                AppDelegate.Logger(
                    "History retention: " + folder + " has no Recycle Bin, nothing was moved.");
                return;
            }

            var cutoff = DateTime.UtcNow.AddYears(-years);
            var days = new List<string>();
            foreach (var folderPath in Directories(folder))
            {
                days.AddRange(OldDays(folderPath, cutoff));
            }

            // An empty list is never sent, because Send would then pass only the terminating
            // nulls.
            if (days.Count == 0) return;

            var recycled = RecycleBin.Send(days);

            AppDelegate.Logger(string.Format(
                "History retention: {0} day(s) of history older than {1} year(s) ",
                days.Count,
                years) + (recycled
                    ? "moved to the Recycle Bin."
                    : "not all moved to the Recycle Bin."));
        }

        /// <summary>
        /// Yields lazily, so Any in ShouldAskAsync stops reading folders at the first hit; a folder
        /// whose newest entry cannot be determined is never yielded.
        /// </summary>
        private static IEnumerable<string> OldDays(
            string folder,
            DateTime cutoffUtc,
            bool oldestFirst = false)
        {
            var days = Directories(folder);
            if (oldestFirst)
            {
                // Directories sorts by newest creation time first; reversing puts the oldest
                // first.
                days.Reverse();
            }

            foreach (var day in days)
            {
                var newestEntryUtc = NewestEntryUtc(day);
                if (newestEntryUtc != null && newestEntryUtc.Value < cutoffUtc)
                {
                    yield return day;
                }
            }
        }

        /// <summary>
        /// Lists subfolders by newest creation time first; a folder that is missing or cannot be
        /// read gives an empty list instead of throwing.
        /// </summary>
        private static List<string> Directories(string folder)
        {
            try
            {
                return new DirectoryInfo(folder).EnumerateDirectories()
                    .OrderByDescending(directory => directory.CreationTimeUtc)
                    .Select(directory => directory.FullName)
                    .ToList();
            }
            catch (Exception error) when (IsReadError(error))
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Returns the newest stamp among the folder's entry files, or the folder's last write time
        /// when it holds only ignored files or none. Returns null, which keeps the folder, if the
        /// folder has any subfolder, holds any file whose name is not a stamp, or cannot be read.
        /// Example: files 1234567890123.sql and 1234567890999.sql.tag give the second stamp.
        /// </summary>
        private static DateTime? NewestEntryUtc(string day)
        {
            try
            {
                var directory = new DirectoryInfo(day);
                if (directory.EnumerateDirectories().Any()) return null;

                DateTime? newest = null;
                foreach (var file in directory.EnumerateFiles())
                {
                    if (IgnoredFileNames.Contains(file.Name)) continue;
                    var entryUtc = EntryTimeUtc(file.Name);
                    if (entryUtc == null) return null;
                    if (newest == null || entryUtc.Value > newest.Value)
                    {
                        newest = entryUtc.Value;
                    }
                }

                return newest ?? directory.LastWriteTimeUtc;
            }
            catch (Exception error) when (IsReadError(error))
            {
                return null;
            }
        }

        /// <summary>
        /// Accepts only names with exactly 13 characters before the first dot, followed by .sql,
        /// .sql.tag or .sql.tmp, and reads those characters as Unix milliseconds. Example:
        /// 1234567890123.sql.tmp parses to 1234567890123, while abc.sql and 1234567890123.txt give
        /// null.
        /// </summary>
        private static DateTime? EntryTimeUtc(string name)
        {
            var dot = name.IndexOf('.');
            var extension = dot < 0 ? "" : name.Substring(dot);
            if (dot == 13 &&
                (extension.Equals(".sql", StringComparison.OrdinalIgnoreCase) ||
                    extension.Equals(".sql.tag", StringComparison.OrdinalIgnoreCase) ||
                    extension.Equals(".sql.tmp", StringComparison.OrdinalIgnoreCase)))
            {
                long milliseconds;
                // NumberStyles.None rejects signs, spaces and separators, so all 13 characters
                // must be digits.
                if (long.TryParse(
                        name.Substring(0, dot),
                        NumberStyles.None,
                        CultureInfo.InvariantCulture,
                        out milliseconds) &&
                    milliseconds >= MinEntryMilliseconds &&
                    milliseconds <= MaxEntryMilliseconds)
                {
                    return DateTimeOffset.FromUnixTimeMilliseconds(milliseconds).UtcDateTime;
                }
            }

            return null;
        }

        /// <summary>
        /// UNC paths and paths on any drive that is not fixed, such as removable or network drives,
        /// give false; malformed paths are caught as ArgumentException or as a read error.
        /// </summary>
        private static bool CanRecycle(string path)
        {
            try
            {
                var fullPath = Path.GetFullPath(path);
                if (fullPath.StartsWith(@"\\", StringComparison.Ordinal)) return false;
                var root = Path.GetPathRoot(fullPath);
                return !string.IsNullOrEmpty(root) &&
                    new DriveInfo(root).DriveType == DriveType.Fixed;
            }
            catch (Exception error) when (IsReadError(error) || error is ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// Exceptions the file-system helpers treat as an unreadable location rather than a fatal
        /// error.
        /// </summary>
        private static bool IsReadError(Exception error)
        {
            return error is IOException ||
                error is UnauthorizedAccessException ||
                error is SecurityException ||
                error is NotSupportedException;
        }

        /// <summary>
        /// Write failures are swallowed, and the in-memory setting keeps the change even when
        /// saving fails.
        /// </summary>
        private static void Save()
        {
            try
            {
                AppDelegate.AppSetting.Save();
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// Runs action on a new background STA thread and exposes its result or exception as a
        /// task; RecycleBin.Send is called from here. Because the thread is a background thread, it
        /// does not keep the process alive.
        /// </summary>
        private static Task<T> RunOnStaThread<T>(Func<T> action)
        {
            var completion = new TaskCompletionSource<T>();
            var thread = new Thread(() =>
            {
                try
                {
                    completion.SetResult(action());
                }
                catch (Exception error)
                {
                    completion.SetException(error);
                }
            })
            {
                IsBackground = true,
                Name = "History retention"
            };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return completion.Task;
        }
    }

    /// <summary>
    /// Wraps the shell's SHFileOperationW delete with undo allowed, which sends items to the
    /// Recycle Bin without confirmation or error dialogs.
    /// </summary>
    internal static class RecycleBin
    {
        private const uint FO_DELETE = 0x0003;
        private const ushort FOF_SILENT = 0x0004;
        private const ushort FOF_NOCONFIRMATION = 0x0010;
        private const ushort FOF_ALLOWUNDO = 0x0040;
        private const ushort FOF_NOERRORUI = 0x0400;
        /// <summary>
        /// Asks the shell to warn before it deletes permanently an item it cannot recycle.
        /// </summary>
        private const ushort FOF_WANTNUKEWARNING = 0x4000;
        private const ushort Flags = FOF_SILENT | FOF_NOCONFIRMATION | FOF_ALLOWUNDO |
            FOF_NOERRORUI | FOF_WANTNUKEWARNING;

        /// <summary>
        /// The shell expects paths separated by single nulls with a double null at the end; the
        /// appended pair ends the list whatever the marshaller adds. IntPtr.Size picks the struct
        /// layout for the running process. Returns true only when the call returns 0 and no
        /// operation was aborted.
        /// </summary>
        public static bool Send(IEnumerable<string> paths)
        {
            var from = string.Join("\0", paths) + "\0\0";
            if (IntPtr.Size == 8)
            {
                var operation = new FileOperation64
                {
                    Function = FO_DELETE,
                    From = from,
                    Flags = Flags
                };
                return SHFileOperation64(ref operation) == 0 && !operation.AnyOperationsAborted;
            }

            var operation32 = new FileOperation32
            {
                Function = FO_DELETE,
                From = from,
                Flags = Flags
            };
            return SHFileOperation32(ref operation32) == 0 && !operation32.AnyOperationsAborted;
        }

        /// <summary>
        /// Mirrors the shell's SHFILEOPSTRUCTW with natural alignment for 64-bit processes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct FileOperation64
        {
            public IntPtr Window;
            public uint Function;
            public string From;
            public string To;
            public ushort Flags;
            [MarshalAs(UnmanagedType.Bool)] public bool AnyOperationsAborted;
            public IntPtr NameMappings;
            public string ProgressTitle;
        }

        /// <summary>
        /// Same fields with Pack = 1 to match the 32-bit shell structure, where
        /// AnyOperationsAborted directly follows the two-byte Flags.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        private struct FileOperation32
        {
            public IntPtr Window;
            public uint Function;
            public string From;
            public string To;
            public ushort Flags;
            [MarshalAs(UnmanagedType.Bool)] public bool AnyOperationsAborted;
            public IntPtr NameMappings;
            public string ProgressTitle;
        }

        /// <summary>
        /// Both imports bind the same SHFileOperationW entry point; only the struct layout differs.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "SHFileOperationW", CharSet = CharSet.Unicode)]
        private static extern int SHFileOperation64(ref FileOperation64 operation);

        [DllImport("shell32.dll", EntryPoint = "SHFileOperationW", CharSet = CharSet.Unicode)]
        private static extern int SHFileOperation32(ref FileOperation32 operation);
    }
}
