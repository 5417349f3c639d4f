using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service.ConnectionSources;
using MelsaVel.Source.Service.Sync;
using MelsaVel.Source.Windows;
using MelsaVel.Source.Windows.Sync;

namespace MelsaVel.Source.Service.Schedules
{
    /// Validation and guards for scheduled backups and syncs: what's missing before a
    /// schedule can be saved, and what stops it from running.
    internal static class BackupScheduleChecks
    {
        /// Whether the connection can be backed up by the dump tool. Answers are cached
        /// per driver and driver version.
        public static bool CanBackUp(Connection connection)
        {
            // The cache key is driver plus version, e.g. "X/8.0", so a connection upgraded to
            // another version gets a fresh answer instead of the old one.
            string key = string.Format("{0}/{1}", connection.Driver(), connection.DriverVersion);
            // The lookup and the store take the lock separately, so two callers can both miss and
            // both ask the driver; the later write wins, and both compute the same answer.
            lock (CapableDrivers)
                if (CapableDrivers.TryGetValue(key, out bool capable))
                    return capable;
            // A null driver makes the comparison lifted and false, so a connection without a dump
            // tool is cached as unable to back up.
            bool answer = Driver(connection)?.VersionsSupported().Count > 0;
            lock (CapableDrivers) CapableDrivers[key] = answer;
            return answer;
        }

        /// The connection's dump tool, or null when its driver can't be backed up.
        public static DatabaseInterface Driver(Connection connection) =>
            BackupDumpCommand.Driver(connection);

        /// The dump tool's defaults, plus `--single-transaction` when no installed tool
        /// is PostgreSQL's.
        public static List<string> DefaultOptions(DatabaseInterface driver)
        {
            if (driver == null)
                return new List<string>();
            List<string> options = driver.DumpDatabaseDefaultOptions().ToList();
            // A tool title starting with "pg_" marks the driver as PostgreSQL's; every other
            // driver gets `--single-transaction` once, never twice.
            if (!driver.VersionsSupported().Values.Any(tool => tool.StartsWith("pg_", StringComparison.Ordinal))
                && !options.Contains("--single-transaction"))
                options.Add("--single-transaction");
            return options;
        }

        /// A copy of the connection with its stored credentials populated.
        public static async Task<Connection> PopulatedCopyAsync(Connection connection)
        {
            var model = new Connection();
            // The raw values are copied first, so filling in credentials touches only the model
            // and leaves the stored connection's data as it was.
            model.InitData((Dictionary<string, object>)ConnectionSourceStore.CopyValue(connection.Raw), connection.SourceID);
            await ConnectionService.PopulateConnectionCredentialsAsync(new List<Connection> { model });
            return model;
        }

        /// The safe mode level of the connection's populated copy.
        public static async Task<int> SafeModeLevelAsync(Connection connection) =>
            (await PopulatedCopyAsync(connection)).SafeMode;

        /// What's missing from a schedule, as localized reasons (empty: it can be saved).
        public static List<string> Problems(BackupSchedule schedule)
        {
            // The same source checks as RunProblems, except a backup's folder only has to be
            // chosen, not reachable, so a schedule can be saved while its drive is away.
            var problems = schedule.IsSync
                ? SyncProblems(schedule)
                : BackupProblems(schedule, false);
            // Only Once and Weekly add a reason here; other frequencies need nothing more than the
            // source checks.
            switch (schedule.Recurrence.Frequency)
            {
                // NextFire from now returning nothing means a one-off time that can no longer
                // happen.
                case BackupFrequency.Once
                    when !schedule.Recurrence.NextFire(DateTime.Now, null).HasValue:
                    problems.Add("Schedule_time_has_passed");
                    break;
                case BackupFrequency.Weekly when schedule.Recurrence.Weekdays.Count == 0:
                    problems.Add("Schedule_choose_days_it_runs");
                    break;
            }
            return problems;
        }

