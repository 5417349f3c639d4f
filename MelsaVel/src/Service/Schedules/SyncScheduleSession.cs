using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using MelsaVel.Source.Windows.Sync;
using MelsaVel.Source.Service.Sync;
using MelsaVel.Source.Models;

namespace MelsaVel.Source.Service.Schedules
{
    /// <summary>
    /// One unattended synchronisation run of a schedule. It connects both
    /// sides, chooses what to synchronise, either live databases or the
    /// newest settled dump files of a folder, and plans the run.
    /// </summary>
    internal sealed class SyncScheduleSession
    {
        /// <summary>
        /// In seconds. This is both the minimum age of a dump file and the longest single wait
        /// before the folder is read again.
        /// </summary>
        private const double SettleTime = 120;

        public BackupSchedule Schedule { get; }
        public System.Action<string> Log { get; set; }
        public System.Action<IEnumerable<string>> AddSecrets { get; set; }
        // The folder that will be deleted once the run is over.
        public System.Action<string> MadeWorkFolder { get; set; }
        public Connection Source { get; private set; }
        public Connection Target { get; private set; }
        public bool TakesFilesRestoredBefore { get; set; }
        private Connection targetConnection;
        private SyncEngine? sourceEngine;
        private SyncEngine? targetEngine;
        // The folder the dump files are copied into, deleted on close.
        private string workFolder;
        // The dump file taken for each pattern, kept until the result is known.
        private readonly Dictionary<string, SyncRestoredFile> takenFiles =
            new Dictionary<string, SyncRestoredFile>();
        public IReadOnlyDictionary<string, SyncRestoredFile> TakenFiles => takenFiles;
        // The pattern each copied file was chosen by, keyed by file name.
        private readonly Dictionary<string, string> patterns = new Dictionary<string, string>();
        // The startup script or password command being run, so it can be
        // stopped when the session is closed.
        private ScheduleRunProcess passwordTask;
        public SyncRunner Runner { get; } = new SyncRunner(true);
        public List<SyncPlannedPair> Planned { get; private set; } = new List<SyncPlannedPair>();
        private List<SyncDatabase> connections = new List<SyncDatabase>();
        // One row per pair being synchronised.
        public List<SyncPairShape> Shapes { get; private set; } = new List<SyncPairShape>();
        private bool isClosed;
        /// <summary>
        /// Set once the session has waited for files to settle. After that, the folder is read at
        /// most one more time.
        /// </summary>
        private bool hasWaitedToSettle;

        public SyncScheduleSession(BackupSchedule schedule) => Schedule = schedule;

        /// <summary>
        /// Makes unattended copies of the source and target connections.
        /// </summary>
        public void Prepare(Action<SyncScheduleProblem> completion)
        {
            // Reloaded before the store is read, so that references resolve against current
            // sources.
            ConnectionService.ReloadModifiedSources();

            BackupScheduleStore store = BackupScheduleStore.Shared;

            // A schedule that restores dump files has no source connection;
            // its files are read when the request is made.
            if (Schedule.SourceFolder != null)
            {
                PrepareTarget(completion);
                return;
            }

            BackupConnectionRef reference = Schedule.Connection;
            if (reference == null)
            {
                completion(new SyncScheduleProblem("Schedule_choose_connection_to_sync_from"));
                return;
            }

            Connection model = store.Connection(reference);
            if (model == null)
            {
                completion(Missing(reference, "Schedule_connection_missing_from"));
                return;
            }

            SyncEngine? engineOrNull = SyncConnector.Engine(model);
            if (engineOrNull == null)
            {
                completion(new SyncScheduleProblem("Schedule_sync_works_with_pg_mysql_mariadb"));
                return;
            }
            SyncEngine engine = engineOrNull.Value;

            SyncMain.Then(SyncUnattended.CopyAsync(model), (Connection copy, SyncError error) =>
            {
                // Each asynchronous step checks isClosed first. A session closed in the meantime
                // reports nothing.
                if (isClosed) return;

                if (copy == null)
                {
                    completion(new SyncScheduleProblem("{0}", error?.Message ?? ""));
                    return;
                }

                string problem = SyncUnattended.Problem(copy);
                if (problem != null)
                {
                    completion(new SyncScheduleProblem(problem));
                    return;
                }

                Source = copy;
                sourceEngine = engine;
                PrepareTarget(completion);
            });
        }

