// Stands in for AvalonEdit's Selection and SelectionSegment: the selected range of a TextArea.
using System;
using System.Collections.Generic;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Editing
{
    /// <summary>A selected range: empty, or one range between two offsets (in either order).</summary>
    public class Selection
    {
        internal Selection(TextArea textArea, int startOffset, int endOffset)
        {
            TextArea = textArea;
            StartOffset = startOffset;
            EndOffset = endOffset;
        }

        /// <summary>
        /// Equal offsets give a new empty selection here, while AvalonEdit returns the text area's
        /// shared empty selection.
        /// </summary>
        public static Selection Create(TextArea textArea, int startOffset, int endOffset)
        {
            if (textArea == null) throw new ArgumentNullException("textArea");
            return new Selection(textArea, startOffset, endOffset);
        }

        internal TextArea TextArea { get; }
        internal int StartOffset { get; }
        internal int EndOffset { get; }

        public bool IsEmpty { get { return StartOffset == EndOffset; } }

        /// <summary>
        /// Always false in this stub, while AvalonEdit takes the value from the text area's
        /// options.
        /// </summary>
        public bool EnableVirtualSpace { get { return false; } }

        public int Length { get { return Math.Abs(EndOffset - StartOffset); } }

        /// <summary>The range from the selection's first to its last offset, or null when empty.</summary>
        public ISegment SurroundingSegment {
            get { return IsEmpty ? null : new SelectionSegment(Math.Min(StartOffset, EndOffset), Math.Max(StartOffset, EndOffset)); }
        }

        public IEnumerable<SelectionSegment> Segments {
            get {
                if (!IsEmpty)
                    yield return new SelectionSegment(Math.Min(StartOffset, EndOffset), Math.Max(StartOffset, EndOffset));
            }
        }

        public string GetText()
        {
            TextDocument document = TextArea.Document;
            if (IsEmpty || document == null) return string.Empty;
            int start = Math.Min(StartOffset, EndOffset), end = Math.Max(StartOffset, EndOffset);
            return document.GetText(start, end - start);
        }
    }

    /// <summary>One range of a selection.</summary>
    public sealed class SelectionSegment : ISegment
    {
        public SelectionSegment(int startOffset, int endOffset)
        {
            StartOffset = Math.Min(startOffset, endOffset);
            EndOffset = Math.Max(startOffset, endOffset);
        }

        public int StartOffset { get; }
        public int EndOffset { get; }
        public int Length { get { return EndOffset - StartOffset; } }
        int ISegment.Offset { get { return StartOffset; } }
    }
}
