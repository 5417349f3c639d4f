/*
 * Holds the settings for a database dump or restore, serialized to JSON with fixed camel-case
 * keys, and turns them into command-line arguments for the MySQL family or for PostgreSQL. Flags
 * reorders each engine's stored flag list against the SyncDumpFlag catalog, and the argument
 * builders and Changes are built on top of it. Changes finds the MySQL arguments that differ from
 * a default-constructed instance. Clone, Equals and the operators compare or copy every setting,
 * including both flag lists.
 */
namespace MelsaVel.Source.Service.Sync;

using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

/// <summary>Options applied to an export or to a restore.</summary>
internal sealed class SyncDumpOptions : IEquatable<SyncDumpOptions>
{
    /// <summary>Serializes enum values as camel-case strings.</summary>
    internal sealed class CamelCaseEnumConverter : StringEnumConverter
    {
        /// <summary>
        /// The true argument lets the converter also accept integer enum values when reading, so
        /// the modes are written as "snapshot", "tables" and "allTables".
        /// </summary>
        public CamelCaseEnumConverter()
            : base(new CamelCaseNamingStrategy(), true)
        {
        }
    }

    /// <summary>Locking used for consistent dumps.</summary>
    [JsonConverter(typeof(CamelCaseEnumConverter))]
    internal enum LockingMode
    {
        Snapshot,
        Tables,
        AllTables
    }

    /// <summary>
    /// Defaults to true, so PostgreSQL gets "--compress=0" only after this is switched off.
    /// </summary>
    [JsonProperty("compresses")]
    public bool Compresses { get; set; } = true;

    /// <summary>
    /// Left unset, this is Snapshot, the first enum member, which the default-options comparison in
    /// Changes relies on.
    /// </summary>
    [JsonProperty("locking")]
    public LockingMode Locking { get; set; }

    [JsonProperty("includesRoutinesAndTriggers")]
    public bool IncludesRoutinesAndTriggers { get; set; } = true;

    [JsonProperty("includesEvents")]
    public bool IncludesEvents { get; set; }

    [JsonProperty("hexBlob")]
    public bool HexBlob { get; set; }

    [JsonProperty("compressesTransfers")]
    public bool CompressesTransfers { get; set; }

    [JsonProperty("postgreSQLFlags")]
    public List<string> PostgreSQLFlags { get; set; } = [];

    [JsonProperty("mySQLFlags")]
    public List<string> MySQLFlags { get; set; } = [];

    public SyncDumpOptions Clone()
    {
        // ToList gives the clone its own flag lists, so editing the clone's flags leaves this
        // instance unchanged.
        return new SyncDumpOptions
        {
            Compresses = Compresses,
            Locking = Locking,
            IncludesRoutinesAndTriggers = IncludesRoutinesAndTriggers,
            IncludesEvents = IncludesEvents,
            HexBlob = HexBlob,
            CompressesTransfers = CompressesTransfers,
            PostgreSQLFlags = PostgreSQLFlags.ToList(),
            MySQLFlags = MySQLFlags.ToList()
        };
    }

    // ------------------------------------------------------------------ transfer

    /// <summary>Transfer compression applies only to the MySQL family.</summary>
    public bool CompressesTransfersFor(SyncEngine engine)
        => engine.IsMySQLFamily() && CompressesTransfers;

    /// <summary>A MySQL-family dump that locks tables blocks writes while it runs.</summary>
    public bool BlocksWrites(SyncEngine engine)
        => engine.IsMySQLFamily() && Locking != LockingMode.Snapshot;

    // ------------------------------------------------------------------ flags

    /// <summary>Flag names selected for an engine, known flags first in catalog order.</summary>
    public List<string> Flags(SyncEngine engine)
    {
        // SetFlags stores the list it is given rather than a copy, so changes the caller makes to
        // that list later show up here.
        var chosen = engine.IsMySQLFamily() ? MySQLFlags : PostgreSQLFlags;
        var known = SyncDumpFlag.List(engine).Select(flag => flag.Flag).ToList();
        // Catalog flags come first, in catalog order, then any unknown names in their stored
        // order; a catalog [a,b,c] with a selection [c,x,a] gives [a,c,x]. A repeated catalog flag
        // appears once, but a repeated unknown name stays repeated.
        return known.Where(chosen.Contains).Concat(chosen.Where(flag => !known.Contains(flag))).ToList();
    }

