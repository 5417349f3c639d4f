/*
 * A highlighted code run: start offset, length and color key.
 */
namespace MelsaVel.Source.Service.AIChat.Markdown
{
    public readonly record struct SyntaxHighlightRange(int Location, int Length, string ColorKey);
}
