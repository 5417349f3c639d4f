/*
 * Connects this service to one of many database drivers and runs single queries and transactions
 * through it. InitDatabase picks a driver object from connection.Driver(). Connect then settles
 * the server and database passwords by prompting, clearing or running a shell command. It either
 * connects the driver directly or first opens an SSH session whose tunnel callback does the driver
 * connect. Both paths end the same way: adopt the driver's database name, raise DatabaseConnect,
 * run onConnectionCompleted, then load startup commands and data or show an error alert. Query
 * methods go through AvailableDatabase, which returns null once IsDisconnected is set, and a ping
 * queued from a timer keeps that flag current.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using MelsaVel.Source.Drivers.ElasticSearch;
using MelsaVel.Source.Drivers.InfluxDB;
using MelsaVel.Source.Drivers.MicrosoftSQLServer;
using MelsaVel.Source.Drivers.Mongo;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Drivers.SQLite;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service.ConnectionSources;
using MelsaVel.Source.Windows;
using MelsaVel.Source.Windows.Layout;
using MelsaVel.Source.Windows.Workspace;

namespace MelsaVel.Source.Service
{
    public partial class DatabaseService : IUndoRedo, PluginDelegate
    {
        /// <summary>
        /// Timer handler for keep-alive pings. The sender is compared with the current timer under
        /// pingTimerLock, so an Elapsed event from a timer that has already been replaced does
        /// nothing.
        /// </summary>
        private void CreatePing(object sender, ElapsedEventArgs e)
        {
            lock (pingTimerLock)
            {
                if (sender != this.timer)
                {
                    return;
                }
            }

            if(!AppDelegate.AppSetting.KeepConnectionAlive)
            {
                return;
            }
            // A ping is queued only when the serial queue is empty, so it never waits behind user
            // work. PingCount is set to 1 here and put back to 0 by Ping after it runs.
            if (Queue.Count == 0)
            {
                Queue.PingCount = 1;
                Queue.Enqueue(() => {
                    Ping();
                });
            }
        }

        /// <summary>
        /// Runs on the serial queue. Once IsDisconnected is true, AvailableDatabase returns null,
        /// so no further driver ping is sent and the flag stays set until InitDatabase clears it.
        /// </summary>
        private void Ping()
        {
            if(IsShutdown == false)
            {
                var database = AvailableDatabase();
                if (database != null)
                {
                    // A failed ping makes every later AvailableDatabase call return null, which
                    // stops all query methods in this service.
                    IsDisconnected = database.Ping() == false;
                }
            }

            Queue.PingCount = 0;
            if (IsDisconnected == true)
            {
                // Reports the lost connection to the execution owner's task callback, passing 0
                // and null.
                ExecutionOwner?.TaskCb?.Invoke(0, null);
                return;
            }
        }

        /// <summary>
        /// True only for a live driver that supports functions and a connection whose
        /// HideFunctionSection is 0. The sequence check below instead needs ShowSequenceSection to
        /// be exactly 1.
        /// </summary>
        public bool HasFunctionSection()
        {
            var db = AvailableDatabase();
            return db != null && (db.HasFunction && connection.HideFunctionSection == 0);
        }

        public bool HasSequenceSection()
        {
            var db = AvailableDatabase();
            return db != null && (db.HasSequences && connection.ShowSequenceSection == 1);
        }
        /// <summary>
        /// A running Mongo script is cancelled first if the driver connection is an MGConnection.
        /// UpdateTask is detached before the queue is replaced and attached again afterwards, so it
        /// stays subscribed to whatever serialQueue refers to after the assignment.
        /// </summary>
        public void CancelTasks()
        {
            MGConnection mongo = database?.Connection() as MGConnection;
            if(mongo != null)
            {
                mongo.CancelMongoScript();
            }
            serialQueue.TaskCb -= UpdateTask;

            Queue = new Threading.SerialQueue();//attach a new serial queue            

            serialQueue.TaskCb += UpdateTask;
        }
        public void UpdateTaskbar(double val = 0)
        {
            ExecutionOwner?.UpdateTaskbarProgress?.Invoke(val, null);
        }
        /// <summary>
        /// Reports one combined byte count, e.g. 1200 bytes in and 300 out are reported as 1500.
        /// </summary>
        private void ReportTraffic(long byteInt, long byteOut)
        {
            TrafficCb?.Invoke(byteInt + byteOut, null);
        }
        /// <summary>
        /// Returns the driver only when the service is not marked disconnected, a driver exists and
        /// it has an available connection. Every caller treats null as "do not run".
        /// </summary>
        private DatabaseInterface AvailableDatabase()
        {
            if(IsDisconnected == false && database is { } db && db.AvailableConnection() != null)
            {
                return db;
            }
            return null;
        }
        /// <summary>
        /// Replaces the driver object for connection.Driver() but does not connect it; Connect does
        /// that. Redis and ElasticSearch overwrite DatabaseName with fixed labels. An unsupported
        /// driver marks the service disconnected, runs the completion callback, raises
        /// DatabaseConnect(false), shows an alert and leaves the database field unchanged.
        /// </summary>
        private void InitDatabase(Action onConnectionCompleted = null)
        {
            // Both flags are cleared before the ping timer starts, so Ping and AvailableDatabase
            // treat the new driver as live.
            IsDisconnected = false;
            IsShutdown = false;
            //start ping
            ExecutionOwner?.StartPingTimer();
            switch (connection.Driver())
            {
                case SQLDriver.Cockroach:
                    database = new MelsaVel.Source.Drivers.PostgreSQL.CRDatabase();
                    break;
                case SQLDriver.PostgreSQL:
                    database = new MelsaVel.Source.Drivers.PostgreSQL.PGDatabase();
                    break;
                case SQLDriver.Greenplum:
                    database = new MelsaVel.Source.Drivers.PostgreSQL.PGDatabase { IsGreenplum = true, EnableRowIdent = false };
                    break;
                case SQLDriver.Redshift:
                    database = new MelsaVel.Source.Drivers.PostgreSQL.RSDatabase();
                    break;
                case SQLDriver.Redis:
                    DatabaseName = "Keyspace";
                    database = new MelsaVel.Source.Drivers.RedisDB.RDDatabase();
                    break;
                case SQLDriver.MongoDB:
                    database = new MelsaVel.Source.Drivers.Mongo.MGDatabase();
                    break;
                case SQLDriver.ElasticSearch:
                    DatabaseName = "Indices";
                    database = new MelsaVel.Source.Drivers.ElasticSearch.ESDatabase();
                    break;
                case SQLDriver.MySQL:
                    // For MySQL, DriverVersion 1 selects the MySQL8 drivers: MS81Database when
                    // ServerNameIndication has text, otherwise MS8Database. Any other version uses
                    // MSDatabase.
                    if(connection.DriverVersion == 1)
                    {
                        if(string.IsNullOrWhiteSpace(connection.ServerNameIndication) == false)
                        {
                            database = new MelsaVel.Source.Drivers.MySQL8.MS81Database();
                        }
                        else
                        {
                            database = new MelsaVel.Source.Drivers.MySQL8.MS8Database();
                        }
                    }
                    else
                    {
                        database = new MelsaVel.Source.Drivers.MySQL.MSDatabase();
                    }
                    break;
                case SQLDriver.MariaDB:
                    database = new MelsaVel.Source.Drivers.MariaDB.MADatabase();
                    break;
                case SQLDriver.DynamoDB:
                    database = new MelsaVel.Source.Drivers.DynamoDB.DNDatabase();
                    break;
                case SQLDriver.SQLite:
                    database = new MelsaVel.Source.Drivers.SQLite.SLDatabase();
                    break;
                case SQLDriver.DuckDB:
                    database = new MelsaVel.Source.Drivers.DuckDB.DUDatabase();
                    break;
                case SQLDriver.LibSQL:
                    database = new MelsaVel.Source.Drivers.LibSQL.LSDatabase();
                    break;
                case SQLDriver.CloudflareD1:
                    database = new MelsaVel.Source.Drivers.CloudflareD1.CLDatabase();
                    break;
                case SQLDriver.MicrosoftSQLServer:
                    database = new MelsaVel.Source.Drivers.MicrosoftSQLServer.SSDatabase();
                    break;
                case SQLDriver.Cassandra:
                    database = new MelsaVel.Source.Drivers.Cassandra.CSDatabase();
                    break;
                case SQLDriver.Snowflake:
                    database = new MelsaVel.Source.Drivers.Snowflake.SFDatabase();
                    break;
                case SQLDriver.Vertica:
                    database = new MelsaVel.Source.Drivers.PostgreSQL.VEDatabase();
                    break;
                case SQLDriver.ClickHouse:
                    // For ClickHouse, version 1 selects the HTTP driver. Version 0 and any other
                    // value select CHDatabase.
                    switch (connection.DriverVersion)
                    {
                        case 0:
                            database = new MelsaVel.Source.Drivers.ClickHouse.CHDatabase();
                            break;
                        case 1:
                            database = new MelsaVel.Source.Drivers.HTTPClickHouse.HTTPCHDatabase();
                            break;
                        default:
                            database = new MelsaVel.Source.Drivers.ClickHouse.CHDatabase();
                            break;
                    }
                    break;
                case SQLDriver.BigQuery:
                    database = new MelsaVel.Source.Drivers.BigQuery.BQDatabase();
                    break;
                case SQLDriver.Athena:
                    database = new MelsaVel.Source.Drivers.Athena.ATDatabase();
                    break;
                case SQLDriver.InfluxDB:
                    database = new MelsaVel.Source.Drivers.InfluxDB.IXDatabase();
                    break;
                case SQLDriver.Oracle:
                    database = new MelsaVel.Source.Drivers.Oracle.OCDatabase();
                    break;
                default:
                    IsDisconnected = true;
                    onConnectionCompleted?.Invoke();
                    DatabaseConnect?.Invoke(false);
                    Alert.ShowInMain(
                        string.Format(Localizer.Localized("The_driver_name_is_not_supported"), connection.Driver()),
                        Localizer.Localized("Coming_soon"));
                    return;
            }
        }

        private void UpdateTask(object sender, EventArgs e)
        {
            // Ignore task events raised by a queue that is no longer this service's own.
            Threading.SerialQueue processing = Threading.SerialQueue.Current;
            // A null Current means the event was not raised from a queue, and it is forwarded.
            if (processing != null && ReferenceEquals(processing, serialQueue) == false)
            {
                return;
            }

            TaskCb?.Invoke(sender, e);
        }
        /// <summary>
        /// Shows a connection error on the UI thread through Dispatcher.Invoke, picking the
        /// workspace window that owns this service. With no such window, a plain alert goes to the
        /// main window. A window that has not loaded shows nothing. An inactive window, or one that
        /// already owns an AlertWindow, gets a plain OK alert. Otherwise a three-button alert
        /// offers OK, try again and edit connection.
        /// </summary>
        private void ShowConnectionErrorAlert(string message, string title)
        {
            if(IsShutdown == true)
            {
                return;
            }
            System.Windows.Application.Current.Dispatcher.Invoke(() => {
                WorkspaceWindow window = System.Windows.Application.Current.Windows
                    .OfType<WorkspaceWindow>()
                    .FirstOrDefault(window => {
                        return window.OwnsDatabaseService(this);
                    });
                if (window == null)
                {
                    Alert.ShowInMain(message, title, new AlertOption(null, null, System.Windows.MessageBoxButton.OK, null, 0, null, 0, null, 0, null, this, true, false, 500, false));
                    return;
                }
                else
                {
                    if (window.IsLoaded == false)
                    {
                        return;
                    }
                    if (window.IsActive == false || window.OwnedWindows.OfType<AlertWindow>().Any() == true)
                    {
                        Alert.ShowInMain(message, title, new AlertOption(window, null, System.Windows.MessageBoxButton.OK, null, 0, null, 0, null, 0, null, this, true, false, 500, false));
                        return;
                    }
                }
                // The message may be null, for example from a driver's LastError, and is shown as
                // an empty string.
                MessageBoxResult result = Alert.Show(message ?? "", title, new AlertOption{
                    Owner = window,
                    DatabaseSv = this,
                    ButtonType = System.Windows.MessageBoxButton.YesNoCancel,
                    OkTitle = Localizer.Localized("Ok"),
                    OkWidth = 80,
                    NoTitle = Localizer.Localized("Connection_error_try_again"),
                    NoWidth = 100,
                    NoButtonMargin = new System.Windows.Thickness(0, 0, 115, 0),
                    CancelTitle = Localizer.Localized("Connection_error_edit_connection"),
                    CancelWidth = 120,
                    AlertWidth = 520
                });

                // The modal alert can stay open a long time. The service may shut down, the window
                // may close, or the window may stop owning this service before the user answers,
                // so these are checked again before acting on the answer.
                if (IsShutdown == true || window.IsLoaded == false || window.OwnsDatabaseService(this) == false)
                {
                    return;
                }

                // The No button is labelled "try again" and reconnects. The Cancel button is
                // labelled "edit connection".
                if (result == MessageBoxResult.No)
                {
                    window.ReconnectConnection(this);
                }
                else if (result == MessageBoxResult.Cancel)
                {
                    window.EditConnectionWithoutPrompt(this);
                }
            });
        }
        /// <summary>
        /// Returns false only when no driver object exists. Otherwise it returns true even if
        /// connecting fails, because success or failure is reported through DatabaseConnect,
        /// onConnectionCompleted and the error alert. On the SSH path it returns before the
        /// connection finishes, and the outcome arrives later in callbacks.
        /// </summary>
        public async Task<bool> Connect(System.Action onConnectionCompleted = null)
        {
            InitDatabase(onConnectionCompleted);
            if (database == null)
            {
                onConnectionCompleted?.Invoke();
                return false;
            }
            
            // A missing server secret is asked for before the SSH password mode below can replace
            // or clear it.
            AskForMissingSecret(ConnectionSecret.Server);

            // SSH password modes apply only to password login (IsUserPrivateKey 0). Mode 1 prompts
            // on every connect, and a cancelled prompt gives "". Mode 2 clears the password. Any
            // other mode keeps the stored value.
            if (connection.IsOverSSH == 1 && connection.IsUserPrivateKey == 0)
            {
                if(connection.ServerPasswordMode == 1)
                {
                    connection.ServerPassword = await Alert.RequestInput(
                        "Please enter server password for " + connection.Name + " to confirm action.",
                        "Server password",
                        new AlertOption { ButtonType = System.Windows.MessageBoxButton.OKCancel, AllowEscapeToDismiss = false, IsSecure = true }) ?? "";
                }
                else if(connection.ServerPasswordMode == 2)
                {
                    connection.ServerPassword = "";
                }
            }

            AskForMissingSecret(ConnectionSecret.Database);
            // A local copy, so the results of modes 3 and 2 are used for this connect without
            // being written back to the connection. Only mode 1 stores the typed value on
            // connection.DatabasePassword.
            string databasePassword = connection.DatabasePassword ?? "";
            if(connection.DatabasePasswordMode == 1)
            {
                databasePassword = await Alert.RequestInput(
                    "Please enter database password for " + connection.Name + " to confirm action.",
                    "Database password",
                    new AlertOption { ButtonType = System.Windows.MessageBoxButton.OKCancel, AllowEscapeToDismiss = false, IsSecure = true }) ?? "";
                connection.DatabasePassword = databasePassword;
            }
            else if (connection.DatabasePasswordMode == 3)
            {
                // Shell command as password
                var process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        FileName = "cmd.exe",
                        Arguments = "/C " + connection.DatabasePassword,
                        RedirectStandardError = true,
                        RedirectStandardOutput = true
                    }
                };
                // In mode 3 the stored password text is run as a cmd.exe /C command. Standard
                // output is read to the end before WaitForExit, and its trimmed text becomes the
                // password, e.g. output "abc\r\n" gives "abc".
                process.Start();
                string output = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();
                databasePassword = output ?? "";
            }
            else if (connection.DatabasePasswordMode == 2)
            {
                databasePassword = "";
            }

            // The previous decision is passed in and the new one replaces it before any statement
            // runs on this connection.
            StartupScriptDecision = await StartupScriptGate.DecideAsync(connection, StartupScriptDecision, startup: true);

            // Completion words and the startup bash script are prepared before connecting, on both
            // the SSH path and the direct path.
            CompletionSource.BuildWordItems(this);
            LoadStartBashScript();
            if (connection.IsOverSSH == 1)
            {
                StatusCb?.Invoke(Localizer.Localized("Connecting_to_the_server_dots"));
                // ssh.Connect reports through the callback. If SSHCallback throws, the completion
                // callback still runs before the exception is rethrown, so a caller waiting on it
                // is not left waiting.
                ssh = new SSH();
                SSH.SSHParams par = new SSH.SSHParams(connection.GetTrimmedServerHost(), connection.GetTrimmedServerPort(), connection.IsUserPrivateKey, connection.PrivateKeyData,
                    connection.PrivateKeyPass, connection.GetTrimmedServerUser(),
                    connection.ServerPassword, (string passphrase) => {
                        // A passphrase entered during SSH login is stored on the connection
                        // through ConnectionService.
                        ConnectionService.UpdateSSHPrivateKeyPassphrase(connection, passphrase);
                    }, true);
                ssh.TrafficCb += ReportTraffic;
                ssh.Connect(par, (ok, message) => {
                    try
                    {
                        SSHCallback(ok, message, databasePassword, onConnectionCompleted);
                    }
                    catch
                    {
                        onConnectionCompleted?.Invoke();
                        throw;
                    }
                });
            }
            else
            {
                StatusCb?.Invoke(Localizer.Localized("Connecting_to_the_database_dots"));

                // The direct connection uses the trimmed database host, the port as a string, the
                // password settled above and the current DatabaseName.
                p = new ConnectionParams(connection.GetTrimmedDatabaseHost(), connection.GetDatabasePort().ToString(), connection.tLSMode,
                    connection.tLSNegotiation, connection.TlsKeyPaths, connection.TlsKeyPassword,
                    connection.IsOverSSH == 1, connection.GetTrimmedDatabaseUser(), databasePassword, 
                    DatabaseName, connection.DatabaseUserRole, connection.Authenticator,
                    connection.DatabaseWarehouse, connection.DatabaseEncoding, connection.DriverVersion, connection.GetOtherOptions(), 
                    connection.DatabaseType, connection.ServerNameIndication, connection.UseSock)
                {
                    DatabasePath = connection.DatabasePath
                };
                bool dbResult = database.Connect(p);
                // The driver's database name is adopted before DatabaseConnect is raised, so
                // listeners see the final name.
                AdoptDriverDatabase(dbResult);
                StatusCb?.Invoke(Localizer.Localized("Collecting_database_information_dots"));
                DatabaseConnect?.Invoke(dbResult);
                // On success the flag is cleared and the completion callback runs before startup
                // commands and the data reload. On failure the completion callback runs before the
                // alert, because the alert blocks on the UI thread until the user answers.
                if (dbResult)
                {
                    IsDisconnected = false;
                    onConnectionCompleted?.Invoke();
                    LoadStartUpCommands();
                    ReloadData();
                }
                else
                {
                    IsDisconnected = true;
                    onConnectionCompleted?.Invoke();
                    ShowConnectionErrorAlert(database.LastError(), Localizer.Localized("Driver_error"));
                }
            }
            return true;
        }

        /// <summary>
        /// Fills an empty database name with the one the driver settled on after connecting.
        /// </summary>
        private void AdoptDriverDatabase(bool connected)
        {
            // Skipped after a failed connect or when a name is already set, e.g. a configured name
            // "metrics" is kept.
            if (!connected || !string.IsNullOrEmpty(DatabaseName))
                return;

            // InfluxDB takes the name its driver chose, and LibSQL gets a fixed label. Other
            // drivers leave the name empty.
            if (database is IXDatabase ix)
            {
                DatabaseName = ix.DatabaseName;
                return;
            }
            if (database is Drivers.LibSQL.LSDatabase)
                DatabaseName = "LibSQL";
        }

        /// <summary>
        /// Entry point for connecting. DatabaseName is filled from the connection only when it is
        /// exactly "", not when it is null. Any exception runs the completion callback and is
        /// rethrown, so callers that wait on the callback are still released.
        /// </summary>
        public async Task<bool> Init(bool shouldLoadPassword = true, System.Action onConnectionCompleted = null)
        {
            try
            {
                if (DatabaseName == "")
                {
                    DatabaseName = connection.Database;
                }
                // Passwords handed over by the connection form are used as given.
                connectsWithFormPasswords = shouldLoadPassword == false;
                if (shouldLoadPassword == true)
                {
                    // Loads stored credentials for this connection only, before Connect looks for
                    // missing secrets.
                    await ConnectionService.PopulateConnectionCredentialsAsync(new List<Connection> { connection });
                }
                return await Connect(onConnectionCompleted);
            }
            catch
            {
                onConnectionCompleted?.Invoke();
                throw;
            }
        }

        /// <summary>
        /// Asks once for a secret the connection lacks, then either saves it
        /// or keeps it for this session only.
        /// </summary>
        private void AskForMissingSecret(ConnectionSecret secret)
        {
            // Secrets are looked up, saved and kept under SecretOwner when it is set, but the
            // value is always written onto connection.
            Connection owner = SecretOwner ?? connection;
            // A form password that equals the secret already kept for this session does not count
            // as typed, and goes on to the missing-secret check.
            string held = secret == ConnectionSecret.Server ? connection.ServerPassword : connection.DatabasePassword;
            // A password typed into the connection form is used as it is.
            if (connectsWithFormPasswords && !string.IsNullOrEmpty(held)
                && !ConnectionService.HoldsSessionSecret(owner, secret, held))
            {
                return;
            }

            if (!ConnectionService.MissesSecret(owner, secret))
            {
                return;
            }

            // A cancelled prompt leaves the value empty for this connect only.
            (string value, bool persist)? asked = ConnectionSourcePrompts.AskForMissingPassword(connection, secret);
            // When the prompt is cancelled, asked is null: the secret becomes "" on the connection
            // and nothing is saved or kept.
            string entered = asked?.value ?? "";
            if (secret == ConnectionSecret.Server)
            {
                connection.ServerPassword = entered;
            }
            else
            {
                connection.DatabasePassword = entered;
            }
            if (asked is null)
            {
                return;
            }
            // Save the value, or keep it in memory for this session.
            if (asked.Value.persist)
            {
                ConnectionService.SaveSecret(entered, secret, owner);
            }
            else
            {
                ConnectionService.KeepSessionSecret(owner, secret, entered);
            }
        }
        private void SSHCallback(bool ok, string message, string databasePassword, Action onConnectionCompleted)
        {
            if (ok)
            {
                AppDelegate.Logger(string.Format("Creating tunnel for port: {0}", connection.GetDatabasePort()));
                ssh?.Tunneling("127.0.0.1", connection.GetDatabaseTunnelHost(), connection.GetDatabasePort(), (port) => {
                    TunnelingCallback(port, databasePassword, onConnectionCompleted);
                }, onConnectionCompleted);
            }
            else
            {
                IsDisconnected = true;
                onConnectionCompleted?.Invoke();
                DatabaseConnect?.Invoke(false);
                ShowConnectionErrorAlert(message, Localizer.Localized("Ssh_error"));
            }
        }
        /// <summary>
        /// Same ending as the direct path in Connect, but the driver connects to the tunnel's local
        /// endpoint. For example, a remote port 5432 tunneled to local port 50123 makes the driver
        /// connect to "50123". The database field is read with ?. because this runs later, on the
        /// tunnel callback.
        /// </summary>
        private void TunnelingCallback(int port, string databasePassword, Action onConnectionCompleted)
        {
            StatusCb?.Invoke(Localizer.Localized("Connecting_to_the_database_dots"));
            if (connection != null)
            {
                p = new ConnectionParams(connection.GetTunnelConnectionHost(port), port.ToString(), connection.tLSMode,
                    connection.tLSNegotiation, connection.TlsKeyPaths, connection.TlsKeyPassword,
                    connection.IsOverSSH == 1, connection.GetTrimmedDatabaseUser(), databasePassword, DatabaseName,
                    connection.DatabaseUserRole, connection.Authenticator,
                    connection.DatabaseWarehouse, connection.DatabaseEncoding, connection.DriverVersion, connection.GetOtherOptions(), connection.DatabaseType,
                    connection.ServerNameIndication, connection.UseSock)
                {
                    DatabasePath = connection.DatabasePath
                };
                bool dbResult = database?.Connect(p) ?? false;
                AdoptDriverDatabase(dbResult);
                StatusCb?.Invoke(Localizer.Localized("Collecting_database_information_dots"));
                DatabaseConnect?.Invoke(dbResult);
                if (dbResult)
                {
                    IsDisconnected = false;
                    onConnectionCompleted?.Invoke();
                    LoadStartUpCommands();
                    ReloadData();
                }
                else
                {
                    IsDisconnected = true;
                    onConnectionCompleted?.Invoke();
                    ShowConnectionErrorAlert(database?.LastError(), Localizer.Localized("Driver_error"));
                }
            }
            else
            {
                // Without a connection the service is marked disconnected and the error alert
                // shows, but DatabaseConnect is not raised.
                IsDisconnected = true;
                onConnectionCompleted?.Invoke();
                ShowConnectionErrorAlert(database?.LastError(), Localizer.Localized("Driver_error"));
            }
        }

        /// <summary>
        /// Runs the queries as one transaction using the begin, rollback and commit scripts from
        /// the driver. A blank script means that step sends nothing. Returns (true, null) on
        /// success. Otherwise it returns false with the failing result, an EmptyQueryResult when
        /// there is no connection, a validation result, or a row-count result.
        /// </summary>
        public (bool, QueryResultInterface) ProcessWithTransaction(IEnumerable<QueryParams> queries, Action<int, QueryResultInterface> completed = null)
        {
            var database = AvailableDatabase();
            ConnectionInterface conn;
            // conn is assigned in the condition. The empty branch means "continue with this
            // connection".
            if (database is not null && ((conn = database.AvailableConnection()) != null))
            {
                // do nothing
            }
            else
            {
                if (IsShutdown == false)
                {
                    ReportDisconnected();
                }
                return (false, new EmptyQueryResult());
            }
            // For ElasticSearch every query is validated before anything runs. The first invalid
            // query returns its message and no query is sent.
            if (database is ESDatabase)
            {
                var checkedQueries = queries.ToList();
                foreach (var query in checkedQueries)
                {
                    if (ESDatabase.TryGetValidationError(query, out string validationError))
                    {
                        return (false, new ESValidationResult { Message = validationError });
                    }
                }
                // The checked list is reused, so a lazily built sequence is not enumerated a
                // second time.
                queries = checkedQueries;
            }
            var startScript = database.BeginTransaction();
            if (string.IsNullOrWhiteSpace(startScript) == false)
            {
                var execRes = ExecuteTransactionQuery(conn, new QueryParams(startScript, QueryType.Data, "", null, QuerySyntax.Command));
                if (execRes.Status != SQLInterface.None)
                {
                    return HandleTransactionFailure(conn, execRes);
                }
            }

            // completed gets a zero-based index for each caller query. The begin and commit
            // scripts are not reported to it, e.g. the second query is reported as 1.
            var i = 0;
            foreach (var query in queries)
            {
                var execRes = ExecuteTransactionQuery(conn, query);
                completed?.Invoke(i++, execRes);

                // A query that succeeded but touched more rows than expected also rolls back.
                var rowCountExceeded = execRes.Status == SQLInterface.None && query.ExceedsExpectedRows(execRes.RecordsAffected);
                if (execRes.Status != SQLInterface.None || rowCountExceeded)
                {
                    // The ROLLBACK result is dropped so a failing ROLLBACK doesn't mask the
                    // original failure.
                    var rollbackCommand = database.RollBackTransaction();
                    if (string.IsNullOrWhiteSpace(rollbackCommand) == false)
                    {
                        ExecuteTransactionQuery(conn, new QueryParams(rollbackCommand, QueryType.Data, "", null, QuerySyntax.Command));
                    }
                    // A row-count rollback returns a result holding the query and the actual
                    // affected count, not the execution result.
                    if (rowCountExceeded)
                    {
                        return (false, new RowCountExceededResult(query, execRes.RecordsAffected));
                    }
                    return HandleTransactionFailure(conn, execRes);
                }
            }
            var endScript = database.CommitTransaction();
            if (string.IsNullOrWhiteSpace(endScript) == false)
            {
                var execRes = ExecuteTransactionQuery(conn, new QueryParams(endScript, QueryType.Data, "", null, QuerySyntax.Command));
                if (execRes.Status != SQLInterface.None)
                {
                    return HandleTransactionFailure(conn, execRes);
                }
            }
            return (true, null);
        }
        /// <summary>
        /// For a SQL Server connection whose underlying Pt connection is null or not Open, the
        /// service is marked disconnected, so later calls get no driver. For other drivers the
        /// error is only returned.
        /// </summary>
        private (bool, QueryResultInterface) HandleTransactionFailure(ConnectionInterface conn, QueryResultInterface error)
        {
            SSConnection ssConn;
            if (conn is SSConnection && (ssConn = conn as SSConnection) != null && (ssConn.Pt == null || ssConn.Pt.State != ConnectionState.Open))
            {
                IsDisconnected = true;
            }
            return (false, error);
        }

        /// <summary>
        /// Execute a transaction query and notify execute callback
        /// </summary>
        private QueryResultInterface ExecuteTransactionQuery(ConnectionInterface conn, QueryParams query)
        {
            var result = conn.Execute(query);
            // The execute callback gets the query after it has run, and null as the second
            // argument.
            ExecutionOwner?.ExecuteCb?.Invoke(query, null);
            return result;
        }
        /// <summary>
        /// Replaces Databases with the driver's list sorted by Name using string.CompareTo. When
        /// disconnected, the existing list is left as it is.
        /// </summary>
        public void LoadDatabases()
        {
            var database = AvailableDatabase();
            if (database != null && database.AvailableConnection() != null)
            {
                Databases = database.LoadDatabases();

                Databases.Sort((l, r) => l.Name.CompareTo(r.Name));
            }
        }
        /// <summary>
        /// Returns the driver's response. When disconnected it calls ReportDisconnected and returns
        /// null, so callers must handle null. DropDatabase and CreateSchema below follow the same
        /// rule.
        /// </summary>
        public MelsaVel.Source.Drivers.SQL.Base.SQLResponse CreateDatabase(string dbname, string encoding, string collation)
        {
            var database = AvailableDatabase();
            if (database != null)
            {
                return database.CreateDatabase(dbname, encoding, collation);
            }
            ReportDisconnected();
            return null;
        }

        public MelsaVel.Source.Drivers.SQL.Base.SQLResponse DropDatabase(string dbname)
        {
            var database = AvailableDatabase();
            if (database != null)
            {
                return database.DropDatabase(dbname);
            }
            ReportDisconnected();
            return null;
        }
        public MelsaVel.Source.Drivers.SQL.Base.SQLResponse CreateSchema(string schema)
        {
            var database = AvailableDatabase();
            if (database != null)
            {
                return database.CreateSchema(schema);
            }
            ReportDisconnected();
            return null;
        }
        /// <summary>
        /// Synchronous execution. When the transfer is stopped, or no driver or connection is
        /// available, it returns an EmptyQueryResult without calling ReportDisconnected.
        /// </summary>
        public QueryResultInterface ExecuteQuery(QueryParams query)
        {
            if (TransferStopped)
            {
                return new EmptyQueryResult();
            }
            var database = AvailableDatabase();
            if (database != null)
            {
                var connection = database.AvailableConnection();
                if (connection != null)
                {
                    if (query.Item != null && query.Item.MetaLoaded == false)
                    {
                        // The flag is set before loading, so table metadata is requested at most
                        // once per item, even if loading fails.
                        query.Item.MetaLoaded = true;
                        LoadTableMetaData(query.Item);
                    }
                    var res = connection.Execute(query);
                    ExecutionOwner?.ExecuteCb?.Invoke(query, null);
                    return res;
                }
            }
            return new EmptyQueryResult();
        }


        /// <summary>
        /// Callback form of ExecuteQuery. A stopped transfer or a missing connection still invokes
        /// cb, with true and an EmptyQueryResult, so every call ends in exactly one callback from
        /// this method or from the connection.
        /// </summary>
        public void ExecuteQuery(QueryParams query, ResultDelegate cb)
        {
            if (TransferStopped)
            {
                cb.Invoke(true, new EmptyQueryResult());
                return;
            }
            if (IsTransferConnection)
            {
                // For a transfer connection on the SQLite driver, compact rows are requested. This
                // reads the database field, because the local variable below hides it.
                if (this.database?.Connection() is SLConnection)
                {
                    query.UseCompactRows = true;
                }
            }

            var database = AvailableDatabase();
            if (database != null)
            {
                var connection = database.AvailableConnection();
                if (connection != null)
                {
                    if (query.Item != null && query.Item.MetaLoaded == false)
                    {
                        query.Item.MetaLoaded = true;
                        LoadTableMetaData(query.Item);
                    }
                    connection.Execute(query, cb);
                    ExecutionOwner?.ExecuteCb?.Invoke(query, null);
                    return;
                }
            }
            cb.Invoke(true, new EmptyQueryResult());
        }

        /// <summary>
        /// Asks the driver to build a select query and attaches the item to it. It reads the
        /// database field directly, so the query is built even while the service is marked
        /// disconnected. Without a driver it returns an empty command query.
        /// </summary>
        public MelsaVel.Source.Drivers.SQL.Base.QueryParams FetchRowQuery(MelsaVel.Source.Drivers.SQL.Base.SQLItem item, List<string> columns, int offset, int limit, string orderBy, string where, bool allowFiltering, int defaultOrderBy = 0)
        {
            if (database != null)
            {
                var q = database.SelectQuery(item, columns, offset, limit, orderBy, where, allowFiltering, defaultOrderBy);
                q.Item = item;
                return q;
            }
            return new MelsaVel.Source.Drivers.SQL.Base.QueryParams("", QueryType.Data, "", null, QuerySyntax.Command);
        }
    }
}
