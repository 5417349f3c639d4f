/*
 * Plans and then runs a series of database sync pairs, reporting through the public delegate
 * properties for log lines, progress, prompts and results. Plan walks the request's pairs one at a
 * time through PlanPair, which may connect the source and the target, inspects the databases or a
 * dump file, probes SSH hosts and builds a SyncPlan, then hands the planned list to its
 * completion. Run takes that list and drives RunPair, StartJob and JobDidEnd pair by pair,
 * creating new target databases first, until FinishRun reports the outcomes through Ended.
 * Generation counters let late callbacks from a replaced or cancelled plan, or from closed target
 * connections, be dropped. Target connections and SSH host sessions are cached in dictionaries and
 * reused, and while work is underway Windows is asked to keep the system awake.
 */
using System;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using MelsaVel.Source.Models;
using MelsaVel.Source.Drivers.SQL.Base;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Collections;
using ModelConnection = MelsaVel.Source.Models.Connection;

namespace MelsaVel.Source.Service.Sync {
    /// <summary>
    /// Keeps the state for a single run in its fields, so calling Run again replaces the pairs and
    /// outcomes of any earlier run.
    /// </summary>
    internal sealed class SyncRunner {
        /// <summary>
        /// Fixed at construction and handed to the connector, host sessions, plan input and jobs
        /// this runner creates.
        /// </summary>
        public bool IsUnattended { get; }
        /// <summary>
        /// Receives localized user-facing lines; every planning failure is logged here before the
        /// plan completion gets null.
        /// </summary>
        public Action<string> Log { get; set; }
        public Action<string> Progress { get; set; }
        /// <summary>
        /// Asked only in MakePlan, with the source model and database name, when the source is a
        /// model rather than a file.
        /// </summary>
        public Func<ModelConnection, string, SyncDumpOptions> DumpOptions { get; set; }
        /// <summary>
        /// Gets a summary with an Ok or Error state when a run succeeds or fails; cancellation is
        /// only logged, never notified.
        /// </summary>
        public Action<string, SyncNotificationState> Notify { get; set; }
        /// <summary>
        /// Given the backup path and a callback for the user's answer: true restores through the
        /// ended job, false just finishes the run. Leaving it null means no offer is made.
        /// </summary>
        public Action<string, Action<bool>> AsksToRestoreBackup { get; set; }
        /// <summary>
        /// Called by FinishRun with the run's outcome list after the runner's own state has been
        /// reset.
        /// </summary>
        public Action<List<SyncPairOutcome>> Ended { get; set; }

        // Fires for every backup a job has written, with its path
        public Action<SyncPair, string> MadeBackup { get; set; }

        // Fires when a new target database is created for a pair
        public Action<SyncPair> MadeDatabase { get; set; }
        // Fires when a pair's job has finished successfully
        public Action<SyncPair> PairDone { get; set; }
        /// <summary>
        /// Called with the zero-based index as each pair starts, before any new target database is
        /// created for it.
        /// </summary>
        public Action<int, SyncPlannedPair> PairStarted { get; set; }
        /// <summary>
        /// This and the folder and backup callbacks below are relayed from the current SyncJob;
        /// WroteBackup also gets the pair, since the job reports only the file.
        /// </summary>
        public Action<SyncStep> StepStarted { get; set; }
        public Action<string> MadeWorkFolder { get; set; }
        public Action<string> RemovedWorkFolder { get; set; }
        public Action<string> StartedBackup { get; set; }
        public Action<string> EndedBackup { get; set; }
        public Action<SyncPair, string> WroteBackup { get; set; }
        /// <summary>
        /// True from StartJob until JobDidEnd, and again while a backup restore runs; Cancel and
        /// Stop read it to decide whether a job can be told to cancel.
        /// </summary>
        public bool IsJobRunning { get; private set; }
        /// <summary>
        /// Used during planning for a source given only as a model; it must call back with a
        /// connection, or with null and an error text.
        /// </summary>
        public Action<SyncSideChoice, Action<SyncDatabase, string>> ConnectSource { get; set; }
        /// <summary>
        /// Consulted in MakePlan only for an existing target whose engine IsMySQLFamily; the
        /// default always agrees.
        /// </summary>
        public Func<bool>? BacksUpTarget { get; set; } = () => true;
        /// <summary>
        /// Checked together with isCancelling before each pair and between preparation steps, and
        /// before a backup restore is offered.
        /// </summary>
        public Func<bool>? Stops { get; set; } = () => false;

        // Target connections, keyed by database name
        private Dictionary<string, SyncDatabase> targetConnections = new();

        // Bumped by every new plan, so replies to an older one are ignored
        private int planGeneration;

        // The inspection in flight, if any
        private SyncInspector? inspector;

        // The dump file being read for the latest plan, kept so it can be cancelled
        private SyncDumpFileReader? fileReader;

        // Bumped when target connections are closed, so a connection that was
        // still being made can tell the run it was meant for is over and must
        // not be remembered. Otherwise a connection made after a cancel would
        // never be closed
        private int targetConnectionsGeneration;
        /// <summary>
        /// Index of the pair RunPair last started; StopConsequence uses it to describe the pair in
        /// progress.
        /// </summary>
        private int runIndex;
        /// <summary>
        /// Set by Run and cleared by FinishRun, so IsActive stays true between pairs when no job
        /// object exists.
        /// </summary>
        private bool isRunActive;
        /// <summary>
        /// True while a new target database is being created or connected before its job starts, so
        /// IsWorking and Cancel treat that time as work.
        /// </summary>
        private bool isPreparingPair;
        /// <summary>
        /// Index-aligned with runOutcomes from Run until FinishRun empties both.
        /// </summary>
        private List<SyncPlannedPair> runPairs = new();
        private List<SyncPairOutcome> runOutcomes = new();
        /// <summary>
        /// Kept after a failed or cancelled job until FinishRun, so a backup restore can still use
        /// it.
        /// </summary>
        private SyncJob? job;

