/*
 * Gives the database service undo and redo for row edits, inserts, deletes and structure position
 * changes, and lets one service hand its running connection to another so a data transfer can
 * continue in the background. Undo and redo work through two stacks: undoing a change pushes its
 * inverse onto the redo stack, and redoing pushes onto the undo stack. After a hand-off, each
 * service's driver, tunnel and serial queue have been swapped. ExecutionOwner then looks at the
 * serial queue the code is running on and picks the service that now owns that queue, and most
 * state properties read through it. PrepareTransfer, StopTransfer and
 * CreateTransferConnectionAsync record a server session id and kill a running transfer through a
 * second, separate connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service.ConnectionSources;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQLite;
using MelsaVel.Source.Drivers.Mongo;
using MelsaVel.Source.Drivers.DuckDB;
using MelsaVel.Source.Drivers.Athena;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Windows;
using MelsaVel.Source.Windows.Workspace.Control;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Threading;
using System.Threading;

namespace MelsaVel.Source.Service
{
    public partial class DatabaseService : IUndoRedo, PluginDelegate
    {
        #region Properties
        //Undo redo

        private Stack<IChangeObject> _UndoActionsCollection = new Stack<IChangeObject>();
        /// <summary>
        /// Redo entries are only ever pushed here by UndoMultiRowsChange, and popped by the caller
        /// that dispatches redo.
        /// </summary>
        private Stack<IChangeObject> _RedoActionsCollection = new Stack<IChangeObject>();

        /// <summary>
        /// Maps a serial queue that this service gave away, or received, to the service that owns
        /// it now. The reference is weak, so a collected owner makes ExecutionOwner return null
        /// instead of keeping that service alive.
        /// </summary>
        private readonly Dictionary<SerialQueue, WeakReference<DatabaseService>> handedOffQueues = [];
        /// <summary>
        /// Holds the drivers this service gave up in HandOffRunningWork. Each one is added before
        /// the swap.
        /// </summary>
        private readonly List<DatabaseInterface> handedOffDatabases = [];
        private SerialQueue serialQueue = new SerialQueue();

        private void RedoStructurePositionChange(StructurePositionChangeObject change)
        {
            // The current ordinal and position of the same rows are captured before they are
            // overwritten. Pushing that snapshot onto the undo stack lets a later undo put back
            // exactly what this redo replaced.
            StructurePositionChangeObject redoChange = CaptureStructurePositionChange(change.Item, change.Rows.Select(state => state.Row));
            ApplyStructurePositionChange(change);
            _UndoActionsCollection.Push(redoChange);
        }

        /// <summary>
        /// Writes each row's saved ordinal and AfterColumn back. Rows that already exist are sent
        /// to the item in one batch. Rows that are still pending inserts are re-registered one by
        /// one, because they take a different path on the item.
        /// </summary>
        private static void ApplyStructurePositionChange(StructurePositionChangeObject change)
        {
            List<RowInterface> changedRows = new();
            List<RowInterface> newRows = new();
            foreach (StructurePositionRowState state in change.Rows)
            {
                // A non-empty constant takes precedence over a plain value, so an ordinal held as
                // a constant expression is restored as a constant.
                if (!string.IsNullOrEmpty(state.OrdinalConstant))
                {
                    state.Row.UpdateConstant(state.OrdinalConstant, state.OrdinalColumn.Index);
                }
                else
                {
                    state.Row.Update(state.OrdinalValue, state.OrdinalColumn.Index);
                }

                state.Row.AfterColumn = state.AfterColumn;

                if (!state.Row.WillInsert)
                {
                    changedRows.Add(state.Row);
                }
                else
                {
                    newRows.Add(state.Row);
                }
            }

            // Copies the saved structure order, or clears the override when the snapshot held none
            // (null).
            change.Item.ColumnDisplayOrderOverride = change.StructureOrder?.ToList();
            change.Item.AddUpdateRows(changedRows, RowType.Structure);
            foreach (RowInterface row in newRows)
            {
                change.Item.AddUpdateRow(RowType.Structure, row);
            }
        }

        //Undo
        private void UndoMultiRowsChange(MultiRowsChangeObject undo)
        {
            // Only Add, Modified and Delete are handled. Any other action is dropped without
            // pushing a redo entry.
            if (undo.Action == ActionType.Add)
            {
                List<RowChangeObject> changes = AddInsertMultiRowsUndo(undo);
                _RedoActionsCollection.Push(new MultiRowsChangeObject(changes, undo.Action));
            }
            else if (undo.Action == ActionType.Modified)
            {
                List<RowChangeObject> changes = AddEditMultiRowsUndoRedo(undo);
                _RedoActionsCollection.Push(new MultiRowsChangeObject(changes, undo.Action));
            }
            else if (undo.Action == ActionType.Delete)
            {
                // Undoing a delete uses the same path as redoing an insert: the row's delete mark
                // is cleared, or it is inserted again.
                List<RowChangeObject> changes = AddInsertMultiRowsRedo(undo);
                _RedoActionsCollection.Push(new MultiRowsChangeObject(changes, undo.Action));
            }
        }
        //Redo
        private void RedoMultiRowsChange(MultiRowsChangeObject redo)
        {
            if (redo.Action == ActionType.Add)
            {
                List<RowChangeObject> changes = AddInsertMultiRowsRedo(redo);
                _UndoActionsCollection.Push(new MultiRowsChangeObject(changes, redo.Action));
            }
            else if (redo.Action == ActionType.Modified)
            {
                List<RowChangeObject> changes = AddEditMultiRowsUndoRedo(redo);
                _UndoActionsCollection.Push(new MultiRowsChangeObject(changes, redo.Action));
            }
            else if (redo.Action == ActionType.Delete)
            {
                // Redoing a delete mirrors undoing an insert: pending inserts are removed and
                // stored rows are marked for deletion.
                List<RowChangeObject> changes = AddInsertMultiRowsUndo(redo);
                _UndoActionsCollection.Push(new MultiRowsChangeObject(changes, redo.Action));
            }
        }



        /// <summary>
        /// Swaps old and new data on every edited cell and returns the inverse changes in the same
        /// order as the input. An empty input returns the same list instance.
        /// </summary>
        private List<RowChangeObject> AddEditMultiRowsUndoRedo(MultiRowsChangeObject dataObject)
        {
            if (dataObject.Objects.Count == 0) { return dataObject.Objects; }
            RowChangeObject[] undos = new RowChangeObject[dataObject.Objects.Count];
            // Changes are grouped by item and row type so that RowsForUndo is called once per
            // group. The original index travels with each change. Example: input [A1, B1, A2]
            // makes group A with indices 0 and 2 and group B with index 1, and the results land
            // back in slots 0, 1 and 2.
            foreach (var edited in dataObject.Objects
                .Select((change, index) => (change, index))
                .GroupBy(entry => (entry.change.Item, entry.change.RowType)))
            {
                SQLItem item = edited.Key.Item;
                RowType type = edited.Key.RowType;
                var entries = edited.ToList();
                Dictionary<RowInterface, RowInterface> rows = item.RowsForUndo(entries.Select(entry => entry.change.Row), type);
                foreach (var entry in entries)
                {
                    var (row, oldData, newData, modified, rawValue, rawValueChanged) = ApplyEditRowUndoRedo(entry.change, rows[entry.change.Row]);
                    // The row index is reset to -1 for edits. Only insert and delete entries carry
                    // a position.
                    undos[entry.index] = new RowChangeObject(entry.change.Item, entry.change.RowType, row, entry.change.Column, entry.change.Action, oldData, newData, -1, modified, rawValue, rawValueChanged);
                }

                // Each group's rows are registered once, after all of its cells have been applied.
                RegisterEditedRows(item, type, rows.Values);
            }

            return undos.ToList();
        }

        private List<RowChangeObject> AddInsertMultiRowsUndo(MultiRowsChangeObject dataObject)
        {
            if (dataObject.Objects.Count == 0) { return dataObject.Objects; }
            // The item of the first change is used for every change in the batch, so one batch is
            // expected to target a single item.
            SQLItem item = dataObject.Objects[0].Item;
            List<RowChangeObject> insertUndos = new List<RowChangeObject>();
            foreach (RowChangeObject inserted in dataObject.Objects)
            {
                RowInterface r = item.RowForUndo(inserted.Row, inserted.RowType);
                // A row that was never saved is just dropped from the pending inserts. A stored
                // row is instead marked for deletion and queued as an update.
                if (r.WillInsert)
                {
                    item.RemoveInsertRow(inserted.RowType, r);
                }
                else
                {
                    r.WillDelete = true;
                    item.AddUpdateRow(inserted.RowType, r);
                }
                // RowIndex is kept so that the matching redo can put the row back at the same
                // position.
                insertUndos.Add(new RowChangeObject(inserted.Item, inserted.RowType, r, inserted.Column, inserted.Action, rowIndex: inserted.RowIndex));
            }
            return insertUndos;
        }

        private List<RowChangeObject> AddInsertMultiRowsRedo(MultiRowsChangeObject dataObject)
        {
            if (dataObject.Objects.Count == 0) { return dataObject.Objects; }
            SQLItem item = dataObject.Objects[0].Item;
            List<RowChangeObject> insertRedos = new List<RowChangeObject>();
            foreach (RowChangeObject inserted in dataObject.Objects)
            {
                RowInterface r = item.RowForUndo(inserted.Row, inserted.RowType);
                if (r.WillInsert)
                {
                    // Pending inserts go back at their recorded index. Stored rows only lose their
                    // delete mark.
                    item.AddInsertRow(inserted.RowType, r, inserted.RowIndex);
                }
                else
                {
                    r.WillDelete = false;
                    item.AddUpdateRow(inserted.RowType, r);
                }
                insertRedos.Add(new RowChangeObject(inserted.Item, inserted.RowType, r, inserted.Column, inserted.Action,rowIndex: inserted.RowIndex));
            }
            return insertRedos;
        }

        public bool IsUndoPossible => _UndoActionsCollection.Count > 0;

        public bool IsRedoPossible => _RedoActionsCollection.Count > 0;

        internal event DatabaseConnectEventHandler DatabaseConnect;
        internal event StatusCallBack StatusCb;
        internal event EventHandler UpdateTaskbarProgress;
        internal event EventHandler TrafficCb;
        internal event EventHandler TaskCb;
        internal event EventHandler ExecuteCb;
        internal event EventHandler RunPlugin;
        internal event EventHandler DatabaseDisconnected;
        #endregion Properties

        #region Properties - delegate to serialQueue
        /// <summary>
        /// When the owning service has been collected, the transfer counts as stopped and the
        /// connection as not a transfer connection.
        /// </summary>
        private bool TransferStopped => ExecutionOwner?.transferStopped ?? true;
        private bool IsTransferConnection => ExecutionOwner?.isTransferConnection ?? false;

        /// <summary>
        /// Decides which service the current code acts for. Code not running on a serial queue,
        /// running on this service's own queue, or running on an unknown queue acts for this
        /// service. Code running on a handed-off queue acts for that queue's recorded owner, or for
        /// nobody (null) once the owner is gone.
        /// </summary>
        private DatabaseService ExecutionOwner
        {
            get
            {
                SerialQueue q = SerialQueue.Current;
                lock (handOffLock)
                {
                    return q == null || ReferenceEquals(q, serialQueue) ||
                        !handedOffQueues.TryGetValue(q, out WeakReference<DatabaseService> reference)
                            ? this : reference.TryGetTarget(out DatabaseService owner) ? owner : null;
                }
            }
        }

        /// <summary>
        /// Swaps the live connection state with another service, so work already queued on this
        /// service's connection keeps running under the other service. This service continues on
        /// the other's connection. Both sides must be connected and not shut down.
        /// </summary>
        internal void HandOffRunningWork(DatabaseService other)
        {
            lock (handOffLock)
            {
                if (isShutdown || isDisconnected || other.isShutdown || other.isDisconnected)
                {
                    throw new InvalidOperationException(Localizer.Localized("The_workspace_is_disconnected"));
                }

                // The current driver is recorded before the swap moves it to the other service.
                if (driver != null) { handedOffDatabases.Add(driver); }
                // Task and traffic callbacks are unsubscribed before the swap and subscribed again
                // after it. Each queue and tunnel then reports to its new owner instead of the
                // service it came from.
                serialQueue.TaskCb -= UpdateTask;
                other.serialQueue.TaskCb -= other.UpdateTask;
                if (ssh != null) { ssh.TrafficCb -= ReportTraffic; }
                if (other.ssh != null) { other.ssh.TrafficCb -= other.ReportTraffic; }
                (other.driver, driver) = (driver, other.driver);
                (other.p, p) = (p, other.p);
                (other.ssh, ssh) = (ssh, other.ssh);
                (other.serialQueue, serialQueue) = (serialQueue, other.serialQueue);
                (other.transferStopped, transferStopped) = (transferStopped, other.transferStopped);
                (other.TransferCancelQuery, TransferCancelQuery) = (TransferCancelQuery, other.TransferCancelQuery);
                // The service that received the running work becomes the transfer connection. This
                // service returns to foreground use.
                other.isTransferConnection = true;
                isTransferConnection = false;
                // The metadata lists are shared by reference, so both services see the same
                // tables, schemas, databases, functions and sequences.
                other.Tables = Tables;
                other.Schemas = Schemas;
                other.Databases = Databases;
                other.Functions = Functions;
                other.Sequences = Sequences;
                // Each service records the queue it handed over, keyed to the service that now
                // owns it. For example, after the swap this service's former queue maps to the
                // other service, so code of this service still running there resolves
                // ExecutionOwner to the other.
                handedOffQueues[other.serialQueue] = new WeakReference<DatabaseService>(other);
                other.handedOffQueues[serialQueue] = new WeakReference<DatabaseService>(this);
                serialQueue.TaskCb += UpdateTask;
                other.serialQueue.TaskCb += other.UpdateTask;
                if (ssh != null) { ssh.TrafficCb += ReportTraffic; }
                if (other.ssh != null) { other.ssh.TrafficCb += other.ReportTraffic; }
            }
            // The queue length minus pending pings is reported as the task count, floored at zero,
            // for both services after the swap.
            TaskCb?.Invoke(Math.Max(0, serialQueue.Count - serialQueue.PingCount), null);
            UpdateTaskbar();
            other.TaskCb?.Invoke(Math.Max(0, other.serialQueue.Count - other.serialQueue.PingCount), null);
        }

        /// <summary>
        /// Shutdown is queued instead of called, so it runs only after the work already waiting on
        /// the queue.
        /// </summary>
        internal void ShutDownWhenIdle() => serialQueue.Enqueue(Shutdown);

        /// <summary>
        /// Marks the owning service's connection as a running transfer and prepares a server-side
        /// kill statement for it. When another service owns the current queue, the call is
        /// forwarded to that owner.
        /// </summary>
        internal void PrepareTransfer()
        {
            DatabaseService owner = ExecutionOwner;
            if (!ReferenceEquals(owner, this))
            {
                owner?.PrepareTransfer();
                return;
            }
            transferStopped = false;
            isTransferConnection = true;
            string identity = null;
            string cancellation = null;
            // Only MySQL, MariaDB, the PostgreSQL family and SQL Server get a way to look up a
            // session. Every other driver leaves both strings null, so no cancel query is stored.
            switch(driver?.Driver())
            {
            case SQLDriver.MySQL:
            case SQLDriver.MariaDB: identity = "SELECT CONNECTION_ID()"; cancellation = "KILL CONNECTION {0}"; break;
            case SQLDriver.PostgreSQL:
            case SQLDriver.Greenplum:
            case SQLDriver.Redshift: identity = "SELECT pg_backend_pid()"; cancellation = "SELECT pg_terminate_backend({0})"; break;
            case SQLDriver.MicrosoftSQLServer: identity = "SELECT @@SPID"; cancellation = "KILL {0}"; break;
            }

            TransferCancelQuery = null;
            if (identity is null) { return; }
            // The session id is read from the first cell of the first row. If the reply is missing
            // or does not parse as a long, no cancel query is kept. Example: session 42 on MySQL
            // gives "KILL CONNECTION 42".
            var answer = database?.AvailableConnection()?.Execute(new(identity));
            if (answer != null && answer.Rows.Count > 0 &&
                long.TryParse(answer.Rows[0].Raw(0), out long session) &&
                ExecutionOwner is { } current)
            {
                current.TransferCancelQuery = string.Format(cancellation, session);
            }
        }

        /// <summary>
        /// Sets this service's own field, not the execution owner's.
        /// </summary>
        internal void EndForegroundTransfer() => isTransferConnection = false;

        private void ReportDisconnected()
        {
            // Owners that were already shut down do not raise the event, so a deliberate shutdown
            // is not reported as a lost connection.
            if (ExecutionOwner is { } owner && !owner.isShutdown)
            {
                owner.DatabaseDisconnected?.Invoke(owner, null);
            }
        }

        /// <summary>
        /// Sets the stop flag and then interrupts whatever the engine allows. Embedded engines and
        /// Mongo are interrupted in process. Server engines are stopped by a kill statement sent
        /// over a second connection, since the transfer's own connection is busy.
        /// </summary>
        internal void StopTransfer()
        {
            transferStopped = true;
            ConnectionInterface connection = driver?.Connection();
            if (connection is SLConnection sqlite && sqlite.Pt != IntPtr.Zero)
            {
                sqlite3_interrupt(sqlite.Pt);
            }
            if (connection is MGConnection mongo)
            {
                mongo.CancelMongoScript();
            }
            if (connection is DUConnection duckdb && duckdb.Pt?.State == ConnectionState.Open)
            {
                duckdb.Pt.NativeConnection.Interrupt();
            }
            // Without a kill statement, the only remaining way to stop the transfer is to close
            // the SSH tunnel under it. When there is no tunnel, nothing more is done.
            if (TransferCancelQuery is null)
            {
                ssh?.Shutdown();
                return;
            }
            // The kill runs in the background on a separate connection, which is shut down whether
            // or not the kill succeeded. Failures are only logged. The task is stored in
            // TransferCancellation.
            TransferCancellation = Task.Run(async () =>
            {
                DatabaseService cancellation = null;
                try
                {
                    cancellation = await CreateTransferConnectionAsync();
                    await cancellation.Queue.Enqueue((Action)(() =>
                        cancellation.ExecuteQuery(new(TransferCancelQuery))));
                }
                catch (Exception ex)
                {
                    AppDelegate.Logger("Transfer cancellation failed: " + ex.Message);
                }
                finally
                {
                    cancellation?.Shutdown();
                }
            });
        }

        /// <summary>
        /// Opens a new service on the same connection settings, database and schema, with its own
        /// SSH tunnel when needed. It is returned connected, with any startup commands already run.
        /// A single 60-second deadline covers both the tunnel and the database connect. On any
        /// failure, the partly built worker is shut down and the exception is rethrown.
        /// </summary>
        internal async Task<DatabaseService> CreateTransferConnectionAsync(Func<bool> stopped = null)
        {
            // Due to operator precedence, missing connection parameters always throw. A shut down
            // or disconnected workspace throws only while the transfer has not been stopped, so
            // the kill connection can still be opened after a stop.
            if (!transferStopped && (isShutdown || isDisconnected) || p == null)
            {
                throw new InvalidOperationException(Localizer.Localized("The_workspace_is_disconnected"));
            }
            // A settings object with no raw entries is shared as it is. Otherwise a clone is used,
            // and the source id is copied over explicitly.
            Connection settings = connection.Raw.Count == 0 ? connection : connection.Clone();
            settings.SourceID = connection.SourceID;
            DatabaseService worker = new DatabaseService(settings)
            {
                DatabaseName = DatabaseName,
                SchemaName = SchemaName,
                isTransferConnection = true,
                StartupScriptDecision = StartupScriptDecision
            };
            // The constructor starts a ping timer; the worker stops it.
            worker.timer?.Stop();
            ConnectionParams parameters = p;
            // Parameters are copied, with the current DatabaseName in place of the original
            // database and fresh copies of the TLS path and option lists.
            worker.p = new ConnectionParams(parameters.Host, parameters.Port, parameters.TLSMode, parameters.TLSNegotiation,
                [.. parameters.TLSPaths], parameters.TLSKeyPass, parameters.IsOverSSH, parameters.User, parameters.Pass, DatabaseName,
                parameters.DbUserRole, parameters.Authenticator, parameters.Warehouse, parameters.DatabaseEncoding, parameters.DriverVersion,
                [.. parameters.OtherOptions], parameters.DatabaseType, parameters.ServerNameIndication, parameters.UseSock);
            try
            {
                Task deadline = Task.Delay(TimeSpan.FromSeconds(60));
                if (parameters.IsOverSSH)
                {
                    SSH tunnel = new SSH();
                    worker.ssh = tunnel;
                    tunnel.TrafficCb += worker.ReportTraffic;
                    // Continuations run asynchronously, so the awaiting code does not continue
                    // inline on the SSH callback thread. A failed login, a failed tunnel or an
                    // exception all fault the task. TrySet calls keep a late second result
                    // harmless.
                    TaskCompletionSource<int> ready = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
                    SSH.SSHParams sshParameters = new SSH.SSHParams(settings.GetTrimmedServerHost(), settings.GetTrimmedServerPort(), settings.IsUserPrivateKey, settings.PrivateKeyData, settings.PrivateKeyPass, settings.GetTrimmedServerUser(), settings.ServerPassword, null);
                    _ = Task.Run(() =>
                    {
                        try
                        {
                            tunnel.Connect(sshParameters, (ok, message) =>
                            {
                                if (!ok) { ready.TrySetException(new InvalidOperationException(message)); return; }
                                tunnel.Tunneling("127.0.0.1", settings.GetTrimmedDatabaseHost(), settings.GetDatabasePort(),
                                    (port) => ready.TrySetResult(port), () => ready.TrySetException(new InvalidOperationException(Localizer.Localized("Cant_connect_to_host"))));
                            });
                        }
                        catch (Exception ex)
                        {
                            ready.TrySetException(ex);
                        }
                    });
                    if (await Task.WhenAny(ready.Task, deadline) != ready.Task)
                    {
                        throw new TimeoutException(Localizer.Localized("Background_connection_timeout"));
                    }
                    int port = await ready.Task;
                    // Once the tunnel is up, the worker connects to the local forwarded port
                    // instead of the remote host.
                    worker.p = new ConnectionParams("127.0.0.1", port.ToString(), parameters.TLSMode, parameters.TLSNegotiation,
                        [.. parameters.TLSPaths], parameters.TLSKeyPass, true, parameters.User, parameters.Pass, DatabaseName,
                        parameters.DbUserRole, parameters.Authenticator, parameters.Warehouse, parameters.DatabaseEncoding, parameters.DriverVersion,
                        [.. parameters.OtherOptions], parameters.DatabaseType, parameters.ServerNameIndication, parameters.UseSock);
                }
                // Connecting runs on the worker's own queue, so the driver is created and used on
                // that queue. Shutdown and the optional stop callback are checked before
                // connecting, after connecting, and before each startup command.
                Task connecting = worker.Queue.Enqueue(() =>
                {
                    if (worker.isShutdown || stopped?.Invoke() == true) { throw new OperationCanceledException(); }
                    worker.InitDatabase();
                    worker.ssh?.AllowConnection();
                    if (worker.database == null || !worker.database.Connect(worker.p))
                    {
                        throw new InvalidOperationException(worker.database?.LastError() ?? "Unable to connect.");
                    }
                    if (worker.isShutdown || stopped?.Invoke() == true) { throw new OperationCanceledException(); }
                    if (!string.IsNullOrWhiteSpace(settings.StartupCommands) &&
                        MelsaVel.Source.Service.ConnectionSources.StartupScriptGate.Runs(settings, worker.StartupScriptDecision))
                    {
                        foreach (string command in worker.GetSplitingQueries(settings.StartupCommands))
                        {
                            if (stopped?.Invoke() == true) { throw new OperationCanceledException(); }
                            QueryResultInterface result = worker.ExecuteQuery(new(command));
                            // A status of 1 is treated as a failed startup command and aborts the
                            // connection.
                            if (result.Status == 1) { throw new InvalidOperationException(result.Message); }
                        }
                    }
                    var database = worker.database.UseDatabase(DatabaseName);
                    if (!database.IsOk) { throw new InvalidOperationException(database.Message); }
                });
                if (await Task.WhenAny(connecting, deadline) != connecting)
                {
                    // After a timeout the connect attempt may still fault later. This continuation
                    // reads its exception so the fault is observed.
                    _ = connecting.ContinueWith(task => _ = task.Exception, TaskContinuationOptions.OnlyOnFaulted);
                    throw new TimeoutException(Localizer.Localized("Background_connection_timeout"));
                }
                await connecting;
                return worker;
            }
            catch
            {
                worker.ssh?.Shutdown();
                worker.Shutdown();
                throw;
            }
        }


        /// <summary>
        /// Watches query responses only on MySQL and MariaDB; other drivers and a null executor get
        /// null. The new watch atomically replaces the stored one, and the previous watch is
        /// disposed.
        /// </summary>
        internal IDisposable WatchQueryResponse(QueryExecutor run, Func<bool> isCurrent)
        {
            if (run == null || database?.Driver() != SQLDriver.MySQL && database?.Driver() != SQLDriver.MariaDB) { return null; }
            QueryResponseWatch watch = new QueryResponseWatch(this, Queue, run, isCurrent);
            Interlocked.Exchange(ref queryResponseWatch, watch)?.Dispose();
            watch.Start();
            return watch;
        }


        /// <summary>
        /// Reads and writes go to the driver of the execution owner. A write is dropped if the
        /// owner has been collected.
        /// </summary>
        internal DatabaseInterface database {
            get => ExecutionOwner?.driver;
            set { if (ExecutionOwner is { } owner) { owner.driver = value; } }
        }

        internal SerialQueue Queue
        {
            // Falls back to the queue the code is running on, then to this service's own queue.
            // The setter always writes this service's own field, never the owner's.
            get => ExecutionOwner?.serialQueue ?? SerialQueue.Current ?? serialQueue;
            set => serialQueue = value;
        }

        #endregion Properties

        #region Properties - for outsider

        public readonly AutoCompletionSource CompletionSource = new AutoCompletionSource();
        #endregion Properties - for outsider

        public long ItemModelVersion { get; private set; }

        #region Properties - delegate to database

        /// <summary>
        /// These lists are assigned to the other service in HandOffRunningWork, so after a hand-off
        /// the same list objects may be shared by both services.
        /// </summary>
        public List<string> Schemas = new List<string>();

        public List<SQLItem> Tables = new List<SQLItem>();
        public List<SQLItem> Functions = new List<SQLItem>();
        public List<SQLItem> Sequences = new List<SQLItem>();
        public List<SQLDatabase> Databases = new List<SQLDatabase>();

        private string databaseName = "";
        /// <summary>
        /// Reads through the execution owner and give "" when it is gone. Writes to a collected
        /// owner are dropped.
        /// </summary>
        public string DatabaseName {
            get => ExecutionOwner?.databaseName ?? "";
            set { if (ExecutionOwner is { } owner) { owner.databaseName = value; } }
        }
        private string schemaName = "";
        public string SchemaName {
            get => ExecutionOwner?.schemaName ?? "";
            set { if (ExecutionOwner is { } owner) { owner.schemaName = value; } }
        }
        /// <summary>
        /// A missing owner reads as shut down and disconnected.
        /// </summary>
        public bool IsShutdown {
            get => ExecutionOwner?.isShutdown ?? true;
            set { if (ExecutionOwner is { } owner) { owner.isShutdown = value; } }
        }
        public bool IsDisconnected {
            get => ExecutionOwner?.isDisconnected ?? true;
            set { if (ExecutionOwner is { } owner) { owner.isDisconnected = value; } }
        }

        internal StartupScriptDecision StartupScriptDecision { get; set; }
        internal Connection SecretOwner { get; set; } = null;

        #endregion Properties - delegate to database

        public DatabaseService(Connection conn)
        {
            connection = conn;
            if (conn.Driver() == SQLDriver.MongoDB)
            {
                CellHistoryExtension = new MongoCellHistoryExtension();
            }
            // The queue's task callback is connected here. HandOffRunningWork moves it when queues
            // are swapped.
            serialQueue.TaskCb += UpdateTask;
            StartPingTimer();
        }

        #region Constructors
        private readonly object pingTimerLock = new object();

        /// <summary>
        /// Starts the background ping timer, firing every 30 seconds.
        /// Does nothing while a timer already exists; safe to call repeatedly.
        /// </summary>
        private void StartPingTimer()
        {
            lock (pingTimerLock)
            {
                if (timer != null) { return; }
                timer = new System.Timers.Timer(30000);
                timer.Elapsed += CreatePing;
                timer.AutoReset = true;
                timer.Enabled = true;
            }
        }


        public void RunScript(object sender, EventArgs e)
        {
            RunPlugin?.Invoke(sender, e);
        }


        /// <summary>
        /// Stops the execution owner's connection once. It is forwarded when another service owns
        /// the current queue, and repeated calls return early. The flags and ping timer are handled
        /// right away. Closing the driver and tunnel is queued behind pending work.
        /// </summary>
        public void Shutdown()
        {
            DatabaseService owner = ExecutionOwner;
            if (!ReferenceEquals(owner, this))
            {
                owner?.Shutdown();
                return;
            }
            if (isShutdown) { return; }
            AppDelegate.Logger("Shutdown connection");
            isDisconnected = true;
            isShutdown = true;
            lock (pingTimerLock)
            {
                timer?.Stop();
                timer?.Dispose();
                timer = null;
            }

            DatabaseInterface _db = database;
            // Athena is forced down immediately instead of waiting for the queue.
            if (_db is ATDatabase atDb)
            {
                atDb.ForceShutdown();
            }
            // Driver and tunnel are captured now, so the queued close acts on the ones in place at
            // shutdown, not on whatever the fields hold when the queued action runs.
            SSH _ssh = ssh;
            Queue.Enqueue(() => {
                _db?.Close();
                _ssh?.Shutdown();
            });
        }

        #endregion Constructors
    }
}