        /// What stops it from running right now, unattended. Empty lists mean it can run.
        public static List<string> RunProblems(BackupSchedule schedule) =>
            schedule.IsSync
                ? SyncProblems(schedule)
                : BackupProblems(schedule, true);

        /// The location-unavailable reason when the connection's source exists but isn't
        /// available; otherwise the caller's reason.
        public static string MissingReason(BackupConnectionRef reference, string reason) =>
            ConnectionService.Source(reference.SourceID) != null
                && ConnectionService.Status(reference.SourceID) != ConnectionSourceStatus.Available
                    ? "Schedule_location_isnt_available"
                    : reason;

        /// What stops a backup schedule. `looksAtFolder` checks that the folder can be
        /// written to; otherwise only that one has been chosen.
        private static List<string> BackupProblems(
            BackupSchedule schedule, bool looksAtFolder)
        {
            var problems = new List<string>();
            // A missing connection reference and one that no longer resolves give different
            // reasons; the latter reports an unavailable location when its source exists.
            if (schedule.Connection is { } reference)
            {
                var connection = BackupScheduleStore.Shared.Connection(reference);
                if (connection != null)
                {
                    // An unsupported driver is reported alone; the unattended reason is only asked
                    // for when a backup could work.
                    if (!CanBackUp(connection))
                        problems.Add("Schedule_backups_work_with_pg_mysql");
                    else if (BackupRunner.UnattendedProblem(connection) is { } unattended)
                        problems.Add(unattended);
                    // No driver gives an empty tool list, which skips the tool-title check, and
                    // the option check then runs as not PostgreSQL.
                    var tools = Driver(connection)?.VersionsSupported() ?? new Dictionary<string, string>();
                    if (tools.Count > 0 && schedule.ToolTitle is { } toolTitle
                        && !tools.ContainsKey(toolTitle))
                        problems.Add(string.Format(
                            Localizer.Localized("Schedule_tool_isnt_in_version"), toolTitle));
                    bool isPostgres =
                        tools.Values.Any(tool => tool.StartsWith("pg_", StringComparison.Ordinal));
                    if (BackupSchedule.UnsupportedOption(schedule.Options, isPostgres) is { } unsupported)
                        problems.Add(string.Format(
                            Localizer.Localized("Schedule_option_cant_be_used"), unsupported));
                }
                else
                    problems.Add(MissingReason(reference, "Schedule_connection_missing_from"));
            }
            else
                problems.Add("Schedule_choose_connection_to_back_up");
            if (schedule.Databases.Count == 0)
                problems.Add("Schedule_choose_databases_to_back_up");
            // The folder is tested for writing only when running with an empty Before; in every
            // other case it is enough that a path was chosen.
            if (looksAtFolder && schedule.Before.IsEmpty)
            {
                // A run writes into the folder, so it has to be somewhere to write.
                if (BackupRunner.FolderProblem(schedule.FolderPath) is { } folder)
                    problems.Add(BackupRun.Localized(folder.Item1, folder.Item2));
            }
            else if (schedule.FolderPath.Length == 0)
                problems.Add("Schedule_choose_folder_to");
            return problems;
        }

        /// Opens the schedule's folder in the file manager, or says it's not there.
        public static void Reveal(string folder)
        {
            // The folder is expanded first, so the existence check and the alert both use the
            // expanded path.
            string path = BackupRunner.ExpandedPath(folder);
            if (path.Length > 0 && Directory.Exists(path))
            {
                try
                {
                    // The path is quoted so the file manager sees folders with spaces as one
                    // argument.
                    System.Diagnostics.Process.Start(
                        new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + path + "\"")
                        { UseShellExecute = true });
                }
                catch (Exception exception)
                {
                    // A failed launch is only logged; the user sees no alert, because the folder
                    // did exist.
                    AppDelegate.LogFile("Schedules: couldn't open " + path + ": " + exception.Message);
                }
                // Returning here keeps the not-there alert for missing or empty paths only.
                return;
            }
            Alert.ShowInMain(
                string.Format(Localizer.Localized("Schedule_folder_isnt_there"), path), "MelsaVel");
        }


