/*
 * Shows an assistant-generated query read-only in an embedded SQL editor and asks the user to
 * approve or cancel it. The buttons, Escape and Ctrl+Enter all go through Complete, which raises
 * Completed once with the decision. Losing focus closes the window through CloseWithoutDecision,
 * which raises no event. The DidComplete and IsClosingWindow flags are shared by both paths, so
 * once a decision is made or a close is under way, later triggers do nothing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelsaVel.Source.Service;
using MelsaVel.Source.Service.AIChat;

namespace MelsaVel.Source.Windows.Workspace.Control.Assistant;

/// <summary>
/// Approval popover shown over the SQL editor when an assistant tool run needs approval.
/// </summary>
public partial class AssistantQueryApprovalPopover : Window
{
    public delegate void QueryApprovalCompletedEventHandler(bool approved);

    public event QueryApprovalCompletedEventHandler Completed;

    public AssistantQueryApprovalPopover(DatabaseService databaseSv, AIQueryApprovalRequest request)
    {
        InitializeComponent();
        RenderLayout(databaseSv, request);
    }

    private void RenderLayout(DatabaseService databaseSv, AIQueryApprovalRequest request)
    {
        // A blank or whitespace-only database name is shown as the localized current-database
        // label instead.
        var database = string.IsNullOrWhiteSpace(request.DatabaseName)
            ? Localizer.Localized("AI_Current_database")
            : request.DatabaseName;
        DatabaseLabel.Text = string.Format(Localizer.Localized("AI_Database_format"), database);
        TimeoutLabel.Text = string.Format(Localizer.Localized("AI_Timeout_seconds_format"), request.TimeoutSeconds);

        // The editor gets the caller's database service and is made read-only, so the query cannot
        // be edited before the user decides.
        EditorController.AutoCompletionSv.DatabaseSv = databaseSv;
        EditorController.QueryEditor.DatabaseSv = databaseSv;
        EditorController.QueryEditor.IsReadOnly = true;
        EditorController.QueryEditor.ShowLineNumbers = true;
        EditorController.QueryEditor.Options.ShowEndOfLine = false;
        EditorController.QueryEditor.Options.ShowSpaces = false;
        EditorController.QueryEditor.Options.ShowTabs = false;
        EditorController.Container.BorderThickness = new Thickness(1, 0, 1, 0);
        EditorController.SetText(request.Query);
    }

    private bool DidComplete;
    private bool IsClosingWindow;

    protected override void OnDeactivated(EventArgs e)
    {
        base.OnDeactivated(e);
        CloseWithoutDecision();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        if (!e.Cancel)
        {
            // This is set only when no handler cancelled the close, so a cancelled close leaves
            // Complete and CloseWithoutDecision still usable.
            IsClosingWindow = true;
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
    }

    private void WindowKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Complete(false);
            return;
        }

        // Approval needs Control with no other modifier, so Ctrl+Shift+Enter or plain Enter does
        // nothing.
        if ((e.Key == Key.Enter || e.Key == Key.Return) && Keyboard.Modifiers == ModifierKeys.Control)
        {
            Complete(true);
        }
    }

    private void CancelQuery(object sender, RoutedEventArgs e)
    {
        Complete(false);
    }

    private void ApproveQuery(object sender, RoutedEventArgs e)
    {
        Complete(true);
    }

    private void Complete(bool approved)
    {
        if (DidComplete || IsClosingWindow)
        {
            return;
        }

        DidComplete = true;
        // The handler is read before Close and invoked after it, so listeners get the decision
        // only once the window has closed. DidComplete is set first, so a deactivation raised
        // during Close is ignored.
        var completed = Completed;
        Close();
        completed?.Invoke(approved);
    }

    private void CloseWithoutDecision()
    {
        if (DidComplete || IsClosingWindow)
        {
            return;
        }

        // No Completed event is raised here, so listeners hear nothing when the popover loses
        // focus without a decision.
        Close();
    }
}
