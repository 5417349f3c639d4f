using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service.Schedules;
using MelsaVel.Source.Service.Sync;
using Xunit;

namespace MelsaVel.App.Tests
{
    /// <summary>This file's own PostgreSQL databases on the server of tests/servers.sh, dropped when its tests are done.</summary>
    public sealed class SyncRunDatabases : IDisposable
    {
        public const string Source = "melsa_syncrun_src";
        public const string Target = "melsa_syncrun_dst";
        public const string Existing = "melsa_syncrun_existing";
        public const string Chosen = "melsa_syncrun_chosen";
        public const string Failing = "melsa_syncrun_failing";
        private static readonly string[] All = { Source, Target, Existing, Chosen, Failing };
        public const string MariaSource = "melsa_syncrun_msrc";
        public const string MariaTarget = "melsa_syncrun_mdst";

        public SyncRunDatabases()
        {
            foreach (var name in All)
            {
                BackupRunDatabases.Psql("postgres", "DROP DATABASE IF EXISTS " + name + " WITH (FORCE)");
                BackupRunDatabases.Psql("postgres", "CREATE DATABASE " + name);
            }
            BackupRunDatabases.Psql(Source, "CREATE TABLE accounts (id serial PRIMARY KEY, owner text);" +
                                           "CREATE TABLE items (id int PRIMARY KEY, account int REFERENCES accounts, name text);" +
                                           "CREATE VIEW named_items AS SELECT id, name FROM items WHERE name IS NOT NULL;" +
                                           "INSERT INTO accounts (owner) VALUES ('Ann'), ('Zoë');" +
                                           "INSERT INTO items VALUES (1, 1, 'it''s'), (2, 2, NULL), (3, 2, 'tab\there');");
            Mysql("DROP DATABASE IF EXISTS " + MariaSource + "; DROP DATABASE IF EXISTS " + MariaTarget + ";" +
                  "CREATE DATABASE " + MariaSource + "; CREATE DATABASE " + MariaTarget + ";" +
                  "CREATE TABLE " + MariaSource + ".accounts (id int PRIMARY KEY, owner text); CREATE TABLE " + MariaSource + ".items (id int PRIMARY KEY, name text);" +
                  "CREATE TABLE " + MariaTarget + ".items (id int PRIMARY KEY, name text); CREATE TABLE " + MariaTarget + ".notes (id int);");
        }

        /// <summary>Runs SQL with the MariaDB client on the server of tests/servers.sh.</summary>
        public static void Mysql(string sql)
        {
            var info = new ProcessStartInfo("mysql") { RedirectStandardError = true, RedirectStandardOutput = true, UseShellExecute = false };
            foreach (var argument in new[] { "-h", "127.0.0.1", "-P", "33061", "-u", "melsa", "-e", sql }) info.ArgumentList.Add(argument);
            info.Environment["MYSQL_PWD"] = "melsa-pass";
            using var process = Process.Start(info);
            var error = process.StandardError.ReadToEndAsync();
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.True(process.ExitCode == 0, sql + ": " + error.Result);
        }

        public void Dispose()
        {
            foreach (var name in All) BackupRunDatabases.Psql("postgres", "DROP DATABASE IF EXISTS " + name + " WITH (FORCE)");
            Mysql("DROP DATABASE IF EXISTS " + MariaSource + "; DROP DATABASE IF EXISTS " + MariaTarget);
        }
    }

