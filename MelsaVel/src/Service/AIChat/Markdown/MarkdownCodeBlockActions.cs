/*
 * Shows a small Copy/Run button strip over whichever code block lies under the mouse in the chat
 * text view, and acts on that block's code. Pointer moves, scrolls and visual-line rebuilds all
 * lead into Update, which walks the visible block rectangles, places the lazily built strip inside
 * the block that was hit and remembers its token index. Leaving the view or missing every block
 * hides the strip. Both buttons read the code through Code, which looks up the model's token at
 * that index again on each click. Copy also swaps its icon for a check mark, which a one-second
 * timer swaps back.
 */
using MelsaVel.Source.MarkdownEditor.Document;
using MelsaVel.Source.MarkdownEditor.Rendering;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit.Rendering;

namespace MelsaVel.Source.Service.AIChat.Markdown;

/// <summary>
/// Hover Copy / Run buttons for code blocks in MarkdownChatView's text view. The buttons sit in a strip on a
/// Canvas layer above the caret layer and are placed from CodeBlockBackgroundRenderer.VisibleBlocks.
/// </summary>
sealed class MarkdownCodeBlockActions {
    /// <summary>
    /// Gap in pixels kept between the strip and the block's edges, also used as the outer margin of
    /// each end button.
    /// </summary>
    const double Inset = 4;
    const string CopyIcon = "SquareOnSquareIcon", CopiedIcon = "GreenCheckIcon";

    readonly MarkdownChatView view;
    readonly TextView textView;
    /// <summary>
    /// Clipping keeps a strip near a block's edge from drawing outside the text view.
    /// </summary>
    readonly Canvas layer = new() { ClipToBounds = true };
    Border? strip;
    Button? copyButton;
    DispatcherTimer? resetTimer;
    /// <summary>
    /// Token index of the block the strip belongs to; -1 while hidden, which makes Code return
    /// null.
    /// </summary>
    int tokenIndex = -1;

    public MarkdownCodeBlockActions(MarkdownChatView view) {
        this.view = view;
        textView = view.TextView;
        // Above the caret layer, the strip draws over both the text and the caret.
        textView.InsertLayer(layer, KnownLayer.Caret, LayerInsertionPosition.Above);
        textView.MouseMove += (_, e) => Update(e.GetPosition(textView));
        textView.MouseLeave += (_, _) => Hide();
        // Scrolling or relayout moves blocks under a pointer that has not moved, so the hit test
        // runs again, but only while the strip is shown.
        textView.ScrollOffsetChanged += (_, _) => UpdateAtPointer();
        textView.VisualLinesChanged += (_, _) => UpdateAtPointer();
    }

