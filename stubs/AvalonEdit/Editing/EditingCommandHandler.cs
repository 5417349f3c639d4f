// Stands in for the fork of AvalonEdit's EditingCommandHandler: only the clipboard size check the
// app calls before Copy/Cut of a large selection.
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Editing
{
    public static class EditingCommandHandler
    {
        /// <summary>The most characters Copy or Cut turns into one clipboard string (64 Mi).</summary>
        public const int MaxClipboardTextLength = 64 * 1024 * 1024;

        /// <summary>Whether the text of the segment is small enough to be put on the clipboard.</summary>
        public static bool CanMaterializeClipboardText(ISegment segment)
        {
            return segment == null || segment.Length <= MaxClipboardTextLength;
        }
    }
}
