/*
 * Keeps the fold ranges and the ids of collapsed ranges, and turns clicks, placeholder expansion
 * and offset reveals into changes to the collapsed set. SynchronizeRanges replaces the ranges and
 * drops collapsed ids that no longer match a range, so a range that keeps its Id also keeps its
 * collapsed state. Every mutating method except SetCollapsed and Reset returns only the ids it
 * actually expanded. Collapses are never listed in those results.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ICSharpCode.AvalonEdit.Folding
{
    /// <summary>
    /// Pure folding interaction and synchronization core; independent of AvalonEdit.
    /// </summary>
    public sealed class SqlFoldingStateMachine
    {
        /// <summary>
        /// Id lookup for SetCollapsed and ExpandPlaceholder; holds the same ranges as the sorted
        /// array.
        /// </summary>
        private readonly Dictionary<string, SqlFoldRange> rangesById =
            new Dictionary<string, SqlFoldRange>(StringComparer.Ordinal);
        private readonly HashSet<string> collapsedIds =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Sorted by anchor, then queries before sections, then EndOffset; this order decides the
        /// order of nested sections in ToggleMarker results.
        /// </summary>
        private SqlFoldRange[] ranges = new SqlFoldRange[0];

        public IReadOnlyList<SqlFoldRange> Ranges {
            // A copy of the array is wrapped, so callers cannot reorder or replace the internal
            // array.
            get { return new System.Collections.ObjectModel.ReadOnlyCollection<SqlFoldRange>((SqlFoldRange[])ranges.Clone()); }
        }

        public IReadOnlyCollection<string> CollapsedIds {
            get {
                return new System.Collections.ObjectModel.ReadOnlyCollection<string>(
                    collapsedIds.OrderBy(id => id, StringComparer.Ordinal).ToArray());
            }
        }
        /// <summary>
        /// The collapsed ids without the ordering that <see cref="CollapsedIds"/> applies.
        /// </summary>
        internal string[] GetCollapsedIdsUnordered() => collapsedIds.ToArray();

        public void SynchronizeRanges(IEnumerable<SqlFoldRange> newRanges)
        {
            if (newRanges == null) throw new ArgumentNullException("newRanges");
            // All validation happens before any field is changed, so a duplicate Id leaves the
            // previous ranges and collapsed ids exactly as they were.
            var sorted = newRanges.OrderBy(r => r.AnchorOffset)
                                  .ThenBy(r => r.Kind == SqlFoldKind.Query ? 0 : 1)
                                  .ThenBy(r => r.EndOffset)
                                  .ToArray();
            var replacement = new Dictionary<string, SqlFoldRange>(StringComparer.Ordinal);
            foreach (var range in sorted) {
                if (range == null) throw new ArgumentException("A range collection cannot contain null.", "newRanges");
                if (replacement.ContainsKey(range.Id)) {
                    throw new ArgumentException("Duplicate SQL fold identity: " + range.Id, "newRanges");
                }
                replacement.Add(range.Id, range);
            }
            rangesById.Clear();
            foreach (var pair in replacement) rangesById.Add(pair.Key, pair.Value);
            // Collapsed ids whose range disappeared are pruned here, which keeps collapsedIds a
            // subset of rangesById.
            collapsedIds.RemoveWhere(id => !rangesById.ContainsKey(id));
            ranges = sorted;
        }

        public bool IsCollapsed(string rangeId)
        {
            return rangeId != null && collapsedIds.Contains(rangeId);
        }

        /// <summary>
        /// Sets a range's collapsed state without touching any other range.
        /// </summary>
        public bool SetCollapsed(string rangeId, bool isCollapsed)
        {
            if (rangeId == null) throw new ArgumentNullException("rangeId");
            if (!rangesById.ContainsKey(rangeId)) return false;
            // Returns true only if the set really changed; an id that is unknown, or already in
            // the requested state, gives false.
            return isCollapsed ? collapsedIds.Add(rangeId) : collapsedIds.Remove(rangeId);
        }

        public string[] ToggleMarker(int anchorOffset)
        {
            var rangesAtAnchor = GetRangesAtAnchor(anchorOffset);
            // Chooses the same outermost query and innermost section that SqlFoldingMarkerPolicy
            // uses, so the toggle acts on the range that the marker represents.
            var query = rangesAtAnchor
                .Where(r => r.Kind == SqlFoldKind.Query)
                .OrderByDescending(r => r.EndOffset)
                .FirstOrDefault();
            var section = rangesAtAnchor
                .Where(r => r.Kind == SqlFoldKind.Section)
                .OrderBy(r => r.EndOffset)
                .FirstOrDefault();
            var changed = new List<string>();
            // Expanding a collapsed query also expands every section at its anchor. For example,
            // with query Q and section S both expanded, clicks collapse S, then Q, and the third
            // click returns [Q, S].
            if (query != null && collapsedIds.Contains(query.Id)) {
                Remove(query, changed);
                foreach (var nested in rangesAtAnchor.Where(r => r.Kind == SqlFoldKind.Section)) {
                    Remove(nested, changed);
                }
            } else if (section != null) {
                // A collapsed section with a query at the same anchor collapses the query next,
                // rather than expanding the section.
                if (!collapsedIds.Contains(section.Id)) {
                    Add(section);
                } else if (query != null) {
                    Add(query);
                } else {
                    Remove(section, changed);
                }
            } else if (query != null) {
                if (collapsedIds.Contains(query.Id)) Remove(query, changed);
                else Add(query);
            }
            // Collapses made through Add are not reported, so a click that only collapses returns
            // an empty array.
            return changed.ToArray();
        }

        public string[] ExpandPlaceholder(string rangeId)
        {
            if (rangeId == null) throw new ArgumentNullException("rangeId");
            SqlFoldRange range;
            // An unknown id returns an empty array instead of throwing.
            if (!rangesById.TryGetValue(rangeId, out range)) return new string[0];
            var changed = new List<string>();
            Remove(range, changed);
            return changed.ToArray();
        }

        public string[] RevealCovering(int sourceOffset)
        {
            var changed = new List<string>();
            // The widest collapsed ranges are expanded first, and the returned ids keep that
            // order.
            foreach (var range in ranges.Where(r => collapsedIds.Contains(r.Id) && r.CoversOffset(sourceOffset))
                                        .OrderByDescending(r => r.EndOffset - r.StartOffset)
                                        .ToList()) {
                Remove(range, changed);
            }
            return changed.ToArray();
        }

        /// <summary>
        /// Expands every collapsed range that overlaps [startOffset, startOffset+length).
        /// An empty target expands a covering range.
        /// The return value names expanded ranges only.
        /// </summary>
        public string[] RevealOverlapping(int startOffset, int length)
        {
            if (startOffset < 0) throw new ArgumentOutOfRangeException("startOffset");
            if (length < 0) throw new ArgumentOutOfRangeException("length");
            // The sum is computed as a long so that a large startOffset plus length cannot
            // overflow int.
            var endOffset = (long)startOffset + length;
            var changed = new List<string>();
            // The overlap test treats both spans as half-open. For example, range [10,20) against
            // start 20 with length 5 gives 20 < 20, which is false, so that range stays collapsed.
            foreach (var range in ranges.Where(r => collapsedIds.Contains(r.Id)
                && (length == 0
                    ? r.CoversOffset(startOffset)
                    : r.StartOffset < endOffset && startOffset < r.EndOffset))
                .OrderByDescending(r => r.EndOffset - r.StartOffset)
                .ToList()) {
                Remove(range, changed);
            }
            return changed.ToArray();
        }

        public void Reset()
        {
            // Only the collapsed state is cleared; the synchronized ranges remain.
            collapsedIds.Clear();
        }

        private SqlFoldRange[] GetRangesAtAnchor(int anchorOffset)
        {
            return ranges.Where(r => r.AnchorOffset == anchorOffset).ToArray();
        }

        /// <summary>
        /// Does not record a change, which is why collapses never show up in returned id lists.
        /// </summary>
        private void Add(SqlFoldRange range)
        {
            collapsedIds.Add(range.Id);
        }

        private void Remove(SqlFoldRange range, List<string> changed)
        {
            // Records the id only when it was actually collapsed, so a range that is already
            // expanded is never reported.
            if (collapsedIds.Remove(range.Id)) changed.Add(range.Id);
        }
    }
}