        private void PrepareTarget(Action<SyncScheduleProblem> completion)
        {
            BackupScheduleStore store = BackupScheduleStore.Shared;
            SyncScheduleTarget spec = Schedule.Target;
            if (spec == null)
            {
                completion(new SyncScheduleProblem("Schedule_choose_connection_syncs_into_to"));
                return;
            }

            Connection connection = store.Connection(spec.Connection);
            if (connection == null)
            {
                completion(Missing(spec.Connection, "Schedule_connection_syncs_into_missing_to"));
                return;
            }

            SyncEngine? engineOrNull = SyncConnector.Engine(connection);
            if (engineOrNull == null)
            {
                completion(new SyncScheduleProblem("Schedule_sync_works_with_pg_mysql_mariadb"));
                return;
            }
            SyncEngine engine = engineOrNull.Value;

            SyncMain.Then(SyncUnattended.CopyAsync(connection), (Connection copy, SyncError error) =>
            {
                if (isClosed) return;

                if (copy == null)
                {
                    completion(new SyncScheduleProblem("{0}", error?.Message ?? ""));
                    return;
                }

                string problem = SyncUnattended.Problem(copy);
                if (problem != null)
                {
                    completion(new SyncScheduleProblem(problem));
                    return;
                }

                // A PostgreSQL database is never put where a MySQL one isn't.
                if (sourceEngine is SyncEngine sourceEngineValue
                    && sourceEngineValue.IsMySQLFamily() != engine.IsMySQLFamily())
                {
                    completion(new SyncScheduleProblem("Schedule_source_target_same_kind"));
                    return;
                }

                Target = copy;
                targetConnection = connection;
                targetEngine = engine;

                // Source is null for a schedule that restores dump files.
                foreach (Connection model in new[] { Source, Target })
                {
                    if (model != null)
                        AddSecrets?.Invoke(new[]
                        {
                            model.DatabasePasswordMode == 3 ? "" : model.DatabasePassword,
                            model.ServerPassword, model.PrivateKeyPass, model.TlsKeyPassword,
                        });
                }

                completion(null);
            });
        }

        /// <summary>
        /// A connection whose source isn't open is told apart from one that
        /// is gone, and reported accordingly.
        /// </summary>
        private static SyncScheduleProblem Missing(BackupConnectionRef reference, string reason)
        {
            var source = ConnectionService.Source(reference.SourceID);
            // A source that exists but is not open is reported as unavailable rather than missing.
            if (source != null && ConnectionService.Status(reference.SourceID) != ConnectionSources.ConnectionSourceStatus.Available)
                return new SyncScheduleProblem("Schedule_location_isnt_available");

            return new SyncScheduleProblem(reason);
        }

        public void Plan(Action<SyncScheduleProblem> completion)
        {
            Connection target = Target;
            if (target == null)
            {
                completion(new SyncScheduleProblem("Schedule_choose_connection_syncs_into_to"));
                return;
            }

            // Each connection's startup script runs once, even where source
            // and target are the same connection.
            var made = new List<Connection>();
            // Source and target count as the same connection when both ID and SourceID match.
            foreach (Connection model in new[] { Source, target })
                if (model != null && !made.Exists(item => item.ID == model.ID && item.SourceID == model.SourceID))
                    made.Add(model);

            RunStartupScripts(made, 0, problem =>
            {
                if (isClosed) return;
                if (problem != null) { completion(problem); return; }

                // Both entries are kept even when source and target are the same connection, so
                // their password commands may run twice.
                var models = new[] { Source, target }.Where(model => model != null).ToList();
                ResolvePasswords(models, 0, failure =>
                {
                    if (isClosed) return;
                    if (failure != null) { completion(failure); return; }
                    ListTarget(target, completion);
                });
            });
        }

        /// <summary>
        /// Runs each connection's startup script in turn. A connection without
        /// one is skipped quietly, as is one whose script the user has not yet
        /// allowed: prompting would hang a run nobody is there to approve.
        /// Only a script that fails stops the run.
        /// </summary>
        private void RunStartupScripts(List<Connection> models, int index, Action<SyncScheduleProblem> completion)
        {
            if (index >= models.Count)
            {
                completion(null);
                return;
            }

            Connection model = models[index];
            // A blank script, or one not yet approved, moves straight on to the next connection.
            if (string.IsNullOrWhiteSpace(model.StartupBashScript)
                || BackupRunner.HasUnapprovedStartupScript(model))
            {
                RunStartupScripts(models, index + 1, completion);
                return;
            }

            Log?.Invoke(string.Format(
                Localizer.Localized("Schedule_log_running_startup_script"), model.Name));

            // The running task is held so that Close can stop it. It is cleared once it finishes.
            passwordTask = SyncUnattended.RunStartupScript(model, problem =>
            {
                if (isClosed) return;
                passwordTask = null;

                if (problem != null)
                {
                    completion(new SyncScheduleProblem(problem));
                    return;
                }

                RunStartupScripts(models, index + 1, completion);
            });
        }

