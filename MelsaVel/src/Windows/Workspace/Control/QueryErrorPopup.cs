using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Rendering;

namespace MelsaVel.Source.Windows.Workspace.Control;

/// <summary>
/// The error message of a failed statement, shown in a popup at the place in the editor the
/// driver reported. One popup per editor, moved to the latest error.
/// </summary>
public sealed class QueryErrorPopup
{
    public static readonly QueryErrorPopup Shared = new QueryErrorPopup();

    private readonly ConditionalWeakTable<TextEditor, Popup> popups = new ConditionalWeakTable<TextEditor, Popup>();

    /// <summary>
    /// Moves the caret to the error and the popup beside it, when the statement still stands
    /// unchanged where it ran from.
    /// </summary>
    public void MoveErrorPopup(TextEditor editor, QueryResultErrorEventArgs error)
    {
        if (editor.Document == null || !error.MatchesCurrentDocument(editor.Document)) return;
        int? offset = error.GetDocumentOffset();
        if (offset is null || offset.Value > editor.Document.TextLength) return;

        editor.CaretOffset = offset.Value;
        editor.TextArea.DefaultCaret().BringCaretToView();

        Popup popup = popups.GetValue(editor, CreatePopup);
        popup.IsOpen = false;
        ((TextBlock)((Border)popup.Child).Child).Text = error.Result?.Message ?? "";
        var position = editor.TextArea.TextView.GetVisualPosition(
            new TextViewPosition(editor.Document.GetLocation(offset.Value)), VisualYPosition.LineBottom);
        popup.HorizontalOffset = position.X - editor.TextArea.TextView.HorizontalOffset;
        popup.VerticalOffset = position.Y - editor.TextArea.TextView.VerticalOffset;
        popup.IsOpen = true;
    }

    private static Popup CreatePopup(TextEditor editor)
    {
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 480 };
        var border = new Border { Child = text, Padding = new Thickness(6, 3, 6, 3), BorderThickness = new Thickness(1) };
        border.SetResourceReference(Border.BackgroundProperty, "WindowBackgroundBrush");
        border.SetResourceReference(Border.BorderBrushProperty, "NoticeErrorColorBrush");
        text.SetResourceReference(TextBlock.ForegroundProperty, "CommonTextBrush");
        var popup = new Popup
        {
            Child = border,
            PlacementTarget = editor.TextArea.TextView,
            Placement = PlacementMode.Relative,
            StaysOpen = false,
            AllowsTransparency = true
        };
        // The message goes away once the user types or moves on.
        editor.TextArea.TACaretPositionChanged += () => popup.IsOpen = false;
        return popup;
    }
}
