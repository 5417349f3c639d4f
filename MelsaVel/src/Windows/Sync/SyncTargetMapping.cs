/*
 * Holds a plan for target names: names that already exist, names to be created, and the source
 * paired with each created name by list position. Equality compares Existing as a set and both
 * lists in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelsaVel.Source.Windows.Sync;

internal sealed class SyncTargetMapping : IEquatable<SyncTargetMapping>
{
    public HashSet<string> Existing { get; set; } = new();

    public List<string> Created { get; set; } = new();

    public List<string> Sources { get; set; } = new();

    public bool Equals(SyncTargetMapping? other) =>
        other is not null &&
        Existing.SetEquals(other.Existing) &&
        Created.SequenceEqual(other.Created) &&
        Sources.SequenceEqual(other.Sources);

    public override bool Equals(object? obj) => Equals(obj as SyncTargetMapping);

    /// <summary>
    /// Uses only counts, so equal mappings always hash alike.
    /// </summary>
    public override int GetHashCode() => Existing.Count * 31 + Created.Count;
}