        /// <summary>
        /// Whether the target's database names ignore case.
        /// </summary>
        public bool TargetIgnoresCase
        {
            get
            {
                SyncEngine? type = targetEngine;
                return type.HasValue && type.Value.IsMySQLFamily();
            }
        }

        /// <summary>
        /// The name a database is recorded under, so that forgetting one for
        /// one target does not forget one of the same name for another.
        /// </summary>
        public string MadeKey(string database, BackupSchedule schedule = null)
        {
            BackupConnectionRef reference = (schedule ?? Schedule).Target?.Connection;
            // MySQL-family targets ignore case, so the name is lowercased. For example, "Sales"
            // under source s and connection c gives "s/c/sales".
            string name = TargetIgnoresCase ? database.ToLowerInvariant() : database;
            return reference?.SourceID + "/" + reference?.ConnectionID + "/" + name;
        }

        /// <summary>
        /// Whether another schedule writes to the same database. Two schedules
        /// may name the same target connection differently, so the resolved
        /// connection is compared too.
        /// </summary>
        public bool IsSameTarget(BackupSchedule schedule)
        {
            SyncScheduleTarget spec = schedule.Target;
            SyncScheduleTarget other = Schedule.Target;
            if (spec == null || other == null) return false;
            // Both the database and the dump folder path must match before the connections are
            // compared.
            if (spec.Database != other.Database) return false;
            if (schedule.SourceFolder?.Path != Schedule.SourceFolder?.Path) return false;

            if (spec.Connection.SourceID == other.Connection.SourceID
                && spec.Connection.ConnectionID == other.Connection.ConnectionID)
                return true;

            // Compares the connection the other schedule's reference resolves to with this
            // session's resolved target.
            return targetConnection != null && BackupScheduleStore.Shared.Connection(spec.Connection) == targetConnection;
        }

        /// <summary>
        /// A database that is no longer on the target gets its mark dropped,
        /// so it is made again rather than left out because it was seen once.
        /// </summary>
        private void ForgetMissingDatabases(List<string> targetNames, SyncEngine engine)
        {
            SyncScheduleTarget spec = Schedule.Target;
            if (spec == null) return;

            IEnumerable<string> names = Schedule.SourceFolder != null
                ? Schedule.SourceFolder.Files.Select(file => spec.Database ?? file.Database)
                : Schedule.Databases.Select(database => spec.Database ?? database);

            // Empty names are ignored. A null from Matching means no target database answers to
            // the name.
            List<string> missing = names.Where(name => name.Length > 0
                && SyncWindow.Matching(name, targetNames, engine) == null).ToList();
            if (missing.Count == 0) return;

            BackupScheduleStore.Shared.Update(Schedule.Id, (BackupSchedule schedule) =>
            {
                // Checked against the stored copy of the schedule passed to Update, since it may
                // differ from Schedule.
                if (!IsSameTarget(schedule)) return;
                HashSet<string> forgotten = new HashSet<string>(
                    missing.Select(name => MadeKey(name, schedule)));
                // Keys are built with the stored schedule's target, so they match the way they
                // were recorded.
                schedule.MadeDatabases.RemoveAll(forgotten.Contains);
            });
        }

        /// <summary>
        /// Runs the password command of each connection that takes its
        /// password from one.
        /// </summary>
        private void ResolvePasswords(List<Connection> models, int index, Action<SyncScheduleProblem> completion)
        {
            if (index >= models.Count)
            {
                completion(null);
                return;
            }

            Connection model = models[index];
            // Only mode 3 runs a password command, and Microsoft Entra ID connections are passed
            // over.
            if (model.DatabasePasswordMode != 3 || BackupRunner.IsMSEntraIDAuthentication(model))
            {
                ResolvePasswords(models, index + 1, completion);
                return;
            }

            Log?.Invoke(string.Format(Localizer.Localized("Schedule_log_running_password_command_of"), model.Name));

            // Kept for the same reason as the startup script, so Close can stop a password command
            // that is still running.
            passwordTask = SyncUnattended.ResolvePassword(model, problem =>
            {
                if (isClosed) return;
                passwordTask = null;

                if (problem != null)
                {
                    completion(new SyncScheduleProblem(problem));
                    return;
                }

                AddSecrets?.Invoke(new[] { model.DatabasePassword });
                ResolvePasswords(models, index + 1, completion);
            });
        }

