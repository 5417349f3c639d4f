namespace MelsaVel.Source.MarkdownEditor.Document
{
    /// <summary>
    /// Normal is 0, so an unset mapping type is Normal; the other three change how removals,
    /// insertions and anchors are combined.
    /// </summary>
    public enum OffsetChangeMappingType
    {
        /// <summary>
        /// Normal insertion/removals.
        /// </summary>
        Normal,
        
        /// <summary>
        /// Removals and insertions don't overlap, and events with the removals are reported before the events with the insertions.
        /// </summary>
        RemoveAndInsert,
        
        /// <summary>
        /// Apply removals and insertions as one atomic change.
        /// </summary>
        CharacterReplace,
        
        /// <summary>
        /// Make anchors anchor behind inserted text. Ignores the anchors' movement type.
        /// </summary>
        KeepAnchorBeforeInsertion
    }
}
