namespace MelsaVel.Source.MarkdownEditor.Document
{
    /// <summary>
    /// Interface for undoable operations that provide an estimate for their memory usage.
    /// This can be used to constrain size of the undo stack using memory instead of an arbitrary number of undo steps.
    /// </summary>
    internal interface IUndoableOperationWithMemorySize : IUndoableOperation
    {
        /// <summary>
        /// Estimated memory size (in bytes) for this opration.
        /// </summary>
        long EstimatedMemorySize { get; }
    }
}
