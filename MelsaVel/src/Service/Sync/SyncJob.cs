/*
 * Runs one synchronization on the main thread as a chain of callbacks. Run or RestoreBackup fixes
 * a step list, and Start makes a private work folder, reads credentials on a worker task and opens
 * any host sessions. RunStep then dispatches each step, and EndStep either moves to the next index
 * or ends the run through Finish. A step runs a local tool (directly or through an SSH tunnel), a
 * tool on a remote host, a file copy or database statements, and reports a failure message or
 * null. Fields such as runner, hostCommand, copyStop, hostCleanUps, isStoppingRestore and
 * isApplyingGrants record what is in flight, and NotifyCancelWaiters holds Cancel's callbacks
 * until all of them are clear. For a PostgreSQL restore, a timer polls the target for blocking
 * sessions, and after a cancel or failure SettleRestore works out whether the restore committed
 * before the run goes on or ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Threading;
using MelsaVel.Source.Models;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Service.Sync;

/// <summary>
/// Runs a plan: back up the target, dump the source, and put the dump into the target.
/// </summary>
sealed class SyncJob
{
    /// <summary>
    /// Period of the lock-watch timer that StartLockWatch creates. CheckLocks skips a tick while
    /// the previous query is still outstanding.
    /// </summary>
    private const double LockWatchInterval = 1; // seconds

    /// <summary>
    /// How long a session must keep showing up in the restore's wait lines before NoteWaits logs
    /// it. For example, a session first seen at t=0 s is logged on the first tick at or after t=10
    /// s.
    /// </summary>
    private const double LockWaitBeforeLog = 10; // seconds

    /// <summary>
    /// Seconds into SettleRestore after which CheckRestoreGone stops asking the restore's sessions
    /// to cancel and asks the target to end them instead.
    /// </summary>
    private const double TerminateAfter = 5; // seconds

    /// <summary>
    /// Seconds after which CheckRestoreGone stops waiting and reports the sessions still present,
    /// with the commit state unknown.
    /// </summary>
    private const double SettleTimeout = 30; // seconds

    // The folder in the home folder where every backup of a target is kept.
    private const string BackupFolderName = "Sync Backups";

    /// <summary>
    /// Distinct per job, for example "MelsaVel Sync 3f9c0a12". It goes into every tool invocation
    /// and is what SyncInspector is given to find this run's sessions on the target.
    /// </summary>
    public string ApplicationName { get; }

    /// <summary>
    /// Receives every narrated line: step titles, tool output, summaries and warnings. Nothing is
    /// written anywhere while it is null.
    /// </summary>
    public Action<string> Log { get; set; }
    /// <summary>
    /// Receives the byte-count text of host downloads and uploads; no other step reports progress
    /// here.
    /// </summary>
    public Action<string> Progress { get; set; }
    /// <summary>
    /// Called with each step as RunStep starts it, just after the step's title has been logged.
    /// </summary>
    public Action<SyncStep> StepStarted { get; set; }
    /// <summary>
    /// Called with each folder the job makes: the private work folder and, when needed, the ASCII
    /// folder. RemovedWorkFolder reports the same paths once they are deleted.
    /// </summary>
    public Action<string> MadeWorkFolder { get; set; }
    public Action<string> RemovedWorkFolder { get; set; }

    /// <summary>
    /// StartedBackup fires when BackUpTarget reserves its backup file, before the tool runs. At
    /// most one of EndedBackup (abandoned) or WroteBackup (complete) follows for that file, through
    /// EndPendingBackup.
    /// </summary>
    public Action<string> StartedBackup { get; set; }
    public Action<string> EndedBackup { get; set; }
    public Action<string> WroteBackup { get; set; }

    // The target's backup, once a restore has started on the target.
    public string BackupFile { get; private set; }

    // Whether a restore that cannot be rolled back has started on the target.
    public bool TargetMayBePartlyReplaced { get; private set; }

    // The backup this run wrote completely.
    public string WrittenBackup { get; private set; }

    /// <summary>
    /// Supplies the blockers and the planned steps. RestoreBackup rebuilds its steps from the plan,
    /// not from the working list.
    /// </summary>
    readonly SyncPlan plan;
    /// <summary>
    /// Provides the partitioned table and index names for the restore-list edit, and the statements
    /// ReapplyGrants runs.
    /// </summary>
    readonly SyncFacts facts;
    /// <summary>
    /// Fallback models used by Model when the matching SyncDatabase is null or has no Connection.
    /// </summary>
    readonly Connection source;
    readonly Connection target;
    /// <summary>
    /// Open database handles. targetConnection is also used for the lock watch, for stopping a
    /// restore and for reapplying grants; when it is null, those are skipped.
    /// </summary>
    readonly SyncDatabase sourceConnection;
    readonly SyncDatabase targetConnection;

    /// <summary>
    /// First restore input of a planned run, and the file Decompress reads.
    /// </summary>
    readonly string sourceFile;
    /// <summary>
    /// When set, SaveFile puts the dump here, so Dump marks its output as pendingSave.
    /// </summary>
    readonly string targetFile;

    /// <summary>
    /// Set exactly while a run is in progress. Run and RestoreBackup return silently while it is
    /// set, and Finish clears it before calling it, so a result is delivered once.
    /// </summary>
    Action<SyncJobResult> completion;
    /// <summary>
    /// Set by Cancel and checked at each asynchronous boundary. EndStep and EndStoppedRestore clear
    /// it again when the restore turns out to have committed.
    /// </summary>
    bool isCancelled;
    /// <summary>
    /// Self-reference held from Start to Finish, so the job is not collected while only pending
    /// callbacks refer to it.
    /// </summary>
    SyncJob keepAlive;
    /// <summary>
    /// Working copy of the steps. FallBackFromHost may replace an entry here, and the plan itself
    /// stays unchanged.
    /// </summary>
    List<SyncStep> steps = new List<SyncStep>();
    /// <summary>
    /// Index of the step now running. Cancel and EndStep read it to find the current step.
    /// </summary>
    int stepIndex;
    DateTime stepStart = DateTime.Now;
    DateTime runStart = DateTime.Now;

    /// <summary>
    /// Passed on to each SyncTunnel this job opens.
    /// </summary>
    readonly bool isUnattended;

    /// <summary>
    /// Filled once per run by Start's background read. Credentials builds from the model for a side
    /// that was not read.
    /// </summary>
    Dictionary<SyncSide, SyncCredentials> credentials = new Dictionary<SyncSide, SyncCredentials>();

    /// <summary>
    /// Per-side sessions given by the caller. A tool with a Host runs through the session of its
    /// step's side.
    /// </summary>
    readonly Dictionary<SyncSide, SyncHostSession> hostSessions;
    /// <summary>
    /// Remote folder prepared for each side. PrepareHost records it and CleanUpHost removes it;
    /// Finish cleans up any left.
    /// </summary>
    readonly Dictionary<SyncSide, string> hostFolders = new Dictionary<SyncSide, string>();
    /// <summary>
    /// Secret files of the tool now running. They are removed when it exits, and again by
    /// RemoveRunFiles if the run ends while it still runs.
    /// </summary>
    List<SyncSecretFile> secretFiles = new List<SyncSecretFile>();
    /// <summary>
    /// Callbacks passed to Cancel. They run only once nothing of the run is in flight.
    /// </summary>
    List<Action> cancelWaiters = new List<Action>();

    /// <summary>
    /// Private folder of the current run; null once RemoveWorkFolder has taken it.
    /// </summary>
    string workFolder;
    /// <summary>
    /// Work folder whose deletion failed. RemoveWorkFolder tries it again on its next call when no
    /// newer work folder is set.
    /// </summary>
    string leftoverWorkFolder;

    // A folder with an ASCII path, for when the work folder's path is not ASCII.
    string asciiFolder;

    /// <summary>
    /// Whatever is in flight, which Cancel stops: a local process, an SSH tunnel, a host command,
    /// or a host session being signed into.
    /// </summary>
    SyncToolRunner runner;
    SyncTunnel tunnel;
    SyncHostCommand hostCommand;
    SyncHostSession openingHostSession;

    // The dump finished on the host; this is what the Download step fetches, set between the two.
    (SyncSide side, string source, string target, bool isBackup, bool compresses)? pendingDownload;
    /// <summary>
    /// Number of host clean-ups not yet finished. While it is above zero, cancel waiters are held
    /// back.
    /// </summary>
    int hostCleanUps;

    /// <summary>
    /// The source dump, and after SaveFile the saved copy. CheckDump and EmitSummary read it.
    /// </summary>
    string dumpFile;
    /// <summary>
    /// File the restore reads. It starts as the source file or backup, and later becomes the dump,
    /// the decompressed output or a copy in the work folder.
    /// </summary>
    string restoreInput;
    /// <summary>
    /// Edited list written by MakeRestoreList; the PostgreSQL restore and the Upload step use it
    /// when set.
    /// </summary>
    string restoreListFile;

    /// <summary>
    /// Backup being written. RemoveRunFiles deletes it if the run ends before EndPendingBackup
    /// marks it complete.
    /// </summary>
    string pendingBackup;
    /// <summary>
    /// Dump waiting for SaveFile. RemoveRunFiles deletes it unless SaveFile has already moved it
    /// and cleared this field.
    /// </summary>
    string pendingSave;
    /// <summary>
    /// Stop signal of the file copy now running on a worker task. Cancel sets it, and the copy's
    /// callback clears it.
    /// </summary>
    SyncCopyStop copyStop;

    /// <summary>
    /// True while a StopRestore query is outstanding, which holds back cancel waiters.
    /// </summary>
    bool isStoppingRestore;

    /// <summary>
    /// Set once a PostgreSQL restore is known to have committed. After that, Cancel no longer stops
    /// the run and the remaining steps run to their end.
    /// </summary>
    bool restoreCommitted;
    /// <summary>
    /// Makes the "can't be stopped" line appear once per run, however often Cancel is called.
    /// </summary>
    bool hasLoggedUnstoppable;

    /// <summary>
    /// True while the grant statements run, which holds back cancel waiters.
    /// </summary>
    bool isApplyingGrants;

    /// <summary>
    /// Last transaction id seen on a restore session. Empty means none has been seen, and then
    /// DecideCommitted cannot ask the target.
    /// </summary>
    string restoreXID = "";
    /// <summary>
    /// Set when StopRestore found restore sessions but no transaction id had ever been seen.
    /// </summary>
    bool restoreHadWrittenNothing;
    /// <summary>
    /// Records that a cancel request was already sent, so CheckRestoreGone does not send another
    /// before switching to ending the sessions.
    /// </summary>
    bool hasAskedToCancelRestore;
    DateTime settleStart = DateTime.Now;
    /// <summary>
    /// Pending callback of SettleRestore. Null means no settle is running, which makes
    /// CheckRestoreGone and late query answers return early.
    /// </summary>
    Action<bool?, List<SyncInspector.RestoreBackend>> settleCompletion;

    /// <summary>
    /// Timer of the lock watch. CheckLocks compares its answer against this field to drop results
    /// from a timer that has since been stopped.
    /// </summary>
    System.Windows.Threading.DispatcherTimer lockWatch;
    bool isCheckingLocks;
    /// <summary>
    /// First time each session key was seen waiting, pruned to the keys still waiting.
    /// loggedBlockers is not pruned, so a key is logged at most once per watch.
    /// </summary>
    Dictionary<string, DateTime> blockingSince = new Dictionary<string, DateTime>();
    HashSet<string> loggedBlockers = new HashSet<string>();
    bool hasLoggedCancelHint;

    /// <summary>
    /// Start time of this process, read once. RemoveAbandonedSaves deletes only temporary saves
    /// last written before it.
    /// </summary>
    static readonly DateTime LaunchDate = ReadLaunchDate();

    /// <summary>
    /// Only stores its arguments and names the job; nothing is opened or read until Run or
    /// RestoreBackup.
    /// </summary>
    public SyncJob(
        SyncPlan plan,
        SyncFacts facts,
        Connection source,
        SyncDatabase sourceConnection,
        Connection target,
        SyncDatabase targetConnection,
        Dictionary<SyncSide, SyncHostSession> hostSessions = null,
        string sourceFile = null,
        string targetFile = null,
        bool isUnattended = false)
    {
        this.plan = plan;
        this.facts = facts;
        this.source = source;
        this.target = target;
        this.sourceConnection = sourceConnection;
        this.targetConnection = targetConnection;
        // The source path goes through SyncFiles.ResolvingLinks once, here. The target path is
        // kept as given.
        this.sourceFile = sourceFile == null ? null : SyncFiles.ResolvingLinks(sourceFile);
        this.targetFile = targetFile;
        this.hostSessions = hostSessions ?? new Dictionary<SyncSide, SyncHostSession>();
        this.isUnattended = isUnattended;
        // Eight hex digits of a new GUID, for example "3f9c0a12", make each job's name distinct.
        ApplicationName = "MelsaVel Sync " + Guid.NewGuid().ToString("N").Substring(0, 8);
    }

    /// <summary>
    /// Starts the planned run. completion receives a single SyncJobResult.
    /// </summary>
    public void Run(Action<SyncJobResult> completion)
    {
        // A second call while a run is in progress is ignored, and its completion is never called.
        if (this.completion != null)
        {
            return;
        }

        // When the plan has blockers, only the first one's message is reported, and nothing is
        // made or opened.
        if (plan.Blockers.Count > 0)
        {
            SyncIssue blocker = plan.Blockers[0];
            // Posted with SyncMain.Async, so completion runs after Run has returned.
            SyncMain.Async(() => completion(SyncJobResult.Failed(blocker.Message)));
            return;
        }

        // Copied so that FallBackFromHost can replace a step without changing the plan.
        steps = plan.Steps.ToList();
        // Cleared so that a later RestoreBackup sees only a backup written during this run.
        BackupFile = null;
        WrittenBackup = null;
        TargetMayBePartlyReplaced = false;

        Start(sourceFile, completion);
    }

    /// <summary>
    /// Ends the run from outside: the current step's process or transfer is stopped, a
    /// started PostgreSQL restore is asked to stop, and the run's files are removed.
    /// <paramref name="completion"/>, when given, runs once nothing of the run is still
    /// in flight.
    /// </summary>
    public void Cancel(Action completion = null)
    {
        if (completion != null)
        {
            cancelWaiters.Add(completion);
        }

        // With no run in progress there is nothing to stop; the waiters still run, once nothing is
        // in flight.
        if (this.completion == null)
        {
            NotifyCancelWaiters();
            return;
        }

        if (restoreCommitted)
        {
            // The restore is over; what is left runs to its end.
            if (!hasLoggedUnstoppable)
            {
                hasLoggedUnstoppable = true;
                Emit(Localizer.Localized("Sync_restore_finished_grants_unstoppable"));
            }

            NotifyCancelWaiters();
            return;
        }

        // A repeated Cancel only adds its waiter.
        if (isCancelled)
        {
            NotifyCancelWaiters();
            return;
        }

        isCancelled = true;
        Emit(Localizer.Localized("Sync_cancelling"));

        // Before RunStep sets it for a new run, stepIndex may still hold an index from an earlier
        // step list, so it is bounds-checked.
        SyncStep step = stepIndex < steps.Count ? steps[stepIndex] : null;
        // Only a PostgreSQL restore is also asked to stop on the server. Any other step is stopped
        // only through its process, command, copy or sign-in.
        bool isRestore = step?.Kind == SyncStepKind.Restore && step?.Tool?.Engine == SyncEngine.PostgreSQL;

        // One branch applies, chosen by what is in flight: a local tool, a host command, a file
        // copy, or else a tunnel being opened or a host sign-in.
        if (runner != null)
        {
            runner.Cancel();
            // hasStartedTool keeps the target from being asked to stop a restore that never began.
            // terminate: false asks for a cancel rather than an end of the session.
            if (hasStartedTool && isRestore)
            {
                StopRestore(terminate: false);
            }
        }
        else if (hostCommand != null)
        {
            hostCommand.Cancel();
            if (hasStartedTool && isRestore)
            {
                StopRestore(terminate: false);
            }
        }
        else if (copyStop != null)
        {
            copyStop.Set();
        }
        else
        {
            tunnel?.Close();
            openingHostSession?.CancelSignIn();
        }

        // The files are removed at once. The step's own callback still arrives later and ends the
        // run as Cancelled through EndStep.
        RemoveRunFiles();
        NotifyCancelWaiters();
    }

    /// <summary>
    /// Puts the target's backup back into the target, as a run of its own. Fails when
    /// there is no backup.
    /// </summary>
    public void RestoreBackup(Action<SyncJobResult> completion)
    {
        // Like Run, this is ignored while a run is in progress.
        if (this.completion != null)
        {
            return;
        }

        // The plan's restore step supplies the tool and, for a host tool, the fallback. Any
        // fallback switch made during an earlier run is not carried over.
        SyncStep restore = plan.Steps.FirstOrDefault(step => step.Kind == SyncStepKind.Restore);
        // BackupFile is set only by RestoreDidStart, so this fails until a restore has started
        // after a complete backup.
        string backup = BackupFile;
        SyncToolSpec tool = restore?.Tool;

        if (backup == null || tool == null)
        {
            SyncMain.Async(() => completion(SyncJobResult.Failed(Localizer.Localized("Sync_no_backup_of_target"))));
            return;
        }

        string narration = string.Format(Localizer.Localized("Sync_restore_backup_into"), Path.GetFileName(backup), tool.Database);

        // With a host tool and a target session, the backup is uploaded and restored on the host,
        // keeping the fallback for a host without room. Otherwise it is restored here, with the
        // fallback tool standing in for a host tool.
        if (tool.Host != null && hostSessions.TryGetValue(SyncSide.Target, out SyncHostSession session))
        {
            SyncStep upload = new SyncStep(SyncStepKind.Upload, SyncSide.Target, string.Format(Localizer.Localized("Sync_step_transfer_to"), session.HostName), tool);
            string hostNarration = string.Format(Localizer.Localized("Sync_restore_backup_into_on_host"), Path.GetFileName(backup), tool.Database, session.HostName);
            SyncStep inner = new SyncStep(SyncStepKind.Restore, SyncSide.Target, hostNarration, tool, restore.FallbackTool, narration);
            steps = new List<SyncStep> { upload, inner };
        }
        else
        {
            SyncStep inner = new SyncStep(SyncStepKind.Restore, SyncSide.Target, narration, tool.Host == null ? tool : restore.FallbackTool);
            steps = new List<SyncStep> { inner };
        }

        // The backup becomes the restore input.
        Start(backup, completion);
    }

    /// <summary>
    /// Shared by Run and RestoreBackup. It resets the per-run state, then continues asynchronously,
    /// and every way out goes through Finish or RunStep(0).
    /// </summary>
    void Start(string restoreInput, Action<SyncJobResult> completion)
    {
        this.completion = completion;
        keepAlive = this;
        isCancelled = false;
        restoreCommitted = false;
        hasLoggedUnstoppable = false;
        restoreXID = "";
        restoreHadWrittenNothing = false;
        hasAskedToCancelRestore = false;
        runStart = DateTime.Now;
        dumpFile = null;
        this.restoreInput = restoreInput;
        restoreListFile = null;
        pendingDownload = null;

        // Checked before any folder exists, so this failure leaves nothing to remove.
        string badName = UnpassableNameFailure();
        if (badName != null)
        {
            Finish(SyncJobResult.Failed(badName));
            return;
        }

        // MakeWorkFolder returns null on failure and has already logged the reason.
        string folder = MakeWorkFolder();
        if (folder == null)
        {
            Finish(SyncJobResult.Failed(string.Format(Localizer.Localized("Sync_couldnt_make_private_folder"), Path.GetTempPath())));
            return;
        }

        workFolder = folder;
        MadeWorkFolder?.Invoke(folder);

        // The credentials of the sides a tool step uses are read off the main thread.
        SyncStepKind[] toolKinds = new SyncStepKind[] { SyncStepKind.BackUpTarget, SyncStepKind.Dump, SyncStepKind.Upload, SyncStepKind.Restore };
        // Only the sides used by BackUpTarget, Dump, Upload or Restore steps need credentials; for
        // example, a Dump on Source and a Restore on Target reads both.
        HashSet<SyncSide> sidesNeeded = new HashSet<SyncSide>(
            steps.Where(step => toolKinds.Contains(step.Kind)).Select(step => step.Side));

        // The models are picked on the main thread; only SyncCredentials runs on the worker.
        List<(SyncSide side, Connection model)> models = sidesNeeded
            .Select(side => (side, model: Model(side)))
            .Where(pair => pair.model != null)
            .ToList();

        Task.Run(() =>
        {
            Dictionary<SyncSide, SyncCredentials> read = new Dictionary<SyncSide, SyncCredentials>();
            foreach ((SyncSide side, Connection model) in models)
            {
                read[side] = SyncConnectionInfo.SyncCredentials(model);
            }

            SyncMain.Async(() =>
            {
                // Replaced as a whole on the main thread, so no step sees a dictionary that is
                // only partly filled.
                credentials = read;

                // Comes after the credentials are read, because TLS key paths that are not ASCII
                // also call for the ASCII folder.
                if (!MakeASCIIFolder(folder))
                {
                    Finish(SyncJobResult.Failed(
                        string.Format(Localizer.Localized("Sync_couldnt_make_private_folder"), SyncFiles.ASCIIFolderParent)));
                    return;
                }

                // ForgetSignInFailure is called on every used session before any of them opens.
                List<SyncHostSession> used = UsedHostSessions();
                used.ForEach(session => session.ForgetSignInFailure());
                OpenHostSessions(used, failure =>
                {
                    if (isCancelled)
                    {
                        // The window stopped the run while a host was still being connected to.
                        Finish(SyncJobResult.Cancelled);
                        return;
                    }

                    if (failure != null)
                    {
                        Finish(SyncJobResult.Failed(failure));
                        return;
                    }

                    RunStep(0);
                });
            });
        });
    }

    /// <summary>
    /// Returns the first BackUpTarget or Dump step whose tool has a name SyncCommandBuilder reports
    /// as unpassable, as a message naming that tool, or null.
    /// </summary>
    string UnpassableNameFailure()
    {
        foreach (SyncStep step in steps.Where(step => step.Kind == SyncStepKind.BackUpTarget || step.Kind == SyncStepKind.Dump))
        {
            SyncToolSpec tool = step.Tool;
            if (tool == null)
            {
                continue;
            }

            string name = SyncCommandBuilder.UnpassableName(tool);
            if (name != null)
            {
                return string.Format(Localizer.Localized("Sync_name_cannot_pass"), name, ToolName(step.Kind, tool.Engine));
            }
        }

        return null;
    }

    /// <summary>
    /// Makes a folder with an ASCII path for the tools when the work folder's path is not
    /// ASCII and the run needs one.
    /// </summary>
    /// <returns><c>false</c> only when such a folder is needed and could not be made.</returns>
    bool MakeASCIIFolder(string folder)
    {
        // Read as ASCII work folder OR (no tool step AND every TLS key path ASCII). For example, a
        // work folder under a non-ASCII user name with a Dump step needs a folder, and so does any
        // non-ASCII key path.
        if (SyncCommandBuilder.IsAscii(folder)
            || (!steps.Any(step => step.Kind == SyncStepKind.Dump
                                || step.Kind == SyncStepKind.Upload
                                || step.Kind == SyncStepKind.BackUpTarget
                                || step.Kind == SyncStepKind.Restore
                                || step.FallbackTool?.Host != null))
            && !credentials.Values.Any(read => read.TlsKeyPaths.Any(path => !SyncCommandBuilder.IsAscii(path))))
        {
            return true;
        }

        // Reported through MadeWorkFolder, so the caller can track it like the work folder.
        string made = SyncFiles.MakeASCIIFolder("melsavel-sync-");
        if (made == null)
        {
            return false;
        }

        asciiFolder = made;
        MadeWorkFolder?.Invoke(made);
        return true;
    }

    /// <summary>
    /// The sessions the plan reaches a tool through, once each, in the order the steps name them.
    /// </summary>
    List<SyncHostSession> UsedHostSessions()
    {
        // A session shared by both sides is listed once. For example, a dump on the source's host
        // and a restore on the target's host through one session give a one-item list.
        List<SyncHostSession> used = new List<SyncHostSession>();
        foreach (SyncStep step in steps.Where(step => step.Tool?.Host != null))
        {
            if (hostSessions.TryGetValue(step.Side, out SyncHostSession session)
                && !used.Any(item => item == session))
            {
                used.Add(session);
            }
        }

        return used;
    }

    /// <summary>
    /// Connects to each session in turn; the first failure ends it.
    /// </summary>
    void OpenHostSessions(List<SyncHostSession> sessions, Action<string> completion)
    {
        // Recursing on the rest of the list opens the sessions one at a time, in order.
        if (sessions.Count == 0)
        {
            completion(null);
            return;
        }

        SyncHostSession session = sessions[0];
        // Recorded so that Cancel can stop the sign-in. It is cleared only if no other open has
        // replaced it in the meantime.
        openingHostSession = session;
        session.Open(line => Emit(line), error =>
        {
            if (openingHostSession == session)
            {
                openingHostSession = null;
            }

            if (error != null)
            {
                // After a failure, the sessions later in the list are not opened.
                completion(string.Format(Localizer.Localized("Sync_couldnt_sign_in_to"), session.LoginName, error.Message));
            }
            else
            {
                OpenHostSessions(sessions.Skip(1).ToList(), completion);
            }
        });
    }

    /// <summary>
    /// Dispatches one step. Each handler ends by calling EndStep with a failure message or null,
    /// and EndStep calls RunStep with the next index.
    /// </summary>
    void RunStep(int index)
    {
        // A cancel that lands between steps ends the run here.
        if (isCancelled)
        {
            Finish(SyncJobResult.Cancelled);
            return;
        }

        // Going past the last step means the run succeeded.
        if (index >= steps.Count)
        {
            EmitSummary();
            Finish(SyncJobResult.Done);
            return;
        }

        stepIndex = index;
        stepStart = DateTime.Now;
        // Reset for each step. RunInvocation and RunHostTool set it once the tool starts, and
        // EndStep uses it to tell a restore that reached the target from one that failed before.
        hasStartedTool = false;
        SyncStep step = steps[index];
        Emit(step.Title);
        StepStarted?.Invoke(step);

        switch (step.Kind)
        {
        case SyncStepKind.BackUpTarget:
            BackUpTarget(step, failure => EndStep(step, failure));
            break;
        case SyncStepKind.Dump:
            Dump(step, failure => EndStep(step, failure));
            break;
        case SyncStepKind.CheckDump:
            // CheckDump is synchronous and returns its failure directly.
            EndStep(step, CheckDump());
            break;
        case SyncStepKind.MakeRestoreList:
            MakeRestoreList(step, failure => EndStep(step, failure));
            break;
        case SyncStepKind.Restore:
            Restore(step, failure => EndStep(step, failure));
            break;
        case SyncStepKind.ReapplyGrants:
            ReapplyGrants(failure => EndStep(step, failure));
            break;
        case SyncStepKind.Download:
            Download(step, failure => EndStep(step, failure));
            break;
        case SyncStepKind.Upload:
            Upload(step, failure => EndStep(step, failure));
            break;
        case SyncStepKind.Decompress:
            Decompress(step, failure => EndStep(step, failure));
            break;
        case SyncStepKind.SaveFile:
            SaveFile(failure => EndStep(step, failure));
            break;
        }
    }

    /// <summary>
    /// Whether the current step's tool process or host tool has started.
    /// </summary>
    bool hasStartedTool;

    /// <summary>
    /// After each step, decides whether to go on, end as cancelled, or fail. A started PostgreSQL
    /// restore that failed or was cancelled first goes through EndStoppedRestore, since it may
    /// still have committed.
    /// </summary>
    void EndStep(SyncStep step, string failure)
    {
        string took = SpokenDuration(DateTime.Now - stepStart);
        bool isStartedRestore = step.Kind == SyncStepKind.Restore && hasStartedTool;
        // A started MySQL-family restore leads to a warning that the target may be partly replaced
        // when it fails or is cancelled.
        bool mayBePartlyReplaced = isStartedRestore && step.Tool != null && SyncEngineExtensions.IsMySQLFamily(step.Tool.Engine);
        bool isPostgreSQLRestore = isStartedRestore && step.Tool?.Engine == SyncEngine.PostgreSQL;

        // A restore that exited cleanly wins over a late cancel: the cancel is dropped and the run
        // goes on.
        if (step.Kind == SyncStepKind.Restore && hasStartedTool && failure == null)
        {
            // Only a PostgreSQL restore counts as committed here; for the MySQL family
            // restoreCommitted stays false.
            restoreCommitted = step.Tool?.Engine == SyncEngine.PostgreSQL;

            if (isCancelled)
            {
                isCancelled = false;
                Emit(Localizer.Localized("Sync_restore_finished_before_cancel"));
            }
        }

        if (isCancelled)
        {
            // A cancel during ReapplyGrants still logs the grant step's failure, or the
            // confirmation when there was none.
            if (step.Kind == SyncStepKind.ReapplyGrants)
            {
                Emit(failure ?? Localizer.Localized("Sync_owners_grants_put_back"));
            }

            if (mayBePartlyReplaced)
            {
                Emit(Localizer.Localized("Sync_target_may_be_partly_replaced"));
            }

            if (isPostgreSQLRestore)
            {
                EndStoppedRestore(null);
            }
            else
            {
                Finish(SyncJobResult.Cancelled);
            }

            return;
        }

        if (failure != null)
        {
            Emit(string.Format(Localizer.Localized("Sync_failed_after"), took));
            if (mayBePartlyReplaced)
            {
                Emit(Localizer.Localized("Sync_target_may_be_partly_replaced"));
            }

            if (isPostgreSQLRestore)
            {
                EndStoppedRestore(failure);
            }
            else
            {
                Finish(SyncJobResult.Failed(failure));
            }

            return;
        }

        Emit(string.Format(Localizer.Localized("Sync_done_in"), took));
        RunStep(stepIndex + 1);
    }

    /// <summary>
    /// Ends a restore that has been asked to stop, once it is known whether it committed.
    /// <paramref name="failure"/> is the message a tool failure already reported — the run
    /// ends on it rather than as <see cref="SyncJobResult.Cancelled"/>.
    /// </summary>
    void EndStoppedRestore(string failure)
    {
        // Called after a started PostgreSQL restore failed or was cancelled. SettleRestore reports
        // true, false or null for committed, and the sessions still present.
        SettleRestore((committed, left) =>
        {
            // When sessions remain after SettleRestore gave up, they are listed with their wait
            // lines and the run ends without a commit decision.
            if (left.Count > 0)
            {
                string sessions = string.Join(", ", left.Select(backend => backend.Pid));
                Emit(string.Format(Localizer.Localized("Sync_restore_session_still_on_target"), sessions));

                foreach (string wait in left.SelectMany(backend => backend.Waits))
                {
                    Emit(wait);
                }
            }
            else if (committed == true)
            {
                // A commit means the data is in. The cancel or tool failure is dropped, and the
                // run moves on to the next step, such as the grants.
                restoreCommitted = true;
                isCancelled = false;
                Emit(Localizer.Localized("Sync_restore_had_committed"));
                RunStep(stepIndex + 1);
                return;
            }
            else if (committed == false)
            {
                Emit(Localizer.Localized("Sync_restore_rolled_back"));
            }
            else
            {
                Emit(Localizer.Localized("Sync_restore_rolled_back_unless_committed"));
            }

            // A tool failure is reported as Failed; a plain cancel is reported as Cancelled.
            Finish(failure != null ? SyncJobResult.Failed(failure) : SyncJobResult.Cancelled);
        });
    }

    /// <summary>
    /// Reports the run's end to whoever started it — at most once.
    /// </summary>
    void Finish(SyncJobResult result)
    {
        // Reports the run's end at most once, after the job has stopped everything it owns and
        // removed its files.
        Action<SyncJobResult> completion = this.completion;
        if (completion == null)
        {
            return;
        }

        // Cleared first, so any callback arriving during teardown finds no completion and returns
        // at once.
        this.completion = null;

        StopLockWatch();
        settleCompletion = null;
        tunnel?.Close();
        tunnel = null;
        runner = null;
        hostCommand?.Cancel();
        hostCommand = null;
        pendingDownload = null;

        // CleanUpHost removes entries from hostFolders, so the keys are copied first. With
        // signsInAgain false, a lost session is not signed into again just to clean up.
        foreach (SyncSide side in hostFolders.Keys.ToList())
        {
            CleanUpHost(side, false, () => { });
        }

        // Credentials are dropped so they do not outlive the run.
        credentials = new Dictionary<SyncSide, SyncCredentials>();

        RemoveRunFiles();

        // The self-reference is cleared before completion runs. The local copy and GC.KeepAlive
        // keep the job alive until completion has returned.
        SyncJob keep = keepAlive;
        keepAlive = null;

        completion(result);
        // The waiters come after completion, and only when nothing is still in flight.
        NotifyCancelWaiters();

        // Keeps the job alive until the caller has been told.
        GC.KeepAlive(keep);
    }

    /// <summary>
    /// Runs and clears the waiters — but not while a process, a host command, a copy or a
    /// statement of the run is still in flight.
    /// </summary>
    void NotifyCancelWaiters()
    {
        // Each asynchronous end (process exit, host command, copy, stop query, grants, host
        // clean-up) calls this again, so the waiters run after the last of them.
        if (cancelWaiters.Count == 0
            || runner != null
            || isStoppingRestore
            || isApplyingGrants
            || hostCommand != null
            || hostCleanUps > 0
            || copyStop != null)
        {
            return;
        }

        // The list is swapped before posting, so each waiter runs once and waiters added meanwhile
        // wait for the next call.
        List<Action> waiters = cancelWaiters;
        cancelWaiters = new List<Action>();
        SyncMain.Async(() => waiters.ForEach(waiter => waiter()));
    }

    /// <summary>
    /// Called by Cancel and by Finish. Each part clears its own field, so a second call finds
    /// little left to do.
    /// </summary>
    void RemoveRunFiles()
    {
        RemoveSecretFiles(secretFiles);
        secretFiles = new List<SyncSecretFile>();

        // An unfinished backup is deleted and reported through EndedBackup.
        string pending = pendingBackup;
        if (pending != null)
        {
            SyncFiles.TryDelete(pending);
            EndPendingBackup(pending);
        }

        string save = pendingSave;
        if (save != null)
        {
            pendingSave = null;
            // When the staged dump is also dumpFile, dumpFile is cleared so no later step or
            // summary uses the deleted file.
            if (dumpFile == save)
            {
                dumpFile = null;
            }
            SyncFiles.TryDelete(save);
        }

        RemoveWorkFolder();
    }

    /// <summary>
    /// Logs the dump's size and the whole run's time. Nothing is logged when there is no dump or
    /// its size cannot be read.
    /// </summary>
    void EmitSummary()
    {
        string took = SpokenDuration(DateTime.Now - runStart);
        string dump = dumpFile;
        if (dump != null && FileSize(dump) is long size)
        {
            Emit(string.Format(Localizer.Localized("Sync_moved_in"), SyncFormat.Bytes(size), took));
        }
    }

    /// <summary>
    /// Dumps the target into a new file in the backup folder under the home folder. With a host
    /// tool, the Download step that follows completes the backup.
    /// </summary>
    void BackUpTarget(SyncStep step, Action<string> completion)
    {
        SyncToolSpec tool = step.Tool;
        string folderForTool = workFolder;
        if (tool == null || folderForTool == null)
        {
            completion(Localizer.Localized("Sync_plan_has_no_tool"));
            return;
        }

        string backupFolder;
        try
        {
            backupFolder = Path.Combine(MelsaVel.Libraries.Constants.HomePath, BackupFolderName);
            Directory.CreateDirectory(backupFolder);
        }
        catch
        {
            completion(string.Format(Localizer.Localized("Sync_couldnt_make_folder"), BackupFolderName));
            return;
        }

        // BackupPath picks a free name; for example, connection "Shop" and database "orders" give
        // "Shop - orders - <stamp>.sql".
        string file = BackupPath(backupFolder, Model(step.Side)?.Name ?? "", tool.Database);
        try
        {
            // CreateNew takes the name before the tool runs. A failure here is ignored, and the
            // tool still writes the file.
            using (new FileStream(file, FileMode.CreateNew, FileAccess.Write))
            {
            }
        }
        catch
        {
        }

        // From here until EndPendingBackup, RemoveRunFiles deletes the file if the run ends.
        pendingBackup = file;
        StartedBackup?.Invoke(file);

        SyncHostTool hostTool = tool.Host;
        if (hostTool != null)
        {
            // Success on the host only means the dump is on the host. Download then fetches it,
            // checks it and marks the backup complete.
            HostDump(step, tool, hostTool, file, true, failure =>
            {
                if (failure != null || isCancelled)
                {
                    SyncFiles.TryDelete(file);
                    EndPendingBackup(file);
                }

                completion(failure);
            });
            return;
        }

        SyncCredentials stepCredentials = Credentials(step.Side);
        string applicationName = ApplicationName;
        string ascii = asciiFolder;
        // When the backup path is not ASCII, the tool writes backup.sql in the work folder, and
        // PlaceOutput carries it over afterwards.
        string written = SyncCommandBuilder.IsAscii(file) ? file : Path.Combine(folderForTool, "backup.sql");
        RunTool(
            step.Side,
            ToolName(step.Kind, tool.Engine),
            endpoint => SyncCommandBuilder.Dump(tool, endpoint, stepCredentials, written, folderForTool, applicationName, SyncToolPlace.PC, ascii),
            null,
            failure =>
            {
                // A zero exit is not enough: the file must end with the completion line
                // IsCompleteMySQLDump looks for.
                if (failure == null && !IsCompleteMySQLDump(written))
                {
                    failure = Localizer.Localized("Sync_backup_of_target_incomplete");
                }

                if (failure != null || isCancelled)
                {
                    SyncFiles.TryDelete(file);
                    EndPendingBackup(file);
                    completion(failure);
                    return;
                }

                PlaceOutput(written, file, placeFailure =>
                {
                    if (placeFailure != null || isCancelled)
                    {
                        SyncFiles.TryDelete(file);
                        EndPendingBackup(file);
                        // A cancel that arrives while the output is being placed is reported as
                        // cancelled, even when the placing itself succeeded.
                        completion(placeFailure ?? Localizer.Localized("Sync_cancelled"));
                        return;
                    }

                    EndPendingBackup(file, true);
                    Emit(string.Format(Localizer.Localized("Sync_backed_up_target_to"), file));
                    completion(null);
                });
            });
    }

    /// <summary>
    /// Moves or copies the tool's output to its destination on a worker task through
    /// SyncFiles.PlaceOutput. copyStop lets Cancel interrupt it, and there is no work when the tool
    /// already wrote the destination.
    /// </summary>
    void PlaceOutput(string written, string destination, Action<string> completion)
    {
        if (written == destination)
        {
            completion(null);
            return;
        }

        SyncCopyStop stop = new SyncCopyStop();
        copyStop = stop;
        Task.Run(() =>
        {
            string reason = SyncFiles.PlaceOutput(written, destination, stop);
            SyncMain.Async(() =>
            {
                copyStop = null;
                completion(reason == null ? null : string.Format(Localizer.Localized("Sync_couldnt_save"), destination, reason));
                NotifyCancelWaiters();
            });
        });
    }

    /// <summary>
    /// Acts only for the file that is still pending, so a second call for the same file does
    /// nothing.
    /// </summary>
    void EndPendingBackup(string file, bool isComplete = false)
    {
        if (pendingBackup != file)
        {
            return;
        }

        pendingBackup = null;
        if (isComplete)
        {
            WrittenBackup = file;
            WroteBackup?.Invoke(file);
            return;
        }

        // If the file is still there after the caller's delete attempt, SyncFiles.DeleteWhenFree
        // is asked to remove it.
        if (File.Exists(file))
        {
            SyncFiles.DeleteWhenFree(file);
        }

        EndedBackup?.Invoke(file);
    }

    /// <summary>
    /// Dumps the source into the work folder as source.dump for PostgreSQL or source.sql otherwise,
    /// and makes that file both dumpFile and restoreInput.
    /// </summary>
    void Dump(SyncStep step, Action<string> completion)
    {
        SyncToolSpec tool = step.Tool;
        string folder = workFolder;
        if (tool == null || folder == null)
        {
            completion(Localizer.Localized("Sync_plan_has_no_tool"));
            return;
        }

        string file = Path.Combine(folder, tool.Engine == SyncEngine.PostgreSQL ? "source.dump" : "source.sql");
        // With a target file, the dump is staged for SaveFile and is deleted by RemoveRunFiles if
        // the run ends before it is saved.
        if (targetFile != null)
        {
            pendingSave = file;
        }

        dumpFile = file;
        restoreInput = file;

        SyncHostTool hostTool = tool.Host;
        if (hostTool != null)
        {
            // The host path leaves the file to the Download step, so no size is logged here.
            HostDump(step, tool, hostTool, file, false, completion);
            return;
        }

        SyncCredentials stepCredentials = Credentials(step.Side);
        string applicationName = ApplicationName;
        string ascii = asciiFolder;
        RunTool(
            step.Side,
            ToolName(step.Kind, tool.Engine),
            endpoint => SyncCommandBuilder.Dump(tool, endpoint, stepCredentials, file, folder, applicationName, SyncToolPlace.PC, ascii),
            null,
            failure =>
            {
                if (failure == null && FileSize(file) is long size)
                {
                    Emit(string.Format(Localizer.Localized("Sync_dump_size"), SyncFormat.Bytes(size)));
                }

                completion(failure);
            });
    }

    /// <summary>
    /// Fails when there is no dump or when the dump's last line is not the completion line
    /// IsCompleteMySQLDump looks for.
    /// </summary>
    string CheckDump()
    {
        string file = dumpFile;
        if (file == null)
        {
            return Localizer.Localized("Sync_no_dump_to_check");
        }

        if (!IsCompleteMySQLDump(file))
        {
            return Localizer.Localized("Sync_dump_incomplete");
        }

        return null;
    }

    /// <summary>
    /// Has the restore tool list the archive into restore.list, edits the list with SyncRestoreList
    /// using the partitioned names in facts, and writes restore-edited.list for the restore.
    /// </summary>
    void MakeRestoreList(SyncStep step, Action<string> completion)
    {
        SyncToolSpec tool = step.Tool;
        string folder = workFolder;
        string input = restoreInput;
        if (tool == null || folder == null || input == null)
        {
            completion(Localizer.Localized("Sync_plan_has_no_tool"));
            return;
        }

        // A non-ASCII input outside the work folder is first copied in as "source". This method
        // then runs again on the copy, which passes this check.
        if (NeedsCopyForTool(input))
        {
            CopyIntoWorkFolder(input, failure =>
            {
                if (failure != null)
                {
                    completion(failure);
                    return;
                }

                MakeRestoreList(step, completion);
            });
            return;
        }

        string listFile = Path.Combine(folder, "restore.list");
        SyncToolInvocation invocation = SyncCommandBuilder.RestoreList(tool, input, listFile, folder);
        RunInvocation(invocation, ToolName(step.Kind, tool.Engine), null, failure =>
        {
            if (failure != null)
            {
                completion(failure);
                return;
            }

            byte[] bytes;
            try
            {
                bytes = File.ReadAllBytes(listFile);
            }
            catch
            {
                completion(Localizer.Localized("Sync_couldnt_read_restore_list"));
                return;
            }

            // A strict UTF-8 decoder throws on invalid bytes, and then code page 28591 is used
            // instead. The edited list is written back in whichever encoding decoded it, with no
            // BOM for UTF-8.
            Encoding encoding = new UTF8Encoding(false, true);
            string text;
            try
            {
                text = encoding.GetString(bytes);
            }
            catch (DecoderFallbackException)
            {
                encoding = Encoding.GetEncoding(28591);
                text = encoding.GetString(bytes);
            }

            // Line endings are made \n before SyncRestoreList edits the text.
            text = text.Replace("\r\n", "\n");
            string edited = SyncRestoreList.Edit(text, facts.PartitionedTables, facts.PartitionedIndexes);
            string editedFile = Path.Combine(folder, "restore-edited.list");
            try
            {
                File.WriteAllBytes(editedFile, encoding is UTF8Encoding ? new UTF8Encoding(false).GetBytes(edited) : encoding.GetBytes(edited));
            }
            catch (Exception exception)
            {
                completion(string.Format(Localizer.Localized("Sync_couldnt_write_restore_list"), exception.Message));
                return;
            }

            restoreListFile = editedFile;
            completion(null);
        });
    }

    /// <summary>
    /// Runs the restore on this computer, or on the host when the tool has one. Each branch that
    /// copies into the work folder calls Restore again with the copy as input.
    /// </summary>
    void Restore(SyncStep step, Action<string> completion)
    {
        SyncToolSpec tool = step.Tool;
        string folder = workFolder;
        string input = restoreInput;
        if (tool == null || folder == null || input == null)
        {
            completion(Localizer.Localized("Sync_plan_has_no_tool"));
            return;
        }

        if (tool.Host != null)
        {
            HostRestore(step, tool, completion);
            return;
        }

        // A MySQL-family dump starting with a MariaDB sandbox line is edited in place. Because of
        // that, a file outside the work folder is copied in first, and only the copy is changed.
        if (SyncEngineExtensions.IsMySQLFamily(tool.Engine) && StartsWithMariaDBSandboxLine(input))
        {
            if (!IsInWorkFolder(input))
            {
                CopyIntoWorkFolder(input, failure =>
                {
                    if (failure != null)
                    {
                        completion(failure);
                        return;
                    }

                    Restore(step, completion);
                });
                return;
            }

            if (!NeutralizeMariaDBSandboxLine(input))
            {
                completion(string.Format(Localizer.Localized("Sync_couldnt_read"), Path.GetFileName(input)));
                return;
            }
        }

        // Only for PostgreSQL is a non-ASCII input outside the work folder copied in first.
        if (tool.Engine == SyncEngine.PostgreSQL && NeedsCopyForTool(input))
        {
            CopyIntoWorkFolder(input, failure =>
            {
                if (failure != null)
                {
                    completion(failure);
                    return;
                }

                Restore(step, completion);
            });
            return;
        }

        // The edited restore list is passed only to a PostgreSQL restore.
        string listFile = tool.Engine == SyncEngine.PostgreSQL ? restoreListFile : null;
        SyncCredentials stepCredentials = Credentials(step.Side);
        string applicationName = ApplicationName;
        bool isPostgreSQL = tool.Engine == SyncEngine.PostgreSQL;
        string ascii = asciiFolder;
        RunTool(
            step.Side,
            ToolName(step.Kind, tool.Engine),
            endpoint => SyncCommandBuilder.Restore(tool, endpoint, stepCredentials, input, listFile, folder, applicationName, SyncToolPlace.PC, ascii),
            () => RestoreDidStart(isPostgreSQL),
            failure =>
            {
                // The lock watch that RestoreDidStart started ends with the process.
                StopLockWatch();
                completion(failure);
            });
    }

    /// <summary>
    /// Decompresses the source file into "source" in the work folder on a worker task and makes it
    /// the restore input. After Cancel sets copyStop, an exception is reported as cancelled, not as
    /// a decompress failure.
    /// </summary>
    void Decompress(SyncStep step, Action<string> completion)
    {
        string file = sourceFile;
        string folder = workFolder;
        if (file == null || folder == null)
        {
            completion(Localizer.Localized("Sync_no_file_to_decompress"));
            return;
        }

        string output = Path.Combine(folder, "source");
        SyncCopyStop stop = new SyncCopyStop();
        copyStop = stop;
        Task.Run(() =>
        {
            string failure = null;
            try
            {
                SyncFiles.Decompress(file, output, stop);
            }
            catch (Exception exception)
            {
                failure = stop.IsSet
                    ? Localizer.Localized("Sync_cancelled")
                    : string.Format(Localizer.Localized("Sync_couldnt_decompress"), Path.GetFileName(file), exception.Message);
            }

            SyncMain.Async(() =>
            {
                copyStop = null;
                if (failure == null)
                {
                    restoreInput = output;
                    if (FileSize(output) is long size)
                    {
                        Emit(string.Format(Localizer.Localized("Sync_decompressed_size"), SyncFormat.Bytes(size)));
                    }
                }

                completion(failure);
                NotifyCancelWaiters();
            });
        });
    }

    /// <summary>
    /// Puts the staged dump at the target path without overwriting anything. Across volumes it is
    /// first copied next to the target under a temporary name and flushed, then MoveExclusively
    /// moves it, taking a "keep both" name if the path is taken.
    /// </summary>
    void SaveFile(Action<string> completion)
    {
        string targetPath = targetFile;
        string written = pendingSave;
        if (targetPath == null || written == null)
        {
            completion(Localizer.Localized("Sync_no_dump_to_save"));
            return;
        }

        string folder = Path.GetDirectoryName(targetPath) ?? "";
        // On the same volume the staged dump is moved directly, so there is no copy and copyStop
        // stays unset.
        bool copies = !IsOnOneVolume(written, folder);
        // The temporary copy lives in the target's own folder, so the final move stays within one
        // volume.
        string copy = Path.Combine(folder, SyncDumpFile.UniqueTemporaryName(Path.GetFileName(targetPath)));
        SyncCopyStop stop = new SyncCopyStop();
        if (copies)
        {
            copyStop = stop;
        }

        Task.Run(() =>
        {
            string staged = written;
            string failure = null;
            // Runs on the worker before the copy and removes temporary saves older than this
            // process.
            RemoveAbandonedSaves(folder);
            if (copies)
            {
                string reason = CopyFile(written, copy, stop);
                if (reason != null)
                {
                    SyncFiles.TryDelete(copy);
                    failure = string.Format(Localizer.Localized("Sync_couldnt_save"), targetPath, reason);
                }
                else
                {
                    staged = copy;
                }
            }

            if (failure == null)
            {
                // Flush(true) forces the staged bytes to disk before the move.
                Flush(staged);
            }

            SyncMain.Async(() =>
            {
                copyStop = null;
                // After a cancel, only the partial copy is removed here; the work-folder dump is
                // left for RemoveRunFiles.
                if (isCancelled)
                {
                    if (staged != written)
                    {
                        SyncFiles.TryDelete(staged);
                    }

                    completion(Localizer.Localized("Sync_cancelled"));
                    NotifyCancelWaiters();
                    return;
                }

                if (failure != null)
                {
                    completion(failure);
                    NotifyCancelWaiters();
                    return;
                }

                (string saved, string error) = MoveExclusively(staged, folder, Path.GetFileName(targetPath));
                // On failure the staged copy is removed; the work-folder original stays as
                // pendingSave.
                if (saved == null)
                {
                    if (staged != written)
                    {
                        SyncFiles.TryDelete(staged);
                    }

                    completion(string.Format(Localizer.Localized("Sync_couldnt_save"), targetPath, error ?? ""));
                    NotifyCancelWaiters();
                    return;
                }

                // After a cross-volume save, the work-folder original is no longer needed.
                if (staged != written)
                {
                    SyncFiles.TryDelete(written);
                }

                // Clearing pendingSave keeps RemoveRunFiles away from the saved file, and dumpFile
                // now points at the saved copy.
                pendingSave = null;
                dumpFile = saved;
                Emit(string.Format(Localizer.Localized("Sync_saved"), saved));
                completion(null);
                NotifyCancelWaiters();
            });
        });
    }

    /// <summary>
    /// Copies in 4 MiB blocks and checks stop before each block. It returns null on success, or the
    /// cancel text or exception message otherwise. CreateNew makes it fail rather than overwrite,
    /// and a partial destination is left for the caller to delete.
    /// </summary>
    static string CopyFile(string source, string destination, SyncCopyStop stop)
    {
        try
        {
            using (FileStream input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (FileStream output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                byte[] buffer = new byte[4 * 1024 * 1024];
                while (true)
                {
                    if (stop.IsSet)
                    {
                        return Localizer.Localized("Sync_cancelled");
                    }

                    int read = input.Read(buffer, 0, buffer.Length);
                    if (read <= 0)
                    {
                        return null;
                    }

                    output.Write(buffer, 0, read);
                }
            }
        }
        catch (Exception exception)
        {
            return exception.Message;
        }
    }

    /// <summary>
    /// Moves the staged file into the folder under the name, or under a "keep both" name
    /// when the name is taken.
    /// </summary>
    static (string path, string error) MoveExclusively(string staged, string folder, string name)
    {
        // Tries File.Move on each candidate name. If the path exists, or the move fails because
        // the path appeared in the meantime, the next name comes from
        // SyncDumpFile.KeepBothFileName.
        string candidate = name;
        List<string> tried = new List<string>();
        while (true)
        {
            string path = Path.Combine(folder, candidate);
            // An IOException while the path now exists counts as a taken name. Any other error
            // ends the attempt with its message.
            try
            {
                if (!File.Exists(path) && !Directory.Exists(path))
                {
                    File.Move(staged, path);
                    return (path, null);
                }
            }
            catch (IOException) when (File.Exists(path) || Directory.Exists(path))
            {
            }
            catch (Exception exception)
            {
                return (null, exception.Message);
            }

            // Names already tried count as taken, so KeepBothFileName cannot offer one of them
            // again even when the folder listing fails.
            tried.Add(candidate);
            List<string> taken;
            try
            {
                taken = Directory.EnumerateFileSystemEntries(folder).Select(entry => Path.GetFileName(entry)).ToList();
            }
            catch
            {
                taken = new List<string>();
            }

            taken.AddRange(tried);
            candidate = SyncDumpFile.KeepBothFileName(name, taken);
        }
    }

    /// <summary>
    /// Compares path roots ignoring case, so C:\temp\a and c:\Users give true. When a root is empty
    /// or an error occurs, it answers true, and SaveFile then moves without copying.
    /// </summary>
    public static bool IsOnOneVolume(string path, string folder)
    {
        try
        {
            string pathRoot = Path.GetPathRoot(Path.GetFullPath(path));
            string folderRoot = Path.GetPathRoot(Path.GetFullPath(folder));
            if (string.IsNullOrEmpty(pathRoot) || string.IsNullOrEmpty(folderRoot))
            {
                return true;
            }

            return string.Equals(pathRoot, folderRoot, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Rounds to whole seconds, at least 1, and names only the nonzero units. For example, 3725.4 s
    /// becomes 3725 s, which is 1 hour, 2 minutes, 5 seconds, and 0.2 s becomes 1 second.
    /// </summary>
    public static string SpokenDuration(TimeSpan interval)
    {
        long total = (long)Math.Max(1, Math.Round(interval.TotalSeconds, MidpointRounding.AwayFromZero));
        long hours = total / 3600;
        long minutes = total % 3600 / 60;
        long seconds = total % 60;
        List<string> parts = new List<string>();
        if (hours > 0)
        {
            parts.Add(hours == 1 ? Localizer.Localized("Sync_one_hour") : string.Format(Localizer.Localized("Sync_n_hours"), hours));
        }

        if (minutes > 0)
        {
            parts.Add(minutes == 1 ? Localizer.Localized("Sync_one_minute") : string.Format(Localizer.Localized("Sync_n_minutes"), minutes));
        }

        if (seconds > 0)
        {
            parts.Add(seconds == 1 ? Localizer.Localized("Sync_one_second") : string.Format(Localizer.Localized("Sync_n_seconds"), seconds));
        }

        return string.Join(", ", parts);
    }

    /// <summary>
    /// Errors are ignored, so a failed flush does not stop the move that follows.
    /// </summary>
    static void Flush(string path)
    {
        try
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                stream.Flush(true);
            }
        }
        catch
        {
        }
    }

    // Removes temporary save files left behind by an earlier launch.
    static void RemoveAbandonedSaves(string folder)
    {
        List<string> files;
        try
        {
            files = Directory.EnumerateFiles(folder).ToList();
        }
        catch
        {
            return;
        }

        DateTime launched = LaunchDate;
        foreach (string path in files)
        {
            string name = Path.GetFileName(path);
            // Only names that start with "." and end in ".melsavel-sync-tmp" are considered. Of
            // those, only the ones last written before this process started are deleted, and
            // errors per file are ignored.
            if (name.StartsWith(".", StringComparison.Ordinal) && name.EndsWith(".melsavel-sync-tmp", StringComparison.Ordinal))
            {
                try
                {
                    if (File.GetLastWriteTime(path) < launched)
                    {
                        File.Delete(path);
                    }
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Falls back to the current time, which makes the cutoff the moment this class is first used.
    /// </summary>
    static DateTime ReadLaunchDate()
    {
        try
        {
            return Process.GetCurrentProcess().StartTime;
        }
        catch
        {
            return DateTime.Now;
        }
    }

    /// <summary>
    /// A link never counts as inside the folder, so it gets copied. Otherwise the resolved parent
    /// is compared with the resolved work folder, ignoring case and a trailing backslash; a file in
    /// a subfolder does not count.
    /// </summary>
    bool IsInWorkFolder(string path)
    {
        string folder = workFolder;
        if (folder == null)
        {
            return false;
        }

        if (SyncFiles.IsLink(path))
        {
            return false;
        }

        string parent = Path.GetFullPath(Path.GetDirectoryName(SyncFiles.ResolvingLinks(path)) ?? "").TrimEnd('\\');
        return string.Equals(parent, Path.GetFullPath(SyncFiles.ResolvingLinks(folder)).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An ASCII input needs no copy wherever it is, and neither does a non-ASCII input that is
    /// already directly in the work folder.
    /// </summary>
    bool NeedsCopyForTool(string input)
    {
        return !SyncCommandBuilder.IsAscii(input) && !IsInWorkFolder(input);
    }

    /// <summary>
    /// Copies the file to "source" in the work folder on a worker task and points restoreInput at
    /// it. It refuses when the input already is that file, because the old copy is deleted before
    /// copying.
    /// </summary>
    void CopyIntoWorkFolder(string path, Action<string> completion)
    {
        string folder = workFolder;
        if (folder == null)
        {
            completion(Localizer.Localized("Sync_plan_has_no_tool"));
            return;
        }

        string copy = Path.Combine(folder, "source");
        if (string.Equals(
            Path.GetFullPath(SyncFiles.ResolvingLinks(path)),
            Path.GetFullPath(SyncFiles.ResolvingLinks(copy)),
            StringComparison.OrdinalIgnoreCase))
        {
            completion(string.Format(Localizer.Localized("Sync_couldnt_copy_into_private_folder"), Path.GetFileName(path)));
            return;
        }

        Emit(string.Format(Localizer.Localized("Sync_copying_into_private_folder"), Path.GetFileName(path)));
        Task.Run(() =>
        {
            string failure = null;
            try
            {
                SyncFiles.TryDelete(copy);
                File.Copy(path, copy);
            }
            catch (Exception exception)
            {
                failure = string.Format(Localizer.Localized("Sync_couldnt_copy"), Path.GetFileName(path), exception.Message);
            }

            SyncMain.Async(() =>
            {
                // After a cancel the copy is left for RemoveRunFiles, and restoreInput keeps its
                // earlier value.
                if (isCancelled)
                {
                    completion(Localizer.Localized("Sync_cancelled"));
                    return;
                }

                if (failure == null)
                {
                    restoreInput = copy;
                }

                completion(failure);
            });
        });
    }

    /// <summary>
    /// Runs once a restore tool has started. From then on BackupFile names the backup RestoreBackup
    /// can use. A PostgreSQL restore starts the lock watch; a MySQL-family one marks the target as
    /// possibly partly replaced.
    /// </summary>
    void RestoreDidStart(bool isPostgreSQL)
    {
        string written = WrittenBackup;
        if (written != null)
        {
            BackupFile = written;
        }

        if (isPostgreSQL)
        {
            StartLockWatch();
            return;
        }

        TargetMayBePartlyReplaced = true;
    }

    /// <summary>
    /// Runs facts.ReapplyStatements on the target, logging each one. With no statements or no
    /// connection, the step succeeds at once, and isApplyingGrants holds back cancel waiters while
    /// the statements run.
    /// </summary>
    void ReapplyGrants(Action<string> completion)
    {
        List<string> statements = facts.ReapplyStatements;
        if (statements.Count == 0)
        {
            completion(null);
            return;
        }

        SyncDatabase connection = targetConnection;
        if (connection == null)
        {
            completion(null);
            return;
        }

        isApplyingGrants = true;
        SyncMain.Then(SyncInspector.Run(statements, connection, statement => Emit(statement)), (SyncError error) =>
        {
            isApplyingGrants = false;
            if (error == null)
            {
                completion(null);
            }
            else
            {
                completion(string.Format(Localizer.Localized("Sync_restore_finished_grants_failed"), error.Message));
            }

            NotifyCancelWaiters();
        });
    }

    /// <summary>
    /// Builds the host files and script, prepares a folder on the host and runs the dump there. On
    /// success it records pendingDownload for the next step; on failure or cancel it cleans up the
    /// host folder before completing.
    /// </summary>
    void HostDump(SyncStep step, SyncToolSpec tool, SyncHostTool hostTool, string file, bool isBackup, Action<string> completion)
    {
        if (!hostSessions.TryGetValue(step.Side, out SyncHostSession session))
        {
            completion(Localizer.Localized("Sync_no_ssh_session_for_step"));
            return;
        }

        SyncResult<(List<SyncHostFile> files, string run)> hostRun = HostRun(tool, hostTool, step.Side, true, null);
        if (!hostRun.IsSuccess)
        {
            completion(hostRun.Error.Message);
            return;
        }

        (List<SyncHostFile> files, string run) = hostRun.Value;
        PrepareHost(session, step.Side, files, run, null, true, result =>
        {
            if (!result.IsSuccess)
            {
                completion(result.Error.Message);
                return;
            }

            string folder = result.Value.Item1;
            RunHostTool(session, folder, ToolName(step.Kind, tool.Engine), null, failure =>
            {
                if (failure != null || isCancelled)
                {
                    CleanUpHost(step.Side, true, () => completion(failure));
                    return;
                }

                // The download source is "dump" inside the prepared host folder, and whether it is
                // compressed follows the tool options.
                pendingDownload = (step.Side, folder + "/dump", file, isBackup, tool.Options.CompressesTransfersFor(tool.Engine));
                completion(null);
            });
        });
    }

    /// <summary>
    /// Fetches the file HostDump left and cleans up the host folder on every outcome before
    /// reporting. A backup download is then checked and either completed or abandoned, as in
    /// BackUpTarget.
    /// </summary>
    void Download(SyncStep step, Action<string> completion)
    {
        (SyncSide side, string source, string target, bool isBackup, bool compresses)? waiting = pendingDownload;
        if (waiting == null
            || waiting.Value.side != step.Side
            || !hostSessions.TryGetValue(step.Side, out SyncHostSession session))
        {
            completion(Localizer.Localized("Sync_nothing_to_download"));
            return;
        }

        (SyncSide side, string source, string target, bool isBackup, bool compresses) pending = waiting.Value;
        // Cleared at once, so the same download cannot run twice.
        pendingDownload = null;
        SyncHostCommand command = new SyncHostCommand();
        hostCommand = command;
        string host = session.HostName;
        SyncHostCompressor compressor = TransferCompressor(pending.compresses, session);
        session.Download(
            pending.source,
            pending.target,
            compressor,
            command,
            _ => { },
            (done, size) => Progress?.Invoke(string.Format(Localizer.Localized("Sync_bytes_of"), SyncFormat.Bytes(done), SyncFormat.Bytes(size))),
            result =>
            {
                if (hostCommand == command)
                {
                    hostCommand = null;
                }

                CleanUpHost(step.Side, true, () =>
                {
                    string failure = null;
                    if (!result.IsSuccess)
                    {
                        failure = string.Format(Localizer.Localized("Sync_couldnt_download_from"), host, result.Error.Message);
                    }
                    else
                    {
                        EmitTransferred(result.Value, compressor);
                    }

                    // A cancel that arrived during a successful download still ends the step as
                    // cancelled.
                    if (isCancelled && failure == null)
                    {
                        failure = Localizer.Localized("Sync_cancelled");
                    }

                    if (!pending.isBackup)
                    {
                        if (failure == null && FileSize(pending.target) is long bytes)
                        {
                            Emit(string.Format(Localizer.Localized("Sync_dump_size"), SyncFormat.Bytes(bytes)));
                        }

                        completion(failure);
                        return;
                    }

                    if (failure == null && !IsCompleteMySQLDump(pending.target))
                    {
                        failure = Localizer.Localized("Sync_backup_of_target_incomplete");
                    }

                    if (failure != null)
                    {
                        SyncFiles.TryDelete(pending.target);
                        EndPendingBackup(pending.target);
                        completion(failure);
                        return;
                    }

                    EndPendingBackup(pending.target, true);
                    Emit(string.Format(Localizer.Localized("Sync_backed_up_target_to"), pending.target));
                    completion(null);
                });
                NotifyCancelWaiters();
            });
    }

    /// <summary>
    /// Sends the restore input, plus for PostgreSQL the edited list text, to a prepared host folder
    /// for the next Restore step. When the host has less free space than the file size, the folder
    /// is removed, FallBackFromHost swaps the next step to its fallback, and this step still
    /// succeeds.
    /// </summary>
    void Upload(SyncStep step, Action<string> completion)
    {
        SyncToolSpec tool = step.Tool;
        SyncHostTool hostTool = tool?.Host;
        SyncHostSession session = null;
        string input = restoreInput;
        if (tool == null || hostTool == null || !hostSessions.TryGetValue(step.Side, out session) || input == null)
        {
            completion(Localizer.Localized("Sync_plan_has_no_tool"));
            return;
        }

        // A host tool that SyncPlanner says knows the sandbox line gets the dump unchanged.
        // Otherwise the line is neutralized in a work-folder copy first, as in Restore.
        if (SyncEngineExtensions.IsMySQLFamily(tool.Engine)
            && !SyncPlanner.KnowsMariaDBSandboxLine(hostTool)
            && StartsWithMariaDBSandboxLine(input))
        {
            if (!IsInWorkFolder(input))
            {
                CopyIntoWorkFolder(input, failure =>
                {
                    if (failure != null)
                    {
                        completion(failure);
                        return;
                    }

                    Upload(step, completion);
                });
                return;
            }

            if (!NeutralizeMariaDBSandboxLine(input))
            {
                completion(string.Format(Localizer.Localized("Sync_couldnt_read"), Path.GetFileName(input)));
                return;
            }
        }

        if (!(FileSize(input) is long size))
        {
            completion(string.Format(Localizer.Localized("Sync_couldnt_read"), Path.GetFileName(input)));
            return;
        }

        string listText = null;
        string listFile = restoreListFile;
        if (tool.Engine == SyncEngine.PostgreSQL && listFile != null)
        {
            byte[] bytes;
            try
            {
                bytes = File.ReadAllBytes(listFile);
            }
            catch
            {
                completion(Localizer.Localized("Sync_couldnt_read_restore_list"));
                return;
            }

            try
            {
                // The same strict UTF-8 decoding with the code page 28591 fallback as in
                // MakeRestoreList.
                listText = new UTF8Encoding(false, true).GetString(bytes);
            }
            catch (DecoderFallbackException)
            {
                listText = Encoding.GetEncoding(28591).GetString(bytes);
            }
        }

        SyncResult<(List<SyncHostFile> files, string run)> hostRun = HostRun(tool, hostTool, step.Side, false, listText);
        if (!hostRun.IsSuccess)
        {
            completion(hostRun.Error.Message);
            return;
        }

        (List<SyncHostFile> files, string run) = hostRun.Value;
        SyncHostCompressor compressor = TransferCompressor(tool.Options.CompressesTransfersFor(tool.Engine), session);
        PrepareHost(session, step.Side, files, run, compressor, true, result =>
        {
            if (!result.IsSuccess)
            {
                completion(result.Error.Message);
                return;
            }

            string folder = result.Value.Item1;
            // For example, a 5,000,000,000-byte input with 3,000,000,000 bytes free triggers the
            // fallback; an unknown free size (null) does not.
            if (result.Value.Item2 is long free && free < size)
            {
                CleanUpHost(step.Side, true, () =>
                {
                    FallBackFromHost(step, size, free, session);
                    completion(null);
                });
                return;
            }

            SyncHostCommand command = new SyncHostCommand();
            hostCommand = command;
            session.Upload(
                input,
                folder,
                compressor != null,
                command,
                (done, total) => Progress?.Invoke(string.Format(Localizer.Localized("Sync_bytes_of"), SyncFormat.Bytes(done), SyncFormat.Bytes(total))),
                uploaded =>
                {
                    if (hostCommand == command)
                    {
                        hostCommand = null;
                    }

                    string failure = null;
                    if (!uploaded.IsSuccess)
                    {
                        failure = string.Format(Localizer.Localized("Sync_couldnt_upload_to"), session.HostName, uploaded.Error.Message);
                    }
                    else if (isCancelled)
                    {
                        failure = Localizer.Localized("Sync_cancelled");
                    }
                    else
                    {
                        EmitTransferred(uploaded.Value, compressor);
                    }

                    if (failure != null)
                    {
                        CleanUpHost(step.Side, true, () => completion(failure));
                    }
                    else
                    {
                        completion(null);
                    }

                    NotifyCancelWaiters();
                });
        });
    }

    /// <summary>
    /// Gives the session's probed compressor only when the tool options ask for compression. Null,
    /// which means an uncompressed transfer, also results when there is no probe or no compressor.
    /// </summary>
    static SyncHostCompressor TransferCompressor(bool compresses, SyncHostSession session)
    {
        if (!compresses)
        {
            return null;
        }

        return session.Probe?.Compressor;
    }

    /// <summary>
    /// Only compressed transfers are reported, with the raw size, the bytes on the wire and the
    /// compressor's name.
    /// </summary>
    void EmitTransferred(SyncHostTransfer transfer, SyncHostCompressor compressor)
    {
        if (compressor == null)
        {
            return;
        }

        Emit(string.Format(
            Localizer.Localized("Sync_host_transferred_as"),
            SyncFormat.Bytes(transfer.Bytes),
            SyncFormat.Bytes(transfer.WireBytes),
            compressor.Name));
    }

    // When the host has no room for the dump, the next restore step runs its fallback tool instead.
    void FallBackFromHost(SyncStep step, long needed, long free, SyncHostSession session)
    {
        int next = stepIndex + 1;
        // Does nothing unless the very next step is a Restore that has a fallback tool.
        if (next >= steps.Count || steps[next].Kind != SyncStepKind.Restore)
        {
            return;
        }

        SyncToolSpec fallback = steps[next].FallbackTool;
        if (fallback == null)
        {
            return;
        }

        string reason = string.Format(
            Localizer.Localized("Sync_not_enough_space_on_host"),
            session.Probe?.TempFolder ?? "",
            session.HostName,
            SyncFormat.Bytes(needed),
            SyncFormat.Bytes(free));
        string name = ToolName(SyncStepKind.Restore, fallback.Engine);
        Emit(SyncPlanner.FallbackSentence(reason, name, fallback.Tool));
        // The replacement step has no fallback of its own, and it takes the FallbackTitle when
        // there is one.
        steps[next] = new SyncStep(SyncStepKind.Restore, steps[next].Side, steps[next].FallbackTitle ?? steps[next].Title, fallback, null, null);
    }

    /// <summary>
    /// Runs the restore script in the host folder Upload prepared; a side without a recorded folder
    /// fails here. The lock watch is stopped, then the host folder is cleaned up whatever the
    /// outcome.
    /// </summary>
    void HostRestore(SyncStep step, SyncToolSpec tool, Action<string> completion)
    {
        if (!hostSessions.TryGetValue(step.Side, out SyncHostSession session)
            || !hostFolders.TryGetValue(step.Side, out string folder))
        {
            completion(Localizer.Localized("Sync_dump_wasnt_uploaded"));
            return;
        }

        bool isPostgreSQL = tool.Engine == SyncEngine.PostgreSQL;
        RunHostTool(session, folder, ToolName(step.Kind, tool.Engine), () => RestoreDidStart(isPostgreSQL), failure =>
        {
            StopLockWatch();
            CleanUpHost(step.Side, true, () => completion(failure));
        });
    }

    /// <summary>
    /// Sends the files and script through session.Prepare and reports the remote folder and, when
    /// known, the free bytes there. If the session was lost, it signs in again and retries once
    /// with retriesLostSession false, so a second loss is reported.
    /// </summary>
    void PrepareHost(
        SyncHostSession session,
        SyncSide side,
        List<SyncHostFile> files,
        string run,
        SyncHostCompressor compressor,
        bool retriesLostSession,
        Action<SyncResult<(string, long?)>> completion)
    {
        if (isCancelled)
        {
            completion(SyncResult<(string, long?)>.Failure(new SyncError(Localizer.Localized("Sync_cancelled"))));
            return;
        }

        SyncHostCommand command = new SyncHostCommand();
        hostCommand = command;
        session.Prepare(files, run, compressor, command, result =>
        {
            if (hostCommand == command)
            {
                hostCommand = null;
            }

            if (!result.IsSuccess)
            {
                if (retriesLostSession && !session.IsOpen && !isCancelled)
                {
                    Emit(string.Format(Localizer.Localized("Sync_connection_lost_signing_in_again"), session.HostName));
                    OpenHostSessions(new List<SyncHostSession> { session }, failure =>
                    {
                        if (failure != null)
                        {
                            completion(SyncResult<(string, long?)>.Failure(new SyncError(failure)));
                            return;
                        }

                        PrepareHost(session, side, files, run, compressor, false, completion);
                    });
                    NotifyCancelWaiters();
                    return;
                }

                completion(result);
            }
            else
            {
                // The folder is recorded before the cancel check, so CleanUpHost can find and
                // remove it.
                hostFolders[side] = result.Value.Item1;
                if (isCancelled)
                {
                    CleanUpHost(side, true, () =>
                        completion(SyncResult<(string, long?)>.Failure(new SyncError(Localizer.Localized("Sync_cancelled")))));
                }
                else
                {
                    completion(result);
                }
            }

            NotifyCancelWaiters();
        });
    }

    /// <summary>
    /// Runs the prepared script through the session. hasStartedTool and started are set once, from
    /// the start callback or, if that never came, from the final one.
    /// </summary>
    void RunHostTool(SyncHostSession session, string folder, string name, Action started, Action<string> completion)
    {
        if (isCancelled)
        {
            completion(Localizer.Localized("Sync_cancelled"));
            return;
        }

        SyncHostCommand command = new SyncHostCommand();
        hostCommand = command;
        session.RunTool(
            folder,
            name,
            command,
            () =>
            {
                // A start report for a command that has since been replaced is ignored.
                if (hostCommand != command)
                {
                    return;
                }

                hasStartedTool = true;
                started?.Invoke();
            },
            line =>
            {
                if (!string.IsNullOrWhiteSpace(line))
                {
                    Emit(line);
                }
            },
            (failure, hasStarted) =>
            {
                if (hostCommand == command)
                {
                    hostCommand = null;
                }

                if (hasStarted && !hasStartedTool)
                {
                    hasStartedTool = true;
                    started?.Invoke();
                }

                // A tool that never started leaves hasStartedTool false, so EndStep treats the
                // restore as not having reached the target.
                if (!hasStarted)
                {
                    hasStartedTool = false;
                }

                completion(failure);
                NotifyCancelWaiters();
            });
    }

    /// <summary>
    /// The files to put on the host and the script that runs the tool there.
    /// </summary>
    SyncResult<(List<SyncHostFile> files, string run)> HostRun(SyncToolSpec tool, SyncHostTool hostTool, SyncSide side, bool isDump, string listText)
    {
        // Builds everything the host needs for one dump or restore, using host-side paths only:
        // TLS files placed in the host folder, the optional restore list, the invocation's secret
        // files turned into host files, and a script from SyncHostScripts.
        Connection model = Model(side);
        if (model == null)
        {
            return SyncResult<(List<SyncHostFile>, string)>.Failure(new SyncError(Localizer.Localized("Sync_plan_has_no_connection")));
        }

        SyncCredentials stepCredentials = Credentials(side);
        string issue = SyncHostFiles.ConnectionIssue(stepCredentials, SyncHostKey.ServerAddress(model), tool.Engine);
        if (issue != null)
        {
            return SyncResult<(List<SyncHostFile>, string)>.Failure(new SyncError(issue));
        }

        // A fresh marker is made for each call, and every path given to the tool lies inside this
        // folder.
        string folder = "/" + SyncHostScripts.MakeMarker() + "-folder";
        List<SyncHostFile> files = new List<SyncHostFile>();
        SyncResult<(List<SyncHostFile>, List<string>)> tls = SyncHostFiles.TlsFiles(stepCredentials, folder);
        if (!tls.IsSuccess)
        {
            return SyncResult<(List<SyncHostFile>, string)>.Failure(tls.Error);
        }

        files.AddRange(tls.Value.Item1);
        // The credentials copy points at the host copies of the TLS keys instead of the local
        // paths.
        stepCredentials = stepCredentials with { TlsKeyPaths = tls.Value.Item2 };

        string dump = folder + "/dump";
        SyncToolInvocation invocation;
        if (isDump)
        {
            invocation = SyncCommandBuilder.Dump(tool, SyncConnectionInfo.SyncHostEndpoint(model), stepCredentials, dump, folder, ApplicationName, SyncToolPlace.Host, null);
        }
        else
        {
            string listPath = null;
            if (listText != null)
            {
                files.Add(new SyncHostFile("restore.list", listText));
                listPath = folder + "/restore.list";
            }

            invocation = SyncCommandBuilder.Restore(tool, SyncConnectionInfo.SyncHostEndpoint(model), stepCredentials, dump, listPath, folder, ApplicationName, SyncToolPlace.Host, null);
        }

        // An invocation that carries PGPASSWORD in its environment is refused, with the message
        // about a password containing a line break.
        if (invocation.Environment.ContainsKey("PGPASSWORD"))
        {
            return SyncResult<(List<SyncHostFile>, string)>.Failure(
                new SyncError(string.Format(Localizer.Localized("Sync_password_has_line_break"), SyncHostKey.ServerAddress(model))));
        }

        // Secret files become host files under their bare names. The invocation then drops its
        // local secret files and runs the host's tool path.
        files.AddRange(invocation.SecretFiles.Select(file => new SyncHostFile(PosixFileName(file.Path), file.Contents)));
        invocation = invocation with { Executable = hostTool.Path, SecretFiles = Array.Empty<SyncSecretFile>() };
        string run = SyncHostScripts.Run(invocation, folder, !isDump, files.Select(file => file.Name).ToList());
        return SyncResult<(List<SyncHostFile>, string)>.Success((files, run));
    }

    /// <summary>
    /// Takes the part after the last '/', so "/tmp/x/pgpass" gives "pgpass". Without any '/',
    /// Path.GetFileName is used, so C:\w\pgpass also gives "pgpass" on Windows.
    /// </summary>
    static string PosixFileName(string path)
    {
        int slash = path.LastIndexOf('/');
        if (slash < 0)
        {
            return Path.GetFileName(path);
        }

        return path.Substring(slash + 1);
    }

    /// <summary>
    /// Removes the side's host folder, then calls then, which also happens when there is nothing to
    /// remove. A lost session is signed into again first only when signsInAgain is set and the run
    /// is not cancelled; a failed sign-in is logged and the clean-up is tried anyway.
    /// </summary>
    void CleanUpHost(SyncSide side, bool signsInAgain, Action then)
    {
        if (!hostFolders.TryGetValue(side, out string folder) || !hostSessions.TryGetValue(side, out SyncHostSession session))
        {
            hostFolders.Remove(side);
            then();
            return;
        }

        // Removed before the asynchronous work, so a second call for the same side does nothing.
        hostFolders.Remove(side);
        hostCleanUps++;

        void CleanedUp()
        {
            hostCleanUps--;
            then();
            NotifyCancelWaiters();
        }

        if (session.IsOpen || isCancelled || !signsInAgain)
        {
            session.CleanUp(new List<string> { folder }, CleanedUp);
            return;
        }

        openingHostSession = session;
        session.Open(line => Emit(line), error =>
        {
            if (openingHostSession == session)
            {
                openingHostSession = null;
            }

            if (error != null)
            {
                Emit(string.Format(Localizer.Localized("Sync_couldnt_sign_in_again"), session.LoginName, error.Message, folder));
            }

            session.CleanUp(new List<string> { folder }, CleanedUp);
        });
    }

    /// <summary>
    /// Runs a local tool for a side, either directly against the connection's endpoint or through
    /// an SSH tunnel opened first. The tunnel is closed when the tool ends or any earlier stage
    /// fails, and build turns the endpoint into the invocation.
    /// </summary>
    void RunTool(SyncSide side, string name, Func<SyncEndpoint, SyncToolInvocation> build, Action started, Action<string> completion)
    {
        Connection model = Model(side);
        if (model == null)
        {
            completion(Localizer.Localized("Sync_plan_has_no_connection"));
            return;
        }

        // IsOverSSH is compared with 1, so any other value means a direct connection.
        if (model.IsOverSSH != 1)
        {
            SyncToolInvocation direct = Built(build, SyncConnectionInfo.SyncDirectEndpoint(model), name, out string directFailure);
            if (direct == null)
            {
                completion(directFailure);
                return;
            }

            RunInvocation(direct, name, started, completion);
            return;
        }

        Emit(string.Format(Localizer.Localized("Sync_opening_ssh_tunnel"), SyncHostKey.ServerAddress(model)));
        SyncTunnel opening = new SyncTunnel(model, isUnattended);
        tunnel = opening;

        void CloseTunnel()
        {
            opening.Close();
            if (tunnel == opening)
            {
                tunnel = null;
            }
        }

        SyncMain.Then(opening.OpenAsync(), (SyncEndpoint endpoint, SyncError error) =>
        {
            if (error != null || endpoint == null)
            {
                CloseTunnel();
                completion(string.Format(Localizer.Localized("Sync_couldnt_open_tunnel_reason"), error?.Message ?? ""));
                return;
            }

            // A cancel while the tunnel was opening closes it without starting the tool.
            if (isCancelled)
            {
                CloseTunnel();
                completion(Localizer.Localized("Sync_cancelled"));
                return;
            }

            SyncToolInvocation invocation = Built(build, endpoint, name, out string failure);
            if (invocation == null)
            {
                CloseTunnel();
                completion(failure);
                return;
            }

            RunInvocation(invocation, name, started, toolFailure =>
            {
                CloseTunnel();
                completion(toolFailure);
            });
        });
    }

    /// <summary>
    /// Turns SyncUnpassableTextException into the same message UnpassableNameFailure gives; other
    /// exceptions pass through.
    /// </summary>
    static SyncToolInvocation Built(Func<SyncEndpoint, SyncToolInvocation> build, SyncEndpoint endpoint, string name, out string failure)
    {
        failure = "";
        try
        {
            return build(endpoint);
        }
        catch (SyncUnpassableTextException exception)
        {
            failure = string.Format(Localizer.Localized("Sync_name_cannot_pass"), exception.Name, name);
            return null;
        }
    }

    /// <summary>
    /// Writes the secret files and starts the process through SyncToolRunner. It reports null for
    /// exit status 0, a status message for any other status, and a stopped message when there is no
    /// status; the secret files are removed as soon as the process ends.
    /// </summary>
    void RunInvocation(SyncToolInvocation invocation, string name, Action started, Action<string> completion)
    {
        if (isCancelled)
        {
            completion(Localizer.Localized("Sync_cancelled"));
            return;
        }

        // If any secret file cannot be written, all of them are removed and the tool is not
        // started.
        foreach (SyncSecretFile file in invocation.SecretFiles)
        {
            if (!WriteSecretFile(file))
            {
                RemoveSecretFiles(invocation.SecretFiles);
                completion(string.Format(Localizer.Localized("Sync_couldnt_write"), Path.GetFileName(file.Path)));
                return;
            }
        }

        secretFiles = invocation.SecretFiles.ToList();
        SyncToolRunner toolRunner = new SyncToolRunner(invocation, SyncToolRunner.ToolsFolder);
        runner = toolRunner;
        (bool didStart, Task<int?> exit) = toolRunner.Run(line =>
        {
            if (!string.IsNullOrWhiteSpace(line))
            {
                Emit(line);
            }
        });

        SyncMain.Then(exit, (int? status, SyncError _) =>
        {
            if (runner == toolRunner)
            {
                runner = null;
            }

            RemoveSecretFiles(invocation.SecretFiles);
            // secretFiles is cleared only if it still refers to this invocation's files.
            if (secretFiles.SequenceEqual(invocation.SecretFiles))
            {
                secretFiles = new List<SyncSecretFile>();
            }

            if (status == 0)
            {
                completion(null);
            }
            else if (status is int code)
            {
                completion(string.Format(Localizer.Localized("Sync_exited_with_status"), name, code));
            }
            else
            {
                completion(string.Format(Localizer.Localized("Sync_was_stopped"), name));
            }

            NotifyCancelWaiters();
        });

        // started runs only when the process actually launched.
        if (didStart)
        {
            hasStartedTool = true;
            started?.Invoke();
        }
    }

    /// <summary>
    /// Names the tool in messages: gzip for Decompress, pg_dump or pg_restore for PostgreSQL, and
    /// mysqldump or mysql otherwise.
    /// </summary>
    static string ToolName(SyncStepKind kind, SyncEngine engine)
    {
        if (kind == SyncStepKind.Decompress)
        {
            return "gzip";
        }

        if (engine == SyncEngine.PostgreSQL)
        {
            return kind == SyncStepKind.Dump ? "pg_dump" : "pg_restore";
        }

        return kind == SyncStepKind.Dump || kind == SyncStepKind.BackUpTarget ? "mysqldump" : "mysql";
    }

    /// <summary>
    /// The open database's connection is preferred over the model passed to the constructor.
    /// </summary>
    Connection Model(SyncSide side)
    {
        if (side == SyncSide.Source)
        {
            return sourceConnection?.Connection ?? source;
        }

        return targetConnection?.Connection ?? target;
    }

    /// <summary>
    /// Prefers the credentials read in Start; otherwise builds them now from the model. With no
    /// model, or a null result, it returns credentials with only TlsMode set to 1.
    /// </summary>
    SyncCredentials Credentials(SyncSide side)
    {
        if (credentials.TryGetValue(side, out SyncCredentials read))
        {
            return read;
        }

        Connection model = Model(side);
        SyncCredentials built = model == null ? null : SyncConnectionInfo.SyncCredentials(model);
        if (built == null)
        {
            built = new SyncCredentials { TlsMode = 1 };
        }

        return built;
    }

    /// <summary>
    /// Each restore gets fresh tracking sets, then a timer that calls CheckLocks every
    /// LockWatchInterval seconds.
    /// </summary>
    void StartLockWatch()
    {
        StopLockWatch();
        blockingSince = new Dictionary<string, DateTime>();
        loggedBlockers = new HashSet<string>();
        hasLoggedCancelHint = false;
        lockWatch = SyncMain.Every(LockWatchInterval, CheckLocks);
    }

    void StopLockWatch()
    {
        lockWatch?.Stop();
        lockWatch = null;
    }

    /// <summary>
    /// Queries the restore's sessions on the target and skips a tick while a query is outstanding.
    /// A transaction id is noted even after the watch stops, but waits are noted only for the timer
    /// that asked.
    /// </summary>
    void CheckLocks()
    {
        if (isCheckingLocks)
        {
            return;
        }

        DispatcherTimer watch = lockWatch;
        SyncDatabase connection = targetConnection;
        if (watch == null || connection == null)
        {
            return;
        }

        isCheckingLocks = true;
        SyncMain.Then(SyncInspector.RestoreBackends(connection, ApplicationName), (List<SyncInspector.RestoreBackend> backends, SyncError _) =>
        {
            isCheckingLocks = false;
            NoteTransaction(backends);
            if (lockWatch != watch)
            {
                return;
            }

            NoteWaits(
                (backends ?? new List<SyncInspector.RestoreBackend>()).SelectMany(backend => backend.Waits).ToList(),
                DateTime.Now);
        });
    }

    /// <summary>
    /// Keeps the last non-empty transaction id seen; an answer without one leaves it as it was.
    /// </summary>
    void NoteTransaction(List<SyncInspector.RestoreBackend> backends)
    {
        SyncInspector.RestoreBackend withTransaction = backends?.FirstOrDefault(backend => !string.IsNullOrEmpty(backend.Xid));
        if (withTransaction != null)
        {
            restoreXID = withTransaction.Xid;
        }
    }

    /// <summary>
    /// Asks the target to cancel (terminate false) or end (terminate true) this job's sessions,
    /// notes any transaction id, and logs the sessions it asked about. Then it runs then and checks
    /// the waiters; with no target connection it only runs then.
    /// </summary>
    void StopRestore(bool terminate, Action then = null)
    {
        SyncDatabase connection = targetConnection;
        if (connection == null)
        {
            then?.Invoke();
            return;
        }

        isStoppingRestore = true;
        if (!terminate)
        {
            hasAskedToCancelRestore = true;
        }

        SyncMain.Then(SyncInspector.StopRestore(connection, ApplicationName, terminate), (List<SyncInspector.RestoreBackend> backends, SyncError _) =>
        {
            isStoppingRestore = false;
            NoteTransaction(backends);
            if (backends != null)
            {
                // When sessions were found but no transaction id was ever seen, this flag lets
                // DecideCommitted answer false instead of unknown.
                if (backends.Count > 0 && restoreXID.Length == 0 && backends.All(backend => string.IsNullOrEmpty(backend.Xid)))
                {
                    restoreHadWrittenNothing = true;
                }

                if (backends.Count > 0)
                {
                    string sessions = string.Join(", ", backends.Select(backend => backend.Pid));
                    string key = terminate ? "Sync_asked_target_end_session" : "Sync_asked_target_cancel_session";
                    Emit(string.Format(Localizer.Localized(key), sessions));
                }
            }
            else
            {
                Emit(Localizer.Localized("Sync_couldnt_ask_target_stop_session"));
            }

            then?.Invoke();
            NotifyCancelWaiters();
        });
    }

    /// <summary>
    /// Starts the one-second polling in CheckRestoreGone, timed from now.
    /// </summary>
    void SettleRestore(Action<bool?, List<SyncInspector.RestoreBackend>> completion)
    {
        settleStart = DateTime.Now;
        settleCompletion = completion;
        CheckRestoreGone();
    }

    /// <summary>
    /// Asks the target, once a second, whether the restore's sessions are gone: first asking
    /// them to cancel, then to end, and giving up after <see cref="SettleTimeout"/>.
    /// </summary>
    void CheckRestoreGone()
    {
        // A cleared settleCompletion ends the loop, for example after Finish.
        if (settleCompletion == null)
        {
            return;
        }

        SyncDatabase connection = targetConnection;
        if (connection == null)
        {
            var completion = settleCompletion;
            settleCompletion = null;
            completion?.Invoke(null, new List<SyncInspector.RestoreBackend>());
            return;
        }

        SyncMain.Then(SyncInspector.RestoreBackends(connection, ApplicationName), (backends, error) =>
        {
            var completion = settleCompletion;
            if (completion == null)
            {
                return;
            }

            NoteTransaction(backends);

            if (backends == null)
            {
                settleCompletion = null;
                Emit(Localizer.Localized("Sync_couldnt_ask_target_session_ended"));
                completion(null, new List<SyncInspector.RestoreBackend>());
                return;
            }

            if (backends.Count == 0)
            {
                settleCompletion = null;
                DecideCommitted(committed => completion(committed, new List<SyncInspector.RestoreBackend>()));
                return;
            }

            // With the sessions still there, the first poll asks once for a cancel, polls from 5 s
            // on ask for an end each time, and at 30 s the wait stops and the sessions are listed.
            double waited = (DateTime.Now - settleStart).TotalSeconds;
            if (waited >= SettleTimeout)
            {
                settleCompletion = null;
                completion(null, backends);
                return;
            }

            if (waited >= TerminateAfter)
            {
                StopRestore(terminate: true, then: CheckRestoreGoneLater);
                return;
            }

            if (!hasAskedToCancelRestore)
            {
                StopRestore(terminate: false, then: CheckRestoreGoneLater);
                return;
            }

            CheckRestoreGoneLater();
        });
    }

    /// <summary>
    /// Polls again one second later.
    /// </summary>
    void CheckRestoreGoneLater()
    {
        SyncMain.After(1, CheckRestoreGone);
    }

    /// <summary>
    /// With a known transaction id, asks the target whether it committed. Otherwise it answers null
    /// (unknown) only for a cancelled restore that may have written, and false in every other case.
    /// </summary>
    void DecideCommitted(Action<bool?> completion)
    {
        SyncDatabase connection = targetConnection;
        if (restoreXID.Length > 0 && connection != null)
        {
            SyncMain.Then(SyncInspector.HasCommitted(restoreXID, connection), (bool? committed, SyncError _) => completion(committed));
            return;
        }

        completion(!restoreHadWrittenNothing && isCancelled ? null : (bool?)false);
    }

    /// <summary>
    /// Logs each session that has been blocking the restore for <see cref="LockWaitBeforeLog"/>
    /// seconds, once.
    /// </summary>
    public void NoteWaits(List<string> lines, DateTime now)
    {
        // Groups lines by SessionKey, keeps the first-seen time only for sessions still waiting,
        // and logs each once LockWaitBeforeLog seconds have passed. For example, a session seen at
        // t=0, gone at t=3 and back at t=4 restarts its clock at 4.
        Dictionary<string, string> current = new Dictionary<string, string>();
        foreach (string line in lines)
        {
            current[SessionKey(line)] = line;
        }

        blockingSince = blockingSince
            .Where(pair => current.ContainsKey(pair.Key))
            .ToDictionary(pair => pair.Key, pair => pair.Value);

        // Ordinal order keeps the log order stable when several sessions qualify on the same tick.
        foreach (string key in current.Keys.OrderBy(name => name, StringComparer.Ordinal))
        {
            string line = current[key];
            DateTime since = blockingSince.TryGetValue(key, out DateTime known) ? known : now;
            blockingSince[key] = since;
            if ((now - since).TotalSeconds >= LockWaitBeforeLog && !loggedBlockers.Contains(key))
            {
                loggedBlockers.Add(key);
                Emit(line);
                // The cancel hint follows the first logged line only, and only when no cancel is
                // already under way.
                if (!hasLoggedCancelHint && !isCancelled)
                {
                    hasLoggedCancelHint = true;
                    Emit(Localizer.Localized("Sync_cancel_stops_restore"));
                }
            }
        }
    }

    /// <summary>
    /// For example, "blocked by session 4711" gives "session 4711". A line without "session "
    /// followed by digits is its own key.
    /// </summary>
    public static string SessionKey(string line)
    {
        int index = line.IndexOf("session ", StringComparison.Ordinal);
        if (index < 0)
        {
            return line;
        }

        string digits = new string(line.Substring(index + "session ".Length).TakeWhile(char.IsDigit).ToArray());
        if (digits.Length == 0)
        {
            return line;
        }

        return "session " + digits;
    }

    /// <summary>
    /// Makes a folder in the temp folder named with an upper-case GUID, using
    /// SyncFiles.CreatePrivateFolder. On failure it returns null and logs the reason.
    /// </summary>
    static string MakeWorkFolder()
    {
        string path = Path.Combine(Path.GetTempPath(), "melsavel-sync-" + Guid.NewGuid().ToString().ToUpperInvariant());
        try
        {
            SyncFiles.CreatePrivateFolder(path);
        }
        catch (Exception exception)
        {
            AppDelegate.Logger("Couldn't make " + path + ": " + exception.Message);
            return null;
        }

        return path;
    }

    /// <summary>
    /// Deletes the ASCII folder, then the work folder with its contents, and clears the paths into
    /// it. A failed delete is kept as leftoverWorkFolder for the next call, while the per-run paths
    /// stay cleared.
    /// </summary>
    void RemoveWorkFolder()
    {
        RemoveASCIIFolder();
        string folder = workFolder ?? leftoverWorkFolder;
        if (folder == null)
        {
            return;
        }

        workFolder = null;
        leftoverWorkFolder = null;
        dumpFile = null;
        restoreInput = null;
        restoreListFile = null;
        try
        {
            Directory.Delete(folder, true);
            RemovedWorkFolder?.Invoke(folder);
        }
        catch (Exception exception)
        {
            leftoverWorkFolder = folder;
            AppDelegate.Logger("Couldn't remove " + folder + " yet: " + exception.Message);
        }
    }

    /// <summary>
    /// asciiFolder is kept when deletion fails, so a later call tries again.
    /// </summary>
    void RemoveASCIIFolder()
    {
        string folder = asciiFolder;
        if (folder == null)
        {
            return;
        }

        try
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }

            asciiFolder = null;
            RemovedWorkFolder?.Invoke(folder);
        }
        catch (Exception exception)
        {
            AppDelegate.Logger("Couldn't remove " + folder + " yet: " + exception.Message);
        }
    }

    /// <summary>
    /// Deletes any old file, then creates it with CreateNew, which fails rather than open a file
    /// that reappeared in the meantime. The contents are written as UTF-8 without a BOM.
    /// </summary>
    public static bool WriteSecretFile(SyncSecretFile file)
    {
        try
        {
            SyncFiles.TryDelete(file.Path);
            // Elsewhere than Windows the file is made readable by its owner alone, or libpq ignores a pgpass file.
            using (FileStream stream = OperatingSystem.IsWindows() ? new FileStream(file.Path, FileMode.CreateNew, FileAccess.Write, FileShare.None)
                : new FileStream(file.Path, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
            {
                byte[] bytes = new UTF8Encoding(false).GetBytes(file.Contents);
                stream.Write(bytes, 0, bytes.Length);
                return true;
            }
        }
        catch (Exception exception)
        {
            AppDelegate.Logger("Couldn't write " + file.Path + ": " + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Delete attempts go through SyncFiles.TryDelete, one file at a time.
    /// </summary>
    static void RemoveSecretFiles(IEnumerable<SyncSecretFile> files)
    {
        foreach (SyncSecretFile file in files)
        {
            SyncFiles.TryDelete(file.Path);
        }
    }

    /// <summary>
    /// Whether the last non-blank line of the file is mysqldump's "-- Dump completed" line.
    /// </summary>
    public static bool IsCompleteMySQLDump(string path)
    {
        // Reads at most the last 4096 bytes, with FileShare.ReadWrite so a file still open
        // elsewhere can be read. A read error gives false.
        byte[] tail;
        try
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                long start = stream.Length > 4096 ? stream.Length - 4096 : 0;
                stream.Seek(start, SeekOrigin.Begin);
                tail = new byte[stream.Length - start];
                int read = 0;
                while (read < tail.Length)
                {
                    int count = stream.Read(tail, read, tail.Length - read);
                    if (count <= 0)
                    {
                        break;
                    }

                    read += count;
                }
            }
        }
        catch
        {
            return false;
        }

        string text;
        try
        {
            // A tail that starts in the middle of a multi-byte character makes strict UTF-8 throw,
            // and code page 28591 is used instead.
            text = new UTF8Encoding(false, true).GetString(tail);
        }
        catch (DecoderFallbackException)
        {
            text = Encoding.GetEncoding(28591).GetString(tail);
        }

        // Every line-break character splits; for example, a tail ending "-- Dump completed on
        // ...\n\n" passes, while one whose last text line is SQL fails.
        string last = text
            .Split(new[] { '\n', '\r', '\v', '\f', '\u0085', '\u2028', '\u2029' }, StringSplitOptions.None)
            .LastOrDefault(line => !string.IsNullOrWhiteSpace(line));
        return last != null && last.StartsWith("-- Dump completed", StringComparison.Ordinal);
    }

    /// <summary>
    /// Joins the non-empty parts with " - ", replaces '/', ':' and characters invalid in file names
    /// with '-', strips leading dots, and numbers from 2 when taken. For example, an existing "Shop
    /// - orders - X.sql" gives "Shop - orders - X 2.sql".
    /// </summary>
    static string BackupPath(string folder, string connectionName, string database)
    {
        string stamp = DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss", CultureInfo.InvariantCulture);
        IEnumerable<string> parts = new[] { connectionName, database, stamp }.Where(part => part.Length > 0);
        string name = string.Join(" - ", parts).Replace("/", "-").Replace(":", "-");
        foreach (char invalid in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(invalid, '-');
        }

        name = name.TrimStart('.');
        string path = Path.Combine(folder, name + ".sql");
        int number = 2;
        while (File.Exists(path))
        {
            path = Path.Combine(folder, string.Format("{0} {1}.sql", name, number));
            number++;
        }

        return path;
    }

    public static bool StartsWithMariaDBSandboxLine(string path)
    {
        // Only the first 16 bytes are compared, each prefix as UTF-8 bytes, so a prefix longer
        // than what was read never matches.
        byte[] head = SyncDumpFile.Head(path, 16);
        if (head == null)
        {
            return false;
        }

        return SyncDumpFile.SandboxLinePrefixes.Any(prefix => StartsWith(head, Encoding.UTF8.GetBytes(prefix)));
    }

    static bool StartsWith(byte[] data, byte[] prefix)
    {
        if (data.Length < prefix.Length)
        {
            return false;
        }

        for (int index = 0; index < prefix.Length; index++)
        {
            if (data[index] != prefix[index])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Overwrites MariaDB's sandbox line at the start of a dump with a comment of the same length.
    /// </summary>
    public static bool NeutralizeMariaDBSandboxLine(string path)
    {
        // Overwrites the first line, up to but not including its '\n', with "--" and spaces,
        // keeping the file's length; a 40-byte first line becomes "--" plus 38 spaces. An empty
        // file, a missing prefix, or no '\n' in the first 256 bytes is left as it is and still
        // counts as success; only an I/O error gives false.
        try
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
            {
                byte[] head = new byte[256];
                int read = stream.Read(head, 0, head.Length);
                if (read <= 0)
                {
                    return true;
                }

                if (read < head.Length)
                {
                    Array.Resize(ref head, read);
                }

                if (!SyncDumpFile.SandboxLinePrefixes.Any(prefix => StartsWith(head, Encoding.UTF8.GetBytes(prefix))))
                {
                    return true;
                }

                int end = Array.IndexOf(head, (byte)'\n');
                if (end < 0)
                {
                    return true;
                }

                List<byte> blank = new List<byte>(Encoding.ASCII.GetBytes("--"));
                blank.AddRange(Enumerable.Repeat((byte)' ', Math.Max(0, end - blank.Count)));
                stream.Seek(0, SeekOrigin.Begin);
                stream.Write(blank.Take(end).ToArray(), 0, end);
                return true;
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Null when the file cannot be read, which callers treat as "no size to report".
    /// </summary>
    static long? FileSize(string path)
    {
        try
        {
            return new FileInfo(path).Length;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Every narrated line goes through here; nothing is logged while Log is unset.
    /// </summary>
    void Emit(string line)
    {
        Log?.Invoke(line);
    }

    /// <summary>
    /// Bytes free on the volume of the folder, by default the temporary folder.
    /// </summary>
    public static long FreeBytes(string folder = null)
    {
        // A null folder means the temporary folder.
        return SyncFiles.FreeBytes(folder ?? Path.GetTempPath());
    }

    /// <summary>
    /// The tools shipped with the application: those with both a dump_X and a restore_X executable.
    /// </summary>
    public static HashSet<string> BundledTools()
    {
        return BundledTools(SyncToolRunner.ToolsFolder);
    }

    /// <summary>
    /// The tools a folder holds: those with both a dump_X and a restore_X executable.
    /// </summary>
    public static HashSet<string> BundledTools(string folder)
    {
        // For example, dump_16.exe next to restore_16.exe gives "16". A dump_ file without its
        // restore_ partner is skipped, and an unreadable folder gives an empty set.
        HashSet<string> tools = new HashSet<string>();

        List<string> dumps;
        try
        {
            dumps = Directory.EnumerateFiles(folder, "dump_*.exe").Select(path => Path.GetFileName(path)).ToList();
        }
        catch
        {
            return tools;
        }

        foreach (string name in dumps)
        {
            string tool = name.Substring("dump_".Length, name.Length - "dump_".Length - ".exe".Length); // between "dump_" and ".exe"
            if (File.Exists(Path.Combine(folder, "restore_" + tool + ".exe")))
            {
                tools.Add(tool);
            }
        }

        return tools;
    }
}
