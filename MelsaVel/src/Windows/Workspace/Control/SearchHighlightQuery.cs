/*
 * Pairs a search text with a strategy name, which RegexFilter.Highlights uses to find ranges.
 */
namespace MelsaVel.Source.Windows.Workspace.Control
{
    public sealed record SearchHighlightQuery(string Text, string Strategy);
}
