// Stands in for AvalonEdit's TextViewPosition: a line and column position in the text view.
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit
{
    public struct TextViewPosition
    {
        public TextViewPosition(int line, int column)
        {
            Line = line;
            Column = column;
        }

        public TextViewPosition(TextLocation location) : this(location.Line, location.Column) { }

        public int Line { get; set; }
        public int Column { get; set; }
        public TextLocation Location { get { return new TextLocation(Line, Column); } }
    }
}
