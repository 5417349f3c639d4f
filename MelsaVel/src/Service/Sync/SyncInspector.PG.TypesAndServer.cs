/*
 * Holds the PostgreSQL-side shapes used while inspecting a server for sync. These are relation
 * records with kind helpers, a catalog of relations linked by parent/child oids, a per-source bag
 * of collected facts and per-relation part sets, and a reader that runs catalog SQL through a
 * session. The reader's Server call checks the banner, parses the version, builds an identity
 * string and estimates lock slots from settings. The top-level table queries all start from one
 * Catalog() snapshot. Size lookup runs under a short statement timeout and falls back to
 * page-count estimates, then sums each table with its descendants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Service.Sync {
    internal sealed partial class SyncInspector {
        private sealed partial record PGRelation(string Oid, SyncObjectName Name, string Namespace, string Kind, int Weight,
                                                 string Owner) {
            /// <summary>
            /// Kind holds a PostgreSQL relkind code: "r" is an ordinary table, "p" a partitioned
            /// table and "f" a foreign table. Views ("v") and materialized views ("m") are handled
            /// by IsView.
            /// </summary>
            public bool IsTable => Kind is "r" or "p" or "f";

            public bool IsView => Kind is "v" or "m";

            /// <summary>
            /// Maps the relkind to its object keyword, for example "m" gives "MATERIALIZED VIEW".
            /// Every unlisted code, including "r" and "p", falls through to "TABLE".
            /// </summary>
            public string AlterKind => Kind switch {
                "v" => "VIEW",
                "m" => "MATERIALIZED VIEW",
                "S" => "SEQUENCE",
                "f" => "FOREIGN TABLE",
                _ => "TABLE"
            };
        }

        private sealed class PGCatalog {
            /// <summary>
            /// Breadth-first walk over Children that returns the given oids plus every reachable
            /// child, in dequeue order. The seen set makes duplicate inputs and cycles harmless.
            /// When Find yields null the oid is treated as a leaf. Example: with Children {A:[B,C],
            /// B:[D]} and input [A], the result is A, B, C, D.
            /// </summary>
            public List<string> WithDescendants(IEnumerable<string> oids) {
                var found = new List<string>();
                var seen = new HashSet<string>();
                var queue = new Queue<string>(oids);

                while (queue.Count > 0) {
                    var oid = queue.Dequeue();
                    if (seen.Contains(oid)) {
                        continue;
                    }

                    seen.Add(oid);
                    found.Add(oid);

                    foreach (var child in Find(Children, oid) ?? []) {
                        queue.Enqueue(child);
                    }
                }

                return found;
            }

            public List<PGRelation> Relations { get; } = [];

            public Dictionary<string, PGRelation> ByOid { get; } = new();

            public Dictionary<SyncObjectName, PGRelation> ByName { get; } = new();

            public Dictionary<string, List<string>> Children { get; } = new();

            /// <summary>
            /// Consulted by TopLevel to drop any relation listed here, whatever Children holds.
            /// </summary>
            public HashSet<string> IsChild { get; } = [];

            /// <summary>
            /// Inverts Children into a fresh dictionary on every access, so callers that use it
            /// repeatedly should keep the result. If one child appears under two parents, the
            /// parent enumerated last wins.
            /// </summary>
            public Dictionary<string, string> Parents {
                get {
                    var parents = new Dictionary<string, string>();
                    foreach (var pair in Children) {
                        foreach (var child in pair.Value) {
                            parents[child] = pair.Key;
                        }
                    }

                    return parents;
                }
            }

            /// <summary>
            /// Recomputed on each access from Relations. Only tables (including foreign tables) and
            /// views that are not marked in IsChild are kept, so sequences and other kinds never
            /// appear.
            /// </summary>
            public List<PGRelation> TopLevel {
                get {
                    return Relations.Where(relation =>
                        (relation.IsTable || relation.IsView) && !IsChild.Contains(relation.Oid)).ToList();
                }
            }
        }

        private sealed record PGObject(string Oid, SyncObjectName Name, bool HasGrants, string Owner,
                                       bool SecurityDefiner);

        /// <summary>
        /// A mutable bag of facts about one source, starting from the given server facts and scope.
        /// Every other member begins empty or zero and is settable, so reader steps can fill or
        /// replace them.
        /// </summary>
        private sealed class PGSource(SyncServerFacts server, SyncScope scope) {
            public SyncServerFacts Server { get; set; } = server;

            public SyncScope Scope { get; set; } = scope;

            public string Encoding { get; set; } = "";

            public string DatabaseBytes { get; set; } = "";

            public Dictionary<string, string> NameCodes { get; set; } = new();

            public Dictionary<string, string> Extensions { get; set; } = new();

            public PGCatalog Catalog { get; set; } = new();

            public HashSet<SyncObjectName> Dumped { get; set; } = new();

            public HashSet<SyncObjectName> Schemas { get; set; } = new();

            public HashSet<SyncObjectName> Types { get; set; } = new();

            public HashSet<SyncObjectName> Functions { get; set; } = new();

            public HashSet<SyncObjectName> SecurityDefiners { get; set; } = new();

            public HashSet<string> OtherObjects { get; set; } = new();

            public int RelationCount { get; set; }

            public HashSet<string> PublicationTables { get; set; } = new();

            public PGParts Parts { get; set; } = new();

            public Dictionary<SyncObjectName, List<SyncObjectName>> Children { get; set; } = new();

            public List<SyncObjectName> StandaloneSequences { get; set; } = [];

            public HashSet<SyncObjectName> PartitionedTables { get; set; } = new();

            public HashSet<SyncObjectName> PartitionedIndexes { get; set; } = new();

            public long SizeBytes { get; set; }

            public List<string> OutsideNeeds { get; set; } = [];

            /// <summary>
            /// The NUL separator keeps pairs distinct where plain concatenation would not; for
            /// example "ab"+"c" and "a"+"bc" would otherwise collide. The table part comes from
            /// SyncObjectName's string conversion.
            /// </summary>
            public static string PublicationKey(string publication, SyncObjectName table) {
                return publication + "\0" + table;
            }
        }

        /// <summary>
        /// Each dictionary maps a string key to a set of part names. RowSecurity and
        /// ForcedRowSecurity are flat sets of keys.
        /// </summary>
        private sealed class PGParts {
            public Dictionary<string, HashSet<string>> Columns { get; } = new();

            public Dictionary<string, HashSet<string>> Indexes { get; } = new();

            public Dictionary<string, HashSet<string>> Triggers { get; } = new();

            public Dictionary<string, HashSet<string>> Policies { get; } = new();

            public Dictionary<string, HashSet<string>> Statistics { get; } = new();

            public HashSet<string> RowSecurity { get; } = new();

            public HashSet<string> ForcedRowSecurity { get; } = new();
        }

        private sealed partial class PGReader(SyncSession session) {
            private const int MaxDependencyRounds = 8;

            /// <summary>
            /// Builds a WHERE fragment that excludes pg_catalog, information_schema, and toast and
            /// temp schemas through the regex. The alias is spliced in as raw SQL text.
            /// </summary>
            private static string UserSchema(string alias) {
                return alias + ".nspname NOT IN ('pg_catalog', 'information_schema') AND " + alias +
                       ".nspname !~ '^pg_(toast|temp_)'";
            }

            /// <summary>
            /// Excludes objects recorded in pg_depend as extension members (deptype 'e'). Both
            /// arguments are inserted verbatim into the SQL.
            /// </summary>
            private static string NotInExtension(string catalog, string oid) {
                return "NOT EXISTS (SELECT 1 FROM pg_depend e WHERE e.classid = '" + catalog + "'::regclass AND e.objid = " + oid +
                       " AND e.deptype = 'e')";
            }

            /// <summary>
            /// Renders an oid array literal, for example ["16384","16390"] gives
            /// '{16384,16390}'::oid[]. No input gives '{}', an empty array. The values are inserted
            /// without escaping.
            /// </summary>
            private static string OidArray(IEnumerable<string> oids) {
                return "'{" + string.Join(",", oids) + "}'::oid[]";
            }

            /// <summary>
            /// Wraps the name in double quotes and doubles any embedded quote, so a"b becomes
            /// "a""b". Always quoting preserves case.
            /// </summary>
            public static string Quote(string name) {
                return "\"" + name.Replace("\"", "\"\"") + "\"";
            }

            /// <summary>
            /// Schema and name are quoted separately and joined by a dot, so a dot inside either
            /// part stays literal.
            /// </summary>
            public static string Quote(SyncObjectName name) {
                return Quote(name.Schema) + "." + Quote(name.Name);
            }

            /// <summary>
            /// Accepts only ASCII digits, and the empty string is false. char.IsDigit would also
            /// accept other Unicode digits.
            /// </summary>
            private static bool IsNumber(string text) {
                return text.Length > 0 && text.All(character => character is >= '0' and <= '9');
            }

            /// <summary>
            /// The final argument false makes the setting last for the session rather than the
            /// current transaction. Unqualified names then resolve in pg_catalog first, with
            /// pg_temp searched last.
            /// </summary>
            public void UseCatalogSearchPath() {
                session.Run("SELECT pg_catalog.set_config('search_path', 'pg_catalog, pg_temp', false)");
            }

            public (SyncServerFacts server, string login) Server(string newDatabase = null) {
                var sql =
                    "SELECT current_setting('server_version_num') AS num, current_setting('server_version') AS version,\r\n  version() AS banner, (extract(epoch FROM pg_postmaster_start_time()) * 1000000)::bigint::text AS started,\r\n  (SELECT d.oid::text FROM pg_database d WHERE d.datname = current_database()) AS oid,\r\n  current_database() AS name, session_user::text AS login,\r\n  (SELECT string_agg(s.name || '=' || s.setting, ',') FROM pg_settings s\r\n    WHERE s.name IN ('max_locks_per_transaction', 'max_connections', 'max_prepared_transactions',\r\n      'autovacuum_max_workers', 'autovacuum_worker_slots', 'max_worker_processes', 'max_wal_senders')) AS locks";
                // One row is expected; none means the server gave no version data, and that is
                // reported as an error.
                var row = session.Rows(sql).FirstOrDefault();
                if (row == null) {
                    throw new SyncError(Localizer.Localized("Sync_server_no_version"));
                }

                var banner = SyncSession.Value(row, "banner");
                string[] unsupported = ["Greenplum", "Redshift", "-YB-"];
                // The banner must start with "PostgreSQL" and contain none of the listed markers.
                // Otherwise the server is rejected with the banner in the message.
                if (!banner.StartsWith("PostgreSQL", StringComparison.Ordinal) ||
                    unsupported.Any(relative => banner.Contains(relative))) {
                    throw new SyncError(
                        string.Format(Localizer.Localized("Sync_server_not_supported"), banner));
                }

                SyncVersion version;
                // server_version_num of 100000 or more uses a two-part scheme, so 150004 gives
                // 15.4. Older values are three-part, so 90624 gives 90624/10000=9 and 906%100=6,
                // that is 9.6. An unparsable value becomes 0, giving 0.0.
                var number = SyncInspector.ParseInt(SyncSession.Value(row, "num")) ?? 0;
                if (number >= 100000) {
                    version = new SyncVersion(number / 10000, number % 10000);
                } else {
                    version = new SyncVersion(number / 10000, number / 100 % 100);
                }

                // Combines postmaster start time (epoch microseconds), database oid and name. When
                // newDatabase is given, the oid and current name are replaced by "new:" plus that
                // name.
                var identity = "postgresql:" + SyncSession.Value(row, "started") + ":" +
                               SyncSession.Value(row, "oid") + ":" + SyncSession.Value(row, "name");
                if (newDatabase != null) {
                    identity = "postgresql:" + SyncSession.Value(row, "started") + ":new:" + newDatabase;
                }

                var settings = new Dictionary<string, int>();
                // Parses the "name=value,..." list built by string_agg. Splitting at most in two
                // keeps any later '=' in the value. Entries without a value or with a non-integer
                // value are skipped.
                foreach (var item in SyncSession.Value(row, "locks")
                                                .Split([','], StringSplitOptions.RemoveEmptyEntries)) {
                    var pair = item.Split(['='], 2, StringSplitOptions.RemoveEmptyEntries);
                    if (pair.Length != 2) {
                        continue;
                    }

                    if (SyncInspector.ParseInt(pair[1]) is { } parsed) {
                        settings[pair[0]] = parsed;
                    }
                }

                return (new SyncServerFacts(SyncEngine.PostgreSQL, version, "PostgreSQL " + SyncSession.Value(row, "version"),
                    identity, LockSlots(settings, version)), SyncSession.Value(row, "login"));
            }

            /// <summary>
            /// Multiplies max_locks_per_transaction by the sum of connection-like slots and
            /// prepared transactions. It returns null if any of the first three settings is
            /// missing. Example: version 16 with 64 locks, 100 connections, 3 autovacuum workers,
            /// +1, 8 worker processes, 10 WAL senders and 0 prepared gives 64*(100+3+1+8+10) =
            /// 7808.
            /// </summary>
            public static int? LockSlots(Dictionary<string, int> settings, SyncVersion version) {
                if (!settings.TryGetValue("max_locks_per_transaction", out var perTransaction) ||
                    !settings.TryGetValue("max_connections", out var connections) ||
                    !settings.TryGetValue("max_prepared_transactions", out var prepared)) {
                    return null;
                }

                var concurrent = connections;
                // From version 18, autovacuum_worker_slots is used when present; otherwise
                // autovacuum_max_workers is used, or 0 if that is absent.
                if (version.Major >= 18 && settings.TryGetValue("autovacuum_worker_slots", out var slots)) {
                    concurrent += slots;
                } else {
                    concurrent += settings.TryGetValue("autovacuum_max_workers", out var workers) ? workers : 0;
                }

                concurrent += version.Major >= 17 ? 2 : 1;
                if (version >= new SyncVersion(9, 4)) {
                    concurrent += settings.TryGetValue("max_worker_processes", out var workers) ? workers : 0;
                }

                if (version.Major >= 12) {
                    concurrent += settings.TryGetValue("max_wal_senders", out var senders) ? senders : 0;
                }

                return perTransaction * (concurrent + prepared);
            }

            public Dictionary<string, string> Extensions() {
                var result = new Dictionary<string, string>();
                // A repeated extension name would overwrite the earlier version.
                foreach (var row in session.Rows("SELECT extname AS name, extversion AS version FROM pg_extension")) {
                    result[SyncSession.Value(row, "name")] = SyncSession.Value(row, "version");
                }

                return result;
            }

            /// <summary>
            /// Keeps only top-level plain and partitioned tables. Each is flagged by whether the
            /// catalog has a Children entry for its oid, and the list is sorted by name.
            /// </summary>
            public List<SyncTableInfo> TopLevelTables() {
                var catalog = Catalog();
                return catalog.TopLevel
                    .Where(relation => relation.Kind == "r" || relation.Kind == "p")
                    .Select(relation => new SyncTableInfo(relation.Name,
                        catalog.Children.ContainsKey(relation.Oid)))
                    .OrderBy(table => table.Name)
                    .ToList();
            }

            public HashSet<SyncObjectName> TopLevelRelations() {
                return new HashSet<SyncObjectName>(Catalog().TopLevel.Select(relation => relation.Name));
            }

            public Dictionary<SyncObjectName, long> TopLevelTableSizes() {
                var catalog = Catalog();
                var from = "FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace\r\nWHERE c.relkind IN ('r', 'p') AND " +
                           UserSchema("n") + " AND " + NotInExtension("pg_class", "c.oid");

                var sizes = new Dictionary<string, long>();
                // SET LOCAL confines the 2000 ms timeout to this transaction.
                // pg_total_relation_size counts indexes and TOAST, and rows with an empty size are
                // skipped.
                session.Run("BEGIN");
                try {
                    session.Run("SET LOCAL statement_timeout = 2000");
                    foreach (var row in session.Rows("SELECT c.oid::text AS oid, pg_total_relation_size(c.oid)::text AS size " +
                                                     from)
                                               .Where(row => SyncSession.Value(row, "size").Length > 0)) {
                        sizes[SyncSession.Value(row, "oid")] = SyncSession.Integer(row, "size");
                    }

                    session.Run("COMMIT");
                } catch (Exception) {
                    SyncInspector.RunIgnoringErrors(session, "ROLLBACK");
                    sizes = new Dictionary<string, long>();
                    var blocks = "c.relpages::bigint + COALESCE((SELECT t.relpages::bigint FROM pg_class t WHERE t.oid = c.reltoastrelid), 0)\r\n  + COALESCE((SELECT sum(x.relpages)::bigint FROM pg_index i JOIN pg_class x ON x.oid = i.indexrelid\r\n    WHERE i.indrelid = c.oid), 0)";
                    var fallback = "SELECT c.oid::text AS oid, ((" + blocks +
                                   ") * current_setting('block_size')::bigint)::text AS size " + from;
                    foreach (var row in session.Rows(fallback).Where(row => SyncSession.Integer(row, "size") > 0)) {
                        sizes[SyncSession.Value(row, "oid")] = SyncSession.Integer(row, "size");
                    }
                }

                // Each top-level table's size is the sum over itself and all descendants found in
                // sizes. A parent with partitions of 100 and 200 bytes gets 300. Tables with no
                // sized member are left out rather than given 0.
                var result = new Dictionary<SyncObjectName, long>();
                foreach (var relation in catalog.TopLevel.Where(relation =>
                             relation.Kind == "r" || relation.Kind == "p")) {
                    var sizesFound = catalog.WithDescendants((string[])[relation.Oid])
                                            .Where(oid => sizes.ContainsKey(oid)).Select(oid => sizes[oid]).ToList();
                    if (sizesFound.Count > 0) {
                        result[relation.Name] = Enumerable.Sum(sizesFound);
                    }
                }

                return result;
            }
        }
    }
}
