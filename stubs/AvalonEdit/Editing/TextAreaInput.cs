// Part of the AvalonEdit stand-in (the library spreads this over its caret navigation and editing command
// handlers): what a TextArea's editing keys, mouse clicks and editing commands do to its document, caret
// and selection, kept apart from the WPF control. The text area makes one from its state for each key,
// click or command and takes the caret and selection back; every change goes through the document, so
// its events and undo stack follow.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Documents;
using System.Windows.Input;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Editing
{
    internal sealed class TextAreaInput
    {
        internal TextAreaInput(TextDocument document, int caret, int anchor)
        {
            Document = document ?? throw new ArgumentNullException("document");
            Caret = caret;
            Anchor = anchor;
        }

        internal TextDocument Document { get; }

        /// <summary>The caret offset.</summary>
        internal int Caret { get; private set; }

        /// <summary>Where the selection starts; it runs to the caret (empty when both are the same).</summary>
        internal int Anchor { get; private set; }

        /// <summary>The column Up and Down keep across shorter lines; -1 when none.</summary>
        internal int DesiredColumn { get; set; } = -1;

        internal TextEditorOptions Options { get; set; } = new TextEditorOptions();
        internal bool IsReadOnly { get; set; }

        /// <summary>Lines Page Up and Page Down move.</summary>
        internal int PageLines { get; set; } = 20;

        /// <summary>Folded sections (start and end offsets): the caret steps over them, Up and Down skip the lines they hide.</summary>
        internal IList<(int Start, int End)> Folded { get; set; } = new (int, int)[0];

        private int SelectionStart { get { return Math.Min(Caret, Anchor); } }
        private int SelectionEnd { get { return Math.Max(Caret, Anchor); } }

        /// <summary>Carries out an editing or caret key; false for keys (and modifiers) it does not handle.</summary>
        internal bool KeyDown(Key key, ModifierKeys modifiers)
        {
            if ((modifiers & (ModifierKeys.Alt | ModifierKeys.Windows)) != 0) return false;
            bool shift = (modifiers & ModifierKeys.Shift) != 0, control = (modifiers & ModifierKeys.Control) != 0;
            switch (key) {
                case Key.Left:
                    MoveTo(control ? WordBoundary(Caret, -1) : !shift && Caret != Anchor ? SelectionStart : StepLeft(Caret), shift);
                    return true;
                case Key.Right:
                    MoveTo(control ? WordBoundary(Caret, 1) : !shift && Caret != Anchor ? SelectionEnd : StepRight(Caret), shift);
                    return true;
                case Key.Up:
                case Key.Down:
                    if (control) return false;
                    MoveVertical(key == Key.Up ? -1 : 1, shift);
                    return true;
                case Key.PageUp:
                case Key.PageDown:
                    if (control) return false;
                    MoveVertical(key == Key.PageUp ? -PageLines : PageLines, shift);
                    return true;
                case Key.Home:
                    MoveTo(control ? 0 : LineHome(), shift);
                    return true;
                case Key.End:
                    MoveTo(control ? Document.TextLength : LineEnd(), shift);
                    return true;
                case Key.Back:
                    return Delete(-1, control);
                case Key.Delete:
                    return !shift && Delete(1, control);
                case Key.Enter:
                    return !control && NewLine();
                case Key.Tab:
                    return !control && Tab(shift);
            }
            return false;
        }

        private void MoveTo(int offset, bool extend)
        {
            Caret = offset;
            if (!extend) Anchor = offset;
            DesiredColumn = -1;
        }

        // ---- caret stops ----

        private int StepLeft(int offset)
        {
            var ending = Folded.Where(f => f.End == offset).ToList();
            if (ending.Count > 0) return ending.Min(f => f.Start);
            int next = TextUtilities.GetNextCaretPosition(Document, offset, LogicalDirection.Backward, CaretPositioningMode.Normal);
            return next < 0 ? 0 : next;
        }

        private int StepRight(int offset)
        {
            var starting = Folded.Where(f => f.Start == offset).ToList();
            if (starting.Count > 0) return starting.Max(f => f.End);
            int next = TextUtilities.GetNextCaretPosition(Document, offset, LogicalDirection.Forward, CaretPositioningMode.Normal);
            return next < 0 ? Document.TextLength : next;
        }

        private static bool IsWordChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_';
        }

        private static bool IsBlank(char c)
        {
            return c == ' ' || c == '\t';
        }

        /// <summary>The next word stop: after a word (or a run of symbols) and the blanks behind it, or before one going back; a line break is a stop of its own.</summary>
        private int WordBoundary(int offset, int direction)
        {
            int length = Document.TextLength, i = offset;
            if (direction > 0) {
                if (i >= length) return length;
                char c = Document.GetCharAt(i);
                if (c == '\r' || c == '\n') return StepRight(i);
                if (IsWordChar(c)) while (i < length && IsWordChar(Document.GetCharAt(i))) i++;
                else if (!IsBlank(c)) while (i < length && !IsWordChar(Document.GetCharAt(i)) && !char.IsWhiteSpace(Document.GetCharAt(i))) i++;
                while (i < length && IsBlank(Document.GetCharAt(i))) i++;
                return i;
            }
            while (i > 0 && IsBlank(Document.GetCharAt(i - 1))) i--;
            if (i == 0) return 0;
            char before = Document.GetCharAt(i - 1);
            if (before == '\r' || before == '\n') return i == offset ? StepLeft(i) : i;
            if (IsWordChar(before)) while (i > 0 && IsWordChar(Document.GetCharAt(i - 1))) i--;
            else while (i > 0 && !IsWordChar(Document.GetCharAt(i - 1)) && !char.IsWhiteSpace(Document.GetCharAt(i - 1))) i--;
            return i;
        }

        // ---- lines (a folded section shows on the line it starts on; the lines after, to its end, are hidden) ----

        private bool IsHidden(DocumentLine line)
        {
            foreach (var f in Folded)
                if (Document.GetLineByOffset(f.Start).LineNumber < line.LineNumber && line.LineNumber <= Document.GetLineByOffset(f.End).LineNumber)
                    return true;
            return false;
        }

        /// <summary>The line shown at the start of the row <paramref name="line"/> stands on.</summary>
        private DocumentLine VisualStart(DocumentLine line)
        {
            while (line.LineNumber > 1 && IsHidden(line)) line = Document.GetLineByNumber(line.LineNumber - 1);
            return line;
        }

        private DocumentLine NextShown(DocumentLine line)
        {
            DocumentLine next = line.NextLine;
            while (next != null && IsHidden(next)) next = next.NextLine;
            return next;
        }

        private DocumentLine PreviousShown(DocumentLine line)
        {
            line = VisualStart(line);
            return line.LineNumber == 1 ? null : VisualStart(Document.GetLineByNumber(line.LineNumber - 1));
        }

        private void MoveVertical(int lines, bool extend)
        {
            DocumentLine line = Document.GetLineByOffset(Caret);
            int column = DesiredColumn >= 0 ? DesiredColumn : Caret - line.Offset;
            for (int i = 0; i < Math.Abs(lines); i++) {
                DocumentLine next = lines > 0 ? NextShown(line) : PreviousShown(line);
                if (next == null) break;
                line = next;
            }
            int offset = line.Offset + Math.Min(column, line.Length);
            foreach (var f in Folded)
                if (f.Start < offset && offset < f.End) offset = f.Start;
            Caret = offset;
            if (!extend) Anchor = offset;
            DesiredColumn = column;
        }

        /// <summary>The first non-blank character of the row, or its start when the caret is there already.</summary>
        private int LineHome()
        {
            DocumentLine line = VisualStart(Document.GetLineByOffset(Caret));
            int text = line.Offset;
            while (text < line.EndOffset && IsBlank(Document.GetCharAt(text))) text++;
            return Caret == text ? line.Offset : text;
        }

        /// <summary>The end of the row: the line's end, or past the folded sections that start on it.</summary>
        private int LineEnd()
        {
            DocumentLine line = VisualStart(Document.GetLineByOffset(Caret));
            int start = line.Offset, end = line.EndOffset;
            bool moved = true;
            while (moved) {
                moved = false;
                foreach (var f in Folded)
                    if (f.Start >= start && f.Start <= end && f.End > end) {
                        end = Document.GetLineByOffset(f.End).EndOffset;
                        moved = true;
                    }
            }
            return end;
        }

        // ---- edits ----

        /// <summary>Runs document changes; the caret and the anchor follow them, and end after the last change when <paramref name="caretAtChange"/>.</summary>
        private void Edit(Action changes, bool caretAtChange = false)
        {
            int lastChangeEnd = -1;
            EventHandler<DocumentChangeEventArgs> follow = (sender, e) => {
                Caret = TextSegment.MoveOffset(Caret, e.Offset, e.RemovalLength, e.InsertionLength, true);
                Anchor = TextSegment.MoveOffset(Anchor, e.Offset, e.RemovalLength, e.InsertionLength, Anchor > Caret);
                lastChangeEnd = e.Offset + e.InsertionLength;
            };
            Document.Changed += follow;
            try {
                changes();
            } finally {
                Document.Changed -= follow;
            }
            if (caretAtChange && lastChangeEnd >= 0) Caret = Anchor = lastChangeEnd;
            DesiredColumn = -1;
        }

        /// <summary>Puts text in place of the selection (or at the caret); the caret goes after it.</summary>
        internal bool Type(string text)
        {
            if (IsReadOnly || string.IsNullOrEmpty(text)) return false;
            int start = SelectionStart;
            Edit(() => Document.Replace(start, SelectionEnd - start, text));
            Caret = Anchor = start + text.Length;
            return true;
        }

        private bool Delete(int direction, bool word)
        {
            if (IsReadOnly) return false;
            int from = SelectionStart, to = SelectionEnd;
            if (from == to) {
                if (direction < 0) from = word ? WordBoundary(Caret, -1) : Caret == 0 ? 0 : Math.Max(0, TextUtilities.GetNextCaretPosition(Document, Caret, LogicalDirection.Backward, CaretPositioningMode.Normal));
                else to = word ? WordBoundary(Caret, 1) : Caret == Document.TextLength ? Caret : TextUtilities.GetNextCaretPosition(Document, Caret, LogicalDirection.Forward, CaretPositioningMode.Normal);
            }
            if (to > from) Edit(() => Document.Remove(from, to - from));
            Caret = Anchor = from;
            return true;
        }

        private string NewLineText()
        {
            DocumentLine first = Document.GetLineByNumber(1);
            return first.DelimiterLength > 0 ? Document.GetText(first.EndOffset, first.DelimiterLength) : Environment.NewLine;
        }

        /// <summary>A line break, and the blanks that lead the caret's line.</summary>
        private bool NewLine()
        {
            if (IsReadOnly) return false;
            DocumentLine line = Document.GetLineByOffset(SelectionStart);
            int indent = line.Offset;
            while (indent < SelectionStart && IsBlank(Document.GetCharAt(indent))) indent++;
            return Type(NewLineText() + Document.GetText(line.Offset, indent - line.Offset));
        }

        private string Indentation(int column)
        {
            int size = Options.IndentationSize;
            return Options.ConvertTabsToSpaces ? new string(' ', size - column % size) : "\t";
        }

        /// <summary>Tab indents at the caret, or every line of a selection over several lines; Shift+Tab outdents.</summary>
        private bool Tab(bool outdent)
        {
            if (IsReadOnly) return false;
            DocumentLine first = Document.GetLineByOffset(SelectionStart), last = Document.GetLineByOffset(SelectionEnd);
            if (!outdent && first == last)
                return Type(Indentation(SelectionStart - first.Offset));
            // a selection that ends at the start of a line does not take that line
            if (last != first && SelectionEnd == last.Offset) last = Document.GetLineByNumber(last.LineNumber - 1);
            bool selected = Caret != Anchor;
            int firstNumber = first.LineNumber, lastNumber = last.LineNumber;
            Edit(() => {
                Document.UndoStack.StartUndoGroup();
                try {
                    for (int number = firstNumber; number <= lastNumber; number++) {
                        DocumentLine line = Document.GetLineByNumber(number);
                        if (!outdent) {
                            Document.Insert(line.Offset, Indentation(0));
                            continue;
                        }
                        int remove = 0;
                        if (line.Length > 0 && Document.GetCharAt(line.Offset) == '\t') remove = 1;
                        else while (remove < Options.IndentationSize && remove < line.Length && Document.GetCharAt(line.Offset + remove) == ' ') remove++;
                        if (remove > 0) Document.Remove(line.Offset, remove);
                    }
                } finally {
                    Document.UndoStack.EndUndoGroup();
                }
            });
            if (selected) {
                Anchor = Document.GetLineByNumber(firstNumber).Offset;
                Caret = Document.GetLineByNumber(lastNumber).EndOffset;
            }
            return true;
        }

        // ---- commands ----

        private DocumentLine CaretLine { get { return Document.GetLineByOffset(Caret); } }

        /// <summary>The selected text, or the caret's whole line when nothing is selected and the options say so.</summary>
        internal string Copy()
        {
            if (Caret != Anchor) return Document.GetText(SelectionStart, SelectionEnd - SelectionStart);
            if (!Options.CutCopyWholeLine) return string.Empty;
            DocumentLine line = CaretLine;
            return Document.GetText(line.Offset, line.TotalLength);
        }

        /// <summary>Takes the text Copy gives out of the document and returns it (null when read-only).</summary>
        internal string Cut()
        {
            if (IsReadOnly) return null;
            string text = Copy();
            if (text.Length == 0) return text;
            int start = Caret != Anchor ? SelectionStart : CaretLine.Offset;
            Edit(() => Document.Remove(start, text.Length));
            Caret = Anchor = start;
            return text;
        }

        internal bool Paste(string text)
        {
            return Type(text);
        }

        internal void SelectAll()
        {
            Anchor = 0;
            Caret = Document.TextLength;
            DesiredColumn = -1;
        }

        /// <summary>Undoes the last change of the document's undo stack; the caret goes where it was made.</summary>
        internal bool Undo()
        {
            if (IsReadOnly || !Document.UndoStack.CanUndo) return false;
            Edit(Document.UndoStack.Undo, true);
            return true;
        }

        internal bool Redo()
        {
            if (IsReadOnly || !Document.UndoStack.CanRedo) return false;
            Edit(Document.UndoStack.Redo, true);
            return true;
        }

        // ---- mouse ----

        /// <summary>
        /// A press of the left button at <paramref name="offset"/>: places the caret (with Shift extends the
        /// selection to it); a double click selects the word there, a triple click the line.
        /// </summary>
        internal void MouseDown(int offset, bool extend, int clickCount)
        {
            if (clickCount == 2) {
                int start = offset, end = offset;
                while (start > 0 && IsWordChar(Document.GetCharAt(start - 1))) start--;
                while (end < Document.TextLength && IsWordChar(Document.GetCharAt(end))) end++;
                Anchor = start;
                Caret = end;
            } else if (clickCount >= 3) {
                DocumentLine line = Document.GetLineByOffset(offset);
                Anchor = line.Offset;
                Caret = line.Offset + line.TotalLength;
            } else {
                MoveTo(offset, extend);
            }
            DesiredColumn = -1;
        }

        /// <summary>The mouse dragged to <paramref name="offset"/> with the button held: the selection runs from where it was pressed.</summary>
        internal void MouseDrag(int offset)
        {
            Caret = offset;
            DesiredColumn = -1;
        }
    }
}
