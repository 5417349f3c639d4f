/*
 * Result of an edit check: fold ids to expand and fold ids to recompute. Null inputs become empty
 * lists, and each input is copied into an array, so later changes to it are not seen.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ICSharpCode.AvalonEdit.Folding {
    public sealed class SqlFoldingEditDecision {
        internal SqlFoldingEditDecision(
            IEnumerable<string> revealIds,
            IEnumerable<string> recomputeIds) {
            RevealIds = new ReadOnlyCollection<string>(
                (revealIds ?? Enumerable.Empty<string>()).ToArray());
            RecomputeIds = new ReadOnlyCollection<string>(
                (recomputeIds ?? Enumerable.Empty<string>()).ToArray());
        }

        public IReadOnlyList<string> RevealIds { get; private set; }

        public IReadOnlyList<string> RecomputeIds { get; private set; }
    }
}
