using System;

namespace MelsaVel.Source.Service.AIChat.Markdown;

/// <summary>
/// Text styles a span applies; they combine. Regular resets family, style and weight to the base
/// font before Bold, Italic or Mono apply.
/// </summary>
[Flags]
internal enum MarkdownStyleFlags
{
    None = 0,
    Bold = 1,
    Italic = 2,
    Mono = 4,
    Regular = 8,
    Strike = 16,
    Underline = 32,
    Superscript = 64,
    Subscript = 128,
}