        /// <summary>
        /// Read by JobConsequence, which treats a null engine as a dump to a file.
        /// </summary>
        private SyncEngine? jobTargetEngine;

        /// <summary>
        /// Set by Cancel or Stop so the next StopsRun check ends the run; cleared again by Run, a
        /// backup restore and FinishRun.
        /// </summary>
        private bool isCancelling;
        /// <summary>
        /// Reset at each job start so the logged duration covers only that pair's job.
        /// </summary>
        private DateTime startDate = DateTime.Now;

        /// <summary>
        /// Makes BeginActivity and EndActivity idempotent, so repeated calls change the execution
        /// state at most once each way.
        /// </summary>
        private bool isKeepingAwake;

        /// <summary>
        /// Windows power call; with ES_CONTINUOUS the request stays in force until the next call
        /// changes it.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint esFlags);

        private const uint ES_CONTINUOUS = 0x80000000;
        private const uint ES_SYSTEM_REQUIRED = 0x00000001;

        // SSH host sessions, reused across runs and plans
        private Dictionary<SyncHostKey, SyncHostSession> hostSessions = new();

        public SyncRunner(bool isUnattended = false) {
            IsUnattended = isUnattended;
        }

        /// <summary>
        /// Also true while a backup restore is being offered, because the ended job is still held
        /// then.
        /// </summary>
        public bool IsActive => job != null || isRunActive;

        /// <summary>
        /// Unlike IsActive, false while waiting for the answer to a backup offer, since neither a
        /// job nor pair preparation runs then.
        /// </summary>
        public bool IsWorking => IsJobRunning || isPreparingPair;

        /// <summary>
        /// Invalidates any plan in flight, cancels a dump file read, shuts down cached target
        /// connections and every host session, and lets the system sleep again.
        /// </summary>
        public void Close() {
            planGeneration++;
            inspector = null;
            fileReader?.Cancel();
            fileReader = null;
            CloseTargetConnections();
            foreach (var session in hostSessions.Values) session.Close();
            hostSessions = new();
            EndActivity();
        }

        /// <summary>
        /// The generation is bumped first so a connection still being made finds itself unwanted
        /// and shuts down instead of joining the new dictionary.
        /// </summary>
        public void CloseTargetConnections() {
            targetConnectionsGeneration++;
            foreach (var connection in targetConnections.Values)
                connection.ShutDown();
            targetConnections = new();
        }

        // Closes every host session that none of the given connections uses
        public void CloseHostSessions(IEnumerable<ModelConnection> models) {
            // Keys are built only for connections over SSH, so an empty list closes every session.
            var used = new HashSet<SyncHostKey>(
                models.Where(model => model.IsOverSSH == 1).Select(model => new SyncHostKey(model)));
            // The entries are copied first because the loop removes from hostSessions.
            foreach (var pair in hostSessions.ToList()) {
                if (used.Contains(pair.Key)) continue;
                pair.Value.Close();
                hostSessions.Remove(pair.Key);
            }
        }

        // Works everything out, and completes with one plan per database, or null on the first problem Log has described
        public void Plan(SyncRequest request, Action<List<SyncPlannedPair>?> completion) {
            // Each Plan starts a new generation; the callbacks below capture it and drop their
            // results once another Plan, CancelPlan or Close has run.
            planGeneration++;
            // Clears each session's remembered sign-in failure so this plan tries signing in
            // again.
            foreach (var session in hostSessions.Values) session.ForgetSignInFailure();
            // Starts at pair 0 with an empty list; each finished pair is appended to a copy and
            // the next pair follows.
            PlanPair(0, request, new(), planGeneration, completion);
        }

        /// <summary>
        /// Unlike Close, it keeps cached target connections and host sessions for reuse and only
        /// stops sign-ins in progress.
        /// </summary>
        public void CancelPlan() {
            planGeneration++;
            inspector = null;
            fileReader?.Cancel();
            fileReader = null;
            foreach (var session in hostSessions.Values) session.CancelSignIn();
        }

