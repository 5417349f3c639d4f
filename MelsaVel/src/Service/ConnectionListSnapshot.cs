/*
 * Captures the connection list at one revision, together with the sources it came from and a
 * revision for each source. All members are set once in the constructors.
 */
using System;
using System.Collections.Generic;
using MelsaVel.Source.Service.ConnectionSources;

namespace MelsaVel.Source.Service {
  internal sealed class ConnectionListSnapshot {
    public long Revision { get; }
    public List<object> Roots { get; }
    /// <summary>
    /// This is true only when more than one source exists, so a snapshot built with the
    /// two-argument constructor never shows sections.
    /// </summary>
    public bool ShowsSections => this.Sources.Count > 1;
    public IReadOnlyList<ConnectionSources.ConnectionSourceInfo> Sources { get; }
    public IReadOnlyDictionary<string, long> SourceRevisions { get; }

    /// <summary>
    /// Describes a list made of a single local source that is marked available. The `"local"` key
    /// is mapped to the same revision as the whole snapshot.
    /// </summary>
    public ConnectionListSnapshot(long revision, List<object> roots)
        : this(revision, roots,
               new[] {
                 new ConnectionSources.ConnectionSourceInfo(
                   ConnectionSources.ConnectionSource.Local,
                   ConnectionSources.ConnectionSourceStatus.Available,
                   false, true),
               },
               new Dictionary<string, long>(StringComparer.Ordinal) {
                 ["local"] = revision
               }) {
    }

    public ConnectionListSnapshot(
        long revision,
        List<object> roots,
        IReadOnlyList<ConnectionSources.ConnectionSourceInfo> sources,
        IReadOnlyDictionary<string, long> sourceRevisions) {
      this.Revision = revision;
      this.Roots = roots;
      this.Sources = sources;
      this.SourceRevisions = sourceRevisions;
    }
  }
}
