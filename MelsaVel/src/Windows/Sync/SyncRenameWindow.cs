/*
 * Builds the rename dialog from SyncAlertWindow's static helpers: the same header and name field,
 * then a grid row with Cancel on the left and the pattern and Rename buttons on the right. The
 * pattern button calls PatternClicked without closing, and that handler can replace the text
 * through FileName, which reselects the base name. Ask returns the typed name only when Rename
 * closed the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MelsaVel.Source.Windows.Layout;
namespace MelsaVel.Source.Windows.Sync;
/*
 * Asks for a new file name: the field, a pattern button and the rename and cancel actions.
 */
internal sealed class SyncRenameWindow : Window
{
    private readonly TextBox input;
    /// <summary>
    /// Set only by the Rename button; Cancel, Escape or any other close leave it false, so Ask
    /// returns null.
    /// </summary>
    private bool renamed;

    public Action PatternClicked { get; set; }

    public string FileName
    {
        get => input.Text;
        set
        {
            input.Text = value;
            SyncAlertWindow.SelectBaseName(input);
        }
    }

    public SyncRenameWindow(Window owner, string title, string text, string name)
    {
        SyncAlertWindow.Prepare(this, owner, 520);

        var stack = new StackPanel();
        var header = SyncAlertWindow.Header(title, text);
        input = SyncAlertWindow.NameField(name);
        header.Children.Add(input);
        stack.Children.Add(header);

        // Column 1 is a star column that holds nothing and takes the spare width, pushing the
        // pattern and Rename buttons to the right edge while Cancel stays on the left.
        var row = new Grid();
        row.SetResourceReference(FrameworkElement.MarginProperty, "AlertButtonsAfterTextMargin");
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var cancel = RowButton(Localizer.Localized("Cancel"), 0, 0);
        cancel.Click += (_, _) => Close();
        var pattern = RowButton(Localizer.Localized("Sync_pattern_dots"), 2, 12);
        pattern.Click += (_, _) => PatternClicked?.Invoke();
        var rename = RowButton(Localizer.Localized("Sync_rename"), 3, 8);
        // Rename is the default button, so pressing Enter in the name field renames.
        rename.IsDefault = true;
        rename.Click += (_, _) => { renamed = true; Close(); };
        row.Children.Add(cancel);
        row.Children.Add(pattern);
        row.Children.Add(rename);

        stack.Children.Add(row);
        Content = stack;

        // Escape closes without setting renamed, so it acts like Cancel.
        PreviewKeyDown += (_, keyArgs) => { if (keyArgs.Key == System.Windows.Input.Key.Escape) { keyArgs.Handled = true; Close(); } };
        MouseLeftButtonDown += (_, mouseArgs) =>
        {
            if (mouseArgs.ButtonState != System.Windows.Input.MouseButtonState.Pressed) return;
            try { DragMove(); } catch { }
        };
        Loaded += (_, _) => SyncAlertWindow.SelectBaseName(input);
    }

    public string Ask()
    {
        ShowDialog();
        return renamed ? input.Text : null;
    }

    /// <summary>
    /// leading is the button's left margin: 12 before the pattern button and 8 before Rename.
    /// </summary>
    private static Button RowButton(string title, int column, double leading)
    {
        var button = new Button { Content = title, MinWidth = 90, Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(leading, 0, 0, 0) };
        Grid.SetColumn(button, column);
        return button;
    }
}
