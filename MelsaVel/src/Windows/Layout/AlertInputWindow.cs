using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelsaVel.Source.Windows.Layout;

/// <summary>
/// An alert that asks for one line of text (a password when the options say IsSecure). Result is
/// the text entered when OK is pressed, and null when the prompt is cancelled or closed.
/// </summary>
public class AlertInputWindow : Window
{
    /// <summary>
    /// Exactly one of these two boxes is created and the other stays null. The OK handler reads
    /// whichever exists.
    /// </summary>
    private readonly TextBox InputBox;
    private readonly PasswordBox SecureBox;
    private readonly bool AllowEscapeToDismiss;

    public string Result { get; private set; }

    public AlertInputWindow(string message, string title, AlertOption? options)
    {
        Title = title;
        // A missing, zero or negative AlertWidth gives 500. For example, 0 gives 500 and 420 gives
        // 420.
        Width = options?.AlertWidth is { } width && width > 0 ? width : 500;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        AllowEscapeToDismiss = options?.AllowEscapeToDismiss ?? true;

        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        });
        if (message != null)
        {
            panel.Children.Add(new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            });
        }

        Control input;
        if (options?.IsSecure == true)
        {
            SecureBox = new PasswordBox();
            input = SecureBox;
        }
        else
        {
            InputBox = new TextBox();
            input = InputBox;
        }
        panel.Children.Add(input);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0)
        };
        // IsCancel binds Escape to this button only when dismissal is allowed.
        var cancelButton = new Button
        {
            Content = string.IsNullOrEmpty(options?.CancelTitle) ? Localizer.Localized("Cancel") : options?.CancelTitle,
            MinWidth = options?.CancelWidth is { } cancelWidth && cancelWidth > 0 ? cancelWidth : 80,
            Margin = new Thickness(0, 0, 8, 0),
            IsCancel = AllowEscapeToDismiss
        };
        // Cancel leaves Result null, so callers can tell it apart from an empty entry.
        cancelButton.Click += (s, e) => Close();
        // IsDefault makes Enter press OK, even while the input box has focus.
        var okButton = new Button
        {
            Content = string.IsNullOrEmpty(options?.OkTitle) ? Localizer.Localized("Ok") : options?.OkTitle,
            MinWidth = options?.OkWidth is { } okWidth && okWidth > 0 ? okWidth : 80,
            IsDefault = true
        };
        okButton.Click += (s, e) =>
        {
            Result = SecureBox != null ? SecureBox.Password : InputBox.Text;
            Close();
        };
        buttons.Children.Add(cancelButton);
        buttons.Children.Add(okButton);
        panel.Children.Add(buttons);

        Content = panel;
        // Focus waits for Loaded, because before that the input is not yet in a shown window.
        Loaded += (s, e) => Keyboard.Focus(input);
        PreviewKeyDown += (s, e) =>
        {
            // Escape is swallowed when the options forbid dismissing this prompt.
            if (e.Key == Key.Escape && !AllowEscapeToDismiss) e.Handled = true;
        };
    }
}
