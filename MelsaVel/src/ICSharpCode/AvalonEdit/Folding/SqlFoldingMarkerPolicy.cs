/*
 * Decides how the folding marker at one anchor is drawn, given every range that starts there and
 * the set of collapsed range ids. It picks the outermost query and the innermost section, then
 * checks, in order, whether either is collapsed. A collapsed query always takes precedence. A
 * collapsed section only turns the marker to the right when no query shares the anchor.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ICSharpCode.AvalonEdit.Folding
{
    /// <summary>
    /// Chooses the state of the folding marker shown for the ranges at one anchor.
    /// </summary>
    public static class SqlFoldingMarkerPolicy
    {
        /// <summary>
        /// An expanded query marker may deliberately remain above an adjacent collapsed section
        /// marker when the two ranges meet.
        /// </summary>
        public static SqlFoldMarkerState GetMarkerState(
            IEnumerable<SqlFoldRange> ranges,
            IEnumerable<string> collapsedRangeIds,
            bool isRulerHovered,
            bool isRowHovered)
        {
            if (ranges == null) throw new ArgumentNullException("ranges");
            if (collapsedRangeIds == null) throw new ArgumentNullException("collapsedRangeIds");

            var rangeArray = ranges.ToArray();
            var collapsed = new HashSet<string>(collapsedRangeIds, StringComparer.Ordinal);
            // The query with the largest EndOffset is the outermost query at this anchor.
            SqlFoldRange queryAnchor = rangeArray
                .Where(r => r.Kind == SqlFoldKind.Query)
                .OrderByDescending(r => r.EndOffset)
                .FirstOrDefault();
            // Sorting sections ascending by EndOffset picks the innermost section, the shortest
            // one that starts here.
            SqlFoldRange sectionAnchor = rangeArray
                .Where(r => r.Kind == SqlFoldKind.Section)
                .OrderBy(r => r.EndOffset)
                .FirstOrDefault();
            if (queryAnchor == null && sectionAnchor == null) {
                return new SqlFoldMarkerState(false, FoldingMarkerDirection.Down, SqlFoldingThemeRole.None);
            }
            if (queryAnchor != null && collapsed.Contains(queryAnchor.Id)) {
                return new SqlFoldMarkerState(true, FoldingMarkerDirection.Right, SqlFoldingThemeRole.Query);
            }

            if (sectionAnchor != null && collapsed.Contains(sectionAnchor.Id)) {
                // With both anchors present and only the section collapsed, the marker stays
                // pointing down with the query role, and its first flag follows ruler hover.
                if (queryAnchor != null) {
                    // Shared anchor: the expanded query keeps the marker.
                    return new SqlFoldMarkerState(isRulerHovered, FoldingMarkerDirection.Down, SqlFoldingThemeRole.Query);
                }
                return new SqlFoldMarkerState(
                    true,
                    FoldingMarkerDirection.Right,
                    isRowHovered ? SqlFoldingThemeRole.RowHover : SqlFoldingThemeRole.Section);
            }
            // When nothing here is collapsed, any query sets the role; otherwise the section role
            // gives way to RowHover while the row is hovered.
            return new SqlFoldMarkerState(
                isRulerHovered,
                FoldingMarkerDirection.Down,
                queryAnchor != null ? SqlFoldingThemeRole.Query
                    : isRowHovered ? SqlFoldingThemeRole.RowHover : SqlFoldingThemeRole.Section);
        }
    }
}