        /// <summary>
        /// Connects to the target server without a database and lists the
        /// databases it has.
        /// </summary>
        private void ListTarget(Connection target, Action<SyncScheduleProblem> completion)
        {
            Log?.Invoke(string.Format(Localizer.Localized("Schedule_log_listing_databases_of"), target.Name));

            // An empty database name connects to the server only, which is enough to list its
            // databases.
            SyncMain.Then(SyncConnector.ConnectAsync(target, "", true, true), (result, failure) =>
            {
                SyncDatabase listing = result.Database;
                string summary = result.Message;
                if (isClosed)
                {
                    // A connection that arrives after Close is shut at once, because the list has
                    // already been emptied.
                    listing?.ShutDown();
                    return;
                }

                if (listing == null)
                {
                    completion(new SyncScheduleProblem("Sync_couldnt_connect_to", target.Name, summary ?? failure?.Message ?? ""));
                    return;
                }

                // Every opened connection is kept so that Close shuts it down.
                connections.Add(listing);

                if (!string.IsNullOrEmpty(summary))
                    Log?.Invoke(summary);

                // A server that cannot be asked for its databases is not one
                // with none, and is not guessed at.
                SyncMain.Then(ListDatabases(listing), (List<string> names, SyncError listingError) =>
                {
                    if (isClosed) return;
                    if (names == null)
                    {
                        completion(new SyncScheduleProblem("Schedule_databases_couldnt_be_listed", target.Name, (listingError?.Message ?? "").Trim()));
                        return;
                    }

                    MakeRequest(listing, names, completion);
                });
            });
        }

        private static Task<List<string>> ListDatabases(SyncDatabase listing)
        {
            // Any target that is not PostgreSQL is asked in MySQL syntax.
            string sql = SyncConnector.Engine(listing.Connection) == SyncEngine.PostgreSQL
                ? "SELECT datname FROM pg_database;"
                : "SHOW databases;";

            return listing.WithSession(session =>
            {
                var names = new List<string>();
                foreach (var row in session.Rows(sql))
                {
                    string name = row.Raw(0);
                    if (name != null) names.Add(name);
                }
                // Ordinal sorting keeps the order the same regardless of culture.
                names.Sort(string.CompareOrdinal);
                return names;
            });
        }

        /// <summary>
        /// Works out what to synchronise and where, combining the databases the
        /// schedule lists with the databases the target has.
        /// </summary>
        private void MakeRequest(SyncDatabase listing, List<string> targetNames, Action<SyncScheduleProblem> completion)
        {
            SyncScheduleTarget spec = Schedule.Target;
            if (spec == null || Target == null || !targetEngine.HasValue)
            {
                completion(new SyncScheduleProblem("Schedule_choose_connection_syncs_into_to"));
                return;
            }
            SyncEngine engine = targetEngine.Value;

            // Before anything is read, so it is gone even where there is
            // nothing new to copy this time either - otherwise a database that
            // keeps coming back missing would stay known but never be made.
            ForgetMissingDatabases(targetNames, engine);

            if (Schedule.SourceFolder != null)
            {
                MakeFileRequest(Schedule.SourceFolder, listing, targetNames, completion);
                return;
            }

            var chosen = new List<(string database, SyncTargetChoice target)>();
            var claimed = new HashSet<string>();
            foreach (string database in Schedule.Databases)
            {
                // A target database named in the schedule replaces each source name. Two or more
                // sources then claim it and the run fails.
                string inTarget = spec.Database ?? database;

                // Synchronising over one of these rewrites a database MySQL and
                // Postgres expect to be left as they are, and over two which
                // fight over the same name would silently keep only one.
                if (SyncHiddenDatabases.Names.Contains(inTarget.ToLowerInvariant()))
                {
                    completion(new SyncScheduleProblem("Schedule_source_into_system_database", inTarget));
                    return;
                }
                if (!claimed.Add(inTarget.ToLowerInvariant()))
                {
                    completion(new SyncScheduleProblem("Schedule_two_sources_into_database", inTarget));
                    return;
                }

                SyncTargetChoice option;
                string existing = SyncWindow.Matching(inTarget, targetNames, engine);

                if (existing != null)
                {
                    // An existing database needs no connection of its own. A new one is created
                    // through the listing connection.
                    option = new SyncTargetChoice { Model = Target, Engine = engine, Database = existing, IsNew = false, Connection = null };
                }
                else if (spec.CreatesMissing)
                {
                    option = new SyncTargetChoice { Model = Target, Engine = engine, Database = inTarget, IsNew = true, Connection = listing };
                }
                else
                {
                    Log?.Invoke(string.Format(Localizer.Localized("Schedule_log_left_out_no_database"), database, Target.Name, inTarget));
                    continue;
                }

                chosen.Add((database, option));
            }

            if (chosen.Count == 0)
            {
                completion(SyncScheduleProblem.Skipping("Schedule_nothing_to_sync"));
                return;
            }

            // isExplicit is true only when the schedule names the target database.
            ConnectSources(chosen, 0, new List<SyncPair>(), isExplicit: spec.Database != null, completion: completion);
        }

