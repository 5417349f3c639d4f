/*
 * The movement choice that MoveOffsetTo takes, where it defaults to Default.
 */
namespace MelsaVel.Source.MarkdownEditor.Document
{
    public enum AnchorMovementType
    {
        Default,
        BeforeInsertion,
        AfterInsertion
    }
}
