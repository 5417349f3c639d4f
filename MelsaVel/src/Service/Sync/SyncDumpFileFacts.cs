/*
 * Holds what was learned about one dump file: its format and server version, counts and sizes,
 * flags, and the named objects it contains. Most lists start empty, but Tables has no initializer
 * and stays null until it is set. Relations and Clone both keep that null instead of turning it
 * into an empty list. Relations builds a new sorted list on each read. Clone copies every list, so
 * lists added to or changed on one copy do not show up in the other.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelsaVel.Source.Service.Sync
{
    internal sealed class SyncDumpFileFacts
    {
        public SyncDumpFormat Format { get; set; } = SyncDumpFormat.Unknown("");

        public string ServerVersionText { get; set; } = "";

        public SyncVersion? ServerVersion { get; set; }

        /// <summary>
        /// Unlike the other lists, this one has no default, so it is null until set.
        /// </summary>
        public List<SyncObjectName> Tables { get; set; }

        public string Name { get; set; }

        public long Size { get; set; }

        /// <summary>
        /// Name and Size are the only values the constructor needs; every other property keeps its
        /// default until set.
        /// </summary>
        public SyncDumpFileFacts(string name, long size)
        {
            Name = name;
            Size = size;
        }

        public bool IsGzip { get; set; }

        public long DecompressedBytes { get; set; }

        public SyncEngine? Engine { get; set; }

        public List<SyncObjectName> Views { get; set; } = new List<SyncObjectName>();

        public List<SyncObjectName> Sequences { get; set; } = new List<SyncObjectName>();

        public string Encoding { get; set; }

        public int? ArchiveVersion { get; set; }

        public SyncVersion? DumpedBy { get; set; }

        public int RelationCount { get; set; }

        public List<SyncObjectName> Partitions { get; set; } = new List<SyncObjectName>();

        public List<string> Extensions { get; set; } = new List<string>();

        public List<SyncObjectName> Schemas { get; set; } = new List<SyncObjectName>();

        public List<SyncObjectName> Types { get; set; } = new List<SyncObjectName>();

        public List<SyncObjectName> Functions { get; set; } = new List<SyncObjectName>();

        /// <summary>
        /// Defaults to true, so a file counts as complete unless something sets this to false.
        /// </summary>
        public bool IsComplete { get; set; } = true;

        public List<string> OtherDatabases { get; set; } = new List<string>();

        public bool StartsWithSandboxLine { get; set; }

        public List<SyncObjectName> WrittenTables { get; set; } = new List<SyncObjectName>();

        // Tables and views without partitions, each once, sorted.
        public List<SyncObjectName> Relations
        {
            get
            {
                // A null table list gives a null result rather than an empty one, so an unset list
                // stays distinct from a list with no tables.
                if (Tables == null)
                {
                    return null;
                }

                var partitions = new HashSet<SyncObjectName>(Partitions);
                var seen = new HashSet<SyncObjectName>();
                // Tables come before Views, and seen.Add returns false on a repeat, so only the
                // first occurrence survives; for example Tables [a, b, a], Views [c, b],
                // Partitions [c] gives a, b.
                var all = Tables.Concat(Views).Where(name => !partitions.Contains(name) && seen.Add(name)).ToList();
                // Sorting uses SyncObjectName's default ordering, so the result does not depend on
                // the order of Tables and Views.
                all.Sort();
                return all;
            }
        }

        public List<string> Definers { get; set; } = new List<string>();

        public List<SyncDumpForeignKey> ForeignKeys { get; set; } = new List<SyncDumpForeignKey>();

        // Every list is copied so the clone stays independent of the original.
        public SyncDumpFileFacts Clone()
        {
            var clone = new SyncDumpFileFacts(Name, Size)
            {
                IsGzip = IsGzip,
                DecompressedBytes = DecompressedBytes,
                Format = Format,
                Engine = Engine,
                ServerVersion = ServerVersion,
                ServerVersionText = ServerVersionText,
                Tables = Tables?.ToList(),
                Views = Views.ToList(),
                Sequences = Sequences.ToList(),
                Encoding = Encoding,
                ArchiveVersion = ArchiveVersion,
                DumpedBy = DumpedBy,
                Partitions = Partitions.ToList(),
                Extensions = Extensions.ToList(),
                Schemas = Schemas.ToList(),
                Types = Types.ToList(),
                Functions = Functions.ToList(),
                RelationCount = RelationCount,
                IsComplete = IsComplete,
                OtherDatabases = OtherDatabases.ToList(),
                StartsWithSandboxLine = StartsWithSandboxLine,
                WrittenTables = WrittenTables.ToList(),
                HasRoutines = HasRoutines,
                HasEvents = HasEvents,
                Definers = Definers.ToList(),
                ForeignKeys = ForeignKeys.ToList()
            };

            return clone;
        }

        /// <summary>
        /// HasRoutines and HasEvents are declared after Clone but copied in it; any new property
        /// must be added to Clone's initializer by hand, or clones will hold its default value.
        /// </summary>
        public bool HasRoutines { get; set; }

        public bool HasEvents { get; set; }
    }
}
