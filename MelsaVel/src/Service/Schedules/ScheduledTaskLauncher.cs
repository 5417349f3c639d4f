using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Linq;
using MelsaVel.Source.Service.Sync;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Service.Schedules
{
    /// <summary>
    /// Scheduled backups run only while MelsaVel is open. To cover the time it is closed,
    /// this registers a Task Scheduler task that starts MelsaVel quietly at each time a
    /// schedule may fire. Such a quiet copy quits once its work is done, unless somebody
    /// starts using it in the meantime.
    /// </summary>
    internal static class ScheduledTaskLauncher
    {
        public const string StartedForTasksArgument = "--started-for-tasks";
        public const string TaskName = "MelsaVel Scheduled Tasks";

        /// <summary>
        /// Whether MelsaVel may be opened on its own to fire a backup. Nothing is
        /// registered when this is false.
        /// </summary>
        public static bool IsEnabled => AppDelegate.AppSetting.StartMelsaVelForScheduledTasks;

        /// <summary>
        /// Skip(1) leaves out the executable path, which is always the first command-line argument.
        /// </summary>
        public static readonly bool IsStartedForTasks = Environment.GetCommandLineArgs().Skip(1)
            .Any(argument => string.Equals(argument, StartedForTasksArgument, StringComparison.OrdinalIgnoreCase));

        private static string ExecutablePath
        {
            get
            {
                try
                {
                    return Process.GetCurrentProcess().MainModule?.FileName
                        ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MelsaVel.exe");
                }
                catch (System.Exception)
                {
                    return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MelsaVel.exe");
                }
            }
        }

        /// <summary>
        /// Task Scheduler looks the program up every time the task runs, so leaving the task
        /// behind after a move or a rebuild would fail forever. Keeping a private copy of what
        /// was registered lets the running app spot that and register again.
        /// </summary>
        private static string RegisteredCopyPath => Path.Combine(BackupScheduleStore.Shared.Folder, "ScheduledTasks.xml");

        /// <summary>
        /// Running from a disk that disappears is the one case a task can't fix, so turning
        /// scheduled tasks on is refused there.
        /// </summary>
        public static string? LocationProblem
        {
            get
            {
                var path = ExecutablePath;
                // The trailing backslash keeps a sibling folder such as "Temp2" from counting as
                // inside "Temp".
                var tempRoot = Path.GetFullPath(Path.GetTempPath()).TrimEnd('\\') + '\\';
                bool fromTemp = path.StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase);
                bool fromOptical = false;
                try
                {
                    var root = Path.GetPathRoot(path);
                    fromOptical = !string.IsNullOrEmpty(root) && new DriveInfo(root).DriveType == DriveType.CDRom;
                }
                catch (System.Exception) { }
                return fromTemp || fromOptical ? Localizer.Localized("Schedule_runs_from_temporary_location") : null;
            }
        }

        /// <summary>
        /// Turning this on registers the task right away, and turning it off takes it back
        /// out. Off, nothing is put on the computer at all: MelsaVel leaves only when it
        /// was opened, and Task Scheduler has no trace of it.
        /// </summary>
        /// <returns>Why it couldn't be turned on, or null when it was.</returns>
        public static string? Set(bool enabled)
        {
            // The refusal comes before the setting is saved, so a refused request leaves the
            // stored choice unchanged.
            if (enabled && LocationProblem is var problem && problem != null)
            {
                return problem;
            }

            AppDelegate.AppSetting.StartMelsaVelForScheduledTasks = enabled;
            AppDelegate.AppSetting.Save();

            if (enabled)
            {
                return Update();
            }
            else
            {
                var copy = RegisteredCopyPath;
                // The path is read now, on the calling thread, and the queued work deletes the
                // task and its copy in the order they were queued.
                Enqueue(() =>
                {
                    Schtasks($"/Delete /F /TN \"{TaskName}\"");
                    try { File.Delete(copy); } catch (System.Exception) { }
                });
                return null;
            }
        }

        /// <summary>
        /// Re-registers the task only when what's registered stops matching what's wanted, so
        /// editing a schedule never shuffles the task under itself. Called at startup too, to
        /// cover the app having moved.
        /// </summary>
        public static string? Update(bool atStartup = false)
        {
            if (!IsEnabled || LocationProblem != null)
            {
                return null;
            }

            var xml = TaskXml(BackupScheduleStore.Shared.Schedules);
            var copy = RegisteredCopyPath;
            try
            {
                // A matching copy means the registered task already equals this definition, so
                // schtasks is skipped. At startup the comparison is bypassed and the task is
                // always registered again.
                if (!atStartup && File.Exists(copy) && File.ReadAllText(copy, Encoding.Unicode) == xml)
                {
                    return null;
                }
                // The copy is written before schtasks runs because /Create reads it from disk.
                // Encoding.Unicode matches the UTF-16 declaration that TaskXml puts at the top.
                File.WriteAllText(copy, xml, Encoding.Unicode);
                ScheduleFiles.MakePrivate(copy);
            }
            catch (System.Exception exception)
            {
                return exception.Message;
            }

            Enqueue(() =>
            {
                var status = Schtasks($"/Create /F /TN \"{TaskName}\" /XML \"{copy}\"");
                if (status != 0)
                {
                    AppDelegate.LogFile($"Schedules: schtasks /Create ended with {status}");
                    // Dropping the copy after a failed /Create makes the next Update see a
                    // mismatch and try again, instead of trusting a task that was never
                    // registered.
                    try { File.Delete(copy); } catch (System.Exception) { }
                }
            });
            return null;
        }

        /// <summary>
        /// Builds the Task Scheduler definition that starts MelsaVel with
        /// <see cref="StartedForTasksArgument"/> at every time a schedule may fire.
        /// </summary>
        public static string TaskXml(IReadOnlyList<BackupSchedule> schedules)
        {
            XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
            // While the feature is disabled by licence, the task is still built, but with no
            // triggers, so it never fires on its own.
            var times = LicensePolicy.IsDisabled(LicenseFeature.ScheduledBackup)
                ? new List<ScheduledTaskTime>() : CalendarTimes(schedules);
            var triggers = new XElement(ns + "Triggers", Triggers(times, ns));
            var path = ExecutablePath;
            // The SID is preferred and the account name is the fallback when no SID is available.
            var userId = WindowsIdentity.GetCurrent().User?.Value ?? WindowsIdentity.GetCurrent().Name;
            var task = new XElement(ns + "Task", new XAttribute("version", "1.2"),
                new XElement(ns + "RegistrationInfo",
                    new XElement(ns + "Author", "MelsaVel"),
                    new XElement(ns + "Description", "Starts MelsaVel for its scheduled backups and syncs."),
                    new XElement(ns + "URI", $@"\{TaskName}")),
                triggers,
                new XElement(ns + "Principals",
                    new XElement(ns + "Principal", new XAttribute("id", "Author"),
                        // Runs as the signed-in user without a stored password.
                        new XElement(ns + "UserId", userId),
                        new XElement(ns + "LogonType", "InteractiveToken"),
                        new XElement(ns + "RunLevel", "LeastPrivilege"))),
                new XElement(ns + "Settings",
                    new XElement(ns + "MultipleInstancesPolicy", "IgnoreNew"),
                    new XElement(ns + "DisallowStartIfOnBatteries", "false"),
                    new XElement(ns + "StopIfGoingOnBatteries", "false"),
                    new XElement(ns + "AllowHardTerminate", "true"),
                    new XElement(ns + "StartWhenAvailable", "true"),
                    new XElement(ns + "RunOnlyIfNetworkAvailable", "false"),
                    new XElement(ns + "IdleSettings",
                        new XElement(ns + "StopOnIdleEnd", "false"),
                        new XElement(ns + "RestartOnIdle", "false")),
                    new XElement(ns + "AllowStartOnDemand", "true"),
                    new XElement(ns + "Enabled", "true"),
                    new XElement(ns + "Hidden", "false"),
                    new XElement(ns + "RunOnlyIfIdle", "false"),
                    new XElement(ns + "WakeToRun", "false"),
                    new XElement(ns + "ExecutionTimeLimit", "PT0S"),
                    new XElement(ns + "Priority", "7")),
                new XElement(ns + "Actions", new XAttribute("Context", "Author"),
                    new XElement(ns + "Exec",
                        new XElement(ns + "Command", path),
                        new XElement(ns + "Arguments", StartedForTasksArgument),
                        new XElement(ns + "WorkingDirectory", Path.GetDirectoryName(path) ?? ""))));
            // The declaration must stay UTF-16 to agree with the encoding Update uses when it
            // writes the file.
            return "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n" + task.ToString();
        }

        private static IEnumerable<XElement> Triggers(IReadOnlyList<ScheduledTaskTime> times, XNamespace ns)
        {
            // The boundaries carry no offset, so Task Scheduler reads them in this machine's
            // own time zone.
            string Boundary(int year, int month, int day, int hour, int minute)
                => new DateTime(year, month, day, hour, minute, 0).ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
            var weekdays = new[] { "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday" };
            var months = new[] { "January", "February", "March", "April", "May", "June", "July", "August",
                "September", "October", "November", "December" };
            var triggers = new List<XElement>();

            // Daily and hourly times don't depend on the day, so each gets a daily trigger of its own.
            foreach (var time in times.Where(time => time.Year == null && time.Month == null && time.Day == null && time.Weekday == null))
            {
                if (time.Hour is { } hour)
                {
                    // The date in the boundary only marks where the trigger starts. The daily
                    // interval repeats it at hour:minute every day.
                    triggers.Add(new XElement(ns + "CalendarTrigger",
                        new XElement(ns + "StartBoundary", Boundary(2026, 1, 1, hour, time.Minute)),
                        new XElement(ns + "Enabled", "true"),
                        new XElement(ns + "ScheduleByDay",
                            new XElement(ns + "DaysInterval", "1"))));
                }
                else
                {
                    // Repetition is what actually keeps repeating the hour forward; ScheduleByDay
                    // alone runs the task once a day and never again that day.
                    triggers.Add(new XElement(ns + "CalendarTrigger",
                        new XElement(ns + "Repetition",
                            new XElement(ns + "Interval", "PT1H"),
                            new XElement(ns + "Duration", "P1D"),
                            new XElement(ns + "StopAtDurationEnd", "false")),
                        new XElement(ns + "StartBoundary", Boundary(2026, 1, 1, 0, time.Minute)),
                        new XElement(ns + "Enabled", "true"),
                        new XElement(ns + "ScheduleByDay",
                            new XElement(ns + "DaysInterval", "1"))));
                }
            }

            // Weekday and day-of-month schedules differ by hour and minute, so each distinct time
            // becomes its own trigger; every weekday sharing that time still rides the one trigger,
            // instead of BackupRecurrence.Weekdays each getting a trigger of its own.
            foreach (var byTime in times.Where(time => time.Weekday != null)
                .GroupBy(time => (time.Hour ?? 0, time.Minute)))
            {
                // The weekday value is an index into weekdays, where 0 is Sunday, because
                // CalendarTimes stores the day minus one.
                var days = byTime.Select(time => time.Weekday!.Value).Distinct().OrderBy(day => day);
                triggers.Add(new XElement(ns + "CalendarTrigger",
                    new XElement(ns + "StartBoundary", Boundary(2026, 1, 1, byTime.Key.Item1, byTime.Key.Item2)),
                    new XElement(ns + "Enabled", "true"),
                    new XElement(ns + "ScheduleByWeek",
                        new XElement(ns + "DaysOfWeek", days.Select(day => new XElement(ns + weekdays[day]))),
                        new XElement(ns + "WeeksInterval", "1"))));
            }

            // Monthly entries carry a day but no year or month. They are grouped like weekdays, so
            // the days 28 to 31 at one time end up in one trigger.
            foreach (var byTime in times.Where(time => time.Year == null && time.Month == null && time.Day != null)
                .GroupBy(time => (time.Hour ?? 0, time.Minute)))
            {
                var days = byTime.Select(time => time.Day!.Value).Distinct().OrderBy(day => day);
                triggers.Add(new XElement(ns + "CalendarTrigger",
                    new XElement(ns + "StartBoundary", Boundary(2026, 1, 1, byTime.Key.Item1, byTime.Key.Item2)),
                    new XElement(ns + "Enabled", "true"),
                    new XElement(ns + "ScheduleByMonth",
                        // Every month is listed; the invariant culture keeps the day numbers in plain digits.
                        new XElement(ns + "DaysOfMonth", days.Select(day => new XElement(ns + "Day", day.ToString(CultureInfo.InvariantCulture)))),
                        new XElement(ns + "Months", months.Select(month => new XElement(ns + month))))));
            }

            // A specific date pinned on its own: BoundaryDate is the day it fires, so unlike the daily
            // triggers above it can't just anchor to a fixed 2026 date.
            foreach (var time in times.Where(time => time.Year != null && time.Month != null && time.Day != null))
            {
                DateTime boundaryDate;
                try
                {
                    // A year outside what DateTime allows throws ArgumentException, and that entry
                    // is skipped instead of failing the whole definition.
                    boundaryDate = new DateTime(time.Year!.Value, 1, 1).AddMonths(time.Month!.Value - 1).AddDays(time.Day!.Value - 1);
                }
                catch (ArgumentException)
                {
                    continue;
                }
                triggers.Add(new XElement(ns + "TimeTrigger",
                    new XElement(ns + "StartBoundary", Boundary(boundaryDate.Year, boundaryDate.Month, boundaryDate.Day, time.Hour ?? 0, time.Minute)),
                    new XElement(ns + "Enabled", "true")));
            }

            return triggers;
        }

        /// <summary>
        /// Distinct fire times across every schedule that still has a run ahead of it; a
        /// schedule with no run left is dropped. Two schedules that land on the same
        /// wall-clock reading collapse to one entry.
        /// </summary>
        public static List<ScheduledTaskTime> CalendarTimes(IReadOnlyList<BackupSchedule> schedules, DateTime? now = null, TimeZoneInfo? zone = null)
        {
            var times = new List<ScheduledTaskTime>();
            void Add(ScheduledTaskTime time)
            {
                // Duplicates are detected through ScheduledTaskTime equality. For example, two
                // daily schedules at 02:00 produce one entry and therefore one trigger.
                if (!times.Contains(time))
                {
                    times.Add(time);
                }
            }
            var from = now ?? DateTime.Now;
            // A schedule with no run after the current moment adds nothing, so a past one-time
            // backup leaves no trigger behind.
            foreach (var schedule in schedules.Where(schedule => schedule.NextRun(from, zone) != null))
            {
                var recurrence = schedule.Recurrence;
                switch (recurrence.Frequency)
                {
                    case BackupFrequency.Hourly:
                        Add(new ScheduledTaskTime(null, null, null, null, null, recurrence.Minute));
                        break;
                    case BackupFrequency.Daily:
                        Add(new ScheduledTaskTime(null, null, null, null, recurrence.Hour, recurrence.Minute));
                        break;
                    case BackupFrequency.Weekly:
                        // Weekdays run from 1 to 7 and are stored from 0 to 6. Values outside 1 to
                        // 7 are ignored.
                        foreach (var day in recurrence.Weekdays.Where(day => day >= 1 && day <= 7))
                        {
                            Add(new ScheduledTaskTime(null, null, null, day - 1, recurrence.Hour, recurrence.Minute));
                        }
                        break;
                    case BackupFrequency.Monthly:
                        // The day is clamped to the range 1 to 31.
                        var monthlyDay = Math.Min(31, Math.Max(1, recurrence.DayOfMonth));
                        Add(new ScheduledTaskTime(null, null, monthlyDay, null, recurrence.Hour, recurrence.Minute));
                        // Months shorter than the day can't host it, so the days from the 28th on
                        // are added as well to give those months a launch too.
                        if (monthlyDay > 28)
                        {
                            // With day 31, the days 28, 29, 30 and 31 are all added, so February
                            // still gets a launch on the 28th. In a 31-day month the task starts
                            // on each of those days.
                            for (var day = 28; day < monthlyDay; day++)
                            {
                                Add(new ScheduledTaskTime(null, null, day, null, recurrence.Hour, recurrence.Minute));
                            }
                        }
                        break;
                    case BackupFrequency.Once:
                        // A one-time schedule without a day adds no entry.
                        if (recurrence.OnceDay is { } onceDay)
                        {
                            Add(new ScheduledTaskTime(onceDay.Year, onceDay.Month, onceDay.Day, null, recurrence.Hour, recurrence.Minute));
                        }
                        break;
                    case BackupFrequency.Manual:
                        break;
                }
            }
            return times;
        }

        private static Task queue = Task.CompletedTask;
        private static readonly object QueueGate = new object();

        private static void Enqueue(Action action)
        {
            lock (QueueGate)
            {
                // Each action waits for the previous one, so a Delete queued after a Create never
                // overtakes it. Exceptions are logged inside the action so the chain keeps going.
                queue = queue.ContinueWith(_ =>
                {
                    try { action(); }
                    catch (System.Exception exception)
                    {
                        AppDelegate.LogFile("Schedules: " + exception.Message);
                    }
                }, TaskScheduler.Default);
            }
        }

        private static int Schtasks(string arguments)
        {
            try
            {
                var psi = new ProcessStartInfo("schtasks.exe", arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (var process = Process.Start(psi))
                {
                    if (process == null) return -1;
                    // Both streams are drained asynchronously before waiting. Otherwise a full
                    // output pipe could keep schtasks from exiting.
                    var output = process.StandardOutput.ReadToEndAsync();
                    var error = process.StandardError.ReadToEndAsync();
                    // After 60 seconds the process is killed and -1 is reported, the same value
                    // returned when it couldn't start at all.
                    if (!process.WaitForExit(60_000))
                    {
                        try { process.Kill(); } catch (System.Exception) { }
                        return -1;
                    }
                    if (process.ExitCode != 0)
                    {
                        // The process has exited at this point, so reading Result only collects
                        // the output that is already buffered.
                        AppDelegate.LogFile("Schedules: schtasks " + arguments + ": " + error.Result.Trim() + " " + output.Result.Trim());
                    }
                    return process.ExitCode;
                }
            }
            catch (System.Exception exception)
            {
                AppDelegate.LogFile("Schedules: schtasks couldn't run: " + exception.Message);
                return -1;
            }
        }
    }

    /// <summary>
    /// What a Task Scheduler launch does once MelsaVel is up: as soon as the user activates
    /// it, it stays; otherwise it quits once no backup or transfer is running.
    /// </summary>
    internal sealed class ScheduledTaskSession
    {
        private const double FirstCheck = 20;
        private const double CheckInterval = 5;

        public static ScheduledTaskSession Shared { get; } = new ScheduledTaskSession();

        public bool IsTouched { get; private set; }

        /// <summary>Somebody came back to the chair - bring the window forward.</summary>
        public System.Action? Touched { get; set; }

        /// <summary>
        /// Quiet holds only for a task launch that nobody has activated yet. A normal start is
        /// never quiet.
        /// </summary>
        public bool IsQuiet => ScheduledTaskLauncher.IsStartedForTasks && !IsTouched;

        private DispatcherTimer? timer;

        /// <summary>
        /// A task launch steps aside when another MelsaVel already runs in this session,
        /// so two copies never run side by side.
        /// </summary>
        public static bool PrepareLaunch()
        {
            if (!ScheduledTaskLauncher.IsStartedForTasks)
            {
                return true;
            }
            try
            {
                using (var me = Process.GetCurrentProcess())
                {
                    var siblings = Process.GetProcessesByName(me.ProcessName);
                    // Only copies in the same Windows session count, so another user's MelsaVel
                    // doesn't stop this launch.
                    bool another = siblings.Any(process => process.Id != me.Id && process.SessionId == me.SessionId);
                    foreach (var process in siblings) process.Dispose();
                    return !another;
                }
            }
            catch (System.Exception) { return true; }
        }

        public void Start()
        {
            if (!ScheduledTaskLauncher.IsStartedForTasks)
            {
                return;
            }
            if (Application.Current is Application application)
            {
                application.Activated += (sender, args) => Touch();
            }
            // The first check gives the work time to get going; later checks come more often.
            DispatcherTimer? checkTimer = null;
            // The first tick comes after 20 seconds and switches the interval to 5 seconds, so
            // every later check comes 5 seconds apart.
            timer = checkTimer = SyncMain.Every(FirstCheck, () =>
            {
                // checkTimer is assigned once Every returns, which is long before the first
                // 20-second tick.
                if (checkTimer != null && checkTimer.Interval != TimeSpan.FromSeconds(CheckInterval))
                {
                    checkTimer.Interval = TimeSpan.FromSeconds(CheckInterval);
                }
                QuitIfIdle();
            });
        }

        /// <summary>Someone is back at the chair: stop slipping away and show the window.</summary>
        public void Touch()
        {
            // Only the first activation of a quiet launch does anything. A normal start ignores
            // it.
            if (!IsQuiet)
            {
                return;
            }
            IsTouched = true;
            timer?.Stop();
            timer = null;
            Touched?.Invoke();
        }

        /// <summary>
        /// Quits a quiet launch once no backup or transfer is running any more.
        /// </summary>
        private void QuitIfIdle()
        {
            if (!IsQuiet)
            {
                return;
            }
            // While a backup or a transfer is still running, the launch stays open and the next
            // tick checks again.
            if (BackupRunQueue.Shared.IsBusy || NotificationCenter.Shared.HasRunningTransfers)
            {
                return;
            }
            // The timer is stopped before Shutdown so no further tick can run during shutdown.
            timer?.Stop();
            timer = null;
            Application.Current?.Shutdown();
        }
    }
}
