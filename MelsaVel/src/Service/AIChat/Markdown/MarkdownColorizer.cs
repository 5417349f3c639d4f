/*
 * Restyles each rendered document line from the style spans that the view's model reports for that
 * line's range. ColorizeLine asks the model for the overlapping spans, clips each one to the line,
 * and lets AvalonEdit call Apply on every visual element in the clipped range. Apply edits the
 * element's run properties in a fixed order: size, then the superscript/subscript shrink,
 * typeface, decorations and foreground brush, so the later steps see the earlier changes.
 */
using MelsaVel.Source.MarkdownEditor.Document;
using MelsaVel.Source.MarkdownEditor.Rendering;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace MelsaVel.Source.Service.AIChat.Markdown;

/// <summary>
/// Applies the style spans of MarkdownRenderModel to the visual line elements of each document line.
/// </summary>
sealed class MarkdownColorizer : DocumentColorizingTransformer {
    readonly MarkdownChatView view;
    readonly List<MarkdownStyleSpan> spans = new();
    /// <summary>Cached per (family, style, weight) — Typeface is immutable, so reuse is safe.</summary>
    readonly Dictionary<(FontFamily, FontStyle, FontWeight), Typeface> typefaces = new();

    public MarkdownColorizer(MarkdownChatView view) {
        this.view = view;
    }

    protected override void ColorizeLine(DocumentLine line) {
        if (line.Length == 0) {
            return;
        }
        var model = view.Model;
        int lineStart = line.Offset, lineEnd = line.EndOffset;
        // Fills the reused spans list with the model's spans for this offset range.
        model.SpansIn(lineStart, lineEnd, spans);
        foreach (var span in spans) {
            int start = Math.Max(lineStart, span.Start), end = Math.Min(lineEnd, span.End);
            if (end <= start) {
                continue;
            }
            var style = span;
            // AvalonEdit splits elements at start and end and calls Apply for each element inside.
            ChangeLinePart(start, end, (VisualLineElement element) => Apply(element, style));
        }
    }

    void Apply(VisualLineElement element, MarkdownStyleSpan span) {
        var properties = element.TextRunProperties;
        if (properties == null) {
            return;
        }
        var flags = span.Flags;
        // NaN means the span keeps the current size; otherwise the delta is relative to the base
        // size, so 14 with a delta of 4 gives 18.
        if (!double.IsNaN(span.SizeDelta)) {
            double size = view.BaseFontSize + span.SizeDelta;
            properties.SetFontRenderingEmSize(size);
            properties.SetFontHintingEmSize(size);
        }
        if ((flags & (MarkdownStyleFlags.Superscript | MarkdownStyleFlags.Subscript)) != 0) {
            // Runs after the delta, so it shrinks the adjusted size: 18 becomes 13.5, never below
            // 1.
            double size = Math.Max(properties.FontRenderingEmSize * 0.75, 1);
            properties.SetFontRenderingEmSize(size);
            properties.SetFontHintingEmSize(size);
            properties.SetBaselineAlignment((flags & MarkdownStyleFlags.Superscript) != 0 ? BaselineAlignment.Superscript : BaselineAlignment.Subscript);
        }
        if ((flags & (MarkdownStyleFlags.Bold | MarkdownStyleFlags.Italic | MarkdownStyleFlags.Mono | MarkdownStyleFlags.Regular)) != 0) {
            var typeface = properties.Typeface;
            bool regular = (flags & MarkdownStyleFlags.Regular) != 0;
            // Mono wins the family. Regular resets family, style and weight to the base values
            // unless Italic or Bold set them. Otherwise the element's own typeface values are
            // kept.
            var family = (flags & MarkdownStyleFlags.Mono) != 0 ? view.MonoFontFamily : regular ? view.BaseFontFamily : typeface.FontFamily;
            var style = (flags & MarkdownStyleFlags.Italic) != 0 ? FontStyles.Italic : regular ? FontStyles.Normal : typeface.Style;
            var weight = (flags & MarkdownStyleFlags.Bold) != 0 ? FontWeights.Bold : regular ? FontWeights.Normal : typeface.Weight;
            var key = (family, style, weight);
            // Each typeface is built once per family, style and weight combination and reused on
            // later lines.
            if (!typefaces.TryGetValue(key, out var face)) {
                typefaces[key] = face = new Typeface(family, style, weight, FontStretches.Normal);
            }
            properties.SetTypeface(face);
        }
        if ((flags & (MarkdownStyleFlags.Strike | MarkdownStyleFlags.Underline)) != 0) {
            properties.SetTextDecorations(Decorations(properties.TextDecorations, flags));
        }
        // If the key resolves to no brush, the foreground is left as it was.
        if (span.BrushKey is { } key2 && view.Brush(key2) is { } brush) {
            properties.SetForegroundBrush(brush);
        }
    }

    static TextDecorationCollection Decorations(TextDecorationCollection? current, MarkdownStyleFlags flags) {
        // Copies instead of adding to the current collection, which may be frozen or shared with
        // other runs.
        var result = current == null ? new TextDecorationCollection() : new TextDecorationCollection(current);
        if ((flags & MarkdownStyleFlags.Strike) != 0) {
            result.Add(TextDecorations.Strikethrough);
        }
        if ((flags & MarkdownStyleFlags.Underline) != 0) {
            result.Add(TextDecorations.Underline);
        }
        // Frozen, the collection cannot change after it is set on the run.
        result.Freeze();
        return result;
    }
}
