using ICSharpCode.AvalonEdit.Document;
namespace MelsaVel.Source.MarkdownEditor.Document
{
    /// <summary>
    /// Interface for undoable operations that are aware of their TextAreaStack
    /// (but don't want to implement ITextAreaAwareUndoableOperation because they don't want
    /// to be factories for the IUndoableOperationsGroup).
    /// </summary>
    internal interface IUndoableOperationWithContext : IUndoableOperation
    {
        /// <summary>
        /// Implementers must also supply the parameterless Undo and Redo inherited from
        /// IUndoableOperation.
        /// </summary>
        void Undo(UndoStack stack);
        void Redo(UndoStack stack);
    }
}
