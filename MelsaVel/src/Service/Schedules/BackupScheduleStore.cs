using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using MelsaVel.Libraries;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service.ConnectionSources;
using MelsaVel.Source.Service.Sync;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Service.Schedules;

internal sealed class BackupScheduleStore
{
    public const int KeptRuns = 100;

    /// <summary>
    /// A single store for the app, which reads both files when it is first used.
    /// </summary>
    public static BackupScheduleStore Shared { get; } = new();

    /// Fired after a change to the list.
    public static event Action SchedulesChanged;

    /// One schedule's history. Fired after a run is recorded.
    public static event Action<Guid> RunsChanged;

    // Schedules.json holds the backup schedules, Syncs.json the syncs, next to it.
    // A file another release left newer than this one reads is moved aside, and while
    // it is, that file's schedules are only read.
    public bool IsReadOnly { get; private set; }
    public bool SyncsAreReadOnly { get; private set; }

    public string Folder { get; }

    private string SchedulesPath => Path.Combine(Folder, "Schedules.json");

    private string SyncsPath => Path.Combine(Folder, "Syncs.json");

    /// <summary>
    /// Changing these bytes makes the saved key unreadable, so a new key is made and every
    /// fingerprint already approved stops matching.
    /// </summary>
    private static readonly byte[] ApprovalKeyEntropy = Encoding.UTF8.GetBytes("MelsaVel backup schedule approval key");

    private bool isFollowingConnections;

    private readonly Dictionary<Guid, (List<BackupRun> Runs, DateTime? Date)> runsCache = [];

    private List<BackupSchedule> schedules = [];

    // What is known to be in each file, for the next read-modify-write
    private List<BackupSchedule> savedBackups = [];

    private SyncSchedulesFile savedSyncs = new([], []);

    // And what was on disk when each was read or written, to tell our write from another's,
    // so two MelsaVel instances don't trample each other's edits.
    private DateTime? schedulesDate;
    private DateTime? syncsDate;

    private BackupScheduleStore()
    {
        // If this folder can't be made, the temporary folder is used instead. A failure there is
        // ignored, and the writes that follow log their own errors.
        string folder = Constants.HomePath + "\\Data\\Schedules";
        try
        {
            ScheduleFiles.CreatePrivateFolder(folder);
        }
        catch (Exception exception)
        {
            AppDelegate.LogFile($"Schedules: couldn't make {folder}: {exception.Message}");
            folder = Path.Combine(Path.GetTempPath(), "Schedules");
            try { ScheduleFiles.CreatePrivateFolder(folder); } catch { }
        }
        Folder = folder;
        Load();
    }

    /// A copy to look at
    public List<BackupSchedule> Schedules => schedules.Select(schedule => schedule.Clone()).ToList();

    public BackupSchedule Schedule(Guid id) => schedules.FirstOrDefault(schedule => schedule.Id == id)?.Clone();

    /// Rereads the files in case another instance changed them.
    public void ReloadIfChanged()
    {
        if (!FilesChanged)
        {
            return;
        }
        Load();
        SchedulesChanged?.Invoke();
    }

    /// Whether either file changed, appeared or went away, since this read it.
    private bool FilesChanged => ModificationDate(SchedulesPath) != schedulesDate
        || ModificationDate(SyncsPath) != syncsDate;

