namespace MelsaVel.Source.Service.AIChat.Markdown;

/// <summary>
/// What stands in place of hidden markup: nothing (Collapse), a check box, a separator line, or
/// an entity's decoded text.
/// </summary>
internal enum MarkdownHiddenKind
{
    Collapse,
    Checkbox,
    Separator,
    Entity,
}
