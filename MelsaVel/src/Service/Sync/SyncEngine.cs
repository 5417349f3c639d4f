using System;
using System.Collections.Generic;
using System.Linq;

namespace MelsaVel.Source.Service.Sync;

/// <summary>The servers a copy can read from and write to.</summary>
internal enum SyncEngine
{
    PostgreSQL,
    MySQL,
    MariaDB,
}

internal static class SyncEngineExtensions
{
    /// <summary>The engine's name as the messages show it.</summary>
    public static string RawValue(this SyncEngine engine) => engine switch
    {
        SyncEngine.PostgreSQL => "PostgreSQL",
        SyncEngine.MySQL => "MySQL",
        SyncEngine.MariaDB => "MariaDB",
        _ => engine.ToString(),
    };

    /// <summary>MySQL and MariaDB share their dump format and tools.</summary>
    public static bool IsMySQLFamily(this SyncEngine engine) => engine == SyncEngine.MySQL || engine == SyncEngine.MariaDB;
}

/// <summary>A server or tool version by major and minor number, ordered numerically.</summary>
internal readonly struct SyncVersion : IEquatable<SyncVersion>, IComparable<SyncVersion>
{
    public SyncVersion(int major, int minor)
    {
        Major = major;
        Minor = minor;
    }

    public int Major { get; }

    public int Minor { get; }

    public static SyncVersion Max(SyncVersion left, SyncVersion right) => left >= right ? left : right;

    public int CompareTo(SyncVersion other) => Major != other.Major ? Major.CompareTo(other.Major) : Minor.CompareTo(other.Minor);

    public bool Equals(SyncVersion other) => Major == other.Major && Minor == other.Minor;

    public override bool Equals(object obj) => obj is SyncVersion other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(Major, Minor);

    public override string ToString() => Major + "." + Minor;

    public static bool operator ==(SyncVersion left, SyncVersion right) => left.Equals(right);
    public static bool operator !=(SyncVersion left, SyncVersion right) => !left.Equals(right);
    public static bool operator <(SyncVersion left, SyncVersion right) => left.CompareTo(right) < 0;
    public static bool operator >(SyncVersion left, SyncVersion right) => left.CompareTo(right) > 0;
    public static bool operator <=(SyncVersion left, SyncVersion right) => left.CompareTo(right) <= 0;
    public static bool operator >=(SyncVersion left, SyncVersion right) => left.CompareTo(right) >= 0;
}

/// <summary>
/// What a server told about itself: engine, version, the version text it reported, an identity
/// that is the same for two connections to one server and database, and how many locks one
/// transaction may take (null when unknown).
/// </summary>
internal sealed record SyncServerFacts(SyncEngine Engine, SyncVersion Version, string VersionText, string Identity, int? LockSlots = null);

/// <summary>What a copy takes from a source database: all of it, or the chosen tables and views.</summary>
internal sealed class SyncScope
{
    private SyncScope(bool isWholeDatabase, List<SyncObjectName> tables, List<SyncObjectName> views)
    {
        IsWholeDatabase = isWholeDatabase;
        Tables = tables;
        Views = views;
    }

    public static SyncScope WholeDatabase { get; } = new SyncScope(true, new List<SyncObjectName>(), new List<SyncObjectName>());

    public static SyncScope Selected(IEnumerable<SyncObjectName> tables, IEnumerable<SyncObjectName> views) =>
        new SyncScope(false, tables.ToList(), (views ?? Enumerable.Empty<SyncObjectName>()).ToList());

    public bool IsWholeDatabase { get; }

    public List<SyncObjectName> Tables { get; }

    public List<SyncObjectName> Views { get; }
}

/// <summary>The two ends of a copy.</summary>
internal enum SyncSide
{
    Source,
    Target,
}

/// <summary>The steps a copy plan is made of.</summary>
internal enum SyncStepKind
{
    BackUpTarget,
    Dump,
    SaveFile,
    Download,
    Upload,
    Decompress,
    CheckDump,
    MakeRestoreList,
    Restore,
    ReapplyGrants,
}

/// <summary>The tools a remote host is searched for.</summary>
internal enum SyncHostToolRole
{
    PgDump,
    PgRestore,
    MySQLDump,
    MySQLClient,
}

/// <summary>How one source-to-target pair of a run ended.</summary>
internal enum SyncPairOutcome
{
    NotRun,
    Done,
    Failed,
    Cancelled,
}

/// <summary>Where a tool runs: on this PC or on a remote host over SSH.</summary>
internal enum SyncToolPlace
{
    PC,
    Host,
}

/// <summary>The kind of a notification a finished copy posts.</summary>
internal enum SyncNotificationState
{
    Ok,
    Information,
    Error,
}