        /// <summary>
        /// Makes the request for a schedule that restores dump files rather
        /// than synchronising live databases. The folder is listed off the
        /// main thread, with the time each file was last written, after which
        /// the files to restore are chosen.
        /// </summary>
        private void MakeFileRequest(SyncScheduleFolder folder, SyncDatabase listing, List<string> targetNames, Action<SyncScheduleProblem> completion)
        {
            string folderPath = BackupRunner.ExpandedPath(folder.Path);

            SyncMain.Then(Task.Run(() =>
            {
                List<SyncFolderFile> files = SyncDumpFile.Files(folderPath);
                // null means the folder could not be listed. This is reported as unreadable, not
                // as empty.
                if (files == null) return null;

                return files.Select(file =>
                {
                    DateTime modified;
                    try { modified = File.GetLastWriteTimeUtc(SyncFiles.ResolvingLinks(file.Path)); }
                    catch { modified = DateTime.MinValue; }
                    return (file: file, modified: modified);
                }).ToList();
            }), (List<(SyncFolderFile file, DateTime modified)> files, SyncError _) =>
            {
                if (isClosed) return;
                if (files == null)
                {
                    completion(new SyncScheduleProblem("Schedule_folder_cant_be_read", folder.Path));
                    return;
                }

                ChooseFiles(folder, folderPath, files, listing, targetNames, completion);
            });
        }

