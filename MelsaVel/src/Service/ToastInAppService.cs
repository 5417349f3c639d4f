/*
 * Raises an in-app toast in the active window on the UI thread. With a connection, only an active
 * workspace window whose selected workspace or metrics tab uses that exact connection object gets
 * it. Without one, the selected tab of an active workspace window gets it; for any other active
 * window, its attached NotificationController does. If nothing matches, nothing is shown.
 */
using System.Linq;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using System.Windows;
using MelsaVel.Source.Windows.Workspace;
using MelsaVel.Source.Windows.Workspace.Control;

namespace MelsaVel.Source.Service;

public class ToastInAppService
{
    public static ToastInAppService Shared = new();
    public void ShowToast(string title, string message, NotificationState state, ConnectionInterface connection = null)
    {
        var dispatcher = Application.Current.Dispatcher;
        // From another thread, the call re-enters through the blocking Dispatcher.Invoke, so the
        // caller waits until the toast is raised.
        if (!Equals(dispatcher.Thread, System.Threading.Thread.CurrentThread))
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                ShowToast(title, message, state, connection);
            });
            return;
        }

        var wns = Application.Current.Windows.OfType<Window>().ToList();

        if (connection != null)
        {
            // Only a WorkspaceWindow qualifies here, so a connection-specific toast is dropped
            // while any other window is active.
            if (wns.LastOrDefault(o => o.IsActive) is MelsaVel.Source.Windows.Workspace.WorkspaceWindow workspaceWn)
            {
                // ReferenceEquals compares identity, so a different but equal connection object
                // does not match.
                if (workspaceWn.WorkspaceTab.SelectedItem is WorkspaceTabItem { Workspace: var workspace } && ReferenceEquals(workspace.DatabaseSv.DatabaseConnection(), connection))
                {
                    workspace.NotificationContainer.RaiseNotification(title, message, state);
                }
                else if (workspaceWn.WorkspaceTab.SelectedItem is MetricsTabItem { Metrics: var metrics } &&
                    ReferenceEquals(metrics.DatabaseSv.DatabaseConnection(), connection))
                {
                    metrics.NotificationContainer.RaiseNotification(title, message, state);
                }
            }
        }
        else
        {
            var lastOne = wns.LastOrDefault(o => o.IsActive);
            if (lastOne != null)
            {
                if (lastOne is MelsaVel.Source.Windows.Workspace.WorkspaceWindow workspaceWn)
                {
                    if (workspaceWn.WorkspaceTab.SelectedItem is WorkspaceTabItem { Workspace: var workspace })
                    {
                        workspace.NotificationContainer.RaiseNotification(title, message, state);
                    }
                    else if (workspaceWn.WorkspaceTab.SelectedItem is MetricsTabItem { Metrics: var metrics })
                    {
                        metrics.NotificationContainer.RaiseNotification(title, message, state);
                    }
                }
                else
                {
                    // A window without an attached controller gets nothing, because of the as cast
                    // and the null check.
                    var notificationController = lastOne.GetValue(WindowNotificationExtension.NotificationContainerProperty) as NotificationController;
                    notificationController?.RaiseNotification(title, message, state);
                }
            }
        }
    }
}