    private void Load()
    {
        var backups = new List<BackupSchedule>();
        ScheduleFileLoadResult<BackupScheduleFile> backupFile = BackupScheduleFile.Load(SchedulesPath);
        switch (backupFile.Kind)
        {
            case ScheduleFileLoadKind.Missing:
                IsReadOnly = false;
                break;
            case ScheduleFileLoadKind.Loaded:
                backups = backupFile.File.Schedules.Where(schedule => !schedule.IsSync).ToList();
                IsReadOnly = backupFile.IsReadOnly;
                break;
            default:
                // If the unreadable file couldn't be moved aside, the list stays read-only so
                // nothing is written over it. If it was moved, this starts out empty and writable.
                IsReadOnly = backupFile.MovedTo is null;
                if (backupFile.MovedTo is string movedTo)
                {
                    AddMovedAside(movedTo);
                }
                break;
        }

        var syncs = new SyncSchedulesFile([], []);
        ScheduleFileLoadResult<SyncSchedulesFile> syncFile = SyncSchedulesFile.Load(SyncsPath);
        switch (syncFile.Kind)
        {
            case ScheduleFileLoadKind.Missing:
                SyncsAreReadOnly = false;
                break;
            case ScheduleFileLoadKind.Loaded:
                syncs = syncFile.File;
                syncs.Schedules = syncs.Schedules.Where(schedule => schedule.IsSync).ToList();
                SyncsAreReadOnly = syncFile.IsReadOnly;
                break;
            default:
                // Same rule as for Schedules.json: only a file that couldn't be moved aside leaves
                // the syncs read-only.
                SyncsAreReadOnly = syncFile.MovedTo is null;
                if (syncFile.MovedTo is string movedTo)
                {
                    AddMovedAside(movedTo);
                }
                break;
        }

        // Where the same id is in both files, the newer file's copy is kept.
        var syncIDs = syncs.Schedules.Select(schedule => schedule.Id).ToHashSet();
        if (backups.Any(schedule => syncIDs.Contains(schedule.Id)))
        {
            // Where an id is in both files, a tie in write time goes to Syncs.json. A file that is
            // missing counts as the oldest possible, so the file that exists wins.
            if ((ModificationDate(SyncsPath) ?? DateTime.MinValue) >= (ModificationDate(SchedulesPath) ?? DateTime.MinValue))
            {
                backups.RemoveAll(schedule => syncIDs.Contains(schedule.Id));
            }
            else
            {
                var backupIDs = backups.Select(schedule => schedule.Id).ToHashSet();
                syncs.Schedules.RemoveAll(schedule => backupIDs.Contains(schedule.Id));
            }
        }

        savedBackups = backups.Select(schedule => schedule.Clone()).ToList();
        savedSyncs = syncs.Clone();
        // The saved order is used only when there are syncs. Otherwise the backups keep the order
        // they have in Schedules.json.
        schedules = SyncSchedulesFile.Ordered(backups.Concat(syncs.Schedules).Select(schedule => schedule.Clone()),
            syncs.Schedules.Count == 0 ? [] : syncs.Order);
        schedulesDate = ModificationDate(SchedulesPath);
        syncsDate = ModificationDate(SyncsPath);
    }

    /// The files this release put aside because it couldn't read them.
    public List<string> MovedAsideURLs => [.. AppDelegate.AppSetting.BackupSchedulesMovedAside];

    /// Remembering a file this release had to move aside.
    private void AddMovedAside(string path)
    {
        List<string> asides = AppDelegate.AppSetting.BackupSchedulesMovedAside;
        // A path that is already remembered isn't added twice, and settings aren't saved again.
        if (asides.Contains(path))
        {
            return;
        }
        AppDelegate.AppSetting.BackupSchedulesMovedAside = [.. asides, path];
        AppDelegate.AppSetting.Save();
    }

    /// Drops these from the remembered moved-aside files.
    public void ForgetMovedAsideURLs(IEnumerable<string> paths)
    {
        // Paths are compared ordinally, so they must match exactly, case included.
        var told = paths.ToHashSet(StringComparer.Ordinal);
        AppDelegate.AppSetting.BackupSchedulesMovedAside = [.. AppDelegate.AppSetting.BackupSchedulesMovedAside
            .Where(path => !told.Contains(path))];
        AppDelegate.AppSetting.Save();
    }

    // Each of these rereads the saved files first if they changed, and applies the change to
    // that, so an edit made by another MelsaVel instance since this one last read them isn't lost.

    public void Add(BackupSchedule schedule)
    {
        var added = schedule.Clone();
        Change(list => list.Add(added));
    }

    public void Update(Guid id, Action<BackupSchedule> change) =>
        Change(list =>
        {
            if (list.FirstOrDefault(schedule => schedule.Id == id) is { } schedule)
            {
                change(schedule);
            }
        });

    public void Remove(Guid id)
    {
        Change(list => list.RemoveAll(schedule => schedule.Id == id));
        // The files are cleaned up only if the schedule is really gone. A read-only list leaves it
        // in place, and its files with it.
        if (!schedules.Any(schedule => schedule.Id == id))
        {
            // The backups themselves are kept; the runs, logs and list of files go with the schedule.
            try { File.Delete(RunsPath(id)); } catch { }
            try { if (Directory.Exists(LogsFolder(id))) Directory.Delete(LogsFolder(id), recursive: true); } catch { }
            try { File.Delete(ProducedPath(id)); } catch { }
            runsCache.Remove(id);
        }
    }

    /// Puts a schedule at an index of the list
    public void Move(Guid id, int index)
        => Change(list =>
        {
            var from = list.FindIndex(schedule => schedule.Id == id);
            if (from < 0)
            {
                return;
            }
            var schedule = list[from];
            list.RemoveAt(from);
            // The index is clamped. With three schedules, -2 puts it first and 10 puts it last.
            list.Insert(Math.Min(Math.Max(0, index), list.Count), schedule);
        });