    Border CreateStrip() {
        // Each button's inset sits on its outer side and pads the strip's two ends; with the
        // 1-pixel border, the strip measures 82 by 26.
        copyButton = Button(CopyIconImage(), 32, new Thickness(Inset, 0, 0, 0), CopyAction);
        copyButton.ToolTip = Localizer.Localized("Copy");
        var run = Button(Localizer.Localized("Run"), 40, new Thickness(0, 0, Inset, 0), RunAction);

        var border = new Border {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Visibility = Visibility.Hidden,
            Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { copyButton, run } },
        };
        border.SetResourceReference(Border.BorderBrushProperty, "ControlBorderColorBrush");
        border.SetResourceReference(Border.BackgroundProperty, "WindowBackgroundBrush");
        layer.Children.Add(border);
        return border;
    }

    static Button Button(object content, double width, Thickness margin, Action action) {
        var button = new Button {
            Content = content, Width = width, Height = 24, Margin = margin, VerticalAlignment = VerticalAlignment.Center,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Focusable = false, Cursor = System.Windows.Input.Cursors.Hand,
        };
        button.SetResourceReference(FrameworkElement.StyleProperty, "PrimaryButtonStyle");
        // Preview, not bubbling handlers: clicking a Canvas child otherwise gets focus and breaks the text view's selection/caret.
        button.PreviewMouseLeftButtonDown += (_, e) => { action(); e.Handled = true; };
        return button;
    }

    static Image CopyIconImage() {
        var image = new Image { Width = 10, Height = 10 };
        image.SetResourceReference(Image.SourceProperty, CopyIcon);
        return image;
    }

    void UpdateAtPointer() {
        if (strip?.Visibility == Visibility.Visible) {
            Update(Mouse.GetPosition(textView));
        }
    }

    void Update(Point pointer) {
        foreach (var (rect, index) in CodeBlockBackgroundRenderer.VisibleBlocks(textView, view)) {
            if (!rect.Contains(pointer)) {
                continue;
            }
            // The strip is built on the first hover only; the compound assignment also stores it
            // in the field.
            var strip = this.strip ??= CreateStrip();
            // Moving to another block drops a leftover check mark, so it never appears on a block
            // that was not copied.
            if (index != tokenIndex) {
                ResetIcon();
            }
            tokenIndex = index;
            strip.Visibility = Visibility.Visible;
            // DesiredSize is needed now, before any layout pass, so the strip is measured at once
            // with no size limit.
            strip.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(strip, rect.Right - Inset - strip.DesiredSize.Width);
            // Keeps the strip near the visible top of the block but never below its bottom edge.
            // With a height of 26: Top -50 and Bottom 200 give min(4, max(-46, 170)) = 4, so the
            // strip stays at the view's top; Top -50 and Bottom 20 give min(4, -10) = -10, so it
            // rides up with the block.
            Canvas.SetTop(strip, Math.Min(Math.Max(rect.Top, 0) + Inset, Math.Max(rect.Top + Inset, rect.Bottom - Inset - strip.DesiredSize.Height)));
            return;
        }
        Hide();
    }

    void Hide() {
        // While the pointer is on the strip itself, it stays shown so the buttons remain
        // clickable.
        if (strip == null || strip.IsMouseOver) {
            return;
        }
        strip.Visibility = Visibility.Hidden;
        tokenIndex = -1;
    }

    /// <summary>The hovered block's code without its leading and trailing line breaks. Null when the block is gone.</summary>
    string? Code() {
        var tokens = view.Model.Tokens;
        // The token list can change after the hover; an out-of-range index or a non-code token
        // yields null, and then both actions do nothing.
        if (tokenIndex < 0 || tokenIndex >= tokens.Count || tokens[tokenIndex].Kind != MDTokenKind.CodeBlock) {
            return null;
        }
        string code = tokens[tokenIndex].Params[0];
        // Only one leading break is removed, but every trailing one is: "\r\nprint(1)\n\n" becomes
        // "print(1)", while "\n\nx" becomes "\nx".
        if (code.StartsWith("\r\n", StringComparison.Ordinal)) { code = code.Substring(2); } else if (code.StartsWith("\n", StringComparison.Ordinal)) { code = code.Substring(1); }
        return code.TrimEnd('\r', '\n');
    }

    void CopyAction() {
        if (Code() is not { } code) {
            return;
        }
        SystemService.TrySaveToClipboard(code);
        if (copyButton == null) {
            return;
        }
        copyButton.Content = new Image { Width = 12, Height = 12 };
        ((Image)copyButton.Content).SetResourceReference(Image.SourceProperty, CopiedIcon);
        // A second click within the second stops the old timer, so the check mark stays one second
        // after the last click; ResetIcon stops the timer on its first tick.
        resetTimer?.Stop();
        resetTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        resetTimer.Tick += (_, _) => ResetIcon();
        resetTimer.Start();
    }

    void RunAction() {
        if (Code() is { } code) {
            view.RunCode(code);
        }
    }

    void ResetIcon() {
        resetTimer?.Stop();
        if (copyButton != null) {
            copyButton.Content = CopyIconImage();
        }
    }
}