        // Inspects one pair, then moves on to the next
        private void PlanPair(int index, SyncRequest request, List<SyncPlannedPair> planned, int generation,
            Action<List<SyncPlannedPair>?> completion) {
            // Past the last pair the list built so far is the result; an empty request completes
            // at once with an empty list.
            if (index >= request.Pairs.Count) { completion(planned); return; }
            var pair = request.Pairs[index];

            void fail(string message) { Log?.Invoke(string.Format(Localizer.Localized("Sync_failed_reason"), message)); completion(null); }

            // connection is the target connection, or null when the pair dumps to a file.
            void Inspected(SyncFacts facts, SyncDumpFileFacts? file, SyncDatabase? connection) {
                FindHosts(pair, connection, generation, hosts => {
                    var plan = MakePlan(facts, pair, file, hosts);
                    var sessions = new Dictionary<SyncSide, SyncHostSession>();
                    foreach (var host in hosts)
                        if (host.Value.Session is { } session) sessions[host.Key] = session;
                    // Copying planned leaves the caller's list untouched.
                    var next = new List<SyncPlannedPair>(planned) { new SyncPlannedPair(pair, plan, facts, connection, sessions) };
                    PlanPair(index + 1, request, next, generation, completion);
                });
            }

            // ConnectSourceOf calls PlanPair again for the same index with the connection filled
            // in and the file cleared, so this branch runs at most once per pair.
            if (pair.Source.File == null && pair.Source.Connection == null && pair.Source.Model != null) {
                ConnectSourceOf(pair, index, request, planned, generation, completion);
                return;
            }

            // The header only tells pairs apart, so a single pair logs none.
            if (request.Pairs.Count > 1) Log?.Invoke(pair.Header);

            // A dump to file needs no target connection; Inspected gets neither file facts nor a
            // target connection.
            if (pair.DumpsToFile) {
                if (pair.Source.Connection is not { } source || pair.Source.Engine is not { } sourceEngine) {
                    fail(string.Format(Localizer.Localized("Sync_isnt_connected"), pair.Source.Label));
                    return;
                }
                Log?.Invoke(string.Format(Localizer.Localized("Sync_reading"), pair.Source.Label));
                SyncInspector.InspectSource(source, sourceEngine,
                    pair.Source.Database, pair.Scope)
                    .Then((facts, failure) => {
                        // The generation check comes first so a reply to a replaced or cancelled
                        // plan neither logs nor completes.
                        if (generation != planGeneration) return;
                        if (facts != null) { Inspected(facts, null, null); return; }
                        fail(failure?.Message ?? "");
                    });
                return;
            }

            // Every other pair needs the target first, whether its source is a dump file or a
            // database.
            ConnectTarget(pair, (connection, error) => {
                if (generation != planGeneration) return;
                // A target with no engine is reported the same way as a failed connection, with
                // the connector's error text.
                if (connection == null || pair.Target.Engine is not { } targetEngine) { Log?.Invoke(string.Format(Localizer.Localized("Sync_couldnt_connect_to"), pair.Target.Label, error)); completion(null); return; }

                Log?.Invoke(string.Format(Localizer.Localized("Sync_reading_both"), pair.Source.Label, pair.Target.Label));

                if (pair.Source.File is { } path) {
                    var reader = new SyncDumpFileReader();
                    // Kept in a field so CancelPlan and Close can cancel the read.
                    fileReader = reader;
                    reader.Read(path, describesColumns: true).Then((file, readFailure) => {
                        if (generation != planGeneration) return;
                        // Cleared only for the current generation, so a stale reply cannot clear
                        // the reader of a newer plan.
                        fileReader = null;
                        if (file == null) { fail(readFailure?.Message ?? ""); return; }
                        SyncInspector.InspectRestore(file, connection, targetEngine, pair.Target.Database, pair.Target.IsNew)
                            .Then((facts, failure) => {
                                if (generation != planGeneration) return;
                                if (facts != null) { Inspected(facts, file, connection); return; }
                                fail(failure?.Message ?? "");
                            });
                    });
                    return;
                }

                if (pair.Source.Connection is not { } sourceConnection || pair.Source.Engine is not { } sourceEngine) { fail(string.Format(Localizer.Localized("Sync_isnt_connected"), pair.Source.Label)); return; }
                var inspector = new SyncInspector(sourceConnection, sourceEngine, pair.Source.Database, connection,
                    targetEngine, pair.Target.Database, pair.Target.IsNew);
                // Stored while in flight; CancelPlan and Close drop it.
                this.inspector = inspector;
                inspector.Inspect(pair.Scope).Then((facts, failure) => {
                    if (generation != planGeneration) return;
                    this.inspector = null;
                    if (facts != null) { Inspected(facts, null, connection); return; }
                    fail(failure?.Message ?? "");
                });
            });
        }

        // Connects a source given only as a model, then plans the pair again with that connection
        private void ConnectSourceOf(SyncPair pair, int index, SyncRequest request, List<SyncPlannedPair> planned,
            int generation, Action<List<SyncPlannedPair>?> completion) {
            // Without a ConnectSource handler a model-only source fails planning with the
            // not-connected message.
            if (ConnectSource == null) {
                Log?.Invoke(string.Format(Localizer.Localized("Sync_failed_reason"), string.Format(Localizer.Localized("Sync_isnt_connected"), pair.Source.Label)));
                completion(null);
                return;
            }
            Log?.Invoke(string.Format(Localizer.Localized("Sync_connecting_to"), pair.Source.Label));
            ConnectSource(pair.Source, (connection, error) => {
                if (generation != planGeneration) return;
                if (connection == null) {
                    Log?.Invoke(string.Format(Localizer.Localized("Sync_couldnt_connect_to"), pair.Source.Label, error));
                    completion(null);
                    return;
                }
                // The copy drops any file so the repeated PlanPair takes the connection path; only
                // this index of a copied pair list is replaced.
                var side = pair.Source with { Connection = connection, File = null };
                var pairs = request.Pairs.ToList();
                pairs[index] = new(side, pair.Target, pair.Scope);
                PlanPair(index, new(pairs, request.IsExplicit), planned, generation, completion);
            });
        }