    private void Change(Action<List<BackupSchedule>> apply)
    {
        // The whole list is refused while Schedules.json is read-only, even a change only to
        // syncs.
        if (IsReadOnly)
        {
            // Newer than this release reads.
            return;
        }
        if (FilesChanged)
        {
            Load();
            // The reread may also have turned SyncsAreReadOnly on, which the check below handles.
            if (IsReadOnly)
            {
                // The reread came back newer, moved aside.
                return;
            }
        }
        // Taken before the change, both to undo it and to compare every schedule with its earlier
        // self below.
        var wasShowing = schedules.Select(schedule => schedule.Clone()).ToList();
        apply(schedules);

        // Syncs can't be written back while their file is read-only, so a change to them is undone.
        if (SyncsAreReadOnly)
        {
            if (!SameSchedules(schedules.Where(schedule => schedule.IsSync).ToList(), savedSyncs.Schedules))
            {
                // This undoes the whole change, including any edits to backups made in the same
                // call, and nothing is written.
                schedules = wasShowing;
                SchedulesChanged?.Invoke();
                return;
            }
        }
        else
        {
            // A backup that was turned into a sync starts out disabled.
            var wasBackup = wasShowing.Where(schedule => !schedule.IsSync).Select(schedule => schedule.Id).ToHashSet();
            // Set after the change has been applied, so it overrides whatever the change itself
            // set.
            foreach (var schedule in schedules.Where(schedule => schedule.IsSync && wasBackup.Contains(schedule.Id)))
            {
                schedule.IsEnabled = false;
            }
        }

        // Manual only runs by hand.
        foreach (var schedule in schedules.Where(schedule =>
            schedule.Recurrence.Frequency == BackupFrequency.Manual))
        {
            // This holds for every schedule on every change, not just the ones this change
            // touched.
            schedule.IsEnabled = false;
        }

        // A sync that was turned into a backup doesn't run for times already past.
        var wasSync = wasShowing.Where(schedule => schedule.IsSync).Select(schedule => schedule.Id).ToHashSet();
        foreach (var schedule in schedules.Where(schedule => !schedule.IsSync && wasSync.Contains(schedule.Id)))
        {
            // Done after the change, with the current local time.
            schedule.PassOverPastOccurrences(DateTime.Now);
        }


        // If an id appears twice, the first copy is the one compared against.
        var before = new Dictionary<Guid, BackupSchedule>();
        foreach (var earlier in wasShowing)
        {
            if (!before.ContainsKey(earlier.Id))
            {
                before[earlier.Id] = earlier;
            }
        }

        // A schedule whose target or source folder changed starts over with what it restored
        // and made, unless the connections are only being followed.
        if (!isFollowingConnections)
        {
            foreach (var schedule in schedules)
            {
                // A schedule that is new in this change has nothing to compare with, and keeps
                // what it was given.
                if (!before.TryGetValue(schedule.Id, out var previous))
                {
                    continue;
                }
                // A null target or folder on both sides counts as unchanged.
                if (previous.Target?.Connection.ConnectionID == schedule.Target?.Connection.ConnectionID
                    && previous.Target?.Connection.SourceID == schedule.Target?.Connection.SourceID
                    && previous.Target?.Database == schedule.Target?.Database
                    && previous.SourceFolder?.Path == schedule.SourceFolder?.Path)
                {
                    continue;
                }
                schedule.RestoredFiles = [];
                schedule.MadeDatabases = [];
            }
        }

        var backupsToWrite = schedules.Where(schedule => !schedule.IsSync).ToList();
        var syncsToWrite = new SyncSchedulesFile(
            schedules.Where(schedule => schedule.IsSync).ToList(),
            schedules.Select(schedule => schedule.Id).ToList());

        bool backupsChanged = !SameSchedules(backupsToWrite, savedBackups);
        // Syncs.json is not created while there have never been any syncs.
        bool anySyncs = syncsToWrite.Schedules.Count > 0 || savedSyncs.Schedules.Count > 0;
        // The order counts as a change too, because Syncs.json stores the order of the whole list,
        // backups included.
        bool syncsChanged = !SyncsAreReadOnly && anySyncs
            && (!SameSchedules(syncsToWrite.Schedules, savedSyncs.Schedules)
                || !syncsToWrite.Order.SequenceEqual(savedSyncs.Order));

        // A newly added sync is written to Syncs.json before Schedules.json is written.
        var savedSyncIDs = savedSyncs.Schedules.Select(schedule => schedule.Id).ToHashSet();
        // When a schedule becomes a sync, it reaches Syncs.json before it leaves Schedules.json,
        // so it is never missing from both files. If it ends up in both, Load keeps the copy in
        // the newer file.
        if (syncsToWrite.Schedules.Any(schedule => !savedSyncIDs.Contains(schedule.Id)))
        {
            if (syncsChanged)
            {
                WriteSyncs(syncsToWrite);
            }
            if (backupsChanged)
            {
                WriteBackups(backupsToWrite);
            }
        }
        else
        {
            // In the other direction, a sync turned into a backup is written to Schedules.json
            // before Syncs.json drops it.
            if (backupsChanged)
            {
                WriteBackups(backupsToWrite);
            }
            if (syncsChanged)
            {
                WriteSyncs(syncsToWrite);
            }
        }

        SchedulesChanged?.Invoke();
    }

