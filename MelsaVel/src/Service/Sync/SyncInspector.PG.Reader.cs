/*
 * Builds the sync's picture of the target PostgreSQL database, either one that a restore will
 * overwrite or one the sync will create. ReadTarget copies the source facts, reads the target
 * catalog, and works out which tables are replaced or created and which object oids will be
 * dropped. From those oids it reads dependents and open transactions, then lists per-table parts,
 * ownership and grants that exist only on the target and would be lost. ReadNewTarget fills only
 * encoding, size and role facts plus the source's outside needs. The query helpers share the
 * reader's session, and most turn a failed query into an empty result rather than an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Service.Sync
{
    internal sealed partial class SyncInspector
    {
        //  Server and catalog readers.
        private sealed partial class PGReader
        {
            //  Target facts; with fromFile, resume targets are re-read through the current catalog.
            public SyncFacts ReadTarget(PGSource source, bool fromFile = false)
            {
                // Called before any catalog read, so every later query in this method runs after
                // the search path is set.
                UseCatalogSearchPath();
                var (server, login) = Server();
                var target = new SyncFacts(source.Server, server);
                target.SourceEncoding = source.Encoding;
                target.SourceNameCodes = source.NameCodes;
                target.SourceDatabaseBytes = source.DatabaseBytes;
                target.TargetEncoding = Encoding();
                target.TargetDatabaseBytes = DatabaseBytes();

                // When the target is older than 9.6 or the source older than 9.2, only the
                // encoding and name-byte facts are filled and the catalog comparison is skipped.
                if (server.Version < new SyncVersion(9, 6) || source.Server.Version < new SyncVersion(9, 2))
                {
                    return target;
                }

                target.Children = source.Children;
                target.StandaloneSequences = source.StandaloneSequences;
                target.PartitionedTables = source.PartitionedTables;
                target.PartitionedIndexes = source.PartitionedIndexes;
                target.SourceExtensions = source.Extensions;
                target.SourceRelationCount = source.RelationCount;
                target.SourceSizeBytes = source.SizeBytes;
                target.TargetExtensions = Extensions();
                var catalog = Catalog();
                target.TargetTables = new HashSet<SyncObjectName>(catalog.TopLevel.Select(r => r.Name));
                // When resuming from a file, the dumped set is recomputed by
                // SyncRestoreList.Settled from the source's dumped names, its schema names and the
                // relations now in the target catalog; otherwise the source's list is used as it
                // stands.
                var dumped = fromFile
                    ? SyncRestoreList.Settled(source.Dumped,
                          new HashSet<string>(source.Schemas.Select(schema => schema.Name)),
                          catalog.Relations.Select(r => r.Name).ToList())
                    : source.Dumped;
                // Target relations whose names are in the dumped set; the restore drops and
                // recreates these.
                var restored = catalog.Relations.Where(relation => dumped.Contains(relation.Name)).ToList();
                var dumpedNames = new HashSet<SyncObjectName>(restored.Select(r => r.Name));
                // Replaced tables are dumped relations that are already top-level tables on the
                // target; with dumped {a, b} and target tables {a, c}, only a is replaced.
                var replaced = new HashSet<SyncObjectName>(dumpedNames);
                replaced.IntersectWith(target.TargetTables);
                target.ReplacedTables = Sorted(replaced);
                // Created tables are top-level source tables that are dumped but absent on the
                // target; with source tables {a, b} in the same example, only b is created.
                var created = new HashSet<SyncObjectName>(source.Catalog.TopLevel.Select(r => r.Name));
                created.IntersectWith(dumped);
                created.ExceptWith(target.TargetTables);
                target.CreatedTables = Sorted(created);

                // By default only the restored relations' oids count as dropped; a whole-database
                // sync widens this below.
                var dropped = new Dictionary<string, List<string>> { ["pg_class"] = restored.Select(r => r.Oid).ToList() };
                var droppedSchemas = new List<PGObject>();
                var droppedTypes = new List<PGObject>();
                var droppedFunctions = new List<PGObject>();
                // A whole-database sync also drops target schemas, types and functions whose names
                // match the source's, plus the other dumped objects, so the dropped map is rebuilt
                // from all of them.
                if (source.Scope.IsWholeDatabase)
                {
                    droppedSchemas = Schemas().Where(schema => source.Schemas.Contains(schema.Name)).ToList();
                    droppedTypes = Types().Where(type => source.Types.Contains(type.Name)).ToList();
                    droppedFunctions = Functions(fromFile).Where(function => source.Functions.Contains(function.Name)).ToList();
                    dropped = Dropped(restored, droppedSchemas, droppedTypes, droppedFunctions);
                    dropped = OtherDumpedObjects(dropped, source.OtherObjects).Dropped;
                }

                // The dropped relation oids drive the relation count, the dependent search and the
                // open-transaction check.
                var relationOids = DroppedRelations(dropped);
                target.TargetRelationCount = relationOids.Count;
                target.Dependents = Dependents(dropped, source, catalog, new HashSet<string>(relationOids));
                target.OpenTransactions = OpenTransactions(relationOids);
                var tables = restored.Where(relation => relation.IsTable).ToList();
                // From a file, partitioned tables (relkind "p") and their partitioned indexes come
                // from the target catalog instead of the source copies set above.
                if (fromFile)
                {
                    var partitioned = restored.Where(relation => relation.Kind == "p").ToList();
                    target.PartitionedTables = new HashSet<SyncObjectName>(partitioned.Select(r => r.Name));
                    var oids = new HashSet<string>(partitioned.Select(r => r.Oid));
                    target.PartitionedIndexes = new HashSet<SyncObjectName>(
                        PartitionedIndexes().Where(index => oids.Contains(index.Table)).Select(index => index.Name));
                }
                // From a file no parts are read, so every per-table comparison below finds nothing
                // lost; publications are read only from server 10 on and not from a file.
                var currentParts = fromFile ? new PGParts() : Parts(tables.Select(r => r.Oid).ToList(), server.Version);
                var currentPublications = (server.Version.Major >= 10 && !fromFile)
                    ? Publications(tables.Select(r => r.Oid).ToList())
                    : new Dictionary<string, HashSet<string>>();
                foreach (var table in tables.OrderBy(relation => relation.Name))
                {
                    // Falls back to the empty string when the source catalog has no table of this
                    // name.
                    var sourceOid = Find(source.Catalog.ByName, table.Name)?.Oid ?? "";
                    // Returns the sorted names present on the target table but not on the matching
                    // source table; target policies {p1, p2} against source {p2} give [p1].
                    Func<Dictionary<string, HashSet<string>>, Dictionary<string, HashSet<string>>, List<string>> lost = (targetSets, sourceSets) =>
                    {
                        var targetNames = Find(targetSets, table.Oid) ?? [];
                        var sourceNames = Find(sourceSets, sourceOid) ?? [];
                        var result = new HashSet<string>(targetNames);
                        result.ExceptWith(sourceNames);
                        return Sorted(result);
                    };
                    var missing = new List<string>();
                    missing.AddRange(lost(currentParts.Policies, source.Parts.Policies)
                        .Select(name => string.Format(Localizer.Localized("Sync_policy_x"), name)));
                    // Row security and forced row security are reported only when on for the
                    // target table and off for the source table.
                    if (currentParts.RowSecurity.Contains(table.Oid) && !source.Parts.RowSecurity.Contains(sourceOid))
                    {
                        missing.Add(Localizer.Localized("Sync_row_level_security"));
                    }
                    if (currentParts.ForcedRowSecurity.Contains(table.Oid) && !source.Parts.ForcedRowSecurity.Contains(sourceOid))
                    {
                        missing.Add(Localizer.Localized("Sync_forced_row_level_security"));
                    }
                    missing.AddRange(lost(currentParts.Statistics, source.Parts.Statistics)
                        .Select(name => string.Format(Localizer.Localized("Sync_statistics_x"), name)));
                    // In a whole-database sync a publication the source also lists for this table
                    // is not a loss; otherwise every target publication the table belongs to is
                    // reported.
                    var publications = (Find(currentPublications, table.Oid) ?? []).Where(publication =>
                        !source.Scope.IsWholeDatabase || !source.PublicationTables.Contains(PGSource.PublicationKey(publication, table.Name)));
                    missing.AddRange(Sorted(publications)
                        .Select(name => string.Format(Localizer.Localized("Sync_publication_x"), name)));
                    // For a partitioned target table, child partitions whose names are not dumped
                    // are reported as losing their partitions and rows, with the names passed to
                    // Lines.Names with a limit of 5.
                    if (table.Kind == "p")
                    {
                        var newPartitions = (Find(catalog.Children, table.Oid) ?? [])
                            .Select(oid => Find(catalog.ByOid, oid))
                            .OfType<PGRelation>()
                            .Select(relation => relation.Name)
                            .Where(name => !dumped.Contains(name))
                            .ToList();
                        if (newPartitions.Count > 0)
                        {
                            missing.Add(string.Format(Localizer.Localized("Sync_partitions_and_rows"), Lines.Names(newPartitions.Select(name => name.ToString()).ToList(), 5)));
                        }
                    }
                    // Columns, indexes and triggers on the target but not on the source are passed
                    // along with the other missing items; a null line means nothing to report,
                    // otherwise it goes into both Losses and TargetOnly.
                    var line = Lines.TargetOnlyLine(table.Name,
                        (Find(currentParts.Columns, table.Oid) ?? []).Except(Find(source.Parts.Columns, sourceOid) ?? []),
                        (Find(currentParts.Indexes, table.Oid) ?? []).Except(Find(source.Parts.Indexes, sourceOid) ?? []),
                        (Find(currentParts.Triggers, table.Oid) ?? []).Except(Find(source.Parts.Triggers, sourceOid) ?? []),
                        missing);
                    if (line is not null)
                    {
                        target.Losses.Add(line);
                        target.TargetOnly.Add(line);
                    }
                }
                // Ownership and grants are checked over the restored relations and the dropped
                // schemas; its drop lines join the losses and its statements are kept for
                // reapplying.
                var ownership = OwnersAndGrants(restored, login,
                    new HashSet<string>(droppedSchemas.Select(schema => schema.Oid)));
                target.Losses.AddRange(ownership.Drops);
                target.ReapplyStatements = ownership.Statements;

                // Dropped schemas, types and functions are passed with their kind labels so those
                // not reapplied are listed with the tables, then the ownership sets are appended.
                target.NotReapplied = NotReapplied(tables,
                [
                    ("schema", droppedSchemas), ("type", droppedTypes), ("function", droppedFunctions)
                ], login);
                target.NotReapplied.AddRange(ownership.Sets);
                // Each dropped security-definer function whose owner is not the login produces an
                // owner-change note, in name order.
                foreach (var function in droppedFunctions.Where(function => source.SecurityDefiners.Contains(function.Name) && function.Owner != login).OrderBy(function => function.Name))
                {
                    target.OwnerChanges.Add(string.Format(Localizer.Localized("Sync_security_definer_owner"), function.Name.ToString(), function.Owner, login, login));
                }
                return target;
            }

            //  Target facts for a database the sync will create: server readiness, encoding and size are all that matter.
            public SyncFacts ReadNewTarget(PGSource source, string database)
            {
                // Only the server part of the pair is needed here; no login is compared.
                var server = Server(database).server;
                var target = new SyncFacts(source.Server, server);
                target.TargetIsNew = true;
                target.SourceEncoding = source.Encoding;
                target.SourceNameCodes = source.NameCodes;
                target.SourceDatabaseBytes = source.DatabaseBytes;
                target.TargetDatabaseBytes = DatabaseBytes(database);

                //  The new database comes from template1; when its encoding cannot hold the source's, the source encoding is asked for.
                var template = Encoding("template1");
                if (!SyncEncoding.Holds(template, source.Encoding))
                {
                    target.NewTargetEncoding = source.Encoding;
                }
                // With a template encoding that holds the source's, NewTargetEncoding stays null
                // and the target encoding is the template's.
                target.TargetEncoding = target.NewTargetEncoding ?? template;

                //  Older servers get no catalog comparison.
                if (server.Version < new SyncVersion(9, 6) || source.Server.Version < new SyncVersion(9, 2))
                {
                    return target;
                }

                target.Children = source.Children;
                target.StandaloneSequences = source.StandaloneSequences;
                target.PartitionedTables = source.PartitionedTables;
                target.PartitionedIndexes = source.PartitionedIndexes;
                target.SourceExtensions = source.Extensions;
                target.SourceRelationCount = source.RelationCount;
                target.SourceSizeBytes = source.SizeBytes;
                // A fresh database is taken to have only plpgsql, at the source's version when the
                // source has it and "1.0" otherwise.
                target.TargetExtensions = new Dictionary<string, string> { ["plpgsql"] = Find(source.Extensions, "plpgsql") ?? "1.0" };
                // Everything the selection needs from outside itself will be absent in a new
                // database.
                target.NewTargetMissing = source.OutsideNeeds;

                //  The role running the sync needs CREATEDB (or superuser) to create the database.
                var sql = "SELECT current_user AS role, (r.rolcreatedb OR r.rolsuper) AS creates FROM pg_roles r WHERE r.rolname = current_user";
                // If no row comes back the role flag stays unset.
                var row = session.Rows(sql).FirstOrDefault();
                if (row is not null && !SyncSession.IsTrue(row, "creates"))
                {
                    target.TargetRoleWithoutCreateDB = SyncSession.Value(row, "role");
                }
                return target;
            }

            //  The database name's bytes in the server encoding, as hex.
            public string DatabaseBytes(string database = null)
            {
                // A named database is passed as a quoted literal; null means the current database.
                var literal = database is null ? "current_database()::text" : session.Literal(database);
                var sql = "SELECT encode(convert_to(" + literal + ", current_setting('server_encoding')), 'hex') AS bytes";
                // A failed query or an empty result gives the empty string.
                return RowsIgnoringErrors(session, sql)?.FirstOrDefault() is { } row ? SyncSession.Value(row, "bytes") : "";
            }

            //  How every non-ASCII character in schema and relation names is spelled in the server encoding.
            public Dictionary<string, string> NameCodes()
            {
                // Splits every schema name joined with its relation name into single characters
                // and pairs each distinct character with its hex code in the server encoding.
                var sql = """
                    SELECT DISTINCT ch, encode(convert_to(ch, current_setting('server_encoding')), 'hex') AS code
                    FROM (SELECT regexp_split_to_table(n.nspname || c.relname, '') AS ch
                          FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace) chars
                    """;
                var result = new Dictionary<string, string>();
                foreach (var row in RowsIgnoringErrors(session, sql) ?? [])
                {
                    var character = SyncSession.Value(row, "ch");
                    // ASCII characters are skipped, as is any character containing the Unicode
                    // replacement character; a failed query yields an empty map.
                    if (!SyncCommandBuilder.IsAscii(character) && !character.Contains("�"))
                    {
                        result[character] = SyncSession.Value(row, "code");
                    }
                }
                return result;
            }

            //  The database's encoding name; empty when it cannot be read.
            public string Encoding(string database = null)
            {
                // Without a name the row is matched against current_database().
                var literal = database is null ? "current_database()" : session.Literal(database);
                var sql = "SELECT pg_encoding_to_char(encoding) AS encoding FROM pg_database WHERE datname = " + literal;
                return RowsIgnoringErrors(session, sql)?.FirstOrDefault() is { } row ? SyncSession.Value(row, "encoding") : "";
            }

            //  Objects the selection's own objects depend on, outside the selection.
            public List<string> OutsideNeeds(List<string> oids, SyncVersion version)
            {
                // An empty selection or a server before 9.3 returns nothing, since the query
                // relies on pg_identify_object.
                if (oids.Count == 0 || version < new SyncVersion(9, 3))
                {
                    return [];
                }
                var array = OidArray(oids);
                // Dependency rows whose dependent is one of the selected relations, their indexes,
                // column defaults, constraints, non-internal triggers or rewrite rules.
                var sources = $"""
                    (d.classid = 'pg_class'::regclass AND (d.objid = ANY({array})
                    OR d.objid IN (SELECT i.indexrelid FROM pg_index i WHERE i.indrelid = ANY({array}))))
                  OR (d.classid = 'pg_attrdef'::regclass
                    AND d.objid IN (SELECT a.oid FROM pg_attrdef a WHERE a.adrelid = ANY({array})))
                  OR (d.classid = 'pg_constraint'::regclass
                    AND d.objid IN (SELECT c.oid FROM pg_constraint c WHERE c.conrelid = ANY({array})))
                  OR (d.classid = 'pg_trigger'::regclass
                    AND d.objid IN (SELECT t.oid FROM pg_trigger t WHERE t.tgrelid = ANY({array}) AND NOT t.tgisinternal))
                  OR (d.classid = 'pg_rewrite'::regclass
                    AND d.objid IN (SELECT r.oid FROM pg_rewrite r WHERE r.ev_class = ANY({array})))
                """;
                // Policies are included only from 9.5, where pg_policy exists.
                if (version >= new SyncVersion(9, 5))
                {
                    sources += $"""

                      OR (d.classid = 'pg_policy'::regclass
                        AND d.objid IN (SELECT p.oid FROM pg_policy p WHERE p.polrelid = ANY({array})))
                    """;
                }
                // Normal and automatic dependencies are collected; array types map to their
                // element type, indexes to their table, and a relation's row type to the relation
                // unless it is a standalone composite; the selection's own relations are left out
                // and each object's extension, if any, is looked up.
                var sql = $"""
                    WITH used AS (
                      SELECT DISTINCT d.refclassid AS cls, d.refobjid AS obj FROM pg_depend d
                      WHERE d.deptype IN ('n', 'a') AND ({sources})
                    ), elements AS (
                      SELECT u.cls, CASE
                          WHEN u.cls = 'pg_type'::regclass THEN COALESCE((SELECT e.oid FROM pg_type e WHERE e.typarray = u.obj), u.obj)
                          WHEN u.cls = 'pg_class'::regclass
                            THEN COALESCE((SELECT i.indrelid FROM pg_index i WHERE i.indexrelid = u.obj), u.obj)
                          ELSE u.obj END AS obj
                      FROM used u
                    ), objects AS (
                      SELECT DISTINCT CASE WHEN r.oid IS NULL THEN e.cls ELSE 'pg_class'::regclass::oid END AS cls,
                        COALESCE(r.oid, e.obj) AS obj
                      FROM elements e
                      LEFT JOIN pg_type t ON e.cls = 'pg_type'::regclass AND t.oid = e.obj
                      LEFT JOIN pg_class r ON r.oid = t.typrelid AND r.relkind <> 'c'
                    )
                    SELECT o.type, o.schema, o.name, o.identity,
                      (SELECT x.extname FROM pg_depend e JOIN pg_extension x ON x.oid = e.refobjid
                        WHERE e.classid = s.cls AND e.objid = s.obj AND e.refclassid = 'pg_extension'::regclass AND e.deptype = 'e'
                        LIMIT 1) AS ext
                    FROM objects s, LATERAL pg_identify_object(s.cls, s.obj, 0) o
                    WHERE NOT (s.cls = 'pg_class'::regclass AND s.obj = ANY({array}))
                    """;
                // Objects in these system schemas are always present and are never reported.
                var standard = new HashSet<string> { "pg_catalog", "information_schema" };
                var missing = new HashSet<string>();
                foreach (var row in session.Rows(sql))
                {
                    var extension = SyncSession.Value(row, "ext");
                    // An object belonging to an extension is reported as the extension itself,
                    // once, and plpgsql is never reported.
                    if (extension.Length > 0)
                    {
                        if (extension != "plpgsql")
                        {
                            missing.Add("extension " + extension);
                        }
                        continue;
                    }
                    var type = SyncSession.Value(row, "type");
                    // For a schema object the scope is its own name; for others it is the
                    // containing schema, and objects with no scope or in toast or temporary
                    // schemas are skipped.
                    var scope = type == "schema" ? SyncSession.Value(row, "name") : SyncSession.Value(row, "schema");
                    if (scope.Length == 0 || standard.Contains(scope) || scope.StartsWith("pg_toast", StringComparison.Ordinal)
                        || scope.StartsWith("pg_temp_", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    // The public schema is skipped.
                    if (type == "schema" && scope == "public")
                    {
                        continue;
                    }
                    missing.Add(type + " " + SyncSession.Value(row, "identity"));
                }
                // The set removes duplicate entries before the result is returned sorted.
                return Sorted(missing);
            }

            /// <summary>
            /// Keys each list of oids by the system catalog it lives in, using the same "pg_class"
            /// key as the default map in ReadTarget.
            /// </summary>
            private static Dictionary<string, List<string>> Dropped(List<PGRelation> relations, List<PGObject> schemas, List<PGObject> types, List<PGObject> functions)
            {
                return new Dictionary<string, List<string>>
                {
                    ["pg_class"] = relations.Select(relation => relation.Oid).ToList(),
                    ["pg_namespace"] = schemas.Select(schema => schema.Oid).ToList(),
                    ["pg_type"] = types.Select(type => type.Oid).ToList(),
                    ["pg_proc"] = functions.Select(function => function.Oid).ToList()
                };
            }
        }
    }
}