        /// <summary>
        /// Uses a connection already given with the pair, else connects through the model; a target
        /// with neither is reported as not a database.
        /// </summary>
        private void ConnectTarget(SyncPair pair, Action<SyncDatabase?, string> completion) {
            if (pair.Target.Connection is { } connection) { completion(connection, ""); return; }
            if (pair.Target.Model is not { } model) { completion(null, string.Format(Localizer.Localized("Sync_isnt_a_database"), pair.Target.Label)); return; }
            ConnectTargetDatabase(model, pair.Target.Database, completion);
        }

        private void ConnectTargetDatabase(ModelConnection model, string name,
            Action<SyncDatabase?, string> completion) {
            // Cached by database name, so a later pair with the same target name gets the
            // remembered connection without connecting again.
            if (targetConnections.TryGetValue(name, out var ready)) { completion(ready, ""); return; }
            Log?.Invoke(string.Format(Localizer.Localized("Sync_connecting_to"), SyncLabel.Database(name, model.Name)));

            // Captured before connecting; isWanted lets the connector see that
            // CloseTargetConnections ran meanwhile.
            var generation = targetConnectionsGeneration;
            SyncConnector.ConnectAsync(model, name, isUnattended: IsUnattended,
                isWanted: () => targetConnectionsGeneration == generation)
                .Then((result, _) => {
                var (connection, note) = result;
                // A connection finishing after CloseTargetConnections is shut down and the
                // completion is not called.
                if (generation != targetConnectionsGeneration) { connection?.ShutDown(); return; }
                // If another call for the same name finished first, its connection is used and
                // this one closed, keeping one connection per name.
                if (targetConnections.TryGetValue(name, out var remembered)) { connection?.ShutDown(); completion(remembered, ""); return; }
                if (connection != null) {
                    targetConnections[name] = connection;
                    // The connector's note is logged only on success; on failure it is passed on
                    // as the error text.
                    if (!string.IsNullOrEmpty(note)) Log?.Invoke(note!);
                }
                completion(connection, note ?? "");
            });
        }

        /// <summary>
        /// Collects the sides reached over SSH, source before target, taking the model from a live
        /// connection when there is one; sides without a known engine are left out.
        /// </summary>
        private void FindHosts(SyncPair pair, SyncDatabase? targetConnection, int generation,
            Action<Dictionary<SyncSide, SyncHostSide>> completion) {
            var sides = new List<(SyncSide, ModelConnection, SyncEngine)>();
            if ((pair.Source.Connection?.Connection ?? pair.Source.Model) is { } sourceModel && pair.Source.Engine is { } sourceEngine)
                if (sourceModel.IsOverSSH == 1) sides.Add((SyncSide.Source, sourceModel, sourceEngine));
            if ((targetConnection?.Connection ?? pair.Target.Model) is { } targetModel && pair.Target.Engine is { } targetEngine)
                if (targetModel.IsOverSSH == 1) sides.Add((SyncSide.Target, targetModel, targetEngine));
            // With no SSH side the completion gets an empty dictionary at once.
            FindHost(sides, 0, new(), generation, completion);
        }

        /// <summary>
        /// Per side it opens or reuses the host session, finds tools on the host, then checks the
        /// credentials off the main thread; every outcome goes through NoteHost, so a failing host
        /// makes only that side unusable and does not fail the plan.
        /// </summary>
        private void FindHost(List<(SyncSide Side, ModelConnection Model, SyncEngine Engine)> sides,
            int index, Dictionary<SyncSide, SyncHostSide> found, int generation,
            Action<Dictionary<SyncSide, SyncHostSide>> completion) {
            if (index >= sides.Count) { completion(found); return; }
            var (side, model, engine) = sides[index];
            var session = HostSession(model);
            session.Open(IgnoreLine,
                error => {
                    if (error != null) {
                        var problem = string.Format(Localizer.Localized("Sync_couldnt_sign_in_to_run_commands"),
                            session.LoginName, error.Message);
                        NoteHost(sides, index, found, generation, completion, side, session,
                            new SyncHostInfo { Host = session.HostName, Probe = null, Unavailable = problem }, usable: false);
                        return;
                    }
                    session.FindTools(IgnoreLine, result => {
                        if (!result.IsSuccess) {
                            NoteHost(sides, index, found, generation, completion, side, session,
                                new SyncHostInfo { Host = session.HostName, Probe = null, Unavailable = result.Error.Message }, usable: false);
                            return;
                        }
                        var probe = result.Value;
                        // The credentials check runs on the thread pool and its result reaches
                        // NoteHost through SyncMain.Async.
                        Task.Run(() => {
                            var issue = SyncHostFiles.ConnectionIssue(SyncConnectionInfo.SyncCredentials(model), session.HostName, engine);
                            SyncMain.Async(() => NoteHost(sides, index, found, generation, completion, side, session,
                                new SyncHostInfo { Host = session.HostName, Probe = issue == null ? probe : null, Unavailable = issue },
                                usable: issue == null));
                        });
                    });
                });
        }

        /// <summary>
        /// Drops the result if planning has moved on; otherwise adds this side to a copy of found,
        /// keeping the session only when usable, and continues with the next side.
        /// </summary>
        private void NoteHost(List<(SyncSide Side, ModelConnection Model, SyncEngine Engine)> sides,
            int index, Dictionary<SyncSide, SyncHostSide> found, int generation,
            Action<Dictionary<SyncSide, SyncHostSide>> completion, SyncSide side, SyncHostSession session,
            SyncHostInfo info, bool usable) {
            if (generation != planGeneration) return;
            var extended = new Dictionary<SyncSide, SyncHostSide>(found) { [side] = new(info, usable ? session : null) };
            FindHost(sides, index + 1, extended, generation, completion);
        }