    private static bool SameSchedules(IReadOnlyList<BackupSchedule> lhs, IReadOnlyList<BackupSchedule> rhs) =>
        lhs.Count == rhs.Count && lhs.Zip(rhs, (one, two) => one.Equals(two)).All(same => same);

    /// Stored in the order given
    private void WriteBackups(List<BackupSchedule> backups)
    {
        try
        {
            BackupScheduleFile.Write(new BackupScheduleFile(backups).ToJson(), SchedulesPath);
            savedBackups = backups.Select(schedule => schedule.Clone()).ToList();
        }
        catch (Exception exception)
        {
            AppDelegate.LogFile($"Backup schedules not saved: {exception.Message}");
        }
        // The date is taken from the disk whether or not the write worked, so this store's own
        // write isn't mistaken for another instance's.
        schedulesDate = ModificationDate(SchedulesPath);
    }

    /// Stored with the order of the whole list
    private void WriteSyncs(SyncSchedulesFile syncs)
    {
        try
        {
            BackupScheduleFile.Write(syncs.ToJson(), SyncsPath);
            savedSyncs = syncs.Clone();
        }
        catch (Exception exception)
        {
            AppDelegate.LogFile($"Scheduled syncs not saved: {exception.Message}");
        }
        // The date is taken from the disk whether or not the write worked, as with Schedules.json.
        syncsDate = ModificationDate(SyncsPath);
    }

    private static DateTime? ModificationDate(string path)
    {
        try
        {
            // UTC, so a change of time zone or daylight saving doesn't count as a change to the
            // file.
            return !File.Exists(path) ? null : File.GetLastWriteTimeUtc(path);
        }
        catch
        {
            // A file that can't be checked counts as missing.
            return null;
        }
    }

    private string RunsPath(Guid scheduleID)
    {
        var folder = Path.Combine(Folder, "Runs");
        CreateFolder(folder);
        return Path.Combine(folder, $"{ScheduleJson.UuidText(scheduleID)}.json");
    }

    /// One folder of logs a schedule wrote. Deleted with the schedule.
    private string LogsFolder(Guid scheduleID) => Path.Combine(Folder, "Logs", ScheduleJson.UuidText(scheduleID));

    /// One log per run, so a log can be deleted on its own.
    public string LogPath(BackupRun run)
    {
        var folder = LogsFolder(run.ScheduleID);
        CreateFolder(folder);
        return Path.Combine(folder, $"{ScheduleJson.UuidText(run.Id)}.log");
    }

    private static void CreateFolder(string folder)
    {
        try { Directory.CreateDirectory(folder); } catch { }
    }

    /// A schedule's runs, newest first
    public List<BackupRun> Runs(Guid scheduleID) => CachedRuns(scheduleID).Select(run => run.Clone()).ToList();

    private List<BackupRun> CachedRuns(Guid scheduleID)
    {
        var path = RunsPath(scheduleID);
        var date = ModificationDate(path);
        // The cache is good only while the file's write time matches. A missing file has a null
        // date, so it is cached as an empty list.
        if (runsCache.TryGetValue(scheduleID, out var cached) && cached.Date == date)
        {
            return cached.Runs;
        }
        var runs = ScheduleJson.TolerantList(ScheduleJson.ReadFile(path) as JArray, BackupRun.FromJson);
        runsCache[scheduleID] = (runs, date);
        return runs;
    }

    public BackupRun LatestRun(Guid scheduleID) => CachedRuns(scheduleID).FirstOrDefault()?.Clone();

