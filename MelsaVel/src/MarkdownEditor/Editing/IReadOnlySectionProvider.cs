using System.Collections.Generic;
using MelsaVel.Source.MarkdownEditor.Document;

namespace MelsaVel.Source.MarkdownEditor.Editing
{
    /// <summary>
    /// Interface for objects that tell the editor where it can make modifications.
    /// Can be used to make the document read-only.
    /// </summary>
    public interface IReadOnlySectionProvider
    {
        /// <summary>
        /// Gets whether it is possible to insert text at the specified offset.
        /// </summary>
        /// <param name="offset">The offset where text is inserted.</param>
        /// <returns>True if insertion is possible, false otherwise.</returns>
        /// <remarks>
        /// If GetDeletableSegments returns an empty enumerable for a certain segment,
        /// and the user tries to delete that segment, the backspace/delete key will instead
        /// attempt to insert text at the start/end offset of the segment. Having a separate method
        /// for inserts is necessary to ensure the read-only segment stops selecting after it
        /// (the 'EndOffset' of the read-only segment is not an insert location).
        /// </remarks>
        bool CanInsert(int offset);

        /// <summary>
        /// Gets the list of segments within the specified segment that can be deletded.
        /// </summary>
        /// <param name="segment">The segment where deleting is attempted.</param>
        /// <returns>
        /// Returns an enumerable of segments that can be deleted.
        /// Returns empty enumerable when whole selection is read-only.
        /// </returns>
        IEnumerable<ISegment> GetDeletableSegments(ISegment segment);
    }
}
