// Stands in for AvalonEdit's FoldingElementGenerator: puts a folded section's placeholder in place of its
// text (the manager's interaction gives its preview and colour, or the section's title is shown); a click
// on the placeholder unfolds it. The text view it is registered with redraws when the foldings change.
using System;
using System.Linq;
using System.Windows.Input;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.Folding
{
    /// <summary>
    /// Shows each folded section as a placeholder text element standing for the section's length,
    /// and redraws its text view whenever the folding manager in use, or that manager's foldings,
    /// change.
    /// </summary>
    public sealed class FoldingElementGenerator : VisualLineElementGenerator
    {
        private FoldingManager foldingManager;

        public FoldingManager FoldingManager {
            get { return foldingManager; }
            set {
                if (foldingManager == value) return;
                if (foldingManager != null) foldingManager.FoldingsChanged -= FoldingsChanged;
                foldingManager = value;
                if (foldingManager != null) foldingManager.FoldingsChanged += FoldingsChanged;
                Owner?.Redraw();
            }
        }

        private void FoldingsChanged(object sender, EventArgs e)
        {
            Owner?.Redraw();
        }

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
            var folded = manager.AllFoldings.Where(f => f.IsFolded && f.StartOffset == offset && f.Length > 0).ToList();
            if (folded.Count == 0) return null;
            IFoldingInteraction interaction = manager.Interaction;
            // the outermost folded section starting here, unless the interaction picks another
            FoldingSection section = interaction?.SelectPlaceholderSection(folded) ?? folded.OrderByDescending(f => f.EndOffset).First();
            FoldingPlaceholderPresentation presentation = interaction?.GetPlaceholderPresentation(section, CurrentContext.TextView.ActualWidth);
            string text = presentation != null ? presentation.PreviewText + presentation.SuffixText
                : string.IsNullOrEmpty(section.Title) ? "..." : section.Title;
            return new Placeholder(manager, section, text.Length == 0 ? "..." : text) { Foreground = presentation?.Brush };
        }

        private sealed class Placeholder : FormattedTextElement
        {
            private readonly FoldingManager manager;
            private readonly FoldingSection section;

            internal Placeholder(FoldingManager manager, FoldingSection section, string text) : base(text, section.Length)
            {
                this.manager = manager;
                this.section = section;
            }

            protected internal override void OnQueryCursor(QueryCursorEventArgs e)
            {
                e.Cursor = Cursors.Hand;
                e.Handled = true;
            }

            protected internal override void OnMouseDown(MouseButtonEventArgs e)
            {
                // A single left click unfolds here, unlike AvalonEdit, whose placeholder unfolds
                // only on a double click.
                if (e.ChangedButton != MouseButton.Left) return;
                if (manager.Interaction != null) manager.Interaction.OnPlaceholderClick(section);
                else section.IsFolded = false;
                e.Handled = true;
            }
        }
    }
}