        /// <summary>
        /// A cached session that has been closed is replaced by a new one under the same key.
        /// </summary>
        private SyncHostSession HostSession(ModelConnection model) {
            var key = new SyncHostKey(model);
            if (hostSessions.TryGetValue(key, out var session) && !session.IsClosed) return session;
            var created = new SyncHostSession(model, isUnattended: IsUnattended);
            hostSessions[key] = created;
            return created;
        }

        /// <summary>
        /// Gathers facts, names, SSH flags, host probes, local tools and free space into one
        /// planner input, setting a restore mode when file facts exist or a dump mode for a file
        /// target. Blockers are logged, but the plan is returned either way.
        /// </summary>
        private SyncPlan MakePlan(SyncFacts facts, SyncPair pair, SyncDumpFileFacts? file,
            Dictionary<SyncSide, SyncHostSide> hosts) {
            // New targets have nothing to back up, so only an existing one whose engine
            // IsMySQLFamily gets a backup, and then only if BacksUpTarget agrees.
            var needsTargetBackup = pair.Target.Engine is { } engine && engine.IsMySQLFamily()
                && !pair.Target.IsNew && BacksUpTarget();
            var input = new SyncPlanInput(facts) {
                SourceDatabase = pair.Source.Database, TargetDatabase = pair.Target.Database,
                SourceName = pair.Source.PlaceName, TargetName = pair.Target.PlaceName,
                SourceOverSSH = pair.Source.Model?.IsOverSSH == 1,
                TargetOverSSH = pair.Target.Model?.IsOverSSH == 1,
                Scope = pair.Scope, BundledTools = SyncJob.BundledTools(),
                BackUpTargetFirst = needsTargetBackup, FreeBytes = SyncJob.FreeBytes(null),
                SourceHost = hosts.TryGetValue(SyncSide.Source, out var sourceHost) ? sourceHost.Info : null,
                TargetHost = hosts.TryGetValue(SyncSide.Target, out var targetHost) ? targetHost.Info : null,
                IsUnattended = IsUnattended
            };
            if (pair.Source.Model is { } model && pair.Source.File == null)
                if (DumpOptions != null) input.DumpOptions = DumpOptions(model, pair.Source.Database);
            // File facts come only from the restore path of PlanPair.
            if (file != null) {
                input.Mode = new SyncPlanMode.RestoreFile(file);
                // Tells the planner whether the dump file, after resolving links, shares a volume
                // with the temp folder.
                if (pair.Source.File is { } path)
                    input.SourceFileOnWorkVolume =
                        SyncJob.IsOnOneVolume(SyncFiles.ResolvingLinks(path), Path.GetTempPath());
            }
            else if (pair.Target.File is { } targetFile) {
                // A path with no directory part gives an empty folder, and free space, writability
                // and volume are all judged on that folder.
                var folder = Path.GetDirectoryName(targetFile) ?? "";
                var target = new SyncFileTarget {
                    Name = Path.GetFileName(targetFile),
                    Folder = folder,
                    FreeBytes = SyncJob.FreeBytes(folder),
                    IsWritable = IsWritableFolder(folder),
                    OnWorkVolume = SyncJob.IsOnOneVolume(SyncFiles.ResolvingLinks(folder), Path.GetTempPath())
                };
                input.Mode = new SyncPlanMode.DumpToFile(target);
            }

            var plan = SyncPlanner.Plan(input);
            foreach (var problem in plan.Blockers) Log?.Invoke(string.Format(Localizer.Localized("Sync_blocked"), problem.Message));
            return plan;
        }

        // Tries to create a temporary file in the folder, deleted again when closed
        public static bool IsWritableFolder(string folder) {
            try {
                new FileStream(Path.Combine(folder, $".melsavel-write-{Guid.NewGuid():N}"),
                    FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose).Dispose();
                return true;
            }
            catch { return false; }
        }

        // Runs each pair in order
        public void Run(List<SyncPlannedPair> planned) {
            runPairs = planned;
            runOutcomes = planned.Select(_ => SyncPairOutcome.NotRun).ToList();
            runIndex = 0;
            isRunActive = true;
            isCancelling = false;
            BeginActivity();
            RunPair(0);
        }

        /// <summary>
        /// A running job is told to cancel and reports back through JobDidEnd; while a pair is only
        /// being prepared, the flag waits for the next StopsRun check.
        /// </summary>
        public void Cancel() {
            if (isCancelling || !IsWorking) return;
            isCancelling = true;
            if (IsJobRunning) job?.Cancel(null);
            else Log?.Invoke(Localizer.Localized("Sync_cancelling"));
        }

        // Like Cancel, except the caller doesn't move on until the job has ended.
        // When there is no job it completes at once
        public void Stop(Action completion) {
            // The job is read once so the job checked is the one cancelled.
            var current = job;
            if (current == null || !IsJobRunning) { completion(); return; }
            isCancelling = true;
            current.Cancel(completion);
        }

        private bool StopsRun => isCancelling || Stops();