        /// <summary>
        /// Picks out, for each dump file the schedule names, the newest file
        /// of that kind, and restores it only where it hasn't already been.
        /// </summary>
        private void ChooseFiles(SyncScheduleFolder folder, string folderPath, List<(SyncFolderFile file, DateTime modified)> files, SyncDatabase listing, List<string> targetNames, Action<SyncScheduleProblem> completion)
        {
            SyncScheduleTarget spec = Schedule.Target;
            if (spec == null || Target == null || !targetEngine.HasValue)
            {
                completion(new SyncScheduleProblem("Schedule_choose_connection_syncs_into_to"));
                return;
            }
            SyncEngine engine = targetEngine.Value;

            // Files changed too recently are left until they have settled.
            DateTime now = DateTime.UtcNow;

            var chosen = new List<(SyncFolderFile file, string pattern, SyncRestoredFile taken, SyncTargetChoice target)>();
            var claimed = new HashSet<string>();
            bool hasNothingNew = true;
            DateTime? settleUntil = null;
            var settling = new List<string>();
            var lines = new List<string>();

            // Logs what was gathered so far before giving up on the run.
            void Fail(SyncScheduleProblem problem)
            {
                foreach (string line in lines) Log?.Invoke(line);
                completion(problem);
            }

            foreach (SyncScheduleDumpFile dumpFile in folder.Files)
            {
                // The newest settled file matching this pattern.
                (SyncFolderFile file, DateTime modified)? chosenFile = null;
                bool patternMatches = false;

                foreach ((SyncFolderFile file, DateTime modified) in files)
                {
                    // Names containing ".partial-" are skipped entirely and do not count as a
                    // match for the pattern.
                    if (!dumpFile.Matches(file.Name) || file.Name.Contains(".partial-")) continue;
                    patternMatches = true;

                    // A file still being written to is left for the next run,
                    // by which time it will be complete.
                    if ((now - modified).TotalSeconds < SettleTime)
                    {
                        lines.Add(string.Format(Localizer.Localized("Schedule_log_left_out_changed_recently"), file.Name));

                        // Only a file newer than the one last restored is
                        // waited for.
                        if (!Schedule.RestoredFiles.TryGetValue(dumpFile.Pattern, out SyncRestoredFile earlier)
                            || ScheduleTime.IsBefore(earlier.Modified, modified))
                        {
                            // settleUntil keeps the latest clear time over all settling files.
                            // Files written at 10:00:30 and 10:01:10 give 10:03:10.
                            DateTime clearAt = modified.AddSeconds(SettleTime);
                            settleUntil = settleUntil == null || clearAt > settleUntil ? clearAt : settleUntil;
                            settling.Add(file.Name);

                            // On the second pass, after the one wait, a file still settling marks
                            // the run as having something pending. The skip then reports no dump
                            // file to restore rather than nothing new.
                            if (hasWaitedToSettle) hasNothingNew = false;
                        }
                        continue;
                    }

                    // The comparison is strict, so of two files with the same write time, the one
                    // listed first is kept.
                    if (chosenFile == null || modified > chosenFile.Value.modified)
                        chosenFile = (file, modified);
                }

                if (chosenFile == null)
                {
                    if (!patternMatches)
                    {
                        // A pattern with no matching file at all counts as something missing, not
                        // as nothing new.
                        hasNothingNew = false;
                        lines.Add(string.Format(Localizer.Localized("Schedule_log_no_file_is_one_of"), folder.Path, dumpFile.Pattern));
                        continue;
                    }

                    // When files restored before may be taken, a pattern whose every match is
                    // still settling fails the run rather than being skipped.
                    if (TakesFilesRestoredBefore)
                    {
                        Fail(new SyncScheduleProblem("Schedule_newest_files_changed_recently"));
                        return;
                    }

                    continue;
                }

                SyncFolderFile pick = chosenFile.Value.file;
                // The write time is cut to whole seconds, so it compares equal to the value stored
                // for the previous restore.
                var taken = new SyncRestoredFile(pick.Name, pick.Size, ScheduleTime.WholeSeconds(chosenFile.Value.modified));

                // A file no newer than the one last restored is left alone.
                if (!TakesFilesRestoredBefore && Schedule.RestoredFiles.TryGetValue(dumpFile.Pattern, out SyncRestoredFile previous)
                    && (taken.Equals(previous) || !ScheduleTime.IsBefore(previous.Modified, taken.Modified)))
                {
                    lines.Add(string.Format(Localizer.Localized("Schedule_log_nothing_new_for"),
                        dumpFile.Pattern, pick.Name, previous.Name));
                    continue;
                }

                string database = spec.Database ?? dumpFile.Database;
                // An empty name can only come from the dump file's pattern when the schedule names
                // no target database.
                if (database.Length == 0)
                {
                    Fail(new SyncScheduleProblem("Schedule_dump_file_name_has_no_database"));
                    return;
                }

                // The lowercased name is checked against the hidden names and the claimed set, so
                // "Sales" and "sales" count as the same database.
                if (SyncHiddenDatabases.Names.Contains(database.ToLowerInvariant()))
                {
                    Fail(new SyncScheduleProblem("Schedule_source_into_system_database", database));
                    return;
                }
                if (!claimed.Add(database.ToLowerInvariant()))
                {
                    Fail(new SyncScheduleProblem("Schedule_two_sources_into_database", database));
                    return;
                }

                SyncTargetChoice option;
                string existing = SyncWindow.Matching(database, targetNames, engine);

                if (existing != null)
                {
                    option = new SyncTargetChoice { Model = Target, Engine = engine, Database = existing, IsNew = false, Connection = null };
                }
                else if (spec.CreatesMissing)
                {
                    option = new SyncTargetChoice { Model = Target, Engine = engine, Database = database, IsNew = true, Connection = listing };
                }
                else
                {
                    // A file whose database is not on the target, and may not be created, is
                    // logged and left out. It does not fail the run.
                    hasNothingNew = false;
                    lines.Add(string.Format(Localizer.Localized("Schedule_log_left_out_no_database"), pick.Name, Target.Name, database));
                    continue;
                }

                chosen.Add((pick, dumpFile.Pattern, taken, option));
            }

            // hasWaitedToSettle allows only one wait per session, so a file that is rewritten over
            // and over cannot keep the run waiting forever.
            if (settleUntil != null && !TakesFilesRestoredBefore && !hasWaitedToSettle)
            {
                hasWaitedToSettle = true;
                Log?.Invoke(string.Format(Localizer.Localized("Schedule_log_waiting_for"), string.Join(", ", settling)));

                // The folder is read again once the newest file has settled,
                // plus a second, but never later than the settle time.
                double wait = Math.Min(SettleTime, Math.Max(0, (settleUntil.Value - DateTime.UtcNow).TotalSeconds));
                SyncMain.After(wait + 1, () =>
                {
                    if (isClosed) return;
                    MakeFileRequest(folder, listing, targetNames, completion);
                });
                return;
            }

            foreach (string line in lines)
                Log?.Invoke(line);

            if (chosen.Count == 0)
            {
                // hasNothingNew stays true only while no pattern lacked a file or a target
                // database. Then, with TakesFilesRestoredBefore set, every match must still have
                // been settling.
                if (TakesFilesRestoredBefore && hasNothingNew)
                {
                    completion(new SyncScheduleProblem("Schedule_newest_files_changed_recently"));
                    return;
                }

                completion(SyncScheduleProblem.Skipping(hasNothingNew ? "Schedule_nothing_new_to_restore" : "Schedule_no_dump_file_to_restore"));
                return;
            }

            foreach ((SyncFolderFile file, string pattern, SyncRestoredFile taken, SyncTargetChoice target) in chosen)
            {
                Log?.Invoke(string.Format(Localizer.Localized("Schedule_log_copying_newest_of"), file.Name, pattern));
            }

            // The chosen files are copied into a private folder of their own,
            // which is deleted when the session is closed.
            string temporary = Path.GetTempPath();
            // The folder name gets the first 8 characters of a new GUID in upper case, so
            // concurrent runs never share a folder.
            string copiesFolder = Path.Combine(temporary, "MelsaVel Sync Files " + Guid.NewGuid().ToString().ToUpperInvariant().Substring(0, 8));
            workFolder = copiesFolder;
            // The owner learns about the folder before it is created, so it can remove what was
            // made even if creation fails partway.
            MadeWorkFolder?.Invoke(copiesFolder);
            string containingName = BackupSchedule.LastPathComponent(folderPath);
            // LastPathComponent may return nothing useful. The folder's own name is then used,
            // with trailing slashes trimmed, and "Files" is the last resort.
            if (containingName.Length == 0 || containingName == folderPath)
                containingName = Path.GetFileName(folderPath.TrimEnd('\\', '/'));
            if (string.IsNullOrEmpty(containingName)) containingName = "Files";
            string filesFolder = Path.Combine(copiesFolder, containingName);
            bool isExplicit = spec.Database != null;

            try
            {
                SyncFiles.CreatePrivateFolder(copiesFolder);
                Directory.CreateDirectory(filesFolder);
            }
            catch
            {
                completion(new SyncScheduleProblem("Schedule_files_couldnt_be_copied"));
                return;
            }

            SyncMain.Then(Task.Run<(List<string> copies, string couldntFit)>(() =>
            {
                long total = chosen.Sum(item => item.file.Size);
                // The combined size of the chosen files must fit in the free space. A zero total
                // is never refused, and no file is copied when the total does not fit.
                if (total > 0 && total > SyncJob.FreeBytes(null))
                {
                    return (null, string.Join(", ", chosen.Select(item => item.file.Name)));
                }

                var copies = new List<string>();
                foreach ((SyncFolderFile file, string pattern, SyncRestoredFile taken, SyncTargetChoice target) in chosen)
                {
                    string copy = Copy(file.Path, filesFolder);
                    copies.Add(copy);
                    // Copying stops at the first failure. The null entry is kept, so its index
                    // still lines up with chosen and that file can be named.
                    if (copy == null) break;
                }

                return (copies, "");
            }), ((List<string> copies, string couldntFit) result, SyncError _) =>
            {
                // A session closed while the copy ran removes the copies here, because nothing
                // after this point will.
                if (isClosed) { ScheduleRunFiles.TryDeleteFolder(copiesFolder); return; }

                List<string> copies = result.copies;
                if (copies == null)
                {
                    completion(new SyncScheduleProblem("Schedule_no_room_to_copy", result.couldntFit ?? ""));
                    return;
                }

                var targets = new List<SyncPair>();
                for (int index = 0; index < chosen.Count; index++)
                {
                    (SyncFolderFile file, string pattern, SyncRestoredFile taken, SyncTargetChoice target) item = chosen[index];
                    // Entries past the end of copies were never attempted after an earlier failure
                    // and are treated as not copied.
                    string copy = index < copies.Count ? copies[index] : null;
                    if (copy == null)
                    {
                        completion(new SyncScheduleProblem("Schedule_couldnt_be_copied", item.file.Name));
                        return;
                    }

                    // The taken file and its pattern are recorded only once the copy exists.
                    // Pattern() later looks up the pattern by the file name stored as the source
                    // database.
                    takenFiles[item.pattern] = item.taken;
                    patterns[item.file.Name] = item.pattern;
                    // A file source has no model, engine or connection. Its database name is the
                    // file name, which is the key into patterns.
                    var source = new SyncSideChoice { Model = null, Engine = null, Database = item.file.Name, Connection = null, File = copy };
                    targets.Add(new SyncPair(source, item.target, SyncScope.WholeDatabase));
                }

                PlanRequest(new SyncRequest(targets, IsExplicit: isExplicit), completion);
            });
        }

