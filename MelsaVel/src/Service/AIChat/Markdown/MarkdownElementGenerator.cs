/*
 * Replaces parts of the chat text with custom visual elements while AvalonEdit builds each visual
 * line. GetFirstInterestedOffset tells the builder the next offset worth a call, either the start
 * of a hidden range or a table start. ConstructElement then returns the table element, a checkbox,
 * a separator, an entity's text or a plain hidden run. The element classes below map many document
 * characters to one visual column: hidden runs take no width but keep the line's height,
 * separators draw a rule across the line, and checkboxes are sized from the chat font.
 */
using MelsaVel.Source.MarkdownEditor.Document;
using MelsaVel.Source.MarkdownEditor.Rendering;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using ICSharpCode.AvalonEdit.Rendering;
using CaretPositioningMode = ICSharpCode.AvalonEdit.Document.CaretPositioningMode;

namespace MelsaVel.Source.Service.AIChat.Markdown;

/// <summary>
/// Generates visual elements for hidden markdown ranges (hidden runs, checkboxes, separators, entities)
/// and hands the overlay table element to the line where a table starts.
/// </summary>
sealed class MarkdownElementGenerator : VisualLineElementGenerator {
    readonly MarkdownChatView view;

    public MarkdownElementGenerator(MarkdownChatView view) {
        this.view = view;
    }

    public override int GetFirstInterestedOffset(int startOffset) {
        var model = view.Model;
        var lines = CurrentContext.VisualLine;
        var first = lines.FirstDocumentLine;
        int lineEnd = lines.LastDocumentLine.EndOffset;
        // A negative value means no table starts on this line; the checks below depend on that.
        int table = view.Tables.TableStart(first);
        if (table >= 0 && startOffset > table) {
            return -1;   // an overlay table covers everything after its start
        }
        var hidden = model.HiddenRanges;
        int index = model.FirstHiddenIndex(startOffset);
        // Hidden ranges count only before the table start, or before the line end when there is no
        // table. Example: with a table at 20 and the next range starting at 25, the range is
        // skipped and 20 is returned. Max covers a range that began before startOffset and is
        // still open.
        if (index < hidden.Count && hidden[index].Start < (table >= 0 ? table : lineEnd)) {
            return Math.Max(hidden[index].Start, startOffset);
        }
        // With no qualifying range this is the table start, or -1 when there is none, which ends
        // the calls for this line.
        return table;
    }

    public override VisualLineElement? ConstructElement(int offset) {
        var model = view.Model;
        var first = CurrentContext.VisualLine.FirstDocumentLine;
        // The table start is checked first, so a hidden range at the same offset never shadows the
        // table.
        if (offset == view.Tables.TableStart(first)) {
            return view.Tables.TableElement(first, offset);
        }
        var hidden = model.HiddenRanges;
        int index = model.FirstHiddenIndex(offset);
        // A null result tells the builder to render the text at this offset normally.
        if (index >= hidden.Count || hidden[index].Start > offset) {
            return null;
        }
        var range = hidden[index];
        // Never cross the line end.
        int length = Math.Min(range.End, CurrentContext.VisualLine.LastDocumentLine.EndOffset) - offset;
        if (length <= 0) {
            return null;
        }
        // Special elements are made only at a range's own start; a call inside a range, such as
        // after a line break, gets a plain hidden run.
        if (offset == range.Start && range.Kind == MarkdownHiddenKind.Checkbox) {
            var token = model.Tokens[range.TokenIndex];
            // The box counts as checked when the token's first parameter contains an x in either
            // case.
            bool isChecked = token.Params.Count > 0 && token.Params[0].IndexOf("x", StringComparison.OrdinalIgnoreCase) >= 0;
            return new InlineObjectElement(length, new CheckboxHost(isChecked, view));
        }
        if (offset == range.Start && range.Kind == MarkdownHiddenKind.Separator) {
            return new SeparatorElement(length, view);
        }
        if (offset == range.Start && range.Kind == MarkdownHiddenKind.Entity) {
            // Shows the entity token's text in place of the reference.
            return new FormattedTextElement(model.Tokens[range.TokenIndex].Params[0], length);
        }
        return new HiddenMarkupElement(length);
    }
}

/// <summary>
/// Hidden markup characters, drawn as a zero-width run that keeps the line's height. The characters
/// stay in the document.
/// </summary>
sealed class HiddenMarkupElement : VisualLineElement {
    /// <summary>
    /// One visual column stands for the whole hidden document length, so the characters cost a
    /// single column.
    /// </summary>
    public HiddenMarkupElement(int documentLength) : base(1, documentLength) { }

    public override TextRun CreateTextRun(int startVisualColumn, ITextRunConstructionContext context)
        => new HiddenRun(TextRunProperties);

    /// <summary>
    /// -1 gives the caret no stop inside the hidden run.
    /// </summary>
    public override int GetNextCaretPosition(int visualColumn, LogicalDirection direction, CaretPositioningMode mode)
        => -1;

    public override bool IsWhitespace(int visualColumn) => false;

    sealed class HiddenRun : TextEmbeddedObject {
        readonly TextRunProperties properties;

        public HiddenRun(TextRunProperties properties) {
            this.properties = properties;
        }

        /// <summary>
        /// A wrap may fall on either side of the hidden run.
        /// </summary>
        public override LineBreakCondition BreakBefore => LineBreakCondition.BreakPossible;
        public override LineBreakCondition BreakAfter => LineBreakCondition.BreakPossible;
        public override bool HasFixedSize => true;
        public override CharacterBufferReference CharacterBufferReference => new();   // replaced runs print nothing, not even a glyph
        public override int Length => 1;
        public override TextRunProperties Properties => properties;