    /// <summary>
    /// A PostgreSQL database synced into another on this machine, below the sync window.
    /// The window's run (SyncWindow.Plan and Run: SyncRunner.Plan, then SyncRunner.Run, which
    /// starts SyncJob.Run) hands the end of every step to the UI thread through SyncMain
    /// (Then/Async/After), which needs WPF's Application and Dispatcher (user32) and throws here;
    /// so neither SyncRunner nor SyncJob can take a pair to its end, and SyncJob's own step
    /// sequencing (EndStep, Finish, the restore settling after a cancel) cannot run. These tests
    /// take the same path one level down: the connections as SyncRunner makes them
    /// (SyncConnector.ConnectAsync), the inspection and plan as SyncRunner.PlanPair and MakePlan
    /// make them (SyncInspector.Inspect, SyncPlanner.Plan), then each planned step as
    /// SyncJob.RunStep runs it on this PC: the step's tool spec made into a command line by
    /// SyncCommandBuilder, its secret files written by SyncJob.WriteSecretFile, the tool run by
    /// SyncToolRunner from SyncToolRunner.ToolsFolder, the restore list edited by SyncRestoreList.Edit.
    /// Not reached: the window's own rules (SyncWindow.Issues, which decides whether a plan runs
    /// without asking: loading any Window subclass fails here), the ReapplyGrants step
    /// (SyncInspector.Run touches Application.Current), and running MySQL/MariaDB tools.
    /// The plan picks the bundled 16.1 tools for a PostgreSQL 15 server; Debian 12 has only the 15
    /// tools, so the plan here carries the "tools missing" blocker and the steps run with the
    /// installed tools, their objects named as the planner names them for a tool of that major
    /// (SyncPlanner.PostgreSQLObjects).
    /// </summary>
    public class SyncRunTests : IClassFixture<SyncRunDatabases>
    {
        private static Connection Model(string password = "melsa-pass", string driver = "PostgreSQL") => new Connection
        {
            Name = "sync run tests",
            DriverName = driver,
            DatabaseHost = "127.0.0.1",
            DatabasePort = driver == "PostgreSQL" ? "54321" : "33061",
            DatabaseUser = "melsa",
            DatabasePassword = password,
        };

        private sealed class Side : IDisposable
        {
            public readonly string Database;
            public readonly Connection Model;
            public readonly SyncDatabase Connection;

            public Side(string database, string driver = "PostgreSQL")
            {
                Database = database;
                Model = Model(driver: driver);
                // SyncRunner.ConnectTargetDatabase's call (the source side is opened through the source tree in the
                // window), unattended so that nothing can ask for a secret through a window.
                var (connection, message) = SyncConnector.ConnectAsync(Model, database, isUnattended: true).Result;
                Connection = connection;
                Assert.True(connection != null, message);
            }

            public void Dispose() => Connection.ShutDown();
        }

        private sealed class Planned
        {
            public SyncPlan Plan;
            public SyncFacts Facts;
            public SyncScope Scope;
            public Side Source;
            public Side Target;

            public IEnumerable<string> Blockers => Plan.Blockers.Select(issue => issue.Message);
            public SyncToolSpec DumpSpec => Plan.Steps.Single(step => step.Kind == SyncStepKind.Dump).Tool;
        }

        /// <summary>SyncRunner.MakePlan for a pair of existing databases on this PC: no SSH, so no host probe.</summary>
        private static Planned Plan(Side source, Side target, SyncScope scope, SyncDumpOptions options = null, SyncEngine engine = SyncEngine.PostgreSQL)
        {
            var facts = new SyncInspector(source.Connection, engine, source.Database, target.Connection, engine, target.Database).Inspect(scope).Result;
            var input = new SyncPlanInput(facts)
            {
                SourceDatabase = source.Database, TargetDatabase = target.Database,
                SourceName = source.Database, TargetName = target.Database,
                Scope = scope, BundledTools = SyncJob.BundledTools(),
                // MakePlan backs up an existing MySQL-family target when the window's box is ticked (its default).
                BackUpTargetFirst = engine.IsMySQLFamily(), FreeBytes = SyncJob.FreeBytes(null),
            };
            if (options != null) input.DumpOptions = options;
            return new Planned { Plan = SyncPlanner.Plan(input), Facts = facts, Scope = scope, Source = source, Target = target };
        }

        /// <summary>The PostgreSQL tool installed here (Debian 12: pg_15.1).</summary>
        private static string InstalledTool => SyncJob.BundledTools().Where(tool => tool.StartsWith("pg_", StringComparison.Ordinal)).OrderBy(tool => tool).Last();

