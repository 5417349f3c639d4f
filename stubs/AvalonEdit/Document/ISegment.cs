// Stands in for AvalonEdit's ICSharpCode.AvalonEdit.Document.ISegment and TextSegment: a range of a document.
using System;

namespace ICSharpCode.AvalonEdit.Document
{
    /// <summary>A range of text: start offset and length.</summary>
    public interface ISegment
    {
        int Offset { get; }
        int Length { get; }
        int EndOffset { get; }
    }

    /// <summary>
    /// A segment whose offsets a <see cref="TextSegmentCollection{T}"/> keeps in step with the edits
    /// of the document it is connected to.
    /// </summary>
    public class TextSegment : ISegment
    {
        private int startOffset;
        private int length;

        public int StartOffset {
            get { return startOffset; }
            set {
                if (value < 0) throw new ArgumentOutOfRangeException("value");
                startOffset = value;
            }
        }

        public int Length {
            get { return length; }
            set {
                if (value < 0) throw new ArgumentOutOfRangeException("value");
                length = value;
            }
        }

        public int EndOffset {
            get { return startOffset + length; }
            set {
                if (value < startOffset) throw new ArgumentOutOfRangeException("value");
                length = value - startOffset;
            }
        }

        int ISegment.Offset { get { return startOffset; } }

        /// <summary>Moves the segment over a change: text inserted before it shifts it, text removed
        /// inside it shrinks it.</summary>
        internal void UpdateOnChange(int offset, int removalLength, int insertionLength)
        {
            int start = startOffset, end = EndOffset;
            startOffset = MoveOffset(start, offset, removalLength, insertionLength, false);
            int newEnd = MoveOffset(end, offset, removalLength, insertionLength, true);
            length = Math.Max(0, newEnd - startOffset);
        }

        internal static int MoveOffset(int position, int offset, int removalLength, int insertionLength, bool stickToEnd)
        {
            if (position < offset) return position;
            if (position > offset + removalLength) return position - removalLength + insertionLength;
            if (position == offset && removalLength == 0) return stickToEnd ? offset + insertionLength : offset;
            // inside the removed range: the position collapses onto the change
            return stickToEnd && position == offset + removalLength ? offset + insertionLength : offset;
        }

        public override string ToString()
        {
            return "[TextSegment Start=" + startOffset + " Length=" + length + "]";
        }
    }
}
