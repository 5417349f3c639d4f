using System;

namespace MelsaVel.Source.Service.Sync;

/// <summary>
/// A table, view or sequence by schema and name. On MySQL and MariaDB the schema is empty,
/// since the database is the schema. Names compare and sort ordinally, schema first.
/// </summary>
internal sealed class SyncObjectName : IEquatable<SyncObjectName>, IComparable<SyncObjectName>
{
    public SyncObjectName(string schema, string name)
    {
        Schema = schema ?? "";
        Name = name ?? "";
    }

    public string Schema { get; }

    public string Name { get; }

    public bool Equals(SyncObjectName other) =>
        other is not null && string.Equals(Schema, other.Schema, StringComparison.Ordinal) && string.Equals(Name, other.Name, StringComparison.Ordinal);

    public override bool Equals(object obj) => obj is SyncObjectName other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(StringComparer.Ordinal.GetHashCode(Schema), StringComparer.Ordinal.GetHashCode(Name));

    public int CompareTo(SyncObjectName other)
    {
        if (other is null) return 1;
        var bySchema = string.CompareOrdinal(Schema, other.Schema);
        return bySchema != 0 ? bySchema : string.CompareOrdinal(Name, other.Name);
    }

    public static bool operator ==(SyncObjectName left, SyncObjectName right) => left is null ? right is null : left.Equals(right);

    public static bool operator !=(SyncObjectName left, SyncObjectName right) => !(left == right);

    /// <summary>"schema.name", or the bare name when there is no schema.</summary>
    public override string ToString() => Schema.Length == 0 ? Name : Schema + "." + Name;
}
