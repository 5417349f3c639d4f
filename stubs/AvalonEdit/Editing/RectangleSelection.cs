// Stands in for AvalonEdit's RectangleSelection: here only its box-selection command, which the text area
// handles as a line-wise extension of the selection.
using System.Windows.Input;

namespace ICSharpCode.AvalonEdit.Editing
{
    public static class RectangleSelection
    {
        /// <summary>Extends the box selection one line down.</summary>
        public static readonly RoutedUICommand BoxSelectDownByLine = new RoutedUICommand("Box Select Down By Line", "BoxSelectDownByLine", typeof(RectangleSelection));
    }
}