        /// <summary>
        /// Existing database targets and dumps to file go straight to StartJob; a new target
        /// database is created and connected first. Past the end or on a stop the run finishes.
        /// </summary>
        private void RunPair(int index) {
            if (index >= runPairs.Count) { FinishRun(); return; }
            if (StopsRun) { FinishRun(); return; }
            runIndex = index;
            var current = runPairs[index];
            var pair = current.Pair;
            PairStarted?.Invoke(index, current);
            if (runPairs.Count > 1)
                Log?.Invoke(string.Format(Localizer.Localized("Sync_database_n_of_n"), index + 1, runPairs.Count, pair.Source.Database, pair.Target.Database));
            if (!pair.Target.IsNew || pair.DumpsToFile) {
                StartJob(index, current.TargetConnection);
                return;
            }
            // Creating needs the listing connection to the server and the model to connect to the
            // new database afterwards.
            if (current.TargetConnection is not { } listing || pair.Target.Model is not { } model) {
                PairDidFail(index, string.Format(Localizer.Localized("Sync_isnt_connected"), pair.Target.Label));
                return;
            }

            // Marking preparation lets Cancel apply during creation; the cancel takes effect once
            // creation returns, leaving the created database.
            isPreparingPair = true;
            BeginActivity();
            CreateDatabase(listing, pair.Target.Database, current.Facts.NewTargetEncoding).Then((created, error) => {
                // The failed encoding attempt is logged as a warning before the fallback's own
                // result is checked.
                if (created.Item2 is { } specificFailure && current.Facts.NewTargetEncoding is { } encoding) {
                    var message = string.Format(Localizer.Localized("Sync_couldnt_create_in_encoding"),
                        pair.Target.Database, encoding, specificFailure);
                    Log?.Invoke(string.Format(Localizer.Localized("Sync_warning_line"), message));
                }
                isPreparingPair = false;
                // A null response counts as failure; its message wins over the exception's, and a
                // blank one becomes a generic server error.
                if (created.Item1?.IsOk != true) {
                    var message = (created.Item1?.Message ?? error?.Message ?? "").Trim();
                    PairDidFail(index, message.Length == 0 ? Localizer.Localized("Sync_server_returned_error") : message);
                    return;
                }
                Log?.Invoke(string.Format(Localizer.Localized("Sync_created_database"), pair.Target.Database));
                MadeDatabase?.Invoke(pair);
                if (StopsRun) { PairWasCancelled(index); return; }

                isPreparingPair = true;
                // Connects to the new database by name, caching it like any target connection.
                ConnectTargetDatabase(model, pair.Target.Database, (connection, failure) => {
                    isPreparingPair = false;
                    if (connection == null) {
                        PairDidFail(index, string.Format(Localizer.Localized("Sync_couldnt_connect_to"), pair.Target.Label, failure));
                        return;
                    }
                    if (StopsRun) { PairWasCancelled(index); return; }
                    StartJob(index, connection);
                });
            });
        }

        // Creates the database, in the requested encoding when there is one. If that fails,
        // it is created with the defaults and the reason comes back beside the response
        private static Task<(SQLResponse? Response, string? SpecificFailure)> CreateDatabase(SyncDatabase listing,
            string name, string? encoding) {
            // The work runs on the service's queue and its outcome arrives through the
            // TaskCompletionSource; asynchronous continuations keep callers off the queue's
            // thread.
            var service = listing.Service;
            var completion = new TaskCompletionSource<(SQLResponse?, string?)>(TaskCreationOptions.RunContinuationsAsynchronously);
            service.Queue.Enqueue(new Action(() => {
                try {
                    if (encoding == null) {
                        completion.SetResult((service.CreateDatabase(name, "Default", "Default"), null));
                        return;
                    }
                    var connection = service.database?.AvailableConnection();
                    if (connection == null) {
                        completion.SetResult((new SQLResponse(false, Localizer.Localized("Sync_connection_ended")), null));
                        return;
                    }
                    // Quotes are doubled: a name my"db becomes "my""db", and an encoding with '
                    // has it doubled inside the literal.
                    var quoted = "\"" + name.Replace("\"", "\"\"") + "\"";
                    var quotedEncoding = "'" + encoding.Replace("'", "''") + "'";
                    // Cloning template0 lets the requested encoding differ from the default
                    // template's.
                    var createResult = connection.Execute(new QueryParams(
                        "CREATE DATABASE " + quoted + " TEMPLATE template0 ENCODING " + quotedEncoding,
                        QueryType.Data, "", null, QuerySyntax.Command));
                    if (createResult.Status == QueryStatus.Ok) {
                        completion.SetResult((new SQLResponse(true, createResult.Message ?? ""), null));
                        return;
                    }
                    // Flattens the server message to one line: split on CR and LF, trim, drop
                    // blanks, join with spaces, so "ERROR: x\n  HINT: y" gives "ERROR: x HINT: y".
                    var specificFailure = string.Join(" ", (createResult.Message ?? "")
                        .Split(new[] { '\r', '\n' })
                        .Select(line => line.Trim())
                        .Where(line => line.Length > 0));
                    var fallback = service.CreateDatabase(name, "Default", "Default");
                    completion.SetResult((fallback,
                        specificFailure.Length == 0 ? Localizer.Localized("Sync_server_returned_error") : specificFailure));
                }
                catch (Exception error) {
                    // An exception becomes a failed response so the task still completes.
                    completion.SetResult((new SQLResponse(false, error.Message), null));
                }
            }));
            return completion.Task;
        }