        static readonly Dictionary<string, bool> CapableDrivers =
            new Dictionary<string, bool>(StringComparer.Ordinal);

        /// What stops a sync schedule: its source (a dump folder or a connection with
        /// databases), its target connection, and sources that would collide in the target.
        public static List<string> SyncProblems(BackupSchedule schedule)
        {
            var problems = new List<string>();
            SyncEngine? source = null;
            if (schedule.SourceFolder is { } sourceFolder)
            {
                if (sourceFolder.Path.Length == 0)
                    problems.Add("Schedule_choose_dump_folder_from");
                else if (sourceFolder.Files.Count == 0)
                    problems.Add("Schedule_choose_dump_files_from");
            }
            else if (schedule.Connection is { } reference)
            {
                if (BackupScheduleStore.Shared.Connection(reference) is { } connection)
                {
                    // A null engine means the connection's kind can't sync; it also leaves source
                    // null for the family comparison below.
                    source = SyncConnector.Engine(connection);
                    if (source == null)
                        problems.Add("Schedule_sync_works_with_pg_mysql_mariadb");
                    else if (SyncUnattended.Problem(connection) is { } unattended)
                        problems.Add(unattended);
                }
                else
                    problems.Add(MissingReason(reference, "Schedule_connection_missing_from"));
                // Databases are required even when the connection itself can't be found, so both
                // reasons can appear together.
                if (schedule.Databases.Count == 0)
                    problems.Add("Schedule_choose_databases_to_sync_from");
            }
            else
                problems.Add("Schedule_choose_connection_to_sync_from");
            // Without a target the rest has nothing to compare against, so the source problems
            // found so far are returned alone.
            if (schedule.Target is not { } target)
            {
                problems.Add("Schedule_choose_connection_syncs_into_to");
                return problems;
            }
            if (BackupScheduleStore.Shared.Connection(target.Connection) is { } targetConnection)
            {
                SyncEngine? engine = SyncConnector.Engine(targetConnection);
                if (engine == null)
                    problems.Add("Schedule_sync_works_with_pg_mysql_mariadb");
                else if (SyncUnattended.Problem(targetConnection) is { } unattended)
                    problems.Add(unattended);
                // Mixing families is only flagged when both engines are known; a folder source
                // leaves source null, so a folder never trips this check.
                if (source is { } sourceEngine && engine is { } targetEngine
                    && sourceEngine.IsMySQLFamily() != targetEngine.IsMySQLFamily())
                    problems.Add("Schedule_source_target_same_kind");
            }
            else
                problems.Add(MissingReason(
                    target.Connection, "Schedule_connection_syncs_into_missing_to"));
            // A dump-folder source is judged by the database each file names, not by
            // schedule.Databases, which only applies to a connection source.
            var sources = schedule.SourceFolder is { } ? schedule.SourceFolder.Files.Select(file => file.Database).ToList() : schedule.Databases;
            // Into one named database, only a single source fits. Into a whole connection,
            // every source lands in the database it's named after, so names must be
            // present, not system databases, and distinct without regard to case.
            if (target.Database is { } && sources.Count > 1)
                problems.Add("Schedule_several_sources_one_database");
            // Each bad source adds its own reason, so three empty names give three identical
            // entries; nothing here removes duplicates.
            if (target.Database == null)
            {
                // Duplicates are found by lowercasing before the ordinal set check, so "Sales" and
                // "sales" collide: the second one reported is the later source in list order,
                // named as it was written.
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (string database in sources)
                    if (database.Length == 0)
                        problems.Add("Schedule_dump_file_name_has_no_database");
                    else if (SyncHiddenDatabases.Names.Contains(database.ToLowerInvariant()))
                        problems.Add(string.Format(
                            Localizer.Localized("Schedule_source_into_system_database"), database));
                    else if (!seen.Add(database.ToLowerInvariant()))
                        problems.Add(string.Format(
                            Localizer.Localized("Schedule_two_sources_into_database"), database));
            }
            return problems;
        }
    }
}
