// Stands in for AvalonEdit's FoldingElementGenerator: puts a folded section's title in place of its text.
using System.Linq;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.Folding
{
    public sealed class FoldingElementGenerator : VisualLineElementGenerator
    {
        public FoldingManager FoldingManager { get; set; }

        public override int GetFirstInterestedOffset(int startOffset)
        {
            FoldingManager manager = FoldingManager;
            if (manager == null) return -1;
            FoldingSection first = manager.AllFoldings.Where(f => f.IsFolded && f.StartOffset >= startOffset)
                .OrderBy(f => f.StartOffset).FirstOrDefault();
            return first == null ? -1 : first.StartOffset;
        }

        public override VisualLineElement ConstructElement(int offset)
        {
            FoldingManager manager = FoldingManager;
            if (manager == null) return null;
            // the outermost folded section starting here
            FoldingSection section = manager.AllFoldings.Where(f => f.IsFolded && f.StartOffset == offset)
                .OrderByDescending(f => f.EndOffset).FirstOrDefault();
            if (section == null || section.Length == 0) return null;
            return new FormattedTextElement(string.IsNullOrEmpty(section.Title) ? "..." : section.Title, section.Length);
        }
    }
}