        /// <summary>
        /// Marks the pair failed, logs and notifies, then ends the whole run; later pairs stay
        /// NotRun.
        /// </summary>
        private void PairDidFail(int index, string message) {
            if (index < runOutcomes.Count) runOutcomes[index] = SyncPairOutcome.Failed;
            Log?.Invoke(string.Format(Localizer.Localized("Sync_failed_reason"), message));
            Notify?.Invoke(string.Format(Localizer.Localized("Sync_failed_reason"), message), SyncNotificationState.Error);
            FinishRun();
        }

        private void PairWasCancelled(int index) {
            if (index < runOutcomes.Count) runOutcomes[index] = SyncPairOutcome.Cancelled;
            Log?.Invoke(Localizer.Localized("Sync_cancelled"));
            FinishRun();
        }

        /// <summary>
        /// The relays read the runner's delegates at call time, so a delegate replaced mid-run
        /// still receives lines.
        /// </summary>
        private void StartJob(int index, SyncDatabase? targetConnection) {
            var current = runPairs[index];
            var pair = current.Pair;
            var running = new SyncJob(current.Plan, current.Facts, pair.Source.Model, pair.Source.Connection,
                pair.Target.Model, targetConnection, current.HostSessions, pair.Source.File, pair.Target.File,
                IsUnattended) {
                Log = line => Log?.Invoke(line),
                Progress = line => Progress?.Invoke(line),
                StepStarted = step => StepStarted?.Invoke(step),
                MadeWorkFolder = folder => MadeWorkFolder?.Invoke(folder),
                RemovedWorkFolder = folder => RemovedWorkFolder?.Invoke(folder),
                StartedBackup = file => StartedBackup?.Invoke(file),
                EndedBackup = file => EndedBackup?.Invoke(file),
                WroteBackup = file => WroteBackup?.Invoke(pair, file)
            };
            // Stored before Run so Cancel and StopConsequence can reach the job while it runs.
            job = running;
            jobTargetEngine = pair.Target.Engine;
            IsJobRunning = true;
            startDate = DateTime.Now;
            BeginActivity();
            // The job is passed along so its end is handled against this job even after the field
            // changes.
            running.Run(result => JobDidEnd(result, running, index));
        }

        // Keeps the system from sleeping while a run is going
        private void BeginActivity() {
            if (isKeepingAwake) return;
            isKeepingAwake = true;
            SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED);
        }

        /// <summary>
        /// ES_CONTINUOUS alone clears the keep-awake request.
        /// </summary>
        private void EndActivity() {
            if (isKeepingAwake) {
                isKeepingAwake = false;
                SetThreadExecutionState(ES_CONTINUOUS);
            }
        }

        /// <summary>
        /// Records the outcome; success moves to the next pair unless a stop was requested, while
        /// failure or cancel may first offer a backup restore.
        /// </summary>
        private void JobDidEnd(SyncJobResult result, SyncJob ended, int index) {
            IsJobRunning = false;
            EndActivity();
            // An index past runPairs means the run was finished meanwhile, so only FinishRun is
            // left.
            if (index >= runPairs.Count) { FinishRun(); return; }
            var current = runPairs[index];
            var pair = current.Pair;
            var plan = current.Plan;
            // Announced for every result kind, not only success.
            if (ended.WrittenBackup is { } written) MadeBackup?.Invoke(pair, written);
            var elapsed = DateTime.Now - startDate;
            var durationText = SyncJob.SpokenDuration(elapsed);

            switch (result.Kind) {
                case SyncJobResult.ResultKind.Done:
                    runOutcomes[index] = SyncPairOutcome.Done;
                    PairDone?.Invoke(pair);
                    Log?.Invoke(string.Format(Localizer.Localized("Sync_done_in"), durationText));
                    if (plan.Replaced.Count > 0 || plan.Created.Count > 0)
                        Log?.Invoke(string.Format(Localizer.Localized("Sync_tables_replaced_created"), plan.Replaced.Count, plan.Created.Count));
                    // With three pairs, index 1 finishing starts pair 2; index 2 finishing
                    // notifies that 3 databases were synced.
                    var hasMore = index + 1 < runPairs.Count;
                    if (hasMore && !StopsRun) {
                        job = null;
                        jobTargetEngine = null;
                        RunPair(index + 1);
                        return;
                    }
                    // A stop with pairs left is logged as cancelled, but this pair keeps Done and
                    // the rest stay NotRun.
                    if (hasMore) Log?.Invoke(Localizer.Localized("Sync_cancelled"));
                    else if (runPairs.Count == 1)
                        Notify?.Invoke(string.Format(Localizer.Localized("Sync_was_synced_into"), pair.Source.Label, pair.Target.Label),
                            SyncNotificationState.Ok);
                    else
                        Notify?.Invoke(string.Format(Localizer.Localized("Sync_databases_were_synced_into"), runPairs.Count, pair.Target.PlaceName),
                            SyncNotificationState.Ok);
                    break;
                case SyncJobResult.ResultKind.Failed:
                    runOutcomes[index] = SyncPairOutcome.Failed;
                    Log?.Invoke(string.Format(Localizer.Localized("Sync_failed_reason"), result.Message));
                    Notify?.Invoke(string.Format(Localizer.Localized("Sync_failed_reason"), result.Message), SyncNotificationState.Error);
                    break;
                case SyncJobResult.ResultKind.Cancelled:
                    runOutcomes[index] = SyncPairOutcome.Cancelled;
                    Log?.Invoke(Localizer.Localized("Sync_cancelled"));
                    break;
            }

            if (result.Kind != SyncJobResult.ResultKind.Done && OffersBackup(ended, pair) &&
                ended.BackupFile is { } partialBackup) {
                OfferBackupRestore(ended, partialBackup);
                return;
            }
            FinishRun();
        }