    /// Records a run, by id: a schedule's run that is already recorded (a running run, written
    /// when it starts and again when it ends) is replaced, not recorded a second time.
    public void Record(BackupRun run)
    {
        // Copied, so the cached list is left untouched until the write below.
        var runs = CachedRuns(run.ScheduleID).ToList();
        var incoming = run.Clone();
        // Matched by run id, so a run written when it starts is replaced when it ends.
        var position = runs.FindIndex(other => other.Id == run.Id);
        if (position >= 0)
        {
            runs[position] = incoming;
        }
        else
        {
            // A new run goes first, keeping the list newest first.
            runs.Insert(0, incoming);
        }
        // With KeptRuns at 100, recording run 101 drops the oldest run and deletes its log.
        if (runs.Count > KeptRuns)
        {
            foreach (var removed in runs.Skip(KeptRuns))
            {
                if (removed.LogPath is string path)
                {
                    try { File.Delete(path); } catch { }
                }
            }
            runs = runs.Take(KeptRuns).ToList();
        }

        var path2 = RunsPath(run.ScheduleID);
        try
        {
            BackupScheduleFile.Write(new JArray(runs.Select(item => item.ToJson())), path2);
        }
        catch (Exception exception)
        {
            AppDelegate.LogFile($"Backup run not saved: {exception.Message}");
        }
        // The cache is stored with the new write time, so the next read doesn't reparse the file
        // just written.
        runsCache[run.ScheduleID] = (runs, ModificationDate(path2));
        RunsChanged?.Invoke(run.ScheduleID);
    }

    /// The size of the schedule's last backup that finished
    public long? LastSuccessfulSize(Guid scheduleID) =>
        CachedRuns(scheduleID).FirstOrDefault(run => run.Status == BackupRunStatus.Succeeded)?.TotalSize;

    /// Clears whatever a running run left behind, and closes that run off as Interrupted.
    public void RecoverInterruptedRuns()
    {
        foreach (var schedule in schedules.ToList())
        {
            // Runs returns clones, so changing a run here changes only what Record saves.
            foreach (var run in Runs(schedule.Id).Where(run => run.Status == BackupRunStatus.Running).ToList())
            {
                // The same cleanup a cancelled or faulted run does itself, because the app that
                // was running it has gone already.
                foreach (var path in run.TempPaths)
                {
                    try
                    {
                        if (Directory.Exists(path))
                        {
                            Directory.Delete(path, recursive: true);
                        }
                        else
                        {
                            File.Delete(path);
                        }
                    }
                    catch { }
                }
                run.TempPaths = [];
                run.Status = BackupRunStatus.Interrupted;
                run.Reason = schedule.IsSync ? "Schedule_quit_while_sync_ran" : "Schedule_quit_while_backup_ran";
                // An end time the run already had is kept.
                run.EndedAt ??= DateTime.Now;
                if (run.Files.Count > 0)
                {
                    var now = DateTime.Now;
                    // The files the run had made are kept as produced, dated now. The flag is true
                    // for a sync and null for a backup.
                    SetProducedFiles(BackupProducedFile.Adding(run.Files.Select(file => new BackupProducedFile(run.Id,
                        file.Path, file.Size, now, schedule.IsSync ? true : null)), ProducedFiles(schedule.Id)), schedule.Id);
                }
                Record(run);
            }
        }
    }

    private string ProducedPath(Guid scheduleID)
    {
        var folder = Path.Combine(Folder, "Files");
        CreateFolder(folder);
        return Path.Combine(folder, $"{ScheduleJson.UuidText(scheduleID)}.json");
    }

    /// The files a schedule's runs left and still has (newest run first)
    public List<BackupProducedFile> ProducedFiles(Guid scheduleID) =>
        ScheduleJson.ReadFile(ProducedPath(scheduleID)) is not JArray array
            ? []
            : ScheduleJson.TolerantList(array, BackupProducedFile.FromJson);

    /// Replaces the list of files a schedule's runs left.
    public void SetProducedFiles(IEnumerable<BackupProducedFile> files, Guid scheduleID)
    {
        try
        {
            BackupScheduleFile.Write(new JArray(files.Select(file => file.ToJson())), ProducedPath(scheduleID));
        }
        catch (Exception exception)
        {
            AppDelegate.LogFile($"Backup files not saved: {exception.Message}");
        }
    }

