/*
 * Implements the Redis driver behind the application's generic database interface. It connects
 * either directly or through Sentinel discovery, reads the server version, lists databases from
 * INFO keyspace, pages keys with SCAN and turns edited grid rows into Redis commands. Connect runs
 * ConnectSteps on a background task and polls a shared ConnectProgress object to time out
 * whichever phase hangs, then keeps the resulting connection in _connection for Ping, LastError
 * and later queries. Row edits enter through UpdateRowQuery, which starts every command list with
 * a SELECT of the item's database and dispatches by key type to helpers that diff the old and new
 * JSON text of the value. Most SQL-oriented members answer with empty results or fixed capability
 * flags.
 */
using CSRedis;
using SimpleJSON;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Models;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Drivers.RedisDB
{
    /// <summary>
    /// One instance holds at most one connection, in _connection; every call to Connect replaces
    /// it, whether the attempt succeeds or fails.
    /// </summary>
    class RDDatabase : DatabaseInterface, TruncateUnsupportedInterface
    {
        // How long each connection step may take before the attempt is abandoned.
        private const int ConnectStepTimeoutSeconds = 10;
        /// <summary>
        /// Returned by FailureMessage when an error reply starts with WRONGPASS or contains
        /// "invalid password", so both reply styles show the same text.
        /// </summary>
        private const string WrongPasswordMessage = "Redis: Wrong user name/password";
        /// <summary>
        /// Appended only to the TLS handshake timeout message, where a server that does not speak
        /// TLS is a likely cause.
        /// </summary>
        private const string SslOffHint = "If this Redis server does not use TLS, set SSL mode to SSL_OFF.";

        /// <summary>
        /// Connect assigns this on every path. On failure it is an RDConnection whose only content
        /// is Message, which is how LastError can still explain why the attempt failed.
        /// </summary>
        private ConnectionInterface _connection;
        /// <summary>
        /// Filled only by a successful Connect. ServerInfo shows it, and GetRowQueryForStringValue
        /// reads it to decide whether SET may use KEEPTTL.
        /// </summary>
        public string Version { get; set; } = "";
        /// <summary>
        /// Reset at the start of Connect and set only after a successful TLS connection; SSLCipher
        /// reports from it.
        /// </summary>
        private bool IsUsingTLS;
        /// <summary>
        /// The Lua script reads the remaining expiry in milliseconds, overwrites the value, and
        /// puts the expiry back only when it was positive, because PTTL answers negative values for
        /// keys with no expiry. It is quoted once here so it can be spliced into EVAL text as a
        /// single argument.
        /// </summary>
        private static readonly string KeepTtlScript = DatabaseUtils.AddQuoteIfNeeded(@"local t = redis.call('PTTL', KEYS[1]) redis.call('SET', KEYS[1], ARGV[1]) if t > 0 then redis.call('PEXPIRE', KEYS[1], t) end return 'OK'");

        // The TLSMode value that connects without verifying the server certificate.
        private const int SslVerifyNoneMode = 1;
        /// <summary>
        /// Added to the "server closed the connection" message only when TLS was off, because a
        /// plain client talking to a TLS-only port typically sees the link dropped.
        /// </summary>
        private const string SslVerifyNoneHint = "If this server requires TLS, set SSL mode to SSL_VERIFY_NONE.";

        public bool EnableFunctionSection { get; set; } = false;
        public bool EnableSequenceSection { get; set; } = false;

        // Each phase of the connection (connect, handshake, AUTH, INFO, SENTINEL) is blocking, so the
        // phases run on a background task that Connect() polls; a phase that overruns its time budget
        // is abandoned.
        public bool Connect(ConnectionParams p)
        {
            // Cleared before the attempt so that a failed reconnect does not keep reporting the
            // TLS state of an earlier connection.
            IsUsingTLS = false;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

            // The polling loop and the background task talk only through this object: the task
            // records the current step, endpoint and client, and the loop reads them and can
            // dispose the client.
            var progress = new ConnectProgress();
            var background = Task.Run(() => ConnectSteps(p, progress));
            // Wait(100) returns false while the task still runs, so the loop wakes every 100 ms.
            // Each pass first lets a TLS Connect step turn into a TlsHandshake step with a fresh
            // budget, then checks the budget of the current step.
            while (!background.Wait(100))
            {
                progress.NoteTlsHandshake();
                if (progress.Overdue())
                {
                    // A Sentinel step gets two budgets. After the first (10 s) the hung Sentinel
                    // client is disposed, its blocking call fails, and discovery moves on to the
                    // next candidate, whose Begin restarts the clock. The connect is abandoned
                    // only when no new step starts within the second budget (20 s after the step
                    // began).
                    if (progress.Step == ConnectStep.Sentinel && !progress.Overdue(2))
                    {
                        progress.CloseClient(); // Drop the unresponsive Sentinel so the next candidate gets a turn.
                        continue;
                    }

                    // Step and endpoint are read before the client is closed so the message names
                    // the phase that hung. Disposing the client makes the background call fail;
                    // the task's own result is never read on this path.
                    var step = progress.Step;
                    var endpoint = progress.Endpoint;
                    progress.CloseClient();
                    _connection = new RDConnection { Message = TimeoutMessage(step, endpoint) };
                    return false;
                }
            }
            // Reached only when the task finished by itself. On failure the returned connection
            // still carries the error text in Message, so it is stored either way.
            var (ok, connection, usedTLS, version) = background.Result;
            _connection = connection;
            if (ok)
            {
                IsUsingTLS = usedTLS;
                Version = version;
            }
            return ok;
        }

        private (bool, RDConnection, bool, string) ConnectSteps(ConnectionParams p, ConnectProgress progress)
        {
            // Starts as an empty RDConnection so failures that happen before a client exists, such
            // as a failed Sentinel lookup, still have a place for their message.
            RDConnection con = new RDConnection();
            bool useTLS = false;
            try
            {
                int port;
                // A missing or non-numeric port falls back to 6379. In Sentinel mode this value is
                // later replaced by the port that Sentinel reports.
                try { port = int.Parse(p.Port); } catch { port = 6379; }
                // Sentinel settings store a comma-separated list of "host" or "host:port" entries.
                string host = p.Host.Trim();
                useTLS = p.TLSMode != 0;

                // DriverVersion 1 means Sentinel mode: Host holds the Sentinel list and the
                // master's address comes from discovery. Any other value connects to Host directly
                // after URL normalization.
                if (p.DriverVersion == 1)
                {
                    var (discoveryStatus, discoveredHost, discoveredPort) = DiscoverSentinelMaster(p, useTLS, progress);
                    if (discoveryStatus != SentinelDiscoveryStatus.Master)
                    {
                        // The message tells a rejected password apart from every other discovery
                        // failure and quotes the configured Host and Port strings, not the
                        // individual candidate that was tried.
                        con.Message = discoveryStatus == SentinelDiscoveryStatus.AuthenticationFailed
                            ? "Sentinel at " + p.Host + ":" + p.Port + " rejected the password."
                            : "Could not discover a master from Sentinel at " + p.Host + ":" + p.Port + ". Check the Sentinel address, port, and password.";
                        return (false, con, false, "");
                    }
                    host = discoveredHost;
                    port = discoveredPort;
                }
                else
                {
                    NormalizeEndpoint(ref host, ref port, ref useTLS);
                }

                // Built with the discovered or normalized endpoint, so in Sentinel mode it points
                // at the master and not at a Sentinel.
                RedisClient redis = new RedisClient(host, port, useTLS, p.TLSMode != SslVerifyNoneMode);
                con = new RDConnection { Pt = redis, IsBusy = false };
                // The client is registered before the blocking Connect so the polling loop can
                // dispose it if Connect hangs, and so NoteTlsHandshake can see when the link comes
                // up.
                progress.Begin(ConnectStep.Connect, redis, $"{host}:{port}", useTLS);
                redis.Connect(ConnectStepTimeoutSeconds * 1000);

                // With a user name the two-argument AUTH form is sent, otherwise the password-only
                // form; both values are trimmed first.
                if (p.Pass != "")
                {
                    // On a plain link a PING runs first under ProtocolCheck. If the far side drops
                    // the link or answers with something that is not Redis, FailureMessage reports
                    // a closed connection with the hint to try TLS instead of showing a raw
                    // protocol error.
                    if (!useTLS)
                    {
                        progress.Begin(ConnectStep.ProtocolCheck);
                        CheckPlainRedis(() => redis.Call("PING"));
                    }

                    progress.Begin(ConnectStep.Login);
                    if (p.User != "")
                    {
                        redis.Call("AUTH", p.User.Trim(), p.Pass.Trim());
                    }
                    else
                    {
                        redis.Call("AUTH", p.Pass.Trim());
                    }
                }
                else
                {
                    // Without a password, PING is the login check. Any Redis error reply, such as
                    // one demanding authentication, is reported with one generic message.
                    progress.Begin(ConnectStep.Login);
                    try
                    {
                        redis.Call("PING");
                    }
                    catch (RedisException)
                    {
                        con.Message = "Invalid host/port or Auth is needed";
                        return (false, con, false, "");
                    }
                }

                if (p.DriverVersion == 1)
                {
                    // ROLE confirms that the address Sentinel handed out really belongs to a
                    // master before the connection is accepted.
                    progress.Begin(ConnectStep.Role);
                    var roleInfo = redis.Role();
                    if (roleInfo.RoleName != "master")
                    {
                        // Sentinels publish their own view of the topology, but a freshly promoted
                        // master can lag behind it until every sentinel has announced the failover.
                        con.Message = "The node reported by Sentinel is currently a " + roleInfo.RoleName + ", not a master. A failover may be in progress, try again shortly.";
                        return (false, con, false, "");
                    }
                }

                // LoadVersion swallows its own errors, so a server that refuses INFO still
                // connects, with the version shown as plain "Redis".
                progress.Begin(ConnectStep.ServerInfo);
                string version = LoadVersion(con);
                return (true, con, useTLS, version);
            }
            catch (Exception ex)
            {
                // The same exception type yields different text depending on the step that was
                // active, which is why progress.Step is passed along.
                con.Message = FailureMessage(ex, progress.Step, useTLS);
                return (false, con, false, "");
            }
        }

        // A failed handshake on a plain endpoint means the far side is not speaking our protocol.
        private static void CheckPlainRedis(Action ping)
        {
            try
            {
                // Only Redis error replies are swallowed. Protocol and I/O exceptions still
                // propagate to ConnectSteps while the step is ProtocolCheck, and that is what
                // FailureMessage relies on.
                ping();
            }
            catch (RedisException)
            {
                // An error reply still proves the link is Redis; the real error surfaces below.
            }
        }

        private static string FailureMessage(Exception e, ConnectStep step, bool usesTLS)
        {
            // During Connect and TlsHandshake, authentication and I/O failures on a TLS link are
            // reported through the inner exception's message, which usually holds the real TLS
            // cause. Everything else passes through unchanged.
            if (step == ConnectStep.Connect || step == ConnectStep.TlsHandshake)
            {
                if (usesTLS && (e is System.Security.Authentication.AuthenticationException || e is System.IO.IOException))
                    return "TLS (SSL) connection failed: " + (e.InnerException ?? e).Message;
                return e.Message;
            }
            switch (e)
            {
                case RedisException re:
                    // Both the ACL-style WRONGPASS reply and the older invalid-password wording
                    // map to the same fixed text; any other error reply is prefixed with "Redis:
                    // ".
                    if (re.Message.StartsWith("WRONGPASS") || re.Message.Contains("invalid password"))
                        return WrongPasswordMessage;
                    return "Redis: " + re.Message;
                // Protocol exceptions count as a closed connection only during ProtocolCheck and
                // Login, and I/O exceptions do at any later step. A protocol exception during Role
                // or ServerInfo falls through to its raw message.
                case RedisProtocolException _ when step == ConnectStep.ProtocolCheck || step == ConnectStep.Login:
                case System.IO.IOException _:
                    return usesTLS
                        ? "Server closed the connection."
                        : "Server closed the connection. " + SslVerifyNoneHint;
                default:
                    return e.Message;
            }
        }

        /// <summary>
        /// Used only by the polling loop. Sentinel and Connect timeouts name the endpoint, the TLS
        /// handshake timeout suggests turning SSL off, and the other steps share one generic text.
        /// </summary>
        private static string TimeoutMessage(ConnectStep step, string endpoint)
        {
            switch (step)
            {
                case ConnectStep.Sentinel:
                    return "Operation timed out: the Sentinel at " + endpoint + " did not answer within " + ConnectStepTimeoutSeconds + " seconds.";
                case ConnectStep.Connect:
                    return "Operation timed out: could not connect to " + endpoint + " within " + ConnectStepTimeoutSeconds + " seconds.";
                case ConnectStep.TlsHandshake:
                    return "No answer to the TLS (SSL) handshake within " + ConnectStepTimeoutSeconds + " seconds. " + SslOffHint;
                default:
                    return "Operation timed out: Redis did not answer within " + ConnectStepTimeoutSeconds + " seconds.";
            }
        }

        /// <summary>
        /// Master means host and port are usable. AuthenticationFailed is kept separately so
        /// DiscoverSentinelMaster can report a password problem even when another candidate failed
        /// for another reason.
        /// </summary>
        private enum SentinelDiscoveryStatus
        {
            Master,
            AuthenticationFailed,
            Failed
        }

        /// <summary>
        /// Holds one entry of the SENTINEL masters reply; only the name, ip and port fields are
        /// kept.
        /// </summary>
        private sealed class SentinelMasterInfo
        {
            public string Name { get; set; } = "";
            public string Host { get; set; } = "";
            public int Port { get; set; }
        }

        // Shared by the background connect task (to drop Sentinel lookups) and the overdue poll
        // (to tell the user which phase was hanging).
        private enum ConnectStep
        {
            Sentinel,
            Connect,
            /// <summary>
            /// Never set by ConnectSteps itself; only NoteTlsHandshake moves a TLS Connect step
            /// here, which gives the handshake its own time budget.
            /// </summary>
            TlsHandshake,
            /// <summary>
            /// Used only on plain links when a password is configured, for the PING that comes
            /// before AUTH.
            /// </summary>
            ProtocolCheck,
            Login,
            Role,
            ServerInfo
        }

        /// <summary>
        /// Every field is read and written under _lock, because the background connect task writes
        /// them and the polling thread reads them.
        /// </summary>
        private sealed class ConnectProgress
        {
            private readonly object _lock = new object();
            /// <summary>
            /// These starting values let Overdue work before the first Begin: the clock runs from
            /// construction and the step reads as Connect.
            /// </summary>
            private ConnectStep _step = ConnectStep.Connect;
            private long _stepStarted = System.Diagnostics.Stopwatch.GetTimestamp();
            /// <summary>
            /// The client most recently registered by Begin. CloseClient clears it, so a second
            /// close in the same step does nothing.
            /// </summary>
            private IDisposable _client;
            private string _endpoint = "";
            private bool _usesTLS;

            public ConnectStep Step { get { lock (_lock) return _step; } }
            public string Endpoint { get { lock (_lock) return _endpoint; } }

            /// <summary>
            /// Starts a new phase and restarts its clock; the registered client and endpoint stay
            /// as they are.
            /// </summary>
            public void Begin(ConnectStep step)
            {
                lock (_lock)
                {
                    _step = step;
                    _stepStarted = System.Diagnostics.Stopwatch.GetTimestamp();
                }
            }

            /// <summary>
            /// Registers a new client and endpoint first and then starts the step, so the polling
            /// loop never sees the new step paired with the previous client.
            /// </summary>
            public void Begin(ConnectStep step, IDisposable client, string endpoint, bool usesTLS)
            {
                lock (_lock)
                {
                    _client = client;
                    _endpoint = endpoint;
                    _usesTLS = usesTLS;
                }
                Begin(step);
            }

            // Once the link of a TLS connection is up while still in the Connect step, the time
            // that follows belongs to the TLS handshake and gets its own budget.
            public void NoteTlsHandshake()
            {
                lock (_lock)
                {
                    // Only a Connect step on a TLS link can move on. Once it becomes TlsHandshake
                    // this check returns early, so the move happens at most once per connect.
                    if (_step != ConnectStep.Connect || !_usesTLS) return;
                    if (!(_client is RedisClient rc) || !rc.IsConnected) return;
                    _step = ConnectStep.TlsHandshake;
                    _stepStarted = System.Diagnostics.Stopwatch.GetTimestamp();
                }
            }

            /// <summary>
            /// Works in raw Stopwatch ticks: the budget is limits × 10 s × Frequency. With a
            /// frequency of 10,000,000 ticks per second and limits 2, the step is overdue after
            /// 200,000,000 ticks. The long cast keeps the product from overflowing int.
            /// </summary>
            public bool Overdue(int limits = 1)
            {
                lock (_lock)
                    return System.Diagnostics.Stopwatch.GetTimestamp() - _stepStarted > limits * ConnectStepTimeoutSeconds * (long)System.Diagnostics.Stopwatch.Frequency;
            }

            public void CloseClient()
            {
                // The client is taken under the lock but disposed outside it, so a slow Dispose
                // cannot block the background task's next Begin. Exceptions from Dispose are
                // ignored because the only goal is to end the blocking call.
                IDisposable client;
                lock (_lock)
                {
                    client = _client;
                    _client = null;
                }
                try { client?.Dispose(); } catch { /* immaterial */ }
            }
        }

        private static (SentinelDiscoveryStatus status, string host, int port) DiscoverSentinelMaster(ConnectionParams p, bool enableSSL, ConnectProgress progress)
        {
            // A non-numeric Port falls back to 26379, the usual Sentinel port, unlike the direct
            // path, which falls back to 6379.
            int defaultPort = int.TryParse(p.Port, out var parsedPort) ? parsedPort : 26379;
            // Entries are trimmed and blanks dropped, so "a, ,b," yields the two candidates a and
            // b. The sequence is lazy and is evaluated once by the loop.
            var candidates = p.Host.Split(',')
                .Select(candidate => candidate.Trim())
                .Where(candidate => candidate != "");
            var anyAuthenticationFailure = false;

            foreach (var candidate in candidates)
            {
                var host = candidate;
                var port = defaultPort;
                var pieces = candidate.Split(':');
                if (pieces.Length == 2 && int.TryParse(pieces[1], out var candidatePort))
                {
                    host = pieces[0];
                    port = candidatePort;
                }

                var result = QueryMasterFromSentinel(host, port, p, enableSSL, progress);
                // The first candidate that reports a master wins and the remaining candidates are
                // not contacted.
                if (result.status == SentinelDiscoveryStatus.Master) return result;
                anyAuthenticationFailure = anyAuthenticationFailure || result.status == SentinelDiscoveryStatus.AuthenticationFailed;
            }

            // Returns AuthenticationFailed if any candidate rejected the credentials, otherwise
            // Failed, which is also the result for an empty candidate list.
            return anyAuthenticationFailure
                ? (SentinelDiscoveryStatus.AuthenticationFailed, "", 0)
                : (SentinelDiscoveryStatus.Failed, "", 0);
        }

        private static (SentinelDiscoveryStatus status, string host, int port) QueryMasterFromSentinel(string host, int port, ConnectionParams p, bool enableSSL, ConnectProgress progress)
        {
            try
            {
                // The using block disposes the Sentinel client on every return path, and
                // QueryMasterFromSentinel returns before the caller connects to the master.
                using (var sentinel = new RedisSentinelClient(host, port, enableSSL, p.TLSMode != SslVerifyNoneMode))
                {
                    // Registering the Sentinel client lets the polling loop dispose it when this
                    // candidate hangs, which ends the lookup and lets the next candidate run.
                    progress.Begin(ConnectStep.Sentinel, sentinel, $"{host}:{port}", enableSSL);
                    // A false return here only skips this candidate; discovery continues with the
                    // next one.
                    if (!sentinel.Connect(ConnectStepTimeoutSeconds * 1000))
                        return (SentinelDiscoveryStatus.Failed, "", 0);
                    // These limits bound each call made after the connect, since the AUTH and
                    // SENTINEL replies are awaited synchronously.
                    sentinel.ReceiveTimeout = ConnectStepTimeoutSeconds * 1000;
                    sentinel.SendTimeout = ConnectStepTimeoutSeconds * 1000;

                    // Same PING-then-AUTH sequence as the main connection. Only a WRONGPASS reply
                    // ends this candidate here; other AUTH errors fall through to SENTINEL
                    // masters.
                    if (p.Pass != "")
                    {
                        if (!enableSSL)
                        {
                            CheckPlainRedis(() => sentinel.Call("PING"));
                        }

                        try
                        {
                            if (p.User != "")
                                sentinel.Call("AUTH", p.User.Trim(), p.Pass.Trim());
                            else
                                sentinel.Call("AUTH", p.Pass.Trim());
                        }
                        catch (RedisException ex)
                        {
                            // Older Sentinel deployments can run without authentication. Continue and let
                            // the actual command reveal whether authentication is required.
                            if (ex.Message.Contains("WRONGPASS"))
                                return (SentinelDiscoveryStatus.AuthenticationFailed, "", 0);
                        }
                    }

                    object rawMasters;
                    try
                    {
                        // The reply is an array with one flat field/value array per monitored
                        // master, parsed by ParseSentinelMasters.
                        rawMasters = sentinel.Call("SENTINEL", "masters");
                    }
                    catch (RedisException ex)
                    {
                        // Authentication-type errors are told apart from all other errors so the
                        // caller can say the password was rejected.
                        if (ex.Message.Contains("NOAUTH") || ex.Message.Contains("WRONGPASS") || ex.Message.Contains("NOPERM"))
                            return (SentinelDiscoveryStatus.AuthenticationFailed, "", 0);
                        return (SentinelDiscoveryStatus.Failed, "", 0);
                    }

                    var masters = ParseSentinelMasters(rawMasters);
                    // A master named "mymaster", the common default name, is preferred; otherwise
                    // the first master listed is used.
                    var master = masters.FirstOrDefault(candidate => candidate.Name == "mymaster")
                        ?? masters.FirstOrDefault();
                    if (master == null || string.IsNullOrWhiteSpace(master.Host) || master.Port <= 0)
                        return (SentinelDiscoveryStatus.Failed, "", 0);
                    return (SentinelDiscoveryStatus.Master, master.Host, master.Port);
                }
            }
            catch
            {
                // Any other exception, including the one caused when CloseClient disposes this
                // client in mid-call, turns into Failed so discovery can go on.
                return (SentinelDiscoveryStatus.Failed, "", 0);
            }
        }

        private static List<SentinelMasterInfo> ParseSentinelMasters(object rawMasters)
        {
            var result = new List<SentinelMasterInfo>();
            // A reply that is not an array gives an empty list, which the caller then treats as
            // Failed.
            if (!(rawMasters is object[] masters)) return result;

            foreach (var rawMaster in masters)
            {
                if (!(rawMaster is object[] fields)) continue;
                var info = new SentinelMasterInfo();
                for (var i = 0; i + 1 < fields.Length; i += 2)
                {
                    var key = RedisReplyString(fields[i]);
                    var value = RedisReplyString(fields[i + 1]);
                    switch (key)
                    {
                        case "name":
                            info.Name = value;
                            break;
                        case "ip":
                            info.Host = value;
                            break;
                        case "port":
                            // A port that does not parse leaves 0, which the check below then
                            // rejects.
                            int.TryParse(value, out var port);
                            info.Port = port;
                            break;
                    }
                }
                // Entries without an ip or with a port of 0 or less are dropped rather than
                // returned half filled.
                if (info.Host != "" && info.Port > 0) result.Add(info);
            }
            return result;
        }

        private static string RedisReplyString(object value)
        {
            // Bulk replies may come back as byte arrays and are decoded as UTF-8; other values use
            // ToString, and null gives "".
            if (value is byte[] bytes) return Encoding.UTF8.GetString(bytes);
            return value?.ToString() ?? "";
        }

        // Accepts "host", "host:port", "redis://host[:port]", "rediss://host[:port]" and
        // "tls://host[:port]". A rediss:// or tls:// scheme turns TLS on.
        private static void NormalizeEndpoint(ref string host, ref int port, ref bool enableSSL)
        {
            // Text that does not parse as an absolute URI, or that has a scheme other than the
            // three accepted ones, is left as it is.
            if (!Uri.TryCreate(host, UriKind.Absolute, out var uri)) return;
            if (uri.Scheme.Equals("tls", StringComparison.OrdinalIgnoreCase) || uri.Scheme.Equals("rediss", StringComparison.OrdinalIgnoreCase))
                enableSSL = true;
            else if (!uri.Scheme.Equals("redis", StringComparison.OrdinalIgnoreCase)) return;
            host = uri.Host;
            if (!uri.IsDefaultPort)
                port = uri.Port;
        }

        /// <summary>
        /// Nothing is released here; the connection object stays in _connection.
        /// </summary>
        public void Close()
        {
        }

        public bool Ping()
        {
            ConnectionInterface availableConnection = Connection();
            if (availableConnection != null)
            {
                // Argv is filled next to the command text with the single word PING. A Status of 0
                // counts as success, and a missing connection or a null result counts as failure.
                QueryResultInterface queryResultInterface = availableConnection.Execute(new QueryParams("PING", QueryType.Data, "", null, QuerySyntax.Command) { Argv = new string[] { "PING" } });
                if (queryResultInterface != null)
                {
                    return queryResultInterface.Status == 0;
                }
            }
            return false;
        }

        // This method returns the connection object to query
        public ConnectionInterface Connection()
        {
            return _connection;
        }

        // This method returns only an available connection (not currently being used)
        public ConnectionInterface AvailableConnection()
        {
            // Return nil if already in use
            if (_connection == null || _connection.IsBusy)
                return null;
            return _connection;
        }

        public string AddQuote(string value)
        {
            // Identifiers are wrapped in double quotes, the same character EscapeChar reports and
            // Escape doubles.
            return DatabaseUtils.AddDoubleQuote(value);
        }

        public List<string> AlterTableUpdateViewQuery(SQLItem item)
        {
            return new List<string>();
        }

        public List<string> AlterTableUpdateFunctionQuery(SQLItem item)
        {
            return new List<string>();
        }

        public List<string> AlterItemQuery(SQLItem item)
        {
            return new List<string>();
        }

        public string BeginTransaction()
        {
            return "";
        }

        public string CommitTransaction()
        {
            return "";
        }

        public string CountRowsQuery(SQLItem item, bool estimate, string condition, bool allowFiltering)
        {
            // DBSIZE counts every key in the currently selected database, so the item, estimate
            // flag and condition have no effect on the count.
            return "DBSIZE";
        }

        public string CreateDatabaseQuery(string dbname)
        {
            return "";
        }

        public SQLResponse UseDatabase(string database)
        {
            // This and the neighbouring database and schema operations report success without
            // sending anything to the server.
            return new SQLResponse(true);
        }

        public SQLResponse CreateDatabase(string database, string encoding, string collation)
        {
            return new SQLResponse(true);
        }

        public SQLResponse DropDatabase(string database)
        {
            return new SQLResponse(true);
        }

        public SQLResponse CreateSchema(string schema)
        {
            return new SQLResponse(true);
        }

        /// <summary>
        /// Each keyspace line in INFO keyspace becomes one item. The fallback to database 0 covers
        /// a failed query, an exception, and an empty server, whose INFO keyspace has no db lines.
        /// </summary>
        public List<SQLItem> LoadTables(ConnectionInterface conn, string databaseName, string schemaName, bool lazyLoadItem)
        {
            List<SQLItem> ls = new List<SQLItem>();
            try
            {
                string sql = TableListingQuery(databaseName);
                var res = conn.Execute(new QueryParams(sql, QueryType.Data, "", null, QuerySyntax.Command));
                if (res.Status != 0)
                    return DefaultTables();
                foreach (RowInterface row in res.Rows)
                {
                    // The whole multi-line INFO text arrives in the "value" column of a row and is
                    // split into lines here.
                    var value = row.Raw("value") ?? "";
                    var dbRows = value.Split('\n');
                    const int nKeyStart = 2;
                    foreach (var dbRaw in dbRows)
                    {
                        // Header and empty lines are skipped; only lines of the form "dbN:keys=…"
                        // are turned into items.
                        if (!dbRaw.StartsWith("db"))
                            continue;
                        var dbSplit = dbRaw.Split(':');
                        var db = dbSplit[0];
                        // "db3:keys=5,expires=0" is split at ':' to give "db3"; skipping the
                        // two-character prefix leaves "3" as the item name, and "db3" is passed as
                        // the third argument.
                        var item = new SQLItem(db.Substring(nKeyStart, db.Length - nKeyStart), "Keyspace", db, "table", this);
                        ls.Add(item);
                    }
                }
            }
            catch
            {
                return DefaultTables();
            }
            return ls.Count > 0 ? ls : DefaultTables();
        }

        private List<SQLItem> DefaultTables()
        {
            // Database 0 is offered whenever nothing else could be listed, so the tree is never
            // empty.
            return new List<SQLItem>
            {
                new SQLItem("0", "Keyspace", "default", "table", this)
            };
        }

        public List<SQLItemSection> LoadItems(ConnectionInterface conn, string databaseName, string schemaName, bool lazyLoadItem)
        {
            var section = new SQLItemSection("Tables")
            {
                Members = LoadTables(conn, databaseName, schemaName, lazyLoadItem)
            };
            // All databases go into one "Tables" section.
            return new List<SQLItemSection>(1) { section };
        }

        public SQLResponse LoadPrimary(SQLItem item)
        {
            return new SQLResponse(true);
        }

        public List<string> DataTypes()
        {
            // A fixed list of SQL type names, returned unchanged for the host UI.
            return new List<string>(21) { "int2", "int4", "int8", "numeric", "float4", "float8", "char", "varchar", "text", "interval", "date", "time", "timetz", "timestamp", "timestamptz", "json", "jsonb", "xml", "bool", "bytea", "uuid" };
        }

        public List<object> Operators()
        {
            return new List<object>(4) { "=", "Contains", "Has prefix", "Has suffix" };
        }

        public string DefaultDataType()
        {
            return "";
        }

        public List<string> DeleteItemQuery(SQLItem item, bool ifExist)
        {
            return new List<string>();
        }

        public List<string> DeleteRowQuery(SQLItem item, List<RowInterface> rows)
        {
            // An empty selection gives no commands at all, not even the SELECT.
            if (rows.Count == 0)
                return new List<string>();
            // Rows without a "key" value, and keys that quote to an empty string, are skipped.
            var keys = from row in rows select row.Raw("key") into keyRaw where keyRaw != null select RDQuote.AddQuoteIfNeeded(keyRaw) into key where key != "" select key;
            var keysQuery = String.Join(" ", keys);
            // SELECT with item.Oid switches to the item's database first, then one DEL removes
            // every key. Two rows with keys a and b in database 2 give "SELECT 2" followed by one
            // DEL listing a and b, each quoted as needed.
            return new List<string> { "SELECT " + item.Oid, "DEL " + keysQuery };
        }

        public string SSLCipher()
        {
            // Reports only whether TLS is in use; null means a plain connection.
            return IsUsingTLS ? "Connection is secure" : null;
        }

        public string ServerInfo()
        {
            return Version;
        }

        public SQLDriver Driver()
        {
            return SQLDriver.Redis;
        }

        public string DropDatabaseQuery(string dbname)
        {
            return "";
        }

        public string Escape(string value)
        {
            // A double quote inside a value is doubled, matching the quoting done by AddQuote.
            return value.Replace("\"", "\"\"");
        }

        public string EscapeChar()
        {
            return "\"";
        }

        public List<string> InsertItemQuery(SQLItem item)
        {
            return new List<string>();
        }

        public List<string> InsertRowQuery(SQLItem item, RowInterface row)
        {
            return new List<string>();
        }

        public List<string> InsertRowQuery(SQLItem item, RowInterface row, List<ColumnInterface> columns)
        {
            return new List<string>();
        }

        public List<string> InsertRowsQuery(SQLItem item, List<List<string>> values, List<ColumnInterface> columns, SQLOnDuplicate onDuplicate)
        {
            return new List<string>();
        }

        // This method returns the last error of the connection
        public string LastError()
        {
            // Before the first Connect there is no connection at all, so a fixed message is
            // returned instead of the connection's error.
            if (_connection == null)
                return "Can't connect to database";
            return _connection.ErrorString();
        }

        public List<string> RenameItemQuery(SQLItem item)
        {
            return new List<string>();
        }

        public string RollBackTransaction()
        {
            return "";
        }

        private static string LoadVersion(ConnectionInterface target)
        {
            try
            {
                if (target != null)
                {
                    ConnectionInterface con = target;
                    // INFO server answers with one row whose first column holds the whole
                    // multi-line text.
                    var ret = con.Execute(new QueryParams("INFO server", QueryType.Data, "", null, QuerySyntax.Command));
                    if (ret.Rows.Count == 1)
                    {
                        var kvs = (ret.Rows[0]?.Raw(0) ?? "").Split('\n');
                        foreach (var kv in kvs)
                        {
                            // "redis_version:7.2.4" splits into exactly two parts and gives "Redis
                            // 7.2.4". A line that splits into more parts is skipped.
                            if (kv.StartsWith("redis_version:"))
                            {
                                var arr = kv.Split(':');
                                if (arr.Length == 2)
                                {
                                    return "Redis " + arr[1].Trim();
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // Version is display-only; a connection that answered PING can refuse INFO.
            }
            // Reached when there is no row, no version line, or an error; the label stays generic.
            return "Redis";
        }

        public List<SQLDatabase> LoadDatabases()
        {
            return new List<SQLDatabase>();
        }

        public List<string> LoadSchemas(string database, bool includeSystemSchema)
        {
            // The single schema name matches the "Keyspace" schema given to every item by
            // LoadTables.
            return new List<string>(1) { "Keyspace" };
        }

        public string SelectAllQuery(SQLItem item, List<string> columns)
        {
            return "";
        }

        public bool SupportPaging(SQLItem item)
        {
            return true;
        }

        public QueryParams SelectQuery(SQLItem item, List<string> columns, int offset, int limit, string orderBy, string where, bool allowFiltering, int defaultOrderBy)
        {
            // An empty filter and the match-everything patterns use a plain scan. The offset is
            // passed as the SCAN cursor and the limit as the COUNT hint, so "SCAN 0 COUNT 100"
            // fetches the first page.
            if (where == "" || where == "MATCH **" || where == "MATCH *" || where == "MATCH ")
            {
                return new QueryParams($"SCAN {offset} COUNT {limit}", QueryType.Fetch, "", item, QuerySyntax.Command);
            }
            else
            {
                // Other filters are inserted verbatim, and COUNT becomes item.TotalSize so one
                // call can examine up to that many keys. "MATCH user:*" with TotalSize 5000 gives
                // "SCAN 0 MATCH user:* COUNT 5000".
                var q = $"SCAN {offset} {where} COUNT {item.TotalSize}";
                return new QueryParams(q, QueryType.Fetch, "", item, QuerySyntax.Command);
            }
        }

        public string TableCreationQuery(SQLItem item)
        {
            return "";
        }

        public List<string> TableCreationStatement(SQLItem item, QueryResultInterface res, bool dumpCompatible, bool includeSequencesAndDefineTypes = true)
        {
            return new List<string>();
        }

        public (List<string>, List<string>) TableSequenceAndDefineTypeStatements(SQLItem item, QueryResultInterface res)
        {
            return (new List<string>(), new List<string>());
        }

        public string TableInfoQuery(SQLItem item)
        {
            return "";
        }

        public string DumpDatabaseHeader()
        {
            return "";
        }

        public string DumpDatabaseFooter()
        {
            return "";
        }

        public List<string> RestoreDatabaseCommand(ConnectionParams p, string user, string password, string host, string port, bool useSocket, string socket, string database, List<string> options, string filePath, string version, bool gzip)
        {
            return new List<string>();
        }

        public List<string> BackupDatabaseCommand(ConnectionParams p, string user, string password, string host, string port, bool useSocket, string socket, string database, List<string> options, string filePath, string version, bool gzip)
        {
            return new List<string>();
        }

        public string TableIndexQuery(SQLItem item)
        {
            return "";
        }

        // 数据库列表查询
        private string TableListingQuery(string schema)
        {
            // The argument is ignored; the keyspace list always comes from INFO keyspace.
            return "INFO keyspace";
        }

        public string TableStructureQuery(SQLItem item)
        {
            return "";
        }

        public List<string> TruncateItemQuery(SQLItem item)
        {
            return new List<string>();
        }

        public List<string> UpdateRowQuery(SQLItem item, RowInterface row)
        {
            // item.Oid is the database index, and the SELECT goes first so every later command
            // runs against that database.
            string key0 = item.Oid;
            List<string> queries = new List<string>
            {
                "SELECT " + key0
            };
            // The key type comes from the edited "type" column and chooses the value helper in
            // GetRowQueryForValue.
            var type = row.LastRaw("type") ?? "";
            var keyRaw = row.Raw("key");
            // Without a current key nothing can be addressed, so no commands at all are produced,
            // not even the SELECT.
            if (keyRaw == null)
                return new List<string>();
            var key = RDQuote.AddQuoteIfNeeded(keyRaw);
            // Value, TTL and rename are handled in that order, so the value and TTL commands still
            // use the old key name and the rename comes last.
            if (row.IsModified("value"))
            {
                // Clearing the value deletes the key and ends the edit; any TTL or key change in
                // the same row is then ignored.
                if (row.LastRaw("value") == null)
                {
                    queries.Add("DEL " + key);
                    return queries;
                }
                queries.AddRange(GetRowQueryForValue(row, key, type));
            }
            if (row.IsModified("ttl"))
            {
                var ttl = row.LastRaw("ttl");
                // The edited TTL is trimmed and parsed. " 60 " gives "EXPIRE key 60", while "-1",
                // non-numeric text or a cleared cell gives PERSIST, which removes the expiry.
                queries.Add(ttl != null && RDQuote.ParseInt(RDQuote.TrimWhitespaces(ttl)) is long t && t >= 0
                    ? "EXPIRE " + key + " " + t.ToString(CultureInfo.InvariantCulture)
                    : "PERSIST " + key);
            }
            if (row.IsModified("key"))
            {
                string query;
                var newKeyRaw = row.LastRaw("key");
                if (newKeyRaw != null)
                    query = "RENAMENX " + key + " " + RDQuote.AddQuoteIfNeeded(newKeyRaw);
                else
                {
                    // Redis keys cannot be empty.
                    query = "DEL " + key;
                    // The DEL list replaces everything built so far, so value and TTL commands
                    // queued before it are dropped.
                    return new List<string> { "SELECT " + key0, query };
                }
                queries.Add(query);
            }
            return queries;
        }

        // A plain SET drops the key's expiry. Unless the TTL is edited in the same change, keep it
        // with KEEPTTL where the server supports it, otherwise through a Lua script.
        private string GetRowQueryForStringValue(RowInterface row, string key, string quotedValue)
        {
            // When the TTL is edited too, a plain SET is enough because the EXPIRE or PERSIST that
            // UpdateRowQuery appends afterwards sets the final expiry.
            if (row.IsModified("ttl")) return "SET " + key + " " + quotedValue;
            // The choice depends on the version text stored at connect time.
            return RDServerFeatures.Supports(Version, RedisFeature.SetKeepTtl)
                ? "SET " + key + " " + quotedValue + " KEEPTTL"
                : "EVAL " + KeepTtlScript + " 1 " + key + " " + quotedValue;
        }

        private List<string> GetRowQueryForValue(RowInterface row, string key, string type)
        {
            List<string> queries = new List<string>();
            var value = row.LastRaw("value") ?? "";
            // Types are matched in upper case. Any other type, such as a stream, produces no value
            // command, so such edits are silently left out.
            switch (type)
            {
                case "STRING":
                    queries.Add(GetRowQueryForStringValue(row, key, RDQuote.AddQuoteIfNeeded(value)));
                    break;
                case "SET":
                    queries.AddRange(GetRowQueryForSetValue(row, key, value));
                    break;
                case "ZSET":
                    queries.AddRange(GetRowQueryForZSetValue(row, key, value));
                    break;
                case "LIST":
                    queries.AddRange(GetRowQueryForListValue(row, key, value));
                    break;
                case "HASH":
                    queries.AddRange(GetRowQueryForHashValue(row, key, value));
                    break;
            }
            return queries;
        }

        private List<string> GetRowQueryForSetValue(RowInterface row, string key, string value)
        {
            List<string> queries = new List<string>();
            // Only text that starts with '[' is treated as an edited member list. Raw holds the
            // value before the edit and LastRaw the edited one, the same pairing the key rename in
            // UpdateRowQuery relies on.
            if (value.FirstOrDefault() == '[')
            {
                string original = row.Raw("value") ?? "[]";
                List<string> oldV = ArrayTransform(original);
                List<string> newV = ArrayTransform(value);
                // ArrayTransform returns an empty list for malformed JSON. Unless the new text
                // really is [] (whitespace ignored), nothing is sent, so a typo cannot empty the
                // whole set.
                if (newV.Count == 0 && new string(value.Where(c => !char.IsWhiteSpace(c)).ToArray()) != "[]")
                    return queries;
                // Set difference in both directions. Old ["a","b"] and new ["b","c"] give "SREM
                // key a" and then "SADD key c"; members appear already quoted from ArrayTransform.
                var newItems = newV.FindAll(e => !oldV.Contains(e));
                var removeItems = oldV.FindAll(e => !newV.Contains(e));
                if (removeItems.Count() > 0)
                {
                    var newQuery = "SREM " + key + " " + String.Join(" ", removeItems);
                    queries.Add(newQuery);
                }
                if (newItems.Count() > 0)
                {
                    var newQuery = "SADD " + key + " " + String.Join(" ", newItems);
                    queries.Add(newQuery);
                }
            }
            return queries;
        }

        private List<string> GetRowQueryForZSetValue(RowInterface row, string key, string value)
        {
            List<string> queries = new List<string>();
            if (value.FirstOrDefault() == '[')
            {
                string original = row.Raw("value") ?? "[]";
                List<Dictionary<string, string>> oldV = ZArrayTransform(original);
                List<Dictionary<string, string>> newV = ZArrayTransform(value);
                // Same guard as for sets: an unparseable edit produces no commands unless the text
                // is exactly [].
                if (newV.Count == 0 && new string(value.Where(c => !char.IsWhiteSpace(c)).ToArray()) != "[]")
                    return queries;
                // Compare value and score, not only value so the score can also be updated
                List<Dictionary<string, string>> newItems = new List<Dictionary<string, string>>();
                foreach (var nv in newV)
                {
                    bool exists = false;
                    foreach (var ov in oldV)
                    {
                        // A member counts as unchanged only when both member and score text match,
                        // so a score edit shows up as one removal plus one addition.
                        if (ov["score"] == nv["score"] && ov["value"] == nv["value"])
                        {
                            exists = true;
                            break;
                        }
                    }
                    if (!exists)
                        newItems.Add(nv);
                }
                List<Dictionary<string, string>> removeItems = new List<Dictionary<string, string>>();
                foreach (var ov in oldV)
                {
                    bool exists = false;
                    foreach (var nv in newV)
                    {
                        if (nv["score"] == ov["score"] && nv["value"] == ov["value"])
                        {
                            exists = true;
                            break;
                        }
                    }
                    if (!exists)
                        removeItems.Add(ov);
                }
                // ZREM runs before ZADD. A score change of member a from 1 to 2 gives "ZREM key a"
                // and then "ZADD key 2 a", which ends with a at score 2.
                if (removeItems.Count() > 0)
                {
                    var members = from e in removeItems select e["value"] ?? "";
                    var newQuery = "ZREM " + key + " " + String.Join(" ", members);
                    queries.Add(newQuery);
                }
                if (newItems.Count() > 0)
                {
                    // ZADD takes score before member, the reverse of the member-then-score order
                    // in the JSON array.
                    var list = from e in newItems select (e["score"] ?? "") + " " + (e["value"] ?? "");
                    var newQuery = "ZADD " + key + " " + String.Join(" ", list);
                    queries.Add(newQuery);
                }
            }
            return queries;
        }

        private List<string> GetRowQueryForListValue(RowInterface row, string key, string value)
        {
            List<string> queries = new List<string>();
            if (value.FirstOrDefault() == '[')
            {
                List<string> oldV = ArrayTransform(row.Raw("value") ?? "[]");
                List<string> newV = ArrayTransform(value);
                // An empty "[]" is still a valid edit: emptying the list must still go through.
                if (newV.Count > 0 || new string(value.Where(c => !char.IsWhiteSpace(c)).ToArray()) == "[]")
                    queries.AddRange(ListUpdateQueries(key, oldV, newV));
            }
            return queries;
        }

        // Builds the edit from the front and from the back of the list and keeps the shorter script.
        // Lists of more than 500 elements only get the front edit: changed indices through LSET, and
        // a unique marker element to insert or remove the tail.
        private static List<string> ListUpdateQueries(string key, List<string> oldV, List<string> newV)
        {
            // An unchanged list produces no commands at all.
            if (oldV.SequenceEqual(newV))
                return new List<string>();
            // A list counts as large at 501 or more elements in its old value; only then is the
            // marker-based path used.
            bool manyValues = oldV.Count >= 500 + 1;
            // A small list that becomes empty is deleted. A large one is emptied through the
            // marker path instead: every index is set to the marker and LREM removes them all.
            if (newV.Count == 0 && !manyValues)
                return new List<string> { "DEL " + key }; // Redis keys cannot be empty

            int common = Math.Min(oldV.Count, newV.Count);
            var forward = new List<string>();
            // Old [a,b,c] and new [a,x,c,d] give "LSET key 1 x" here and "RPUSH key d" below: two
            // commands.
            for (int i = 0; i < common; i++)
            {
                if (oldV[i] != newV[i])
                    forward.Add($"LSET {key} {i} {newV[i]}");
            }
            if (newV.Count > oldV.Count)
            {
                var tail = newV.Skip(oldV.Count).ToList();
                if (!manyValues)
                {
                    forward.Add("RPUSH " + key + " " + String.Join(" ", tail));
                }
                else
                {
                    // One marker is generated per call and serves as the LINSERT pivot. With 600
                    // old elements and tail [x,y], LSET 599 sets the marker, LINSERT y and then x
                    // after it gives …,marker,x,y, and the last LSET writes newV[599] back, which
                    // also applies any edit at that index.
                    string mark = ListMark();
                    forward.Add($"LSET {key} {oldV.Count - 1} {mark}");
                    foreach (var element in tail.Reverse<string>())
                        forward.Add("LINSERT " + key + " AFTER " + mark + " " + element);
                    // Put the real value back in place of the marker.
                    forward.Add($"LSET {key} {oldV.Count - 1} {newV[oldV.Count - 1]}");
                }
            }
            else if (newV.Count < oldV.Count)
            {
                if (!manyValues)
                    forward.Add($"LTRIM {key} 0 {newV.Count - 1}");
                else
                {
                    string mark = ListMark();
                    // Every surplus position gets the same marker, and LREM with count 0 then
                    // removes all of them in one command.
                    for (int i = newV.Count; i < oldV.Count; i++)
                        forward.Add($"LSET {key} {i} {mark}");
                    forward.Add("LREM " + key + " 0 " + mark);
                }
            }
            if (manyValues)
                return forward;

            var backward = new List<string>();
            for (int i = 1; i < common + 1; i++)
            {
                // Negative indices count from the end, -1 being the last element. For old [a,b,c]
                // and new [z,a,b,c], the last three elements already match, so no LSET is needed.
                if (oldV[oldV.Count - i] != newV[newV.Count - i])
                    backward.Add($"LSET {key} -{i} {newV[newV.Count - i]}");
            }
            if (newV.Count > oldV.Count)
            {
                var tail = newV.Take(newV.Count - oldV.Count);
                // LPUSH puts each element at the front in turn, so the new head is pushed
                // reversed: new head [z] gives "LPUSH key z", and head [p,q] gives "LPUSH key q
                // p", which reads p,q,… afterwards.
                backward.Add("LPUSH " + key + " " + String.Join(" ", tail.Reverse()));
            }
            else if (newV.Count < oldV.Count)
                backward.Add($"LTRIM {key} {oldV.Count - newV.Count} -1");
            // The script with fewer commands wins and a tie keeps the forward one. For [a,b,c] to
            // [z,a,b,c], backward needs one LPUSH and forward needs three LSETs plus an RPUSH.
            return backward.Count < forward.Count ? backward : forward;
        }

        // A unique placeholder that cannot collide with legitimate list elements.
        private static string ListMark()
        {
            return "melsavel-list-" + Guid.NewGuid().ToString().ToUpperInvariant();
        }

        private List<string> GetRowQueryForHashValue(RowInterface row, string key, string value)
        {
            List<string> queries = new List<string>();
            // Only text that starts with '{' is treated as an edited hash; the original value
            // falls back to an empty object when missing.
            if (value.FirstOrDefault() == '{')
            {
                var original = row.Raw("value") ?? "{}";
                var oldV = JsonTransform(original);
                var newV = JsonTransform(value);
                // As with sets, a parse failure produces no commands unless the new text is
                // exactly {}, so bad input cannot wipe the hash.
                if (newV.Count == 0 && new string(value.Where(c => !char.IsWhiteSpace(c)).ToArray()) != "{}")
                    return queries;
                var newItems = new Dictionary<string, object>();
                foreach (var nv in newV)
                {
                    bool exists = false;
                    foreach (var ov in oldV)
                    {
                        // Fields are compared by name and by the string form of their value, so a
                        // changed value counts as both removed and added.
                        if (nv.Key == ov.Key && $"{nv.Value}" == $"{ov.Value}")
                        {
                            exists = true;
                            break;
                        }
                    }
                    if (!exists)
                        if (newItems.ContainsKey(key))
                            newItems[nv.Key] = nv.Value;
                        else
                            newItems.Add(nv.Key, nv.Value);
                }
                var removeItems = new Dictionary<string, object>();
                foreach (var ov in oldV)
                {
                    bool exists = false;
                    foreach (var nv in newV)
                    {
                        if (nv.Key == ov.Key && $"{nv.Value}" == $"{ov.Value}")
                        {
                            exists = true;
                            break;
                        }
                    }
                    if (!exists)
                        if (removeItems.ContainsKey(key))
                            removeItems[ov.Key] = ov.Value;
                        else
                            removeItems.Add(ov.Key, ov.Value);
                }
                // HDEL runs before HMSET. Old {"a":"1","b":"2"} and new {"a":"1","b":"3","c":"4"}
                // give "HDEL key b" and then "HMSET key b 3 c 4", which leaves b with its new
                // value.
                if (removeItems.Count() > 0)
                {
                    var query = "HDEL " + key + " " + String.Join(" ", removeItems.Keys.Select(RDQuote.AddQuoteIfNeeded));
                    queries.Add(query);
                }
                if (newItems.Count() > 0)
                {
                    var list = new List<string>();
                    foreach (var pair in newItems)
                    {
                        // Field names and values are both quoted as needed before being joined
                        // into HMSET.
                        var field = RDQuote.AddQuoteIfNeeded($"{pair.Value}");
                        list.Add(RDQuote.AddQuoteIfNeeded(pair.Key) + " " + field);
                    }
                    var query = "HMSET " + key + " " + String.Join(" ", list);
                    queries.Add(query);
                }
            }
            return queries;
        }

        private static List<string> ArrayTransform(string array)
        {
            var len = array.Length;
            if (len < 2)
                return new List<string>();
            if (array.FirstOrDefault() != '[')
                return new List<string>();
            try
            {
                // Uses System.Text.Json. A root that is not an array gives an empty list; each
                // element is rendered by RDQuote.Describe and then quoted, so callers can splice
                // the strings straight into commands.
                using (var jsonDoc = JsonDocument.Parse(array))
                {
                    JsonElement root = jsonDoc.RootElement;
                    if (root.ValueKind != JsonValueKind.Array)
                        return new List<string>();
                    return root.EnumerateArray()
                        .Select(e => RDQuote.AddQuoteIfNeeded(RDQuote.Describe(e)))
                        .ToList();
                }
            }
            catch (Exception ex) when (ex is JsonException || ex is FormatException || ex is OverflowException)
            {
                // Only JSON, format and overflow errors are logged and turned into an empty list;
                // any other exception reaches the caller.
                AppDelegate.Logger($"Array transform error: {ex.Message}");
                return new List<string>();
            }
        }

        private List<Dictionary<string, string>> ZArrayTransform(string array)
        {
            var len = array.Length;
            if (len < 2)
                return new List<Dictionary<string, string>>();
            if (array.FirstOrDefault() != '[')
                return new List<Dictionary<string, string>>();
            try
            {
                // Uses SimpleJSON and expects a flat array that alternates member and score.
                var arr = JSONDecoder.Decode(array)?.ArrayValue;
                if (arr != null)
                {
                    var dict = new List<Dictionary<string, string>>();
                    // 每两个元素合并成一对：第一个是 value，第二个是 score
                    for (int i = 0; i < arr.Count; i += 2)
                    {
                        // Members are quoted but scores are not. ["a","1","b","2.5"] gives {value
                        // a, score 1} and {value b, score 2.5}, and a trailing member without a
                        // score gets an empty score.
                        var value = RDQuote.AddQuoteIfNeeded(arr[i].StringValue);
                        var score = "";
                        if (i + 1 < arr.Count)
                        {
                            score = arr[i + 1].StringValue;
                        }
                        dict.Add(new Dictionary<string, string> { { "score", score }, { "value", value } });
                    }
                    return dict;
                }
            }
            catch (Exception ex)
            {
                // Every exception is logged and ends in an empty list, which the zset helper then
                // treats as a failed parse.
                AppDelegate.Logger($"ZArray transform error: {ex.Message}");
            }
            return new List<Dictionary<string, string>>();
        }


        private Dictionary<string, object> JsonTransform(string str)
        {
            var len = str.Length;
            if (len < 2)
                return new Dictionary<string, object>();
            if (str.FirstOrDefault() != '{')
                return new Dictionary<string, object>();
            try
            {
                // Every field value is reduced to its SimpleJSON string form, so numbers and
                // strings compare as text in the hash diff.
                var dict = JSONDecoder.Decode(str)?.ObjectValue;
                if (dict != null)
                {
                    var result = new Dictionary<string, object>();
                    foreach (var pair in dict)
                    {
                        // If a field name appears twice, the later value wins.
                        if (result.ContainsKey(pair.Key))
                            result[pair.Key] = pair.Value.StringValue;
                        else
                            result.Add(pair.Key, pair.Value.StringValue);
                    }
                    return result;
                }
            }
            catch (Exception ex)
            {
                AppDelegate.Logger($"Json transform error: {ex.Message}");
            }
            return new Dictionary<string, object>();
        }

        public List<string> UpdateUserQuery(SQLUser user)
        {
            return new List<string>();
        }

        /// <summary>
        /// Fixed capability answers for the host application. Among the bool properties from here
        /// to the end of the class, only HasIndex and AllowAlterColumnPosition return true.
        /// </summary>
        public bool HasSchema => false;

        public bool HasFunction => false;

        public bool HasSequences => false;

        public bool HasIndex => true;

        public bool HasTableColumn => false;

        public bool CanFilterProcessesInDatabase => false;

        public List<Dictionary<string, string>> SupportedEncodings()
        {
            // A single entry that maps the empty key to "Default"; ChangeEncoding and
            // CurrentEncoding return empty text as well.
            return new List<Dictionary<string, string>>
            {
                new Dictionary<string, string> {{ "", "Default" }}
            };
        }

        public string ChangeEncoding(string encoding)
        {
            return "";
        }

        public string CurrentEncoding()
        {
            return "";
        }

        public bool CanKillQuery => false;

        public List<string> ProcessListQuery(List<string> databases)
        {
            return new List<string>();
        }

        public List<string> KillProcessQuery(List<RowInterface> rows)
        {
            return new List<string>();
        }

        public List<string> CloneItemQuery(SQLItem item)
        {
            return new List<string>();
        }

        public void LoadTableForeignKey(SQLItem item)
        {

        }

        public bool CanIgnoreForeignKeyOnDelete => false;

        public bool CanCascadeOnDelete => false;

        public bool CanRestartIdentityOnTruncate => false;

        public bool CanCascadeOnTruncate => false;

        public bool ShouldDisableForeignKeyCheck => false;

        public bool CanCreateTable => false;

        public bool CanCreateView => false;

        public bool CanCreateMaterializedView => false;

        public bool CanCreateFunction => false;

        public bool HasUserManagement => false;

        /// <summary>
        /// No version-specific options are offered, and the dump and restore option lists below are
        /// empty as well.
        /// </summary>
        public Dictionary<string, string> VersionsSupported()
        {
            return new Dictionary<string, string>();
        }

        public List<string> DumpDatabaseOptions()
        {
            return new List<string>();
        }

        public List<string> DumpDatabaseDefaultOptions()
        {
            return new List<string>();
        }

        public List<string> RestoreDatabaseOptions()
        {
            return new List<string>();
        }

        public List<string> RestoreDatabaseDefaultOptions()
        {
            return new List<string>();
        }

        public bool SupportBackupAndRestore => false;

        public bool AllowAlterColumnPosition => true;

        public List<string> AlterTableDeleteContraint(SQLForeignKey key)
        {
            return new List<string>();
        }

        public List<string> AlterTableInsertConstraint(SQLForeignKey key)
        {
            return new List<string>();
        }

        public bool SupportSQLExportOptions => false;

        public bool SupportLimitQueryRowsReturned => false;

        public List<string> AllTableStatistics(string database, string schema)
        {
            return new List<string>();
        }
        public List<string> TableStatistic(string database, SQLItem item)
        {
            return new List<string>();
        }

        public List<string> TableOverview(string database, string schema)
        {
            return new List<string>();
        }

        public List<string> AlterTableCommentOnTableQuery(SQLItem item)
        {
            return new List<string>();
        }

        public bool AllowCommentOnTable => false;

        /// <summary>
        /// Both calls do nothing for Redis, so the only lasting effect is setting MetaLoaded on the
        /// item.
        /// </summary>
        public void LoadItemMetaData(SQLItem item)
        {
            LoadPrimary(item);
            LoadTableForeignKey(item);
            item.MetaLoaded = true;
        }

        public bool HasTrigger => false;

        public List<string> TableTriggerQuery(SQLItem item)
        {
            return new List<string>();
        }

        public List<string> AlterTableInsertTrigger(SQLItem item, RowInterface row)
        {
            return new List<string>();
        }

        public List<string> AlterTableUpdateTrigger(SQLItem item, RowInterface row)
        {
            return new List<string>();
        }

        public bool HasCrossDatabaseForeignKey => false;

        public bool HasLazyLoadItems => false;
    }
}
