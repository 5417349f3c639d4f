/*
 * Internal segment tree contract: add a TextSegment, remove it, and refresh the augmented data
 * held for it.
 */
using System.Windows.Media.TextFormatting;
using ICSharpCode.AvalonEdit.Document;

namespace MelsaVel.Source.MarkdownEditor.Document
{
    internal interface ISegmentTree
    {
        void Add(TextSegment s);
        void Remove(TextSegment s);
        void UpdateAugmentedData(TextSegment s);
    }
}
