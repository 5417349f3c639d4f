/*
 * Exposes the database connections of open workspace tabs and of saved connections as JSON. It
 * also runs connect, disconnect, query, table-lookup and classification requests against them.
 * Public methods turn a connection id into a ConnectionSession through SessionAsync, which reuses
 * a matching open tab or opens a new one and then waits until it is connected. ConnectionSession
 * wraps one workspace tab and handles the waiting, timeouts and error bookkeeping, reading
 * workspace state through MCPMainThread.RunAsync. ResultJson flattens query results into rows of
 * text, base64 or null, and ConnectionJson builds connection records whose host and port
 * DatabaseHost and DatabasePort derive per driver.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;
using MelsaVel.Source.MCP.Wire;
using MelsaVel.Source.Service;
using MelsaVel.Source.Service.AIChat;
using MelsaVel.Source.Windows;
using MelsaVel.Source.Windows.Workspace;
using MelsaVel.Source.Windows.Workspace.Control;

namespace MelsaVel.Source.MCP
{
    public sealed class MCPConnectionBridge
    {
        /// <summary>
        /// Shared error text for each path in OpenWorkspace that ends without a usable tab.
        /// </summary>
        private const string OpenWorkspaceFailedMessage = "MelsaVel could not open a new tab for this connection.";
        /// <summary>
        /// Builds one JSON entry per open workspace tab whose connection id the access filter
        /// allows. A connection open in several tabs therefore appears several times, each entry
        /// with that tab's server version and current database. A null access means
        /// ConnectionAccess.All, and a non-null principal adds an access field to each entry.
        /// </summary>
        public async Task<JsonValue> ListOpenConnectionsAsync(ConnectionAccess access, MCPPrincipal principal = null)
        {
            access = access ?? ConnectionAccess.All;
            var connections = await MCPMainThread.RunAsync(() =>
            {
                var items = new List<JsonValue>();
                // GroupBy keeps keys in first-seen order, so tabs of the same connection come out
                // next to each other while connections keep the order of their first tab.
                var grouped = ConnectionSession.ActiveWorkspaces()
                    .GroupBy(session => session.ConnectionId);
                foreach (var group in grouped)
                {
                    foreach (var session in group)
                    {
                        var connection = session.Connection;
                        var connectionId = session.ConnectionId;
                        if (!access.Allows(connectionId))
                            continue;
                        // Server version and database name fall back to empty strings when the tab
                        // has no database service or driver object.
                        items.Add(ConnectionJson(connection, connectionId, session.DatabaseSv?.database?.Version ?? string.Empty, JsonValue.String(session.DatabaseSv?.DatabaseName ?? string.Empty), principal));
                    }
                }
                return items;
            }).ConfigureAwait(false);
            return JsonValue.Object(("connections", JsonValue.Array(connections)));
        }
        /// <summary>
        /// Lists saved connections rather than open tabs. No tab is involved, so null is passed to
        /// leave out server_version, and current_database is JSON null.
        /// </summary>
        public async Task<JsonValue> ListConnectionsAsync(ConnectionAccess access, MCPPrincipal principal = null)
        {
            access = access ?? ConnectionAccess.All;
            var saved = await MCPConnectionResolver.SavedConnectionsWithCredentialsAndUuidsAsync().ConfigureAwait(false);
            var connections = new List<JsonValue>();
            foreach (var item in saved)
            {
                var connection = item.Item1;
                var connectionId = item.Item2;
                if (!access.Allows(connectionId))
                    continue;
                connections.Add(ConnectionJson(connection, connectionId, null, JsonValue.Null, principal));
            }
            return JsonValue.Object(("connections", JsonValue.Array(connections)));
        }
        /// <summary>
        /// Resolves or opens a session for the connection and database, waits until it is
        /// connected, then reports a status snapshot. tabbed matters only when a new workspace must
        /// be opened: true adds it to an existing workspace window if there is one, and false
        /// always creates a new window.
        /// </summary>
        public async Task<JsonValue> ConnectAsync(Guid connectionId, string database, bool tabbed)
        {
            var session = await SessionAsync(connectionId, database, tabbed).ConfigureAwait(false);
            var status = await session.StatusSnapshotAsync().ConfigureAwait(false);
            var result = new JsonObjectBuilder
            {
                { "status", JsonValue.String("connected") },
                { "current_database", JsonValue.String(status.CurrentDatabase) }
            };
            // Schema and server version are added only when non-empty, so a connection without a
            // schema name or a known version leaves out those keys.
            if (status.CurrentSchema.Length > 0)
                result.Add("current_schema", JsonValue.String(status.CurrentSchema));
            if (status.ServerVersion.Length > 0)
                result.Add("server_version", JsonValue.String(status.ServerVersion));
            return result.Build();
        }
        /// <summary>
        /// Closes the workspace tabs of a connection rather than only dropping the link. With a
        /// null database every open tab for the connection is closed; otherwise only tabs whose
        /// Matches accepts the name are closed. Throws NotConnected when nothing is open or nothing
        /// matches.
        /// </summary>
        public async Task DisconnectAsync(Guid connectionId, string database)
        {
            var sessions = await ActiveSessionsAsync(connectionId).ConfigureAwait(false);
            if (sessions.Count == 0)
                throw MCPDataLayerError.NotConnected(connectionId);
            // Matches reads workspace state, so the filtering runs inside MCPMainThread.RunAsync
            // like the other workspace reads.
            var selectedSessions = database == null
                ? sessions
                : await MCPMainThread.RunAsync(() =>
                    sessions.Where(session => session.Matches(database)).ToList()).ConfigureAwait(false);
            if (selectedSessions.Count == 0)
                throw MCPDataLayerError.NotConnected(connectionId);
            foreach (var session in selectedSessions)
                await session.CloseWorkspaceAsync().ConfigureAwait(false);
        }
        /// <summary>
        /// Runs the query text on a resolved, connected session and returns per-result JSON plus
        /// totals. If any result has a non-success status, its message is raised as a
        /// DataSourceError and none of the results are returned.
        /// </summary>
        public async Task<JsonValue> ExecuteQueryAsync(Guid connectionId, string query, string database, int timeoutSeconds, MCPCancellationToken cancellation, bool asksApproval = false)
        {
            var session = await SessionAsync(connectionId, database).ConfigureAwait(false);
            var databaseType = session.DatabaseType;
            MelsaVel.Info("Executing MCP query for connection " + MCPUuid.Format(connectionId));
            var stopwatch = Stopwatch.StartNew();
            var results = await session.ExecuteQueryAsync(query, timeoutSeconds, cancellation, asksApproval).ConfigureAwait(false);
            // Wall-clock time around the whole execution. It is used only when a result carries no
            // timing of its own.
            var fallbackExecutionTimeMs = stopwatch.Elapsed.TotalMilliseconds;
            var failed = results.FirstOrDefault(result => result.Status != QueryResultStatus.Success);
            if (failed != null)
                throw MCPDataLayerError.DataSourceError(failed.Message ?? string.Empty);
            var currentDatabase = session.CurrentDatabase;
            // The wall-clock time is passed only when there is exactly one result; with several,
            // it would be counted once per result, so each untimed result gets 0. Example: one
            // result with equal StartTime and EndTime reports the measured time, while two such
            // results report 0 each.
            var singleResultExecutionTimeMs = results.Count == 1 ? fallbackExecutionTimeMs : 0;
            var encodedResults = new List<JsonValue>(results.Count);
            long totalRows = 0;
            long totalAffected = 0;
            double totalExecutionTimeMs = 0;
            foreach (var result in results)
            {
                var encoded = ResultJson(result, ExecutionTimeMs(result, singleResultExecutionTimeMs), currentDatabase, databaseType);
                encodedResults.Add(encoded);
                // Totals are summed from the encoded JSON so they agree with what the caller sees;
                // a missing key counts as 0.
                totalRows += encoded["row_count"]?.IntValue ?? 0;
                totalAffected += encoded["rows_affected"]?.IntValue ?? 0;
                totalExecutionTimeMs += encoded["execution_time_ms"]?.DoubleValue ?? 0;
            }
            return JsonValue.Object(("results", JsonValue.Array(encodedResults)), ("result_count", JsonValue.Int(encodedResults.Count)), ("total_row_count", JsonValue.Int(totalRows)), ("total_row_affected", JsonValue.Int(totalAffected)), ("total_execution_time_ms", JsonValue.Double(totalExecutionTimeMs)), ("current_database", JsonValue.String(currentDatabase)), ("database_type", JsonValue.String(databaseType.RawValue)));
        }
        /// <summary>
        /// Passes the tool name and arguments unchanged to ChatTableTools.RunAsync with the
        /// session's database service, once the session is connected.
        /// </summary>
        public async Task<Dictionary<string, object>> LookUpTablesAsync(Guid connectionId, string database, string tool, Dictionary<string, object> arguments)
        {
            var session = await SessionAsync(connectionId, database).ConfigureAwait(false);
            var databaseService = await MCPMainThread.RunAsync(() => session.DatabaseSv).ConfigureAwait(false);
            return await ChatTableTools.RunAsync(tool, arguments, databaseService).ConfigureAwait(false);
        }
        /// <summary>
        /// Connects first because ConnectionSession.ClassifyQueryAsync needs the session's driver
        /// object.
        /// </summary>
        public async Task<QueryClassification> ClassifyQueryAsync(Guid connectionId, string query, string database = null)
        {
            var session = await SessionAsync(connectionId, database).ConfigureAwait(false);
            return await session.ClassifyQueryAsync(query).ConfigureAwait(false);
        }
        /// <summary>
        /// Prefers the result's own EndTime minus StartTime, and treats a zero or negative span as
        /// missing. Example: StartTime 100 and EndTime 142 give 42, while equal times give the
        /// fallback.
        /// </summary>
        private static double ExecutionTimeMs(QueryResultInterface result, double fallbackExecutionTimeMs)
        {
            var backendExecutionTimeMs = result.EndTime - result.StartTime;
            return backendExecutionTimeMs > 0 ? backendExecutionTimeMs : fallbackExecutionTimeMs;
        }
        /// <summary>
        /// Encodes one result with columns sorted by Index, so each row's cells line up with the
        /// columns array. A cell is its raw text when available, otherwise the binary value as
        /// base64, otherwise JSON null. is_truncated is always false here.
        /// </summary>
        private static JsonValue ResultJson(QueryResultInterface result, double executionTimeMs, string currentDatabase, MCPDatabaseType databaseType)
        {
            // Null column or row lists become empty lists, so a result without a row set still
            // encodes with empty columns and rows.
            var columns = (result.Columns ?? new List<ColumnInterface>()).OrderBy(column => column.Index).ToList();
            var rows = result.Rows ?? new List<RowInterface>();
            var encodedRows = new List<JsonValue>(rows.Count);
            foreach (var row in rows)
            {
                var values = new List<JsonValue>(columns.Count);
                foreach (var column in columns)
                {
                    var raw = row.Raw(column.Index);
                    if (raw != null)
                        values.Add(JsonValue.String(raw));
                    else
                    {
                        var binary = row.Binary(column);
                        values.Add(binary != null ? JsonValue.String(Convert.ToBase64String(binary)) : JsonValue.Null);
                    }
                }
                encodedRows.Add(JsonValue.Array(values));
            }
            var encoded = new JsonObjectBuilder
            {
                { "columns", JsonValue.Array(columns.Select(column => JsonValue.String(column.Name ?? string.Empty))) },
                { "rows", JsonValue.Array(encodedRows) },
                { "row_count", JsonValue.Int(rows.Count) },
                { "rows_affected", JsonValue.Int(result.RecordsAffected) },
                { "execution_time_ms", JsonValue.Double(executionTimeMs) },
                { "is_truncated", JsonValue.Bool(false) },
                { "current_database", JsonValue.String(currentDatabase) },
                { "database_type", JsonValue.String(databaseType.RawValue) }
            };
            var statusMessage = result.Message;
            // status_message is left out when it is empty or the literal EMPTY. For
            // SQLDriver.SQLite it is also left out when it equals "not an error". Only other
            // messages reach the caller.
            if (!string.IsNullOrEmpty(statusMessage) &&
                statusMessage != "EMPTY" &&
                !(databaseType.Driver.GetValueOrDefault() == SQLDriver.SQLite && statusMessage == "not an error"))
                encoded.Add("status_message", JsonValue.String(statusMessage));
            return encoded.Build();
        }
        /// <summary>
        /// Serializes a connection's settings for listing. A null serverVersion omits the
        /// server_version key, while an empty string keeps the key with an empty value. The access
        /// field is added only when a principal is supplied.
        /// </summary>
        private static JsonValue ConnectionJson(Connection connection, Guid connectionId, string serverVersion, JsonValue currentDatabase, MCPPrincipal principal = null)
        {
            var object_ = new JsonObjectBuilder
            {
                { "id", JsonValue.String(MCPUuid.Format(connectionId)) },
                { "name", JsonValue.String(connection.Name ?? string.Empty) },
                { "tag", JsonValue.String(connection.Tag ?? string.Empty) },
                { "driver", JsonValue.String(MCPDatabaseType.RawValueFor(connection.Driver())) }
            };
            if (serverVersion != null)
                object_.Add("server_version", JsonValue.String(serverVersion));
            // Host and port are derived per driver rather than copied, so blank settings show the
            // defaults chosen below.
            object_.Add("host", JsonValue.String(DatabaseHost(connection)));
            object_.Add("port", JsonValue.Int(DatabasePort(connection)));
            object_.Add("default_database", JsonValue.String(connection.Database ?? string.Empty));
            object_.Add("current_database", currentDatabase);
            object_.Add("username", JsonValue.String(connection.DatabaseUser ?? string.Empty));
            // Safe-mode settings pass through as their stored integers. over_ssh and
            // use_ssh_private_key are true only when the stored flag is exactly 1.
            object_.Add("safe_mode", JsonValue.Int(connection.SafeMode));
            object_.Add("advanced_safe_mode", JsonValue.Int(connection.AdvancedSafeMode));
            object_.Add("over_ssh", JsonValue.Bool(connection.IsOverSSH == 1));
            object_.Add("ssh_server", JsonValue.String(connection.ServerHost ?? string.Empty));
            object_.Add("ssh_port", JsonValue.String(connection.ServerPort ?? string.Empty));
            object_.Add("ssh_user", JsonValue.String(connection.ServerUser ?? string.Empty));
            object_.Add("use_ssh_private_key", JsonValue.Bool(connection.IsUserPrivateKey == 1));
            if (principal != null)
                object_.Add("access", JsonValue.String(principal.AccessLevel(connectionId)));
            return object_.Build();
        }
        private static string DatabaseHost(Connection connection)
        {
            var driver = connection.Driver();
            var endpoint = connection.DatabasePassword ?? string.Empty;
            if (driver == SQLDriver.MongoDB && !string.IsNullOrWhiteSpace(endpoint))
            {
                return !Uri.TryCreate(endpoint.Trim(), UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host)
                    ? "127.0.0.1"
                    : uri.Host;
            }
            {
                var host = connection.DatabaseHost ?? string.Empty;
                if (string.IsNullOrWhiteSpace(host))
                {
                    if (driver == SQLDriver.BigQuery || driver == SQLDriver.DynamoDB)
                        return string.Empty;
                    return "127.0.0.1";
                }
                return host.Trim();
            }
        }
        /// <summary>
        /// Parses the URI the same way as DatabaseHost for SQLDriver.MongoDB, returning 27017 when
        /// parsing fails or the port is missing or the scheme default. ElasticSearch and InfluxDB
        /// take the port from their endpoint helpers, with a fixed value when the helper returns
        /// null. LibSQL derives the port from the host string.
        /// </summary>
        private static int DatabasePort(Connection connection)
        {
            var driver = connection.Driver();
            var endpoint = connection.DatabasePassword ?? string.Empty;
            if (driver == SQLDriver.MongoDB && !string.IsNullOrWhiteSpace(endpoint))
            {
                return !Uri.TryCreate(endpoint.Trim(), UriKind.Absolute, out var uri) ||
                    uri.Port <= 0 || uri.IsDefaultPort
                        ? 27017
                        : uri.Port;
            }
            if (driver == SQLDriver.ElasticSearch)
                return connection.GetElasticSearchEndpoint()?.Port ?? 9200;
            if (driver == SQLDriver.InfluxDB)
                return connection.GetInfluxDBEndpoint()?.Port ?? 8181;
            if (driver == SQLDriver.LibSQL)
                return LibSQLPort(DatabaseHost(connection));
            {
                // For the remaining drivers, a blank DatabasePort selects a per-driver default
                // from the switch; drivers not listed get 5432.
                var port = connection.DatabasePort ?? string.Empty;
                if (string.IsNullOrWhiteSpace(port))
                {
                    switch (driver)
                    {
                        case SQLDriver.MySQL:
                        case SQLDriver.MariaDB:
                            return 3306;
                        case SQLDriver.PostgreSQL:
                            return 5432;
                        case SQLDriver.Redshift:
                            return 5439;
                        case SQLDriver.Vertica:
                            return 5433;
                        case SQLDriver.Oracle:
                            return 1521;
                        case SQLDriver.Cockroach:
                            return 26257;
                        case SQLDriver.MicrosoftSQLServer:
                            return 1433;
                        case SQLDriver.Redis:
                            return 6379;
                        case SQLDriver.Cassandra:
                            return 9042;
                        case SQLDriver.MongoDB:
                            return 27017;
                        case SQLDriver.Snowflake:
                        case SQLDriver.BigQuery:
                            return 443;
                        case SQLDriver.ClickHouse:
                            // ClickHouse picks its default by DriverVersion: any nonzero value
                            // gives 8123, and zero gives 9000.
                            return connection.DriverVersion != 0 ? 8123 : 9000;
                        default:
                            return 5432;
                    }
                }
                // A non-blank port is parsed in the invariant culture with an optional sign.
                // Unparsable text such as "abc" yields 0 rather than a default, and the parsed
                // value is not range-checked.
                return int.TryParse(port.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var parsedPort) ? parsedPort : 0;
            }
        }
        private static int LibSQLPort(string endpoint)
        {
            var value = endpoint.Contains("://") ? endpoint : "http://" + endpoint;
            var schemeEnd = value.IndexOf("://", StringComparison.Ordinal);
            // After prefixing, schemeEnd is never negative. A value that starts with :// gives 0
            // and falls back to the http scheme.
            var scheme = (schemeEnd > 0 ? value.Substring(0, schemeEnd) : "http").ToLowerInvariant();
            var defaultHttpPort = scheme == "https" || scheme == "libsql" ? 443 : 80;
            if (Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
                !uri.IsDefaultPort && uri.Port >= 1 && uri.Port <= 65535)
                return uri.Port;
            return defaultHttpPort;
        }
        /// <summary>
        /// Looks for a fitting open tab first, and only when none fits loads the saved connection
        /// on a thread-pool thread through Task.Run. The second lookup repeats SelectSession before
        /// opening a workspace, because a matching tab may have appeared while the saved connection
        /// was loading. An unknown id raises InvalidArgument. Every returned session has passed
        /// ConnectAsync, which can throw a timeout or a data-source error.
        /// </summary>
        private async Task<ConnectionSession> SessionAsync(Guid connectionId, string database, bool tabbed = true)
        {
            var candidates = await MCPMainThread.RunAsync(() =>
                SelectSession(ConnectionSession.ActiveWorkspaces(connectionId), database)).ConfigureAwait(false);
            if (candidates == null)
            {
                var savedConnection = await Task.Run(() => MCPConnectionResolver.ConnectionFor(connectionId)).ConfigureAwait(false);
                if (savedConnection == null)
                    throw MCPDataLayerError.InvalidArgument("Connection not found: " + MCPUuid.Format(connectionId));
                var connection = savedConnection;
                candidates = await MCPMainThread.RunAsync(() =>
                    SelectSession(ConnectionSession.ActiveWorkspaces(connectionId), database) ??
                    ConnectionSession.OpenWorkspace(connection, database, tabbed)).ConfigureAwait(false);
            }
            await candidates.ConnectAsync().ConfigureAwait(false);
            return candidates;
        }
        private static Task<List<ConnectionSession>> ActiveSessionsAsync(Guid connectionId)
        {
            return MCPMainThread.RunAsync(() =>
                ConnectionSession.ActiveWorkspaces(connectionId));
        }
        /// <summary>
        /// Without a database name, the first open tab for the connection wins. With a name, only a
        /// tab whose Matches accepts it is returned, else null so that the caller opens a new one.
        /// </summary>
        private static ConnectionSession SelectSession(List<ConnectionSession> candidates, string database)
        {
            if (candidates.Count == 0)
                return null;
            return string.IsNullOrEmpty(database)
                ? candidates[0]
                : candidates.FirstOrDefault(candidate => candidate.Matches(database));
        }
        /// <summary>
        /// Converts seconds to a TimeSpan, clamping negatives to zero and capping at int.MaxValue
        /// milliseconds, which keeps Task.Delay from rejecting oversized spans. Example: -5 gives
        /// zero and 30 gives 30000 ms.
        /// </summary>
        private static TimeSpan Delay(int seconds)
        {
            return TimeSpan.FromMilliseconds(Math.Min(Math.Max(0d, seconds) * 1000d, int.MaxValue));
        }
        /// <summary>
        /// Wraps one workspace tab with its connection and id. Every ActiveWorkspaces call builds
        /// fresh wrappers, so connectedAt, lastActiveDate and lastErrorMessage last only as long as
        /// one wrapper. They are read and written under gate because async continuations touch
        /// them.
        /// </summary>
        private sealed class ConnectionSession
        {
            /// <summary>
            /// Remembers the database name each workspace was opened for, keyed weakly by the
            /// workspace object. Matches can then accept that name even when
            /// DatabaseSv.DatabaseName holds a different value.
            /// </summary>
            private static readonly ConditionalWeakTable<WorkspaceController, string>
                RequestedDatabaseNames = new ConditionalWeakTable<WorkspaceController, string>();
            /// <summary>
            /// Polling step used by EnsureWorkspaceConnectionAsync while it waits for a connection
            /// object.
            /// </summary>
            private static readonly TimeSpan ConnectionPollInterval = TimeSpan.FromMilliseconds(100);
            private readonly object gate = new object();
            private readonly DateTime connectedAt = DateTime.UtcNow;
            private DateTime lastActiveDate = DateTime.UtcNow;
            private string lastErrorMessage;
            public ConnectionSession(WorkspaceTabItem tab, Connection connection, Guid connectionId)
            {
                Tab = tab;
                Connection = connection;
                ConnectionId = connectionId;
            }
            public WorkspaceTabItem Tab { get; }
            public Connection Connection { get; }
            public Guid ConnectionId { get; }
            public WorkspaceController Workspace => Tab.Workspace;
            public DatabaseService DatabaseSv => Tab.Workspace?.DatabaseSv;
            public static List<ConnectionSession> ActiveWorkspaces()
            {
                return MCPConnectionResolver.OpenWorkspaceTabs()
                    .Select(tab => new ConnectionSession(tab.Tab, tab.Connection, tab.ConnectionId))
                    .ToList();
            }
            public static List<ConnectionSession> ActiveWorkspaces(Guid connectionId)
            {
                return ActiveWorkspaces()
                    .Where(session => session.ConnectionId == connectionId)
                    .ToList();
            }
            /// <summary>
            /// Works on the copy from MCPConnectionResolver.Clone rather than on the saved object.
            /// When tabbed, the connection goes into the active workspace window, or into any
            /// workspace window when none is active. Otherwise, or when no workspace window exists,
            /// a new window is created.
            /// </summary>
            public static ConnectionSession OpenWorkspace(Connection savedConnection, string database, bool tabbed)
            {
                var connection = MCPConnectionResolver.Clone(savedConnection);
                var requestedDatabase = string.IsNullOrEmpty(database) ? null : database;
                var workspaceWindows = Application.Current.Windows.OfType<WorkspaceWindow>().ToList();
                var window = tabbed
                    ? workspaceWindows.FirstOrDefault(candidate => candidate.IsActive) ?? workspaceWindows.FirstOrDefault()
                    : null;
                WorkspaceTabItem tab;
                if (window != null)
                {
                    var existingTabs = window.WorkspaceTab.Items.OfType<WorkspaceTabItem>().ToList();
                    window.AddConnection(connection, requestedDatabase);
                    // The tab missing from the snapshot taken before AddConnection is the one just
                    // created. If AddConnection added no tab, the open counts as failed.
                    tab = window.WorkspaceTab.Items.OfType<WorkspaceTabItem>().FirstOrDefault(item => !existingTabs.Contains(item));
                    if (tab == null)
                        throw MCPDataLayerError.DataSourceError(OpenWorkspaceFailedMessage);
                    SystemService.ActivateWindow(window);
                }
                else
                {
                    // An unlicensed app with more than one workspace may not open another window.
                    // The user gets a localized yes/no alert, where Yes opens the purchase page
                    // and logs the event. Either answer ends in the failure error.
                    if (!AppDelegate.License.IsLicensed() && AppDelegate.WorkspaceCount > 1)
                    {
                        var option = new AlertOption(null, null, MessageBoxButton.YesNo, null, 0d, null, 0d, null, 0d, null, null, true, false, 500d, false);
                        if (Alert.Show(Localizer.Localized("Free_trial_warning"), Localizer.Localized("Error"), option) == MessageBoxResult.Yes)
                        {
                            AppDelegate.OpenURL("https://store.example/pricing");
                            AppDelegate.LogEvent("Open Purchase", "interaction", "info");
                        }
                        throw MCPDataLayerError.DataSourceError(OpenWorkspaceFailedMessage);
                    }
                    // Existing MainWindow instances are captured before the new workspace opens,
                    // so only those windows are closed once a tab exists. On failure they stay
                    // open and the new window is closed instead.
                    var existingStarts = Application.Current.Windows.OfType<MainWindow>().ToList();
                    var workspace = new WorkspaceWindow();
                    workspace.Show();
                    workspace.AddConnection(connection, requestedDatabase);
                    tab = workspace.WorkspaceTab.Items.OfType<WorkspaceTabItem>().FirstOrDefault();
                    if (tab == null)
                    {
                        workspace.Close();
                        throw MCPDataLayerError.DataSourceError(OpenWorkspaceFailedMessage);
                    }
                    foreach (var start in existingStarts)
                        start.Close();
                    SystemService.ActivateWindow(workspace);
                }
                // Removes any earlier entry first, since ConditionalWeakTable.Add throws when the
                // key is already present.
                if (requestedDatabase != null)
                {
                    RequestedDatabaseNames.Remove(tab.Workspace);
                    RequestedDatabaseNames.Add(tab.Workspace, requestedDatabase);
                }
                // Builds the session from the tab's own connection and takes its id from
                // MCPConnectionResolver.UuidFor rather than from the caller.
                return new ConnectionSession(tab, tab.Conn, MCPConnectionResolver.UuidFor(tab.Conn));
            }
            /// <summary>
            /// Uses the tab's connection, falling back to the database service's connection when
            /// the tab has none.
            /// </summary>
            public MCPDatabaseType DatabaseType =>
                MCPDatabaseType.FromDriver((Tab.Conn ?? DatabaseSv.connection).Driver());
            /// <summary>
            /// Connected means not disconnected, not reconnecting, and a driver connection object
            /// present; all three must hold.
            /// </summary>
            public bool IsConnected => !DatabaseSv.IsDisconnected && !Workspace.IsReconnecting && DatabaseSv.DatabaseConnection() != null;
            public string CurrentDatabase => DatabaseSv.DatabaseName ?? string.Empty;
            /// <summary>
            /// True when the name equals either the database requested at open time or the current
            /// database name. Both comparisons are ordinal, so case must match.
            /// </summary>
            public bool Matches(string database)
            {
                if (RequestedDatabaseNames.TryGetValue(Workspace, out var name) && string.Equals(name, database, StringComparison.Ordinal))
                    return true;
                return string.Equals(DatabaseSv.DatabaseName, database, StringComparison.Ordinal);
            }
            /// <summary>
            /// Copies the guarded fields under gate, then reads the database state inside
            /// MCPMainThread.RunAsync. It returns an immutable ConnectionStatus with empty strings
            /// in place of nulls.
            /// </summary>
            public Task<ConnectionStatus> StatusSnapshotAsync()
            {
                return MCPMainThread.RunAsync(() =>
                {
                    string errorMessage;
                    DateTime activeDate;
                    lock (gate)
                    {
                        errorMessage = lastErrorMessage;
                        activeDate = lastActiveDate;
                    }
                    var database = DatabaseSv;
                    return new ConnectionStatus(
                        IsConnected,
                        database.DatabaseName ?? string.Empty,
                        database.SchemaName ?? string.Empty,
                        database.database?.Version ?? string.Empty,
                        connectedAt,
                        activeDate,
                        errorMessage);
                });
            }
            /// <summary>
            /// Allows up to 60 seconds for the workspace to become connected.
            /// </summary>
            public Task ConnectAsync()
            {
                return EnsureWorkspaceConnectionAsync(60);
            }
            /// <summary>
            /// Disconnects through the workspace's own handler, then clears the recorded error and
            /// updates the activity time. Unlike CloseWorkspaceAsync, the tab stays open.
            /// </summary>
            public async Task DisconnectAsync()
            {
                await MCPMainThread.RunAsync(() => Workspace.DisconnectConnection(Workspace, new RoutedEventArgs())).ConfigureAwait(false);
                lock (gate)
                {
                    lastErrorMessage = null;
                    lastActiveDate = DateTime.UtcNow;
                }
            }
            /// <summary>
            /// Finds the workspace window that holds this tab and asks it to close the workspace.
            /// If no window holds the tab, nothing is closed, but the error is still cleared and
            /// the activity time updated.
            /// </summary>
            public async Task CloseWorkspaceAsync()
            {
                await MCPMainThread.RunAsync(() =>
                    Application.Current.Windows.OfType<WorkspaceWindow>()
                        .FirstOrDefault(window => window.WorkspaceTab.Items.Contains(Tab))?
                        .CloseWorkspaceOf(Workspace)).ConfigureAwait(false);
                lock (gate)
                {
                    lastErrorMessage = null;
                    lastActiveDate = DateTime.UtcNow;
                }
            }
            /// <summary>
            /// Connects, then starts the workspace's safe-mode execution and races it against a
            /// timeout of timeoutSeconds. The stop predicate lets the execution end early when the
            /// timeout fires or the MCP cancellation token is cancelled. Errors are recorded for
            /// the status snapshot before they are thrown.
            /// </summary>
            public async Task<IReadOnlyList<QueryResultInterface>> ExecuteQueryAsync(string query, int timeoutSeconds, MCPCancellationToken cancellation, bool asksApproval = false)
            {
                await ConnectAsync().ConfigureAwait(false);
                var stopRemaining = new CancellationTokenSource();
                var execution = Workspace.ExecuteMCPQueriesWithSafeModeAsync(
                    query,
                    timeoutSeconds,
                    () => stopRemaining.IsCancellationRequested || cancellation.IsCancelled,
                    asksApproval);
                IReadOnlyList<QueryResultInterface> results;
                string error;
                // The delay has its own token so it is cancelled as soon as the execution wins,
                // instead of leaving a pending timer.
                using (var timeoutCancellation = new CancellationTokenSource())
                {
                    var timeout = Task.Delay(MCPConnectionBridge.Delay(timeoutSeconds), timeoutCancellation.Token);
                    if (await Task.WhenAny(execution, timeout).ConfigureAwait(false) != execution)
                    {
                        // Signals the running execution through the stop predicate before
                        // throwing, so the remaining statements can stop. The execution task is
                        // not awaited on this path.
                        stopRemaining.Cancel();
                        throw MCPDataLayerError.Timeout("Query timed out after " + timeoutSeconds.ToString(CultureInfo.InvariantCulture) + " seconds");
                    }
                    timeoutCancellation.Cancel();
                }
                (results, error) = await execution.ConfigureAwait(false);
                // Touch runs before the error check, so a failed query still counts as activity.
                Touch();
                if (error != null)
                {
                    RecordError(error);
                    throw MCPDataLayerError.DataSourceError(error);
                }
                var encoded = results ?? new List<QueryResultInterface>();
                // The first non-success message becomes lastErrorMessage, and a fully successful
                // run stores null, which clears any earlier error. The results are returned either
                // way, and the bridge's ExecuteQueryAsync raises the failure.
                RecordError(encoded.FirstOrDefault(result => result.Status != QueryResultStatus.Success)?.Message);
                return encoded;
            }
            /// <summary>
            /// Throws when the connected service has no driver object, because ClassifyTier is
            /// given that service.
            /// </summary>
            public async Task<QueryClassification> ClassifyQueryAsync(string query)
            {
                await ConnectAsync().ConfigureAwait(false);
                var database = DatabaseSv;
                if (database.database == null)
                    throw MCPDataLayerError.DataSourceError("Database driver is not available");
                return QueryClassifier.ClassifyTier(query, database);
            }
            /// <summary>
            /// Returns at once when already connected. Otherwise it starts a reconnect if the
            /// service is disconnected and not already reconnecting. It then enqueues an empty
            /// action on the service queue and waits for the returned task. That wait and the poll
            /// below share one budget. Example: with 60 seconds allowed and 2 spent waiting on the
            /// queue, the poll has 58 seconds left.
            /// </summary>
            private async Task EnsureWorkspaceConnectionAsync(int timeoutSeconds)
            {
                if (IsConnected)
                {
                    Touch();
                    return;
                }
                try
                {
                    var timeoutDuration = MCPConnectionBridge.Delay(timeoutSeconds);
                    var elapsed = Stopwatch.StartNew();
                    Task ready = await MCPMainThread.RunAsync<Task>(() =>
                    {
                        if (DatabaseSv.IsDisconnected && !Workspace.IsReconnecting)
                            Workspace.ReconnectConnection();
                        return DatabaseSv.Queue.Enqueue(() => { });
                    }).ConfigureAwait(false);
                    using (var timeoutCancellation = new CancellationTokenSource())
                    {
                        var timeout = Task.Delay(Remaining(timeoutDuration, elapsed), timeoutCancellation.Token);
                        if (await Task.WhenAny(ready, timeout).ConfigureAwait(false) != ready)
                            throw ConnectionTimeout(timeoutSeconds);
                        timeoutCancellation.Cancel();
                    }
                    // Polls in 100 ms steps, or less when the budget is nearly spent, until a
                    // connection object exists or the service reports that it is disconnected.
                    while (!DatabaseSv.IsDisconnected && DatabaseSv.DatabaseConnection() == null)
                    {
                        var remaining = Remaining(timeoutDuration, elapsed);
                        if (remaining <= TimeSpan.Zero)
                            throw ConnectionTimeout(timeoutSeconds);
                        await Task.Delay(remaining < ConnectionPollInterval ? remaining : ConnectionPollInterval).ConfigureAwait(false);
                    }
                    // A disconnected state after the wait is reported as a data-source error
                    // rather than a timeout.
                    if (DatabaseSv.IsDisconnected)
                        throw MCPDataLayerError.DataSourceError("Database is disconnected");
                }
                catch (Exception error)
                {
                    // Any failure, including the timeouts above, is recorded before rethrowing so
                    // that StatusSnapshotAsync on this wrapper reports it.
                    RecordError(error.Message);
                    throw;
                }
                // A successful connect also clears any earlier error.
                Touch();
                RecordError(null);
            }
            private void Touch()
            {
                lock (gate)
                    lastActiveDate = DateTime.UtcNow;
            }
            private void RecordError(string message)
            {
                lock (gate)
                    lastErrorMessage = message;
            }
            /// <summary>
            /// Time left in the budget, never negative, so that Task.Delay receives zero rather
            /// than a negative span.
            /// </summary>
            private static TimeSpan Remaining(TimeSpan timeoutDuration, Stopwatch elapsed)
            {
                var remaining = timeoutDuration - elapsed.Elapsed;
                return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
            }
            private static MCPDataLayerError ConnectionTimeout(int timeoutSeconds)
            {
                return MCPDataLayerError.Timeout("Connection timed out after " + timeoutSeconds.ToString(CultureInfo.InvariantCulture) + " seconds");
            }
        }
        /// <summary>
        /// Immutable snapshot returned by StatusSnapshotAsync. The bridge's ConnectAsync reads only
        /// CurrentDatabase, CurrentSchema and ServerVersion from it.
        /// </summary>
        private sealed class ConnectionStatus
        {
            public ConnectionStatus(bool isConnected, string currentDatabase, string currentSchema, string serverVersion, DateTime connectedAt, DateTime lastActiveAt, string lastError)
            {
                IsConnected = isConnected;
                CurrentDatabase = currentDatabase;
                CurrentSchema = currentSchema;
                ServerVersion = serverVersion;
                ConnectedAt = connectedAt;
                LastActiveAt = lastActiveAt;
                LastError = lastError;
            }
            public bool IsConnected { get; }
            public string CurrentDatabase { get; }
            public string CurrentSchema { get; }
            public string ServerVersion { get; }
            public DateTime ConnectedAt { get; }
            public DateTime LastActiveAt { get; }
            public string LastError { get; }
        }
    }
}