        /// <summary>
        /// Zero width, but the height and baseline come from the font, so a line made only of
        /// hidden markup keeps its normal height: for example, a line spacing of 1.2 at size 14
        /// gives 16.8.
        /// </summary>
        public override TextEmbeddedObjectMetrics Format(double remainingParagraphWidth) {
            var family = properties.Typeface.FontFamily;
            double size = properties.FontRenderingEmSize;
            return new TextEmbeddedObjectMetrics(0, family.LineSpacing * size, family.Baseline * size);
        }

        public override Rect ComputeBoundingBox(bool rightToLeft, bool sideways) => Rect.Empty;

        /// <summary>
        /// Nothing is drawn.
        /// </summary>
        public override void Draw(DrawingContext drawingContext, Point origin, bool rightToLeft, bool sideways) { }
    }
}

/// <summary>
/// A thematic break, drawn as a one-pixel line across the available width (at least 16). The characters
/// the rule spans stay in the document.
/// </summary>
sealed class SeparatorElement : VisualLineElement {
    readonly MarkdownChatView view;

    public SeparatorElement(int documentLength, MarkdownChatView view) : base(1, documentLength) {
        this.view = view;
    }

    public override TextRun CreateTextRun(int startVisualColumn, ITextRunConstructionContext context)
        => new SeparatorRun(TextRunProperties, view);

    public override int GetNextCaretPosition(int visualColumn, LogicalDirection direction, CaretPositioningMode mode)
        => -1;

    sealed class SeparatorRun : TextEmbeddedObject {
        readonly TextRunProperties properties;
        readonly MarkdownChatView view;
        /// <summary>
        /// Last width from Format, used by ComputeBoundingBox and Draw; 16 until then.
        /// </summary>
        double width = 16;

        public SeparatorRun(TextRunProperties properties, MarkdownChatView view) {
            this.properties = properties;
            this.view = view;
        }

        /// <summary>
        /// Asking for breaks on both sides puts the rule on a line of its own.
        /// </summary>
        public override LineBreakCondition BreakBefore => LineBreakCondition.BreakDesired;
        public override LineBreakCondition BreakAfter => LineBreakCondition.BreakDesired;
        public override bool HasFixedSize => true;
        public override CharacterBufferReference CharacterBufferReference => new();   // replaced runs print nothing, not even a glyph
        public override int Length => 1;
        public override TextRunProperties Properties => properties;

        double Height => properties.Typeface.FontFamily.LineSpacing * properties.FontRenderingEmSize;
        double Baseline => properties.Typeface.FontFamily.Baseline * properties.FontRenderingEmSize;

        public override TextEmbeddedObjectMetrics Format(double remainingParagraphWidth) {
            // Falls back to the view's available width when the paragraph width is unknown.
            double available = double.IsInfinity(remainingParagraphWidth) || remainingParagraphWidth <= 0 ? view.AvailableTextWidth : remainingParagraphWidth;
            // Example: an available width of 300.7 gives 299; any width up to 17 gives the floor
            // of 16.
            width = Math.Max(16, Math.Floor(available) - 1);
            return new TextEmbeddedObjectMetrics(width, Height, Baseline);
        }

        /// <summary>
        /// The box starts at -Baseline because the origin lies on the text baseline.
        /// </summary>
        public override Rect ComputeBoundingBox(bool rightToLeft, bool sideways) => new(0, -Baseline, width, Height);

        public override void Draw(DrawingContext drawingContext, Point origin, bool rightToLeft, bool sideways) {
            if (view.Brush("AppSeparatorBrush") is not { } brush) {
                return;
            }
            // The line is centered in the line box, then rounded and shifted by half a pixel so
            // the 1-pixel pen covers exactly one pixel row.
            double y = Math.Round(origin.Y - Baseline + Height / 2) + 0.5;
            drawingContext.DrawLine(new Pen(brush, 1), new Point(origin.X, y), new Point(origin.X + width, y));
        }
    }
}

/// <summary>
/// The checkbox of a task-list item, as an inline object sized off the chat font.
/// </summary>
sealed class CheckboxHost : Grid {
    public CheckboxHost(bool isChecked, MarkdownChatView view) {
        double size = view.BaseFontSize;
        var family = view.BaseFontFamily;
        var box = new Border {
            Width = 13, Height = 13, CornerRadius = new CornerRadius(3), BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
        };
        box.BorderBrush = view.Brush(isChecked ? "DataGridRowSelectedBrush" : "ControlBorderColorBrush");
        if (isChecked) {
            box.Background = view.Brush("DataGridRowSelectedBrush");
            box.Child = new TextBlock {
                Text = "✓", FontSize = 10, FontWeight = FontWeights.SemiBold,
                Foreground = view.Brush("DataGridRowSelectedForegroundBrush"),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, -1, 0, 0),
            };
        }
        // The width grows with the font size from the 13-pixel box: size 14 gives 13 + round((21 +
        // 4 - 13) × 0.75) = 22.
        Width = 13 + Math.Round((size * 1.5 + 4 - 13) * 0.75);
        double baseline = family.Baseline * size;
        Height = Math.Ceiling(family.LineSpacing * size);
        // The baseline offset lines the inline object up with the surrounding text's baseline.
        TextBlock.SetBaselineOffset(this, baseline);
        // Moves the box down from the top by the baseline less about a third of the font size and
        // half the box height; it is never negative.
        box.Margin = new Thickness(0, Math.Max(0, Math.Round(baseline - size * 0.31 - 6.5)), 0, 0);
        Children.Add(box);
        // A transparent background, unlike none, makes the whole host hit-testable.
        Background = Brushes.Transparent;
    }
}