    /// The recorded connection a (SourceID, ConnectionID) pair still points at, or null
    /// if it is gone.
    public Connection Connection(BackupConnectionRef reference)
    {
        Connection connection = ConnectionService.FindConnection(new ConnectionItemKey(reference.SourceID, reference.ConnectionID));
        if (connection is not null)
        {
            return connection;
        }
        // Else found again through the folder its source was using last time.
        if (!string.IsNullOrEmpty(reference.SourcePath)
            && ConnectionService.SourceUsingFolder(reference.SourcePath) is { IsLocal: false } source)
        {
            return ConnectionService.FindConnection(new ConnectionItemKey(source.Id, reference.ConnectionID));
        }
        return null;
    }

    /// The reference a schedule records a connection by
    public static BackupConnectionRef Reference(Connection connection)
    {
        var source = ConnectionService.Source(connection.SourceID);
        return new BackupConnectionRef(connection.SourceID, connection.ID,
            source is not null and { IsLocal: false } cloud ? cloud.Path : null,
            connection.Name, DriverName(connection));
    }

    /// The driver name the recorded format uses
    public static string DriverName(Connection connection) =>
        MelsaVel.Source.Models.Connection.StringOr(connection.Raw, "Driver", connection.Driver().ToString());

    /// Every connection, with the reference the schedules record it by,
    /// taken before ConnectionService reloads.
    public static List<(Connection Connection, BackupConnectionRef Reference)> ConnectionSnapshot()
    {
        lock (ConnectionService.ConnectionListLock)
        {
            return ConnectionService.connections.Where(connection => connection is not null)
                .Select(connection => (connection, new BackupConnectionRef(connection.SourceID, connection.ID, null, "", ""))).ToList();
        }
    }

    /// Points every schedule whose connection moved or was renamed at where it is now.
    /// Done after ConnectionService reloads.
    public void FollowConnections(
        System.Collections.Generic.IEnumerable<(Connection Connection, BackupConnectionRef Reference)> before)
    {
        isFollowingConnections = true;
        try
        {
            var moved = new Dictionary<string, Connection>(StringComparer.Ordinal);
            foreach (var (connection, reference) in before)
            {
                var key = new ConnectionItemKey(reference.SourceID, reference.ConnectionID);
                // A connection with no recorded move is compared with itself and skipped.
                var current = ConnectionService.MovedConnection(key) ?? connection;
                if (current.Key != key)
                {
                    // Keyed as "SourceID/ConnectionID", the same text endpoint builds from a
                    // schedule's reference.
                    moved[$"{reference.SourceID}/{reference.ConnectionID}"] = current;
                }
            }
            if (moved.Count == 0)
            {
                // With nothing moved, no schedule is touched and nothing is written.
                return;
            }
            foreach (var schedule in schedules.ToList())
            {
                Connection endpoint(BackupConnectionRef reference) =>
                    reference is not null && moved.TryGetValue($"{reference.SourceID}/{reference.ConnectionID}", out var current) ? current : null;

                // A schedule whose connection didn't move gets null here and keeps its reference.
                var sourceConnection = endpoint(schedule.Connection);
                var targetConnection = endpoint(schedule.Target?.Connection);
                if (sourceConnection is null && targetConnection is null)
                {
                    continue;
                }
                var source = sourceConnection is null ? null : Reference(sourceConnection);
                var target = targetConnection is null ? null : Reference(targetConnection);
                // This goes through Change while isFollowingConnections is set, so the restored
                // files and made databases aren't cleared as they would be for a new target.
                Update(schedule.Id, changed =>
                {
                    if (source is not null)
                    {
                        changed.Connection = source;
                    }
                    if (target is not null && changed.Target?.Connection is { } changedTarget)
                    {
                        // For example, with the target moving from "A/1" to "B/2", the entry
                        // "A/1/shop" becomes "B/2/shop". Entries under other prefixes are left as
                        // they are.
                        var oldPrefix = $"{changedTarget.SourceID}/{changedTarget.ConnectionID}/";
                        changed.MadeDatabases = [.. changed.MadeDatabases.Select(made => made.StartsWith(oldPrefix, StringComparison.Ordinal)
                            ? $"{target.SourceID}/{target.ConnectionID}/{made.Substring(oldPrefix.Length)}"
                            : made)];
                        // The target is replaced after its old prefix has been read from it.
                        changed.Target.Connection = target;
                    }
                });
            }
        }
        finally
        {
            isFollowingConnections = false;
        }
    }

    /// Where a backup will run, for the server part the schedule was approved against:
    /// its driver, host, port, database user, SSH tunnel and Safe Mode.
    public static string Endpoint(Connection connection) =>
        $"{Server(connection)}|{SafeModeText(connection)}";

