/*
 * Builds a PGSource description of a PostgreSQL source, either by querying a live server or from
 * facts read out of a dump file. ReadSource reads server facts, encoding and database size, then
 * returns early on servers older than 9.2. On newer servers it loads the catalog and fills the
 * dumped set, weights and object sets, either for the whole database or for the requested tables
 * and views plus their descendants and sequences. FileSource fills the same PGSource type from a
 * dump file's facts without running any query.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelsaVel.Source.Service.Sync
{
    internal sealed partial class SyncInspector
    {
        private sealed partial class PGReader
        {
            /// <summary>
            /// Reads the source description from the server for the given scope; listsOutsideNeeds
            /// only takes effect for scoped reads, since the whole-database branch never fills
            /// OutsideNeeds.
            /// </summary>
            public PGSource ReadSource(SyncScope scope, bool listsOutsideNeeds = false)
            {
                // Called before any other read, so every query that follows runs after the search
                // path is set.
                UseCatalogSearchPath();
                SyncServerFacts server = Server().Item1;
                PGSource result = new PGSource(server, scope);
                result.Encoding = Encoding();
                result.DatabaseBytes = DatabaseBytes();
                // NameCodes are only read when the command builder reports that this encoding
                // needs server codes.
                if (SyncCommandBuilder.NeedsServerCodes(result.Encoding))
                {
                    result.NameCodes = NameCodes();
                }
                // A server below 9.2, for example 9.1, returns here with only server facts,
                // encoding, size and any name codes; Extensions, Catalog, Dumped, SizeBytes and
                // Parts keep whatever PGSource starts with.
                if (server.Version < new SyncVersion(9, 2))
                {
                    return result;
                }
                result.Extensions = Extensions();
                PGCatalog catalog = Catalog();
                result.Catalog = catalog;
                // Read once for both branches; each pair's Index string is matched against table
                // oids in the scoped branch, and its Name is what gets recorded.
                List<(string Index, SyncObjectName Name)> partitionedIndexes = PartitionedIndexes();
                List<string> tableOids;
                if (scope.IsWholeDatabase)
                {
                    // Only table relations feed Size and Parts below, while Dumped and
                    // RelationCount cover every relation in the catalog.
                    tableOids = (from relation in catalog.Relations
                                 where relation.IsTable
                                 select relation.Oid).ToList();
                    result.Dumped = new HashSet<SyncObjectName>(catalog.Relations.Select((PGRelation relation) => relation.Name));
                    // RelationCount sums Weight rather than counting relations; weights 1, 1 and 3
                    // give 5.
                    result.RelationCount = catalog.Relations.Sum((PGRelation relation) => relation.Weight);
                    // Kind "p" selects partitioned tables.
                    result.PartitionedTables = new HashSet<SyncObjectName>((from relation in catalog.Relations
                                                                            where relation.Kind == "p"
                                                                            select relation.Name).ToList());
                    result.PartitionedIndexes = new HashSet<SyncObjectName>(partitionedIndexes.Select(((string Index, SyncObjectName Name) index) => index.Name));
                    List<PGObject> schemas = Schemas();
                    List<PGObject> types = Types();
                    List<PGObject> functions = Functions();
                    result.Schemas = new HashSet<SyncObjectName>(schemas.Select((PGObject schema) => schema.Name));
                    result.Types = new HashSet<SyncObjectName>(types.Select((PGObject type) => type.Name));
                    result.Functions = new HashSet<SyncObjectName>(functions.Select((PGObject function) => function.Name));
                    result.SecurityDefiners = new HashSet<SyncObjectName>((from function in functions
                                                                           where function.SecurityDefiner
                                                                           select function.Name).ToList());
                    // Publication tables are only read on major version 10 or later, and other
                    // dumped objects only from 9.3.
                    if (server.Version.Major >= 10)
                    {
                        result.PublicationTables = PublicationTables();
                    }
                    if (server.Version >= new SyncVersion(9, 3))
                    {
                        Dictionary<string, List<string>> dropped = Dropped(catalog.Relations, schemas, types, functions);
                        // OtherDumpedObjects is given null as its second argument, and only Item2
                        // of its result is kept.
                        result.OtherObjects = OtherDumpedObjects(dropped, null).Item2;
                    }
                }
                else
                {
                    // Each requested table must exist by name and be a table; the first one that
                    // fails stops the read with a localized SyncError naming it.
                    List<string> requestedOids = new List<string>();
                    foreach (SyncObjectName table in scope.Tables)
                    {
                        PGRelation tableRelation = Find(catalog.ByName, table);
                        if (tableRelation == null || !tableRelation.IsTable)
                        {
                            throw new SyncError(string.Format(Localizer.Localized("Sync_source_no_table"), table.ToString()));
                        }
                        requestedOids.Add(tableRelation.Oid);
                    }
                    // Expands the requested oids with their descendants; inScope holds the same
                    // oids for membership tests.
                    tableOids = catalog.WithDescendants(requestedOids);
                    HashSet<string> inScope = new HashSet<string>(tableOids);
                    foreach (string requestedOid in requestedOids)
                    {
                        PGRelation parent = Find(catalog.ByOid, requestedOid);
                        if (parent != null)
                        {
                            // Skip(1) drops the first oid returned for this single requested
                            // table, leaving its descendants; oids missing from ByOid are dropped
                            // by OfType, and only non-empty lists are stored.
                            List<SyncObjectName> children = catalog.WithDescendants(new[] { requestedOid }).Skip(1)
                                .Select((string oid) => Find(catalog.ByOid, oid))
                                .OfType<PGRelation>()
                                .Select((PGRelation relation) => relation.Name)
                                .ToList();
                            if (children.Count > 0)
                            {
                                result.Children[parent.Name] = children;
                            }
                        }
                    }
                    // Owned sequences are Kind "S" relations whose Owner is an in-scope oid; a
                    // null Owner is looked up as an empty string.
                    List<PGRelation> ownedSequences = catalog.Relations.Where((PGRelation relation) => relation.Kind == "S" && inScope.Contains(relation.Owner ?? "")).ToList();
                    HashSet<string> ownedOids = new HashSet<string>(ownedSequences.Select((PGRelation relation) => relation.Oid));
                    // Collects sequences that an in-scope table's defaults use but that no
                    // in-scope table owns; a sequence shared by two tables is added once, and oids
                    // absent from the catalog are skipped.
                    Dictionary<string, List<string>> defaultSequences = DefaultSequences();
                    List<PGRelation> standaloneSequences = new List<PGRelation>();
                    foreach (string tableOid in tableOids)
                    {
                        foreach (string sequence in Find(defaultSequences, tableOid) ?? new List<string>())
                        {
                            if (!ownedOids.Contains(sequence))
                            {
                                PGRelation sequenceRelation = Find(catalog.ByOid, sequence);
                                if (sequenceRelation != null && !standaloneSequences.Any((PGRelation other) => other.Oid == sequence))
                                {
                                    standaloneSequences.Add(sequenceRelation);
                                }
                            }
                        }
                    }
                    // Stored sorted by name.
                    result.StandaloneSequences = Sorted(standaloneSequences.Select((PGRelation relation) => relation.Name));
                    List<PGRelation> views = new List<PGRelation>();
                    // Each requested view must exist and be a view, otherwise a SyncError naming
                    // it stops the read.
                    foreach (SyncObjectName view in scope.Views)
                    {
                        PGRelation viewRelation = Find(catalog.ByName, view);
                        if (viewRelation == null || !viewRelation.IsView)
                        {
                            throw new SyncError(string.Format(Localizer.Localized("Sync_source_no_view"), view.ToString()));
                        }
                        views.Add(viewRelation);
                    }
                    // The dumped set is the in-scope tables with descendants, then owned
                    // sequences, standalone sequences and requested views; RelationCount sums all
                    // their weights.
                    List<PGRelation> dumped = (from oid in tableOids
                                               select Find(catalog.ByOid, oid)).OfType<PGRelation>().Concat(ownedSequences).Concat(standaloneSequences)
                        .Concat(views)
                        .ToList();
                    result.Dumped = new HashSet<SyncObjectName>(dumped.Select((PGRelation relation) => relation.Name));
                    result.RelationCount = dumped.Sum((PGRelation relation) => relation.Weight);
                    // Partitioned tables come from tableOids only, so sequences and views never
                    // appear here.
                    result.PartitionedTables = new HashSet<SyncObjectName>((from relation in (from oid in tableOids
                                                                                               select Find(catalog.ByOid, oid)).OfType<PGRelation>()
                                                                            where relation.Kind == "p"
                                                                            select relation.Name).ToList());
                    // Keeps only partitioned indexes whose Index key is an in-scope table oid.
                    result.PartitionedIndexes = new HashSet<SyncObjectName>((from index in partitionedIndexes
                                                                             where inScope.Contains(index.Index)
                                                                             select index.Name).ToList());
                    if (listsOutsideNeeds)
                    {
                        // OutsideNeeds is given the oid of every dumped relation, views and
                        // sequences included.
                        result.OutsideNeeds = OutsideNeeds(dumped.Select((PGRelation relation) => relation.Oid).ToList(), server.Version);
                    }
                }
                // Size and Parts use tableOids from whichever branch ran, so a scoped read sizes
                // requested tables and descendants but not sequences or views.
                result.SizeBytes = Size(tableOids, scope.IsWholeDatabase, server.Version);
                result.Parts = Parts(tableOids, server.Version);
                return result;
            }

            /// <summary>
            /// Builds a whole-database source from dump file facts alone; extensions map to
            /// empty-string values, a null Encoding becomes "", and null Tables counts as empty
            /// while views and sequences are added as given.
            /// </summary>
            public static PGSource FileSource(SyncDumpFileFacts file, SyncServerFacts server)
            {
                PGSource result = new PGSource(server, SyncScope.WholeDatabase);
                result.Encoding = file.Encoding ?? "";
                foreach (string extension in file.Extensions)
                {
                    result.Extensions[extension] = "";
                }
                result.Dumped = new HashSet<SyncObjectName>((file.Tables ?? new List<SyncObjectName>()).Concat(file.Views).Concat(file.Sequences));
                result.Schemas = new HashSet<SyncObjectName>(file.Schemas);
                result.Types = new HashSet<SyncObjectName>(file.Types);
                result.Functions = new HashSet<SyncObjectName>(file.Functions);
                result.RelationCount = file.RelationCount;
                return result;
            }
        }
    }
}
