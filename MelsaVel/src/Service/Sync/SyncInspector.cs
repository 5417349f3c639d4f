/*
 * Gathers the database facts that a sync needs, and runs the statements it produces. Static calls
 * serve screens that run before any diff: lists of tables and relations, and sizes per database
 * and per table. The size calls turn any error into an empty answer, and their MySQL-family
 * catalog queries go through WithinTwoSeconds, which adds a limit on the server side. Inspect
 * reads the source through one connection, then hands that reading to a reader on the target
 * connection. When the two engine families differ, it falls back to server-level facts.
 * InspectRestore does the same for a dump file, Run applies statements in one transaction, and
 * Lines formats the review text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Service.Sync
{
    /// <summary>Reads source, target, and dump files, then builds the review.</summary>
    internal sealed partial class SyncInspector
    {
        /// <summary>
        /// Connection, engine and database name for each side, set once by the constructor. Inspect
        /// and InspectServers read them, and targetIsNew sends the target through its new-database
        /// paths.
        /// </summary>
        private readonly SyncDatabase source;
        private readonly SyncEngine sourceEngine;
        private readonly string sourceDatabase;
        private readonly SyncDatabase target;
        private readonly SyncEngine targetEngine;
        private readonly string targetDatabase;
        private readonly bool targetIsNew;

        public SyncInspector(SyncDatabase source, SyncEngine sourceEngine, string sourceDatabase, SyncDatabase target, SyncEngine targetEngine, string targetDatabase, bool targetIsNew = false)
        {
            this.source = source;
            this.sourceEngine = sourceEngine;
            this.sourceDatabase = sourceDatabase;
            this.target = target;
            this.targetEngine = targetEngine;
            this.targetDatabase = targetDatabase;
            this.targetIsNew = targetIsNew;
        }

        // ---------------------------------------------------------------------
        // The database side, as cheap calls the picker and the setup screen
        // can run before the user has asked to diff anything.
        // ---------------------------------------------------------------------

        /// <summary>The table names the connection can see: on MySQL every base table, views left out; on PostgreSQL the top-level tables.</summary>
        public static Task<List<SyncTableInfo>> ListTables(SyncDatabase connection, SyncEngine engine, string database)
        {
            // The MySQL branch keeps base tables only and sorts by name before wrapping each one
            // with a false flag. The PostgreSQL branch leaves listing and order to
            // PGReader.TopLevelTables.
            return connection.WithSession(session =>
            {
                if (engine.IsMySQLFamily())
                {
                    return new MyReader(session, database).Tables()
                        .Where(pair => pair.Value.IsTable)
                        .Select(pair => pair.Key)
                        .OrderBy(name => name)
                        .Select(name => new SyncTableInfo(name, false))
                        .ToList();
                }

                return new PGReader(session).TopLevelTables();
            });
        }

        /// <summary>Every table and view under the same access ListTables reads - what you may not create a new table named after, or copy a relation into.</summary>
        public static Task<HashSet<SyncObjectName>> ListRelations(SyncDatabase connection, SyncEngine engine, string database)
        {
            // The answer is a set, so the MySQL order is not kept, and a name that appears twice
            // collapses to one entry.
            return connection.WithSession(session =>
            {
                if (engine.IsMySQLFamily())
                {
                    // A view counts here, not in ListTables.
                    return new HashSet<SyncObjectName>(new MyReader(session, database).Tables()
                        .Where(pair => pair.Value.IsTable || pair.Value.IsView)
                        .Select(pair => pair.Key));
                }

                return new PGReader(session).TopLevelRelations();
            });
        }

        /// <summary>Bytes per database, under a two-second budget on the server. This never fails: an error gives an empty answer.</summary>
        public static async Task<Dictionary<string, long>> DatabaseSizes(SyncDatabase connection, SyncEngine engine)
        {
            // The try covers opening the session as well as the queries, so a refused connection
            // also ends in an empty dictionary.
            try
            {
                return await connection.WithSession(session =>
                {
                    var rows = new List<RowInterface>();
                    if (engine.IsMySQLFamily())
                    {
                        // The fragment leaves out SELECT on purpose: WithinTwoSeconds puts either
                        // SET STATEMENT ... FOR SELECT or SELECT with an optimizer hint in front
                        // of it.
                        string inner = "TABLE_SCHEMA AS name, SUM(DATA_LENGTH + INDEX_LENGTH) AS size FROM information_schema.TABLES GROUP BY TABLE_SCHEMA";
                        string scoped = WithinTwoSeconds(session, inner);
                        // Unlike TableSizes, a server without a statement limit gets no sizes at
                        // all here, rather than an unbounded query.
                        if (scoped == null)
                        {
                            return new Dictionary<string, long>();
                        }
                        rows = session.Rows(scoped);
                    }
                    else
                    {
                        // SET LOCAL lasts only until the transaction ends, so the BEGIN is what
                        // confines the 2000 ms timeout to this query. The ROLLBACK in finally ends
                        // the transaction on both paths, and its own errors are swallowed so that
                        // the first exception surfaces.
                        session.Run("BEGIN");
                        try
                        {
                            session.Run("SET LOCAL statement_timeout = 2000");
                            // Lists only databases that accept connections, are not templates, and
                            // that the current user may CONNECT to.
                            rows = session.Rows("SELECT datname AS name, pg_database_size(datname) AS size FROM pg_database\r\nWHERE datallowconn AND NOT datistemplate AND has_database_privilege(datname, 'CONNECT')");
                        }
                        finally
                        { RunIgnoringErrors(session, "ROLLBACK"); }
                    }
                    var sizes = new Dictionary<string, long>();
                    // Rows whose size reads as empty are skipped, so Integer never sees them.
                    foreach (var row in rows.Where(row => !SyncSession.Value(row, "size").Equals("")))
                    {
                        // If a name repeats, the last row wins.
                        sizes[SyncSession.Value(row, "name")] = SyncSession.Integer(row, "size");
                    }
                    return sizes;
                });
            }
            catch (Exception)
            {
                return new Dictionary<string, long>();
            }
        }

        /// <summary>Bytes per table, where the catalog knows. This never fails: an error gives an empty answer.</summary>
        public static async Task<Dictionary<SyncObjectName, long>> TableSizes(SyncDatabase connection, SyncEngine engine, string database)
        {
            try
            {
                return await connection.WithSession(session =>
                {
                    // PostgreSQL table sizes come from PGReader without the two-second wrapper.
                    if (!engine.IsMySQLFamily())
                    {
                        return new PGReader(session).TopLevelTableSizes();
                    }

                    // The database name goes through session.Literal rather than being pasted in
                    // raw.
                    string inner = "TABLE_NAME AS name, DATA_LENGTH + INDEX_LENGTH AS size FROM information_schema.TABLES\r\nWHERE TABLE_SCHEMA = " + session.Literal(database);
                    // Where the server has no statement limit, this falls back to a plain SELECT
                    // with no time limit, where DatabaseSizes gives up instead.
                    var rows = session.Rows(WithinTwoSeconds(session, inner) ?? "SELECT " + inner);
                    var sizes = new Dictionary<SyncObjectName, long>();
                    foreach (var row in rows.Where(row => !SyncSession.Value(row, "size").Equals("")))
                    {
                        // Always the default schema.
                        sizes[new SyncObjectName("", SyncSession.Value(row, "name"))] = SyncSession.Integer(row, "size");
                    }
                    return sizes;
                });
            }
            catch (Exception)
            {
                return new Dictionary<SyncObjectName, long>();
            }
        }

        // ---------------------------------------------------------------------
        // A budget on the server, not the wait: the catalog query carries a
        // two-second statement limit where the server version supports one,
        // and null comes back where it does not.
        // ---------------------------------------------------------------------

        private static string? WithinTwoSeconds(SyncSession session, string select)
        {
            // The first row's VERSION() text, or an empty string when the query returns no rows.
            string version = session.Rows("SELECT VERSION() AS version").Select(row => SyncSession.Value(row, "version")).FirstOrDefault() ?? "";
            // Leading digits and dots only. For example, "10.6.12-MariaDB" gives [10, 6, 12] and
            // "8.0.36" gives [8, 0, 36].
            var numbers = VersionNumbers(version);
            // Padding makes indexes 0 to 2 always valid. An empty version becomes [0, 0, 0], takes
            // the MySQL path and returns null.
            numbers.AddRange(new[] { 0, 0, 0 });

            // MariaDB is detected by a case-insensitive substring, because its numbering differs
            // from MySQL's.
            if (version.ToLowerInvariant().Contains("mariadb"))
            {
                // MariaDB 10.1 and later take max_statement_time in seconds, so 2 means two
                // seconds. For example, 10.0.38 returns null and 10.6.12 gets the SET STATEMENT
                // form.
                return numbers[0] > 10 || (numbers[0] == 10 && numbers[1] >= 1)
                    ? "SET STATEMENT max_statement_time = 2 FOR SELECT " + select
                    : null;
            }

            // MySQL below 5.7.8 returns null. For example, 5.7.7 gives null, while 5.7.8 and
            // 8.0.36 get the hint.
            if (numbers[0] < 5 || (numbers[0] == 5 && (numbers[1] < 7 || (numbers[1] == 7 && numbers[2] < 8))))
            {
                return null;
            }

            // 8.0 serves information_schema statistics from a cache; an expiry of 0 reads them fresh.
            if (numbers[0] >= 8)
            {
                // This changes the session for later queries too. A failure is ignored, so the
                // hint is returned either way.
                RunIgnoringErrors(session, "SET SESSION information_schema_stats_expiry = 0");
            }
            // MAX_EXECUTION_TIME takes milliseconds, so 2000 matches the two seconds used on
            // MariaDB.
            return "SELECT /*+ MAX_EXECUTION_TIME(2000) */ " + select;
        }

        // ---------------------------------------------------------------------
        // The connected databases.
        // ---------------------------------------------------------------------

        public async Task<SyncFacts> Inspect(SyncScope scope)
        {
            // With one MySQL-family side and one PostgreSQL side, only server-level facts are
            // gathered.
            if (sourceEngine.IsMySQLFamily() != targetEngine.IsMySQLFamily())
            {
                return await InspectServers();
            }

            if (sourceEngine.IsMySQLFamily())
            {
                // A fresh GUID in "N" form (32 hex digits) gives each call its own lock name, so
                // concurrent inspections never share one. EndReconnaissance releases it through
                // the source connection and ignores errors.
                string probeLock = "melsavel-sync-" + Guid.NewGuid().ToString("N");
                Task EndReconnaissance() => source.WithSession(session => RunIgnoringErrors(session, "SELECT RELEASE_LOCK(" + session.Literal(probeLock) + ")"));
                MySource mySource;
                try
                {
                    mySource = await source.WithSession(session => new MyReader(session, sourceDatabase).ReadSource(scope, probeLock));
                }
                catch (Exception)
                {
                    // mySource is unassigned when ReadSource throws, so the lock cannot be checked
                    // and a release is always attempted before rethrowing.
                    await EndReconnaissance();
                    throw;
                }
                SyncFacts facts;
                try
                {
                    facts = await target.WithSession(session => new MyReader(session, targetDatabase).ReadTarget(mySource, targetIsNew));
                }
                catch (Exception)
                {
                    // The lock is released only after the target read, in both the failure and the
                    // success paths. It therefore covers the whole reconnaissance, but only if
                    // ReadSource reported that it holds it.
                    if (mySource.HoldsProbeLock)
                    {
                        await EndReconnaissance();
                    }
                    throw;
                }
                if (mySource.HoldsProbeLock)
                {
                    await EndReconnaissance();
                }
                return facts;
            }

            // The PostgreSQL path reads the source and then the target, with no lock to clean up.
            var pgSource = await source.WithSession(session => new PGReader(session).ReadSource(scope, true));
            return await target.WithSession(session => new PGReader(session).ReadTarget(pgSource));
        }

        /// <summary>Reads the source of a diff through its own connection, with nothing on the target.</summary>
        public static Task<SyncFacts> InspectSource(SyncDatabase connection, SyncEngine engine, string database, SyncScope scope)
        {
            // The target slot of a source-only answer reuses the source's engine and version, with
            // an empty last field.
            SyncServerFacts unused(SyncServerFacts server) => new SyncServerFacts(server.Engine, server.Version, server.VersionText, "");

            if (engine.IsMySQLFamily())
            {
                // Same lock naming as Inspect. Here the release runs in the same session and is
                // attempted on both paths, without checking HoldsProbeLock.
                string probeLock = "melsavel-sync-" + Guid.NewGuid().ToString("N");
                return connection.WithSession(session =>
                {
                    string release = "SELECT RELEASE_LOCK(" + session.Literal(probeLock) + ")";
                    MySource source;
                    try
                    {
                        source = new MyReader(session, database).ReadSource(scope, probeLock);
                    }
                    catch (Exception)
                    {
                        RunIgnoringErrors(session, release);
                        throw;
                    }
                    RunIgnoringErrors(session, release);
                    // The MySQL answer carries only the server facts and the source size. The
                    // PostgreSQL branch below fills in many more source fields.
                    return new SyncFacts(source.Server, unused(source.Server)) { SourceSizeBytes = source.SizeBytes };
                });
            }
            return connection.WithSession(session =>
            {
                var source = new PGReader(session).ReadSource(scope, false);
                return new SyncFacts(source.Server, unused(source.Server))
                {
                    Children = source.Children,
                    StandaloneSequences = source.StandaloneSequences,
                    PartitionedTables = source.PartitionedTables,
                    PartitionedIndexes = source.PartitionedIndexes,
                    SourceExtensions = source.Extensions,
                    SourceRelationCount = source.RelationCount,
                    SourceSizeBytes = source.SizeBytes,
                    SourceEncoding = source.Encoding,
                    SourceNameCodes = source.NameCodes,
                    SourceDatabaseBytes = source.DatabaseBytes,
                };
            });
        }

        /// <summary>Reads a restore from a dump file and the target as one step, so the answer holds for a target that appeared a moment ago, too.</summary>
        public static Task<SyncFacts> InspectRestore(SyncDumpFileFacts file, SyncDatabase target, SyncEngine targetEngine, string targetDatabase, bool targetIsNew)
        {
            // Where the dump does not state them, the engine falls back to the target's and the
            // version to 0.0.
            var fileServer = new SyncServerFacts(file.Engine ?? targetEngine, file.ServerVersion ?? new SyncVersion(0, 0), file.ServerVersionText, "");
            // fits decides whether objects are compared. An archive needs a PostgreSQL target and
            // a parsed table list, SQL text needs a MySQL-family target, and PostgreSQL text or an
            // unknown format never fits.
            bool fits = false;
            switch (file.Format.Kind)
            {
                case SyncDumpFormat.FormatKind.PostgreSQLArchive:
                    fits = targetEngine == SyncEngine.PostgreSQL && file.Tables != null; // An archive only restores into a PostgreSQL server.
                    break;
                case SyncDumpFormat.FormatKind.SqlText:
                    fits = targetEngine.IsMySQLFamily();
                    break;
                case SyncDumpFormat.FormatKind.PostgreSQLText:
                case SyncDumpFormat.FormatKind.Unknown:
                    break;
            }
            return target.WithSession(session =>
            {
                SyncFacts facts;
                // Without a fit, the answer holds only the two servers' facts, as in
                // InspectServers.
                if (!fits)
                {
                    var targetServer = Server(session, targetEngine, targetDatabase, targetIsNew);
                    facts = new SyncFacts(fileServer, targetServer);
                    facts.TargetIsNew = targetIsNew;
                    return facts;
                }
                if (targetEngine.IsMySQLFamily())
                {
                    var reader = new MyReader(session, targetDatabase);
                    var source = MyReader.FileSource(file, fileServer);
                    // A new target is read through ReadNewTarget. An existing one is read through
                    // ReadTarget with true.
                    facts = targetIsNew ? reader.ReadNewTarget(source) : reader.ReadTarget(source, true);
                }
                else
                {
                    // The version used for reading is raised to at least 9.2. For example, an
                    // archive reporting 8.4, or a missing version read as 0.0, is read as 9.2.
                    var server = new SyncServerFacts(SyncEngine.PostgreSQL, SyncVersion.Max(fileServer.Version, new SyncVersion(9, 2)), fileServer.VersionText, "");
                    var source = PGReader.FileSource(file, server);
                    var reader = new PGReader(session);
                    facts = targetIsNew ? reader.ReadNewTarget(source, targetDatabase) : reader.ReadTarget(source, true);
                }
                // The reported source is reset to the file's own facts, so the 9.2 floor used for
                // reading does not show up in the answer.
                facts.Source = fileServer;
                return facts;
            });
        }

        /// <summary>Bytes one database occupies, for the dump estimate. Empty when the connection cannot read it: the estimate then keeps its own numbers.</summary>
        public static async Task<string> DatabaseBytes(SyncDatabase connection)
        {
            try
            {
                // Any failure, including a failed connection, gives the empty string that tells
                // the caller to keep its own estimate.
                return await connection.WithSession(session => new PGReader(session).DatabaseBytes(null));
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>What one pg_restore backend waits on right now, for the restore watchdog. Empty when it cannot be read: a watchdog that cannot see a wait says nothing.</summary>
        public static async Task<List<string>> RestoreWaits(SyncDatabase connection, string applicationName)
        {
            try
            {
                // An empty list means either that no waits were found or that the query failed;
                // the two are not told apart.
                return await connection.WithSession(session => new PGReader(session).RestoreWaits(applicationName));
            }
            catch (Exception)
            {
                return new List<string>();
            }
        }

        /// <summary>Every session running a pg_restore under the given application name. Null, never empty, when the question cannot be asked.</summary>
        public static async Task<List<RestoreBackend>?> RestoreBackends(SyncDatabase connection, string applicationName)
        {
            try
            {
                // Null is kept apart from an empty list, so a caller can tell "none running" from
                // "could not ask".
                return await connection.WithSession(session => new PGReader(session).RestoreBackends(applicationName));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Asks the pg_restore sessions under the given application name to stop, or terminates them. Null when the question cannot be asked.</summary>
        public static async Task<List<RestoreBackend>?> StopRestore(SyncDatabase connection, string applicationName, bool terminate)
        {
            try
            {
                // As with RestoreBackends, null marks a failure to ask, not an empty result.
                return await connection.WithSession(session => new PGReader(session).StopRestore(applicationName, terminate));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Whether the transaction with the given xid has committed; null where the catalog could not be asked.</summary>
        public static async Task<bool?> HasCommitted(string xid, SyncDatabase connection)
        {
            try
            {
                // A failed query gives null rather than false, so "not committed" is never
                // reported on error.
                return await connection.WithSession(session => new PGReader(session).HasCommitted(xid));
            }
            catch (Exception)
            {
                return null;
            }
        }

        // ---------------------------------------------------------------------
        // The apply step. Mechanical statements only.
        // ---------------------------------------------------------------------

        public static Task Run(IReadOnlyList<string> statements, SyncDatabase connection, Action<string> log)
        {
            // All statements run in one transaction: the first failure rolls everything back, and
            // an empty list just begins and commits.
            return connection.WithSession(session =>
            {
                session.Run("BEGIN");
                foreach (string statement in statements)
                {
                    // BeginInvoke does not wait, so the log can trail the execution, and nothing
                    // is logged when there is no Application. Each loop pass captures its own
                    // statement, so every log call gets the right text.
                    Application.Current?.Dispatcher.BeginInvoke(new Action(() => { log(statement); }));
                    try
                    {
                        session.Run(statement);
                    }
                    catch (Exception error)
                    {
                        RunIgnoringErrors(session, "ROLLBACK");
                        // The rethrow keeps the server's message and adds the failing statement,
                        // but as a SyncError, so the original exception type is lost.
                        throw new SyncError(error.Message + " - " + statement);
                    }
                }
                try
                {
                    session.Run("COMMIT");
                }
                catch (Exception)
                {
                    // After a failed COMMIT, a rollback is tried before the original error is
                    // rethrown.
                    RunIgnoringErrors(session, "ROLLBACK");
                    throw;
                }
            });
        }

        // ---------------------------------------------------------------------
        // Across the two engine families: there is no object-level comparison
        // between MySQL and PostgreSQL, so a server-level fact is each side's own
        // server.
        // ---------------------------------------------------------------------

        private async Task<SyncFacts> InspectServers()
        {
            // The fields are copied into locals, so the lambdas below capture these values instead
            // of the instance.
            var sourceEngine = this.sourceEngine;
            var targetEngine = this.targetEngine;
            string sourceDatabase = this.sourceDatabase;
            string targetDatabase = this.targetDatabase;
            var targetIsNew = this.targetIsNew;
            var target = this.target;
            // The source is read first, and the target is read only after that completes.
            var sourceServer = await source.WithSession(session => Server(session, sourceEngine, sourceDatabase, false));
            return await target.WithSession(session =>
            {
                var targetServer = Server(session, targetEngine, targetDatabase, targetIsNew);
                return new SyncFacts(sourceServer, targetServer) { TargetIsNew = targetIsNew };
            });
        }

        /// <summary>
        /// Server facts for one side. MySQL drops the other two tuple parts and passes a new
        /// database through MyReader.NewDatabase. PostgreSQL hands over the database name only when
        /// it is new.
        /// </summary>
        private static SyncServerFacts Server(SyncSession session, SyncEngine engine, string database, bool isNew)
        {
            if (engine.IsMySQLFamily())
            {
                var reader = new MyReader(session, database);
                var (server, _, _) = reader.Server();
                return isNew ? MyReader.NewDatabase(server) : server;
            }
            var (pgServer, _) = new PGReader(session).Server(isNew ? database : null);
            return pgServer;
        }

        /// <summary>
        /// Swallows every exception. Its callers use it for ROLLBACK, RELEASE_LOCK and session
        /// settings, so cleanup never hides the error that caused it.
        /// </summary>
        private static void RunIgnoringErrors(SyncSession session, string sql)
        {
            try { session.Run(sql); }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns null on failure, so a failed query is distinct from one that returned no rows.
        /// </summary>
        private static List<RowInterface>? RowsIgnoringErrors(SyncSession session, string sql)
        {
            try { return session.Rows(sql); }
            catch (Exception) { return null; }
        }

        private static List<int> VersionNumbers(string text)
        {
            // Stops at the first character that is neither a digit nor a dot. "5.7.44-log" gives
            // "5.7.44", text that starts with a letter gives an empty list, and "10..2" gives [10,
            // 2].
            string digits = string.Concat(text.TakeWhile(character => char.IsDigit(character) || character == '.'));
            return digits.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(part => ParseInt(part) ?? 0).ToList();
        }

        private static int? ParseInt(string text)
        {
            // A part too large for int, such as "99999999999", yields null, and the caller above
            // turns it into 0.
            return int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int value) ? value : (int?)null;
        }

        private static TValue Find<TKey, TValue>(IReadOnlyDictionary<TKey, TValue> dictionary, TKey key)
        {
            // A missing key gives default(TValue): null for references and 0 for numbers. A caller
            // cannot tell a missing key from a stored default.
            return dictionary.TryGetValue(key, out TValue? value) ? value : default(TValue)!;
        }

        private static void Append<TKey, TValue>(Dictionary<TKey, List<TValue>> dictionary, TKey key, TValue value)
        {
            // The list is created on the first value for a key, so every key present in the
            // dictionary has a non-empty list.
            if (!dictionary.TryGetValue(key, out var list))
            {
                list = new List<TValue>();
                dictionary[key] = list;
            }
            list.Add(value);
        }

        private static void Insert<TKey, TValue>(Dictionary<TKey, HashSet<TValue>> dictionary, TKey key, TValue value)
        {
            // Same as Append but with a set, so adding the same value twice for a key keeps one
            // copy.
            if (!dictionary.TryGetValue(key, out var set))
            {
                set = new HashSet<TValue>();
                dictionary[key] = set;
            }
            set.Add(value);
        }

        private static List<string> Sorted(IEnumerable<string> strings)
        {
            // Ordinal order does not depend on the culture. For example, "B" sorts before "a".
            return strings.OrderBy(text => text, StringComparer.Ordinal).ToList();
        }

        private static List<SyncObjectName> Sorted(IEnumerable<SyncObjectName> names)
        {
            // Uses SyncObjectName's default comparer.
            return names.OrderBy(name => name).ToList();
        }

        private static class Lines
        {
            public static string OneLine(string text)
            {
                // Runs of spaces, line breaks and tabs collapse to single spaces. Other whitespace
                // characters are kept.
                string[] parts = text.Split(new[] { " ", "\n", "\t", "\r" }, StringSplitOptions.RemoveEmptyEntries);
                // Truncated by text elements, not UTF-16 units, so the ellipsis never falls mid-character.
                var display = new StringInfo(string.Join(" ", parts));
                // Capped at 300 text elements plus "...", so the longest result has 300 elements
                // followed by the ellipsis.
                return display.LengthInTextElements > 300 ? display.SubstringByTextElements(0, 300) + "..." : display.String;
            }

            public static string Names(IReadOnlyList<string> names, int limit = 5)
            {
                // Names keep the order they are given in. With seven names and the default limit,
                // the first five are shown, followed by the localized "more" text formatted with
                // 2.
                if (names.Count <= limit)
                {
                    return string.Join(", ", names);
                }
                string more = string.Format(Localizer.Localized("Sync_and_n_more"), names.Count - limit);
                return string.Join(", ", names.Take(limit)) + " " + more;
            }

            public static string? TargetOnlyLine(SyncObjectName table, IEnumerable<string> columns, IEnumerable<string> indexes, IEnumerable<string> triggers, IEnumerable<string>? others = null)
            {
                // Columns, indexes and triggers are each sorted ordinally and then labelled, in
                // that group order. The others are added last, unsorted and unlabelled.
                var parts = new List<string>();
                parts.AddRange(Sorted(columns).Select(name => string.Format(Localizer.Localized("Sync_column_x"), name)));
                parts.AddRange(Sorted(indexes).Select(name => string.Format(Localizer.Localized("Sync_index_x"), name)));
                parts.AddRange(Sorted(triggers).Select(name => string.Format(Localizer.Localized("Sync_trigger_x"), name)));
                if (others != null)
                {
                    parts.AddRange(others);
                }
                // Null tells the caller that the table has nothing found only in the target, so no
                // line is shown.
                if (parts.Count == 0)
                {
                    return null;
                }
                return string.Format(Localizer.Localized("Sync_x_only_in_target"), table.ToString(), string.Join(", ", parts));
            }

            /// <summary>
            /// Gives "user@host", using "local" when the host is empty, and drops the host when the
            /// user is empty. For example, ("app", "", "Sleep") gives "app@local, Sleep". A
            /// non-null extra is always added.
            /// </summary>
            public static string Session(string user, string host, string state, string? extra = null)
            {
                var parts = new List<string>();
                if (user.Length > 0)
                {
                    parts.Add(user + "@" + (host.Length == 0 ? "local" : host));
                }
                if (state.Length > 0)
                {
                    parts.Add(state);
                }
                if (extra != null)
                {
                    parts.Add(extra);
                }
                return string.Join(", ", parts);
            }

            /// <summary>
            /// Whole units, truncated. For example, 119 gives 119 s, 150 gives 2 min, 7199 gives
            /// 119 min and 9000 gives 2 h.
            /// </summary>
            public static string Duration(long seconds)
            {
                if (seconds < 120)
                {
                    return string.Format(Localizer.Localized("Sync_n_s"), (int)seconds);
                }
                if (seconds < 7200)
                {
                    return string.Format(Localizer.Localized("Sync_n_min"), (int)(seconds / 60));
                }
                return string.Format(Localizer.Localized("Sync_n_h"), (int)(seconds / 3600));
            }
        }

        /// <summary>One pg_restore backend: its process ID, its xid, and the distinct events it waits on right now. Two are equal when all three match, the waits compared in order.</summary>
        public sealed record RestoreBackend(string Pid, string Xid, IReadOnlyList<string> Waits)
        {
            /// <summary>
            /// Compares Waits element by element, where a record's default equality would compare
            /// the list references.
            /// </summary>
            public bool Equals(RestoreBackend? other)
            {
                return other is not null && Pid == other.Pid && Xid == other.Xid && Waits.SequenceEqual(other.Waits);
            }

            public override int GetHashCode()
            {
                // The hash uses only the number of waits, which stays consistent with Equals
                // because equal sequences have equal counts. Backends whose waits differ but
                // number the same only share a bucket.
                return (Pid.GetHashCode() * 31 + Xid.GetHashCode()) * 31 + Waits.Count;
            }
        }
    }
}