        /// <summary>The step's spec with the installed tool in place of the bundled one the plan named.</summary>
        private static SyncToolSpec Installed(SyncToolSpec spec, Planned planned)
        {
            if (SyncJob.BundledTools().Contains(spec.Tool)) return spec;
            var major = int.Parse(InstalledTool.Substring(3).Split('.')[0]);
            return spec with { Tool = InstalledTool, Objects = spec.Objects.Count == 0 ? spec.Objects : SyncPlanner.PostgreSQLObjects(planned.Scope, planned.Facts, major) };
        }

        /// <summary>What the steps logged, and the failure the run stopped on (null when every step ended well).</summary>
        private sealed class Run
        {
            public readonly ConcurrentQueue<string> Lines = new();
            public readonly string ApplicationName = "MelsaVel Sync " + Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Failure;
            public string Text => string.Join("\n", Lines);
        }

        /// <summary>One tool as SyncJob.RunInvocation runs it: secret files written, the tool run, the secret files removed; the failure text or null.</summary>
        private static string RunTool(SyncToolInvocation invocation, string name, Run run, Action<SyncToolRunner> whileRunning)
        {
            foreach (var file in invocation.SecretFiles) Assert.True(SyncJob.WriteSecretFile(file), file.Path);
            try
            {
                var runner = new SyncToolRunner(invocation, SyncToolRunner.ToolsFolder);
                var (didStart, exit) = runner.Run(line =>
                {
                    if (!string.IsNullOrWhiteSpace(line)) run.Lines.Enqueue(line);
                });
                Assert.True(didStart, run.Text);
                whileRunning?.Invoke(runner);
                Assert.True(exit.Wait(TimeSpan.FromSeconds(30)), name + " is still running:\n" + run.Text);
                return exit.Result switch { 0 => null, int code => name + " exited with status " + code, null => name + " was stopped" };
            }
            finally
            {
                foreach (var file in invocation.SecretFiles) File.Delete(file.Path);
            }
        }

        /// <summary>
        /// The plan's steps in order as SyncJob.RunStep runs them for a PostgreSQL pair on this PC
        /// (Dump, MakeRestoreList, Restore), the credentials read from the models as SyncJob.Start
        /// reads them, stopping at the first failing step as SyncJob.EndStep does.
        /// </summary>
        private static Run RunSteps(Planned planned, Connection source = null, Action<SyncToolRunner, Run> whileRestoring = null)
        {
            Assert.Empty(planned.Blockers.Where(message => message != "Sync_pg_tools_missing"));
            source ??= planned.Source.Model;
            var target = planned.Target.Model;
            var run = new Run();
            var folder = Path.Combine(Path.GetTempPath(), "melsavel-sync-" + Guid.NewGuid().ToString().ToUpperInvariant());
            SyncFiles.CreatePrivateFolder(folder);
            string input = null;
            string listFile = null;
            try
            {
                foreach (var step in planned.Plan.Steps)
                {
                    var tool = Installed(step.Tool, planned);
                    switch (step.Kind)
                    {
                        case SyncStepKind.Dump:
                            input = Path.Combine(folder, "source.dump");
                            run.Failure = RunTool(SyncCommandBuilder.Dump(tool, source.SyncDirectEndpoint(), source.SyncCredentials(), input, folder, run.ApplicationName, SyncToolPlace.PC, null), "pg_dump", run, null);
                            break;
                        case SyncStepKind.MakeRestoreList:
                            var list = Path.Combine(folder, "restore.list");
                            run.Failure = RunTool(SyncCommandBuilder.RestoreList(tool, input, list, folder), "pg_restore", run, null);
                            if (run.Failure != null) break;
                            var edited = SyncRestoreList.Edit(File.ReadAllText(list).Replace("\r\n", "\n"), planned.Facts.PartitionedTables, planned.Facts.PartitionedIndexes);
                            listFile = Path.Combine(folder, "restore-edited.list");
                            File.WriteAllText(listFile, edited, new UTF8Encoding(false));
                            break;
                        case SyncStepKind.Restore:
                            run.Failure = RunTool(SyncCommandBuilder.Restore(tool, target.SyncDirectEndpoint(), target.SyncCredentials(), input, listFile, folder, run.ApplicationName, SyncToolPlace.PC, null), "pg_restore", run,
                                whileRestoring == null ? null : runner => whileRestoring(runner, run));
                            break;
                        default:
                            // ReapplyGrants (SyncInspector.Run) touches Application.Current and cannot run here.
                            throw new InvalidOperationException("a step these tests do not run: " + step.Kind);
                    }
                    if (run.Failure != null) break;
                }
            }
            finally
            {
                ScheduleRunFiles.TryDeleteFolder(folder);
            }
            return run;
        }

