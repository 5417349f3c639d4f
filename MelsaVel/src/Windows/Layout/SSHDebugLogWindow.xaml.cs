/*
 * A log console window kept as a single static instance: ShowConsole creates or reactivates it,
 * HideConsole closes it, and Log forwards text to it only while it is open. Write queues each line
 * and restarts a 200 ms delay, so a burst of writes lands in the read-only editor as one append on
 * the dispatcher. Closing the window cancels any pending append and, unless HideConsole asked
 * otherwise, shuts the whole application down.
 */
using System;
using ICSharpCode.AvalonEdit.Highlighting;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Workspace.Control;
using Application = System.Windows.Application;

namespace MelsaVel.Source.Windows.Layout;

/// <summary>
/// Interaction logic for SSHDebugLogWindow.xaml
/// </summary>
public partial class SSHDebugLogWindow : Window, System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Null whenever no console is open; the Closed handler attached in ShowConsole resets it.
    /// </summary>
    public static SSHDebugLogWindow Console;

    /// <summary>
    /// HideConsole sets this before closing. It defaults to true, so a plain Close of the window
    /// ends the application.
    /// </summary>
    public bool ShouldShutdownApp = true;

    private List<string> Logs = [];

    /// <summary>
    /// The token of the pending delayed flush; every Write replaces it.
    /// </summary>
    private CancellationTokenSource LogSoure;

    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged(string name)
    {
        this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }

    public SSHDebugLogWindow()
    {
        this.InitializeComponent();

        // Sets the editor up as a read-only plain-text view without line numbers, whitespace
        // markers or current-query highlighting, coloured by the AppLogTextBrush resource.
        this.EditorController.QueryEditor.ShowLineNumbers = false;
        this.EditorController.QueryEditor.EnableHighlightCurrentQuery = false;
        this.EditorController.QueryEditor.IsReadOnly = true;
        this.EditorController.QueryEditor.ShowLineNumbers = false;
        this.EditorController.QueryEditor.Options.ShowEndOfLine = false;
        this.EditorController.QueryEditor.Options.ShowSpaces = false;
        this.EditorController.QueryEditor.Options.ShowTabs = false;
        this.EditorController.QueryEditor.SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("PlainText");
        this.EditorController.QueryEditor.ThemeForegroundResourceKey = "AppLogTextBrush";
        this.EditorController.QueryEditor.ApplyEditorChromeTheme();
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        this.LogSoure?.Cancel();
        if (this.ShouldShutdownApp)
        {
            Application.Current.Shutdown(); 
        }
    }

    public static void ShowConsole()
    {
        if (Console != null)
        {
            SystemService.ActivateWindow(Console);
        }
        else
        {
            Console = new SSHDebugLogWindow();
            Console.Closed += (o, e) => Console = null;
            Console.Show();
        }
    }

    public static void HideConsole(bool closeApp = true)
    {
        if (Console != null)
        {
            Console.ShouldShutdownApp = closeApp;
            Console.Close();
        }
        // Console is cleared even when no window was open, so the next ShowConsole always builds a
        // fresh one.
        Console = null;
    }

    public static void Log(string content)
    {
        // The text is dropped when no console is open.
        Console?.Write(content);
    }

    public void Write(string content)
    {
        this.Logs.Add(content);

        // Debounce: with writes at 0 ms and 100 ms, the first delay is cancelled and only the
        // second, firing near 300 ms, appends both lines.
        this.LogSoure?.Cancel();
        this.LogSoure = new CancellationTokenSource();

        // The continuation works on a snapshot of the queue taken at this point.
        var logs = Logs.ToList();
        Task.Delay(200, this.LogSoure.Token)
            .ContinueWith(action =>
            {
                if (action.IsCanceled is false)
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        // A newline separator is added only when the editor already holds text, so
                        // the first batch does not begin with a blank line.
                        var separator = this.EditorController.QueryEditor.Document.TextLength > 0 ? "\n" : string.Empty;
                        this.EditorController.QueryEditor.AppendText(separator + string.Join("\n", logs));

                        this.EditorController.QueryEditor.ScrollToLine(this.EditorController.QueryEditor.LineCount - 1);
                        // Clearing the queue after the append lets the next batch start empty.
                        Logs.Clear();
                    });
                }
            });
    }
}
