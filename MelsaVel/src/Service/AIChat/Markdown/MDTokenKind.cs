/*
 * Lists every kind of markdown element the parser can report, from headings and inline styles
 * through lists, tables and footnotes to entities, raw HTML and sub- and superscript text.
 */
namespace MelsaVel.Source.Service.AIChat.Markdown;

/// <summary>
/// The kinds of element MDMarkdownParser emits.
/// </summary>
public enum MDTokenKind
{
    H,
    Bold,
    Italic,
    BoldItalic,
    StrikeThrough,
    CodeInline,
    CodeBlock,
    Link,
    AutoLink,
    Image,
    File,
    List,
    Checkbox,
    Blockquote,
    Separator,
    Table,
    Escape,
    Entity,
    Html,
    Footnote,
    ReferenceDefinition,
    SubscriptText,
    SuperscriptText,
}
