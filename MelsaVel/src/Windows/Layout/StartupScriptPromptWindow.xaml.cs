/*
 * Shows a startup script with its title and message and records the choice in Runs, read after
 * closing: Run sets it true, Don't Run and Escape set it false.
 */
using System.Windows;
using System.Windows.Input;

namespace MelsaVel.Source.Windows.Layout;

public partial class StartupScriptPromptWindow : Window
{
    public StartupScriptPromptWindow(string title, string message, string script)
    {
        InitializeComponent();
        Title = title;
        TitleTb.Text = title;
        MessageTb.Text = message;
        ScriptTb.Text = script;
        // Focus waits for Loaded, when the button is in the visual tree and can take keyboard
        // focus.
        Loaded += (_, _) =>
        {
            RunButton.Focus();
            Keyboard.Focus(RunButton);
        };
    }

    public bool Runs { get; private set; }

    private void RunClicked(object sender, RoutedEventArgs e)
    {
        Runs = true;
        Close();
    }

    private void DontRunClicked(object sender, RoutedEventArgs e)
    {
        Runs = false;
        Close();
    }

    private void WindowKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            DontRunClicked(sender, e);
            e.Handled = true;
        }
    }

    private void WindowMouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is held, hence this check.
        if (e.ChangedButton == MouseButton.Left && e.LeftButton == MouseButtonState.Pressed)
            DragMove();
    }
}
