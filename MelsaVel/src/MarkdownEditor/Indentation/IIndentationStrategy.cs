using MelsaVel.Source.MarkdownEditor.Document;
using ICSharpCode.AvalonEdit.Document;

namespace MelsaVel.Source.MarkdownEditor.Indentation
{
    /// <summary>
    /// IndentLines should wrap its per-line calls in one undo group so a single undo reverts the
    /// block; the sample covers beginLine through endLine inclusive and closes the group in
    /// finally.
    /// </summary>
    public interface IIndentationStrategy
    {
        /// <summary>
        /// Indent a line using the indentation strategy.
        /// This method doesn't indent multiple lines a time. See Some notes on calling <see cref="IndentLines"/>.
        /// </summary>
        void IndentLine(TextDocument document, DocumentLine line);
        
        /// <summary>
        /// Indent multiple lines using indentation strategy.
        /// </summary>
        /// <remarks>
        /// You can implement this method as:
        /// <code>
        /// public void IndentLines(TextDocument document, int beginLine, int endLine)
        /// {
        ///     document.UndoStack.StartUndoGroup();
        ///     try {
        ///         for (int i = beginLine; i &lt;= endLine; i++) {
        ///             IndentLine(document, document.GetLineByNumber(i));
        ///         }
        ///     } finally {
        ///         document.UndoStack.EndUndoGroup();
        ///     }
        /// }
        /// </code>
        /// </remarks>
        void IndentLines(TextDocument document, int beginLine, int endLine);
    }
}
