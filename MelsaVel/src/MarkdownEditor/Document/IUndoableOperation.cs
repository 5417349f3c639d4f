namespace MelsaVel.Source.MarkdownEditor.Document
{
    /// <summary>
    /// Describes the contract for a stack-based undo system.
    /// </summary>
    public interface IUndoableOperation
    {
        /// <summary>
        /// Undoes the operation.
        /// </summary>
        void Undo();

        /// <summary>
        /// Redoes the operation.
        /// </summary>
        void Redo();
    }
}
