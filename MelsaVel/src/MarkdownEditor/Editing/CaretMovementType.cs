/*
 * Caret movement commands by character, word, line and page, to line ends and document ends, with
 * Backspace among them and None as the zero value.
 */
using System.Windows;
using MelsaVel.Source.MarkdownEditor.Document;
using ICSharpCode.AvalonEdit.Utils;

namespace MelsaVel.Source.MarkdownEditor.Editing
{
    enum CaretMovementType
    {
        None,
        CharLeft,
        CharRight,
        Backspace,
        WordLeft,
        WordRight,
        LineUp,
        LineDown,
        PageUp,
        PageDown,
        LineStart,
        LineEnd,
        DocumentStart,
        DocumentEnd
    }
}
