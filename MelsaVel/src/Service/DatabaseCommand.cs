using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service.Schedules;
using MelsaVel.Source.Service.Sync;

namespace MelsaVel.Source.Service
{
    /// <summary>
    /// Restores a dump file into a database of a connection with the restore tool the driver
    /// offers (pg_restore, or the mysql client reading the file), through the connection's SSH
    /// tunnel when it has one. Every line the tool prints goes to Cb; the last call of Cb has
    /// stop set. KillProcess stops the run.
    /// </summary>
    public class DatabaseCommand
    {
        /// <summary>Output as it comes: stop is true once, with the final message.</summary>
        public event Action<bool, string> Cb;

        private readonly object gate = new();
        private SyncToolRunner runner;
        private SyncTunnel tunnel;
        private SyncCopyStop copyStop;
        private bool isKilled;

        /// <summary>
        /// The tool title to offer first for a PostgreSQL-family database: the newest tool that
        /// suits its server version (the same rule as scheduled backups). Null for other servers.
        /// </summary>
        public static string PostgreSQLToolTitle(DatabaseInterface database, IEnumerable<string> titles)
        {
            return BackupDumpCommand.PostgreSQLToolTitle(database.Version ?? "", database.Driver() == SQLDriver.Redshift, titles);
        }

        /// <summary>
        /// Runs the restore and returns when it has ended. <paramref name="version"/> is the tool
        /// id from VersionsSupported (pg_16.1, ms_8.0, ...); <paramref name="options"/> are the
        /// options picked in the window, each split into shell words.
        /// </summary>
        public void RestoreDatabase(string database, string version, string filePath, List<string> options, DatabaseService sv)
        {
            Send(false, string.Format(Localizer.Localized("Restore_database_name"), database));
            var model = sv.connection;
            var postgres = version?.StartsWith("pg_", StringComparison.Ordinal) == true;
            var name = postgres ? "pg_restore" : "mysql";
            if (string.IsNullOrEmpty(version))
            {
                Send(true, Localizer.Localized("Sync_plan_has_no_tool"));
                return;
            }
            // One private folder with an ASCII path holds the password files, the TLS copies and
            // a decompressed or copied dump, so the tool can open every path it is given.
            var folder = SyncFiles.MakeASCIIFolder("melsavel-restore-");
            if (folder == null)
            {
                Send(true, string.Format(Localizer.Localized("Sync_couldnt_make_private_folder"), SyncFiles.ASCIIFolderParent));
                return;
            }
            string failure;
            try
            {
                failure = Restore(model, sv.database, database, version, postgres, name, filePath, options ?? new List<string>(), folder);
            }
            catch (Exception ex)
            {
                // Stopping while the file is unpacked ends Decompress with an exception.
                failure = Killed() ? string.Format(Localizer.Localized("Sync_was_stopped"), name) : ex.Message;
            }
            finally
            {
                lock (gate)
                {
                    runner = null;
                    copyStop = null;
                    tunnel?.Close();
                    tunnel = null;
                }
                ScheduleRunFiles.TryDeleteFolder(folder);
            }
            if (failure == null)
            {
                Send(true, Localizer.Localized("Restore_database_completed"));
            }
            else
            {
                Send(false, failure);
                Send(true, Localizer.Localized("Restore_database_failed"));
            }
        }

        /// <summary>Stops the run: the tunnel being opened, the file being unpacked, or the tool.</summary>
        public void KillProcess()
        {
            lock (gate)
            {
                isKilled = true;
                copyStop?.Set();
                runner?.Cancel();
                tunnel?.Close();
            }
        }