        private static string Query(string database, string sql) => BackupRunDatabases.Psql(database, sql);

        private static string Items(string database) =>
            Query(database, "SELECT i.id, a.owner, coalesce(i.name, '<null>') FROM items i JOIN accounts a ON a.id = i.account ORDER BY i.id");

        private const string SourceItems = "1|Ann|it's\n2|Zoë|<null>\n3|Zoë|tab\there";

        [Fact]
        public void WholeDatabaseIsCopiedWithItsTablesRowsViewsAndSequences()
        {
            using var source = new Side(SyncRunDatabases.Source);
            using var target = new Side(SyncRunDatabases.Target);
            var planned = Plan(source, target, SyncScope.WholeDatabase);
            Assert.Equal(new[] { SyncStepKind.Dump, SyncStepKind.MakeRestoreList, SyncStepKind.Restore }, planned.Plan.Steps.Select(step => step.Kind));

            var run = RunSteps(planned);

            Assert.True(run.Failure == null, run.Failure + "\n" + run.Text);
            Assert.Equal(SourceItems, Items(SyncRunDatabases.Target));
            Assert.Equal("1\n3", Query(SyncRunDatabases.Target, "SELECT id FROM named_items ORDER BY id"));
            Assert.Equal("3", Query(SyncRunDatabases.Target, "SELECT nextval('accounts_id_seq')"));
        }

        /// <summary>
        /// A whole-database sync into a database that already has tables: one the source also has
        /// is replaced (its own rows and the column the source lacks go, which the plan lists as
        /// a target-only loss so the window asks first); one the source lacks is kept; a target
        /// view on a replaced table blocks the plan, since the restore would have to drop it.
        /// </summary>
        [Fact]
        public void WholeDatabaseReplacesTheSourcesTablesKeepsOthersAndIsBlockedByTargetDependents()
        {
            Query(SyncRunDatabases.Existing, "DROP VIEW IF EXISTS old_names; DROP TABLE IF EXISTS items, accounts, keep_me;" +
                                              "CREATE TABLE items (id int PRIMARY KEY, account int, name text, legacy text);" +
                                              "INSERT INTO items VALUES (9, 1, 'old', 'x');" +
                                              "CREATE TABLE keep_me (id int); INSERT INTO keep_me VALUES (7);" +
                                              "CREATE VIEW old_names AS SELECT name FROM items;");
            using var source = new Side(SyncRunDatabases.Source);
            using var target = new Side(SyncRunDatabases.Existing);

            var blocked = Plan(source, target, SyncScope.WholeDatabase);
            Assert.Contains(blocked.Blockers, message => message.StartsWith("Sync_dependent_line", StringComparison.Ordinal));
            Assert.Contains(blocked.Facts.Dependents, dependent => dependent.Object.ToString().Contains("old_names") && !dependent.ExistsInSource);

            Query(SyncRunDatabases.Existing, "DROP VIEW old_names");
            var planned = Plan(source, target, SyncScope.WholeDatabase);
            Assert.Equal(new[] { "public.items" }, planned.Facts.ReplacedTables.Select(name => name.ToString()));
            // One line for items (its column legacy; the texts are resource keys here), none for keep_me, which is not restored.
            Assert.Equal(new[] { "Sync_x_only_in_target" }, planned.Plan.TargetOnly);
            // A whole database lists no replaced or created chips.
            Assert.Empty(planned.Plan.Replaced);
            Assert.Empty(planned.Plan.Created);

            var run = RunSteps(planned);

            Assert.True(run.Failure == null, run.Failure + "\n" + run.Text);
            Assert.Equal(SourceItems, Items(SyncRunDatabases.Existing));
            Assert.Equal("", Query(SyncRunDatabases.Existing, "SELECT column_name FROM information_schema.columns WHERE table_name = 'items' AND column_name = 'legacy'"));
            Assert.Equal("7", Query(SyncRunDatabases.Existing, "SELECT id FROM keep_me"));
        }

