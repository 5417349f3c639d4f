namespace MelsaVel.Source.MarkdownEditor.Document
{
    /// <summary>
    /// All three are get-only, so a segment's bounds cannot be changed through this interface.
    /// </summary>
    public interface ISegment
    {
        /// <summary>
        /// Gets the start offset of the segment.
        /// </summary>
        int Offset { get; }
        
        /// <summary>
        /// Gets the length of the segment.
        /// </summary>
        int Length { get; }
        
        /// <summary>
        /// Gets the end offset of the segment.
        /// </summary>
        int EndOffset { get; }
    }
}
