using System.Windows.Input;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using Xunit;

namespace MelsaVel.App.Tests
{
    /// <summary>
    /// The editors' keys and mouse (every editor of the app is the AvalonEdit stand-in). A TextArea, a WPF
    /// control, cannot be made here: any DependencyObject needs WPF's Dispatcher, whose start calls
    /// user32. So the test drives TextAreaInput, the step TextArea hands each key (OnKeyDown), mouse press
    /// and drag (with the offset its text view maps the point to) and command (Undo, Copy, ...) to, made
    /// as TextArea makes it from its document, caret and selection.
    /// </summary>
    public class EditorInputTests
    {
        [Fact]
        public void KeysAndMouseEditTheDocumentCaretAndSelection()
        {
            var document = new TextDocument("SELECT 1\nFROM t");
            var input = new TextAreaInput(document, 9, 9);

            // Backspace at the start of a line joins it to the line before
            Assert.True(input.KeyDown(Key.Back, ModifierKeys.None));
            Assert.Equal("SELECT 1FROM t", document.Text);
            Assert.Equal(8, input.Caret);

            // Shift+Right selects; typing replaces the selection
            input.KeyDown(Key.Right, ModifierKeys.Shift);
            input.KeyDown(Key.Right, ModifierKeys.Shift);
            Assert.Equal((8, 10), (input.Anchor, input.Caret));
            Assert.Equal("FR", input.Copy());
            Assert.True(input.Type("X"));
            Assert.Equal("SELECT 1XOM t", document.Text);
            Assert.Equal((9, 9), (input.Anchor, input.Caret));

            // Ctrl+Z undoes through the document's undo stack, the typing and then the join
            Assert.True(input.Undo());
            Assert.True(input.Undo());
            Assert.Equal("SELECT 1\nFROM t", document.Text);
            Assert.Equal(9, input.Caret);
            Assert.False(input.Undo());

            // Enter keeps the line's indentation; Up goes back to the same column
            document.Text = "  a\n";
            input = new TextAreaInput(document, 3, 3);
            input.KeyDown(Key.Enter, ModifierKeys.None);
            Assert.Equal("  a\n  \n", document.Text);
            input.KeyDown(Key.Up, ModifierKeys.None);
            Assert.Equal(2, input.Caret);

            // a press and a drag select from the press to the mouse; a double click takes the word
            input.MouseDown(0, false, 1);
            input.MouseDrag(3);
            Assert.Equal("  a", input.Copy());
            input.MouseDown(3, false, 2);
            Assert.Equal((2, 3), (input.Anchor, input.Caret));

            // the caret keys an open completion window watches (it closes once the caret leaves the word it
            // completes, here 7..9): Left stays in the word, Home leaves it, End goes to the line's end
            document.Text = "SELECT na\nFROM t";
            input = new TextAreaInput(document, 9, 9);
            input.KeyDown(Key.Left, ModifierKeys.None);
            Assert.Equal(8, input.Caret);
            input.KeyDown(Key.Home, ModifierKeys.None);
            Assert.Equal(0, input.Caret);
            input.KeyDown(Key.End, ModifierKeys.None);
            Assert.Equal(9, input.Caret);
        }
    }
}
