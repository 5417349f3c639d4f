// Stands in for AvalonEdit's AvalonEditCommands: the editor's own routed commands.
using System.Windows.Input;

namespace ICSharpCode.AvalonEdit
{
    public static class AvalonEditCommands
    {
        /// <summary>Selects the word at the caret.</summary>
        public static readonly RoutedCommand SelectWord = new RoutedCommand("SelectWord", typeof(TextEditor));

        /// <summary>Selects every occurrence of the word at the caret.</summary>
        public static readonly RoutedCommand SelectWords = new RoutedCommand("SelectWords", typeof(TextEditor));
    }
}