    // One connection's driver, host, port, database user and SSH tunnel, shared by backup and sync.
    private static string Server(Connection connection)
    {
        // The empty slot holds a position in the joined text. Moving or dropping it changes every
        // fingerprint already approved.
        string[] parts = [DriverName(connection), connection.DatabaseHost, connection.DatabasePort, "",
            connection.DatabaseUser,
            connection.IsOverSSH == 1 ? $"{connection.ServerUser}@{connection.ServerHost}:{connection.ServerPort}" : ""];
        return string.Join("|", parts);
    }

    /// The connection's Safe Mode settings
    private static string SafeModeText(Connection connection) => $"{connection.SafeMode}.{connection.AdvancedSafeMode}";

    public string Fingerprint(BackupSchedule schedule, Connection connection)
    {
        var material = schedule.FingerprintMaterial(Endpoint(connection));
        return Authenticate(material);
    }

    /// Only a connection with Safe Mode on holds back a schedule whose fingerprint isn't the approved one.
    public bool NeedsApproval(BackupSchedule schedule, Connection connection) =>
        connection.SafeMode is not 0 && schedule.ApprovedFingerprint != Fingerprint(schedule, connection);

    /// A sync's fingerprint covers both endpoints and the plan of matched pairs.
    public string SyncFingerprint(BackupSchedule schedule, Connection source, Connection target,
        IEnumerable<SyncPairShape> plan) =>
        Authenticate(schedule.SyncFingerprintMaterial(source is not null ? Endpoint(source) : "",
            Endpoint(target)) + "\0" + ScheduleJson.Encode(new JArray(plan.Select(shape => shape.ToJson())), false));

    /// A sync without an approved plan, or whose fingerprint changed since, needs approval.
    public bool SyncNeedsApproval(BackupSchedule schedule, Connection source, Connection target) =>
        schedule.ApprovedPlan is not { } plan || schedule.ApprovedFingerprint is not string fingerprint
            || fingerprint != SyncFingerprint(schedule, source, target, plan);

