/*
 * Compares a dumped source with the live target database and gathers the result into a SyncFacts.
 * ReadTarget reads this database's tables, columns, indexes, triggers and foreign keys. It then
 * works out which dumped objects replace existing ones and which are new, which tables outside the
 * dump depend on replaced ones, where a foreign key would join columns of different key
 * signatures, and what the target holds that the dump would drop. ReadNewTarget skips all of that
 * for a database that does not exist yet. Both end with the same unchecked-key warnings and
 * definer flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Service.Sync;

/// <summary>
/// Reads one live database over a connection the caller owns.
/// </summary>
internal sealed partial class SyncInspector
{
    sealed partial class MyReader
    {
        public SyncFacts ReadTarget(MySource source, bool fromFile = false)
        {
            // Only the server facts and the login are used; the login later decides which definers
            // count as foreign.
            var (server, login, _) = Server();
            var serverFacts = server;
            // When the source holds a probe lock, this server is asked who holds that lock, and
            // the server facts get the probe identity only if the holder is the source's probe
            // connection.
            if (source.HoldsProbeLock)
            {
                // Query errors are ignored, so rows may be null, and the server facts are then
                // left unchanged.
                var rows = RowsIgnoringErrors(session,
                    "SELECT IS_USED_LOCK(" + session.Literal(source.ProbeLock) + ") AS holder");
                var row = rows?.FirstOrDefault();
                // An empty probe connection id is never compared, so a missing id cannot match.
                if (row != null && source.ProbeConnection.Length > 0 && SyncSession.Value(row, "holder") == source.ProbeConnection)
                    serverFacts = WithProbeIdentity(serverFacts, source.ProbeLock);
            }

            var facts = new SyncFacts(source.Server, serverFacts)
            {
                SourceSizeBytes = source.SizeBytes,
            };
            var tables = Tables();
            // Views count as present tables, but only real tables contribute sizes, so
            // TargetTableBytes leaves out views and sequences.
            facts.TargetTables = new HashSet<SyncObjectName>(tables.Where(pair => pair.Value.IsTable || pair.Value.IsView).Select(pair => pair.Key));
            facts.TargetSequences = new HashSet<SyncObjectName>(tables.Where(pair => pair.Value.Type == "SEQUENCE").Select(pair => pair.Key));
            facts.TargetTableBytes = tables.Where(pair => pair.Value.IsTable).ToDictionary(pair => pair.Key, pair => pair.Value.Size);

            var columns = Columns();
            var indexes = Indexes();
            // Triggers are grouped by table so that each replaced table can be checked for any
            // trigger and for triggers the dump lacks.
            var triggers = new Dictionary<SyncObjectName, HashSet<string>>();
            foreach (var (table, name, _) in Triggers())
                Insert(triggers, table, name);
            // A dumped view whose name is a real table here turns that table into a view, so such
            // tables join replacedTables and their triggers and dependents are checked too.
            var replacedViews = new HashSet<SyncObjectName>(source.DumpedViews.Where(name => Find(tables, name)?.IsTable == true));
            var replacedTables = new HashSet<SyncObjectName>(source.DumpedTables.Where(name => Find(tables, name)?.IsTable == true));
            replacedTables.UnionWith(replacedViews);
            facts.ReplacedTablesHaveTriggers = replacedTables.Any(name => (Find(triggers, name)?.Count ?? 0) > 0);
            // Presence is decided by the lowercased name alone, ignoring schema, so a dumped
            // Orders counts as replacing an existing orders.
            var present = new HashSet<string>(tables.Keys.Select(name => name.Name.ToLowerInvariant()));
            Func<SyncObjectName, bool> isHere = name => present.Contains(name.Name.ToLowerInvariant());
            var dumped = new HashSet<SyncObjectName>(source.DumpedTables);
            dumped.UnionWith(source.DumpedViews);
            dumped.UnionWith(source.DumpedSequences);
            // Written tables matter only when they already exist here; CreatedTables is built from
            // dumped names only.
            facts.ReplacedTables = Sorted(dumped.Union(source.WrittenTables).Where(isHere));
            facts.CreatedTables = Sorted(dumped.Where(name => !isHere(name)));

            // Columns a source foreign key points at must match those of the table it
            // resolves to here, or the establishment script fails with error 3780.
            var pairs = new HashSet<SyncDependent>();
            // Keys read here point at this database; keys from other databases are fetched
            // separately, and if that fails the check goes on without them and a caution names the
            // error.
            var sameDatabase = ForeignKeys().Where(key => key.ReferencedSchema == database).ToList();
            var (others, foreignError) = ForeignKeysFromOtherDatabases(serverFacts);
            if (foreignError != null)
                facts.Cautions.Add(string.Format(Localizer.Localized("Sync_other_db_foreign_keys_unchecked"), foreignError));
            foreach (var key in sameDatabase.Concat(others))
            {
                // The referenced table lies in this database and gets an empty schema, while a
                // child from another database keeps its schema so it is not taken for a local
                // table of the same name.
                var referenced = new SyncObjectName("", key.ReferencedTable);
                var local = key.Schema == database;
                var child = new SyncObjectName(local ? "" : key.Schema, key.Table);
                // Only keys onto tables being replaced matter, and a local child that the dump
                // also replaces is not a dependent.
                if (!replacedTables.Contains(referenced)) continue;
                if (local && source.DumpedTables.Contains(child)) continue;

                var inSource = local && Find(source.Tables, child)?.IsTable == true;
                var pair = new SyncDependent(child, "table", referenced, inSource);
                // A multi-column key arrives as one row per column, so pairs stops a dependent
                // from being listed more than once.
                if (pairs.Add(pair)) facts.Dependents.Add(pair);
                // Column types are compared only for local children with a named column; any
                // lookup that misses skips the key rather than reporting it.
                if (!local || key.Column.Length == 0) continue;
                if (!columns.TryGetValue(child, out var localColumns)) continue;
                if (!localColumns.TryGetValue(key.Column, out var here)) continue;
                if (!source.Columns.TryGetValue(referenced, out var sources)) continue;
                if (!sources.TryGetValue(key.ReferencedColumn, out var there)) continue;
                // Only differing key signatures are reported, quoting the full text of both
                // columns.
                if (here.KeySignature == there.KeySignature) continue;

                var reason = string.Format(
                    Localizer.Localized("Sync_references_target_source"),
                    child.Name + "." + key.Column, referenced.Name + "." + key.ReferencedColumn, here.Text, there.Text);
                facts.ColumnTypeMismatches.Add(reason);
            }

            // Same check the other way round: a source key points at a table that already
            // exists here, and the table being copied does not match it.
            foreach (var key in source.ForeignKeys.Where(key => key.ReferencedSchema == source.Database))
            {
                var child = new SyncObjectName("", key.Table);
                var referenced = new SyncObjectName("", key.ReferencedTable);
                // Only a dumped child whose parent is not dumped is checked, because that parent
                // stays as it exists here.
                if (!source.DumpedTables.Contains(child) || source.DumpedTables.Contains(referenced)) continue;
                if (!source.Columns.TryGetValue(child, out var childColumns)) continue;
                if (!childColumns.TryGetValue(key.Column, out var here)) continue;
                if (!columns.TryGetValue(referenced, out var existing)) continue;
                if (!existing.TryGetValue(key.ReferencedColumn, out var there)) continue;
                if (here.KeySignature == there.KeySignature) continue;

                var reason = string.Format(
                    Localizer.Localized("Sync_references_source_target"),
                    child.Name + "." + key.Column, referenced.Name + "." + key.ReferencedColumn, here.Text, there.Text);
                facts.ColumnTypeMismatches.Add(reason);
            }

            // Keys whose parent the dump does not bring along cannot be verified from the source
            // alone, so they become warnings.
            facts.Warnings.AddRange(UncheckedForeignKeys(source));
            foreach (var table in Sorted(replacedTables))
            {
                // When reading for a file, no target-only losses are reported.
                if (fromFile) continue;
                // A table turned into a view loses everything, so one line covers it instead of a
                // list of items.
                if (replacedViews.Contains(table))
                {
                    var reason = string.Format(Localizer.Localized("Sync_table_replaced_by_view"), table);
                    facts.Losses.Add(reason);
                    facts.TargetOnly.Add(reason);
                    continue;
                }
                // Collects the columns, indexes and triggers this table has here that the source
                // lacks, treating a missing entry on either side as empty; a null line means
                // nothing is lost.
                var line = Lines.TargetOnlyLine(table,
                    (Find(columns, table)?.Keys ?? Enumerable.Empty<string>()).Except(Find(source.Columns, table)?.Keys ?? Enumerable.Empty<string>()),
                    (Find(indexes, table) ?? new()).Except(Find(source.Indexes, table) ?? new()),
                    (Find(triggers, table) ?? new()).Except(Find(source.Triggers, table) ?? new()),
                    null);
                if (line == null) continue;
                facts.Losses.Add(line);
                facts.TargetOnly.Add(line);
            }
            AddDefiners(source, login, facts);
            return facts;
        }
        /// <summary>
        /// For a target database that does not exist yet, nothing can be replaced or lost, so only
        /// the warnings and definer flags taken from the source are filled in.
        /// </summary>
        public SyncFacts ReadNewTarget(MySource source)
        {
            var (server, login, _) = Server();
            var facts = new SyncFacts(source.Server, NewDatabase(server))
            {
                TargetIsNew = true,
                SourceSizeBytes = source.SizeBytes,
            };
            facts.Warnings.AddRange(UncheckedForeignKeys(source));
            AddDefiners(source, login, facts);
            return facts;
        }
        static void AddDefiners(MySource source, string login, SyncFacts facts)
        {
            // A definer is foreign when it is non-empty and differs from the login; for example,
            // with login app, a definer of root counts, but app or an empty definer does not.
            bool Foreign(string definer) => definer.Length > 0 && definer != login;
            facts.SourceHasDefiners = source.Definers.Any(Foreign);
            facts.SourceRoutinesHaveDefiners = source.RoutineDefiners.Any(Foreign);
            // SourceHasEvents is false only when EventDefiners is null; an empty list still counts
            // as having events.
            facts.SourceHasEvents = source.EventDefiners != null;
            facts.SourceEventsHaveDefiners = source.EventDefiners?.Any(Foreign) == true;
        }
        /// <summary>
        /// Builds one warning for each foreign key on a dumped table whose parent is not dumped
        /// from the same database, merging the key's per-column rows and keeping the order in which
        /// keys are first seen.
        /// </summary>
        static List<string> UncheckedForeignKeys(MySource source)
        {
            var groups = new Dictionary<string, UncheckedKey>();
            var order = new List<string>();
            foreach (var key in source.ForeignKeys)
            {
                var child = new SyncObjectName("", key.Table);
                var sameDatabase = key.ReferencedSchema == source.Database;
                if (!source.DumpedTables.Contains(child)) continue;
                if (sameDatabase && source.DumpedTables.Contains(new SyncObjectName("", key.ReferencedTable))) continue;
                // The NUL separator keeps table and key names from running together, so table a
                // with key bc stays distinct from table ab with key c.
                var id = key.Table + "\0" + key.Name;
                if (!groups.TryGetValue(id, out var entry))
                {
                    order.Add(id);
                    entry = new UncheckedKey(key);
                    groups[id] = entry;
                }
                // Columns are appended in row order, so rows customer_id→id and region→region of
                // one key give orders (customer_id, region) and customers (id, region).
                entry.Columns.Add(key.Column);
                entry.Referenced.Add(key.ReferencedColumn);
            }
            return order
                .Select(id => Find(groups, id))
                .OfType<UncheckedKey>()
                .Select(entry =>
                {
                    var key = entry.Key;
                    var sameDatabase = key.ReferencedSchema == source.Database;
                    // A parent in another database is shown with its schema.
                    var target = sameDatabase ? key.ReferencedTable : key.ReferencedSchema + "." + key.ReferencedTable;
                    var child = key.Table + " (" + string.Join(", ", entry.Columns) + ")";
                    var parent = target + " (" + string.Join(", ", entry.Referenced) + ")";
                    // An empty source database name selects the file wording.
                    if (sameDatabase && source.Database.Length == 0)
                        return string.Format(Localizer.Localized("Sync_fk_unchecked_file"), child, parent, target);
                    if (sameDatabase) return string.Format(Localizer.Localized("Sync_fk_unchecked_local"), child, parent, target);
                    return string.Format(Localizer.Localized("Sync_fk_unchecked_other"), child, parent, target);
                })
                .ToList();
        }
        sealed class UncheckedKey
        {
            public MyForeignKey Key { get; }
            public List<string> Columns { get; } = new();
            public List<string> Referenced { get; } = new();
            public UncheckedKey(MyForeignKey key) { Key = key; }
        }
    }
}
