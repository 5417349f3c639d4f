/*
 * Lets the user build an export file name from tokens, with a live preview and an autocomplete
 * popup. The constructor fills both token fields, and the pattern-field handlers are attached on
 * Loaded and removed on Unloaded. Edits refresh the preview by resolving the tokens against the
 * context and sanitizing the result. Typing filters the available patterns into the popup, and the
 * arrow keys, Enter, Tab and Escape drive it. Accepting first commits any half-typed token, then
 * stores the tokens and closes with a true dialog result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Point = System.Windows.Point;

namespace MelsaVel.Source.Windows.Workspace;

public partial class ExportFileNameCustomizeWindow : Window
{
    private readonly ExportFileNameContext Context;

    /// <summary>
    /// Holds the initial patterns until AcceptPatterns replaces them with the field's tokens.
    /// </summary>
    public IReadOnlyList<string> SelectedPatterns { get; private set; }

    public ExportFileNameCustomizeWindow(ExportFileNameContext context, IEnumerable<string> initialPatterns)
    {
        Context = context;
        SelectedPatterns = initialPatterns.ToList();

        InitializeComponent();
        // The handlers are not attached yet, so filling the field here runs none of them; the
        // Loaded handler draws the first preview instead.
        PatternField.AddTokens(SelectedPatterns);
        AvailablePatternField.AddTokens(ExportFileNameService.AvailablePatterns);

        Loaded += (_, _) =>
        {
            PatternField.TokenFieldChanged += PatternFieldChanged;
            PatternField.TextChanged += PatternFieldTextChanged;
            PatternField.PreviewKeyDown += PatternFieldPreviewKeyDown;
            UpdateNamePattern();
        };

        Unloaded += (_, _) =>
        {
            PatternField.TokenFieldChanged -= PatternFieldChanged;
            PatternField.TextChanged -= PatternFieldTextChanged;
            PatternField.PreviewKeyDown -= PatternFieldPreviewKeyDown;
        };
    }

    private void PatternFieldChanged(object sender, System.EventArgs e)
    {
        UpdateNamePattern();
    }

    private void UpdateNamePattern()
    {
        FileNamePreview.Text = ExportFileNameService.SanitizeFileName(
            ExportFileNameService.Resolve(PatternField.GetTokens(), Context));
    }

    private void AcceptPatterns(object sender, RoutedEventArgs e)
    {
        // Without this, text typed but not yet turned into a token would be left out of the saved
        // list.
        PatternField.CommitInProgressToken();
        SelectedPatterns = PatternField.GetTokens();
        DialogResult = true;
        Close();
    }

    private void WindowMouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove only works while the left button is held, so both the changed button and its
        // current state are checked.
        if (e.ChangedButton == MouseButton.Left && e.LeftButton == MouseButtonState.Pressed)
            DragMove();
    }

    private void PatternFieldTextChanged(object sender, TextChangedEventArgs e)
    {
        var text = PatternField.GetInProgressText().Trim();

        if (string.IsNullOrWhiteSpace(text))
        {
            CompletionPopup.IsOpen = false;
            return;
        }

        List<string> patterns;
        // A lone separator offers only the three separators, instead of substring matches against
        // the available patterns.
        if (text is "-" or "_" or "/")
        {
            patterns = new List<string> { "-", "_", "/" };
        }
        else
        {
            // This is a case-insensitive substring match, so "am" would match a pattern such as
            // "Name".
            patterns = ExportFileNameService.AvailablePatterns
                .Where(pattern => pattern.IndexOf(text, System.StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();
        }

        if (patterns.Count == 0)
        {
            CompletionPopup.IsOpen = false;
            return;
        }

        CompletionList.ItemsSource = patterns;
        // The first item is preselected so Enter or Tab can commit it right away.
        CompletionList.SelectedIndex = 0;
        PositionCompletionPopup();
        CompletionPopup.IsOpen = true;
    }

    private void PatternFieldPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // While the popup is closed, keys reach the field unchanged.
        if (!CompletionPopup.IsOpen)
            return;

        if (e.Key == Key.Down)
        {
            MoveCompletionSelection(1);
            e.Handled = true;
        }
        else if (e.Key == Key.Up)
        {
            MoveCompletionSelection(-1);
            e.Handled = true;
        }
        else if (e.Key is Key.Enter or Key.Tab)
        {
            CommitCompletion();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            CompletionPopup.IsOpen = false;
            e.Handled = true;
        }
    }

    private void PositionCompletionPopup()
    {
        var caret = PatternField.GetCaretPopupPoint();
        CompletionPopup.HorizontalOffset = caret.X;
        CompletionPopup.VerticalOffset = caret.Y;
    }

    private void MoveCompletionSelection(int delta)
    {
        if (CompletionList.Items.Count == 0)
            return;

        var currentIndex = CompletionList.SelectedIndex < 0 ? 0 : CompletionList.SelectedIndex;
        // Adding Count keeps the left operand of % non-negative, so the selection wraps: with 3
        // items, index 0 and delta -1 give (0 - 1 + 3) % 3 = 2.
        CompletionList.SelectedIndex = (currentIndex + delta + CompletionList.Items.Count) % CompletionList.Items.Count;
        CompletionList.ScrollIntoView(CompletionList.SelectedItem);
    }

    private void CompletionListMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        CommitCompletion();
    }

    private void CommitCompletion()
    {
        // With no selection this does nothing, and the popup stays open.
        if (CompletionList.SelectedItem is not string token)
            return;

        PatternField.ReplaceInProgressTextWithToken(token);
        CompletionPopup.IsOpen = false;
    }
}
