/*
 * Shows the running output of a database process in a read-only plain-text editor. UpdateLog can
 * be called from other threads because it queues its work on the window's dispatcher. The button
 * reads Cancel while the process runs. A stop message clears the running flag, relabels the button
 * Ok and clears taskbar progress. After that, closing the window no longer kills the process.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Shell;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Highlighting;
using MelsaVel.Source.Service;

namespace MelsaVel.Source.Windows.DatabaseBackup;

public partial class ProcessLogWindow : Window
{
    public DatabaseCommand DatabaseCommand { get; set; }

    public TaskbarItemProgressState TaskbarState { get; set; }

    /// <summary>
    /// Stays true until a stop message is handled or the window closes; while true, closing kills
    /// DatabaseCommand's process.
    /// </summary>
    private bool IsProcessRunning = true;

    public ProcessLogWindow()
    {
        InitializeComponent();

        // Starts as Cancel because closing now stops the process; UpdateLog switches it to Ok.
        OkButton.SetResourceReference(ContentProperty, "Cancel");
        EditorController.QueryEditor.SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("PlainText");
        EditorController.QueryEditor.ThemeForegroundResourceKey = "AppLogTextBrush";
        EditorController.QueryEditor.ApplyEditorChromeTheme();
        EditorController.QueryEditor.IsReadOnly = true;
        EditorController.QueryEditor.ShowLineNumbers = false;
        EditorController.QueryEditor.Options.ShowEndOfLine = false;
    }

    public void UpdateLog(bool stop, string message)
    {
        var msg = message;
        // Both steps are queued at the same priority, so the final text is appended before the
        // button and flag change.
        Dispatcher.BeginInvoke(DispatcherPriority.Normal,
            new Action(() =>
            {
                var document = EditorController.QueryEditor.Document;
                document.Insert(document.TextLength, msg);
                EditorController.QueryEditor.ScrollToEnd();
            }));
        if (stop)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                new Action(() =>
                {
                    IsProcessRunning = false;
                    OkButton.SetResourceReference(ContentProperty, "Ok");
                    try
                    {
                        LogTaskbarInfo.ProgressState = TaskbarItemProgressState.None;
                    }
                    catch (Exception e)
                    {
                        AppDelegate.Logger("Update logs error: " + e.Message);
                    }
                }
            ));
        }
    }

    private void OkClicked(object sender, RoutedEventArgs e)
    {
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // Skip if another handler already cancelled the close or the process has finished.
        if (e.Cancel || !IsProcessRunning) {return;}
        // Cleared before the kill so a later close cannot kill again.
        IsProcessRunning = false;
        DatabaseCommand?.KillProcess();
    }

    private void WindowMouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove needs the left button held down, so other buttons are ignored.
        if (e.ChangedButton == MouseButton.Left && e.LeftButton == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }
}
