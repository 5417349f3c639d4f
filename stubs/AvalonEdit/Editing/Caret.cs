// Stands in for AvalonEdit's Caret: the insertion point of a TextArea, kept in step with document changes.
using System;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Editing
{
    public sealed class Caret
    {
        private readonly TextArea textArea;
        private int offset;

        internal Caret(TextArea textArea)
        {
            this.textArea = textArea;
        }

        /// <summary>Offset of the caret, clamped to the document.</summary>
        public int Offset {
            get { return offset; }
            set {
                TextDocument document = textArea.Document;
                int clamped = document == null ? 0 : Math.Max(0, Math.Min(document.TextLength, value));
                if (clamped == offset) return;
                offset = clamped;
                textArea.OnCaretPositionChanged();
            }
        }

        /// <summary>1-based line of the caret.</summary>
        public int Line { get { return Location.Line; } }

        /// <summary>1-based column of the caret.</summary>
        public int Column { get { return Location.Column; } }

        public TextLocation Location {
            get {
                TextDocument document = textArea.Document;
                return document == null ? new TextLocation(1, 1) : document.GetLocation(Math.Min(offset, document.TextLength));
            }
        }

        public Brush CaretBrush { get; set; }

        public bool IsVisible { get; private set; } = true;

        public void Show() { IsVisible = true; }

        public void Hide() { IsVisible = false; }

        /// <summary>Asks the text area to scroll the caret into view.</summary>
        public void BringCaretToView()
        {
            textArea.BringOffsetIntoView(offset);
        }

        internal void OnDocumentChanged(DocumentChangeEventArgs e)
        {
            // the caret moves with the text around it (it stays after text typed at it)
            Offset = TextSegment.MoveOffset(offset, e.Offset, e.RemovalLength, e.InsertionLength, true);
        }

        internal void Reset()
        {
            offset = 0;
        }
    }
}