        /// <summary>
        /// Requires a handler, no outside stop, an engine where IsMySQLFamily holds, a target the
        /// job may have partly replaced, and a backup file.
        /// </summary>
        private bool OffersBackup(SyncJob ended, SyncPair pair) =>
            AsksToRestoreBackup != null && !Stops() &&
            pair.Target.Engine is { } engine && engine.IsMySQLFamily()
            && ended.TargetMayBePartlyReplaced &&
            ended.BackupFile != null;

        /// <summary>
        /// IsJobRunning is set again so Cancel reaches the ended job during the restore, and
        /// isCancelling is reset so it can be asked again.
        /// </summary>
        private void OfferBackupRestore(SyncJob ended, string backup) {
            if (AsksToRestoreBackup == null) { FinishRun(); return; }
            AsksToRestoreBackup(backup, restore => {
                if (!restore) { FinishRun(); return; }
                Log?.Invoke(Localizer.Localized("Sync_restoring_backup"));
                IsJobRunning = true;
                isCancelling = false;
                BeginActivity();
                // The restore result is only logged; the pair keeps its recorded outcome and the
                // run finishes.
                ended.RestoreBackup(downResult => {
                    IsJobRunning = false;
                    switch (downResult.Kind) {
                        case SyncJobResult.ResultKind.Done: Log?.Invoke(Localizer.Localized("Sync_backup_was_restored")); break;
                        case SyncJobResult.ResultKind.Failed: Log?.Invoke(string.Format(Localizer.Localized("Sync_restoring_backup_failed"), downResult.Message)); break;
                        case SyncJobResult.ResultKind.Cancelled: Log?.Invoke(Localizer.Localized("Sync_cancelled")); break;
                    }
                    FinishRun();
                });
            });
        }

        /// <summary>
        /// Lets the system sleep, logs each pair's outcome for multi-pair runs, resets every run
        /// field, then calls Ended last.
        /// </summary>
        private void FinishRun() {
            EndActivity();
            if (runPairs.Count > 1)
                for (var i = 0; i < runPairs.Count && i < runOutcomes.Count; i++)
                    Log?.Invoke(string.Format(Localizer.Localized("Sync_header_outcome"), runPairs[i].Pair.Header, runOutcomes[i].Title()));
            // Taken before the reset so Ended gets this run's outcomes even if its handler starts
            // another run.
            var outcomes = runOutcomes;
            runPairs = new();
            runOutcomes = new();
            isRunActive = false;
            isPreparingPair = false;
            job = null;
            jobTargetEngine = null;
            IsJobRunning = false;
            isCancelling = false;
            Ended?.Invoke(outcomes);
        }

        // What stopping now would leave behind
        public string StopConsequence {
            // A single pair reports either that the new database would be left empty or the job's
            // consequence; several pairs also say how many are already done, joined into one line.
            get {
                if (runIndex >= runPairs.Count) return JobConsequence(null);
                var current = runPairs[runIndex];
                var pair = current.Pair;
                // True while a new database is being created or connected and no job exists yet.
                var waitingOnTarget = job == null && isPreparingPair && pair.Target.IsNew;
                var leftEmpty = string.Format(Localizer.Localized("Sync_new_database_left_empty"), pair.Target.Database);
                if (runPairs.Count <= 1) return waitingOnTarget ? leftEmpty : JobConsequence(null);
                var lines = new List<string>();
                // Counts Done outcomes; two done out of four gives the plural line with 2.
                var done = runOutcomes.Count(outcome => outcome == SyncPairOutcome.Done);
                if (done == 1) lines.Add(Localizer.Localized("Sync_one_database_already_synced"));
                else if (done > 1) lines.Add(string.Format(Localizer.Localized("Sync_databases_already_synced"), done));
                if (job != null) lines.Add(JobConsequence(pair.Target.Database));
                else if (waitingOnTarget) lines.Add(leftEmpty);
                return string.Join(" ", lines.Where(line => line.Length > 0));
            }
        }

        /// <summary>
        /// No engine means a dump to file with no file yet; engines that are not IsMySQLFamily get
        /// the rolled-back message; otherwise TargetMayBePartlyReplaced chooses between partly
        /// replaced and not changed. A database name picks the wording that names it.
        /// </summary>
        private string JobConsequence(string? database) {
            if (job is not { } running) return "";
            if (jobTargetEngine is not { } engine) return Localizer.Localized("Sync_no_file_until_dump_complete");
            if (database == null) {
                if (!engine.IsMySQLFamily()) return Localizer.Localized("Sync_pg_restore_rolled_back_unless_committed");
                if (running.TargetMayBePartlyReplaced) return Localizer.Localized("Sync_target_may_be_left_partly_replaced");
                return Localizer.Localized("Sync_target_not_changed_yet");
            }
            if (!engine.IsMySQLFamily()) return string.Format(Localizer.Localized("Sync_restore_into_rolled_back_unless_committed"), database);
            if (running.TargetMayBePartlyReplaced) return string.Format(Localizer.Localized("Sync_db_may_be_left_partly_replaced"), database);
            return string.Format(Localizer.Localized("Sync_db_not_changed_yet"), database);
        }

        /// <summary>
        /// Discards lines for calls that require a line sink.
        /// </summary>
        internal static void IgnoreLine(string line) {
        }
    }

}
