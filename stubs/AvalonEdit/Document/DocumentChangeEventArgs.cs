// Stands in for AvalonEdit's TextChangeEventArgs and DocumentChangeEventArgs: describe one change of a TextDocument.
using System;

namespace ICSharpCode.AvalonEdit.Document
{
    /// <summary>One change: at <see cref="Offset"/>, <see cref="RemovalLength"/> characters replaced
    /// by <see cref="InsertionLength"/> new ones.</summary>
    public class TextChangeEventArgs : EventArgs
    {
        public TextChangeEventArgs(int offset, ITextSource removedText, ITextSource insertedText)
        {
            if (offset < 0) throw new ArgumentOutOfRangeException("offset");
            Offset = offset;
            RemovedText = removedText ?? new RopeTextSource(string.Empty);
            InsertedText = insertedText ?? new RopeTextSource(string.Empty);
        }

        public int Offset { get; }
        public ITextSource RemovedText { get; }
        public ITextSource InsertedText { get; }
        public int RemovalLength { get { return RemovedText.TextLength; } }
        public int InsertionLength { get { return InsertedText.TextLength; } }
    }

    /// <summary>A change of a <see cref="TextDocument"/>.</summary>
    public class DocumentChangeEventArgs : TextChangeEventArgs
    {
        public DocumentChangeEventArgs(int offset, ITextSource removedText, ITextSource insertedText)
            : base(offset, removedText, insertedText)
        {
        }
    }
}
