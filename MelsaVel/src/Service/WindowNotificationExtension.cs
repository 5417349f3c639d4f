using System.Windows;
using MelsaVel.Source.Windows.Workspace.Control;

namespace MelsaVel.Source.Service
{
    /// <summary>
    /// Lets a window that is not a workspace name the notification area its in-app toasts go to.
    /// </summary>
    public static class WindowNotificationExtension
    {
        public static readonly DependencyProperty NotificationContainerProperty = DependencyProperty.RegisterAttached(
            "NotificationContainer", typeof(NotificationController), typeof(WindowNotificationExtension), new PropertyMetadata(null));

        public static NotificationController GetNotificationContainer(DependencyObject obj)
        {
            return (NotificationController)obj.GetValue(NotificationContainerProperty);
        }

        public static void SetNotificationContainer(DependencyObject obj, NotificationController value)
        {
            obj.SetValue(NotificationContainerProperty, value);
        }
    }
}