    /// <summary>Replaces an engine's flag selection.</summary>
    public void SetFlags(List<string> flags, SyncEngine engine)
    {
        if (engine.IsMySQLFamily())
        {
            MySQLFlags = flags;
        }
        else
        {
            PostgreSQLFlags = flags;
        }
    }

    [JsonIgnore]
    public List<string> PostgreSQLArguments
    {
        get
        {
            var result = new List<string>();
            if (!Compresses)
            {
                result.Add("--compress=0");
            }

            result.AddRange(Flags(SyncEngine.PostgreSQL));
            return result;
        }
    }

    /// <summary>Arguments for a MySQL engine. <paramref name="wholeDatabase"/> is true for a
    /// whole-database dump, the only kind that dumps routines and events.</summary>
    public List<string> MySQLArguments(bool wholeDatabase)
    {
        var result = new List<string>();
        switch (Locking)
        {
            case LockingMode.Snapshot:
                result.Add("--single-transaction");
                break;
            case LockingMode.Tables:
                result.Add("--lock-tables");
                break;
            case LockingMode.AllTables:
                result.Add("--lock-all-tables");
                break;
        }

        if (IncludesRoutinesAndTriggers)
        {
            // Outside a whole-database dump, routines are skipped even when included, but triggers
            // are still dumped.
            result.Add(wholeDatabase ? "--routines" : "--skip-routines");
            result.Add("--triggers");
        }
        else
        {
            result.Add("--skip-routines");
            result.Add("--skip-triggers");
        }

        if (IncludesEvents && wholeDatabase)
        {
            result.Add("--events");
        }

        if (HexBlob)
        {
            result.Add("--hex-blob");
        }

        return result;
    }

    [JsonIgnore]
    public List<string> MySQLFlagArguments => Flags(SyncEngine.MySQL);

    /// <summary>For a MySQL engine, the arguments that differ from the standard dump followed by
    /// the selected flags; for PostgreSQL, all of its arguments.</summary>
    public List<string> Changes(SyncEngine engine, bool wholeDatabase)
    {
        if (engine == SyncEngine.PostgreSQL)
        {
            return PostgreSQLArguments;
        }

        // With wholeDatabase true, the defaults give [--single-transaction, --routines,
        // --triggers]; Tables locking plus HexBlob then leaves [--lock-tables, --hex-blob] before
        // the flags.
        var standard = new SyncDumpOptions().MySQLArguments(wholeDatabase);
        // The flags come from the MySQL catalog and are always appended, because the defaults have
        // none to compare against.
        return MySQLArguments(wholeDatabase).Where(argument => !standard.Contains(argument))
            .Concat(MySQLFlagArguments).ToList();
    }

    public bool Equals(SyncDumpOptions other)
    {
        if (other is null)
        {
            return false;
        }

        // SequenceEqual makes flag order matter, so [a,b] and [b,a] count as different here, even
        // though Flags would order them the same way.
        return Compresses == other.Compresses
               && Locking == other.Locking
               && IncludesRoutinesAndTriggers == other.IncludesRoutinesAndTriggers
               && IncludesEvents == other.IncludesEvents
               && HexBlob == other.HexBlob
               && CompressesTransfers == other.CompressesTransfers
               && PostgreSQLFlags.SequenceEqual(other.PostgreSQLFlags)
               && MySQLFlags.SequenceEqual(other.MySQLFlags);
    }

    public override bool Equals(object obj) => Equals(obj as SyncDumpOptions);

    /// <summary>
    /// Every term comes from a field that Equals compares, so equal options always hash alike; the
    /// lists count only by length, and Locking adds 0, 2 or 4.
    /// </summary>
    public override int GetHashCode()
        => (Compresses ? 1 : 0)
           + ((int)Locking * 2)
           + (IncludesRoutinesAndTriggers ? 8 : 0)
           + (IncludesEvents ? 16 : 0)
           + (HexBlob ? 32 : 0)
           + (PostgreSQLFlags.Count * 64)
           + (MySQLFlags.Count * 1024)
           + (CompressesTransfers ? 1_048_576 : 0);

    /// <summary>
    /// Two nulls are equal, and a null and a non-null instance are not.
    /// </summary>
    public static bool operator ==(SyncDumpOptions lhs, SyncDumpOptions rhs)
        => lhs is null ? rhs is null : lhs.Equals(rhs);

    public static bool operator !=(SyncDumpOptions lhs, SyncDumpOptions rhs) => !(lhs == rhs);
}
