/*
 * Connects a standalone DatabaseService worker for background sync jobs, keeps watch over slow
 * queries, and defines the change records used for undo and redo. OpenForSyncAsync loads the
 * stored credentials and resolves each password by its mode. It then decides whether startup
 * scripts may run and builds the connection parameters, rebuilding them for a local tunnel port
 * when the profile goes over SSH. Finally it runs the actual connect as a job on the worker's
 * serial queue, bounded by a time limit. Every failure path releases the tunnel and the worker
 * through ShutDownSync, so a result carries a worker only on success. QueryResponseWatch ticks
 * once a second on a timer thread and hands all UI work to the WPF dispatcher, using a pending
 * flag so at most one timeout prompt is queued or open at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GenerativeAI;
using GenerativeAI.Core;
using GenerativeAI.Types;
using GenerativeAI.Extensions;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Models;
using MelsaVel.Source.Models.Setting;
using MelsaVel.Source.Service.ConnectionSources;
using MelsaVel.Source.Service.Sync;
using MelsaVel.Source.Windows;
using MelsaVel.Source.Windows.Layout;
using MelsaVel.Source.Windows.Workspace;
using MelsaVel.Source.Windows.Workspace.Control;
using System.Diagnostics.CodeAnalysis;

namespace MelsaVel.Source.Service
{
    public partial class DatabaseService : IUndoRedo, PluginDelegate
    {
        /// <summary>
        /// Invoked when a database connection is opened or fails.
        /// </summary>
        /// <param name="ok">
        /// True when the connection is ready to use.
        /// </param>
        internal delegate void DatabaseConnectEventHandler(bool ok);
        internal delegate void StatusCallBack(string message);

        private static readonly object handOffLock = new object();

        /// <summary>
        /// Bounds the queued connect in OpenForSyncAsync, and the SSH tunnel wait when no prompt
        /// may be shown; once 60 seconds pass, the attempt reports Sync_server_too_long with no
        /// worker.
        /// </summary>
        private static readonly TimeSpan SyncConnectTimeout = TimeSpan.FromSeconds(60);

        // Watches one running query. When keep-alive is on and the reply takes longer than the query response timeout, it offers to wait or reconnect; a reconnect abandons the run.
        private sealed class QueryResponseWatch : IDisposable
        {
            /// <summary>
            /// Starts when the watch is constructed rather than in Start, so the timeout is
            /// measured from creation.
            /// </summary>
            private readonly Stopwatch elapsed = Stopwatch.StartNew();
            private readonly DatabaseService service;
            private readonly Threading.SerialQueue queue;
            private readonly QueryExecutor run;
            private readonly Func<bool> isCurrent;
            /// <summary>
            /// Captured at construction; when no WPF application exists it is null and every tick
            /// returns at once.
            /// </summary>
            private readonly Dispatcher dispatcher = Application.Current?.Dispatcher;
            private Timer timer;
            /// <summary>
            /// Volatile because Dispose may run on one thread while Tick runs on the timer thread.
            /// </summary>
            private volatile bool ended;
            /// <summary>
            /// Seconds on the elapsed clock when the user last chose to wait; a new prompt needs
            /// another full timeout after it. Example: with a 30 second timeout and a Wait answer
            /// at 31 seconds, the next prompt is due at 61 seconds.
            /// </summary>
            private double waitedAt;
            /// <summary>
            /// Holds 0 or 1: set by the one tick that wins the CompareExchange, and cleared when
            /// the prompt closes or cannot be shown.
            /// </summary>
            private int promptPending;
            /// <summary>
            /// Read and written only on the dispatcher thread, through ShowPrompt, PromptClosed and
            /// the close actions queued by Tick and Dispose.
            /// </summary>
            private AlertWindow prompt;

            // True while the database this watches is still the worker's current one and this run is still the workspace's latest.
            private bool IsLive => !service.IsShutdown && ReferenceEquals(service.Queue, queue) && isCurrent();

            /// <summary>
            /// Does not start timing callbacks; Start must be called, and isCurrent comes from the
            /// caller to report whether this run is still the latest.
            /// </summary>
            internal QueryResponseWatch(DatabaseService service, Threading.SerialQueue queue, QueryExecutor run, Func<bool> isCurrent)
            {
                this.service = service;
                this.queue = queue;
                this.run = run;
                this.isCurrent = isCurrent;
            }

            internal void Start()
            {
                // First tick after one second, then once a second until Dispose takes the timer
                // away.
                timer = new Timer(_ => Tick(), null, 1000, 1000);
            }

            /// <summary>
            /// Runs on a thread-pool timer thread, so everything touching windows goes through
            /// dispatcher.BeginInvoke.
            /// </summary>
            private void Tick()
            {
                if (ended || dispatcher == null)
                {
                    return;
                }
                // A prompt is pending or open, but the database was replaced or the run
                // superseded, so the prompt is closed; PromptClosed then sees the watch is not
                // live and clears the flag.
                if (Volatile.Read(ref promptPending) != 0 && !IsLive)
                {
                    dispatcher.BeginInvoke(new Action(() => prompt?.Close()));
                    return;
                }
                if (!IsLive)
                {
                    return;
                }

                // Read on every tick, so turning keep-alive off or changing the timeout affects a
                // query that is already running.
                var setting = AppDelegate.AppSetting;
                if (!setting.KeepConnectionAlive)
                {
                    return;
                }
                var timeout = setting.GetQueryResponseTimeout();
                // Example: timeout 30, waitedAt 0, elapsed 29.5 seconds returns here; at 30.2
                // seconds the tick goes on to try to raise a prompt.
                if (elapsed.Elapsed.TotalSeconds - Volatile.Read(ref waitedAt) < timeout)
                {
                    return;
                }
                // Only the tick that flips the flag from 0 to 1 queues the prompt; later ticks
                // return until it is cleared.
                if (Interlocked.CompareExchange(ref promptPending, 1, 0) != 0)
                {
                    return;
                }
                dispatcher.BeginInvoke(new Action(ShowPrompt));
            }

            private void ShowPrompt()
            {
                // Looks for the workspace window that owns this service, skipping the search when
                // the watch has ended or is no longer live.
                var workspace = ended || !IsLive ? null : Application.Current.Windows.OfType<WorkspaceWindow>().FirstOrDefault(window => window.OwnsDatabaseService(service));
                if (workspace == null || !workspace.IsLoaded)
                {
                    // No loaded owner window, so the flag is cleared and a later tick may try
                    // again.
                    Volatile.Write(ref promptPending, 0);
                    return;
                }
                // Yes is labelled Wait and No is labelled Reconnect; the alert is shown modeless
                // so the query keeps running and the timer or Dispose can close it.
                var alert = new AlertWindow(Localizer.Localized("Query_response_timeout_message"), Localizer.Localized("Warning"), new AlertOption
                {
                    ButtonType = MessageBoxButton.YesNo,
                    OkTitle = Localizer.Localized("Wait"),
                    NoTitle = Localizer.Localized("Reconnect"),
                    AllowEscapeToDismiss = true,
                    DatabaseSv = service,
                    AlertWidth = 520,
                    FocusOkButton = true
                })
                {
                    Owner = workspace,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    ShowActivated = false
                };
                // Fires however the alert closes, including Escape and the closes queued by Tick
                // and Dispose.
                alert.Closed += (_, _) => PromptClosed(alert, workspace);
                prompt = alert;
                alert.Show();
            }

            private void PromptClosed(AlertWindow alert, WorkspaceWindow workspace)
            {
                prompt = null;
                if (ended || !IsLive)
                {
                    Volatile.Write(ref promptPending, 0);
                    return;
                }
                // Reconnects only on a No answer while the workspace is still loaded and still
                // owns this service.
                if (alert.Result == MessageBoxResult.No && workspace.IsLoaded && workspace.OwnsDatabaseService(service))
                {
                    var before = service.Queue;
                    workspace.ReconnectConnection(service);
                    // Success of the reconnect is judged by the service getting a new queue; if
                    // the queue is unchanged, the code falls through and restarts the waiting
                    // period.
                    if (!ReferenceEquals(before, service.Queue))
                    {
                        // The watch is disposed first, so the timer stops and the service no
                        // longer points at it before the run is abandoned.
                        Dispose();
                        run.Abandon?.Invoke();
                        return;
                    }
                }
                // Reached after a Wait answer, a dismissal, or a reconnect that kept the same
                // queue; the next prompt is due one timeout from now.
                Volatile.Write(ref waitedAt, elapsed.Elapsed.TotalSeconds);
                Volatile.Write(ref promptPending, 0);
            }

            public void Dispose()
            {
                // Repeated calls return here at once.
                if (ended)
                {
                    return;
                }
                ended = true;
                // Exchange takes the timer out of the field so it is disposed only by the call
                // that got it.
                Interlocked.Exchange(ref timer, null)?.Dispose();
                // Clears the service's watch only while it still points at this one, so a newer
                // watch for a later run is left in place.
                Interlocked.CompareExchange(ref service.queryResponseWatch, null, this);
                // Closes any open prompt on the UI thread; its Closed handler then sees ended and
                // clears the pending flag.
                dispatcher?.BeginInvoke(new Action(() => prompt?.Close()));
            }
        }

        /// <summary>
        /// Connects a worker that exists only to run background jobs, notably the sql scheduler.
        /// </summary>
        /// <param name="isUnattended">
        /// True when no one is at the screen, so anything that would need an answer makes the attempt fail instead of waiting on a prompt nobody can see.
        /// </param>
        internal static async Task<SyncConnectResult> OpenForSyncAsync(MelsaVel.Source.Models.Connection settings, string databaseName, bool isUnattended, bool asks)
        {
            // Prompts are allowed only when the caller permits asking and someone is at the
            // screen.
            var mayAsk = asks && !isUnattended;
            // When no prompt is shown, a profile that asks for its passwords keeps the ones it was given instead of the stored ones.
            var keptDatabasePassword = settings.DatabasePassword;
            var keptServerPassword = settings.ServerPassword;
            // Load the stored credentials before any of the asks below.
            await MelsaVel.Source.Service.ConnectionService.PopulateConnectionCredentialsAsync(new List<MelsaVel.Source.Models.Connection> { settings });
            // With asks true, ASK_INITIAL passwords are instead requested further down when the
            // run is attended.
            if (asks == false)
            {
                if (settings.DatabasePasswordMode == (int)DatabaseConnectionType.ASK_INITIAL)
                {
                    settings.DatabasePassword = keptDatabasePassword;
                }
                if (settings.ServerPasswordMode == (int)ServerConnectionType.ASK_INITIAL)
                {
                    settings.ServerPassword = keptServerPassword;
                }
            }
            // An empty name falls back to the profile's default database, or to an empty string
            // when the profile has none.
            if (databaseName.Length == 0)
            {
                databaseName = settings.Database ?? "";
            }
            // A new worker built from these settings; it is returned only on success, and each
            // failure path shuts it down.
            var worker = new DatabaseService(settings) { DatabaseName = databaseName };
            // MySQL and MariaDB always get utf8mb4 and Postgres gets UTF8; other drivers use the
            // profile's own encoding.
            var sessionEncoding = settings.Driver() == SQLDriver.MySQL || settings.Driver() == SQLDriver.MariaDB
                ? "utf8mb4"
                : settings.Driver() == SQLDriver.Postgres ? "UTF8" : settings.DatabaseEncoding;
            // A non-ASCII database name on MySQL or MariaDB is chosen after connecting bare.
            var choosesAfterConnecting = (settings.Driver() == SQLDriver.MySQL || settings.Driver() == SQLDriver.MariaDB) && Sync.SyncCommandBuilder.IsAscii(databaseName) == false;
            // Example: for a MySQL database with a non-ASCII name, the connect uses an empty
            // database, and the queued job later switches with UseDatabase.
            var connectingDatabase = choosesAfterConnecting ? "" : databaseName;

            try
            {
                if (mayAsk)
                {
                    worker.AskForMissingSecret(ConnectionSecret.Server);
                }
                // SSH password handling applies only to SSH with password authentication, not to
                // private-key logins.
                if (settings.IsOverSSH == 1 && settings.IsUserPrivateKey == 0)
                {
                    if (settings.ServerPasswordMode == (int)ServerConnectionType.ASK_INITIAL)
                    {
                        if (isUnattended)
                        {
                            // An unattended run fails at once with a message, no worker and no
                            // authentication-failure flag.
                            return new SyncConnectResult(null, Localizer.Localized("Schedule_asks_ssh_password_every_time"), false);
                        }
                        if (asks)
                        {
                            // A null answer becomes an empty password; when asks is false, the
                            // password restored earlier is kept.
                            settings.ServerPassword = await Alert.RequestInput("Please enter server password for " + settings.Name + " to confirm action.", "Server password", new AlertOption { ButtonType = MessageBoxButton.OKCancel, AllowEscapeToDismiss = false, IsSecure = true }) ?? "";
                        }
                    }
                    else if (settings.ServerPasswordMode == (int)ServerConnectionType.NO_PASSWORD)
                    {
                        settings.ServerPassword = "";
                    }
                }

                if (mayAsk)
                {
                    worker.AskForMissingSecret(ConnectionSecret.Database);
                }
                // Starts from the populated or restored password; the switch may replace it, and
                // modes not listed keep it unchanged.
                var databasePassword = settings.DatabasePassword ?? "";
                switch (settings.DatabasePasswordMode)
                {
                    case (int)DatabaseConnectionType.ASK_INITIAL:
                        if (isUnattended)
                        {
                            return new SyncConnectResult(null, Localizer.Localized("Schedule_asks_password_every_time"), false);
                        }
                        if (asks)
                        {
                            databasePassword = await Alert.RequestInput("Please enter database password for " + settings.Name + " to confirm action.", "Database password", new AlertOption { ButtonType = MessageBoxButton.OKCancel, AllowEscapeToDismiss = false, IsSecure = true }) ?? "";
                            // The answer is also written back into the settings object, so it
                            // replaces the stored value there.
                            settings.DatabasePassword = databasePassword;
                        }
                        break;
                    case (int)DatabaseConnectionType.NO_PASSWORD:
                        databasePassword = "";
                        break;
                    // In this mode the stored password field holds a shell command, and its
                    // trimmed standard output becomes the password; it runs on the thread pool.
                    case (int)DatabaseConnectionType.CMD_COMMAND:
                        {
                            var passwordCommand = settings.DatabasePassword ?? "";
                            databasePassword = await Task.Run(() => DatabaseService.RunPasswordCommand(passwordCommand));
                            break;
                        }
                }

                // Decide whether the startup scripts of this profile may run.
                worker.StartupScriptDecision = await StartupScriptGate.DecideAsync(settings, null, mayAsk);
                // The startup bash script runs only for attended runs with a non-blank script that
                // the gate allows; errors are shown but do not stop the connect.
                if (!isUnattended
                    && string.IsNullOrWhiteSpace(settings.StartupBashScript) == false
                    && StartupScriptGate.Runs(settings, worker.StartupScriptDecision))
                {
                    var bashScript = settings.StartupBashScript.Trim();
                    var bashOutError = await Task.Run(() =>
                    {
                        try
                        {
                            // Item2 of the RunCommand result is taken as the script's error text;
                            // an exception's message is shown the same way.
                            return worker.RunCommand(bashScript).Item2;
                        }
                        catch (Exception error)
                        {
                            return error.Message;
                        }
                    });
                    if (string.IsNullOrWhiteSpace(bashOutError) == false)
                    {
                        Alert.ShowInMain(bashOutError, "Bash script error", new AlertOption { Owner = null });
                    }
                }

                // These parameters point straight at the database host and port; over SSH they are
                // rebuilt below for the local tunnel end.
                var databaseHost = settings.GetTrimmedDatabaseHost();
                var databasePort = settings.GetDatabasePort();
                var parameters = new ConnectionParams(
                    databaseHost, $"{databasePort}",
                    settings.tLSMode,
                    settings.tLSNegotiation, settings.TlsKeyPaths, settings.TlsKeyPassword,
                    settings.IsOverSSH == 1,
                    settings.GetTrimmedDatabaseUser(), databasePassword, connectingDatabase,
                    settings.DatabaseUserRole,
                    settings.Authenticator,
                    settings.DatabaseWarehouse,
                    sessionEncoding, settings.DriverVersion,
                    settings.GetOtherOptions(),
                    settings.DatabaseType,
                    settings.ServerNameIndication,
                    settings.UseSock
                );
                if (settings.IsOverSSH == 1)
                {
                    var tunnel = new SSH();
                    // Stored on the worker before connecting, so ShutDownSync can release the
                    // tunnel on any later failure.
                    worker.ssh = tunnel;
                    // Completes with a port above zero on success, or with zero, a message and an
                    // authentication flag on failure; continuations run asynchronously so awaiting
                    // code does not run inline on the SSH callback thread.
                    var tunnelReady = new TaskCompletionSource<(int port, string failure, bool authenticationFailure)>(TaskCreationOptions.RunContinuationsAsynchronously);
                    var sshParameters = new SSH.SSHParams(
                        settings.GetTrimmedServerHost(), settings.GetTrimmedServerPort(),
                        settings.IsUserPrivateKey,
                        settings.PrivateKeyData, settings.PrivateKeyPass,
                        settings.GetTrimmedServerUser(), settings.ServerPassword,
                        passphrase => ConnectionService.UpdateSSHPrivateKeyPassphrase(settings, passphrase),
                        mayAsk
                    );
                    _ = Task.Run(() =>
                    {
                        try
                        {
                            tunnel.Connect(sshParameters, (ok, message) =>
                            {
                                if (!ok)
                                {
                                    // An authentication failure is recognised only by the message
                                    // matching the localised wrong-credential text.
                                    var authenticationFailure = message == Localizer.Localized("Wrong_username_or_password");
                                    tunnelReady.TrySetResult((0, string.IsNullOrWhiteSpace(message) ? Localizer.Localized("Cant_connect_to_host") : message, authenticationFailure));
                                    return;
                                }
                                tunnel.Tunneling(
                                    "127.0.0.1", settings.GetDatabaseTunnelHost(), settings.GetDatabasePort(),
                                    port => tunnelReady.TrySetResult((port, "", false)),
                                    () => tunnelReady.TrySetResult((0, Localizer.Localized("Create_tunneling_failed"), false))
                                );
                            });
                        }
                        catch (Exception error)
                        {
                            // TrySetResult keeps only the first outcome, so an exception after a
                            // callback has already reported changes nothing.
                            tunnelReady.TrySetResult((0, error.Message, false));
                        }
                    });
                    // Only when no prompt may be shown is the tunnel wait bounded; with mayAsk
                    // true it waits without a limit.
                    if (mayAsk == false && await Task.WhenAny(tunnelReady.Task, Task.Delay(SyncConnectTimeout)) != tunnelReady.Task)
                    {
                        worker.ShutDownSync();
                        return new SyncConnectResult(null, Localizer.Localized("Sync_server_too_long"), false);
                    }
                    var (port, tunnelFailure, authenticationFailure) = await tunnelReady.Task;
                    // Zero means the tunnel failed; this is the only path that passes the
                    // authentication flag back to the caller.
                    if (port == 0)
                    {
                        worker.ShutDownSync();
                        return new SyncConnectResult(null, tunnelFailure, authenticationFailure);
                    }
                    // Every value is kept except the host and port, which become the local end of
                    // the tunnel.
                    parameters = new ConnectionParams(
                        settings.GetTunnelConnectionHost(port), $"{port}",
                        parameters.TLSMode,
                        parameters.TLSNegotiation,
                        parameters.TLSPaths,
                        parameters.TLSKeyPass,
                        true,
                        parameters.User, parameters.Pass, connectingDatabase,
                        parameters.DbUserRole,
                        parameters.Authenticator,
                        parameters.Warehouse,
                        parameters.DatabaseEncoding, parameters.DriverVersion,
                        parameters.OtherOptions,
                        parameters.DatabaseType,
                        parameters.ServerNameIndication,
                        parameters.UseSock
                    );
                }

                worker.p = parameters;
                string failure = null;
                var bootstrapReport = "";
                // All driver work runs on the worker's serial queue; failure and bootstrapReport
                // are set inside the job and read only after the job has completed.
                var connecting = worker.Queue.Enqueue(() =>
                {
                    // Creates the driver object that the check below relies on.
                    worker.InitDatabase(null);
                    worker.ssh?.AllowConnection();
                    if (worker.database == null)
                    {
                        failure = Localizer.Localized("Sync_cant_create_connection");
                        return;
                    }
                    if (worker.database.Connect(parameters) == false)
                    {
                        var error = worker.database.LastError();
                        // Uses the driver's last error, trimmed, or a generic message when that
                        // error is blank.
                        failure = string.IsNullOrWhiteSpace(error) ? Localizer.Localized("Sync_cant_create_connection") : error.Trim();
                        return;
                    }
                    if (choosesAfterConnecting)
                    {
                        var response = worker.database.UseDatabase(databaseName);
                        if (response.IsOk == false)
                        {
                            failure = string.IsNullOrWhiteSpace(response.Message) ? Localizer.Localized("Sync_cant_create_connection") : response.Message.Trim();
                            return;
                        }
                    }
                    // Cleared only after the connect and any database switch have both succeeded.
                    worker.IsDisconnected = false;
                    // Startup SQL is split into statements and run one by one; a null result is
                    // skipped, and a Status of 1 is collected without stopping later statements or
                    // failing the connection.
                    if (string.IsNullOrWhiteSpace(settings.StartupCommands) == false && StartupScriptGate.Runs(settings, worker.StartupScriptDecision))
                    {
                        List<string> errorCommands = new List<string>();
                        var commands = worker.GetSplitingQueries(settings.StartupCommands.Trim());
                        foreach (var command in commands)
                        {
                            var temp = worker.database.AvailableConnection()?.Execute(new QueryParams(command, QueryType.Data, "", null, QuerySyntax.Command));
                            if (temp == null)
                            {
                                continue;
                            }

                            if (temp.Status == 1)
                            {
                                errorCommands.Add(temp.Message);
                            }
                        }
                        // Unattended runs return the collected errors with the worker in
                        // bootstrapReport; attended runs show them in an alert instead.
                        if (errorCommands.Count > 0 & isUnattended)
                        {
                            bootstrapReport = "Bootstrap command error: " + string.Join("\n", errorCommands);
                        }
                        else if (errorCommands.Count > 0)
                        {
                            Alert.ShowInMain(string.Join("\n", errorCommands), "Bootstrap command error");
                        }
                    }
                });
                // The connect job gets SyncConnectTimeout; on timeout the caller gets no worker
                // while the job keeps running on the queue.
                if (await Task.WhenAny(connecting, Task.Delay(SyncConnectTimeout)) != connecting)
                {
                    // The abandoned attempt shuts the worker down once it finishes, and its failure is observed there.
                    _ = connecting.ContinueWith(task =>
                    {
                        _ = task.Exception;
                        worker.ShutDownSync();
                    }, TaskScheduler.Default);
                    return new SyncConnectResult(null, Localizer.Localized("Sync_server_too_long"), false);
                }
                // Rethrows any exception from the job, which the catch below turns into a failed
                // result.
                await connecting;
                if (failure != null)
                {
                    worker.ShutDownSync();
                    return new SyncConnectResult(null, failure, false);
                }
                // Success: the worker plus bootstrapReport, which is empty unless an unattended
                // run hit failing startup commands.
                return new SyncConnectResult(worker, bootstrapReport, false);
            }
            catch (Exception error)
            {
                // Any exception from prompts, the password command or the queued job ends here,
                // and the worker and its tunnel are released.
                worker.ShutDownSync();
                return new SyncConnectResult(null, error.Message, false);
            }
        }

        /// <summary>
        /// Releases a sync worker, including the tunnel it never handed to a workspace window.
        /// </summary>
        private void ShutDownSync()
        {
            // The tunnel is shut down before the service; ssh is null for direct connections.
            ssh?.Shutdown();
            Shutdown();
        }

        private static string RunPasswordCommand(string command)
        {
            var process = new Process();
            // Runs the command through cmd.exe /C in a hidden window, with both output streams
            // redirected.
            process.StartInfo = new ProcessStartInfo
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                FileName = "cmd.exe",
                Arguments = $"/C {command}",
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            };
            using (process)
            {
                process.Start();
                // Standard error is read asynchronously; no ErrorDataReceived handler is attached
                // here, so its lines are discarded.
                process.BeginErrorReadLine();
                // Standard output is read to the end before WaitForExit, so a full output pipe
                // cannot block the child process. Standard error is drained in the background.
                var rawPassword = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Trimming removes the trailing line break, so output of "secret" followed by a
                // newline becomes "secret".
                return (rawPassword ?? "").Trim();
            }
        }
        public delegate void UndoRedoUIEventHandler(IChangeObject changeObject);
    }

    /// <summary>
    /// Records one action on a single SQL item; table index -1 and null table name and primary keys
    /// are the defaults when they are not given.
    /// </summary>
    public struct ItemChangeObject : IChangeObject
    {
        public ActionType Action { get;  }
        public SQLItem Item { get; }
        public int TableIndex { get; }
        public string TableName { get;  }
        public List<string> TablePrimary { get; }
        public ItemChangeObject(SQLItem item, ActionType action, int tableIndex = -1, string tableName = null, List<string> tablePrimary = null)
        {
            this.Action = action;
            this.Item = item;
            this.TableIndex = tableIndex;
            this.TableName = tableName;
            this.TablePrimary = tablePrimary;
        }
    }

    /// <summary>
    /// Groups several item changes under one action so they can be handled together.
    /// </summary>
    public struct MultiItemsChangeObject : IChangeObject
    {
        public ActionType Action { get; }
        public List<ItemChangeObject> Objects { get; }

        public MultiItemsChangeObject(List<ItemChangeObject> objects, ActionType action)
        {
            this.Action = action;
            this.Objects = objects;
        }
    }

    /// <summary>
    /// Records one row or cell edit; the row index defaults to -1, and the restore, metadata and
    /// hex flags default to false or null.
    /// </summary>
    public struct RowChangeObject : IChangeObject
    {
        public ActionType Action { get; }
        public SQLItem Item { get; }
        public RowType RowType { get; }
        public RowInterface Row { get; }
        public ColumnInterface Column { get; }
        public string Value { get; }
        public string Constant { get; }
        public int RowIndex { get; }
        public bool RestoreOriginal { get; }
        internal object CellMetadata { get; }
        public bool HexValue { get; }
        public RowChangeObject(SQLItem item, RowType rowType, RowInterface row, ColumnInterface column, ActionType action, string value = null, string constant = null, int rowIndex = -1, bool restoreOriginal = false, object cellMetadata = null, bool hexValue = false)
        {
            this.Item = item;
            this.RowType = rowType;
            this.Row = row;
            this.Column = column;
            this.Value = value;
            this.Constant = constant;
            this.RowIndex = rowIndex;
            this.Action = action;
            this.RestoreOriginal = restoreOriginal;
            this.CellMetadata = cellMetadata;
            this.HexValue = hexValue;
        }
    }

    /// <summary>
    /// At construction it collects the distinct pairs of item and row type, matching items with
    /// SQLItem.Compare. Example: three changes on one item's data rows and one on its structure
    /// rows give two targets.
    /// </summary>
    public struct MultiRowsChangeObject : IChangeObject
    {
        private readonly ActionType action;
        private readonly List<RowChangeObject> objects;
        private readonly List<(SQLItem Item, RowType RowType)> Targets;
        public readonly ActionType Action => action;
        public readonly List<RowChangeObject> Objects => objects;

        public MultiRowsChangeObject(List<RowChangeObject> objects, ActionType action)
        {
            this.objects = objects;
            this.action = action;
            this.Targets = new List<(SQLItem Item, RowType RowType)>();
            foreach (var change in objects)
            {
                if (this.Targets.Any(target => target.RowType == change.RowType && target.Item.Compare(change.Item)))
                {
                    continue;
                }
                this.Targets.Add((change.Item, change.RowType));
            }
        }

        public bool Contains(SQLItem item, RowType rowType)
        {
            // A default-constructed struct has null Targets, and the null-conditional call with ==
            // true makes Contains return false then.
            return this.Targets?.Any(target => target.RowType == rowType && target.Item.Compare(item)) == true;
        }
    }

    /// <summary>
    /// Always reports Modified and holds nested changes of any kind.
    /// </summary>
    public readonly struct GroupChangeObject : IChangeObject
    {
        public ActionType Action => ActionType.Modified;
        public List<IChangeObject> Changes { get; }

        public GroupChangeObject(List<IChangeObject> changes)
        {
            this.Changes = changes;
        }
    }

    /// <summary>
    /// Always reports Modified; any state beyond the item lives inside the Restore callback rather
    /// than in fields.
    /// </summary>
    public readonly struct StateChangeObject : IChangeObject
    {
        public ActionType Action => ActionType.Modified;
        public SQLItem Item { get; }
        public Func<StateChangeObject> Restore { get; }

        public StateChangeObject(SQLItem item, Func<StateChangeObject> restore)
        {
            this.Item = item;
            this.Restore = restore;
        }
    }

    /// <summary>
    /// Per-row snapshot of the ordinal column, its value and constant, and the AfterColumn name.
    /// </summary>
    public readonly struct StructurePositionRowState
    {
        public RowInterface Row { get; }
        public ColumnInterface OrdinalColumn { get; }
        public string OrdinalValue { get; }
        public string OrdinalConstant { get; }
        public string AfterColumn { get; }

        public StructurePositionRowState(RowInterface row, ColumnInterface ordinalColumn, string ordinalValue, string ordinalConstant, string afterColumn)
        {
            Row = row;
            OrdinalColumn = ordinalColumn;
            OrdinalValue = ordinalValue;
            OrdinalConstant = ordinalConstant;
            AfterColumn = afterColumn;
        }
    }

    /// <summary>
    /// Pairs the per-row position snapshots with the full row order of the structure.
    /// </summary>
    public readonly struct StructurePositionChangeObject : IChangeObject
    {
        public ActionType Action => ActionType.Modified;
        public SQLItem Item { get; }
        public List<StructurePositionRowState> Rows { get; }
        public List<RowInterface> StructureOrder { get; }

        public StructurePositionChangeObject(SQLItem item, List<StructurePositionRowState> rows, List<RowInterface> structureOrder)
        {
            Item = item;
            Rows = rows;
            StructureOrder = structureOrder;
        }
    }

    /// <summary>
    /// Carries the service, the reason, the scope and whether finalizing the changes succeeded.
    /// </summary>
    public sealed class DatabaseChangesFinalizedEventArgs : EventArgs
    {
        public DatabaseService DatabaseSv { get; }
        public DatabaseFinalizeReason Reason { get; }
        public DatabaseChangeFinalizeScope Scope { get; }
        public bool Success { get; }

        public DatabaseChangesFinalizedEventArgs(
            DatabaseService databaseSv,
            DatabaseFinalizeReason reason,
            DatabaseChangeFinalizeScope scope,
            bool success)
        {
            DatabaseSv = databaseSv;
            Reason = reason;
            Scope = scope;
            Success = success;
        }
    }

}
