/*
 * Implements the Microsoft SQL Server driver behind the shared database interfaces, and most of
 * its members only build T-SQL text for the caller to run. Connect opens one SqlConnection in one
 * of three ways: a password or Windows login, an interactive Microsoft Entra sign-in through MSAL,
 * or an access token that is either supplied directly or printed by a command. That connection is
 * stored in _connection, and every method that executes SQL goes through it. The metadata loaders
 * (LoadPrimary, LoadUniqueIndexColumns, LoadTableForeignKey) fill fields on an SQLItem. Builders
 * such as SelectQuery, TableCreationStatement and the row and ALTER generators then read those
 * fields, so metadata has to be loaded before they give complete SQL. The Entra fields are shared
 * with Close and CancelPendingEntraConnect under one lock, so a connect attempt can be cancelled
 * or discarded from another thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Models;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Drivers.MicrosoftSQLServer
{
    /// <summary>
    /// Serves as both the database driver and the check-constraint provider for SQL Server. Each
    /// instance owns at most one live connection at a time.
    /// </summary>
    internal class SSDatabase: DatabaseInterface, CheckInterface
    {
        public string Version { get; set; } = "";
        /// <summary>
        /// Holds the message from the last failed connect or version load. LastError returns it,
        /// and ConnectWithEntra clears it at the start of each attempt.
        /// </summary>
        string _LastError = "";
        /// <summary>
        /// Only ChangeEncoding writes this and only CurrentEncoding reads it. No query in this
        /// class uses it.
        /// </summary>
        string Encoding = "";

        /// <summary>
        /// The single connection every executing method uses. It stays null until Connect creates a
        /// wrapper, and the Entra path and DisposeEntraConnection set it back to null, under
        /// _entraConnectionLock, when the wrapper they own is torn down.
        /// </summary>
        ConnectionInterface? _connection;

        const string RoutineTrivia = @"(?>(?:\s|--[^\n]*|/\*[\s\S]*?\*/)+)";
        /// <summary>
        /// Matches one identifier in one of three forms: bracket-quoted with ]] as an escaped
        /// bracket, double-quoted with "" as an escaped quote, or bare, starting with a letter,
        /// underscore, @ or # and followed by letters, digits, _, @, # or $.
        /// </summary>
        const string RoutineName = @"(?:\[(?:[^\]]|\]\])+\]|""(?:[^""]|"""")+""|[\p{L}_@#][\p{L}\p{Nd}_@#$]*)";
        /// <summary>
        /// Anchored at the start of the statement, with optional leading trivia. The CREATE OR
        /// ALTER alternative is tried before plain CREATE, so the whole phrase is captured when it
        /// is present. For example, CREATE PROC dbo.[My]]Proc] gives keyword CREATE, kind PROC,
        /// schema dbo and name [My]]Proc]. The trailing lookahead refuses a match where another dot
        /// follows the matched name.
        /// </summary>
        static readonly Regex RoutineHeader = new Regex(
            @"^" + RoutineTrivia + @"?" +
            @"(?<keyword>CREATE" + RoutineTrivia + @"OR" + RoutineTrivia + @"ALTER|CREATE|ALTER)" +
            @"\b" + RoutineTrivia + @"(?<kind>PROCEDURE|PROC|FUNCTION)\b" + RoutineTrivia + @"?" +
            @"(?:(?<schema>" + RoutineName + @")" + RoutineTrivia + @"?" +
            @"\." + RoutineTrivia + @"?)?" +
            @"(?<name>" + RoutineName + @")" +
            @"(?!" + RoutineTrivia + @"?\.)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Rewrites the stored creation statement so that its leading keyword becomes ALTER,
        /// keeping the rest of the text byte for byte. It returns null when the header does not
        /// parse or names a different routine kind, name or schema than the item, and
        /// AlterTableUpdateFunctionQuery then falls back to drop and recreate.
        /// </summary>
        private static string? AlterRoutineStatement(SQLItem item)
        {
            // A null statement becomes empty, which fails the match and yields null.
            string statement = item.LastCreationStatement ?? "";
            Match match = RoutineHeader.Match(statement);
            if (!match.Success)
            {
                return null;
            }

            // PROC and PROCEDURE both map to procedure. The check below compares this value with
            // item.Type ordinally and with case, so it only passes for the lowercase type strings
            // that LoadItems produces.
            string headerType = match.Groups["kind"].Value.Equals("FUNCTION", StringComparison.OrdinalIgnoreCase)
                ? "function"
                : "procedure";
            Group schema = match.Groups["schema"];
            // Both names are unquoted and then compared without regard to case. A header that has
            // no schema is accepted whatever item.Schema is.
            if (headerType != item.Type ||
                !UnquoteRoutineName(match.Groups["name"].Value).Equals(item.Name, StringComparison.OrdinalIgnoreCase) ||
                (schema.Success && !UnquoteRoutineName(schema.Value).Equals(item.Schema, StringComparison.OrdinalIgnoreCase)))
            {
                return null;
            }

            Group keyword = match.Groups["keyword"];
            // The insertion point is the first identifier after the kind keyword, which is the
            // schema when one was written and otherwise the bare name.
            Group replacedText = schema.Success ? schema : match.Groups["name"];
            // When the header has no schema but the item has one, a bracketed schema with any ]
            // doubled is put in front of the name, so the ALTER targets the item's own schema
            // rather than the session default. For example, a schema of a]b becomes [a]]b]. in
            // front of the name.
            string normalizedSchema = schema.Success || string.IsNullOrEmpty(item.Schema)
                ? ""
                : "[" + item.Schema.Replace("]", "]]") + "].";
            // Everything between the keyword and the identifier is kept as written. Trace: for
            // CREATE OR ALTER PROCEDURE p AS ... with schema dbo, the keyword spans 0 to 15 and
            // the name starts at 26, so the result is ALTER, then " PROCEDURE ", then [dbo]., then
            // p AS ....
            int offset = keyword.Index + keyword.Length;
            return statement.Substring(0, keyword.Index) +
                "ALTER" +
                statement.Substring(offset, replacedText.Index - offset) +
                normalizedSchema +
                statement.Substring(replacedText.Index);
        }

        /// <summary>
        /// Strips the outer brackets or double quotes and collapses the doubled closing character,
        /// so [a]]b] becomes a]b and "x""y" becomes x"y. Bare names are returned as they are. This
        /// relies on RoutineName only matching quoted forms that end with their closing character.
        /// </summary>
        private static string UnquoteRoutineName(string name)
        {
            if (name.StartsWith("[", StringComparison.Ordinal))
            {
                return name.Substring(1, name.Length - 2).Replace("]]", "]");
            }

            if (name.StartsWith("\"", StringComparison.Ordinal))
            {
                return name.Substring(1, name.Length - 2).Replace("\"\"", "\"");
            }

            return name;
        }

        /// <summary>
        /// When this option appears in ConnectionParams.OtherOptions (compared without case),
        /// token-only mode runs Pass as a command line and uses its standard output as the access
        /// token.
        /// </summary>
        internal const string EntraTokenCommandOption = "mssql:entra-token-command";

        /// <summary>
        /// These two mode strings are compared against DbUserRole after trimming and without regard
        /// to case. The first selects MSAL sign-in and the second a token supplied by the user.
        /// </summary>
        const string EntraAuthenticationMode = "Microsoft Entra ID";
        const string EntraTokenOnlyAuthenticationMode = "Microsoft Entra ID (Token Only)";
        /// <summary>
        /// The scope list passed to every MSAL request, both silent and interactive.
        /// </summary>
        static readonly string[] EntraSqlScopes = new string[] { "https://database.windows.net//.default" };
        /// <summary>
        /// A process-wide cache of MSAL public client applications keyed by client ID, with keys
        /// compared without case. Sharing the application across instances lets a later connect
        /// reuse its token cache and find the signed-in account silently.
        /// </summary>
        static readonly ConcurrentDictionary<string, IPublicClientApplication> EntraApplications =
            new ConcurrentDictionary<string, IPublicClientApplication>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A process-wide semaphore with one slot, so at most one interactive browser sign-in runs
        /// at a time across all instances.
        /// </summary>
        static readonly SemaphoreSlim EntraInteractiveGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards _isClosed, _entraConnectCancellation and _entraConnection, and every write to
        /// _connection made by the Entra and dispose code.
        /// </summary>
        readonly object _entraConnectionLock = new object();
        /// <summary>
        /// Not null only while ConnectWithEntra is running. A second concurrent call sees it and is
        /// refused, and both cancel methods signal it.
        /// </summary>
        CancellationTokenSource? _entraConnectCancellation;
        /// <summary>
        /// The connection opened by the last successful Entra connect. It lets the dispose code
        /// tell whether _connection belongs to the Entra path.
        /// </summary>
        SSConnection? _entraConnection;
        /// <summary>
        /// Set at the start of each Connect. LastError uses it to return the stored Entra message,
        /// because a failed Entra attempt leaves _connection null.
        /// </summary>
        bool _lastConnectUsedEntraAuthentication = false;
        /// <summary>
        /// Set by Close and by CancelPendingEntraConnect, and nothing in this class sets it back to
        /// false. Once it is set, ConnectWithEntra on this instance returns "Connection was
        /// closed."
        /// </summary>
        bool _isClosed = false;
        /// <summary>
        /// True for either Entra mode string. It is static and internal so that other code can
        /// classify a mode without an instance.
        /// </summary>
        internal static bool IsEntraAuthenticationMode(string? authenticationMode)
        {
            return IsInteractiveEntraAuthenticationMode(authenticationMode) ||
                   IsTokenOnlyEntraAuthenticationMode(authenticationMode);
        }

        static bool IsInteractiveEntraAuthenticationMode(string? authenticationMode)
        {
            return string.Equals(authenticationMode?.Trim(), EntraAuthenticationMode, StringComparison.OrdinalIgnoreCase);
        }

        static bool IsTokenOnlyEntraAuthenticationMode(string? authenticationMode)
        {
            return string.Equals(authenticationMode?.Trim(), EntraTokenOnlyAuthenticationMode, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Under the lock, this marks the instance closed and detaches both the pending
        /// cancellation source and the Entra connection. The cancel and the network close then
        /// happen outside the lock, so a slow close never holds up the other lock users.
        /// </summary>
        void CloseEntraAuthentication()
        {
            CancellationTokenSource? cancellation;
            SSConnection? connection;
            lock (_entraConnectionLock)
            {
                _isClosed = true;
                cancellation = _entraConnectCancellation;
                connection = _entraConnection;
                _entraConnection = null;
                // _connection is cleared only when it is the Entra wrapper. A password connection
                // is left for Close to dispose.
                if (_connection == connection)
                {
                    _connection = null;
                }
            }

            try
            {
                // A connect that finishes at the same moment may already have disposed the source,
                // which makes Cancel throw. That exception is ignored, and the finally still
                // disposes the connection.
                cancellation?.Cancel();
            }
            catch
            {
            }
            finally
            {
                DisposeEntraConnection(connection);
            }
        }


        /// <summary>
        /// Cancel the Open ADO.Net SQLConnection Call
        /// </summary>
        internal void CancelPendingEntraConnect()
        {
            // Only marks the instance closed and signals cancellation. The in-flight
            // ConnectWithEntra then sees the cancelled token or _isClosed and disposes its own
            // connection in its finally block.
            CancellationTokenSource? cancellation;
            lock (_entraConnectionLock)
            {
                _isClosed = true;
                cancellation = _entraConnectCancellation;
            }

            try
            {
                cancellation?.Cancel();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the client ID from Warehouse, the token or token command from Pass and the tenant
        /// from Authenticator. It claims the single in-progress slot, drops the previous Entra
        /// connection, gets a token, opens the connection with it, publishes it and loads the
        /// version. Any failure leaves a message in _LastError, disposes the new connection and
        /// returns false.
        /// </summary>
        private bool ConnectWithEntra(ConnectionParams parameters)
        {
            _LastError = "";
            bool isTokenOnly = IsTokenOnlyEntraAuthenticationMode(parameters.DbUserRole);
            string clientId = parameters.Warehouse?.Trim() ?? "";
            // Interactive sign-in needs the client ID to parse as a GUID. Token-only mode skips
            // this check because MSAL is not used.
            if (!isTokenOnly && !Guid.TryParse(clientId, out _))
            {
                _LastError = "A valid Microsoft Entra application (client) ID is required.";
                return false;
            }

            string tokenInput = parameters.Pass?.Trim() ?? "";
            if (isTokenOnly && string.IsNullOrWhiteSpace(tokenInput))
            {
                _LastError = "A Microsoft Entra ID access token is required.";
                return false;
            }

            // A blank Authenticator falls back to the MSAL organizations tenant, so any work or
            // school account can sign in.
            string tenantId = string.IsNullOrWhiteSpace(parameters.Authenticator)
                ? "organizations"
                : parameters.Authenticator.Trim();
            // Each attempt gets its own source. It is registered in _entraConnectCancellation
            // below so that Close can reach it.
            CancellationTokenSource cancellation = new CancellationTokenSource();
            SSConnection? previous;
            lock (_entraConnectionLock)
            {
                // The closed check and the registration happen under the same lock, so a Close
                // cannot slip in between them unnoticed.
                if (_isClosed)
                {
                    cancellation.Dispose();
                    _LastError = "Connection was closed.";
                    return false;
                }

                if (_entraConnectCancellation != null)
                {
                    cancellation.Dispose();
                    _LastError = "A Microsoft Entra connection is already in progress.";
                    return false;
                }

                // The old Entra connection is detached before the new attempt starts, so a failed
                // reconnect leaves no connection instead of the stale one.
                previous = _entraConnection;
                _entraConnection = null;
                if (_connection == previous)
                {
                    _connection = null;
                }
                _entraConnectCancellation = cancellation;
            }

            // The previous connection is disposed outside this method's lock block.
            // DisposeEntraConnection takes the lock itself only for the field updates.
            DisposeEntraConnection(previous);
            SSConnection? connection = null;
            bool connected = false;
            try
            {
                string accessToken;
                if (isTokenOnly)
                {
                    // With the command option the token is whatever the command prints. Otherwise
                    // the trimmed Pass text is used as the token itself.
                    accessToken = UsesEntraTokenCommand(parameters)
                        ? ResolveEntraTokenCommand(tokenInput, cancellation.Token)
                        : tokenInput;
                }
                else
                {
                    // This blocks synchronously on the MSAL call. ConfigureAwait(false) keeps the
                    // continuations from needing the caller's synchronization context, which
                    // avoids a deadlock when Connect runs on a UI thread.
                    accessToken = AcquireEntraTokenAsync(clientId, tenantId, "", cancellation.Token)
                        .ConfigureAwait(false)
                        .GetAwaiter()
                        .GetResult()
                        .AccessToken;
                }
                // Catches a cancel that arrived while the token was being fetched, before any
                // connection is created.
                cancellation.Token.ThrowIfCancellationRequested();

                // Port 1433 or a blank port gives just the host. Any other port uses SqlClient's
                // host,port form, so Host db with Port 1444 becomes db,1444.
                string dataSource = parameters.Port == "1433" || string.IsNullOrWhiteSpace(parameters.Port)
                    ? parameters.Host
                    : parameters.Host + "," + parameters.Port;

                // Encryption is always requested, and the server certificate is trusted without
                // validation only when IsOverSSH is set. Pooling is off, so closing this
                // SqlConnection closes its physical connection instead of returning it to a pool.
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder
                {
                    DataSource = dataSource,
                    InitialCatalog = parameters.Db,
                    Encrypt = true,
                    TrustServerCertificate = parameters.IsOverSSH,
                    Pooling = false,
                    TypeSystemVersion = "SQL Server 2012"
                };

                SqlConnection sqlConnection = new SqlConnection(builder.ConnectionString)
                {
                    AccessToken = accessToken
                };

                // The wrapper is created before the open so that the finally block can dispose it
                // if OpenAsync throws.
                connection = new SSConnection
                {
                    Pt = sqlConnection,
                    IsBusy = false
                };
                // The open honours the cancellation token, so Close or CancelPendingEntraConnect
                // can abort a slow login.
                sqlConnection.OpenAsync(cancellation.Token).ConfigureAwait(false).GetAwaiter().GetResult();
                // The connection is published only if no close happened during the open. Throwing
                // OperationCanceledException routes the attempt to the canceled message and to
                // disposal.
                lock (_entraConnectionLock)
                {
                    if (_isClosed)
                    {
                        throw new OperationCanceledException(cancellation.Token);
                    }
                    // This has to be assigned before TryLoadVersion, which reads the connection
                    // through AvailableConnection.
                    _connection = connection;
                    _entraConnection = connection;
                }

                string? loadedVersion;
                // On failure TryLoadVersion has already set _LastError. connected is still false,
                // so the finally block disposes this connection and clears both fields.
                if (!TryLoadVersion(out loadedVersion))
                {
                    return false;
                }
                // A Close during the version query has already disposed the connection, so the
                // attempt reports closed instead of committing the version.
                lock (_entraConnectionLock)
                {
                    if (_isClosed)
                    {
                        _LastError = "Connection was closed.";
                        return false;
                    }
                    Version = loadedVersion!;
                    connected = true;
                }
                return true;
            }
            catch (OperationCanceledException)
            {
                // This also catches TaskCanceledException from MSAL or OpenAsync, since it derives
                // from OperationCanceledException.
                _LastError = "Microsoft Entra authentication was canceled.";
                return false;
            }
            catch (Exception ex)
            {
                _LastError = ex.Message;
                return false;
            }
            finally
            {
                // Every path that did not commit disposes the new wrapper. DisposeEntraConnection
                // also clears _connection and _entraConnection if they still point at it.
                if (!connected)
                {
                    DisposeEntraConnection(connection);
                }

                lock (_entraConnectionLock)
                {
                    // The slot is released only if it still holds this attempt's source.
                    if (_entraConnectCancellation == cancellation)
                    {
                        _entraConnectCancellation = null;
                    }
                }

                // The source is disposed after the slot is cleared, so later cancel calls find
                // null instead of a disposed source.
                cancellation.Dispose();
            }
        }


        static bool UsesEntraTokenCommand(ConnectionParams parameters)
        {
            // True when any option equals the token-command constant, compared without case.
            return parameters.OtherOptions.Any(option =>
                string.Equals(option, EntraTokenCommandOption, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Runs the text through cmd.exe /C and returns its trimmed standard output as the token.
        /// It throws InvalidOperationException on a non-zero exit code, carrying the trimmed error
        /// text or the exit code, and on empty output. Both land in ConnectWithEntra's general
        /// catch, which stores the message.
        /// </summary>
        static string ResolveEntraTokenCommand(string command, CancellationToken cancellationToken)
        {
            using (Process process = new Process())
            {
                process.StartInfo = new ProcessStartInfo
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    FileName = "cmd.exe",
                    Arguments = "/C " + command,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true
                };
                process.Start();

                // Both streams start draining before the wait begins, so a child that fills a pipe
                // buffer cannot stall while this method waits for it to exit.
                Task<string> standardOutput = process.StandardOutput.ReadToEndAsync();
                Task<string> standardError = process.StandardError.ReadToEndAsync();
                // Polls every 100 ms. WaitForExit returns false while the process is still
                // running, which gives a chance to notice cancellation.
                while (!process.WaitForExit(100))
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        try
                        {
                            // Kill can throw if the process exited between the poll and the kill.
                            // That is ignored, and the cancellation exception is still raised.
                            process.Kill();
                        }
                        catch
                        {
                        }
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                }

                // Once the process has exited, these wait for the reader tasks to finish
                // collecting the remaining output.
                string output = standardOutput.ConfigureAwait(false).GetAwaiter().GetResult().Trim();
                string error = standardError.ConfigureAwait(false).GetAwaiter().GetResult().Trim();
                // Exit code 0 is the only success signal. Error output alone does not fail the
                // command.
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException(string.IsNullOrWhiteSpace(error)
                        ? $"The Microsoft Entra token command exited with code {process.ExitCode}."
                        : error);
                }
                if (string.IsNullOrWhiteSpace(output))
                {
                    throw new InvalidOperationException("The Microsoft Entra token command returned an empty access token.");
                }
                return output;
            }
        }

        /// <summary>
        /// Under the lock this takes the SqlConnection out of the wrapper, setting Pt to null, and
        /// clears _connection and _entraConnection where they refer to this wrapper. Outside the
        /// lock it closes the connection, clears the access token and disposes it, each step in its
        /// own try so that one failure does not skip the rest. Close also uses it for password
        /// connections.
        /// </summary>
        void DisposeEntraConnection(SSConnection? connection)
        {
            SqlConnection? sqlConnection = null;
            lock (_entraConnectionLock)
            {
                if (connection != null)
                {
                    sqlConnection = connection.Pt;
                    connection.Pt = null!;
                }

                if (_connection == connection)
                {
                    _connection = null;
                }

                if (_entraConnection == connection)
                {
                    _entraConnection = null;
                }
            }

            // A null wrapper, or one already emptied by an earlier call, has nothing to close, so
            // a second dispose of the same wrapper does nothing.
            if (sqlConnection == null)
            {
                return;
            }

            try
            {
                sqlConnection.Close();
            }
            catch
            {
            }

            try
            {
                sqlConnection.AccessToken = null;
            }
            catch
            {
            }

            try
            {
                sqlConnection.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Gets or builds a cached MSAL application for the client ID, with a multi-organization
        /// authority and a localhost redirect for the system browser. It tries a silent token for a
        /// cached account first. Otherwise it waits for the interactive gate, tries silently again,
        /// and then opens the browser. The only caller here passes an empty loginHint, so account
        /// choice follows FindEntraAccountAsync's single-account rule.
        /// </summary>
        static async Task<AuthenticationResult> AcquireEntraTokenAsync(
            string clientId,
            string tenantId,
            string loginHint,
            CancellationToken cancellationToken)
        {
            IPublicClientApplication application = EntraApplications.GetOrAdd(clientId, id =>
                PublicClientApplicationBuilder.Create(id)
                    .WithAuthority(AzureCloudInstance.AzurePublic, AadAuthorityAudience.AzureAdMultipleOrgs, true)
                    .WithRedirectUri("http://localhost")
                    .Build());

            IAccount? account = await FindEntraAccountAsync(application, loginHint).ConfigureAwait(false);
            AuthenticationResult? result = await TryAcquireEntraTokenSilentlyAsync(
                application,
                account,
                tenantId,
                cancellationToken).ConfigureAwait(false);
            if (result != null)
            {
                return result;
            }

            // The wait honours cancellation. If it is cancelled, it throws before the try block,
            // so Release is never called for a slot that was not taken.
            await EntraInteractiveGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Another caller may have finished a sign-in while this one waited, so the cache
                // is checked again before prompting.
                account = await FindEntraAccountAsync(application, loginHint).ConfigureAwait(false);
                result = await TryAcquireEntraTokenSilentlyAsync(
                    application,
                    account,
                    tenantId,
                    cancellationToken).ConfigureAwait(false);
                if (result != null)
                {
                    return result;
                }

                // Sign-in uses the system browser, not an embedded web view, and is tied to the
                // tenant chosen in ConnectWithEntra.
                AcquireTokenInteractiveParameterBuilder builder = application.AcquireTokenInteractive(EntraSqlScopes)
                    .WithTenantId(tenantId)
                    .WithUseEmbeddedWebView(false);
                // A cached account pre-selects the user. Without one, a non-blank login hint
                // pre-fills the username.
                if (account != null)
                {
                    builder = builder.WithAccount(account);
                }
                else if (!string.IsNullOrWhiteSpace(loginHint))
                {
                    builder = builder.WithLoginHint(loginHint);
                }

                return await builder.ExecuteAsync(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                EntraInteractiveGate.Release();
            }
        }

        /// <summary>
        /// With a hint, this returns the cached account whose username matches it without case, or
        /// null. Without a hint, it returns the only cached account when there is exactly one. With
        /// two accounts cached and no hint it returns null, which forces an interactive choice.
        /// </summary>
        static async Task<IAccount?> FindEntraAccountAsync(IPublicClientApplication application, string loginHint)
        {
            IEnumerable<IAccount> accounts = await application.GetAccountsAsync().ConfigureAwait(false);
            List<IAccount> accountList = accounts.ToList();
            if (!string.IsNullOrWhiteSpace(loginHint))
            {
                return accountList.FirstOrDefault(account =>
                    string.Equals(account.Username, loginHint, StringComparison.OrdinalIgnoreCase));
            }
            return accountList.Count == 1 ? accountList[0] : null;
        }

        /// <summary>
        /// Returns null when there is no account or when MSAL reports that user interaction is
        /// required. Any other MSAL failure propagates to the caller.
        /// </summary>
        static async Task<AuthenticationResult?> TryAcquireEntraTokenSilentlyAsync(
            IPublicClientApplication application,
            IAccount? account,
            string tenantId,
            CancellationToken cancellationToken)
        {
            if (account == null)
            {
                return null;
            }

            try
            {
                return await application.AcquireTokenSilent(EntraSqlScopes, account)
                    .WithTenantId(tenantId)
                    .ExecuteAsync(cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (MsalUiRequiredException)
            {
                return null;
            }
        }

        public bool Connect(ConnectionParams p)
        {
            // Each call records which path it took, so that LastError can tell a failed Entra
            // attempt apart from a password connection.
            string mode = p.DbUserRole ?? "";
            _lastConnectUsedEntraAuthentication = IsEntraAuthenticationMode(mode);

            if (_lastConnectUsedEntraAuthentication)
            {
                return ConnectWithEntra(p);
            }

            // Any mode containing "window", without regard to case, sets Trusted_Connection=True,
            // so SqlClient uses the Windows login instead of User ID and Password.
            bool trusted_connection = mode.ToLower().Contains("window") ? true : false;
            string connectionString;
            // Same rule as the Entra path: port 1433 or a blank port means the host alone, and
            // otherwise host,port. The password goes through AddSingleQuote before it is placed in
            // the string.
            if (p.Port == "1433" || string.IsNullOrWhiteSpace(p.Port))
            {
                connectionString = $"Data Source={p.Host};Initial Catalog={p.Db};User ID={p.User};Password={DatabaseUtils.AddSingleQuote(p.Pass)};Type System Version=SQL Server 2012;Trusted_Connection={trusted_connection};";
            }
            else
            {
                connectionString = $"Data Source={p.Host},{p.Port};Initial Catalog={p.Db};User ID={p.User};Password={DatabaseUtils.AddSingleQuote(p.Pass)};Type System Version=SQL Server 2012;Trusted_Connection={trusted_connection};";
            }

            try
            {
                SqlConnection sqlConnection = new SqlConnection(connectionString);

                // The wrapper is stored before Open, so if Open throws, _connection already refers
                // to it. LastError then returns the stored exception message instead of the
                // generic text.
                _connection = new SSConnection
                {
                    Pt = sqlConnection,
                    IsBusy = false
                };
                sqlConnection.Open();

                string? loadedVersion;
                // A failed version query closes the SqlConnection but keeps the wrapper in
                // _connection, and _LastError keeps the message from TryLoadVersion.
                if (!TryLoadVersion(out loadedVersion))
                {
                    sqlConnection.Close();
                    return false;
                }
                Version = loadedVersion!;

                return true;
            }
            catch (Exception ex)
            {
                _LastError = ex.Message;
                return false;
            }
        }

        public void Close()
        {
            // The Entra cleanup runs first because it also cancels a connect still in progress and
            // marks the instance closed.
            CloseEntraAuthentication();
            // A password or Windows-login connection is not the Entra one, so it is closed here.
            DisposeEntraConnection(_connection as SSConnection);
        }

        public bool Ping()
        {
            // Uses the connection even when it is marked busy. It succeeds only when SELECT 1
            // comes back with status 0.
            ConnectionInterface? conn = Connection();
            if (conn != null)
            {
                QueryResultInterface? res = conn.Execute(new QueryParams("SELECT 1;", QueryType.Data, ""));
                if (res != null)
                {
                    return res.Status == 0;
                }
            }
            return false;
        }

        public string LastError()
        {
            // A failed Entra attempt leaves _connection null, so its specific message has to be
            // returned before the null check replaces it with the generic text.
            if (_lastConnectUsedEntraAuthentication && !string.IsNullOrWhiteSpace(_LastError))
            {
                return _LastError;
            }

            // When no connection was ever created, the stored message is ignored and a fixed
            // message is returned.
            if (_connection == null)
            {
                return "Can't connect to database";
            }
            return _LastError;
        }

        public ConnectionInterface? Connection()
        {
            return _connection;
        }

        public ConnectionInterface? AvailableConnection()
        {
            // A busy connection is treated like a missing one. Callers that need one, such as
            // CreateDatabase and LoadPrimary, then report "Connection is closed" even though the
            // connection exists.
            if (_connection == null || _connection.IsBusy)
            {
                return null;
            }
            return _connection;
        }

        public List<string> DataTypes()
        {
            // A fixed list of type names offered to the caller. The server is never asked for
            // them.
            return new List<string>()
            {
                "bit",
                "tinyint",
                "smallint",
                "int",
                "bigint",
                "numeric",
                "decimal",
                "money",
                "float",
                "real",
                "json",
                "jsonb",
                "xml",
                "datetime",
                "timestamp",
                "char",
                "varchar",
                "text",
                "geometry"
            };
        }

        public List<object?> Operators()
        {
            // The null entries sit between groups of related operators. The caller decides how to
            // present them.
            return new List<object?>
                {
                    "=",
                    "<>",
                    "<",
                    ">",
                    "<=",
                    ">=",
                    null,
                    "IN",
                    "NOT IN",
                    null,
                    "IS NULL",
                    "IS NOT NULL",
                    null,
                    "BETWEEN",
                    "NOT BETWEEN",
                    null,
                    "LIKE",
                    "NOT LIKE",
                    null,
                    "Contains",
                    "Not contains",
                    null,
                    "Has prefix",
                    "Has suffix"
                };
        }

        public string? SSLCipher()
        {
            return null;
        }

        public string? ServerInfo()
        {
            return Version;
        }

        public SQLDriver Driver()
        {
            return SQLDriver.MicrosoftSQLServer;
        }

        public string DefaultDataType()
        {
            return "text";
        }

        public string EscapeChar()
        {
            // SQL Server quotes identifiers with square brackets, and the opening one is returned
            // as the escape character.
            return "[";
        }

        public string Escape(string value)
        {
            // With no connection the value is returned unescaped.
            return Connection()?.Escape(value) ?? value;
        }

        public string AddQuote(string value)
        {
            // The value is escaped by the connection and then wrapped in brackets. With no
            // connection it is bracketed as it is.
            string escaped = Connection()?.Escape(value) ?? value;
            return "[" + escaped + "]";
        }


        public List<SQLItem> LoadTables(ConnectionInterface? conn, string? databaseName, string? schemaName, bool lazyLoadItem)
        {
            // The conn argument is dereferenced without a check, so callers must pass an open
            // connection.
            List<SQLItem> list = new List<SQLItem>();

            string query = TableListingQuery(schemaName, lazyLoadItem);

            QueryResultInterface res = conn!.Execute(new QueryParams(query, QueryType.Data, ""));
            List<RowInterface> rows = res.Rows;
            foreach (var row in rows)
            {
                string name = row.Raw("table_name") ?? "";
                string schema = row.Raw("table_schema") ?? "";
                string key = schema + "." + name;
                string? type = row.Raw("table_type")?.ToLower();
                string stype;
                // The listing queries only produce BASE TABLE and VIEW. Any other type falls back
                // to table, and the materialized view case keeps the same item type names used
                // elsewhere in the driver.
                switch (type)
                {
                    case "view":
                        stype = "view";
                        break;
                    case "base table":
                        stype = "table";
                        break;
                    case "materialized view":
                        stype = "materializedview";
                        break;
                    default:
                        stype = "table";
                        break;
                }
                SQLItem o = new SQLItem(key, schema, name, stype, this);
                list.Add(o);
            }
            // The sort is by name only. LINQ OrderBy is stable, so items with equal names in
            // different schemas keep the order the query returned them in.
            return list.OrderBy(o => o.Name).ToList();
        }

        public List<SQLItemSection> LoadItems(ConnectionInterface? conn, string? databaseName, string? schemaName, bool lazyLoadItem)
        {
            // Both sections are always returned, Functions first. Functions stays empty unless
            // EnableFunctionSection is set, and that flag defaults to false.
            SQLItemSection funcSection = new SQLItemSection("Functions");
            SQLItemSection tableSection = new SQLItemSection("Tables");
            if (EnableFunctionSection)
            {
                string query = FunctionListingQuery(schemaName, lazyLoadItem);
                QueryResultInterface res = conn!.Execute(new QueryParams(query, QueryType.Data, ""));
                List<RowInterface> rows = res.Rows;

                foreach (var row in rows)
                {
                    string funcName = row.Raw("function_name") ?? "";
                    string funcSchema = row.Raw("function_schema") ?? "";
                    // The type is lowercased to procedure or function, which are the exact strings
                    // AlterRoutineStatement compares against.
                    string funcType = row.Raw("function_type")?.ToLower() ?? "";
                    string funcKey = funcSchema + "." + funcName;
                    string args = row.Raw("args") ?? String.Empty;
                    SQLItem o = new SQLItem(funcKey, funcSchema, funcName, funcType, this)
                    {
                        Args = args
                    };
                    funcSection.Members.Add(o);
                }
            }

            tableSection.Members = LoadTables(conn, databaseName, schemaName, lazyLoadItem);
            // Routines are sorted by name only, the same way as the tables.
            funcSection.Members = funcSection.Members.OrderBy(o => o.Name).ToList();
            return new List<SQLItemSection>() { funcSection, tableSection };
        }

        public SQLResponse UseDatabase(string database)
        {
            // The connection is not switched here. Every query names its objects by schema
            // instead.
            return new SQLResponse(true, "");
        }

        public SQLResponse CreateDatabase(string database, string encoding, string collation)
        {
            // Runs immediately on an idle connection, with the name bracket-quoted. A missing or
            // busy connection returns a failed response and runs nothing.
            ConnectionInterface? conn = AvailableConnection();
            if (conn != null)
            {
                QueryResultInterface query = conn.Execute(new QueryParams($"CREATE DATABASE {DatabaseUtils.AddSquareBracketQuote(database)};", QueryType.Data, ""));
                return new SQLResponse(query.Status == 0, query.Message);
            }
            return new SQLResponse(false, "Connection is closed");
        }

        public SQLResponse DropDatabase(string database)
        {
            ConnectionInterface? conn = AvailableConnection();
            if (conn != null)
            {
                QueryResultInterface query = conn.Execute(new QueryParams($"DROP DATABASE {DatabaseUtils.AddSquareBracketQuote(database)};", QueryType.Data, ""));
                return new SQLResponse(query.Status == 0, query.Message);
            }
            return new SQLResponse(false, "Connection is closed");
        }


        public SQLResponse CreateSchema(string schema)
        {
            ConnectionInterface? conn = AvailableConnection();
            if (conn != null)
            {
                QueryResultInterface query = conn.Execute(new QueryParams($"CREATE SCHEMA {DatabaseUtils.AddSquareBracketQuote(schema)};", QueryType.Data, ""));
                return new SQLResponse(query.Status == 0, query.Message);
            }
            return new SQLResponse(false, "Connection is closed");
        }

        public SQLResponse LoadPrimary(SQLItem item)
        {
            ConnectionInterface? conn = AvailableConnection();
            if (conn != null)
            {
                // Joins the table constraints with their key columns for the item's primary key
                // and orders the rows by column position, so Primary lists the key columns in key
                // order.
                string p = "SELECT tc.constraint_name as constraint_name,kc.column_name as column_name "
                + "FROM information_schema.table_constraints tc,information_schema.key_column_usage kc "
                + "WHERE tc.constraint_type='PRIMARY KEY'AND kc.table_name=tc.table_name "
                + "AND kc.table_schema=tc.table_schema AND kc.constraint_name=tc.constraint_name "
                + "AND tc.table_schema =" + DatabaseUtils.AddSingleQuote(item.Schema)
                + "AND tc.table_name =" + DatabaseUtils.AddSingleQuote(item.Name)
                + " ORDER BY kc.ordinal_position ASC;";

                QueryResultInterface res = conn.Execute(new QueryParams(p, QueryType.Data, ""));
                // Primary is reset before the rows are read, so a table without a primary key ends
                // with an empty list. When no connection is available the old list is kept.
                item.Primary = new List<string>();
                foreach (var row in res.Rows)
                {
                    string? columnName = row.Raw("column_name");
                    if (columnName != null)
                    {
                        item.Primary.Add(columnName);
                    }

                    string? constraintName = row.Raw("constraint_name");
                    // Each row carries the same constraint name, because a table has only one
                    // primary key. The last row's value is the one that remains.
                    item.PrimaryConstraint = constraintName;
                }

                return new SQLResponse(res.Status == 0, res.Message);
            }
            return new SQLResponse(false, "Connection is closed");
        }

        public string TableCreationQuery(SQLItem item)
        {
            // Routines and views get their stored module text from sys.sql_modules. Tables get one
            // metadata row per column, which TableCreationStatement turns into a CREATE TABLE.
            string itemType = item.Type.ToLower();
            if (itemType == "function" || itemType == "procedure" || itemType == "view" || itemType == "materializedview")
            {
                return "SELECT m.definition AS create_statement FROM sys.sql_modules m "
                    + "INNER JOIN sys.objects o ON m.object_id=o.object_id "
                    + "INNER JOIN sys.schemas s ON o.schema_id=s.schema_id "
                    + "WHERE o.name=" + DatabaseUtils.AddSingleQuote(item.Name)
                    + "AND s.name=" + DatabaseUtils.AddSingleQuote(item.Schema) + ";";
            }
            return "SELECT d.name as default_constraints_name,"
                + "c.name AS column_name,"
                + "t.name AS data_type,"
                + "c.max_length AS data_length,"
                + "c.precision AS numeric_precision,"
                + "c.scale AS numeric_scale,"
                + "CASE WHEN c.is_nullable=0 THEN'NO'ELSE'YES'END AS is_nullable,"
                + "CASE WHEN c.is_identity=1 THEN'IDENTITY'ELSE "
                + "object_definition(c.default_object_id)END AS column_default,"
                + "c.name AS foreign_key,"
                + "c.name as \"Create Table\" "
                + "FROM sys.columns c JOIN sys.types t "
                + "ON c.user_type_id=t.user_type_id JOIN sys.objects o "
                + "ON o.object_id=c.object_id JOIN sys.schemas s "
                + "ON s.schema_id=o.schema_id LEFT JOIN sys.default_constraints d "
                + "ON o.object_id=d.parent_object_id AND c.column_id=d.parent_column_id "
                + "WHERE o.name=" + DatabaseUtils.AddSingleQuote(item.Name)
                + "AND s.name=" + DatabaseUtils.AddSingleQuote(item.Schema) + ";";
        }

        public List<string> TableCreationStatement(SQLItem item, QueryResultInterface res, bool dumpCompatible, bool includeSequencesAndDefineTypes = true)
        {
            // Columns come from the result rows, while foreign keys and the primary key come from
            // item.ForeignKeys and item.Primary. Those lists are filled by LoadItemMetaData, so
            // without it the statement lacks those clauses.
            string sql = "";
            List<string> desc = new List<string>();
            sql += "CREATE TABLE " + DatabaseUtils.AddSquareBracketQuote(item.Schema) + "." + DatabaseUtils.AddSquareBracketQuote(item.Name) + " (\n";
            foreach (var row in res.Rows)
            {
                string? columnName = row.Raw("column_name") ?? "";
                string? dataType = row.Raw("data_type") ?? "";
                // data_type is the bare type name. The size is restored from max_length, which
                // counts bytes (two per nchar and nvarchar character) and is -1 for max, or from
                // the precision and scale of decimal and numeric.
                string? dataLength = row.Raw("data_length") == "-1" ? "max" : row.Raw("data_length");
                // The switch acts on the lowercase type name but appends the size to the name as
                // the server returned it. Types not listed, such as int or datetime, get no size.
                switch (dataType.ToLower())
                {
                    case "char": case "varchar": case "binary": case "varbinary":
                        dataType += "(" + dataLength + ")";
                        break;
                    case "nchar": case "nvarchar":
                        // nvarchar and nchar store two bytes per character, so a max_length of 100
                        // becomes nvarchar(50). The text "max" fails the parse and is kept as it
                        // is.
                        dataType += "(" + (int.TryParse(dataLength, out int bytes) ? (bytes / 2).ToString() : dataLength) + ")";
                        break;
                    case "decimal": case "numeric":
                        dataType += "(" + row.Raw("numeric_precision") + "," + row.Raw("numeric_scale") + ")";
                        break;
                }
                if (row.Raw("is_nullable") == "NO")
                {
                    dataType += " NOT NULL";
                }
                string? columnDefault = row.Raw("column_default");
                // A null default means the column has none. Any other default is written after
                // DEFAULT exactly as the server returned its definition, for example ((0)).
                if (columnDefault != null)
                {
                    if (columnDefault.ToUpper() == "IDENTITY")
                    {
                        desc.Add($"    {DatabaseUtils.AddSquareBracketQuote(columnName)} {dataType} {columnDefault}");
                    }
                    else
                    {
                        desc.Add($"    {DatabaseUtils.AddSquareBracketQuote(columnName)} {dataType} DEFAULT {columnDefault}");
                    }
                }
                else
                {
                    desc.Add($"    {DatabaseUtils.AddSquareBracketQuote(columnName)} {dataType}");
                }
            }

            if (item.ForeignKeys.Count > 0)
            {
                foreach (SQLForeignKey f in item.ForeignKeys)
                {
                    string child = string.Join(",", f.ChildColumns.Select(o => DatabaseUtils.AddSquareBracketQuote(o)).ToList());
                    string parent = string.Join(",", f.ParentColumns.Select(o => DatabaseUtils.AddSquareBracketQuote(o)).ToList());
                    string fKeyStr = "    CONSTRAINT " + DatabaseUtils.AddSquareBracketQuote(f.ConstraintName) +
                        " FOREIGN KEY (" + child + ") REFERENCES " + DatabaseUtils.AddSquareBracketQuote(f.ParentSchema) + "." +
                        DatabaseUtils.AddSquareBracketQuote(f.ParentName) +
                        "(" + parent + ")";

                    // LoadTableForeignKey has already turned the codes into action names. The "0"
                    // test also skips an untranslated code. NO ACTION is the server default, so it
                    // is left out.
                    if (!string.IsNullOrEmpty(f.OnDelete) && f.OnDelete != "0" && f.OnDelete != "NO ACTION")
                    {
                        fKeyStr += " ON DELETE " + f.OnDelete;
                    }

                    if (!string.IsNullOrEmpty(f.OnUpdate) && f.OnUpdate != "0" && f.OnUpdate != "NO ACTION")
                    {
                        fKeyStr += " ON UPDATE " + f.OnUpdate;
                    }
                    desc.Add(fKeyStr);
                }
            }

            if (item.Primary.Count > 0)
            {
                string primaryString = string.Join(",", item.Primary.Select(o => DatabaseUtils.AddSquareBracketQuote(o)).ToList());
                desc.Add("    PRIMARY KEY (" + primaryString + ")");
            }

            sql += string.Join(",\n", desc);
            sql += "\n)";
            // Zero rows means the table was not found, and the statement built so far is dropped.
            if (res.Rows.Count > 0)
            {
                string createTableStatement = sql;
                res.Rows[0].Set(createTableStatement, "Create Table");
                return new List<string>() { createTableStatement };
            }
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

        public List<string> RestoreDatabaseCommand(ConnectionParams p, string user, string password, string host, string port,
            bool useSocket, string socket, string database, List<string> options, string filePath, string version, bool gzip)
        {
            return new List<string>();
        }

        public List<string> BackupDatabaseCommand(ConnectionParams p, string user, string password, string host, string port, bool useSocket, string socket, string database, List<string> options, string filePath, string version, bool gzip)
        {
            return new List<string>();
        }

        bool TryLoadVersion(out string? version)
        {
            // The generic name is returned when the query gives anything other than exactly one
            // row. A query error returns false with the server message in _LastError.
            version = "Microsoft SQL Server";
            // Uses AvailableConnection, so a connection marked busy fails here with "Can't create
            // connection".
            ConnectionInterface? conn = AvailableConnection();
            if (conn == null)
            {
                _LastError = "Can't create connection";
                return false;
            }

            const string versionQuery = "SELECT @@version;";
            QueryResultInterface res = conn.Execute(new QueryParams(versionQuery, QueryType.Data, ""));
            if (res.Status != 0)
            {
                _LastError = res.Message;
                return false;
            }
            if (res.Rows.Count == 1)
            {
                string serverVersion = res.Rows[0]?.Raw(0) ?? "";
                // Truncated to 25 characters. For example, "Microsoft SQL Server 2019 (RTM) ..."
                // becomes "Microsoft SQL Server 2019", which still contains the year that
                // SupportPaging looks for.
                version = serverVersion.Length > 25 ? serverVersion.Substring(0, 25) : serverVersion;
            }
            return true;
        }

        public List<SQLDatabase> LoadDatabases()
        {
            // Lists every database the server reports, in server order, and skips null names.
            // Without an idle connection it returns an empty list.
            List<SQLDatabase> list = new List<SQLDatabase>();
            ConnectionInterface? conn = AvailableConnection();
            if (conn != null)
            {
                string query = "SELECT name FROM sys.databases;";

                QueryResultInterface res = conn.Execute(new QueryParams(query, QueryType.Data, ""));
                List<RowInterface> rows = res.Rows;
                foreach (var row in rows)
                {
                    string? name = row.Raw(0);
                    if (name != null)
                    {
                        SQLDatabase o = new SQLDatabase(name);
                        list.Add(o);
                    }
                }
            }
            return list;
        }

        public List<string> LoadSchemas(string database, bool includeSystemSchema)
        {
            List<string> schemas = new List<string>();

            // Uses _connection directly, so unlike most loaders a busy connection is still
            // queried.
            if (_connection == null)
            {
                return schemas;
            }

            const string query = "SELECT name FROM sys.schemas;";
            QueryParams queryParams = new QueryParams(query, QueryType.Data, "");
            List<RowInterface> rows = _connection.Execute(queryParams).Rows;
            foreach (var schema in rows)
            {
                var schemaName = schema.Raw(0);
                if (schemaName != null)
                {
                    schemas.Add(schemaName);
                }
            }
            // Sorted with the default string comparer before filtering, so the filtered list keeps
            // that order.
            schemas.Sort();

            if (includeSystemSchema)
            {
                return schemas;
            }

            // Removes information_schema, sys, guest and every schema starting with db_ (the fixed
            // database role schemas). These matches are case-sensitive.
            List<string> systemSchemas = new List<string> { "information_schema", "sys", "guest" };
            return schemas.FindAll(schema => !systemSchemas.Contains(schema) && !schema.StartsWith("db_"));
        }

        string TableListingQuery(string? schema, bool lazyLoadItem)
        {
            // In lazy mode the schema filter applies to both halves of the UNION. Otherwise tables
            // and views from all schemas are listed. UNION also removes duplicate rows.
            if (lazyLoadItem)
            {
                return "(SELECT s.name AS table_schema,t.name AS table_name,'BASE TABLE'AS table_type "
                   + "FROM sys.tables AS t JOIN sys.schemas AS s ON t.schema_id=s.schema_id "
                   + "WHERE s.name=" + StringUtils.SingleQuote(schema) + ") UNION (SELECT s.name AS table_schema,t.name AS table_name,"
                   + "'VIEW'AS table_type "
                   + "FROM sys.views AS t JOIN sys.schemas AS s ON t.schema_id=s.schema_id WHERE s.name=" + StringUtils.SingleQuote(schema) + ");";
            }
            return "SELECT s.name AS table_schema,t.name AS table_name,'BASE TABLE'AS table_type "
                  + "FROM sys.tables AS t JOIN sys.schemas AS s ON t.schema_id=s.schema_id "
                  + "UNION SELECT s.name AS table_schema,t.name AS table_name,"
                  + "'VIEW'AS table_type "
                  + "FROM sys.views AS t JOIN sys.schemas AS s ON t.schema_id=s.schema_id;";
        }

        string FunctionListingQuery(string? schema, bool lazyLoadItem)
        {
            // Type P is labelled PROCEDURE and every other listed type FUNCTION. The lazy form
            // puts parentheses around the OR chain, so the schema filter applies to all types, not
            // just the last one.
            if (lazyLoadItem)
            {
                return "SELECT o.type, s.name AS function_schema,o.name AS function_name,"
                 + "CASE WHEN o.type='P'THEN'PROCEDURE'ELSE'FUNCTION'END AS function_type "
                 + "FROM sys.objects o INNER JOIN sys.schemas s "
                 + "ON o.schema_id=s.schema_id WHERE (o.type='P' OR o.type='S' OR o.type='FN' OR o.type='IF') AND s.name=" + StringUtils.SingleQuote(schema) + ";";
            }

            return "SELECT o.type, s.name AS function_schema,o.name AS function_name,"
                 + "CASE WHEN o.type='P'THEN'PROCEDURE'ELSE'FUNCTION'END AS function_type "
                 + "FROM sys.objects o INNER JOIN sys.schemas s "
                 + "ON o.schema_id=s.schema_id WHERE o.type='P' OR o.type='S' OR o.type='FN' OR o.type='IF';";

        }

        public string SelectAllQuery(SQLItem item, List<string> columns)
        {
            // Always selects every column of the schema-qualified table.
            return "SELECT * FROM " + DatabaseUtils.AddSquareBracketQuote(item.Schema) + "." + DatabaseUtils.AddSquareBracketQuote(item.Name) + ";";
        }

        public bool SupportPaging(SQLItem item)
        {
            // OFFSET/FETCH needs an ORDER BY, and SelectQuery orders by the primary key, so a
            // table without one, or a driver that has not loaded a version yet, pages with TOP
            // instead.
            if (item.Primary.Count == 0 || string.IsNullOrEmpty(Version))
            {
                return false;
            }
            string[] words = Version.Split(' ');
            for (int i = 0; i < words.Length; i++)
            {
                // Looks for four-character words starting with 200 or 201 and treats any value
                // below 2012 as a server without OFFSET/FETCH. For example, "Microsoft SQL Server
                // 2008" gives 2008 and returns false, while 2019 passes. A version with no such
                // word returns true.
                if (words[i].Length == 4 && (words[i].StartsWith("201") || words[i].StartsWith("200")))
                {
                    try
                    {
                        int number = int.Parse(words[i]);
                        if (number < 2012)
                        {
                            return false;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            return true;
        }


        public QueryParams SelectQuery(SQLItem item, List<string> columns, int offset, int limit, string? orderBy, string where, bool allowFiltering, int defaultOrderBy)
        {
            // A null or empty column list selects *. Named columns are bracket-quoted, and *
            // passes through unquoted.
            List<string> fieldsCondition = new List<string> { "*" };
            if (columns != null && columns.Count > 0)
            {
                fieldsCondition = columns;
            }
            string fields = string.Join(",", fieldsCondition.Select(field => field != "*" ? StringUtils.Bracket(field) : field));
            string limitClause = "";
            // Without paging support a TOP clause caps the rows instead of OFFSET/FETCH, and
            // offset is then ignored. A negative limit means no cap.
            if (!SupportPaging(item) && limit >= 0)
            {
                // A limit of 0 is raised to 1, here and in FETCH NEXT below, so a zero limit still
                // returns one row.
                int _limit = limit == 0 ? 1 : limit;
                limitClause = $"TOP {_limit} ";
            }
            string query = "SELECT " + limitClause + " " + fields + " FROM " + DatabaseUtils.AddSquareBracketQuote(item.Schema) + "." + DatabaseUtils.AddSquareBracketQuote(item.Name);
            // The where text is appended as it is. The caller must pass valid T-SQL.
            if (!string.IsNullOrWhiteSpace(where))
            {
                query = query + " WHERE " + where;
            }
            bool hasOrderByClause = false;
            // An empty orderBy asks for the default sort on the primary key: defaultOrderBy 0
            // sorts ascending, 2 adds no sort, and any other value sorts descending. Any non-empty
            // orderBy is appended as given.
            if (orderBy == "")
            {
                if (item.Primary.Count > 0 && defaultOrderBy != 2)
                {
                    IEnumerable<string> sortFields = item.Primary.Select(column => defaultOrderBy != 0 ? StringUtils.Bracket(column) + " DESC" : StringUtils.Bracket(column));
                    string sortBy = string.Join(",", sortFields);
                    query = query + " ORDER BY " + sortBy;
                    hasOrderByClause = true;
                }
            }
            else
            {
                query = query + " ORDER BY " + orderBy;
                hasOrderByClause = true;
            }
            // OFFSET needs an ORDER BY. So when paging is used and no sort was added, for example
            // when defaultOrderBy is 2, the primary key order is added anyway. Trace: offset 0,
            // limit 50, key id gives ORDER BY [id] OFFSET 0 ROWS FETCH NEXT 50 ROWS ONLY.
            if (limitClause == "" && (offset >= 0 || limit >= 0) && !hasOrderByClause && item.Primary.Count > 0)
            {
                string sortBy = string.Join(",", item.Primary.Select(column => StringUtils.Bracket(column)));
                query = query + " ORDER BY " + sortBy;
            }
            // Trace of the TOP path: no primary key and limit 100 give SELECT TOP 100 * FROM
            // [dbo].[t];, with no OFFSET or FETCH added.
            if (limitClause == "")
            {
                if (offset >= 0)
                {
                    query += $" OFFSET {offset} ROWS";
                }
                if (limit >= 0)
                {
                    int _limit = limit == 0 ? 1 : limit;
                    query += $" FETCH NEXT {_limit} ROWS ONLY";
                }
            }
            query += ";";

            return new QueryParams(query, QueryType.Data, "");
        }

        /// <summary>
        /// Check constraints for this driver can be listed, added and dropped.
        /// </summary>
        public SQLCheckSupport CheckSupport => SQLCheckSupport.Editable;

        public List<SQLCheck> TableChecks(ConnectionInterface? connection, SQLItem item)
        {
            return SQLCheckQueries.SQLServer(connection, item);
        }

        public string AlterTableInsertCheckQuery(SQLItem item, RowInterface row)
        {
            // Adds a check constraint through the shared SQLCheck builder, with bracket quoting
            // and no keyword in front of the constraint.
            return SQLCheck.AddQuery(row, SQLCheckQueries.Bracket(item.Schema) + "." + SQLCheckQueries.Bracket(item.Name), SQLCheckQueries.Bracket, "");
        }

        public string AlterTableDeleteCheckQuery(SQLItem item, RowInterface row)
        {
            // Drops a check constraint with the CONSTRAINT keyword, which SQL Server's ALTER TABLE
            // ... DROP syntax uses.
            return SQLCheck.DropQuery(row, SQLCheckQueries.Bracket(item.Schema) + "." + SQLCheckQueries.Bracket(item.Name), SQLCheckQueries.Bracket, "CONSTRAINT");
        }

        public string TableStructureQuery(SQLItem item)
        {
            // Views get only name, type, length and nullability. Tables also get precision, scale,
            // the computed flag, the default definition and the default constraint name, which
            // AlterColumnSetDefaultQuery needs to drop the old default.
            if (item.Type == "view")
            {
                return "SELECT c.name AS column_name,"
                  + "t.name AS data_type,"
                  + "c.max_length as data_length,"
                  + "CASE WHEN c.is_nullable=0 THEN'NO'ELSE'YES'END AS is_nullable "
                  + "FROM sys.columns c JOIN sys.types t "
                  + "ON c.user_type_id=t.user_type_id JOIN sys.objects o "
                  + "ON o.object_id=c.object_id JOIN sys.schemas s "
                  + "ON s.schema_id=o.schema_id "
                  + "WHERE o.name=" + DatabaseUtils.AddSingleQuote(item.Name)
                  + "AND s.name=" + DatabaseUtils.AddSingleQuote(item.Schema) + ";";
            }

            return "SELECT d.name as default_constraints_name,"
                   + "c.name AS column_name,"
                   + "t.name AS data_type,"
                   + "c.max_length AS data_length,"
                   + "c.precision AS numeric_precision,"
                   + "c.scale AS numeric_scale,"
                   + "CASE WHEN c.is_nullable=0 THEN'NO'ELSE'YES'END AS is_nullable,"
                   + "case when c.is_computed=0 then'NO' else'YES' end as is_computed,"
                   + "object_definition(c.default_object_id)AS column_default,"
                   + "c.name AS foreign_key "
                   + "FROM sys.columns c JOIN sys.types t "
                   + "ON c.user_type_id=t.user_type_id JOIN sys.objects o "
                   + "ON o.object_id=c.object_id JOIN sys.schemas s "
                   + "ON s.schema_id=o.schema_id LEFT JOIN sys.default_constraints d "
                   + "ON o.object_id=d.parent_object_id AND c.column_id=d.parent_column_id "
                   + "WHERE o.name=" + DatabaseUtils.AddSingleQuote(item.Name)
                   + "AND s.name=" + DatabaseUtils.AddSingleQuote(item.Schema) + ";";
        }

        public string TableIndexQuery(SQLItem item)
        {
            // Gives one row per indexed column. index_algorithm holds type_desc, such as CLUSTERED
            // or NONCLUSTERED, and InsertIndexQuery puts it back between CREATE and INDEX.
            // is_unique is TRUE or FALSE, and InsertIndexQuery tests only its first letter.
            return "SELECT i.name AS index_name, i.type_desc AS index_algorithm, "
                + "CASE i.is_unique WHEN 1 THEN 'TRUE' ELSE 'FALSE' END AS is_unique, "
                + "ac.Name AS column_name FROM "
                + "sys.tables AS t "
                + "INNER JOIN sys.indexes AS i ON t.object_id = i.object_id "
                + "INNER JOIN sys.index_columns AS ic "
                + "ON ic.object_id = i.object_id AND ic.index_id = i.index_id "
                + "INNER JOIN sys.all_columns AS ac "
                + "ON ic.object_id = ac.object_id AND ic.column_id = ac.column_id "
                + "WHERE t.name = " + DatabaseUtils.AddSingleQuote(item.Name) + " AND SCHEMA_NAME(t.schema_id) = " + DatabaseUtils.AddSingleQuote(item.Schema) + ";";
        }

        public string CountRowsQuery(SQLItem item, bool estimmate, string condition, bool allowFiltering)
        {
            // An estimate with no condition reads the stored row counts from sys.partitions
            // instead of scanning the table. i.OBJECT_ID>255 and is_ms_shipped=0 keep out system
            // objects.
            if (estimmate && string.IsNullOrWhiteSpace(condition))
            {
                return "SELECT p.rows AS count "
                    + "FROM sys.tables t "
                    + "INNER JOIN sys.indexes i "
                    + "ON t.OBJECT_ID=i.object_id "
                    + "INNER JOIN sys.partitions p "
                    + "ON i.object_id=p.OBJECT_ID AND i.index_id=p.index_id "
                    + "LEFT OUTER JOIN sys.schemas s ON t.schema_id=s.schema_id "
                    + "WHERE t.NAME=" + DatabaseUtils.AddSingleQuote(item.Name)
                    + "AND s.Name=" + DatabaseUtils.AddSingleQuote(item.Schema)
                    + "AND t.is_ms_shipped=0 AND i.OBJECT_ID>255;";
            }
            else
            {
                string cond = "";
                // Any other case counts exactly with COUNT(*). A non-empty condition is added as a
                // WHERE clause exactly as given.
                if (condition != "")
                {
                    cond = " WHERE " + condition;
                }
                return "select count(*) from " + DatabaseUtils.AddSquareBracketQuote(item.Schema) + "." + DatabaseUtils.AddSquareBracketQuote(item.Name) + cond + ";";
            }

        }

        public string BeginTransaction()
        {
            // These are plain T-SQL transaction statements that the caller runs in sequence.
            return "BEGIN TRANSACTION;";
        }

        public string RollBackTransaction()
        {
            return "ROLLBACK;";
        }

        public string CommitTransaction()
        {
            return "COMMIT;";
        }

        public List<string> UpdateRowQuery(SQLItem item, RowInterface row)
        {
            List<string> queries = new List<string>();
            // Identity columns come from item.GetRowIdentity. When it reports quantifierSupported
            // false, TOP (1) limits the update to a single row.
            var (identity, quantifierSupported) = item.GetRowIdentity(row);
            List<string> valuePairs = new List<string>();
            // Only changed columns are set. Each value is chosen in this order: a constant
            // expression as written, NULL for a null value, a 0x literal for hex, an N'...'
            // Unicode literal for string columns, a bare number for numeric columns holding a
            // numeric literal, and otherwise a quoted literal.
            foreach (ColumnInterface column in row.ColumnChanges(item))
            {
                string? constant = row.Constant(column.Index);
                if (constant != null)
                {
                    valuePairs.Add(DatabaseUtils.AddSquareBracketQuote(column.Name) + " = " + constant);
                    continue;
                }

                string? rawValue = row.EditedRaw(column.Index);
                if (rawValue == null)
                {
                    valuePairs.Add(DatabaseUtils.AddSquareBracketQuote(column.Name) + " = NULL");
                }
                else if (row.LastIsHex(column.Index))
                {
                    valuePairs.Add(DatabaseUtils.AddSquareBracketQuote(column.Name) + " = " + BinaryLiteral(rawValue));
                }
                else if (column.IsString())
                {
                    valuePairs.Add(DatabaseUtils.AddSquareBracketQuote(column.Name) + " = N" + DatabaseUtils.AddSingleQuote(rawValue));
                }
                else if (column.IsNumeric() && DatabaseUtils.IsNumericLiteral(rawValue))
                {
                    valuePairs.Add(DatabaseUtils.AddSquareBracketQuote(column.Name) + " = " + rawValue);
                }
                else
                {
                    valuePairs.Add(DatabaseUtils.AddSquareBracketQuote(column.Name) + " = " + DatabaseUtils.AddSingleQuote(rawValue));
                }
            }
            string topClause = quantifierSupported ? "" : "TOP (1) ";
            var query = "UPDATE " + topClause + DatabaseUtils.AddSquareBracketQuote(item.Schema) + "." +
                         DatabaseUtils.AddSquareBracketQuote(item.Name) + " SET ";
            query += string.Join(", ", valuePairs);

            query += " WHERE ";
            List<string> conds = new List<string>();
            foreach (ColumnInterface column in identity)
            {
                // The WHERE clause uses the values the row had before editing (Raw), so it finds
                // the row as stored even when a key column was changed.
                string? rawValue = row.Raw(column.Index);
                if (rawValue == null)
                {
                    conds.Add(DatabaseUtils.AddSquareBracketQuote(column.Name) + " IS NULL");
                }
                else if (row.IsHex(column.Index))
                {
                    conds.Add(BinaryCondition(column, rawValue));
                }
                else if (column.Type == DataType.SS_TEXT)
                {
                    conds.Add(DatabaseUtils.AddSquareBracketQuote(column.Name) + " LIKE " + StringUtils.SingleQuote(rawValue));
                }
                else if (column.IsNumeric())
                {
                    conds.Add(DatabaseUtils.AddSquareBracketQuote(column.Name) + " = " + rawValue);
                }
                else
                {
                    conds.Add(DatabaseUtils.AddSquareBracketQuote(column.Name) + " = " + DatabaseUtils.AddSingleQuote(rawValue));
                }
            }
            query += string.Join(" AND ", conds) + ";";
            queries.Add(query);
            return queries;
        }

        public List<string> UpdateUserQuery(SQLUser user)
        {
            return new List<string>();
        }

        static string BinaryLiteral(string hex)
        {
            // Expects hex digits without a prefix, so ab01 becomes 0xab01.
            return "0x" + hex;
        }

        static string BinaryCondition(ColumnInterface column, string hex)
        {
            string columnName = DatabaseUtils.AddSquareBracketQuote(column.Name);
            // image columns cannot be compared directly, so they are cast to VARBINARY(MAX) before
            // the equality test.
            if (column.Type == DataType.SS_IMAGE)
            {
                columnName = "CAST(" + columnName + " AS VARBINARY(MAX))";
            }
            return columnName + " = " + BinaryLiteral(hex);
        }

        public List<string> DeleteRowQuery(SQLItem item, List<RowInterface> rows)
        {
            // An empty row list gives no statements rather than a DELETE with an empty WHERE
            // clause.
            if (rows.Count == 0)
            {
                return new List<string>();
            }

            string table = DatabaseUtils.AddSquareBracketQuote(item.Schema) + "."
                   + DatabaseUtils.AddSquareBracketQuote(item.Name);
            List<string> queries = new List<string>();
            List<string> perRowConditions = new List<string>();

            // Each row gives a bracketed AND condition. Non-null values that are not hex are
            // always quoted, numbers included, and the server converts them.
            foreach (RowInterface row in rows)
            {
                var (primary, quantifierSupported) = item.GetRowIdentity(row);
                List<string> conditions = new List<string>();
                foreach (ColumnInterface column in primary)
                {
                    string? rawValue = row.Raw(column.Index);
                    if (rawValue == null)
                    {
                        conditions.Add(DatabaseUtils.AddSquareBracketQuote(column.Name) + " IS NULL");
                    }
                    else if (row.IsHex(column.Index))
                    {
                        conditions.Add(BinaryCondition(column, rawValue));
                    }
                    else
                    {
                        conditions.Add(DatabaseUtils.AddSquareBracketQuote(column.Name) + " = " + DatabaseUtils.AddSingleQuote(rawValue));
                    }
                }
                string condition = "(" + string.Join(" AND ", conditions) + ")";
                // Rows with quantifierSupported true are joined into one DELETE with OR. The
                // others each get a DELETE TOP (1), and those come first. For example, rows A
                // (true), B (false) and C (true) give DELETE TOP (1) ... WHERE (B) and then DELETE
                // ... WHERE (A) OR (C).
                if (quantifierSupported)
                {
                    perRowConditions.Add(condition);
                }
                else
                {
                    queries.Add("DELETE TOP (1) FROM " + table + " WHERE " + condition + ";");
                }
            }

            if (perRowConditions.Count > 0)
            {
                queries.Add("DELETE FROM " + table + " WHERE " + string.Join(" OR ", perRowConditions) + ";");
            }

            return queries;
        }

        public List<string> InsertRowQuery(SQLItem item, RowInterface row)
        {
            // Inserts only the columns the row marks as changed.
            List<ColumnInterface> columns = row.ColumnChanges(item);
            return InsertRowQuery(item, row, columns);
        }
        /// <summary>
        /// Insert 1 row
        /// </summary>
        public List<string> InsertRowQuery(SQLItem item, RowInterface row, List<ColumnInterface> columns)
        {
            // values and insertedColumns are built side by side. A column is skipped from both
            // only when it has the DEFAULT constant, which lets the server apply its own default.
            List<string> values = new List<string>();
            List<ColumnInterface> insertedColumns = new List<ColumnInterface>();
            foreach (ColumnInterface column in columns)
            {
                string? constant = row.Constant(column.Index);
                if (constant != null)
                {
                    if (constant == "DEFAULT")
                    {
                        continue;
                    }
                    values.Add(constant);
                }
                else
                {
                    // Uses the row's latest value. An empty string in a bool or numeric column
                    // becomes NULL instead of a quoted empty string, which would fail conversion.
                    string? rawValue = row.LastRaw(column.Index);
                    if (rawValue == null)
                    {
                        values.Add("NULL");
                    }
                    else
                    {
                        if (column.IsBool() || column.IsNumeric())
                        {
                            if (rawValue == "")
                            {
                                values.Add("NULL");
                                insertedColumns.Add(column);
                                continue;
                            }
                        }

                        if (row.LastIsHex(column.Index))
                        {
                            values.Add(BinaryLiteral(rawValue));
                        }
                        else
                        {
                            // Text values are escaped through the connection. String columns get
                            // the N prefix so that Unicode characters survive, and everything else
                            // is a plain quoted literal.
                            string escaped = Escape(rawValue);
                            if (column.IsString())
                            {
                                values.Add("N'" + escaped + "'");
                            }
                            else
                            {
                                values.Add("'" + escaped + "'");
                            }
                        }
                    }
                }
                insertedColumns.Add(column);
            }
            return InsertRowsQuery(item, new List<List<string>>() { values }, insertedColumns, SQLOnDuplicate.ERROR);
        }

        public List<string> InsertRowsQuery(SQLItem item, List<List<string>> values, List<ColumnInterface> columns, SQLOnDuplicate onDuplicate)
        {
            // Batches the tuples into INSERT statements of at most 500 rows and about 256000 UTF-8
            // bytes of value text, with the INSERT header not counted. That stays under SQL
            // Server's 1000-row limit for a VALUES list. For example, 1200 small rows give batches
            // of 500, 500 and 200.
            const int maxRows = 500;
            const int maxPayloadBytes = 256000;

            List<string> fields = columns.Select(e => DatabaseUtils.AddSquareBracketQuote(e.Name)).ToList();
            IEnumerable<string> valuesLines = values.Select(e => "(" + string.Join(",", e) + ")");
            int currentByteSize = 0;
            List<string> queries = new List<string>();
            List<string> currentValues = new List<string>();
            foreach (string valueLine in valuesLines)
            {
                int lineByteSize = System.Text.Encoding.UTF8.GetByteCount(valueLine);
                // A batch is flushed only when it is non-empty, so a single tuple larger than the
                // byte limit still goes out alone in its own statement.
                if ((currentByteSize + lineByteSize > maxPayloadBytes || currentValues.Count >= maxRows) && currentValues.Count > 0)
                {
                    queries.Add("INSERT INTO " + DatabaseUtils.AddSquareBracketQuote(item.Schema) + "." + DatabaseUtils.AddSquareBracketQuote(item.Name) +
                        " (" + string.Join(",", fields) + ")" +
                        " VALUES " + string.Join(",", currentValues) + ";");
                    currentValues.Clear();
                    currentByteSize = 0;
                }

                currentValues.Add(valueLine);
                currentByteSize += lineByteSize;
            }
            if (currentValues.Count > 0)
            {
                queries.Add("INSERT INTO " + DatabaseUtils.AddSquareBracketQuote(item.Schema) + "." + DatabaseUtils.AddSquareBracketQuote(item.Name) +
                        " (" + string.Join(",", fields) + ")" +
                        " VALUES " + string.Join(",", currentValues) + ";");
            }
            return queries;
        }

        public List<string> TruncateItemQuery(SQLItem item)
        {
            string query1 = "TRUNCATE TABLE " + DatabaseUtils.AddSquareBracketQuote(item.Schema) + "." + DatabaseUtils.AddSquareBracketQuote(item.Name) + ";";
            return new List<string> { query1 };
        }

        public List<string> InsertItemQuery(SQLItem item)
        {
            // A view is created from the schema, its new name and the stored text as the body
            // after AS. A function's stored statement is returned as it is.
            if (item.Type == "view")
            {
                List<string> queries = new List<string>();
                queries.Add("CREATE VIEW " + DatabaseUtils.AddSquareBracketQuote(item.Schema) + "." + DatabaseUtils.AddSquareBracketQuote(item.LastName) + " AS " + item.LastCreationStatement);
                return queries;
            }

            if (item.Type == "function")
            {
                return new List<string> { item.LastCreationStatement };
            }

            // For a new table, rows that lack a column name or data type are skipped entirely.
            string sql = "CREATE TABLE " + DatabaseUtils.AddSquareBracketQuote(item.Schema) + "." + DatabaseUtils.AddSquareBracketQuote(item.LastName) + " (";
            foreach (var row in item.WillInsertColumns)
            {
                string? columnName = row.LastRaw("column_name");
                string? dataType = row.LastRaw("data_type");
                string? isNullable = row.LastRaw("is_nullable");
                if (columnName != null && dataType != null)
                {
                    sql += DatabaseUtils.AddSquareBracketQuote(columnName) + " " + dataType;

                    if (isNullable == "NO")
                    {
                        sql += " NOT NULL";
                    }

                    // The default comes from a constant when one is set. DEFAULT means none, text
                    // containing IDENTITY is written as it is, and any other constant is written
                    // after DEFAULT. Without a constant, a plain default value is quoted as a
                    // string literal.
                    string? rawColumnDefault = row.Constant("column_default");
                    if (rawColumnDefault != null)
                    {
                        
                        if (rawColumnDefault != "DEFAULT")
                        {
                            if (rawColumnDefault.ToUpper().Contains("IDENTITY"))
                            {
                                sql += " " + rawColumnDefault;
                            }
                            else
                            {
                                sql += " DEFAULT " + rawColumnDefault;
                            }
                        }
                    }
                    else
                    {
                        string? columnDefault = row.LastRaw("column_default");
                        if (columnDefault != null)
                        {
                            sql += " DEFAULT " + DatabaseUtils.AddSingleQuote(columnDefault);
                        }
                    }
                    sql += SQLCheck.ColumnClause(row);
                    sql += ",";
                }
            }
            // Each column clause ends with a comma, and the last one is trimmed before the primary
            // key clause and the closing parenthesis are added.
            sql = sql.TrimEnd(',');
            if (item.LastPrimary != null && item.LastPrimary.Count > 0)
            {
                string primary = DatabaseUtils.AddSquareBracketQuoteColumns(item.LastPrimary);
                sql += ", PRIMARY KEY (" + primary + ")";
            }

            sql += ");";
            return new List<string> { sql };
        }

        public List<string> DeleteItemQuery(SQLItem item, bool ifExist)
        {
            string ifExistClause = ifExist ? " IF EXISTS" : "";
            // The object keyword comes from item.GetTypeString. IF EXISTS makes the drop do
            // nothing when the object is missing.
            string query = "DROP " + item.GetTypeString() + ifExistClause + " " + DatabaseUtils.AddSquareBracketQuote(item.Schema) + "." + DatabaseUtils.AddSquareBracketQuote(item.Name);

            query += ";";
            return new List<string> { query };
        }

        public List<string> RenameItemQuery(SQLItem item)
        {
            // sp_rename takes the old name as a quoted two-part name and the new name unqualified,
            // so the object stays in its schema.
            string query = "SP_RENAME " + DatabaseUtils.AddSingleQuote(DatabaseUtils.AddSquareBracketQuote(item.Schema) + "." + DatabaseUtils.AddSquareBracketQuote(item.Name)) + ", "
            + DatabaseUtils.AddSingleQuote(item.EditedName) + ";";
            return new List<string> { query };
        }

        private List<string> UpdatePrimaryItemQuery(SQLItem item)
        {
            List<string> list = new List<string>();
            // The existing primary key is dropped by the constraint name LoadPrimary stored.
            // Without that name, no drop is emitted.
            if (item.Primary.Count > 0 && !string.IsNullOrEmpty(item.PrimaryConstraint))
            {
                string query1 = "ALTER TABLE " + DatabaseUtils.AddSquareBracketQuote(item.Schema) + "." + DatabaseUtils.AddSquareBracketQuote(item.Name)
                    + " DROP CONSTRAINT " + StringUtils.Bracket(item.PrimaryConstraint) + ";";
                list.Add(query1);
            }

            if (item.EditedPrimary != null && item.EditedPrimary.Count > 0)
            {
                // The edited key columns are already joined into one bracketed list. The join over
                // that single item leaves it unchanged, and the server names the new primary key
                // constraint.
                string query1 = DatabaseUtils.AddSquareBracketQuoteColumns(item.EditedPrimary);
#pragma warning disable CA1861
                string query2 = "ALTER TABLE " + DatabaseUtils.AddSquareBracketQuote(item.Schema) + "." + DatabaseUtils.AddSquareBracketQuote(item.Name) +
                         " ADD PRIMARY KEY (" + string.Join(",", new string[] { query1 }) + ");";
#pragma warning restore CA1861
                list.Add(query2);
            }

            return list;
        }

        public List<string> AlterItemQuery(SQLItem item)
        {
            List<string> queries = new List<string>();

            // For each edited column a drop excludes all other changes. Otherwise the statements
            // come in the order rename, type, nullability, default. New columns, primary key
            // changes and index changes follow after all column edits.
            foreach (RowInterface row in item.WillUpdateColumns)
            {
                if (row.WillDelete)
                {
                    List<string> q = AlterColumnDropColumnQuery(item, row);
                    queries.AddRange(q);
                    continue;
                }

                if (row.IsModified("column_name"))
                {
                    List<string> q = AlterColumnRenameColumnQuery(item, row);
                    queries.AddRange(q);
                }
                if (row.IsModified("data_type"))
                {
                    List<string> q = AlterColumnDataTypeColumnQuery(item, row);
                    queries.AddRange(q);
                }
                if (row.IsModified("is_nullable"))
                {
                    List<string> q = AlterColumnSetIsNullQuery(item, row);
                    queries.AddRange(q);
                }
                if (row.IsModified("column_default"))
                {
                    List<string> q = AlterColumnSetDefaultQuery(item, row);
                    queries.AddRange(q);
                }
            }

            foreach (RowInterface row in item.WillInsertColumns)
            {
                string q = AlterColumnInsertColumnQuery(item, row);
                if (!string.IsNullOrEmpty(q))
                {
                    queries.Add(q);
                }
            }

            List<string>? editedPrimary = item.EditedPrimary;
            if (editedPrimary != null)
            {
                // Compares the key columns in order, so reordering the same columns also rebuilds
                // the primary key.
                if (!editedPrimary.SequenceEqual(item.Primary))
                {
                    List<string> q = UpdatePrimaryItemQuery(item);
                    queries.AddRange(q);
                }
            }

            // An index whose only change is its comment is left alone. Any other change drops and
            // recreates it.
            List<string> ignoredKeysForIndexUpdates = new List<string>() { "comment" };
            foreach (RowInterface row in item.WillUpdateIndices)
            {
                if (row.WillDelete)
                {
                    List<string> q = DropIndexQuery(item, row);
                    queries.AddRange(q);
                }
                else if (row.IsModifiedExcept(ignoredKeysForIndexUpdates))
                {
                    List<string> q = UpdateIndexQuery(item, row);
                    queries.AddRange(q);
                }
            }

            foreach (RowInterface row in item.WillInsertIndices)
            {
                List<string> q = InsertIndexQuery(item, row);
                queries.AddRange(q);
            }

            return queries;
        }

        private string AlterColumnInsertColumnQuery(SQLItem item, RowInterface row)
        {
            // Uses the edited values. A missing type is written as unknown, so the server rejects
            // the statement rather than the column being added without a type.
            string columnName = row.EditedRaw("column_name") ?? "";
            string columnType = row.EditedRaw("data_type") ?? "unknown";
            string? columnDefault = row.EditedRaw("column_default");
            string query = "ALTER TABLE " + DatabaseUtils.AddSquareBracketQuote(item.Schema) + "." + DatabaseUtils.AddSquareBracketQuote(item.Name) + " ADD "
             + DatabaseUtils.AddSquareBracketQuote(columnName) + " " + columnType;

            string? isNullable = row.EditedRaw("is_nullable");
            if (isNullable != null && isNullable.ToUpper() == "NO")
            {
                query += " NOT NULL";
            }

            string? rawConstant = row.Constant("column_default");
            if (rawConstant != null && rawConstant != "DEFAULT")
            {
                // The text before the first parenthesis decides whether the constant is an
                // identity, so IDENTITY(1,1) is written bare. Other constants go after DEFAULT,
                // and a plain non-empty default is quoted.
                if (rawConstant.Split('(')[0].ToUpperInvariant() == "IDENTITY")
                {
                    query += " " + rawConstant;
                }
                else
                {
                    query += " DEFAULT " + rawConstant;
                }
            }
            else
            {
                if (columnDefault != null && columnDefault != "")
                {
                    query += " DEFAULT " + DatabaseUtils.AddSingleQuote(columnDefault);
                }
            }
            query += ";";
            return query;
        }

        private List<string> AlterColumnDropColumnQuery(SQLItem item, RowInterface row)
        {
            // Uses the name the column had before editing, which is the name the server knows.
            string columnName = row.Raw("column_name") ?? "";
            string query = "ALTER TABLE " + DatabaseUtils.AddSquareBracketQuote(item.Schema) + "." + DatabaseUtils.AddSquareBracketQuote(item.Name) + " DROP COLUMN " +
                 DatabaseUtils.AddSquareBracketQuote(columnName) + ";";
            return new List<string>() { query };
        }

        private List<string> AlterColumnRenameColumnQuery(SQLItem item, RowInterface row)
        {
            string columnName = row.Raw("column_name") ?? "";
            string editedColumnName = row.EditedRaw("column_name") ?? "";

#pragma warning disable CA1861
            // The old name is passed as a quoted three-part schema.table.column name and the new
            // column name unqualified.
            string query = "sp_rename " + DatabaseUtils.AddSingleQuote(DatabaseUtils.AddSquareBracketQuote(item.Schema) + "." + DatabaseUtils.AddSquareBracketQuote(item.Name) + "." +
                DatabaseUtils.AddSquareBracketQuote(columnName)) + ", " + DatabaseUtils.AddSingleQuote(editedColumnName) + ";";
#pragma warning restore CA1861
            return new List<string>() { query };
        }

        /// <summary>
        /// ALTER COLUMN without NOT NULL leaves the column nullable, so a NOT NULL column restates it.
        /// </summary>
        private List<string> AlterColumnDataTypeColumnQuery(SQLItem item, RowInterface row)
        {
            // Reads the name and type with LastRaw, and adds NOT NULL only when the column's
            // nullability reads NO.
            string columnName = row.LastRaw("column_name") ?? "";
            string dataType = row.LastRaw("data_type") ?? "";
            string query = "ALTER TABLE " + DatabaseUtils.AddSquareBracketQuote(item.Schema) + "." + DatabaseUtils.AddSquareBracketQuote(item.Name) + " "
                + "ALTER COLUMN " + DatabaseUtils.AddSquareBracketQuote(columnName) + " " + dataType + (row.LastRaw("is_nullable") == "NO" ? " NOT NULL" : "") + ";";
            return new List<string>() { query };
        }

        private List<string> AlterColumnSetIsNullQuery(SQLItem item, RowInterface row)
        {
            // A null column name gives no statements.
            string? columnName = row.LastRaw("column_name");
            if (columnName != null)
            {
                string dataType = row.LastRaw("data_type") ?? "unknown";

                string query = "ALTER TABLE " + DatabaseUtils.AddSquareBracketQuote(item.Schema) + "." + DatabaseUtils.AddSquareBracketQuote(item.Name) + " ";

                // ALTER COLUMN must restate the data type, so the type is repeated, and NULL or
                // NOT NULL is always stated explicitly.
                query += "ALTER COLUMN " + DatabaseUtils.AddSquareBracketQuote(columnName) + " " + dataType + " ";
                if (row.EditedRaw("is_nullable") == "NO")
                {
                    query += "NOT NULL";
                }
                else
                {
                    query += "NULL";
                }

                query += ";";
                return new List<string>() { query };
            }
            return new List<string>();
        }

        private List<string> AlterColumnSetDefaultQuery(SQLItem item, RowInterface row)
        {
            List<string> list = new List<string>();
            string? columnName = row.LastRaw("column_name");
            if (columnName != null)
            {
                // The old default constraint has to be dropped before a new default can be added.
                // Its name comes from the default_constraints_name column of TableStructureQuery.
                string? defaultConstraintsName = row.Raw("default_constraints_name");
                if (defaultConstraintsName != null)
                {
                    string query1 = "ALTER TABLE " + StringUtils.Bracket(item.Schema) + "." + StringUtils.Bracket(item.Name)
                    + " DROP CONSTRAINT " + defaultConstraintsName + ";";
                    list.Add(query1);
                }

                string? defaultValue = row.Constant("column_default");
                // A constant expression is used as it is unless it is DEFAULT or NULL. For
                // example, GETDATE() gives ADD DEFAULT GETDATE() FOR [col]. Otherwise an edited
                // text value becomes a quoted literal.
                if (defaultValue != null && defaultValue != "DEFAULT" && defaultValue != "NULL")
                {
                    string query1 = "ALTER TABLE " + StringUtils.Bracket(item.Schema) + "." + StringUtils.Bracket(item.Name) + " ADD DEFAULT "
                        + defaultValue + " ";
                    query1 += "FOR " + StringUtils.Bracket(columnName) + ";";
                    list.Add(query1);
                }
                else
                {
                    string? defaultStringValue = row.EditedRaw("column_default");
                    if (defaultStringValue != null)
                    {
                        string query2 = "ALTER TABLE " + StringUtils.Bracket(item.Schema) + "." + StringUtils.Bracket(item.Name) + " ADD DEFAULT "
                        + DatabaseUtils.AddSingleQuote(defaultStringValue) + " ";
                        query2 += "FOR " + StringUtils.Bracket(columnName);
                        list.Add(query2);
                    }
                }
            }
            return list;
        }

        public List<string> AlterTableUpdateViewQuery(SQLItem item)
        {
            // Turns every occurrence of CREATE VIEW, ignoring case, into ALTER VIEW, so the view
            // is changed in place instead of being dropped.
            return new List<string> { item.LastCreationStatement.Replace("CREATE VIEW", "ALTER VIEW", StringComparison.OrdinalIgnoreCase) };
        }

        public List<string> AlterTableUpdateFunctionQuery(SQLItem item)
        {
            // Rewrites the header to ALTER when it matches the item. Otherwise it falls back to
            // the two statements below.
            string? statement = AlterRoutineStatement(item);
            if (statement != null)
            {
                return new List<string> { statement };
            }

            // Procedures and user functions do not have one SQL Server-native ALTER syntax:
            // scalar, inline table-valued, and multi-statement table-valued functions have
            // distinct ALTER FUNCTION forms. Preserve that database semantics instead of
            // swapping between CREATE and ALTER keywords in an arbitrary deployed definition.
            List<string> queries = new List<string>();
            queries.Add("DROP " + item.Type.ToUpper() + " IF EXISTS "
                + DatabaseUtils.AddSquareBracketQuote(item.Schema) + "." + DatabaseUtils.AddSquareBracketQuote(item.Name) + ";");
            queries.Add(item.LastCreationStatement);
            return queries;
        }

        private List<string> DropIndexQuery(SQLItem item, RowInterface row)
        {
            string indexName = row.Raw("index_name") ?? "";
            // Uses the index name as it was before editing.
            string query = "DROP INDEX " + DatabaseUtils.AddSquareBracketQuote(indexName) + " ON " + DatabaseUtils.AddSquareBracketQuote(item.Schema) + "."
                + DatabaseUtils.AddSquareBracketQuote(item.Name) + ";";
            return new List<string>() { query };
        }

        private List<string> UpdateIndexQuery(SQLItem item, RowInterface row)
        {
            // An edited index is dropped by its old name and then created again from the latest
            // values.
            List<string> list = DropIndexQuery(item, row);
            list.AddRange(InsertIndexQuery(item, row));
            return list;
        }

        private List<string> InsertIndexQuery(SQLItem item, RowInterface row)
        {
            List<string> queries = new List<string>();
            // The comma-separated column text is split and trimmed. For example, "a, b" becomes a
            // and b.
            List<string> columns = (row.LastRaw("column_name") ?? "").Split(',').ToList();
            columns = DatabaseUtils.Trim(columns);

            string indexName = row.LastRaw("index_name") ?? "";
            if (string.IsNullOrEmpty(indexName))
            {
                // A missing name is generated from the table and columns, so table orders with
                // columns a and b gives orders_a_b_idx.
                indexName = item.Name + "_" + string.Join("_", columns) + "_idx";
            }

            // Unique when the text starts with t or T, as the TRUE from TableIndexQuery does. With
            // the default algorithm this gives CREATE UNIQUE NONCLUSTERED INDEX.
            string isUnique = row.LastRaw("is_unique")?.ToLower().FirstOrDefault() == 't' ? " UNIQUE " : " ";
            string? indexAlgorithm = row.LastRaw("index_algorithm");
            if (string.IsNullOrEmpty(indexAlgorithm))
            {
                indexAlgorithm = "NONCLUSTERED";
            }
            string columnNames = string.Join(",", new string[] { DatabaseUtils.AddSquareBracketQuoteColumns(columns) });

            string query = "CREATE" + isUnique + indexAlgorithm + " INDEX " + DatabaseUtils.AddSquareBracketQuote(indexName) + " ON "
            + DatabaseUtils.AddSquareBracketQuote(item.Schema) + "." + DatabaseUtils.AddSquareBracketQuote(item.Name) + "(" + columnNames + ");";
            queries.Add(query);

            return queries;
        }

        /// <summary>
        /// These flags tell the caller which features to offer for this driver.
        /// </summary>
        public bool HasSchema => true;

        public bool HasFunction => true;

        public bool HasSequences => false;

        public bool HasIndex => true;

        public bool HasTableColumn => true;

        public bool CanFilterProcessesInDatabase => false;

        public List<Dictionary<string, string>> SupportedEncodings()
        {
            // A single default entry is offered. ChangeEncoding only records the choice.
            return new List<Dictionary<string, string>>
            {
                new Dictionary<string, string> { { "", "Default" } }
            };
        }

        public string ChangeEncoding(string encoding)
        {
            Encoding = encoding;
            return encoding;
        }

        public string CurrentEncoding()
        {
            return Encoding;
        }

        public bool CanKillQuery => true;

        public List<string> ProcessListQuery(List<string> databases)
        {
            // Lists the requests running now together with their SQL text. The spid column is what
            // KillProcessQuery reads.
            return new List<string> { "SELECT"
                + " req.session_id as spid,"
                + "req.status,"
                + "req.cpu_time,"
                + "req.total_elapsed_time, "
                + "sqltext.text "
                + "FROM sys.dm_exec_requests req CROSS APPLY sys.dm_exec_sql_text(sql_handle)AS sqltext;" };
        }

        public List<string> KillProcessQuery(List<RowInterface> rows)
        {
            List<string> queries = new List<string>();
            foreach (var row in rows)
            {
                // Rows without a spid are skipped. The value is placed after KILL as it is.
                string? spid = row.Raw("spid");
                if (spid != null)
                {
                    string query = "KILL " + spid + ";";
                    queries.Add(query);
                }
            }
            return queries;
        }

        public List<string> CloneItemQuery(SQLItem item)
        {
            // SELECT INTO creates the copy in the same schema. It copies columns but not indexes
            // or constraints. The WHERE 1 = 2 form copies the structure without any rows.
            if (item.WillCloneWithData)
            {
                List<string> queries1 = new List<string>();
                queries1.Add("SELECT * INTO " + StringUtils.Bracket(item.Schema) + "." + StringUtils.Bracket(item.WillCloneWithName) + " FROM " + StringUtils.Bracket(item.Schema) + "." + StringUtils.Bracket(item.Name) + ";");
                return queries1;
            }

            List<string> queries2 = new List<string>();
            queries2.Add("SELECT * INTO " + StringUtils.Bracket(item.Schema) + "." + StringUtils.Bracket(item.WillCloneWithName) + " FROM " + StringUtils.Bracket(item.Schema) + "." + StringUtils.Bracket(item.Name) + " WHERE 1 = 2;");
            return queries2;
        }
        /// <summary>
        /// Groups the per-column rows by their concatenated key values and keeps the first row of
        /// each group. Each listed column is overwritten in that row with the group's distinct
        /// values joined by commas. For example, two rows for FK1 with child_column a and b
        /// collapse to one row with child_column a,b.
        /// </summary>
        private static List<RowInterface> PreprocesForeignKeyRows(List<RowInterface> rows, List<string> array, List<string> groupBy)
        {
            List<RowInterface> lists = new List<RowInterface>();
            var groupedData = rows.GroupBy(row =>
            {
                var groupKeys = groupBy.Select(g => row.Raw(g) ?? "").ToArray();
                return string.Concat(groupKeys);
            });
            foreach (var group in groupedData)
            {
                RowInterface r = group.First();
                foreach (string a in array)
                {
                    List<string> items = new List<string>();
                    foreach (RowInterface row in group)
                    {
                        string? col = row.Raw(a);
                        if (col != null && !items.Contains(col))
                        {
                            // A value that already contains "," between quotes is kept as it is.
                            // Any other value is unquoted and unescaped.
                            items.Add(col.Contains("\",\"") ? col : DatabaseUtils.RemoveQuoteAndEscape(col));
                        }
                    }
                    r.Set(string.Join(",", items), a);
                }
                lists.Add(r);
            }
            return lists;
        }

        public string TableForeignKeyQuery(SQLItem item)
        {
            // Returns one row per column pair of every foreign key in which the item is the child
            // table. The referential actions come back as numeric codes.
            string query = "SELECT f.name AS constraint_name,"
            + "f.update_referential_action AS on_update,"
            + "f.delete_referential_action AS on_delete,"
            + "OBJECT_SCHEMA_NAME(f.parent_object_id)AS child_schema,"
            + "OBJECT_NAME(f.parent_object_id)AS child_name,"
            + "COL_NAME(fc.parent_object_id,fc.parent_column_id)AS child_column,"
            + "OBJECT_SCHEMA_NAME(f.referenced_object_id)AS parent_schema,"
            + "OBJECT_NAME(f.referenced_object_id)AS parent_name,"
            + "COL_NAME(fc.referenced_object_id,fc.referenced_column_id)AS parent_column "
            + "FROM sys.foreign_keys AS f "
            + "INNER JOIN sys.foreign_key_columns AS fc "
            + "ON f.OBJECT_ID=fc.constraint_object_id "
            + "WHERE OBJECT_SCHEMA_NAME(f.parent_object_id)=" + DatabaseUtils.AddSingleQuote(item.Schema)
            + " AND OBJECT_NAME(f.parent_object_id)=" + DatabaseUtils.AddSingleQuote(item.Name) + ";";
            return query;
        }

        /// <summary>
        /// Translates the referential_action code from sys.foreign_keys into its action name:
        /// 0 = NO ACTION, 1 = CASCADE, 2 = SET NULL, 3 = SET DEFAULT.
        /// Any other value is returned unchanged.
        /// </summary>
        private static string ReferentialActionName(string code)
        {
            switch (code.Trim())
            {
                case "0": return "NO ACTION";
                case "1": return "CASCADE";
                case "2": return "SET NULL";
                case "3": return "SET DEFAULT";
                default: return code;
            }
        }

        public void LoadTableForeignKey(SQLItem item)
        {
            ConnectionInterface? conn = AvailableConnection();
            if (conn != null)
            {
                string query = TableForeignKeyQuery(item);

                QueryResultInterface res = conn.Execute(new QueryParams(query, QueryType.Data, ""));
                Dictionary<string, List<SQLForeignKey>> fks = new Dictionary<string, List<SQLForeignKey>>();
                var rawRows = res.Rows;
                var groupBy = new List<string>() { "constraint_name", "parent_schema", "parent_name" };
                var array = new List<string>() { "parent_column", "child_column" };
                // Collapses the rows to one per constraint and parent table, with comma-joined
                // column lists that are split apart again below.
                var rows = PreprocesForeignKeyRows(rawRows, array, groupBy);
                foreach (var row in rows)
                {
                    // Rows missing any part of either table reference are ignored.
                    if (row.Raw("parent_schema") != null && row.Raw("parent_name") != null && row.Raw("parent_column") != null && row.Raw("child_schema") != null &&
                     row.Raw("child_name") != null && row.Raw("child_column") != null)
                    {
                        string parentSchema = DatabaseUtils.RemoveQuoteAndEscape(row.Raw("parent_schema") ?? "");
                        string parentName = DatabaseUtils.RemoveQuoteAndEscape(row.Raw("parent_name") ?? "");
                        List<string> parentColumns = (row.Raw("parent_column") ?? "").Split(',').ToList() ?? new List<string>();
                        string childSchema = DatabaseUtils.RemoveQuoteAndEscape(row.Raw("child_schema") ?? "");
                        string childName = DatabaseUtils.RemoveQuoteAndEscape(row.Raw("child_name") ?? "");
                        List<string> childColumns = (row.Raw("child_column") ?? "").Split(',').ToList() ?? new List<string>();
                        string constraintName = row.Raw("constraint_name") ?? "";
                        string onUpdate = ReferentialActionName(row.Raw("on_update") ?? "");
                        string onDelete = ReferentialActionName(row.Raw("on_delete") ?? "");
                        // Keys are grouped by child schema.name, and the list is created the first
                        // time a child is seen.
                        if (!fks.ContainsKey(childSchema + "." + childName))
                        {
                            fks.Add(childSchema + "." + childName, new List<SQLForeignKey>());
                        }
                        List<SQLForeignKey> list = fks[childSchema + "." + childName];
                        SQLForeignKey o = new SQLForeignKey(constraintName, parentSchema, parentName,
                        parentColumns.Select(col => DatabaseUtils.RemoveQuoteAndEscape(col)).ToList(), childSchema, childName,
                        childColumns.Select(col => DatabaseUtils.RemoveQuoteAndEscape(col)).ToList(),
                        onUpdate.ToUpper(), onDelete.ToUpper()
                        );
                        list.Add(o);
                    }
                }

                // Only the list for this item is assigned. When nothing is found, item.ForeignKeys
                // keeps whatever it held before.
                if (fks.Count > 0 && fks.ContainsKey(item.Schema + "." + item.Name))
                {
                    item.ForeignKeys = fks[item.Schema + "." + item.Name];
                }
            }
        }

        public bool CanIgnoreForeignKeyOnDelete => false;

        public bool CanCascadeOnDelete => false;
        public bool CanRestartIdentityOnTruncate => false;
        public bool CanCascadeOnTruncate => false;

        public bool ShouldDisableForeignKeyCheck => false;

        public bool CanCreateTable => true;
        public bool CanCreateView => true;
        public bool CanCreateMaterializedView => false;
        public bool CanCreateFunction => true;

        public bool HasUserManagement => false;

        public Dictionary<string, string> VersionsSupported()
        {
            return new Dictionary<string, string>();
        }

        public List<string> DumpDatabaseOptions()
        {
            return new List<string> { };
        }

        public List<string> DumpDatabaseDefaultOptions()
        {
            return new List<string>();
        }

        public List<string> RestoreDatabaseOptions()
        {
            return new List<string> { };
        }

        public List<string> RestoreDatabaseDefaultOptions()
        {
            return new List<string>();
        }

        public bool SupportBackupAndRestore => false;

        /// <summary>
        /// Off by default, which makes LoadItems skip the routine listing query.
        /// </summary>
        public bool EnableFunctionSection { get; set; } = false;

        public bool EnableSequenceSection { get; set; } = false;

        public bool AllowAlterColumnPosition => true;

        public List<string> AlterTableDeleteContraint(SQLForeignKey key)
        {
            List<string> queries = new List<string>();
            // Drops the foreign key by its name on the child table.
            queries.Add("ALTER TABLE " + DatabaseUtils.AddSquareBracketQuote(key.ChildSchema) + "." + DatabaseUtils.AddSquareBracketQuote(key.ChildName) +
            " DROP CONSTRAINT " + key.ConstraintName + ";");
            return queries;
        }

        public List<string> AlterTableInsertConstraint(SQLForeignKey key)
        {
            string child = string.Join(",", key.ChildColumns.Select(column => DatabaseUtils.AddSquareBracketQuote(column)));
            string parent = string.Join(",", key.ParentColumns.Select(column => DatabaseUtils.AddSquareBracketQuote(column)));
            // Adds an unnamed foreign key. ON UPDATE and ON DELETE are added only for actions
            // other than NO ACTION, so the key is expected to hold action names, not numeric
            // codes.
            string query = "ALTER TABLE " + DatabaseUtils.AddSquareBracketQuote(key.ChildSchema) + "." + DatabaseUtils.AddSquareBracketQuote(key.ChildName) + " ADD FOREIGN KEY (" + child + ") REFERENCES " +
            DatabaseUtils.AddSquareBracketQuote(key.ParentSchema) + "." + DatabaseUtils.AddSquareBracketQuote(key.ParentName) + " (" + parent + ")";
            if (!string.IsNullOrEmpty(key.OnUpdate) && key.OnUpdate != "NO ACTION")
            {
                query += " ON UPDATE " + key.OnUpdate;
            }

            if (!string.IsNullOrEmpty(key.OnDelete) && key.OnDelete != "NO ACTION")
            {
                query += " ON DELETE " + key.OnDelete;
            }
            query += ";";
            return new List<string> { query };
        }

        public bool SupportSQLExportOptions => true;

        public bool SupportLimitQueryRowsReturned => false;

        public List<string> AllTableStatistics(string database, string schema)
        {
            // Reports the row estimate and size of each user table. Size is total pages times 8
            // times 1000, so 10 pages give 80000. Tables whose names start with dt are left out.
            return new List<string>() { "SELECT"
                + " t.NAME AS[name],"
                + "s.Name AS[schema],"
                + "p.rows AS estimated_row,"
                + "SUM(a.total_pages)*8*1000 AS total_size "
                + "FROM sys.tables t "
                + "INNER JOIN sys.indexes i ON t.OBJECT_ID=i.object_id "
                + "INNER JOIN sys.partitions p ON i.object_id=p.OBJECT_ID AND i.index_id=p.index_id "
                + "INNER JOIN sys.allocation_units a ON p.partition_id=a.container_id "
                + "LEFT OUTER JOIN sys.schemas s ON t.schema_id=s.schema_id "
                + "WHERE t.NAME NOT LIKE'dt%'AND t.is_ms_shipped=0 AND i.OBJECT_ID>255 "
                + "GROUP BY t.Name,s.Name,p.Rows;" };
        }

        public List<string> TableStatistic(string database, SQLItem item)
        {
            // Same figures as AllTableStatistics, but filtered by table name only, with no schema
            // condition.
            return new List<string> { "SELECT t.NAME AS [name], s.Name AS [schema], p.rows AS estimated_row, SUM(a.total_pages)*8*1000 AS total_size "
            + "FROM sys.tables t "
            + "INNER JOIN sys.indexes i "
            + "ON t.OBJECT_ID = i.object_id "
            + "INNER JOIN sys.partitions p "
            + "ON i.object_id = p.OBJECT_ID AND i.index_id = p.index_id "
            + "INNER JOIN sys.allocation_units a "
            + "ON p.partition_id = a.container_id "
            + "LEFT OUTER JOIN sys.schemas s "
            + "ON t.schema_id = s.schema_id "
            + "WHERE t.NAME=" + StringUtils.SingleQuote(item.Name) + " AND t.is_ms_shipped = 0 AND i.OBJECT_ID > 255 "
            + "GROUP BY t.Name, s.Name, p.Rows;"
            };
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

        private void LoadUniqueIndexColumns(SQLItem item)
        {
            // The cache is reset first. Unique indexes are only collected for tables without a
            // primary key, and a query failure leaves the cache empty.
            item.CachedUniqueIndexColumns = new List<List<string>>();
            if (item.Type != "table" || (item.Primary != null && item.Primary.Count > 0))
            {
                return;
            }

            ConnectionInterface? conn = AvailableConnection();
            if (conn == null)
            {
                return;
            }

            // Selects the key columns of enabled, unfiltered, non-hypothetical unique indexes
            // other than the primary key, ordered by index name and then key position, so each
            // index's columns arrive together and in order.
            string query = "SELECT i.name AS index_name,COL_NAME(ic.object_id,ic.column_id) AS column_name "
                + "FROM sys.indexes AS i "
                + "INNER JOIN sys.index_columns AS ic "
                + "ON ic.object_id=i.object_id AND ic.index_id=i.index_id "
                + "WHERE OBJECT_SCHEMA_NAME(i.object_id)=" + DatabaseUtils.AddSingleQuote(item.Schema)
                + " AND OBJECT_NAME(i.object_id)=" + DatabaseUtils.AddSingleQuote(item.Name)
                + " AND i.is_unique=1 AND i.is_primary_key=0 AND i.has_filter=0 "
                + "AND i.is_disabled=0 AND i.is_hypothetical=0 AND ic.key_ordinal>0 "
                + "ORDER BY i.name ASC, ic.key_ordinal ASC;";
            QueryResultInterface res = conn.Execute(new QueryParams(query, QueryType.Data, ""));
            if (res.Status != 0)
            {
                return;
            }

            List<List<string>> indexes = new List<List<string>>();
            string? currentIndexName = null;
            List<string>? currentColumns = null;
            foreach (var row in res.Rows)
            {
                string? indexName = row.Raw("index_name");
                if (indexName == null || string.IsNullOrEmpty(indexName))
                {
                    continue;
                }

                // A new index name starts a new list. Later rows of the same index append to it.
                if (indexName != currentIndexName)
                {
                    currentIndexName = indexName;
                    currentColumns = new List<string>();
                    indexes.Add(currentColumns);
                }

                string? columnName = row.Raw("column_name");
                if (columnName == null || string.IsNullOrEmpty(columnName))
                {
                    // A row without a column name disqualifies the whole index. Its list is
                    // emptied and collection stops for its remaining rows, and the final filter
                    // removes the empty list.
                    currentColumns?.Clear();
                    currentColumns = null;
                    continue;
                }

                currentColumns?.Add(columnName);
            }

            item.CachedUniqueIndexColumns = indexes.FindAll(index => index.Count > 0);
        }

        public void LoadItemMetaData(SQLItem item)
        {
            // LoadPrimary must run before LoadUniqueIndexColumns, which checks Primary. MetaLoaded
            // is set even when a loader found no connection.
            LoadPrimary(item);
            LoadUniqueIndexColumns(item);
            LoadTableForeignKey(item);
            item.MetaLoaded = true;
        }

        /// <summary>
        /// Triggers are not supported by this driver, so the trigger builders below return empty
        /// lists.
        /// </summary>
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
        public bool HasLazyLoadItems => true;
    }
}
