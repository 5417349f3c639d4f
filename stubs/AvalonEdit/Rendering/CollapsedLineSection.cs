// Stands in for AvalonEdit's CollapsedLineSection and LayerInsertionPosition.
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Rendering
{
    /// <summary>A run of lines that the text view hides (gives no height) until it is uncollapsed.</summary>
    public sealed class CollapsedLineSection
    {
        private readonly TextView textView;

        internal CollapsedLineSection(TextView textView, DocumentLine start, DocumentLine end)
        {
            this.textView = textView;
            Start = start;
            End = end;
        }

        public DocumentLine Start { get; }
        public DocumentLine End { get; }
        public bool IsCollapsed { get; private set; } = true;

        /// <summary>Shows the lines again.</summary>
        public void Uncollapse()
        {
            if (!IsCollapsed) return;
            IsCollapsed = false;
            textView.RemoveCollapsedSection(this);
        }
    }

    /// <summary>Where a layer goes relative to a known layer.</summary>
    public enum LayerInsertionPosition
    {
        Below,
        Replace,
        Above
    }
}