        /// <summary>The same database on both sides, reached through two connections, is known by the server's identity and blocked.</summary>
        [Fact]
        public void SyncIntoTheSameDatabaseIsBlocked()
        {
            using var source = new Side(SyncRunDatabases.Source);
            using var same = new Side(SyncRunDatabases.Source);

            Assert.Contains("Sync_same_database", Plan(source, same, SyncScope.WholeDatabase).Blockers);
        }

        private static SyncObjectName Public(string name) => new SyncObjectName("public", name);

        /// <summary>
        /// Chosen tables and views: a chosen table whose target copy is referenced by another
        /// table the source has blocks, and that table is offered to add (the window's "Add
        /// dependents"); with it chosen, the plan lists the tables it replaces and the view it
        /// creates, pg_dump names exactly those, and the target's other tables stay.
        /// </summary>
        [Fact]
        public void ChosenTablesReplaceOnlyThoseAndOfferTheTablesThatDependOnThem()
        {
            Query(SyncRunDatabases.Chosen, "DROP TABLE IF EXISTS items, accounts, notes;" +
                                            "CREATE TABLE accounts (id serial PRIMARY KEY, owner text); INSERT INTO accounts (owner) VALUES ('Old');" +
                                            "CREATE TABLE items (id int PRIMARY KEY, account int REFERENCES accounts, name text); INSERT INTO items VALUES (9, 1, 'old');" +
                                            "CREATE TABLE notes (id int); INSERT INTO notes VALUES (5);");
            using var source = new Side(SyncRunDatabases.Source);
            using var target = new Side(SyncRunDatabases.Chosen);

            var accountsOnly = Plan(source, target, SyncScope.Selected(new[] { Public("accounts") }, null));
            Assert.Contains(accountsOnly.Blockers, message => message.StartsWith("Sync_dependent_line", StringComparison.Ordinal));
            var offered = accountsOnly.Plan.DependentsToAdd.Value;
            // Tables first, views second, as SyncWindow.AddDependents ticks them.
            Assert.Equal(new[] { Public("items") }, offered.Item1);
            Assert.Empty(offered.Item2);

            var planned = Plan(source, target, SyncScope.Selected(new[] { Public("items"), Public("accounts") }, new[] { Public("named_items") }));
            Assert.Null(planned.Plan.DependentsToAdd);
            Assert.Equal(new[] { Public("accounts"), Public("items") }, planned.Plan.Replaced);
            Assert.Equal(new[] { Public("named_items") }, planned.Plan.Created);
            // The planned pg_dump 16 takes each table with its children, the view with --table.
            Assert.Equal(new[] { "--table-and-children public.items", "--table-and-children public.accounts", "--table public.named_items" },
                planned.DumpSpec.Objects.Select(item => item.Flag + " " + item.Object));

            var run = RunSteps(planned);

            Assert.True(run.Failure == null, run.Failure + "\n" + run.Text);
            Assert.Equal(SourceItems, Items(SyncRunDatabases.Chosen));
            Assert.Equal("1\n3", Query(SyncRunDatabases.Chosen, "SELECT id FROM named_items ORDER BY id"));
            Assert.Equal("5", Query(SyncRunDatabases.Chosen, "SELECT id FROM notes"));
        }

