using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Service.Schedules;
using Xunit;

namespace MelsaVel.App.Tests
{
    /// <summary>
    /// The PostgreSQL server of tests/servers.sh (127.0.0.1:54321) with this file's own databases,
    /// made by psql and dropped when the class's tests are done.
    /// </summary>
    public sealed class BackupRunDatabases : IDisposable
    {
        // Named for this run, so two test runs on one server don't drop each other's databases.
        private static readonly string Run = Guid.NewGuid().ToString("N").Substring(0, 8);
        public static readonly string Source = "melsa_backup_src_" + Run;
        public static readonly string Target = "melsa_backup_dst_" + Run;
        public static readonly string Partial = "melsa_backup_part_" + Run;

        public BackupRunDatabases()
        {
            foreach (var name in new[] { Source, Target, Partial })
            {
                Psql("postgres", "DROP DATABASE IF EXISTS " + name);
                Psql("postgres", "CREATE DATABASE " + name);
            }
            Psql(Source, "CREATE TABLE accounts (id int PRIMARY KEY, owner text);" +
                         "CREATE TABLE items (id int PRIMARY KEY, account int REFERENCES accounts, name text);" +
                         "INSERT INTO accounts VALUES (1, 'Ann'), (2, 'Zoë');" +
                         "INSERT INTO items VALUES (1, 1, 'it''s'), (2, 2, NULL), (3, 2, 'tab\there');");
        }

        public void Dispose()
        {
            foreach (var name in new[] { Source, Target, Partial }) Psql("postgres", "DROP DATABASE IF EXISTS " + name + " WITH (FORCE)");
        }

        /// <summary>Runs SQL with psql and gives its unaligned output (fields split by '|').</summary>
        public static string Psql(string database, string sql)
        {
            var info = new ProcessStartInfo("psql") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            foreach (var argument in new[] { "-h", "127.0.0.1", "-p", "54321", "-U", "melsa", "-d", database, "-v", "ON_ERROR_STOP=1", "-Atc", sql })
                info.ArgumentList.Add(argument);
            info.Environment["PGPASSWORD"] = "melsa-pass";
            using var process = Process.Start(info);
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.True(process.ExitCode == 0, sql + ": " + error.Result);
            return output.TrimEnd('\n');
        }
    }

    /// <summary>
    /// Backups and restores run for real against PostgreSQL, below the windows: the backup as the
    /// backup window (DatabaseBackupWindow.BackUp) and a scheduled run (BackupRunner.Dump) start it,
    /// BackupDumpCommand.DumpDatabase; the restore as the restore window starts it,
    /// DatabaseCommand.RestoreDatabase with the window's DatabaseService.
    /// DumpDatabase hands its end (completion, exit status, work folder removal) to the UI thread
    /// through SyncMain, which needs WPF's Application and cannot run here; so these tests wait for
    /// the dump tool itself to end, found by its working directory, the work folder DumpDatabase
    /// reports through MadeWorkFolder. BackupRunner.Start cannot run at all (its watchdog is a
    /// DispatcherTimer). The MySQL/MariaDB branches cannot run on this machine: backup and restore
    /// both pass --ssl-mode (and the "MySQL 8.0" dump --column-statistics=0 for a MariaDB server),
    /// which Debian's MariaDB clients, linked under the MySQL tool names, do not know.
    /// </summary>
    public class BackupRunTests : IClassFixture<BackupRunDatabases>
    {
        private const string Tool = "PostgreSQL 15.1"; // the client Debian 12 installs (/usr/lib/postgresql/15)

        private static Connection Model(string password = "melsa-pass") => new Connection
        {
            Name = "backup tests",
            DriverName = "PostgreSQL",
            DatabaseHost = "127.0.0.1",
            DatabasePort = "54321",
            DatabaseUser = "melsa",
            DatabasePassword = password,
        };

        private static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "melsavel-backup-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>The processes this test host started whose working directory is the folder.</summary>
        private static List<int> ToolsRunningIn(string folder)
        {
            var found = new List<int>();
            foreach (var entry in Directory.GetDirectories("/proc"))
            {
                if (!int.TryParse(Path.GetFileName(entry), out var pid)) continue;
                try
                {
                    var stat = File.ReadAllText(Path.Combine(entry, "stat"));
                    var parent = int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
                    if (parent != Environment.ProcessId) continue;
                    if (new DirectoryInfo(Path.Combine(entry, "cwd")).LinkTarget == folder) found.Add(pid);
                }
                catch (Exception)
                {
                    // Gone meanwhile, or not ours to read.
                }
            }
            return found;
        }