    /// A short hash of each part an approval covers, to show which part changed.
    public Dictionary<string, string> ApprovalParts(BackupSchedule schedule, Connection connection,
        Connection target = null)
    {
        Dictionary<string, string> values;
        // The keys here must match those in ApprovalPartTitles.
        if (schedule.IsSync)
        {
            var syncTarget = schedule.Target;
            values = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["From connection"] = ConnectionReferenceText(schedule.Connection),
                ["From server"] = connection is not null ? Server(connection) : "",
                ["From Safe Mode"] = connection is not null ? SafeModeText(connection) : "",
                ["From folder"] = Text(schedule.SourceFolder?.ToJson()),
                ["Databases"] = string.Join("\x01", schedule.Databases),
                ["Tables"] = Text(new JObject(schedule.Scopes.Select(entry =>
                    new JProperty(entry.Key, entry.Value.ToJson())))),
                ["To connection"] = ConnectionReferenceText(syncTarget?.Connection),
                ["To server"] = target is not null ? Server(target) : "",
                ["To Safe Mode"] = target is not null ? SafeModeText(target) : "",
                ["To database"] = syncTarget?.Database ?? "",
                ["To options"] = syncTarget is null ? "" :
                    $"{(syncTarget.CreatesMissing ? "true" : "false")}|" +
                    $"{(syncTarget.BacksUpFirst ? "true" : "false")}|" +
                    $"{syncTarget.KeepBackups?.ToString(CultureInfo.InvariantCulture)}",
                ["Dump options"] = Text(new JObject(schedule.DumpOptions.Select(entry =>
                    new JProperty(entry.Key, Newtonsoft.Json.Linq.JObject.FromObject(entry.Value))))),
            };
        }
        else
        {
            values = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["Connection"] = ConnectionReferenceText(schedule.Connection),
                ["Server"] = connection is not null ? Server(connection) : "",
                ["Safe Mode"] = connection is not null ? SafeModeText(connection) : "",
                ["Databases"] = string.Join("\x01", schedule.Databases),
                ["Options"] = string.Join("\x01", schedule.Options) + "\0" + schedule.ToolTitle,
                ["Folder"] = schedule.FolderPath,
                ["Before script"] = schedule.Before.Script,
                ["After script"] = schedule.After.Script + "\0" + ScheduleJson.Raw(schedule.After.When),
            };
        }
        // A single SHA-256 instance is reused for every part. ComputeHash starts fresh each time.
        using var sha = SHA256.Create();
        // Each part keeps the first 12 bytes of its SHA-256, which is 24 hex characters. That is
        // enough to see which part changed.
        return values.ToDictionary(entry => entry.Key, entry => string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(entry.Value)).Take(12).Select(value => value.ToString("x2"))),
            StringComparer.Ordinal);
    }

    /// <summary>
    /// Pairs each part key with the text key of its title. The sync parts come first, then the
    /// backup parts.
    /// </summary>
    public static readonly IReadOnlyList<(string Key, string Title)> ApprovalPartTitles =
    [
        ("From connection", "Schedule_part_from_connection"),
        ("From server", "Schedule_part_from_server"),
        ("From Safe Mode", "Schedule_part_from_safe_mode"),
        ("From folder", "Schedule_part_from_folder"),
        ("Databases", "Schedule_part_databases"),
        ("Tables", "Schedule_part_tables"),
        ("To connection", "Schedule_part_to_connection"),
        ("To server", "Schedule_part_to_server"),
        ("To Safe Mode", "Schedule_part_to_safe_mode"),
        ("To database", "Schedule_part_to_database"),
        ("To options", "Schedule_part_to_options"),
        ("Dump options", "Schedule_part_dump_options"),
        ("Connection", "Schedule_part_connection"),
        ("Server", "Schedule_part_server"),
        ("Safe Mode", "Schedule_part_safe_mode"),
        ("Options", "Schedule_part_options"),
        ("Folder", "Schedule_part_folder"),
        ("Before script", "Schedule_part_before_script"),
        ("After script", "Schedule_part_after_script"),
    ];

    /// A connection reference in the "SourceID/ConnectionID" form
    internal static string ConnectionReferenceText(BackupConnectionRef reference)
        => reference is null ? "" : $"{reference.SourceID}/{reference.ConnectionID}";

    /// <summary>
    /// A null token gives the empty string.
    /// </summary>
    internal static string Text(JToken token) => token is null ? "" : ScheduleJson.Encode(Sorted(token), indented: false);

    // Sorted key by key, so the same content always gives the same text.
    private static JToken Sorted(JToken token) => token switch
    {
        JObject obj => new JObject(obj.Properties().OrderBy(property => property.Name, StringComparer.Ordinal)
            .Select(property => new JProperty(property.Name, Sorted(property.Value)))),
        JArray array => new JArray(array.Select(Sorted)),
        _ => token.DeepClone(),
    };

    /// HMACs rather than hashes the material, so a copied file without this user's key can't
    /// have matching fingerprints written (see ApprovalKey below)
    private string Authenticate(string material)
    {
        // A new HMAC is keyed per call, and the key is read from disk each time.
        using var hmac = new HMACSHA256(ApprovalKey());
        return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(material)));
    }

    private string ApprovalKeyPath => Path.Combine(Folder, "approval.key");

    /// This user's own secret, written the first time it's needed and protected under this
    /// user's Windows account. A key that can't be read is replaced by a new one.
    private byte[] ApprovalKey()
    {
        try
        {
            // Only a key of exactly 32 bytes is used. Any other length, or a key that fails to
            // unprotect, is replaced.
            if (File.Exists(ApprovalKeyPath) &&
                ProtectedData.Unprotect(File.ReadAllBytes(ApprovalKeyPath), ApprovalKeyEntropy, DataProtectionScope.CurrentUser)
                    is { Length: 32 } key)
            {
                return key;
            }
        }
        catch (Exception exception)
        {
            AppDelegate.LogFile($"Schedules: the approval key couldn't be read: {exception.Message}");
        }

        // The key is 32 random bytes, the same length the read above requires.
        var created = new byte[32];
        using (var random = RandomNumberGenerator.Create())
        {
            random.GetBytes(created);
        }
        try
        {
            // Written under a unique temporary name first, so a half-written file never stands in
            // as the key.
            var path = $"{ApprovalKeyPath}.{Guid.NewGuid():N}.tmp";
            File.WriteAllBytes(path, ProtectedData.Protect(created, ApprovalKeyEntropy, DataProtectionScope.CurrentUser));
            ScheduleFiles.MakePrivate(path);
            // File.Replace needs the destination to exist, so a first save uses File.Move instead.
            if (File.Exists(ApprovalKeyPath))
            {
                File.Replace(path, ApprovalKeyPath, null, true);
            }
            else
            {
                File.Move(path, ApprovalKeyPath);
            }
        }
        catch (Exception exception)
        {
            AppDelegate.LogFile($"Schedules: the approval key couldn't be saved: {exception.Message}");
        }
        // The new key is returned even if saving it failed. The next call then makes another key,
        // and fingerprints made with this one no longer match.
        return created;
    }
}