        /// <summary>
        /// Dump options in a copy between servers: flags that only make sense for a dump file
        /// (structure only, data only) are left out with a warning, compression is forced on, a
        /// flag that leaves something out of the replaced tables is listed as a loss, and the
        /// rest reach pg_dump.
        /// </summary>
        [Fact]
        public void CopyLeavesOutFileOnlyDumpOptionsAndWarnsOfWhatOthersLeaveOut()
        {
            Query(SyncRunDatabases.Failing, "DROP TABLE IF EXISTS items, accounts; CREATE TABLE items (id int)");
            using var source = new Side(SyncRunDatabases.Source);
            using var target = new Side(SyncRunDatabases.Failing);
            var options = new SyncDumpOptions { Compresses = false, PostgreSQLFlags = new List<string> { "--schema-only", "--no-comments", "--data-only" } };

            var planned = Plan(source, target, SyncScope.WholeDatabase, options);

            var warnings = planned.Plan.Warnings.Select(issue => (issue.Message, issue.Weight)).ToList();
            Assert.Contains(("Sync_flags_file_only", SyncIssue.IssueWeight.Note), warnings);
            Assert.Contains(("Sync_loss_no_comments", SyncIssue.IssueWeight.Loss), warnings);
            Assert.Equal(new[] { "--no-comments" }, planned.DumpSpec.Options.PostgreSQLArguments);
            // The operator's own options are left as they were.
            Assert.Equal(3, options.PostgreSQLFlags.Count);
            Assert.False(options.Compresses);
            var dump = SyncCommandBuilder.Dump(Installed(planned.DumpSpec, planned), source.Model.SyncDirectEndpoint(), source.Model.SyncCredentials(), "source.dump", Path.GetTempPath(), "app", SyncToolPlace.PC, null);
            Assert.Contains("--no-comments", dump.Arguments);
            Assert.DoesNotContain(dump.Arguments, argument => argument.StartsWith("--schema-only") || argument.StartsWith("--data-only") || argument.StartsWith("--compress"));
        }

        private void OldTargetItems() =>
            Query(SyncRunDatabases.Failing, "DROP TABLE IF EXISTS items, accounts;" +
                                             "CREATE TABLE accounts (id serial PRIMARY KEY, owner text); INSERT INTO accounts (owner) VALUES ('Old');" +
                                             "CREATE TABLE items (id int PRIMARY KEY, account int REFERENCES accounts, name text); INSERT INTO items VALUES (9, 1, 'old');");

        /// <summary>
        /// The credentials are read again from the model when the run starts: a source password
        /// that no longer works fails the dump with a non-zero status and pg_dump's own reason in
        /// the log (SyncJob.EndStep would then end the run on it).
        /// </summary>
        [Fact]
        public void FailingDumpReportsItsStatusAndTheToolsReason()
        {
            using var source = new Side(SyncRunDatabases.Source);
            using var target = new Side(SyncRunDatabases.Failing);
            var planned = Plan(source, target, SyncScope.WholeDatabase);

            var run = RunSteps(planned, source: Model("not-the-password"));

            Assert.Equal("pg_dump exited with status 1", run.Failure);
            Assert.Contains("password authentication failed for user \"melsa\"", run.Text);
        }

        /// <summary>
        /// A restore held up by a lock on the target, then stopped as SyncJob.Cancel stops it:
        /// the lock watch (SyncInspector.RestoreBackends) finds the restore's session by its
        /// application name and what it waits for; the tool is killed and reports no exit
        /// status; the session is asked to cancel (SyncInspector.StopRestore) and goes while the
        /// lock is still held; the restore's one transaction leaves the target as it was.
        /// </summary>
        [Fact]
        public void StoppedRestoreIsFoundWaitingCancelledOnTheServerAndLeavesTheTargetAsItWas()
        {
            OldTargetItems();
            using var source = new Side(SyncRunDatabases.Source);
            using var target = new Side(SyncRunDatabases.Failing);
            var planned = Plan(source, target, SyncScope.WholeDatabase);
            var holder = new ProcessStartInfo("psql") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var argument in new[] { "-h", "127.0.0.1", "-p", "54321", "-U", "melsa", "-d", SyncRunDatabases.Failing, "-c",
                "BEGIN; LOCK TABLE items IN ACCESS SHARE MODE; SELECT pg_sleep(20); COMMIT;" })
                holder.ArgumentList.Add(argument);
            holder.Environment["PGPASSWORD"] = "melsa-pass";
            holder.Environment["PGAPPNAME"] = "melsa_syncrun_lock";
            using var locking = Process.Start(holder);
            List<SyncInspector.RestoreBackend> waiting = null;
            List<SyncInspector.RestoreBackend> stopped = null;
            var goneWhileLocked = false;
            try
            {
                var clock = Stopwatch.StartNew();
                while (Query(SyncRunDatabases.Failing, "SELECT count(*) FROM pg_locks WHERE relation = 'items'::regclass AND granted") == "0")
                {
                    Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10), "the lock was not taken");
                    Thread.Sleep(20);
                }

