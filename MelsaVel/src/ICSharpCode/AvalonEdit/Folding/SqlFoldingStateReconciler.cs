/*
 * Carries collapsed state across a re-parse by matching folds on kind and start offset rather than
 * on Id. SqlFoldingRangeStateSnapshot records the kind and tracked start of a fold.
 * ResolveTrackedRange finds one new range for a single snapshot, and MatchCollapsedRangeIds maps
 * many snapshots to the Ids of the matching new ranges.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ICSharpCode.AvalonEdit.Folding {
    public sealed class SqlFoldingRangeStateSnapshot {
        public SqlFoldingRangeStateSnapshot(
            SqlFoldKind kind,
            int trackedStartOffset) {
            if (trackedStartOffset < 0) {
                throw new ArgumentOutOfRangeException("trackedStartOffset");
            }
            Kind = kind;
            TrackedStartOffset = trackedStartOffset;
        }

        public SqlFoldKind Kind { get; private set; }
        public int TrackedStartOffset { get; private set; }
    }

    public static class SqlFoldingStateReconciler {
        public static SqlFoldRange ResolveTrackedRange(
            SqlFoldKind kind,
            int trackedStartOffset,
            IEnumerable<SqlFoldRange> ranges) {
            if (trackedStartOffset < 0) {
                throw new ArgumentOutOfRangeException("trackedStartOffset");
            }
            if (ranges == null) {
                throw new ArgumentNullException("ranges");
            }
            // Returns the first range with the same kind and start, or null if none; later matches
            // are ignored.
            return ranges.FirstOrDefault(range =>
                range.Kind == kind && range.StartOffset == trackedStartOffset);
        }

        public static IReadOnlyCollection<string> MatchCollapsedRangeIds(
            IEnumerable<SqlFoldingRangeStateSnapshot> snapshots,
            IEnumerable<SqlFoldRange> newRanges) {
            if (snapshots == null) {
                throw new ArgumentNullException("snapshots");
            }
            if (newRanges == null) {
                throw new ArgumentNullException("newRanges");
            }

            var keys = new HashSet<string>(
                snapshots.Select(snapshot =>
                    Key(snapshot.Kind, snapshot.TrackedStartOffset)),
                StringComparer.Ordinal);
            // Ids are deduplicated and sorted ordinally, so equal inputs give equal output
            // regardless of range order.
            return new ReadOnlyCollection<string>(newRanges
                .Where(range => keys.Contains(Key(range.Kind, range.StartOffset)))
                .Select(range => range.Id)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(id => id, StringComparer.Ordinal)
                .ToArray());
        }

        private static string Key(SqlFoldKind kind, int startOffset) {
            // Kind 2 at offset 40 gives the key "2:40"; the colon keeps kind and offset apart.
            return ((int)kind).ToString() + ":" + startOffset.ToString();
        }
    }
}