        /// <summary>Null when the tool ended with status 0, else why the restore failed.</summary>
        private string Restore(Connection model, DatabaseInterface driver, string database, string version, bool postgres, string name, string filePath, List<string> options, string folder)
        {
            var input = Input(filePath, folder, postgres);
            if (Killed()) return string.Format(Localizer.Localized("Sync_was_stopped"), name);

            SyncEndpoint endpoint;
            if (model.IsOverSSH == 1)
            {
                Send(false, Localizer.Localized("Creating_tunnel_dots"));
                var opening = new SyncTunnel(model, false);
                lock (gate)
                {
                    if (isKilled) return string.Format(Localizer.Localized("Sync_was_stopped"), name);
                    tunnel = opening;
                }
                try
                {
                    endpoint = opening.OpenAsync().GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    if (Killed()) return string.Format(Localizer.Localized("Sync_was_stopped"), name);
                    Send(false, Localizer.Localized("Create_tunneling_failed"));
                    return ex.Message;
                }
            }
            else
            {
                endpoint = SyncConnectionInfo.SyncDirectEndpoint(model);
            }

            var engine = postgres ? SyncEngine.PostgreSQL : driver?.Driver() == SQLDriver.MariaDB ? SyncEngine.MariaDB : SyncEngine.MySQL;
            var tool = new SyncToolSpec { Tool = version, Engine = engine, Database = database };
            SyncToolInvocation invocation;
            try
            {
                invocation = SyncCommandBuilder.Restore(tool, endpoint, SyncConnectionInfo.SyncCredentials(model), input, null, folder, null, SyncToolPlace.PC, null);
            }
            catch (SyncUnpassableTextException)
            {
                return string.Format(Localizer.Localized("Sync_name_cannot_pass"), database, name);
            }
            invocation = invocation with { Arguments = WithOptions(invocation.Arguments, options, postgres) };

            foreach (var file in invocation.SecretFiles)
            {
                try
                {
                    ScheduleRunFiles.WriteNewPrivateFile(file.Path, new UTF8Encoding(false).GetBytes(file.Contents));
                }
                catch (Exception)
                {
                    return string.Format(Localizer.Localized("Sync_couldnt_write"), Path.GetFileName(file.Path));
                }
            }

            var running = new SyncToolRunner(invocation, SyncToolRunner.ToolsFolder);
            lock (gate)
            {
                if (isKilled) return string.Format(Localizer.Localized("Sync_was_stopped"), name);
                runner = running;
            }
            string lastLine = null;
            var (didStart, exit) = running.Run(line =>
            {
                if (string.IsNullOrWhiteSpace(line)) return;
                lastLine = line;
                Send(false, line);
            });
            var status = exit.GetAwaiter().GetResult();
            // A tool that could not be started has printed why as its only line.
            if (!didStart) return string.Format(Localizer.Localized("Sync_couldnt_start"), invocation.Executable, lastLine ?? "");
            if (status == 0) return null;
            return status is int code
                ? string.Format(Localizer.Localized("Sync_exited_with_status"), name, code)
                : string.Format(Localizer.Localized("Sync_was_stopped"), name);
        }

        /// <summary>
        /// The file the tool reads: a gzip file is unpacked into the folder first, and a path
        /// pg_restore could not be given is copied there. The mysql client gets the file on its
        /// input, so its path is never passed.
        /// </summary>
        private string Input(string filePath, string folder, bool postgres)
        {
            var head = new byte[2];
            using (var file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                head = head.Take(file.Read(head, 0, head.Length)).ToArray();
            }
            if (SyncDumpFile.IsGzip(head))
            {
                var output = Path.Combine(folder, "dump");
                var stop = new SyncCopyStop();
                lock (gate)
                {
                    copyStop = stop;
                    if (isKilled) stop.Set();
                }
                SyncFiles.Decompress(filePath, output, stop);
                return output;
            }
            return postgres ? SyncFiles.NativeOpenPath(filePath, "dump", ref folder) : filePath;
        }

        /// <summary>
        /// The builder's arguments with the options picked in the window. For pg_restore the
        /// window's options take the place of the builder's own (--clean --if-exists
        /// --single-transaction, which a sync always uses) and come first; for mysql they go just
        /// before the database name, which is the last argument.
        /// </summary>
        private static List<string> WithOptions(IReadOnlyList<string> arguments, List<string> options, bool postgres)
        {
            var words = options.SelectMany(ShellWords.Split).ToList();
            if (postgres)
            {
                string[] syncOwn = ["--clean", "--if-exists", "--single-transaction"];
                return words.Concat(arguments.Where(argument => !syncOwn.Contains(argument))).ToList();
            }
            var list = arguments.ToList();
            list.InsertRange(Math.Max(0, list.Count - 1), words.Where(word => !list.Contains(word)).ToList());
            return list;
        }

        private bool Killed()
        {
            lock (gate) return isKilled;
        }

        private void Send(bool stop, string message)
        {
            Cb?.Invoke(stop, message + Environment.NewLine);
        }
    }
}