        private static string Copy(string path, string folder)
        {
            string copy = Path.Combine(folder, Path.GetFileName(path));
            try { File.Copy(SyncFiles.ResolvingLinks(path), copy); return copy; }
            catch { return null; }
        }

        /// <summary>
        /// The pattern a restored dump file was chosen by, or null for a pair
        /// whose source is a live database.
        /// </summary>
        public string Pattern(SyncPair pair) => pair.Source.File != null && patterns.TryGetValue(pair.Source.Database, out string pattern) ? pattern : null;

        /// <summary>
        /// Connects to the source once for each database, in turn, and pairs
        /// that connection with the target it will be synchronised over.
        /// </summary>
        private void ConnectSources(List<(string database, SyncTargetChoice target)> targets, int index, List<SyncPair> pairs, bool isExplicit, Action<SyncScheduleProblem> completion)
        {
            if (index >= targets.Count)
            {
                PlanRequest(new SyncRequest(pairs, IsExplicit: isExplicit), completion);
                return;
            }

            if (Source == null || sourceEngine == null)
            {
                completion(new SyncScheduleProblem("Schedule_choose_connection_to_sync_from"));
                return;
            }
            SyncEngine engine = sourceEngine.Value;

            (string database, SyncTargetChoice target) current = targets[index];
            Log?.Invoke(string.Format(Localizer.Localized("Sync_connecting_to"), SyncLabel.Database(current.database, Source.Name)));

            SyncMain.Then(SyncConnector.ConnectAsync(Source, current.database, true, true), (result, failure) =>
            {
                SyncDatabase connection = result.Database;
                string summary = result.Message;
                if (isClosed)
                {
                    connection?.ShutDown();
                    return;
                }

                if (connection == null)
                {
                    completion(new SyncScheduleProblem("Sync_couldnt_connect_to", SyncLabel.Database(current.database, Source.Name), summary ?? failure?.Message ?? ""));
                    return;
                }

                connections.Add(connection);

                if (!string.IsNullOrEmpty(summary))
                    Log?.Invoke(summary);

                var source = new SyncSideChoice { Model = Source, Engine = engine, Database = current.database, Connection = connection };
                SyncScope scope = SyncScope.WholeDatabase;
                // A narrowed scope with no tables falls back to the whole database.
                if (Schedule.Scopes.TryGetValue(current.database, out SyncScheduleScope narrowed) && narrowed.Tables.Count > 0)
                    scope = SyncScope.Selected(narrowed.Tables, narrowed.Views);

                // A new list is built at each step, so earlier steps keep their own list.
                ConnectSources(targets, index + 1, pairs.Concat(new[] { new SyncPair(source, current.target, scope) }).ToList(), isExplicit, completion);
            });
        }

