/*
 * A focusable, clickable row that shows a folder icon next to the localized "choose folder files"
 * label. A rounded border lights up while the pointer is over the row or the row has keyboard
 * focus, and it clears only when neither holds. Pressed fires on a left-button release or on Space
 * or Enter, so mouse and keyboard users reach the same action. The caller wires Pressed, since the
 * row itself performs no action.
 */
using System;
using System.Windows.Input;
using System.Windows.Media;
using MelsaVel.Source.Service.Sync;
using Application = System.Windows.Application;
using AutomationProperties = System.Windows.Automation.AutomationProperties;
using Binding = System.Windows.Data.Binding;
using Border = System.Windows.Controls.Border;
using Brushes = System.Windows.Media.Brushes;
using CornerRadius = System.Windows.CornerRadius;
using Cursors = System.Windows.Input.Cursors;
using FileAttributes = System.IO.FileAttributes;
using Image = System.Windows.Controls.Image;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Orientation = System.Windows.Controls.Orientation;
using StackPanel = System.Windows.Controls.StackPanel;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = System.Windows.Controls.TextBox;
using Thickness = System.Windows.Thickness;
using UserControl = System.Windows.Controls.UserControl;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace MelsaVel.Source.Windows.Sync {
internal sealed class SyncFolderChoiceRow : UserControl {
    public Action Pressed { get; set; }
    private readonly Border highlight = new Border();

    public SyncFolderChoiceRow() {
        // Focusable lets the row take keyboard focus. Setting FocusVisualStyle to null removes
        // WPF's dashed focus rectangle.
        Focusable = true;
        FocusVisualStyle = null;
        highlight.CornerRadius = new CornerRadius(6);
        highlight.Padding = new Thickness(8, 5, 8, 5);
        // Transparent rather than null so the whole padded area hit-tests for hover and click.
        highlight.Background = Brushes.Transparent;
        var grid = new StackPanel() { Orientation = Orientation.Horizontal };
        // Folder() may return null when its geometry resource is missing, and the row then shows
        // only the text.
        var image = new Image() {
            Width = 20, Height = 20, Margin = new Thickness(0, 0, 8, 0),
            Source = SyncColors.Folder()
        };
        var title = new TextBlock() { VerticalAlignment = VerticalAlignment.Center, FontSize = 12 };
        // Resource references let the label and its color follow later changes to those resources.
        title.SetResourceReference(TextBlock.TextProperty, "Sync_choose_folder_files");
        title.SetResourceReference(TextBlock.ForegroundProperty, "CommonTextBrush");
        grid.Children.Add(image);
        grid.Children.Add(title);
        highlight.Child = grid;
        Content = highlight;
        Cursor = Cursors.Hand;
        // The automation name is read once here and does not track resource changes the way the
        // label does.
        AutomationProperties.SetName(this, Localizer.Localized("Sync_choose_folder_files"));
        MouseEnter += (sender, args) => highlight.SetResourceReference(Border.BackgroundProperty, "ControlBorderColorBrush");
        MouseLeave += (sender, args) => {
            // Keeps the highlight while the row still has keyboard focus. LostKeyboardFocus below
            // mirrors this for the pointer.
            if (!IsKeyboardFocused) {
                highlight.Background = Brushes.Transparent;
            }
        };
        // Keyboard focus shows the same highlight, since no focus rectangle is drawn.
        GotKeyboardFocus += (sender, args) => highlight.SetResourceReference(Border.BackgroundProperty, "ControlBorderColorBrush");
        LostKeyboardFocus += (sender, args) => {
            if (!IsMouseOver) {
                highlight.Background = Brushes.Transparent;
            }
        };
        // Fires on button release and does not check where the press began.
        MouseLeftButtonUp += (sender, args) => Pressed?.Invoke();
        KeyDown += (sender, args) => {
            if (args.Key is Key.Space or Key.Return) {
                // Marked handled so the same key does not also act on ancestors.
                args.Handled = true;
                Pressed?.Invoke();
            }
        };
    }
}
}
