/*
 * Builds a modal confirmation dialog from a bold title, an optional read-only message, an optional
 * name field, an optional scrollable block of bulleted sections between two separators, and a
 * right-aligned row of buttons. Clicking a button stores its index in Answer and closes the
 * window, and Ask shows the dialog modally and returns that index. Prepare, Header, NameField and
 * SelectBaseName are static so the rename window can build the same layout and selection
 * behaviour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using MelsaVel.Source.Windows.Layout;
namespace MelsaVel.Source.Windows.Sync;
internal sealed class SyncAlertWindow : Window
{
    /// <summary>
    /// One titled group in the detail box; IsHeader only raises the title from 12 to 13 points, and
    /// each string in Lines becomes its own bulleted paragraph.
    /// </summary>
    public sealed record Section(string Title, IReadOnlyList<string> Lines, bool IsHeader = false);

    /// <summary>
    /// Null unless the constructor got inputText, which is why InputText falls back to an empty
    /// string.
    /// </summary>
    private readonly TextBox input;

    public string InputText => input?.Text ?? "";

    /// <summary>
    /// Stays -1 if the window closes without a button click or a cancelling Escape.
    /// </summary>
    public int Answer { get; private set; } = -1;

    public SyncAlertWindow(Window owner, string title, string text, IReadOnlyList<string> buttons,
        IReadOnlyList<Section> sections = null, string inputText = null, bool escapeCancels = true)
    {
        // Sections get the wider 700 start width and plain dialogs start at 520; the button
        // measurement further down can widen either.
        Prepare(this, owner, sections is { Count: > 0 } ? 700 : 520);

        var stack = new StackPanel();
        var headerBlock = Header(title, text);
        stack.Children.Add(headerBlock);
        if (inputText is not null)
        {
            // The name field goes inside the header stack, directly under the message, so it
            // shares the header margin.
            input = NameField(inputText);
            headerBlock.Children.Add(input);
        }

        var hasSections = sections is { Count: > 0 };
        if (sections is not null && hasSections)
        {
            var sectionStack = new StackPanel();
            sectionStack.SetResourceReference(FrameworkElement.MarginProperty, "AlertDetailMargin");
            sectionStack.Children.Add(Line());
            sectionStack.Children.Add(SectionsBox(sections));
            sectionStack.Children.Add(Line());
            stack.Children.Add(sectionStack);
        }

        var buttonsPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        // The margin resource depends on whether a section block sits above the buttons.
        buttonsPanel.SetResourceReference(FrameworkElement.MarginProperty, hasSections ? "AlertButtonsMargin" : "AlertButtonsAfterTextMargin");
        for (var index = 0; index < buttons.Count; index++)
        {
            // Copies the loop index because a for-loop variable is a single variable shared by
            // every lambda, so capturing index directly would give every button buttons.Count.
            var answer = index;
            // The first button has no leading gap and is the default, so Enter presses it; each
            // later button sits 8 units after the one before.
            var button = new Button
            {
                Content = buttons[index],
                MinWidth = 90,
                Padding = new Thickness(10, 2, 10, 2),
                Margin = new Thickness(index == 0 ? 0 : 8, 0, 0, 0),
                IsDefault = index == 0,
            };
            button.Click += (_, _) =>
            {
                Answer = answer;
                Close();
            };
            buttonsPanel.Children.Add(button);
        }
        stack.Children.Add(buttonsPanel);
        Content = stack;

        // The window widens to fit the row of buttons, so they can never overflow the edge.
        var buttonsWidth = 0d;
        foreach (var button in buttonsPanel.Children.OfType<Button>())
        {
            var metrics = new FormattedText((button.Content as string) ?? "", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface(SystemFonts.MessageFontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), 12, Brushes.Black, 1);
            // Each button counts as its label width at 12 points plus its horizontal padding and
            // 8, floored at MinWidth, plus its left margin; three short labels give 90 + 98 + 98 =
            // 286, and 286 + 40 = 326 stays under 520, so only long labels widen the window.
            buttonsWidth += Math.Max(button.MinWidth, Math.Ceiling(metrics.WidthIncludingTrailingWhitespace)
                + button.Padding.Left + button.Padding.Right + 8) + button.Margin.Left;
        }
        Width = Math.Max(Width, buttonsWidth + 16 + 16 + 8);

        PreviewKeyDown += (_, args) =>
        {
            if (args.Key != Key.Escape) return;
            // Marking the key handled keeps Escape from reaching the focused control.
            args.Handled = true;
            if (escapeCancels)
            {
                // With at least two buttons Escape picks the last one, so the last button acts as
                // the cancel choice; with one button Answer becomes -1, and with escapeCancels
                // false Escape still closes but leaves Answer unchanged.
                Answer = buttons.Count > 1 ? buttons.Count - 1 : -1;
            }
            Close();
        };
        MouseLeftButtonDown += (_, args) =>
        {
            if (args.ButtonState != MouseButtonState.Pressed) return;
            // Lets the dialog be dragged from any background point; DragMove throws if the button
            // is no longer down, and the empty catch ignores that.
            try { DragMove(); } catch { }
        };
        // Selection waits for Loaded, since focusing the field needs it to be in a shown window.
        Loaded += (_, _) => { if (input is not null) SelectBaseName(input); };
    }

    public int Ask()
    {
        // ShowDialog blocks until a click handler or Escape closes the window, so Answer is final
        // when it is returned.
        ShowDialog();
        return Answer;
    }

    // Shared with the rename window so the two keep the one and only confirmation style.
    internal static void Prepare(Window window, Window owner, double width)
    {
        window.SetResourceReference(FrameworkElement.StyleProperty, "FlatWindowStyle");
        window.Width = width;
        // Width stays fixed and only the height follows content, which is why the constructor
        // widens Width itself.
        window.SizeToContent = SizeToContent.Height;
        window.ResizeMode = ResizeMode.NoResize;
        window.ShowInTaskbar = false;
        // An owner that has never been shown cannot be set as Owner, so the dialog centers on the
        // screen instead.
        if (owner is not null && owner.IsLoaded)
        {
            window.Owner = owner;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
    }

    internal static StackPanel Header(string title, string text)
    {
        var stack = new StackPanel();
        stack.SetResourceReference(FrameworkElement.MarginProperty, "AlertHeaderMargin");
        var headline = new TextBlock { Text = title, FontSize = 16, FontWeight = System.Windows.FontWeights.Bold, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap };
        headline.SetResourceReference(TextBlock.ForegroundProperty, "CommonTextBrush");
        stack.Children.Add(headline);
        // An empty text adds no message; the message is a read-only TextBox rather than a
        // TextBlock, so its text can be selected and copied.
        if (text.Length > 0)
        {
            var message = new TextBox
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                IsReadOnly = true,
                BorderThickness = new Thickness(0),
                Background = System.Windows.Media.Brushes.Transparent,
                Padding = new Thickness(0),
                Margin = new Thickness(-2, 8, 0, 0),
            };
            message.SetResourceReference(Control.ForegroundProperty, "CommonTextBrush");
            stack.Children.Add(message);
        }
        return stack;
    }

    internal static TextBox NameField(string text) => new TextBox { Text = text, Height = 26, VerticalContentAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 12, 0, 0) };

    // Select just the base name, keeping the extension, the way a file save dialog does.
    internal static void SelectBaseName(TextBox field)
    {
        field.Focus();
        // For "report.tar.gz" the last dot is at 10, so "report.tar" is selected; a dot at index 0
        // or no dot at all selects the whole text.
        var dot = field.Text.LastIndexOf('.');
        field.Select(0, dot > 0 ? dot : field.Text.Length);
    }

    private static FrameworkElement Line() => new AlertSeparator();

    private static FrameworkElement SectionsBox(IReadOnlyList<Section> sections)
    {
        var document = new FlowDocument { FontSize = 12 };
        var body = new System.Windows.Documents.Section { Padding = new Thickness(15, 10, 15, 10) };
        document.SetResourceReference(FlowDocument.ForegroundProperty, "CommonTextBrush");
        document.SetResourceReference(FlowDocument.FontFamilyProperty, SystemFonts.MessageFontFamilyKey);
        foreach (var section in sections)
        {
            // An empty paragraph separates each section from the one before it; the first section
            // gets none.
            if (body.Blocks.Count > 0)
            {
                body.Blocks.Add(new Paragraph { Margin = new Thickness(0, 2, 0, 2) });
            }
            body.Blocks.Add(new Paragraph(new Bold(new Run(section.Title))) { Margin = new Thickness(0, 0, 0, 2), FontSize = section.IsHeader ? 13 : 12 });
            foreach (var line in section.Lines)
            {
                // A -12 first-line indent against 12 of left padding makes a hanging indent, so
                // the bullet sticks out and wrapped lines align under the text.
                body.Blocks.Add(new Paragraph(new Run("•  " + line)) { Margin = new Thickness(0, 0, 0, 2), TextIndent = -12, Padding = new Thickness(12, 0, 0, 0) });
            }
        }
        document.Blocks.Add(body);
        // Capped at 320 high with vertical scrolling, and horizontal scrolling is off so long
        // lines wrap to the dialog width.
        var box = new RichTextBox
        {
            Document = document,
            IsReadOnly = true,
            MaxHeight = 320,
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        box.SetResourceReference(Control.ForegroundProperty, "CommonTextBrush");
        return box;
    }
}
