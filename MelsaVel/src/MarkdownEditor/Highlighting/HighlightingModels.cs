/*
 * Declares the handler signature for highlighting-state changes, given a range from one line
 * number to another.
 */
using ICSharpCode.AvalonEdit.Utils;
using System.Windows;
using MelsaVel.Source.MarkdownEditor.Document;

namespace MelsaVel.Source.MarkdownEditor.Highlighting
{
    public delegate void HighlightingStateChangedEventHandler(int fromLineNumber, int toLineNumber);
}
