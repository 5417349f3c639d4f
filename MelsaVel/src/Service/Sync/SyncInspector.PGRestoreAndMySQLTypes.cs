/*
 * Reads restore activity from PostgreSQL and schema facts from MySQL or MariaDB for the sync
 * inspector. PGReader queries pg_stat_activity for the backends tagged with a given application
 * name in the current database: it reports what each one waits on, can cancel or terminate them,
 * and checks whether a transaction id left committed catalog rows. MyReader identifies the source
 * server, decides whether it reports as replicated, and lists a database's tables. The records
 * MyTable, MyColumn and MyForeignKey hold per-object facts, and MySource collects them for one
 * source database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Service.Sync
{
    #pragma warning disable CA1249, SA1600, SA1601

    internal sealed partial class SyncInspector
    {
        private sealed partial class PGReader
        {
            private sealed class PGGrant
            {
                public string Grantee { get; }
                public bool Grantable { get; }
                /// <summary>
                /// Starts empty and is filled after construction, one entry per privilege held by
                /// this grantee.
                /// </summary>
                public List<string> Privileges { get; } = [];
                public PGGrant(string grantee, bool grantable) { Grantee = grantee; Grantable = grantable; }
            }

            /// <summary>
            /// The lateral unnest of pg_blocking_pids gives one row per blocker, and the left joins
            /// keep a backend that has no blocker as a single row whose blocker reads as an empty
            /// string.
            /// </summary>
            public List<RestoreBackend> RestoreBackends(string applicationName) {
                var sql = "SELECT w.pid::text AS pid, COALESCE(w.backend_xid::text, '') AS xid, COALESCE(k.pid::text, '') AS blocker,\r\n"
                    + "  COALESCE(b.usename::text, '') AS usename, COALESCE(host(b.client_addr), '') AS host,\r\n"
                    + "  COALESCE(b.state, '') AS state, COALESCE(b.query, '') AS query\r\n"
                    + "FROM pg_stat_activity w\r\n"
                    + "LEFT JOIN LATERAL unnest(pg_blocking_pids(w.pid)) AS k(pid) ON true\r\n"
                    + "LEFT JOIN pg_stat_activity b ON b.pid = k.pid\r\n"
                    + "WHERE w.application_name = " + session.Literal(applicationName) + " AND w.datname = current_database()\r\n"
                    + "  AND w.pid <> pg_backend_pid()";
                // Keeps pids in the order the query first returned them, because the dictionaries
                // below give no order; a backend blocked by three sessions arrives as three rows
                // but is listed once.
                var order = new List<string>();
                var xids = new Dictionary<string, string>();
                var waits = new Dictionary<string, HashSet<string>>();
                foreach (var row in session.Rows(sql)) {
                    var pid = SyncSession.Value(row, "pid");
                    if (!xids.ContainsKey(pid)) order.Add(pid);
                    xids[pid] = SyncSession.Value(row, "xid");
                    var blocker = SyncSession.Value(row, "blocker");
                    if (blocker.Length == 0) continue;
                    // A blocker pid of zero marks a lock held by a prepared transaction, which has
                    // no session to describe.
                    if (blocker == "0") {
                        Insert(waits, pid, Localizer.Localized("Sync_waiting_prepared_transaction"));
                    } else {
                        var blocking = SyncInspector.Lines.Session(SyncSession.Value(row, "usename"), SyncSession.Value(row, "host"), SyncSession.Value(row, "state"), null);
                        var query = SyncInspector.Lines.OneLine(SyncSession.Value(row, "query"));
                        var c = string.Format(Localizer.Localized("Sync_waiting_for_session"), blocker, blocking);
                        // The wait set drops repeated texts, so two rows giving the same blocker
                        // and query make a single entry.
                        Insert(waits, pid, query.Length == 0 ? c : c + ": " + query);
                    }
                }
                // A backend with no blocker has no wait set, so it gets an empty list; its waits
                // are otherwise sorted.
                return order.Select(pid => new RestoreBackend(pid, Find(xids, pid) ?? "", Sorted(Find(waits, pid) ?? new HashSet<string>()))).ToList();
            }

            public List<string> RestoreWaits(string applicationName) {
                // Merges every backend's waits into one set, so a wait shared by two backends
                // appears once, then sorts it.
                return Sorted(new HashSet<string>(RestoreBackends(applicationName).SelectMany(backend => backend.Waits)));
            }

            /// <summary>
            /// Cancel stops the backend's current query; terminate ends its whole session. The pids
            /// and xids returned describe the backends matched when the signal was sent, with no
            /// waits.
            /// </summary>
            public List<RestoreBackend> StopRestore(string applicationName, bool terminate) {
                var function = terminate ? "pg_terminate_backend" : "pg_cancel_backend";
                var sql = "SELECT a.pid::text AS pid, COALESCE(a.backend_xid::text, '') AS xid, " + function + "(a.pid)::text AS signalled\r\n"
                    + "FROM pg_stat_activity a\r\n"
                    + "WHERE a.application_name = " + session.Literal(applicationName) + " AND a.datname = current_database()\r\n"
                    + "  AND a.pid <> pg_backend_pid()";
                return session.Rows(sql).Select(row => new RestoreBackend(
                    SyncSession.Value(row, "pid"), SyncSession.Value(row, "xid"), new List<string>())).ToList();
            }

            public bool HasCommitted(string xid) {
                // The xid is pasted into the SQL text, so only a numeric string is accepted;
                // anything else throws before a query is built.
                if (!IsNumber(xid)) throw new SyncError("Not a transaction id: " + xid);
                // A catalog row whose xmin equals the xid is visible only once that transaction
                // committed, so a transaction that created or changed a relation, type, function
                // or schema reads true. One that touched none of these four catalogs reads false.
                var sql =
                    "SELECT (EXISTS (SELECT 1 FROM pg_class WHERE xmin = '" + xid + "'::xid)\r\n"
                    + "  OR EXISTS (SELECT 1 FROM pg_type WHERE xmin = '" + xid + "'::xid)\r\n"
                    + "  OR EXISTS (SELECT 1 FROM pg_proc WHERE xmin = '" + xid + "'::xid)\r\n"
                    + "  OR EXISTS (SELECT 1 FROM pg_namespace WHERE xmin = '" + xid + "'::xid))::text AS committed";
                // With no row returned this yields false.
                return session.Rows(sql).Select(row => SyncSession.IsTrue(row, "committed")).FirstOrDefault();
            }

#pragma warning restore CA1249, SA1600, SA1601
        }

        private sealed record MyTable(string Type, long Size)
        {
            /// <summary>
            /// SYSTEM VERSIONED is the table type MariaDB reports for system-versioned tables, so
            /// such tables count as tables too.
            /// </summary>
            public bool IsTable => Type is "BASE TABLE" or "SYSTEM VERSIONED";
            public bool IsView => Type == "VIEW";
        }

        private sealed record MyColumn(string DataType, string ColumnType, string Charset, string Collation)
        {
            /// <summary>Difference key signature: text compares the character set and collation
            /// with utf8 read as utf8mb3; binary ignores both; decimal and numeric compare the
            /// whole column type; other kinds compare the kind and signedness.</summary>
            public string KeySignature {
                // Examples: varchar with charset utf8 and collation utf8_general_ci gives "string
                // utf8mb3 utf8mb3_general_ci"; int with column type "int(10) unsigned" gives "int
                // unsigned"; decimal with "decimal(10,2)" gives "decimal(10,2)", so a precision
                // change counts as a difference.
                get {
                    var kind = DataType.ToLowerInvariant();
                    var unsigned = ColumnType.ToLowerInvariant().Contains("unsigned") ? " unsigned" : "";
                    return kind switch {
                        "char" or "text" or "varchar" or "tinytext" or "longtext" or "mediumtext" =>
                            "string " + Utf8mb3(Charset) + " " + Utf8mb3(Collation),
                        "blob" or "tinyblob" or "longblob" or "mediumblob" or "binary" or "varbinary" => "binary",
                        "decimal" or "numeric" => ColumnType.ToLowerInvariant(),
                        _ => kind + unsigned,
                    };
                }
            }

            /// <summary>Rendering: the column type and collation, without the character set.</summary>
            public string Text => Collation.Length == 0 ? ColumnType : ColumnType + " " + Collation;

            /// <summary>
            /// Lowercases first, so "UTF8_bin" becomes "utf8mb3_bin" and "utf8" becomes "utf8mb3";
            /// "utf8mb4" and "utf8mb4_general_ci" fail both tests and stay as they are.
            /// </summary>
            public static string Utf8mb3(string name) {
                var lower = name.ToLowerInvariant();
                if (lower == "utf8") return "utf8mb3";
                return lower.StartsWith("utf8_", StringComparison.Ordinal) ? "utf8mb3_" + lower.Substring("utf8_".Length) : lower;
            }
        }

        private sealed record MyForeignKey(string Schema, string Table, string Name, string Column, string ReferencedSchema, string ReferencedTable, string ReferencedColumn);

        /// <summary>
        /// Accumulates what is learned about one source database; every collection starts empty
        /// except EventDefiners.
        /// </summary>
        private sealed class MySource
        {
            public SyncServerFacts Server { get; set; }

            public string Database { get; set; }

            public SyncScope Scope { get; set; }

            public Dictionary<SyncObjectName, MyTable> Tables { get; set; } = new();

            public HashSet<SyncObjectName> DumpedTables { get; set; } = new();

            public HashSet<SyncObjectName> DumpedViews { get; set; } = new();

            public HashSet<SyncObjectName> DumpedSequences { get; set; } = new();

            public HashSet<SyncObjectName> WrittenTables { get; set; } = new();

            public Dictionary<SyncObjectName, Dictionary<string, MyColumn>> Columns { get; set; } = new();

            public Dictionary<SyncObjectName, HashSet<string>> Indexes { get; set; } = new();

            public Dictionary<SyncObjectName, HashSet<string>> Triggers { get; set; } = new();

            public List<MyForeignKey> ForeignKeys { get; set; } = new();

            public HashSet<string> Definers { get; set; } = new();

            public HashSet<string> RoutineDefiners { get; set; } = new();

            /// <summary>
            /// Has no initializer, so it stays null until assigned.
            /// </summary>
            public HashSet<string> EventDefiners { get; set; }

            public long SizeBytes { get; set; }

            public bool HoldsProbeLock { get; set; }

            public string ProbeLock { get; set; } = "";

            public string ProbeConnection { get; set; } = "";

            public MySource(SyncServerFacts server, string database, SyncScope scope) {
                Server = server;
                Database = database;
                Scope = scope;
            }
        }

        private sealed partial class MyReader
        {
            /// <summary>
            /// One session and one database name serve every query this reader runs.
            /// </summary>
            private readonly SyncSession session;
            private readonly string database;

            public MyReader(SyncSession session, string database) {
                this.session = session;
                this.database = database;
            }

            /// <summary>
            /// Returns the server facts, the login from CURRENT_USER(), and whether the identity
            /// came from the server UUID.
            /// </summary>
            public (SyncServerFacts facts, string login, bool replicated) Server() {
                var sql = "SELECT VERSION() AS version, CURRENT_USER() AS login, @@hostname AS hostname, @@port AS port, @@datadir AS datadir";
                var row = session.Rows(sql).FirstOrDefault();
                if (row == null) throw new SyncError(Localizer.Localized("Sync_server_no_version"));
                // A SingleStore server exposes memsql_version, so its presence rejects the server
                // even though the version query succeeded.
                if (session.Rows("SHOW VARIABLES LIKE 'memsql_version'").Count > 0) throw new SyncError(string.Format(Localizer.Localized("Sync_server_not_supported"), "SingleStore"));
                var version = SyncSession.Value(row, "version");
                var versionNumbers = SyncInspector.VersionNumbers(version);
                // Uses the first two numbers found in the version text as major and minor, and a
                // missing part becomes 0.
                var sourceVersion = new SyncVersion(versionNumbers.Count > 0 ? versionNumbers[0] : 0, versionNumbers.Count > 1 ? versionNumbers[1] : 0);
                var engine = version.ToLowerInvariant().Contains("mariadb") ? SyncEngine.MariaDB : SyncEngine.MySQL;
                string identity;
                var replicated = false;
                // Only MySQL is asked for server_uuid; the query's errors are ignored and a null
                // result leaves stream null, so the fallback identity is used.
                var stream = engine == SyncEngine.MySQL ? SyncInspector.RowsIgnoringErrors(session, "SELECT @@server_uuid AS uuid")?.Select(item => SyncSession.Value(item, "uuid")).FirstOrDefault() : null;
                // A UUID gives "mysql:<uuid>:<database>" and marks the source replicated;
                // otherwise the identity joins the lowercased engine, hostname, port, data
                // directory and database with colons.
                if (!string.IsNullOrEmpty(stream)) { identity = "mysql:" + stream + ":" + database; replicated = true; }
                else { identity = string.Join(":", engine.RawValue().ToLowerInvariant(), SyncSession.Value(row, "hostname"), SyncSession.Value(row, "port"), SyncSession.Value(row, "datadir"), database); }
                return (new SyncServerFacts(engine, sourceVersion, version, identity, null), SyncSession.Value(row, "login"), replicated);
            }

            /// <summary>
            /// Appending ":new" gives a freshly created database an identity distinct from its
            /// server's, while every other fact is kept.
            /// </summary>
            public static SyncServerFacts NewDatabase(SyncServerFacts server) => new SyncServerFacts(server.Engine, server.Version, server.VersionText, server.Identity + ":new", server.LockSlots);

            /// <summary>
            /// Builds the identity from the engine, the lock name and the database instead of the
            /// server's own identity.
            /// </summary>
            private SyncServerFacts WithProbeIdentity(SyncServerFacts server, string lockName) => new SyncServerFacts(server.Engine, server.Version, server.VersionText, server.Engine.RawValue().ToLowerInvariant() + ":lock:" + lockName + ":" + database, server.LockSlots);

            public Dictionary<SyncObjectName, MyTable> Tables() {
                // DATA_LENGTH can be NULL, as for views, and is read as 0.
                var sql = "SELECT TABLE_NAME AS name, TABLE_TYPE AS type, COALESCE(DATA_LENGTH, 0) AS size\r\n"
                    + "FROM information_schema.TABLES WHERE TABLE_SCHEMA = " + session.Literal(database);
                var result = new Dictionary<SyncObjectName, MyTable>();
                // Names are keyed with an empty schema, and a repeated name keeps the last row
                // read.
                foreach (var row in session.Rows(sql))
                    result[new SyncObjectName("", SyncSession.Value(row, "name"))] = new MyTable(SyncSession.Value(row, "type"), SyncSession.Integer(row, "size"));
                return result;
            }
        }
    }
}
