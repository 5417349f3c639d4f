using System.Collections.Generic;
using ICSharpCode.AvalonEdit.Document;

namespace MelsaVel.Source.MarkdownEditor.Document
{
    /// <summary>
    /// Check BelongsToSameDocumentAs before calling CompareAge or GetChangesTo, which both require
    /// versions of one document. CompareAge yields only -1, 0 or +1. Callers omitting
    /// MoveOffsetTo's movement argument get Default compiled into the call site.
    /// </summary>
    public interface ITextSourceVersion
    {
        /// <summary>
        /// Gets whether this version belongs to the same document as the other version.
        /// </summary>
        bool BelongsToSameDocumentAs(ITextSourceVersion other);

        /// <summary>
        /// Gets whether this version is newer than the other version.
        /// Both versions must belong to the same document.
        /// </summary>
        /// <returns>
        /// -1, if this version is older than the <paramref name="other">other</paramref> version;<br />
        /// 0, if <c>CompareAge</c> is called on the same version;<br />
        /// +1, if this version is newer than the <paramref name="other">other</paramref> version.<br />
        /// </returns>
        int CompareAge(ITextSourceVersion other);

        /// <summary>
        /// Gets the text changes from this version to the the other version.
        /// Both versions must belong to the same document.
        /// </summary>
        IEnumerable<TextChangeEventArgs> GetChangesTo(ITextSourceVersion other);

        /// <summary>
        /// Transforms an offset in one version into a different version.
        /// </summary>
        int MoveOffsetTo(ITextSourceVersion other, int oldOffset, AnchorMovementType movement = AnchorMovementType.Default);
    }
}
