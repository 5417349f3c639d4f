/*
 * Caret stop modes, from every code point to word starts or borders, each with or without symbols.
 */
namespace MelsaVel.Source.MarkdownEditor.Document
{
    public enum CaretPositioningMode
    {
        Normal,
        WordBorder,
        WordStart,
        WordStartOrSymbol,
        WordBorderOrSymbol,
        EveryCodepoint
    }
}
