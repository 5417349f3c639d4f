// Stands in for IFoldingInteraction of the app's modified AvalonEdit copy: how a FoldingManager's owner
// presents folding markers and placeholders and answers clicks on them.
using System.Collections.Generic;

namespace ICSharpCode.AvalonEdit.Folding
{
    public interface IFoldingInteraction
    {
        FoldingMarkerPresentation GetMarkerPresentation(FoldingAnchorGroup group, bool isRulerHovered, bool isRowHovered);
        void OnMarkerClick(FoldingAnchorGroup group);
        FoldingSection SelectPlaceholderSection(IList<FoldingSection> foldedSections);
        FoldingPlaceholderPresentation GetPlaceholderPresentation(FoldingSection section, double availableWidth);
        void OnPlaceholderClick(FoldingSection section);
        void OnPlaceholderLineRemainderClick(FoldingSection section, bool expand);
    }
}
