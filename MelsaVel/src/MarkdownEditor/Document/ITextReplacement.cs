/*
 * A single replacement, given as a start offset, a length and the new text.
 */
namespace MelsaVel.Source.MarkdownEditor.Document
{
    internal interface ITextReplacement
    {
        int Start { get; }
        int Length { get; }
        string Text { get; }
    }
}