                var run = RunSteps(planned, whileRestoring: (runner, current) =>
                {
                    var waited = Stopwatch.StartNew();
                    while ((waiting = SyncInspector.RestoreBackends(target.Connection, current.ApplicationName).Result) is not { Count: > 0 } || waiting[0].Waits.Count == 0)
                    {
                        Assert.True(waited.Elapsed < TimeSpan.FromSeconds(10), "the restore is not waiting:\n" + current.Text);
                        Thread.Sleep(50);
                    }
                    runner.Cancel();
                    stopped = SyncInspector.StopRestore(target.Connection, current.ApplicationName, false).Result;
                    while (!goneWhileLocked && waited.Elapsed < TimeSpan.FromSeconds(10))
                    {
                        goneWhileLocked = SyncInspector.RestoreBackends(target.Connection, current.ApplicationName).Result is { Count: 0 } && !locking.HasExited;
                        Thread.Sleep(50);
                    }
                });

                Assert.Equal("pg_restore was stopped", run.Failure);
                var backend = Assert.Single(waiting);
                Assert.StartsWith("Sync_waiting_for_session: BEGIN; LOCK TABLE items", Assert.Single(backend.Waits));
                Assert.Equal(backend.Pid, Assert.Single(stopped).Pid);
                Assert.True(goneWhileLocked, "the restore's session stayed on the target");
            }
            finally
            {
                Query(SyncRunDatabases.Failing, "SELECT count(pg_terminate_backend(pid)) FROM pg_stat_activity WHERE application_name = 'melsa_syncrun_lock'");
                locking.WaitForExit();
            }
            Assert.Equal("9|Old|old", Items(SyncRunDatabases.Failing));
        }

        /// <summary>
        /// A MariaDB pair (inspected through MariaDB's catalog; its tools cannot run here, since
        /// Debian's MariaDB clients refuse --ssl-mode): the existing target is backed up before
        /// anything reaches it, the whole database or, for chosen tables, only those the target
        /// already has; the bundled MySQL 8.0 dump turns column statistics off for a MariaDB
        /// server; the dump is checked before the restore, which has no transaction to fall back on.
        /// </summary>
        [Fact]
        public void MariaDBCopyBacksUpTheTargetFirstAndChecksTheDumpBeforeRestoring()
        {
            using var source = new Side(SyncRunDatabases.MariaSource, "MariaDB");
            using var target = new Side(SyncRunDatabases.MariaTarget, "MariaDB");

            var whole = Plan(source, target, SyncScope.WholeDatabase, engine: SyncEngine.MariaDB);

            Assert.Equal(new[] { SyncStepKind.BackUpTarget, SyncStepKind.Dump, SyncStepKind.CheckDump, SyncStepKind.Restore }, whole.Plan.Steps.Select(step => step.Kind));
            var backup = whole.Plan.Steps[0].Tool;
            Assert.Equal((SyncRunDatabases.MariaTarget, 0, true), (backup.Database, backup.Objects.Count, backup.ColumnStatisticsOff));
            Assert.True(whole.DumpSpec.ColumnStatisticsOff);
            Assert.False(whole.DumpSpec.SetGTIDPurgedOff);
            Assert.Contains("Sync_warn_mysql_no_transaction", whole.Plan.Warnings.Select(issue => issue.Message));

            var chosen = Plan(source, target, SyncScope.Selected(new[] { new SyncObjectName("", "accounts"), new SyncObjectName("", "items") }, null), engine: SyncEngine.MariaDB);

            Assert.Equal(new[] { "items" }, chosen.Plan.Steps[0].Tool.Objects.Select(item => item.Object.Name));
            Assert.Equal(new[] { "accounts", "items" }, chosen.DumpSpec.Objects.Select(item => item.Object.Name));
        }
    }
}
