/*
 * Immutable value record pairing a Start–End range and token index with a hidden kind.
 */
namespace MelsaVel.Source.Service.AIChat.Markdown;

internal readonly record struct MarkdownHiddenRange(int Start, int End, int TokenIndex, MarkdownHiddenKind Kind);
