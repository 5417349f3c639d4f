// Stands in for AvalonEdit's AnchorSegment: a segment of a document whose offsets follow the document's edits.
using System;

namespace ICSharpCode.AvalonEdit.Document
{
    public sealed class AnchorSegment : ISegment
    {
        private readonly TextDocument document;
        private int offset;
        private int end;

        public AnchorSegment(TextDocument document, int offset, int length)
        {
            this.document = document ?? throw new ArgumentNullException("document");
            if (offset < 0 || length < 0 || offset + length > document.TextLength) throw new ArgumentOutOfRangeException("offset");
            this.offset = offset;
            end = offset + length;
            // the document holds the segment weakly and moves it with each change
            document.AddAnchorSegment(this);
        }

        public int Offset { get { return offset; } }
        public int Length { get { return end - offset; } }
        public int EndOffset { get { return end; } }

        internal void OnDocumentChanged(DocumentChangeEventArgs e)
        {
            offset = TextSegment.MoveOffset(offset, e.Offset, e.RemovalLength, e.InsertionLength, false);
            end = Math.Max(offset, TextSegment.MoveOffset(end, e.Offset, e.RemovalLength, e.InsertionLength, true));
        }
    }
}
