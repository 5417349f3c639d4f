/*
 * Immutable value record tying a Start–End span and token index to style flags, size delta,
 * optional brush key and link.
 */
namespace MelsaVel.Source.Service.AIChat.Markdown;

internal readonly record struct MarkdownStyleSpan(
    int Start,
    int End,
    int TokenIndex,
    MarkdownStyleFlags Flags,
    double SizeDelta,
    string? BrushKey,
    string? Link);
