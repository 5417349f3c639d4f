// Stands in for AvalonEdit's DocumentLine: one line of a TextDocument, kept up to date by the document.
using System;

namespace ICSharpCode.AvalonEdit.Document
{
    /// <summary>
    /// A line of a <see cref="TextDocument"/>. The document updates its offset and number as the text
    /// changes; a line removed by a change is marked <see cref="IsDeleted"/>.
    /// </summary>
    public sealed class DocumentLine : ISegment
    {
        internal TextDocument document;
        internal int offset;
        internal int length;
        internal int delimiterLength;
        internal int index;
        internal bool isDeleted;

        internal DocumentLine(TextDocument document)
        {
            this.document = document;
        }

        /// <summary>Start offset of the line.</summary>
        public int Offset { get { return offset; } }

        /// <summary>Length of the line, without its line break.</summary>
        public int Length { get { return length; } }

        /// <summary>Offset where the line's text ends (before the line break).</summary>
        public int EndOffset { get { return offset + length; } }

        /// <summary>Length of the line including its line break.</summary>
        public int TotalLength { get { return length + delimiterLength; } }

        /// <summary>Length of the line break: 0 on the last line, 1 for \n or \r, 2 for \r\n.</summary>
        public int DelimiterLength { get { return delimiterLength; } }

        /// <summary>1-based number of the line.</summary>
        public int LineNumber { get { return index + 1; } }

        public bool IsDeleted { get { return isDeleted; } }

        public DocumentLine NextLine { get { return isDeleted ? null : document.LineAtIndex(index + 1); } }

        public override string ToString()
        {
            return isDeleted ? "[DocumentLine deleted]"
                : "[DocumentLine Number=" + LineNumber + " Offset=" + offset + " Length=" + length + "]";
        }
    }
}