        private sealed class Dump
        {
            public readonly ConcurrentQueue<string> Console = new();
            public readonly List<string> WorkFolders = new();
            public BackupDumpCommand Command;

            public string Text => string.Join("\n", Console);

            /// <summary>Waits (at most 20 s) until the dump tool started in the work folder has ended and its output is read.</summary>
            public void WaitForTool()
            {
                var folder = WorkFolders.First();
                var clock = Stopwatch.StartNew();
                // The tool starts a moment after the call, and always writes (progress or its error)
                // after the window's own two lines (database name, "dumping").
                while (ToolsRunningIn(folder).Count > 0 || Console.Count <= 2)
                {
                    Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20), "the dump tool is still running:\n" + Text);
                    Thread.Sleep(50);
                }
                // Its error output is still being read for a moment after it ends.
                for (var count = -1; count != Console.Count; Thread.Sleep(200)) count = Console.Count;
            }

            /// <summary>The work folder is removed on the UI thread, which does not run here.</summary>
            public void RemoveWorkFolders()
            {
                foreach (var folder in WorkFolders) ScheduleRunFiles.TryDeleteFolder(folder);
            }
        }

        /// <summary>The backup window's call: the chosen tool, the options box split into words, the driver's version.</summary>
        private static Dump StartDump(Connection model, string database, string file, string options = "--format=custom")
        {
            var driver = BackupDumpCommand.Driver(model);
            var dump = new Dump();
            dump.Command = new BackupDumpCommand { MadeWorkFolder = folder => dump.WorkFolders.Add(folder) };
            dump.Command.DumpDatabase(model, database, driver.VersionsSupported()[Tool], false, file, ShellWords.Split(options), driver, driver.Version ?? "",
                line => dump.Console.Enqueue(line), success => dump.Console.Enqueue("completed: " + success));
            Assert.Single(dump.WorkFolders);
            return dump;
        }

        /// <summary>The restore window's call, run to its end; every message it sent, the last one with stop set.</summary>
        private static List<(bool Stop, string Message)> Restore(string database, string file, params string[] options)
        {
            var model = Model();
            var sv = new DatabaseService(model);
            sv.database = BackupDumpCommand.Driver(model);
            var messages = new List<(bool, string)>();
            var command = new DatabaseCommand();
            command.Cb += (stop, message) => messages.Add((stop, message.TrimEnd()));
            try
            {
                command.RestoreDatabase(database, sv.database.VersionsSupported()[Tool], file, options.ToList(), sv);
            }
            finally
            {
                sv.Shutdown();
            }
            return messages;
        }

        private static string Rows(string database) =>
            BackupRunDatabases.Psql(database, "SELECT i.id, a.owner, coalesce(i.name, '<null>') FROM items i JOIN accounts a ON a.id = i.account ORDER BY i.id");

        [Fact]
        public void BackupWindowDumpRestoresIntoAnotherDatabase()
        {
            var folder = NewFolder();
            var dump = StartDump(Model(), BackupRunDatabases.Source, Path.Combine(folder, "melsa_backup_src.dump"));
            try
            {
                dump.WaitForTool();
                // pg_dump's custom format, as BackupRunner.Verify wants it: "PGDMP" first.
                var file = Path.Combine(folder, "melsa_backup_src.dump");
                Assert.Equal("PGDMP", Encoding.ASCII.GetString(File.ReadAllBytes(file), 0, 5));
                // --verbose is added so the tool's progress reaches the console.
                Assert.Contains(dump.Console, line => line.Contains("dumping contents of table \"public.items\""));

                var messages = Restore(BackupRunDatabases.Target, file, "--single-transaction");
                Assert.Equal((true, "Restore_database_completed"), messages.Last());
                Assert.Single(messages, message => message.Stop);
                Assert.Equal("1|Ann|it's\n2|Zoë|<null>\n3|Zoë|tab\there", Rows(BackupRunDatabases.Target));
            }
            finally
            {
                dump.RemoveWorkFolders();
                ScheduleRunFiles.TryDeleteFolder(folder);
            }
        }

        /// <summary>
        /// While pg_dump runs (held by a lock on a table), its command line carries no password:
        /// it reads it from the pgpass file of its work folder, readable by its owner alone, named
        /// by a relative PGPASSFILE.
        /// </summary>
        [Fact]
        public void RunningDumpHasThePasswordOnlyInItsPrivatePgpassFile()
        {
            var folder = NewFolder();
            var lockInfo = new ProcessStartInfo("psql") { UseShellExecute = false, RedirectStandardOutput = true };
            foreach (var argument in new[] { "-h", "127.0.0.1", "-p", "54321", "-U", "melsa", "-d", BackupRunDatabases.Source, "-c",
                "BEGIN; LOCK TABLE items IN ACCESS EXCLUSIVE MODE; SELECT pg_sleep(6); COMMIT;" })
                lockInfo.ArgumentList.Add(argument);
            lockInfo.Environment["PGPASSWORD"] = "melsa-pass";
            using var holder = Process.Start(lockInfo);
            var clock = Stopwatch.StartNew();
            while (BackupRunDatabases.Psql(BackupRunDatabases.Source, "SELECT count(*) FROM pg_locks WHERE relation = 'items'::regclass AND mode = 'AccessExclusiveLock'") == "0")
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10), "the lock was not taken");
                Thread.Sleep(20);
            }
            var dump = StartDump(Model(), BackupRunDatabases.Source, Path.Combine(folder, "locked.dump"));
            try
            {
                var work = dump.WorkFolders.Single();
                // The tool starts a moment after the call (longer on a busy machine) and waits for the lock.
                List<int> tools;
                for (clock.Restart(); (tools = ToolsRunningIn(work)).Count == 0; Thread.Sleep(20))
                    Assert.True(clock.Elapsed < TimeSpan.FromSeconds(5), "the dump tool did not start");
                var pid = tools.Single();
                var commandLine = File.ReadAllText("/proc/" + pid + "/cmdline").Split('\0');
                Assert.Contains("--no-password", commandLine);
                Assert.Contains(commandLine, argument => argument.StartsWith("postgresql://melsa@127.0.0.1:54321/" + BackupRunDatabases.Source, StringComparison.Ordinal));
                Assert.DoesNotContain(commandLine, argument => argument.Contains("melsa-pass"));
                var environment = File.ReadAllText("/proc/" + pid + "/environ").Split('\0');
                Assert.Contains("PGPASSFILE=pgpass", environment);
                Assert.DoesNotContain(environment, variable => variable.Contains("melsa-pass"));
                var pgpass = Path.Combine(work, "pgpass");
                Assert.Equal("*:*:*:*:melsa-pass\n", File.ReadAllText(pgpass));
                Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(pgpass));

                dump.WaitForTool();
                Assert.Equal("PGDMP", Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(folder, "locked.dump")), 0, 5));
            }
            finally
            {
                holder.WaitForExit();
                dump.RemoveWorkFolders();
                ScheduleRunFiles.TryDeleteFolder(folder);
            }
        }

        /// <summary>A dump that cannot connect reports the tool's own reason on the console and leaves no backup behind.</summary>
        [Fact]
        public void DumpOfAMissingDatabaseOrWithAWrongPasswordReportsWhy()
        {
            var folder = NewFolder();
            var missing = StartDump(Model(), "melsa_backup_missing", Path.Combine(folder, "missing.dump"));
            var refused = StartDump(Model("not-the-password"), BackupRunDatabases.Source, Path.Combine(folder, "refused.dump"));
            try
            {
                missing.WaitForTool();
                refused.WaitForTool();
                Assert.Contains("database \"melsa_backup_missing\" does not exist", missing.Text);
                Assert.Contains("password authentication failed for user \"melsa\"", refused.Text);
                // What pg_dump leaves is empty, which BackupRunner.Verify refuses as a backup.
                foreach (var name in new[] { "missing.dump", "refused.dump" })
                {
                    var file = Path.Combine(folder, name);
                    Assert.True(!File.Exists(file) || new FileInfo(file).Length == 0, name);
                }
            }
            finally
            {
                missing.RemoveWorkFolders();
                refused.RemoveWorkFolders();
                ScheduleRunFiles.TryDeleteFolder(folder);
            }
        }

        private static string DumpSource(string folder)
        {
            var file = Path.Combine(folder, "source.dump");
            var dump = StartDump(Model(), BackupRunDatabases.Source, file);
            try
            {
                dump.WaitForTool();
            }
            finally
            {
                dump.RemoveWorkFolders();
            }
            return file;
        }

        /// <summary>
        /// A gzip file is unpacked before pg_restore reads it; a failed restore ends with one
        /// failure message, and the window's --single-transaction (which replaces the builder's
        /// own --clean --if-exists) leaves nothing half restored; a file that is not there fails too.
        /// </summary>
        [Fact]
        public void RestoreUnpacksGzipAndAFailedRestoreReportsAndLeavesNothingHalfDone()
        {
            var folder = NewFolder();
            try
            {
                var file = DumpSource(folder);
                var gzip = Path.Combine(folder, "source.dump.gz");
                using (var input = File.OpenRead(file))
                using (var output = new GZipStream(File.Create(gzip), CompressionLevel.Fastest))
                    input.CopyTo(output);

                // "items" already there in another shape: its CREATE fails after "accounts" was made.
                BackupRunDatabases.Psql(BackupRunDatabases.Partial, "DROP TABLE IF EXISTS accounts; DROP TABLE IF EXISTS items; CREATE TABLE items (other text)");
                var failed = Restore(BackupRunDatabases.Partial, gzip, "--single-transaction");
                Assert.Equal((true, "Restore_database_failed"), failed.Last());
                Assert.Single(failed, message => message.Stop);
                Assert.Contains((false, "Sync_exited_with_status"), failed);
                Assert.Contains(failed, message => message.Message.Contains("relation \"items\" already exists"));
                Assert.Equal("", BackupRunDatabases.Psql(BackupRunDatabases.Partial, "SELECT to_regclass('public.accounts')"));

                // Once the clash is gone the same gzip file restores whole.
                BackupRunDatabases.Psql(BackupRunDatabases.Partial, "DROP TABLE items");
                Assert.Equal((true, "Restore_database_completed"), Restore(BackupRunDatabases.Partial, gzip).Last());
                Assert.Equal("1|Ann|it's\n2|Zoë|<null>\n3|Zoë|tab\there", Rows(BackupRunDatabases.Partial));

                var gone = Restore(BackupRunDatabases.Partial, Path.Combine(folder, "gone.dump"));
                Assert.Equal((true, "Restore_database_failed"), gone.Last());
                Assert.Contains(gone, message => message.Message.Contains("gone.dump"));
            }
            finally
            {
                ScheduleRunFiles.TryDeleteFolder(folder);
            }
        }

        /// <summary>
        /// What a scheduled run (BackupRunner.Preflight) decides before it dumps: the tool for the
        /// recorded server version (newest PostgreSQL tool up to 16 below server 17, up to 14 below
        /// 9.2; MySQL 5.7 only for a MySQL 5 server; else the newest), and options that would write
        /// somewhere other than the backup file are refused.
        /// </summary>
        [Fact]
        public void ScheduledBackupPicksTheToolForTheServerAndRefusesOptionsThatWriteElsewhere()
        {
            string Pick(Connection model, string serverVersion)
            {
                var driver = BackupDumpCommand.Driver(model);
                return BackupRunner.AutomaticTool(driver.VersionsSupported().Keys.ToList(), new BackupSchedule { ServerVersion = serverVersion }, model, driver);
            }
            var pg = Model();
            Assert.Equal("PostgreSQL 16.1", Pick(pg, "PostgreSQL 15.18 (Debian 15.18-0+deb12u1) on x86_64-pc-linux-gnu"));
            Assert.Equal("PostgreSQL 14.0", Pick(pg, "PostgreSQL 9.1.24"));
            Assert.Equal("PostgreSQL 16.1", Pick(pg, "PostgreSQL 9.2"));
            Assert.Equal("PostgreSQL 18.1", Pick(pg, "PostgreSQL 17.2"));
            Assert.Equal("PostgreSQL 18.1", Pick(pg, null));
            var mariaDB = new Connection { DriverName = "MariaDB" };
            Assert.Equal("MySQL 5.7", Pick(mariaDB, "MySQL 5.7.44"));
            Assert.Equal("MySQL 8.0", Pick(mariaDB, "MariaDB 10.11.19"));

            foreach (var refused in new[] { "--file=/tmp/x.sql", "-f /tmp/x.sql", "--jobs=4", "-j4", "--format=d", "--format directory", "-Fd", "-F d" })
                Assert.Equal(ShellWords.Split(refused)[0], BackupSchedule.UnsupportedOption(new[] { "--verbose", refused }, true));
            Assert.Null(BackupSchedule.UnsupportedOption(new[] { "--format=custom --no-owner", "-F t" }, true));
            foreach (var refused in new[] { "--result-file=/tmp/x.sql", "-r/tmp/x.sql", "--tab=/tmp", "-T/tmp" })
                Assert.Equal(refused, BackupSchedule.UnsupportedOption(new[] { "--single-transaction", refused }, false));
            Assert.Null(BackupSchedule.UnsupportedOption(new[] { "--single-transaction --routines" }, false));
        }
    }
}