        /// <summary>
        /// Works out the per-table and per-object choices for the chosen
        /// pairs, against the connections the sources are now open through.
        /// </summary>
        private void PlanRequest(SyncRequest request, Action<SyncScheduleProblem> completion)
        {
            BackupSchedule schedule = Schedule;
            Runner.Log = (string line) => Log?.Invoke(line);
            // Databases without saved options get the default options.
            Runner.DumpOptions = (Connection _, string database) => schedule.DumpOptions.TryGetValue(database, out SyncDumpOptions options) ? options : new SyncDumpOptions();

            // With no target setting, the target is backed up first.
            bool backsUp = schedule.Target?.BacksUpFirst ?? true;
            Runner.BacksUpTarget = () => backsUp;

            Runner.Plan(request, (List<SyncPlannedPair> planned) =>
            {
                if (isClosed) return;
                if (planned == null)
                {
                    completion(new SyncScheduleProblem("Schedule_sync_couldnt_be_planned"));
                    return;
                }

                Planned = planned;
                Shapes = planned.Select(item => new SyncPairShape(item, Pattern(item.Pair) ?? item.Pair.Source.Database)).ToList();
                completion(null);
            });
        }

        public void Close()
        {
            // Close may be called more than once. Only the first call does anything.
            if (isClosed) return;

            isClosed = true;
            // Callbacks that arrive later see isClosed and do nothing, so each stop here is final.
            passwordTask?.Stop();
            passwordTask = null;
            Runner.Close();

            foreach (SyncDatabase connection in connections)
                connection.ShutDown();
            // A new list is assigned, so connections added after this point are not shut here.
            // Callbacks shut those themselves.
            connections = new List<SyncDatabase>();

            if (workFolder != null)
                ScheduleRunFiles.TryDeleteFolder(workFolder);
            workFolder = null;
        }
    }
}
