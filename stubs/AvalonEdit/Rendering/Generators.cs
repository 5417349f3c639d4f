// Stands in for AvalonEdit's VisualLineElementGenerator, ColorizingTransformer and
// DocumentColorizingTransformer: the extension points through which the app shapes and colours lines.
using System;
using System.Collections.Generic;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Rendering
{
    /// <summary>Replaces ranges of a line's text with elements of its own.</summary>
    public abstract class VisualLineElementGenerator
    {
        /// <summary>The line being built while the generator is asked.</summary>
        protected ITextRunConstructionContext CurrentContext { get; private set; }

        /// <summary>Called by the text view before it asks the generator about a line.</summary>
        internal void StartGeneration(ITextRunConstructionContext context)
        {
            CurrentContext = context ?? throw new ArgumentNullException("context");
        }

        internal void FinishGeneration()
        {
            CurrentContext = null;
        }

        /// <summary>The text view the generator is registered with (set by the view), which a generator redraws when its own state changes.</summary>
        internal TextView Owner { get; set; }

        /// <summary>First offset at or after <paramref name="startOffset"/> where the generator wants to
        /// make an element, or -1.</summary>
        public abstract int GetFirstInterestedOffset(int startOffset);

        /// <summary>The element for <paramref name="offset"/>, or null to leave the text as it is.</summary>
        public abstract VisualLineElement ConstructElement(int offset);
    }

    /// <summary>Base of transformers that change the run properties of parts of a line.</summary>
    public abstract class ColorizingTransformer : IVisualLineTransformer
    {
        protected ITextRunConstructionContext CurrentContext { get; private set; }
        private IList<VisualLineElement> currentElements;

        public void Transform(ITextRunConstructionContext context, IList<VisualLineElement> elements)
        {
            CurrentContext = context ?? throw new ArgumentNullException("context");
            currentElements = elements ?? throw new ArgumentNullException("elements");
            try {
                Colorize(context);
            } finally {
                currentElements = null;
                CurrentContext = null;
            }
        }

        protected abstract void Colorize(ITextRunConstructionContext context);

        /// <summary>
        /// Applies <paramref name="action"/> to the elements between two visual columns of the line; text
        /// is cut at the two columns first, so only the range takes the change.
        /// </summary>
        protected void ChangeVisualElements(int visualStartColumn, int visualEndColumn, Action<VisualLineElement> action)
        {
            if (action == null) throw new ArgumentNullException("action");
            if (currentElements == null) return;
            SplitAt(visualStartColumn);
            SplitAt(visualEndColumn);
            foreach (VisualLineElement element in currentElements)
                if (element.VisualColumn < visualEndColumn && element.VisualColumn + element.VisualLength > visualStartColumn && element.TextRunProperties != null)
                    action(element);
        }

        private void SplitAt(int visualColumn)
        {
            for (int i = 0; i < currentElements.Count; i++) {
                VisualLineElement element = currentElements[i];
                if (element.VisualColumn < visualColumn && visualColumn < element.VisualColumn + element.VisualLength) {
                    if (element is VisualLineText text)
                        currentElements.Insert(i + 1, text.SplitAt(visualColumn));
                    return;
                }
            }
        }
    }

    /// <summary>Colours a line through <see cref="ColorizeLine"/>, in document offsets.</summary>
    public abstract class DocumentColorizingTransformer : ColorizingTransformer
    {
        protected override void Colorize(ITextRunConstructionContext context)
        {
            VisualLine line = context.VisualLine;
            for (DocumentLine documentLine = line.FirstDocumentLine; documentLine != null; documentLine = documentLine.NextLine) {
                ColorizeLine(documentLine);
                if (documentLine == line.LastDocumentLine) break;
            }
        }

        protected abstract void ColorizeLine(DocumentLine line);

        /// <summary>Applies <paramref name="action"/> to the elements covering [startOffset, endOffset).</summary>
        protected void ChangeLinePart(int startOffset, int endOffset, Action<VisualLineElement> action)
        {
            if (startOffset > endOffset) throw new ArgumentOutOfRangeException("startOffset");
            VisualLine line = CurrentContext.VisualLine;
            ChangeVisualElements(line.GetVisualColumn(startOffset - line.StartOffset), line.GetVisualColumn(endOffset - line.StartOffset), action);
        }
    }
}
