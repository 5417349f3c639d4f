/*
 * Mouse selection states, from None and a possible drag start through normal, whole-word,
 * whole-line and rectangular selection.
 */
using System.Windows;
using MelsaVel.Source.MarkdownEditor.Document;

namespace MelsaVel.Source.MarkdownEditor.Editing
{
    public enum MouseSelectionMode
    {
        None,
        PossibleDragStart,
        Drag,
        Normal,
        WholeWord,
        WholeLine,
        Rectangular
    }
}
